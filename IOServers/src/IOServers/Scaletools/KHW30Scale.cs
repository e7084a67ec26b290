/*
 * Polls a serial-port scale from a background thread, parses each fixed-position reply into a
 * shared KHW30_Balance_Info, and carries out zero, tare and clear-tare requests. KHW30_Zero,
 * KHW30_Tare and KHW30_ClearTare only set a flag and reset a retry counter, and KHW30ThreadProc
 * acts on that flag after its next poll. Every write to the shared state, and the copy made by
 * KHW30_GetWeight, goes through a spin lock on enter_timer_flag.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace IOServers.Scaletools
{
    public class KHW30_Balance_Info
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
        public KHW30_Balance_Info()
        {
            s_gross_net = "0";
            s_tare = "0";
            s_zero = "0";
            s_unit = "";
        }
    }

    public class KHW30Scale : IDisposable
    {
        public configs _cfg = null;
        const char LF = '\n';                     // 0x0A 字节结尾符
        /// <summary>
        /// Filled by WaitCmdResponse and read at fixed indexes by format_balance; getweight zeroes
        /// it before each poll.
        /// </summary>
        private char[] KHW30_res = new char[BUFFER_SIZE];
        /// <summary>
        /// Shared with callers of KHW30_GetWeight, and only written or copied inside the spin lock.
        /// </summary>
        private KHW30_Balance_Info Balance_Info = new KHW30_Balance_Info();
        /// <summary>
        /// Failure count for pending requests, shared by all three commands: each request method
        /// resets it, each failed handler call adds one, and reaching 3 drops the request.
        /// </summary>
        private int CmdCount = 0;
        private bool b_cmd_zero = false;
        private bool b_cmd_tare = false;
        private bool b_cmd_clear = false;
        private bool b_cmd_digital = false;
        private int enter_timer_flag = 0;
        private Thread pThread = null;
        const int BUFFER_SIZE = 128;              // 接收buffer大小 
        private bool disposed = false;
        private SerialPort comm = new SerialPort();

        /// <summary>
        /// 类的构造
        /// </summary>
        /// <param name="cfg"></param>
        public KHW30Scale(configs cfg)
        {
            _cfg = cfg;
            // If opening fails here, the failure is only logged, and the thread retries Open on
            // every pass.
            KHW30_CommOpen();
            pThread = new Thread(new ThreadStart(KHW30ThreadProc));
            pThread.Priority = ThreadPriority.AboveNormal;
            pThread.IsBackground = true;
            pThread.Start();
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing. Only the Dispose() path aborts the thread and closes the
            // port; the finalizer path just sets the flag.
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
                this.disposed = true;
            }
        }
        ~KHW30Scale()
        {
            Dispose(false);
        }

        #region 与秤通讯程序模块
        /// <summary>
        /// 打开与秤的通讯串口
        /// 设置通讯参数
        /// </summary>
        private void KHW30_CommOpen()
        {
            try
            {
                // Uses 9600 baud, no parity and one stop bit, with DataBits at the SerialPort
                // default of 8. Any exception, even one from a null _cfg, is logged and leaves the
                // port closed.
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
        private int KHW30_MUTEX_Lock()
        {
            // Exchange stores 1 and returns the old value, so only a caller that sees 0 gets in;
            // the others sleep 5 ms and try again. The lock is not re-entrant.
            while (Interlocked.Exchange(ref enter_timer_flag, 1) != 0)
                Thread.Sleep(5);
            return 0;
        }
        private int KHW30_MUTEX_Unlock()
        {
            return Interlocked.Exchange(ref enter_timer_flag, 0);
        }
        private void KHW30_Timeout()
        {
            KHW30_MUTEX_Lock();
            Balance_Info.b_connect = 0;
            KHW30_MUTEX_Unlock();
        }
        /// <summary>
        /// 读取秤的应答数据
        /// </summary>
        /// <param name="Timeout">读取过程中的超时</param>
        /// <returns>返回0: 读取超时
        /// 否则返回实际读到的字符个数</returns>
        private int WaitCmdResponse(int Timeout)
        {
            int nTimes = 0;             // 内循环次数
            int nOffset = 0;            // 字符个数
            // Set at the first S, U or O. Earlier characters are dropped, so a stored frame always
            // begins with its header letter.
            int nhead = 0;
            char tmp;            
            do
            {
                // nTimes grows only on idle 10 ms waits, and a closed port counts as idle. With
                // Timeout 20 the loop allows 21 empty checks, about 210 ms without data, before
                // giving up.
                if (nTimes > Timeout)  // 读取通讯过程超时结束
                    return 0;
                if (!comm.IsOpen || comm.IsOpen && comm.BytesToRead == 0)
                {
                    nTimes++;          //读取串口超时，累加内循环次数继续读取
                    Thread.Sleep(10);
                }
                else
                {
                    tmp = (char)comm.ReadChar(); //读取串口缓冲区内的1个字符
                    if (nhead == 0 && (tmp == 'S' || tmp == 'U' || tmp == 'O'))
                        nhead = 1;
                    if (nhead == 1)                        // 已收到数据包头字符
                    {
                        KHW30_res[nOffset++] = tmp;          //字符放入接收buffer中
                        if (tmp == LF || nOffset >= BUFFER_SIZE)               //如果接收字符串结尾符或缓冲区满
                        {
                            break;                      //达到循环跳出条件
                        }
                    }
                }
            } while (true);       //终止循环条件：成功读到分隔符/接收缓冲区满/读取串口超时
            return nOffset;       //返回结果：实际读到的字符个数
        }

        /// <summary>
        /// 提取毛净重的数值
        /// </summary>
        /// <param name="len">描述结果字符串中有效重量码值字符的个数</param>
        /// <param name="offset">当前子串开始处</param>
        /// <param name="n">结果字符串有效的长度</param>
        /// <returns></returns>
        private string GetGrossOrNet(ref int len, ref int offset, ref int n)
        {
            string weight_code = "";
            // Skips spaces from offset, then copies non-space characters while offset < n - 2,
            // advancing offset and len through the refs. Example: for '  12.5 kg' plus CR LF, with
            // n 11, offset 0 and len 0, it returns 12.5 and leaves offset 6 and len 4.
            while (KHW30_res[offset] == ' ')
            {
                offset++;
            }
            while (KHW30_res[offset] != ' ' && offset < n - 2)
            {
                weight_code += KHW30_res[offset].ToString();
                len++; offset++;
            }
            return weight_code;
        }
        /// <summary>
        /// 提取重量单位
        /// </summary>
        /// <param name="len"></param>
        /// <param name="offset"></param>
        /// <param name="n"></param>
        /// <returns></returns>
        private string GetUnit(ref int len, ref int offset, ref int n)
        {

            string unit_code = "";
            return unit_code;
        }
        /// <summary>
        /// 发送获取重量数据命令
        /// </summary>
        private bool getweight()
        {
            Array.Clear(KHW30_res, 0, KHW30_res.Length);
            if (comm.IsOpen)
            {
                // Discarding unread input keeps a late reply to an earlier poll from being read as
                // this poll's answer.
                comm.DiscardInBuffer();
                comm.Write("RN\r\n");
            }

            // With the port closed nothing is sent, so this times out and clears b_connect. A
            // reply with a wrong first character or fewer than 19 characters returns false and
            // leaves the shared state alone.
            int nLen = WaitCmdResponse(20);
            if (nLen == 0)
            {
                KHW30_Timeout();
                return false;
            }
            else
            {
                //% ST , GS, + 12000.0,KG\r\n
                //% OV, GS, + 12000.0,KG\r\n
                //% US, GS, - 9999.00,KG\r\n
                if ((KHW30_res[0] != 'S' && KHW30_res[0] != 'U' && KHW30_res[0] != 'O'))
                        return false;
                else if (nLen < 19)
                    return false;
                else
                {
                    // Reached only with header S, U or O and at least 19 characters, which covers
                    // the highest index format_balance reads, 16.
                    format_balance();
                    return true;
                }
            }
        }
        private void format_balance()
        {
            // Layout: status at 0–1, sign at 6, weight at 7–13, unit at 14–16. For the
            // 19-character frame ST,GS,+12000.0,KG plus CR LF this yields status ST, sign + and
            // weight 12000.0, so s_gross_net becomes +12000.0 and b_static 1.
            char[] status_chars = new char[2] { KHW30_res[0], KHW30_res[1] };
            string status_code = new string(status_chars);
            string sign_code = KHW30_res[6].ToString().Trim();
            //subString (7, 13)
            char[] weight_chars = new char[7] { KHW30_res[7], KHW30_res[8], KHW30_res[9], KHW30_res[10], KHW30_res[11], KHW30_res[12],KHW30_res[13]};
            string w_code = new string(weight_chars).Trim();

            //substring (14,16)
            char[] unit_chars = new char[3] { KHW30_res[14], KHW30_res[15],KHW30_res[16] };
            string unit_code = new string(unit_chars).Trim();
            byte isStatic = 0;
            if (status_code == "ST")
                isStatic = 1;
            byte isOL = 0;
            if (status_code == "OV")
                isOL = 1;
            //lock, Unlock
            KHW30_MUTEX_Lock();
            Balance_Info.b_connect = 1;
            Balance_Info.s_gross_net = sign_code + w_code;
            Balance_Info.b_static = isStatic;    // 增加稳定性判断
            Balance_Info.b_Nweight = 0;    // =1,表示零重或欠载
            Balance_Info.b_overcap = isOL;    // =1,表示过载
            Balance_Info.b_coz = 0;            // 不展示零点指示
            Balance_Info.s_unit = unit_code;
            // Net mode follows the locally stored tare, not the frame: any tare other than "0"
            // counts as net.
            Balance_Info.b_net = (Balance_Info.s_tare == "0") ? (byte)0 : (byte)1;
            KHW30_MUTEX_Unlock();
        }

        /// <summary>
        /// 把值置零，只改变显示值无法去皮、除皮
        /// </summary>
        /// <returns></returns>
        private bool func_zero()
        {
            // No reply is awaited, so true only means the port was open. The shown weight stays
            // "0" until the next poll replaces it.
            if (comm.IsOpen)
            {
                comm.Write("SZ\r\n");
            }
            else
                return false;
            KHW30_MUTEX_Lock();
            Balance_Info.s_gross_net = "0";
            KHW30_MUTEX_Unlock();
            return true;
        }
        /// <summary>
        /// 称台进行去皮操作
        /// </summary>
        /// <returns></returns>
        private bool func_tare()
        {
            // Gross is captured before sending and becomes the tare. From +1.5 this gives s_tare
            // +1.5, gross "0" and b_net 1, and later polls keep b_net at 1 until the tare is
            // cleared.
            string wt = Balance_Info.s_gross_net;
            if (comm.IsOpen)
            {
                comm.Write("ST\r\n");
            }
            else
            {                 
                return false;
            }
            
            KHW30_MUTEX_Lock();
            Balance_Info.s_tare = wt;
            Balance_Info.s_gross_net = "0";
            Balance_Info.b_net = 1;
            KHW30_MUTEX_Unlock();
            return true;
        }

        /// <summary>
        /// 清除tare
        /// </summary>
        /// <returns></returns>
        private bool func_clear()
        {
            try
            {
                // Nothing is sent to the scale; only the local tare and flags are reset. With the
                // tare back at "0", later polls also report b_net 0.
                KHW30_MUTEX_Lock();
                Balance_Info.s_tare = "0";
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                Balance_Info.b_net = 0;
                KHW30_MUTEX_Unlock();
                return true;
            }
            catch (System.Exception ex)
            {
                return false;
            }
        }

        #endregion 与秤通讯程序模块

        /// <summary>
        /// 通讯过程线程
        /// </summary>
        private void KHW30ThreadProc()
        {
            // Each pass reopens the port if it is closed, polls once, tries each pending request
            // once and sleeps 20 ms.
            while (true)
            {
                //检查秤台与串口通讯的连接状态
                if (!comm.IsOpen)
                {
                    try
                    {
                        // Open failures are ignored here; the poll that follows then times out and
                        // marks the scale disconnected.
                        comm.Open();
                    }
                    catch
                    {

                    }
                }
                //读取称重值
                getweight();
                //判断调零命令
                if (b_cmd_zero)
                {
                    // Success clears the flag; otherwise ++CmdCount runs. With the port closed,
                    // three passes take CmdCount to 1, 2 and 3, and the request is dropped on the
                    // third.
                    if (this.func_zero() || ++CmdCount >= 3)
                        b_cmd_zero = false;
                }
                //判断去皮命令
                if (b_cmd_tare)
                {
                    if (this.func_tare() || ++CmdCount >= 3)
                        b_cmd_tare = false;
                }
                //判断清皮重
                if (b_cmd_clear)
                {
                    if (this.func_clear() || ++CmdCount >= 3)
                        b_cmd_clear = false;
                }
                //判断设皮重
                if (b_cmd_digital)
                {
                    b_cmd_digital = false;
                }
                //睡眠20毫秒
                Thread.Sleep(20);
            }
        }

        #region 供外部调用的方法
        /// <summary>
        /// 采集当前称台的重量数值和控制系统的状态参数
        /// </summary>
        /// <param name="info"></param>
        /// <returns>返回1</returns>
        public int KHW30_GetWeight(ref KHW30_Balance_Info info)
        {
            // info must be an existing instance. Its fields are overwritten in place under the
            // lock, so no half-written update is seen. Always returns 1.
            KHW30_MUTEX_Lock();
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
            KHW30_MUTEX_Unlock();
            return 1;
        }

        public void KHW30_Zero()
        {
            // Only queues the request for the thread's next pass; resetting CmdCount gives it
            // three fresh tries.
            this.CmdCount = 0;
            b_cmd_zero = true;
        }

        public void KHW30_ClearTare()
        {
            this.CmdCount = 0;
            b_cmd_clear = true;
        }

        public void KHW30_Tare()
        {
            // The tare taken is the gross reading at the moment the thread handles the request,
            // not at this call.
            this.CmdCount = 0;
            b_cmd_tare = true;
        }

        public void KHW30_DigitalTare(string weight)
        {
            b_cmd_digital = true;
        }

        #endregion
    }
}
