/*
 * These tests feed records into the print paths and check that each record's values reach the
 * printer output. Part 1 jobs go through the PrtClient queue, part 2 jobs go through
 * UBIOClient.DoPrint or Msg, and a private PrintProcess is built for the mixed-printer case. The
 * jobs print in the background, so each check first polls the printer's output file with Until and
 * then searches the text that comes back. Static settings such as g_PrintLabel and the label count
 * are changed inside try blocks and put back in finally, so later tests in the shared collection
 * see the defaults.
 */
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
        // Every part 1 test calls Init before it uses printProcess.
        PrtClient.PrintProcess.Init();
        PrtClient.PrintProcess.printProcess.AddPrintData_equipment(new equip { equipment_id = "EQ-9", equipment_name = "Mixer",
            part = "belt", user_name = "li", report_date = "2026-12-13", desc_var = "noise", b_code = "EQ9" });
        // The wait is for the barcode field, which is the last value checked. The other values are
        // matched with a leading space and a closing ^FS, so each one must end its field.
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
        // The weight "3.500" comes out as "3.5". It shares one field with the name and batch,
        // joined by spaces: Flour, B1, 3.5.
        foreach (string v in new[] { "^FDPL-2^FS", "^FDACME^FS", "^FDFlour B1 3.5^FS" })
            Assert.Contains(v, p);
    }

    /// <summary>
    /// Nested payloads are serialised on their own first, so each data value is a JSON string
    /// inside the outer JSON request.
    /// </summary>
    static string Json(object o) { return JsonConvert.SerializeObject(o); }

    // The label that starts with the record's code, up to its end.
    static string Label(string printed, string code)
    {
        // The output file keeps every earlier print, so LastIndexOf picks the newest label
        // carrying the code. The text is then cut at the next ^XZ. If the code is missing,
        // Substring throws and the test fails.
        string from = printed.Substring(printed.LastIndexOf(code));
        return from.Substring(0, from.IndexOf("^XZ"));
    }

    /// <summary>
    /// With unit "1", the weights 4.5 and 0.5 print as "4.500 kg 0.500 kg", as checked below.
    /// </summary>
    static string Weighing(string code) => Json(new { material_code = code, material_name = "Sugar", u_material_batch = "WB2",
        material_weight = "4.5", material_tare = "0.5", used_scale = "Scale3", unit = "1" });

    [Fact]
    public void Part2LabelTemplatesCarryTheRecord()
    {
        var io = new UBIOClient("", 0);
        // DoPrint answers "ret;ok" as soon as it accepts the job, so the label itself must still
        // be polled for.
        Assert.Equal("ret;ok", io.DoPrint(Json(new { template = "weight", data = Weighing("W-ONE") })));
        string label = Label(Until(() => Printed("printer"), p => p.Contains("W-ONE")), "W-ONE");
        Assert.Contains("W-ONE Sugar^FS", label);
        Assert.Contains("^FDWB2^FS", label);
        Assert.Contains("^FD4.500 kg 0.500 kg^FS", label);
        // A list sent with its last position prints that entry at once, and only that one.
        Assert.Equal("ret;ok", io.DoPrint(Json(new { template = "weights", data = "[" + Weighing("W-A") + "," + Weighing("W-B") + "]", pos = 1 })));
        Assert.Contains("^FDW-B Sugar^FS", Until(() => Printed("printer"), p => p.Contains("W-B")));
        // The output is read again only after W-B has appeared. The absence of W-A then shows that
        // the first list entry was not printed.
        Assert.DoesNotContain("W-A", Printed("printer"));
        // One sent with an earlier position is queued, and that entry prints.
        Assert.Equal("ret;ok", io.DoPrint(Json(new { template = "weights", data = "[" + Weighing("W-C") + "," + Weighing("W-D") + "]", pos = 0 })));
        Assert.Contains("^FDW-C Sugar^FS", Until(() => Printed("printer"), p => p.Contains("W-C")));
        Assert.DoesNotContain("W-D", Printed("printer"));
        Assert.Equal("ret;ok", io.DoPrint(Json(new { template = "filling", data = Json(new { id_product = "F-1", var_product = "Oil", var_batch = "FB3", dec_qty = "6", id_unit = "L" }) })));
        label = Label(Until(() => Printed("printer"), p => p.Contains("F-1")), "F-1");
        Assert.Contains("F-1 Oil^FS", label);
        Assert.Contains("^FDFB3^FS", label);
        // The quantity and unit are joined with no space: 6 and L give "6L".
        Assert.Contains("^FD6L ", label);
        // An edited reprint is printed on the caller's thread, outside the queue.
        var mi = new { Material_Code = "RE-1", Material_Name = "Salt", Material_Batch = "RB", Net_Weight = "1", Tare_Weight = "0", MUnit = "1", Scale_Code = "Scale3" };
        Assert.Equal("ret;ok", io.DoPrint(Json(new { template = "output", data = Json(mi), replace = "Y" })));
        Assert.Contains("^FDRE-1 Salt^FS", Until(() => Printed("printer"), p => p.Contains("RE-1")));
        // Bucket labels (g_PrintLabel 4) go out in chunks of print_single_max entries (2 in
        // tests/App.config), each chunk once and with its own net total and smallest tare.
        InitCommonVars.g_PrintLabel = "4";
        try
        {
            string Bucket(string net, string tare) => Json(new { material_code = "BKT", material_name = "Sugar", material_weight = net,
                material_tare = tare, used_scale = "Scale3", unit = "1" });
            // Three buckets with chunks of two split into [1, 2] and [4]. The first chunk's net is
            // 1 + 2 = 3 with the smaller tare 0.1. The second chunk is 4 with tare 0.4.
            Assert.Equal("ret;ok", io.DoPrint(Json(new { template = "weights", data = "[" + Bucket("1", "0.1") + "," + Bucket("2", "0.2") + "," + Bucket("4", "0.4") + "]", pos = 2 })));
            string p = Until(() => Printed("printer"), s => s.Contains("4.000 kg"));
            // The text is cut at the first BKT so that older output cannot be counted. The split
            // on "BKT Sugar" then gives one piece more than the number of labels, and two labels
            // mean one per chunk.
            p = p.Substring(p.IndexOf("BKT"));
            Assert.Equal(2, p.Split(new[] { "BKT Sugar" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("^FD3.000 kg 0.100 kg^FS", p);
            Assert.Contains("^FD4.000 kg 0.400 kg^FS", p);
        }
        finally { InitCommonVars.g_PrintLabel = "1"; }
    }

    [Fact]
    public void Part1QueuesCarryTheRecord()
    {
        PrtClient.PrintProcess.Init();
        var q = PrtClient.PrintProcess.printProcess;
        foreach (Action<MaterialInventory> add in new Action<MaterialInventory>[] { q.AddPrintData_semi, q.AddPrintData_product, q.AddPrintData_secret })
        {
            // The code comes from the delegate's method name. For example, AddPrintData_semi gives
            // "Q-semi", so each queue's label can be told apart from the others.
            string code = "Q-" + add.Method.Name.Substring("AddPrintData_".Length);
            add(new MaterialInventory { Material_Code = code, Material_Name = "Sand", Material_Batch = "QB7", Net_Weight = "2.5",
                Tare_Weight = "0.5", MUnit = "1", Scale_Code = "Scale3", Material_Serial = "S1" });
            string label = Label(Until(() => Printed("prt1"), p => p.Contains(code)), code);
            Assert.Contains(code + " Sand^FS", label);
            Assert.Contains("^FDQB7^FS", label);
        }
        // The raw-string queue prints its text as given, including the trailing newline.
        q.AddPrintData_str("RAW-7 as given\n");
        Assert.Contains("RAW-7 as given\n", Until(() => Printed("prt1"), p => p.Contains("RAW-7")));
    }

    [Fact]
    public void Part1PrinterCalls()
    {
        PrtClient.PrintProcess.Init();
        // The test print sends the template as stored, keys and all.
        PrtClient.PrintProcess.TestPrinter();
        // The placeholders m_code and m_name stay unfilled because the test print does not apply
        // any record.
        Assert.Contains("^FDm_code m_name^FS", Until(() => Printed("prt1"), p => p.Contains("^FDm_code m_name^FS")));
        try
        {
            PrtClient.PrintProcess.SetPrintLabelCount(3);
            PrtClient.PrintProcess.printProcess.AddPrintData(new MaterialInventory { Material_Code = "CNT-3", Material_Name = "Iron",
                Net_Weight = "1", Tare_Weight = "0", Material_Serial = "S1" });
            // A label count of 3 shows up as ^PQ3,0,1,Y in the label. The finally block puts the
            // count back to 1.
            Assert.Contains("^PQ3,0,1,Y", Label(Until(() => Printed("prt1"), p => p.Contains("CNT-3")), "CNT-3"));
        }
        finally { PrtClient.PrintProcess.SetPrintLabelCount(1); }
        // The backup resends the weighing label that part 2 saved last.
        Assert.Equal("ret;ok", Msg("Print;" + Json(new { template = "weight", data = Weighing("BAK-1") })));
        // This waits until the weighing label has been saved to OUTPUT_BAK.PRN under MfsDirectory.
        // The next line resends that file to prt1.
        Until(() => File.ReadAllText(InitCommonVars.MfsDirectory + "OUTPUT_BAK.PRN"), b => b.Contains("BAK-1"));
        PrtClient.PrintProcess.ProcessBakPrintFile();
        Assert.Contains("^FDBAK-1 Sugar^FS", Until(() => Printed("prt1"), p => p.Contains("BAK-1")));
    }

    // An ordinary record fills EM5820.txt on the receipt printer; an internal one prints only the
    // ticket for its order, through the spooler.
    [Fact]
    public void ReceiptCarriesTheWeighingAndInternalOnesATicket()
    {
        // Deleting the old spooler output makes the File.Exists check below return "" until the
        // new ticket has been written.
        File.Delete(Dir + "/spooler.out");
        var io = new UBIOClient("", 0);
        var avs = new AVSInfo { var_license = "A123", date_weight = "2026-12-13 10:00", dec_weight = "12.5", id_unit = "t",
            var_order = "ORD-7", dec_gross = "20", dec_tare = "7.5" };
        Assert.Equal("ret;ok", io.DoPrint(Json(new { template = "EM5820", data = Json(avs) })));
        // The receipt lines are joined by Environment.NewLine. Each weight carries its unit, so
        // 12.5 with unit t prints as "12.5t".
        Assert.Contains(string.Join(Environment.NewLine, "A123", "2026-12-13 10:00", "12.5t", "20t", "7.5t", "ORD-7"), Until(() => Printed("receipt"), s => s.Contains("ORD-7")));
        avs.flag_internal = true;
        avs.var_order = "INT-8";
        Assert.Equal("ret;ok", io.DoPrint(Json(new { template = "EM5820", data = Json(avs) })));
        string ticket = Until(() => File.Exists(Dir + "/spooler.out") ? Printed("spooler") : "", s => s.Contains("INT-8"));
        Assert.Contains("INT-8\n", ticket);
        // The internal order's ticket must not appear on the receipt printer.
        Assert.DoesNotContain("INT-8", Printed("receipt"));
        // Its barcode is Code 128 (GS k 73) with the count of its data, which starts with the code
        // set {B.
        Assert.Contains("\x1dkI\x07{BINT-8\n", ticket);
        // One printer that takes both receipts and labels prints each, whichever came first.
        var both = new PrintProcess(new IOServers.prtcfg { server = Dir + "/receipt", template = "output,EM5820" });
        try
        {
            avs.flag_internal = false;
            avs.var_order = "BOTH-1";
            // This printer's template list names both output and EM5820, so receipts and labels
            // alike go to the receipt output.
            both.addPrint(new PrtModel { template = "EM5820", data = Json(avs) });
            Until(() => Printed("receipt"), s => s.Contains("BOTH-1"));
            both.addPrint(new PrtModel { template = "output", data = Json(new { Material_Code = "BOTH-2", Material_Name = "Salt", Net_Weight = "1", Tare_Weight = "0", MUnit = "1" }) });
            Until(() => Printed("receipt"), s => s.Contains("BOTH-2"));
            avs.var_order = "BOTH-3";
            both.addPrint(new PrtModel { template = "EM5820", data = Json(avs) });
            Assert.Contains("BOTH-3", Until(() => Printed("receipt"), s => s.Contains("BOTH-3")));
            // BOTH-2 is read after BOTH-3 has printed, which shows that the label sent between the
            // two receipts also reached this printer.
            Assert.Contains("^FDBOTH-2 Salt^FS", Printed("receipt"));
        }
        finally { both.Dispose(); }
    }
}
