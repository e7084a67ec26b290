/*
 * One weight reading held as plain fields: ScalesYKXQ.GetScaleWeight fills net, tare, unit,
 * Increment, Digitals and isStable, and the wrapper methods read them back.
 */
using WelveTo.print;
using System.Windows.Forms;
using IOServers;

namespace IOServers
{
    public class scaleData
    {
        public float net;
        public float tare;
        public string unit;
        public bool isStable;
        public float precision;
        public float Digitals;
        public float Increment;
        public bool command;
        public bool OVERLOAD;
        public bool UNDERLOAD;
        public int scaleno;
        public int counts;
        public string loc;
    }
}
