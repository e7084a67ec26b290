/*
 * Polls a balance over a serial port on a background thread. Each pass sends "R", collects one
 * reply line that begins with S or U, and slices it at fixed positions into a shared
 * TBS6CWE_Balance_Info holding stability, sign, net text and unit. Zero, tare and tare-clear
 * requests raise flags that the same thread carries out after its next reading, dropping a request
 * once it succeeds or a shared failure counter reaches three. The tare is never read from the
 * balance; it lives only in local state set by the tare and clear steps. A spin lock on
 * enter_timer_flag keeps each update and each TBS6CWE_GetWeight copy whole.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;
using System.Configuration;

namespace IxteTix.Scaletools
{
    /// <summary>
    /// Latest balance state shared between the poller and callers: the b_ fields are 1 or 0 and the
    /// weights are text. s_tare starts at "0" and changes only through the tare and clear commands,
    /// and s_zero keeps its initial "0".
    /// </summary>
    public class TBS6CWE_Balance_Info
    {
        public byte b_connect;
        public byte b_static;
        public byte b_overcap;
        public byte b_Nweight;
        public byte b_coz;
        public byte b_net;
        public string s_gross_net = "0";
        public string s_tare = "0";
        public string s_zero;
        public string s_unit;

        public TBS6CWE_Balance_Info()
        {
            s_gross_net = "0";
            s_tare = "0";
            s_zero = "0";
            s_unit = "g";
        }
    }
    /// <summary>
    /// 沈阳托利多天平驱动类
    /// 
    /// </summary>
    public class TBS6CWEScale
    {
        /// <summary>
        /// Holds one reply line; it is cleared before each request and read at fixed positions by
        /// format_balance.
        /// </summary>
        private char[] TBS6CWE_res = new char[BUFFER_SIZE];
        private TBS6CWE_Balance_Info Balance_Info = new TBS6CWE_Balance_Info();
        /// <summary>
        /// Failure count shared by the pending zero, tare and clear commands, reset by each public
        /// request.
        /// </summary>
        private int CmdCount = 0;
        public IOServers.configs _cfg;
        /// <summary>
        /// Flags raised by the public methods and cleared by the polling thread after success or
        /// the third counted failure.
        /// </summary>
        private bool b_cmd_zero = false;
        private bool b_cmd_tare = false;
        private bool b_cmd_clear = false;
        private bool b_cmd_digital = false;
        /// <summary>
        /// Spin lock word guarding Balance_Info: 0 means free, 1 means held.
        /// </summary>
        private int enter_timer_flag = 0;
        private Thread pThread = null;
        private bool disposed = false;
        private const char CR = '\r';
        private const char LF = '\n';
        private const int BUFFER_SIZE = 128;
        private SerialPort comm = new SerialPort();
        /// <summary>
        ///
        /// </summary>
        /// <param name="cfg"></param>
        public TBS6CWEScale(IOServers.configs cfg)
        {
            // Opens the port and starts the background poller. An open failure is only logged and
            // the poller retries on each pass, so callers see b_connect 0 until replies arrive.
            _cfg = cfg;
            TBS6CWE_CommOpen();
            pThread = new Thread(new ThreadStart(TBS6CWEThreadProc));
            pThread.Priority = ThreadPriority.AboveNormal;
            pThread.IsBackground = true;
            pThread.Start();
        }

        private void TBS6CWE_CommOpen()
        {
            try
            {
                comm.PortName = _cfg.server;
                // Uses a fixed 9600 baud, no parity and one stop bit; the configured baudRate,
                // parity and stopBits strings are not applied.
                comm.BaudRate = 9600;
                comm.StopBits = StopBits.One;
                comm.Parity = Parity.None;
                comm.WriteBufferSize = 100;
                comm.Open();
            }
            catch (Exception ex)
            {
                IOServers.Log.WriteLog("连接秤失败",ex);
            }
        }
        /// <summary>
        /// Swaps in 1 until the previous value was 0, sleeping 5 ms per try. It is not reentrant,
        /// so code holding it must not call another locking method.
        /// </summary>
        private int TBS6CWE_MUTEX_Lock()
        {
            while (Interlocked.Exchange(ref enter_timer_flag, 1) != 0)
                Thread.Sleep(5);
            return 0;
        }
        private int TBS6CWE_MUTEX_Unlock()
        {
            return Interlocked.Exchange(ref enter_timer_flag, 0);
        }
        private void TBS6CWE_Timeout()
        {
            TBS6CWE_MUTEX_Lock();
            // Only b_connect drops; the last weight and unit remain readable.
            Balance_Info.b_connect = 0;
            TBS6CWE_MUTEX_Unlock();
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="Timeout"></param>
        /// <returns></returns>
        private int WaitCmdResponse(int Timeout)
        {
            int cTime = 0;
            int pos = 0;
            int lineStarted = 0;
            while (true)
            {
                if (cTime > Timeout) return 0;
                if (!comm.IsOpen || (comm.IsOpen && comm.BytesToRead == 0))
                {
                    cTime++;
                    Thread.Sleep(10);
                    continue;
                }
                char achar = (char)comm.ReadChar();
                //ES,100,999.9kg\r\n
                if ((lineStarted == 0) && (achar == 'S' || achar=='U')) lineStarted = 1;
                if (lineStarted == 1)
                {
                    TBS6CWE_res[pos++] = achar;
                    if (achar == LF || pos >= BUFFER_SIZE)
                    {
                        break;
                    }
                }
            }
            return pos;
        }

        /// <summary>
        /// Returns the token starting at the first non-space from offset and ending at a space or
        /// before the last two characters of an n-long line; len grows by its length and offset is
        /// left where it stopped.
        /// </summary>
        private string GetGrossOrNet(ref int len, ref int offset, ref int n)
        {
            string res = "";
            while (TBS6CWE_res[offset] == ' ')
            {
                offset++;
            }
            while (TBS6CWE_res[offset] != ' ' && offset < n - 2)
            {
                res += TBS6CWE_res[offset].ToString();
                len++;
                offset++;
            }
            return res;
        }

        private bool getweight()
        {
            // Clearing first and discarding unread input keeps a previous reply from mixing into
            // this one. With the port closed nothing is sent and the wait times out, which sets
            // b_connect to 0.
            Array.Clear(TBS6CWE_res, 0, TBS6CWE_res.Length);
            if (comm.IsOpen)
            {
                comm.DiscardInBuffer();
                comm.Write("R");
            }
            int nLen = WaitCmdResponse(20);
            if (nLen == 0)
            {
                TBS6CWE_Timeout();
                return false;
            }
            // Lines that fail these checks return false and change nothing, not even b_connect.
            if (TBS6CWE_res[0] != 'S' && TBS6CWE_res[0] != 'U')
                return false;
            // format_balance reads indices 0 to 15, so 16 characters are the fewest it needs.
            if (nLen < 16) return false;

            format_balance();
            return true;
        }
        //解析数据
        private void format_balance()
        {
            char[] statusChars = new char[2] { TBS6CWE_res[0], TBS6CWE_res[1] };
            string strST = new string(statusChars);
            string strSign = TBS6CWE_res[6].ToString();
            char[] weightChars = new char[7] { TBS6CWE_res[7], TBS6CWE_res[8], TBS6CWE_res[9], TBS6CWE_res[10], TBS6CWE_res[11], TBS6CWE_res[12], TBS6CWE_res[13] };
            string strWeight = new string(weightChars);
            char[] unitChars = new char[2] { TBS6CWE_res[14], TBS6CWE_res[15] };
            string strUnit = new string(unitChars);
            byte stable = 0;
            // Any other pair of status characters leaves stable at 0.
            if (strST == "ST")
                stable = 1;

            TBS6CWE_MUTEX_Lock();
            Balance_Info.b_connect = 1;
            // Each reply overwrites the net with the untrimmed seven characters, or with '-' and
            // the trimmed ones when negative. double.Parse accepts the surrounding spaces by default.
            Balance_Info.s_gross_net = strSign == "-" ? strSign + strWeight.Trim() : strWeight;
            Balance_Info.b_static = stable;
            Balance_Info.b_Nweight = strSign == "-" ? (byte)1 : (byte)0;
            // No overload field is read, so b_overcap and b_coz are always 0 here.
            Balance_Info.b_overcap = 0;
            Balance_Info.b_coz = 0;
            Balance_Info.s_unit = strUnit.Trim();
            // Net mode follows the stored tare text: only exactly "0" means gross, which holds
            // until a tare command runs.
            Balance_Info.b_net = Balance_Info.s_tare == "0" ? (byte)0 : (byte)1;
            TBS6CWE_MUTEX_Unlock();
            
        }
        /// <summary>
        /// 皮重
        /// </summary>
        /// <returns></returns>
        private bool func_tare()
        {
            // Failures are logged only when the appSettings key tare_log equals "Y".
            string tare_log = ConfigurationManager.AppSettings["tare_log"] == null ? "" : ConfigurationManager.AppSettings["tare_log"].ToString();
            try
            {

                // A tare already held stays in it: the balance tares its whole load.
                string newTare = Balance_Info.s_tare == "0" ? Balance_Info.s_gross_net : (double.Parse(Balance_Info.s_tare) + double.Parse(Balance_Info.s_gross_net)).ToString();
                // Example: stored tare "2" and net "  3.5" give newTare "5.5". A parse error
                // throws before "T" is sent and returns false through the catch; a closed port
                // also returns false.
                if (comm.IsOpen)
                    comm.Write("T");
                else
                    return false;
                TBS6CWE_MUTEX_Lock();
                Balance_Info.s_tare = newTare;
                // Local state is set without waiting for the balance; the next reply overwrites
                // the net with what the balance reports.
                Balance_Info.s_gross_net = "0";
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                Balance_Info.b_net = 1;
                TBS6CWE_MUTEX_Unlock();
                return true;
            }
            catch (Exception ex)
            {
                if (tare_log == "Y")
                {

                    IOServers.Log.WriteLog("去皮失败:", ex);
                }
                return false;
            }
        }
        /// <summary>
        /// 清皮
        /// </summary>
        /// <returns></returns>
        private bool func_clear()
        {
            // Nothing is sent to the balance: only the stored tare and b_net return to their
            // gross-mode values, and the next reply reports the net as read.
            try
            {
                TBS6CWE_MUTEX_Lock();
                Balance_Info.s_tare = "0";
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                Balance_Info.b_net = 0;
                TBS6CWE_MUTEX_Unlock();
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// 置零
        /// </summary>
        /// <returns></returns>
        private bool func_zero()
        {
            // Sends "Z" and sets the stored net to "0" at once; the tare and b_net stay, and the
            // following reply replaces the net.
            try
            {
                if (comm.IsOpen)
                    comm.Write("Z");
                else
                    return false;
                TBS6CWE_MUTEX_Lock();
                Balance_Info.s_gross_net = "0";
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                TBS6CWE_MUTEX_Unlock();
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }

        }
        /// <summary>
        /// Each pass reopens the port if it is closed, polls, runs pending zero, tare and clear in
        /// that order, and sleeps 20 ms. Swallowed exceptions keep the loop alive, and polling
        /// first means tare uses the net just read.
        /// </summary>
        private void TBS6CWEThreadProc()
        {
            while (true)
            {
                if (!comm.IsOpen)
                {
                    try
                    {
                        comm.Open();
                    }
                    catch
                    { }
                }
                try
                {
                    getweight();
                }
                catch
                { }
                if (b_cmd_zero)
                {
                    // CmdCount increases only when the command fails, and all three commands share
                    // it: after two failed zeros, a single failed tare reaches 3 and that tare is
                    // dropped.
                    if (func_zero() || ++CmdCount >= 3)
                        b_cmd_zero = false;
                }
                if (b_cmd_tare)
                {
                    if (func_tare() || ++CmdCount >= 3)
                        b_cmd_tare = false;
                }
                if (b_cmd_clear)
                {
                    if (func_clear() || ++CmdCount >= 3)
                        b_cmd_clear = false;
                }
                if (b_cmd_digital)
                {
                    // The flag is cleared with nothing sent and the stored tare unchanged.
                    b_cmd_digital = false;
                }
                Thread.Sleep(20);
            }
        }


        #region DLL Export
        /// <summary>
        /// Get Balance Weight
        /// </summary>
        /// <param name="info">
        /// info->b_connect =1 connect , 0 is not connect
        /// info->b_static =1 is static weight,=0 is dynamic weight
        /// info->b_overcap =1 is over capacity,0 is normal
        /// info->b_Nweight =1 is negative weight,0 is N0t
        /// info->b_coz =1 is in track,0 is out track
        /// info->s_gross_net;
        /// info->s_tare;
        /// info->s_zero;
        /// info->s_unit;
        /// </param>
        /// <returns></returns>
        public int TBS6CWE_GetWeight(ref TBS6CWE_Balance_Info info)
        {
            TBS6CWE_MUTEX_Lock();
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
            TBS6CWE_MUTEX_Unlock();
            return 1;
        }
        /// <summary>
        /// 置零
        /// </summary>
        public void TBS6CWE_Zero()
        {
            // Raising the flag returns at once: the poller sends the zero on its next pass and no
            // result comes back. Resetting CmdCount also restarts the count for other pending
            // commands.
            CmdCount = 0;
            b_cmd_zero = true;
        }
        /// <summary>
        /// 清皮
        /// </summary>
        public void TBS6CWE_ClearTare()
        {
            // func_clear cannot fail on its own, so this request clears on the next pass.
            CmdCount = 0;
            b_cmd_clear = true;
        }
        /// <summary>
        /// 去皮
        /// </summary>
        public void TBS6CWE_Tare()
        {
            // The new tare is computed from the net read just before it on the poller's pass.
            CmdCount = 0;
            b_cmd_tare = true;
        }
        /// <summary>
        /// 输入皮重
        /// </summary>
        /// <param name="weight"></param>
        public void TBS6CWE_DigitalTare(string weight)
        {
            // The weight argument is ignored; only the flag is raised.
            CmdCount = 0;
            b_cmd_digital = true;
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Stops the poller and closes the port, then suppresses the finalizer.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeat calls no-ops, and the finalizer path leaves the
            // thread and port alone.
            if (!this.disposed)
            {
                if (disposing)
                {
                    if (pThread != null)
                        pThread.Abort();
                    // Dispose managed resources.
                    if (comm != null && comm.IsOpen)
                    {
                        comm.Close();
                    }
                }

                disposed = true;
            }
        }

        ~TBS6CWEScale()
        {
            Dispose(false);
        }
        #endregion
    }
}
