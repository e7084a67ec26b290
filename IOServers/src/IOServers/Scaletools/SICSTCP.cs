/*
 * Polls a weighing balance over TCP with SICS-style text commands and keeps its latest reading in
 * a shared record that callers copy out. The constructor parses the server address, connects, and
 * starts a background thread. On each pass that thread reconnects if needed, sends SI to refresh
 * weight, stability and unit, then runs any commands that the public methods have flagged (zero,
 * tare, clear, stop, reset, unit, set points, preset tare). Each command goes through SendCommand,
 * which writes the text and calls WaitCmdResponse to collect one LF-ended reply into SICS_res,
 * which the func_ method then checks and parses. The reading is guarded by a small spin lock, and
 * a retry counter shared by all flagged commands drops a command after three failed tries.
 */
using System;
using System.Configuration;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using static IxteTix.Logs;

namespace IOServers.Scaletools
{
    /// <summary>
    /// One instance owns one TCP connection and one polling thread; after construction, public
    /// methods only set flags or copy the cached record, so every send and read on the socket
    /// happens on the worker thread.
    /// </summary>
    public class SICSTCP
    {
        private char[] SICS_cmd = new char[BUFFER_SIZE];
        /// <summary>
        /// Holds the current reply as one char per received byte. WaitCmdResponse fills it from
        /// index 0 and the func_ methods read fixed positions such as [0] and [2], so its contents
        /// are valid only until the next command.
        /// </summary>
        private char[] SICS_res = new char[BUFFER_SIZE];

        /// <summary>
        /// Latest reading and status shared with callers; every write to it, and the copy in
        /// SICS_GetWeight, happens between SICS_MUTEX_Lock and SICS_MUTEX_Unlock.
        /// </summary>
        private t_Balance_Info Balance_Info = new t_Balance_Info();
        private bool StartFlag = false;
        /// <summary>
        /// One retry counter shared by all flagged commands: each public method that raises a
        /// command flag resets it to 0, and each failed try of any pending command adds one, so a
        /// command is dropped once the total reaches 3.
        /// </summary>
        private int CmdCount = 0;

        /// <summary>
        /// Request flags are set to true by the public SICS_ methods on the caller's thread; those
        /// handled in SICSThreadProc are set back to false there on success or when tries run out.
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
        /// Arguments for a pending set-point, unit or preset-tare command, stored by the public
        /// methods before they raise the flag and read by the worker when it builds the command
        /// text.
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
        /// Spin-lock state for SICS_MUTEX_Lock and SICS_MUTEX_Unlock: 0 means free, 1 means held.
        /// </summary>
        private int enter_timer_flag = 0;
        private Thread pThread = null;
        private bool disposed = false;

        private const char CR = '\r'; // 13
        private const char LF = '\n';  // 10

        private string serverIP;
        private int serverPort;
        /// <summary>
        /// Size of both char buffers and of each socket read in WaitCmdResponse; reply characters
        /// past 128 are not stored.
        /// </summary>
        private const int BUFFER_SIZE = 128;

        //将tcpclient 和 netsrream 对象管理起来。
        private TcpClient tcpClient = null;
        /// <summary>
        /// Replaced together with tcpClient by SICS_TCPOpen; the worker checks stream for null and
        /// tcpClient.Connected at the start of each pass.
        /// </summary>
        private NetworkStream stream = null;

        public configs _cfg;

        /// <summary>
        /// Read once when the instance is created, empty when the key is missing; the value ousilan
        /// changes where WaitCmdResponse starts capturing a tare reply.
        /// </summary>
        private string cur_pro = ConfigurationManager.AppSettings["Cur_pro"] == null ? "" : ConfigurationManager.AppSettings["Cur_pro"].ToString();

        /// <summary>
        /// Order matters: the address is parsed before connecting and the connection exists before
        /// the worker starts. A failed first connect is rethrown by SICS_TCPOpen, so no thread is
        /// started and no instance is returned.
        /// </summary>
        public SICSTCP(configs cfg)
        {
            _cfg = cfg;
            //解析服务器地址
            ParseServerAddress(cfg.server);

            // 连接tcp服务器
            SICS_TCPOpen();

            //创建磅秤状态查询线程
            pThread = new Thread(SICSThreadProc);
            pThread.Priority = ThreadPriority.AboveNormal;
            // A background thread does not keep the process alive once all foreground threads have
            // ended.
            pThread.IsBackground = true;
            pThread.Start();
        }

        /// <summary>
        /// Splits on ':' so "host:9000" gives host and port 9000, while a value without ':' uses
        /// port 8001. Only the first two parts are used; a non-numeric port makes int.Parse throw,
        /// and that exception leaves the constructor.
        /// </summary>
        private void ParseServerAddress(string server)
        {
            if (string.IsNullOrEmpty(server))
            {
                throw new ArgumentException("服务器地址不能为空");
            }

            // 支持 "IP:端口" 或 "IP" 格式
            if (server.Contains(":"))
            {
                string[] parts = server.Split(':');
                serverIP = parts[0];
                serverPort = int.Parse(parts[1]);
            }
            else
            {
                serverIP = server;
                serverPort = 8001; // 默认端口
            }
        }

        /// <summary>
        /// Creates a new client and stream on every call. The 1 s timeouts bound blocking Read and
        /// Write calls, while WaitCmdResponse does its own polling on top of them. Failures are
        /// logged and rethrown, so each caller decides whether to swallow them.
        /// </summary>
        private void SICS_TCPOpen()
        {
            try
            {
                tcpClient = new TcpClient();
                tcpClient.Connect(serverIP, serverPort);
                stream = tcpClient.GetStream();

                // 设置读取超时
                stream.ReadTimeout = 1000; // 1秒超时
                stream.WriteTimeout = 1000;
            }
            catch (Exception ex)
            {
                Log.WriteLog("连接SICS TCP服务器失败", ex);
                throw;
            }
        }

        /// <summary>
        /// Closes any old stream and client, waits 500 ms and opens a fresh connection. Errors are
        /// logged and swallowed, so callers only see a failure at the next connection check, and
        /// each call adds about half a second plus the connect time to the caller's loop.
        /// </summary>
        private void SICS_TCPReconnect()
        {
            try
            {
                if (stream != null)
                {
                    stream.Close();
                }
                if (tcpClient != null)
                {
                    tcpClient.Close();
                }
                Thread.Sleep(500);
                SICS_TCPOpen();
            }
            catch (Exception ex)
            {
                Log.WriteLog("重连SICS TCP服务器失败", ex);
                // 不抛出异常，让线程继续运行下次尝试
            }
        }

        /// <summary>
        /// Interlocked.Exchange writes 1 and returns the old value, so only the caller that saw 0
        /// goes on while others retry every 5 ms. The lock is not reentrant: locking again on the
        /// same thread before unlocking waits forever, so GetGrossOrNet and GetUnit, which run
        /// while it is held, take no lock themselves.
        /// </summary>
        private int SICS_MUTEX_Lock()
        {
            while (Interlocked.Exchange(ref enter_timer_flag, 1) != 0)
                Thread.Sleep(5);
            return 0;
        }

        /// <summary>
        /// Frees the lock and returns the previous flag value, which is 1 when the lock was held.
        /// </summary>
        private int SICS_MUTEX_Unlock()
        {
            return Interlocked.Exchange(ref enter_timer_flag, 0);
        }

        /// <summary>
        /// Marks the balance disconnected when a command gets no reply; the next parsed S, D, + or
        /// - reading sets b_connect back to 1.
        /// </summary>
        private void SICS_Timeout()
        {
            SICS_MUTEX_Lock();
            Balance_Info.b_connect = 0;
            SICS_MUTEX_Unlock();
        }

        /// <summary>
        /// Reads bytes until a line that begins with StartChar ends in LF, and returns that line's
        /// length, or 0 if Timeout idle polls pass first. Bytes before the start character are
        /// skipped, and the capture state carries over between reads, so a reply split across
        /// packets is joined. Each idle poll sleeps 10 ms, so Timeout 50 allows about 500 ms
        /// without data; polls that find data do not count.
        /// </summary>
        private int WaitCmdResponse(int Timeout, char StartChar)
        {
            int count = 0;
            int n = 0;
            int flag = 0;

            byte[] buffer = new byte[BUFFER_SIZE];
            int bytesRead = 0;

            // 清空响应缓冲区
            Array.Clear(SICS_res, 0, SICS_res.Length);

            while (true)
            {
                if (count > Timeout)
                {
                    n = 0;
                    break;
                }

                try
                {
                    // A lost connection is retried inside the wait and counts as one idle poll, so
                    // even a long outage ends the wait after Timeout polls, each lasting the
                    // reconnect time plus 10 ms.
                    if (stream == null || !stream.CanRead || !tcpClient.Connected)
                    {
                        SICS_TCPReconnect();
                        count++;
                        Thread.Sleep(10);
                        continue;
                    }

                    // 检查是否有数据可用
                    if (stream.DataAvailable)
                    {
                        // Reads whatever is buffered, up to 128 bytes. Each byte becomes one char,
                        // so the reply is handled as single-byte text.
                        bytesRead = stream.Read(buffer, 0, buffer.Length);

                        if (bytesRead > 0)
                        {
                            for (int i = 0; i < bytesRead; i++)
                            {
                                char ch = (char)buffer[i];
                                // For the ousilan profile, a wait for 'T' starts capturing at the
                                // first 'O' instead; every other wait captures from StartChar.
                                if (cur_pro == "ousilan" && StartChar == 'T')
                                {
                                    if (flag == 0 && ch == 'O')
                                        flag = 1;

                                    if (flag == 1)
                                    {
                                        // Characters past the buffer are not stored, but scanning
                                        // goes on, so an overlong reply still ends at its LF.
                                        if (n < SICS_res.Length)
                                        {
                                            SICS_res[n++] = ch;
                                        }

                                        if (ch == LF)
                                        {
                                            // Bytes that follow the LF in the same read are not
                                            // kept for the next call.
                                            return n;
                                        }
                                    }
                                }
                                else
                                {
                                    if (flag == 0 && ch == StartChar)
                                        flag = 1;

                                    if (flag == 1)
                                    {
                                        if (n < SICS_res.Length)
                                        {
                                            SICS_res[n++] = ch;
                                        }

                                        if (ch == LF)
                                        {
                                            return n;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // 没有数据可用，等待一段时间
                        count++;
                        Thread.Sleep(10);
                    }
                }
                catch (Exception ex)
                {
                    // Read errors, including a stream timeout, lead to a reconnect and count as
                    // one idle poll; characters captured so far are kept.
                    Log.WriteLog("WaitCmdResponse错误", ex);
                    SICS_TCPReconnect();
                    count++;
                    Thread.Sleep(10);
                }
            }

            return n;
        }

        /// <summary>
        /// Sends one command and waits for its reply. True only means that a line starting with
        /// startChar arrived, not that the balance accepted the command, so callers that need
        /// acceptance check the codes in SICS_res. Without a writable stream it tries to reconnect
        /// and returns false without sending; a reply timeout also marks the balance disconnected.
        /// </summary>
        private bool SendCommand(string command, int timeout, char startChar)
        {
            try
            {
                if (stream == null || !stream.CanWrite)
                {
                    SICS_TCPReconnect();
                    return false;
                }

                // 清空响应缓冲区
                Array.Clear(SICS_res, 0, SICS_res.Length);

                // 发送命令
                byte[] sendData = Encoding.UTF8.GetBytes(command);
                stream.Write(sendData, 0, sendData.Length);
                stream.Flush();

                // 等待响应
                if (WaitCmdResponse(timeout, startChar) == 0)
                {
                    SICS_Timeout();
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLog($"SendCommand错误: {command}", ex);
                SICS_TCPReconnect();
                return false;
            }
        }

        /// <summary>
        /// Returns the next space-separated token of SICS_res from offset, skipping leading spaces
        /// first. On return, offset points at the space after the token and len has grown by its
        /// length. The token ends only at a space or at n - 2; with n set to 128 by the callers,
        /// the last index read is 125. Example: for "S S     12.34 g\r\n" with offset 3, indices 3
        /// to 7 are skipped, "12.34" is read from 8 to 12, and offset ends at 13.
        /// </summary>
        private string GetGrossOrNet(ref int len, ref int offset, ref int n)
        {
            string temp = "";

            while (SICS_res[offset] == ' ')
            {
                offset++;
            }

            while (SICS_res[offset] != ' ' && offset < n - 2)
            {
                temp += SICS_res[offset];
                len++;
                offset++;
            }

            return temp;
        }

        /// <summary>
        /// Reads from offset up to the next space, CR or LF without skipping leading spaces, so it
        /// returns "" when offset sits on a space. Continuing the example, offset 14 gives "g" and
        /// stops at the CR at index 15.
        /// </summary>
        private string GetUnit(ref int len, ref int offset, ref int n)
        {
            len = 0;
            while (offset < n && SICS_res[offset] != ' ' && SICS_res[offset] != CR && SICS_res[offset] != LF)
            {
                len++;
                offset++;
            }

            if (len > 0)
            {
                return new string(SICS_res, offset - len, len);
            }
            else
                return "";
        }

        /// <summary>
        /// Sends SI and, when the reply starts with 'S', sets StartFlag and updates the record in
        /// the same way as func_GetWeight.
        /// </summary>
        private bool func_start()
        {
            int n = 0;
            int len = 0;
            int offset = 0;

            if (!SendCommand("SI\r\n", 50, 'S'))
            {
                return false;
            }

            if (SICS_res[0] == 'S')
            {
                StartFlag = true;
                switch (SICS_res[2])
                {
                    case 'S':// Stable
                        SICS_MUTEX_Lock();
                        Balance_Info.b_connect = 1;
                        Balance_Info.b_static = 1;
                        Balance_Info.b_Nweight = 0;
                        Balance_Info.b_overcap = 0;
                        len = 0; offset = 3; n = SICS_res.Length;
                        Balance_Info.s_gross_net = GetGrossOrNet(ref len, ref offset, ref n);
                        len = 0;
                        offset++;
                        Balance_Info.s_unit = GetUnit(ref len, ref offset, ref n);
                        SICS_MUTEX_Unlock();
                        break;
                    case 'D': //  Dynamic
                        SICS_MUTEX_Lock();
                        Balance_Info.b_connect = 1;
                        Balance_Info.b_static = 0;
                        Balance_Info.b_Nweight = 0;
                        Balance_Info.b_overcap = 0;
                        len = 0; offset = 3; n = SICS_res.Length;
                        Balance_Info.s_gross_net = GetGrossOrNet(ref len, ref offset, ref n);
                        len = 0;
                        offset++;
                        Balance_Info.s_unit = GetUnit(ref len, ref offset, ref n);
                        SICS_MUTEX_Unlock();
                        break;
                    case 'I': // Instable
                        break;
                    case '+': //  ADC Max Cap
                        SICS_MUTEX_Lock();
                        Balance_Info.b_connect = 1;
                        Balance_Info.b_overcap = 1;
                        Balance_Info.b_Nweight = 0;
                        SICS_MUTEX_Unlock();
                        break;
                    case '-':  // Below Zero
                        SICS_MUTEX_Lock();
                        Balance_Info.b_connect = 1;
                        Balance_Info.b_Nweight = 1;
                        Balance_Info.b_overcap = 0;
                        SICS_MUTEX_Unlock();
                        break;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends T and counts any reply as success, because the reply text is not parsed. It then
        /// sets the record to net mode with a displayed weight of "0". When tare_log is "Y", errors
        /// are logged before it returns false.
        /// </summary>
        private bool func_tare()
        {
            string tare_log = ConfigurationManager.AppSettings["tare_log"] == null ? "" : ConfigurationManager.AppSettings["tare_log"].ToString();
            try
            {
                Array.Clear(SICS_res, 0, SICS_res.Length);
                // 记录去皮前的重量值
                string weight = Balance_Info.s_gross_net;

                if (!SendCommand("T\r\n", 500, 'T'))
                {
                    SICS_Timeout();
                    return false;
                }

                // The new tare is the old tare plus the pre-tare weight: s_tare "0.5" with weight
                // "2.0" gives "2.5". A null or non-numeric value throws here, and the catch below
                // turns that into false.
                string tare = (double.Parse(Balance_Info.s_tare) + double.Parse(weight)).ToString();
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
            catch (Exception ex)
            {
                if (tare_log == "Y")
                {
                    IxteTix.Logs.WriteLog("去皮失败:", ex);
                }
                return false;
            }
        }

        /// <summary>
        /// Sends TAC to clear the tare, then on an accepted reply sets the tare to "0" and switches
        /// the record back to gross.
        /// </summary>
        private bool func_clear()
        {
            disposed = true;
            if (!SendCommand("TAC\r\n", 20, 'T'))
            {
                Log.WriteLog("clear err");
                disposed = false;
                return false;
            }

            // Acceptance needs "TAC" at indices 0 to 2 and 'A' at index 4, as in "TAC A".
            if (SICS_res[0] == 'T' && SICS_res[1] == 'A' && SICS_res[2] == 'C' && SICS_res[4] == 'A')
            {
                Log.WriteLog("clear success");
                SICS_MUTEX_Lock();
                Balance_Info.s_tare = "0";
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                Balance_Info.b_net = 0;
                SICS_MUTEX_Unlock();
                disposed = false;
                return true;
            }
            disposed = false;
            return false;
        }

        /// <summary>
        /// Sends Z and succeeds only on a reply like "Z A". The record is not changed here; the
        /// worker follows up with func_GetZero.
        /// </summary>
        private bool func_zero()
        {
            if (!SendCommand("Z\r\n", 20, 'Z'))
            {
                return false;
            }
            else if (SICS_res[0] == 'Z' && SICS_res[2] == 'A')
                return true;

            return false;
        }

        /// <summary>
        /// Sends ZA and, on a reply like "ZA A ...", stores the token that starts after index 3 as
        /// s_zero.
        /// </summary>
        private bool func_GetZero()
        {
            int n = 0;
            int len = 0;
            int offset = 0;

            if (!SendCommand("ZA\r\n", 20, 'Z'))
            {
                return false;
            }
            else if (SICS_res[0] == 'Z' && SICS_res[1] == 'A' && SICS_res[3] == 'A')
            {
                SICS_MUTEX_Lock();
                len = 0; offset = 4; n = SICS_res.Length;
                Balance_Info.s_zero = GetGrossOrNet(ref len, ref offset, ref n);
                SICS_MUTEX_Unlock();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends SIU, parses the reply in the same way as func_GetWeight, and clears StartFlag when
        /// the reply starts with 'S'.
        /// </summary>
        private bool func_stop()
        {
            int n = 0;
            int len = 0;
            int offset = 0;

            if (!SendCommand("SIU\r\n", 10, 'S'))
            {
                return false;
            }

            if (SICS_res[0] == 'S')
            {
                StartFlag = false;
                switch (SICS_res[2])
                {
                    case 'S': // Stable
                        SICS_MUTEX_Lock();
                        Balance_Info.b_connect = 1;
                        Balance_Info.b_static = 1;
                        Balance_Info.b_Nweight = 0;
                        Balance_Info.b_overcap = 0;
                        len = 0; offset = 3; n = SICS_res.Length;
                        Balance_Info.s_gross_net = GetGrossOrNet(ref len, ref offset, ref n);
                        len = 0;
                        offset++;
                        Balance_Info.s_unit = GetUnit(ref len, ref offset, ref n);
                        SICS_MUTEX_Unlock();
                        break;
                    case 'D': // Dynamic
                        SICS_MUTEX_Lock();
                        Balance_Info.b_connect = 1;
                        Balance_Info.b_static = 0;
                        Balance_Info.b_Nweight = 0;
                        Balance_Info.b_overcap = 0;
                        len = 0; offset = 3; n = SICS_res.Length;
                        Balance_Info.s_gross_net = GetGrossOrNet(ref len, ref offset, ref n);
                        len = 0;
                        offset++;
                        Balance_Info.s_unit = GetUnit(ref len, ref offset, ref n);
                        SICS_MUTEX_Unlock();
                        break;
                    case 'I': // Instable
                        break;
                    case '+': // ADC Max Cap
                        SICS_MUTEX_Lock();
                        Balance_Info.b_connect = 1;
                        Balance_Info.b_overcap = 1;
                        Balance_Info.b_Nweight = 0;
                        SICS_MUTEX_Unlock();
                        break;
                    case '-': // Below Zero
                        SICS_MUTEX_Lock();
                        Balance_Info.b_connect = 1;
                        Balance_Info.b_Nweight = 1;
                        Balance_Info.b_overcap = 0;
                        SICS_MUTEX_Unlock();
                        break;
                }
                return true;

            }
            return false;
        }

        /// <summary>
        /// Sends @ and waits for a line starting with 'I'. Success needs 'A' at index 3, as in "I4
        /// A ...", and only b_connect is updated.
        /// </summary>
        private bool func_reset()
        {
            if (!SendCommand("@\r\n", 10, 'I'))
            {
                return false;
            }
            else if (SICS_res[0] == 'I' && SICS_res[3] == 'A')
            {
                SICS_MUTEX_Lock();
                Balance_Info.b_connect = 1;
                SICS_MUTEX_Unlock();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs on every worker pass. It sends SI and decodes the status character at index 2: 'S'
        /// and 'D' store value and unit with b_static 1 or 0; '+' and '-' set the over-capacity or
        /// below-zero flag and keep the last value; 'I' changes nothing. A reply that does not
        /// start with 'S' returns false and leaves the record untouched.
        /// </summary>
        private bool func_GetWeight()
        {
            int n = 0;
            int len = 0;
            int offset = 0;

            if (!SendCommand("SI\r\n", 50, 'S'))
            {
                return false;
            }

            if (SICS_res[0] == 'S')
            {
                switch (SICS_res[2])
                {
                    case 'S':// Stable
                        SICS_MUTEX_Lock();
                        Balance_Info.b_connect = 1;
                        Balance_Info.b_static = 1;
                        Balance_Info.b_Nweight = 0;
                        Balance_Info.b_overcap = 0;
                        // Parsing starts after the "S x" prefix, and n is the buffer length rather
                        // than the number of bytes received.
                        len = 0; offset = 3; n = SICS_res.Length;
                        Balance_Info.s_gross_net = GetGrossOrNet(ref len, ref offset, ref n);
                        len = 0;
                        // Moves past the one space after the value so that GetUnit starts on the
                        // unit itself.
                        offset++;
                        Balance_Info.s_unit = GetUnit(ref len, ref offset, ref n);
                        SICS_MUTEX_Unlock();
                        break;
                    case 'D': //  Dynamic
                        SICS_MUTEX_Lock();
                        Balance_Info.b_connect = 1;
                        Balance_Info.b_static = 0;
                        Balance_Info.b_Nweight = 0;
                        Balance_Info.b_overcap = 0;
                        len = 0; offset = 3; n = SICS_res.Length;
                        Balance_Info.s_gross_net = GetGrossOrNet(ref len, ref offset, ref n);
                        len = 0;
                        offset++;
                        Balance_Info.s_unit = GetUnit(ref len, ref offset, ref n);
                        SICS_MUTEX_Unlock();
                        break;
                    case 'I': // Instable
                        break;
                    case '+': //  ADC Max Cap
                        SICS_MUTEX_Lock();
                        Balance_Info.b_connect = 1;
                        Balance_Info.b_overcap = 1;
                        Balance_Info.b_Nweight = 0;
                        SICS_MUTEX_Unlock();
                        break;
                    case '-':  // Below Zero
                        SICS_MUTEX_Lock();
                        Balance_Info.b_connect = 1;
                        Balance_Info.b_Nweight = 1;
                        Balance_Info.b_overcap = 0;
                        SICS_MUTEX_Unlock();
                        break;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends TA and, on a reply like "TA A ...", stores the following token as s_tare.
        /// </summary>
        private bool func_GetTare()
        {
            int n = 0;
            int len = 0;
            int offset = 0;

            if (!SendCommand("TA\r\n", 20, 'T'))
            {
                return false;
            }

            if (SICS_res[0] == 'T' && SICS_res[1] == 'A' && SICS_res[3] == 'A')
            {
                SICS_MUTEX_Lock();
                len = 0; offset = 4; n = SICS_res.Length;
                Balance_Info.s_tare = GetGrossOrNet(ref len, ref offset, ref n);
                SICS_MUTEX_Unlock();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends "T &lt;tare&gt;" and succeeds on a reply with 'A' at index 2; the record is left
        /// unchanged.
        /// </summary>
        private bool func_DigitalTare(string tare)
        {
            if (!SendCommand("T " + tare + "\r\n", 20, 'T'))
            {
                return false;
            }
            if (SICS_res[0] == 'T' && SICS_res[2] == 'A')
                return true;
            return false;
        }

        /// <summary>
        /// Maps "g" to "M21 0 0" and any other unit to "M21 0 1", and succeeds on "M21 A". s_unit
        /// changes only when a later SI reply is parsed.
        /// </summary>
        private bool func_unit(string unit)
        {
            string cmd_str;
            if (unit == "g")
                cmd_str = "M21 0 0\r\n";
            else
                cmd_str = "M21 0 1\r\n";

            if (!SendCommand(cmd_str, 100, 'M'))
            {
                return false;
            }

            if (SICS_res[0] == 'M' && SICS_res[1] == '2' && SICS_res[2] == '1' && SICS_res[4] == 'A')
                return true;
            return false;
        }

        /// <summary>
        /// Builds "WMCF 2" followed by three value-unit pairs; 1.5, 2 and 2.5 with "kg" give "WMCF
        /// 2 1.5 kg 2 kg 2.5 kg". Success needs "WMCF A". float.ToString follows the current
        /// culture, so the decimal separator depends on the machine's settings.
        /// </summary>
        private bool func_set()
        {
            string cmd_str = "WMCF 2 " + SetWeight1.ToString() + " " + SetUnit + " " +
                                         SetWeight2.ToString() + " " + SetUnit + " " +
                                         SetWeight3.ToString() + " " + SetUnit + "\r\n";

            if (!SendCommand(cmd_str, 100, 'W'))
            {
                return false;
            }

            if (SICS_res[0] == 'W' && SICS_res[1] == 'M' && SICS_res[2] == 'C' && SICS_res[3] == 'F' && SICS_res[5] == 'A')
                return true;
            return false;
        }

        /// <summary>
        /// Sends "TA &lt;tare&gt; &lt;unit&gt;" to preset a tare. On "TA A ..." it stores the tare
        /// value from the reply and switches the record to net. A timeout of 200 polls allows about
        /// 2 s without data.
        /// </summary>
        private bool func_digital(string tare, string unit)
        {
            int n = 0;
            int len = 0;
            int offset = 0;

            string cmd_str = "TA " + tare + " " + unit + "\r\n";

            if (!SendCommand(cmd_str, 200, 'T'))
            {
                return false;
            }

            if (SICS_res[0] == 'T' && SICS_res[1] == 'A' && SICS_res[3] == 'A')
            {
                SICS_MUTEX_Lock();
                len = 0; offset = 4; n = SICS_res.Length;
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

        /// <summary>
        /// Worker-side overload that uses the value and unit stored by SICS_DigitalTare.
        /// </summary>
        private bool func_digital()
        {
            return func_digital(SetWeight1.ToString(), SetUnit);
        }

        /// <summary>
        /// Loops until disposed is true. Each pass reconnects if needed, handles a pending clear,
        /// refreshes the reading, then tries each pending command once in a fixed order: stop,
        /// zero, tare, clear, reset, unit, set, preset tare. A flag is cleared on success or on the
        /// failure that brings the shared CmdCount to 3. Exceptions are logged and the loop goes on
        /// after a 150 ms pause.
        /// </summary>
        private void SICSThreadProc()
        {
            while (!disposed)
            {
                try
                {
                    // 检查连接状态
                    if (stream == null || !tcpClient.Connected)
                    {
                        SICS_TCPReconnect();
                        // A pass without a connection is a failed try of a pending clear, for
                        // which SICS_ClearTare waits.
                        if (b_cmd_clear && ++CmdCount >= 3)
                            b_cmd_clear = false;
                        Thread.Sleep(1000);
                        continue;
                    }

                    // A clear is tried both before and after the SI refresh, so a pending clear
                    // can get two tries within one pass.
                    if (b_cmd_clear)
                    {
                        if (!func_clear())
                        {
                            if (++CmdCount >= 3)
                            {
                                b_cmd_clear = false;
                            }
                        }
                        else
                            b_cmd_clear = false;
                    }

                    // Runs every pass, so the reading is refreshed about every 150 ms plus command
                    // time, and any pending command waits until this SI exchange is done.
                    func_GetWeight();

                    if (b_cmd_Stop)
                    {
                        if (!func_stop())
                        {
                            if (++CmdCount >= 3)
                                b_cmd_Stop = false;
                        }
                        else
                            b_cmd_Stop = false;
                    }

                    // After Z succeeds, or after the try that reaches three failures, ZA reads the
                    // zero value into s_zero.
                    if (b_cmd_zero)
                    {
                        if (!func_zero())
                        {
                            if (++CmdCount >= 3)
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

                    if (b_cmd_tare)
                    {
                        if (!func_tare())
                        {
                            if (++CmdCount >= 3)
                                b_cmd_tare = false;
                        }
                        else
                            b_cmd_tare = false;
                    }

                    if (b_cmd_clear)
                    {
                        if (!func_clear())
                        {
                            if (++CmdCount >= 3)
                                b_cmd_clear = false;
                        }
                        else
                            b_cmd_clear = false;
                    }

                    if (b_cmd_reset)
                    {
                        if (!func_reset())
                        {
                            if (++CmdCount >= 3)
                            {
                                b_cmd_reset = false;
                            }
                        }
                        else
                            b_cmd_reset = false;
                    }

                    if (b_cmd_unit)
                    {
                        if (!func_unit(SetUnit))
                        {
                            if (++CmdCount >= 3)
                                b_cmd_unit = false;
                        }
                        else
                            b_cmd_unit = false;
                    }

                    if (b_cmd_set)
                    {
                        if (!func_set())
                        {
                            if (++CmdCount >= 3)
                                b_cmd_set = false;
                        }
                        else
                            b_cmd_set = false;
                    }

                    if (b_cmd_digital)
                    {
                        if (!func_digital())
                        {
                            if (++CmdCount >= 3)
                            {
                                b_cmd_digital = false;
                            }
                        }
                        else
                            b_cmd_digital = false;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLog("SICSThreadProc错误", ex);
                }
                Thread.Sleep(150);
            }
        }

        /// <summary>
        /// Copies every field of the cached record into info under the lock, so callers never see a
        /// half-updated reading. It never talks to the balance and always returns 1.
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

        /// <summary>
        /// Only raises the flag; the worker sends Z on its next pass, and the result shows up as
        /// s_zero in SICS_GetWeight.
        /// </summary>
        public void SICS_Zero()
        {
            CmdCount = 0;
            b_cmd_zero = true;
        }

        /// <summary>
        /// Blocks the caller, polling every 50 ms, until the worker clears the flag on success or
        /// on the third failure; there is no time limit on the caller's side.
        /// </summary>
        public void SICS_ClearTare()
        {
            CmdCount = 0;
            b_cmd_clear = true;
            //等待命令完成
            while (b_cmd_clear)
                Thread.Sleep(50);
        }

        /// <summary>
        /// Flags a tare and waits through at most three 50 ms sleeps, about 150 ms, for the worker.
        /// It returns whether or not the tare has finished, so callers should check the record
        /// afterwards. With tare_log "Y", the flag and counter are logged first.
        /// </summary>
        public void SICS_Tare()
        {
            CmdCount = 0;
            b_cmd_tare = true;
            string tare_log = ConfigurationManager.AppSettings["tare_log"] == null ? "" : ConfigurationManager.AppSettings["tare_log"].ToString();
            if (tare_log == "Y")
            {
                IxteTix.Logs.WriteLog("当前去皮状态:", b_cmd_tare.ToString());
                IxteTix.Logs.WriteLog("当前去皮次数:", CmdCount.ToString());
            }

            //等待命令完成
            int i = 0;
            while (b_cmd_tare && i < 3)
            {
                Thread.Sleep(50);
                i++;
            }
        }

        /// <summary>
        /// Resets CmdCount and raises b_cmd_Start.
        /// </summary>
        public void SICS_Start()
        {
            CmdCount = 0;
            b_cmd_Start = true;
        }

        /// <summary>
        /// The worker answers this with SIU and clears StartFlag when the reply starts with 'S'.
        /// </summary>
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
        /// Accepts only "g" or "kg" and ignores a request for the unit already shown, so "kg" while
        /// s_unit is "kg" raises no flag.
        /// </summary>
        public void SICS_SetUnit(string unit)
        {
            if ((unit == "g" || unit == "kg") && unit != Balance_Info.s_unit)
            {
                CmdCount = 0;
                SetUnit = unit;
                b_cmd_unit = true;
            }
        }

        /// <summary>
        /// Stores the three set points and the unit before raising the flag, so the worker builds
        /// the WMCF command from these values.
        /// </summary>
        public void SICS_SetWeight(float weight1, float weight2, float weight3, string unit)
        {
            CmdCount = 0;
            SetWeight1 = weight1;
            SetWeight2 = weight2;
            SetWeight3 = weight3;
            SetUnit = unit;
            b_cmd_set = true;
        }

        /// <summary>
        /// Stores six values in the Weight fields; no command is flagged.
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
        /// <summary>
        /// float.Parse throws on text that is not a number. The unit is taken from the current
        /// reading, so the preset tare is sent in the unit the balance shows now.
        /// </summary>
        public void SICS_DigitalTare(string weight)
        {
            CmdCount = 0;
            SetWeight1 = float.Parse(weight);
            SetUnit = Balance_Info.s_unit;
            b_cmd_digital = true;
        }

        /// <summary>
        /// Disposes managed resources and suppresses the finalizer, since nothing is left for it to
        /// do.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops the worker thread, then closes stream and client. disposed is set on both paths,
        /// so later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (pThread != null)
                        pThread.Abort();

                    // 清理TCP资源
                    if (stream != null)
                    {
                        stream.Close();
                    }

                    if (tcpClient != null)
                    {
                        tcpClient.Close();
                    }
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Runs only if Dispose was not called. It passes false, so it only sets disposed, which
        /// also ends the worker loop at its next check.
        /// </summary>
        ~SICSTCP()
        {
            Dispose(false);
        }
    }
}
