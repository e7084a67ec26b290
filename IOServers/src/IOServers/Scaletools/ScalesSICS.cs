/*
 * Adapts a SICSScale client to ScalesInf and can also rescale readings for display. init builds
 * the client and stores the configs; the other members depend on both and throw
 * NullReferenceException if called first. Every query passes the BalanceInfo field by ref to
 * SICS_GetWeight, then reads it, so each result reflects a new poll. Only GetScaleAll consults the
 * process-wide cfg1 switch, which divides weights by 1000 and labels them "kg". The separate
 * gross, net, tare and unit getters return unscaled device values.
 */
using System;
using IOServers.Scaletools;
using System.Configuration;

namespace IOServers.Scaletools
{
    /// <summary>
    /// 针对不同的称，__可以分别继承scalesInf类__
    /// </summary>
    public class ScalesSics : ScalesInf
    {
        /// <summary>
        /// Null until init creates it from the configs.
        /// </summary>
        SICSScale ss_client = null;

        /// <summary>
        /// 配料点称皮重状态
        /// </summary>
        t_Balance_Info BalanceInfo = new t_Balance_Info();

        private configs _cfg;//_cfg主要用于后面的初始化函数

        /// <summary>
        /// cfg1 is read once, when the type is first used, and is shared by every instance. A later
        /// change to the setting is not seen by the running process.
        /// </summary>
        private static string cfg1 = ConfigurationManager.AppSettings["cfg1"];

        public bool DoScaleClearTare(int scalno, bool errorPromptFlag)
        {
            ss_client.SICS_ClearTare();
            return true;
        }

        public string GetScaleAll(int scalno)
        {
           
            // Polls the device before building the string.
            ss_client.SICS_GetWeight(ref BalanceInfo);

            
            // When cfg1 is "Y", the weights are divided by 1000 and the unit is forced to "kg";
            // e.g. net "1500" and tare "500" give "2;0.5;1.5;kg;...". Otherwise tare and net keep
            // the device strings, and only gross is parsed and summed. Any other cfg1 value,
            // including null, takes the unscaled branch.
            return (cfg1 =="Y"?(double.Parse(BalanceInfo.s_gross_net) + double.Parse(BalanceInfo.s_tare))/1000:double.Parse(BalanceInfo.s_gross_net) + double.Parse(BalanceInfo.s_tare)) + ";"
                + (cfg1 == "Y" ? (double.Parse(BalanceInfo.s_tare) / 1000).ToString() : BalanceInfo.s_tare) + ";"
                + (cfg1 == "Y" ? (double.Parse(BalanceInfo.s_gross_net) / 1000).ToString() : BalanceInfo.s_gross_net) + ";"
                + (cfg1 == "Y" ? "kg" : BalanceInfo.s_unit) + ";"
                + (BalanceInfo.b_static == 1 ? "1" : "0") + ";"
                + BalanceInfo.b_overcap.ToString() + ";"
                + BalanceInfo.b_Nweight.ToString() + ";"
                + _cfg.lists[0].increament + ";"
                + _cfg.lists[0].digital;
        }

        public bool DoScaleDisplayBlankSwitch(int scalno, bool blankDisplayFlag)
        {
            // No command is sent to the device.
            return true;
        }

        public bool DoScaleKeyboardTare(int scalno, string tare, bool errorPromptFlag)
        {
            // The tare text is passed unchanged to SICS_DigitalTare.
            ss_client.SICS_DigitalTare(tare);
            return true;
        }

        public bool DoScalePushButtonTare(int scalno, bool errorPromptFlag)
        {
            // A missing key gives "". Only an exact "Y" logs a timestamp, and it does so before
            // the tare command.
            string tare_log = System.Configuration.ConfigurationManager.AppSettings["tare_log"] == null ? "" : System.Configuration.ConfigurationManager.AppSettings["tare_log"].ToString(); ;

            if (tare_log == "Y")
            {
                IxteTix.Logs.WriteLog("当前去皮:", DateTime.Now.ToString());
            }
            ss_client.SICS_Tare();
            return true;
        }

        public bool DoScaleZeroCmd(int scalno, bool errorPromptFlag)
        {
            ss_client.SICS_Zero();
            return true;
        }

        public string[] GetScaleDisplayGNTUTSinfo(int scalno)
        {
            // Returns null, which callers must check for.
            return null;
        }

        public string GetScaleDisplayGross(int scalno)
        {            
            ss_client.SICS_GetWeight(ref BalanceInfo);            
                // No cfg1 scaling is applied here, so with cfg1 "Y" this value is 1000 times the
                // gross field of GetScaleAll.
                return (double.Parse(BalanceInfo.s_gross_net) + double.Parse(BalanceInfo.s_tare)).ToString();          
           
        }

        public string GetScaleDisplayNet(int scalno)
        {
            ss_client.SICS_GetWeight(ref BalanceInfo);
            // Raw device net string, also unaffected by cfg1.
            return BalanceInfo.s_gross_net;
           
        }

        public string GetScaleDisplayTare(int scalno)
        {
            ss_client.SICS_GetWeight(ref BalanceInfo);
            return  BalanceInfo.s_tare;
        }

        public string GetScaleDisplayUint(int scalno)
        {
            ss_client.SICS_GetWeight(ref BalanceInfo);
            return BalanceInfo.s_unit;
        }

        public double GetScaleIncrement(int scalno)
        {
            double increment = 0;
            try
            {
                // Parse failures, a null _cfg or an empty lists are swallowed, and the result is
                // 0.
                increment = double.Parse(this._cfg.lists[0].increament);
            }
            catch { }
            return  increment;
        }

        public void init(configs cfg)
        {
            // The client is created before the configs are stored.
            this.ss_client = new SICSScale(cfg);
            this._cfg = cfg;
        }

        public bool IsScaleMotion(int scalno)
        {
            ss_client.SICS_GetWeight(ref BalanceInfo);
            // Returns true unless b_static is 1, the stable flag GetScaleAll writes as "1".
            return BalanceInfo.b_static !=1?true:false;
        }

        public bool IsScaleNetMode(int scalno)
        {
            ss_client.SICS_GetWeight(ref BalanceInfo);
            // True only for b_net exactly 1.
            return BalanceInfo.b_net == 1 ? true : false;
        }

        public bool IsScaleOverCapacity(int scalno)
        {
            ss_client.SICS_GetWeight(ref BalanceInfo);
            return BalanceInfo.b_overcap == 1 ? true : false;            
        }

        public bool IsScaleUnderZero(int scalno)
        {
            ss_client.SICS_GetWeight(ref BalanceInfo);
            return BalanceInfo.b_Nweight == 1 ? true : false;
        }
        /// <summary>
        /// The calibration members are inert: they report true or return a default stdData.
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
        /// Ignores warning requests.
        /// </summary>
        public void setWarning(string led)
        {

        }
    }
}
