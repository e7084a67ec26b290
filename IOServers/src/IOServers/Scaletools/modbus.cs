using System;
using System.IO.Ports;

namespace IOServers.Scaletools
{
    /// <summary>
    /// Modbus RTU master over a serial port. Each request waits for the slave's reply. A reply
    /// that does not come in time, has a bad CRC, names another slave or function, or is an
    /// exception reply is refused: the call returns false and leaves the caller's values as they
    /// were. One request is on the line at a time.
    /// </summary>
    public class modbus
    {
        private SerialPort sp = new SerialPort();
        private readonly object sync = new object();

        public bool Open(string portName, int baudRate, int dataBits, Parity parity, StopBits stopBits)
        {
            if (sp.IsOpen)
            {
                sp.Close();
            }
            sp.PortName = portName;
            sp.BaudRate = baudRate;
            sp.DataBits = dataBits;
            sp.Parity = parity;
            sp.StopBits = stopBits;
            sp.ReadTimeout = 1000;
            sp.WriteTimeout = 1000;
            // A port that cannot be opened throws to the caller.
            sp.Open();
            return true;
        }

        /// <summary>
        /// Function 3. values[i] receives register start + i; the array is enlarged if it is
        /// shorter than count.
        /// </summary>
        public bool SendFc3(byte slave, ushort start, ushort count, ref short[] values)
        {
            byte[] reply = Request(slave, 3, new byte[] { Hi(start), Lo(start), Hi(count), Lo(count) }, 3 + 2 * count);
            if (reply == null || reply[2] != 2 * count)
            {
                return false;
            }
            if (values == null || values.Length < count)
            {
                values = new short[count];
            }
            for (int i = 0; i < count; i++)
            {
                values[i] = (short)((reply[3 + 2 * i] << 8) | reply[4 + 2 * i]);
            }
            return true;
        }

        /// <summary>
        /// Function 16. start is an int so that short, ushort and int register numbers all fit.
        /// </summary>
        public bool SendFc16(byte slave, int start, ushort count, short[] values)
        {
            byte[] body = new byte[5 + 2 * count];
            body[0] = Hi(start);
            body[1] = Lo(start);
            body[2] = Hi(count);
            body[3] = Lo(count);
            body[4] = (byte)(2 * count);
            for (int i = 0; i < count; i++)
            {
                body[5 + 2 * i] = Hi(values[i]);
                body[6 + 2 * i] = Lo(values[i]);
            }
            byte[] reply = Request(slave, 16, body, 6);
            return reply != null && Echoes(reply, body, 4);
        }

        /// <summary>
        /// Function 6 writes the one register start; count is not sent.
        /// </summary>
        public bool SendFc6(byte slave, ushort start, ushort count, short value)
        {
            byte[] body = new byte[] { Hi(start), Lo(start), Hi(value), Lo(value) };
            byte[] reply = Request(slave, 6, body, 6);
            return reply != null && Echoes(reply, body, 4);
        }

        /// <summary>
        /// Function 5: on is sent as 0xFF00, off as 0x0000.
        /// </summary>
        public bool SendFc5(byte slave, ushort coil, bool on)
        {
            byte[] body = new byte[] { Hi(coil), Lo(coil), (byte)(on ? 0xFF : 0), 0 };
            byte[] reply = Request(slave, 5, body, 6);
            return reply != null && Echoes(reply, body, 4);
        }

        /// <summary>
        /// Reads count registers with function 3 and returns the 8 bits of each register's low
        /// byte, most significant first, so characters 4..7 of the 0/1 text are the low nibble.
        /// Returns an empty array when the read fails.
        /// </summary>
        public bool[] getIncrementByte(byte slave, ushort start, ushort count)
        {
            short[] values = new short[count];
            if (!SendFc3(slave, start, count, ref values))
            {
                return new bool[0];
            }
            bool[] bits = new bool[8 * count];
            for (int i = 0; i < count; i++)
            {
                for (int b = 0; b < 8; b++)
                {
                    bits[8 * i + b] = ((values[i] >> (7 - b)) & 1) == 1;
                }
            }
            return bits;
        }

        /// <summary>
        /// Zero command: function 6 writes 1 to register 0, the command register below the
        /// polled block.
        /// </summary>
        public bool DoZero(byte slave)
        {
            return SendFc6(slave, 0, 1, 1);
        }

        /// <summary>
        /// Sends slave, function, body and CRC, and returns the reply without its CRC when it is
        /// replyLength bytes long, its CRC is right and it names the same slave and function;
        /// otherwise null.
        /// </summary>
        private byte[] Request(byte slave, byte function, byte[] body, int replyLength)
        {
            byte[] frame = new byte[body.Length + 4];
            frame[0] = slave;
            frame[1] = function;
            Array.Copy(body, 0, frame, 2, body.Length);
            ushort crc = CRC(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)(crc & 0xFF);
            frame[frame.Length - 1] = (byte)(crc >> 8);

            lock (sync)
            {
                if (!sp.IsOpen)
                {
                    return null;
                }
                try
                {
                    sp.DiscardInBuffer();
                    sp.Write(frame, 0, frame.Length);
                    byte[] reply = new byte[replyLength + 2];
                    ReadFully(reply, 0, 2);
                    if (reply[1] == (function | 0x80))
                    {
                        // Exception reply: code and CRC follow.
                        ReadFully(reply, 2, 3);
                        Log.WriteLog("modbus", "slave " + slave + " function " + function + " exception " + reply[2]);
                        return null;
                    }
                    ReadFully(reply, 2, reply.Length - 2);
                    ushort got = (ushort)(reply[reply.Length - 2] | (reply[reply.Length - 1] << 8));
                    if (got != CRC(reply, replyLength) || reply[0] != slave || reply[1] != function)
                    {
                        Log.WriteLog("modbus", "refused reply " + BitConverter.ToString(reply));
                        return null;
                    }
                    byte[] result = new byte[replyLength];
                    Array.Copy(reply, result, replyLength);
                    return result;
                }
                catch (TimeoutException)
                {
                    Log.WriteLog("modbus", "no reply from slave " + slave + " to function " + function);
                    return null;
                }
            }
        }

        private void ReadFully(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                // Throws TimeoutException when the slave stays silent for ReadTimeout.
                int n = sp.Read(buffer, offset, count);
                offset += n;
                count -= n;
            }
        }

        /// <summary>
        /// Write replies echo the first n bytes of the request body.
        /// </summary>
        private static bool Echoes(byte[] reply, byte[] body, int n)
        {
            for (int i = 0; i < n; i++)
            {
                if (reply[2 + i] != body[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static byte Hi(int v)
        {
            return (byte)((v >> 8) & 0xFF);
        }

        private static byte Lo(int v)
        {
            return (byte)(v & 0xFF);
        }

        /// <summary>
        /// CRC-16/Modbus: polynomial 0xA001 (reflected), start 0xFFFF; sent low byte first.
        /// </summary>
        private static ushort CRC(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
                }
            }
            return crc;
        }
    }
}
