using System;
using System.IO;
using System.Net.Sockets;

namespace IOServers.Scaletools
{
    /// <summary>
    /// Modbus TCP client (MBAP header). A reply whose transaction id, protocol, unit or function
    /// differs from the request, that is too short, or that is an exception reply is refused.
    /// After a refused or broken exchange the connection is dropped and the next call reconnects.
    /// </summary>
    public class Modbus_TCP
    {
        private string ip;
        private int port = 502;
        private TcpClient client;
        private NetworkStream stream;
        private ushort transactionId = 0;
        private readonly object sync = new object();

        /// <summary>
        /// server is "host" (port 502) or "host:port".
        /// </summary>
        public Modbus_TCP(string server)
        {
            int colon = server.IndexOf(':');
            ip = colon < 0 ? server : server.Substring(0, colon);
            if (colon >= 0)
            {
                port = int.Parse(server.Substring(colon + 1));
            }
        }

        public Modbus_TCP(string ip, string port)
        {
            this.ip = ip;
            if (!string.IsNullOrEmpty(port))
            {
                this.port = int.Parse(port);
            }
        }

        /// <summary>
        /// Connects; a failure throws to the caller.
        /// </summary>
        public void Modbus_TCP_Open()
        {
            Close();
            client = new TcpClient();
            client.Connect(ip, port);
            stream = client.GetStream();
            stream.ReadTimeout = 2000;
            stream.WriteTimeout = 2000;
        }

        /// <summary>
        /// Function 3. An address of 40001 or more is taken in 4xxxx numbering (40101 is register
        /// 100); a smaller one is the register itself. Each register comes back as 0..65535.
        /// Throws when the read is refused.
        /// </summary>
        public int[] Modbus_Read_Holding_Register(int slave, int address, int count)
        {
            if (address >= 40001)
            {
                address -= 40001;
            }
            byte[] pdu = Request(slave, 3, new byte[] { Hi(address), Lo(address), Hi(count), Lo(count) });
            if (pdu.Length != 2 + 2 * count || pdu[1] != 2 * count)
            {
                Close();
                throw new IOException("Modbus TCP: malformed reply to read of " + count + " registers");
            }
            int[] values = new int[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = (pdu[2 + 2 * i] << 8) | pdu[3 + 2 * i];
            }
            return values;
        }

        /// <summary>
        /// Function 6. Returns 1 when the device echoed the write, 0 when it was refused or failed.
        /// </summary>
        public int Modbus_Write_Single_Holding_Register(int slave, int address, int value)
        {
            try
            {
                byte[] body = new byte[] { Hi(address), Lo(address), Hi(value), Lo(value) };
                byte[] pdu = Request(slave, 6, body);
                for (int i = 0; i < 4; i++)
                {
                    if (pdu.Length != 5 || pdu[1 + i] != body[i])
                    {
                        Close();
                        throw new IOException("Modbus TCP: write of register " + address + " not echoed");
                    }
                }
                return 1;
            }
            catch (Exception ex)
            {
                Log.WriteLog("Modbus_TCP", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Sends one request and returns the reply PDU (function code first).
        /// </summary>
        private byte[] Request(int slave, byte function, byte[] body)
        {
            lock (sync)
            {
                if (stream == null)
                {
                    Modbus_TCP_Open();
                }
                transactionId++;
                byte[] frame = new byte[8 + body.Length];
                frame[0] = Hi(transactionId);
                frame[1] = Lo(transactionId);
                // frame[2..3]: protocol 0.
                frame[4] = Hi(body.Length + 2);
                frame[5] = Lo(body.Length + 2);
                frame[6] = (byte)slave;
                frame[7] = function;
                Array.Copy(body, 0, frame, 8, body.Length);
                byte[] pdu;
                try
                {
                    stream.Write(frame, 0, frame.Length);
                    byte[] head = ReadFully(7);
                    int length = (head[4] << 8) | head[5];
                    if (length < 2 || length > 254)
                    {
                        throw new IOException("Modbus TCP: bad length " + length);
                    }
                    pdu = ReadFully(length - 1);
                    if (((head[0] << 8) | head[1]) != transactionId || head[2] != 0 || head[3] != 0 || head[6] != (byte)slave
                        || (pdu[0] & 0x7F) != function)
                    {
                        throw new IOException("Modbus TCP: reply does not match the request " + BitConverter.ToString(head) + "-" + BitConverter.ToString(pdu));
                    }
                }
                catch (Exception)
                {
                    Close();
                    throw;
                }
                if (pdu[0] != function)
                {
                    // A well-formed exception reply: the link stays up.
                    throw new IOException("Modbus TCP: exception " + (pdu.Length > 1 ? pdu[1] : 0) + " to function " + function);
                }
                return pdu;
            }
        }

        private byte[] ReadFully(int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int n = stream.Read(buffer, offset, count - offset);
                if (n <= 0)
                {
                    throw new IOException("Modbus TCP: connection closed");
                }
                offset += n;
            }
            return buffer;
        }

        private void Close()
        {
            if (stream != null)
            {
                stream.Close();
                stream = null;
            }
            if (client != null)
            {
                client.Close();
                client = null;
            }
        }

        private static byte Hi(int v)
        {
            return (byte)((v >> 8) & 0xFF);
        }

        private static byte Lo(int v)
        {
            return (byte)(v & 0xFF);
        }
    }
}
