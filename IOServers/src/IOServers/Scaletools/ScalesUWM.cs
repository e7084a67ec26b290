/*
 * Adapts a UWMScale client to ScalesInf. init builds the client from the config, and each query
 * calls UWM_GetWeight to refresh the shared BalanceInfo before reading its fields. Commands
 * forward to UWM_ methods and return true, the increment and digits come from the first config
 * entry, and scalno is not read.
 */
using System;

namespace IOServers.Scaletools
{
    public class ScalesUWM : ScalesInf
    {
        private UWMScale ss_client = null;
        private UWM_Balance_Info BalanceInfo = new UWM_Balance_Info();
        private configs _cfg;
        public bool DoScaleClearTare(int scalno, bool errorPromptFlag)
        {
            ss_client.UWM_ClearTare();
            return true;
        }

        public string GetScaleAll(int scalno)
        {
            ss_client.UWM_GetWeight(ref BalanceInfo);
            // Tare and net go through double.Parse, so "0.50" is output as 0.5 and non-numeric
            // text throws; gross is their sum.
            return (double.Parse(BalanceInfo.s_gross_net)+double.Parse(BalanceInfo.s_tare)) + ";" + double.Parse(BalanceInfo.s_tare) + ";" + double.Parse(BalanceInfo.s_gross_net) + ";" + BalanceInfo.s_unit + ";" + ((BalanceInfo.b_static==1) ?1 : 0) + ";" + BalanceInfo.b_overcap.ToString() + ";" + BalanceInfo.b_Nweight.ToString() + ";"+_cfg.lists[0].increament+";"+_cfg.lists[0].digital;
        }

        public bool DoScaleDisplayBlankSwitch(int scalno,bool blankDisplayFlag)
        {
            return true;
        }

        public bool DoScaleKeyboardTare(int scalno,string tare,bool errorPromptFlag)
        {
               ss_client.UWM_DigitalTare(tare);
            return true;
        }

        public bool DoScalePushButtonTare(int scalno, bool errorPromptFlag)
        {
            // When the tare_log app setting is "Y", the current time is logged before the tare is
            // sent; a missing setting counts as "".
            string sTareLog = System.Configuration.ConfigurationManager.AppSettings["tare_log"] == null ? "" : System.Configuration.ConfigurationManager.AppSettings["tare_log"].ToString();
            if (sTareLog == "Y")
            {
                IxteTix.Logs.WriteLog("当前去皮:", DateTime.Now.ToString());
            }
            ss_client.UWM_Tare();
            return true;
        }

        public bool DoScaleZeroCmd(int scalno,bool errorPromptFlag)
        {
            ss_client.UWM_Zero();
            return true;
        }

        public string[] GetScaleDisplayGNTUTSinfo(int scalno)
        {
            return null;
        }

        public string GetScaleDisplayGross(int scalno)
        {
            ss_client.UWM_GetWeight(ref BalanceInfo);
            return ((double.Parse(BalanceInfo.s_gross_net) + double.Parse(BalanceInfo.s_tare)).ToString());
        }

        public string GetScaleDisplayNet(int scalno)
        {
            ss_client.UWM_GetWeight(ref BalanceInfo);
            return BalanceInfo.s_gross_net;
        }

        public string GetScaleDisplayTare(int scalno)
        {
            ss_client.UWM_GetWeight(ref BalanceInfo);
            return BalanceInfo.s_tare;
        }

        public string GetScaleDisplayUint(int scalno)
        {
            ss_client.UWM_GetWeight(ref BalanceInfo);
            return BalanceInfo.s_unit;
        }

        public double GetScaleIncrement(int scalno)
        {
            double increment = 0;
            try
            {
                // A missing or unparseable config value leaves the result at 0.
                increment = double.Parse(_cfg.lists[0].increament);
            }catch
            {

            }
            return increment;

        }

        public void init(configs cfg)
        {
            // Every other method dereferences ss_client, so init must run first.
            ss_client = new UWMScale(cfg);
            _cfg = cfg;
        }

        public bool IsScaleMotion(int scalno)
        {
            
            ss_client.UWM_GetWeight(ref BalanceInfo);
            // Returns true unless the polled b_static equals 1.
            return BalanceInfo.b_static != 1;
        }

        public bool IsScaleNetMode(int scalno)
        {
            ss_client.UWM_GetWeight(ref BalanceInfo);
            // Each flag check polls the scale anew and compares the flag with 1.
            return BalanceInfo.b_net == 1;
        }

        public bool IsScaleOverCapacity(int scalno)
        {
            ss_client.UWM_GetWeight(ref BalanceInfo);
            return BalanceInfo.b_overcap == 1;
        }

        public bool IsScaleUnderZero(int scalno)
        {
            ss_client.UWM_GetWeight(ref BalanceInfo);
            return BalanceInfo.b_Nweight == 1;
        }


        public bool SetScaleStd(int scaleNo, stdData stddata)
        {
            // The standard-weight methods return fixed results without contacting the scale.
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
