// The host's part for both libraries: one UBIOClient and the part 1 print queue, driven by lines
// typed on standard input; each line calls one public call and prints what comes back.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Forms;
using IOServers.print;
using IxteTix;
using Newtonsoft.Json;

/// <summary>
/// Reads commands from standard input on a background thread and runs them one at a time on the
/// main thread against a single UBIOClient or the static print queue, printing each result.
/// </summary>
static class Program
{
    [STAThread]
    static void Main()
    {
        var io = new UBIOClient("127.0.0.1", 0);
        var lines = new BlockingCollection<string>();
        // Background thread, so it does not keep the process alive. At end of input CompleteAdding
        // lets the main loop finish once the queued lines are taken.
        new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        Console.WriteLine("ready");
        // The calls run on this thread, which also pumps the test scale window between lines.
        while (!lines.IsCompleted)
        {
            // Pumps window messages so the scale window shown by showTest stays responsive while
            // input is awaited.
            Application.DoEvents();
            // Waits at most 20 ms so the loop keeps pumping messages. Blank lines are skipped.
            if (!lines.TryTake(out string line, 20) || line.Trim() == "") continue;
            // At most three parts, so the last one keeps its spaces: "prt-add semi {"a": 1}" gives
            // "prt-add", "semi" and "{"a": 1}".
            string[] w = line.Trim().Split(new[] { ' ' }, 3);
            string a1 = w.Length > 1 ? w[1] : null, rest = w.Length > 2 ? w[2] : null;
            try
            {
                // all is everything after the command word. For "plc A B C" it is "A B C".
                object r = Call(io, w[0], a1, rest, line.Trim().Substring(w[0].Length).Trim());
                // Strings print as they are, and any other result prints as JSON. A thrown
                // exception prints as "error: " plus its message, and the loop goes on.
                Console.WriteLine(r is string s ? s : JsonConvert.SerializeObject(r));
            }
            catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
        }
    }

    static object Call(UBIOClient io, string cmd, string a1, string rest, string all)
    {
        // n is the first argument as a number, or -1 when it is missing or not a number. n1 lowers
        // only positive values, so 3 gives 2 while 0 and -1 stay as they are.
        int n = a1 != null && int.TryParse(a1, out int v) ? v : -1, n1 = n > 0 ? n - 1 : n;
        switch (cmd)
        {
            case "count": return io.GetScaleCount() + " " + string.Join(",", io.scaleNames);
            case "select": return io.DoScaleSelectCmd(n);
            case "next": return io.DoScaleSelectNextCmd();
            case "read": return io.getDatas(n);
            case "counts": return io.getCounts(n);
            case "tare": return io.DoTare(n);
            case "taredigital": return io.DoTareDigital(n, rest);
            case "cleartare": return io.DoClearTare(n);
            case "zero": return io.DoScaleZero(n);
            case "increment": return io.getScaleIncrement(n);
            // These three send their argument + 1 as the scale id, so they get the id typed less 1.
            case "getstd": return io.getScaleStd(n1);
            case "setstd": return io.setScaleStd(n1, rest);
            case "weistd": return io.scaleWeightStd(n1, float.Parse(rest));
            case "lamp":
                switch (a1)
                {
                    case "red": return io.setWarningRed();
                    case "green": return io.setWarningGreen();
                    case "blue": return io.setWarningBlue();
                    case "locker": return io.setWarninglocker();
                    // A missing or unrecognised colour falls through to turning the lamp off.
                    default: return io.setWarningOff();
                }
            case "print": return io.DoPrint(all);
            case "plc":
                string[] p = all.Split(' ');
                // Needs three words after plc. Fewer throw IndexOutOfRangeException, which Main
                // reports as an error.
                return io.sendPlcData(new PlcDatas { flag_type = p[0], location = p[1], next_location = p[2] });
            case "battery": return io.getBattery();
            case "line": return io.sendPosition2Line(a1);
            // Only the exact word true shows the window. Anything else, or nothing, passes false.
            case "show": io.showTest(a1 == "true"); return "shown " + a1;
            case "prt-init": PrtClient.PrintProcess.Init(); return "ok";
            case "prt-add":
                var q = PrtClient.PrintProcess.printProcess;
                switch (a1)
                {
                    case "semi": q.AddPrintData_semi(JsonConvert.DeserializeObject<MaterialInventory>(rest)); break;
                    case "product": q.AddPrintData_product(JsonConvert.DeserializeObject<MaterialInventory>(rest)); break;
                    case "secret": q.AddPrintData_secret(JsonConvert.DeserializeObject<MaterialInventory>(rest)); break;
                    case "equipment": q.AddPrintData_equipment(JsonConvert.DeserializeObject<equip>(rest)); break;
                    case "total": q.AddPrintData_total(JsonConvert.DeserializeObject<outtotal>(rest)); break;
                    case "str": q.AddPrintData_str(rest); break;
                    // Any other kind, or none, is parsed as a MaterialInventory and queued with
                    // AddPrintData.
                    default: q.AddPrintData(JsonConvert.DeserializeObject<MaterialInventory>(rest)); break;
                }
                return "queued";
            case "prt-test": PrtClient.PrintProcess.TestPrinter(); return "ok";
            // Without a numeric argument, -1 is passed.
            case "prt-count": PrtClient.PrintProcess.SetPrintLabelCount(n); return "ok";
            case "prt-bak": PrtClient.PrintProcess.ProcessBakPrintFile(); return "ok";
            default: return "unknown command: " + cmd;
        }
    }
}
