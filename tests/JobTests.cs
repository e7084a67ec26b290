using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using IOServers;
using IxteTix;
using Newtonsoft.Json;
using Xunit;
using static Station;

// One test a job, through IOServer.Instance / UBIOClient as a weighing client calls them.
[Collection("station")]
public class JobTests
{
    static double Num(string s) { return double.Parse(s, CultureInfo.InvariantCulture); }

    [Fact]
    public void CountAnswersTheConfiguredScaleNames()
    {
        Assert.StartsWith("ret;ok;28;test;sics;sics_ohaus;ormt;st550;", Msg("SCALE;1;counts;"));
        var io = new UBIOClient("127.0.0.1", 0);
        Assert.Equal(28, io.GetScaleCount());
        Assert.Equal("belt", io.scaleNames[27]);
    }

    // Every config type that IOServer creates reads the load its stand-in holds (sbc cannot:
    // Mono never raises SerialPort.DataReceived).
    [Theory]
    [InlineData("sics", "sics")] [InlineData("sics_ohaus", "sics_ohaus")] [InlineData("ormt", "ormt")]
    [InlineData("st550", "st550")] [InlineData("st550s", "st550s")] [InlineData("yubo", "yubo")]
    [InlineData("ohausrange", "ohausrange")] [InlineData("range7000", "range7000")] [InlineData("nv622", "nv622")]
    [InlineData("ohauspr", "ohauspr")] [InlineData("tt11b", "tt11b")] [InlineData("yubo833", "yubo833")]
    [InlineData("xbpi", "xbpi")] [InlineData("xk3101c1", "xk3101c1")] [InlineData("ind320l", "ind320l")]
    [InlineData("jk09s", "jk09s")] [InlineData("uwm", "uwm")] [InlineData("khw30", "khw30")]
    [InlineData("dh224", "dh224")] [InlineData("hzyb620rtu", "hzyb620rtu")] [InlineData("tbs6cwe", "tbs6cwe")]
    [InlineData("ykxq", "ykxq")] [InlineData("sxtc", "sxtc")] [InlineData("ifs", "ifs")]
    [InlineData("880a", "tcp19002")] [InlineData("belt", "tcp15502")]
    public void ReadShowsTheStandInsWeight(string scale, string device)
    {
        foreach (double load in new[] { 21.5, 8.25 })
        {
            Tell(device, load.ToString(CultureInfo.InvariantCulture));
            string gross = Until(() => All(No(scale))[2], g => Math.Abs(Num(g) - load) < 0.001);
            Assert.Equal(load, Num(gross), 3);
        }
    }

    // A scale is in motion only while its stand-in's load moves, as the stable field of "all"
    // shows; the ones whose reply has no stability field read steady.
    [Theory]
    [InlineData("sics", true)] [InlineData("sics_ohaus", true)] [InlineData("range7000", true)]
    [InlineData("jk09s", true)] [InlineData("khw30", true)] [InlineData("dh224", true)]
    [InlineData("tbs6cwe", true)] [InlineData("ohausrange", false)] [InlineData("nv622", false)]
    [InlineData("uwm", false)] [InlineData("sxtc", false)] [InlineData("tt11b", false)]
    public void MotionIsReportedOnlyWhileTheLoadMoves(string scale, bool shown)
    {
        // Each scale of config.xml has its own <scales>, so its id is its terminal's group.
        ScalesInf s = IOServer.Instance._terminals[No(scale) - 1];
        Until(() => All(No(scale))[6], f => f == "1");
        Assert.False(s.IsScaleMotion(1));
        if (!shown)
            return;
        Tell(scale, "motion 1");
        Assert.Equal("0", Until(() => All(No(scale))[6], f => f == "0"));
        Assert.True(s.IsScaleMotion(1));
        Tell(scale, "motion 0");
    }

    // A load below zero reads negative, with the under-zero flag set.
    [Fact]
    public void ReadShowsALoadBelowZeroAsNegative()
    {
        foreach (string s in new[] { "tbs6cwe", "sxtc" })
        {
            Tell(s, "-3");
            var f = Until(() => Msg("SCALE;" + No(s) + ";all;"), r => Num(r.Split(';')[2]) == -3).Split(';');
            Assert.Equal(new[] { s, "-3", "-3", "1" }, new[] { s, Num(f[2]).ToString(), Num(f[4]).ToString(), f[8] });
        }
    }

    [Fact]
    public void SelectedScaleIsTheOneGetDatasReads()
    {
        var io = new UBIOClient("", 0);
        int count = io.GetScaleCount();
        Tell("sics", "3.25");
        Assert.True(io.DoScaleSelectCmd(No("sics") - 1));
        Assert.Equal(No("sics"), io.DoScaleSelectNextCmd());
        Assert.Equal(3.25, Num(Until(() => io.getDatas(-1).gross, g => Num(g) == 3.25)));
        Assert.Equal(No("sics"), io.getDatas(-1).scaleno);
        // Past the last scale the selection wraps to the first.
        io.DoScaleSelectCmd(count);
        Assert.Equal(1, io.DoScaleSelectNextCmd());
        Assert.Equal(1, io.getDatas(-1).scaleno);
    }

    [Fact]
    public void CountsAreTheBeltsCountRegister()
    {
        var io = new UBIOClient("", 0);
        io.GetScaleCount();
        Tell("tcp15502", "reg 127 42"); // the 28th register of the block read from 40101
        Assert.Equal(42, io.getCounts(No("belt")));
        Assert.Equal(-1, io.getCounts(No("sics"))); // its reply has no count field
    }

    [Fact]
    public void TareMovesTheLoadIntoTheTareField()
    {
        Tell("sics", "12.5");
        Until(() => All(No("sics"))[2], g => Num(g) == 12.5);
        Assert.StartsWith("ret;ok|", Msg("SCALE;" + No("sics") + ";tare;"));
        var f = Until(() => Msg("SCALE;" + No("sics") + ";all;"), r => Num(r.Split(';')[3]) == 12.5).Split(';');
        Assert.Equal(new[] { 12.5, 12.5, 0 }, new[] { Num(f[2]), Num(f[3]), Num(f[4]) });
        Msg("SCALE;" + No("sics") + ";cleartare;");
        // -1 tares the selected scale, also before the client has asked for the scale count.
        var io = new UBIOClient("", 0);
        io.DoScaleSelectCmd(No("sics"));
        Assert.True(io.DoTare(-1));
        Assert.Equal(12.5, Num(Until(() => All(No("sics"))[3], t => Num(t) == 12.5)));
        Msg("SCALE;" + No("sics") + ";cleartare;");
        // A second tare, after more load, keeps the first: the whole load is then tare.
        foreach (string s in new[] { "hzyb620rtu", "sxtc", "tbs6cwe", "nv622" })
        {
            int no = No(s);
            foreach (string load in new[] { "5", "8" })
            {
                Tell(s, load);
                Until(() => All(no)[2], g => Num(g) == Num(load));
                int from = Log(s).Length; // the stand-in reports the tare (zero on hzyb620rtu) it took
                Msg("SCALE;" + no + ";tare;");
                Until(() => Log(s).Substring(from), l => l.Contains(" " + load + ".00"));
            }
            f = Until(() => Msg("SCALE;" + no + ";all;"), r => Num(r.Split(';')[3]) == 8).Split(';');
            Assert.Equal(new[] { s, "8", "8", "0" }, new[] { s, Num(f[2]).ToString(), Num(f[3]).ToString(), Num(f[4]).ToString() });
            Tell(s, "0");
            int at = Log(s).Length;
            Msg("SCALE;" + no + ";zero;");
            Until(() => Log(s).Substring(at), l => l.Contains("zero 0.00"));
            Msg("SCALE;" + no + ";cleartare;");
        }
        // The belt keeps its tare itself.
        Tell("tcp15502", "7");
        Until(() => All(No("belt"))[2], g => Num(g) == 7);
        Msg("SCALE;" + No("belt") + ";tare;");
        f = Until(() => Msg("SCALE;" + No("belt") + ";all;"), r => Num(r.Split(';')[3]) == 7).Split(';');
        Assert.Equal(new[] { 7.0, 7, 0 }, new[] { Num(f[2]), Num(f[3]), Num(f[4]) });
        Msg("SCALE;" + No("belt") + ";cleartare;");
        // So does the yubo833, whose replies carry only the net.
        int y = No("yubo833");
        Tell("yubo833", "3.5");
        Until(() => All(y)[2], g => Num(g) == 3.5);
        Msg("SCALE;" + y + ";tare;");
        f = Until(() => Msg("SCALE;" + y + ";all;"), r => Num(r.Split(';')[3]) == 3.5).Split(';');
        Assert.Equal(new[] { 3.5, 3.5, 0 }, new[] { Num(f[2]), Num(f[3]), Num(f[4]) });
        Tell("yubo833", "0");
        Msg("SCALE;" + y + ";zero;"); // drops the tare and puts the zero point back
    }

    [Fact]
    public void KeyboardTareSetsTheGivenTare()
    {
        Tell("st550", "10");
        Assert.True(new UBIOClient("", 0).DoTareDigital(No("st550"), "2.5"));
        var f = Until(() => Msg("SCALE;" + No("st550") + ";all;"), r => Num(r.Split(';')[3]) == 2.5).Split(';');
        Assert.Equal(7.5, Num(f[4]));
        Assert.Contains("presettare 2.50", Log("st550"));
        Msg("SCALE;" + No("st550") + ";cleartare;");
    }

    [Fact]
    public void ClearTareDropsTheTare()
    {
        int no = No("880a");
        Tell("tcp19002", "6");
        Msg("SCALE;" + no + ";tare;");
        Until(() => All(no)[3], t => Num(t) == 6);
        Assert.True(new UBIOClient("", 0).DoClearTare(no));
        var f = Until(() => Msg("SCALE;" + no + ";all;"), r => Num(r.Split(';')[3]) == 0).Split(';');
        Assert.Equal(new[] { 6.0, 0, 6 }, new[] { Num(f[2]), Num(f[3]), Num(f[4]) });
        int belt = No("belt");
        Tell("tcp15502", "6");
        new UBIOClient("", 0).DoTareDigital(belt, "2");
        Assert.True(new UBIOClient("", 0).DoClearTare(belt));
        f = Until(() => Msg("SCALE;" + belt + ";all;"), r => Num(r.Split(';')[3]) == 0).Split(';');
        Assert.Equal(new[] { 6.0, 0, 6 }, new[] { Num(f[2]), Num(f[3]), Num(f[4]) });
    }

    [Fact]
    public void ZeroMakesThePresentLoadReadZero()
    {
        int no = No("ind320l");
        Tell("ind320l", "4");
        Until(() => All(no)[2], g => Num(g) == 4);
        Assert.True(new UBIOClient("", 0).DoScaleZero(no));
        Assert.Equal(0, Num(Until(() => All(no)[2], g => Num(g) == 0)));
        Assert.Contains("zero 4.00", Log("ind320l"));
        Tell("ind320l", "0");
        Msg("SCALE;" + no + ";zero;"); // puts the zero point back
    }

    [Fact]
    public void IncrementIsTheOneTheDeviceReports()
    {
        string[] r = Msg("SCALE;" + No("ind320l") + ";increment;").Split(';');
        Assert.Equal("ok", r[1]);
        Assert.Equal(0.01, Num(r[2].Split('|')[0]), 6);
        // ykxq's device reports none: its increment and digits are the configured ones.
        r = Msg("SCALE;" + No("ykxq") + ";increment;").Split(';');
        Assert.Equal(0.01, Num(r[2].Split('|')[0]), 6);
        Assert.Equal(new[] { "0.01", "2" }, All(No("ykxq")).Skip(9).Take(2));
    }

    [Fact]
    public void CalibrationIsReadAndWritten()
    {
        var io = new UBIOClient("", 0);
        int no = No("st550") - 1; // the client's calibration calls count scales from 0
        Assert.True(io.setScaleStd(no, "{\"max\":60,\"unit\":\"g\",\"digital\":3}"));
        var std = JsonConvert.DeserializeObject<IOServers.Scaletools.stdData>(io.getScaleStd(no));
        Assert.Equal(60f, std.max);
        Assert.Equal("g", std.unit);
        Assert.True(io.scaleWeightStd(no, 10f));
        Assert.Contains("write 26 = ", Log("st550"));
        // -1 is the selected scale.
        io.DoScaleSelectCmd(No("st550"));
        int from = Log("st550").Length;
        Assert.True(io.scaleWeightStd(-1, 10f));
        Assert.Contains("write 26 = ", Log("st550").Substring(from));
        Assert.True(io.setScaleStd(-1, "{\"max\":60,\"unit\":\"kg\",\"digital\":2}"));
        Assert.Equal("kg", JsonConvert.DeserializeObject<IOServers.Scaletools.stdData>(io.getScaleStd(no)).unit);
        // The ifs reads its calibration registers from one block from address 0.
        no = No("ifs") - 1;
        Tell("ifs", "reg 16 2"); // unit g
        Assert.True(io.setScaleStd(no, "{\"max\":30,\"digital\":3}"));
        std = JsonConvert.DeserializeObject<IOServers.Scaletools.stdData>(io.getScaleStd(no));
        Assert.Equal(new object[] { 30f, 3, "g" }, new object[] { std.max, std.digital, std.unit });
        io.setScaleStd(no, "{\"max\":0,\"digital\":0}");
        Tell("ifs", "reg 16 0");
    }

    [Fact]
    public void GreenLampLeavesOnlyTheGreenCoilOn()
    {
        Assert.True(new UBIOClient("", 0).setWarningGreen());
        var last = Regex.Matches(Log("lamp"), @"coil (\d+) (on|off)").Cast<Match>()
            .GroupBy(m => m.Groups[1].Value).ToDictionary(g => g.Key, g => g.Last().Groups[2].Value);
        Assert.Equal("on", last["18"]);
        Assert.Equal(new[] { "off", "off", "off" }, new[] { last["16"], last["17"], last["19"] });
    }

    static string Record(string code) =>
        JsonConvert.SerializeObject(new { Material_Code = code, Material_Name = "Steel", Material_Batch = "B7",
            Net_Weight = "12.3456", Tare_Weight = "-1.5", MUnit = "1", Scale_Code = "Scale3", Material_Serial = "S0001" });

    // The mark line (T_MARK) of the last label for code, as the printer got it (GB2312).
    static string Mark(string printer, string code)
    {
        string p = Printed(printer, Encoding.GetEncoding("GB2312"));
        return Regex.Match(p.Substring(p.LastIndexOf(code)), @"\^FO20,140\^FD(.*)\^FS").Groups[1].Value;
    }

    static string Reprint(string code) => Record(code).Replace("}", ",\"T_MARK\":\"T_MARK\"}");

    [Fact]
    public void PrintJobsPutLabelsOnThePrinter()
    {
        string output = JsonConvert.SerializeObject(new { template = "output", data = Record("M-OUT") });
        Assert.Equal("ret;ok", new UBIOClient("", 0).DoPrint(output));
        // Placeholders are filled from the record; weights take the digits of Scale3 (3) and the unit code.
        Assert.Contains("^FDM-OUT Steel^FS", Until(() => Printed("printer"), p => p.Contains("M-OUT")));
        Assert.Contains("^FD12.346 kg 1.500 kg^FS", Printed("printer"));
        Assert.Equal("ret;ok", Msg("Print;" + JsonConvert.SerializeObject(new { template = "product", data = Record("M-PROD") })));
        Assert.Contains("M-PROD", Until(() => Printed("printer"), p => p.Contains("M-PROD")));
        // A reprint and an off-package record queued together print each with its own mark.
        Assert.Equal("ret;ok", Msg("Print;" + JsonConvert.SerializeObject(new { template = "output", data = Reprint("M-RE") })));
        Assert.Equal("ret;ok", Msg("Print;" + JsonConvert.SerializeObject(new { template = "output", data = Record("M-OFF"), offPack = "Y" })));
        Until(() => Printed("printer"), p => p.Contains("M-OFF"));
        Assert.Equal(new[] { "补打", "脱包" }, new[] { Mark("printer", "M-RE"), Mark("printer", "M-OFF") });
        // A record that cannot be printed (no tare) does not hold up the records behind it.
        Assert.Equal("ret;ok", Msg("Print;" + JsonConvert.SerializeObject(new { template = "output", data = Record("M-BAD").Replace("-1.5", "") })));
        Assert.Equal("ret;ok", Msg("Print;" + JsonConvert.SerializeObject(new { template = "output", data = Record("M-NEXT") })));
        Assert.Contains("M-NEXT", Until(() => Printed("printer"), p => p.Contains("M-NEXT")));
    }

    [Fact]
    public void PrintQueueOfPart1PutsALabelOnTheSerialPrinter()
    {
        PrtClient.PrintProcess.Init();
        PrtClient.PrintProcess.printProcess.AddPrintData(JsonConvert.DeserializeObject<IOServers.print.MaterialInventory>(Record("P1-ONE")));
        Assert.Contains("^FDP1-ONE Steel^FS", Until(() => Printed("prt1"), p => p.Contains("P1-ONE")));
        Assert.Contains("^FD12.3456 1 1.5 1^FS", Printed("prt1"));
        // A reprint and a plain job queued together print each with its own mark.
        PrtClient.PrintProcess.printProcess.AddPrintData(JsonConvert.DeserializeObject<IOServers.print.MaterialInventory>(Reprint("P1-RE")));
        PrtClient.PrintProcess.printProcess.AddPrintData(JsonConvert.DeserializeObject<IOServers.print.MaterialInventory>(Record("P1-NO")));
        Until(() => Printed("prt1"), p => p.Contains("P1-NO"));
        Assert.Equal(new[] { "补打", " " }, new[] { Mark("prt1", "P1-RE"), Mark("prt1", "P1-NO") });
    }

    [Fact]
    public void PlcTaskWritesItsLocation()
    {
        Tell("plc", "reg 1 0");
        Assert.True(new UBIOClient("", 0).sendPlcData(new PlcDatas { flag_type = "1", location = "3", next_location = "4" }));
        string log = Log("plc");
        Assert.Matches(@"write 0 = 2\s+write 1 = 3\s+write 30 = 1\s+write 0 = 0\s*$", log);
        // A task that fails after the handshake is claimed releases it and answers the error.
        Assert.StartsWith("ret;error|", Msg("Plc;1;x;4"));
        Assert.Matches(@"write 0 = 2\s+write 0 = 0\s*$", Log("plc"));
    }

    [Fact]
    public void BatteryAnswersTheStandInsLevel()
    {
        Tell("battery", "reg 0 42");
        Assert.Equal("42", Until(() => new UBIOClient("", 0).getBattery(), b => b == "42"));
    }

    [Fact]
    public void LinePositionLandsInRegister10()
    {
        Assert.Equal("ret;ok|Line;7;", new UBIOClient("", 0).sendPosition2Line("7"));
        Assert.EndsWith("write 10 = 7\n", Log("tcp15520"));
        // A position that is no number fails alone; the next one is still written.
        Assert.Throws<FormatException>(() => Msg("Line;x"));
        Msg("Line;8");
        Assert.EndsWith("write 10 = 8\n", Log("tcp15520"));
        // A write the controller did not echo answers the error.
        Tell("tcp15520", "corrupt");
        Assert.Equal("ret;error|Line;9;", Msg("Line;9"));
    }

    [Fact]
    public void TestScaleWindowIsTheScale()
    {
        var io = new UBIOClient("", 0);
        io.showTest(true);
        var frm = IOServer.Instance._frm_test;
        Assert.True(frm.Visible);
        frm.tb_net_1.Text = "3.5";
        frm.tb_tare_1.Text = "0.5";
        var f = All(1);
        Assert.Equal(new[] { 4, 0.5, 3.5 }, new[] { Num(f[2]), Num(f[3]), Num(f[4]) });
        Msg("SCALE;1;cleartare;");
        Assert.Equal(0, Num(frm.tb_tare_1.Text));
        io.showTest(false);
        Assert.False(frm.Visible);
    }
}
