using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using IOServers;
using IOServers.Scaletools;
using WelveTo.Scaletools;
using Xunit;
using static Station;

// The drivers that no config type opens, used as a caller would (new, init(configs), then their
// calls), against the stand-ins that tests/config.xml lists as <standin>.
[Collection("station")]
public class DriverTests
{
    static configs Cfg(string server) =>
        new configs { server = server, lists = new List<scales> { new scales { no = 1, increament = "0.01", digital = "2" } } };

    // gross, tare and net of a GetScaleAll reply
    static double[] Weights(string all) =>
        all.Split(';').Take(3).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();

    // The driver polls net and tare apart, so a reading may mix two polls until it settles.
    static void Reads(ScalesInf s, params double[] gtn) =>
        Assert.Equal(gtn, Weights(Until(() => s.GetScaleAll(1), r => Weights(r).SequenceEqual(gtn))));

    [Fact]
    public void SicsTcpReadsTaresAndZeroes()
    {
        var s = new ScalesSicsTCP();
        s.init(Cfg("127.0.0.1:18001"));
        Tell("tcp18001", "5");
        Reads(s, 5, 0, 5);
        Assert.False(s.IsScaleMotion(1));
        Tell("tcp18001", "motion 1");
        Until(() => s.GetScaleAll(1), r => r.Split(';')[4] == "0");
        Assert.True(s.IsScaleMotion(1));
        Tell("tcp18001", "motion 0");
        Assert.True(s.DoScalePushButtonTare(1, true));
        Reads(s, 5, 5, 0);
        s.DoScaleKeyboardTare(1, "2", true);
        Reads(s, 5, 2, 3);
        s.DoScaleClearTare(1, true);
        Reads(s, 5, 0, 5);
        s.DoScaleZeroCmd(1, true);
        Reads(s, 0, 0, 0);
        Assert.Matches(@"tare 5.00\s+presettare 2.00\s+cleartare\s+zero 5.00", Log("tcp18001"));
    }

    [Fact]
    public void SicsTcpClearTareReturnsWhileTheScaleIsAway()
    {
        var listener = new TcpListener(IPAddress.Loopback, 19202);
        listener.Start();
        var s = new ScalesSicsTCP();
        s.init(Cfg("127.0.0.1:19202"));
        // The scale goes away and cannot be reached again: the clear is given up after three tries.
        listener.AcceptTcpClient().Close();
        listener.Stop();
        Assert.True(Task.Run(() => s.DoScaleClearTare(1, true)).Wait(20000));
    }

    [Fact]
    public void AcsReadsAndTares()
    {
        var s = new ScalesACS_W_YINGZHAN();
        s.init(Cfg("127.0.0.1:15503"));
        Tell("tcp15503", "250");
        Reads(s, 250, 0, 250);
        // The balance sends no stability flag, so its readings count as steady.
        Assert.False(s.IsScaleMotion(1));
        Assert.True(s.DoScalePushButtonTare(1, true));
        Reads(s, 250, 250, 0);
        Assert.Contains("tare 250.00", Log("tcp15503"));
    }

    // tests/config.xml opens the ifs with its first channel only; a second channel on the same
    // terminal is zeroed at its own register, and the first keeps its load.
    [Fact]
    public void IfsZeroesOnlyTheChannelAsked()
    {
        var s = new ScalesIFS();
        var cfg = Cfg(Dir + "/ifs");
        cfg.lists[0].no = 0;
        cfg.lists.Add(new scales { no = 1, increament = "0.01", digital = "2" });
        s.init(cfg);
        Tell("ifs", "4");
        int from = Log("ifs").Length;
        s.DoScaleZeroCmd(1, true);
        Assert.Equal("write 25 = -256\n", Log("ifs").Substring(from));
        Assert.Equal("4", Until(() => All(No("ifs"))[2], g => g == "4"));
    }

    // The YUBO terminal serves four channels, A to D, numbered from 1; a config may start at 2.
    // A blank increment on one channel spoils none of the others.
    [Fact]
    public void YuboServesEachConfiguredChannel()
    {
        var four = new configs { server = Dir + "/yubo", lists = Enumerable.Range(1, 4).Select(n => new scales { no = n, increament = n == 1 ? "" : "0.01", digital = "2" }).ToList() };
        Tell("yubo", "load 4 2.5");
        Assert.Equal(new[] { 2.5, 0, 2.5 }, Weights(new ScalesYUBO(four).GetScaleAll(4)));
        Tell("yubo", "load 4 0");
        var from2 = new configs { server = Dir + "/yubo", lists = new List<scales> {
            new scales { no = 2, increament = "0.02", digital = "2" }, new scales { no = 3, increament = "0.05", digital = "2" } } };
        Assert.Equal(0.02, new ScalesYUBO(from2).GetScaleIncrement(2));
    }

    // A serial port that is missing when the driver starts is opened by its first weight query;
    // until then a query fails with the open's own error. A blank increment keeps the unit.
    [Fact]
    public void PortsMissingAtStartAreOpenedLater()
    {
        foreach (string device in new[] { "yubo", "xbpi", "tt11b", "yubo833" })
        {
            string late = Dir + "/" + device + "-late";
            File.Delete(late);
            var cfg = Cfg(late);
            cfg.lists[0].unit = "kg";
            cfg.lists[0].increament = "";
            cfg.lists[0].BaudRate = 9600;
            cfg.lists[0].DataBits = 8;
            cfg.lists[0].Parity = "None";
            cfg.lists[0].StopBits = 1;
            ScalesInf s = device == "yubo" ? new ScalesYUBO(cfg) : device == "xbpi" ? new ScalesXbpi(cfg) : device == "tt11b" ? new ScalesTT11B(cfg) : (ScalesInf)new ScalesYUBO833(cfg);
            Assert.Throws<IOException>(() => s.GetScaleAll(1));
            Process.Start("ln", "-s " + Dir + "/" + device + " " + late).WaitForExit();
            Tell(device, "1.5");
            string all = s.GetScaleAll(1);
            File.Delete(late);
            Assert.Equal(new[] { 1.5, 0, 1.5 }, Weights(all));
            Assert.Equal("kg", all.Split(';')[3]);
        }
    }

    [Fact]
    public void TcpUtilsSendsEachCommandsText()
    {
        var listener = new TcpListener(IPAddress.Loopback, 19201);
        listener.Start();
        try
        {
            var t = new TcpUtils();
            Assert.NotNull(t.Connect());
            using (var peer = listener.AcceptTcpClient())
            {
                t.DoScaleZeroCmd(2);
                t.DoScaleTareCmd(2, 1.5f);
                t.DoScaleClearTareCmd(2);
                t.DoScaleTareCmd(2);
                t.newclient.Close();
                Assert.Equal("2|02|T|1.52|C2|P", new StreamReader(peer.GetStream()).ReadToEnd());
            }
            // The receive loop ends when the server closes the connection, or is not there.
            var closed = new TcpUtils();
            closed.Connect();
            listener.AcceptTcpClient().Close();
            listener.Stop();
            var down = new TcpUtils();
            Assert.Null(down.Connect());
            foreach (var u in new[] { closed, down })
            {
                var receiver = new Thread(u.msg) { IsBackground = true };
                receiver.Start();
                Assert.True(receiver.Join(5000));
            }
            closed.newclient.Close();
        }
        finally { listener.Stop(); }
    }
}
