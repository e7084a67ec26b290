// Runs one device stand-in (a scale, lamp board, PLC, battery monitor or line controller that
// does not exist here): `mono Devices.exe <kind> <link>`. link is a path (the device end of a
// socat pty pair) or tcp:<port> (listens on 127.0.0.1). Each stdin line is a number (the new
// load) or a device command, acknowledged on stdout once it has taken effect ("took <line>");
// state changes are reported there too.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Devices
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Devices.exe <kind> <pty path | tcp:port>");
                return 2;
            }
            string kind = args[0].ToLowerInvariant();
            Device device = ModbusDevices.Create(kind) ?? TextDevices.Create(kind);
            if (device == null)
            {
                Console.Error.WriteLine("unknown device kind: " + args[0]);
                return 2;
            }
            new Thread(() => ReadStdin(device)) { IsBackground = true }.Start();
            if (args[1].StartsWith("tcp:"))
                ServeTcp(device, int.Parse(args[1].Substring(4)));
            else
                ServePath(device, args[1]);
            return 0;
        }

        // The pty end stays usable while the driver closes and reopens its side; if it fails
        // (socat gone), it is opened again.
        static void ServePath(Device device, string path)
        {
            string last = null;
            while (true)
            {
                try
                {
                    using (var link = new PtyLink(path))
                        device.Serve(link);
                }
                catch (Exception e)
                {
                    if (e.Message != last)
                        Console.Error.WriteLine(path + ": " + e.Message);
                    last = e.Message;
                }
                Thread.Sleep(500);
            }
        }

        static void ServeTcp(Device device, int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() =>
                {
                    try
                    {
                        using (client)
                            device.Serve(client.GetStream());
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("tcp:" + port + ": " + e.Message);
                    }
                }) { IsBackground = true }.Start();
            }
        }

        static void ReadStdin(Device device)
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                double load;
                if (words.Length == 0)
                    continue;
                if (words.Length == 1 && double.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out load))
                {
                    device.SetLoad(load);
                    Console.WriteLine("load " + Device.Num(load));
                }
                else if (!device.Command(words))
                {
                    Console.Error.WriteLine("unknown command: " + line);
                    continue;
                }
                // Acknowledges the line once it has taken effect, for whoever waits on it.
                Console.WriteLine("took " + line);
                Console.Out.Flush();
            }
        }
    }

    // A pty end as two streams, one per direction: Mono's FileStream keeps reads and writes in
    // one buffer and sends bytes it has read back out with the next short write.
    class PtyLink : Stream
    {
        readonly FileStream input, output;

        public PtyLink(string path)
        {
            input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            output = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
        }

        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override int Read(byte[] buffer, int offset, int count) { return input.Read(buffer, offset, count); }
        public override void Write(byte[] buffer, int offset, int count) { output.Write(buffer, offset, count); output.Flush(); }
        public override void Flush() { output.Flush(); }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                input.Dispose();
                output.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
