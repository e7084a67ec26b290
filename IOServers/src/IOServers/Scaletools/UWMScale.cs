/*
 * Polls a serial-port scale from a background thread, parses each fixed-position reply into a
 * shared UWM_Balance_Info, and sends zero and tare commands built from hex text by HexToString.
 * Request methods only set flags, which UWMThreadProc handles after its next poll with up to three
 * attempts counted by CmdCount. The header letter sets the net flag, and a frame without a + or -
 * sign reports underload or overload instead of a weight. A spin lock on enter_timer_flag guards
 * writes to the shared state and the copy taken by UWM_GetWeight.
 */
using System;
using System.IO.Ports;
using System.Threading;
namespace IOServers.Scaletools
{
    public class UWMScale : IDisposable
    {
        public configs _cfg = null;
        const char LF = '\n';                     // 0x0A 字节结尾符
        /// <summary>
        /// Filled by WaitCmdResponse and read at fixed indexes by format_balance; zeroed before
        /// each poll.
        /// </summary>
        private char[] UWM_res = new char[BUFFER_SIZE];
        /// <summary>
        /// Shared with callers of UWM_GetWeight, and only written or copied inside the spin lock.
        /// </summary>
        private UWM_Balance_Info Balance_Info = new UWM_Balance_Info();
        /// <summary>
        /// Failure count shared by all pending requests. Each request method resets it, and
        /// reaching 3 drops a request.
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
        public UWMScale(configs cfg)
        {
            _cfg = cfg;
            // The port is opened before the thread starts; a failure is logged, and each thread
            // pass tries Open again.
            UWM_CommOpen();
            pThread = new Thread(new ThreadStart(UWMThreadProc));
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
            if (!this.disposed)
            {
                // Only an explicit Dispose() aborts the thread and closes the port; the finalizer
                // path only sets disposed.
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
        ~UWMScale()
        {
            Dispose(false);
        }

        #region 与秤通讯程序模块
        /// <summary>
        /// 打开与秤的通讯串口
        /// 设置通讯参数
        /// </summary>
        private void UWM_CommOpen()
        {
            try
            {
                // Uses 9600 baud, no parity, one stop bit and DataBits left at 8. Any exception is
                // logged and leaves the port closed.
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
        private int UWM_MUTEX_Lock()
        {
            // The caller whose Exchange returns 0 holds the lock; the others sleep 5 ms and retry.
            // The lock is not re-entrant.
            while (Interlocked.Exchange(ref enter_timer_flag, 1) != 0)
                Thread.Sleep(5);
            return 0;
        }
        private int UWM_MUTEX_Unlock()
        {
            return Interlocked.Exchange(ref enter_timer_flag, 0);
        }
        private void UWM_Timeout()
        {
            UWM_MUTEX_Lock();
            Balance_Info.b_connect = 0;
            UWM_MUTEX_Unlock();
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
            // Set at the first N, G or T. Earlier characters are dropped, so index 0 always holds
            // the header letter.
            int nhead = 0;
            char tmp;
            do
            {
                // nTimes rises only on idle 10 ms waits, a closed port included. With Timeout 20
                // the loop gives up after 21 of them, about 210 ms without data.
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
                    if (nhead == 0 && (tmp == 'N' || tmp == 'G' || tmp == 'T'))
                        nhead = 1;
                    if (nhead == 1)                        // 已收到数据包头字符
                    {
                        UWM_res[nOffset++] = tmp;          //字符放入接收buffer中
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
            // advancing offset and len through the refs. Example: '  7.25 g' plus CR LF, with n 10
            // and offset 0, returns 7.25 and leaves offset 6 and len 4.
            while (UWM_res[offset] == ' ')
            {
                offset++;
            }
            while (UWM_res[offset] != ' ' && offset < n - 2)
            {
                weight_code += UWM_res[offset].ToString();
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
            Array.Clear(UWM_res, 0, UWM_res.Length);
            if (comm.IsOpen)
            {
                // Discarding unread input keeps a late reply to an earlier poll from being parsed
                // as this poll's answer.
                comm.DiscardInBuffer();
                // Rebuilt from hex text on every poll; each space-separated value becomes one
                // character.
                string s_cmd = HexToString("1B 50 0D 0A");
                comm.Write(s_cmd);
            }

            // With the port closed nothing is sent, so this times out and clears b_connect. A bad
            // header or a reply under 20 characters returns false without touching the shared
            // state.
            int nLen = WaitCmdResponse(20);
            if (nLen == 0)
            {
                UWM_Timeout();
                return false;
            }
            else
            {
                if ((UWM_res[0] != 'N' && UWM_res[0] != 'G' && UWM_res[0] != 'T'))
                    return false;
                else if (nLen < 20)
                    return false;
                else
                {
                    // Reached only with header N, G or T and at least 20 characters, which covers
                    // the highest index read, 19.
                    format_balance();
                    return true;
                }
            }
        }
        private void format_balance()
        {
            // Layout: status at 0–1, sign at 6, nine weight characters at 8–16, unit at 17–19.
            // With - at index 6 and '   12.500' at 8–16, s_gross_net becomes -12.500.
            char[] status_chars = new char[2] { UWM_res[0], UWM_res[1] };
            string status_code = new string(status_chars);
            string sign_code = UWM_res[6].ToString().Trim();
            char[] weight_chars = new char[9] { UWM_res[8], UWM_res[9], UWM_res[10], UWM_res[11], UWM_res[12], UWM_res[13], UWM_res[14], UWM_res[15], UWM_res[16] };
            string w_code = new string(weight_chars).Trim();

            char[] unit_chars = new char[3] { UWM_res[17], UWM_res[18], UWM_res[19] };
            string unit_code = new string(unit_chars).Trim();

            bool bOL_OU = false;
            byte isZero = 0;
            byte isOL = 0;
            // A sign slot holding neither + nor - marks an out-of-range frame. L at index 12 sets
            // b_Nweight, H sets b_overcap, and any other character sets neither; in each case the
            // previous weight is kept.
            if (sign_code !="+" && sign_code !="-")
            {
                bOL_OU = true;
                if (UWM_res[12] == 'L')
                    isZero = 1;
                else if (UWM_res[12] == 'H')
                    isOL = 1;
            }
            //lock, Unlock
            UWM_MUTEX_Lock();
            Balance_Info.b_connect = 1;
            if (!bOL_OU)
            {
                Balance_Info.s_gross_net = sign_code + w_code;
            }
            Balance_Info.b_static = 1;
            Balance_Info.b_Nweight = isZero;    // =1,表示零重或欠载
            Balance_Info.b_overcap = isOL;    // =1,表示过载
            Balance_Info.b_coz = 0;            // 不展示零点指示
            Balance_Info.s_unit = unit_code;
            // Net mode comes from the frame: G gives 0, and N or T gives 1. The local tare plays
            // no part.
            Balance_Info.b_net = (UWM_res[0] == 'G') ? (byte)0 : (byte)1;
            UWM_MUTEX_Unlock();
        }

        /// <summary>
        /// 把值置零，只改变显示值无法去皮、除皮
        /// </summary>
        /// <returns></returns>
        private bool func_zero()
        {
            // No reply is awaited, so true only means the port was open. The weight shows "0"
            // until the next parsed frame.
            if (comm.IsOpen)
            {
                string s_cmd = HexToString("1B 5A 0D 0A");
                comm.Write(s_cmd);
            }
            else
                return false;
            UWM_MUTEX_Lock();
            Balance_Info.s_gross_net = "0";
            UWM_MUTEX_Unlock();
            return true;
        }
        /// <summary>
        /// 称台进行去皮操作
        /// </summary>
        /// <returns></returns>
        private bool func_tare()
        {
            // Gross is captured before sending and becomes the tare, and gross then shows "0". The
            // next parsed frame resets b_net and, when it is signed, gross from the scale's reply.
            string wt = Balance_Info.s_gross_net;
            if (comm.IsOpen)
            {
                string s_cmd = HexToString("1B 54 0D 0A");
                comm.Write(s_cmd);
            }
            else
            {
                return false;
            }

            UWM_MUTEX_Lock();
            Balance_Info.s_tare = wt;
            Balance_Info.s_gross_net = "0";
            Balance_Info.b_net = 1;
            UWM_MUTEX_Unlock();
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
                // Nothing is sent to the scale. The b_net 0 set here lasts only until the next
                // parsed frame sets it from the header letter again.
                UWM_MUTEX_Lock();
                Balance_Info.s_tare = "0";
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                Balance_Info.b_net = 0;
                UWM_MUTEX_Unlock();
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
        private void UWMThreadProc()
        {
            // Each pass reopens the port if it is closed, polls, tries each pending request once
            // and sleeps 20 ms.
            while (true)
            {
                //检查秤台与串口通讯的连接状态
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
                // An exception from the poll or a handler ends only this pass, not the thread.
                try
                {
                    //读取称重值
                    getweight();
                    //判断调零命令
                    if (b_cmd_zero)
                    {
                        // Success clears the flag. A failure runs ++CmdCount, and the third
                        // failure since the last request call clears it. An exception thrown
                        // inside a handler skips the counter and the remaining checks for this
                        // pass.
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
                }
                catch (Exception ex)
                {
                    // The port is closed, so the next pass reopens it.
                    Log.WriteLog("UWMThreadProc错误", ex);
                    try
                    {
                        comm.Close();
                    }
                    catch
                    {
                    }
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
        public int UWM_GetWeight(ref UWM_Balance_Info info)
        {
            // info must be an existing instance. Fields are copied into it under the lock, so no
            // half-written update shows. Always returns 1.
            UWM_MUTEX_Lock();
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
            UWM_MUTEX_Unlock();
            return 1;
        }

        public void UWM_Zero()
        {
            // Queues the request for the thread's next pass and restores three tries.
            this.CmdCount = 0;
            b_cmd_zero = true;
        }

        public void UWM_ClearTare()
        {
            this.CmdCount = 0;
            b_cmd_clear = true;
        }

        public void UWM_Tare()
        {
            this.CmdCount = 0;
            b_cmd_tare = true;
        }

        public void UWM_DigitalTare(string weight)
        {
            b_cmd_digital = true;
        }
        /// <summary>
        /// Splits on spaces and reads each token as base 16, appending the character with that code
        /// point: "41 42" gives 65 and 66, so "AB". A token that is not hex makes Convert.ToInt32
        /// throw.
        /// </summary>
        public string HexToString(string hexValues)
        {
            string strValue = "";
            string[] hexValuesSplit = hexValues.Split(' ');
            foreach (String hex in hexValuesSplit)
            {
                // Convert the number expressed in base-16 to an integer.
                int value = Convert.ToInt32(hex, 16);
                // Get the character corresponding to the integral value.
                string stringValue = Char.ConvertFromUtf32(value);

                strValue += stringValue;

            }

            return strValue;
        }


        #endregion
    }
}
