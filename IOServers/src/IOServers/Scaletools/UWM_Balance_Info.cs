/*
 * Holds the last known state of a UWM balance: byte flags for connection, stability, overload, net
 * mode and COZ, plus weight, tare and zero as text. All three start at "0", and the unit starts
 * empty.
 */
using System.IO.Ports;


namespace IOServers.Scaletools
{
    public class UWM_Balance_Info
    {
        public byte b_connect;	//是否连接
        public byte b_static;	//是否稳定
        public byte b_overcap;	//是否超载
        public byte b_Nweight;				//是否净重模式，回零开启，有去皮开启
        public byte b_coz;	//0 else, 1:COZ on
        public byte b_net;	//0 Gross, 1 Tare
        public string s_zero;
        public string s_gross_net = "0";//[16];
        public string s_tare = "0";//[16];
        public string s_unit;

        public UWM_Balance_Info()
        {
            s_gross_net = "0";//[16];
            s_tare = "0";//[16];
            s_zero = "0";//[16];
            s_unit = "";//[8];
        }
    }
}
