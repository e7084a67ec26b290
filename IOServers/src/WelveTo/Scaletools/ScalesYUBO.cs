/*
 * Drives up to four scale channels that share one serial port, using a framed binary protocol.
 * sendMsg builds each request as a six-byte frame: 0x02, a channel byte, a command byte, two check
 * bytes from GetBCCs, and 0x03. WaitCmdResponse copies the reply from 0x02 through 0x03 into the
 * shared SICS_res buffer, and getW parses that buffer into the channel's net or tare. Each reply
 * must therefore be read before the next request overwrites it. GetScaleAll chains two read
 * requests and formats gross, tare and net from the per-channel _sd slots, while many other
 * interface members return fixed answers.
 */
using IOServers;
using IOServers.Scaletools;
using log4net;
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using WelveTo;
namespace WelveTo.Scaletools
{
    public class ScalesYUBO : ScalesInf
    {
        /// <summary>
        /// Its server value becomes the port name, and its lists entries supply each channel's
        /// increment and digit count.
        /// </summary>
        private configs _cfg;
        /// <summary>
        /// Shared by all four channels; every request and reply for any channel passes through this
        /// one port.
        /// </summary>
        private SerialPort sp = new SerialPort();
        private const char CR = '\r';
        private const char LF = '\n';
        /// <summary>
        /// Length of SICS_res and SICS_cmd.
        /// </summary>
        private const int BUFFER_SIZE = 128;
        /// <summary>
        /// The slot index is the scale number minus one, so scale numbers 1 to 4 (channels A to D)
        /// have a slot here.
        /// </summary>
        private scaleData[] _sd = new scaleData[4];
        private char[] SICS_cmd = new char[BUFFER_SIZE];
        /// <summary>
        /// Holds the most recent reply frame, starting at 0x02. Bytes past the current frame's end
        /// keep whatever an earlier, longer frame left there.
        /// </summary>
        private byte[] SICS_res = new byte[BUFFER_SIZE];
        /// <summary>
        /// Request frame that sendMsg fills in place before each write.
        /// </summary>
        private byte[] message = new byte[6];
        /// <summary>
        /// Channel and command bytes of the current request, kept apart from message as the only
        /// input to GetBCCs.
        /// </summary>
        private byte[] cmdx = new byte[2];
        /// <summary>
        /// Sets 9600 baud, 8 data bits, no parity, one stop bit and 100 ms read and write timeouts,
        /// then loads the channel slots.
        /// </summary>
        public ScalesYUBO(configs cfg)
        {
            this._cfg = cfg;
            this.sp.PortName = cfg.server;
            this.sp.BaudRate = 9600;
            this.sp.DataBits = 8;
            this.sp.Parity = Parity.None;
            this.sp.StopBits = StopBits.One;
            this.sp.ReadTimeout = 100; //ms
            this.sp.WriteTimeout = 100;//ms
            this.sp.DtrEnable = true;
            this.sp.RtsEnable = true;
            try
            {
                // When the first configured entry is numbered 1, entries fill the slots from 0.
                // Otherwise slot 0 stays a bare placeholder and entry k goes to slot k+1. A value
                // that fails to parse leaves that slot's increment or digits at 0. The port is
                // opened last, so a port that fails to open is logged and opened again by sendMsg.
                if (_cfg.lists[0].no == 1)
                {
                    // More than four entries here, or more than three in the other branch, run
                    // past the end of _sd. The resulting exception lands in the catch below before
                    // sp.Open is reached.
                    for (int i = 0; i < _cfg.lists.Count; i++) {
                        _sd[i] = new scaleData();
                        _sd[i].isStable = true;
                        float.TryParse(_cfg.lists[i].increament, out _sd[i].Increment);
                        float.TryParse(_cfg.lists[i].digital, out _sd[i].Digitals);
                        _sd[i].OVERLOAD = false;
                        _sd[i].UNDERLOAD = false;
                    }
                }
                else
                {
                    _sd[0] = new scaleData();
                    for (int i = 1; i < _cfg.lists.Count + 1; i++) {
                        _sd[i] = new scaleData();
                        _sd[i].isStable = true;
                        float.TryParse(_cfg.lists[i-1].increament, out _sd[i].Increment);
                        float.TryParse(_cfg.lists[i-1].digital, out _sd[i].Digitals);
                        _sd[i].OVERLOAD = false;
                        _sd[i].UNDERLOAD = false;
                    }
                }
                sp.Open();
            }
            catch (Exception e)
            {
                Log.WriteLog("ss1", e.ToString());
            }
        }
        /// <summary>
        /// Polls every 10 ms while the port is closed or empty, and reads byte by byte once data is
        /// waiting. Bytes before the first 0x02 are dropped. From there every byte, including any
        /// later 0x02, is stored in SICS_res up to and including the first 0x03. Returns the frame
        /// length, or 0 on timeout even if a partial frame was stored.
        /// </summary>
        private int WaitCmdResponse(int Timeout, char StartChar)
        {
            //Receive S I CS-response tring
            //Return number of byte received
            int i = 0, k = 0, inFrame = 0, res;
            // timeout counter
            while (true)
            {
                // Only idle polls are counted, and the count is never reset. So Timeout 50 allows
                // 51 sleeps of 10 ms, about half a second of silence in total.
                if (i > Timeout)
                    return 0; // timeout, Serial Data not received!!
                else if ((!sp.IsOpen || (sp.IsOpen && sp.BytesToRead == 0)))
                {
                    i++;
                    System.Threading.Thread.Sleep(10);
                }
                else
                {
                    res = sp.ReadByte();
                    byte b = (byte)res;
                    if (inFrame == 0 && b == 0x02)
                        inFrame = 1;
                    if (inFrame == 1)
                    {
                        SICS_res[k++] = b; //append data
                        // Bytes after 0x03 stay in the port's input buffer for the next read.
                        if (b == 0x03)
                        {
                            break;
                        }
                    }
                }
                continue;
            }//while
            return k; /* received the response from scale*/
        }

        /// <summary>
        /// Sends one request for scale 1 to 4 and command T, Z, R or R1. A scale number or command
        /// outside these cases matches no branch, so the frame keeps that byte from the previous
        /// call.
        /// </summary>
        private void sendMsg(string cmd, int scale)
        {
            if (!sp.IsOpen)
            {
                sp.Open();
            }
            message[0] = 0x02;
            switch (scale)
            { 
                case 1:
                    message[1] = 0x41;
                    cmdx[0] = 0x41;
                    break;
                case 2:
                    message[1] = 0x42;
                    cmdx[0] = 0x42;
                    break;
                case 3:
                    message[1] = 0x43;
                    cmdx[0] = 0x43;
                    break;
                case 4:
                    message[1] = 0x44;
                    cmdx[0] = 0x44;
                    break;
            }
            switch(cmd)
            { 
                case "T":
                    message[2] = 0x45;
                    cmdx[1] = 0x45;
                    break;
                case "Z":
                    message[2] = 0x46;
                    cmdx[1] = 0x46;
                    break;
                case "R":
                    message[2] = 0x43;
                    cmdx[1] = 0x43;
                    break;
                case "R1":
                    message[2] = 0x44;
                    cmdx[1] = 0x44;
                    break;
            }
            byte[] bCCs = GetBCCs(cmdx);
            message[3] = bCCs[0];
            message[4] = bCCs[1];
            message[5] = 0x03;
            sp.Write(message, 0, 6);
            // T and Z wait for their reply and discard it. R and R1 return at once, so the
            // caller's getW reads the reply itself.
            if (cmd!="R"&cmd !="R1")
            {
                WaitCmdResponse(50, 'w');
            }
        }

        /// <summary>
        /// Clears only the stored tare; nothing is sent to the scale, and the next tare reply
        /// parsed by getW overwrites it.
        /// </summary>
        public bool DoScaleClearTare(int scalno, bool errorPromptFlag)
        {
            _sd[scalno - 1].tare = 0.0f;
            return true;
        }

        public bool DoScaleDisplayBlankSwitch(int scalno, bool blankDisplayFlag)
        {
            return true;
        }

        /// <summary>
        /// Keyboard tare is not performed; every call reports failure.
        /// </summary>
        public bool DoScaleKeyboardTare(int scalno, string tare, bool errorPromptFlag)
        {
            return false;
        }

        /// <summary>
        /// Returns true whether or not the scale replied, since sendMsg ignores the result of its
        /// wait.
        /// </summary>
        public bool DoScalePushButtonTare(int scalno, bool errorPromptFlag)
        {
            sendMsg("T", scalno);
            return true;
        }

        public bool DoScaleZeroCmd(int scalno, bool errorPromptFlag)
        {
            sendMsg("Z", scalno);
            return true;
        }

        /// <summary>
        /// Example: with Digitals 2, net 1.5 and tare 0.25, the format is F2 and the result starts
        /// 1.75;0.25;1.50;kg;1;0;0; followed by Increment and 2.
        /// </summary>
        public string GetScaleAll(int scalno)
        {
            // Stale bytes are cleared first so that getW parses replies to these two requests. A
            // port that is not open yet is opened by sendMsg.
            if (sp.IsOpen)
            {
                sp.DiscardInBuffer();
            }
            // Each request is read before the next is sent, because both replies land in the same
            // SICS_res buffer. A missing reply makes getW throw TimeoutException out of this
            // method.
            sendMsg("R", scalno);
            getW(scalno);
            sendMsg("R1", scalno);
            getW(scalno);
            // Unit, stability and overload are set to fixed values here, not taken from the reply.
            _sd[scalno - 1].unit = "kg";
            _sd[scalno - 1].isStable = true;
            _sd[scalno - 1].OVERLOAD = false;
            _sd[scalno - 1].OVERLOAD = false;
            string disp = "F" + _sd[scalno - 1].Digitals.ToString();
            return (_sd[scalno - 1].net + _sd[scalno - 1].tare).ToString(disp) + ";" + _sd[scalno - 1].tare.ToString(disp) + ";" + _sd[scalno - 1].net.ToString(disp) + ";" + _sd[scalno - 1].unit + ";1;0;0;" + _sd[scalno - 1].Increment.ToString() + ";" + _sd[scalno - 1].Digitals.ToString();
        }
        /// <summary>
        /// Bytes 3 to 12 of the last frame are read as ASCII text. The code at byte 2 decides the
        /// target: 0x63 goes to net and 0x64 to tare. A timeout throws, rather than reading the
        /// earlier frame that the buffer still holds.
        /// </summary>
        private void getW(int scalno)
        {
            // Reads the reply to the request sendMsg has just sent; a length of 0 means no frame
            // arrived.
            if (WaitCmdResponse(50, 'w') == 0)
            {
                throw new TimeoutException("no reply from scale " + scalno);
            }
            byte[] weightBytes = new byte[10];
            for (int i=3;i<13;i++)
            {
                weightBytes[i - 3] = SICS_res[i];
            }
            // Ten characters. If they do not parse as a float, the last one is dropped and parsing
            // is tried again; a second failure throws to the caller.
            string weightText=System.Text.Encoding.ASCII.GetString(weightBytes);
            // A code other than 0x63 or 0x64 updates neither value.
            if (SICS_res[2] == 0x63)
            {
                try
                {
                    _sd[scalno - 1].net =float.Parse(weightText);
                }
                catch
                { _sd[scalno - 1].net = float.Parse(weightText.Substring(0, weightText.Length - 1)); }
            }
            if (SICS_res[2] == 0x64)
            {
                try
                {
                    _sd[scalno - 1].tare = float.Parse(weightText);
                }
                catch
                { _sd[scalno - 1].tare = float.Parse(weightText.Substring(0, weightText.Length - 1)); }
            }
        }

        /// <summary>
        /// The display getters for gross, net, tare and the combined info are not supported and
        /// throw.
        /// </summary>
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
            throw new NotSupportedException();
        }

        public string GetScaleDisplayTare(int scalno)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Fixed unit, the same one GetScaleAll writes.
        /// </summary>
        public string GetScaleDisplayUint(int scalno)
        {
            return "kg";
        }

        /// <summary>
        /// Looks the entry up by its no field, not by slot. First throws InvalidOperationException
        /// when no entry matches, and double.Parse throws on text that the constructor's TryParse
        /// would have turned into 0.
        /// </summary>
        public double GetScaleIncrement(int scalno)
        {
            return double.Parse(_cfg.lists.First(m => m.no == scalno).increament);
        }

        public void init(configs cfg)
        {
        }

        /// <summary>
        /// Constant answers: every scale is reported as in motion and in net mode.
        /// </summary>
        public bool IsScaleMotion(int scalno)
        {
            return true;
        }

        public bool IsScaleNetMode(int scalno)
        {
            return true;
        }

        /// <summary>
        /// This class stores only false in OVERLOAD, from the constructor and GetScaleAll. A slot
        /// the constructor did not fill is null, so reading it throws NullReferenceException.
        /// </summary>
        public bool IsScaleOverCapacity(int scalno)
        {
            return _sd[scalno - 1].OVERLOAD;
        }

        /// <summary>
        /// UNDERLOAD is set only by the constructor, and only to false.
        /// </summary>
        public bool IsScaleUnderZero(int scalno)
        {
            return _sd[scalno - 1].UNDERLOAD;
        }
        
        /// <summary>
        /// The standardisation calls do nothing and report success, and GetScaleStd returns a fresh
        /// stdData.
        /// </summary>
        public bool SetScaleStd(int scaleNo, stdData stddata)
        {
            return true;
        }

        public stdData GetScaleStd(int scale)
        {
            return new stdData();
        }

        public bool DoScaleWeightStdCmd(int scaleNo, float weight)
        {
            return true;
        }

        public bool DoScaleZeroStdCmd(int scaleNo)
        {
            return true;
        }

        public void setWarning(string led)
        {
            return;
        }

        /// <summary>
        /// Splits each input byte into high and low nibbles and writes each nibble as decimal text.
        /// The first character's ASCII code is XORed into result[0] for high nibbles and into
        /// result[1] for low ones; a nibble of 10 to 15 contributes '1'. Example: {0x41, 0x45}
        /// gives nibbles 4,1 and 4,5. '4'^'4' is 0 and '1'^'5' is 4, so the totals are 0 and 4.
        /// </summary>
        public static byte[] GetBCCs(byte[] data)
        {
            byte[] result = new byte[2];
            System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
            byte[] digitBytes;
            for (int i = 0; i < data.Length; i++)
            {
                int sHi = (data[i] >> 4) & 0x0F;
                int sLo = data[i] & 0x0F;
                digitBytes = ascii.GetBytes(sHi.ToString());
                result[0] = (byte)(result[0]^ digitBytes[0]);
                digitBytes = ascii.GetBytes(sLo.ToString());
                result[1] = (byte)(result[1]^ digitBytes[0]);
            }
            int si, sj;
            si = result[0] & 0xFF; //除以256余数
            sj = result[1] & 0xFF; //除以256余数
            // Each total is written as decimal text and only its first character is kept, so a
            // total of 52 becomes '5'. Both results are therefore ASCII digits; the example above
            // ends as 0x30, 0x34.
            digitBytes = ascii.GetBytes(si.ToString());
            result[0] = digitBytes[0];
            digitBytes = ascii.GetBytes(sj.ToString());
            result[1] = digitBytes[0];
            return result;
        }
    }
}
