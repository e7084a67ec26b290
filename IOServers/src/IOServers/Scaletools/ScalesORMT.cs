using IOServers.Scaletools;

namespace IOServers.Scaletools
{
    /// <summary>
    /// Adapter over KeJieScale. Only GetScaleAll and GetScaleDisplayNet poll the device; every
    /// other getter reads the BalanceInfo snapshot left by the last poll, so call one of those two
    /// first.
    /// </summary>
    public class ScalesORMT : ScalesInf
    {
        private KeJieScale ss_client = null;
        private t_Balance_Info BalanceInfo = new t_Balance_Info();
        private configs _cfg;

        /// <summary>
        /// 关闭去皮
        /// </summary>
        /// <param name="scalno"></param>
        /// <param name="errorPromptFlag"></param>
        /// <returns></returns>
        public bool DoScaleClearTare(int scalno, bool errorPromptFlag)
        {
            return true;
        }

        /// <summary>
        /// 获取所有数据
        /// </summary>
        /// <param name="scalno"></param>
        /// <returns></returns>
        public string GetScaleAll(int scalno)
        {
            ss_client.KeJie_GetWeight(ref BalanceInfo);
            // Nine semicolon-separated fields: gross, tare, net, kg, 1, over-capacity flag,
            // negative flag, increment, digits, then a tenth field with the config group. The
            // first field is the parsed net value, not net plus tare, and the unit and stable
            // fields are fixed text.
            return double.Parse(BalanceInfo.s_gross_net) + ";" + BalanceInfo.s_tare + ";" + BalanceInfo.s_gross_net + ";kg;1;" + BalanceInfo.b_overcap.ToString() + ";" + BalanceInfo.b_Nweight.ToString() + ";" + _cfg.lists[0].increament + ";" + _cfg.lists[0].digital + ";"+_cfg.group.ToString();
        }

        /// <summary>
        /// 关闭显示
        /// </summary>
        /// <param name="scalno"></param>
        /// <param name="blankDisplayFlag"></param>
        /// <returns></returns>
        public bool DoScaleDisplayBlankSwitch(int scalno, bool blankDisplayFlag)
        {
            return true;
        }

        /// <summary>
        /// 键盘去皮
        /// </summary>
        /// <param name="scalno"></param>
        /// <param name="tare"></param>
        /// <param name="errorPromptFlag"></param>
        /// <returns></returns>
        public bool DoScaleKeyboardTare(int scalno, string tare, bool errorPromptFlag)
        {
            return true;
        }

        /// <summary>
        /// 按键去皮
        /// </summary>
        /// <param name="scalno"></param>
        /// <param name="errorPromptFlag"></param>
        /// <returns></returns>
        public bool DoScalePushButtonTare(int scalno, bool errorPromptFlag)
        {
        
                return true;
        }

        /// <summary>
        /// 开关命令置零
        /// </summary>
        /// <param name="scalno"></param>
        /// <param name="errorPromptFlag"></param>
        /// <returns></returns>
        public bool DoScaleZeroCmd(int scalno, bool errorPromptFlag)
        {
            return true;
        }

        /// <summary>
        /// 获取称重相关信息
        /// </summary>
        /// <param name="scalno"></param>
        /// <returns></returns>
        public string[] GetScaleDisplayGNTUTSinfo(int scalno)
        {
            return null;
        }

        /// <summary>
        /// 获取全毛重
        /// </summary>
        /// <param name="scalno"></param>
        /// <returns></returns>
        public string GetScaleDisplayGross(int scalno)
        {

            // Gross is rebuilt as net plus tare from the last snapshot without polling first.
            // double.Parse throws if either string is empty or not numeric.
            return (double.Parse(BalanceInfo.s_gross_net) + double.Parse(BalanceInfo.s_tare)).ToString();
        }

        /// <summary>
        /// 获取净重
        /// </summary>
        /// <param name="scalno"></param>
        /// <returns></returns>
        public string GetScaleDisplayNet(int scalno)
        {
            ss_client.KeJie_GetWeight(ref BalanceInfo);
            return BalanceInfo.s_gross_net;
        }

        /// <summary>
        /// 获取皮重
        /// </summary>
        /// <param name="scalno"></param>
        /// <returns></returns>
        public string GetScaleDisplayTare(int scalno)
        {
            // Reads the last snapshot only; it stays stale until GetScaleAll or GetScaleDisplayNet
            // polls again.
            return BalanceInfo.s_tare;
        }

        /// <summary>
        /// 获取单位
        /// </summary>
        /// <param name="scalno"></param>
        /// <returns></returns>
        public string GetScaleDisplayUint(int scalno)
        {
            return BalanceInfo.s_unit;
        }

        /// <summary>
        /// 获取变动量
        /// </summary>
        /// <param name="scalno"></param>
        /// <returns></returns>
        public double GetScaleIncrement(int scalno)
        {
            // If the configured increment is missing or cannot be parsed, 0 is returned instead of
            // an exception.
            double increment = 0;
            try
            {
                increment = double.Parse(_cfg.lists[0].increament);
            }catch
            {

            }
            return increment;

        }

        /// <summary>
        /// 初始化连接
        /// </summary>
        /// <param name="cfg"></param>
        public void init(configs cfg)
        {
            // The client is created before _cfg is stored. If the constructor throws, _cfg stays
            // unset and GetScaleAll and GetScaleIncrement have no config to read.
            ss_client = new KeJieScale(cfg);
            _cfg = cfg;
        }

        /// <summary>
        /// 检验秤是否稳定
        /// </summary>
        /// <param name="scalno"></param>
        /// <returns></returns>
        public bool IsScaleMotion(int scalno)
        {
            // The value is true when b_static equals 1 in the last snapshot.
            return BalanceInfo.b_static == 1;
        }

        /// <summary>
        /// 判断秤是否为净重模式
        /// </summary>
        /// <param name="scalno"></param>
        /// <returns></returns>
        public bool IsScaleNetMode(int scalno)
        {
            return BalanceInfo.b_net == 1;
        }

        /// <summary>
        /// 判断秤是否超过最大量程
        /// </summary>
        /// <param name="scalno"></param>
        /// <returns></returns>
        public bool IsScaleOverCapacity(int scalno)
        {
            return BalanceInfo.b_overcap ==1;
        }

        /// <summary>
        /// 判断秤是否负量程
        /// </summary>
        /// <param name="scalno"></param>
        /// <returns></returns>
        public bool IsScaleUnderZero(int scalno)
        {
            return BalanceInfo.b_Nweight==1;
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
