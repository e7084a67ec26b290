using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IxteTix;
using Newtonsoft.Json;
using Xunit;
using static Station;

// The rules the jobs rest on: framing and CRC, the PLC handshake and slots, the reply format,
// the label placeholders and part 1's serial ranges, the client's busy flag, register text and
// unit factors.
[Collection("station")]
public class RuleTests
{
    [Fact]
    public void CorruptModbusRepliesAreRefused()
    {
        // RTU: a reply with a bad CRC fails the battery read; the next one is read again.
        Tell("battery", "corrupt");
        Assert.Equal("ret;error|Battery;;", Msg("Battery;"));
        Assert.StartsWith("ret;ok;", Msg("Battery;"));
        // So does it fail a scale's weight read, rather than read 0.
        foreach (string scale in new[] { "ifs", "ind320l" })
        {
            Tell(scale, "corrupt");
            Assert.StartsWith("ret;error|", Msg("SCALE;" + No(scale) + ";all;"));
            Assert.StartsWith("ret;ok;", Until(() => Msg("SCALE;" + No(scale) + ";all;"), r => r.StartsWith("ret;ok;")));
        }
        // TCP: a reply with another transaction id fails the belt read.
        Tell("tcp15502", "corrupt");
        Assert.StartsWith("ret;error|", Msg("SCALE;" + No("belt") + ";all;"));
        Assert.StartsWith("ret;ok;", Until(() => Msg("SCALE;" + No("belt") + ";all;"), r => r.StartsWith("ret;ok;")));
    }

    // A reply that reaches the driver in two parts is read whole; a scale that stops answering
    // fails the read, rather than answering its last weight again.
    [Fact]
    public void SerialRepliesAreReadWholeAndSilenceFailsTheRead()
    {
        int no = No("xbpi");
        Tell("xbpi", "split on");
        Tell("xbpi", "6.5");
        Assert.Equal("6.5", Until(() => All(no)[4], n => n == "6.5"));
        Tell("xbpi", "split off");
        foreach (string scale in new[] { "xbpi", "yubo" })
        {
            Until(() => All(No(scale))[1], r => r == "ok");
            Tell(scale, "mute on");
            Assert.StartsWith("ret;error|", Msg("SCALE;" + No(scale) + ";all;"));
            Tell(scale, "mute off");
        }
    }

    static string LogAfter(string device, System.Action act)
    {
        int from = Log(device).Length;
        act();
        return Log(device).Substring(from);
    }

    static void Plc(params string[] regs) { foreach (var r in regs) Tell("plc", "reg " + r); System.Threading.Thread.Sleep(200); }

    [Fact]
    public void PlcTaskTakesTheFirstFreeSlotUnderTheHandshake()
    {
        Plc("1 5", "2 0");
        string w = LogAfter("plc", () => Msg("Plc;1;6;0"));
        Assert.Matches(@"^write 0 = 2\s+write 2 = 6\s+write 60 = 1\s+write 0 = 0\s*$", w);
        // With all eight slots taken nothing but the handshake is written.
        Plc("1 9", "2 9", "3 9", "4 9", "5 9", "6 9", "7 9", "8 9");
        w = LogAfter("plc", () => Assert.StartsWith("ret;ok", Msg("Plc;1;6;0")));
        Assert.Matches(@"^write 0 = 2\s+write 0 = 0\s*$", w);
        Plc("1 0", "2 0", "3 0", "4 0", "5 0", "6 0", "7 0", "8 0");
    }

    [Fact]
    public void PlcBatchWithoutFirstLocationMarksTheFirstLocatedMaterial()
    {
        Plc("1 0", "11 0");
        Assert.Equal("", LogAfter("plc", () => Msg("Plc;2;N/A;f")));
        string w = LogAfter("plc", () => Msg("Plc;2;5;7"));
        Assert.Matches(@"write 9 = 0\s+write 11 = 5\s+write 1 = 5\s+write 50 = 2", w);
        // A run of materials without location sends one end-of-material signal only.
        Plc("1 0");
        w = LogAfter("plc", () => { Msg("Plc;2;N/A;7"); Msg("Plc;2;N/A;8"); });
        Assert.Single(Regex.Matches(w, "write 9 = 45").Cast<Match>());
        Msg("Plc;2;end;0");
        Plc("1 0", "11 0");
    }

    [Fact]
    public void ScaleCommandRepliesEchoTheRequest()
    {
        Assert.Equal("", Msg("SCALE;99;all;"));
        Assert.Equal("", Msg("Nothing;"));
        Assert.Equal("|SCALE;2;nonsense;;", Msg("SCALE;2;nonsense;"));
        // A command the driver refuses, or one missing its argument, answers the error result.
        Assert.Equal("ret;error|SCALE;" + No("xbpi") + ";zero;;", Msg("SCALE;" + No("xbpi") + ";zero;"));
        Assert.Equal("ret;error|SCALE;2;taredigital;", Msg("SCALE;2;taredigital"));
    }

    [Fact]
    public void ClientCallsLeaveTheBusyFlagToTheRequestHoldingIt()
    {
        var io = new UBIOClient("", 0);
        io.GetScaleCount();
        Tell("plc", "reg 1 0");
        Tell("plc", "reg 0 1"); // the PLC is busy, so the task holds the flag until it is free
        var task = new System.Threading.Thread(() => io.sendPlcData(new PlcDatas { flag_type = "1", location = "3", next_location = "4" }));
        task.Start();
        try
        {
            Until(() => io.DoScaleSelectNextCmd().ToString(), r => r == "-1");
            io.DoScaleSelectCmd(1); // waits its 2 s, then selects without the flag
            Assert.Equal(-1, io.DoScaleSelectNextCmd());
            Assert.Equal(-1, io.getCounts(1));
            Assert.Equal(-1, io.DoScaleSelectNextCmd());
            io.getBattery();
            Assert.Equal(-1, io.DoScaleSelectNextCmd());
        }
        finally
        {
            Tell("plc", "reg 0 0");
            task.Join();
        }
    }

    [Fact]
    public void RegisterTextKeepsEveryByteAndDropsThePadding()
    {
        // An odd byte count (in GB2312 as in UTF-8) is padded with a space.
        short[] words = IOServers.utils.convert.stringToShort("称重A", out _);
        Assert.Equal(Encoding.Default.GetBytes("称重A "), words.SelectMany(w => System.BitConverter.GetBytes(w)).ToArray());
        Assert.Equal("ABC", IOServers.utils.convert.ushort2string(new[] { 0x4142, 0x4300 }));
    }

    [Fact]
    public void UnitFactorsBetweenAttachAndWeighUnitAreInverse()
    {
        Assert.Equal(1m / IxteTix.utils.CommonUtils.convertUnit(5, 4), IxteTix.utils.CommonUtils.convertUnit(4, 5));
    }

    [Fact]
    public void LabelWeightsFallBackToThePrintAccuracyAndUnitCode()
    {
        string data = JsonConvert.SerializeObject(new { Material_Code = "ACC", Material_Name = "Salt", Material_Batch = "B1",
            Net_Weight = "12.3456", Tare_Weight = "0", MUnit = "0", Scale_Code = "Scale99" });
        Assert.Equal("ret;ok", Msg("Print;" + JsonConvert.SerializeObject(new { template = "output", data })));
        Assert.Contains("^FD12.35 g 0.00 g^FS", Until(() => Printed("printer"), p => p.Contains("ACC")));
    }

    [Fact]
    public void Part1SerialRangeQueuesOneLabelPerNumber()
    {
        PrtClient.PrintProcess.Init();
        var mi = new IOServers.print.MaterialInventory { Material_Code = "RNG", Material_Name = "Iron", Net_Weight = "1", Tare_Weight = "0", Material_Serial = "X0007,3" };
        PrtClient.PrintProcess.printProcess.AddPrintData(mi);
        string p = Until(() => Printed("prt1"), s => Regex.Matches(s, "RNG Iron").Count == 3);
        Assert.Equal(3, Regex.Matches(p, "RNG Iron").Count);
        // A range whose start is shorter than four digits goes back to the caller as an error, and
        // the queue still takes the next job.
        mi.Material_Serial = "X1,2";
        Assert.ThrowsAny<System.Exception>(() => PrtClient.PrintProcess.printProcess.AddPrintData(mi));
        var next = new IOServers.print.MaterialInventory { Material_Code = "RNG-NEXT", Material_Name = "Iron", Net_Weight = "1", Tare_Weight = "0", Material_Serial = "S1" };
        Assert.True(Task.Run(() => PrtClient.PrintProcess.printProcess.AddPrintData(next)).Wait(5000));
        Assert.Contains("RNG-NEXT", Until(() => Printed("prt1"), s => s.Contains("RNG-NEXT")));
    }
}
