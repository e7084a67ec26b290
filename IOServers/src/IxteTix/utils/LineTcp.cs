/*
 * Writes a line position into a holding register over Modbus TCP, using the connection made at
 * construction. The _lock flag lets one write run at a time, and a concurrent caller gets "" at
 * once instead of waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace IxteTix.utils
{
    /// <summary>
    /// Reads the first &lt;linetcp&gt; entry of config.xml. With no server configured, modbusTcp stays
    /// null.
    /// </summary>
    public class LineTcp
    {
        IOServers.Scaletools.Modbus_TCP modbusTcp;
        IOServers.Scaletools.modbus _mb = new IOServers.Scaletools.modbus();
        int _lock = 0;
        int _liftingPokerLock = 0;
        public LineTcp()
        {
            XElement xmlTree = XElement.Load("config.xml");
            List<XElement> lineElements = (from ele in xmlTree.Elements("linetcp") select ele).ToList();
            string ip = "";
            string port = "";
            foreach (XElement xe in lineElements)
            {
                ip = xe.Element("server").Value;
                port = xe.Element("port").Value;
                break;
            }
            if (!string.IsNullOrEmpty(ip))
            {

                modbusTcp = new IOServers.Scaletools.Modbus_TCP(ip, port);
                try
                {
                    // An open failure is logged and swallowed, so construction still succeeds.
                    modbusTcp.Modbus_TCP_Open();
                }
                catch
                {
                    IOServers.Log.WriteLog("1#打开失败");
                }
            }
        }

        public string setLinePosData(string pos)
        {
            if (System.Threading.Interlocked.Exchange(ref _lock, 1) != 0)
            {
                return "";
            }
            int written;
            try
            {
                // Writes pos as an Int32 to register 10 at unit 1. A parse or write exception
                // reaches the caller after finally has released the lock.
                written = modbusTcp.Modbus_Write_Single_Holding_Register(1, 10, Int32.Parse(pos));
            }
            finally
            {
                System.Threading.Interlocked.Exchange(ref _lock, 0);
            }
            // Returns the write call's int result as text.
            return written.ToString();
        }
    }
}
