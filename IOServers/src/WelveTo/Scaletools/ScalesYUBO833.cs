/*
 * Drives a single scale over a serial port with line-based text commands. sendMsg writes each
 * command with WriteLine, and WaitCmdResponse returns one reply line from ReadLine. All state sits
 * in one scaleData, shared by every scale number passed in. Tare is kept locally: T adds the last
 * net reading to it and Z clears it. GetScaleAll sends R, parses the reply into net and unit, and
 * reports gross as net plus that local tare.
 */
using IOServers;
using IOServers.Scaletools;
using log4net;
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using WelveTo;
namespace WelveTo.Scaletools
{
    public class ScalesYUBO833 : ScalesInf
    {
        private configs _cfg;
        private SerialPort sp = new SerialPort();
        private const char CR = '\r';
        private const char LF = '\n';
        private const int BUFFER_SIZE = 128;
        /// <summary>
        /// One record for all calls; the scalno arguments never select a different one.
        /// </summary>
        private scaleData _sd = new scaleData();
        private char[] SICS_cmd = new char[BUFFER_SIZE];
        private byte[] SICS_res = new byte[BUFFER_SIZE];
        /// <summary>
        /// Opens the port before parsing the first config entry, so a port that fails to open
        /// leaves increment and digits unparsed. Any exception, including a parse failure, is
        /// swallowed without logging.
        /// </summary>
        public ScalesYUBO833(configs cfg)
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
            this._sd.isStable = true;
            this._sd.OVERLOAD = false;
            this._sd.OVERLOAD = false;
            try
            {
               
                    sp.Open();
                    _sd.isStable = true;
                    _sd.Increment = float.Parse(_cfg.lists[0].increament);
                    _sd.Digitals = float.Parse(_cfg.lists[0].digital);
                    _sd.OVERLOAD = false;
                    _sd.UNDERLOAD = false;
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Counts up to Timeout idle polls of 10 ms and returns an empty string if nothing arrives.
        /// Once a byte is waiting, ReadLine takes one whole line without its terminator. It throws
        /// TimeoutException if that line does not finish within the 100 ms ReadTimeout.
        /// </summary>
        private string WaitCmdResponse(int Timeout, char StartChar)
        {
            int i = 0;
            // timeout counter
            while (true)
            {
                if (i > Timeout)
                    return ""; // timeout, Serial Data not received!!
                else if (sp.BytesToRead > 0)
                {
                     return sp.ReadLine();
                }
                else
                {
                    i++;
                    System.Threading.Thread.Sleep(10);
                }
            }
            
        }

        private void sendMsg(string cmd, int scale)
        {
            if (!sp.IsOpen)
            {
                sp.Open();
            }
            switch (cmd)
            { 
                case "T":
                    // The net from the last GetScaleAll is folded into the local tare; for
                    // example, net 2.0 and tare 0.5 become tare 2.5.
                    _sd.tare =_sd.tare+ _sd.net;
                    sp.WriteLine(cmd);
                    break;
                case "Z":
                    // Zeroing drops the local tare as well.
                    _sd.tare = 0.0f;
                    sp.WriteLine(cmd);
                    break;
                // A read command, R included, leaves the local tare as it is.
                default:
                    sp.WriteLine(cmd);
                    break;
            }
            // Replies to T, Z and other non-R commands are read and discarded; the reply to R is
            // left for GetScaleAll.
            if (cmd!="R")
            {
                WaitCmdResponse(50, 'w');
            }
        }

        /// <summary>
        /// Only the local tare is cleared; nothing is sent.
        /// </summary>
        public bool DoScaleClearTare(int scalno, bool errorPromptFlag)
        {
            _sd.tare = 0.0f;
            return true;
        }

        public bool DoScaleDisplayBlankSwitch(int scalno, bool blankDisplayFlag)
        {
            return true;
        }

        public bool DoScaleKeyboardTare(int scalno, string tare, bool errorPromptFlag)
        {
            return false;
        }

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
        /// Example: a line xx0012.34kg becomes 0012.34kg once the first two characters are cut.
        /// Dropping the last two characters leaves 0012.34, so net is 12.34, and the text from
        /// index 7 gives the unit kg.
        /// </summary>
        public string GetScaleAll(int scalno)
        {
            // A port that is not open yet is opened by sendMsg.
            if (sp.IsOpen)
            {
                sp.DiscardInBuffer();
            }
            sendMsg("R", scalno);
            string net_v= WaitCmdResponse(50, 'w');
            // Catches a timeout, which returns an empty line. Lines of 5 to 8 characters pass this
            // check but are too short for Substring(7) and throw further down.
            if (net_v.Length < 5)
            {
                return "";
            }
            string reading = net_v .Substring( 2);
            _sd.net = float.Parse(reading.Substring(0, reading.Length - 2));
            _sd.unit = reading.Substring(7);
            _sd.isStable = true;
            _sd.OVERLOAD = false;
            _sd.OVERLOAD = false;
            // Values use the default ToString without fixed decimals. Increment and digits are the
            // raw config text at position scalno minus 1.
            return (_sd.net + _sd.tare).ToString() + ";" + _sd.tare.ToString() + ";" + _sd.net.ToString() + ";" + _sd.unit + ";1;0;0;" + _cfg.lists[scalno - 1].increament + ";" + _cfg.lists[scalno - 1].digital;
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
            throw new NotSupportedException();
        }

        public string GetScaleDisplayTare(int scalno)
        {
            throw new NotSupportedException();
        }

        public string GetScaleDisplayUint(int scalno)
        {
            return "kg";
        }

        public double GetScaleIncrement(int scalno)
        {
            // Indexes the config by position scalno minus 1, whereas ScalesYUBO looks entries up
            // by their no field.
            return double.Parse(_cfg.lists[scalno-1].increament);
        }

        public void init(configs cfg)
        {
        }

        public bool IsScaleMotion(int scalno)
        {
            return true;
        }

        public bool IsScaleNetMode(int scalno)
        {
            return true;
        }

        /// <summary>
        /// Answers from the one shared record whatever scalno is; this class only ever stores false
        /// in OVERLOAD.
        /// </summary>
        public bool IsScaleOverCapacity(int scalno)
        {
            return _sd.OVERLOAD;
        }

        public bool IsScaleUnderZero(int scalno)
        {
            return _sd.UNDERLOAD;
        }
        
        /// <summary>
        /// The standardisation calls do nothing and report success.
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
        /// Same check bytes as ScalesYUBO.GetBCCs: nibble digits XORed per position, then the first
        /// decimal digit of each total.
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
            digitBytes = ascii.GetBytes(si.ToString());
            result[0] = digitBytes[0];
            digitBytes = ascii.GetBytes(sj.ToString());
            result[1] = digitBytes[0];
            return result;
        }
    }
}
