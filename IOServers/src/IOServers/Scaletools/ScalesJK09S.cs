/*
 * Adapts a JK09SScale client to ScalesInf. init creates the client from the config, and each
 * weight query first calls SICS_GetWeight to refresh the shared BalanceInfo, then reads its string
 * and flag fields. Commands forward to the client's SICS_ methods and report true, the increment
 * and digits come from the first config entry, and scalno is not read.
 */
namespace IOServers.Scaletools
{
    public class ScalesJK09S : ScalesInf
    {
        private JK09SScale ss_client = null;
        private JK09SINFO BalanceInfo = new JK09SINFO();
        private configs _cfg;
        public bool DoScaleClearTare(int scalno, bool errorPromptFlag)
        {
            ss_client.SICS_ClearTare();
            return true;
        }

        public string GetScaleAll(int scalno)
        {
            ss_client.SICS_GetWeight(ref BalanceInfo);
            // Gross is the parsed net plus tare, e.g. "12.5" and "0.5" give 13; non-numeric fields
            // make double.Parse throw.
            return (double.Parse(BalanceInfo.s_gross_net)+double.Parse(BalanceInfo.s_tare)) + ";" + BalanceInfo.s_tare + ";" + BalanceInfo.s_gross_net + ";" + BalanceInfo.s_unit + ";" + ((BalanceInfo.b_static==1) ?1 : 0) + ";" + BalanceInfo.b_overcap.ToString() + ";" + BalanceInfo.b_Nweight.ToString() + ";"+_cfg.lists[0].increament+";"+_cfg.lists[0].digital;
        }

        public bool DoScaleDisplayBlankSwitch(int scalno,bool blankDisplayFlag)
        {
            return true;
        }

        public bool DoScaleKeyboardTare(int scalno,string tare,bool errorPromptFlag)
        {
               ss_client.SICS_DigitalTare(tare);
            return true;
        }

        public bool DoScalePushButtonTare(int scalno, bool errorPromptFlag)
        {
            ss_client.SICS_Tare();
            return true;
        }

        public bool DoScaleZeroCmd(int scalno,bool errorPromptFlag)
        {
            ss_client.SICS_Zero();
            return true;
        }

        public string[] GetScaleDisplayGNTUTSinfo(int scalno)
        {
            return null;
        }

        public string GetScaleDisplayGross(int scalno)
        {
            ss_client.SICS_GetWeight(ref BalanceInfo);
            return ((double.Parse( BalanceInfo.s_gross_net) + double.Parse( BalanceInfo.s_tare)).ToString());
        }

        public string GetScaleDisplayNet(int scalno)
        {
            ss_client.SICS_GetWeight(ref BalanceInfo);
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

        public double GetScaleIncrement(int scalno)
        {
            double increment = 0;
            try
            {
                // A missing or unparseable config value leaves the result at 0.
                increment = double.Parse(_cfg.lists[0].increament);
            }
            catch
            {

            }
            return increment;
        }

        public void init(configs cfg)
        {
            // The client must exist before any other method runs, since they all dereference
            // ss_client.
            ss_client = new JK09SScale(cfg);
            _cfg = cfg;
        }

        public bool IsScaleMotion(int scalno)
        {
            
            ss_client.SICS_GetWeight(ref BalanceInfo);
            // The value is true unless the polled b_static equals 1, the stable flag.
            return BalanceInfo.b_static != 1;
        }

        public bool IsScaleNetMode(int scalno)
        {
            ss_client.SICS_GetWeight(ref BalanceInfo);
            // Each flag check polls the scale anew and compares the flag with 1.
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
