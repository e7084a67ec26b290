namespace WelveTo.utils
{
    using IOServers;
    using System;

    /// <summary>
    /// Reads the battery level from a Modbus slave. Like PlcUtils it is a handle of its own: the
    /// first &lt;battery&gt; entry of config.xml names the port, with the same children as
    /// &lt;plc&gt;, and the port is opened in the constructor.
    /// </summary>
    public class BatteryUtils : PlcUtils
    {
        public BatteryUtils() : base("battery")
        {
        }

        /// <summary>
        /// Returns holding register 0 of slave 1 as text. A failed read throws, so IOServer
        /// answers "ret;error".
        /// </summary>
        public string sendMsg()
        {
            short[] values = new short[1];
            if (!this._mb.SendFc3(1, 0, 1, ref values))
            {
                throw new InvalidOperationException("battery level not read");
            }
            return values[0].ToString();
        }
    }
}
