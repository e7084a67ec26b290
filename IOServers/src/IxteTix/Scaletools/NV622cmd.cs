/*
 * Holds one balance reading as status bytes and weight strings. The constructor sets the
 * gross/net, tare and zero weights to "0" and the unit to "g". The empty NV622cmd class only has a
 * constructor.
 */
using IxteTix;
using System.Xml.Schema;

namespace IxteTix.Scaletools
{
    class NV622cmd
    {
        public NV622cmd()
        {
        }
    }

    //NV622
    public class NV622_Balance_Info
    {
        //连接状态
        public byte b_connect;  
        //稳定情况
        public byte b_static;

        public string s_gross_net = "0";

        public string s_tare = "0";

        //超载状态
        public byte b_overcap;
        //是否无称重
        public byte b_Nweight;
        //是否零点
        public byte b_coz;
        //单位
        public string s_unit;
        //是否清零
        public byte b_net;

        public string s_zero;
       

        public NV622_Balance_Info()
        {
            s_gross_net = "0";
            s_tare = "0";
            s_zero = "0";
            s_unit = "g";
        }
    }

}
