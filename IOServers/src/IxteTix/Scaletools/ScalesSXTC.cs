/*
 * Adapts SXTCScale to the ScalesInf interface. init builds the SXTCScale from the settings.
 * Reading methods call SXTC_GetWeight to refill the shared BalanceInfo, then format or test its
 * fields. Command methods pass zero, tare, clear and keyboard-tare requests to the client and
 * report success regardless of its outcome. Weights are held as text and parsed with double.Parse
 * wherever a sum or reformatting is needed. init must run before any other method, since ss_client
 * starts null.
 */
using IOServers;
using IOServers.Scaletools;
using System;
using System.Configuration;

namespace IxteTix.Scaletools
{
    public class ScalesSXTC : ScalesInf
    {
        /// <summary>
        /// Supplies the increament and digital values of the first list entry.
        /// </summary>
        private configs _cfg;
        private SXTCScale ss_client = null;
        /// <summary>
        /// One instance reused by every method; each SXTC_GetWeight call fills it before its fields
        /// are read.
        /// </summary>
        private SXTC_Balance_Info BalanceInfo = new SXTC_Balance_Info();
        static string cfg1 = ConfigurationManager.AppSettings["cfg1"];
        /// <summary>
        /// 设置了ON/C-T后秤台发送清除皮重命令---ON/C-T--，如果没有清除皮重命令，也可以转换为进入下一操作单的操作
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <param name="errorPromptFlag">操作由于错误或分秤状态变化失败时,是否由秤弹出提示窗口Flag，没有用的参数，保留</param>
        /// <returns></returns>
        public bool DoScaleClearTare(int scalno, bool errorPromptFlag)
        {

            // Always reports true, whatever the client does with the request.
            ss_client.SXTC_ClearTare();
            return true;
        }
        /// <summary>
        /// 秤在测量模式下，读取秤指定显示值格式的组合
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <returns>总重;皮重;净重;单位;稳定标志;超载标志;下溢标志;分度值;小数点位数</returns>
        public string GetScaleAll(int scalno)
        {
             // The client fills BalanceInfo by reference before any field is read.
             ss_client.SXTC_GetWeight(ref BalanceInfo);
            // Fields are total;tare;net;unit;stable;overload;negative;increment;decimals. Net and
            // tare are parsed and re-printed, so "1.250" prints as "1.25". For example, net 1.25
            // and tare 0.5 give "1.75;0.5;1.25;kg;1;0;0;...". Increment and decimals come from the
            // first config entry whatever scalno is. A non-numeric weight throws.
            return (double.Parse(BalanceInfo.s_gross_net) + double.Parse(BalanceInfo.s_tare)).ToString() + ";" + double.Parse(BalanceInfo.s_tare).ToString() + ";" + double.Parse(BalanceInfo.s_gross_net).ToString() + ";"
                    + BalanceInfo.s_unit + ";" + (BalanceInfo.b_static == 1 ? "1" : "0") + ";" + BalanceInfo.b_overcap + ";" + BalanceInfo.b_Nweight + ";"
                    +_cfg.lists[0].increament+";"+ _cfg.lists[0].digital;
        }

        /// <summary>
        /// 如果秤台有显示开关，可以扩展此接口。
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <param name="blankDisplayFlag">true:秤的数码管显示成全暗,false:秤的数码管正常显示</param>
        /// <returns></returns>
        public bool DoScaleDisplayBlankSwitch(int scalno, bool blankDisplayFlag)
        {
            return true;

        }

        /// <summary>
        /// 如果下传的皮重，秤台实现应用，用此函数
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <param name="tare">皮重值，字符串，可以转换为实数，"20.01"</param>
        /// <param name="errorPromptFlag">true:操作失败,由秤软件弹框提示，false:操作失败,由秤软件不弹框，有异常机制的,本参数是没有用的</param>
        /// <returns></returns>
        public bool DoScaleKeyboardTare(int scalno, string tare, bool errorPromptFlag)
        {
             // The tare text is passed on unparsed, e.g. "20.01". The result is true regardless of
             // the client's outcome.
             ss_client.SXTC_DigitalTare(tare);
            return true;
        }

        /// <summary>
        /// 设置了ON/C-T后秤台发送去皮命令--关=T--，如果没有去皮命令，也可以转换为进入下一操作单的操作
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <param name="errorPromptFlag">操作由于错误或分秤状态变化失败时,是否由秤弹出提示窗口Flag，没有用的参数，保留</param>
        /// <returns></returns>
        public bool DoScalePushButtonTare(int scalno, bool errorPromptFlag)
        {
            // Re-read on every call. When it is "Y", the time of each tare request is logged
            // before the request is passed on.
            string tare_log = ConfigurationManager.AppSettings["tare_log"] == null ? "" : ConfigurationManager.AppSettings["tare_log"].ToString();
            if (tare_log == "Y")
            {
                Logs.WriteLog("当前去皮:", DateTime.Now.ToString());
            }
            ss_client.SXTC_Tare();
            return true;
        }

        /// <summary>
        /// 设置秤台归零指令，实时值微小变化后秤台发送归零指令
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <param name="errorPromptFlag">操作由于错误或分秤状态变化失败时,是否由秤弹出提示窗口Flag，没有用的参数，保留</param>
        /// <returns></returns>
        public bool DoScaleZeroCmd(int scalno, bool errorPromptFlag)
        {
            // Always returns true; any failure would surface only as an exception from the client.
            ss_client.SXTC_Zero();
            return true;
        }
        /// <summary>
        /// 获取天平总量、皮重、净重、单位、稳定、超载、溢出等信息,除总量、皮重、净重、单位，其他是标志位，但信息不太全!，信息不全时提供此函数，如果可以，可以不实现，返回null
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <returns>对于将返回该样的字符串。
        /* 
        * GNT_Gross,单位 有效      0
        * GNT_Net,单位 有效        1

        * UST_Unit,单位 无效       2
        * GST_Gross,单位 无效      3
        * NST_Net,单位 无效        4
        * TST_Tare,单位 无效       5
        * STS_Stable,无效          6
        * NWT_Negative,无效        7
        * OVL_OverLoad,无效        8
        * NLD_NoLoad,无效          9

        * GRM_Gram,打印机输出单位  10
        * CRT_Carat,打印机输出单位米克拉  11
        * TLS_Taels,打印机输出单位港系  12
        * TLT_Toles,打印机输出单位泰系  13
        * MES_Msc,打印机输出单位新系  14

        * DIV_Increment,分度值  15
        * DPL_Decimals,小数点位  16
        * RNG_Range,量程  17
        * NTE_Negative,开负极性允许  18
        * FLT_Float,可以调重  19
        * NOR_Motion,无此指标  20*/
        /// </returns>
        public string[] GetScaleDisplayGNTUTSinfo(int scalno)
        {
            return null;
        }
        /// <summary>
        /// 秤在测量模式下，总量字段文本框自动获取的值
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <returns>总重值，秤显示数值，实数</returns>
        public string GetScaleDisplayGross(int scalno)
        {
            ss_client.SXTC_GetWeight(ref BalanceInfo);
            // Total weight: net plus tare, each parsed from text, e.g. "1.25" and "0.5" give
            // "1.75".
            return (double.Parse(BalanceInfo.s_gross_net) + double.Parse(BalanceInfo.s_tare)).ToString();
        }
        /// <summary>
        /// 秤在测量模式下，净重文本框自动获取的值
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <returns>净重，秤显示数值，实数</returns>
        public string GetScaleDisplayNet(int scalno)
        {
            ss_client.SXTC_GetWeight(ref BalanceInfo);
            // Returned as the raw text the client stored, without the parse and re-print
            // GetScaleAll applies.
            return BalanceInfo.s_gross_net;
        }
        /// <summary>
        /// 秤在测量模式下，皮重文本框自动获取的值
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <returns>皮重，秤显示数值，实数</returns>
        public string GetScaleDisplayTare(int scalno)
        {
            ss_client.SXTC_GetWeight(ref BalanceInfo);
            // Raw tare text, e.g. "0.5", left unformatted.
            return BalanceInfo.s_tare;
        }

        /// <summary>
        /// 秤在测量模式下，读取秤单位显示值
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <returns>单位，精度通过GetScaleAll返回</returns>
        public string GetScaleDisplayUint(int scalno)
        {
            ss_client.SXTC_GetWeight(ref BalanceInfo);
            // The unit exactly as the client stored it.
            return BalanceInfo.s_unit;
        }
        /// <summary>
        /// 获取秤台的精度
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <returns>比如0.01公斤</returns>
        public double GetScaleIncrement(int scalno)
        {
            // A missing entry or unparsable text yields 0 instead of an exception. Only lists[0]
            // is read; scalno is ignored.
            double val = 0;
            try
            {
                val = double.Parse(_cfg.lists[0].increament);
            }
            catch
            {

            }
            return val;
        }
        /// <summary>
        /// 当有多种通讯选择时，比如有调试模式，样品模式，用该函数，提前初始化好，在GetScaleWeight，等几个方法里面才知道是采集哪个模式下的发送的命令
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <returns>true:初始化正确,false:初始化不正确</returns>
        public void init(configs cfg)
        {
            // ss_client is created before _cfg is set, so the client works only from the cfg
            // passed to it.
            ss_client = new SXTCScale(cfg);
            _cfg = cfg;
        }
        /// <summary>
        /// 运行状态,非稳定状态
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <returns></returns>
        public bool IsScaleMotion(int scalno)
        {
            ss_client.SXTC_GetWeight(ref BalanceInfo);
            // Any b_static value other than 1 counts as motion.
            return BalanceInfo.b_static != 1;
        }
        /// <summary>
        /// 获取天平是否是净重模式，此函数配合GetScaleDisplayGNTUTSinfo使用
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <returns></returns>
        public bool IsScaleNetMode(int scalno)
        {
            ss_client.SXTC_GetWeight(ref BalanceInfo);
            // Net mode only when b_net is exactly 1.
            return BalanceInfo.b_net == 1;
        }
        /// <summary>
        /// 超载
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <returns></returns>
        public bool IsScaleOverCapacity(int scalno)
        {
            ss_client.SXTC_GetWeight(ref BalanceInfo);
            // Overload only when b_overcap is exactly 1; any other value reads as false.
            return BalanceInfo.b_overcap==1;
        }
        /// <summary>
        /// 欠载
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <returns></returns>
        public bool IsScaleUnderZero(int scalno)
        {
            ss_client.SXTC_GetWeight(ref BalanceInfo);
            // Below zero only when b_Nweight is exactly 1.
            return BalanceInfo.b_Nweight==1;
        }

        /// <summary>
        /// 标定模式下设置下传秤台砝码的测量范围，开关值。本次开发没有用到该接口
        /// </summary>
        /// <param name="scaleNo">秤台号，多台秤时有效</param>
        /// <param name="stddata">秤台的设置值，比如说精度等，相当于调用GetScaleStd 接口得到stdData类型中的数据。</param>
        /// <returns></returns>
        public bool SetScaleStd(int scaleNo, stdData stddata)
        {

            // Calibration calls report success without contacting the scale.
            return  true;
        }
        /// <summary>
        /// 标定模式下读取秤台砝码的测量范围，精度，开关值，本次开发没有用到该接口
        /// </summary>
        /// <param name="scale">秤台号，多台秤时有效</param>
        /// <returns></returns>
        public stdData GetScaleStd(int scale)
        {
            // Returns a fresh stdData with its default values.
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
        /// 本选项以及以下选项，读代码知道就可以--低级功能类
        /// </summary>
        /// <param name="led">led状态，待扩展</param>
        public void setWarning(string led)
        {

        }
      

    }
}
