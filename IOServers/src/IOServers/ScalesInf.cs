/*
 * Defines the operations a weighing-scale driver exposes, each addressed by a scale number:
 * zeroing and calibration commands, tare handling, display blanking, text readings of the display
 * values and units, status checks, calibration data get and set, and configuration through init
 * with a configs object.
 */
using System;
using IOServers.Scaletools;

namespace IOServers
{
    /// <summary>
    /// 称重的接口
    /// </summary>
    public interface ScalesInf
    {
        bool DoScaleZeroCmd(int scalno,bool errorPromptFlag);
        bool DoScaleZeroStdCmd(int scalno);
        bool DoScaleWeightStdCmd(int scalno, Single weight);
        bool DoScalePushButtonTare(int scalno, bool errorPromptFlag);
        /// <summary>
        /// The tare value is passed as a string, not a number.
        /// </summary>
        bool DoScaleKeyboardTare(int scalno, string tare, bool errorPromptFlag);
        bool DoScaleClearTare(int scalno, bool errorPromptFlag);
        bool DoScaleDisplayBlankSwitch(int scalno, bool blankDisplayFlag);
        double GetScaleIncrement(int scalno);
        string GetScaleAll(int scalno);
        string GetScaleDisplayUint(int scalno);
        string GetScaleDisplayGross(int scalno);
        string GetScaleDisplayTare(int scalno);
        string GetScaleDisplayNet(int scalno);
        string[] GetScaleDisplayGNTUTSinfo(int scalno);
        bool IsScaleNetMode(int scalno);
        bool IsScaleMotion(int scalno);
        bool IsScaleOverCapacity(int scalno);
        bool IsScaleUnderZero(int scalno);
        /// <summary>
        /// Calibration data is a stdData value, written here and read back by GetScaleStd.
        /// </summary>
        bool SetScaleStd(int scaleNo, stdData stddata);
        stdData GetScaleStd(int scale);
        void setWarning(string led);
        void init(configs cfg);
    }
}
