/*
 * Drives one scale over a serial port configured from the first config entry, using fixed binary
 * frames. Each query opens the port if needed, writes its frame and keeps polling until its read
 * budget is spent, even after a good reply. Net and tare replies carry a big-endian float that is
 * rounded and stored in the shared scaleData. GetScaleAll chains the net and tare queries and
 * formats the stored values. Operations the driver does not handle throw NotSupportedException.
 */
using System;
using System.Linq;
using System.IO.Ports;
using IOServers.Scaletools;
using System.Windows.Forms;
using IOServers ;
using System.Threading;


namespace WelveTo.Scaletools
{
    /// <summary>
    /// Driver that speaks a binary request/response protocol; each request is a fixed 5-byte frame,
    /// and replies are polled for up to 10 empty reads of 10 ms each (for a weight, reads that find
    /// fewer than its 7 bytes).
    /// </summary>
    public class ScalesXbpi : ScalesInf
    {
        private configs _cfg;
        private SerialPort sp = new SerialPort();

        private scaleData _sd = new scaleData();

        public ScalesXbpi(configs cfg)
        {
            _cfg = cfg;
            sp.PortName = cfg.server;
            sp.BaudRate = cfg.lists[0].BaudRate;
            sp.DataBits = cfg.lists[0].DataBits;
            sp.Parity = cfg.lists[0].Parity == "None" ? Parity.None : cfg.lists[0].Parity == "Even" ? Parity.Even : Parity.Odd;
            // Parity text other than "None" or "Even" becomes Odd, and stop-bit numbers outside 0
            // to 2 become OnePointFive. SerialPort rejects StopBits.None with
            // ArgumentOutOfRangeException, and this line is outside the try.
            sp.StopBits = cfg.lists[0].StopBits == 1 ? StopBits.One : cfg.lists[0].StopBits == 2 ? StopBits.Two : cfg.lists[0].StopBits == 0 ? StopBits.None : StopBits.OnePointFive;
            sp.ReadTimeout = 100;
            sp.WriteTimeout = 100;
            sp.DtrEnable = true;
            sp.RtsEnable = true;
            
            try
            {
                // The port is opened last, so a port that fails to open here still reports the
                // unit once a weight query has opened it.
                _sd.isStable = true;
                float.TryParse(_cfg.lists[0].increament, out _sd.Increment);
                _sd.OVERLOAD = false;
                _sd.UNDERLOAD = false;
                _sd.unit = _cfg.lists[0].unit;
                sp.Open();
            }
            catch (Exception)
            {

            }
        }
        public bool DoScaleClearTare(int scalno, bool errorPromptFlag)
        {
            throw new NotSupportedException();
        }

        public bool DoScaleDisplayBlankSwitch(int scalno, bool blankDisplayFlag)
        {
            throw new NotSupportedException();
        }

        public bool DoScaleKeyboardTare(int scalno, string tare, bool errorPromptFlag)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns true if any chunk read before the budget runs out starts with 0x03; nothing else
        /// in the chunk is checked. Polling continues after an acknowledgement, so the call always
        /// lasts at least about 100 ms. Exceptions inside the loop are swallowed and do not count
        /// toward the budget.
        /// </summary>
        public bool DoScalePushButtonTare(int scalno, bool errorPromptFlag)
        {
            bool acknowledged = false;
            if (!sp.IsOpen)
            {
                sp.Open();
            }
            byte[] message = new byte[5];
            message[0] = 0x04;
            message[1] = 0x01;
            message[2] = 0x09;
            message[3] = 0x16;
            message[4] = 0x24 ;
            sp.Write(message, 0, 5);
            int iCounter = 0;
            int ReadLength = 0;
            while (iCounter < 10)
            {
                try
                {
                    ReadLength = sp.BytesToRead;
                    if (ReadLength == 0)
                    {
                        iCounter++;
                        Thread.Sleep(10);
                        continue;
                    }

                    byte[] reply = new byte[ReadLength];

                    for (int nLength = 0; nLength < ReadLength; nLength++)
                    {
                        reply[nLength] = (byte)sp.ReadByte();
                    }
                    if (reply[0] == 0x03)
                    {
                        acknowledged = true;
                    }
                }
                catch (Exception ex)
                {
                   


                }
            }
            return acknowledged;
        }

        public bool DoScaleWeightStdCmd(int scalno, float weight)
        {
            throw new NotSupportedException();
        }

        public bool DoScaleZeroCmd(int scalno, bool errorPromptFlag)
        {
            throw new NotSupportedException();
        }

        public bool DoScaleZeroStdCmd(int scalno)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// GetScaleAll queries net and tare one after the other, each taking at least about 100 ms,
        /// then formats gross;tare;net like the other drivers. A query that gets no valid reply
        /// throws.
        /// </summary>
        public string GetScaleAll(int scalno)
        {

            // Neither query uses its scale number, so 0 is passed. A TimeoutException from the net
            // query skips the tare query.
            GetScaleDisplayNet(0);
            GetScaleDisplayTare(0);
            return (_sd.net + _sd.tare).ToString() + ";" + _sd.tare.ToString() + ";" + _sd.net.ToString() + ";" + _sd.unit + ";1;0;0;" + _cfg.lists[0].increament + ";" + _cfg.lists[0].digital;
        }

        public string[] GetScaleDisplayGNTUTSinfo(int scalno)
        {
            throw new NotSupportedException();
        }

        public string GetScaleDisplayGross(int scalno)
        {
            throw new NotSupportedException();
        }

        public string GetScaleDisplayNet(int scalno)
        {
            if (!sp.IsOpen)
            {
                sp.Open();
            }
            byte[] message = new byte[5];
            message[0] = 0x04;
            message[1] = 0x01;
            message[2] = 0x09;
            message[3] = 0x1E;
            message[4] = 0x2C;
            sp.Write(message , 0, 5);
            int iCounter = 0;
            int ReadLength = 0;
            bool read = false;
            while (iCounter < 10)
            {
                try
                {
                    ReadLength = sp.BytesToRead;
                    // Fewer than 7 waiting bytes counts as an empty poll. Once 7 or more are
                    // waiting, all of them are read as one reply, so two replies that arrive
                    // together are decoded from the first one's bytes.
                    if (ReadLength < 7)
                    {
                        iCounter++;
                        Thread.Sleep(10);
                        continue;
                    } 
                    
                    byte[] reply = new byte[ReadLength];
                    byte[] floatBytes = new byte[4];
                    
                    for (int nLength = 0; nLength < ReadLength; nLength++)
                    {
                        reply[nLength] = (byte)sp.ReadByte();
                    }
                    // A reply is read once its 7 bytes are in. Replies that do not start with 0x0B
                    // are skipped.
                    if (reply[0] != 0x0B)
                    {
                        iCounter++;
                        Thread.Sleep(10);
                        continue;
                    }

                    // BitConverter reads in host order, so reversing bytes 3 to 6 makes the wire
                    // value big-endian on a little-endian host: 3F 80 00 00 becomes 1.0.
                    floatBytes[0] = reply[3];
                    floatBytes[1] = reply[4];
                    floatBytes[2] = reply[5];
                    floatBytes[3] = reply[6];
                    Array.Reverse(floatBytes);


                    float weight = BitConverter.ToSingle(floatBytes, 0);

                    // A NaN reading keeps the previous net but still sets read, so no
                    // TimeoutException follows. Otherwise the value is rounded to the configured
                    // digit count, so 1.23456 with digital "2" stores 1.23. int.Parse throws on
                    // non-integer text, and the catch swallows it.
                    if (weight.ToString().ToLower()!="nan")
                    {
                        _sd.net = (float)Math.Round(weight, int.Parse( _cfg.lists[0].digital));
                    }
                    // A later valid reply within the budget overwrites net again.
                    read = true;

                }
                catch (Exception ex)
                {
                   

                }
            }
            if (!read)
            {
                throw new TimeoutException("no net weight read");
            }
           
            // The weight is kept only in _sd.net, and the returned string is always empty.
            return "";
        }

        /// <summary>
        /// Same polling and decoding as GetScaleDisplayNet, with its own request frame, storing
        /// into _sd.tare.
        /// </summary>
        public string GetScaleDisplayTare(int scalno)
        {
            if (!sp.IsOpen)
            {
                sp.Open();
            }

            byte[] message = new byte[5];
            message[0] = 0x04;
            message[1] = 0x01;
            message[2] = 0x09;
            message[3] = 0x22;
            message[4] = 0x30;
            sp.Write(message, 0, 5);
            int iCounter = 0;
            int ReadLength = 0;
            bool read = false;
            while (iCounter < 10)
            {
                try
                {
                    ReadLength = sp.BytesToRead;
                    if (ReadLength < 7)
                    {
                        iCounter++;
                        Thread.Sleep(10);
                        continue;
                    }

                    byte[] reply = new byte[ReadLength];
                    byte[] floatBytes = new byte[4];

                    for (int nLength = 0; nLength < ReadLength; nLength++)
                    {
                        reply[nLength] = (byte)sp.ReadByte();
                    }
                    if (reply[0] != 0x0B)
                    {
                        iCounter++;
                        Thread.Sleep(10);
                        continue;
                    }

                    floatBytes[0] = reply[3];
                    floatBytes[1] = reply[4];
                    floatBytes[2] = reply[5];
                    floatBytes[3] = reply[6];
                    Array.Reverse(floatBytes);


                    float weight = BitConverter.ToSingle(floatBytes, 0);
                    // There is no NaN check here, so a NaN reply is stored as tare and makes the
                    // gross in GetScaleAll NaN.
                    _sd.tare = (float)Math.Round(weight, int.Parse(_cfg.lists[0].digital));
                    read = true;

                }
                catch (Exception ex)
                {


                }
            }
            if (!read)
            {
                throw new TimeoutException("no tare read");
            }
           
            return "";
        }

        public string GetScaleDisplayUint(int scalno)
        {
            throw new NotSupportedException();
        }

        public double GetScaleIncrement(int scalno)
        {
            throw new NotSupportedException();
        }

        public stdData GetScaleStd(int scale)
        {
            throw new NotSupportedException();
        }

        public void init(configs cfg)
        {
        }

        public bool IsScaleMotion(int scalno)
        {
            throw new NotSupportedException();
        }

        public bool IsScaleNetMode(int scalno)
        {
            throw new NotSupportedException();
        }

        public bool IsScaleOverCapacity(int scalno)
        {
            throw new NotSupportedException();
        }

        public bool IsScaleUnderZero(int scalno)
        {
            throw new NotSupportedException();
        }

        public bool SetScaleStd(int scaleNo, stdData stddata)
        {
            throw new NotSupportedException();
        }

        public void setWarning(string led)
        {
            
        }
    }
}
