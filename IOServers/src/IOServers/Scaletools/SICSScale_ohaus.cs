/*
 * Drives a balance over a serial port with text commands ending in CR LF and keeps its latest
 * weight and status for other threads. A background thread started by the constructor loops every
 * 20 ms. On each pass it reopens the port if needed, polls the weight, then runs each command
 * whose b_cmd_ flag is set, in a fixed order. Each command writes one line and parses the
 * LF-terminated reply into Balance_Info. The public setters only store parameters and raise those
 * flags; SICS_ClearTare and SICS_Tare also wait for the worker. Balance_Info is shared under a
 * spin lock and read out through SICS_GetWeight.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Configuration;

namespace IOServers.Scaletools
{
    public class SICSScale_ohaus : IDisposable
    {
        public configs _cfg;
        private const char CR = '\r';
        private const char LF = '\n';
        /// <summary>
        /// WaitCmdResponse cuts replies off at 128 characters.
        /// </summary>
        private const int BUFFER_SIZE = 128;
        private char[] SICS_cmd = new char[BUFFER_SIZE];
        /// <summary>
        /// Receives one reply. Each command clears it first, so slots past the reply stay '\0'.
        /// </summary>
        private char[] SICS_res = new char[BUFFER_SIZE];
        private t_Balance_Info Balance_Info = new t_Balance_Info();
        /// <summary>
        /// Set true when func_start gets an 'S' reply and false when func_stop does. While it is
        /// true, getweight sends no SI poll and only reads what the balance already sends.
        /// </summary>
        private bool StartFlag = false;
        /// <summary>
        /// One retry counter shared by every pending command. Each public setter resets it to 0 and
        /// each failed attempt raises it. A command is dropped on success or once the shared count
        /// reaches 3, so failures of one command use up the tries of the others.
        /// </summary>
        private int CmdCount = 0;

        /// <summary>
        /// Pending-command flags. The public methods set them; the worker loop clears each one
        /// after success or once CmdCount reaches 3.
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
        /// Parameters for func_set and func_digital. SICS_SetWeight and SICS_DigitalTare both write
        /// SetWeight1 and SetUnit, so the later call decides what either command sends.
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
        /// Spin-lock word guarding Balance_Info: 0 means free, 1 means held.
        /// </summary>
        private int enter_timer_flag = 0;

        private Thread pThread = null;
        private bool disposed = false;

        private SerialPort comm = new SerialPort();

        /// <summary>
        /// If the first open fails, it is only logged, and the worker retries the open on every
        /// pass.
        /// </summary>
        public SICSScale_ohaus(configs cfg)
        {
            _cfg = cfg;
            SICS_CommOpen();
            pThread = new Thread(SICSThreadProc);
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
        /// With disposing true it aborts the worker before closing the port. The finalizer path
        /// only sets the flag, and repeat calls do nothing.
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
        ~SICSScale_ohaus()
        {
            Dispose(false);
        }
        /// <summary>
        /// Fixed at 9600 baud, one stop bit and no parity, with the name from _cfg.server. An open
        /// failure is logged instead of thrown.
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
            catch (Exception exp)
            {
                Log.WriteLog("连接秤失败", exp);
            }

        }
        /// <summary>
        /// Spins on Interlocked.Exchange, sleeping 5 ms between tries, until it changes the word
        /// from 0 to 1. It is not reentrant, so no code may take it while already holding it.
        /// </summary>
        private int SICS_MUTEX_Lock()
        {
            while (Interlocked.Exchange(ref enter_timer_flag, 1) != 0)
                System.Threading.Thread.Sleep(5);
            return 0;
        }
        private int SICS_MUTEX_Unlock()
        {
            return Interlocked.Exchange(ref enter_timer_flag, 0);
        }
        /// <summary>
        /// Any command whose reply times out marks the balance as disconnected. A later good reply
        /// sets b_connect back to 1.
        /// </summary>
        private void SICS_Timeout()
        {
            SICS_MUTEX_Lock();
            Balance_Info.b_connect = 0;
            SICS_MUTEX_Unlock();
        }
        /// <summary>
        /// Each idle pass (port closed or nothing to read) sleeps 10 ms and counts, so Timeout t
        /// waits about (t + 1) × 10 ms of silence: 20 gives about 210 ms and 100 about 1 s.
        /// Incoming bytes do not count. Bytes before StartChar are skipped. From there every byte
        /// is stored until LF or 128 bytes, and that count is returned, with 0 meaning timeout.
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
                    if (tmp == LF || n >= BUFFER_SIZE)
                    {
                        break;
                    }
                }
            }
            return n;
        }

        /// <summary>
        /// Skips spaces from offset, then copies up to the next space, CR or n - 2. It leaves
        /// offset on the space or CR that ends the value. With "S S     12.34 g\r\n" and offset 3
        /// it returns "12.34".
        /// </summary>
        private string GetGrossOrNet(ref int len, ref int offset, ref int n)
        {
            string rev = "";
            while (SICS_res[offset] == ' ')
            {
                offset++;
            }
            while ((SICS_res[offset] != ' ') && (SICS_res[offset] != CR) && (offset < n - 2))
            {
                rev += (SICS_res[offset].ToString());
                len++;
                offset++;
            }
            return rev;

        }
        /// <summary>
        /// Copies from offset up to CR, keeping any spaces inside. With the reply from the
        /// GetGrossOrNet example and offset moved one past the value's end, it returns "g".
        /// </summary>
        private string GetUnit(ref int len, ref int offset, ref int n)
        {
            string rev = "";
            while ((SICS_res[offset] != CR) && (offset < n - 2))
            {
                rev += (SICS_res[offset].ToString());
                len++;
                offset++;
            }
            return rev;
        }


        //获取重量
        private bool getweight()
        {
            int i = 0;
            int offset = 0;//距离s开始偏移
            int num = 0;
            Array.Clear(SICS_res, 0, SICS_res.Length);
            if (!StartFlag)
            {
                if (comm.IsOpen)
                {
                    comm.DiscardInBuffer();
                    comm.Write("SI" + "\r\n");
                  
                }
            }
            //等待应答
            if (WaitCmdResponse(20, 'S') == 0)
            {
                SICS_Timeout();
                return false;
            }
            if (SICS_res[0] != 'S') return false;
            switch (SICS_res[2])
            {
                case 'S':
                    SICS_MUTEX_Lock();
                    Balance_Info.b_connect = 1;
                    Balance_Info.b_static = 1;
                    Balance_Info.b_Nweight = 0;
                    Balance_Info.b_overcap = 0;
                    //解析
                    offset = 3;
                    i = 0;
                    // Passing the buffer length instead of the reply count means the scan ends at
                    // the space or CR inside the reply.
                    num = SICS_res.Length;
                    Balance_Info.s_gross_net = GetGrossOrNet(ref i, ref offset, ref num);
                    i = 0;
                    // Steps over the one space that ended the value, so the unit starts at the
                    // next character.
                    offset++;
                    Balance_Info.s_unit = GetUnit(ref i, ref offset, ref num);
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
                    //解析
                    offset = 3;
                    i = 0;
                    num = SICS_res.Length;
                    Balance_Info.s_gross_net = GetGrossOrNet(ref i, ref offset, ref num);
                    i = 0;
                    offset++;
                    Balance_Info.s_unit = GetUnit(ref i, ref offset, ref num);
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

        //启动
        private bool func_start()
        {
            // Sends SIR, so the balance repeats its weight, and waits up to about 500 ms. After any
            // reply starting with 'S', getweight stops sending SI.
            int i = 0;
            int offset = 0;//距离s开始偏移
            int num = 0;

            Array.Clear(SICS_res, 0, SICS_res.Length);
            if (comm.IsOpen)
                comm.Write("SIR" + "\r\n");
            //等待应答
            if (WaitCmdResponse(50, 'S') == 0)
            {
                SICS_Timeout();
                return false;
            }
            if (SICS_res[0] != 'S') return false;
            // Continuous mode is switched on for any reply starting with 'S', including status
            // characters that the switch below leaves unhandled.
            StartFlag = true;
            switch (SICS_res[2])
            {
                case 'S':
                    SICS_MUTEX_Lock();
                    Balance_Info.b_connect = 1;
                    Balance_Info.b_static = 1;
                    Balance_Info.b_Nweight = 0;
                    Balance_Info.b_overcap = 0;
                    //解析
                    offset = 3;
                    i = 0;
                    num = SICS_res.Length;
                    Balance_Info.s_gross_net = GetGrossOrNet(ref i, ref offset, ref num);
                    i = 0;
                    offset++;
                    Balance_Info.s_unit = GetUnit(ref i, ref offset, ref num);
                    SICS_MUTEX_Unlock();
                    break;
                case 'D':
                    SICS_MUTEX_Lock();
                    Balance_Info.b_connect = 1;
                    Balance_Info.b_static = 0;
                    Balance_Info.b_Nweight = 0;
                    Balance_Info.b_overcap = 0;
                    //解析
                    offset = 3;
                    i = 0;
                    num = SICS_res.Length;
                    Balance_Info.s_gross_net = GetGrossOrNet(ref i, ref offset, ref num);
                    i = 0;
                    offset++;
                    Balance_Info.s_unit = GetUnit(ref i, ref offset, ref num);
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
        //调零
        private bool func_zero()
        {
            Array.Clear(SICS_res, 0, SICS_res.Length);
            if (comm.IsOpen)
                comm.Write("Z" + "\r\n");
            //等待应答
            if (WaitCmdResponse(20, 'Z') == 0)
            {
                SICS_Timeout();
                return false;
            }
            if ((SICS_res[0] == 'Z') && (SICS_res[2] == 'A'))
                return true;
            return false;
        }
        //获取皮重和净重
        private bool func_GetZero()
        {
            int i = 0;
            int offset = 0;//距离s开始偏移
            int num = 0;
            Array.Clear(SICS_res, 0, SICS_res.Length);
            if (comm.IsOpen)
                comm.Write("ZA" + "\r\n");
            //等待应答
            if (WaitCmdResponse(20, 'Z') == 0)
            {
                SICS_Timeout();
                return false;
            }
            if ((SICS_res[0] == 'Z') && (SICS_res[1] == 'A') && (SICS_res[3] == 'A'))
            {
                SICS_MUTEX_Lock();                
                //解析
                offset = 4;
                i = 0;
                num = SICS_res.Length;
                Balance_Info.s_zero = GetGrossOrNet(ref i, ref offset, ref num);               
                SICS_MUTEX_Unlock();
                return true;
            }
            return false;
        }
        //设置皮重(me:kg,g)
        private bool func_SetZero(string zero,string unit)
        {
            Array.Clear(SICS_res, 0, SICS_res.Length);
            if (comm.IsOpen)
                comm.Write("ZA "+zero+" "+unit+"\r\n");
            //等待应答
            if (WaitCmdResponse(100, 'Z') == 0)
            {
                SICS_Timeout();
                return false;
            }
            if ((SICS_res[0] == 'Z') && (SICS_res[1] == 'A') && (SICS_res[3] == 'A'))
            {                
                return true;
            }
            return false;
        }
        //停止
        private bool func_stop()
        {
            int i = 0;
            int offset = 0;//距离s开始偏移
            int num = 0;

            Array.Clear(SICS_res, 0, SICS_res.Length);
            if (comm.IsOpen)
                comm.Write("SIU" + "\r\n");
            //等待应答
            if (WaitCmdResponse(10, 'S') == 0)
            {
                SICS_Timeout();
                return false;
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
                    //解析
                    offset = 3;
                    i = 0;
                    num = SICS_res.Length;
                    Balance_Info.s_gross_net = GetGrossOrNet(ref i, ref offset, ref num);
                    i = 0;
                    offset++;
                    Balance_Info.s_unit = GetUnit(ref i, ref offset, ref num);
                    SICS_MUTEX_Unlock();
                    break;
                case 'D':
                    SICS_MUTEX_Lock();
                    Balance_Info.b_connect = 1;
                    Balance_Info.b_static = 0;
                    Balance_Info.b_Nweight = 0;
                    Balance_Info.b_overcap = 0;
                    //解析
                    offset = 3;
                    i = 0;
                    num = SICS_res.Length;
                    Balance_Info.s_gross_net = GetGrossOrNet(ref i, ref offset, ref num);
                    i = 0;
                    offset++;
                    Balance_Info.s_unit = GetUnit(ref i, ref offset, ref num);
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
        //复位
        private bool func_reset()
        {
            Array.Clear(SICS_res, 0, SICS_res.Length);
            if (comm.IsOpen)
                comm.Write("@" + "\r\n");
            //等待应答
            if (WaitCmdResponse(10, 'I') == 0)
            {
                SICS_Timeout();
                return false;
            }
            if ((SICS_res[0] == 'I') && (SICS_res[3] == 'A'))
            {
                SICS_MUTEX_Lock();
                Balance_Info.b_connect = 1;
                SICS_MUTEX_Unlock();
                return true;
            }
            return false;
        }

        //去皮
        private bool func_tare()
        {
            string tare_log = ConfigurationManager.AppSettings["tare_log"] == null ? "" : ConfigurationManager.AppSettings["tare_log"].ToString();
            try
            {
                Array.Clear(SICS_res, 0, SICS_res.Length);
                string grossBeforeTare = Balance_Info.s_gross_net;
                if (comm.IsOpen)
                    comm.Write("T" + "\r\n");
                string tare = (double.Parse(Balance_Info.s_tare) + double.Parse(grossBeforeTare)).ToString();
                SICS_MUTEX_Lock();
                Balance_Info.s_gross_net = "0";
                Balance_Info.s_tare = tare;
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                Balance_Info.b_net = 1;
                SICS_MUTEX_Unlock();
                return true;
            }
            catch (Exception exp)
            {
                if (tare_log == "Y")
                {
                    IxteTix.Logs.WriteLog("ohaus去皮失败:", exp);
                }
                return false;
            }
        }
        //ClearTare
        private bool func_clear()
        {
            int i = 0;
            int offset = 0;//距离s开始偏移
            int num = 0;
            Array.Clear(SICS_res, 0, SICS_res.Length);
            if (comm.IsOpen)
                comm.Write("TAC" + "\r\n");
            //等待应答
            if (WaitCmdResponse(50, 'T') == 0)
            {
                SICS_Timeout();
                return false;
            }
            if ((SICS_res[0] == 'T') && (SICS_res[1] == 'A') && (SICS_res[2] == 'C')
                && (SICS_res[4] == 'A'))
            {
                SICS_MUTEX_Lock();
                //解析
                offset = 5;
                i = 0;
                num = SICS_res.Length;
                Balance_Info.s_gross_net = GetGrossOrNet(ref i, ref offset, ref num);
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
        //设置秤单位
        private bool func_unit(string unit)
        {
            Array.Clear(SICS_res, 0, SICS_res.Length);
            if (comm.IsOpen)
            {
                if (unit == "g")
                    comm.Write("M21 0 0" + "\r\n");
                else
                    comm.Write("M21 0 1" + "\r\n");
            }
            //等待应答
            if (WaitCmdResponse(100, 'M') == 0)
            {
                SICS_Timeout();
                return false;
            }
            if ((SICS_res[0] == 'M') && (SICS_res[1] == '2') && (SICS_res[2] == '1') && (SICS_res[4] == 'A'))
                return true;
            return false;
        }

        //设置称重参数
        private bool func_set()
        {
            Array.Clear(SICS_res, 0, SICS_res.Length);
            if (comm.IsOpen)
            {
                comm.DiscardInBuffer();
                comm.Write("WMCF 2 " + SetWeight1.ToString() + " " + SetUnit + " " + SetWeight2.ToString() + " " + SetUnit + " " + SetWeight3.ToString() + " " + SetUnit + "\r\n");

            }
            //等待应答
            if (WaitCmdResponse(100, 'W') == 0)
            {
                SICS_Timeout();
                return false;
            }
            if ((SICS_res[0] == 'W') && (SICS_res[1] == 'M') && (SICS_res[2] == 'C') && (SICS_res[3] == 'F') && (SICS_res[5] == 'A'))
                return true;
            return false;
        }
        /// <summary>
        /// Sends TA with the given value and unit, for example "TA 1.5 g", and waits up to about 2
        /// s. On a "TA A value" reply it stores the value read from offset 4 as s_tare and sets
        /// b_net.
        /// </summary>
        private bool func_digital(string tare, string unit)
        {
            int i = 0;
            int offset = 0;//距离s开始偏移
            int num = 0;
            Array.Clear(SICS_res, 0, SICS_res.Length);
            if (comm.IsOpen)
            {
                comm.DiscardInBuffer();
                comm.Write("TA " + tare + " " + unit + "\r\n");

            }
            //等待应答
            if (WaitCmdResponse(200, 'T') == 0)
            {
                SICS_Timeout();
                return false;
            }
            if ((SICS_res[0] == 'T') && (SICS_res[1] == 'A') && (SICS_res[3] == 'A'))
            {
                SICS_MUTEX_Lock();
                //解析
                offset = 4;
                i = 0;
                num = SICS_res.Length;
                Balance_Info.s_tare = GetGrossOrNet(ref i, ref offset, ref num);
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
        /// <summary>
        /// Uses the value and unit that SICS_DigitalTare stored.
        /// </summary>
        private bool func_digital()
        {
            return func_digital(SetWeight1.ToString(), SetUnit);
        }
        /// <summary>
        /// Each pass polls the weight first and ignores the result. It then handles pending
        /// commands in the order start, stop, zero, tare, clear, reset, unit, set, digital, so
        /// flags set together run in that order within one pass.
        /// </summary>
        private void SICSThreadProc()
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
                    {
                    }
                }
                // An exception leaves every b_cmd_ flag set, so interrupted commands are tried
                // again once the port reopens.
                try
                {
                    getweight();
                    if (b_cmd_Start)
                    {
                        if (func_start() || (++CmdCount >= 3))
                            b_cmd_Start = false;
                    }
                    if (b_cmd_Stop)
                    {
                        if (func_stop() || (++CmdCount >= 3))
                            b_cmd_Stop = false;
                    }
                    if (b_cmd_zero)
                    {
                        // func_GetZero runs even when zeroing is dropped after the counted
                        // failures, so s_zero is read back either way.
                        if (func_zero() || (++CmdCount >= 3))
                        {
                            func_GetZero();
                            b_cmd_zero = false;
                        }
                    }
                    if (b_cmd_tare)
                    {
                        if (func_tare() || (++CmdCount >= 3))
                            b_cmd_tare = false;
                    }
                    if (b_cmd_clear)
                    {
                        if (func_clear() || (++CmdCount >= 3))
                            b_cmd_clear = false;
                    }
                    if (b_cmd_reset)
                    {
                        if (func_reset() || (++CmdCount >= 3))
                            b_cmd_reset = false;
                    }
                    if (b_cmd_unit)
                    {
                        if (func_unit(SetUnit) || (++CmdCount >= 3))
                            b_cmd_unit = false;
                    }
                    if (b_cmd_set)
                    {
                        if (func_set() || (++CmdCount >= 3))
                            b_cmd_set = false;
                    }
                    if (b_cmd_digital)
                    {
                        if (func_digital() || (++CmdCount >= 3))
                            b_cmd_digital = false;
                    }
                }
                catch (Exception ex)
                {
                    // The port is closed, so the next pass reopens it.
                    Log.WriteLog("SICSThreadProc错误", ex);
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

        #region 接口函数

        /// <summary>
        /// Copies every field under the lock, giving a consistent snapshot. It returns 1 in every
        /// case, so connection state comes only from b_connect.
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

            return 1;
        }
        //清零
        public void SICS_Zero()
        {
            // Only queues the request and returns at once; the worker does the zeroing on its next
            // pass.
            CmdCount = 0;
            b_cmd_zero = true;
        }
        //ClearTare
        public void SICS_ClearTare()
        {

            // Blocks the caller, polling every 50 ms, until the worker clears the flag after
            // success or once CmdCount reaches 3. There is no other time limit.
            CmdCount = 0;
            b_cmd_clear = true;
            while (b_cmd_clear)
                System.Threading.Thread.Sleep(50);
        }
        //去皮
        public void SICS_Tare()
        {
            CmdCount = 0;
            b_cmd_tare = true;
            //ohaus TL-8A秤自动去皮会有不成功情况       故在此处理
            string tare_log = ConfigurationManager.AppSettings["tare_log"] == null ? "" : ConfigurationManager.AppSettings["tare_log"].ToString();
            if (tare_log == "Y")
            {
                IxteTix.Logs.WriteLog("当前去皮状态:", b_cmd_tare.ToString());
                IxteTix.Logs.WriteLog("当前去皮次数:", CmdCount.ToString());
            }
            // Waits at most three 50 ms polls, about 150 ms, and returns whether or not the tare
            // finished. The logged values are read before this wait, right after the reset.
            int num = 0;
            while (b_cmd_tare && (num < 3))
            {
                System.Threading.Thread.Sleep(50);
                num++;
            }
        }
        //启动
        public void SICS_Start()
        {
            // Queues SIR. Once it gets an 'S' reply, getweight stops sending SI and only listens.
            CmdCount = 0;
            b_cmd_Start = true;
        }
        //停止
        public void SICS_Stop()
        {
            // Queues SIU, which ends continuous mode.
            CmdCount = 0;
            b_cmd_Stop = true;
        }
        //复位
        public void SICS_reset()
        {
            // Queues @.
            CmdCount = 0;
            b_cmd_reset = true;
        }

        public void SICS_SetUnit(string unit)
        {
            // Only "g" or "kg" is accepted, and only when it differs from the unit last read. So
            // "kg" while s_unit is "g" queues a change, while "lb" or "g" is ignored.
            if (((unit == "g") || (unit == "kg")) && (unit != Balance_Info.s_unit))
            {
                CmdCount = 0;
                SetUnit = unit;
                b_cmd_unit = true;
            }
        }
        //设置称重(上，下限)
        public void SICS_SetWeight(float weight1, float weight2, float weight3, string unit)
        {
            // Stores three weights and a unit for func_set. A second call before the worker runs
            // replaces the values of the first.
            CmdCount = 0;
            SetWeight1 = weight1;
            SetWeight2 = weight2;
            SetWeight3 = weight3;
            SetUnit = unit;
            b_cmd_set = true;
        }
        /// <summary>
        /// Only stores the six values in the Weight fields. It raises no flag and writes nothing to
        /// the port.
        /// </summary>
        public void SetAnalogParam(float target, float max, float min, float speed1, float speed2, float speed3)
        {
            WeightTarget = target;
            WeightMax = max;
            WeightMin = min;
            WeightMinSpeed1 = speed1;
            WeightMinSpeed2 = speed2;
            WeightMaxSpeed = speed3;


        }
        //设置去皮重量
        public void SICS_DigitalTare(string weight)
        {
            // float.Parse runs on the caller's thread, so a bad string throws here and nothing is
            // queued. The unit is the one from the latest weight reply, so "1.5" with s_unit "g"
            // sends "TA 1.5 g".
            CmdCount = 0;
            SetWeight1 = float.Parse(weight);
            SetUnit = Balance_Info.s_unit;
            b_cmd_digital = true;
        }
        #endregion
    }
}
