/*
 * Polls a DH224 balance over its own SerialPort. The constructor opens the port at 9600 baud and
 * starts a background thread. On each pass the thread sends "P", reads a reply line that starts
 * with S, U or O, and parses it into a shared DH224_Balance_Info. The zero, tare and clear-tare
 * calls only set flags, and the same thread carries out the command after its next weight poll,
 * with up to three attempts. The shared info is guarded by a spin lock built on
 * Interlocked.Exchange, and DH224_GetWeight copies it out under that lock. Dispose aborts the
 * thread and closes the port.
 */
using System;
using System.IO.Ports;
using System.Configuration;
using System.Threading;

namespace IOServers.Scaletools
{
    /// <summary>
    /// Snapshot of the balance state. The byte fields are 0/1 flags, and the weight and tare are
    /// kept as the text the balance sent.
    /// </summary>
    public class DH224_Balance_Info
    {
        public byte b_connect;	//是否连接
        public byte b_static;	//是否稳定
        public byte b_overcap;	//是否超载
        public byte b_Nweight;				//是否净重模式，回零开启，有去皮开启
        public byte b_coz;	//0 else, 1:COZ on
        public byte b_net;	//0 Gross, 1 Tare
        public string s_zero;
        public string s_gross_net = "0";
        public string s_tare = "0";
        public string s_unit;

        public DH224_Balance_Info()
        {
            s_gross_net = "0";//[16];
            s_tare = "0";//[16];
            s_zero = "0";//[16];
            s_unit = "g";//[8];
        }
    }

    public class DH224Scale
    {
        /// <summary>
        /// Only its server value is read here, as the port name.
        /// </summary>
        public configs _cfg;
        private const char CR = '\r';
        private const char LF = '\n';
        private const int BUFFER_SIZE = 128;
        private DH224_Balance_Info Balance_Info = new DH224_Balance_Info();

        /// <summary>
        /// Receive buffer for one reply line. getweight clears it before each poll, and
        /// WaitCmdResponse fills it from index 0.
        /// </summary>
        private char[] DH224_res = new char[BUFFER_SIZE];
        
        /// <summary>
        /// Attempt counter shared by the zero, tare and clear commands. Each DH224_Zero, DH224_Tare
        /// or DH224_ClearTare call resets it, and a pending command is dropped once it reaches 3.
        /// </summary>
        private int CmdCount = 0;
        private bool b_cmd_zero = false;
        private bool b_cmd_tare = false;
        private bool b_cmd_clear = false;
        private bool b_cmd_digital = false;
        /// <summary>
        /// 0 means free and 1 means held. Only DH224_MUTEX_Lock and DH224_MUTEX_Unlock change it.
        /// </summary>
        private int enter_timer_flag = 0;
        private Thread pThread = null;
        private System.IO.Ports.SerialPort comm = new System.IO.Ports.SerialPort();
        private bool disposed = false;
        
        /// <summary>
        /// The port is opened before the thread starts. A failed open is only logged, and the
        /// thread retries the open on every pass. Because the thread is a background thread, it
        /// does not keep the process alive.
        /// </summary>
        public DH224Scale(configs cfg)
        {
            _cfg = cfg;
            DH224_CommOpen();
            pThread = new Thread(new ThreadStart(DH224ThreadProc));
            pThread.Priority = ThreadPriority.AboveNormal;
            pThread.IsBackground = true;//background thread

            pThread.Start();
        }

        #region 释放资源

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// When called from the finalizer, disposing is false, so only the flag is set and the
        /// thread and port are left alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if(pThread!=null)
                        pThread.Abort();
                    if (comm != null && comm.IsOpen)
                    {
                        comm.Close();
                    }
                    // 清理托管资源
                }

                // 让类型知道自己已经被释放
                disposed = true;
            }
        }

        ~DH224Scale()
        {
            Dispose(false);
        }

        #endregion
        /// <summary>
        /// Data bits are not set, so SerialPort keeps its default of 8.
        /// </summary>
        private void DH224_CommOpen()
        {
            try
            {
                comm.PortName = _cfg.server;
                comm.BaudRate = 9600;
                comm.StopBits = System.IO.Ports.StopBits.One;
                comm.Parity = System.IO.Ports.Parity.None;
                comm.WriteBufferSize = 100;
                comm.Open();
            }
            catch (System.Exception ex)
            {
                Log.WriteLog("连接秤失败", ex);
            }
        }

        /// <summary>
        /// Spins with 5 ms sleeps until it swaps 0 for 1. It is not re-entrant: a thread that
        /// already holds the lock and calls it again waits forever. Every caller here pairs it with
        /// an Unlock in the same method.
        /// </summary>
        private int DH224_MUTEX_Lock()
        {
            while (Interlocked.Exchange(ref enter_timer_flag, 1) != 0)
                Thread.Sleep(5);
            return 0;
        }

        private int DH224_MUTEX_Unlock()
        {
            return Interlocked.Exchange(ref enter_timer_flag, 0);

        }

        private void DH224_Timeout()
        {
            DH224_MUTEX_Lock();
            Balance_Info.b_connect = 0;
            DH224_MUTEX_Unlock();
        }

       
        /// <summary>
        /// Timeout counts 10 ms idle waits, and the counter only advances while no byte is waiting.
        /// WaitCmdResponse(20) therefore gives up after 21 empty checks, about 210 ms, and returns
        /// 0. Characters before the first S, U or O are skipped. From there every character up to
        /// and including LF is stored, at most 128, and the count is returned.
        /// </summary>
        private int WaitCmdResponse(int Timeout)
        {
            int Time = 0;
            int i = 0;
            int state = 0;
            while (true)
            {
                if (Time > Timeout)
                    return 0;

                if (!comm.IsOpen || (comm.IsOpen && comm.BytesToRead == 0))
                {
                    Time++;
                    Thread.Sleep(10);
                    continue;
                }

               char c= (char)comm.ReadChar();

                if (state == 0 && (c == 'S' || c == 'U' || c == 'O'))
                    state = 1;

                if (state == 1)
                {
                    DH224_res[i++] = c;

                    if (c == LF || i >= BUFFER_SIZE)
                        break;
                }
            }
            return i;
        }

        /// <summary>
        /// Skips spaces from offset, then copies characters until the next space or until offset
        /// reaches n - 2. It advances both offset and len by the number of characters taken.
        /// </summary>
        private string GetGrossOrNet(ref int len, ref int offset, ref int n)
        {
            string s = "";
            while (DH224_res[offset] == ' ')
                offset++;

            while (DH224_res[offset] != ' ' && offset < n - 2)
            {
                s += DH224_res[offset].ToString();
                len++;
                offset++;
            }
            return s;
        }

        /// <summary>
        /// Returns true only when an S or U frame of at least 13 characters was stored. A timeout
        /// clears b_connect and returns false.
        /// </summary>
        private bool getweight()
        {
            Array.Clear(this.DH224_res, 0, this.DH224_res.Length);
            //send tx command
            if (comm.IsOpen)
            {
                // Old input is discarded before "P" is sent, so the line read next answers this
                // request and not an earlier one.
                comm.DiscardInBuffer();
                comm.Write("P");
            }

            int i = WaitCmdResponse(20);

            if (i == 0)
            {
                DH224_Timeout();
                return false;
            }

            /*
             * ST [ ] xxxxxxxx [space] g [cr][lf]
             * US [ ] xxxxxxxx [space] g [cr][lf]
             */
            if (DH224_res[0] != 'S' && DH224_res[0] != 'U')
            {
                // A frame starting with 'O' reports overload. Only the flags change, and the last
                // weight stays.
                if (DH224_res[0] == 'O')
                {
                    DH224_MUTEX_Lock();
                    Balance_Info.b_connect = 1;
                    Balance_Info.b_overcap = 1;
                    DH224_MUTEX_Unlock();
                }
                return false;
            }

            // 13 is the minimum because format_balance reads indices 0 to 12.
            if (i < 13)
            {
                return false;
            }
            format_balance();
            return true;
        }
        /* DH224的实时通讯数据格式 */
        private void format_balance()
        {
            // Splits the frame by fixed position: indices 0–1 are the status, 2–11 the weight text
            // (ten characters, stored untrimmed), and 12 the unit. "ST" marks the reading stable,
            // and "US" or any other code marks it unstable.
            char[] status_chars = new char[2];
            status_chars[0] = DH224_res[0];
            status_chars[1] = DH224_res[1];
            string status_code = new string(status_chars);
            char[] weight_chars = new char[10];
            weight_chars[0] = DH224_res[2];
            weight_chars[1] = DH224_res[3];
            weight_chars[2] = DH224_res[4];
            weight_chars[3] = DH224_res[5];
            weight_chars[4] = DH224_res[6];
            weight_chars[5] = DH224_res[7];
            weight_chars[6] = DH224_res[8];
            weight_chars[7] = DH224_res[9];
            weight_chars[8] = DH224_res[10];
            weight_chars[9] = DH224_res[11];
            string w_code = new string(weight_chars);
            char[] unit_chars = new char[1];
            unit_chars[0] = DH224_res[12];
            string unit_code = new string(unit_chars);
            byte isStatic = 0;

            if (status_code == "ST")
                isStatic = 1;
            else
                isStatic = 0;//status_code是ST的话 isStatic=1  其他 isStatic=0

            // Every flag is rewritten together, so a good frame also clears an overload flag set
            // earlier by an O frame.
            DH224_MUTEX_Lock();

            Balance_Info.b_connect = 1;
            Balance_Info.s_gross_net = w_code;
            Balance_Info.b_static = isStatic;
            Balance_Info.b_Nweight = 0;
            Balance_Info.b_overcap = 0;
            Balance_Info.b_coz = 0;
            Balance_Info.s_unit = unit_code;
            // Net mode is derived from the stored tare: any tare text other than "0" counts as
            // net.
            Balance_Info.b_net = (Balance_Info.s_tare == "0") ? (byte)0 : (byte)1;

            DH224_MUTEX_Unlock();
        }

        private bool func_tare()
        {
            // Read on every call, so a change to tare_log in the loaded settings takes effect
            // without a restart.
            string is_tare_log = ConfigurationManager.AppSettings["tare_log"] == null ? "" : ConfigurationManager.AppSettings["tare_log"].ToString();
            try
            {
                //save gross weight
                string temp = Balance_Info.s_gross_net;
                //send tx command
                if (comm.IsOpen)
                    comm.Write("T"); //T is Tare command
                else
                {

                    return false;
                }
                // Stores the last gross reading as the tare and shows 0 locally, without waiting
                // for the balance to confirm the "T". Returns false only when the port is closed
                // or Write throws. The error is logged through IxteTix.Logs only when tare_log is
                // "Y".
                DH224_MUTEX_Lock();
                Balance_Info.s_tare = temp; //save temp weight as tare
                Balance_Info.s_gross_net = "0";
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                Balance_Info.b_net = 1;
                DH224_MUTEX_Unlock();
                return true;
            }
            catch (System.Exception e)
            {
                if (is_tare_log == "Y")
                {
                    IxteTix.Logs.WriteLog("去皮失败:", e);
                }
                return false;
            }

        }

        private bool func_clear()
        {
            try
            {

                // Clears the tare only in the local state. Nothing is sent to the balance.
                DH224_MUTEX_Lock();
                Balance_Info.s_tare = "0";
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                Balance_Info.b_net = 0;

                DH224_MUTEX_Unlock();
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }

        }

        private bool func_zero()
        {
            try
            {
                //send tx command
                if (comm.IsOpen)
                    comm.Write("Z"); //z is zero command
                else
                    return false;

                // After "Z" the local gross becomes "0" at once and the tare is kept. The next
                // poll replaces the gross with whatever the balance reports.
                DH224_MUTEX_Lock();
                Balance_Info.s_gross_net = "0";
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                DH224_MUTEX_Unlock();
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// 核心线程
        /// </summary>
        private void DH224ThreadProc()
        {
            // Each pass reopens the port if it is closed, polls the weight, runs any pending
            // commands in the order zero, tare, clear, and sleeps 20 ms. A command therefore waits
            // for the current poll, which can take about 210 ms on timeout. CmdCount is shared, so
            // failures add up across commands. For example, with zero and tare both pending and
            // the port closed, the first pass brings the count to 2 and the second to 4, and both
            // commands are dropped.
            while (true)
            {
                //check status connect?
                if (!comm.IsOpen)
                {
                    try
                    {
                        comm.Open();
                    }
                    catch
                    {
                    }
                }
                try
                {
                    //获取当前重量
                    getweight();
                }
                catch (Exception ex)
                {
                    // The port is closed, so the next pass reopens it.
                    Log.WriteLog("DH224ThreadProc错误", ex);
                    try
                    {
                        comm.Close();
                    }
                    catch
                    {
                    }
                }

                #region 下发指令
                if (b_cmd_zero)
                {
                    if (func_zero())
                    {
                        b_cmd_zero = false;
                    }
                    else
                    {
                        CmdCount++;
                        if (CmdCount >= 3)
                            b_cmd_zero = false;
                    }
                }
                //tare command
                if (b_cmd_tare)
                {
                    if (func_tare())
                    {
                        b_cmd_tare = false;
                    }
                    else
                    {
                        CmdCount++;
                        if (CmdCount >= 3)
                            b_cmd_tare = false;
                    }
                }
                //clear command
                if (b_cmd_clear)
                {
                    if (func_clear())
                    {
                        b_cmd_clear = false;
                    }
                    else
                    {
                        CmdCount++;
                        if (CmdCount >= 3)
                            b_cmd_clear = false;
                    }
                }
                if (b_cmd_digital)
                {
                    b_cmd_digital = false;
                }
                #endregion
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Copies every field into the caller's object under the lock. The caller gets a consistent
        /// snapshot and never holds the shared instance. Always returns 1.
        /// </summary>
        public int DH224_GetWeight(ref DH224_Balance_Info info)
        {
            DH224_MUTEX_Lock();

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

            DH224_MUTEX_Unlock();
            return 1;
        }

        /// <summary>
        /// These request methods only set a flag and reset the attempt counter. The polling thread
        /// does the work, so they return before the balance is contacted.
        /// </summary>
        public void DH224_Zero()
        {
            CmdCount = 0;
            b_cmd_zero = true;
        }

        public void DH224_ClearTare()
        {
            CmdCount = 0;
            b_cmd_clear = true;
        }

        public void DH224_Tare()
        {
            CmdCount = 0;
            b_cmd_tare = true;
        }

        public void DH224_DigitalTare(string weight)
        {
            CmdCount = 0;
            b_cmd_digital = true;
        }
    }

}
