/*
 * Adapts a DH224Scale device client to the ScalesInf contract. init must run first: it builds the
 * client from the configs and keeps them, and every method that touches ss_client or _cfg throws
 * NullReferenceException before then. Each read method polls the device with DH224_GetWeight into
 * the shared BalanceInfo field and then reads only the fields it needs, so no reading is reused
 * between calls. Command methods forward to the client and report true. The scalno argument is
 * ignored, and the instance talks only to the client built in init.
 */
using System;
using IOServers.Scaletools;
using System.Configuration;

namespace IOServers.Scaletools
{
    /// <summary>
    /// 针对不同的称，__可以分别继承scalesInf类__
    /// </summary>
    public class ScalesDH224 : ScalesInf
    {
        /// <summary>
        /// Device client; stays null until init assigns it.
        /// </summary>
        DH224Scale ss_client = null;

        /// <summary>
        /// 配料点称皮重状态
        /// </summary>
        DH224_Balance_Info BalanceInfo = new DH224_Balance_Info();

        private configs _cfg;//_cfg主要用于后面的初始化函数

        private static string cfg1 = ConfigurationManager.AppSettings["cfg1"];
        public bool DoScaleClearTare(int scalno, bool errorPromptFlag)
        {
            ss_client.DH224_ClearTare();
            return true;
        }

        public string GetScaleAll(int scalno)
        {
            // Takes a fresh reading into BalanceInfo before formatting; nothing here is cached
            // from an earlier call.
            ss_client.DH224_GetWeight(ref BalanceInfo);
            // Builds nine semicolon-separated fields: gross (s_gross_net plus s_tare), tare, net,
            // unit, stable flag, over-capacity flag, under-zero flag, then increament and digital
            // from the first config list. E.g. net "12.5", tare "2.5", stable gives
            // "15;2.5;12.5;<unit>;1;0;0;<increament>;<digital>". A non-numeric weight string makes
            // double.Parse throw FormatException, and parsing follows the current culture.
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
            // No device command is sent; the request is accepted as a no-op.
            return true;
        }

        public bool DoScaleKeyboardTare(int scalno, string tare, bool errorPromptFlag)
        {
            // The tare string is passed on unchanged, so its format is whatever DH224_DigitalTare
            // accepts.
            ss_client.DH224_DigitalTare(tare);
            return true;
        }

        public bool DoScalePushButtonTare(int scalno, bool errorPromptFlag)
        {
            // A missing tare_log key becomes the empty string. Only the exact, case-sensitive
            // value "Y" writes a timestamped entry, and that entry is written before the tare
            // command is sent.
            string log = System.Configuration.ConfigurationManager.AppSettings["tare_log"] == null ? "" : System.Configuration.ConfigurationManager.AppSettings["tare_log"].ToString(); ;

            if (log == "Y")
            {
                IxteTix.Logs.WriteLog("当前去皮:", DateTime.Now.ToString());
            }
            ss_client.DH224_Tare();
            return true;
        }

        public bool DoScaleZeroCmd(int scalno, bool errorPromptFlag)
        {
            ss_client.DH224_Zero();
            return true;
        }

        public string[] GetScaleDisplayGNTUTSinfo(int scalno)
        {
            // Returns null, so callers must check for null before indexing.
            return null;
        }

        public string GetScaleDisplayGross(int scalno)
        {
            ss_client.DH224_GetWeight(ref BalanceInfo);
            // Gross is derived as net plus tare, e.g. "12.5" and "2.5" give "15". Unlike the net
            // and tare getters, this returns a reformatted double rather than the device string.
            return (double.Parse(BalanceInfo.s_gross_net) + double.Parse(BalanceInfo.s_tare)).ToString();
        }

        public string GetScaleDisplayNet(int scalno)
        {
            ss_client.DH224_GetWeight(ref BalanceInfo);
            // Returns the device string without parsing, so its format is exactly what the client
            // supplied.
            return BalanceInfo.s_gross_net;
        }

        public string GetScaleDisplayTare(int scalno)
        {
            ss_client.DH224_GetWeight(ref BalanceInfo);
            return BalanceInfo.s_tare;
        }

        public string GetScaleDisplayUint(int scalno)
        {
            ss_client.DH224_GetWeight(ref BalanceInfo);
            return BalanceInfo.s_unit;
        }

        public double GetScaleIncrement(int scalno)
        {
            double increment = 0;
            try
            {
                // Any failure is swallowed and yields 0, such as a null _cfg before init, an empty
                // lists, or a non-numeric increament. E.g. "0.01" gives 0.01 and "abc" gives 0.
                increment = double.Parse(this._cfg.lists[0].increament);
            }
            catch { }
            return increment;
        }

        public void init(configs cfg)
        {
            // The client is built before _cfg is stored, so if the constructor throws, _cfg keeps
            // its previous value.
            this.ss_client = new DH224Scale(cfg);
            this._cfg = cfg;
        }

        public bool IsScaleMotion(int scalno)
        {
            ss_client.DH224_GetWeight(ref BalanceInfo);
            // Returns true unless b_static is 1, the stable flag GetScaleAll writes as "1".
            return BalanceInfo.b_static != 1 ? true : false;
        }

        public bool IsScaleNetMode(int scalno)
        {
            ss_client.DH224_GetWeight(ref BalanceInfo);
            // Only the exact value 1 gives true; any other b_net value reads as false.
            return BalanceInfo.b_net == 1 ? true : false;
        }

        public bool IsScaleOverCapacity(int scalno)
        {
            ss_client.DH224_GetWeight(ref BalanceInfo);
            return BalanceInfo.b_overcap == 1 ? true : false;
        }

        public bool IsScaleUnderZero(int scalno)
        {
            ss_client.DH224_GetWeight(ref BalanceInfo);
            return BalanceInfo.b_Nweight == 1 ? true : false;
        }
        /// <summary>
        /// The calibration members do nothing on this scale: the setters and commands report true,
        /// and GetScaleStd returns a default stdData.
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
        /// Empty; warning requests are ignored.
        /// </summary>
        public void setWarning(string led)
        {

        }
    }
}
