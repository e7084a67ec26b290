/*
 * Wraps an R2000Scale behind the ScalesInf calls for one balance. Each read first refreshes the
 * shared BalanceInfo with R2000_GetWeight and then answers from it, and each command goes straight
 * to the client and reports true. init creates the client and keeps the configuration, whose first
 * list entry supplies increment and digits. The blank-display, standard and warning calls return
 * fixed values without touching the client.
 */
using System;

namespace IOServers.Scaletools
{
    /// <summary>
    /// Adapter for type "ohausrange" over R2000Scale. init must run before any other member.
    /// </summary>
    public class ScalesRange2000 : ScalesInf
    {
        /// <summary>
        /// Created by init and used by every command and read, so any of those called before init
        /// throws NullReferenceException.
        /// </summary>
        R2000Scale ss_client = null;

        /// <summary>
        /// Shared by all reads and overwritten by each one, so its fields reflect the latest
        /// R2000_GetWeight call made by any method.
        /// </summary>
        R2000_Balance_Info BalanceInfo = new R2000_Balance_Info();

        private configs _cfg;

        public bool DoScaleClearTare(int scalno, bool errorPromptFlag)
        {
            ss_client.R2000_ClearTare();
            return true;
        }

        public string GetScaleAll(int scalno)
        {
            // With s_gross_net "  10.00" and s_tare "  2.50" the text begins "12.5;2.5;10;", with
            // gross rebuilt as net plus tare. A weight that does not parse in the current culture
            // throws FormatException, and so does an empty configuration list.
            ss_client.R2000_GetWeight(ref BalanceInfo);
            // gross;tare;net;unit;stable;overcap;negative;increment;digits. The balance sends the
            // weight padded with spaces, so tare and net go through double.Parse too.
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
            ss_client.R2000_DigitalTare(tare);
            return true;
        }

        public bool DoScalePushButtonTare(int scalno, bool errorPromptFlag)
        {
            // A missing tare_log setting counts as "", so only the exact value Y logs the time
            // before the tare command is sent.
            string log = System.Configuration.ConfigurationManager.AppSettings["tare_log"] == null ? "" : System.Configuration.ConfigurationManager.AppSettings["tare_log"].ToString();

            if (log == "Y")
            {
                IxteTix.Logs.WriteLog("当前去皮:", DateTime.Now.ToString());
            }
            ss_client.R2000_Tare();
            return true;
        }

        public bool DoScaleZeroCmd(int scalno, bool errorPromptFlag)
        {
            ss_client.R2000_Zero();
            return true;
        }

        public string[] GetScaleDisplayGNTUTSinfo(int scalno)
        {
            return null;
        }

        public string GetScaleDisplayGross(int scalno)
        {
            ss_client.R2000_GetWeight(ref BalanceInfo);
            // Gross is rebuilt the same way as in GetScaleAll, net plus tare, and comes back
            // formatted by double, not as the balance sent it.
            return (double.Parse(BalanceInfo.s_gross_net) + double.Parse(BalanceInfo.s_tare)).ToString();
        }

        public string GetScaleDisplayNet(int scalno)
        {
            ss_client.R2000_GetWeight(ref BalanceInfo);
            // Only the padding is trimmed, so "  10.00" comes back as "10.00" while GetScaleAll
            // reports the same weight as "10".
            return BalanceInfo.s_gross_net.Trim();
        }

        public string GetScaleDisplayTare(int scalno)
        {
            ss_client.R2000_GetWeight(ref BalanceInfo);
            return BalanceInfo.s_tare.Trim();
        }

        public string GetScaleDisplayUint(int scalno)
        {
            ss_client.R2000_GetWeight(ref BalanceInfo);
            return BalanceInfo.s_unit;
        }

        public double GetScaleIncrement(int scalno)
        {
            double increment = 0;
            try
            {
                // A missing configuration, an empty list or an increment that does not parse all
                // leave the result at 0 instead of throwing.
                increment = double.Parse(this._cfg.lists[0].increament);
            }
            catch { }
            return increment;
        }

        /// <summary>
        /// Must run before any other member. Calling it again replaces both the client and the
        /// configuration.
        /// </summary>
        public void init(configs cfg)
        {
            this.ss_client = new R2000Scale(cfg);
            this._cfg = cfg;
        }

        public bool IsScaleMotion(int scalno)
        {
            ss_client.R2000_GetWeight(ref BalanceInfo);
            // Any b_static other than 1 counts as motion, not only 0.
            return BalanceInfo.b_static != 1;
        }

        public bool IsScaleNetMode(int scalno)
        {
            ss_client.R2000_GetWeight(ref BalanceInfo);
            return BalanceInfo.b_net == 1;
        }

        public bool IsScaleOverCapacity(int scalno)
        {
            ss_client.R2000_GetWeight(ref BalanceInfo);
            return BalanceInfo.b_overcap == 1;
        }

        public bool IsScaleUnderZero(int scalno)
        {
            ss_client.R2000_GetWeight(ref BalanceInfo);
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
