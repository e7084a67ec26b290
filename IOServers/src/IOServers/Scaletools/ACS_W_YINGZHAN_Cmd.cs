/*
 * Polls a weighing controller over TCP with Modbus RTU-style frames (slave address, function code,
 * CRC) and caches the latest weight for callers. The constructor parses the server address,
 * connects and starts a background thread. That thread reconnects when needed, reads two holding
 * registers about every 100 ms, and carries out any pending zero, tare or clear-tare request by
 * pulsing a coil. Public methods only set request flags or copy the cached Balance_Info. The
 * worker thread and callers share that cached state through the spin lock in
 * MUTEX_Lock/MUTEX_Unlock.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace IOServers.Scaletools
{
    public class ACS_W_YINGZHAN_Cmd:IDisposable
    {
        /// <summary>
        /// Coil addresses pulsed by FuncZero, FuncTare and FuncClear; each write goes out as a
        /// Modbus function 0x05 frame.
        /// </summary>
        private const int ZeroCoilAddress = 1000;
        private const int TareCoilAddress = 1002;
        private const int ClearTareCoilAddress = 1003;

        /// <summary>
        /// Put in byte 0 of every request and compared with byte 0 of every response;
        /// ParseServerAddress may replace it from the first configured list entry.
        /// </summary>
        private byte slaveAddress = 1;
        private System.Net.Sockets.TcpClient tcpClient = null;
        private System.Net.Sockets.NetworkStream stream = null;
        /// <summary>
        /// Cached reading shared by the worker thread and callers; read or write it only while
        /// holding MUTEX_Lock.
        /// </summary>
        private ACS_W_YINGZHAN_Balance_Info Balance_Info = new ACS_W_YINGZHAN_Balance_Info();
        /// <summary>
        /// Failure counter for pending commands; Zero, Tare and ClearTare reset it to 0, and the
        /// worker increments it once per failed attempt.
        /// </summary>
        private int CmdCount = 0;
        private bool b_cmd_zero = false;
        private bool b_cmd_tare = false;
        private bool b_cmd_clear = false;
        private bool b_cmd_digital = false;
        /// <summary>
        /// Spin-lock flag: 1 while some thread holds MUTEX_Lock, 0 when free.
        /// </summary>
        private int enter_timer_flag = 0;
        private Thread pThread = null;
        public configs _cfg;
        private string serverIP;
        private int serverPort;
        private bool disposed = false;

        /// <summary>
        /// Connection happens on the calling thread; if ACS_W_YINGZHAN_Open throws, the exception
        /// reaches the caller and the polling thread is never started.
        /// </summary>
        public ACS_W_YINGZHAN_Cmd(configs cfg)
        {
            _cfg = cfg;
            ParseServerAddress(cfg.server);
            ACS_W_YINGZHAN_Open();
            pThread = new Thread(new ThreadStart(ACS_W_YINGZHAN_ThreadProc));
            pThread.Priority = ThreadPriority.AboveNormal;
            pThread.IsBackground = true;
            pThread.Start();
        }

        /// <summary>
        /// Example: "host:503" gives serverIP "host" and port 503, while "host" alone falls back to
        /// port 502; a non-numeric port makes int.Parse throw.
        /// </summary>
        private void ParseServerAddress(string server)
        {
            if (string.IsNullOrEmpty(server))
            {
                throw new ArgumentException("服务器地址不能为空");
            }
                
            if (server.Contains(":"))
            {
                string[] parts = server.Split(':');
                serverIP = parts[0];
                serverPort = int.Parse(parts[1]);
            }
            else
            {
                serverIP = server;
                serverPort = 502;
            }

            // The slave address comes from the first list entry's loc, e.g. "3" gives 3; TryParse
            // sets loc to 0 when parsing fails, so "abc" or "0" both end up as address 1.
            if (_cfg != null && _cfg.lists != null && _cfg.lists.Count > 0)
            {
                int loc = 1;
                int.TryParse(_cfg.lists[0].loc, out loc);
                slaveAddress = (byte)(loc > 0 ? loc : 1);
            }
        }

        /// <summary>
        /// Rethrows after logging, so the constructor fails on a bad first connection, while
        /// ACS_W_YINGZHAN_Reconnect catches the same exception.
        /// </summary>
        private void ACS_W_YINGZHAN_Open()
        {
            try
            {
                Log.WriteLog("ACS-W-YINGZHAN",$"正在连接到 {serverIP}:{serverPort}, 从站地址: {slaveAddress}...");

                tcpClient = new System.Net.Sockets.TcpClient();
                tcpClient.Connect(serverIP, serverPort);
                stream = tcpClient.GetStream();
                // Reads in WaitForResponse only happen after DataAvailable is true, so this
                // timeout mostly bounds a stalled partial read.
                stream.ReadTimeout = 5000;
                stream.WriteTimeout = 2000;

                Log.WriteLog("ACS-W-YINGZHAN",$"连接成功: {serverIP}:{serverPort}");
            }
            catch (Exception ex)
            {
                Log.WriteLog("ACS-W-YINGZHAN",$"连接失败: {serverIP}:{serverPort} - {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Closes the old stream and client before building new ones, waiting 500 ms between;
        /// failures are logged, not thrown, so the worker loop keeps running and tries again on its
        /// next pass.
        /// </summary>
        private void ACS_W_YINGZHAN_Reconnect()
        {
            try
            {
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                }
                if (tcpClient != null)
                {
                    tcpClient.Close();
                }
                Thread.Sleep(500);
                ACS_W_YINGZHAN_Open();
            }
            catch (Exception ex)
            {
                Log.WriteLog("ACS-W-YINGZHAN重连失败", ex);
            }
        }

        /// <summary>
        /// Busy-wait lock that polls every 5 ms until it swaps the flag from 0 to 1; it is not
        /// reentrant, so a thread that calls it twice without unlocking spins forever.
        /// </summary>
        private int MUTEX_Lock()
        {
            while (Interlocked.Exchange(ref enter_timer_flag, 1) != 0)
                Thread.Sleep(5);
            return 0;
        }

        private int MUTEX_Unlock()
        {
            return Interlocked.Exchange(ref enter_timer_flag, 0);
        }

        /// <summary>
        /// Called only when a read gets no bytes back, so callers see b_connect 0 until a later
        /// good frame sets it to 1.
        /// </summary>
        private void Timeout()
        {
            MUTEX_Lock();
            Balance_Info.b_connect = 0;
            MUTEX_Unlock();
        }

        /// <summary>
        /// A false return is ignored by the worker loop; only an empty response changes the cached
        /// state (through Timeout), while bad CRC or malformed frames leave the last good reading
        /// in place.
        /// </summary>
        private bool ReadWeightData()
        {
            try
            {
                if (stream == null || !stream.CanRead || !tcpClient.Connected)
                {
                    return false;
                }

                // 发送读取保持寄存器命令，读取2个寄存器（4字节）
                byte[] request = BuildReadRequest(0x03, 0x0004, 0x0002);
                stream.Write(request, 0, request.Length);
                stream.Flush();

                // 读取响应
                byte[] response = new byte[1024];
                // Waits up to about 500 ms of idle time for a complete frame of 9 bytes (5 + 4
                // data bytes).
                int bytesRead = WaitForResponse(response, 500);

                if (bytesRead == 0)
                {
                    Timeout();
                    return false;
                }

                return ParseModbusResponse(response, bytesRead);
            }
            catch (Exception ex)
            {
                Log.WriteLog("ACS-W-YINGZHAN 读取重量失败", ex);
                return false;
            }
        }

        /// <summary>
        /// Example: slave 1, function 0x03, start 4, quantity 2 gives 01 03 00 04 00 02 followed by
        /// the CRC low byte and then the high byte.
        /// </summary>
        private byte[] BuildReadRequest(byte functionCode, ushort startAddress, ushort quantity)
        {
            byte[] request = new byte[8];
            request[0] = slaveAddress;           // 从站地址
            request[1] = functionCode;            // 功能码
            request[2] = (byte)(startAddress >> 8);  // 起始地址高字节
            request[3] = (byte)(startAddress & 0xFF); // 起始地址低字节
            request[4] = (byte)(quantity >> 8);       // 数量高字节
            request[5] = (byte)(quantity & 0xFF);     // 数量低字节

            // 计算 CRC
            ushort crc = CalculateCRC(request, 6);
            request[6] = (byte)(crc & 0xFF);          // CRC 低字节
            request[7] = (byte)(crc >> 8);            // CRC 高字节

            return request;
        }

        /// <summary>
        /// 构建写线圈请求
        /// </summary>
        private byte[] BuildWriteCoilRequest(ushort coilAddress, bool value)
        {
            byte[] request = new byte[8];
            request[0] = slaveAddress;           // 从站地址
            request[1] = 0x05;                    // 写单个线圈
            request[2] = (byte)(coilAddress >> 8);      // 线圈地址高字节
            request[3] = (byte)(coilAddress & 0xFF);    // 线圈地址低字节
            // Modbus encodes coil ON as 0xFF00 and OFF as 0x0000.
            request[4] = value ? (byte)0xFF : (byte)0x00; // 值高字节
            request[5] = 0x00;                            // 值低字节

            // 计算 CRC
            ushort crc = CalculateCRC(request, 6);
            request[6] = (byte)(crc & 0xFF);          // CRC 低字节
            request[7] = (byte)(crc >> 8);            // CRC 高字节

            return request;
        }

        /// <summary>
        /// Reads until a whole frame is buffered, the buffer is full or the idle budget runs out;
        /// attempts drops only during 10 ms idle sleeps, so 500 ms allows 50 empty polls, and time
        /// spent reading does not count.
        /// </summary>
        private int WaitForResponse(byte[] buffer, int timeoutMs)
        {
            int offset = 0;
            int attempts = timeoutMs / 10;

            while (offset < buffer.Length && attempts > 0)
            {
                if (stream.DataAvailable)
                {
                    int bytesRead = stream.Read(buffer, offset, buffer.Length - offset);
                    if (bytesRead > 0)
                    {
                        offset += bytesRead;

                        // Five bytes are enough to know the frame length: for 0x03 it is address,
                        // function, byte count, data and 2 CRC bytes, so a byte count of 4 means
                        // 9; 0x05 echoes are 8; any other function (such as an error reply) is
                        // taken as 5.
                        if (offset >= 5)
                        {
                            int expectedLength = 5;
                            if (buffer[1] == 0x03)
                            {
                                expectedLength = 5 + buffer[2];
                            }
                            else if (buffer[1] == 0x05)
                            {
                                expectedLength = 8;
                            }

                            if (offset >= expectedLength)
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    Thread.Sleep(10);
                    attempts--;
                }
            }

            // The return value is the total bytes buffered, which can be a partial frame if time
            // ran out.
            return offset;
        }

        /// <summary>
        /// Reads a single 16-bit register from bytes 3 and 4 and logs a hex dump of the frame; the
        /// flagged raw values are logged and skipped but still return true.
        /// </summary>
        private bool ParseModbusResponse1(byte[] response, int length)
        {
            try
            {
                // 输出原始响应字节
                string responseHex = BitConverter.ToString(response, 0, length).Replace("-", " ");
                Log.WriteLog("ACS-W-YINGZHAN 响应", responseHex);

                if (length < 5 || response[0] != slaveAddress)
                    return false;

                // 验证响应的 CRC
                ushort receivedCRC = (ushort)((response[length - 1] << 8) | response[length - 2]);
                ushort calculatedCRC = CalculateCRC(response, length - 2);

                if (receivedCRC != calculatedCRC)
                {
                    return false;
                }

                MUTEX_Lock();

                // 读取重量数据（寄存器 4，2个字节）
                // 字节顺序：大端序
                int grossWeight = (response[3] << 8) | response[4];

                // 检查是否为溢出值（控制器溢出时会返回65534或65529等特殊值）
                if (grossWeight >= 65534 || grossWeight == 65529 || grossWeight == 65528 || grossWeight < 0 || grossWeight > 300000)
                {
                    Log.WriteLog("ACS-W-YINGZHAN", $"收到异常重量值 {grossWeight}，跳过更新");
                    MUTEX_Unlock();
                    return true; // 认为读取成功，但不更新数据
                }

                // 转换为实际重量（单位是0.01g）
                float actualWeight = grossWeight / 100.0f;

                // 输出重量到 LOG
                Balance_Info.s_gross_net = actualWeight.ToString("F2"); 
                Log.WriteLog("ACS-W-YINGZHAN 重量", $"{actualWeight:F2}g");
                Balance_Info.b_static = 1; // 切码表黑屏时，获取不到正确的静止标识，只能认定为稳定
                Balance_Info.b_connect = 1;
                Balance_Info.b_overcap = 0; // 设备本身不带超载 黄灯功能，故等于0
                Balance_Info.b_Nweight = 0; // 设备本身无毛重指示
                Balance_Info.b_coz = 0;     // 设备本身无零点指示
                Balance_Info.b_net = double.Parse(Balance_Info.s_tare) != 0 ? (byte)1 : (byte)0;  // 设备本身无净重指示，需要去皮后才有
                Balance_Info.s_unit = "g";

                MUTEX_Unlock();
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLog("ACS-W-YINGZHAN 解析响应失败", ex);
                return false;
            }
        }

        /// <summary>
        /// Needs a 9-byte read reply carrying exactly 4 data bytes; any length, address, CRC,
        /// function or byte-count mismatch returns false before the lock is taken.
        /// </summary>
        private bool ParseModbusResponse(byte[] response, int length)
        {
            try
            {
                if (length < 9 || response[0] != slaveAddress)
                    return false;

                ushort receivedCRC = (ushort)((response[length - 1] << 8) | response[length - 2]);
                ushort calculatedCRC = CalculateCRC(response, length - 2);

                if (receivedCRC != calculatedCRC)
                {
                    return false;
                }

                if (response[1] != 0x03)
                {
                    return false;
                }

                int dataLength = response[2];
                if (dataLength != 4)
                {
                    return false;
                }

                MUTEX_Lock();

                // 寄存器 4（重量低16位）：response[3] response[4]
                ushort regLow = (ushort)((response[3] << 8) | response[4]);

                // 寄存器 5（重量高16位）：response[5] response[6]
                ushort regHigh = (ushort)((response[5] << 8) | response[6]);

                // 合并为32位有符号整数（重量低16位 + 重量高16位）
                int grossWeight = (regHigh << 16) | regLow;

                // 检查重量是否在合法范围内（量程 ±3kg = ±300000）
                if (grossWeight < -300000 || grossWeight > 300000)
                {
                    Log.WriteLog("ACS-W-YINGZHAN",$"收到异常重量原始值 {grossWeight}，超出3kg量程，跳过更新");
                    MUTEX_Unlock();
                    // Out-of-range values count as a successful read, but the cached reading and
                    // b_connect stay as they were.
                    return true;
                }

                // 计算实际重量（单位 0.01g）
                float actualWeight = grossWeight / 100.0f;
                Balance_Info.s_gross_net = actualWeight.ToString("F2");

                // 其他状态值不变
                Balance_Info.b_static = 1; // 切码表黑屏时，获取不到正确的静止标识，只能认定为稳定
                Balance_Info.b_connect = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                Balance_Info.b_coz = 0;
                // Example: s_tare "12.50" sets b_net to 1, while "0", null or unparsable text sets
                // it to 0.
                double tmp_tare;
                bool canParse = double.TryParse(Balance_Info.s_tare, out tmp_tare);
                Balance_Info.b_net = canParse && Math.Abs(tmp_tare) > 0.001 ? (byte)1 : (byte)0;  // 设备本身无净重指示，需要去皮后才有
                Balance_Info.s_unit = "g";

                MUTEX_Unlock();
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLog("ACS-W-YINGZHAN 解析响应失败", ex);
                MUTEX_Unlock();
                return false;
            }
        }

        /// <summary>
        /// 写入线圈控制命令
        /// </summary>
        private bool WriteCoil(int coilAddress, bool value)
        {
            try
            {
                if (stream == null || !stream.CanWrite || !tcpClient.Connected)
                    return false;

                byte[] request = BuildWriteCoilRequest((ushort)coilAddress, value);
                stream.Write(request, 0, request.Length);
                stream.Flush();

                byte[] response = new byte[8];
                int bytesRead = WaitForResponse(response, 200);

                return bytesRead >= 8;
            }
            catch (Exception ex)
            {
                Log.WriteLog("ACS-W-YINGZHAN 写线圈失败", ex);
                return false;
            }
        }

        /// <summary>
        /// Pulses the zero coil ON and then OFF; only the ON write decides success, and the OFF
        /// write's result is ignored.
        /// </summary>
        private bool FuncZero()
        {
            try
            {
                if (!WriteCoil(ZeroCoilAddress, true))
                    return false;

                Thread.Sleep(100);

                WriteCoil(ZeroCoilAddress, false);

                Thread.Sleep(300);

                MUTEX_Lock();
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                // The displayed weight is forced to "0" right away; the next successful read
                // replaces it with the controller's real value.
                Balance_Info.s_gross_net = "0";
                MUTEX_Unlock();

                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLog("ACS-W-YINGZHAN 清零失败", ex);
                return false;
            }
        }

        private bool FuncTare()
        {
            try
            {
                // Captures the gross weight before the coil pulse, and without the lock, so the
                // stored tare is the last polled value rather than a post-tare reading.
                string currentWeight = Balance_Info.s_gross_net;

                if (!WriteCoil(TareCoilAddress, true))
                    return false;

                Thread.Sleep(100);

                WriteCoil(TareCoilAddress, false);

                Thread.Sleep(300);

                MUTEX_Lock();
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                Balance_Info.s_tare = currentWeight;
                Balance_Info.b_net = 1;
                MUTEX_Unlock();

                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLog("ACS-W-YINGZHAN 去皮失败", ex);
                return false;
            }
        }

        /// <summary>
        /// Same pulse sequence on the clear-tare coil, then resets the cached tare to "0" so later
        /// reads report b_net 0.
        /// </summary>
        private bool FuncClear()
        {
            try
            {
                if (!WriteCoil(ClearTareCoilAddress, true))
                    return false;

                Thread.Sleep(100);

                WriteCoil(ClearTareCoilAddress, false);

                Thread.Sleep(300);

                MUTEX_Lock();
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                Balance_Info.b_net = 0;
                Balance_Info.s_tare = "0";
                MUTEX_Unlock();

                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLog("ACS-W-YINGZHAN 清皮失败", ex);
                return false;
            }
        }

        /// <summary>
        /// Runs until the process ends or Dispose aborts it, doing one read per pass and then at
        /// most one attempt for each pending command, in the order zero, tare, clear.
        /// </summary>
        private void ACS_W_YINGZHAN_ThreadProc()
        {
            while (true)
            {
                if (!tcpClient.Connected)
                {
                    try
                    {
                        ACS_W_YINGZHAN_Reconnect();
                    }
                    catch
                    {
                    }
                }

                ReadWeightData();

                if (b_cmd_zero)
                {
                    // The || short-circuits, so CmdCount increments only when FuncZero fails; the
                    // flag clears on success or once the shared counter reaches 3.
                    if (FuncZero() || ++CmdCount >= 3)
                        b_cmd_zero = false;
                }

                if (b_cmd_tare)
                {
                    // CmdCount is shared by all three commands, so failures of one command count
                    // toward the three-try limit of any other command pending at the same time.
                    if (FuncTare() || ++CmdCount >= 3)
                        b_cmd_tare = false;
                }

                if (b_cmd_clear)
                {
                    if (FuncClear() || ++CmdCount >= 3)
                        b_cmd_clear = false;
                }

                if (b_cmd_digital)
                {
                    // A digital-tare request is only acknowledged by clearing its flag; no frame
                    // is sent for it.
                    b_cmd_digital = false;
                }

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Copies each field one by one under the lock so the caller never sees a half-updated
        /// reading; it always returns 1 whatever the connection state.
        /// </summary>
        public int ACS_W_YINGZHAN_GetWeight(ref ACS_W_YINGZHAN_Balance_Info info)
        {
            MUTEX_Lock();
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
            MUTEX_Unlock();

            return 1;
        }

        /// <summary>
        /// Only queues the request; the worker thread sends it on its next pass, roughly within 100
        /// ms plus the time of one weight read.
        /// </summary>
        public void Zero()
        {
            CmdCount = 0;
            b_cmd_zero = true;
        }

        public void ClearTare()
        {
            CmdCount = 0;
            b_cmd_clear = true;
        }

        public void Tare()
        {
            CmdCount = 0;
            b_cmd_tare = true;
        }

        /// <summary>
        /// 数字去皮
        /// </summary>
        public void DigitalTare(string weight)
        {
            CmdCount = 0;
            b_cmd_digital = true;
        }

        /// <summary>
        /// 计算 Modbus RTU CRC 校验和
        /// </summary>
        private ushort CalculateCRC(byte[] data, int length)
        {
            ushort crc = 0xFFFF;

            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 0x0001) != 0)
                    {
                        crc >>= 1;
                        crc ^= 0xA001;
                    }
                    else
                    {
                        crc >>= 1;
                    }
                }
            }

            return crc;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Managed cleanup stops the polling thread before closing the stream, so the loop does not
        /// touch a closed stream afterwards; the finalizer path only marks the instance disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (pThread != null && pThread.IsAlive)
                        pThread.Abort();

                    if (stream != null)
                    {
                        stream.Close();
                        stream.Dispose();
                    }
                    if (tcpClient != null)
                    {
                        tcpClient.Close();
                    }
                }
                disposed = true;
            }
        }

        ~ACS_W_YINGZHAN_Cmd()
        {
            Dispose(false);
        }
    }
}
