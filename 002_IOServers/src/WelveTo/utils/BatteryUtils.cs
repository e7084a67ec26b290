namespace WelveTo.utils
{
    using IOServers;
    using IOServers.Scaletools;
    using System;
    using System.IO.Ports;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// Reads the battery level from a Modbus slave. Like PlcUtils it is a handle of its own: the
    /// first &lt;battery&gt; entry of config.xml names the port (server, baudrate, databits, parity,
    /// stopbits, coded as in &lt;plc&gt;), and the port is opened in the constructor.
    /// </summary>
    public class BatteryUtils
    {
        private modbus _mb = new modbus();
        // The level is holding register 0 of slave 1, the slave PlcUtils uses.
        private byte slaveAddress = byte.Parse("1");
        private ushort startAddress = 0;
        private ushort numberOfPoints = 1;

        public BatteryUtils()
        {
            try
            {
                XElement element = XElement.Load("config.xml");
                string name = "";
                int baudRate = 0x4b00;
                int dataBits = 8;
                Parity parity = Parity.None;
                StopBits stopBits = StopBits.One;
                string str2 = "0";
                string str3 = "1";
                foreach (XElement element2 in from ele in element.Elements("battery") select ele)
                {
                    name = element2.Element("server").Value;
                    baudRate = int.Parse(element2.Element("baudrate").Value);
                    dataBits = int.Parse(element2.Element("databits").Value);
                    str2 = element2.Element("parity").Value;
                    str3 = element2.Element("stopbits").Value;
                    break;
                }
                // Parity codes are 1 odd, 2 even, 3 mark and 4 space; any other means none.
                switch (str2)
                {
                    case "1":
                        parity = Parity.Odd;
                        break;

                    case "2":
                        parity = Parity.Even;
                        break;

                    case "3":
                        parity = Parity.Mark;
                        break;

                    case "4":
                        parity = Parity.Space;
                        break;
                }
                switch (str3)
                {
                    case "2":
                        stopBits = StopBits.Two;
                        break;

                    case "3":
                        stopBits = StopBits.OnePointFive;
                        break;
                }
                if (!string.IsNullOrEmpty(name))
                {
                    this._mb.Open(name, baudRate, dataBits, parity, stopBits);
                }
            }
            catch (Exception exception)
            {
                Log.WriteLog("BatteryUtils", exception.Message);
            }
        }

        /// <summary>
        /// Returns the level as text. A failed read throws, so IOServer answers "ret;error".
        /// </summary>
        public string sendMsg()
        {
            short[] values = new short[1];
            if (!this._mb.SendFc3(this.slaveAddress, this.startAddress, this.numberOfPoints, ref values))
            {
                throw new InvalidOperationException("battery level not read");
            }
            return values[0].ToString();
        }
    }
}
