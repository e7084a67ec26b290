using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using IxteTix;
using Xunit;

// Starts the device stand-ins for config.xml (stubs/devices) once for all tests; IOServer.Instance
// then opens every device from the same config.xml in the working directory.
public sealed class Station : IDisposable
{
    public const string Dir = "/tmp/iotest";
    static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

    public Station()
    {
        // The print queues key their templates by file name less the ApplicationBase, which on
        // Windows ends with a separator; the test domain that xunit makes under Mono has none.
        var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
        setup.ApplicationBase = setup.ApplicationBase.TrimEnd('/') + "/";
        Devices("start config.xml " + AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
        Names = Msg("SCALE;1;counts;").Split('|')[0].Split(';').Skip(3).ToArray();
    }

    public void Dispose() { Devices("stop"); }

    static void Devices(string args)
    {
        var psi = new ProcessStartInfo("bash", Root + "/stubs/devices " + args) { UseShellExecute = false };
        psi.EnvironmentVariables["IODEV_DIR"] = Dir;
        using (var p = Process.Start(psi))
        {
            p.WaitForExit();
            if (p.ExitCode != 0) throw new Exception("stubs/devices " + args + " failed");
        }
    }

    public static string[] Names;

    public static string Msg(string msg) { return IOServer.Instance.dealMsg(msg); }

    // The scale id (allNo) of the scale named so in config.xml.
    public static int No(string name) { return Array.IndexOf(Names, name) + 1; }

    // A line on the stand-in's standard input: a load, or a command such as "reg 11 5". Returns
    // once the stand-in has acknowledged it, so the next request already sees it.
    public static void Tell(string device, string line)
    {
        int from = Log(device).Length;
        string ack = "took " + line + "\n";
        using (var w = new StreamWriter(new FileStream(Dir + "/" + device + ".in", FileMode.Open, FileAccess.Write))) w.Write(line + "\n");
        if (!Until(() => Log(device).Substring(from), l => l.Contains(ack)).Contains(ack))
            throw new Exception(device + " did not take \"" + line + "\"");
    }

    public static string Log(string device) { return Read(Dir + "/" + device + ".log"); }

    // What a printer got, read as UTF-8 unless another encoding (e.g. the labels' GB2312) is given.
    public static string Printed(string printer, Encoding encoding = null) { return Read(Dir + "/" + printer + ".out", encoding); }

    static string Read(string path, Encoding encoding = null)
    {
        using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var r = new StreamReader(f, encoding ?? Encoding.UTF8)) return r.ReadToEnd();
    }

    // Polls until the condition holds on what get returns (the drivers poll their devices in the
    // background), and returns the last value either way. A get or check that throws, as on a
    // reply that failed ("ret;error|..."), counts as not yet until the time is up.
    public static string Until(Func<string> get, Func<string, bool> ok, int ms = 8000)
    {
        for (var sw = Stopwatch.StartNew(); ; Thread.Sleep(100))
        {
            try
            {
                string v = get();
                if (ok(v) || sw.ElapsedMilliseconds >= ms) return v;
            }
            catch (Exception) when (sw.ElapsedMilliseconds < ms) { }
        }
    }

    // The fields of "SCALE;<n>;all;": ret;ok;gross;tare;net;unit;stable;...
    public static string[] All(int no) { return Msg("SCALE;" + no + ";all;").Split('|')[0].Split(';'); }
}

[CollectionDefinition("station")]
public class StationCollection : ICollectionFixture<Station> { }
