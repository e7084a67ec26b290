// Device stand-in: the base of every simulated scale, lamp, PLC or controller that the
// drivers of this library talk to. Not a device driver; it plays the device's side.
using System;
using System.Globalization;
using System.IO;

namespace Devices
{
    public abstract class Device
    {
        protected readonly object Sync = new object();

        // Gross load on the platform; changed while running by a number typed on stdin.
        public double Load;
        public double Tare;
        public string Unit = "kg";
        // The load that reads as zero, set by a zero command.
        public double Zero;
        // Put before every report line (e.g. "B " for channel B of a multi-channel terminal).
        public string Tag = "";
        // The load is still moving, set by "motion 1|0" on stdin; shown by the text scales whose
        // reply has a stability field (the Modbus ones take "reg" for theirs).
        public bool Motion;

        public double Gross { get { lock (Sync) return Load - Zero; } }
        public double Net { get { lock (Sync) return Load - Zero - Tare; } }

        public virtual void SetLoad(double load) { lock (Sync) Load = load; }

        // Any other stdin line, split on blanks (e.g. "reg 11 5", "coil 18 1", "motion 1"); false if
        // not understood.
        public virtual bool Command(string[] words)
        {
            if (words.Length != 2 || words[0] != "motion" || (words[1] != "0" && words[1] != "1"))
                return false;
            lock (Sync) Motion = words[1] == "1";
            return true;
        }

        // Answers the driver on one link (a pty end or an accepted TCP connection) until it ends.
        public abstract void Serve(Stream link);

        // The scale commands a driver can give, each reported.
        public void TareNow() { lock (Sync) Tare = Load - Zero; Report(Tag + "tare " + Num(Tare)); }
        public void ClearTare() { lock (Sync) Tare = 0; Report(Tag + "cleartare"); }
        public void PresetTare(double tare) { lock (Sync) Tare = tare; Report(Tag + "presettare " + Num(tare)); }
        // Zeroing also drops the tare, so the present load reads zero gross and net.
        public void ZeroNow() { lock (Sync) { Zero = Load; Tare = 0; } Report(Tag + "zero " + Num(Zero)); }

        public static string Num(double v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }

        // Every command that changes state is reported on stdout, e.g. "tare 12.5" or "coil 18 on".
        protected static void Report(string what) { Console.WriteLine(what); Console.Out.Flush(); }
    }
}
