/*
 * Reads weight frames that a scale sends over a serial port and keeps the latest reading for other
 * threads. The constructor opens the port and starts a background thread. Every 20 ms that thread
 * reopens the port if needed, discards stale input, waits for one frame and stores the decoded
 * value in Balance_Info. Callers read that state through KeJie_GetWeight, and both sides use the
 * same spin lock on enter_timer_flag. Nothing is ever written to the port; the class only listens.
 */
using System;
using System.IO.Ports;
using System.Threading;


namespace IOServers.Scaletools
{
    public class KeJieScale :  IDisposable
    {
        public configs _cfg;
        /// <summary>
        /// A frame starts with SC and ends with END_CHAR. WaitCmdResponse tests END_CHAR for the
        /// end.
        /// </summary>
        private const char SC = '.';
        private const char END_CHAR = '=';
        private const int BUFFER_SIZE = 8;
        /// <summary>
        /// Holds the current frame. getweight clears it before each read, so slots the frame
        /// doesn't reach stay '\0'.
        /// </summary>
        private char[] SICS_res = new char[BUFFER_SIZE];
        /// <summary>
        /// Latest reading: the worker thread writes it and KeJie_GetWeight copies it out, both
        /// under the spin lock.
        /// </summary>
        private t_Balance_Info Balance_Info = new t_Balance_Info();
        /// <summary>
        /// Spin-lock word: 0 means free, 1 means held.
        /// </summary>
        private int enter_timer_flag = 0;
        private Thread pThread = null;
        private bool disposed = false;
        private SerialPort comm = new SerialPort();
        /// <summary>
        /// The port is opened before the thread starts. If that open fails, the error is logged and
        /// the worker tries again on every pass.
        /// </summary>
        public KeJieScale(configs cfg)
        {
            _cfg = cfg;
            KeJie_CommOpen();
            pThread = new Thread(KeJieThreadProc);
            pThread.Priority = System.Threading.ThreadPriority.AboveNormal;
            pThread.IsBackground = true;
            pThread.Start();
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing true it aborts the worker thread before closing the port, so the loop
        /// stops touching comm. From the finalizer only the flag is set. A second call does
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (pThread != null)
                        pThread.Abort();
                    //释放comm对象的由托管代码申请的非托管资源！且释放comm对象本身由托管代码申请的非托管资源
                    if (comm != null && comm.IsOpen)
                    {
                        comm.Close();
                    }
                }
                disposed = true;
            }
        }
        ~KeJieScale()
        {
            Dispose(false);
        }
        /// <summary>
        /// Fixed at 9600 baud, one stop bit and no parity, with the port name from _cfg.server. A
        /// failed open is logged instead of thrown, so construction still succeeds.
        /// </summary>
        private void KeJie_CommOpen()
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
            catch(Exception exp)
            {
                Log.WriteLog("连接秤失败", exp);
            }
            
        }
        private int SICS_MUTEX_Lock()
        {
            // Exchange writes 1 and returns the old value. A returned 1 means another thread holds
            // the lock, so this one sleeps 5 ms and tries again. The lock is not reentrant: taking
            // it twice on one thread never returns.
            while (Interlocked.Exchange(ref enter_timer_flag, 1) != 0)
                System.Threading.Thread.Sleep(5);
            return 0;
        }
        private int SICS_MUTEX_Unlock()
        {
            return Interlocked.Exchange(ref enter_timer_flag, 0);
        }
        private void SICS_Timeout()
        {
            SICS_MUTEX_Lock();
            Balance_Info.b_connect = 0;
            SICS_MUTEX_Unlock();
        }
        /// <summary>
        /// Each idle pass (port closed or no bytes waiting) sleeps 10 ms and counts toward Timeout,
        /// so 20 gives up after about 210 ms of silence and returns 0. Bytes read do not count.
        /// Characters before StartChar are dropped. From StartChar on, each character is stored
        /// until END_CHAR or a full 8-slot buffer, and the stored count is returned.
        /// </summary>
        private int WaitCmdResponse(int Timeout, char StartChar)
        {
            int i = 0;
            int n = 0;
            int bstart = 0;
            while (true)
            {
                if (i > Timeout) return 0;
                if ((!comm.IsOpen) || (comm.IsOpen && (comm.BytesToRead == 0)))
                {
                    i++;
                    System.Threading.Thread.Sleep(10);
                    continue;
                }
                char tmp = (char)comm.ReadChar();
                if ((bstart == 0) && (tmp == StartChar))
                    bstart = 1;
                if (bstart == 1)
                {
                    SICS_res[n++] = tmp;
                    if (tmp == END_CHAR || n >= BUFFER_SIZE)
                    {
                        break;
                    }
                }
            }
            return n;
        }
        //获取重量
        private bool getweight()
        {
            Array.Clear(SICS_res, 0, SICS_res.Length);
            if (comm.IsOpen)
            {
                // Drops bytes that arrived earlier, so the frame read next is a fresh one.
                comm.DiscardInBuffer();
            }
            //等待应答
            if (WaitCmdResponse(20, SC) == 0)
            {
                SICS_Timeout();
                return false;
            }
            if (SICS_res[0] != SC)  return false;
            if (SICS_res.Length < 3) return false;
            // The copy uses the whole 8-slot buffer, not the count received. It takes slots 1 to
            // 6, skipping the start mark and the last slot, and reverses them. For example,
            // '.','4','3','.','2','1','0','=' yields "012.34".
            char[] temp = new char[SICS_res.Length-2];
            
            
            for (int i = 1; i < SICS_res.Length - 1; i++)
            {
                temp[i-1]=SICS_res[i];
            }
            Array.Reverse(temp);
            string ret = new string(temp);
            // The frame carries no status, tare or unit, so those fields are reset to fixed values
            // on every read. b_net and s_zero keep whatever they held.
            SICS_MUTEX_Lock();
            Balance_Info.b_connect = 1;
            Balance_Info.b_static = 0;
            Balance_Info.b_Nweight = 0;
            Balance_Info.b_coz = 0;
            Balance_Info.b_overcap = 0;
            Balance_Info.s_gross_net =ret;
            Balance_Info.s_tare = "0";
            Balance_Info.s_unit = "";
            SICS_MUTEX_Unlock();
            return true;
        }
        private void KeJieThreadProc()
        {
            while (true)
            {
                // A timeout only sets b_connect to 0 and leaves the port open. Only an exception
                // closes it.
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
                    getweight();
                }
                catch (Exception ex)
                {
                    // The port is closed, so the next pass reopens it.
                    Log.WriteLog("KeJieThreadProc错误", ex);
                    try
                    {
                        comm.Close();
                    }
                    catch
                    {
                    }
                }
                System.Threading.Thread.Sleep(20);
            }
        }
        /// <summary>
        /// Copies each field under the lock, so the caller never sees half of one update. It
        /// returns 1 in every case, so connection state must be read from b_connect.
        /// </summary>
        public int KeJie_GetWeight(ref t_Balance_Info info)
        {
           
            SICS_MUTEX_Lock();
            info.b_connect = Balance_Info.b_connect;
            info.b_static = Balance_Info.b_static;
            info.b_overcap = Balance_Info.b_overcap;
            info.b_Nweight = Balance_Info.b_Nweight;
            info.b_coz = Balance_Info.b_coz;
            info.b_net = Balance_Info.b_net;
            info.s_gross_net =Balance_Info.s_gross_net;
            info.s_tare = Balance_Info.s_tare;
            info.s_zero = Balance_Info.s_zero;
            info.s_unit = Balance_Info.s_unit;
            SICS_MUTEX_Unlock();

            return 1;
        }
    }
}
