/*
 * Holds one scale reading. The byte fields are used as 0/1 flags, and the weight, tare, zero and
 * unit are kept as text.
 */
namespace IOServers.Scaletools
{
    /// <summary>
    /// 称重数据列表
    /// </summary>
    public class R7000_Balance_Info
    {
        public byte b_connect;
        public byte b_static;
        public byte b_overcap;
        public byte b_Nweight;
        public byte b_coz;
        public byte b_net;
        public string s_gross_net = "0";
        public string s_tare = "0";
        public string s_zero = "0";
        public string s_unit = "";
        public R7000_Balance_Info()
        {
            s_gross_net = "0";
            s_tare = "0";
            s_zero = "0";
            // The constructor replaces the empty unit initializer with "g".
            s_unit = "g";
        }
    }
}
