/*
 * Polls a serial-port scale from a background thread, stores each reply line in a shared
 * R2000_Balance_Info, and forwards zero, tare and clear-tare requests to the scale.
 * WaitCmdResponse reads whole lines and parses them itself, so getweight only sends the poll and
 * records timeouts. R2000_Zero, R2000_Tare and R2000_ClearTare just set flags, which
 * R2000ThreadProc handles after its next poll with up to three attempts counted by CmdCount. A
 * spin lock on enter_timer_flag guards every write to the shared state and the copy taken by
 * R2000_GetWeight.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Configuration;
using IxteTix;
namespace IOServers.Scaletools
{
    /// <summary>
    /// The unit starts as g, so callers see a unit before the first accepted line.
    /// </summary>
    public class R2000_Balance_Info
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
        public R2000_Balance_Info()
        {
            s_gross_net = "0";
            s_tare = "0";
            s_zero = "0";
            s_unit = "g";
        }
    }
    public class R2000Scale : IDisposable
    {
        public configs _cfg = null;
        const char CR = '\r';                     // 0x0D 字节结尾符
        const char LF = '\n';                     // 0x0A 字节结尾符
        /// <summary>
        /// Shared with callers of R2000_GetWeight; every write and the copy-out happen inside the
        /// spin lock.
        /// </summary>
        private R2000_Balance_Info Balance_Info = new R2000_Balance_Info();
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
        public R2000Scale(configs cfg)
        {
            _cfg = cfg;
            // The port is opened before the thread starts; if this fails, each thread pass tries
            // Open again.
            R2000_CommOpen();
            pThread = new Thread(new ThreadStart(R2000ThreadProc));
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
        ~R2000Scale()
        {
            Dispose(false);
        }

        #region 与秤通讯程序模块
        /// <summary>
        /// 打开与秤的通讯串口
        /// 设置通讯参数
        /// </summary>
        private void R2000_CommOpen()
        {
            try
            {
                // Uses 9600 baud, no parity, one stop bit and DataBits left at 8. The success line
                // is logged only when Open did not throw.
                comm.PortName = _cfg.server;
                comm.BaudRate = 9600;
                comm.StopBits = System.IO.Ports.StopBits.One;
                comm.Parity = System.IO.Ports.Parity.None;
                comm.WriteBufferSize = 100;
                comm.Open();
                Log.WriteLog("Conn R2000 Success");
            }
            catch (System.Exception ex)
            {
                Log.WriteLog("连接秤失败", ex);                
            }
        }
        private int R2000_MUTEX_Lock()
        {
            // Only the caller whose Exchange returns 0 gets in; the rest sleep 5 ms and retry.
            // Calling it twice without unlocking spins forever.
            while (Interlocked.Exchange(ref enter_timer_flag, 1) != 0)
                Thread.Sleep(5);
            return 0;
        }
        private int R2000_MUTEX_Unlock()
        {
            return Interlocked.Exchange(ref enter_timer_flag, 0);
        }
        private void R2000_Timeout()
        {
            R2000_MUTEX_Lock();
            // Only b_connect changes; the last reading stays.
            Balance_Info.b_connect = 0;
            R2000_MUTEX_Unlock();
        }
        /// <summary>
        /// 读取秤的应答数据并更新重量
        /// </summary>
        /// <param name="Timeout">读取过程中的超时</param>
        /// <returns>返回0: 读取超时
        /// 否则返回读到的字符个数</returns>
        private int WaitCmdResponse(int Timeout)
        {
            int nTimes = 0;             // 内循环次数
            int nOffset = 0;            // 字符个数
            int isReady = 0;
            do
            {
                if (nTimes > Timeout)  // 读取通讯过程超时结束
                    return 0;
                // Each idle check costs 10 ms, and a closed port counts as idle. With Timeout 20
                // the loop gives up after 21 of them, about 210 ms.
                if (!comm.IsOpen || comm.IsOpen && comm.BytesToRead == 0)
                {
                    nTimes++;          //读取串口超时，累加内循环次数继续读取
                    Thread.Sleep(10);
                }
                else
                {
                    // ReadTimeout is never set, so ReadLine keeps SerialPort's infinite default
                    // and blocks until a newline arrives; the counter limits only the wait for the
                    // first byte. The newline is not part of line.
                    string line = comm.ReadLine();
                    //读取串口缓存串计算长度

                    nOffset = line.Length;
                    // Shorter lines are skipped and the loop reads on; 23 is the least length that
                    // keeps Substring(11, 12) in range. A 25-character line gives gross from
                    // characters 0–10, untrimmed, and unit from 11–22, trimmed.
                    if (line.Length>=23)
                    {

                        R2000_MUTEX_Lock();
                        Balance_Info.b_connect = 1;
                        Balance_Info.s_gross_net = line.Substring(0, 11);
                        // Every accepted line counts as stable, with no overload or underload.
                        Balance_Info.b_static = 1;    
                        Balance_Info.b_Nweight = 0;    
                        Balance_Info.b_overcap = 0;    
                        Balance_Info.b_coz = 0;    
                        Balance_Info.s_unit = line.Substring(11, 12).Trim();
                        // Net mode follows the locally stored tare: anything but "0" counts as
                        // net.
                        Balance_Info.b_net = (Balance_Info.s_tare=="0") ? (byte)0 : (byte)1;    
                        R2000_MUTEX_Unlock();
                        break;
                    }
                }
            } while (true);       //终止循环条件：成功读到完整数据行/读取串口超时
            // A short line read before a timeout still ends in 0, so only an accepted line gives a
            // nonzero length.
            return nOffset;       //返回结果：实际读到的字符个数
        }
        /// <summary>
        /// 发送获取重量数据命令
        /// </summary>
        private bool getweight()
        {
            // A 0 result marks the scale disconnected, including when the port is closed and
            // nothing was sent.
            if (comm.IsOpen)
            {
                comm.DiscardInBuffer();
                comm.Write("P\r\n");
            }

            if (WaitCmdResponse(20) == 0)
            {
                R2000_Timeout();
                return false;
            }
            return true;
           
        }

        /// <summary>
        /// 称台进行去皮操作
        /// </summary>
        /// <returns></returns>
        private bool func_tare()
        {
            // Read on every call; only the value Y turns on logging of a failed tare.
            string logFlag = System.Configuration.ConfigurationManager.AppSettings["tare_log"] == null ? "" : System.Configuration.ConfigurationManager.AppSettings["tare_log"].ToString();

            try
            {

                // The gross reading from before the command becomes the tare, and gross shows "0"
                // until the next accepted line.
                string wt=Balance_Info.s_gross_net;
                if (comm.IsOpen)
                    comm.Write("T\r\n");
                else
                    return false;
                R2000_MUTEX_Lock();
                Balance_Info.s_tare = wt;
                Balance_Info.s_gross_net = "0";
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                Balance_Info.b_net = 1;
                R2000_MUTEX_Unlock();
                return true;
            }

            catch (System.Exception ex)
            {
                if(logFlag=="Y")
                {
                    IxteTix.Logs.WriteLog("去皮失败:", ex);
                }
                return false;
            }
        }

        /// <summary>
        /// 清除tare
        /// </summary>
        /// <returns></returns>
        private bool func_clear()
        {
            try
            {
                // A write exception returns false, so the thread counts a failure and retries on a
                // later pass.
                if (comm.IsOpen)
                    comm.Write("0T\r\n");
                else
                    return false;
                R2000_MUTEX_Lock();
                Balance_Info.s_tare = "0";
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                Balance_Info.b_net = 0;
                R2000_MUTEX_Unlock();
                return true;
            }
            catch (System.Exception ex)
            {
                return false;
            }
        }

        #endregion 与秤通讯程序模块

        private bool func_zero()
        {
            try
            {
                // Tare and b_net are left alone, so a net reading stays net after zeroing.
                if (comm.IsOpen)
                    comm.Write("Z\r\n");
                else
                    return false;
                R2000_MUTEX_Lock();
                Balance_Info.s_gross_net = "0";
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;                
                R2000_MUTEX_Unlock();
                return true;
            }
            catch (System.Exception ex)
            {                
                return false;
            }
        }
        /// <summary>
        /// 通讯过程线程
        /// </summary>
        private void R2000ThreadProc()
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
                        // Errors are ignored here; the poll that follows then times out and clears
                        // b_connect.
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
                    // Success clears the flag. A failure runs ++CmdCount, and the third failure
                    // since the last request call clears it. Two failing requests in one pass each
                    // add one.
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
        public int R2000_GetWeight(ref R2000_Balance_Info info)
        {
            // info must be an existing instance. Fields are copied into it under the lock, so no
            // half-written update shows. Always returns 1.
            R2000_MUTEX_Lock();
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
            R2000_MUTEX_Unlock();
            return 1;
        }

        public void R2000_Zero()
        {
            // Queues the request for the thread's next pass and restores three tries.
            this.CmdCount = 0;
            b_cmd_zero = true;
        }

        public void R2000_ClearTare()
        {
            this.CmdCount = 0;
            b_cmd_clear = true;
        }

        public void R2000_Tare()
        {
            this.CmdCount = 0;
            b_cmd_tare = true;
        }

        public void R2000_DigitalTare(string weight)
        {
            this.CmdCount = 0;
            b_cmd_digital = true;
        }

        #endregion
    }
}
