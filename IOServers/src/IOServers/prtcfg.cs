/*
 * Plain settings record for one print setup, keyed by the string name, with a PrtInf object held
 * in prts.
 */
namespace IOServers
{
    /// <summary>
    /// 打印配置类
    /// </summary>
    public class prtcfg
    {
        public string server { get; set; }

        public string name { get; set; }//--printcfg表中的key是string类型

        public string types { get; set; }

        public string eqiupname { get; set; }

        public WelveTo.print.PrtInf prts { get; set; }

        public string template { get; set; }

        public string baudRate { get; set; }
    }
}
