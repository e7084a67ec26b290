using IOServers;

namespace WelveTo.print
{
    /// <summary>
    /// Print contract: call init with the configuration before queueing any labels, and call test
    /// to check the printer connection.
    /// </summary>
    public interface PrtInf
    {
        /// <summary>
        /// 初始化配置
        /// </summary>
        /// <param name="cfg"></param>
        void init(prtcfg cfg);

        /// <summary>
        /// 添加打印
        /// </summary>
        /// <param name="msg"></param>
        void addPrint(IxteTix.PrtModel msg);

        /// <summary>
        /// 连通性
        /// </summary>
        void test();
    }
}
