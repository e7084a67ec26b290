/*
 * Queues label jobs from callers and prints them on one low-priority background thread, filling
 * text templates (*.prn files) with field values and sending the result to a printer over TCP, a
 * serial port or a named printer. Callers use the static Init to create the single instance, then
 * the AddPrintData* methods to append jobs, and the worker loop takes at most one job from each
 * queue per cycle. Every queue is guarded by the shared flag enter_timer_flag, which both sides
 * take with Interlocked.Exchange. Each ProcessPrintData* method loads its template into the shared
 * g_PrintArray, replaces the six-character tokens that GetPrintKey finds, and routes the text by
 * the PrintNet and PrintCom settings.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Collections;
using System.Net.Sockets;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using ZPLPrinter;
using IOServers.print;


namespace PrtClient
{
    public class PrintProcess
    {
        /// <summary>
        /// Template file names used as keys into PrintTemplateDic. They are written in upper case
        /// because LoadPrintFile upper-cases every key it stores, and the lookups are exact string
        /// matches.
        /// </summary>
        private static string g_PrintFile = "OUTPUT.PRN";
        private static string g_PrintFile_PROD = "OUTPUT_PROD.PRN";
        private static string g_WeightPrintFile = "OUTPUT_F.PRN";
        private static string g_StorePrintFile = "OUTPUT_S.PRN";
        private static string g_MixPrintFile = "OUTPUT_M.PRN";
        private static string g_ScalePrintFile = "OUTPUT_SC.PRN";
        /// <summary>
        /// Backup file read by ProcessBakPrintFile and written by SaveBakPrintFile. It lives under
        /// InitCommonVars.MfsDirectory, not in the application folder the templates are loaded
        /// from.
        /// </summary>
        private static string g_PrintBakFile = "OUTPUT_BAK.PRN";

        /// <summary>
        /// Holds a reference to whichever cached template LoadPrintFile(string) last selected, not
        /// a copy, so edits made through it, as in SetPrintLabelCount, change the cache itself.
        /// </summary>
        private static List<String> g_PrintArray = new List<String>();//打印模板列表
        /// <summary>
        /// Template cache. The key is the file path with the application base text removed and
        /// upper-cased, and the value is the file's lines after copy-count substitution. It is
        /// filled lazily on the first template lookup or by a direct LoadPrintFile() call.
        /// </summary>
        private static Dictionary<String, List<String>> PrintTemplateDic
            = new Dictionary<string, List<string>>();
        
        /// <summary>
        /// Serial settings: com is the port name, and bound is parsed with int.Parse on every
        /// serial job, so a missing or non-numeric value makes each serial print fail into the log.
        /// </summary>
        private static String baudRate = ConfigurationManager.AppSettings["bound"];
        private static String com   = ConfigurationManager.AppSettings["com"];
        /// <summary>
        /// Milliseconds between worker cycles; empty means 800. These settings are read once, when
        /// the class is first used, and are compared against exact strings such as Y, so a
        /// lower-case y does not match.
        /// </summary>
        private static String timeinterval = ConfigurationManager.AppSettings["time"] == null ? "" : ConfigurationManager.AppSettings["time"];
        /// <summary>
        /// PrintNet Y sends jobs to PrintTcpIp over TCP. Otherwise a PrintCom of Y or empty chooses
        /// the serial port, and any other PrintCom value uses the printer named in printername.
        /// </summary>
        private static String PrintCom   = ConfigurationManager.AppSettings["PrintCom"] == null ? "" : ConfigurationManager.AppSettings["PrintCom"];
        private static String PrintNet   = ConfigurationManager.AppSettings["PrintNet"] == null ? "" : ConfigurationManager.AppSettings["PrintNet"];
        /// <summary>
        /// Printer address for the TCP path; the port, 9100, is fixed inside PrintTcp.
        /// </summary>
        private static String PrintTcpIp   = ConfigurationManager.AppSettings["PrintTcpIp"] == null ? "" : ConfigurationManager.AppSettings["PrintTcpIp"];
        /// <summary>
        /// Printer name passed to RawPrinterHelper on the named-printer paths.
        /// </summary>
        private static string printername = ConfigurationManager.AppSettings["printername"] == null ? "" : ConfigurationManager.AppSettings["printername"];
        /// <summary>
        /// A flag_log of Y writes each outgoing print text to the log before it is sent. This
        /// happens on the TCP and named-printer paths only; the serial methods do not log the text.
        /// </summary>
        private static string flag_log = ConfigurationManager.AppSettings["flag_log"] == null ? "" : ConfigurationManager.AppSettings["flag_log"];
        /// <summary>
        /// Encoding name handed to RawPrinterHelper on the Print888T path, GB2312 when unset. The
        /// serial and TCP paths use their own fixed encodings instead.
        /// </summary>
        private static string characterSet = ConfigurationManager.AppSettings["characterSet"] == null ? "GB2312" : ConfigurationManager.AppSettings["characterSet"];

        /// <summary>
        /// Single instance created by Init. The Add* methods are instance methods, so callers reach
        /// the queues through this field.
        /// </summary>
        public static PrintProcess printProcess = null;

        /// <summary>
        /// Each queue below is only read or changed while enter_timer_flag holds 1. The worker
        /// removes entries from the front, so jobs in one queue print in the order they were added.
        /// </summary>
        private List<MaterialInventory> g_StoreDataArray_Row = new List<MaterialInventory> { };//物料打印数据
        private List<MaterialInventory> g_StoreDataArray_Semi = new List<MaterialInventory> { };//半成品打印数据
        private List<MaterialInventory> g_StoreDataArray_Prod = new List<MaterialInventory> { };//产品打印数据
        private List<MaterialInventory> g_StoreDataArray_Secret = new List<MaterialInventory> { };//保密打印数据
        /// <summary>
        /// The worker casts the first element of this queue to outtotal, and of g_equipDataArray to
        /// equip; the matching Add methods accept only those types.
        /// </summary>
        private ArrayList g_LabelDataArray_Pack_Total = new ArrayList { };//出库总打印数据
        private ArrayList g_equipDataArray = new ArrayList { };
        /// <summary>
        /// Finished printer text queued by AddPrintData_str. The worker sends it unchanged, with no
        /// template filling.
        /// </summary>
        private List<String> g_print_str = new List<String> { }; //打印数据
        /// <summary>
        /// 0 means free and 1 means held. It serves as a lock shared by the worker and every Add
        /// method: Interlocked.Exchange returning 0 means the caller has just taken it.
        /// </summary>
        private int enter_timer_flag = 0;
        /// <summary>
        /// Copies-per-label number currently written into the cached templates, kept as text.
        /// LoadPrintFile and SetPrintLabelCount use it to find the number they replace.
        /// </summary>
        private static String g_PrintLabelCount = "1";
        /// <summary>
        /// Worker thread, started by the constructor and aborted by Dispose(true).
        /// </summary>
        private Thread pThread = null;

        private bool disposed = false;
        /// <summary>
        /// Public entry used by Deinit. Calling it more than once is harmless because Dispose(bool)
        /// checks the disposed flag.
        /// </summary>
        public void Dispose()
        {
            // 必须为true
            Dispose(true);
            // 通知垃圾回收机制不再调用终结器（析构器）
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 非密封类修饰用protected virtual
        /// 密封类修饰用private
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeat calls do nothing.
            if (!this.disposed)
            {
                // The thread is aborted only on an explicit Dispose; the finalizer path only sets
                // the flag.
                if (disposing)
                {
                    // 清理托管资源
                    if (pThread != null)
                        pThread.Abort();
                }
                this.disposed = true;
            }
        }

        ~PrintProcess()
        {
            // 必须为false
            Dispose(false); 
        }

        /// <summary>
        /// Starts the worker immediately. The queues already exist at this point because they are
        /// instance field initializers, which run before the constructor body.
        /// </summary>
        public PrintProcess()
        {
           pThread=new Thread(new ThreadStart(PrintThread));
            
            pThread.Priority = ThreadPriority.Lowest;
            // A background thread does not keep the process alive at exit, and the lowest priority
            // keeps printing behind other work.
            pThread.IsBackground = true;
            pThread.Start();
            
        }

        /// <summary>
        /// Worker loop. Each cycle tries once to take the flag; if a producer holds it, the cycle
        /// does no work and just sleeps. While the flag is held, the loop handles at most one job
        /// from each of the seven queues in a fixed order, so a long queue of one kind does not
        /// hold up the others. The flag stays held during printing, including network and serial
        /// I/O, so Add calls wait until the cycle ends.
        /// </summary>
        private void PrintThread()
        { 
            while (true)
            {
                try
                {
                    // Exchange returns the old value; 0 means this thread has just set the flag to
                    // 1 and now owns it.
                    if (Interlocked.Exchange(ref enter_timer_flag, 1) == 0)
                    {
                        // Each ProcessPrintData* handler catches its own errors, so a job is
                        // removed after one attempt whether or not it printed.
                        if (g_StoreDataArray_Row.Count > 0)//物料打印
                        {
                            // Each job carries its own reprint mark: a T_MARK of "T_MARK".
                            ProcessPrintData(g_StoreDataArray_Row[0], g_StoreDataArray_Row[0].T_MARK == "T_MARK");//重打标记
                            // Remove finds the first equal item, and the item just read from index
                            // 0 is equal to itself, so the entry at the front is the one removed.
                            g_StoreDataArray_Row.Remove(g_StoreDataArray_Row[0]);
                        }
                        if (g_StoreDataArray_Semi.Count > 0)//半成品打印
                        {
                            ProcessPrintData_semi(g_StoreDataArray_Semi[0], g_StoreDataArray_Semi[0].T_MARK == "T_MARK");//重打标记
                            g_StoreDataArray_Semi.Remove(g_StoreDataArray_Semi[0]);
                        }
                        if (g_StoreDataArray_Prod.Count > 0)//产品打印
                        {
                            ProcessPrintData_product(g_StoreDataArray_Prod[0], g_StoreDataArray_Prod[0].T_MARK == "T_MARK");//重打标记
                            g_StoreDataArray_Prod.Remove(g_StoreDataArray_Prod[0]);
                        }
                        if (g_StoreDataArray_Secret.Count > 0)//保密标签打印
                        {
                            ProcessPrintData_secret(g_StoreDataArray_Secret[0], g_StoreDataArray_Secret[0].T_MARK == "T_MARK");//重打标记
                            g_StoreDataArray_Secret.Remove(g_StoreDataArray_Secret[0]);
                        }
                        // The summary-label and equipment queues hold untyped ArrayList entries,
                        // which are cast back to their types here.
                        if (g_LabelDataArray_Pack_Total.Count > 0)
                        {
                            ProcessPrintData_total((outtotal)g_LabelDataArray_Pack_Total[0]);
                            g_LabelDataArray_Pack_Total.Remove(g_LabelDataArray_Pack_Total[0]);
                        }
                        if (g_equipDataArray.Count > 0)
                        {
                            ProcessPrintData_equip((equip)g_equipDataArray[0]);
                            g_equipDataArray.Remove(g_equipDataArray[0]);
                        }
                        // Raw strings are sent as they are. On the serial path this branch uses
                        // PrintUTF8 (UTF-8 bytes), not Print (GB2312) as the template jobs do.
                        if (g_print_str.Count > 0)
                        {
                            String context = g_print_str[0];
                            // The string is removed before sending, so a failed send is not
                            // retried.
                            g_print_str.RemoveAt(0);
                            if (PrintNet == "Y")
                                PrintTcp(context);
                            else if (PrintCom == "Y" || PrintCom == "")
                                PrintUTF8(context);
                            else
                                Print888T(context);
                        }
                        // Releases the flag so that waiting Add calls can proceed.
                        Interlocked.Exchange(ref enter_timer_flag, 0);
                    }
                    // The time setting must parse as an integer number of milliseconds.
                    if (timeinterval != "")
                        Thread.Sleep(int.Parse(timeinterval));
                    else
                        Thread.Sleep(800);
                }
                catch (System.Exception ex)
                {
                    // Releases the flag after a failure so that producers spinning in the Add
                    // methods can continue.
                    Interlocked.Exchange(ref enter_timer_flag, 0);
                    MtClient.util.Log.WriteLog("打印错误" + ex.ToString());
                }
            }
        }
      
        /// <summary>
        /// Creates the singleton and its worker, then loads printDictionary.xml into rowStoreDict
        /// and semiStoreDict. A second call does nothing while printProcess is set, so the
        /// dictionaries are read only once.
        /// </summary>
        public static void Init()
        {
            if (printProcess == null)
            {
                printProcess = new PrintProcess();
                initDict();
            }
        }

        /// <summary>
        /// Aborts the worker through Dispose; jobs still queued at that point are not sent.
        /// </summary>
        public static void Deinit()
        {
            if (printProcess != null)
                printProcess.Dispose();
        }

        /// <summary>
        /// Returns the GB2312 bytes of Str. Print performs the same conversion inline.
        /// </summary>
        private static byte[] Unicode2GB(String Str)
        {
            Encoding GBEncoding = Encoding.GetEncoding("GB2312");
            return GBEncoding.GetBytes(Str);
        }


        /// <summary>
        /// Rebuilds the template cache from every *.prn file in the application base folder and
        /// returns how many files were loaded. When the copy count is not 1, a line containing ^PQ1
        /// has it rewritten to ^PQn; on a line without ^PQ1, every P1 becomes Pn. For example, with
        /// a count of 3, ^PQ1 becomes ^PQ3.
        /// </summary>
        public static int LoadPrintFile()
        {
            string[] PrintFilePath = Directory.GetFiles(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "*.prn");
            // Clearing first drops templates whose files have gone away; each file that remains is
            // added again below.
            PrintTemplateDic.Clear();
            foreach (string FilePath in PrintFilePath)
            {
                List<String> TempPrintArray = new List<String>();

                // Templates are read with Encoding.Default, which is not the GB2312 or GBK used
                // when bytes are sent to a serial or TCP printer.
                using (StreamReader read = new StreamReader(FilePath, Encoding.Default))
                {
                    String line = "";
                    while ((line = read.ReadLine()) != null)
                    {
                        if (g_PrintLabelCount != "1")
                        {
                            if (line.IndexOf("^PQ1") >= 0)
                                line = line.Replace("^PQ1", String.Format("^PQ{0}", g_PrintLabelCount));
                            else if (line.IndexOf("P1") >= 0)
                                line = line.Replace("P1", String.Format("P{0}", g_PrintLabelCount));
                        }
                        // Lines are stored without their line breaks; the Process methods add them
                        // back with AppendLine.
                        TempPrintArray.Add(line);
                    }
                }

                // The key is the remaining path text in upper case. Lookups elsewhere use bare
                // names such as OUTPUT_S.PRN.
                PrintTemplateDic.Add(FilePath.Replace(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "").ToUpper(), TempPrintArray);
            }
            // The return value counts templates, not lines.
            return PrintTemplateDic.Count;
        }


        /// <summary>
        /// Selects a template into g_PrintArray and returns its line count, or 0 when nothing
        /// matches, which callers treat as "skip this label". A name without .PRN gets the
        /// extension appended, so MaterialInventory becomes MATERIALINVENTORY.PRN. If that file is
        /// absent, a MaterialInventory request falls back to OUTPUT_S.PRN, and any request finally
        /// falls back to OUTPUT.PRN.
        /// </summary>
        private static int LoadPrintFile(String FileType)
        {
            MtClient.util.Log.WriteLog("PrintTemplateDicCount:" + PrintTemplateDic.Count.ToString());
            // Lazy load: the first lookup reads the folder. After that, new or changed files are
            // seen only after a direct LoadPrintFile() call, unless the cache is still empty.
            if (PrintTemplateDic.Count == 0)
                LoadPrintFile();

            String Name = FileType.ToUpper();
            if (Name.IndexOf(".PRN") < 0)
                Name += ".PRN";
            // g_PrintArray is pointed at the cached list, not at a copy. The Process methods only
            // read it and build new strings from it.
            if (PrintTemplateDic.ContainsKey(Name))
                g_PrintArray = PrintTemplateDic[Name];
            else if (FileType == typeof(MaterialInventory).Name && PrintTemplateDic.ContainsKey(g_StorePrintFile))
                g_PrintArray = PrintTemplateDic[g_StorePrintFile];
            else if (PrintTemplateDic.ContainsKey(g_PrintFile))
                g_PrintArray = PrintTemplateDic[g_PrintFile];
            else
                return 0;

            return g_PrintArray.Count;
        }

        /// <summary>
        /// Rewrites the copy count in every cached template from g_PrintLabelCount to count, then
        /// records count for later loads. For each template it scans upward from the last line and
        /// edits only the first line found that contains ^PQ&lt;old&gt;, or else P&lt;old&gt;; with
        /// old 1 and count 4, ^PQ1 becomes ^PQ4. The first line (index 0) is never checked because
        /// the loop stops at i &gt; 0. If the cache is empty, only the recorded count changes, and
        /// the next LoadPrintFile applies it.
        /// </summary>
        public static void SetPrintLabelCount(int count)
        {
            foreach (String key in PrintTemplateDic.Keys)
            {
                g_PrintArray = PrintTemplateDic[key];
                for (int i = g_PrintArray.Count - 1; i > 0; i--)
                {
                    if (g_PrintArray[i].IndexOf(String.Format("^PQ{0}", g_PrintLabelCount)) >= 0)
                    {
                        g_PrintArray[i] =
                            g_PrintArray[i].Replace(
                            String.Format("^PQ{0}", g_PrintLabelCount),
                            String.Format("^PQ{0}", count));
                        break;
                    }
                    else if (g_PrintArray[i].IndexOf(String.Format("P{0}", g_PrintLabelCount)) >= 0)
                    {
                        g_PrintArray[i] =
                            g_PrintArray[i].Replace(
                            String.Format("P{0}", g_PrintLabelCount),
                            String.Format("P{0}", count));
                        break;
                    }
                }
            }
            // Recorded after the edits, because the loop above searches for the old number.
            g_PrintLabelCount = count.ToString();

        }

        /// <summary>
        /// Prints OUTPUT.PRN unchanged, without filling tokens, as a connection check, and returns
        /// silently if that template is not cached. It runs on the calling thread rather than going
        /// through the queues.
        /// </summary>
        public static void TestPrinter()
        {
            MtClient.util.Log.WriteLog("testStart");
            if (LoadPrintFile(g_PrintFile) == 0)
                return;
            MtClient.util.Log.WriteLog("testRun");
            // Lines are joined with AppendLine exactly as stored, so placeholder tokens print
            // literally.
            StringBuilder sb = new StringBuilder();
            foreach (String l in g_PrintArray)
                sb.AppendLine(l);
            if (PrintNet == "Y")
                PrintTcp(sb.ToString());
            else if (PrintCom == "Y" || PrintCom == "")
                Print(sb.ToString());
            else
                Print888T(sb.ToString());
        }

        /// <summary>
        /// Named-printer path: passes the printer name, the text and characterSet to
        /// RawPrinterHelper.SendStringToPrinter. There is no exception handling here; the Process
        /// methods and the worker loop catch errors from it, but TestPrinter does not.
        /// </summary>
        private static void Print888T(String str)
        {
            if (flag_log == "Y")
                MtClient.util.Log.WriteLog(str);
            RawPrinterHelper.SendStringToPrinter(printername, str,characterSet);
        }
        /// <summary>
        /// UTF-8 and GBK variants of the named-printer path, each logging the text first when
        /// flag_log is Y.
        /// </summary>
        private static void PrintByUsbUTF8(String str)
        {
            if (flag_log == "Y")
                MtClient.util.Log.WriteLog(str);
            RawPrinterHelper.SendStringToPrinterUTF8(printername, str);
        }
        private static void PrintByUsbGBK(String str)
        {
            if (flag_log == "Y")
                MtClient.util.Log.WriteLog(str);
            RawPrinterHelper.SendStringToPrinterGBK(printername, str);
        }
        /// <summary>
        /// Serial path for template jobs: opens the configured port for this one job, writes the
        /// whole text as GB2312 bytes and closes the port. Any failure, such as a busy port or a
        /// bad baud setting, is logged and the job is dropped.
        /// </summary>
        private static void Print(String str)
        {
            try
            {
                SerialPort sp = new SerialPort();
                sp.PortName = com;
                sp.BaudRate = int.Parse(baudRate);
                // The buffer size has to be set before Open, because SerialPort rejects a change
                // to WriteBufferSize on an open port.
                sp.WriteBufferSize = 1000;
                sp.Open();
                Encoding GBEncoding = Encoding.GetEncoding("GB2312");
                byte[] buffer = GBEncoding.GetBytes(str);

                // The whole job is written in a single call.
                sp.Write(buffer, 0, buffer.Length);
                sp.Close();
            }
            catch (Exception ex)
            {
                MtClient.util.Log.WriteLog("串口打开错误", ex);
            }
        }
        /// <summary>
        /// Network path: connects to PrintTcpIp on port 9100, writes the text as GBK bytes, and
        /// closes the connection when the using block ends. A connection or write failure is logged
        /// with its message and the job is dropped.
        /// </summary>
        private static void PrintTcp(String str)
        {
            string ipAddress = PrintTcpIp; // 打印机的IP地址  
            int port = 9100; // 打印机的端口号  

            try
            {
                if (flag_log == "Y")
                    MtClient.util.Log.WriteLog(str);
                // The TcpClient constructor connects synchronously, so the worker, which holds the
                // flag, waits here until the connection succeeds or fails.
                using (TcpClient client = new TcpClient(ipAddress, port))
                {
                    NetworkStream stream = client.GetStream();

                    Encoding GBEncoding = Encoding.GetEncoding("GBK");
                    byte[] buffer = GBEncoding.GetBytes(str);

                    stream.Write(buffer, 0, buffer.Length);
                }
                // Logged only after the using block has closed the connection without an error.
                MtClient.util.Log.WriteLog("Print command sent successfully.");
            }
            catch (Exception ex)
            {
                MtClient.util.Log.WriteLog("Error: " + ex.Message);
            }
        }
        /// <summary>
        /// Same as Print but with UTF-8 bytes. Only the worker's raw-string branch calls it.
        /// </summary>
        private static void PrintUTF8(String str)
        {
            try
            {
                SerialPort sp = new SerialPort();
                sp.PortName = com;
                sp.BaudRate = int.Parse(baudRate);
                sp.WriteBufferSize = 1000;
                sp.Open();
                Encoding utf8 = Encoding.GetEncoding("UTF-8");
                byte[] buffer = utf8.GetBytes(str);

                sp.Write(buffer, 0, buffer.Length);
                sp.Close();
            }
            catch (Exception ex)
            {
                MtClient.util.Log.WriteLog("串口打开错误", ex);
            }
        }

        /// <summary>
        /// Queues a material label. A Material_Serial of the form &lt;prefix&gt;&lt;four-digit
        /// number&gt;,&lt;count&gt; expands into count labels with consecutive serials: ABC0007,3
        /// gives ABC0007, ABC0008 and ABC0009. The number is the last four characters of the part
        /// before the comma, with any NUL characters dropped. PadLeft keeps at least four digits,
        /// so the serial after 9999 is 10000. Parse failures throw to the caller, and finally still
        /// releases the flag.
        /// </summary>
        public void AddPrintData(MaterialInventory MI)
        {
            // Spins until the flag is free. Exchange sets 1 and returns the old value, so a return
            // of 1 means another thread still holds the flag.
            while (Interlocked.Exchange(ref enter_timer_flag, 1) == 1)
                Thread.Sleep(5);
            try
            {
                if (MI.Material_Serial.IndexOf(",") >= 0)
                {
                    string[] serials = MI.Material_Serial.Split(',');
                    // A first part shorter than four characters makes Substring throw here.
                    string head = serials[0].Substring(0, serials[0].Length - 4);
                    String s = serials[0].Substring(serials[0].Length - 4, 4);
                    String digits = "";
                    foreach (char c in s)
                    {
                        if (c != '\0')
                        {
                            digits += c.ToString();
                        }
                    }

                    // The remaining characters must parse as an integer; int.Parse throws
                    // otherwise.
                    int firstNumber = int.Parse(digits);
                    // Each copy is a JSON round trip of MI, giving a separate object with the
                    // members that Json.NET serializes. Setting one copy's serial, or the in-place
                    // weight edits made during printing, therefore does not affect the other
                    // copies.
                    String json = Newtonsoft.Json.JsonConvert.SerializeObject(MI);
                    // A count of 0 or less queues nothing, and only the first two comma-separated
                    // parts are used.
                    for (int i = 0; i < int.Parse(serials[1]); i++)
                    {
                        MaterialInventory MIS = Newtonsoft.Json.JsonConvert.DeserializeObject<MaterialInventory>(json);
                        MIS.Material_Serial = head + (firstNumber + i).ToString().PadLeft(4, '0');
                        g_StoreDataArray_Row.Add(MIS);
                    }
                }
                else
                {
                    // Without a comma, the object itself is queued, so changes the caller makes to
                    // it before printing still show on the label.
                    g_StoreDataArray_Row.Add(MI);
                }
            }
            finally
            {
                Interlocked.Exchange(ref enter_timer_flag, 0);
            }
        }

        /// <summary>
        /// The remaining Add methods take the same flag and append one job each, without serial
        /// expansion.
        /// </summary>
        public void AddPrintData_semi(MaterialInventory MI)
        {
            while (Interlocked.Exchange(ref enter_timer_flag, 1) == 1)
                Thread.Sleep(5);
            g_StoreDataArray_Semi.Add(MI);
            Interlocked.Exchange(ref enter_timer_flag, 0);
        }
        public void AddPrintData_product(MaterialInventory MI)
        {
            while (Interlocked.Exchange(ref enter_timer_flag, 1) == 1)
                Thread.Sleep(5);
            g_StoreDataArray_Prod.Add(MI);
            Interlocked.Exchange(ref enter_timer_flag, 0);
        }
        public void AddPrintData_secret(MaterialInventory MI)
        {
            while (Interlocked.Exchange(ref enter_timer_flag, 1) == 1)
                Thread.Sleep(5);
            g_StoreDataArray_Secret.Add(MI);
            Interlocked.Exchange(ref enter_timer_flag, 0);
        }

        public void AddPrintData_equipment(equip MI)
        {
            while (Interlocked.Exchange(ref enter_timer_flag, 1) == 1)
                Thread.Sleep(5);
            g_equipDataArray.Add(MI);
            Interlocked.Exchange(ref enter_timer_flag, 0);
        }

        public void AddPrintData_total(outtotal MI)
        {
            while (Interlocked.Exchange(ref enter_timer_flag, 1) == 1)
                Thread.Sleep(5);
            g_LabelDataArray_Pack_Total.Add(MI);
            Interlocked.Exchange(ref enter_timer_flag, 0);
        }
        /// <summary>
        /// Queues finished printer text, which the worker sends unchanged.
        /// </summary>
        public void AddPrintData_str(string str)
        {
            while (Interlocked.Exchange(ref enter_timer_flag, 1) == 1)
                Thread.Sleep(5);
            g_print_str.Add(str);
            Interlocked.Exchange(ref enter_timer_flag, 0);
        }

        /// <summary>
        /// Fills the material template line by line. GetPrintKey finds each six-character token
        /// whose second character is an underscore, and the token is replaced by its rowStoreDict
        /// entry if listed, else by the built-in chain below, else by one space. The result goes to
        /// the printer chosen by PrintNet and PrintCom. Any exception, such as an empty weight
        /// string or a bad date, ends the whole label: it is logged and nothing is sent.
        /// </summary>
        public static void ProcessPrintData(MaterialInventory info, Boolean replace)
        {
            try
            {
                // cLabType prefixes the material captions for T_LABL, M_CODE and M_NAME.
                String cLabType = "物料";
                MaterialInfo mi = null;
                // Requests MATERIALINVENTORY.PRN, falling back to OUTPUT_S.PRN and then
                // OUTPUT.PRN. A result of 0 lines means there is no template and nothing is
                // printed.
                if (LoadPrintFile(typeof(MaterialInventory).Name) == 0)
                    return;

                StringBuilder sb = new StringBuilder();
                // Each splice creates a new string, so the cached template lines are never
                // modified by filling.
                for (int i = 0; i < g_PrintArray.Count; i++)
                {
                    String l = g_PrintArray[i];
                    String Key = "";
                    //搜索关键字
                    int position = 0;
                    // Worked example: on the line ^FDm_code^FS the underscore is at index 4, so
                    // the token is m_code starting at index 3. With a code of AB12, the line
                    // becomes ^FDAB12^FS and position moves to 4 + 4 - 1 = 7, the first index
                    // after the inserted value, so underscores inside values are never read as
                    // tokens.
                    while ((Key = GetPrintKey(l, ref position)) != "")
                    {
                        // Entries from the row section of printDictionary.xml take precedence over
                        // the built-in chain and insert the XML text itself, not a field of info.
                        if (rowStoreDict.ContainsKey(Key))
                        {
                            Key = rowStoreDict[Key];
                            // Cuts out the six token characters starting at position - 1 and
                            // splices in the value.
                            l = l.Substring(0, position - 1) + Key + l.Substring(position - 1 + 6);
                            // A null value splices in nothing. The -1 then puts position back on
                            // the character that followed the token, the same as for an empty
                            // value.
                            position += Key == null ? -1 : Key.Length - 1;
                        }
                        else
                        {
                            // Lower-case tokens mostly take a field of info, and upper-case tokens
                            // mostly a fixed caption. T_MARK, r_user and R_USER are filled only
                            // when replace is true; otherwise they reach the final else and become
                            // a space.
                            if (Key == "T_LABL")
                                Key = cLabType + "存储卡";
                            else if (Key == "T_MARK" && replace)       //是否重打标识
                                Key = "补打";
                            else if (Key == "r_user" && replace)           //是否重打标识
                                Key = "";
                            else if (Key == "R_USER" && replace)           //是否重打标识
                                Key = "补打人员:";
                            else if (Key == "m_code")
                                Key = info.Material_Code;
                            else if (Key == "M_CODE")
                                Key = cLabType + "编码:";
                            else if (Key == "m_name")
                                Key = info.Material_Name;
                            else if (Key == "M_NAME")
                                Key = cLabType + "名称:";
                            else if (Key == "e_name")
                                Key = info.var_item_en;
                            else if (Key == "c_bach")
                                Key = info.var_batch_prod;
                            else if (Key == "m_bach")
                                Key = info.Material_Batch;
                            else if (Key == "M_BACH")
                                Key = "批次号:";
                            else if (Key == "m_date")
                                Key = string.IsNullOrEmpty(info.Produce_Time) ? "" : DateTime.Parse(info.Produce_Time).ToString("yyyy-MM-dd");
                            else if (Key == "M_DATE")
                                Key = "生产日期:";
                            else if (Key == "m_expr")
                                Key = string.IsNullOrEmpty(info.Expire) ? "/" : DateTime.Parse(info.Expire).ToString("yyyy-MM-dd");
                            else if (Key == "M_EXPR")
                                Key = "有效期:";
                            else if (Key == "e_days")
                            {
                                try
                                {
                                    // The start date is Produce_Time when it is present and in
                                    // year 2000 or later, otherwise Weight_Time.
                                    string startDate = !string.IsNullOrEmpty(info.Produce_Time) && DateTime.Parse(info.Produce_Time).Year >= 2000 ? info.Produce_Time : info.Weight_Time;
                                    // An Expire of eight characters with no dash is read as
                                    // yyyyMMdd and reshaped to yyyy-MM-dd so that DateTime.Parse
                                    // accepts it.
                                    string expiryDate = (info.Expire.Length == 8 && info.Expire.IndexOf("-") < 0) ? info.Expire.Substring(0, 4) + "-" + info.Expire.Substring(4, 2) + "-" + info.Expire.Substring(6) : info.Expire;
                                    // Only whole days are kept: a difference of 179.75 days prints
                                    // as 179 followed by the day suffix. Any parse failure, or a
                                    // null Expire, leaves the field empty through the catch.
                                    Key = (DateTime.Parse(expiryDate) - DateTime.Parse(startDate)).TotalDays.ToString().Split('.')[0] + "天";
                                }
                                catch
                                {
                                    Key = "";
                                }
                            }
                            else if (Key == "E_DAYS")
                                Key = "有效天数:";
                            else if (Key == "m_info")
                                Key = info.Supplier_Name;
                            else if (Key == "W_TARE")
                                Key = "皮重:";
                            else if (Key == "w_tare")
                            {
                                // Drops a leading minus sign and writes the positive value back
                                // into info. An empty string makes [0] throw, which aborts the
                                // label.
                                if (info.Tare_Weight[0] == '-') info.Tare_Weight = info.Tare_Weight.Substring(1);
                                // The format 0.##### keeps up to five decimals and drops trailing
                                // zeros, so 12.500 becomes 12.5, followed by a space and MUnit.
                                Key = decimal.Parse(info.Tare_Weight).ToString("0.#####") + " " + info.MUnit;
                            }

                            else if (Key == "T_DATA")
                                Key = "单包重量:";
                            else if (Key == "t_data")
                            {
                                Key = decimal.Parse(info.Tag_Weight).ToString("0.#####") + " " + info.MUnit;
                            }

                            else if (Key == "W_GROS")
                                Key = "毛重:";
                            else if (Key == "w_gros")
                            {
                                // Same sign handling as w_tare, including the write-back into
                                // info.
                                if (info.Gross_Weight[0] == '-') info.Gross_Weight = info.Gross_Weight.Substring(1);
                                Key = decimal.Parse(info.Gross_Weight).ToString("0.#####") + " " + info.MUnit;
                            }

                            else if (Key == "W_DATA")
                                Key = "净重:";
                            else if (Key == "w_data")
                                Key = decimal.Parse(info.Net_Weight).ToString("0.#####") + " " + info.MUnit;
                            else if (Key == "w_pack")
                                Key = PrintAccuracy(info.Box_Weight, info.MUnit);
                            else if (Key == "w_scal")
                                Key = GetScaleName(info.Scale_Code);
                            else if (Key == "o_user")
                                Key = info.W_User;
                            else if (Key == "O_USER")
                                Key = "称量人:";
                            else if (Key == "c_user")
                                Key = info.C_User;
                            else if (Key == "C_USER")
                                Key = "复核人:";
                            else if (Key == "p_tate")
                                Key = string.IsNullOrEmpty(info.Weight_Time) ? "" : DateTime.Parse(info.Weight_Time).ToString("yyyy-MM-dd");
                            else if (Key == "r_bill")
                                Key = info.var_bill_no;
                            else if (Key == "p_ordr")
                                Key = info.var_purchase_order;
                            else if (Key == "b_allw")
                            {
                                // An empty batch weight leaves the field blank instead of failing
                                // the parse.
                                Key = "";
                                if (!string.IsNullOrEmpty(info.dec_batch_weight)) {
                                    Key = decimal.Parse(info.dec_batch_weight).ToString("0.#####") + " " + info.MUnit;
                                }
                            }
                            else if (Key == "R_DATE")
                                Key = "接收日期";
                            else if (Key == "r_date")
                                Key = string.IsNullOrEmpty(info.d_info1) ? "" : DateTime.Parse(info.d_info1).ToString("yyyy-MM-dd");
                            else if (Key == "i_date")
                                Key = string.IsNullOrEmpty(info.date_in) ? "" : DateTime.Parse(info.date_in).ToString("yyyy-MM-dd");
                            else if (Key == "p_time")
                                Key = string.IsNullOrEmpty(info.Weight_Time) ? "" : DateTime.Parse(info.Weight_Time).ToString("yyyyMMdd");
                            else if (Key == "p_date")
                                Key = info.Weight_Time;
                            else if (Key == "h_date")
                                Key = string.IsNullOrEmpty(info.Weight_Time) ? "/" : DateTime.Parse(info.Weight_Time).ToString("yyyy-MM-dd");
                            else if (Key == "P_DATE")
                                Key = "时间日期:";

                            else if (Key == "S_LOCA")
                                Key = "库位:";
                            else if (Key == "s_loca")
                                Key = info.Position_Name;
                            else if (Key == "T_CODE")
                                Key = "生产商:";
                            else if (Key == "t_code")
                                Key = info.id_manufacturer;
                            else if (Key == "T_NAME")
                                Key = "生产商:";
                            else if (Key == "t_name")
                                Key = info.var_manufacturer;
                            else if (Key == "S_CODE")
                                Key = "供应商:";
                            else if (Key == "s_code")
                                Key = info.id_supp;
                            else if (Key == "S_NAME")
                                Key = "供应商:";
                            else if (Key == "s_name")
                                Key = info.var_supp;
                            else if (Key == "1_INFO")
                                Key = "敏感等级:";
                            else if (Key == "1_info")
                                Key = info.BInfo1;
                            else if (Key == "2_INFO")
                                Key = "存储条件:";
                            else if (Key == "2_info")
                                Key = info.BInfo4;
                            else if (Key == "W_CATA")
                                Key = "货号:";
                            else if (Key == "w_cata")
                                Key = info.BInfo2;
                            else if (Key == "3_INFO")
                                Key = "注意事项:";
                            else if (Key == "3_info" && mi != null)
                                Key = mi.MInfo3;
                            else if (Key == "4_info" && mi != null)
                                Key = mi.MInfo4;
                            else if (Key == "5_info" && mi != null)
                                Key = mi.MInfo5;
                            else if (Key == "P_BATCH")
                                Key = "厂家批次:";
                            else if (Key == "p_batch")
                                Key = info.BInfo1;
                            else if (Key == "a_info")
                                Key = info.BInfo1;
                            else if (Key == "b_info")
                                Key = info.BInfo2;
                            else if (Key == "c_info")
                                Key = info.var_store;
                            else if (Key == "d_info")
                                Key = info.BInfo4;
                            else if (Key == "e_info")
                                Key = info.BInfo5;
                            else if (Key == "m_sapc")
                                Key = info.var_item_sap;
                            else if (Key == "c_date")
                                Key = string.IsNullOrEmpty(info.Check_Time) ? "/" : DateTime.Parse(info.Check_Time).ToString("yyyy-MM-dd");
                            else if (Key == "C_DATE")
                                Key = "复验期:";
                            else if (Key == "1_TEXT")
                                Key = "时间:";
                            else if (Key == "2_TEXT")
                                Key = "数量:";
                            else if (Key == "3_TEXT")
                                Key = "签名:";
                            else if (Key == "4_TEXT")
                                Key = "接收日期:";
                            else if (Key == "5_TEXT")
                                Key = "客户:";
                            else if (Key == "6_TEXT")
                                Key = "质检标识";
                            else if (Key == "r_mark")
                                Key = info.Remark;
                            else if (Key == "a_lias")
                                Key = info.alias_name;
                            else if (Key == "m_pack")
                                Key = info.BagCount;
                            else if (Key == "M_PACK")
                                Key = "数量:";
                            else if (Key == "p_qtyp")
                                Key = decimal.Parse(info.qty_plan).ToString("0.##") + " " + info.BagType;
                            else if (Key == "p_outp")
                                Key = decimal.Parse(info.Qty).ToString("0.##") + " " + info.BagType;
                            else if (Key == "w_seri")
                                Key = info.Weight_Serial;
                            else if (Key == "B_CODE")       //批次号
                            {
                                Key = info.B_CODE;
                            }
                            else if (Key == "C_CODE")
                                Key = info.Container_Code;
                            else
                                Key = " ";
                            // Tokens not matched above are replaced by one space. As a result, any
                            // six-character run in the template whose second character is an
                            // underscore, not only intended placeholders, is overwritten.
                            l = l.Substring(0, position - 1) + Key + l.Substring(position - 1 + 6);
                            position += Key == null ? -1 : Key.Length - 1;
                        }
                    }
                    // AppendLine adds the line break after each filled line.
                    sb.AppendLine(l);
                }

                // Same routing as the worker's raw-string branch, except that serial jobs go
                // through Print with GB2312 bytes.
                if (PrintNet == "Y")
                    PrintTcp(sb.ToString());
                else if (PrintCom == "Y" || PrintCom == "")
                    Print(sb.ToString());
                else
                    Print888T(sb.ToString());
            }
            catch (Exception ex)
            {
                MtClient.util.Log.WriteLog("ProcessPrintData | " + ex.Message);
            }
        }

        /// <summary>
        /// Semi-finished labels use the same token loop, with OUTPUT_SEMI.PRN (OUTPUT.PRN if
        /// absent) and semiStoreDict. Tare and gross weights go through PrintAccuracy, so their
        /// decimals follow the global precision setting. Net weight is rounded to at most two
        /// decimals.
        /// </summary>
        public static void ProcessPrintData_semi(MaterialInventory info, Boolean replace)
        {
            try
            {
                String cLabType = "半成品";
                if (LoadPrintFile("OUTPUT_SEMI.PRN") == 0)
                    return;

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < g_PrintArray.Count; i++)
                {
                    String l = g_PrintArray[i];
                    String Key = "";
                    //搜索关键字
                    int position = 0;
                    while ((Key = GetPrintKey(l, ref position)) != "")
                    {
                        // semiStoreDict comes from the semi section of printDictionary.xml and
                        // overrides built-in values the same way rowStoreDict does for material
                        // labels.
                        if (semiStoreDict.ContainsKey(Key))
                        {
                            Key = semiStoreDict[Key];
                            l = l.Substring(0, position - 1) + Key + l.Substring(position - 1 + 6);
                            position += Key == null ? -1 : Key.Length - 1;
                        }
                        else
                        {
                            if (Key == "T_LABL")
                                Key = cLabType + "标签";
                            else if (Key == "T_MARK" && replace)       //是否重打标识
                                Key = "补打";
                            else if (Key == "r_user" && replace)           //是否重打标识
                                Key = "";
                            else if (Key == "R_USER" && replace)           //是否重打标识
                                Key = "补打人员:";
                            else if (Key == "m_code")
                                Key = info.Material_Code;
                            else if (Key == "M_CODE")
                                Key = "物料编码:";
                            else if (Key == "m_name")
                                Key = info.Material_Name;
                            else if (Key == "M_NAME")
                                Key = "物料名称:";
                            else if (Key == "m_bach")
                                Key = info.Material_Batch;
                            else if (Key == "M_BACH")
                                Key = "批号:";
                            else if (Key == "c_bach")
                                Key = info.var_batch_prod;
                            else if (Key == "m_expr")
                                Key = string.IsNullOrEmpty(info.Expire) ? "" : DateTime.Parse(info.Expire).ToString("yyyy-MM-dd");
                            else if (Key == "M_EXPR")
                                Key = "有效期:";
                            else if (Key == "e_days")
                            {
                                // Same day-count rule as the material label: start from
                                // Produce_Time or Weight_Time, reshape an eight-digit Expire, and
                                // keep whole days.
                                try
                                {
                                    string startDate = !string.IsNullOrEmpty(info.Produce_Time) && DateTime.Parse(info.Produce_Time).Year >= 2000 ? info.Produce_Time : info.Weight_Time;
                                    string expiryDate = (info.Expire.Length == 8 && info.Expire.IndexOf("-") < 0) ? info.Expire.Substring(0, 4) + "-" + info.Expire.Substring(4, 2) + "-" + info.Expire.Substring(6) : info.Expire;
                                    Key = (DateTime.Parse(expiryDate) - DateTime.Parse(startDate)).TotalDays.ToString().Split('.')[0] + "天";
                                }
                                catch
                                {
                                    Key = "";
                                }
                            }
                            else if (Key == "E_DAYS")
                                Key = "有效天数:";

                            else if (Key == "W_TARE")
                                Key = "皮重:";
                            else if (Key == "w_tare")
                            {
                                if (info.Tare_Weight[0] == '-') info.Tare_Weight = info.Tare_Weight.Substring(1);
                                // PrintAccuracy maps the MUnit codes 0, 1 and 2 to g, kg and t and
                                // formats with the global precision. An unparsable weight gives an
                                // empty field rather than an error.
                                Key = PrintAccuracy(info.Tare_Weight, info.Scale_Code, info.MUnit);
                            }
                            else if (Key == "W_GROS")
                                Key = "毛重:";
                            else if (Key == "w_gros")
                            {
                                if (info.Gross_Weight[0] == '-') info.Gross_Weight = info.Gross_Weight.Substring(1);
                                Key = PrintAccuracy(info.Gross_Weight, info.Scale_Code, info.MUnit);
                            }
                            else if (Key == "W_DATA")
                                Key = "净重:";
                            else if (Key == "w_data")
                            {
                                // As with tare and gross, a leading minus is removed and written
                                // back to info.
                                if (info.Net_Weight[0] == '-') info.Net_Weight = info.Net_Weight.Substring(1);
                                // 0.## rounds to two decimals, so 3.456 prints as 3.46.
                                Key = decimal.Parse(info.Net_Weight).ToString("0.##")+" "+ info.MUnit;
                            }
                            else if (Key == "o_user")
                                Key = info.W_User;
                            else if (Key == "O_USER")
                                Key = "称量人:";
                            else if (Key == "c_user")
                                Key = info.C_User;
                            else if (Key == "C_USER")
                                Key = "复核人:";
                            else if (Key == "p_time")
                                Key = string.IsNullOrEmpty(info.Weight_Time) ? "" : DateTime.Parse(info.Weight_Time).ToString("yyyyMMdd");
                            else if (Key == "p_date")
                                Key = info.Weight_Time;
                            else if (Key == "P_DATE")
                                Key = "时间日期:";

                            else if (Key == "S_LOCA")
                                Key = "库位:";
                            else if (Key == "s_loca")
                                Key = info.Position_Name;
                            else if (Key == "S_CODE")
                                Key = "供应商编码:";
                            else if (Key == "s_code")
                                Key = info.Supplier_Code;
                            else if (Key == "S_NAME")
                                Key = "供应商名称:";
                            else if (Key == "s_name")
                                Key = info.Supplier_Name;
                            else if (Key == "S_COND")
                                Key = "存储条件:";
                            else if (Key == "c_info")
                                Key = info.var_store;
                            else if (Key == "s_cond")
                                Key = info.var_store;
                            else if (Key == "r_bill")
                                Key = info.var_purchase_order;
                            else if (Key == "m_date")
                                Key = string.IsNullOrEmpty(info.Produce_Time) ? "" : DateTime.Parse(info.Produce_Time).ToString("yyyy-MM-dd");
                            else if (Key == "M_DATE")
                                Key = "生产日期:";
                            else if (Key == "c_date")
                                Key = info.Check_Time;
                            else if (Key == "C_DATE")
                                Key = "复检日期:";
                            else if (Key == "s_date")
                                Key = string.IsNullOrEmpty(info.ageing_begin_time) ? "/" : DateTime.Parse(info.ageing_begin_time).ToString("yyyy-MM-dd");
                            else if (Key == "f_date")
                                Key = string.IsNullOrEmpty(info.ageing_end_time) ? "/" : DateTime.Parse(info.ageing_end_time).ToString("yyyy-MM-dd");

                            else if (Key == "m_pack")
                                Key = info.BagCount;
                            else if (Key == "M_PACK")
                                Key = "数量:";
                            else if (Key == "p_outp")
                                Key = PrintAccuracy2(info.Qty, info.BagType);
                            else if (Key == "1_DATE")
                                Key = "配制时间:";
                            else if (Key == "1_date")
                                Key = string.IsNullOrEmpty(info.d_info1) ? "" : DateTime.Parse(info.d_info1).ToString("yyyy-MM-dd");
                            else if (Key == "2_date")
                                Key = string.IsNullOrEmpty(info.d_info2) ? "" : DateTime.Parse(info.d_info2).ToString("yyyy-MM-dd");
                            else if (Key == "1_TEXT")
                                Key = "责任人:";
                            else if (Key == "1_text")
                                Key =info.BInfo1;
                            else if (Key == "2_TEXT")
                                Key = "配制确认人:";
                            else if (Key == "2_text")
                                Key = info.BInfo2;
                            else if (Key == "3_TEXT")
                                Key = "灌包确认人:";
                            else if (Key == "4_TEXT")
                                Key = "客户:";
                            else if (Key == "5_text")
                                Key = info.BInfo2;
                            else if (Key == "6_TEXT")
                                Key = "储罐号:";
                            else if (Key == "B_CODE")       //批次号
                            {
                                Key = info.B_CODE;
                            }
                            else if (Key == "C_CODE")
                                Key = info.Container_Code;
                            else
                                Key = " ";
                            l = l.Substring(0, position - 1) + Key + l.Substring(position - 1 + 6);
                            position += Key == null ? -1 : Key.Length - 1;
                        }
                    }
                    sb.AppendLine(l);
                }

                if (PrintNet == "Y")
                    PrintTcp(sb.ToString());
                else if (PrintCom == "Y" || PrintCom == "")
                    Print(sb.ToString());
                else
                    Print888T(sb.ToString());
            }
            catch (Exception ex)
            {
                MtClient.util.Log.WriteLog("ProcessPrintData_semi | " + ex.Message);
            }
        }
        /// <summary>
        /// Product labels from OUTPUT_PROD.PRN. Unlike material and semi-finished labels, no
        /// dictionary is consulted; every token goes through the chain. A Tag_Flag of 1 switches
        /// the weight captions to the theoretical wording, and B_CODE carries Material_Serial.
        /// </summary>
        public static void ProcessPrintData_product(MaterialInventory info, Boolean replace)
        {
            try
            {
                String cLabType = "产品";
                MaterialInfo mi = null;
                if (LoadPrintFile(g_PrintFile_PROD) == 0)
                    return;

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < g_PrintArray.Count; i++)
                {
                    String l = g_PrintArray[i];
                    String Key = "";
                    //搜索关键字
                    int position = 0;
                    while ((Key = GetPrintKey(l, ref position)) != "")
                    {
                        if (Key == "T_LABL")
                            Key = "溶液标签";
                        else if (Key == "S_MODE")       //出入库方式
                        {

                            // An IO_Flag of 0, 1 or 2 selects the inbound, outbound or stock-count
                            // text; any other value gives an empty field.
                            if (info.IO_Flag == "0") //如果是入库
                                Key = "入库";
                            else if (info.IO_Flag == "1")//如果是出库
                                Key = "出库";
                            else if (info.IO_Flag == "2")//如果是盘库
                                Key = "盘库";
                            else
                                Key = "";
                        }
                        else if (Key == "T_MARK" && replace)       //是否重打标识
                            Key = "补打";
                        else if (Key == "r_user" && replace)           //是否重打标识
                            Key = "";
                        else if (Key == "R_USER" && replace)           //是否重打标识
                            Key = "补打人员:";
                        else if (Key == "m_code")
                            Key = info.Material_Code;
                        else if (Key == "M_CODE")
                            Key = cLabType + "编码:";
                        else if (Key == "m_name")
                            Key = info.Material_Name;
                        else if (Key == "M_NAME")
                            Key = cLabType + "名称:";
                        else if (Key == "m_bach")
                            Key = info.Material_Batch;
                        else if (Key == "M_BACH")
                            Key = "产品批号:";
                        else if (Key == "c_bach")
                            Key = info.var_batch_prod;
                        else if (Key == "m_expr")
                            Key = string.IsNullOrEmpty(info.Expire) ? "" : DateTime.Parse(info.Expire).ToString("yyyy-MM-dd");
                        else if (Key == "M_EXPR")
                            Key = "有效期:";
                        else if (Key == "e_days")
                        {
                            try
                            {
                                string startDate = !string.IsNullOrEmpty(info.Produce_Time) && DateTime.Parse(info.Produce_Time).Year >= 2000 ? info.Produce_Time : info.Weight_Time;
                                string expiryDate = (info.Expire.Length == 8 && info.Expire.IndexOf("-") < 0) ? info.Expire.Substring(0, 4) + "-" + info.Expire.Substring(4, 2) + "-" + info.Expire.Substring(6) : info.Expire;
                                Key = (DateTime.Parse(expiryDate) - DateTime.Parse(startDate)).TotalDays.ToString().Split('.')[0] + "天";
                            }
                            catch
                            {
                                Key = "";
                            }
                        }
                        else if (Key == "E_DAYS")
                            Key = "有效天数:";
                        else if (Key == "m_info")
                            Key = info.Supplier_Name;
                        else if (Key == "W_TARE")
                        {
                            // A Tag_Flag of 1 selects the theoretical caption; any other value,
                            // including null, selects the actual one.
                            if (info.Tag_Flag == "1") Key = "理论皮重:";
                            else Key = "实际皮重:";
                        }
                        else if (Key == "w_tare")
                        {
                            if (info.Tare_Weight[0] == '-') info.Tare_Weight = info.Tare_Weight.Substring(1);
                            Key = PrintAccuracy(info.Tare_Weight, info.Scale_Code, info.MUnit);
                        }
                        else if (Key == "W_GROS")
                        {
                            if (info.Tag_Flag == "1") Key = "理论毛重:";
                            else Key = "实际毛重:";
                        }
                        else if (Key == "w_gros")
                        {
                            if (info.Gross_Weight[0] == '-') info.Gross_Weight = info.Gross_Weight.Substring(1);
                            Key = PrintAccuracy(info.Gross_Weight, info.Scale_Code, info.MUnit);
                        }
                        else if (Key == "W_DATA")
                        {
                            Key = "数量:";
                        }
                        else if (Key == "w_data")
                        {
                            if (info.Net_Weight[0] == '-') info.Net_Weight = info.Net_Weight.Substring(1);
                            // Net weight is rounded to two decimals, as on the semi-finished
                            // label.
                            Key = decimal.Parse(info.Net_Weight).ToString("0.##") + " " + info.MUnit;
                        }
                        else if (Key == "o_user")
                            Key = info.W_User;
                        else if (Key == "O_USER")
                            Key = "称量人:";
                        else if (Key == "c_user")
                            Key = info.C_User;
                        else if (Key == "C_USER")
                            Key = "复核人:";
                        else if (Key == "p_date")
                            Key = string.IsNullOrEmpty(info.Weight_Time) ? "" : DateTime.Parse(info.Weight_Time).ToString("yyyy-MM-dd");
                        else if (Key == "P_DATE")
                            Key = "日期:";

                        else if (Key == "S_LOCA")
                            Key = "库位:";
                        else if (Key == "s_loca")
                            Key = info.Position_Name;
                        else if (Key == "S_CODE")
                            Key = "供应商编码:";
                        else if (Key == "s_code")
                            Key = info.Supplier_Code;
                        else if (Key == "S_NAME")
                            Key = "供应商名称:";
                        else if (Key == "s_name")
                            Key = info.Supplier_Name;
                        else if (Key == "2_INFO")
                            Key = "存储条件:";
                        else if (Key == "2_info" && mi != null)
                            Key = info.BInfo4;
                        else if (Key == "m_date")
                            Key = info.Produce_Time;
                        else if (Key == "M_DATE")
                            Key = "生产日期:";

                        else if (Key == "1_TEXT")
                            Key = "编号:";
                        else if (Key == "2_TEXT")
                            Key = "产品单号:";
                        else if (Key == "2_text")
                            Key = info.BInfo2;

                        else if (Key == "3_TEXT")
                            Key = "填表人:";
                        else if (Key == "4_TEXT")
                            Key = "质检信息";
                        else if (Key == "5_TEXT")
                            Key = "外观";
                        else if (Key == "6_TEXT")
                            Key = "微生物";
                        else if (Key == "7_TEXT")
                            Key = "备注";
                        else if (Key == "7_text")
                            Key = info.Remark;

                        else if (Key == "B_CODE")       //批次号
                        {
                            // On this label the barcode token takes Material_Serial.
                            Key = info.Material_Serial;
                        }
                        else
                            Key = " ";
                        l = l.Substring(0, position - 1) + Key + l.Substring(position - 1 + 6);
                        position += Key == null ? -1 : Key.Length - 1;
                    }
                    sb.AppendLine(l);
                }

                if (PrintNet == "Y")
                    PrintTcp(sb.ToString());
                else if (PrintCom == "Y" || PrintCom == "")
                    Print(sb.ToString());
                else
                    Print888T(sb.ToString());
            }
            catch (Exception ex)
            {
                MtClient.util.Log.WriteLog("ProcessPrintData_product | " + ex.Message);
            }
        }
        /// <summary>
        /// Labels from OUTPUT_SECRET.PRN, filled only by the built-in chain, with captions built
        /// from the material wording through cLabType. Net weight is first normalised with decimal
        /// 0.##### and then re-formatted by PrintAccuracy, so its decimals follow the global
        /// precision, like tare and gross.
        /// </summary>
        public static void ProcessPrintData_secret(MaterialInventory info, Boolean replace)
        {
            try
            {
                String cLabType = "物料";
                MaterialInfo mi = null;
                if (LoadPrintFile("OUTPUT_SECRET.PRN") == 0)
                    return;

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < g_PrintArray.Count; i++)
                {
                    String l = g_PrintArray[i];
                    String Key = "";
                    //搜索关键字
                    int position = 0;
                    while ((Key = GetPrintKey(l, ref position)) != "")
                    {
                        if (Key == "T_LABL")
                            Key = cLabType + "存储卡";
                        else if (Key == "S_MODE")       //出入库方式
                        {

                            if (info.IO_Flag == "0") //如果是入库
                                Key = "入库";
                            else if (info.IO_Flag == "1")//如果是出库
                                Key = "出库";
                            else if (info.IO_Flag == "2")//如果是盘库
                                Key = "盘库";
                            else
                                Key = "";
                        }
                        else if (Key == "T_MARK" && replace)       //是否重打标识
                            Key = "补打";
                        else if (Key == "r_user" && replace)           //是否重打标识
                            Key = "";
                        else if (Key == "R_USER" && replace)           //是否重打标识
                            Key = "补打人员:";
                        else if (Key == "m_code")
                            Key = info.Material_Code;
                        else if (Key == "M_CODE")
                            Key = cLabType + "编码:";
                        else if (Key == "m_name")
                            Key = info.Material_Name;
                        else if (Key == "M_NAME")
                            Key = cLabType + "名称:";
                        else if (Key == "m_bach")
                            Key = info.Material_Batch;
                        else if (Key == "M_BACH")
                            Key = "批次号:";
                        else if (Key == "m_expr")
                            Key = string.IsNullOrEmpty(info.Expire) ? "/" : DateTime.Parse(info.Expire).ToString("yyyy-MM-dd");
                        else if (Key == "M_EXPR")
                            Key = "有效期:";
                        else if (Key == "e_days")
                        {
                            try
                            {
                                string startDate = !string.IsNullOrEmpty(info.Produce_Time) && DateTime.Parse(info.Produce_Time).Year >= 2000 ? info.Produce_Time : info.Weight_Time;
                                string expiryDate = (info.Expire.Length == 8 && info.Expire.IndexOf("-") < 0) ? info.Expire.Substring(0, 4) + "-" + info.Expire.Substring(4, 2) + "-" + info.Expire.Substring(6) : info.Expire;
                                Key = (DateTime.Parse(expiryDate) - DateTime.Parse(startDate)).TotalDays.ToString().Split('.')[0] + "天";
                            }
                            catch
                            {
                                Key = "";
                            }
                        }
                        else if (Key == "E_DAYS")
                            Key = "有效天数:";
                        else if (Key == "m_info")
                            Key = info.Supplier_Name;
                        else if (Key == "W_TARE")
                        {
                            if (info.Tag_Flag == "1") Key = "理论皮重:";
                            else Key = "实际皮重:";
                        }
                        else if (Key == "w_tare")
                        {
                            if (info.Tare_Weight[0] == '-') info.Tare_Weight = info.Tare_Weight.Substring(1);
                            Key = PrintAccuracy(info.Tare_Weight, info.Scale_Code, info.MUnit);
                        }
                        else if (Key == "W_GROS")
                        {
                            if (info.Tag_Flag == "1") Key = "理论毛重:";
                            else Key = "实际毛重:";
                        }
                        else if (Key == "w_gros")
                        {
                            if (info.Gross_Weight[0] == '-') info.Gross_Weight = info.Gross_Weight.Substring(1);
                            Key = PrintAccuracy(info.Gross_Weight, info.Scale_Code, info.MUnit);
                        }
                        else if (Key == "W_DATA")
                        {
                            if (info.Tag_Flag == "1") Key = "理论净重:";
                            else Key = "实际净重:";
                        }
                        else if (Key == "w_data")
                        {
                            // decimal.Parse throws on an empty Net_Weight and aborts the label,
                            // even though PrintAccuracy alone would return an empty string.
                            Key = PrintAccuracy(decimal.Parse(info.Net_Weight).ToString("0.#####"), info.Scale_Code, info.MUnit);
                        }
                        else if (Key == "w_pack")
                            Key = PrintAccuracy(info.Box_Weight, info.MUnit);
                        else if (Key == "w_scal")
                            Key = GetScaleName(info.Scale_Code);
                        else if (Key == "o_user")
                            Key = info.W_User;
                        else if (Key == "O_USER")
                            Key = "称量人:";
                        else if (Key == "c_user")
                            Key = info.C_User;
                        else if (Key == "C_USER")
                            Key = "复核人:";
                        else if (Key == "p_time")
                            Key = string.IsNullOrEmpty(info.Weight_Time) ? "" : DateTime.Parse(info.Weight_Time).ToString("yyyyMMdd");
                        else if (Key == "p_date")
                            Key = info.Weight_Time;
                        else if (Key == "h_date")
                            Key = string.IsNullOrEmpty(info.Weight_Time) ? "/" : DateTime.Parse(info.Weight_Time).ToString("yyyy-MM-dd");
                        else if (Key == "P_DATE")
                            Key = "时间日期:";

                        else if (Key == "S_LOCA")
                            Key = "库位:";
                        else if (Key == "s_loca")
                            Key = info.Position_Name;
                        else if (Key == "T_CODE")
                            Key = "生产商:";
                        else if (Key == "t_code")
                            Key = info.Supplier_Code;
                        else if (Key == "T_NAME")
                            Key = "生产商:";
                        else if (Key == "t_name")
                            Key = info.Supplier_Name;
                        else if (Key == "S_CODE")
                            Key = "供应商:";
                        else if (Key == "s_code")
                            Key = info.id_supp;
                        else if (Key == "S_NAME")
                            Key = "供应商:";
                        else if (Key == "s_name")
                            Key = info.var_supp;
                        else if (Key == "1_INFO")
                            Key = "敏感等级:";
                        else if (Key == "1_info" && mi != null)
                            Key = mi.MInfo1;
                        else if (Key == "2_INFO")
                            Key = "存储条件:";
                        else if (Key == "2_info")
                            Key = info.BInfo4;
                        else if (Key == "W_CATA")
                            Key = "货号:";
                        else if (Key == "w_cata")
                            Key = info.BInfo2;
                        else if (Key == "3_INFO")
                            Key = "注意事项:";
                        else if (Key == "3_info" && mi != null)
                            Key = mi.MInfo3;
                        else if (Key == "4_info" && mi != null)
                            Key = mi.MInfo4;
                        else if (Key == "5_info" && mi != null)
                            Key = mi.MInfo5;
                        else if (Key == "P_BATCH")
                            Key = "厂家批次:";
                        else if (Key == "p_batch")
                            Key = info.BInfo1;
                        else if (Key == "a_info")
                            Key = info.BInfo1;
                        else if (Key == "b_info")
                            Key = info.BInfo2;
                        else if (Key == "c_info")
                            Key = info.BInfo3;
                        else if (Key == "d_info")
                            Key = info.BInfo4;
                        else if (Key == "e_info")
                            Key = info.BInfo5;
                        else if (Key == "m_date")
                            Key = string.IsNullOrEmpty(info.Produce_Time) ? "" : DateTime.Parse(info.Produce_Time).ToString("yyyy-MM-dd");
                        else if (Key == "M_DATE")
                            Key = "生产日期:";
                        else if (Key == "c_date")
                            Key = string.IsNullOrEmpty(info.Check_Time) ? "/" : DateTime.Parse(info.Check_Time).ToString("yyyy-MM-dd");
                        else if (Key == "C_DATE")
                            Key = "复验期:";
                        else if (Key == "m_pack")
                            Key = info.BagCount;
                        else if (Key == "M_PACK")
                            Key = "数量:";
                        else if (Key == "p_outp")
                        {
                            Key = PrintAccuracy2(info.Qty, info.BagType);
                        }
                        else if (Key == "B_CODE")       //批次号
                        {
                            Key = info.B_CODE;
                        }
                        else if (Key == "C_CODE")
                            Key = info.Container_Code;
                        else
                            Key = " ";
                        l = l.Substring(0, position - 1) + Key + l.Substring(position - 1 + 6);
                        position += Key == null ? -1 : Key.Length - 1;
                    }
                    sb.AppendLine(l);
                }

                if (PrintNet == "Y")
                    PrintTcp(sb.ToString());
                else if (PrintCom == "Y" || PrintCom == "")
                    Print(sb.ToString());
                else
                    Print888T(sb.ToString());
            }
            catch (Exception ex)
            {
                MtClient.util.Log.WriteLog("ProcessPrintData_secret | " + ex.Message);
            }
        }

        /// <summary>
        /// 总标签的打印
        /// </summary>
        /// <param name="info"></param>
        public static void ProcessPrintData_total(outtotal info)
        {
            try
            {
                // Summary label from OUTPUT_TOTAL.PRN. Header tokens take the bill, plan and
                // supplier, and rows 0 to 6 each take a name, a batch and a quantity. An empty
                // quantity prints empty; a null one makes decimal.Parse throw, so the label is
                // logged and not printed.
                if (LoadPrintFile("OUTPUT_TOTAL.PRN") == 0)
                    return;

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < g_PrintArray.Count; i++)
                {
                    String l = g_PrintArray[i];
                    String Key = "";
                    //搜索关键字
                    int position = 0;
                    while ((Key = GetPrintKey(l, ref position)) != "")
                    {
                        // The header bill token is matched as 0_BIll, with a lower-case second l,
                        // so templates must use that exact spelling.
                        if (Key == "T_LABL")
                            Key = "出库总标签";
                        else if (Key == "0_BIll")
                            Key = info.billno;
                        else if (Key == "0_PLAN")
                            Key = info.planno;
                        else if (Key == "0_SUPP")
                            Key = info.supp;

                        else if (Key == "0_NAME")
                            Key = info.Matname0;
                        else if (Key == "0_BACH")
                            Key = info.Matbatch0;
                        else if (Key == "0_NUMB")
                            Key = info.Matnum0 == "" ? "" : decimal.Parse(info.Matnum0).ToString("0.#####");

                        else if (Key == "1_NAME")
                            Key = info.Matname1;
                        else if (Key == "1_BACH")
                            Key = info.Matbatch1;
                        else if (Key == "1_NUMB")
                            Key = info.Matnum1 == "" ? "" : decimal.Parse(info.Matnum1).ToString("0.#####");

                        else if (Key == "2_NAME")
                            Key = info.Matname2;
                        else if (Key == "2_BACH")
                            Key = info.Matbatch2;
                        else if (Key == "2_NUMB")
                            Key = info.Matnum2 == "" ? "" : decimal.Parse(info.Matnum2).ToString("0.#####");

                        else if (Key == "3_NAME")
                            Key = info.Matname3;
                        else if (Key == "3_BACH")
                            Key = info.Matbatch3;
                        else if (Key == "3_NUMB")
                            Key = info.Matnum3 == "" ? "" : decimal.Parse(info.Matnum3).ToString("0.#####");

                        else if (Key == "4_NAME")
                            Key = info.Matname4;
                        else if (Key == "4_BACH")
                            Key = info.Matbatch4;
                        else if (Key == "4_NUMB")
                            Key = info.Matnum4 == "" ? "" : decimal.Parse(info.Matnum4).ToString("0.#####");

                        else if (Key == "5_NAME")
                            Key = info.Matname5;
                        else if (Key == "5_BACH")
                            Key = info.Matbatch5;
                        else if (Key == "5_NUMB")
                            Key = info.Matnum5 == "" ? "" : decimal.Parse(info.Matnum5).ToString("0.#####");

                        else if (Key == "6_NAME")
                            Key = info.Matname6;
                        else if (Key == "6_BACH")
                            Key = info.Matbatch6;
                        else if (Key == "6_NUMB")
                            Key = info.Matnum6 == "" ? "" : decimal.Parse(info.Matnum6).ToString("0.#####");
                        else
                            Key = " ";
                        l = l.Substring(0, position - 1) + Key + l.Substring(position - 1 + 6);
                        position += Key == null ? -1 : Key.Length - 1;
                    }
                    sb.AppendLine(l);
                }

                if (PrintNet == "Y")
                    PrintTcp(sb.ToString());
                else if (PrintCom == "Y" || PrintCom == "")
                    Print(sb.ToString());
                else
                    Print888T(sb.ToString());
            }
            catch (Exception ex)
            {
                MtClient.util.Log.WriteLog("ProcessPrintData_total | " + ex.Message);
            }
        }
        /// <summary>
        /// 设备维修卡的打印
        /// </summary>
        /// <param name="info"></param>
        public static void ProcessPrintData_equip(equip info)
        {
            try
            {
                // Equipment repair card from OUTPUT_EQUIP.PRN. Tokens are a digit, an underscore
                // and four letters, where upper case gives a caption and lower case the matching
                // equip field. A missing report date prints 0.
                if (LoadPrintFile("OUTPUT_EQUIP.PRN") == 0)
                    return;

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < g_PrintArray.Count; i++)
                {
                    String l = g_PrintArray[i];
                    String Key = "";
                    //搜索关键字
                    int position = 0;
                    while ((Key = GetPrintKey(l, ref position)) != "")
                    {
                        if (Key == "T_LABL")
                            Key = "设备维修卡";
                        else if (Key == "0_EQID")
                            Key = "设备编码";
                        else if (Key == "0_eqid")
                            Key = info.equipment_id;
                        else if (Key == "0_NAME")
                            Key = "设备名称";
                        else if (Key == "0_name")
                            Key = info.equipment_name;
                        else if (Key == "0_PART")
                            Key = "零件";
                        else if (Key == "0_part")
                            Key = info.part;
                        else if (Key == "0_UNAM")
                            Key = "报修人";
                        else if (Key == "0_unam")
                            Key = info.user_name;
                        else if (Key == "0_DATE")
                            Key = "报修日期";
                        else if (Key == "0_date")
                            Key = (info.report_date == null || info.report_date == "") ? "0" : DateTime.Parse(info.report_date).ToString("yyyy-MM-dd");
                        else if (Key == "0_DESC")
                            Key = "描述";
                        else if (Key == "0_desc")
                            Key = info.desc_var;
                        else if (Key == "B_CODE")
                            Key = info.b_code;
                        else
                            Key = " ";
                        l = l.Substring(0, position - 1) + Key + l.Substring(position - 1 + 6);
                        position += Key == null ? -1 : Key.Length - 1;
                    }
                    sb.AppendLine(l);
                }

                if (PrintNet == "Y")
                    PrintTcp(sb.ToString());
                else if (PrintCom == "Y" || PrintCom == "")
                    Print(sb.ToString());
                else
                    Print888T(sb.ToString());
            }
            catch (Exception ex)
            {
                MtClient.util.Log.WriteLog("ProcessPrintData_equip | " + ex.Message);
            }
        }


        /// <summary>
        /// Resends the saved backup text from OUTPUT_BAK.PRN unchanged, on the calling thread; if
        /// the file is absent, nothing is sent. Here only a PrintCom of Y selects the serial port,
        /// so an empty PrintCom goes to the named printer.
        /// </summary>
        public static void ProcessBakPrintFile()
        {
            StringBuilder sb = new StringBuilder();

            // The path is MfsDirectory and the file name joined directly, with no separator added.
            if (File.Exists(InitCommonVars.MfsDirectory + g_PrintBakFile))
            {
                // The file is read as GB2312, matching how SaveBakPrintFile writes it.
                using (StreamReader read = new StreamReader(InitCommonVars.MfsDirectory + g_PrintBakFile, Encoding.GetEncoding("gb2312")))
                {
                    String line = "";
                    while ((line = read.ReadLine()) != null)
                        sb.AppendLine(line);
                }
                if (PrintNet == "Y")
                    PrintTcp(sb.ToString());
                else if (PrintCom == "Y")
                    Print(sb.ToString());
                else
                    Print888T(sb.ToString());
            }
        }


        /// <summary>
        /// Overwrites the backup file with str in GB2312; WriteLine adds one trailing line break.
        /// </summary>
        private static void SaveBakPrintFile(String str)
        {
            StreamWriter write = new StreamWriter(InitCommonVars.MfsDirectory + g_PrintBakFile, false, Encoding.GetEncoding("gb2312"));
            write.WriteLine(str);
            write.Close();
        }
        public static string String2Unicode(string source)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(source);
            StringBuilder stringBuilder = new StringBuilder();

            // Encoding.Unicode is UTF-16 little-endian, two bytes per code unit with the low byte
            // first, so the format below puts the high byte first to get reading order.
            for (int i = 0; i < bytes.Length; i += 2)
            {
                stringBuilder.AppendFormat("\\u{0}{1}",
                bytes[i + 1].ToString("x").PadLeft(2, '0'),
                bytes[i].ToString("x").PadLeft(2, '0'));
            }

            return stringBuilder.ToString();
        }


        /// <summary>
        /// 根据精度参数打印数量
        /// </summary>
        /// <param name="in_str"></param>
        /// <param name="unit_str"></param>
        /// <returns></returns>
        private static String PrintAccuracy(String in_str, String unit_str)
        {
            // Forwards to the three-argument overload with scale Scale1.
            return PrintAccuracy(in_str, "Scale1", unit_str);
        }

        /// <summary>
        /// Formats a weight with the number of decimals chosen by the first element of
        /// InitCommonVars.g_PrintAccuracy: 0 through 7 pick F0 to F7, anything else F2. Unit codes
        /// 0, 1 and 2 become g, kg and t; other units are kept as given. For 12.3456 with unit 1
        /// and precision 2, the result is 12.35 kg. A parse failure returns an empty string.
        /// </summary>
        private static String PrintAccuracy(String in_str, String scale, String unit_str)
        {
            String result_str = "";
            try
            {
                if (unit_str == "0")
                    unit_str = "g";
                else if (unit_str == "1")
                    unit_str = "kg";
                else if (unit_str == "2")
                    unit_str = "t";

                if (!String.IsNullOrEmpty(scale))
                    scale = scale.Replace("Scale", "");
                else
                    scale = "1";
                // Double.Parse uses the current culture's number format.
                double value = Double.Parse(in_str);
                // The precision is read on every call rather than cached.
                string accuracy = InitCommonVars.g_PrintAccuracy[0].ToString();
                if (accuracy == "0")
                    result_str = String.Format("{0:F0} {1}", value, unit_str);
                else if (accuracy == "1")
                    result_str = String.Format("{0:F1} {1}", value, unit_str);
                else if (accuracy == "2")
                    result_str = String.Format("{0:F2} {1}", value, unit_str);
                else if (accuracy == "3")
                    result_str = String.Format("{0:F3} {1}", value, unit_str);
                else if (accuracy == "4")
                    result_str = String.Format("{0:F4} {1}", value, unit_str);
                else if (accuracy == "5")
                    result_str = String.Format("{0:F5} {1}", value, unit_str);
                else if (accuracy == "6")
                    result_str = String.Format("{0:F6} {1}", value, unit_str);
                else if (accuracy == "7")
                    result_str = String.Format("{0:F7} {1}", value, unit_str);
                else
                    result_str = String.Format("{0:F2} {1}", value, unit_str);
            }
            catch
            {
            }
            return result_str;
        }

        /// <summary>
        /// Works like PrintAccuracy but is keyed on the first character of
        /// InitCommonVars.g_PrintAccuracy2 and does no unit-code mapping; it formats quantities
        /// with their bag type. For 3.5 with precision 1, the result is 3.5, a space and the unit.
        /// Unparsable input gives an empty string.
        /// </summary>
        private static String PrintAccuracy2(String in_str, String unit_str)
        {
            String result_str = "";
            try
            {
                double value = Double.Parse(in_str);
                if (InitCommonVars.g_PrintAccuracy2[0] == '0')
                    result_str = String.Format("{0:F0} {1}", value, unit_str);
                else if (InitCommonVars.g_PrintAccuracy2[0] == '1')
                    result_str = String.Format("{0:F1} {1}", value, unit_str);
                else if (InitCommonVars.g_PrintAccuracy2[0] == '2')
                    result_str = String.Format("{0:F2} {1}", value, unit_str);
                else if (InitCommonVars.g_PrintAccuracy2[0] == '3')
                    result_str = String.Format("{0:F3} {1}", value, unit_str);
                else if (InitCommonVars.g_PrintAccuracy2[0] == '4')
                    result_str = String.Format("{0:F4} {1}", value, unit_str);
                else if (InitCommonVars.g_PrintAccuracy2[0] == '5')
                    result_str = String.Format("{0:F5} {1}", value, unit_str);
                else if (InitCommonVars.g_PrintAccuracy2[0] == '6')
                    result_str = String.Format("{0:F6} {1}", value, unit_str);
                else if (InitCommonVars.g_PrintAccuracy2[0] == '7')
                    result_str = String.Format("{0:F7} {1}", value, unit_str);
                else
                    result_str = String.Format("{0:F2} {1}", value, unit_str);
            }
            catch (Exception)
            {
            }
            return result_str;
        }

        /// <summary>
        /// Always returns an empty string, so w_scal tokens print nothing.
        /// </summary>
        private static String GetScaleName(String Scale_Code)
        {
            return "";
        }

        /// <summary>
        /// Finds the next token at or after position: an underscore with at least one character
        /// before it and four after it. It leaves position on that underscore and returns the six
        /// characters starting one before it, or an empty string when the line has no more tokens.
        /// For AB_CDEF, the underscore at index 2 gives B_CDEF. Callers must advance position past
        /// the inserted value, or the same underscore is found again.
        /// </summary>
        private static String GetPrintKey(String line, ref int position)
        {
            for (; position < line.Length; position++)
            {
                // These bounds keep Substring(position - 1, 6) inside the line: position > 0
                // guarantees the character before, and position < Length - 4 guarantees four
                // characters after.
                if (line[position] == '_' && position > 0 && position < line.Length - 4)
                    return line.Substring(position - 1, 6);
            }
            // The empty string ends the caller's while loop for this line.
            return "";
        }
        /// <summary>
        /// Token-to-text maps loaded by initDict. A token listed here replaces the built-in value,
        /// for material labels (row) or semi-finished labels (semi).
        /// </summary>
        private static Dictionary<String, String> rowStoreDict = new Dictionary<string, string>();
        private static Dictionary<String, String> semiStoreDict = new Dictionary<string, string>();
        /// <summary>
        /// Reads printDictionary.xml: the key children of each row element fill rowStoreDict, and
        /// those of each semi element fill semiStoreDict, with the source attribute as the token
        /// and obj as the text. Any error, such as a missing file, a missing attribute or a
        /// duplicate source, stops loading silently, and entries added before it stay. Without the
        /// file, both maps are empty and every token uses the built-in chains.
        /// </summary>
        private static void initDict()
        {
            try
            {
                // A relative name is resolved against the process's current directory, which can
                // differ from the application base folder the templates come from.
                XElement xml = XElement.Load("printDictionary.xml");
                List<XElement> rows = (from ele in xml.Elements("row") select ele).ToList<XElement>();
                foreach (XElement e in rows)
                {
                    List<XElement> keys = (from sn in e.Elements("key") select sn).ToList<XElement>();
                    foreach (XElement key in keys)
                    {
                        // Dictionary.Add throws on a repeated source, which ends the load at that
                        // entry.
                        rowStoreDict.Add(key.Attribute("source").Value, key.Attribute("obj").Value);
                    }
                }
                List<XElement> semis = (from ele in xml.Elements("semi") select ele).ToList<XElement>();
                foreach (XElement e in semis)
                {
                    List<XElement> keys = (from sn in e.Elements("key") select sn).ToList<XElement>();
                    foreach (XElement key in keys)
                    {
                        semiStoreDict.Add(key.Attribute("source").Value, key.Attribute("obj").Value);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
