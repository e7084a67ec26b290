/*
 * Adapts a balance client to the ScalesInf contract. init builds the SICSTCP client from the
 * configs and keeps those configs for the increment and digits values. Every read method first
 * calls SICS_GetWeight to refresh the one shared BalanceInfo, then returns a single field or flag
 * from it. Command methods pass straight to the client and return true, while the calibration,
 * blanking and warning members do nothing.
 */
using System;
using System.Configuration;

namespace IOServers.Scaletools
{
    /// <summary>
    /// SICS balance over TCP; same result layout as the serial driver, each query re-reading the
    /// weight first.
    /// </summary>
    public class ScalesSicsTCP : ScalesInf
    {
        private SICSTCP ss_client = null;
        /// <summary>
        /// Passed by ref on each read so the client can fill it. Every query overwrites the last
        /// reading, so values from two separate calls may come from different readings.
        /// </summary>
        private t_Balance_Info BalanceInfo = new t_Balance_Info();
        private static String cfg1 = ConfigurationManager.AppSettings["cfg1"];
        /// <summary>
        /// Only lists[0] is ever read, so the scalno argument never selects a configuration entry.
        /// </summary>
        private configs _cfg;

        public bool DoScaleClearTare(int scalno, bool errorPromptFlag)
        {
            this.ss_client.SICS_ClearTare();
            // The result is true whatever the balance did; a failure shows only if the client
            // throws.
            return true;
        }

        /// <summary>
        /// The field order is gross;tare;net;unit;stable;overcap;underzero;increment;digits. For
        /// example, net "2.5", tare "0.5", unit "kg", stable and other flags 0 give
        /// "3;0.5;2.5;kg;1;0;0;" plus the config values. The stable field is normalised to "1" or
        /// "0", but the overcap and under-zero fields are the raw byte values.
        /// </summary>
        public string GetScaleAll(int scalno)
        {
            this.ss_client.SICS_GetWeight(ref BalanceInfo);
            // Unlike the serial driver, double.Parse throws here when net or tare cannot be
            // parsed, and on null.
            return (double.Parse(BalanceInfo.s_gross_net) + double.Parse(BalanceInfo.s_tare)) + ";" +
                this.BalanceInfo.s_tare + ";" +
                        this.BalanceInfo.s_gross_net + ";" +
                        this.BalanceInfo.s_unit + ";" +
                        (this.BalanceInfo.b_static == 1 ? "1" : "0") + ";" +
                        this.BalanceInfo.b_overcap.ToString() + ";" +
                        this.BalanceInfo.b_Nweight.ToString() + ";" +
                        _cfg.lists[0].increament + ";" +
                        _cfg.lists[0].digital;
        }

        public bool DoScaleDisplayBlankSwitch(int scalno, bool blankDisplayFlag)
        {
            return true;
        }

        public bool DoScaleKeyboardTare(int scalno, string tare, bool errorPromptFlag)
        {
            // The tare text reaches the client as given, with no parsing or range check here.
            this.ss_client.SICS_DigitalTare(tare);
            return true;
        }

        public bool DoScalePushButtonTare(int scalno, bool errorPromptFlag)
        {
            // A missing setting becomes "", and the comparison is case-sensitive, so only an exact
            // "Y" turns logging on.
            string tare_log = (ConfigurationManager.AppSettings["tare_log"] == null) ? "" : ConfigurationManager.AppSettings["tare_log"].ToString();
            if (tare_log == "Y")
            {
                // The log entry is written before the tare command is sent, so it appears even if
                // taring fails.
                IxteTix.Logs.WriteLog("当前去皮:", DateTime.Now.ToString());
            }
            this.ss_client.SICS_Tare();
            return true;
        }

        public bool DoScaleZeroCmd(int scalno, bool errorPromptFlag)
        {
            this.ss_client.SICS_Zero();
            return true;
        }

        public string[] GetScaleDisplayGNTUTSinfo(int scalno)
        {
            throw new NotSupportedException();
        }

        public string GetScaleDisplayGross(int scalno)
        {
            ss_client.SICS_GetWeight(ref BalanceInfo);
            // Gross is rebuilt as net plus tare; parse failures throw rather than counting as 0.
            return (double.Parse(BalanceInfo.s_gross_net) + double.Parse(BalanceInfo.s_tare)).ToString();
        }

        public string GetScaleDisplayNet(int scalno)
        {
            ss_client.SICS_GetWeight(ref BalanceInfo);
            // The raw string from the balance, so its number format is whatever the client stored.
            return BalanceInfo.s_gross_net;
        }

        public string GetScaleDisplayTare(int scalno)
        {
            ss_client.SICS_GetWeight(ref BalanceInfo);
            return BalanceInfo.s_tare;
        }

        public string GetScaleDisplayUint(int scalno)
        {
            ss_client.SICS_GetWeight(ref BalanceInfo);
            return BalanceInfo.s_unit;
        }

        /// <summary>
        /// Falls back to 0 when the configured increment is missing or not a number.
        /// </summary>
        public double GetScaleIncrement(int scalno)
        {
            double increment = 0.0;
            try
            {
                // If init was never called, the null reference is caught too, giving 0.
                increment = double.Parse(_cfg.lists[0].increament);
            }
            catch
            {
            }
            return increment;
        }

        /// <summary>
        /// Has to be called first; the client is created here and every other member uses it.
        /// </summary>
        public void init(configs cfg)
        {
            ss_client = new SICSTCP(cfg);
            _cfg = cfg;
        }

        /// <summary>
        /// True means the balance reports no stable reading.
        /// </summary>
        public bool IsScaleMotion(int scalno)
        {
            ss_client.SICS_GetWeight(ref BalanceInfo);
            // Any flag value other than 1, including 0, counts as motion.
            return BalanceInfo.b_static != 1;
        }

        public bool IsScaleNetMode(int scalno)
        {
            ss_client.SICS_GetWeight(ref BalanceInfo);
            return BalanceInfo.b_net == 1;
        }

        public bool IsScaleOverCapacity(int scalno)
        {
            ss_client.SICS_GetWeight(ref BalanceInfo);
            return BalanceInfo.b_overcap == 1;
        }

        public bool IsScaleUnderZero(int scalno)
        {
            ss_client.SICS_GetWeight(ref BalanceInfo);
            return BalanceInfo.b_Nweight == 1;
        }

        /// <summary>
        /// Calibration is not done by this driver, and these members report success without
        /// contacting the balance.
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
        /// The led argument is ignored.
        /// </summary>
        public void setWarning(string led)
        {

        }
    }
}
