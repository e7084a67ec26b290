using IOServers;
using System.Collections.Generic;
using System.Windows.Forms;

namespace IOServers.print
{
    /// <summary>
    /// 公共参数
    /// </summary>
    public static class InitCommonVars
    {
        /// <summary>
        /// 分磅重量打印保留小数点位数——箱号
        /// </summary>
        public static string g_PrintAccuracy2 = "2";
        /// <summary>
        /// 公斤重量打印保留小数点位数
        /// </summary>
        public static string g_PrintAccuracy = "2";
        /// <summary>
        /// 远程线程盘路径
        /// </summary>
        public static string MfsDirectory = "./";
        /// <summary>
        /// 条码类型
        /// </summary>
        public static string g_BarcodeType = "C-B";
        /// <summary>
        /// 打印何种标签类型
        /// </summary>
        public static string g_PrintLabel = "1";
        /// <summary>
        /// 标签类型数组
        /// </summary>
        public static string[] g_LabelArray = new string[6];

        /// <summary>
        /// 分磅打印流水号为唯一:1  按批次独立:0
        /// </summary>
        public static string  g_PrintBatchLabel = "0";

        /// <summary>
        /// This list starts empty, so it must be filled before any lookup of a scale by index.
        /// </summary>
        public static List<scales> g_scaleConfig = new List<scales>();
    }
}
