/*
 * Talks to a balance over a serial port using SICS text commands. The constructor opens the port
 * and starts a background thread. On each pass the thread polls the weight with SI, or reads the
 * line the balance repeats once SIR has started. It then runs any command that a public method has
 * flagged. Request methods such as SICS_Zero or SICS_SetUnit only store their arguments, reset
 * CmdCount and set a flag. The thread sends the command, collects one reply line with
 * WaitCmdResponse, and parses it into Balance_Info under the spin lock. It clears the flag on
 * success or once CmdCount reaches 3. SICS_GetWeight copies Balance_Info out under the same lock.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Configuration;

namespace IOServers.Scaletools
{
    /// <summary>
    /// Snapshot of the balance state. In this file the byte fields are only ever set to 0 or 1 and
    /// act as flags. The string fields hold numbers as the text the balance sent, so callers must
    /// parse them.
    /// </summary>
    public class t_Balance_Info
    {
        public byte b_connect;
        public byte b_static;
        public byte b_overcap;
        public byte b_Nweight;
        public byte b_coz;
        public byte b_net;
        public string s_gross_net;
        public string s_tare;
        public string s_zero;
        public string s_unit;

        /// <summary>
        /// The strings start as "0", so a reader that runs before the first reply gets parseable
        /// zero weight, tare and zero-point values, with an empty unit.
        /// </summary>
        public t_Balance_Info()
        {
            s_gross_net = "0";
            s_tare = "0";
            s_zero = "0";
            s_unit = "";
        }
    }
    public class SICSScale
    {
        public configs _cfg;

        private const char CR = '\r';
        private const char LF = '\n';
        private const int BUFFER_SIZE = 128;
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing true it aborts the polling thread and then closes the port if it is open.
        /// The disposed flag turns repeated calls into no-ops. The finalizer passes false, so
        /// finalization only marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (pThread != null) pThread.Abort();
                    if (comm != null && comm.IsOpen)
                    {
                        comm.Close();
                    }
                }
                disposed = true;
            }
        }

        ~SICSScale()
        {
            Dispose(false);
        }
        private char[] SICS_cmd = new char[BUFFER_SIZE];
        /// <summary>
        /// Holds one reply line and is shared by every command method. Each method clears it before
        /// sending, so leftovers from a longer earlier reply cannot be read at the fixed indices
        /// such as [2] or [4] that the parsers test.
        /// </summary>
        private char[] SICS_res = new char[BUFFER_SIZE];

        /// <summary>
        /// Shared with callers. Every write in this class, and the copy in SICS_GetWeight, happens
        /// between SICS_MUTEX_Lock and SICS_MUTEX_Unlock.
        /// </summary>
        private t_Balance_Info Balance_Info = new t_Balance_Info();

        /// <summary>
        /// True after a reply to SIR. While it is true, getweight sends nothing and just reads the
        /// next line the balance streams. func_stop sets it back to false.
        /// </summary>
        private bool StartFlag = false;
        /// <summary>
        /// One failure counter shared by all pending commands. Each request method resets it to 0,
        /// so when two commands are pending in the same pass, the failures of both add to the same
        /// count.
        /// </summary>
        private int CmdCount = 0;
        /// <summary>
        /// Request flags. Public methods set them on the caller's thread. SICSThreadProc reads and
        /// clears them, handling them in a fixed order on each pass.
        /// </summary>
        private bool b_cmd_zero = false;
        private bool b_cmd_tare = false;
        private bool b_cmd_clear = false;
        private bool b_cmd_Start = false;
        private bool b_cmd_Stop = false;
        private bool b_cmd_reset = false;

        private bool b_cmd_set = false;
        private bool b_cmd_unit = false;
        private bool b_cmd_digital = false;

        /// <summary>
        /// Arguments carried from the request methods to the thread. SetUnit is written by the
        /// unit, set-weight and digital-tare requests, so the latest request decides the unit used
        /// by all three.
        /// </summary>
        private float SetWeight1 = 0;
        private float SetWeight2 = 0;
        private float SetWeight3 = 0;
        private string SetUnit = "";

        private float WeightTarget = 0;
        private float WeightMax = 0;
        private float WeightMin = 0;
        private float WeightMinSpeed1 = 0;
        private float WeightMinSpeed2 = 0;
        private float WeightMaxSpeed = 0;

        /// <summary>
        /// Lock word for the spin lock: 1 while it is held, 0 when it is free.
        /// </summary>
        private int enter_timer_flag = 0;

        private Thread pThread = null;
        private bool disposed = false;

        /// <summary>
        /// Only created here. SICS_CommOpen configures and opens it, and SICSThreadProc calls Open
        /// again whenever it finds the port closed.
        /// </summary>
        private SerialPort comm = new SerialPort();

        /// <summary>
        /// The value "renravel" changes how tare replies are recognised. A missing key gives "".
        /// </summary>
        private string cur_pro = ConfigurationManager.AppSettings["Cur_pro"] == null ? "" : ConfigurationManager.AppSettings["Cur_pro"].ToString();
        /// <summary>
        /// The port is opened before the thread starts. A failed open is only logged, and the
        /// thread retries Open on each pass. Because the thread is a background thread, it does not
        /// keep the process alive.
        /// </summary>
        public SICSScale(configs cfg)
        {
            _cfg = cfg;
            SICS_CommOpen();
		    pThread = new Thread( new ThreadStart(SICSThreadProc)); 
		    pThread.Priority = ThreadPriority.AboveNormal;
            pThread.IsBackground = true;
            pThread.Start();
	    }
        /// <summary>
        /// The port name comes from cfg.server, with 9600 baud, no parity and one stop bit.
        /// DataBits is left at the SerialPort default of 8.
        /// </summary>
        private void SICS_CommOpen()
        {
            try
            {
                comm.PortName = _cfg.server;
                comm.BaudRate = 9600;
                comm.StopBits = StopBits.One;
                comm.Parity = Parity.None;
                comm.WriteBufferSize = 100;
                comm.Open();
            }
            catch (System.Exception e)
            {
                // The exception is logged and swallowed, so construction still succeeds with a
                // closed port.
                Log.WriteLog("连接秤失败", e);
            }
        }
        /// <summary>
        /// Interlocked.Exchange writes 1 and returns the old value, so only the caller that sees 0
        /// takes the lock, and the others sleep 5 ms and retry. The lock is not reentrant: taking
        /// it again while holding it spins forever. It always returns 0.
        /// </summary>
        private int SICS_MUTEX_Lock()
        {
            while (Interlocked.Exchange(ref enter_timer_flag, 1) != 0) Thread.Sleep(5);
            return (0);
        }

        /// <summary>
        /// Releases the lock and returns the previous value, which is 1 when the lock was held.
        /// </summary>
        private int SICS_MUTEX_Unlock()
        {
            return Interlocked.Exchange(ref enter_timer_flag, 0);
        }

        /// <summary>
        /// Runs when a command gets no reply. It clears b_connect only, so the last weight, tare
        /// and unit stay as they were.
        /// </summary>
        private void SICS_Timeout()
        {
            SICS_MUTEX_Lock();
            Balance_Info.b_connect = 0;
            SICS_MUTEX_Unlock();
        }

        /// <summary>
        /// Timeout counts 10 ms idle polls, so 20 is about 200 ms with no byte waiting, and ticks
        /// are not reset when bytes arrive. Characters before StartChar are discarded, then
        /// everything through LF is copied into SICS_res. Returns the copied length, or 0 on
        /// timeout even if part of a line was copied. A reply line longer than BUFFER_SIZE
        /// characters is cut there.
        /// </summary>
        private int WaitCmdResponse(int Timeout, char StartChar)
        {
            int timer = 0;
            int len = 0;
            // flag becomes 1 at the first start character. From then on every character, spaces
            // included, is stored.
            int flag = 0;

            while (true)
            {
                // The test is timer > Timeout, so a Timeout of 20 allows 21 idle polls before the
                // method returns 0.
                if (timer > Timeout) return 0;

                // A closed port counts as an idle poll, so a command on a closed port ends in a
                // timeout rather than a ReadChar exception.
                if(!comm.IsOpen || (comm.IsOpen && comm.BytesToRead == 0))
                {
                    timer++;
                    Thread.Sleep(10);
                }
                else
                {
                    char ch = (char)comm.ReadChar();
                    // With "renravel" the tare reply starts with 'O' ("O A") instead of 'T'.
                    if (cur_pro == "renravel" && StartChar == 'T')
                    {
                        // In this mode only an 'O' starts the copy. A reply that begins with 'T'
                        // is discarded character by character until an 'O' appears.
                        if (flag == 0 && ch == 'O') flag = 1;
                        if (flag == 1)
                        {
                            SICS_res[len++] = ch;
                            // len is tested after each store, so at most BUFFER_SIZE characters
                            // are written and the index never reaches the array length.
                            if (ch == LF || len >= BUFFER_SIZE)
                            {
                                break;
                            }
                        }

                    }
                    else
                    {
                        // Only the first StartChar starts the copy; later occurrences are stored
                        // as ordinary characters.
                        if (flag == 0 && ch == StartChar) flag = 1;
                        if (flag == 1)
                        {
                            SICS_res[len++] = ch;
                            if (ch == LF || len >= BUFFER_SIZE)
                            {
                                break;
                            }
                        }
                    }                   
                }
            }

            return len;
        }

        /// <summary>
        /// Skips leading spaces, then copies up to the next space or CR and leaves offset there.
        /// Example: "S S     12.34 g\r\n" from offset 3 returns "12.34", with len 5 and offset 13.
        /// </summary>
        private string GetGrossOrNet(ref int len, ref int offset, ref int n)
        {
            string str = "";

            while (SICS_res[offset] == ' ')
            {
                offset++;
            }

            // The scan ends on the first space or CR and leaves offset there. Callers step past
            // that character with offset++ before reading the next field.
            while (SICS_res[offset] != ' ' && SICS_res[offset] != CR && offset < (n - 2))
            {
                str = str + SICS_res[offset];
                len++;
                offset++;
            }

            return str;

        }

        /// <summary>
        /// Copies everything from offset up to CR, spaces included. Example: after the gross value
        /// in "S S     12.34 g\r\n", offset 13 is stepped to 14 and this returns "g".
        /// </summary>
        private string GetUnit(ref int len, ref int offset, ref int n)
        {
            string str = "";

            while (SICS_res[offset] != CR && offset < (n - 2))
            {
                str = str + SICS_res[offset];
                len++;
                offset++;
            }

            return str;
        }
        
        /// <summary>
        /// Reads one weight line and updates Balance_Info according to the status character at
        /// index 2: 'S' means stable, 'D' means moving, '+' sets b_overcap and '-' sets b_Nweight.
        /// 'I' or an unknown status changes nothing. It returns false only on a timeout or when the
        /// line does not start with 'S'.
        /// </summary>
        private bool getweight()
        {
            int len = 0;
            int offset = 0;
            int n = 0;
            Array.Clear(SICS_res, 0, SICS_res.Length);

            // Without StartFlag, stale input is discarded and SI asks for one reading. With
            // StartFlag the balance is already streaming, so the next line is read as it arrives.
            if (!StartFlag) if (comm.IsOpen) { comm.DiscardInBuffer(); comm.Write("SI\r\n"); }
            if (WaitCmdResponse(20, 'S') == 0)
            {
                SICS_Timeout();
                return (false);
            }

            if (SICS_res[0] != 'S') return false;

            switch (SICS_res[2])
            {
                // Example: "S S     12.34 g" stores s_gross_net "12.34" and s_unit "g", and clears
                // the over-capacity and negative flags.
                case 'S':
                    SICS_MUTEX_Lock();
                    Balance_Info.b_connect = 1;
                    Balance_Info.b_static = 1;
                    Balance_Info.b_Nweight = 0;
                    Balance_Info.b_overcap = 0;
                    len = 0;
                    offset += 3;
                    n = SICS_res.Length;
                    Balance_Info.s_gross_net = GetGrossOrNet(ref len, ref offset, ref n);
                    len = 0;
                    offset++;
                    Balance_Info.s_unit = GetUnit(ref len, ref offset, ref n);
                    Balance_Info.b_coz = 0;
                    SICS_MUTEX_Unlock();
                    break;

                case 'D':
                    SICS_MUTEX_Lock();
                    Balance_Info.b_connect = 1;
                    Balance_Info.b_static = 0;
                    Balance_Info.b_Nweight = 0;
                    Balance_Info.b_coz = 0;
                    Balance_Info.b_overcap = 0;
                    len = 0;
                    offset += 3;
                    n = SICS_res.Length;
                    Balance_Info.s_gross_net = GetGrossOrNet(ref len, ref offset, ref n);
                    len = 0;
                    offset++;
                    Balance_Info.s_unit = GetUnit(ref len, ref offset, ref n);
                    SICS_MUTEX_Unlock();
                    break;

                // An 'I' status leaves Balance_Info untouched, and the method still returns true.
                case 'I':
                    break;

                // Out-of-range replies change only the flags. s_gross_net and s_unit keep their
                // previous text, and b_static is not touched.
                case '+':
                    SICS_MUTEX_Lock();
                    Balance_Info.b_connect = 1;
                    Balance_Info.b_overcap = 1;
                    Balance_Info.b_Nweight = 0;
                    SICS_MUTEX_Unlock();
                    break;

                case '-':
                    SICS_MUTEX_Lock();
                    Balance_Info.b_connect = 1;
                    Balance_Info.b_Nweight = 1;
                    Balance_Info.b_overcap = 0;
                    SICS_MUTEX_Unlock();
                    break;
            }

            return (true);
        }

        /// <summary>
        /// Works like getweight, but sends SIR, so the balance repeats its weight, and any 'S'
        /// reply sets StartFlag, after which getweight stops sending SI. Waits up to 50 idle
        /// polls, about 500 ms.
        /// </summary>
        private bool func_start()
        {
            int len = 0;
            int offset = 0;
            int n = 0;


            Array.Clear(SICS_res, 0, SICS_res.Length);

            if(comm.IsOpen) comm.Write("SIR\r\n");
            if (WaitCmdResponse(50, 'S') == 0)
            {

                SICS_Timeout();
                return (false);
            }

            if (SICS_res[0] != 'S') return false;

            // StartFlag is set before the status is parsed, so even an 'I' reply switches
            // getweight into listen-only mode.
            StartFlag = true;

            switch (SICS_res[2])
            {
                case 'S':
                    SICS_MUTEX_Lock();
                    Balance_Info.b_connect = 1;
                    Balance_Info.b_static = 1;
                    Balance_Info.b_Nweight = 0;
                    Balance_Info.b_overcap = 0;
                    len = 0;
                    offset += 3;
                    n = SICS_res.Length;
                    Balance_Info.s_gross_net = GetGrossOrNet(ref len, ref offset, ref n);
                    len = 0;
                    offset++;
                    Balance_Info.s_unit = GetUnit(ref len, ref offset, ref n);
                    SICS_MUTEX_Unlock();
                    break;

                case 'D':
                    SICS_MUTEX_Lock();
                    Balance_Info.b_connect = 1;
                    Balance_Info.b_static = 0;
                    Balance_Info.b_Nweight = 0;
                    Balance_Info.b_overcap = 0;
                    len = 0;
                    offset += 3;
                    n = SICS_res.Length;
                    Balance_Info.s_gross_net = GetGrossOrNet(ref len, ref offset, ref n);
                    len = 0;
                    offset++;
                    Balance_Info.s_unit = GetUnit(ref len, ref offset, ref n);
                    SICS_MUTEX_Unlock();
                    break;

                case 'I':
                    break;

                case '+':
                    SICS_MUTEX_Lock();
                    Balance_Info.b_connect = 1;
                    Balance_Info.b_overcap = 1;
                    Balance_Info.b_Nweight = 0;
                    SICS_MUTEX_Unlock();
                    break;

                case '-':
                    SICS_MUTEX_Lock();
                    Balance_Info.b_connect = 1;
                    Balance_Info.b_Nweight = 1;
                    Balance_Info.b_overcap = 0;
                    SICS_MUTEX_Unlock();
                    break;
            }

            return true;
        }

        /// <summary>
        /// Sends Z with a limit of about 200 ms. Only a "Z A" reply, with 'A' at index 2, counts as
        /// success. Any other 'Z' line returns false, and the thread retries.
        /// </summary>
        private bool func_zero()
        {
            Array.Clear(SICS_res, 0, SICS_res.Length);

            if(comm.IsOpen) comm.Write("Z\r\n");
            if (WaitCmdResponse(20, 'Z') == 0)
            {

                SICS_Timeout();
                return (false);
            }

            if ((SICS_res[0] == 'Z') && (SICS_res[2] == 'A')) return true;
            return false;
        
        }

        /// <summary>
        /// Reads the zero point back with ZA. On a "ZA A" reply the number after offset 4 becomes
        /// s_zero. Example: "ZA A 0.05 g" stores "0.05".
        /// </summary>
        private bool func_GetZero()
        {
            int len = 0;
            int offset = 0;
            int n = 0;


            Array.Clear(SICS_res, 0, SICS_res.Length);

            if(comm.IsOpen) comm.Write("ZA\r\n");
            if (WaitCmdResponse(20, 'Z') == 0)
            {
                SICS_Timeout();
                return (false);
            }

            if ((SICS_res[0] == 'Z') && (SICS_res[1] == 'A') && (SICS_res[3] == 'A'))
            {
                SICS_MUTEX_Lock();
                len = 0;
                offset += 4;
                n = SICS_res.Length;
                Balance_Info.s_zero = GetGrossOrNet(ref len, ref offset, ref n);
                SICS_MUTEX_Unlock();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends ZA with a value and unit and waits about 1 s, that is 100 idle polls. Success
        /// requires "ZA A". Balance_Info is not updated.
        /// </summary>
        private bool func_SetZero(string zero,string unit)
        {
            Array.Clear(SICS_res, 0, SICS_res.Length);

            if (comm.IsOpen) comm.Write("ZA " + zero + " " + unit +"\r\n");
            if (WaitCmdResponse(100, 'Z') == 0)
            {
                SICS_Timeout();
                return (false);
            }

            if ((SICS_res[0] == 'Z') && (SICS_res[1] == 'A') && (SICS_res[3] == 'A'))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends SIU and parses the reply the same way getweight does. Any line starting with 'S'
        /// clears StartFlag, so getweight goes back to sending SI. The limit of 10 idle polls is
        /// about 100 ms.
        /// </summary>
        private bool func_stop()
        {
            int len = 0;
            int offset = 0;
            int n = 0;


            Array.Clear(SICS_res, 0, SICS_res.Length);

            if(comm.IsOpen) comm.Write("SIU\r\n");
            if (WaitCmdResponse(10, 'S') == 0)
            {

                SICS_Timeout();
                return (false);
            }
            if (SICS_res[0] != 'S') return false;

            StartFlag = false;

            switch (SICS_res[2])
            {
                case 'S':
                    SICS_MUTEX_Lock();
                    Balance_Info.b_connect = 1;
                    Balance_Info.b_static = 1;
                    Balance_Info.b_Nweight = 0;
                    Balance_Info.b_overcap = 0;
                    len = 0;
                    offset += 3;
                    n = SICS_res.Length;
                    Balance_Info.s_gross_net = GetGrossOrNet(ref len, ref offset, ref n);
                    len = 0;
                    offset++;
                    Balance_Info.s_unit = GetUnit(ref len, ref offset, ref n);
                    SICS_MUTEX_Unlock();
                    break;

                case 'D':
                    SICS_MUTEX_Lock();
                    Balance_Info.b_connect = 1;
                    Balance_Info.b_static = 0;
                    Balance_Info.b_Nweight = 0;
                    Balance_Info.b_overcap = 0;
                    len = 0;
                    offset += 3;
                    n = SICS_res.Length;
                    Balance_Info.s_gross_net = GetGrossOrNet(ref len, ref offset, ref n);
                    len = 0;
                    offset++;
                    Balance_Info.s_unit = GetUnit(ref len, ref offset, ref n);
                    SICS_MUTEX_Unlock();
                    break;

                case 'I':
                    break;
                case '+':
                    SICS_MUTEX_Lock();
                    Balance_Info.b_connect = 1;
                    Balance_Info.b_overcap = 1;
                    Balance_Info.b_Nweight = 0;
                    SICS_MUTEX_Unlock();
                    break;

                case '-':
                    SICS_MUTEX_Lock();
                    Balance_Info.b_connect = 1;
                    Balance_Info.b_Nweight = 1;
                    Balance_Info.b_overcap = 0;
                    SICS_MUTEX_Unlock();
                    break;
            }

            return true;
        }

        /// <summary>
        /// Sends @ and accepts a line that starts with 'I' and has 'A' at index 3. Only b_connect
        /// is updated.
        /// </summary>
        private bool func_reset()
        {
            Array.Clear(SICS_res, 0, SICS_res.Length);

            if(comm.IsOpen) comm.Write("@\r\n");
            if (WaitCmdResponse(10, 'I') == 0)
            {
                SICS_Timeout();
                return (false);
            }

            if (SICS_res[0] == 'I' && SICS_res[3] == 'A')
            {
                SICS_MUTEX_Lock();
                Balance_Info.b_connect = 1;
                SICS_MUTEX_Unlock();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends T and waits up to 500 idle polls, about 5 s. On success gross becomes "0", tare
        /// takes the reported or captured value, and b_net becomes 1. Any exception is logged when
        /// tare_log is "Y" and returns false, so the thread retries.
        /// </summary>
        private bool func_tare()
        {
            int len = 0;
            int offset = 0;
            int n = 0;
            // The setting is read again on every call, so a change to tare_log takes effect on the
            // next tare.
            string tare_log = ConfigurationManager.AppSettings["tare_log"] == null ? "" : ConfigurationManager.AppSettings["tare_log"].ToString();
            try
            {
                Array.Clear(SICS_res, 0, SICS_res.Length);

                // Captured before T is sent: the "renravel" reply "O A" carries no weight, so this
                // last polled value becomes the tare.
                string grossBeforeTare = Balance_Info.s_gross_net;
                if(comm.IsOpen) comm.Write("T\r\n");
                if (WaitCmdResponse(500, 'T') == 0)
                {
                    SICS_Timeout();
                    return (false);
                }

                if (cur_pro == "renravel")//特殊处理
                {
                    if (SICS_res[0] == 'O')//响应O A 去皮成功
                    {
                        SICS_MUTEX_Lock();
                        Balance_Info.s_tare = grossBeforeTare;
                        Balance_Info.s_gross_net = "0";
                        Balance_Info.b_connect = 1;
                        Balance_Info.b_static = 1;
                        Balance_Info.b_overcap = 0;
                        Balance_Info.b_Nweight = 0;
                        Balance_Info.b_net = 1;
                        SICS_MUTEX_Unlock();
                        return true;
                    }

                }

                // Example: "T S     2.50 g" stores s_tare "2.50". A 'D' status is accepted as
                // well, and b_static is still set to 1.
                if (SICS_res[0] == 'T' && (SICS_res[2] == 'S' || SICS_res[2] == 'D'))
                {
                    SICS_MUTEX_Lock();
                    len = 0;
                    offset += 3;
                    n = SICS_res.Length;
                    Balance_Info.s_gross_net = "0";
                    Balance_Info.s_tare = GetGrossOrNet(ref len, ref offset, ref n);
                    Balance_Info.b_connect = 1;
                    Balance_Info.b_static = 1;
                    Balance_Info.b_overcap = 0;
                    Balance_Info.b_Nweight = 0;
                    Balance_Info.b_net = 1;
                    SICS_MUTEX_Unlock();
                    return true;
                }

                return false;
            }catch(Exception exp)
            {
                if(tare_log =="Y"){
                    IxteTix.Logs.WriteLog("去皮失败:", exp);
                }
                return false;
            }
        }

        /// <summary>
        /// Sends TAC. On "TAC A" the number read from offset 5 becomes s_gross_net, tare resets to
        /// "0" and b_net to 0. Example: "TAC A 2.50 g" stores "2.50".
        /// </summary>
        private bool func_clear()
        {
            int len = 0;
            int offset = 0;
            int n = 0;


            Array.Clear(SICS_res, 0, SICS_res.Length);

            if(comm.IsOpen) comm.Write("TAC\r\n");
            if (WaitCmdResponse(50, 'T') == 0)
            {
                SICS_Timeout();
                return (false);
            }
            if (SICS_res[0] == 'T' && SICS_res[1] == 'A' && SICS_res[2] == 'C' && SICS_res[4] == 'A')
            {
                SICS_MUTEX_Lock();
                len = 0;
                offset += 5;
                n = SICS_res.Length;
                Balance_Info.s_gross_net = GetGrossOrNet(ref len, ref offset, ref n);
                Balance_Info.s_tare = "0";
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                Balance_Info.b_net = 0;
                SICS_MUTEX_Unlock();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Any unit other than "g" sends the second M21 setting, and SICS_SetUnit only passes "g"
        /// or "kg". Success requires "M21 A". s_unit is not changed here; the next weight line
        /// updates it.
        /// </summary>
        private bool func_unit(string unit)
        {
            Array.Clear(SICS_res, 0, SICS_res.Length);

            if (comm.IsOpen)
            {
                if (unit == "g") comm.Write("M21 0 0\r\n");
                else comm.Write("M21 0 1\r\n");
            }
            if (WaitCmdResponse(100, 'M') == 0)
            {
                SICS_Timeout();
                return (false);
            }

            if (SICS_res[0] == 'M' && SICS_res[1] == '2' && SICS_res[2] == '1' && SICS_res[4] == 'A')
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Sends WMCF with three weights, each followed by SetUnit, and succeeds on "WMCF A".
        /// float.ToString follows the current culture, so the decimal separator depends on it.
        /// </summary>
        private bool func_set()
        {
            Array.Clear(SICS_res, 0, SICS_res.Length);

            if (comm.IsOpen)
            {
                comm.DiscardInBuffer();
                comm.Write("WMCF 2 " + SetWeight1.ToString() + " " + SetUnit + " " + SetWeight2.ToString() + " " + SetUnit + " " + SetWeight3.ToString() + " " + SetUnit + "\r\n");
            }
            if (WaitCmdResponse(100, 'W') == 0)
            {
                SICS_Timeout();
                return (false);
            }

            if (SICS_res[0] == 'W' && SICS_res[1] == 'M' && SICS_res[2] == 'C' && SICS_res[3] == 'F' && SICS_res[5] == 'A')
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends TA with a tare value and unit and waits about 2 s. On "TA A" the value read from
        /// offset 4 becomes s_tare and b_net is set to 1, while s_gross_net is left as it was.
        /// Example: "TA A 1.20 g" stores "1.20".
        /// </summary>
        private bool func_digital(string tare, string unit)
        {
            int len = 0;
            int offset = 0;
            int n = 0;


            Array.Clear(SICS_res, 0, SICS_res.Length);

            if (comm.IsOpen)
            {
                comm.DiscardInBuffer();
                comm.Write("TA " + tare + " " + unit + "\r\n");
            }
            if (WaitCmdResponse(200, 'T') == 0)
            {
                SICS_Timeout();
                return (false);
            }

            if (SICS_res[0] == 'T' && SICS_res[1] == 'A' && SICS_res[3] == 'A')
            {
                SICS_MUTEX_Lock();
                len = 0;
                offset += 4;
                n = SICS_res.Length;
                Balance_Info.s_tare = GetGrossOrNet(ref len, ref offset, ref n);
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                Balance_Info.b_net = 1;
                SICS_MUTEX_Unlock();
                return true;
            }

            return false;
        }

        private bool func_digital()
        {
            // Uses the value and unit stored by SICS_DigitalTare.
            return func_digital(SetWeight1.ToString(), SetUnit);
        }

        /// <summary>
        /// Runs forever. Each pass reopens the port if needed, polls the weight, then tries each
        /// flagged command once in this order: start, stop, zero, tare, clear, reset, unit, set,
        /// digital tare. It then sleeps 20 ms. A failed command keeps its flag and is tried again
        /// on the next pass.
        /// </summary>
        private void SICSThreadProc()
        {
            while (true)
            {
                if(!comm.IsOpen)
                {
                    try
                    {
                        // Open failures are ignored, and the next pass tries again.
                        comm.Open();
                    }
                    catch
                    {}
                }
                try
                {
                    // The result is not used; a timeout has already cleared b_connect.
                    getweight();

                    if (b_cmd_Start == true)
                    {
                        if (!func_start())
                        {
                            CmdCount++;
                            if (CmdCount >= 3) b_cmd_Start = false;
                        }
                        else b_cmd_Start = false;
                    }

                    if (b_cmd_Stop == true)
                    {
                        if (!func_stop())
                        {
                            CmdCount++;
                            if (CmdCount >= 3) b_cmd_Stop = false;
                        }
                        else b_cmd_Stop = false;
                    }

                    // Zeroing always ends with a ZA read-back of s_zero, whether Z succeeded or
                    // the count reached 3.
                    if (b_cmd_zero == true)
                    {
                        if (!func_zero())
                        {
                            CmdCount++;
                            if (CmdCount >= 3)
                            {
                                func_GetZero();
                                b_cmd_zero = false;
                            }
                        }
                        else
                        {
                            func_GetZero();
                            b_cmd_zero = false;
                        }
                    }
              
                    if (b_cmd_tare == true)
                    {
                        if (!func_tare())
                        {
                            CmdCount++;
                            if (CmdCount >= 3) b_cmd_tare = false;
                        }
                        else b_cmd_tare = false;
                    }


                    if (b_cmd_clear == true)
                    {
                        if (!func_clear())
                        {
                            CmdCount++;
                            if (CmdCount >= 3) b_cmd_clear = false;
                        }
                        else b_cmd_clear = false;
                    }


                    if (b_cmd_reset == true)
                    {
                        if (!func_reset())
                        {
                            CmdCount++;
                            if (CmdCount >= 3) b_cmd_reset = false;
                        }
                        else b_cmd_reset = false;
                    }

                    if (b_cmd_unit == true)
                    {
                        if (!func_unit(SetUnit))
                        {
                            CmdCount++;
                            if (CmdCount >= 3) b_cmd_unit = false;
                        }
                        else b_cmd_unit = false;
                    }

                    if (b_cmd_set == true)
                    {
                        if (!func_set())
                        {
                            CmdCount++;
                            if (CmdCount >= 3) b_cmd_set = false;
                        }
                        else b_cmd_set = false;
                    }

                    if (b_cmd_digital == true)
                    {
                        if (!func_digital())
                        {
                            CmdCount++;
                            if (CmdCount >= 3) b_cmd_digital = false;
                        }
                        else b_cmd_digital = false;
                    }
                }
                catch (Exception ex)
                {
                    // The port is closed, so the next pass reopens it.
                    Log.WriteLog("SICSThreadProc错误", ex);
                    try
                    {
                        // Close can throw on a failed port; that exception is ignored so the loop
                        // keeps running.
                        comm.Close();
                    }
                    catch
                    {
                    }
                }

                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Copies every field under the lock, so the caller gets one consistent snapshot. info must
        /// be non-null. It always returns 1.
        /// </summary>
        public int SICS_GetWeight(ref t_Balance_Info info)
        {
            SICS_MUTEX_Lock();
            info.b_connect = Balance_Info.b_connect;
            info.b_static = Balance_Info.b_static;
            info.b_overcap = Balance_Info.b_overcap;
            info.b_Nweight = Balance_Info.b_Nweight;
            info.b_coz = Balance_Info.b_coz;
            info.b_net = Balance_Info.b_net;
            info.s_gross_net = Balance_Info.s_gross_net;
            info.s_tare = Balance_Info.s_tare;
            info.s_zero = Balance_Info.s_zero;
            info.s_unit = Balance_Info.s_unit;

            SICS_MUTEX_Unlock();

            return (1);
        }

        /// <summary>
        /// Returns at once; the zero runs on the thread's next pass.
        /// </summary>
        public void SICS_Zero()
        {
            CmdCount = 0;
            b_cmd_zero = true;
        }

        /// <summary>
        /// Blocks until the thread clears the flag, which happens on success or when CmdCount
        /// reaches 3. Each timeout takes about 500 ms or more, so this can wait for seconds.
        /// </summary>
        public void SICS_ClearTare() {
            CmdCount = 0;
            b_cmd_clear = true;
            while (b_cmd_clear) Thread.Sleep(50);
        }
        /// <summary>
        /// Waits at most three 50 ms sleeps, about 150 ms. That is far shorter than the roughly 5 s
        /// tare timeout, so it can return while the tare is still pending. Read the outcome later
        /// through SICS_GetWeight.
        /// </summary>
        public void SICS_Tare()
        {
            CmdCount = 0;
            b_cmd_tare = true;
            string tare_log = ConfigurationManager.AppSettings["tare_log"] == null ? "" : ConfigurationManager.AppSettings["tare_log"].ToString();
            if(tare_log =="Y")
            {
                IxteTix.Logs.WriteLog("当前去皮状态:", b_cmd_tare.ToString());
                IxteTix.Logs.WriteLog("当前去皮次数:", CmdCount.ToString());
            }
            int ii = 0;
            while(b_cmd_tare && ii<3)
            {
                Thread.Sleep(50);
                ii = ii + 1;
            }
        }

        public void SICS_Start()
        {
            CmdCount = 0;
            b_cmd_Start = true;
        }

        public void SICS_Stop()
        {
            CmdCount = 0;
            b_cmd_Stop = true;
        }

        public void SICS_reset()
        {
            CmdCount = 0;
            b_cmd_reset = true;
        }

        /// <summary>
        /// Nothing is queued for units other than "g" or "kg", or for the unit the balance already
        /// reports. Example: with s_unit "g", a call with "g" sends nothing.
        /// </summary>
        public void SICS_SetUnit(string unit)
        {
            if ((unit == "g" || unit == "kg") && (unit != Balance_Info.s_unit))
            {
                CmdCount = 0;
                SetUnit = unit;
                b_cmd_unit = true;
            }
        }

        /// <summary>
        /// All three weights share one unit in the WMCF command.
        /// </summary>
        public void SICS_SetWeight(float weight1,float weight2,float weight3,string unit)
        {
            CmdCount = 0;
            SetWeight1 = weight1;
            SetWeight2 = weight2;
            SetWeight3 = weight3;
            SetUnit = unit;
            b_cmd_set = true;
        }

        public void SetAnalogParam(float target,float max,float min,float speed1,float speed2,float speed3)
        {
            WeightTarget = target;
            WeightMax = max;
            WeightMin = min;
            WeightMinSpeed1 = speed1;
            WeightMinSpeed2 = speed2;
            WeightMaxSpeed = speed3;
        }

        /// <summary>
        /// float.Parse uses the current culture and throws on bad text on the caller's thread,
        /// before the flag is set. The unit sent is the one the balance last reported.
        /// </summary>
        public void SICS_DigitalTare(string weight)
        {
            CmdCount = 0;
            SetWeight1 = float.Parse(weight);
            SetUnit = Balance_Info.s_unit;
            b_cmd_digital = true;
        }
    }
}
