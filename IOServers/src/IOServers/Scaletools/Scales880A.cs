/*
 * Implements ScalesInf for a terminal reached through the IND880 APIClient network client. init
 * creates the client for the configured host and connects. Each supported command then forwards to
 * m_Client.Terminal.Scale(scalno) and maps a Success enum result to true and anything else to
 * false. The display and status getters throw NotSupportedException, and the standard-weight
 * members return fixed values without contacting the terminal.
 */
using IND880.Advance.APIClient;
using IND880.Advance.APIClient.APIServiceReference;


namespace IOServers.Scaletools
{
    public class Scales880A : ScalesInf
    {
        /// <summary>
        /// Reassigned on each GetScaleAll or GetScaleIncrement call, so it holds the last scale
        /// number asked for.
        /// </summary>
        private IND880.Advance.APIClient.Scale _Scale;
        public bool DoScaleClearTare(int scalno, bool errorPromptFlag)
        {
            enumTareResult v_res = m_Client.Terminal.Scale(scalno).ClearTare();
            if (v_res == enumTareResult.Success)
            {
                return true;
            }
            else
                return false;


        }

        public bool DoScaleDisplayBlankSwitch(int scalno, bool blankDisplayFlag)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// The terminal's current tare object is reused, so only its value changes. double.Parse
        /// uses the current culture, and text that is not a number throws FormatException before
        /// any command is sent.
        /// </summary>
        public bool DoScaleKeyboardTare(int scalno, string tare, bool errorPromptFlag)
        {
            //获取空的有效的重量数据
            Weight v_Wt = m_Client.Terminal.Scale(scalno).TareWeight;
            v_Wt.WeightValue = double.Parse(tare);
            enumTareResult v_res = m_Client.Terminal.Scale(scalno).TareScale(v_Wt);
            if (v_res == enumTareResult.Success)
            {
                return true;
            }
            else
                return false;
        }

        public bool DoScalePushButtonTare(int scalno, bool errorPromptFlag)
        {
            //获取按键查询结果，是否完成执行称台去皮
            enumTareResult v_res = m_Client.Terminal.Scale(scalno).TareScale(2000);
            if (v_res == enumTareResult.Success)
            {
                return true;
            }
            else
                return false;
        }

        public bool DoScaleZeroCmd(int scalno, bool errorPromptFlag)
        {
            //获取司台清零返回支持
            enumZeroResult v_res = m_Client.Terminal.Scale(scalno).ZeroScale(2000);

            //如果执行结果为true，则返回 true
            if (v_res == enumZeroResult.Success)
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Reconnects first if the client has dropped, then returns nine ';'-separated fields:
        /// gross, tare, net, unit, stable flag, over-capacity flag, under-capacity flag, Range1
        /// resolution and gross digits. A stable 12.5 kg gross with a 0.5 tare gives
        /// "12.5;0.5;12;kg;1;0;0;" followed by the resolution and the digits.
        /// </summary>
        public string GetScaleAll(int scalno)
        {
            if (!m_Client.IsConnected)
            {
                m_Client.ConnectToServer("This is the fromal testing software provided by MTCT.");
            }
            _Scale = m_Client.Terminal.Scale(scalno);
            //获取称重数据
            ScaleWeightData v_Swd = _Scale.GetScaleWeight();
            string v_unit = "";
            // The unit is taken from the gross weight only; any enum value not listed maps to
            // "custom".
            if (v_Swd.GrossWeight.Unit == enumWeightUnit.Lb)
                v_unit = "lb";
            else if (v_Swd.GrossWeight.Unit == enumWeightUnit.Kg)
                v_unit = "kg";
            else if (v_Swd.GrossWeight.Unit == enumWeightUnit.g)
                v_unit = "g";
            else if (v_Swd.GrossWeight.Unit == enumWeightUnit.t)
                v_unit = "t";
            else if (v_Swd.GrossWeight.Unit == enumWeightUnit.ton)
                v_unit = "ton";
            else if (v_Swd.GrossWeight.Unit == enumWeightUnit.Ozt)
                v_unit = "ozt";
            else if (v_Swd.GrossWeight.Unit == enumWeightUnit.dwt)
                v_unit = "dwt";
            else if (v_Swd.GrossWeight.Unit == enumWeightUnit.Oz)
                v_unit = "oz";
            else
                v_unit = "custom";

            return v_Swd.GrossWeight.WeightValue.ToString() + ";" + v_Swd.TareWeight.WeightValue.ToString() + ";" + v_Swd.NetWeight.WeightValue.ToString() + ";" + v_unit + ";" + (v_Swd.WeightStable ? "1" : "0") + ";" + (v_Swd.ScaleStatus == enumScaleStaus.Overcapacity ? "1" : "0") + ";" + (v_Swd.ScaleStatus == enumScaleStaus.Undercapacity ? "1" : "0") + ";" + _Scale.Setting.Range1.Resolution.ToString() + ";" + v_Swd.GrossWeight.Digitals.ToString();
            //返回带;分格的数据格式
        }

        public string[] GetScaleDisplayGNTUTSinfo(int scalno)
        {
            throw new System.NotSupportedException();
        }

        public string GetScaleDisplayGross(int scalno)
        {
            throw new System.NotSupportedException();
        }

        public string GetScaleDisplayNet(int scalno)
        {
            throw new System.NotSupportedException();
        }

        public string GetScaleDisplayTare(int scalno)
        {
            throw new System.NotSupportedException();
        }

        public string GetScaleDisplayUint(int scalno)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Returns the same Range1 resolution that GetScaleAll puts in its eighth field.
        /// </summary>
        public double GetScaleIncrement(int scalno)
        {
            _Scale = m_Client.Terminal.Scale(scalno);
            //获取称重数据
            return _Scale.Setting.Range1.Resolution;
        }

        public void init(configs cfg)
        {
            // The port is fixed at 19002; only the host comes from the configuration.
            m_Client = new APIClient(cfg.server, 19002);
            //连接到880
            m_Client.ConnectToServer("This is the fromal testing software provided by MTCT.");
        }

        public bool IsScaleMotion(int scalno)
        {
            throw new System.NotSupportedException();
        }

        public bool IsScaleNetMode(int scalno)
        {
            throw new System.NotSupportedException();
        }

        public bool IsScaleOverCapacity(int scalno)
        {
            throw new System.NotSupportedException();
        }

        public bool IsScaleUnderZero(int scalno)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Null until init runs, so init must be called before any member that uses the terminal.
        /// </summary>
        private APIClient m_Client = null;

        /// <summary>
        /// This member and the standard-weight members below return fixed results without
        /// contacting the terminal.
        /// </summary>
        public bool SetScaleStd(int scaleNo, stdData stddata)
        {
            return true;
        }

        public stdData GetScaleStd(int scale)
        {
            return new stdData();
        }

        public bool DoScaleWeightStdCmd(int scaleNo, float weight )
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
