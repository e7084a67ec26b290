// Stand-ins for the serial scales with binary frames: the YUBO four-channel terminal (ScalesYUBO)
// and the Sartorius xBPI balance (ScalesXbpi). Frames are laid out where those drivers read them.
// "mute on|off" makes either stop (or again start) taking and answering requests, as a device
// that is switched off or unplugged.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Devices
{
    // Requests 02 <ch A..D> <cmd> <c1 c2> 03: C net, D tare, E tare command, F zero; c1 c2 the
    // check of ch and cmd. Answer 02 <ch> <cmd lower case> <value in 10 characters> <c1 c2> 03,
    // the value being the tare for D, the net otherwise. Channel A takes the stdin number,
    // "load <1-4> <w>" sets any channel.
    class Yubo : Device
    {
        readonly Device[] channels;
        bool mute;

        public Yubo()
        {
            Tag = "A ";
            channels = new Device[] { this, new Channel("B "), new Channel("C "), new Channel("D ") };
        }

        class Channel : Device
        {
            public Channel(string tag) { Tag = tag; }
            public override void Serve(Stream link) { throw new NotSupportedException(); }
        }

        public override bool Command(string[] words)
        {
            int ch;
            double w;
            if (words.Length == 2 && words[0] == "mute" && (words[1] == "on" || words[1] == "off"))
            {
                lock (Sync) mute = words[1] == "on";
                return true;
            }
            if (words.Length != 3 || words[0] != "load" || !int.TryParse(words[1], out ch) || ch < 1 || ch > 4 || !TextDevices.TryNum(words[2], out w))
                return false;
            channels[ch - 1].SetLoad(w);
            Report(channels[ch - 1].Tag + "load " + Num(w));
            return true;
        }

        // The check of ScalesYUBO.GetBCCs: the first digit of each nibble XORed together, for
        // high and low nibbles apart, each result again as its first digit.
        static byte[] Check(IEnumerable<byte> data)
        {
            int high = 0, low = 0;
            foreach (byte b in data)
            {
                high ^= (b >> 4).ToString()[0];
                low ^= (b & 15).ToString()[0];
            }
            return new[] { (byte)high.ToString()[0], (byte)low.ToString()[0] };
        }

        public override void Serve(Stream link)
        {
            var frame = new List<byte>();
            int b;
            while ((b = link.ReadByte()) >= 0)
            {
                if (b == 0x02)
                    frame.Clear();
                frame.Add((byte)b);
                if (b != 0x03)
                    continue;
                lock (Sync)
                    if (mute)
                        continue;
                if (frame[0] != 0x02 || frame.Count != 6 || frame[1] < 'A' || frame[1] > 'D' || !Check(frame.Skip(1).Take(2)).SequenceEqual(frame.Skip(3).Take(2)))
                {
                    Console.Error.WriteLine("bad frame " + BitConverter.ToString(frame.ToArray()));
                    frame.Clear();
                    continue;
                }
                Device c = channels[frame[1] - 'A'];
                char cmd = (char)frame[2];
                if (cmd == 'E')
                    c.TareNow();
                else if (cmd == 'F')
                    c.ZeroNow();
                else if (cmd != 'C' && cmd != 'D')
                {
                    Console.Error.WriteLine("unknown command " + cmd);
                    continue;
                }
                var reply = new List<byte> { frame[1], (byte)char.ToLower(cmd) };
                reply.AddRange(TextDevices.Bytes.GetBytes($"{Num(cmd == 'D' ? c.Tare : c.Net),10}"));
                reply.AddRange(Check(reply));
                reply.Insert(0, 0x02);
                reply.Add(0x03);
                link.Write(reply.ToArray(), 0, reply.Count);
                link.Flush();
            }
        }
    }

    // Requests <n> <n bytes>, the last byte the sum of the others: 04 01 09 1E 2C net,
    // 04 01 09 22 30 tare, 04 01 09 16 24 tare command. A value is answered
    // 0B <address> <command> <big-endian float>, the tare command 03 <address> <command> <sum>.
    // "split on|off": a value reply goes out in two parts 20 ms apart, as a serial line may
    // deliver it.
    class Xbpi : Device
    {
        bool mute, split;

        public override bool Command(string[] words)
        {
            if (words.Length != 2 || (words[0] != "mute" && words[0] != "split") || (words[1] != "on" && words[1] != "off"))
                return false;
            lock (Sync)
            {
                if (words[0] == "mute")
                    mute = words[1] == "on";
                else
                    split = words[1] == "on";
            }
            return true;
        }

        public override void Serve(Stream link)
        {
            int n;
            while ((n = link.ReadByte()) >= 0)
            {
                var req = new byte[n + 1];
                req[0] = (byte)n;
                for (int i = 1; i <= n; i++)
                {
                    int b = link.ReadByte();
                    if (b < 0)
                        return;
                    req[i] = (byte)b;
                }
                lock (Sync)
                    if (mute)
                        continue;
                if (n < 3 || (byte)req.Take(n).Sum(x => x) != req[n])
                {
                    Console.Error.WriteLine("bad request " + BitConverter.ToString(req));
                    continue;
                }
                byte[] reply;
                if (req[3] == 0x1E || req[3] == 0x22)
                {
                    byte[] f = BitConverter.GetBytes((float)(req[3] == 0x1E ? Net : Tare));
                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(f);
                    reply = new byte[] { 0x0B, req[1], req[3] }.Concat(f).ToArray();
                }
                else if (req[3] == 0x16)
                {
                    TareNow();
                    reply = new byte[] { 0x03, req[1], req[3], (byte)(0x03 + req[1] + req[3]) };
                }
                else
                {
                    Console.Error.WriteLine("unknown request " + BitConverter.ToString(req));
                    continue;
                }
                bool apart;
                lock (Sync) apart = split && reply[0] == 0x0B;
                if (apart)
                {
                    link.Write(reply, 0, 3);
                    link.Flush();
                    Thread.Sleep(20);
                }
                link.Write(reply, apart ? 3 : 0, reply.Length - (apart ? 3 : 0));
                link.Flush();
            }
        }
    }
}
