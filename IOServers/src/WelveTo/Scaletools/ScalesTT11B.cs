/*
 * Drives up to three scales that share one serial port at a fixed 9600 baud, 8 data bits, no
 * parity and one stop bit. Each scale is addressed by the loc prefix from its config entry. Every
 * command goes through sendMsg, which records the target in currentScale, adjusts that scale's
 * local net and tare, and writes loc + command. WaitCmdResponse then drains reply lines into the
 * scale's scaleData until about half a second of idle polling has passed. GetScaleAll discards old
 * input, sends READ, waits the same way and formats the result. Scale numbers are 1-based and
 * index _sd as scalno - 1.
 */
using System;
using System.Text;
using System.Threading;
using System.IO.Ports;
using System.Timers;
using IOServers;
using IOServers.Scaletools;
using System.Linq;
namespace WelveTo.Scaletools
{
    public class ScalesTT11B : ScalesInf
    {
        private configs _cfg;
        const char CR = '\r';
        const char LF = '\n';
        const int BUFFER_SIZE = 128;
        /// <summary>
        /// Set by sendMsg and read by WaitCmdResponse to route replies, so it is valid only for the
        /// latest command.
        /// </summary>
        int currentScale;
        private SerialPort sp = new SerialPort();

        /// <summary>
        /// Three slots indexed by scale number minus 1, written by the constructor, sendMsg and
        /// WaitCmdResponse.
        /// </summary>
        private scaleData[] _sd = new scaleData[3];
        char[] SICS_cmd = new char[BUFFER_SIZE];
        byte[] SICS_res = new byte[BUFFER_SIZE];
        private Byte[] message = new Byte[6];
        private byte[] cmdx = new byte[2];


        public ScalesTT11B(configs cfg)
        {
            _cfg = cfg;
            sp.PortName = cfg.server;
            sp.BaudRate = 9600  ;
            sp.DataBits = 8; 
            sp.Parity = Parity.None ;
            sp.StopBits = StopBits.One ;
            sp.ReadTimeout = 100;
            sp.WriteTimeout = 100;
            sp.DtrEnable = true;
            sp.RtsEnable = true;
            try
            {
                Log.WriteLog("ss",_cfg.lists[0].no.ToString());
                // When the first entry's no is 1, entry i fills slot i. Otherwise slot 0 stays a
                // blank scaleData and entry i fills slot i + 1, so two entries become scales 2 and
                // 3. More than three entries, or more than two in the shifted case, throw
                // IndexOutOfRangeException; it is logged below, and the port is then not opened.
                if (_cfg.lists[0].no == 1)
                {
                    for (int i = 0; i < _cfg.lists.Count; i++)
                    {
                        _sd[i] = new scaleData();
                        _sd[i].isStable = true;
                        float.TryParse(_cfg.lists[i].increament, out _sd[i].Increment);
                        // Digitals is the decimal count used for the "F" format in GetScaleAll;
                        // bad text leaves 0.
                        float.TryParse(_cfg.lists[i].digital, out _sd[i].Digitals);
                        _sd[i].OVERLOAD = false;
                        _sd[i].UNDERLOAD = false;
                        _sd[i].unit = _cfg.lists[i].unit;
                        _sd[i].loc = _cfg.lists[i].loc;
                    }
                }
                else
                {
                    _sd[0]=new scaleData();
                    for (int i = 1; i < _cfg.lists.Count+1 ; i++)
                    {
                        _sd[i] = new scaleData();
                        _sd[i].isStable = true;
                        float.TryParse(_cfg.lists[i - 1].increament, out _sd[i].Increment);
                        float.TryParse(_cfg.lists[i - 1].digital, out _sd[i].Digitals);
                        _sd[i].OVERLOAD = false;
                        _sd[i].UNDERLOAD = false;
                        _sd[i].unit = _cfg.lists[i-1].unit;
                        _sd[i].loc = _cfg.lists[i-1].loc;
                    }
                }
                // The port is opened last, so a port that fails to open here is opened by sendMsg.
                sp.Open() ;


            }
            catch (Exception ex)
            {
                Log.WriteLog("ss1",ex.ToString());   
            }
        }
        /// <summary>
        /// Polls until more than Timeout empty checks of 10 ms each have passed: with 50 that is 51
        /// idle polls, at least about 510 ms. Reading data does not advance or reset the counter,
        /// so steady traffic lengthens the wait instead of ending it. The return value is always 0,
        /// and results reach _sd only as a side effect. A line with no newline within ReadTimeout
        /// makes ReadLine throw TimeoutException, which this method does not catch.
        /// </summary>
        private int WaitCmdResponse(int Timeout, char StartChar)
        {
            int Counter = 0;
            while (true)
            {
                if (Counter > Timeout)
                {
                    return 0;
                }

                if (!sp.IsOpen || (sp.IsOpen && sp.BytesToRead == 0))
                {    /* wait until a character is received */
                    Counter++;
                    Thread.Sleep(10);

                }
                else
                {
                    string txt = sp.ReadLine();
                    // Fields are comma-separated. For example, "S,NT,1.25" sets the current
                    // scale's net to 1.25, while a value that fails float.TryParse changes
                    // nothing.
                    string[] strs = txt.Split(new char[] { ',' });

                    float v = 0;
                    if (strs.Count() > 2)
                    {
                        // Field 1 selects the mode. "NT" updates net only; "GS" stores the value
                        // as net and clears tare. The target scale comes from currentScale, set by the
                        // last sendMsg.
                        if (strs[1] == "NT")
                        {
                            if (float.TryParse(strs[2], out v))
                            {
                                _sd[currentScale - 1].net = v;
                            }
                        }
                        else if (strs[1] == "GS")
                        {
                            if (float.TryParse(strs[2], out v))
                            {
                                _sd[currentScale - 1].net = v;
                                _sd[currentScale - 1].tare = 0;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// currentScale is set before the write so that WaitCmdResponse, here or in getW, routes
        /// replies to this scale.
        /// </summary>
        private  void sendMsg(string cmd, int scale)

       {
           if (!sp.IsOpen)
           {
               sp.Open();
           }           

            message[0] = 0x20;
            currentScale = scale;
           switch (scale)
           {
               case 1:
                   message[1] = (byte)'A';
                   cmdx[0] = (byte)'A';
                   break;
               case 2:
                   message[1] = (byte)'B';
                   cmdx[0] = (byte)'B';
                   break;
               case 3:
                   message[1] = (byte)'C';
                   cmdx[0] = (byte)'C';
                   break;
               case 4:
                   message[1] = (byte)'D';
                   cmdx[0] = (byte)'D';
                   break;

           }

            // Local state changes before the scale answers, and a matching NT or GS reply then
            // overwrites net. With tare 0.5 and net 2.0, TARE gives tare 2.5; CLEAR gives net 2.5
            // and tare 0; ZERO sets both to 0. READ and TMAC commands change nothing locally.
            switch (cmd)
            {
                case "TARE":
                    _sd[scale - 1].tare = _sd[scale - 1].tare + _sd[scale-1].net ;
                    break;
                case "ZERO":
                    _sd[scale -1].tare = 0;
                    _sd[scale - 1].net = 0;

                    break;
                case "CLEAR":
                    _sd[scale - 1].net = _sd[scale - 1].tare + _sd[scale - 1].net;
                    _sd[scale - 1].tare = 0;
                    break;
            }

                // READ skips the wait here because GetScaleAll waits through getW, so every
                // command path spends at least about 510 ms waiting.
                sp.WriteLine(_sd[scale - 1].loc + cmd + "\r\n");
                if (cmd != "READ")
                {
                    WaitCmdResponse(50,'w');
                }
        }


        public bool DoScaleClearTare(int scalno, bool errorPromptFlag)
        {
            sendMsg("CLEAR",scalno);

            return true;
        }

        public bool DoScaleDisplayBlankSwitch(int scalno, bool blankDisplayFlag)
        {
            return true;
        }

        public bool DoScaleKeyboardTare(int scalno, string tare, bool errorPromptFlag)
        {
            // The tare text is appended as given, for example "TMAC0.5". It matches no case in
            // sendMsg, so local tare is not changed; the method returns false.
            sendMsg("TMAC" + tare, scalno);
            return false;
        }

        public bool DoScalePushButtonTare(int scalno, bool errorPromptFlag)
        {
            sendMsg("TARE",scalno);
            return true;
        }

        public bool DoScaleZeroCmd(int scalno, bool errorPromptFlag)
        {
            sendMsg("ZERO", scalno);

            return true;
        }

        public string GetScaleAll(int scalno)
        {
            // Stale input is discarded so that the wait after READ only parses the reply to this
            // request. A port that is not open yet is opened by sendMsg.
            if (sp.IsOpen)
            {
                sp.DiscardInBuffer();
            }
            sendMsg("READ",scalno);
            getW(scalno);
            // These flags are reset on every read, so IsScaleOverCapacity reports false after any
            // GetScaleAll.
            _sd[scalno - 1].isStable = true;
            _sd[scalno - 1].OVERLOAD = false;
            _sd[scalno - 1].OVERLOAD = false;

            // Digitals 2 gives format "F2", so net 2.5 and tare 0.5 produce
            // "3.00;0.50;2.50;<unit>;1;0;0;<increment>;2".
            string format = "F" + _sd[scalno - 1].Digitals.ToString();
            return (_sd[scalno - 1].net + _sd[scalno - 1].tare).ToString(format) + ";" + _sd[scalno - 1].tare.ToString(format) + ";" + _sd[scalno - 1].net.ToString(format) + ";" + _sd[scalno - 1].unit + ";1;0;0;" + _sd[scalno - 1].Increment.ToString() + ";" + _sd[scalno - 1].Digitals.ToString();
        }


        private void getW(int scalno)
        {
            WaitCmdResponse(50, 'w');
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
            // Always "kg", whatever unit the config entry sets.
            return  "kg" ;
        }

        public double GetScaleIncrement(int scalno)
        {
            
            // Indexes the config list directly with scalno - 1, without the one-slot shift the
            // constructor applies to _sd when the first entry's no is not 1. double.Parse throws
            // on non-numeric text.
            return double.Parse(_cfg.lists[scalno-1].increament );
        }

        public void init(configs cfg)
        {
        }

        public bool IsScaleMotion(int scalno)
        {
            return false;
        }

        public bool IsScaleNetMode(int scalno)
        {
            return true;
        }

        public bool IsScaleOverCapacity(int scalno)
        {

            // OVERLOAD is set only to false in this class, at construction and in GetScaleAll;
            // UNDERLOAD is set only at construction.
            return _sd[scalno-1].OVERLOAD;
            
        }

        public bool IsScaleUnderZero(int scalno)
        {
            return _sd[scalno-1].UNDERLOAD;
        }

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
         
        }
        /// <summary>
        /// For each byte, the first ASCII digit of the high nibble's decimal text is XORed into
        /// bcc[0], and that of the low nibble into bcc[1]; nibbles 10 to 15 all contribute '1'.
        /// Each result is then replaced by the first digit of its own decimal text. For example, {
        /// 0x41 } gives '4' (52) and '1' (49), so the method returns '5' and '4'. An empty array
        /// returns '0' and '0'.
        /// </summary>
        public static Byte[] GetBCCs(Byte[] data)
        {
            Byte[] bcc = new Byte[2];
            ASCIIEncoding ascii = new ASCIIEncoding();
            for (int i = 0; i < data.Length; i++)
            {
                int high = (data[i] & 0xF0) >> 4;
                int low = data[i] & 0x0F;

                Byte[] a = ascii.GetBytes(high.ToString());

                bcc[0] = (byte)(a[0] ^ bcc[0]);

                a = ascii.GetBytes(low.ToString());

                bcc[1] = (byte)(a[0] ^ bcc[1]);
            }
            int h = bcc[0] & 0xFF;
            int l = bcc[1] & 0xFF;

            Byte[] by = ascii.GetBytes(h.ToString());
            bcc[0] = by[0];
            by = ascii.GetBytes(l.ToString());
            bcc[1] = by[0];

            return bcc;
        }
    }
   
}
