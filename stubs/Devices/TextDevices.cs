// Stand-ins for the serial scales that speak text: MT-SICS terminals and balances (also over TCP,
// as the IND880 terminal and ScalesSicsTCP's device), the indicators that answer a poll with one
// fixed-column line (OHAUS, NV622, UWM/SBC, KHW30, TBS6CWE, DH224, SXTC, TT11B, YUBO833) and the
// ORMT indicator that streams its weight. The binary ones (YUBO, xBPI) are in BinaryDevices.cs.
// Each reply is laid out where the project's driver for that type reads it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Devices
{
    public static class TextDevices
    {
        public static Device Create(string kind)
        {
            switch (kind)
            {
                case "sics": case "sics_ohaus": case "range7000": case "jk09s": case "sicstcp":
                    return new Sics();
                // Polled(weight, tare, clear, zero request, reply); a request ends with its keyword.
                case "ohausrange": case "ohauspr":
                    return new Polled("P", "T", "0T", "Z", d => $"{Device.Num(d.Net),11} {d.Unit,-11}\r\n");
                case "nv622":
                    return new Polled("P", "T", "0T", "Z", d => $"{Device.Num(d.Net),10} {d.Unit,-2}  \r\n");
                case "uwm": case "sbc":
                    return new Polled("\x1bP", "\x1bT", null, "\x1bZ", d => $"{(d.Tare == 0 ? 'G' : 'N')}     {Sign(d.Net)} {Fit(d.Net, 8, ' ')} {d.Unit,-3}\r\n");
                case "khw30":
                    return new Polled("RN", "ST", null, "SZ", d => $"{State(d)},{Mode(d)},{Sign(d.Net)}{Fit(d.Net, 7, '0')}{d.Unit,-3}\r\n");
                case "tbs6cwe":
                    return new Polled("R", "T", null, "Z", d => $"{State(d)},{Mode(d)},{Sign(d.Net)}{Fit(d.Net, 7, '0')}{d.Unit,-2}\r\n") { EachByte = true };
                case "dh224":
                    return new Polled("P", "T", null, "Z", d => $"{State(d)}{Sign(d.Net) + Fit(d.Net, 8, ' ').Trim(),9} {d.Unit}\r\n") { EachByte = true };
                case "sxtc":
                    return new Polled("R", "T", null, "Z", d => $"{(d.Tare == 0 ? 'G' : 'N')}    {Sign(d.Net)}{Fit(d.Net, 8, ' ')} {d.Unit,-2}\r\n") { EachByte = true };
                case "tt11b":
                    return new Polled("READ", "TARE", "CLEAR", "ZERO", d => $"{State(d)},{Mode(d)},{Device.Num(d.Net)}\r\n") { Preset = "TMAC", AnswerAll = true };
                case "yubo833":
                    return new Polled("R", "T", null, "Z", d => $"wn{Sign(d.Net)}{Fit(d.Net, 6, '0')}{d.Unit,-2}\n") { AnswerAll = true };
                case "ormt":
                    return new Ormt();
                case "yubo":
                    return new Yubo();
                case "xbpi":
                    return new Xbpi();
            }
            return null;
        }

        static string Mode(Device d) { return d.Tare == 0 ? "GS" : "NT"; }

        // ST stable, US while the load moves.
        static string State(Device d) { return d.Motion ? "US" : "ST"; }

        static string Sign(double v) { return v < 0 ? "-" : "+"; }

        // |v| in exactly width characters, with as many of 2 decimals as fit, padded on the left.
        static string Fit(double v, int width, char pad)
        {
            string s = "";
            for (int dec = 2; dec >= 0; dec--)
            {
                s = Math.Abs(v).ToString("F" + dec, CultureInfo.InvariantCulture);
                if (s.Length <= width)
                    break;
            }
            return s.PadLeft(width, pad);
        }

        internal static bool TryNum(string s, out double v)
        {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        internal static readonly Encoding Bytes = Encoding.GetEncoding(28591);

        internal static void Send(Stream link, string text)
        {
            byte[] b = Bytes.GetBytes(text);
            link.Write(b, 0, b.Length);
            link.Flush();
        }

        // The requests read from the link: lines ended by CR or LF, or single bytes for the
        // indicators polled with one letter; blanks around them dropped. Ends with the link.
        internal static IEnumerable<string> Requests(Stream link, bool eachByte)
        {
            var line = new StringBuilder();
            var buf = new byte[256];
            int n;
            while ((n = link.Read(buf, 0, buf.Length)) > 0)
                for (int i = 0; i < n; i++)
                {
                    char c = (char)buf[i];
                    if (c == '\r' || c == '\n' || eachByte)
                    {
                        if (eachByte)
                            line.Append(c);
                        string r = line.ToString().Trim();
                        line.Clear();
                        if (r.Length > 0)
                            yield return r;
                    }
                    else
                        line.Append(c);
                }
        }

        internal static string Show(string request)
        {
            return string.Concat(request.Select(c => c < ' ' || c > '~' ? "<" + ((int)c).ToString("X2") + ">" : c.ToString()));
        }

        // MT-SICS: SI/SIU/S weight ("S D" while the load moves), T tare, TA query or preset tare,
        // TAC clear, Z zero, ZA zero query; "ES" for anything else.
        class Sics : Device
        {
            public override void Serve(Stream link)
            {
                foreach (string r in Requests(link, false))
                    Send(link, Answer(r.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) + "\r\n");
            }

            string W(double v) { return $"{Num(v),10} {Unit}"; }

            string Answer(string[] w)
            {
                double v;
                switch (w[0])
                {
                    case "S": case "SI": case "SIU":
                        return (Motion ? "S D " : "S S ") + W(Net);
                    case "T":
                        TareNow();
                        return "T S " + W(Tare);
                    case "TA":
                        if (w.Length > 1)
                        {
                            if (!TryNum(w[1], out v))
                                return "TA L";
                            PresetTare(v);
                        }
                        return "TA A " + W(Tare);
                    case "TAC":
                        ClearTare();
                        return "TAC A " + W(Net);
                    case "Z":
                        ZeroNow();
                        return "Z A";
                    case "ZA":
                        return "ZA A " + W(Zero);
                }
                Console.Error.WriteLine("unknown request " + Show(string.Join(" ", w)));
                return "ES";
            }
        }

        // Answers the weight request with the reply line; tare, clear, zero and preset tare
        // (keyword followed by the value) change the state and are answered only if AnswerAll.
        class Polled : Device
        {
            readonly string weight, tare, clear, zero;
            readonly Func<Device, string> reply;
            public bool EachByte, AnswerAll;
            public string Preset;

            public Polled(string weight, string tare, string clear, string zero, Func<Device, string> reply)
            {
                this.weight = weight; this.tare = tare; this.clear = clear; this.zero = zero; this.reply = reply;
            }

            public override void Serve(Stream link)
            {
                foreach (string r in Requests(link, EachByte))
                {
                    double v;
                    if (clear != null && r.EndsWith(clear))
                        ClearTare();
                    else if (Preset != null && r.Contains(Preset) && TryNum(r.Substring(r.IndexOf(Preset) + Preset.Length), out v))
                        PresetTare(v);
                    else if (r.EndsWith(tare))
                        TareNow();
                    else if (r.EndsWith(zero))
                        ZeroNow();
                    else if (!r.EndsWith(weight))
                    {
                        Console.Error.WriteLine("unknown request " + Show(r));
                        continue;
                    }
                    else
                    {
                        Send(link, reply(this));
                        continue;
                    }
                    if (AnswerAll)
                        Send(link, reply(this));
                }
            }
        }

        // Sends "." + the net weight in 6 characters written backwards + "=" every 100 ms, unasked.
        class Ormt : Device
        {
            public override void Serve(Stream link)
            {
                while (true)
                {
                    double net = Net;
                    string w = net < 0 ? "-" + Fit(net, 5, '0') : Fit(net, 6, '0');
                    Send(link, "." + new string(w.Reverse().ToArray()) + "=");
                    Thread.Sleep(100);
                }
            }
        }
    }
}
