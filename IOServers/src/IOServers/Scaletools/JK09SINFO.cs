/*
 * Holds one scale reading as six byte status flags and four strings; the constructor starts
 * gross/net, tare and zero at "0" and leaves the unit empty.
 */
using System.IO.Ports;

namespace IOServers.Scaletools
{
    public class JK09SINFO
    {
        public byte b_connect;
        public byte b_static;
        public byte b_overcap;
        public byte b_Nweight;
        public byte b_coz;
        public byte b_net;
        public string s_gross_net;
        public string s_tare ;
        public string s_zero;
        public string s_unit;
        public JK09SINFO()
        {
            s_gross_net = "0";
            s_tare = "0";
            s_zero = "0";
            s_unit = "";
        }
    }
}
