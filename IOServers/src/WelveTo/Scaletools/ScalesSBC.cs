/*
 * Drives a single scale over a serial port whose settings come from the first config entry. Weight
 * arrives asynchronously: Sp_DataReceived parses each incoming line into the shared scaleData,
 * which holds net and the overload and underload flags. The command methods write 4-byte frames
 * through sendMsg and keep tare locally. GetScaleAll sends a request frame and formats whatever
 * the handler last stored, so its result can lag the reply it just asked for. Operations the
 * driver does not handle throw NotSupportedException or return fixed values.
 */
using IOServers;
using IOServers.Scaletools;
using System;
using System.IO.Ports;


namespace WelveTo.Scaletools
{
    public class ScalesSBC : ScalesInf
    {
   

        private configs _cfg;

        private SerialPort sp = new SerialPort();

        /// <summary>
        /// The event-handler thread writes net and the flags here, while the command methods read
        /// net and write tare; nothing in the class locks it.
        /// </summary>
        private scaleData _sd = new scaleData();

        /// <summary>
        /// Reused frame of ESC, one command byte, CR, LF; sendMsg changes only byte 1 per call.
        /// </summary>
        private Byte[] message = new Byte[4];

       

        public ScalesSBC(configs cfg)
        {
            _cfg = cfg;
            sp.PortName = cfg.server;
            sp.BaudRate = cfg.lists[0].BaudRate;
            sp.DataBits = cfg.lists[0].DataBits;
            // Any parity text other than "None" or "Even" becomes Odd, including misspellings.
            sp.Parity = cfg.lists[0].Parity == "None" ? Parity.None : cfg.lists[0].Parity == "Even" ? Parity.Even : Parity.Odd;
            // StopBits maps 1, 2 and 0 directly, and every other number becomes OnePointFive.
            // SerialPort rejects StopBits.None with ArgumentOutOfRangeException, and this line is
            // outside the try, so a 0 in config makes the constructor throw.
            sp.StopBits = cfg.lists[0].StopBits == 1 ? StopBits.One : cfg.lists[0].StopBits == 2 ? StopBits.Two : cfg.lists[0].StopBits == 0 ? StopBits.None : StopBits.OnePointFive;
            // The 100 ms read timeout bounds ReadLine in the handler when no newline has arrived;
            // the TimeoutException is caught and logged there.
            sp.ReadTimeout = 100;
            sp.WriteTimeout = 100;
            sp.DtrEnable = true;
            sp.RtsEnable = true;
            try
            {
                // The handler and the settings are in place before the open, so a port that fails
                // to open here still reads once sendMsg has opened it.
                sp.DataReceived += new SerialDataReceivedEventHandler(Sp_DataReceived);
                _sd.isStable = true;
                // Increment is parsed from config text; an empty or non-numeric value leaves it 0.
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

        /// <summary>
        /// Runs on a thread-pool thread whenever bytes arrive. A line shorter than 7 characters
        /// makes Substring(6, 1) throw; the exception is logged, and net and both flags keep their
        /// previous values.
        /// </summary>
        private void Sp_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                string indata = sp.ReadLine();

                string[] strs;
                 // Splitting on sign, unit and framing letters isolates the number. For example,
                 // "+12.50kg" splits at '+' and 'k' into "", "12.50" and "g".
                 char[] separators = new char[] { 'N', '+', '-', 'k', '\\', 'G' };
                 if(_sd.unit=="g")
                 {
                     // For gram units 'k' is replaced by 'g', so "12.5g" still leaves "12.5"; a
                     // 'k' is then no longer a separator.
                     separators[3] = 'g';
                 }
                 
                    strs = indata.Split(separators);
                // Only digits-dot-digits tokens count, so "12" or "12." is ignored and net keeps
                // its previous value.
                System.Text.RegularExpressions.Regex decimalPattern = new System.Text.RegularExpressions.Regex(@"^\d+\.\d+$");
                string value = "";
                // The sign comes from the character at index 6, or from index 0 when that is '-';
                // a '-' anywhere else only acts as a separator.
                string sign = indata.Substring(6, 1);
                if (indata.Substring(0, 1) == "-") sign = "-";
                // IndexOf > 0 ignores an 'H' at index 0. Both flags are recomputed on every parsed
                // line, 'L' in the same way below.
                if (indata.IndexOf("H") > 0)
                {
                    _sd.OVERLOAD = true;
                }
                else
                {
                    _sd.OVERLOAD = false;
                }
                if (indata.IndexOf("L") > 0)
                {
                    _sd.UNDERLOAD = true;
                }
                else
                {
                    _sd.UNDERLOAD = false;
                }
                // When several tokens match, the last wins: "1.00" then "2.50" leaves net 2.5, or
                // -2.5 when sign is "-".
                for (int i = 0; i < strs.Length; i++)
                {
                    if (decimalPattern.IsMatch(strs[i].Trim()))
                    {
                        value = strs[i].Trim();
                        _sd.net =  sign == "-" ? - float.Parse(value):float.Parse(value);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog("sp_DataReceived", ex);
               
            }
            finally 
            {

            }

        }
        /// <summary>
        /// Opens the port if needed, so an open failure throws to the caller. The reply is not
        /// awaited here and reaches _sd only through Sp_DataReceived.
        /// </summary>
        private void sendMsg(string cmd)
        {
            if (!sp.IsOpen)
            {
                sp.Open();
            }
                
            

            message[0] = 0x1B;

            message[2] = 0x0D;

            message[3] = 0x0A;
            switch (cmd)
            {
                case "T":
                    message[1] = (byte)'T';
                    // Tare accumulates: net 2.0 on tare 0.5 gives tare 2.5, and net stays
                    // unchanged until the next received line.
                    _sd.tare = _sd.tare+_sd.net;
                    sp.Write(message, 0, 4);
                break;
                // "V" takes the same path as "T": it sends byte 'T' and folds net into tare.
                case "V":
                    message[1] = (byte)'T';
                    _sd.tare = _sd.tare+_sd.net;
                    sp.Write(message, 0, 4);
                    break;
                // Any other command, including the empty string from GetScaleAll, sends 'P' and
                // leaves the local tare as it is.
                default:
                    message[1] = (byte)'P';
                    sp.Write(message, 0, 4);
                break;
            }
           

        }

      

        /// <summary>
        /// Resets only the local tare; nothing is sent to the scale.
        /// </summary>
        public bool DoScaleClearTare(int scalno, bool errorPromptFlag)
        {
            _sd.tare = 0;

            return true;
        }

        public bool DoScaleDisplayBlankSwitch(int scalno, bool blankDisplayFlag)
        {

            return true;
        }

        /// <summary>
        /// Ignores the tare argument, copies the last net into tare without adding, sends nothing
        /// and returns false.
        /// </summary>
        public bool DoScaleKeyboardTare(int scalno, string tare, bool errorPromptFlag)
        {
            _sd.tare=_sd.net;
            return false;
        }

        public bool DoScalePushButtonTare(int scalno, bool errorPromptFlag)
        {
           sendMsg("T");
            return true;
        }

        public bool DoScaleZeroCmd(int scalno, bool errorPromptFlag)
        {
            sendMsg("V");
            return true;
        }

        /// <summary>
        /// Fields are gross;tare;net;unit;1;0;0;increment;digits, where gross = net + tare; for
        /// example net 2.5 and tare 0.5 give "3;0.5;2.5;kg;1;0;0;...".
        /// </summary>
        public string GetScaleAll(int scalno)
        {
            // Gross is computed here as net + tare, so it reflects the locally kept tare rather
            // than any value read from the line.
            sendMsg("");
            return (_sd.net + _sd.tare).ToString() + ";" + _sd.tare.ToString() + ";"+_sd.net.ToString() +";"+_sd.unit+";1;0;0;"+ _cfg.lists[0].increament +";"+ _cfg.lists[0].digital;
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
          
            return _sd.unit;
        }

        public double GetScaleIncrement(int scalno)
        {
            // Unlike the constructor's TryParse, double.Parse throws FormatException on an empty
            // or non-numeric increment.
            return double.Parse(_cfg.lists[0].increament);
            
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
            // Reflects only the last line that parsed without an exception.
            return _sd.OVERLOAD;

        }

        public bool IsScaleUnderZero(int scalno)
        {
            return _sd.UNDERLOAD;
        }

        public bool SetScaleStd(int scaleNo, stdData stddata)
        {
            return true;
        }

        public stdData GetScaleStd(int scale)
        {
            return new stdData();
        }

        public bool DoScaleWeightStdCmd(int scaleNo,float weight)
        {

            return true;
        }

        public bool DoScaleZeroStdCmd(int scaleNo)
        {
            return true;
        }

        public void setWarning(string led)
        {

        }
    }
}
