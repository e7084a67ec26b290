/*
 * Talks to a scale over a serial port using text commands, and keeps the latest reading in a
 * shared R7000_Balance_Info. The constructor opens the port and starts a background thread. Each
 * pass of that thread polls the weight, then runs any zero, tare or clear-tare request that the
 * public methods flagged. Every command clears SICS_res, writes a CR LF terminated line, lets
 * WaitCmdResponse collect one reply line into SICS_res, and parses that line at fixed offsets.
 * Balance_Info is written under a spin lock on enter_timer_flag, and R7000_GetWeight copies it out
 * under the same lock.
 */
using System;
using System.Threading;
using System.IO.Ports;

namespace IOServers.Scaletools
{
    public class R7000Scale
    {
        /// <summary>
        /// _cfg.server is used as the serial port name when the port is opened.
        /// </summary>
        public configs _cfg;
        #region 读取数据相关变量 
        char[] SICS_cmd = new char[BUFFER_SIZE];
        /// <summary>
        /// Receive buffer shared by every command. It is cleared before each send, filled from
        /// index 0 by WaitCmdResponse, and read at fixed offsets by the parsers. The '\0' fill left
        /// by Array.Clear is what ends the parsers' loops on a short reply.
        /// </summary>
        char[] SICS_res = new char[BUFFER_SIZE];
        const char CR = (char)13;
        const char LF = (char)10;
        /// <summary>
        /// Upper bound for one reply: WaitCmdResponse stops storing after 128 characters even if no
        /// LF has arrived.
        /// </summary>
        const int BUFFER_SIZE = 128;
        /// <summary>
        /// Latest scale state, written by the background thread and read by R7000_GetWeight. Touch
        /// it only between R7000_MUTEX_Lock and R7000_MUTEX_Unlock.
        /// </summary>
        R7000_Balance_Info Balance_Info = new R7000_Balance_Info();
        /// <summary>
        /// Retry counter shared by the zero, tare and clear requests. Each public request resets it
        /// to 0 and each failed attempt increments it. A request is dropped once it succeeds or
        /// after three failures: fail, fail, fail gives 1, 2, 3, and the flag is cleared on the
        /// third.
        /// </summary>
        int CmdCount = 0;
        /// <summary>
        /// Request flags set by the public methods and cleared by the background thread. They are
        /// plain fields, read and written without the lock.
        /// </summary>
        bool b_cmd_zero = false;
        bool b_cmd_tare = false;
        bool b_cmd_clear = false;
        bool b_cmd_digital = false;
        /// <summary>
        /// Spin-lock word: 0 means free, 1 means held. R7000_MUTEX_Lock swaps in 1 and sleeps 5 ms
        /// until the value it replaced was 0, and R7000_MUTEX_Unlock stores 0. The lock is not
        /// reentrant, so code that holds it must not take it again.
        /// </summary>
        int enter_timer_flag = 0;
        Thread pThread = null;
        #endregion
        #region//串口相关类
        SerialPort comm = new SerialPort();
        /// <summary>
        /// 实例化新的称，完成初始化工作
        /// </summary>
        public R7000Scale(configs cfg)
        {
            _cfg = cfg;
            // A failed open is logged, not thrown, so construction still succeeds, and the
            // background thread tries comm.Open again on each pass.
            R7000_CommOpen();
            pThread = new Thread(R7000ThreadProc);
            pThread.Priority = ThreadPriority.AboveNormal;
            // A background thread does not keep the process alive. It runs until the process ends
            // or Dispose aborts it.
            pThread.IsBackground = true;
            pThread.Start();
        }
        /// <summary>
        /// 打开秤
        /// </summary>
        private void R7000_CommOpen()
        {
            try
            {
                comm.PortName = _cfg.server;
                // Only baud rate, stop bits, parity and write buffer size are set here; every
                // other SerialPort setting keeps its default.
                comm.BaudRate = 9600;
                comm.StopBits = StopBits.One;
                comm.Parity = Parity.None;
                comm.WriteBufferSize = 100;
                comm.Open();
                Log.WriteLog("Conn R7000 Success" );
            }
            catch (Exception ex)
            {
                Log.WriteLog("连接秤失败", ex);
            }
        }
        #endregion
        #region 工具类初始化与析构
        private bool disposed = false;
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The thread and the port are released only on the explicit Dispose path. The finalizer
        /// path changes nothing but the disposed flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    if (pThread != null)
                        pThread.Abort();
                    if (comm != null && comm.IsOpen)
                    {
                        comm.Close();
                    }
                }
            }
            // Set on both paths, so any later call does nothing.
            this.disposed = true;
        }
        ~R7000Scale()
        {
            this.Dispose(false);
        }
        #endregion
        #region
        /// <summary>
        /// 用于互斥的锁
        /// </summary>
        private int R7000_MUTEX_Lock() { while (Interlocked.Exchange(ref enter_timer_flag, 1) != 0) Thread.Sleep(5); return 0; }
        /// <summary>
        /// 解锁
        /// </summary>
        private int R7000_MUTEX_Unlock() { return Interlocked.Exchange(ref enter_timer_flag, 0); }
        /// <summary>
        /// 等待连接超时
        /// </summary>
        private void R7000_Timeout()
        {
            // A timeout clears only b_connect; weight, tare and unit keep their last values.
            R7000_MUTEX_Lock();
            Balance_Info.b_connect = 0;
            R7000_MUTEX_Unlock();
        }
        /// <summary>
        /// 用于等待串口结果
        /// </summary>
        private int WaitCmdResponse(int Timeout, char StartChar)
        {
            // Reads one reply line into SICS_res and returns its length, or 0 on timeout.
            // Characters before StartChar are dropped, so SICS_res[0] is StartChar whenever the
            // result is nonzero. Timeout counts idle polls of 10 ms each, so 20 means about 200 ms
            // with no bytes waiting. The counter does not advance while bytes keep arriving.
            int TOCounter = 0;
            int RXBuffCnt = 0;
            int RXCmdState = 0;
            while (true)
            {
                // On timeout, any partial line already stored is ignored, because the method
                // returns 0.
                if (TOCounter > (Timeout))
                    return 0;

                // A closed port is handled like an empty one, so the loop simply waits out the
                // timeout.
                if (!comm.IsOpen || (comm.IsOpen && comm.BytesToRead == 0))
                {
                    TOCounter++;
                    Thread.Sleep(10);
                }
                else
                {
                    char inchar = (char)comm.ReadChar();
                    if (RXCmdState == 0 && inchar == StartChar)
                        RXCmdState = 1;
                    if (RXCmdState == 1)
                    {
                        // The stored line includes the final LF, so a reply ending in CR LF keeps
                        // the CR at which the parsers stop.
                        SICS_res[RXBuffCnt++] = inchar;
                        //若为LF，返回长度
                        if (inchar == LF || RXBuffCnt >= BUFFER_SIZE)
                        {
                            break;
                        }
                    }
                }
            }
            return (RXBuffCnt);
        }
        /// <summary>
        /// 解析返回的数据
        /// </summary>
        private string GetGrossOrNet(ref int len, ref int offset, ref int n)
        {
            // Skips leading spaces, then copies up to the next space or CR. For
            // "S S     12.34 g\r\n" with offset 3 it returns "12.34" and leaves offset on the space
            // before the unit. n is the buffer length, not the reply length, and len is only
            // counted.
            string res = "";
            // Stops at the first non-space character; on a reply with nothing after the spaces,
            // that is the '\0' fill from Array.Clear.
            while (SICS_res[offset] == ' ')
            {
                offset++;
            }
            // Stops at a space, at CR, or two places before the end of the buffer, whichever comes
            // first.
            while (SICS_res[offset] != ' ' && SICS_res[offset] != CR && (offset < n - 2))
            {
                res += SICS_res[offset];
                len++;
                offset++;
            }
            return res;
        }
        /// <summary>
        /// 解析单位
        /// </summary>
        private string GetUnit(ref int len, ref int offset, ref int n)
        {
            // Copies everything from offset up to CR. The result is the unit text alone only when
            // offset already points past the separating space.
            string res = "";
            while (SICS_res[offset] != CR && (offset < n - 2))
            {
                res += SICS_res[offset];
                len++;
                offset++;
            }
            return res;
        }
        /// <summary>
        /// 获取重量信息
        /// </summary>
        private bool getweight()
        {
            // Polls the current weight and updates Balance_Info according to the status character
            // at index 2. Returns false on timeout or an unexpected first character. Returns true
            // for any other reply, including status codes that change nothing.
            int len = 0;
            int offset = 0;
            int n = 0;

            Array.Clear(SICS_res, 0, SICS_res.Length);
            if (comm.IsOpen)
            {
                // Drops stale bytes so that an old reply is not parsed as the answer to this
                // command.
                comm.DiscardInBuffer();
                comm.Write("SIU\r\n");
            }

            // Waits up to 20 idle polls, about 200 ms, for a line beginning with 'S'.
            if (WaitCmdResponse(20, 'S') == 0)
            {
                R7000_Timeout();
                return false;
            }
            if (SICS_res[0] != 'S')
                return false;
            else
            {
                // Status at index 2. 'S' and 'D' carry a weight. '+' and '-' set only the range
                // flags and keep the previous weight text. 'I' and any other character leave
                // Balance_Info unchanged.
                switch (SICS_res[2])
                {
                    //稳定
                    case 'S':
                        R7000_MUTEX_Lock();
                        Balance_Info.b_connect = 1;
                        Balance_Info.b_static = 1;
                        Balance_Info.b_Nweight = 0;
                        Balance_Info.b_overcap = 0;

                        // The weight field starts right after the status character at index 2.
                        len = 0; offset = 3; n = SICS_res.Length;
                        Balance_Info.s_gross_net = GetGrossOrNet(ref len, ref offset, ref n);

                        // For "S S     12.34 g\r\n" the weight parse stops on the space at index
                        // 13. Adding one moves to index 14, and GetUnit copies "g" up to the CR at
                        // index 15.
                        len = 0; offset += 1; //offset始终加一以处理末尾最后剩下的一个空格
                        Balance_Info.s_unit = GetUnit(ref len, ref offset, ref n);

                        // b_net is not touched here; it keeps whatever the last tare or clear set.
                        Balance_Info.b_coz = 0;
                        R7000_MUTEX_Unlock();
                        break;
                    //不稳定
                    case 'D':
                        R7000_MUTEX_Lock();
                        Balance_Info.b_connect = 1;
                        Balance_Info.b_static = 0;
                        Balance_Info.b_Nweight = 0;
                        Balance_Info.b_coz = 0;
                        Balance_Info.b_overcap = 0;

                        len = 0; offset = 3; n = SICS_res.Length;
                        Balance_Info.s_gross_net = GetGrossOrNet(ref len, ref offset, ref n);

                        len = 0; offset += 1; //offset始终加一以处理末尾最后剩下的一个空格
                        Balance_Info.s_unit = GetUnit(ref len, ref offset, ref n);
                        R7000_MUTEX_Unlock();
                        break;  
                    //处于返回状态
                    case 'I':
                        break;
                    //超重
                    case '+':
                        // While over or under range, b_static and the weight strings keep their
                        // previous values.
                        R7000_MUTEX_Lock();
                        Balance_Info.b_connect = 1;
                        Balance_Info.b_overcap = 1;
                        Balance_Info.b_Nweight = 0;
                        R7000_MUTEX_Unlock();
                        
                        break; 
                    //欠重
                    case '-':
                        R7000_MUTEX_Lock();
                        Balance_Info.b_connect = 1;
                        Balance_Info.b_Nweight = 1;
                        Balance_Info.b_overcap = 0;
                        R7000_MUTEX_Unlock();
                        break;
                }
                return true;
            }
        }
        /// <summary>
        /// Sends the zero command and succeeds only on a reply that has 'A' at index 2.
        /// </summary>
        private bool func_zero()
        {
            Array.Clear(SICS_res, 0, SICS_res.Length);
            if (comm.IsOpen)
                comm.Write("Z\r\n");

            if (WaitCmdResponse(20, 'Z') == 0)
            {
                R7000_Timeout();
                return false;
            }
            if (SICS_res[0] == 'Z' && SICS_res[2] == 'A')
                return true;
            
            return false;
        }
        /// <summary>
        /// Reads the stored zero value. The reply must start with "ZA" and have 'A' at index 3. The
        /// number from index 4 goes to s_zero, and any unit text after it is ignored.
        /// </summary>
        private bool func_GetZero()
        {
            int len = 0;
            int offset = 0;
            int n = 0;

            Array.Clear(SICS_res, 0, SICS_res.Length);
            if (comm.IsOpen)
                comm.Write("ZA\r\n");

            if (WaitCmdResponse(20, 'Z') == 0)
            {
                R7000_Timeout();
                return false;
            }
            if (SICS_res[0] == 'Z' && SICS_res[1] == 'A' && SICS_res[3] == 'A')
            {
                R7000_MUTEX_Lock();
                len = 0; offset = 4; n = SICS_res.Length;
                Balance_Info.s_zero = GetGrossOrNet(ref len, ref offset, ref n);
                R7000_MUTEX_Unlock();
                return true;
            }
            else return false;
        }
        /// <summary>
        /// Tares the scale and, on success, records the net view locally: the gross text becomes
        /// "0", s_tare takes the value parsed from index 3, and b_net is set. Replies with status
        /// 'S' and 'D' both count as success, and both set b_static to 1.
        /// </summary>
        private bool func_tare()
        {
            int len = 0;
            int offset = 0;
            int n = 0;
            // Failures are logged only when the tare_log app setting is exactly "Y". A missing
            // setting gives "", so nothing is logged.
            string v_logs = System.Configuration.ConfigurationManager.AppSettings["tare_log"] == null ? "" : System.Configuration.ConfigurationManager.AppSettings["tare_log"].ToString();

            try
            {
                Array.Clear(SICS_res, 0, SICS_res.Length);
                if (comm.IsOpen)
                    comm.Write("T\r\n");

                // Allows 500 idle polls, about 5 s, which is far longer than the other commands
                // allow.
                if (WaitCmdResponse(500, 'T') == 0)
                {
                    R7000_Timeout();
                    return false;
                }
                if (SICS_res[0] == 'T' && (SICS_res[2] == 'S' || SICS_res[2] == 'D'))
                {
                    R7000_MUTEX_Lock();
                    len = 0; offset = 3; n = SICS_res.Length;
                    Balance_Info.s_gross_net = "0";
                    Balance_Info.s_tare = GetGrossOrNet(ref len, ref offset, ref n);
                    Balance_Info.b_connect = 1;
                    Balance_Info.b_static = 1;
                    Balance_Info.b_overcap = 0;
                    Balance_Info.b_Nweight = 0;
                    Balance_Info.b_net = 1;
                    R7000_MUTEX_Unlock();
                    return true;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                // Any exception ends in a false return, so the background thread counts it as a
                // failed try.
                if (v_logs == "Y")
                {
                    IxteTix.Logs.WriteLog("去皮失败:", ex);
                } return false;
            }
        }
        /// <summary>
        /// Clears the tare. Success needs a reply starting with "TAC" and having 'A' at index 4.
        /// The weight from index 5 becomes the gross text, s_tare becomes "0", and b_net is
        /// cleared.
        /// </summary>
        private bool func_clear()
        {
            int len = 0;
            int offset = 0;
            int n = 0;

            Array.Clear(SICS_res, 0, SICS_res.Length);
            if (comm.IsOpen)
                comm.Write("TAC\r\n");
            
            if (WaitCmdResponse(50, 'T') == 0)
            {
                R7000_Timeout();
                return false;
            }
            if (SICS_res[0] == 'T' && SICS_res[1] == 'A' && SICS_res[2] == 'C' && SICS_res[4] == 'A')
            {
                R7000_MUTEX_Lock();
                len = 0; offset = 5; n = SICS_res.Length;
                Balance_Info.s_gross_net = GetGrossOrNet(ref len, ref offset, ref n);
                Balance_Info.s_tare = "0";
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                Balance_Info.b_net = 0;
                R7000_MUTEX_Unlock();
                return true;
            }
            else return false;
        }
        /// <summary>
        /// 切换单位
        /// </summary>
        private bool func_unit(string unit)
        {
            // Any unit other than exactly "g" sends the second form of the command. Success needs
            // "M21" followed by 'A' at index 4, within 100 idle polls.
            Array.Clear(SICS_res, 0, SICS_res.Length);
            if (comm.IsOpen)
            {
                if (unit == "g")
                    comm.Write("M21 0 0\r\n");
                else
                    comm.Write("M21 0 1\r\n");
            }
            if (WaitCmdResponse(100, 'M') == 0)
            {
                R7000_Timeout();
                return false;
            }
            if (SICS_res[0] == 'M' && SICS_res[1] == '2' && SICS_res[2] == '1' && SICS_res[4] == 'A')
                return true;
            else return false;
        }
        /// <summary>
        /// 后台线程
        /// </summary>
        private void R7000ThreadProc()
        {
            // Each pass reopens the port if needed, polls the weight, runs pending requests in the
            // fixed order zero, tare, clear, and then sleeps 20 ms. A silent scale stretches the
            // pass, because each command waits out its own timeout.
            while (true)
            {
                if (comm.IsOpen == false)
                {
                    try
                    {
                        comm.Open();
                    }
                    catch { }
                }
                try
                {
                    //读取串口数据信息并重新封装 重要的结构体数据
                    getweight();//实时读取秤数据是否有信号传输

                    //数据控制
                    if (b_cmd_zero)
                    {
                        // The || short-circuits, so CmdCount rises only when the command fails. If
                        // zero and tare are both pending, their failures add to the same counter.
                        if (func_zero() == true || ++CmdCount >= 3)
                            b_cmd_zero = false;
                    }
                    if (b_cmd_tare)
                    {
                        if (func_tare() == true || ++CmdCount >= 3)
                            b_cmd_tare = false;
                    }
                    if (b_cmd_clear)
                    {
                        if (func_clear() == true || ++CmdCount >= 3)
                            b_cmd_clear = false;
                    }
                    if (b_cmd_digital)
                    {
                        b_cmd_digital = false;
                    }
                }
                catch (Exception ex)
                {
                    // The port is closed, so the next pass reopens it.
                    Log.WriteLog("R7000ThreadProc错误", ex);
                    try
                    {
                        // Close can itself throw on a broken port. That exception is swallowed so
                        // the loop keeps running.
                        comm.Close();
                    }
                    catch
                    {
                    }
                }


                Thread.Sleep(20);
            }
        }
        #endregion
        #region 对外提供的函数
        /// <summary>
        /// 获取秤的毛重、皮重、单位、稳定性等数据
        /// </summary>
        public int R7000_GetWeight(ref R7000_Balance_Info info)
        {
            // Copies each field into the caller's object under the lock. The caller gets a
            // consistent set and never holds a reference to the live object. info must not be
            // null, and the return value is always 1.
            R7000_MUTEX_Lock();
            info.b_connect = this.Balance_Info.b_connect;
            info.b_static = this.Balance_Info.b_static;
            info.b_overcap = this.Balance_Info.b_overcap;
            info.b_Nweight = this.Balance_Info.b_Nweight;
            info.b_coz = this.Balance_Info.b_coz;
            info.b_net = this.Balance_Info.b_net;
            info.s_gross_net = this.Balance_Info.s_gross_net;
            info.s_tare = this.Balance_Info.s_tare;
            info.s_zero = this.Balance_Info.s_zero;
            info.s_unit = this.Balance_Info.s_unit;
            R7000_MUTEX_Unlock();
            return 1;
        }
        /// <summary>
        /// 开启线程调零
        /// </summary>
        public void R7000_Zero()
        {
            // Only queues the request. The thread runs it on its next pass, and the outcome shows
            // afterwards only through R7000_GetWeight.
            CmdCount = 0;
            b_cmd_zero = true;
        }
        /// <summary>
        /// 发送取消去皮指令
        /// </summary>
        public void R7000_ClearTare()
        {   
            // Resetting CmdCount here also restarts the retry count of any other request still
            // pending.
            CmdCount = 0;
            b_cmd_clear = true;
        }
        public void R7000_Tare()
        {
            CmdCount = 0;
            b_cmd_tare = true;               
        }
        public void R7000_DigitalTare(string weight)
        {
            CmdCount = 0;
            b_cmd_digital = true;
        }
        #endregion
    }
}
