/*
 * Adapts a KHW30Scale device client to ScalesInf, using the same calling pattern as the other
 * scale adapters. init creates the client and stores the configs. Until init runs, any call that
 * uses ss_client or _cfg throws NullReferenceException. Every query re-reads the device through
 * KHW30_GetWeight into the BalanceInfo field, which is overwritten on each call, and then extracts
 * one value or several. Tare, zero and clear-tare commands are forwarded and then reported as
 * true. Calibration, blanking and warning members do no device work.
 */
using System;
using IOServers.Scaletools;
using System.Configuration;

namespace IOServers.Scaletools
{
    /// <summary>
    /// 针对不同的称，__可以分别继承scalesInf类__
    /// </summary>
    public class ScalesKHW30 : ScalesInf
    {
        /// <summary>
        /// Assigned only by init; null before it.
        /// </summary>
        KHW30Scale ss_client = null;

        /// <summary>
        /// 配料点称皮重状态
        /// </summary>
        KHW30_Balance_Info BalanceInfo = new KHW30_Balance_Info();


        private configs _cfg;//_cfg主要用于后面的初始化函数

        private static string cfg1 = ConfigurationManager.AppSettings["cfg1"];

        public bool DoScaleClearTare(int scalno, bool errorPromptFlag)
        {
            ss_client.KHW30_ClearTare();
            return true;
        }

        public string GetScaleAll(int scalno)
        {
            // Each call polls the device; the following lines read only this fresh BalanceInfo.
            ss_client.KHW30_GetWeight(ref BalanceInfo);


            // The result has nine fields in this order: gross, tare, net, unit, stable 1/0,
            // over-capacity, under-zero, increament, digital. Gross is computed, e.g. net "7" and
            // tare "3" give "10". Tare and net are reparsed, so "3.50" is output as "3.5".
            // Unparseable weights raise FormatException.
            return (double.Parse(BalanceInfo.s_gross_net) + double.Parse(BalanceInfo.s_tare)).ToString() + ";"
                + double.Parse(BalanceInfo.s_tare).ToString() + ";"
                + double.Parse(BalanceInfo.s_gross_net).ToString() + ";"
                + BalanceInfo.s_unit + ";"
                + (BalanceInfo.b_static == 1 ? "1" : "0") + ";"
                + BalanceInfo.b_overcap.ToString() + ";"
                + BalanceInfo.b_Nweight.ToString() + ";"
                + _cfg.lists[0].increament + ";"
                + _cfg.lists[0].digital;
        }

        public bool DoScaleDisplayBlankSwitch(int scalno, bool blankDisplayFlag)
        {
            // Accepted without any device action.
            return true;
        }

        public bool DoScaleKeyboardTare(int scalno, string tare, bool errorPromptFlag)
        {
            // The tare text reaches KHW30_DigitalTare as given, with no parsing here.
            ss_client.KHW30_DigitalTare(tare);
            return true;
        }

        public bool DoScalePushButtonTare(int scalno, bool errorPromptFlag)
        {
            // The key is looked up on every press. Absent becomes "", and only "Y" in exactly that
            // case logs the time before taring.
            string log = System.Configuration.ConfigurationManager.AppSettings["tare_log"] == null ? "" : System.Configuration.ConfigurationManager.AppSettings["tare_log"].ToString(); ;

            if (log == "Y")
            {
                IxteTix.Logs.WriteLog("当前去皮:", DateTime.Now.ToString());
            }
            ss_client.KHW30_Tare();
            return true;
        }

        public bool DoScaleZeroCmd(int scalno, bool errorPromptFlag)
        {
            ss_client.KHW30_Zero();
            return true;
        }

        public string[] GetScaleDisplayGNTUTSinfo(int scalno)
        {
            // Callers receive null and must handle it.
            return null;
        }

        public string GetScaleDisplayGross(int scalno)
        {
            ss_client.KHW30_GetWeight(ref BalanceInfo);
            // Gross is net plus tare after parsing both, e.g. "4.25" and "0.75" give "5".
            return (double.Parse(BalanceInfo.s_gross_net) + double.Parse(BalanceInfo.s_tare)).ToString();
        }

        public string GetScaleDisplayNet(int scalno)
        {
            ss_client.KHW30_GetWeight(ref BalanceInfo);
            // The device's net string is returned as is, without reparsing.
            return BalanceInfo.s_gross_net;
        }

        public string GetScaleDisplayTare(int scalno)
        {
            ss_client.KHW30_GetWeight(ref BalanceInfo);
            return BalanceInfo.s_tare;
        }

        public string GetScaleDisplayUint(int scalno)
        {
            ss_client.KHW30_GetWeight(ref BalanceInfo);
            return BalanceInfo.s_unit;
        }

        public double GetScaleIncrement(int scalno)
        {
            double increment = 0;
            try
            {
                // A null _cfg, an empty lists or non-numeric text is caught and gives 0, e.g.
                // "0.5" gives 0.5 and "" gives 0.
                increment = double.Parse(this._cfg.lists[0].increament);
            }
            catch { }
            return increment;
        }

        public void init(configs cfg)
        {
            // If KHW30Scale's constructor throws, _cfg is left unchanged.
            this.ss_client = new KHW30Scale(cfg);
            this._cfg = cfg;
        }

        public bool IsScaleMotion(int scalno)
        {
            ss_client.KHW30_GetWeight(ref BalanceInfo);
            // Returns true unless b_static is 1, the stable flag GetScaleAll writes as "1".
            return BalanceInfo.b_static != 1 ? true : false;
        }

        public bool IsScaleNetMode(int scalno)
        {
            ss_client.KHW30_GetWeight(ref BalanceInfo);
            // Any b_net value other than 1 gives false.
            return BalanceInfo.b_net == 1 ? true : false;
        }

        public bool IsScaleOverCapacity(int scalno)
        {
            ss_client.KHW30_GetWeight(ref BalanceInfo);
            return BalanceInfo.b_overcap == 1 ? true : false;
        }

        public bool IsScaleUnderZero(int scalno)
        {
            ss_client.KHW30_GetWeight(ref BalanceInfo);
            return BalanceInfo.b_Nweight == 1 ? true : false;
        }
        /// <summary>
        /// No calibration is performed: the setters and commands return true, and GetScaleStd gives
        /// a new default stdData.
        /// </summary>
        public bool SetScaleStd(int scaleNo, stdData stddata)
        {
            return true;
        }
        public stdData GetScaleStd(int scale)
        {
            return new stdData();
        }

        public bool DoScaleWeightStdCmd(int scaleNo, float weight)
        {
            return true;
        }

        public bool DoScaleZeroStdCmd(int scaleNo)
        {
            return true;
        }
        /// <summary>
        /// Intentionally empty handler; the led argument is ignored.
        /// </summary>
        public void setWarning(string led)
        {

        }
    }
}
