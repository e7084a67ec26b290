// Stand-in for the IND880 terminal vendor API (IND880.Advance.APIClient), only the members that
// Scales880A uses. The terminal is reached at host:port over TCP and spoken to in MT-SICS, one
// command per CRLF line: SI (weight), TA (tare query), TA <v> <u> (preset tare), T (tare),
// TAC (clear tare), Z (zero). The scale number is not sent; one connection is one scale.
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using IND880.Advance.APIClient.APIServiceReference;

namespace IND880.Advance.APIClient.APIServiceReference
{
    public enum enumTareResult { Success, Failed }
    public enum enumZeroResult { Success, Failed }
    // Custom stands for any unit the terminal reports that is not in the list.
    public enum enumWeightUnit { Lb, Kg, g, t, ton, Ozt, dwt, Oz, Custom }
    public enum enumScaleStaus { Normal, Overcapacity, Undercapacity }

    public class Weight
    {
        public double WeightValue { get; set; }
        public enumWeightUnit Unit { get; set; }
        public int Digitals { get; set; }
    }

    public class ScaleWeightData
    {
        public Weight GrossWeight { get; set; }
        public Weight TareWeight { get; set; }
        public Weight NetWeight { get; set; }
        public bool WeightStable { get; set; }
        public enumScaleStaus ScaleStatus { get; set; }
    }
}

namespace IND880.Advance.APIClient
{
    public class APIClient
    {
        private readonly string _host;
        private readonly int _port;
        private TcpClient _tcp;
        private StreamReader _in;
        private readonly object _lock = new object();

        public APIClient(string host, int port)
        {
            _host = host;
            _port = port;
            Terminal = new Terminal(this);
        }

        public Terminal Terminal { get; private set; }

        public bool IsConnected { get { return _tcp != null && _tcp.Connected; } }

        // The text is the caller's identification; the device has no use for it.
        public bool ConnectToServer(string info)
        {
            lock (_lock)
            {
                Close();
                try
                {
                    _tcp = new TcpClient(_host, _port);
                    _in = new StreamReader(_tcp.GetStream(), Encoding.ASCII);
                    return true;
                }
                catch (SocketException)
                {
                    Close();
                    return false;
                }
            }
        }

        // Sends one command and returns the reply split into fields. Any failure, timeout
        // included, drops the connection so that replies cannot get out of step.
        internal string[] Send(string cmd, int timeoutMs)
        {
            lock (_lock)
            {
                if (!IsConnected)
                    throw new IOException("not connected to " + _host + ":" + _port);
                try
                {
                    _tcp.ReceiveTimeout = timeoutMs;
                    byte[] b = Encoding.ASCII.GetBytes(cmd + "\r\n");
                    _tcp.GetStream().Write(b, 0, b.Length);
                    string reply = _in.ReadLine();
                    if (reply == null)
                        throw new IOException("connection closed by " + _host + ":" + _port);
                    return reply.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                }
                catch
                {
                    Close();
                    throw;
                }
            }
        }

        private void Close()
        {
            if (_tcp != null)
                _tcp.Close();
            _tcp = null;
            _in = null;
        }
    }

    public class Terminal
    {
        private readonly APIClient _client;

        internal Terminal(APIClient client)
        {
            _client = client;
        }

        public Scale Scale(int scaleNo)
        {
            return new Scale(_client);
        }
    }

    public class Scale
    {
        private const int DefaultTimeout = 2000;
        private readonly APIClient _client;

        internal Scale(APIClient client)
        {
            _client = client;
        }

        public ScaleWeightData GetScaleWeight()
        {
            string[] si = _client.Send("SI", DefaultTimeout);
            if (si.Length < 2 || si[0] != "S")
                throw new IOException("unexpected reply to SI: " + string.Join(" ", si));
            Weight tare = TareWeight;
            ScaleWeightData d = new ScaleWeightData();
            d.WeightStable = si[1] == "S";
            d.ScaleStatus = si[1] == "+" ? enumScaleStaus.Overcapacity
                : si[1] == "-" ? enumScaleStaus.Undercapacity : enumScaleStaus.Normal;
            if (si[1] == "S" || si[1] == "D")
                d.NetWeight = ParseWeight(si, 2);
            else
                d.NetWeight = new Weight { Unit = tare.Unit, Digitals = tare.Digitals };
            d.TareWeight = tare;
            d.GrossWeight = new Weight
            {
                WeightValue = Math.Round(d.NetWeight.WeightValue + tare.WeightValue, d.NetWeight.Digitals),
                Unit = d.NetWeight.Unit,
                Digitals = d.NetWeight.Digitals
            };
            return d;
        }

        public Weight TareWeight
        {
            get
            {
                string[] r = _client.Send("TA", DefaultTimeout);
                if (!Is(r, "TA", "A"))
                    throw new IOException("unexpected reply to TA: " + string.Join(" ", r));
                return ParseWeight(r, 2);
            }
        }

        public enumTareResult TareScale(Weight tare)
        {
            string v = tare.WeightValue.ToString("F" + tare.Digitals, CultureInfo.InvariantCulture);
            string[] r = _client.Send("TA " + v + " " + UnitText(tare.Unit), DefaultTimeout);
            return Is(r, "TA", "A") ? enumTareResult.Success : enumTareResult.Failed;
        }

        // The argument is how long to wait for the terminal, in milliseconds.
        public enumTareResult TareScale(int timeout)
        {
            return Is(_client.Send("T", timeout), "T", "S") ? enumTareResult.Success : enumTareResult.Failed;
        }

        public enumTareResult ClearTare()
        {
            return Is(_client.Send("TAC", DefaultTimeout), "TAC", "A") ? enumTareResult.Success : enumTareResult.Failed;
        }

        public enumZeroResult ZeroScale(int timeout)
        {
            return Is(_client.Send("Z", timeout), "Z", "A") ? enumZeroResult.Success : enumZeroResult.Failed;
        }

        // The resolution is taken from the number of decimals of the weight the terminal reports.
        public ScaleSetting Setting
        {
            get
            {
                string[] si = _client.Send("SI", DefaultTimeout);
                if (si.Length < 3 || si[0] != "S")
                    throw new IOException("unexpected reply to SI: " + string.Join(" ", si));
                int digits = ParseWeight(si, 2).Digitals;
                return new ScaleSetting { Range1 = new ScaleRange { Resolution = Math.Round(Math.Pow(10, -digits), digits) } };
            }
        }

        private static bool Is(string[] reply, string cmd, string status)
        {
            return reply.Length >= 2 && reply[0] == cmd && reply[1] == status;
        }

        // fields[i] is the value and fields[i + 1] the unit.
        private static Weight ParseWeight(string[] fields, int i)
        {
            if (fields.Length < i + 2)
                throw new IOException("no weight in reply: " + string.Join(" ", fields));
            string v = fields[i];
            int dot = v.IndexOf('.');
            enumWeightUnit unit;
            if (!Enum.TryParse(fields[i + 1], true, out unit) || !Enum.IsDefined(typeof(enumWeightUnit), unit))
                unit = enumWeightUnit.Custom;
            return new Weight
            {
                WeightValue = double.Parse(v, CultureInfo.InvariantCulture),
                Unit = unit,
                Digitals = dot < 0 ? 0 : v.Length - dot - 1
            };
        }

        private static string UnitText(enumWeightUnit unit)
        {
            return unit.ToString().ToLowerInvariant();
        }
    }

    public class ScaleSetting
    {
        public ScaleRange Range1 { get; set; }
    }

    public class ScaleRange
    {
        public double Resolution { get; set; }
    }
}
