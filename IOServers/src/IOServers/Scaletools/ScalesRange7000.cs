/*
 * Wraps an R7000Scale behind the ScalesInf calls for one scale, following the same pattern as the
 * Ranger 2000 adapter. Each read calls R7000_GetWeight into the shared BalanceInfo and answers
 * from it. Each command passes to the client and reports true whatever the client did. init sets
 * up the client and configuration, and the first configuration list entry provides increment and
 * digits.
 */
using System;

namespace IOServers.Scaletools
{
    /// <summary>
    /// Adapter for type "range7000" over R7000Scale. init must run before any other member.
    /// </summary>
    public class ScalesRange7000 : ScalesInf
    {
        /// <summary>
        /// Null until init runs, so reads and commands before it throw NullReferenceException.
        /// </summary>
        R7000Scale ss_client = null;

        /// <summary>
        /// One buffer for all reads. Each call overwrites it, so its fields describe only the most
        /// recent reading.
        /// </summary>
        R7000_Balance_Info BalanceInfo = new R7000_Balance_Info();

        private configs _cfg;

        public bool DoScaleClearTare(int scalno, bool errorPromptFlag)
        {
            ss_client.R7000_ClearTare();
            return true;
        }

        public string GetScaleAll(int scalno)
        {
            // Given s_gross_net "10.00" and s_tare "2.50", the reply starts "12.5;2.5;10;". Net
            // and tare are reparsed and reformatted, and gross is their sum. A weight that will
            // not parse, or an empty configuration list, throws to the caller.
            ss_client.R7000_GetWeight(ref BalanceInfo);
            // gross;tare;net;unit;stable;overcap;negative;increment;digits.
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
            return true;
        }

        public bool DoScaleKeyboardTare(int scalno, string tare, bool errorPromptFlag)
        {
            ss_client.R7000_DigitalTare(tare);
            return true;
        }

        public bool DoScalePushButtonTare(int scalno, bool errorPromptFlag)
        {
            // Only a tare_log setting of exactly Y logs the time. A missing setting is treated as
            // "".
            string log = System.Configuration.ConfigurationManager.AppSettings["tare_log"] == null ? "" : System.Configuration.ConfigurationManager.AppSettings["tare_log"].ToString();

            if (log == "Y")
            {
                IxteTix.Logs.WriteLog("当前去皮:", DateTime.Now.ToString());
            }
            ss_client.R7000_Tare();
            return true;
        }

        public bool DoScaleZeroCmd(int scalno, bool errorPromptFlag)
        {
            ss_client.R7000_Zero();
            return true;
        }

        public string[] GetScaleDisplayGNTUTSinfo(int scalno)
        {
            return null;
        }

        public string GetScaleDisplayGross(int scalno)
        {
            ss_client.R7000_GetWeight(ref BalanceInfo);
            // Computed rather than read: net plus tare, parsed with the current culture.
            return (double.Parse(BalanceInfo.s_gross_net) + double.Parse(BalanceInfo.s_tare)).ToString();
        }

        public string GetScaleDisplayNet(int scalno)
        {
            ss_client.R7000_GetWeight(ref BalanceInfo);
            // The balance text is returned untouched, with no trimming or parsing, so it may
            // differ in form from the net field of GetScaleAll.
            return BalanceInfo.s_gross_net;
        }

        public string GetScaleDisplayTare(int scalno)
        {
            ss_client.R7000_GetWeight(ref BalanceInfo);
            // Untouched balance text, like the net value above.
            return BalanceInfo.s_tare;
        }

        public string GetScaleDisplayUint(int scalno)
        {
            ss_client.R7000_GetWeight(ref BalanceInfo);
            return BalanceInfo.s_unit;
        }

        public double GetScaleIncrement(int scalno)
        {
            double increment = 0;
            try
            {
                // A failure here, whether from a missing configuration, no list entries or
                // unparsable text, is swallowed and 0 is returned.
                increment = double.Parse(this._cfg.lists[0].increament);
            }
            catch { }
            return increment;
        }

        /// <summary>
        /// Required before any other call. A second call swaps in a new client and configuration.
        /// </summary>
        public void init(configs cfg)
        {
            this.ss_client = new R7000Scale(cfg);
            this._cfg = cfg;
        }

        public bool IsScaleMotion(int scalno)
        {
            ss_client.R7000_GetWeight(ref BalanceInfo);
            // Motion means any b_static value other than 1.
            return BalanceInfo.b_static != 1;
        }

        public bool IsScaleNetMode(int scalno)
        {
            ss_client.R7000_GetWeight(ref BalanceInfo);
            return BalanceInfo.b_net == 1;
        }

        public bool IsScaleOverCapacity(int scalno)
        {
            ss_client.R7000_GetWeight(ref BalanceInfo);
            return BalanceInfo.b_overcap == 1;
        }

        public bool IsScaleUnderZero(int scalno)
        {
            ss_client.R7000_GetWeight(ref BalanceInfo);
            return BalanceInfo.b_Nweight == 1;
        }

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

        public void setWarning(string led)
        {

        }
    }
}
