/*
 * Drives a signal lamp through Modbus coils. The constructor reads the first sigalLamp element of
 * config.xml, opens the serial port it names and keeps the slave id. setWarning then switches the
 * coils whose addresses sit in the static fields, so that only the requested output stays on.
 * Every coil write goes through setLight, which logs the coil number and swallows any failure, so
 * a closed port or a bad slave id shows up only in the log.
 */
namespace IOServers
{
    using IOServers.Scaletools;
    using System;
    using System.Configuration;
    using System.IO.Ports;
    using System.Linq;
    using System.Threading;
    using System.Xml.Linq;

    public class Lamps
    {
        /// <summary>
        /// The one Modbus link for this instance. It is opened only when config.xml names a server,
        /// but setLight uses it either way.
        /// </summary>
        private modbus _mb = new modbus();
        /// <summary>
        /// The coil addresses are read once, when the class is first used. A missing key gives the
        /// fallback, but a key that is not an integer makes int.Parse throw during static
        /// initialisation, so the type cannot be used.
        /// </summary>
        private static int IOred = ((ConfigurationManager.AppSettings["IOred"] == null) ? 0x11 : int.Parse(ConfigurationManager.AppSettings["IOred"]));
        private static int IOgreen = ((ConfigurationManager.AppSettings["IOgreen"] == null) ? 0x12 : int.Parse(ConfigurationManager.AppSettings["IOgreen"]));
        private static int IOblue = ((ConfigurationManager.AppSettings["IOblue"] == null) ? 0x10 : int.Parse(ConfigurationManager.AppSettings["IOblue"]));
        /// <summary>
        /// Kept as text and parsed with byte.Parse on every setLight call.
        /// </summary>
        private string slaveId = "";

        public Lamps()
        {
            string name = "";
            // 0x2580 is 9600 baud. This value and the next three are the port settings used when
            // the element has no baudRate.
            int baudRate = 0x2580;
            int dataBits = 8;
            Parity parity = Parity.None;
            StopBits stopBits = StopBits.One;
            XElement element = XElement.Load("config.xml");
            // Only the first sigalLamp element is used, because the break at the end of the body
            // stops the loop. With none, name stays empty and no port is opened.
            foreach (XElement element2 in from ele in element.Elements("sigalLamp") select ele)
            {
                name = element2.Element("server").Value;
                // A missing slaveid element makes .Value throw, and the catch falls back to slave
                // 1.
                try
                {
                    this.slaveId = element2.Element("slaveid").Value;
                }
                catch (Exception)
                {
                    this.slaveId = "1";
                }
                string baudRateText = null;
                string dataBitsText = null;
                string parityText = null;
                string stopBitsText = null;
                // The four settings succeed or fail together. If any one element is missing, all
                // four become null and the defaults above stay.
                try
                {
                    baudRateText = element2.Element("baudRate").Value;
                    dataBitsText = element2.Element("dataBits").Value;
                    parityText = element2.Element("parity").Value;
                    stopBitsText = element2.Element("stopBits").Value;
                }
                catch (Exception)
                {
                    baudRateText = null;
                    dataBitsText = null;
                    parityText = null;
                    stopBitsText = null;
                }
                if (!string.IsNullOrEmpty(baudRateText))
                {
                    baudRate = int.Parse(baudRateText);
                    dataBits = int.Parse(dataBitsText);
                    // The letters are compared case-insensitively. Any other parity letter keeps
                    // None, and stop bits other than "1" or "2" keep One.
                    if (parityText.ToLower() == "n")
                    {
                        parity = Parity.None;
                    }
                    else if (parityText.ToLower() == "o")
                    {
                        parity = Parity.Odd;
                    }
                    else if (parityText.ToLower() == "e")
                    {
                        parity = Parity.Even;
                    }
                    if (stopBitsText == "1")
                    {
                        stopBits = StopBits.One;
                    }
                    else if (stopBitsText == "2")
                    {
                        stopBits = StopBits.Two;
                    }
                }
                break;
            }
            if (!string.IsNullOrEmpty(name))
            {
                this._mb.Open(name, baudRate, dataBits, parity, stopBits);
            }
        }

        /// <summary>
        /// Every call writes all the coils in a fixed order: blue, green, red, then green again
        /// together with coil 0x13, which leaves green on for "green" and "locker".
        /// </summary>
        public void setWarning(string led)
        {
            // Switching blue on waits 50 ms and each other step waits 10 ms, so one call sleeps 80
            // ms for "blue" and 40 ms otherwise, on top of the Modbus round trips.
            if (led == "blue")
            {
                this.setLight(IOblue, true);
                Thread.Sleep(50);
            }
            else
            {
                this.setLight(IOblue, false);
                Thread.Sleep(10);
            }
            if (led == "green")
            {
                this.setLight(IOgreen, true);
                Thread.Sleep(10);
            }
            else
            {
                this.setLight(IOgreen, false);
                Thread.Sleep(10);
            }
            if (led == "red")
            {
                this.setLight(IOred, true);
                Thread.Sleep(10);
            }
            else
            {
                this.setLight(IOred, false);
                Thread.Sleep(10);
            }
            if (led == "locker")
            {
                this.setLight(IOgreen, true);
                this.setLight(0x13, true);
                Thread.Sleep(10);
            }
            else
            {
                // Without the led != "green" test, this branch would switch off the green coil
                // that the "green" branch above has just turned on.
                if (led != "green") this.setLight(IOgreen, false);
                this.setLight(0x13, false);
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Sends no as the coil address and flag as on or off, using Modbus function 5 (write
        /// single coil). byte.Parse throws for a slave id that is not a number from 0 to 255. That
        /// error and any transport error are logged here, and the caller is not told.
        /// </summary>
        public void setLight(int no, bool flag)
        {
            try
            {
                Log.WriteLog("Send::" + no.ToString());
                this._mb.SendFc5(byte.Parse(this.slaveId), (ushort)no, flag);
            }
            catch (Exception exception)
            {
                Log.WriteLog("Error" + exception.ToString());
            }
        }
    }
}
