// Device stand-in: the Modbus slaves the library talks to through IOServers.Scaletools.modbus
// (RTU over serial), ACS_W_YINGZHAN_Cmd (RTU frames over TCP) and Modbus_TCP (MBAP): weighing
// indicators, the signal lamp, the line PLC, the battery, the belt scale and the line controller.
// Not a driver; it plays the device's side. Register and coil numbers are protocol addresses
// (0-based); every slave id is answered.
using System;
using System.Collections.Generic;
using System.IO;

namespace Devices
{
    /// <summary>
    /// One register table and one coil table serve every read, so function 4 returns the same words
    /// as function 3 and function 2 the same bits as function 1. The Modbus standard keeps input
    /// registers and discrete inputs in tables of their own. Each kind's weight registers are
    /// refilled from the load before every register read. Writes to a kind's command registers or
    /// coils zero the scale, tare it or clear the tare.
    /// </summary>
    public static class ModbusDevices
    {
        // RTU over serial: st550 st550s xk3101c1 ind320l ifs hzyb620rtu ykxq lamp plc battery;
        // RTU frames over TCP: acs; Modbus TCP: belt linetcp.
        public static Device Create(string kind)
        {
            switch (kind)
            {
                case "st550": case "st550s": case "xk3101c1": case "ind320l": case "ifs":
                case "hzyb620rtu": case "ykxq": case "lamp": case "plc": case "battery":
                case "acs": case "belt": case "linetcp":
                    return new ModbusSlave(kind);
                default:
                    return null;
            }
        }
    }

    public class ModbusSlave : Device
    {
        private readonly string kind;
        private readonly bool mbap;
        private readonly ushort[] regs = new ushort[65536];
        private readonly bool[] coils = new bool[65536];
        private bool corruptNext;

        public ModbusSlave(string kind)
        {
            this.kind = kind;
            mbap = kind == "belt" || kind == "linetcp";
            switch (kind)
            {
                case "st550":
                case "st550s":
                    // Increment code 6 = 0.01 (2 decimals), unit code 0 = kg, capacity 60;
                    // stability registers 8, 9, 34 hold 0 = stable.
                    regs[14] = regs[15] = 6;
                    SetFloat(10, 60, true);
                    SetFloat(12, 60, true);
                    break;
                case "xk3101c1":
                    regs[3] = 1;   // increment 1 / 10^2
                    regs[4] = 2;   // decimals
                    break;
                case "ind320l":
                    // Low nibble 0011 = increment 0.01, 2 digits; 0x2000 set would mean motion.
                    regs[3] = 3;
                    break;
                case "ifs":
                    regs[42] = 1;  // bit 0: stable
                    break;
                case "ykxq":
                    regs[13] = 1;  // non-zero: stable
                    break;
                case "battery":
                    regs[0] = 80;  // level
                    break;
                case "acs":
                    Unit = "g";
                    break;
            }
        }

        public override bool Command(string[] words)
        {
            int addr, value;
            if (words.Length == 3 && words[0] == "reg" && int.TryParse(words[1], out addr) && addr >= 0 && addr < 65536
                && int.TryParse(words[2], out value))
            {
                lock (Sync) regs[addr] = (ushort)value;
                return true;
            }
            if (words.Length == 3 && words[0] == "coil" && int.TryParse(words[1], out addr) && addr >= 0 && addr < 65536
                && (words[2] == "0" || words[2] == "1"))
            {
                lock (Sync) coils[addr] = words[2] == "1";
                return true;
            }
            if (words.Length == 1 && words[0] == "corrupt")
            {
                // The next reply goes out damaged: bad CRC, or a wrong transaction id over MBAP.
                lock (Sync) corruptNext = true;
                return true;
            }
            return false;
        }

        public override void Serve(Stream link)
        {
            // Mono's buffered FileStream sends bytes it has read back out with the next write;
            // an unbuffered stream over the same pty handle does not.
            FileStream file = link as FileStream;
            if (file != null)
            {
                link = new FileStream(file.SafeFileHandle, FileAccess.ReadWrite, 1);
            }
            try
            {
                if (mbap)
                {
                    ServeMbap(link);
                }
                else
                {
                    ServeRtu(link);
                }
            }
            catch (IOException)
            {
                // Link closed.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        // RTU frames: the length follows from the function code; a frame with a bad CRC is
        // dropped, and bytes that start no known request are discarded.
        private void ServeRtu(Stream link)
        {
            List<byte> buf = new List<byte>();
            byte[] chunk = new byte[512];
            while (true)
            {
                int need = buf.Count < 2 ? -1 : RtuLength(buf);
                if (need == 0)
                {
                    buf.Clear();
                    continue;
                }
                if (need < 0 || buf.Count < need)
                {
                    int n = link.Read(chunk, 0, chunk.Length);
                    if (n <= 0) return;
                    for (int i = 0; i < n; i++) buf.Add(chunk[i]);
                    continue;
                }
                byte[] frame = buf.GetRange(0, need).ToArray();
                buf.RemoveRange(0, need);
                if (Crc(frame, need - 2) != (frame[need - 2] | (frame[need - 1] << 8)))
                {
                    continue;
                }
                byte[] pdu = new byte[need - 3];
                Array.Copy(frame, 1, pdu, 0, pdu.Length);
                byte[] answer = Handle(pdu);
                byte[] reply = new byte[answer.Length + 3];
                reply[0] = frame[0];
                Array.Copy(answer, 0, reply, 1, answer.Length);
                ushort crc = Crc(reply, reply.Length - 2);
                lock (Sync)
                {
                    if (corruptNext) crc ^= 0x5A5A;
                    corruptNext = false;
                }
                reply[reply.Length - 2] = (byte)crc;
                reply[reply.Length - 1] = (byte)(crc >> 8);
                link.Write(reply, 0, reply.Length);
                link.Flush();
            }
        }

        // Request length from slave id and function code (and the byte count of 15/16); -1 when
        // more bytes are needed to tell, 0 for an unknown function.
        private static int RtuLength(List<byte> buf)
        {
            switch (buf[1])
            {
                case 1: case 2: case 3: case 4: case 5: case 6:
                    return 8;
                case 15: case 16:
                    return buf.Count < 7 ? -1 : 9 + buf[6];
                default:
                    // An unknown function code drops the whole buffered input without a reply,
                    // whereas a standard slave answers an intact frame with exception 1. Because
                    // of this, the default case of Handle is reached only over MBAP.
                    return 0;
            }
        }

        private void ServeMbap(Stream link)
        {
            while (true)
            {
                byte[] head = ReadFully(link, 7);
                if (head == null) return;
                int length = (head[4] << 8) | head[5];
                if (length < 2) return;
                byte[] pdu = ReadFully(link, length - 1);
                if (pdu == null) return;
                byte[] answer = Handle(pdu);
                byte[] reply = new byte[7 + answer.Length];
                // The protocol identifier in bytes 2-3 is neither checked nor set but copied back
                // as received, whereas the Modbus TCP specification has it always 0.
                Array.Copy(head, reply, 4);
                reply[4] = (byte)((answer.Length + 1) >> 8);
                reply[5] = (byte)(answer.Length + 1);
                reply[6] = head[6];
                Array.Copy(answer, 0, reply, 7, answer.Length);
                lock (Sync)
                {
                    if (corruptNext) reply[1] ^= 0x5A;
                    corruptNext = false;
                }
                link.Write(reply, 0, reply.Length);
                link.Flush();
            }
        }

        private static byte[] ReadFully(Stream link, int count)
        {
            byte[] b = new byte[count];
            for (int off = 0; off < count; )
            {
                int n = link.Read(b, off, count - off);
                if (n <= 0) return null;
                off += n;
            }
            return b;
        }

        // Answers one request PDU (function code first) with the reply PDU.
        private byte[] Handle(byte[] pdu)
        {
            byte fn = pdu[0];
            // Any request PDU shorter than five bytes gets exception 3, even for an unsupported
            // function. A standard slave checks the function code first and answers exception 1 in
            // that case.
            if (pdu.Length < 5) return Fault(fn, 3);
            int addr = (pdu[1] << 8) | pdu[2];
            int arg = (pdu[3] << 8) | pdu[4];
            lock (Sync)
            {
                switch (fn)
                {
                    case 1:
                    case 2:
                        {
                            if (arg < 1 || arg > 2000) return Fault(fn, 3);
                            if (addr + arg > 65536) return Fault(fn, 2);
                            byte[] r = new byte[2 + (arg + 7) / 8];
                            r[0] = fn;
                            r[1] = (byte)(r.Length - 2);
                            for (int i = 0; i < arg; i++)
                                if (coils[addr + i]) r[2 + i / 8] |= (byte)(1 << (i % 8));
                            return r;
                        }
                    case 3:
                    case 4:
                        {
                            if (arg < 1 || arg > 125) return Fault(fn, 3);
                            if (addr + arg > 65536) return Fault(fn, 2);
                            UpdateWeight();
                            byte[] r = new byte[2 + 2 * arg];
                            r[0] = fn;
                            r[1] = (byte)(2 * arg);
                            for (int i = 0; i < arg; i++)
                            {
                                r[2 + 2 * i] = (byte)(regs[addr + i] >> 8);
                                r[3 + 2 * i] = (byte)regs[addr + i];
                            }
                            return r;
                        }
                    case 5:
                        {
                            if (arg != 0xFF00 && arg != 0) return Fault(fn, 3);
                            coils[addr] = arg != 0;
                            Report(Tag + "coil " + addr + (arg != 0 ? " on" : " off"));
                            CoilWritten(addr, arg != 0);
                            return Echo(pdu);
                        }
                    case 6:
                        regs[addr] = (ushort)arg;
                        Report(Tag + "write " + addr + " = " + (short)arg);
                        Written(addr, 1);
                        return Echo(pdu);
                    case 15:
                    case 16:
                        {
                            int bytes = fn == 15 ? (arg + 7) / 8 : 2 * arg;
                            // Quantities are checked only against the byte count and the PDU
                            // length. The standard's upper limits of 1968 coils for function 15
                            // and 123 registers for function 16 are not enforced.
                            if (arg < 1 || pdu.Length < 6 || pdu[5] != bytes || pdu.Length < 6 + bytes) return Fault(fn, 3);
                            if (addr + arg > 65536) return Fault(fn, 2);
                            for (int i = 0; i < arg; i++)
                            {
                                if (fn == 15)
                                {
                                    coils[addr + i] = (pdu[6 + i / 8] >> (i % 8) & 1) == 1;
                                    Report(Tag + "coil " + (addr + i) + (coils[addr + i] ? " on" : " off"));
                                    CoilWritten(addr + i, coils[addr + i]);
                                }
                                else
                                {
                                    regs[addr + i] = (ushort)((pdu[6 + 2 * i] << 8) | pdu[7 + 2 * i]);
                                    Report(Tag + "write " + (addr + i) + " = " + (short)regs[addr + i]);
                                }
                            }
                            if (fn == 16) Written(addr, arg);
                            return Echo(pdu);
                        }
                    default:
                        return Fault(fn, 1);
                }
            }
        }

        private static byte[] Echo(byte[] pdu)
        {
            byte[] r = new byte[5];
            Array.Copy(pdu, r, 5);
            return r;
        }

        private static byte[] Fault(byte fn, byte code)
        {
            return new byte[] { (byte)(fn | 0x80), code };
        }

        // Weight registers in each driver's layout, filled before every read (under Sync).
        private void UpdateWeight()
        {
            double net = Net;
            switch (kind)
            {
                case "st550":
                case "st550s":
                    // Floats, low word first: net 0-1 / 4-5 / 30-31, tare 2-3 / 6-7 / 32-33.
                    foreach (int at in new[] { 0, 4, 30 })
                    {
                        SetFloat(at, net, true);
                        SetFloat(at + 2, Tare, true);
                    }
                    break;
                case "xk3101c1":
                    {
                        double scale = Math.Pow(10, (short)regs[4]);
                        regs[1] = (ushort)(short)Math.Round(Tare * scale);
                        regs[2] = (ushort)(short)Math.Round(net * scale);
                        break;
                    }
                case "ind320l":
                    {
                        // Counts of the increment chosen by the low nibble of register 3.
                        double inc = Ind320Increment(regs[3] & 0xF);
                        regs[1] = (ushort)(short)Math.Round(net / inc);
                        regs[8] = (ushort)(short)Math.Round(Tare / inc);
                        break;
                    }
                case "ifs":
                    // int32 high word first, in 0.01 g: the driver divides kg by 1000 and then by 10
                    // for each of the config's Digital, here Digital="2".
                    SetInt(116, (int)Math.Round(net * 100000));
                    SetInt(118, (int)Math.Round(Tare * 100000));
                    break;
                case "hzyb620rtu":
                    SetInt(25, (int)Math.Round(net * 100000));
                    break;
                case "ykxq":
                    SetFloat(25, net, true);
                    SetFloat(22, Tare, true);
                    break;
                case "acs":
                    {
                        // int32 in 0.01 g, register 4 the low word, 5 the high word.
                        int v = (int)Math.Round(net * 100);
                        regs[4] = (ushort)v;
                        regs[5] = (ushort)(v >> 16);
                        break;
                    }
                case "belt":
                    SetFloat(118, net, false);
                    break;
            }
        }

        private static double Ind320Increment(int code)
        {
            double[] steps = { 0.001, 0.002, 0.005, 0.01, 0.02, 0.05, 0.1, 0.2, 0.5, 1, 2, 5, 10, 20, 50 };
            return code < steps.Length ? steps[code] : 1;
        }

        // Acts on command and preset-tare registers after a write of count registers at addr.
        private void Written(int addr, int count)
        {
            for (int a = addr; a < addr + count; a++)
            {
                int v = regs[a];
                switch (kind)
                {
                    case "st550":
                    case "st550s":
                        if (a == 22 || a == 23 || a == 38)
                            Act(v == 1 ? "zero" : v == 2 ? "tare" : v == 4 ? "clear" : null);
                        if ((a == 18 || a == 20 || a == 36) && addr + count >= a + 2)
                            PresetTare(GetFloat(a));
                        break;
                    case "xk3101c1":
                        if (a == 26)
                            Act(v == 1 ? "zero" : v == 2 ? "tare" : v == 4 ? "clear" : null);
                        break;
                    case "ind320l":
                        if (a == 100)
                            Act(v == 0x4000 ? "zero" : v == 0x1000 ? "tare" : v == 0x2000 ? "clear" : null);
                        // The driver's keyboard tare writes a float to registers 0-1.
                        if (a == 0 && count >= 2)
                            PresetTare(GetFloat(0));
                        break;
                    case "ifs":
                        if (a == 98) Act("zero");
                        if (a == 39) Act(v == 1 ? "tare" : v == 0 ? "clear" : null);
                        if ((a == 18 || a == 20) && addr + count >= a + 2)
                            PresetTare(GetFloat(a));
                        break;
                    case "hzyb620rtu":
                        if (a == 0 && v == 1) Act("zero");
                        break;
                    case "ykxq":
                        if (a == 12 && v == 1) Act("zero");
                        if (a == 11 && v == 1) Act("tare");
                        break;
                }
            }
        }

        private void CoilWritten(int addr, bool on)
        {
            if (kind == "acs" && on)
                Act(addr == 1000 ? "zero" : addr == 1002 ? "tare" : addr == 1003 ? "clear" : null);
        }

        private void Act(string what)
        {
            switch (what)
            {
                case "zero": ZeroNow(); break;
                case "tare": TareNow(); break;
                case "clear": ClearTare(); break;
            }
        }

        private void SetFloat(int at, double value, bool lowWordFirst)
        {
            uint bits = BitConverter.ToUInt32(BitConverter.GetBytes((float)value), 0);
            regs[at] = (ushort)(lowWordFirst ? bits : bits >> 16);
            regs[at + 1] = (ushort)(lowWordFirst ? bits >> 16 : bits);
        }

        // Low word first, as the drivers' float2short sends it.
        private float GetFloat(int at)
        {
            return BitConverter.ToSingle(BitConverter.GetBytes((uint)(regs[at] | (regs[at + 1] << 16))), 0);
        }

        private void SetInt(int at, int value)
        {
            regs[at] = (ushort)(value >> 16);
            regs[at + 1] = (ushort)value;
        }

        private static ushort Crc(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }
    }
}
