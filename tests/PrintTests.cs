using System;
using System.IO;
using IOServers.print;
using IxteTix;
using Newtonsoft.Json;
using Xunit;
using static Station;

// The label jobs of both parts beyond the material label: each record's own values reach the
// printer stand-in through the template its job reads.
[Collection("station")]
public class PrintTests
{
    [Fact]
    public void EquipmentCardCarriesTheRecord()
    {
        PrtClient.PrintProcess.Init();
        PrtClient.PrintProcess.printProcess.AddPrintData_equipment(new equip { equipment_id = "EQ-9", equipment_name = "Mixer",
            part = "belt", user_name = "li", report_date = "2026-12-13", desc_var = "noise", b_code = "EQ9" });
        string p = Until(() => Printed("prt1"), s => s.Contains("^FDEQ9^FS"));
        foreach (string v in new[] { " EQ-9^FS", " Mixer^FS", " belt^FS", " li^FS", " 2026-12-13^FS", " noise^FS", "^FDEQ9^FS" })
            Assert.Contains(v, p);
    }

    [Fact]
    public void OutboundTotalCarriesTheRecord()
    {
        PrtClient.PrintProcess.Init();
        PrtClient.PrintProcess.printProcess.AddPrintData_total(new outtotal { billno = "BL-1", planno = "PL-2", supp = "ACME",
            Matname0 = "Flour", Matbatch0 = "B1", Matnum0 = "3.500" });
        string p = Until(() => Printed("prt1"), s => s.Contains("^FDBL-1^FS"));
        foreach (string v in new[] { "^FDPL-2^FS", "^FDACME^FS", "^FDFlour B1 3.5^FS" })
            Assert.Contains(v, p);
    }

    // An ordinary record fills EM5820.txt on the receipt printer; an internal one prints only the
    // ticket for its order, through the spooler.
    [Fact]
    public void ReceiptCarriesTheWeighingAndInternalOnesATicket()
    {
        File.Delete(Dir + "/spooler.out");
        var io = new UBIOClient("", 0);
        var avs = new AVSInfo { var_license = "A123", date_weight = "2026-12-13 10:00", dec_weight = "12.5", id_unit = "t",
            var_order = "ORD-7", dec_gross = "20", dec_tare = "7.5" };
        Assert.Equal("ret;ok", io.DoPrint(JsonConvert.SerializeObject(new { template = "EM5820", data = JsonConvert.SerializeObject(avs) })));
        Assert.Contains(string.Join(Environment.NewLine, "A123", "2026-12-13 10:00", "12.5t", "20t", "7.5t", "ORD-7"), Until(() => Printed("receipt"), s => s.Contains("ORD-7")));
        avs.flag_internal = true;
        avs.var_order = "INT-8";
        Assert.Equal("ret;ok", io.DoPrint(JsonConvert.SerializeObject(new { template = "EM5820", data = JsonConvert.SerializeObject(avs) })));
        Assert.Contains("INT-8\n", Until(() => File.Exists(Dir + "/spooler.out") ? Printed("spooler") : "", s => s.Contains("INT-8")));
        Assert.DoesNotContain("INT-8", Printed("receipt"));
    }
}
