using IOServers;
using IOServers.Scaletools;
using System;

namespace IxteTix.Scaletools
{
    /// <summary>
    /// Modbus RTU scale. Tare is held in this object, not on the device, and zero, tare and
    /// clear-tare all send the same zero command.
    /// </summary>
    public class ScalesHZYB620RTU : IOServers.ScalesInf
    {
        modbus mb = new modbus();
        /// <summary>
        /// Every poll reads 30 registers starting at address 1 from slave 1.
        /// </summary>
        private  byte slaveAddress =byte.Parse("1");
        private  ushort startAddress = 1;
        private  ushort numberOfPoints = 30;
        scaleData sd = new scaleData();
        float curTare = 0.00f;
        float curNet = 0.00f;
        private configs _cfg;

        /// <summary>
        /// Opens the port at 9600 baud, 8N1. A failure is logged with its message and passed on to
        /// the caller.
        /// </summary>
        public void init(configs cfg)
        {
            _cfg = cfg;
            try
            {
                mb.Open(cfg.server, 9600, 8, System.IO.Ports.Parity.None, System.IO.Ports.StopBits.One);
            }
            catch (Exception ex)
            {
                Logs.WriteLog("ScalesHZYB620RTU_init", ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// 设置秤台归零指令，实时值微小变化后秤台发送归零指令
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <param name="errorPromptFlag">操作由于错误或分秤状态变化失败时,是否由秤弹出提示窗口Flag，没有用的参数，保留</param>
        /// <returns></returns>
        public bool DoScaleZeroCmd(int scalno, bool errorPromptFlag)
        {
            mb.DoZero(slaveAddress);
            return true;
        }
        /// <summary>
        /// 设置秤台清除皮重命令---ON/C-T--，如果没有清除皮重命令，也可以转换为进入下一操作单的操作
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <param name="errorPromptFlag">操作由于错误或分秤状态变化失败时,是否由秤弹出提示窗口Flag，没有用的参数，保留</param>
        /// <returns></returns>
        public bool DoScaleClearTare(int scalno, bool errorPromptFlag)
        {
            // Drops the local tare and zeroes the device, so gross and net both start from the new
            // zero.
            curTare = 0f;
            mb.DoZero(slaveAddress);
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
            // The last net read is added to the tare, then the device is zeroed. Example: net
            // 1.25000 becomes tare 1.25, net reads about 0, and gross stays 1.25. curNet is only as
            // recent as the last GetScaleWeight call.
            curTare += curNet;
            mb.DoZero(slaveAddress);
            return true;
        }
        /// <summary>
        /// 标定模式下置零
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <returns></returns>
        public bool DoScaleZeroStdCmd(int scaleNo)
        {
            return true;
        }
        /// <summary>
        /// 标定模式下加载砝码值
        /// </summary>
        /// <param name="scaleNo">秤台号，多台秤时有效</param>
        /// <param name="weight">砝码值</param>
        /// <returns></returns>
        public bool DoScaleWeightStdCmd(int scaleNo, float weight)
        {
            return true;
        }


        public bool SetScaleStd(int scaleNo, stdData stddata)
        {
            return true;
        }

        public stdData GetScaleStd(int scale)
        {
            return new stdData();
        }
        /// <summary>
        /// 秤在测量模式下，读取秤显示值
        /// </summary>
        /// <param name="sd">是秤台的数据库，如果是只读的秤台，此参数不用</param>
        /// <param name="scale">秤台号，多台秤时有效</param>
        public void GetScaleWeight(scaleData sd, int scale)
        {
            // A null sd is filled locally and then discarded. Every caller in this class passes
            // the field sd.
            if (sd == null)
            {
                sd = new scaleData();
            }
            short[] rdata = new short[60];
            mb.SendFc3(slaveAddress, startAddress, numberOfPoints, ref rdata);
            // Array items 24 and 25 form a signed 32-bit value, high word first, scaled by 100000.
            // Example: 0x0001 and 0x86A0 give 100000, which is 1.00000 kg.
            curNet = wordsToInt32(rdata[24], rdata[25]) / 100000f;
            sd.net = curNet;
            sd.tare = curTare;
            // An increment of 0.00001 with 5 digits matches the division by 100000.
            sd.Increment = 0.00001F;
            sd.Digitals = 5;
            sd.unit = "kg";
            // Register item 13 equal to 0 is reported as stable; any other value is reported as
            // unstable.
            sd.isStable = (rdata[13] == 0 ? true : false);
        }

        /// <summary>
        /// Casting the low word to ushort keeps its sign bit from spreading into the high word. The
        /// high word keeps its sign, so (-1, 0) gives -65536.
        /// </summary>
        int wordsToInt32(short highPart, short lowPart)
        {
            return (highPart  << 16) | (ushort)lowPart;
        }

        /// <summary>
        /// 秤在测量模式下，读取秤指定显示值格式的组合
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <returns>总重;皮重;净重;单位;稳定标志;超载标志;溢出标志;分度值;小数点位数</returns>
        public string GetScaleAll(int scalno)
        {
            GetScaleWeight(sd, scalno);

            return (sd.net + sd.tare).ToString() + ";" + sd.tare.ToString() + ";" + sd.net.ToString() + ";" + sd.unit + ";"
                    + (sd.isStable ? "1" : "0") + ";" + "0;0;" + sd.Increment.ToString() + ";" + sd.Digitals.ToString();
        }

        /// <summary>
        /// 秤在测量模式下，读取秤单位显示值
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <returns>单位，精度通过GetScaleAll返回</returns>
        public string GetScaleDisplayUint(int scalno)
        {
            GetScaleWeight(sd, scalno);

            return sd.unit;
        }

        /// <summary>
        /// 秤在测量模式下，总量字段文本框自动获取的值
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <returns>总重值，秤显示数值，实数</returns>
        public string GetScaleDisplayGross(int scalno)
        {
            GetScaleWeight(sd, scalno);
            return (sd.net + sd.tare).ToString();
        }
        /// <summary>
        /// 秤在测量模式下，皮重文本框自动获取的值
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <returns>皮重，秤显示数值，实数</returns>
        public string GetScaleDisplayTare(int scalno)
        {
            GetScaleWeight(sd, scalno);
            return sd.tare.ToString();
        }
        /// <summary>
        /// 秤在测量模式下，净重文本框自动获取的值
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <returns>净重，秤显示数值，实数</returns>
        public string GetScaleDisplayNet(int scalno)
        {
            GetScaleWeight(sd, scalno);
            return sd.net.ToString();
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
        /// 获取天平是否是净重模式，此函数配合GetScaleDisplayGNTUTSinfo使用
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <returns></returns>
        public bool IsScaleNetMode(int scalno)
        {
            return true;
        }

        /// <summary>
        /// 运行状态,非稳定状态
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <returns></returns>
        public bool IsScaleMotion(int scalno)
        {
            return false;
        }

        /// <summary>
        /// 超载
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <returns></returns>
        public bool IsScaleOverCapacity(int scalno)
        {
            return false;
        }

        /// <summary>
        /// 欠载
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <returns></returns>
        public bool IsScaleUnderZero(int scalno)
        {
            return false;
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
            return true;
        }
        /// <summary>
        /// 获取秤台的精度
        /// </summary>
        /// <param name="scalno">秤台号，多台秤时有效</param>
        /// <returns>比如0.01公斤</returns>
        public double GetScaleIncrement(int scalno)
        {
            // Returns 0 when the configured increment is missing or not a number. Only the first
            // list entry is used, whatever scalno is.
            double val=0;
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
        /// 本选项以及以下选项，读代码知道就可以--低级功能类
        /// </summary>
        /// <param name="led">led状态，待扩展</param>
        public void setWarning(string led)
        {

        }
    }
}
