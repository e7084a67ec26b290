/*
 * Sends scale, lamp, PLC, print and sensor commands as ';'-separated text through
 * IOServer.Instance.dealMsg and parses the reply. A reply's part before the first '|' is split on
 * ';': field 1 is the status ("ok" on success) and later fields hold the data. Calls guarded by
 * enter_timer_flag_io run one at a time. Most of them wait in short sleeps and give up after a
 * bounded number of tries, while getDatas and GetInfrared give up at once if the flag is busy. A
 * scale number of -1 means _currentscale, which is 1-based and changed only by the two select
 * methods; the scale count and names are fetched lazily by getScaleCount.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace IxteTix
{
    public class UBIOClient
    {
        /// <summary>
        /// Request lock: 0 is free and 1 is busy. A caller owns it when Interlocked.Exchange(ref
        /// flag, 1) returns 0, and it releases it by exchanging 0 back on every exit path.
        /// </summary>
        private int enter_timer_flag_io = 0;
        private int enter_timer_flag_prt = 0;
        /// <summary>
        /// -1 means the count has not been fetched yet or the last fetch failed, so GetScaleCount
        /// and DoScaleSelectNextCmd try again on their next call.
        /// </summary>
        private int _scalescount = -1;
        private int _currentscale = 1;
        public string[] scaleNames;
        private int _err_count = 0;
        IPEndPoint ie;
        IPEndPoint ie_prt;

        /// <summary>
        /// The single instance returned by getDatas; every call overwrites its fields rather than
        /// creating a new object.
        /// </summary>
        private scaleDatas _sd = new scaleDatas();
        
        private string _ip;
        private int _port;
        private byte[] data = new byte[2048];

        public UBIOClient(string ip, int port)
        {
        }

        public int GetScaleCount()
        {
            // A failed fetch leaves -1, which is returned as is.
            if (_scalescount == -1) getScaleCount();
            return _scalescount;
        }

        /// <summary>
        /// 切换称台
        /// </summary>
        /// <param name="scale">称台</param>
        /// <returns></returns>
        public bool DoScaleSelectCmd(int scale)
        {
            int cnt = 0;
           
            // Waits up to about 40 × 50 ms = 2 s, then falls through and sets the scale
            // regardless, leaving the flag to the request that holds it.
            while (Interlocked.Exchange(ref enter_timer_flag_io, 1) != 0)
            {
                Thread.Sleep(50);
                cnt++;
                if (cnt > 40) //2s?
                {
                    break;
                }
			}

            // Only the local index changes; no message reaches the device here, and later calls
            // given -1 use this value. The value is not checked against the scale count.
            _currentscale = scale;
           
			if (cnt <= 40) Interlocked.Exchange(ref enter_timer_flag_io, 0);
			
            return true;
        }

        public int DoScaleSelectNextCmd()
        {
			// If the count fetch fails, _scalescount stays -1, so s > -1 is always true and the
			// selection resets to 1.
			if (_scalescount == -1) getScaleCount();
			int cnt = 0;
            
            // Gives up with -1 after 41 tries of 5 ms, about 200 ms.
            while (Interlocked.Exchange(ref enter_timer_flag_io, 1) != 0)
            {
                cnt++;
                Thread.Sleep(5);
                if (cnt > 40) return -1;
            }

            int s = _currentscale;
            s++;
            // Wraps to 1 past the last scale: with 3 scales and current 3, s becomes 4 > 3, so the
            // selection becomes 1.
            _currentscale = s > _scalescount ? 1 : s;
            Interlocked.Exchange(ref enter_timer_flag_io, 0);
            Thread.Sleep(100);
            return _currentscale;
        }

        public bool DoClearTare(int scaleno)
        {
            // Same -1 rule as getDatas: use the current scale, or 1 when it exceeds the number of
            // names.
            if(scaleno==-1)
                scaleno = _currentscale > scaleNames?.Count() ? 1 : _currentscale;
            return sendRequest("SCALE;" + scaleno.ToString() + ";cleartare;");
        }

        public bool DoScaleZero(int scaleno)
        {
            if (scaleno == -1)
                scaleno = _currentscale > scaleNames?.Count() ? 1 : _currentscale;
            return sendRequest("SCALE;" + scaleno.ToString() + ";zero;");
        }

        public bool scaleWeightStd(int scaleno, float weight)
        {
            if (scaleno == -1)
                scaleno = _currentscale - 1;
            // The scale number is sent as scaleno + 1, while DoTare, DoScaleZero and the others
            // send it unchanged; so -1, the current scale, becomes its number less 1.
            return sendRequest("SCALE;" + (scaleno + 1).ToString() + ";setweistd;" + weight.ToString());
        }

        public bool setScaleStd(int scaleno, string std)
        {
            // One is subtracted here and added back when sending, so -1 with current scale 2 sends
            // "2". An explicit scaleno is 0-based: 0 sends "1".
            if (scaleno == -1)
                scaleno = (_currentscale > scaleNames?.Count() ? 1 : _currentscale) - 1;

            return sendRequest("SCALE;" + (scaleno + 1).ToString() + ";setstd;" + std);
        }

        public bool DoTareDigital(int scaleno, string tare)
        {
            if (scaleno == -1)
                scaleno = _currentscale > scaleNames?.Count() ? 1 : _currentscale;
            // The tare value is sent as given, between ';' separators.
            return sendRequest("SCALE;" + scaleno.ToString() + ";taredigital;" + tare + ";");
        }

        public bool DoTare(int scaleno)
        {
            if (scaleno == -1)
                scaleno = _currentscale > scaleNames?.Count() ? 1 : _currentscale;

            Logs.WriteLog("去皮IO:", DateTime.Now.ToString());
            // sendRequest allows this command a longer wait because it contains "tare".
            return sendRequest("SCALE;" + scaleno.ToString() + ";tare;");
        }

        public string getScaleStd(int scaleno)
        {
            int cnt = 0;

            // Returns "" after 41 tries of 50 ms, about 2 s.
            while (Interlocked.Exchange(ref enter_timer_flag_io, 1) != 0)
            {
                Thread.Sleep(50);
                cnt++;
                if (cnt > 40) return ""; //2s?
            }

            try
            {

                if (_currentscale == scaleno)
                {
                }

                // Adds 1 to scaleno, so the caller passes a 0-based number, and -1 is not mapped
                // to the current scale.
                String req = "SCALE;" + (scaleno + 1).ToString() + ";getstd;";
                string response = IOServer.Instance.dealMsg(req);
                // The lock is released before parsing. A short reply then throws
                // IndexOutOfRangeException, which the catch turns into "".
                Interlocked.Exchange(ref enter_timer_flag_io, 0);
                var datas = response.Split('|');
                var vals = datas[0].Split(';');

                if (vals[1] == "ok")
                {
                    return vals[2];
                }
                return "";
            }
            catch (Exception er)
            {
                Interlocked.Exchange(ref enter_timer_flag_io, 0);
                return "";
            }
        }

        public scaleDatas getDatas(int? scaleno)
        {
            // Null or -1 selects the current scale, falling back to 1 when it exceeds the known
            // count. Before getScaleCount has filled scaleNames the current scale is used as it is.
            if (scaleno == null || scaleno == -1)//当前
                scaleno = _currentscale > scaleNames?.Count() ? 1 : _currentscale;
            

            string resp = "";
            
            // A single attempt: if another request holds the lock, _sd comes back unchanged with
            // its previous values and iserr.
            if (Interlocked.Exchange(ref enter_timer_flag_io, 1) == 0)
            {
                try
                {
                    //发送获取所有信息指令
                    String req = "SCALE;" + scaleno.ToString() + ";all;";
                    resp = IOServer.Instance.dealMsg(req);
                    var datas = resp.Split('|');
                    var vals = datas[0].Split(';');
                    // The reply needs at least fields 0–8 (status plus gross, tare, net, unit and
                    // three flags). On failure only iserr is set, and the other fields keep their
                    // last values.
                    if (vals.Length < 9)
                    {
                        Interlocked.Exchange(ref enter_timer_flag_io, 0);
                        _sd.iserr = true;
                        return _sd;
                    }
                    if (vals.Length < 2)
                    {
                        Interlocked.Exchange(ref enter_timer_flag_io, 0);
                        _sd.iserr = true;
                        return _sd;
                    }
                    if (vals[1] != "ok")
                    {
                        Interlocked.Exchange(ref enter_timer_flag_io, 0);
                        _sd.iserr = true;
                        return _sd;
                    }
                    _sd.iserr = false;
                    _sd.gross = vals[2];
                    _sd.tare = vals[3];
                    _sd.net = vals[4];
                    _sd.unit = vals[5];
                    _sd.isStable = vals[6] == "1";
                    _sd.OVERLOAD = vals[7] == "1";
                    _sd.UNDERLOAD = vals[8] == "1";
                    // Records _currentscale, not the scaleno that was requested.
                    _sd.scaleno = _currentscale;
                    // Fields 9–11 are optional. Parsing stops at the first missing or bad field,
                    // so the values before it are kept and the later ones stay as they were.
                    try
                    {
                        _sd.Increment = double.Parse(vals[9]);
                        _sd.Digitals = int.Parse(vals[10]);
                        _sd.counts = int.Parse(vals[11]);
                    }
                    catch { }
                }
                catch (Exception er)
                {
                    Interlocked.Exchange(ref enter_timer_flag_io, 0);
                    _sd.iserr = true;
                    return _sd;
                }
               
                Interlocked.Exchange(ref enter_timer_flag_io, 0);
            }
            // Callers all get the same object, so a reference they keep changes on the next call.
            return _sd;
        }

        public string GetInfrared()
        {
            string resp = "";
            string result = "";
            if (Interlocked.Exchange(ref enter_timer_flag_io, 1) == 0)
            {
                try
                {

                    String req = "Infrared;all;";
                    resp = IOServer.Instance.dealMsg(req);
                    // This reply is split on '#', not '|'. The result is the first ';' field after
                    // the first '#'. With no '#', indexing throws and "" is returned.
                    var datas = resp.Split('#');
                    var vals = datas[1].Split(';');
                    result = vals[0];
                }
                catch (Exception err)
                {
                    Interlocked.Exchange(ref enter_timer_flag_io, 0);
                    return result;
                }
                Interlocked.Exchange(ref enter_timer_flag_io, 0);
            }
            return result;
        }

        /// <summary>
        /// Returns "0" on a lock timeout (about 2 s) or an error. Field 2 is returned without
        /// checking the status field.
        /// </summary>
        public string getBattery()
        {
            string result = "0";
            string resp = "";
            int cnt = 0;

            while (Interlocked.Exchange(ref enter_timer_flag_io, 1) != 0)
            {
                Thread.Sleep(50);
                cnt++;
                if (cnt > 40) return result; //2s?
            }

            try
            {
                String req = "Battery;";
                resp = IOServer.Instance.dealMsg(req);
                 var datas = resp.Split('|');
                 var vals = datas[0].Split(';');
                 result = vals[2];
            }
            catch (Exception err)
            {
                Interlocked.Exchange(ref enter_timer_flag_io, 0);
                return result;
            }
            Interlocked.Exchange(ref enter_timer_flag_io, 0);
            return result;

        }

        /// <summary>
        /// Sends without taking the lock and returns the raw reply text.
        /// </summary>
        public string sendPosition2Line(string position)
        {
            String req = "Line;" + position;
            return IOServer.Instance.dealMsg(req);
        }

        public int getCounts(int? scaleno)
        {
            if (scaleno == null || scaleno == -1)//当前
                scaleno = _currentscale > scaleNames?.Count() ? 1 : _currentscale;


            string resp = "";
            int cnt = 0;

            // Tries 41 times with 10 ms sleeps, about 410 ms, before returning -1.
            while (Interlocked.Exchange(ref enter_timer_flag_io, 1) != 0)
            {
                Thread.Sleep(10);
                cnt++;
                if (cnt > 40)
                {
                    return -1;
                }
            }

                try
                {
                    //发送获取所有信息指令
                    String req = "SCALE;" + scaleno.ToString() + ";all;";

                    resp = IOServer.Instance.dealMsg(req);

                    var datas = resp.Split('|');
                    var vals = datas[0].Split(';');
                    Interlocked.Exchange(ref enter_timer_flag_io, 0);
                    // Returns only field 11 of the "all" reply. A missing or non-numeric field
                    // goes to the catch, which returns -1 and marks _sd as in error.
                    return int.Parse(vals[11]);
                }
                catch (Exception er)
                {
                    Interlocked.Exchange(ref enter_timer_flag_io, 0);
                    _sd.iserr = true;
                    return -1;
                }

            
        }

        public bool sendPlcData(PlcDatas p) 
        {
            // The fields are joined by ';' with no trailing separator.
            return sendRequest("Plc;" + p.flag_type + ";" + p.location + ";" + p.next_location);
        }

        public bool setLiftingPoker(string pos, string flag)
        {
            return sendRequest("LiftingPoker;" + pos + ";" + flag + ";");
        }

        public bool setLightState(string state)
        {
            return sendRequest("Light;" + state + ";");
        }

        public bool setWarningRed()
        {
            return sendRequest("Lamp;red;");
        }
        public bool setWarningGreen()
        {
            return sendRequest("Lamp;green;");
        }
        public bool setWarningBlue()
        {
            return sendRequest("Lamp;blue;");
        }
        public bool setWarningOff()
        {
            return sendRequest("Lamp;Off;");
        }

        public bool setWarninglocker()
        {
            return sendRequest("Lamp;locker;");
        }

        /// <summary>
        /// Shared path for the command methods: take the lock, send, release, then report whether
        /// the status field is "ok". False means the lock timed out, the status was not "ok", or an
        /// exception occurred.
        /// </summary>
        private bool sendRequest(string req)
        {
            int cnt = 0;
            int maxWaits = 5;
            if (req.Contains("tare"))
            {
                // Any request containing "tare" (tare, cleartare, taredigital) gets 20 waits. The
                // loop returns once cnt exceeds maxWaits, so a normal request gives up after 6 ×
                // 50 = 300 ms and a tare request after 21 × 50 = 1050 ms.
                maxWaits = 20;
            }

            while (Interlocked.Exchange(ref enter_timer_flag_io, 1) != 0)
            {
                Thread.Sleep(50);
                cnt++;
                if (cnt > maxWaits) return false;
            }

            try
            {
                string resp = IOServer.Instance.dealMsg(req);
                // The lock is released right after the reply arrives, so parsing happens outside
                // it.
                Interlocked.Exchange(ref enter_timer_flag_io, 0);

                var datas = resp.Split('|');
                var vals = datas[0].Split(';');
                
                // Success means the status field is "ok"; an error reply may still hold "ok" in
                // the echoed request, as "ret;error|Lamp;locker;;" does.
                if (vals.Length > 1 && vals[1] == "ok")
                {
					return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception err)
            {
                Interlocked.Exchange(ref enter_timer_flag_io, 0);
                return false;
            }
        }

        /// <summary>
        /// Unlike getScaleStd, scaleno is sent unchanged. The result is "-1" on a lock timeout, a
        /// non-ok status or an exception.
        /// </summary>
        public string getScaleIncrement(int scaleno)
        {
            int cnt = 0;
            while (Interlocked.Exchange(ref enter_timer_flag_io, 1) != 0)
            {
                Thread.Sleep(50);
                cnt++;
                if (cnt > 40) return "-1"; //2s?
            }

            try
            {
				if (_currentscale == scaleno)
                {
                }

                String req = "SCALE;" + scaleno.ToString() + ";increment;";
                string response = IOServer.Instance.dealMsg(req);
                Interlocked.Exchange(ref enter_timer_flag_io, 0);
                var datas = response.Split('|');
                var vals = datas[0].Split(';');

                if (vals[1] == "ok")
                {
                    return vals[2];
                }
                return "-1";
            }
            catch (Exception er)
            {
                Interlocked.Exchange(ref enter_timer_flag_io, 0);
                return "-1";
            }
        }

        public void showTest(bool b, System.Windows.Forms.Form f = null)
        {
            if (b)
            {
                // Creates the test form again when it was never made or has been closed, and links
                // it to the first terminal.
                if (IOServer.Instance._frm_test == null || IOServer.Instance._frm_test.IsDisposed)
                {
                    IOServer.Instance._frm_test = new IxteTix.Scaletools.Frm_main();
                    ((WelveTo.Scaletools.ScalesTest)IOServer.Instance._terminals[0])._frm = IOServer.Instance._frm_test;
                }
                if (f != null)
                    IOServer.Instance._frm_test.Owner = f;
                IOServer.Instance._frm_test.Show();
            }
            else
            {
                IOServer.Instance._frm_test.Hide();
            }
        }

        /// <summary>
        /// Expects a status "ok", then the scale count in field 2 and one name per scale from field
        /// 3 on. For example, "…;ok;2;A;B" gives count 2 and names A and B.
        /// </summary>
        private bool getScaleCount()
        {
            int cnt = 0;

            while (Interlocked.Exchange(ref enter_timer_flag_io, 1) != 0)
            {
                Thread.Sleep(50);
                cnt++;
                if (cnt > 40) return false; //2s?
            }

            try
            {
                String req = "SCALE;1;counts;";
                string response = IOServer.Instance.dealMsg(req);
                Interlocked.Exchange(ref enter_timer_flag_io, 0);
                var datas = response.Split('|');
                var vals = datas[0].Split(';');

                if (vals[1] == "ok")
                {
                    _scalescount = int.Parse(vals[2]);
                    scaleNames = new string[_scalescount];
                    for (int i = 0; i < _scalescount; i++)
                    {
                        scaleNames[i] = vals[3 + i];
                    }
                    Interlocked.Exchange(ref enter_timer_flag_io, 0);
                    return true;
                }
                Interlocked.Exchange(ref enter_timer_flag_io, 0);
                return false;
            }
            catch (Exception err)
            {
                Interlocked.Exchange(ref enter_timer_flag_io, 0);
                return false;
            }
        }

        /// <summary>
        /// Sends without the lock and returns the raw reply.
        /// </summary>
        public string DoPrint(string prints)
        {
            int pllen = prints.Length;
            return IOServer.Instance.dealMsg("Print;" + prints);
        }

        /// <summary>
        /// Sends without the lock. Whitespace around the status field is trimmed before it is
        /// compared with "ok".
        /// </summary>
        private bool sendRequests(string req)
        {
            try
            {
                string response = IOServer.Instance.dealMsg(req);
                var datas = response.Split('|');
                var vals = datas[0].Split(';');

                if (vals[1].TrimStart().TrimEnd() == "ok")
                {
                    return true;
                }
                return false;
            }
            catch (Exception err)
            {
                return false;
            }
        }

        /// <summary>
        /// Same reply check as sendRequests, but an exception's message is logged before false is
        /// returned.
        /// </summary>
        private bool sendPrint(string req)
        {
            try
            {
                string response = IOServer.Instance.dealMsg(req);
                var datas = response.Split('|');
                var vals = datas[0].Split(';');
                if (vals[1].TrimStart().TrimEnd() == "ok")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception err)
            {
                Logs.WriteLog("sendPrint Data error:" + err.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Reading filled by getDatas. When iserr is true, the other fields may still hold values from
    /// an earlier successful read.
    /// </summary>
    public class scaleDatas
    {
        public string net;
        public string gross;
        public string tare;
        public string unit;
        public bool isStable;
        public float precision;
        public float Digitals;
        public double Increment;
        public bool command;
        public bool OVERLOAD;
        public bool UNDERLOAD;
        public int scaleno;//当前称台
        public bool iserr;
        public int counts;
    }
}
