/*
 * Drives a balance over a serial port. The constructor opens the port and starts a background
 * thread that, on every pass, sends "R", reads back one reply line starting with G, T or N, and
 * parses it into a shared SXTC_Balance_Info. Callers read that state through SXTC_GetWeight. They
 * request zero, tare or tare clear by raising flags that the same thread carries out after its
 * next reading, retrying a failed command until a shared counter, reset by each request, reaches
 * three. A spin lock on enter_timer_flag keeps each update of the shared state and each
 * SXTC_GetWeight copy whole.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;
using System.Configuration;
using IOServers;

namespace IxteTix.Scaletools
{
    /// <summary>
    /// Latest balance state shared between the polling thread and callers: the b_ fields are 1 or 0
    /// flags and the weights are signed decimal text. The constructor starts both weights at "0"
    /// and the unit at "g", so the net-mode test and double.Parse of the weights work before the
    /// first reply arrives; s_zero keeps its "0".
    /// </summary>
    public class SXTC_Balance_Info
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

        public SXTC_Balance_Info()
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
    public class SXTCScale
    {
        /// <summary>
        /// Holds one reply line: getweight clears it before each request, WaitCmdResponse fills it
        /// from index 0 and format_balance reads it at fixed positions.
        /// </summary>
        private char[] SXTC_res = new char[BUFFER_SIZE];
        private SXTC_Balance_Info Balance_Info = new SXTC_Balance_Info();
        /// <summary>
        /// Failure count shared by all pending zero, tare and clear commands; each public request
        /// resets it to 0.
        /// </summary>
        private int CmdCount = 0;
        public configs _cfg;
        /// <summary>
        /// Request flags raised by the public methods on the caller's thread and cleared by the
        /// polling thread once the command succeeds or CmdCount reaches 3.
        /// </summary>
        private bool b_cmd_zero = false;
        private bool b_cmd_tare = false;
        private bool b_cmd_clear = false;
        private bool b_cmd_digital = false;
        /// <summary>
        /// Spin lock word: 0 means free, 1 means held.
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
        public SXTCScale(configs cfg)
        {
            // The port is opened before the thread starts. If opening fails the error is only
            // logged, construction still succeeds and the thread tries to open the port again on
            // every pass; as a background thread it does not keep the process alive.
            _cfg = cfg;
            SXTC_CommOpen();
            pThread = new Thread(new ThreadStart(SXTCThreadProc));
            pThread.Priority = ThreadPriority.AboveNormal;
            pThread.IsBackground = true;
            pThread.Start();
        }

        private void SXTC_CommOpen()
        {
            try
            {
                comm.PortName = _cfg.server;
                // Uses 9600 baud, one stop bit and no parity, with the SerialPort default of 8
                // data bits; the baud and framing strings in the configuration are not applied.
                comm.BaudRate = 9600;
                comm.StopBits = StopBits.One;
                comm.Parity = Parity.None;
                comm.WriteBufferSize = 100;
                comm.Open();
            }
            catch (Exception ex)
            {
                Log.WriteLog("连接秤失败",ex);
            }
        }
        /// <summary>
        /// Spins until Interlocked.Exchange swaps in 1 and returns the old 0, sleeping 5 ms between
        /// tries. It is not reentrant: a thread that holds the lock and calls it again waits
        /// forever, so no locked block may call another method that locks.
        /// </summary>
        private int SXTC_MUTEX_Lock()
        {
            while (Interlocked.Exchange(ref enter_timer_flag, 1) != 0)
                Thread.Sleep(5);
            return 0;
        }
        private int SXTC_MUTEX_Unlock()
        {
            // Returns the previous value, which is 1 when the lock was held.
            return Interlocked.Exchange(ref enter_timer_flag, 0);
        }
        private void SXTC_Timeout()
        {
            SXTC_MUTEX_Lock();
            // Only the connection flag drops; the weights, unit and other flags keep their last
            // values.
            Balance_Info.b_connect = 0;
            SXTC_MUTEX_Unlock();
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
                if ((lineStarted == 0) && (achar == 'G' || achar=='T' || achar=='N')) lineStarted = 1;
                if (lineStarted == 1)
                {
                    SXTC_res[pos++] = achar;
                    if (achar == LF || pos >= BUFFER_SIZE)
                    {
                        break;
                    }
                }
            }
            return pos;
        }

        /// <summary>
        /// Skips spaces from offset, then appends characters up to the next space, stopping once
        /// offset reaches n - 2, so the last two characters of an n-character line are never taken;
        /// len grows by the token length and offset is left where the token ended.
        /// </summary>
        private string GetGrossOrNet(ref int len, ref int offset, ref int n)
        {
            string res = "";
            while (SXTC_res[offset] == ' ')
            {
                offset++;
            }
            while (SXTC_res[offset] != ' ' && offset < n - 2)
            {
                res += SXTC_res[offset].ToString();
                len++;
                offset++;
            }
            return res;
        }

        private bool getweight()
        {
            // Clearing the buffer and discarding stale input keeps characters from an earlier
            // reply out of this one. If the port is closed nothing is sent and the wait below runs
            // to its timeout, which marks the balance disconnected.
            Array.Clear(SXTC_res, 0, SXTC_res.Length);
            if (comm.IsOpen)
            {
                comm.DiscardInBuffer();
                comm.Write("R");
            }
            int nLen = WaitCmdResponse(20);
            if (nLen == 0)
            {
                SXTC_Timeout();
                return false;
            }
            // A wrong first character or a short line returns false and leaves the stored state
            // untouched, including the connection flag.
            if (SXTC_res[0] != 'G' && SXTC_res[0] != 'T' && SXTC_res[0] != 'N')
                return false;
            // format_balance reads up to index 16, so with the CR LF ending a full line has 19
            // characters.
            if (nLen < 19) return false;

            format_balance();
            return true;
        }
        //解析数据
        private void format_balance()
        {
            string strCmd = SXTC_res[0].ToString();
            string strSign = SXTC_res[5].ToString().Trim();
            char[] weightChars = new char[8] { SXTC_res[6], SXTC_res[7], SXTC_res[8], SXTC_res[9], SXTC_res[10], SXTC_res[11], SXTC_res[12], SXTC_res[13] };
            string strWeight = new string(weightChars).Trim();
            char[] unitChars = new char[2] { SXTC_res[15], SXTC_res[16] };
            string strUnit = new string(unitChars).Trim();
            SXTC_MUTEX_Lock();
            // A T reply changes only the tare, while N and G replies both land in s_gross_net.
            if (strCmd == "T")
            {
                Balance_Info.s_tare = strSign + strWeight;
            }
            else if (strCmd == "N" || strCmd == "G")
            {
                Balance_Info.s_gross_net = strSign + strWeight;
            }
            Balance_Info.b_connect = 1;
            // No stability or overload field is read from the line, so every parsed reply sets
            // b_static to 1 and b_overcap and b_coz to 0.
            Balance_Info.b_static = 1;
            Balance_Info.b_Nweight = Balance_Info.s_gross_net.StartsWith("-") ? (byte)1 : (byte)0;
            Balance_Info.b_overcap = 0;
            Balance_Info.b_coz = 0;
            Balance_Info.s_unit = strUnit;
            // The tare is compared as text, so only the exact string "0" means gross mode; a T
            // reply of "0.000" still sets b_net to 1.
            Balance_Info.b_net = Balance_Info.s_tare == "0" ? (byte)0 : (byte)1;
            SXTC_MUTEX_Unlock();
            
        }
        /// <summary>
        /// 皮重
        /// </summary>
        /// <returns></returns>
        private bool func_tare()
        {
            // Failures are logged only when the appSettings key tare_log is exactly "Y".
            string tare_log = ConfigurationManager.AppSettings["tare_log"] == null ? "" : ConfigurationManager.AppSettings["tare_log"].ToString();
            try
            {

                // A tare already held stays in it: the balance tares its whole load.
                string newTare = Balance_Info.s_tare == "0" ? Balance_Info.s_gross_net : (double.Parse(Balance_Info.s_tare) + double.Parse(Balance_Info.s_gross_net)).ToString();
                // Example: tare "5" and net "3" give newTare "8". A net that double.Parse rejects
                // throws before anything is sent, and the catch returns false, so the loop counts
                // a failure. A closed port also returns false with the state unchanged.
                if (comm.IsOpen)
                    comm.Write("T");
                else
                    return false;
                SXTC_MUTEX_Lock();
                Balance_Info.s_tare = newTare;
                // The local state changes at once without waiting for the balance to confirm; the
                // next N or G reply overwrites the net with whatever the balance then reports.
                Balance_Info.s_gross_net = "0";
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                Balance_Info.b_net = 1;
                SXTC_MUTEX_Unlock();
                return true;
            }
            catch (Exception ex)
            {
                if (tare_log == "Y")
                {

                    Logs.WriteLog("去皮失败:", ex);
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
            // Sends nothing to the balance. It only resets the stored tare and the net-mode flag,
            // so a later T reply can bring a tare back.
            try
            {
                SXTC_MUTEX_Lock();
                Balance_Info.s_tare = "0";
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                Balance_Info.b_net = 0;
                SXTC_MUTEX_Unlock();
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
            // Sends "Z" and sets the stored net to "0" at once; the tare is kept, and the next
            // reply replaces the net.
            try
            {
                if (comm.IsOpen)
                    comm.Write("Z");
                else
                    return false;
                SXTC_MUTEX_Lock();
                Balance_Info.s_gross_net = "0";
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                SXTC_MUTEX_Unlock();
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }

        }
        /// <summary>
        /// Each pass reopens a closed port, polls one reading, runs pending commands in the order
        /// zero, tare, clear, and sleeps 20 ms. Exceptions from opening and polling are swallowed
        /// so the loop never ends, and running commands after the poll lets tare use the net just
        /// read.
        /// </summary>
        private void SXTCThreadProc()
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
                    // The || short-circuits, so CmdCount grows only on failure. Because the
                    // counter is shared, failures add up across commands: zero failing twice
                    // leaves 2, and one tare failure then reaches 3 and drops the tare request.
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
                    // The digital tare request is cleared here without sending anything or
                    // changing the stored tare.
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
        public int SXTC_GetWeight(ref SXTC_Balance_Info info)
        {
            SXTC_MUTEX_Lock();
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
            SXTC_MUTEX_Unlock();
            return 1;
        }
        /// <summary>
        /// 置零
        /// </summary>
        public void SXTC_Zero()
        {
            // Only raises the flag: the polling thread sends the zero on its next pass, and the
            // outcome is not reported back. Resetting CmdCount also gives other pending commands
            // three fresh tries.
            CmdCount = 0;
            b_cmd_zero = true;
        }
        /// <summary>
        /// 清皮
        /// </summary>
        public void SXTC_ClearTare()
        {
            // Queued like SXTC_Zero; func_clear cannot fail on its own, so the flag clears on the
            // next pass.
            CmdCount = 0;
            b_cmd_clear = true;
        }
        /// <summary>
        /// 去皮
        /// </summary>
        public void SXTC_Tare()
        {
            // Queued like SXTC_Zero; the tare is taken from the net read on that same pass.
            CmdCount = 0;
            b_cmd_tare = true;
        }
        /// <summary>
        /// 输入皮重
        /// </summary>
        /// <param name="weight"></param>
        public void SXTC_DigitalTare(string weight)
        {
            // The weight argument is not stored; only the flag is raised.
            CmdCount = 0;
            b_cmd_digital = true;
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Dispose(true) stops the thread and closes the port, and SuppressFinalize then skips
            // the finalizer.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated calls do nothing; on the finalizer path neither the
            // thread nor the port is touched.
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

        ~SXTCScale()
        {
            Dispose(false);
        }
        #endregion
    }
}
