// Device stand-in: the base of every simulated scale, lamp, PLC or controller that the
// drivers of this library talk to. Not a device driver; it plays the device's side.
using System;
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

        public double Net { get { lock (Sync) return Load - Tare; } }

        public virtual void SetLoad(double load) { lock (Sync) Load = load; }

        // Any other stdin line, split on blanks (e.g. "reg 11 5", "coil 18 1"); false if not understood.
        public virtual bool Command(string[] words) { return false; }

        // Answers the driver on one link (a pty end or an accepted TCP connection) until it ends.
        public abstract void Serve(Stream link);

        // Every command that changes state is reported on stdout, e.g. "tare 12.5" or "coil 18 on".
        protected static void Report(string what) { Console.WriteLine(what); Console.Out.Flush(); }
    }
}
