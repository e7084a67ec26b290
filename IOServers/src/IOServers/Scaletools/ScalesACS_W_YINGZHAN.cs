/*
 * Adapts one weighing scale to the ScalesInf interface by forwarding commands to an
 * ACS_W_YINGZHAN_Cmd client and reading results from a shared ACS_W_YINGZHAN_Balance_Info
 * snapshot. init must run first, because it creates the client and stores the configuration. Each
 * read method first asks the client to refresh the snapshot and then reads its fields. Gross
 * weight is not read directly: it is computed as net plus tare. The step size and digit count come
 * from the first configuration entry.
 */
using System;
using System.Configuration;
using System.IO.Ports;

namespace IOServers.Scaletools
{
    /// <summary>
    /// Holds the latest reading. The adapter treats each b_ flag as set only when it equals 1, and
    /// any other value as clear.
    /// </summary>
    public class ACS_W_YINGZHAN_Balance_Info
    {
        public byte b_connect;
        public byte b_static;
        public byte b_overcap;
        public byte b_Nweight;
        public byte b_coz;
        public byte b_net;
        /// <summary>
        /// Holds the net weight as text. GetScaleDisplayNet returns it unchanged, while gross is
        /// derived by adding s_tare to it.
        /// </summary>
        public string s_gross_net = "0";
        public string s_tare = "0";
        public string s_zero = "0";
        public string s_unit = "kg";

        /// <summary>
        /// Sets the same defaults as the field initializers, so a snapshot that has never been
        /// polled reads as zero kg.
        /// </summary>
        public ACS_W_YINGZHAN_Balance_Info()
        {
            s_gross_net = "0";
            s_tare = "0";
            s_zero = "0";
            s_unit = "kg";
        }
    }

    public class ScalesACS_W_YINGZHAN : ScalesInf
    {
        /// <summary>
        /// Stays null until init creates it, so every command or read before init fails on this
        /// field.
        /// </summary>
        private ACS_W_YINGZHAN_Cmd ss_client = null;
        /// <summary>
        /// A single instance is refilled in place through the ref argument on every poll, so its
        /// values reflect only the most recent reading.
        /// </summary>
        private ACS_W_YINGZHAN_Balance_Info BalanceInfo = new ACS_W_YINGZHAN_Balance_Info();
        private static String cfg1 = ConfigurationManager.AppSettings["cfg1"];
        private configs _cfg;

        public bool DoScaleClearTare(int scalno, bool errorPromptFlag)
        {
            this.ss_client.ClearTare();
            return true;
        }

        public string GetScaleAll(int scalno)
        {
            // Polls once before building the string, so all fields come from the same reading.
            this.ss_client.ACS_W_YINGZHAN_GetWeight(ref this.BalanceInfo);
            double grossValue = 0d;
            double netValue = 0d;
            double tareValue = 0d;
            // A failed parse leaves the value at 0. For example, net "9.5" and tare "0.5" give a
            // gross of 10.
            Double.TryParse(BalanceInfo.s_gross_net, out netValue);
            Double.TryParse(BalanceInfo.s_tare, out tareValue);
            grossValue = netValue + tareValue;
            // The fields are joined with semicolons in this order: gross, tare, net, unit, stable,
            // overcapacity, negative, increment, digits. For example: "10;0.5;9.5;kg;1;0;0;…".
            return grossValue.ToString() + ";" +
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
            this.ss_client.DigitalTare(tare);
            return true;
        }

        public bool DoScalePushButtonTare(int scalno, bool errorPromptFlag)
        {
            // Logging is enabled only when the tare_log setting is exactly "Y". A missing setting
            // becomes an empty string and turns logging off.
            string tare_log = (ConfigurationManager.AppSettings["tare_log"] == null) ? "" : ConfigurationManager.AppSettings["tare_log"].ToString();
            if (tare_log == "Y")
            {
                IxteTix.Logs.WriteLog("当前去皮:", DateTime.Now.ToString());
            }
            this.ss_client.Tare();
            return true;
        }

        public bool DoScaleZeroCmd(int scalno, bool errorPromptFlag)
        {
            this.ss_client.Zero();
            return true;
        }

        public string[] GetScaleDisplayGNTUTSinfo(int scalno)
        {
            throw new NotSupportedException();
        }

        public string GetScaleDisplayGross(int scalno)
        {
            this.ss_client.ACS_W_YINGZHAN_GetWeight(ref this.BalanceInfo);
            double grossValue = 0d;
            double netValue = 0d;
            double tareValue = 0d;
            Double.TryParse(BalanceInfo.s_gross_net, out netValue);
            Double.TryParse(BalanceInfo.s_tare, out tareValue);
            grossValue = netValue + tareValue;
            return grossValue.ToString();
        }

        public string GetScaleDisplayNet(int scalno)
        {
            this.ss_client.ACS_W_YINGZHAN_GetWeight(ref this.BalanceInfo);
            return this.BalanceInfo.s_gross_net;
        }

        public string GetScaleDisplayTare(int scalno)
        {
            this.ss_client.ACS_W_YINGZHAN_GetWeight(ref this.BalanceInfo);
            return this.BalanceInfo.s_tare;
        }

        public string GetScaleDisplayUint(int scalno)
        {
            this.ss_client.ACS_W_YINGZHAN_GetWeight(ref this.BalanceInfo);
            return this.BalanceInfo.s_unit;
        }

        public double GetScaleIncrement(int scalno)
        {
            double increment = 0.0;
            try
            {
                // Always reads the first configuration entry, whatever scalno is. Text that does
                // not parse is swallowed here, so the method returns 0.
                increment = double.Parse(_cfg.lists[0].increament);
            }
            catch
            {
            }
            return increment;
        }

        /// <summary>
        /// The client gets the same configuration object that is kept for the increment and digit
        /// lookups.
        /// </summary>
        public void init(configs cfg)
        {
            this.ss_client = new ACS_W_YINGZHAN_Cmd(cfg);
            this._cfg = cfg;
        }

        /// <summary>
        /// Returns true unless the stability flag is 1, meaning the reading is steady.
        /// </summary>
        public bool IsScaleMotion(int scalno)
        {
            this.ss_client.ACS_W_YINGZHAN_GetWeight(ref this.BalanceInfo);
            return this.BalanceInfo.b_static != 1;
        }

        public bool IsScaleNetMode(int scalno)
        {
            // Like the other flag checks, this polls first, so every call costs one device read.
            this.ss_client.ACS_W_YINGZHAN_GetWeight(ref this.BalanceInfo);
            return this.BalanceInfo.b_net == 1;
        }

        public bool IsScaleOverCapacity(int scalno)
        {
            this.ss_client.ACS_W_YINGZHAN_GetWeight(ref this.BalanceInfo);
            return this.BalanceInfo.b_overcap == 1;
        }

        public bool IsScaleUnderZero(int scalno)
        {
            this.ss_client.ACS_W_YINGZHAN_GetWeight(ref this.BalanceInfo);
            return this.BalanceInfo.b_Nweight == 1;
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
