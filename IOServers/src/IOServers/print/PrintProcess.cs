/*
 * Builds label and receipt text for weighing, stock, product, filling and receipt records and
 * sends it to a printer. addPrint decodes a JSON message by its template name and then either
 * queues the record or prints it at once. Queued records wait in per-kind lists guarded by the
 * enter_timer_flag spin lock. The background PrintThread, started by the configuring constructor,
 * takes at most one record from each list every 400 ms. Most print paths copy a template from the
 * PrintTemplateDic cache into g_PrintArray, rewrite each six-character key that GetPrintKey finds,
 * and send the text through Print or Print888T. Weighing labels are also written to a backup file
 * that ProcessBakPrintFile can resend.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using System.IO.Ports;
using System.Threading;
using WelveTo.print;
using System.IO;
using IxteTix;
using System.Text;
using System.Configuration;
using Newtonsoft.Json;

namespace IOServers.print
{
    /// <summary>
    /// Turns queued weighing, stock, filling and receipt records into label text by replacing field
    /// keys in templates. The text is sent over the serial port com when PrintCom is "Y", otherwise
    /// to the spooler printer printername. Template state belongs to each instance, while
    /// formulaDictionary is shared by all instances.
    /// </summary>
    public class PrintProcess : PrtInf, IDisposable
    {
        #region
        /// <summary>
        /// OUTPUT.PRN is the last fallback of every lookup in LoadPrintFile(string). test() also
        /// prints it raw when the configured template is not the receipt one. If no OUTPUT.PRN
        /// exists, a record type without its own template prints nothing, and the label method
        /// returns without an error.
        /// </summary>
        string g_PrintFile = "OUTPUT.PRN";
        /// <summary>
        /// Read only by ProcessPrintData_product. The lookup is given this full file name, so the
        /// type-based fallbacks in LoadPrintFile(string) never apply to it, and OUTPUT.PRN is its
        /// only substitute.
        /// </summary>
        string g_PrintFile_PROD = "OUTPUT_PROD.PRN";
        /// <summary>
        /// Fallback for WeightInfo labels when no WEIGHTINFO.PRN exists. Every g_PrintLabel mode of
        /// ProcessPrintData(ArrayList, int, bool) prints from whichever template this lookup
        /// selects. Sub-mode 0 of the station label also reads output30.prn separately.
        /// </summary>
        string g_WeightPrintFile = "OUTPUT_F.PRN";
        /// <summary>
        /// Fallback for stock labels, meaning MaterialInventory records, when no
        /// MATERIALINVENTORY.PRN exists. ProcessPrintData_product does not use it, even though it
        /// handles the same record type.
        /// </summary>
        string g_StorePrintFile = "OUTPUT_S.PRN";
        string g_MixPrintFile = "OUTPUT_M.PRN";
        string g_ScalePrintFile = "OUTPUT_SC.PRN";
        /// <summary>
        /// Name of the backup file. It lives in InitCommonVars.MfsDirectory, not next to the
        /// executable with the templates. SaveBakPrintFile writes it and ProcessBakPrintFile reads
        /// it, both as GB2312.
        /// </summary>
        string g_PrintBakFile = "OUTPUT_BAK.PRN";
        /// <summary>
        /// Fallback for FillingInfo labels when no FILLINGINFO.PRN exists.
        /// </summary>
        string g_FillPrintFile = "FILL_S.PRN";
        /// <summary>
        /// Second template lookup in ProcessPrintData(MaterialInventory, ...), made after the
        /// normal stock template was found, for records whose BInfo5 holds the pre-weighing marker.
        /// Because it is passed as a full file name, the type-based fallbacks are skipped.
        /// </summary>
        string g_StorePrePrintFile = "OUTPUT_S_PRE.PRN"; //预称量文件
        /// <summary>
        /// This is a reference to a list inside PrintTemplateDic, not a copy. Key substitution
        /// works on copies of the strings, but SetPrintLabelCount changes the stored lines.
        /// </summary>
        List<string> g_PrintArray = new List<string>();
        /// <summary>
        /// Maps an upper-cased file name to that file's lines. LoadPrintFile() fills it with every
        /// .prn file, and LoadEM5820 fills it with EM5820.txt only. Each of them clears it first,
        /// so it holds one kind of template at a time. Switching between labels and receipts
        /// therefore rereads the files from disk on each switch.
        /// </summary>
        Dictionary<string, List<string>> PrintTemplateDic = new Dictionary<string, List<string>>();

        /// <summary>
        /// 公式参数词典
        /// </summary>
        static Dictionary<string, string> formulaDictionary = new Dictionary<string, string>();//argument

        /// <summary>
        /// Stock label queue. Each element must be the Tuple&lt;MaterialInventory, bool, bool&gt;
        /// that the AddPrintData overloads build, because PrintThread casts element 0 to exactly
        /// that type. Item2 is the reprint flag and Item3 the off-package flag.
        /// </summary>
        ArrayList g_StoreDataArray = new ArrayList();
        /// <summary>
        /// Single weighings from addPrint's "weight" template. They print one per pass, each
        /// wrapped in a one-entry list, so the batch totals of label modes 2 to 4 cover only that
        /// one record.
        /// </summary>
        ArrayList g_WeightDataArray = new ArrayList();
        /// <summary>
        /// The one pending weight batch. AddPrintData(ArrayList, ...) stores the caller's list
        /// reference itself, so changes the caller makes to that list before the thread prints it
        /// are printed too.
        /// </summary>
        ArrayList g_WeightBatchArray = new ArrayList();
        ArrayList g_PackDataArray = new ArrayList();
        /// <summary>
        /// Product label queue, drained into ProcessPrintData_product.
        /// </summary>
        ArrayList g_StoreDataArrays = new ArrayList();
        /// <summary>
        /// Filling label queue. The thread always prints these records with replace false, so they
        /// never carry reprint marks.
        /// </summary>
        ArrayList g_FillingDataArrays = new ArrayList();
        /// <summary>
        /// Receipt queue for AVSInfo records from the "EM5820" template. The thread prints them in
        /// arrival order, one per pass.
        /// </summary>
        ArrayList g_EM5820DataArrays = new ArrayList();
        ArrayList g_BoxDataArray = new ArrayList();

        /// <summary>
        /// Kept as text and parsed with int.Parse at every port open in Print and rePrint. A
        /// non-numeric value therefore fails both attempts, and the label is only logged, never
        /// printed.
        /// </summary>
        string baudRate = "9600";//波特率

        /// <summary>
        /// Configured template name. Only test() reads it, to choose between the receipt file and
        /// OUTPUT.PRN. The label paths pick their templates by record type instead.
        /// </summary>
        string template = "";//打印模板
        /// <summary>
        /// Index into g_WeightBatchArray of the entry still to print, where -1 means no batch is
        /// pending. PrintThread sets it back to -1 after printing, or when a pass throws.
        /// WaitPrintEmpty polls it without taking the flag.
        /// </summary>
        int g_WeightBatchPosition = -1;
        /// <summary>
        /// Reprint flag stored with the pending batch. It is written together with the batch and
        /// its position while the flag is held, so the thread always reads the three values as one
        /// set.
        /// </summary>
        bool g_PrintReplaceFlag = false;
        /// <summary>
        /// A value of 0 means free and 1 means held. This flag guards the queues and the batch
        /// fields shared between the Add methods and PrintThread.
        /// </summary>
        int enter_timer_flag = 0;
        /// <summary>
        /// Print worker created by the configuring constructor. It stays null with the
        /// parameterless constructor, so Dispose has nothing to abort in that case.
        /// </summary>
        Thread pThread = null;
        /// <summary>
        /// These settings are static and are read from AppSettings once, when the type is first
        /// used. Editing the configuration later therefore has no effect until the process
        /// restarts. A flag_log of "Y" writes every label text to the log.
        /// </summary>
        static string flag_log = ConfigurationManager.AppSettings["flag_log"];
        /// <summary>
        /// A PrintCom of "Y" sends label text to the serial port com through Print. Any other
        /// value, including a missing setting, sends it to printername through Print888T.
        /// </summary>
        static string PrintCom = ConfigurationManager.AppSettings["PrintCom"];
        /// <summary>
        /// Spooler printer used by Print888T and, whatever PrintCom holds, by EM5820_Barcode_Print.
        /// </summary>
        static string printername = ConfigurationManager.AppSettings["printername"];
        /// <summary>
        /// Only the value "Y" matters here: it makes every reprint mark print the word reprint
        /// instead of the fixed caption.
        /// </summary>
        static string reprint = ConfigurationManager.AppSettings["reprint"] == null ? "" : ConfigurationManager.AppSettings["reprint"];//补打带N，正常打印时间表反带.
        /// <summary>
        /// A non-numeric addExpire or print_single_max makes the static initializer throw. The type
        /// then fails to load with a TypeInitializationException.
        /// </summary>
        static int expiration = ConfigurationManager.AppSettings["addExpire"] == null ? 30 : Int32.Parse(ConfigurationManager.AppSettings["addExpire"]);
        /// <summary>
        /// Empty when unset. Only the bucket label mode compares it, against one fixed value. That
        /// value switches how entries are grouped into a bucket, which captions and names print,
        /// and how v_data is formatted.
        /// </summary>
        static string Cur_pro = ConfigurationManager.AppSettings["Cur_pro"] == null ? "" : ConfigurationManager.AppSettings["Cur_pro"];
        /// <summary>
        /// Used by bucket labels only. It is the largest number of entries per printed chunk, and 0
        /// or a missing setting means the list is not split.
        /// </summary>
        static int print_single_max = ConfigurationManager.AppSettings["print_single_max"] == null ? 0 : Int32.Parse(ConfigurationManager.AppSettings["print_single_max"]);
        /// <summary>
        /// Set by the first Dispose call, so later calls, including the finalizer's, do nothing.
        /// </summary>
        bool disposed = false;
        /// <summary>
        /// Used only by Print to encode serial output. Encoding.GetEncoding throws for an unknown
        /// name inside Print's try, and the text then goes to rePrint.
        /// </summary>
        static string characterSet = ConfigurationManager.AppSettings["characterSet"] == null ? "GB2312" : ConfigurationManager.AppSettings["characterSet"];//打印机编码格式
        /// <summary>
        /// Dispose(true) aborts the print thread. SuppressFinalize then keeps the finalizer from
        /// running the Dispose(false) path afterwards.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispatches on msg.template, and an unknown template is ignored. The JSON in msg.data is
        /// decoded before any queue is touched, so malformed JSON makes JsonConvert throw to the
        /// caller with nothing queued. Exceptions from an immediate print also reach the caller,
        /// after the finally has released enter_timer_flag.
        /// </summary>
        public void addPrint(PrtModel msg)
        {
            // Stock records. A msg.offPack of "Y" adds the off-package mark, and a msg.replace of
            // "Y" prints at once with the reprint marks. A record that is queued normally gets the
            // reprint marks only when its own T_MARK property asks for them.
            if (msg.template == "output")
            {
                MaterialInventory info = JsonConvert.DeserializeObject<MaterialInventory>(msg.data);
                //编辑后的重打.
                if (msg.replace == "Y")
                {
                    // An edited reprint prints immediately on the calling thread. It is not queued
                    // and does not touch the shared replace flag. It holds enter_timer_flag like a
                    // print pass, because both load and read the shared templates.
                    while (Interlocked.Exchange(ref enter_timer_flag, 1) == 1)
                        Thread.Sleep(5);
                    try
                    {
                        ProcessPrintData(info, true, (msg.offPack == "Y"));
                    }
                    finally
                    {
                        Interlocked.Exchange(ref enter_timer_flag, 0);
                    }
                    return;
                }
                //正常打印
                AddPrintData(info, (msg.offPack == "Y"));
            }
            else if (msg.template == "weight")
            {
                WeightInfo info = JsonConvert.DeserializeObject<WeightInfo>(msg.data);
                AddPrintData(info);
            }
            else if (msg.template == "weights")
            {
                // Batch of weighings. msg.pos picks the entry to print, and a msg.replace of "Y"
                // turns on the reprint keys.
                List<WeightInfo> weights = JsonConvert.DeserializeObject<List<WeightInfo>>(msg.data);

                // The entries are copied into an ArrayList because the batch methods take one. It
                // holds the same WeightInfo objects, so the merge done by station sub-modes 2 and
                // 4 changes the objects decoded here.
                var list = new ArrayList();
                list.AddRange(weights);
                // When the position is the last index, the list prints at once on the calling
                // thread, bypassing the queue. Otherwise it replaces the pending batch, which the
                // thread later prints at that position.
                if (msg.pos.ToString() == (weights.Count - 1).ToString())
                {
                    while (Interlocked.Exchange(ref enter_timer_flag, 1) == 1)
                        Thread.Sleep(5);
                    try
                    {
                        // Example: three weighings with pos 2 print entry 2 here and now. With pos
                        // 5 the two strings differ, so the batch is queued, and AddPrintData
                        // clamps the position to 2. The same entry then prints later from the
                        // thread.
                        this.ProcessPrintData(list, msg.pos, (msg.replace != null && msg.replace == "Y"));
                    }
                    finally
                    {
                        Interlocked.Exchange(ref enter_timer_flag, 0);
                    }
                }
                else
                {
                    // An empty list gives Count - 1 = -1. A pos of -1 takes the immediate branch,
                    // which prints nothing for an empty list. Any other pos queues the empty list
                    // with position -1, which replaces, and so cancels, a pending batch.
                    AddPrintData(list, (msg.replace != null && msg.replace == "Y"), msg.pos);
                }

            }
            else if (msg.template == "product")
            {
                // Product records are queued here and later printed from OUTPUT_PROD.PRN.
                MaterialInventory info = JsonConvert.DeserializeObject<MaterialInventory>(msg.data);
                AddPrintData_product(info);
            }
            else if (msg.template == "filling")
            {
                // Filling records are always queued; no message prints them immediately.
                FillingInfo fi = JsonConvert.DeserializeObject<FillingInfo>(msg.data);
                AddPrintFilling(fi);
            }
            else if (msg.template == "EM5820")
            {
                // Receipt records are queued. When the thread prints one, its flag_internal
                // decides between the barcode ticket and the EM5820.txt template.
                AVSInfo info = JsonConvert.DeserializeObject<AVSInfo>(msg.data);
                AddPrintEM5820(info);
            }
        }

        /// <summary>
        /// Only an explicit Dispose aborts the print thread. The finalizer path leaves it running.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Code to dispose the managed resources 
                    // of the class
                    if (this.pThread != null)
                        this.pThread.Abort();
                }

                this.disposed = true;
            }
        }
        /// <summary>
        /// Runs only when Dispose was never called. A running print thread executes an instance
        /// method, so it keeps this object reachable, and the finalizer cannot run while that
        /// thread lives.
        /// </summary>
        ~PrintProcess()
        {
            this.Dispose(false);
        }
        #endregion
        /// <summary>
        /// Serial port name taken from cfg.server and used by every serial send.
        /// </summary>
        string com;
        string printname = "";
        public int printUart = 0;//选择打印机串口,COM1 or COM2

        private prtcfg _cfg;
        /// <summary>
        /// Copy count currently written into the cached templates. LoadPrintFile() applies it to
        /// freshly read files. SetPrintLabelCount searches for this exact value before storing the
        /// new one, so it must always match what the templates hold.
        /// </summary>
        string g_PrintLabelCount = "1";//打印标签数量
        /// <summary>
        /// Order matters: the worker is created first but started last, after config_print.xml and
        /// printDictionary.xml are read. Both files are opened by relative path, so they resolve
        /// against the process's current directory. The templates, by contrast, are read from the
        /// application base directory.
        /// </summary>
        public PrintProcess(prtcfg cfg)
        {
            this._cfg = cfg;
            com = cfg.server;
            template = cfg.template;
            // An empty or missing cfg.baudRate keeps 9600. Any other text is stored unchecked and
            // is parsed only when a label is sent.
            if (string.IsNullOrEmpty(cfg.baudRate))
            {
                baudRate = "9600";
            }
            else
            {
                baudRate = cfg.baudRate;
            }
            // A background thread does not keep the process alive. Lowest priority keeps label
            // building behind the UI and the serial work.
            pThread = new Thread(PrintThread);
            pThread.Priority = ThreadPriority.Lowest;
            pThread.IsBackground = true;
            //初始化配置
            #region
            XElement printConfigXml = XElement.Load("config_print.xml");


            // Keys come from every "comprint" element directly under the root. Each "key" element
            // needs both a cfg and a val attribute, or the lookups below throw
            // NullReferenceException.
            var comprintdata = from ele in printConfigXml.Elements("comprint") select ele;
            var datakey = from ele in comprintdata.Elements("key") select ele;
            // Each of these keys must exist in config_print.xml. A missing key makes
            // FirstOrDefault return null, the constructor throws, and the print thread is never
            // started.
            InitCommonVars.g_PrintAccuracy2 = datakey.Where(m => m.Attribute("cfg").Value == "g_PrintAccuracy2").FirstOrDefault().Attribute("val").Value;

            // The first character of this value is the default decimal count in PrintAccuracy,
            // used when no scale entry matches the scale code.
            InitCommonVars.g_PrintAccuracy = datakey.Where(m => m.Attribute("cfg").Value == "g_PrintAccuracy").FirstOrDefault().Attribute("val").Value;

            // Selects the weighing label mode of ProcessPrintData(ArrayList, int, bool): 1 and 6
            // are the single label, 2 the batch total, 3 the station label and 4 the buckets,
            // while 0 turns them off. These values go into static fields, so a second instance
            // overwrites them for every instance.
            InitCommonVars.g_PrintLabel = datakey.Where(m => m.Attribute("cfg").Value == "g_PrintLabel").FirstOrDefault().Attribute("val").Value;

            // Sub-mode for label modes 3 and 4; each value is handled where it is tested.
            InitCommonVars.g_PrintBatchLabel = datakey.Where(m => m.Attribute("cfg").Value == "g_PrintBatchLabel").FirstOrDefault().Attribute("val").Value;

            // Letters that choose the fields joined into the B_CODE value of stock, product and
            // filling labels.
            InitCommonVars.g_BarcodeType = datakey.Where(m => m.Attribute("cfg").Value == "g_BarcodeType").FirstOrDefault().Attribute("val").Value;
            #endregion


            //公式加载
            try
            {
                // Each formula element holds key elements. A key's source attribute is the
                // template key, and its obj attribute is the text that replaces it.
                XElement dictionaryXml = XElement.Load("printDictionary.xml");
                var formulaElements = from ele in dictionaryXml.Elements("formula") select ele;
                foreach (XElement formula in formulaElements)
                {
                    var formulaKeys = from ele in formula.Elements("key") select ele;
                    foreach (XElement formulaKey in formulaKeys)
                    {
                        // formulaDictionary is static and shared by every instance. A second
                        // instance adds the same keys again. Add throws on the first duplicate,
                        // and the catch then skips the rest of the file. A missing
                        // printDictionary.xml is also tolerated here.
                        formulaDictionary.Add(formulaKey.Attribute("source").Value, formulaKey.Attribute("obj").Value);
                    }
                }
            }
            catch (Exception ex)
            {

            }
            // The thread starts only after the configuration above is loaded, so its first pass
            // already sees g_PrintLabel and the other settings.
            pThread.Start();

        }
        /// <summary>
        /// Creates an instance with no worker thread and no configuration loading. Queued records
        /// are then never printed, and after a batch is queued WaitPrintEmpty keeps waiting. The
        /// ProcessPrintData methods still work when called directly, using whatever InitCommonVars
        /// already holds.
        /// </summary>
        public PrintProcess()
        {

        }
        #region 私有方法
        /// <summary>
        /// Runs for the life of the process, and nothing ends the loop except an abort from
        /// Dispose. The catch covers the whole pass, so an exception from one queue also skips the
        /// queues after it for that pass.
        /// </summary>
        void PrintThread()
        {
            while (true)
            {
                try
                {
                    bool needStatus = false;
                    // enter_timer_flag acts as the lock for every queue and for the batch fields.
                    // The AddPrintData methods spin until they can set it. If it is already held,
                    // this pass skips all queues and only sleeps. Each pass takes at most one item
                    // from each queue. An item is taken off its queue before it prints, so an item
                    // that throws is dropped and does not hold up the items behind it.
                    if (Interlocked.Exchange(ref enter_timer_flag, 1) == 0)
                    {
                        // Both checks are needed, because the position alone could point past the
                        // end of a list that was replaced. The batch is printed before any queue,
                        // and only the chosen entry is the selected record.
                        if ((g_WeightBatchPosition >= 0) && (g_WeightBatchArray.Count > g_WeightBatchPosition))
                        {
                            // The flag is still held while the label prints, so every Add method
                            // and every immediate print in addPrint waits for the whole label.
                            ProcessPrintData(g_WeightBatchArray, g_WeightBatchPosition, g_PrintReplaceFlag);
                            g_WeightBatchPosition = -1;
                        }
                        if (g_WeightDataArray.Count > 0)
                        {
                            // Single weighings print one per pass, 400 ms apart at the least.
                            ArrayList weight = new ArrayList { g_WeightDataArray[0] };
                            g_WeightDataArray.Remove(g_WeightDataArray[0]);
                            ProcessPrintData(weight, false);
                        }

                        if (g_StoreDataArray.Count > 0)
                        {
                            // Each record is queued with its own reprint and off-package marks.
                            Tuple<MaterialInventory, bool, bool> store = (Tuple<MaterialInventory, bool, bool>)g_StoreDataArray[0];
                            // Tuples compare by value, so Remove deletes the first element equal
                            // to store, which is element 0 itself.
                            g_StoreDataArray.Remove(store);
                            ProcessPrintData(store.Item1, store.Item2, store.Item3);
                            needStatus = true;
                        }
                        if (g_StoreDataArrays.Count > 0)
                        {
                            // Queued product records carry no separate flag. Their reprint marks
                            // come from the record's own T_MARK property.
                            MaterialInventory product = (MaterialInventory)g_StoreDataArrays[0];
                            g_StoreDataArrays.Remove(product);
                            ProcessPrintData_product(product, product.T_MARK == "T_MARK");
                        }
                        if (g_FillingDataArrays.Count > 0)
                        {
                            FillingInfo filling = (FillingInfo)g_FillingDataArrays[0];
                            g_FillingDataArrays.Remove(filling);
                            ProcessPrintData(filling, false);
                        }

                        if (g_PackDataArray.Count > 0)
                        {
                            g_PackDataArray.Remove((PackInfo)g_PackDataArray[0]);
                            needStatus = true;
                        }

                        if (g_EM5820DataArrays.Count > 0)
                        {
                            AVSInfo receipt = (AVSInfo)g_EM5820DataArrays[0];
                            g_EM5820DataArrays.Remove(receipt);
                            // Receipts are passed replace false, and the AVSInfo print method does
                            // not read that argument.
                            ProcessPrintData(receipt, false);
                        }
                        if (g_BoxDataArray.Count > 0)
                        {
                            g_BoxDataArray.Remove((BoxInfo)g_BoxDataArray[0]);
                            needStatus = true;
                        }
                        // Released only on the normal path. The catch below releases it when a
                        // pass throws.
                        Interlocked.Exchange(ref enter_timer_flag, 0);
                    }

                    if (needStatus)
                        GetStatus();

                    // The pause runs whether or not this pass got the flag, so a held flag delays
                    // every queue by a full 400 ms.
                    Thread.Sleep(400);
                }
                catch
                {
                    // An exception lands here before the sleep. The flag is released, a batch that
                    // threw is dropped, and the loop starts again at once.
                    g_WeightBatchPosition = -1;
                    Interlocked.Exchange(ref enter_timer_flag, 0);
                }
            }

        }

        /// <summary>
        /// Entry point for weighing labels. Every entry of list must be a WeightInfo, because the
        /// loops cast each one. position selects the record whose fields fill the single-value
        /// keys, and modes 2 to 4 also collect the other entries with the same batch number. Only
        /// g_PrintLabel values 1, 2, 3, 4 and 6 build any text.
        /// </summary>
        public void ProcessPrintData(ArrayList list, int position, bool replace)
        {
            // A g_PrintLabel value of "0" turns off weighing labels entirely.
            if (InitCommonVars.g_PrintLabel == "0") return;
            // The template is looked up before the list is checked, so even an empty list reloads
            // the .prn files when the cache holds receipts.
            if (LoadPrintFile(typeof(WeightInfo).Name) == 0) return;
            if (list == null || list.Count == 0 || position < 0)
                return;

            // A position past the end is clamped to the last entry, not rejected.
            if (position >= list.Count)
                position = list.Count - 1;

            // Built from every entry of the list, not only the selected batch, so a list that
            // spans several batches counts the names of all of them.
            List<string> materialname = new List<string>();
            foreach (WeightInfo wi in list)
            {
                // This collects the distinct material names of the whole list. Only the bucket
                // label uses them, to blank names when more than one material is present.
                int mname = materialname.Where(a => a == wi.material_name).Count();
                if (mname == 0)
                    materialname.Add(wi.material_name);
            }
            StringBuilder sb = new StringBuilder();
            if (InitCommonVars.g_PrintLabel == "1" || InitCommonVars.g_PrintLabel == "6")
            {
                // Modes 1 and 6 print the selected record only. The other entries are read only
                // for materialname.
                WeightInfo wi = (WeightInfo)list[position];

                // Each template line is copied into print_str and rewritten there, and
                // g_PrintArray itself is left unchanged.
                for (int i = 0; i < g_PrintArray.Count; i++)
                {
                    string print_str = g_PrintArray[i];

                    string keyname;
                    int keyPosition = 0;
                    while ((keyname = GetPrintKey(print_str, ref keyPosition)) != "")
                    {
                        // The lookup uses the six-character key exactly as found, with its letter
                        // case.
                        if (formulaDictionary.ContainsKey(keyname))
                        {
                            keyname = formulaDictionary[keyname];
                            // A formula entry is checked before every built-in key, so it
                            // overrides a built-in key of the same name. The mapped text is
                            // inserted verbatim and is not expanded again, because scanning
                            // resumes after it. Only labels 1 and 6 consult the dictionary.
                            print_str = print_str.Substring(0, keyPosition - 1) + keyname + print_str.Substring(keyPosition - 1 + 6);
                            keyPosition += (keyname == null ? -1 : keyname.Length - 1);
                        }
                        else
                        {
                            // Reprint keys match only when replace is true. On a normal print they
                            // fall through to the final else and print as a single space.
                            if (keyname == "T_LABL")
                                keyname = "配料单次卡";
                            else if (keyname == "T_MARK" && replace)
                            {
                                // With the reprint setting "Y" the mark is the word reprint, and
                                // any other value prints the fixed caption. Across these chains,
                                // upper-case keys generally print fixed captions and lower-case
                                // keys print record values.
                                if (reprint == "Y")
                                {
                                    keyname = "reprint";
                                }
                                else
                                {
                                    keyname = "补打";
                                }
                            }
                            else if (keyname == "r_user" && replace)
                                keyname = wi.reprinter;
                            else if (keyname == "R_USER" && replace)
                                keyname = "补打人员:";
                            else if (keyname == "r_date" && replace)
                                keyname = DateTime.Now.ToString();
                            else if (keyname == "R_DATE" && replace)
                                keyname = "补打时间:";
                            else if (keyname == "t_code")
                                keyname = wi.task_id;
                            else if (keyname == "T_CODE")
                                keyname = "任务单号:";
                            else if (keyname == "p_code")
                                keyname = wi.process_code;
                            else if (keyname == "P_CODE")
                                keyname = "产品编码:";
                            else if (keyname == "B_WEIG")
                                keyname = "生产数量:";
                            else if (keyname == "b_weig")
                            {
                                // If both fields are empty, keyname is left as "b_weig", and the
                                // key text itself stays on the label.
                                if (!String.IsNullOrEmpty(wi.batch_weight))
                                {
                                    // batch_weight is used when both fields are set, and MGroup is
                                    // the second choice.
                                    keyname = wi.batch_weight;
                                }
                                else if (!String.IsNullOrEmpty(wi.MGroup))
                                {
                                    keyname = wi.MGroup;
                                }
                            }
                            else if (keyname == "p_nam1")
                            {
                                // Names over 20 characters are split at half length across two
                                // lines. A 25-character name gives 12 characters on the first line
                                // and 13 on the second. Shorter names go whole on the first line,
                                // with a space on the second.
                                if (wi.process_name.Length > 20)
                                    keyname = wi.process_name.Substring(0, wi.process_name.Length / 2);
                                else
                                    keyname = wi.process_name;
                            }
                            else if (keyname == "p_nam2")
                            {
                                // A null process_name makes the Length check throw here and in
                                // p_nam1. The label is then lost: the exception reaches the
                                // thread's catch, or the caller of an immediate print.
                                if (wi.process_name.Length > 20)
                                    keyname = wi.process_name.Substring(wi.process_name.Length / 2);
                                else
                                    keyname = " ";
                            }
                            else if (keyname == "p_name")
                                keyname = wi.process_name;
                            else if (keyname == "P_NAME")
                                keyname = "产品名称:";
                            else if (keyname == "p_bach")
                                keyname = wi.product_batch;
                            else if (keyname == "P_BACH")
                                keyname = "产品批号:";
                            else if (keyname == "0_bach")
                            {
                                // Only the text before the first space is kept, so "AB12 X" prints
                                // "AB12".
                                keyname = wi.product_batch.Split(' ')[0];
                            }
                            else if (keyname == "G_CODE")
                                keyname = "供应商编码";
                            else if (keyname == "g_code")
                                keyname = wi.code_producer;
                            else if (keyname == "G_NAME")
                                keyname = "供应商名称";
                            else if (keyname == "g_name")
                                keyname = wi.name_producer;
                            else if (keyname == "m_code")
                                keyname = wi.material_code;
                            else if (keyname == "M_CODE")
                                keyname = "物料编码:";
                            else if (keyname == "r_code")
                                keyname = wi.position_name;
                            else if (keyname == "m_nam1")
                            {
                                // Same split rule as p_nam1, applied to material_name. A
                                // 21-character name gives 10 characters here and 11 on m_nam2.
                                if (wi.material_name.Length > 20)
                                    keyname = wi.material_name.Substring(0, wi.material_name.Length / 2);
                                else
                                    keyname = wi.material_name;
                            }
                            else if (keyname == "m_nam2")
                            {
                                if (wi.material_name.Length > 20)
                                    keyname = wi.material_name.Substring(wi.material_name.Length / 2);
                                else
                                    keyname = " ";
                            }
                            else if (keyname == "m_name")
                                keyname = wi.material_name;
                            else if (keyname == "M_NAME")
                                keyname = "物料名称:";
                            else if (keyname == "e_bach")
                                keyname = wi.material_batch;
                            else if (keyname == "E_BACH")
                                keyname = "SAP批次:";
                            else if (keyname == "m_expr")
                                keyname = string.IsNullOrEmpty(wi.Expire) ? "/" : DateTime.Parse(wi.Expire).ToString("yyyy-MM-dd");
                            else if (keyname == "M_EXPR")
                                keyname = "有效期:";
                            else if (keyname == "m_bach")
                                keyname = wi.u_material_batch;
                            else if (keyname == "p_sapc")
                                keyname = wi.process_sap;
                            else if (keyname == "m_sapc")
                                keyname = wi.material_sap;
                            else if (keyname == "b_ordr")
                            {
                                try
                                {
                                    // Example: task_num "3" and product_qry "2" print "5". If
                                    // either fails to parse, the key text "b_ordr" stays on the
                                    // label.
                                    keyname = (int.Parse(wi.task_num) + int.Parse(wi.product_qry)).ToString();
                                }
                                catch { }
                            }
                            else if (keyname == "s_bach")
                                keyname = wi.material_batch_prod;
                            else if (keyname == "p_expr")
                            {
                                // Preparation items print no expiry at all. Other records print
                                // the full date and time, while m_expr prints the date only.
                                if (wi.preparation_item == "Y")
                                {
                                    keyname = "";
                                }
                                else
                                {
                                    // An empty Expire prints "/", but text that DateTime.Parse
                                    // cannot read throws and loses the whole label.
                                    keyname = string.IsNullOrEmpty(wi.Expire) ? "/" : DateTime.Parse(wi.Expire).ToString("yyyy/MM/dd HH:mm:ss");
                                }
                            }
                            else if (keyname == "M_BACH")
                                keyname = "物料批号:";
                            else if (keyname == "m_prop")
                                keyname = wi.material_prop;
                            else if (keyname == "M_PROP")
                                keyname = "物料属性:";
                            else if (keyname == "m_xang")
                                keyname = wi.material_phase;
                            else if (keyname == "M_XANG")
                                keyname = "投料相:";
                            else if (keyname == "m_goup")
                                keyname = wi.MGroup;
                            else if (keyname == "M_GOUP")
                                keyname = "存储条件:";
                            else if (keyname == "o_data")
                                keyname = PrintAccuracy(wi.material_weight, wi.used_scale, "");
                            else if (keyname == "w_data")
                            {
                                // w_data passes act_unit, so unit code 4 prints the act_unit text.
                                // o_data passes an empty unit and prints the number followed by a
                                // space only.
                                if (wi.preparation_item == "Y")
                                {
                                    keyname = "";
                                }
                                else
                                {
                                    keyname = PrintAccuracy(wi.material_weight, wi.used_scale, wi.unit, wi.act_unit);
                                }
                            }
                            else if (keyname == "s_data")
                                keyname = PrintAccuracy(wi.standar_weight, wi.used_scale, wi.unit, wi.act_unit);
                            else if (keyname == "W_DATA")
                                keyname = "物料重量:";
                            else if (keyname == "w_tare")
                                keyname = PrintAccuracy(wi.material_tare, wi.used_scale, wi.unit);
                            else if (keyname == "W_TARE")
                                keyname = "物料皮重:";
                            else if (keyname == "W_GROS")
                                keyname = "物料毛重:";
                            else if (keyname == "w_gros")
                                keyname = PrintAccuracy((double.Parse(wi.material_tare) + double.Parse(wi.material_weight)).ToString(), wi.used_scale, wi.unit);
                            else if (keyname == "w_scal")
                                keyname = GetScaleName(wi.used_scale);
                            else if (keyname == "o_user")
                                keyname = wi.preparation_item == "Y" ? "" : wi.w_user;
                            else if (keyname == "O_USER")
                                keyname = "称量人:";
                            else if (keyname == "c_user")
                                keyname = wi.c_user;
                            else if (keyname == "C_USER")
                                keyname = "复核人:";
                            else if (keyname == "p_time")
                                keyname = DateTime.Parse(wi.weight_time).ToString("yyyyMMdd");
                            else if (keyname == "p_date")
                                keyname = wi.preparation_item == "Y" ? "" : wi.weight_time;
                            else if (keyname == "P_DATE")
                                keyname = "时间日期:";
                            else if (keyname == "p_numb")
                            {
                                // product_qry counts from zero, so "0" prints batch 1. A
                                // non-numeric value throws and aborts the whole label.
                                keyname = (int.Parse(wi.product_qry) + 1).ToString();
                            }
                            else if (keyname == "P_NUMB")
                                keyname = "配制批次:";
                            else if (keyname == "S_LOCA")
                                keyname = "库位:";
                            else if (keyname == "s_loca")
                                keyname = wi.terminal_name;
                            else if (keyname == "F_CODE")
                                keyname = "配方编码:";
                            else if (keyname == "f_code")
                                keyname = wi.code_formula;
                            else if (keyname == "S_TORE")
                                keyname = "存储条件:";
                            else if (keyname == "s_tore")
                                keyname = wi.var_store;
                            else if (keyname == "r_mark")
                            {
                                // Prints "NA" when no reprint remark was given.
                                if (String.IsNullOrEmpty(wi.reprint_remark))
                                {
                                    keyname = "NA";
                                }
                                else
                                {
                                    keyname = wi.reprint_remark;
                                }
                            }
                            else if (keyname == "M_INFO")
                                keyname = "总_____包装,第_____包装";
                            else if (keyname == "B_CODE" || keyname == "S_CODE")
                                keyname = wi.weight_serial;
                            else if (keyname == "C_CODE")
                                keyname = wi.container;
                            else
                                keyname = " ";
                            // This replaces the six key characters with the value, then moves the
                            // scan to just after the inserted text. Take "^FDm_code^FS" with the
                            // underscore at 4 and the value "AB1": the line becomes "^FDAB1^FS"
                            // and the position becomes 4 + 3 - 1 = 6, the "^" after the value.
                            // Underscores inside a value are therefore never scanned again. An
                            // empty value leaves the position at the key start, where the rest of
                            // the line now begins, and a null value does the same through the -1.
                            print_str = print_str.Substring(0, keyPosition - 1) + keyname + print_str.Substring(keyPosition - 1 + 6);
                            keyPosition += (keyname == null ? -1 : keyname.Length - 1);
                        }
                    }
                    // AppendLine ends each line with Environment.NewLine, whatever line break the
                    // template file used.
                    sb.AppendLine(print_str);
                }
            }//按公式打印ends
            else if (InitCommonVars.g_PrintLabel == "2")
            {
                // Mode 2 prints one total label. The single-value keys come from the selected
                // record, and w_data comes from the batch total.
                WeightInfo wi = (WeightInfo)list[position];

                #region 原人工称配工位
                // float.Parse uses the current culture. A non-numeric material_weight in any entry
                // of the batch throws before any text is built.
                float totalWeight = 0;
                foreach (WeightInfo entry in list)
                {
                    // This totals the net weights of every entry with the same product_qry as the
                    // selected entry, in the selected entry's unit. An entry with unit "0" is
                    // divided by 1000 and one with unit "1" multiplied by 1000, but only when its
                    // unit differs from the selected one. All other units are added unchanged.
                    // Example: selected in "1"; entries 500 in "0" and 1.2 in "1" give 0.5 + 1.2 =
                    // 1.7.
                    if (entry.product_qry == wi.product_qry)
                    {
                        if (entry.unit == "0" && entry.unit != wi.unit)
                            totalWeight += float.Parse(entry.material_weight) / 1000;
                        else if (entry.unit == "1" && entry.unit != wi.unit)
                            totalWeight += float.Parse(entry.material_weight) * 1000;
                        else
                            totalWeight += float.Parse(entry.material_weight);
                    }
                }

                for (int i = 0; i < g_PrintArray.Count; i++)
                {
                    string print_str = g_PrintArray[i];

                    string keyname;
                    int keyPosition = 0;
                    while ((keyname = GetPrintKey(print_str, ref keyPosition)) != "")
                    {
                        // Keys this mode does not know, such as m_code, print as a single space.
                        // B_SUBC joins process_code, a dash, the weighing date as yyyyMMdd, an
                        // underscore and product_qry plus one.
                        if (keyname == "T_LABL")
                            keyname = "标签批次卡";
                        else if (keyname == "T_MARK" && replace)
                        {
                            if (reprint == "Y")
                            {
                                keyname = "reprint";
                            }
                            else
                            {
                                keyname = "补打";
                            }
                        }
                        else if (keyname == "r_user" && replace)
                            keyname = wi.reprinter;
                        else if (keyname == "R_USER" && replace)
                            keyname = "补打人员:";
                        else if (keyname == "r_date" && replace)
                            keyname = DateTime.Now.ToString();
                        else if (keyname == "R_DATE" && replace)
                            keyname = "补打时间:";
                        else if (keyname == "t_code")
                            keyname = wi.task_id;
                        else if (keyname == "T_CODE")
                            keyname = "任务单号:";
                        else if (keyname == "p_code")
                            keyname = wi.process_code;
                        else if (keyname == "P_CODE")
                            keyname = "产品编码:";
                        else if (keyname == "p_name")
                            keyname = wi.process_name;
                        else if (keyname == "P_NAME")
                            keyname = "产品名称:";
                        else if (keyname == "p_bach")
                            keyname = wi.product_batch;
                        else if (keyname == "P_BACH")
                            keyname = "产品批号:";
                        else if (keyname == "w_data")
                            keyname = PrintAccuracy(totalWeight.ToString(), wi.used_scale, wi.unit);
                        else if (keyname == "W_DATA")
                            keyname = "物料总重:";
                        else if (keyname == "o_user")
                            keyname = wi.w_user;
                        else if (keyname == "O_USER")
                            keyname = "称量人:";
                        else if (keyname == "c_user")
                            keyname = wi.c_user;
                        else if (keyname == "C_USER")
                            keyname = "复核人:";
                        else if (keyname == "p_date")
                            keyname = wi.weight_time;
                        else if (keyname == "P_DATE")
                            keyname = "时间日期:";
                        else if (keyname == "p_numb")
                        {
                            // The batch number must parse as an integer, and B_SUBC parses it the
                            // same way.
                            keyname = (int.Parse(wi.product_qry) + 1).ToString();
                        }
                        else if (keyname == "P_NUMB")
                            keyname = "配制批次:";
                        else if (keyname == "B_CODE" || keyname == "S_CODE")
                            keyname = wi.weight_serial;
                        else if (keyname == "B_SUBC")
                            keyname = wi.process_code + "-" + Convert.ToDateTime(wi.weight_time).ToString("yyyyMMdd") + "_" + (int.Parse(wi.product_qry) + 1);
                        else if (keyname.IndexOf("INFO") > 0)
                        {
                            try
                            {
                                // The first character is parsed as hex, but the array index uses
                                // int.Parse. "2_INFO" gives g_LabelArray[1]. "0_INFO", or a digit
                                // above the array length, leaves the key text itself on the label.
                                // A letter within the length passes the check, then makes
                                // int.Parse throw, and prints a blank.
                                int index = Convert.ToInt32(keyname.Substring(0, 1), 16);
                                if (index > 0 && index <= InitCommonVars.g_LabelArray.Length)
                                    keyname = InitCommonVars.g_LabelArray[int.Parse(keyname.Substring(0, 1)) - 1];
                            }
                            catch
                            {
                                keyname = " ";
                            }
                        }
                        else
                            keyname = " ";
                        // GetPrintKey returns only keys with four characters after the underscore,
                        // so the tail Substring starts at the line length at most. For
                        // "^FDm_code^FS" the tail starts at index 9 and is "^FS".
                        print_str = print_str.Substring(0, keyPosition - 1) + keyname + print_str.Substring(keyPosition - 1 + 6);
                        keyPosition += (keyname == null ? -1 : keyname.Length - 1); ;
                    }
                    sb.AppendLine(print_str);
                }
                #endregion
            }
            else if (InitCommonVars.g_PrintLabel == "3")//配电工位
            {
                // Mode 3 starts like mode 2, with the selected record and the batch total in that
                // record's unit.
                WeightInfo wi = (WeightInfo)list[position];

                // The total is computed before any merging below, so sub-modes 2 and 4 do not
                // change what w_data prints.
                float totalWeight = 0;
                foreach (WeightInfo entry in list)
                {
                    if (entry.product_qry == wi.product_qry)
                    {
                        if (entry.unit == "0" && entry.unit != wi.unit)
                            totalWeight += float.Parse(entry.material_weight) / 1000;
                        else if (entry.unit == "1" && entry.unit != wi.unit)
                            totalWeight += float.Parse(entry.material_weight) * 1000;
                        else
                            totalWeight += float.Parse(entry.material_weight);
                    }
                }
                // For the electrical station, sub-modes are 0 (header plus detail pages), 1 and 2
                // (one page), and 3 and 4 (paged main template). In 2 and 4, entries of the same
                // material are merged.
                if (InitCommonVars.g_PrintBatchLabel == "0")
                {
                    // Sub-mode 0 first prints the main template as a header label, then the detail
                    // pages into the same text.
                    for (int i = 0; i < g_PrintArray.Count; i++)
                    {
                        string print_str = g_PrintArray[i];
                        string keyname;
                        int keyPosition = 0;
                        while ((keyname = GetPrintKey(print_str, ref keyPosition)) != "")
                        {
                            if (keyname == "T_LABL")
                                keyname = "标签批次卡";
                            else if (keyname == "T_MARK" && replace)
                            {
                                if (reprint == "Y")
                                {
                                    keyname = "reprint";
                                }
                                else
                                {
                                    keyname = "补打";
                                }
                            }
                            else if (keyname == "r_user" && replace)
                                keyname = wi.reprinter;
                            else if (keyname == "R_USER" && replace)
                                keyname = "补打人员:";
                            else if (keyname == "r_date" && replace)
                                keyname = DateTime.Now.ToString();
                            else if (keyname == "R_DATE" && replace)
                                keyname = "补打时间:";
                            else if (keyname == "t_code")
                                keyname = wi.task_id;
                            else if (keyname == "T_CODE")
                                keyname = "任务单号:";
                            else if (keyname == "p_code")
                                keyname = wi.process_code;
                            else if (keyname == "P_CODE")
                                keyname = "产品编码:";
                            else if (keyname == "p_name")
                                keyname = wi.process_name;
                            else if (keyname == "P_NAME")
                                keyname = "产品名称:";
                            else if (keyname == "p_bach")
                                keyname = wi.product_batch;
                            else if (keyname == "P_BACH")
                                keyname = "产品批号:";
                            else if (keyname == "w_data")
                                keyname = PrintAccuracy(totalWeight.ToString(), wi.used_scale, wi.unit);
                            else if (keyname == "W_DATA")
                                keyname = "物料总重:";
                            else if (keyname == "o_user")
                                keyname = wi.w_user;
                            else if (keyname == "O_USER")
                                keyname = "称量人:";
                            else if (keyname == "c_user")
                                keyname = wi.c_user;
                            else if (keyname == "C_USER")
                                keyname = "复核人:";
                            else if (keyname == "p_date")
                                keyname = wi.weight_time;
                            else if (keyname == "P_DATE")
                                keyname = "时间日期:";
                            else if (keyname == "p_numb")
                            {
                                keyname = (int.Parse(wi.product_qry) + 1).ToString();
                            }
                            else if (keyname == "P_NUMB")
                                keyname = "配制批次:";
                            else if (keyname == "B_CODE" || keyname == "S_CODE")
                                keyname = wi.weight_serial;
                            else if (keyname.IndexOf("INFO") > 0)
                            {
                                try
                                {
                                    int index = Convert.ToInt32(keyname.Substring(0, 1), 16);
                                    if (index > 0 && index <= InitCommonVars.g_LabelArray.Length)
                                        keyname = InitCommonVars.g_LabelArray[int.Parse(keyname.Substring(0, 1)) - 1];
                                }
                                catch
                                {
                                    keyname = " ";
                                }
                            }
                            else
                                keyname = " ";
                            print_str = print_str.Substring(0, keyPosition - 1) + keyname + print_str.Substring(keyPosition - 1 + 6);
                            keyPosition += (keyname == null ? -1 : keyname.Length - 1); ;
                        }
                        sb.AppendLine(print_str);
                    }

                    // The header and the details are sent as one text by the common send at the
                    // end of the method. With no output30.prn, the header alone is sent.
                    List<string> printTemplate = new List<string>();
                    // The detail table template is read from MfsDirectory as GB2312. If the file
                    // is missing, the detail part is simply left out.
                    string printFile = InitCommonVars.MfsDirectory + "output30.prn";
                    if (File.Exists(printFile))
                    {
                        using (StreamReader sr = new StreamReader(printFile, Encoding.GetEncoding("gb2312")))
                        {
                            String line = "";
                            while ((line = sr.ReadLine()) != null)
                                printTemplate.Add(line);
                        }
                    }

                    // Entries of the selected batch number become the detail rows, in list order.
                    ArrayList biArray = new ArrayList();
                    foreach (WeightInfo entry in list)
                    {
                        if (entry.product_qry == wi.product_qry)
                            biArray.Add(entry);
                    }
                    // Detail pages from output30.prn. A key whose first character is a hex digit
                    // is a row offset within the page. The page then advances by the highest
                    // offset seen plus one. Example: a template with rows 0 to 3 and 10 entries
                    // gives pages at i = 0, 4 and 8, and the last page fills rows 0 and 1 and
                    // blanks rows 2 and 3. A template with no row keys advances one entry per
                    // page. All pages go into the same text and are sent together at the end.
                    for (int i = 0; i < biArray.Count; )
                    {
                        // Reset for each page, so the advance depends on the row keys in the
                        // template, not on how many rows had data.
                        int maxRowOffset = 0;
                        // The whole detail template runs once per page, so any caption it contains
                        // is repeated on every page.
                        for (int j = 0; j < printTemplate.Count; j++)
                        {
                            string print_str = printTemplate[j];

                            string keyname;
                            int keyPosition = 0;
                            while ((keyname = GetPrintKey(print_str, ref keyPosition)) != "")
                            {
                                // Detail captions. These M_ keys must be tested before the row
                                // keys.
                                if (keyname == "M_NUMB")
                                    keyname = "编号";
                                else if (keyname == "M_CODE")
                                    keyname = "物料编码";
                                else if (keyname == "M_NAME")
                                    keyname = "物料名称";
                                else if (keyname == "M_DATA")
                                    keyname = "物料重量";
                                else if (keyname == "M_ERRO")
                                    keyname = "称重误差";
                                else if (keyname == "M_TARE")
                                    keyname = "皮重";
                                else if (keyname == "M_XANG")
                                    keyname = "投料相";
                                else if (keyname == "M_BARC")
                                    keyname = "流水码";
                                else if (keyname == "M_BACH")
                                    keyname = "物料批号";
                                else
                                {
                                    System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex("[0123456789ABCDEF]");
                                    // The test is case-sensitive and also accepts "A" to "F", so
                                    // in this template "B_CODE" means row 11 and "E_xxxx" means
                                    // row 14. Lower-case keys never match and print as a blank.
                                    // The header keys above must be matched first, because "M_..."
                                    // is not hex but would otherwise land here as a blank.
                                    if (rx.IsMatch(keyname.Substring(0, 1)))
                                    {
                                        // The first character gives the row offset within the
                                        // page, 0 to 15.
                                        int index = Convert.ToInt32(keyname.Substring(0, 1), 16);
                                        if (index > maxRowOffset)
                                            maxRowOffset = index;
                                        // Offsets past the last entry blank the field, and this is
                                        // how the final page pads its empty rows.
                                        if (i + index < biArray.Count)
                                        {
                                            WeightInfo twi = (WeightInfo)biArray[i + index];
                                            // Substring(2) drops the row digit and the underscore
                                            // and leaves the four-letter field. Example: on the
                                            // page starting at i = 4, "2_NUMB" prints 7. Here BARC
                                            // is wrapped in ^FD and ^FS, and a field name not
                                            // listed leaves its four letters on the label.
                                            keyname = keyname.Substring(2);
                                            if (keyname == "NUMB")
                                                keyname = (i + index + 1).ToString();
                                            else if (keyname == "CODE")
                                                keyname = twi.material_code;
                                            else if (keyname == "NAME")
                                                keyname = twi.material_name;
                                            else if (keyname == "DATA")
                                                keyname = PrintAccuracy(twi.material_weight, twi.used_scale, twi.unit);
                                            else if (keyname == "ERRO")
                                                keyname = PrintAccuracy(twi.material_error, twi.used_scale, twi.unit);
                                            else if (keyname == "TARE")
                                                keyname = PrintAccuracy(twi.material_tare, twi.used_scale, twi.unit);
                                            else if (keyname == "XANG")
                                                keyname = twi.material_phase;
                                            else if (keyname == "BARC")
                                                keyname = "^FD" + twi.weight_serial + "^FS";
                                            else if (keyname == "BACH")
                                                keyname = twi.u_material_batch;
                                        }
                                        else
                                            keyname = " ";
                                    }
                                    else
                                        keyname = " ";
                                }
                                // Row values replace their key the same way the main template keys
                                // do.
                                print_str = print_str.Substring(0, keyPosition - 1) + keyname + print_str.Substring(keyPosition - 1 + 6);
                                keyPosition += (keyname == null ? -1 : keyname.Length - 1); ;
                            }
                            sb.AppendLine(print_str);
                        }
                        i += (maxRowOffset + 1);
                    }
                }
                else if (InitCommonVars.g_PrintBatchLabel == "1" || InitCommonVars.g_PrintBatchLabel == "2")//InitCommonVars.g_PrintBatchLabel == 1同种物料分批打印 2同种物料合并打印
                {
                    // Sub-modes 1 and 2 print one label with up to 16 rows.
                    ArrayList biArray = new ArrayList();
                    if (InitCommonVars.g_PrintBatchLabel == "1")
                    {
                        foreach (WeightInfo entry in list)
                        {
                            if (entry.product_qry == wi.product_qry)
                                biArray.Add(entry);
                        }
                    }
                    else if (InitCommonVars.g_PrintBatchLabel == "2")
                    {
                        // Sub-mode 2 keeps the first entry of each material code and adds the
                        // weight, error and tare of later entries into it. Example: codes A 1.0, B
                        // 2.0 and A 0.5 give the rows A 1.5 and B 2.0.
                        foreach (WeightInfo entry in list)
                        {
                            if (entry.product_qry == wi.product_qry)
                            {
                                // Reset for each entry, it records whether the entry was folded
                                // into an earlier row.
                                bool flagMergePrint = false;
                                foreach (WeightInfo twi in biArray)
                                {
                                    if (twi.material_code == entry.material_code)
                                    {
                                        // The merge writes the sums into the first entry of each
                                        // material code, and that entry is an object in the
                                        // caller's list. Those objects keep the merged weight,
                                        // error and tare after this call. Merging the same list
                                        // again would add the values a second time.
                                        twi.material_weight = (float.Parse(twi.material_weight) + float.Parse(entry.material_weight)).ToString();
                                        twi.material_error = (float.Parse(twi.material_error) + float.Parse(entry.material_error)).ToString();
                                        twi.material_tare = (float.Parse(twi.material_tare) + float.Parse(entry.material_tare)).ToString();
                                        flagMergePrint = true;
                                        // Only the first row with that code receives the sum, and
                                        // the folded entry is not added as a row.
                                        break;
                                    }
                                }
                                if (!flagMergePrint)
                                    biArray.Add(entry);
                            }
                        }
                    }

                    // Unlike sub-mode 0, there is no separate detail file: header keys and row
                    // keys share the main template.
                    for (int i = 0; i < g_PrintArray.Count; i++)
                    {
                        string print_str = g_PrintArray[i];

                        string keyname;
                        int keyPosition = 0;
                        while ((keyname = GetPrintKey(print_str, ref keyPosition)) != "")
                        {
                            if (keyname == "T_LABL")
                                keyname = "标签批次卡";
                            else if (keyname == "T_MARK" && replace)
                            {
                                if (reprint == "Y")
                                {
                                    keyname = "reprint";
                                }
                                else
                                {
                                    keyname = "补打";
                                }
                            }
                            else if (keyname == "r_user" && replace)
                                keyname = wi.reprinter;
                            else if (keyname == "R_USER" && replace)
                                keyname = "补打人员:";
                            else if (keyname == "r_date" && replace)
                                keyname = DateTime.Now.ToString();
                            else if (keyname == "R_DATE" && replace)
                                keyname = "补打时间:";
                            else if (keyname == "t_code")
                                keyname = wi.task_id;
                            else if (keyname == "T_CODE")
                                keyname = "任务单号:";
                            else if (keyname == "p_code")
                                keyname = wi.process_code;
                            else if (keyname == "P_CODE")
                                keyname = "产品编码:";
                            else if (keyname == "p_name")
                                keyname = wi.process_name;
                            else if (keyname == "P_NAME")
                                keyname = "产品名称:";
                            else if (keyname == "p_bach")
                                keyname = wi.product_batch;
                            else if (keyname == "P_BACH")
                                keyname = "产品批号:";
                            else if (keyname == "w_data")
                                keyname = PrintAccuracy(totalWeight.ToString(), wi.used_scale, wi.unit);
                            else if (keyname == "W_DATA")
                                keyname = "物料总重:";
                            else if (keyname == "o_user")
                                keyname = wi.w_user;
                            else if (keyname == "O_USER")
                                keyname = "称量人:";
                            else if (keyname == "c_user")
                                keyname = wi.c_user;
                            else if (keyname == "C_USER")
                                keyname = "复核人:";
                            else if (keyname == "p_date")
                                keyname = wi.weight_time;
                            else if (keyname == "P_DATE")
                                keyname = "时间日期:";
                            else if (keyname == "p_numb")
                            {
                                keyname = (int.Parse(wi.product_qry) + 1).ToString();
                            }
                            else if (keyname == "P_NUMB")
                                keyname = "配制批次:";
                            else if (keyname == "S_CODE")
                                keyname = wi.weight_serial;
                            else if (keyname.IndexOf("INFO") > 0)
                            {
                                try
                                {
                                    int index = Convert.ToInt32(keyname.Substring(0, 1), 16);
                                    if (index > 0 && index <= InitCommonVars.g_LabelArray.Length)
                                        keyname = InitCommonVars.g_LabelArray[int.Parse(keyname.Substring(0, 1)) - 1];
                                }
                                catch
                                {
                                    keyname = " ";
                                }
                            }
                            else
                            {
                                // Keys not matched so far go through the detail captions and then
                                // the row checks.
                                if (keyname == "M_NUMB")
                                    keyname = "编号";
                                else if (keyname == "M_CODE")
                                    keyname = "物料编码";
                                else if (keyname == "M_NAME")
                                    keyname = "物料名称";
                                else if (keyname == "M_DATA")
                                    keyname = "物料重量";
                                else if (keyname == "M_ERRO")
                                    keyname = "称重误差";
                                else if (keyname == "M_TARE")
                                    keyname = "皮重";
                                else if (keyname == "M_XANG")
                                    keyname = "投料相";
                                else if (keyname == "M_BARC")
                                    keyname = "流水码";
                                else if (keyname == "M_BACH")
                                    keyname = "物料批号";
                                else
                                {
                                    System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex("[0123456789ABCDEF]");
                                    if (rx.IsMatch(keyname.Substring(0, 1)))
                                    {
                                        int index = Convert.ToInt32(keyname.Substring(0, 1), 16);
                                        // Here the digit is an absolute index into biArray, so a
                                        // page shows at most the first 16 entries, 0 to F. Rows
                                        // past the end print as a blank. Keys such as "B_CODE"
                                        // that are not matched above are read as row 11.
                                        if (index < biArray.Count)
                                        {
                                            WeightInfo twi = (WeightInfo)biArray[index];
                                            keyname = keyname.Substring(2);
                                            // Rows are numbered from 1 by their absolute index, so
                                            // "0_NUMB" prints 1.
                                            if (keyname == "NUMB")
                                                keyname = (index + 1).ToString();
                                            else if (keyname == "CODE")
                                                keyname = twi.material_code;
                                            else if (keyname == "NAME")
                                                keyname = twi.material_name;
                                            else if (keyname == "DATA")
                                                keyname = PrintAccuracy(twi.material_weight, twi.used_scale, twi.unit);
                                            else if (keyname == "ERRO")
                                                keyname = PrintAccuracy(twi.material_error, twi.used_scale, twi.unit);
                                            else if (keyname == "TARE")
                                                keyname = PrintAccuracy(twi.material_tare, twi.used_scale, twi.unit);
                                            else if (keyname == "XANG")
                                                keyname = twi.material_phase;
                                            else if (keyname == "BARC")
                                                keyname = twi.weight_serial;
                                            else if (keyname == "BACH")
                                                keyname = twi.u_material_batch;
                                        }
                                        else
                                            keyname = " ";
                                    }
                                    else
                                        keyname = " ";
                                }
                            }
                            print_str = print_str.Substring(0, keyPosition - 1) + keyname + print_str.Substring(keyPosition - 1 + 6);
                            keyPosition += (keyname == null ? -1 : keyname.Length - 1); ;
                        }
                        sb.AppendLine(print_str);
                    }
                }
                else if (InitCommonVars.g_PrintBatchLabel == "3" || InitCommonVars.g_PrintBatchLabel == "4")
                {
                    // Sub-modes 3 and 4 group the rows the same way as 1 and 2, but page through
                    // them.
                    ArrayList biArray = new ArrayList();
                    if (InitCommonVars.g_PrintBatchLabel == "3")
                    {
                        foreach (WeightInfo entry in list)
                        {
                            if (entry.product_qry == wi.product_qry)
                                biArray.Add(entry);
                        }
                    }
                    else if (InitCommonVars.g_PrintBatchLabel == "4")
                    {
                        foreach (WeightInfo entry in list)
                        {
                            if (entry.product_qry == wi.product_qry)
                            {
                                bool flagMergePrint = false;
                                foreach (WeightInfo twi in biArray)
                                {
                                    if (twi.material_code == entry.material_code)
                                    {
                                        // As above, the sums are written back into the caller's
                                        // first entry for that material code.
                                        twi.material_weight = (float.Parse(twi.material_weight) + float.Parse(entry.material_weight)).ToString();
                                        twi.material_error = (float.Parse(twi.material_error) + float.Parse(entry.material_error)).ToString();
                                        twi.material_tare = (float.Parse(twi.material_tare) + float.Parse(entry.material_tare)).ToString();
                                        flagMergePrint = true;
                                        break;
                                    }
                                }
                                if (!flagMergePrint)
                                    biArray.Add(entry);
                            }
                        }
                    }

                    // This uses the same paging as the output30.prn case, but with the main
                    // template repeated per page. Every page except the last is sent inside the
                    // loop. The last page stays in sb for the common send and backup below.
                    for (int i = 0; i < biArray.Count; )
                    {
                        int maxRowOffset = 0;
                        for (int j = 0; j < g_PrintArray.Count; j++)
                        {
                            string print_str = g_PrintArray[j];

                            string keyname;
                            int keyPosition = 0;
                            while ((keyname = GetPrintKey(print_str, ref keyPosition)) != "")
                            {
                                if (keyname == "T_LABL")
                                    keyname = "标签批次卡";
                                else if (keyname == "T_MARK" && replace)
                                {
                                    if (reprint == "Y")
                                    {
                                        keyname = "reprint";
                                    }
                                    else
                                    {
                                        keyname = "补打";
                                    }
                                }
                                else if (keyname == "r_user" && replace)
                                    keyname = wi.reprinter;
                                else if (keyname == "R_USER" && replace)
                                    keyname = "补打人员:";
                                else if (keyname == "r_date" && replace)
                                    keyname = DateTime.Now.ToString();
                                else if (keyname == "R_DATE" && replace)
                                    keyname = "补打时间:";
                                else if (keyname == "t_code")
                                    keyname = wi.task_id;
                                else if (keyname == "T_CODE")
                                    keyname = "任务单号:";
                                else if (keyname == "p_code")
                                    keyname = wi.process_code;
                                else if (keyname == "P_CODE")
                                    keyname = "产品编码:";
                                else if (keyname == "p_name")
                                    keyname = wi.process_name;
                                else if (keyname == "P_NAME")
                                    keyname = "产品名称:";
                                else if (keyname == "p_bach")
                                    keyname = wi.product_batch;
                                else if (keyname == "P_BACH")
                                    keyname = "产品批号:";
                                else if (keyname == "w_data")
                                    keyname = PrintAccuracy(totalWeight.ToString(), wi.used_scale, wi.unit);
                                else if (keyname == "W_DATA")
                                    keyname = "物料总重:";
                                else if (keyname == "o_user")
                                    keyname = wi.w_user;
                                else if (keyname == "O_USER")
                                    keyname = "称量人:";
                                else if (keyname == "c_user")
                                    keyname = wi.c_user;
                                else if (keyname == "C_USER")
                                    keyname = "复核人:";
                                else if (keyname == "p_date")
                                    keyname = wi.weight_time;
                                else if (keyname == "P_DATE")
                                    keyname = "时间日期:";
                                else if (keyname == "p_numb")
                                {
                                    keyname = (int.Parse(wi.product_qry) + 1).ToString();
                                }
                                else if (keyname == "P_NUMB")
                                    keyname = "配制批次:";
                                else if (keyname == "S_CODE")
                                    keyname = wi.weight_serial;
                                else if (keyname.IndexOf("INFO") > 0)
                                {
                                    try
                                    {
                                        int index = Convert.ToInt32(keyname.Substring(0, 1), 16);
                                        if (index > 0 && index <= InitCommonVars.g_LabelArray.Length)
                                            keyname = InitCommonVars.g_LabelArray[int.Parse(keyname.Substring(0, 1)) - 1];
                                    }
                                    catch
                                    {
                                        keyname = " ";
                                    }
                                }
                                else
                                {
                                    if (keyname == "M_NUMB")
                                        keyname = "编号";
                                    else if (keyname == "M_CODE")
                                        keyname = "物料编码";
                                    else if (keyname == "M_NAME")
                                        keyname = "物料名称";
                                    else if (keyname == "M_DATA")
                                        keyname = "物料重量";
                                    else if (keyname == "M_ERRO")
                                        keyname = "称重误差";
                                    else if (keyname == "M_TARE")
                                        keyname = "皮重";
                                    else if (keyname == "M_XANG")
                                        keyname = "投料相";
                                    else if (keyname == "M_BARC")
                                        keyname = "流水码";
                                    else if (keyname == "M_BACH")
                                        keyname = "物料批号";
                                    else
                                    {
                                        System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex("[0123456789ABCDEF]");
                                        if (rx.IsMatch(keyname.Substring(0, 1)))
                                        {
                                            int index = Convert.ToInt32(keyname.Substring(0, 1), 16);
                                            if (index > maxRowOffset)
                                                maxRowOffset = index;
                                            if (i + index < biArray.Count)
                                            {
                                                WeightInfo twi = (WeightInfo)biArray[i + index];
                                                keyname = keyname.Substring(2);
                                                if (keyname == "NUMB")
                                                    keyname = (i + index + 1).ToString();
                                                else if (keyname == "CODE")
                                                    keyname = twi.material_code;
                                                else if (keyname == "NAME")
                                                    keyname = twi.material_name;
                                                else if (keyname == "DATA")
                                                    keyname = PrintAccuracy(twi.material_weight, twi.used_scale, twi.unit);
                                                else if (keyname == "ERRO")
                                                    keyname = PrintAccuracy(twi.material_error, twi.used_scale, twi.unit);
                                                else if (keyname == "TARE")
                                                    keyname = PrintAccuracy(twi.material_tare, twi.used_scale, twi.unit);
                                                else if (keyname == "XANG")
                                                    keyname = twi.material_phase;
                                                else if (keyname == "BARC")
                                                    keyname = twi.weight_serial;
                                                else if (keyname == "BACH")
                                                    keyname = twi.u_material_batch;
                                            }
                                            else
                                                keyname = " ";
                                        }
                                        else
                                            keyname = " ";
                                    }
                                }
                                print_str = print_str.Substring(0, keyPosition - 1) + keyname + print_str.Substring(keyPosition - 1 + 6);
                                keyPosition += (keyname == null ? -1 : keyname.Length - 1); ;
                            }
                            sb.AppendLine(print_str);
                        }
                        // Example: a template with rows 0 to 3 and 6 entries gives i = 4 after the
                        // first page, which is sent here. It gives i = 8 after the second page,
                        // which is left for the common send.
                        i += (maxRowOffset + 1);
                        if (i < biArray.Count)
                        {
                            if (PrintCom == "Y")
                            {
                                Print(sb.ToString());
                            }
                            else
                            {
                                Print888T(sb.ToString());
                            }
                            // Pause between pages. Print also waits 100 ms of its own before
                            // opening the port.
                            Thread.Sleep(100);
                            // A fresh builder, so the next page does not send this one again.
                            sb = new StringBuilder();
                        }
                    }
                }
            }
            else if (InitCommonVars.g_PrintLabel == "4")
            {
                // Bucket mode. The selected record's batch number and container define the bucket,
                // or its BagType under the special Cur_pro setting.
                WeightInfo wi = (WeightInfo)list[position];

                // These three totals are declared outside the chunk loop and set back at the start
                // of each chunk, so w_data, w_tare and p_data count that chunk's entries only.
                float sum = 0;
                float min = float.MaxValue;
                float gross = 0;

                // Chunks split the whole list, not only the bucket, and matching happens inside
                // each chunk. An entry of the bucket therefore appears only on its own chunk's
                // label.
                List<List<WeightInfo>> chunks = new List<List<WeightInfo>>();
                List<WeightInfo> chunk = new List<WeightInfo>();
                // print_single_max splits the list into chunks of that many entries, and 0 means
                // one chunk holding the whole list. Example: 7 entries with a maximum of 3 give
                // chunks of 3, 3 and 1. Each chunk is printed and saved separately.
                int print_size = print_single_max == 0 ? list.Count : print_single_max;
                for (int i = 0; i < list.Count; i++)
                {
                    chunk.Add((WeightInfo)list[i]);
                    // Example with print_size 3 and 7 entries: the modulus closes a chunk after i
                    // = 2 and after i = 5, and the last chunk closes after i = 6 because that is
                    // the final entry.
                    if ((i + 1) % print_size == 0 || i + 1 == list.Count)
                    {
                        chunks.Add(chunk);
                        chunk = new List<WeightInfo>();
                    }
                }

                // Each chunk is a separate print job, and its totals, bucket rows and pages are
                // rebuilt from that chunk alone.
                for (int chunkIndex = 0; chunkIndex < chunks.Count; chunkIndex++)
                {
                    sum = 0;
                    min = float.MaxValue;
                    gross = 0;
                    // Rows of this chunk that belong to the bucket. If none match, the page loop
                    // does not run, so the chunk sends an empty text and writes that empty text
                    // over the backup.
                    ArrayList biArray = new ArrayList();
                    foreach (WeightInfo entry in chunks[chunkIndex])
                    {
                        // In normal use an entry belongs to the bucket when both its batch number
                        // and its container match the selected entry. When Cur_pro is "garsavan",
                        // matching is by BagType alone. The two conditions exclude each other, so
                        // no entry is added twice.
                        if (entry.product_qry == wi.product_qry && entry.container == wi.container && Cur_pro != "garsavan")
                        {
                            // entryTare is reset for every entry, so min ends up as the smallest
                            // single tare. gross is the running net total plus the tare of the
                            // last matched entry. Example: nets 10 and 20 with tares 1 and 2 give
                            // sum 30, min 1 and gross 32. If no entry matches, min keeps
                            // float.MaxValue, and w_tare prints that value.
                            float entryTare = 0;
                            if (entry.unit == "0" && entry.unit != wi.unit)
                            {
                                sum += float.Parse(entry.material_weight) / 1000;
                                entryTare += float.Parse(entry.material_tare) / 1000;
                                gross = sum + entryTare;
                            }
                            else if (entry.unit == "1" && entry.unit != wi.unit)
                            {
                                sum += float.Parse(entry.material_weight) * 1000;
                                entryTare += float.Parse(entry.material_tare) * 1000;
                                gross = sum + entryTare;
                            }
                            else
                            {
                                sum += float.Parse(entry.material_weight);
                                entryTare += float.Parse(entry.material_tare);
                                gross = sum + entryTare;
                            }
                            // The value kept is the smallest tare of a single entry, not a sum of
                            // tares.
                            if (min > entryTare)
                                min = entryTare;
                            // Rows keep their list order within the chunk.
                            biArray.Add(entry);
                        }
                        // Alternative bucket rule under the special Cur_pro setting. The totals
                        // and the row list are built the same way as above.
                        if (entry.BagType == wi.BagType && Cur_pro == "garsavan")
                        {
                            float entryTare = 0;
                            if (entry.unit == "0" && entry.unit != wi.unit)
                            {
                                sum += float.Parse(entry.material_weight) / 1000;
                                entryTare += float.Parse(entry.material_tare) / 1000;
                                gross = sum + entryTare;
                            }
                            else if (entry.unit == "1" && entry.unit != wi.unit)
                            {
                                sum += float.Parse(entry.material_weight) * 1000;
                                entryTare += float.Parse(entry.material_tare) * 1000;
                                gross = sum + entryTare;
                            }
                            else
                            {
                                sum += float.Parse(entry.material_weight);
                                entryTare += float.Parse(entry.material_tare);
                                gross = sum + entryTare;
                            }
                            if (min > entryTare)
                                min = entryTare;
                            biArray.Add(entry);
                        }

                    }

                    // Same paging as the station sub-modes. Each chunk starts its own page count
                    // at i = 0.
                    for (int i = 0; i < biArray.Count; )
                    {
                        int maxRowOffset = 0;
                        // The whole main template repeats on each page, so w_data, w_tare and
                        // p_data print the same chunk totals on every page.
                        for (int j = 0; j < g_PrintArray.Count; j++)
                        {
                            string print_str = g_PrintArray[j];


                            string keyname;
                            int keyPosition = 0;
                            while ((keyname = GetPrintKey(print_str, ref keyPosition)) != "")
                            {
                                if (keyname == "T_LABL")
                                    keyname = "配料单桶卡";
                                else if (keyname == "T_MARK" && replace)
                                {
                                    if (reprint == "Y")
                                    {
                                        keyname = "reprint";
                                    }
                                    else
                                    {
                                        keyname = "补打";
                                    }
                                }
                                else if (keyname == "r_user" && replace)
                                    keyname = wi.reprinter;
                                else if (keyname == "R_USER" && replace)
                                    keyname = "补打人员:";
                                else if (keyname == "r_date" && replace)
                                    keyname = DateTime.Now.ToString();
                                else if (keyname == "R_DATE" && replace)
                                    keyname = "补打时间:";
                                else if (keyname == "t_code")
                                    keyname = wi.task_id;
                                else if (keyname == "T_CODE")
                                    keyname = "任务单号:";
                                else if (keyname == "p_code")
                                    keyname = wi.process_code;
                                else if (keyname == "P_CODE")
                                    keyname = "产品编码:";
                                else if (keyname == "p_name")
                                    keyname = wi.process_name;
                                else if (keyname == "P_NAME")
                                    keyname = "产品名称:";
                                else if (keyname == "p_bach")
                                    keyname = wi.product_batch;
                                else if (keyname == "P_BACH")
                                    keyname = "产品批号:";
                                else if (keyname == "w_data")
                                    keyname = PrintAccuracy(sum.ToString(), wi.used_scale, wi.unit, wi.act_unit);
                                else if (keyname == "W_DATA")
                                {
                                    // The net weight caption depends on the Cur_pro setting.
                                    if (Cur_pro == "garsavan")
                                    {
                                        keyname = "辅料重量:";
                                    }
                                    else
                                    {
                                        keyname = "单桶净重:";
                                    }
                                }
                                else if (keyname == "w_tare")
                                    keyname = PrintAccuracy(min.ToString(), wi.used_scale, wi.unit);
                                else if (keyname == "W_TARE")
                                    keyname = "单桶皮重:";
                                else if (keyname == "o_user")
                                    keyname = wi.w_user;
                                else if (keyname == "O_USER")
                                    keyname = "称量人:";
                                else if (keyname == "c_user")
                                    keyname = wi.c_user;
                                else if (keyname == "C_USER")
                                    keyname = "复核人:";
                                else if (keyname == "p_date")
                                    keyname = wi.weight_time;
                                else if (keyname == "P_DATE")
                                    keyname = "时间日期:";
                                else if (keyname == "p_numb")
                                {
                                    // Unlike the totals, these keys come from the selected record,
                                    // so they repeat unchanged on every chunk.
                                    keyname = (int.Parse(wi.product_qry) + 1).ToString();
                                }
                                else if (keyname == "P_NUMB")
                                    keyname = "配制批次:";
                                else if (keyname == "t_numb")
                                    keyname = wi.container;
                                else if (keyname == "T_NUMB")
                                    keyname = "容器号:";
                                else if (keyname == "B_CODE")
                                    keyname = wi.BagType;
                                else if (keyname == "p_orde")
                                    keyname = wi.peifang_code;
                                else if (keyname == "p_data")
                                    keyname = PrintAccuracy(gross.ToString(), wi.used_scale, wi.unit, wi.act_unit);
                                else if (keyname == "P_DATA")
                                    keyname = "单桶毛重:";
                                else if (keyname == "v_data")
                                {
                                    if (Cur_pro == "garsavan")
                                    {
                                        // Empty or null text is passed through as it is. A null
                                        // inserts nothing and leaves the scan at the start of the
                                        // rest of the line.
                                        if (wi.var_store == "" || wi.var_store == null)
                                        {
                                            keyname = wi.var_store;
                                        }
                                        else
                                        {
                                            decimal num;
                                            // A numeric value loses trailing zeros, with up to
                                            // nine decimals kept, so "1.500" prints "1.5".
                                            // Non-numeric text prints empty.
                                            keyname = decimal.TryParse(wi.var_store, out num) ? decimal.Parse(wi.var_store).ToString("0.#########") : "";
                                        }
                                    }
                                    else
                                    {
                                        // Other Cur_pro values print var_store unformatted.
                                        keyname = wi.var_store;
                                    }
                                }
                                else if (keyname == "v_expi")
                                {
                                    // The use-by date is the weighing date plus addExpire days,
                                    // which defaults to 30 days.
                                    keyname = String.IsNullOrEmpty(wi.weight_time) ? "/" : DateTime.Parse(wi.weight_time).AddDays(expiration).ToString("yyyy-MM-dd");
                                }
                                else if (keyname == "x_data")
                                    keyname = wi.material_phase;
                                else if (keyname == "i_step")
                                    keyname = wi.intsteps;
                                else if (keyname.IndexOf("INFO") > 0)
                                {
                                    try
                                    {
                                        int index = Convert.ToInt32(keyname.Substring(0, 1), 16);
                                        if (index > 0 && index <= InitCommonVars.g_LabelArray.Length)
                                            keyname = InitCommonVars.g_LabelArray[int.Parse(keyname.Substring(0, 1)) - 1];
                                    }
                                    catch
                                    {
                                        keyname = " ";
                                    }
                                }
                                else
                                {
                                    if (keyname == "M_NUMB")
                                        keyname = "编号";
                                    else if (keyname == "M_CODE")
                                        keyname = "物料编码";
                                    else if (keyname == "M_NAME" && Cur_pro != "garsavan")
                                    {
                                        // Under the special Cur_pro setting, the caption depends
                                        // on how many material names the whole list has.
                                        keyname = "物料名称:";
                                    }
                                    else if (keyname == "M_NAME" && Cur_pro == "garsavan")
                                    {
                                        // materialname holds the distinct material names of the
                                        // whole list, collected at the top of the method. With
                                        // more than one name, the name header and the per-row
                                        // names print empty under this Cur_pro setting.
                                        if (materialname.Count > 1)
                                        {
                                            keyname = "";
                                        }
                                        else if (materialname.Count == 1)
                                        {
                                            keyname = "物料名称:";
                                        }
                                    }
                                    else if (keyname == "M_DATA")
                                        keyname = "物料重量";
                                    else if (keyname == "M_ERRO")
                                        keyname = "称重误差";
                                    else if (keyname == "M_TARE")
                                        keyname = "皮重";
                                    else if (keyname == "M_XANG")
                                        keyname = "投料相";
                                    else if (keyname == "M_BARC")
                                        keyname = "流水码";
                                    else if (keyname == "M_BACH")
                                        keyname = "物料批号";
                                    else
                                    {
                                        // A key whose first character is not an upper-case hex
                                        // digit falls back to the m_ keys of the selected record,
                                        // such as m_code, and any other key prints a space.
                                        System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex("[0123456789ABCDEF]");
                                        if (rx.IsMatch(keyname.Substring(0, 1)))
                                        {
                                            int index = Convert.ToInt32(keyname.Substring(0, 1), 16);
                                            if (index > maxRowOffset)
                                                maxRowOffset = index;
                                            if (i + index < biArray.Count)
                                            {
                                                WeightInfo twi = (WeightInfo)biArray[i + index];
                                                keyname = keyname.Substring(2);
                                                // Unlike the output30.prn pages, NUMB here is the
                                                // row number within the page (index + 1), not the
                                                // running entry number.
                                                if (keyname == "NUMB")
                                                    keyname = (index + 1).ToString();
                                                else if (keyname == "CODE")
                                                    keyname = twi.material_code;
                                                else if (keyname == "NAME" && Cur_pro != "garsavan")
                                                {
                                                    keyname = twi.material_name;
                                                }
                                                else if (keyname == "NAME" && Cur_pro == "garsavan")
                                                {
                                                    if (materialname.Count > 1)
                                                    {
                                                        keyname = "";
                                                    }
                                                    else if (materialname.Count == 1)
                                                    {
                                                        keyname = twi.material_name;
                                                    }
                                                }
                                                else if (keyname == "DATA")
                                                    keyname = PrintAccuracy(twi.material_weight, twi.used_scale, twi.unit, twi.act_unit);
                                                else if (keyname == "ERRO")
                                                    keyname = PrintAccuracy(twi.material_error, twi.used_scale, twi.unit);
                                                else if (keyname == "TARE")
                                                    keyname = PrintAccuracy(twi.material_tare, twi.used_scale, twi.unit);
                                                else if (keyname == "XANG")
                                                    keyname = twi.material_phase;
                                                else if (keyname == "BARC")
                                                    keyname = twi.weight_serial;
                                                else if (keyname == "BACH")
                                                    keyname = twi.u_material_batch;
                                            }
                                            else
                                                keyname = " ";
                                        }
                                        else if (keyname == "m_code")
                                            keyname = wi.material_code;
                                        else if (keyname == "m_name")
                                            keyname = wi.material_name;
                                        else if (keyname == "m_bach")
                                            keyname = wi.u_material_batch;
                                        else if (keyname == "m_xang")
                                            keyname = wi.material_phase;
                                        else
                                            keyname = " ";

                                    }
                                }
                                print_str = print_str.Substring(0, keyPosition - 1) + keyname + print_str.Substring(keyPosition - 1 + 6);
                                keyPosition += (keyname == null ? -1 : keyname.Length - 1); ;
                            }

                            sb.AppendLine(print_str);
                        }
                        // With g_PrintBatchLabel "0", each bucket prints as a single page using
                        // the first entries, and the loop ends after one pass.
                        if (InitCommonVars.g_PrintBatchLabel == "0")
                            i = biArray.Count;
                        i += (maxRowOffset + 1);
                        // This fires only while entries remain. It sends the finished page with a
                        // 100 ms pause and starts a new one. The last page is sent after the loop.
                        if (i < biArray.Count)
                        {
                            if (PrintCom == "Y")
                            {
                                Print(sb.ToString());
                            }
                            else
                            {
                                Print888T(sb.ToString());
                            }
                            Thread.Sleep(100);
                            sb = new StringBuilder();
                        }
                    }
                    // The last page of each chunk is sent here, through the same channel choice as
                    // the earlier pages.
                    if (PrintCom == "Y")
                    {
                        Print(sb.ToString());
                    }
                    else
                    {
                        Print888T(sb.ToString());
                    }
                    // The backup file is overwritten for each chunk, so after the loop it holds
                    // only the last chunk.
                    SaveBakPrintFile(sb.ToString());
                    // Each chunk starts with an empty builder.
                    sb = new StringBuilder();
                }
                // Bucket labels are sent and saved per chunk above. Returning here keeps the
                // common send below from printing the last chunk again.
                return;
            }
            #endregion

            // Labels 1, 2, 3 and 6 are sent here. For any other g_PrintLabel value, sb is still
            // empty, and an empty text is sent and saved over the backup.
            if (PrintCom == "Y")
            {
                Print(sb.ToString());
            }
            else
            {
                Print888T(sb.ToString());
            }
            // Only weighing labels are saved here, so ProcessBakPrintFile resends the last
            // weighing label.
            SaveBakPrintFile(sb.ToString());
        }

        public void init(prtcfg prcfg)
        {
        }

        public void Deinit()
        {
        }

        #region //打印文件操作方法
        byte[] Unicode2GB(string str)
        {
            System.Text.Encoding GB = System.Text.Encoding.GetEncoding("GB2312");
            return GB.GetBytes(str);
        }

        /// <summary>
        /// Reads every .prn file in the application base directory into PrintTemplateDic and
        /// returns how many were loaded, where 0 means none. LoadPrintFile(string) then picks one
        /// of these cached lists into g_PrintArray.
        /// </summary>
        public int LoadPrintFile()
        {
            // Every *.prn file next to the executable is loaded with the system ANSI code page.
            // The config_print.xml label count is applied at this point.
            string[] filelist = Directory.GetFiles(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "*.prn");
            // Clearing drops the cached lists, but g_PrintArray still points at an old list until
            // the next lookup assigns it.
            PrintTemplateDic.Clear();
            foreach (string filename in filelist)
            {
                List<string> template = new List<string>();
                using (StreamReader sr = new StreamReader(filename, Encoding.Default))
                {
                    string line = "";
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (g_PrintLabelCount != "1")
                        {
                            // Label copies are set at load time. When the count is not "1", "^PQ1"
                            // becomes "^PQ<count>". Example: "^PQ1,0,1,Y" with count 3 gives
                            // "^PQ3,0,1,Y". If the line has no "^PQ1", every "P1" on it is
                            // replaced, whatever text it is part of.
                            if (line.IndexOf("^PQ1") >= 0)
                                line = line.Replace("^PQ1", String.Format("^PQ{0}", g_PrintLabelCount));
                            else if (line.IndexOf("P1") >= 0)
                                line = line.Replace("P1", String.Format("P{0}", g_PrintLabelCount));
                        }
                        // The line is stored after any count rewrite, so the cache, not the file,
                        // holds the current copy count.
                        template.Add(line);
                    }
                }
                // Keys are the upper-cased file names without the directory, for example
                // "OUTPUT_F.PRN", which is why the g_*PrintFile names are upper-case.
                PrintTemplateDic.Add(filename.Replace(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "").ToUpper(), template);
            }
            // A return of 0 makes every LoadPrintFile(string) lookup fail, so the label methods
            // return without printing.
            return PrintTemplateDic.Count;
        }

        /// <summary>
        /// EM5820比较特殊，存在编码问题，因此单独加载字符串进行打印
        /// </summary>
        /// <returns></returns>
        int LoadEM5820()
        {
            // Loads only EM5820.txt from the application base directory, under the key
            // "EM5820.TXT". The dictionary is cleared first, so the .prn templates are gone until
            // LoadPrintFile(string) reloads them.
            string[] filelist = Directory.GetFiles(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "EM5820.txt");
            PrintTemplateDic.Clear();
            foreach (string filename in filelist)
            {
                List<string> template = new List<string>();
                // Read as UTF-8 rather than Encoding.Default, so the template reads the same
                // whatever the system code page is.
                using (StreamReader sr = new StreamReader(filename, Encoding.UTF8))
                {
                    string line = "";
                    while ((line = sr.ReadLine()) != null)
                    {
                        template.Add(line);
                    }
                }
                PrintTemplateDic.Add(filename.Replace(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "").ToUpper(), template);
            }
            return PrintTemplateDic.Count;
        }
        /// <summary>
        /// Points g_PrintArray at the receipt template and returns its line count. It returns 0
        /// when EM5820.txt is absent, and in that case the dictionary has also been emptied.
        /// </summary>
        int LoadEM5820File(string FileType)
        {
            // This loads when the dictionary does not hold the receipt template, for example
            // after .prn templates were loaded in its place.
            if (!PrintTemplateDic.ContainsKey(FileType.ToUpper()))
                LoadEM5820();
            // FileType is upper-cased to match the key, so any letter case of the name works.
            string filename = FileType.ToUpper();
            if (PrintTemplateDic.ContainsKey(filename))
                g_PrintArray = PrintTemplateDic[filename];
            else
                return 0;
            return g_PrintArray.Count;
        }

        int LoadPrintFile(string FileType)
        {
            // This shares PrintTemplateDic with LoadEM5820, which clears it, so the .prn
            // templates are loaded again when the dictionary is empty or holds EM5820.txt.
            if (PrintTemplateDic.Count == 0 || PrintTemplateDic.ContainsKey("EM5820.TXT"))
                LoadPrintFile();
            // The type-based fallbacks compare FileType as it was passed, not the upper-cased
            // name, so they match only the exact type names.
            string filename = FileType.ToUpper();
            // Lookup order: the name itself (".PRN" is added if missing), then the default file
            // for the record type, then OUTPUT.PRN. Returning 0 means no template was found. For
            // WeightInfo this means "WEIGHTINFO.PRN", then "OUTPUT_F.PRN", then "OUTPUT.PRN".
            if (filename.IndexOf(".PRN") < 0)
                filename += ".PRN";
            // Example: OUTPUT_S_PRE.PRN already contains ".PRN", so no suffix is added. It is not
            // a type name, so its only fallback is OUTPUT.PRN.
            if (PrintTemplateDic.ContainsKey(filename))
                g_PrintArray = PrintTemplateDic[filename];
            else if (FileType == typeof(WeightInfo).Name && PrintTemplateDic.ContainsKey(g_WeightPrintFile))
                g_PrintArray = PrintTemplateDic[g_WeightPrintFile];
            else if (FileType == typeof(FillingInfo).Name && PrintTemplateDic.ContainsKey(g_FillPrintFile))
                g_PrintArray = PrintTemplateDic[g_FillPrintFile];
            else if (FileType == typeof(MaterialInventory).Name && PrintTemplateDic.ContainsKey(g_StorePrintFile))
                g_PrintArray = PrintTemplateDic[g_StorePrintFile];
            else if (PrintTemplateDic.ContainsKey(g_PrintFile))
                g_PrintArray = PrintTemplateDic[g_PrintFile];
            else
                return 0;
            // Returns the chosen template's line count. An empty file counts 0, so it is treated
            // as missing.
            return g_PrintArray.Count;
        }

        /// <summary>
        /// Changes the copy count in every cached template, in place. In each template it searches
        /// from the last line upward and rewrites only the first line it finds, and the first
        /// template line is never checked. Example: with the current count "1" and count 5, "^PQ1"
        /// becomes "^PQ5".
        /// </summary>
        public void SetPrintLabelCount(int count)
        {
            foreach (string key in PrintTemplateDic.Keys)
            {
                g_PrintArray = PrintTemplateDic[key];
                for (int iLine = g_PrintArray.Count - 1; iLine > 0; iLine--)
                {
                    if (g_PrintArray[iLine].IndexOf(String.Format("^PQ{0}", g_PrintLabelCount)) >= 0)
                    {
                        g_PrintArray[iLine] = g_PrintArray[iLine].Replace(String.Format("^PQ{0}", g_PrintLabelCount), String.Format("^PQ{0}", count));
                        break;
                    }
                    else if (g_PrintArray[iLine].IndexOf(String.Format("P{0}", g_PrintLabelCount)) >= 0)
                    {
                        g_PrintArray[iLine] = g_PrintArray[iLine].Replace(String.Format("P{0}", g_PrintLabelCount), String.Format("P{0}", count));
                        break;
                    }
                }
            }
            // Stored last, so a later LoadPrintFile() applies the new count to freshly read files
            // too. After the call, g_PrintArray refers to the last template visited until the next
            // lookup.
            g_PrintLabelCount = count.ToString();
        }
        #endregion

        /// <summary>
        /// 口位测试打印
        /// </summary>
        public void test()
        {
            // This selects the receipt path when the configured template name contains "EM5820",
            // in any letter case.
            if (template.ToUpper().Contains("EM5820"))
            {
                // A missing template is only logged, and nothing is sent.
                if (LoadEM5820File("EM5820.txt") == 0)
                {
                    Log.WriteLog("打开测试文件错误");
                    return;
                }
            }
            else
            {
                // OUTPUT.PRN is looked up by its full name, with the copy count already applied at
                // load time.
                if (LoadPrintFile(g_PrintFile) == 0)
                {
                    Log.WriteLog("打开测试文件错误");
                    return;
                }
            }
            Log.WriteLog("开始测试打印");

            // Lines are joined with AppendLine, exactly as a label would be.
            StringBuilder sb = new StringBuilder();
            // Template lines go out exactly as stored, with field keys unreplaced. This shows the
            // raw layout on the printer.
            foreach (string line in g_PrintArray)
                sb.AppendLine(line);
            if (template.ToUpper().Contains("EM5820"))
            {
                // The receipt test sends a barcode ticket with fixed data. The EM5820.txt lines
                // collected in sb are not sent; that file only has to exist.
                EM5820_Barcode_Print("1234");
            }
            else
            {
                if (PrintCom == "Y")
                {
                    Print(sb.ToString());
                }
                else
                {
                    Print888T(sb.ToString());
                }
            }
        }

        /// <summary>
        /// Sends one text over the serial port com, encoded with characterSet. Only the port name,
        /// baud rate and buffer size are set. Data bits, parity and stop bits keep the SerialPort
        /// defaults of 8, none and one.
        /// </summary>
        private void Print(string str)
        {
            SerialPort sp = new SerialPort();
            try
            {
                Thread.Sleep(100);
                // A new port is opened and closed for every label, so the port is free between
                // prints. The 100 ms pause comes before each open.
                sp.PortName = com;
                sp.BaudRate = int.Parse(baudRate);
                // WriteBufferSize must be set before Open, because setting it on an open port
                // throws.
                sp.WriteBufferSize = 1000;
                sp.Open();

                //以上参数由生产线维修人员设定
                Encoding gb = Encoding.GetEncoding(characterSet);
                // characterSet defaults to GB2312, and it must match the printer's code page or
                // Chinese text prints wrongly.
                byte[] outBuf = gb.GetBytes(str);
                // With logging on, the text is logged before it is written, so a logged label may
                // still fail to send.
                if (flag_log == "Y")
                    Log.WriteLog(str);
                // WriteTimeout keeps its default, so Write waits until all the bytes are accepted.
                sp.Write(outBuf, 0, outBuf.Length);
                // Closing releases the port for the next label, which opens it again.
                sp.Close();
            }
            catch (Exception ex)
            {
                try
                {
                    sp.Close();
                }
                catch { }
                Log.WriteLog("串口打开错误", ex);
                Thread.Sleep(100);
                // After any failure to open or write, the port is closed and the text is sent once
                // more through rePrint. No further retry happens after that.
                rePrint(str);
            }
        }


        void EM5820_Barcode_Prints(string str)
        {

            SerialPort sp = new SerialPort();

            try
            {
                Thread.Sleep(100);
                sp.PortName = com;
                sp.BaudRate = int.Parse(baudRate);
                sp.WriteBufferSize = 1000;
                sp.Open();

                //以上参数由生产线维修人员设定
                byte[] cmd = new byte[] { 0x1D, 0x56, 0x42, 0x00 };//切刀
                sp.Write("====================\n");
                sp.Write("厂内车入厂凭证号\n\n");
                byte[] data = new byte[] { 0x1D, 0x48, 0x02 };//HRI打印上方
                sp.Write(data, 0, data.Length);
                sp.Write("凭证号:" + str + "\n");
                byte[] command = new byte[] { 0x1D, 0x6b, 0x49, 0x0E };
                sp.Write(command, 0, command.Length);
                string strCommand = "{A12345{Ccba`Y\n";
                sp.Write(strCommand);

                sp.Write("\n\n示例商贸\n\n");
                sp.Write("====================\n");
                if (flag_log == "Y")
                    Log.WriteLog(str);
                sp.Write(cmd, 0, cmd.Length);


                sp.Close();
            }
            catch (Exception ex)
            {
                try
                {
                    sp.Close();
                }
                catch { }
                Log.WriteLog("串口打开错误", ex);
                Thread.Sleep(100);
                rePrintEm5820Barcode(str);
            }
        }
        /// <summary>
        /// Builds the whole ticket as one byte array and hands it to the spooler printer in a
        /// single call. Every text part is encoded as GB2312, whatever characterSet holds. There is
        /// no serial path and no retry, and with logging on only a marker is logged, not the data.
        /// </summary>
        void EM5820_Barcode_Print(string str)
        {

            StringBuilder sb = new StringBuilder();
            byte[] cmd = new byte[] { 0x1D, 0x56, 0x42, 0x00 };
            // Bytes are appended in print order, with control sequences added as raw bytes between
            // the encoded text parts.
            List<byte> mtmp = new List<byte>();
            byte[] lf = new byte[] { 0x1D };//设置条码高度
            string data = "====================\n";
            byte[] buffer = System.Text.Encoding.GetEncoding("GB2312").GetBytes(data);
            mtmp.AddRange(buffer);
            buffer = System.Text.Encoding.GetEncoding("GB2312").GetBytes("厂内车入厂凭证号\n\n");
            mtmp.AddRange(buffer);
            byte[] hri = new byte[] { 0x1D, 0x48, 0x02 };//打印条码上方
            mtmp.AddRange(hri);
            byte[] cmdBarcode = new byte[]//打印code128条码
	{
	   		0x1D,
		//条码
	   		0x6B,
		//code128条码
			0x49
	};
            mtmp.AddRange(cmdBarcode);

            // The data starts with the code-set selector "{B" (Code 128 set B), and the count byte
            // is its character count, selector included. It matches the bytes that follow only
            // when str is single-byte in GB2312 and under 254 characters long. The cast wraps
            // above 255, so 300 characters give 46. The newline appended to str is not counted.
            mtmp.Add((byte)(str.Length + 2));
            buffer = System.Text.Encoding.GetEncoding("GB2312").GetBytes("{B" + str + "\n");
            mtmp.AddRange(buffer);
            mtmp.AddRange(lf);
            buffer = System.Text.Encoding.GetEncoding("GB2312").GetBytes("\n示例商贸\n\n");
            mtmp.AddRange(buffer);
            buffer = System.Text.Encoding.GetEncoding("GB2312").GetBytes("====================\n");
            mtmp.AddRange(buffer);

            // This ticket always goes through the spooler to printername, whatever PrintCom says.
            ZPLPrinter.RawPrinterHelper.SendByteToPrinter(printername, mtmp.ToArray());
            if (flag_log == "Y")
                Log.WriteLog("barcode");


        }

        /// <summary>
        /// Hands the text unchanged to the raw printer helper together with printername. No
        /// encoding is chosen here, so characterSet does not apply. Logging goes through Logs, not
        /// Log, and a failure in the helper is not caught here.
        /// </summary>
        private void Print888T(string str)
        {
            if (flag_log == "Y")
                Logs.WriteLog(str);
            ZPLPrinter.RawPrinterHelper.SendStringToPrinter(printername, str);
        }

        void rePrintEm5820Barcode(string str)
        {
            SerialPort sp = new SerialPort();

            try
            {
                sp.PortName = com;
                sp.BaudRate = int.Parse(baudRate);
                sp.WriteBufferSize = 1000;
                sp.Open();

                //以上参数由生产线维修人员设定
                byte[] cmd = new byte[] { 0x1D, 0x56, 0x42, 0x00 };//切刀
                sp.Write("====================\n");
                sp.Write("厂内车入厂凭证号\n\n");
                byte[] data = new byte[] { 0x1D, 0x48, 0x02 };//HRI打印上方
                sp.Write(data, 0, data.Length);
                byte[] command = new byte[] { 0x1D, 0x6b, 0x49, 0x0E };
                sp.Write(command, 0, command.Length);
                string strCommand = "{A12345{Ccba`Y\n";
                sp.Write(strCommand);
                sp.Write("\n\n示例商贸\n\n");
                sp.Write("====================\n");
                sp.Write(cmd, 0, cmd.Length);

                sp.Close();
            }
            catch (Exception ex)
            {
                try
                {
                    sp.Close();
                }
                catch { }
                Log.WriteLog("串口打开错误", ex);
            }
        }

        private void rePrint(string str)
        {
            SerialPort sp = new SerialPort();
            try
            {
                // Unlike Print, there is no pause before the port is opened, and the port settings
                // are otherwise the same.
                sp.PortName = com;
                sp.BaudRate = int.Parse(baudRate);
                sp.WriteBufferSize = 1000;
                sp.Open();

                //以上参数由生产线维修人员设定
                Encoding gb = Encoding.GetEncoding("GB2312");
                // The retry always encodes in GB2312, ignoring characterSet, and it does not log
                // the text. A failure here is only logged.
                byte[] outBuf = gb.GetBytes(str);
                sp.Write(outBuf, 0, outBuf.Length);
                sp.Close();
            }
            catch (Exception ex)
            {
                try
                {
                    sp.Close();
                }
                catch { }
                Log.WriteLog("串口打开错误", ex);
            }
        }

        private void GetStatus()
        {
        }
        public void AddPrintData(params MaterialInventory[] MIs)
        {
            // This waits for the same flag the print thread holds during a pass. The wait can last
            // as long as one full pass of label building and sending.
            while (Interlocked.Exchange(ref enter_timer_flag, 1) == 1)
                Thread.Sleep(5);
            // Records queued through this overload, including the MaterialInventoryState path,
            // print with the reprint marks.
            foreach (MaterialInventory mi in MIs)
                g_StoreDataArray.Add(Tuple.Create(mi, true, false));
            Interlocked.Exchange(ref enter_timer_flag, 0);
        }

        public void AddPrintData(MaterialInventory MI, bool offPack = false)
        {
            while (Interlocked.Exchange(ref enter_timer_flag, 1) == 1)
                Thread.Sleep(5);
            // Besides the replace argument of addPrint, a record whose T_MARK property equals
            // "T_MARK" also turns on the reprint marks.
            g_StoreDataArray.Add(Tuple.Create(MI, MI.T_MARK == "T_MARK", offPack));
            Interlocked.Exchange(ref enter_timer_flag, 0);
        }

        /// <summary>
        /// Queued without flags. PrintThread derives the reprint marks from the record when it
        /// prints it.
        /// </summary>
        public void AddPrintData_product(MaterialInventory MI)
        {
            while (Interlocked.Exchange(ref enter_timer_flag, 1) == 1)
                Thread.Sleep(5);
            g_StoreDataArrays.Add(MI);
            Interlocked.Exchange(ref enter_timer_flag, 0);
        }

        public void AddPrintFilling(FillingInfo fi)
        {
            while (Interlocked.Exchange(ref enter_timer_flag, 1) == 1)
                Thread.Sleep(5);
            g_FillingDataArrays.Add(fi);
            Interlocked.Exchange(ref enter_timer_flag, 0);
        }

        public void AddPrintEM5820(AVSInfo info)
        {
            while (Interlocked.Exchange(ref enter_timer_flag, 1) == 1)
                Thread.Sleep(5);
            g_EM5820DataArrays.Add(info);
            Interlocked.Exchange(ref enter_timer_flag, 0);
        }

        /// <summary>
        /// Wraps the single state in a list, so both state overloads share one conversion.
        /// </summary>
        public void AddPrintData(MaterialInventoryState info)
        { 
            List<MaterialInventoryState> states = new List<MaterialInventoryState>(); 
            states.Add(info);
            AddPrintData(states); 
        }

        public void AddPrintData(List<MaterialInventoryState> states)
        { 
            // Every state is converted before any is queued, so one bad weight string queues none
            // of them.
            MaterialInventory[] mis = new MaterialInventory[states.Count];
            for (int i = 0; i < states.Count; i++)
            {
                // New objects are built, so the label code's in-place edits, such as removing a
                // minus sign, never touch the states.
                mis[i] = new MaterialInventory();
                mis[i].Material_Code = states[i].Material_Code;
                mis[i].Material_Name = states[i].Material_Name;
                mis[i].Position_Name = states[i].Position_Name;
                mis[i].Material_Batch = states[i].Material_Batch;
                mis[i].Expire = states[i].Expire;
                mis[i].Supplier_Code = states[i].Supplier_Code;
                mis[i].Supplier_Name = states[i].Supplier_Name;
                mis[i].Tare_Weight = states[i].Tare_Weight;
                // The balance weight becomes the net weight.
                mis[i].Net_Weight = states[i].Bal_Weight;
                // Gross is computed here as tare plus balance. A null or non-numeric value throws
                // before anything is queued. Example: tare "1.5" and balance "10" give "11.5".
                mis[i].Gross_Weight = (float.Parse(mis[i].Tare_Weight) + float.Parse(mis[i].Net_Weight)).ToString();
                mis[i].MUnit = states[i].MUnit;
                // Material_Serial and Weight_Serial both take the state's serial.
                mis[i].Material_Serial = mis[i].Weight_Serial = states[i].Material_Serial;
                mis[i].W_User = mis[i].C_User;
                mis[i].Weight_Time = states[i].Weight_Time;
                // Produce_Time comes from MakeDate, and e_days on the stock label counts from it.
                mis[i].Produce_Time=states[i].MakeDate;
                mis[i].Store_Area=states[i].Store_Area;
                mis[i].Container_Code = states[i].Container_Code;
                mis[i].BInfo1 = states[i].BInfo1;
                mis[i].BInfo2 = states[i].BInfo2;
                mis[i].BInfo3 = states[i].BInfo3;
                mis[i].BInfo4 = states[i].BInfo4;
                mis[i].BInfo5 = states[i].BInfo5;
                mis[i].BagCount = states[i].BagCount;
                mis[i].BagType = states[i].BagType;
                mis[i].Qty = states[i].Qty;
                mis[i].Remark = "";
                mis[i].act_unit = states[i].act_unit;
            }
            // Goes through the params overload, so the whole array is queued under one hold of the
            // flag and prints in order, one record per pass.
            AddPrintData(mis);
        }

        public void AddPrintData(ArrayList list, bool replace, int position = int.MaxValue)
        {
            while (Interlocked.Exchange(ref enter_timer_flag, 1) == 1)
                Thread.Sleep(5);
            // Only one batch is held. A new call replaces any batch not yet printed, and the
            // thread prints only the entry at the given position, or at its last index when the
            // position is left out or lies past the end.
            g_WeightBatchArray = list;
            // Example: for a 4-entry list, the default position gives 3 and position 1 gives 1. A
            // negative position stays negative, so the thread never prints that batch.
            g_WeightBatchPosition = Math.Min(position, list.Count - 1);
            g_PrintReplaceFlag = replace;
            Interlocked.Exchange(ref enter_timer_flag, 0);
        }

        /// <summary>
        /// Queued with no reprint flag, and the thread always prints it with replace false.
        /// </summary>
        public void AddPrintData(WeightInfo weight)
        {
            while (Interlocked.Exchange(ref enter_timer_flag, 1) == 1)
                Thread.Sleep(5);
            g_WeightDataArray.Add(weight);
            Interlocked.Exchange(ref enter_timer_flag, 0);
        }

        /// <summary>
        /// 处理多次递增打印
        /// </summary>
        /// <param name="list"></param>
        public void ProcessPrintData(ArrayList list, bool replace)
        {
            // Prints the last entry at once, on the calling thread. It does not take
            // enter_timer_flag itself; addPrint and PrintThread take it around their calls.
            ProcessPrintData(list, list.Count - 1, replace);
        }

        public void WaitPrintEmpty()
        {
            // This returns once the thread has printed the batch, or dropped it because it threw.
            while (g_WeightBatchPosition >= 0)
                Thread.Sleep(100);
        }

        /// <summary>
        /// Prints a filling label at once, on the calling thread, from FILLINGINFO.PRN, FILL_S.PRN
        /// or OUTPUT.PRN. Nothing is saved to the backup file.
        /// </summary>
        public void ProcessPrintData(FillingInfo info, bool replace)
        {
            // The same template keys are used as for stock labels, but the captions are filled
            // with the product wording.
            string strMark = "产品";
            if (LoadPrintFile(typeof(FillingInfo).Name) == 0) return;

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < g_PrintArray.Count; i++)
            {
                string print_str = g_PrintArray[i];

                string keyname;
                int keyPosition = 0;
                while ((keyname = GetPrintKey(print_str, ref keyPosition)) != "")
                {
                    if (keyname == "T_LABL")
                        keyname = strMark + "标签卡";
                    else if (keyname == "T_MARK" && replace)
                    {
                        // The thread always passes replace false, so the reprint keys here take
                        // effect only for direct callers.
                        if (reprint == "Y")
                        {
                            keyname = "reprint";
                        }
                        else
                        {
                            keyname = "补打";
                        }
                    }
                    else if (keyname == "r_user" && replace)
                        keyname = "";
                    else if (keyname == "R_USER" && replace)
                        keyname = "补打人员:";
                    else if (keyname == "r_date" && replace)
                        keyname = DateTime.Now.ToString();
                    else if (keyname == "R_DATE" && replace)
                        keyname = "补打时间:";
                    else if (keyname == "m_code")
                        keyname = info.id_product;
                    else if (keyname == "M_CODE")
                        keyname = strMark + "编码:";
                    else if (keyname == "m_name")
                        keyname = info.var_product;
                    else if (keyname == "M_NAME")
                        keyname = strMark + "名称:";
                    else if (keyname == "m_bach")
                        keyname = info.var_batch;
                    else if (keyname == "M_BACH")
                        keyname = "批次号:";
                    else if (keyname == "W_DATA")
                        keyname = "数量:";
                    else if (keyname == "w_data")
                        keyname = info.dec_qty + info.id_unit;
                    else if (keyname == "B_CODE")
                    {
                        keyname = "";
                        // For filling labels only C, B and S add fields. All other characters of
                        // g_BarcodeType are dropped, unlike the material labels, which copy them.
                        foreach (char c in InitCommonVars.g_BarcodeType.ToCharArray())
                        {
                            if (c == 'C')
                                keyname += info.id_product;
                            else if (c == 'B')
                                keyname += info.var_batch;
                            else if (c == 'S')
                                keyname += info.var_serial;
                        }
                    }
                    else
                        keyname = " ";
                    // Example for w_data: dec_qty 5 and id_unit kg print "5kg" with no space,
                    // unlike the weights that PrintAccuracy formats.
                    print_str = print_str.Substring(0, keyPosition - 1) + keyname + print_str.Substring(keyPosition - 1 + 6);
                    keyPosition += (keyname == null ? -1 : keyname.Length - 1); ;
                }
                sb.AppendLine(print_str);
            }

            if (PrintCom == "Y")
            {
                Print(sb.ToString());
            }
            else
            {
                Print888T(sb.ToString());
            }
        }

        /// <summary>
        /// Prints a receipt at once, on the calling thread.
        /// </summary>
        public void ProcessPrintData(AVSInfo info, bool replace)
        {
            // An internal record prints only the barcode ticket for var_order. Every other record
            // fills the EM5820.txt template.
            if (info.flag_internal)
            {
                EM5820_Barcode_Print(info.var_order);
            }
            else
            {
                // Loading the receipt template clears the .prn cache, so the next label of another
                // kind rereads its files.
                if (LoadEM5820File("EM5820.txt") == 0) return;
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < g_PrintArray.Count; i++)
                {
                    string print_str = g_PrintArray[i];

                    string keyname;
                    int keyPosition = 0;
                    while ((keyname = GetPrintKey(print_str, ref keyPosition)) != "")
                    {
                        // Receipt values are inserted as stored, with the unit appended directly
                        // and no PrintAccuracy rounding.
                        if (keyname == "c_code")
                            keyname = info.var_license;
                        else if (keyname == "w_date")
                            keyname = info.date_weight;
                        else if (keyname == "d_weig")
                            keyname = info.dec_weight + info.id_unit;
                        else if (keyname == "o_info")
                            keyname = info.var_order;
                        else if (keyname == "d_gros")
                            keyname = info.dec_gross + info.id_unit;
                        else if (keyname == "d_tare")
                            keyname = info.dec_tare + info.id_unit;
                        else
                            keyname = " ";
                        print_str = print_str.Substring(0, keyPosition - 1) + keyname + print_str.Substring(keyPosition - 1 + 6);
                        keyPosition += (keyname == null ? -1 : keyname.Length - 1); ;
                    }
                    sb.AppendLine(print_str);
                }

                // Receipts follow PrintCom like labels do. Only the internal barcode ticket always
                // goes to the spooler.
                if (PrintCom == "Y")
                {
                    Print(sb.ToString());
                }
                else
                {
                    Print888T(sb.ToString());
                }
            }
        }

        /// <summary>
        /// Builds a stock label on the calling thread, and only the reprint and off-package marks
        /// depend on the arguments. m_expr and c_date print "/" for an empty value. p_time and
        /// m_date parse Weight_Time and Produce_Time with no such check, so an empty or unreadable
        /// value throws and no label is sent.
        /// </summary>
        public void ProcessPrintData(MaterialInventory info, bool replace, bool offPack = false)
        {
            string strMark = "物料";
            MaterialInfo mi = null;

            // The type lookup runs first even for pre-weighed stock. If it finds nothing, the
            // method returns before the pre-weighing template is tried.
            if (LoadPrintFile(typeof(MaterialInventory).Name) == 0) return;
            // The MaterialInventory template is looked up first and replaced for pre-weighed
            // stock. If OUTPUT_S_PRE.PRN is missing, the lookup falls back to OUTPUT.PRN. The
            // method returns only when that is missing too.
            if (info.BInfo5 == "预称量")
            {
                if (LoadPrintFile(g_StorePrePrintFile) == 0)
                {
                    return;
                }
            }

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < g_PrintArray.Count; i++)
            {
                string print_str = g_PrintArray[i];

                string keyname;
                int keyPosition = 0;
                while ((keyname = GetPrintKey(print_str, ref keyPosition)) != "")
                {
                    if (keyname == "T_LABL")
                        keyname = strMark + "存储卡";
                    else if (keyname == "S_MODE")
                    {
                        // IO_Flag 0, 1 and 2 pick the three mode captions, and any other value
                        // prints nothing.
                        if (info.IO_Flag == "0")
                            keyname = "入库";
                        else if (info.IO_Flag == "1")
                            keyname = "出库";
                        else if (info.IO_Flag == "2")
                            keyname = "盘库";
                        else
                            keyname = "";
                    }
                    else if (keyname == "T_MARK" && replace)
                    {
                        // Reprint is tested before the off-package mark. A reprinted off-package
                        // label shows only the reprint mark.
                        if (reprint == "Y")
                        {
                            keyname = "reprint";
                        }
                        else
                        {
                            keyname = "补打";
                        }
                    }
                    else if (keyname == "T_MARK" && offPack)
                        keyname = "脱包";
                    else if (keyname == "r_user" && replace)
                        keyname = "";
                    else if (keyname == "R_USER" && replace)
                        keyname = "补打人员:";
                    else if (keyname == "r_date" && replace)
                        keyname = DateTime.Now.ToString();
                    else if (keyname == "R_DATE" && replace)
                        keyname = "补打时间:";
                    else if (keyname == "m_code")
                        keyname = info.Material_Code;
                    else if (keyname == "M_CODE")
                        keyname = strMark + "编码:";
                    else if (keyname == "m_name")
                        keyname = info.Material_Name;
                    else if (keyname == "M_NAME")
                        keyname = strMark + "名称:";
                    else if (keyname == "m_bach")
                        keyname = info.Material_Batch;
                    else if (keyname == "M_BACH")
                        keyname = "批次号:";
                    else if (keyname == "m_expr")
                        keyname = string.IsNullOrEmpty(info.Expire) ? "/" : DateTime.Parse(info.Expire).ToString("yyyy-MM-dd");
                    else if (keyname == "M_EXPR")
                        keyname = "有效期:";
                    else if (keyname == "e_days")
                    {
                        try
                        {
                            // Shelf life is counted from Produce_Time. If that is empty or before
                            // the year 2000, Weight_Time is used instead. Any parse failure prints
                            // an empty value.
                            string ptm = !string.IsNullOrEmpty(info.Produce_Time) ?
                                (DateTime.Parse(info.Produce_Time).Year < 2000 ? info.Weight_Time : info.Produce_Time) : info.Weight_Time;

                            string expire = info.Expire;
                            // An eight-digit Expire with no dashes is read as yyyyMMdd and
                            // rewritten as yyyy-MM-dd so that DateTime.Parse accepts it.
                            if (expire.Length == 8 && expire.IndexOf("-") < 0)
                                expire = expire.Substring(0, 4) + "-" + expire.Substring(4, 2) + "-" + expire.Substring(6);

                            // Whole days only: the text before the decimal point of TotalDays is
                            // kept, so 365.5 days prints "365天".
                            keyname = (DateTime.Parse(expire) - DateTime.Parse(ptm)).TotalDays.ToString().Split('.')[0] + "天";
                        }
                        catch
                        {
                            keyname = "";
                        }

                    }
                    else if (keyname == "E_DAYS")
                        keyname = "有效天数:";
                    else if (keyname == "m_info")
                        keyname = info.Supplier_Name;
                    else if (keyname == "W_TARE")
                    {
                        // A Tag_Flag of "1" picks the first caption of each weight pair, and any
                        // other value the second. The printed values are the same either way.
                        if (info.Tag_Flag == "1")
                            keyname = "理论皮重:";
                        else
                            keyname = "实际皮重:";
                    }
                    else if (keyname == "w_tare")
                    {
                        // The minus is removed from info itself, not just from the printed copy,
                        // so later keys and the caller see the unsigned value. An empty
                        // Tare_Weight makes [0] throw and aborts the label.
                        if (info.Tare_Weight[0] == '-')
                            info.Tare_Weight = info.Tare_Weight.Substring(1);
                        // Scale_Code picks the decimals, and act_unit covers unit code 4.
                        keyname = PrintAccuracy(info.Tare_Weight, info.Scale_Code, info.MUnit, info.act_unit);
                    }
                    else if (keyname == "W_GROS")
                    {
                        if (info.Tag_Flag == "1")
                            keyname = "理论毛重:";
                        else
                            keyname = "实际毛重:";
                    }
                    else if (keyname == "w_gros")
                    {
                        if (info.Gross_Weight[0] == '-')
                            info.Gross_Weight = info.Gross_Weight.Substring(1);
                        keyname = PrintAccuracy(info.Gross_Weight, info.Scale_Code, info.MUnit, info.act_unit);
                    }
                    else if (keyname == "W_DATA")
                    {
                        if (info.Tag_Flag == "1")
                            keyname = "理论净重:";
                        else
                            keyname = "实际净重:";
                    }
                    else if (keyname == "w_data")
                    {
                        if (info.Net_Weight[0] == '-')
                            info.Net_Weight = info.Net_Weight.Substring(1);
                        keyname = PrintAccuracy(info.Net_Weight, info.Scale_Code, info.MUnit, info.act_unit);
                    }
                    else if (keyname == "w_scal")
                        keyname = GetScaleName(info.Scale_Code);
                    else if (keyname == "o_user")
                        keyname = info.W_User;
                    else if (keyname == "O_USER")
                        keyname = "称量人:";
                    else if (keyname == "c_user")
                        keyname = info.C_User;
                    else if (keyname == "C_USER")
                        keyname = "复核人:";
                    else if (keyname == "p_time")
                        keyname = DateTime.Parse(info.Weight_Time).ToString("yyyyMMdd");
                    else if (keyname == "p_date")
                        keyname = info.Weight_Time;
                    else if (keyname == "P_DATE")
                        keyname = "时间日期:";
                    else if (keyname == "S_LOCA")
                        keyname = "库位:";
                    else if (keyname == "s_loca")
                        keyname = info.Store_Area;
                    else if (keyname == "S_BILL")
                        keyname = "入库单号:";
                    else if (keyname == "s_bill")
                        keyname = info.var_bill;
                    else if (keyname == "D_BILL")
                        keyname = "入库时间:";
                    else if (keyname == "d_bill")
                        keyname = info.date_bill;
                    else if (keyname == "T_CODE")
                        keyname = "生产商:";
                    else if (keyname == "t_code")
                        keyname = info.Supplier_Code;
                    else if (keyname == "T_NAME")
                        keyname = "生产商:";
                    else if (keyname == "t_name")
                        keyname = info.Supplier_Name;
                    else if (keyname == "S_CODE")
                        keyname = "供应商编码:";
                    else if (keyname == "s_code")
                        keyname = info.id_supp;
                    else if (keyname == "S_NAME")
                        keyname = "供应商:";
                    else if (keyname == "s_name")
                        keyname = info.var_supp;
                    else if (keyname == "1_INFO")
                        keyname = "敏感等级:";
                    else if (keyname == "1_info" && mi != null)
                        keyname = mi.MInfo1;
                    else if (keyname == "2_INFO")
                        keyname = "存储条件:";
                    else if (keyname == "2_info")
                        keyname = info.var_store;
                    else if (keyname == "W_CATA")
                        keyname = "货号:";
                    else if (keyname == "w_cata")
                        keyname = info.BInfo2;
                    else if (keyname == "3_INFO")
                        keyname = "注意事项:";
                    else if (keyname == "3_info" && mi != null)
                        keyname = mi.MInfo3;
                    else if (keyname == "4_info" && mi != null)
                        keyname = mi.MInfo4;
                    else if (keyname == "5_info" && mi != null)
                        keyname = mi.MInfo5;
                    else if (keyname == "P_BATC")
                        keyname = "厂家批次:";
                    else if (keyname == "p_batc")
                        keyname = info.BInfo1;
                    else if (keyname == "a_info")
                        keyname = info.BInfo1;
                    else if (keyname == "b_info")
                        keyname = info.BInfo2;
                    else if (keyname == "c_info")
                        keyname = info.BInfo3;
                    else if (keyname == "d_info")
                        keyname = info.BInfo4;
                    else if (keyname == "e_info")
                        keyname = info.BInfo5;
                    else if (keyname == "m_date")
                        keyname = DateTime.Parse(info.Produce_Time).ToString("yyyy-MM-dd");
                    else if (keyname == "M_DATE")
                        keyname = "生产日期:";
                    else if (keyname == "c_date")
                        keyname = string.IsNullOrEmpty(info.Check_Time) ? "/" : DateTime.Parse(info.Check_Time).ToString("yyyy-MM-dd");
                    else if (keyname == "C_DATE")
                        keyname = "复验期:";
                    else if (keyname == "m_pack")
                        keyname = info.BagCount;
                    else if (keyname == "M_PACK")
                        keyname = "数量:";
                    else if (keyname == "p_outp")
                    {
                        // Qty is formatted with the g_PrintAccuracy2 decimals, and BagType is
                        // printed as its unit.
                        keyname = PrintAccuracy2(info.Qty, info.BagType);
                    }
                    else if (keyname == "B_CODE")
                    {
                        keyname = "";
                        // Each letter of g_BarcodeType adds one field in order, and any other
                        // character is copied as is. Example: "C-B" gives position name, "-",
                        // batch. T, G and N read the stored weight strings. These lack a leading
                        // minus only if the matching w_ key came earlier in the template, because
                        // that key strips the minus in place.
                        foreach (char c in InitCommonVars.g_BarcodeType.ToCharArray())
                        {
                            if (c == 'C')
                                keyname += info.Position_Name;
                            else if (c == 'B')
                                keyname += info.Material_Batch;
                            else if (c == 'E')
                                keyname += info.Expire;
                            else if (c == 'S')
                                keyname += info.Material_Serial;
                            else if (c == 'T')
                                keyname += info.Tare_Weight;
                            else if (c == 'G')
                                keyname += info.Gross_Weight;
                            else if (c == 'N')
                                keyname += info.Net_Weight;
                            else
                                keyname += c.ToString();
                        }
                    }
                    else if (keyname == "C_CODE")
                        keyname = info.Container_Code;
                    else
                        keyname = " ";
                    print_str = print_str.Substring(0, keyPosition - 1) + keyname + print_str.Substring(keyPosition - 1 + 6);
                    keyPosition += (keyname == null ? -1 : keyname.Length - 1); ;
                }
                sb.AppendLine(print_str);
            }

            if (PrintCom == "Y")
            {
                Print(sb.ToString());
            }
            else
            {
                Print888T(sb.ToString());
            }
        }

        /// <summary>
        /// Product variant of the stock label. It differs in its template and in a few keys: m_expr
        /// parses Expire with no empty check, m_date and c_date print the stored text, and w_pack
        /// formats Box_Weight with scale 1. Its weights use the three-argument PrintAccuracy, so
        /// unit code 4 is not expanded, and s_code and s_name read the supplier fields.
        /// </summary>
        public void ProcessPrintData_product(MaterialInventory info, bool replace)
        {
            string strMark = "物料";
            MaterialInfo mi = null;
            // Product labels always use OUTPUT_PROD.PRN. If it is missing, the lookup falls back
            // to OUTPUT.PRN.
            if (LoadPrintFile(g_PrintFile_PROD) == 0) return;

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < g_PrintArray.Count; i++)
            {
                string print_str = g_PrintArray[i];

                string keyname;
                int keyPosition = 0;
                while ((keyname = GetPrintKey(print_str, ref keyPosition)) != "")
                {
                    if (keyname == "T_LABL")
                        keyname = strMark + "存储卡";
                    else if (keyname == "S_MODE")
                    {
                        if (info.IO_Flag == "0")
                            keyname = "入库";
                        else if (info.IO_Flag == "1")
                            keyname = "出库";
                        else if (info.IO_Flag == "2")
                            keyname = "盘库";
                        else
                            keyname = "";
                    }
                    else if (keyname == "T_MARK" && replace)
                    {
                        if (reprint == "Y")
                        {
                            keyname = "reprint";
                        }
                        else
                        {
                            keyname = "补打";
                        }
                    }
                    else if (keyname == "r_user" && replace)
                        keyname = "";
                    else if (keyname == "R_USER" && replace)
                        keyname = "补打人员:";
                    else if (keyname == "r_date" && replace)
                        keyname = DateTime.Now.ToString();
                    else if (keyname == "R_DATE" && replace)
                        keyname = "补打时间:";
                    else if (keyname == "m_code")
                        keyname = info.Material_Code;
                    else if (keyname == "M_CODE")
                        keyname = strMark + "编码:";
                    else if (keyname == "m_name")
                        keyname = info.Material_Name;
                    else if (keyname == "M_NAME")
                        keyname = strMark + "名称:";
                    else if (keyname == "m_bach")
                        keyname = info.Material_Batch;
                    else if (keyname == "M_BACH")
                        keyname = "批次号:";
                    else if (keyname == "m_expr")
                        keyname = DateTime.Parse(info.Expire).ToString("yyyy-MM-dd");
                    else if (keyname == "M_EXPR")
                        keyname = "有效期:";
                    else if (keyname == "e_days")
                    {
                        try
                        {
                            string ptm = !string.IsNullOrEmpty(info.Produce_Time) ?
                                (DateTime.Parse(info.Produce_Time).Year < 2000 ? info.Weight_Time : info.Produce_Time) : info.Weight_Time;

                            string expire = info.Expire;
                            if (expire.Length == 8 && expire.IndexOf("-") < 0)
                                expire = expire.Substring(0, 4) + "-" + expire.Substring(4, 2) + "-" + expire.Substring(6);

                            keyname = (DateTime.Parse(expire) - DateTime.Parse(ptm)).TotalDays.ToString().Split('.')[0] + "天";
                        }
                        catch
                        {
                            keyname = "";
                        }

                    }
                    else if (keyname == "E_DAYS")
                        keyname = "有效天数:";
                    else if (keyname == "m_info")
                        keyname = info.Supplier_Name;
                    else if (keyname == "W_TARE")
                    {
                        if (info.Tag_Flag == "1")
                            keyname = "理论皮重:";
                        else
                            keyname = "实际皮重:";
                    }
                    else if (keyname == "w_tare")
                    {
                        if (info.Tare_Weight[0] == '-')
                            info.Tare_Weight = info.Tare_Weight.Substring(1);
                        keyname = PrintAccuracy(info.Tare_Weight, info.Scale_Code, info.MUnit);
                    }
                    else if (keyname == "W_GROS")
                    {
                        if (info.Tag_Flag == "1")
                            keyname = "理论毛重:";
                        else
                            keyname = "实际毛重:";
                    }
                    else if (keyname == "w_gros")
                    {
                        if (info.Gross_Weight[0] == '-')
                            info.Gross_Weight = info.Gross_Weight.Substring(1);
                        keyname = PrintAccuracy(info.Gross_Weight, info.Scale_Code, info.MUnit);
                    }
                    else if (keyname == "W_DATA")
                    {
                        if (info.Tag_Flag == "1")
                            keyname = "理论净重:";
                        else
                            keyname = "实际净重:";
                    }
                    else if (keyname == "w_data")
                    {
                        if (info.Net_Weight[0] == '-')
                            info.Net_Weight = info.Net_Weight.Substring(1);
                        keyname = PrintAccuracy(info.Net_Weight, info.Scale_Code, info.MUnit);
                    }
                    else if (keyname == "w_pack")
                        keyname = PrintAccuracy(info.Box_Weight, info.MUnit);
                    else if (keyname == "w_scal")
                        keyname = GetScaleName(info.Scale_Code);
                    else if (keyname == "o_user")
                        keyname = info.W_User;
                    else if (keyname == "O_USER")
                        keyname = "称量人:";
                    else if (keyname == "c_user")
                        keyname = info.C_User;
                    else if (keyname == "C_USER")
                        keyname = "复核人:";
                    else if (keyname == "p_time")
                        keyname = DateTime.Parse(info.Weight_Time).ToString("yyyyMMdd");
                    else if (keyname == "p_date")
                        keyname = info.Weight_Time;
                    else if (keyname == "P_DATE")
                        keyname = "时间日期:";
                    else if (keyname == "S_LOCA")
                        keyname = "库位:";
                    else if (keyname == "s_loca")
                        keyname = info.Store_Area;
                    else if (keyname == "S_CODE")
                        keyname = "供应商编码:";
                    else if (keyname == "s_code")
                        keyname = info.Supplier_Code;
                    else if (keyname == "S_NAME")
                        keyname = "供应商:";
                    else if (keyname == "s_name")
                        keyname = info.Supplier_Name;
                    else if (keyname == "1_INFO")
                        keyname = "敏感等级:";
                    else if (keyname == "1_info" && mi != null)
                        keyname = mi.MInfo1;
                    else if (keyname == "2_INFO")
                        keyname = "存储条件:";
                    else if (keyname == "2_info" && mi != null)
                        keyname = info.BInfo4;
                    else if (keyname == "W_CATA")
                        keyname = "货号:";
                    else if (keyname == "w_cata")
                        keyname = info.BInfo2;
                    else if (keyname == "3_INFO")
                        keyname = "注意事项:";
                    else if (keyname == "3_info" && mi != null)
                        keyname = mi.MInfo3;
                    else if (keyname == "4_info" && mi != null)
                        keyname = mi.MInfo4;
                    else if (keyname == "5_info" && mi != null)
                        keyname = mi.MInfo5;
                    else if (keyname == "P_BATCH")
                        keyname = "厂家批次:";
                    else if (keyname == "p_batch")
                        keyname = info.BInfo1;
                    else if (keyname == "a_info")
                        keyname = info.BInfo1;
                    else if (keyname == "b_info")
                        keyname = info.BInfo2;
                    else if (keyname == "c_info")
                        keyname = info.BInfo3;
                    else if (keyname == "d_info")
                        keyname = info.BInfo4;
                    else if (keyname == "e_info")
                        keyname = info.BInfo5;
                    else if (keyname == "m_date")
                        keyname = info.Produce_Time;
                    else if (keyname == "M_DATE")
                        keyname = "生产日期:";
                    else if (keyname == "c_date")
                        keyname = info.Check_Time;
                    else if (keyname == "C_DATE")
                        keyname = "复检日期:";
                    else if (keyname == "m_pack")
                        keyname = info.BagCount;
                    else if (keyname == "M_PACK")
                        keyname = "数量:";
                    else if (keyname == "p_outp")
                    {
                        // Qty is formatted the same way as on the stock label.
                        keyname = PrintAccuracy2(info.Qty, info.BagType);
                    }
                    else if (keyname == "B_CODE")
                    {
                        keyname = "";
                        foreach (char c in InitCommonVars.g_BarcodeType.ToCharArray())
                        {
                            if (c == 'C')
                                keyname += info.Position_Name;
                            else if (c == 'B')
                                keyname += info.Material_Batch;
                            else if (c == 'E')
                                keyname += info.Expire;
                            else if (c == 'S')
                                keyname += info.Material_Serial;
                            else if (c == 'T')
                                keyname += info.Tare_Weight;
                            else if (c == 'G')
                                keyname += info.Gross_Weight;
                            else if (c == 'N')
                                keyname += info.Net_Weight;
                            else
                                keyname += c.ToString();
                        }
                    }
                    else if (keyname == "C_CODE")
                        keyname = info.Container_Code;
                    else
                        keyname = " ";
                    print_str = print_str.Substring(0, keyPosition - 1) + keyname + print_str.Substring(keyPosition - 1 + 6);
                    keyPosition += (keyname == null ? -1 : keyname.Length - 1); ;
                }
                sb.AppendLine(print_str);
            }

            if (PrintCom == "Y")
            {
                Print(sb.ToString());
            }
            else
            {
                Print888T(sb.ToString());
            }
        }

        /// <summary>
        /// Resends the last saved weighing label through whichever channel is configured now.
        /// ReadLine drops the stored line breaks and AppendLine adds Environment.NewLine back, so
        /// the text matches what was saved, including the extra break from WriteLine.
        /// </summary>
        public void ProcessBakPrintFile()
        {
            StringBuilder sb = new StringBuilder();
            // This resends the saved text as it is. A missing file sends nothing.
            if (File.Exists(InitCommonVars.MfsDirectory + g_PrintBakFile))
            {
                // GB2312 matches the encoding SaveBakPrintFile writes with.
                using (StreamReader sr = new StreamReader(InitCommonVars.MfsDirectory + g_PrintBakFile, System.Text.Encoding.GetEncoding("gb2312")))
                {
                    String line = "";
                    while ((line = sr.ReadLine()) != null)
                        sb.AppendLine(line);
                }
                if (PrintCom == "Y")
                {
                    Print(sb.ToString());
                }
                else
                {
                    Print888T(sb.ToString());
                }
            }
        }

        /// <summary>
        /// The save follows the send, so a failure here, such as a missing MfsDirectory, throws
        /// after the label has already gone out.
        /// </summary>
        void SaveBakPrintFile(string str)
        {
            // The file is overwritten, and WriteLine adds one more line break after the text.
            StreamWriter sw = new StreamWriter(InitCommonVars.MfsDirectory + g_PrintBakFile, false, System.Text.Encoding.GetEncoding("gb2312"));
            sw.WriteLine(str);
            sw.Close();
        }

        public string String2Unicode(string source)
        {

            byte[] bytes = System.Text.Encoding.Unicode.GetBytes(source);
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < bytes.Length; i += 2)
            {
                sb.AppendFormat("\\u{0}{1}", bytes[i + 1].ToString("x").PadLeft(2, '0'),
                        bytes[i].ToString("x").PadLeft(2, '0'));
            }

            return sb.ToString();
        }

        /// <summary>
        /// 根据指定精度打印数据ZAE
        /// </summary>
        /// <param name="in_str">数据</param>
        /// <param name="unit_str">单位</param>
        /// <returns></returns>
        string PrintAccuracy(string in_str, string unit_str)
        {
            // Without a scale code, the precision comes from the configuration for scale 1.
            return PrintAccuracy(in_str, "Scale1", unit_str);
        }
        /// <summary>
        /// Formats a weight for a label as the number, a space and the unit text. The unit code
        /// becomes text, and the decimals come from the scale configuration. Unlike the
        /// three-argument overload, this one logs a failure.
        /// </summary>
        string PrintAccuracy(string in_str, string scale, string unit_str, string act_unit)
        {
            string s = "";
            try
            {
                // Unit codes: 0 g, 1 kg, 2 ml, 3 L, and 4 uses the act_unit text. Any other value
                // is printed as given.
                if (unit_str == "0")
                    unit_str = "g";
                else if (unit_str == "1")
                    unit_str = "kg";
                else if (unit_str == "2")
                    unit_str = "ml";
                else if (unit_str == "3")
                    unit_str = "L";
                else if (unit_str == "4")
                    unit_str = act_unit;

                if (!String.IsNullOrEmpty(scale))
                    scale = scale.Replace("Scale", "");
                else
                    scale = "1";
                // A scale code such as "Scale3" selects the g_scaleConfig entry with allNo 3, and
                // an empty code means scale 1. That entry's digital sets the decimals. If no entry
                // exists, the first character of g_PrintAccuracy is used, and digits outside 0 to
                // 7 fall back to 2. Example: "12.3456" with digital "2" and unit "1" gives "12.35
                // kg". Any parse failure returns an empty string, so the label shows nothing for
                // the field.
                scales sdev = InitCommonVars.g_scaleConfig.Where(m => m.allNo == int.Parse(scale)).FirstOrDefault();
                // double.Parse uses the current culture, so stored weights must use its decimal
                // separator.
                double ds = double.Parse(in_str);
                // An empty g_PrintAccuracy throws here, and the field then prints empty.
                string digital = InitCommonVars.g_PrintAccuracy[0].ToString();
                if (sdev != null)
                    digital = sdev.digital;

                // Example: digital "0", in_str "7.8" and unit "0" give "8 g".
                if (digital == "0")
                    s = string.Format("{0:F0} {1}", ds, unit_str);
                else if (digital == "1")
                    s = string.Format("{0:F1} {1}", ds, unit_str);
                else if (digital == "2")
                    s = string.Format("{0:F2} {1}", ds, unit_str);
                else if (digital == "3")
                    s = string.Format("{0:F3} {1}", ds, unit_str);
                else if (digital == "4")
                    s = string.Format("{0:F4} {1}", ds, unit_str);
                else if (digital == "5")
                    s = string.Format("{0:F5} {1}", ds, unit_str);
                else if (digital == "6")
                    s = string.Format("{0:F6} {1}", ds, unit_str);
                else if (digital == "7")
                    s = string.Format("{0:F7} {1}", ds, unit_str);
                else
                    s = string.Format("{0:F2} {1}", ds, unit_str);
            }
            catch (Exception ex)
            {
                Log.WriteLog("PrintAccuracy.failed", ex.ToString());
            }

            return s;
        }
        /// <summary>
        /// Same as the four-argument overload, except that code 4 is not mapped and a failure is
        /// dropped without a log entry.
        /// </summary>
        string PrintAccuracy(string in_str, string scale, string unit_str)
        {
            string s = "";
            try
            {
                // This overload has no code 4. A unit "4" prints the digit "4" after the number.
                if (unit_str == "0")
                    unit_str = "g";
                else if (unit_str == "1")
                    unit_str = "kg";
                else if (unit_str == "2")
                    unit_str = "ml";
                else if (unit_str == "3")
                    unit_str = "L";

                if (!String.IsNullOrEmpty(scale))
                    scale = scale.Replace("Scale", "");
                else
                    scale = "1";
                // int.Parse of what remains after removing "Scale" throws for a code such as
                // "ScaleA", and the field then prints empty.
                scales sdev = InitCommonVars.g_scaleConfig.Where(m => m.allNo == int.Parse(scale)).FirstOrDefault();
                double ds = double.Parse(in_str);
                string digital = InitCommonVars.g_PrintAccuracy[0].ToString();
                if (sdev != null)
                    digital = sdev.digital;

                if (digital == "0")
                    s = string.Format("{0:F0} {1}", ds, unit_str);
                else if (digital == "1")
                    s = string.Format("{0:F1} {1}", ds, unit_str);
                else if (digital == "2")
                    s = string.Format("{0:F2} {1}", ds, unit_str);
                else if (digital == "3")
                    s = string.Format("{0:F3} {1}", ds, unit_str);
                else if (digital == "4")
                    s = string.Format("{0:F4} {1}", ds, unit_str);
                else if (digital == "5")
                    s = string.Format("{0:F5} {1}", ds, unit_str);
                else if (digital == "6")
                    s = string.Format("{0:F6} {1}", ds, unit_str);
                else if (digital == "7")
                    s = string.Format("{0:F7} {1}", ds, unit_str);
                else
                    s = string.Format("{0:F2} {1}", ds, unit_str);
            }
            catch
            {
            }

            return s;
        }

        /// <summary>
        /// 按辅料重量精度显示，目前仅供印度使用
        /// </summary>
        /// <param name="in_str"></param>
        /// <param name="unit_str"></param>
        /// <returns></returns>
        string PrintAccuracy2(string in_str, string unit_str)
        {
            string s = "";
            try
            {
                double ds = double.Parse(in_str);
                // Only the first character of g_PrintAccuracy2 is used, for decimals 0 to 7, and
                // any other value gives 2. The unit text is printed as passed. Example: "3.14159"
                // with "3" gives "3.142" followed by the unit. An empty setting or a non-number
                // returns "".
                if (InitCommonVars.g_PrintAccuracy2[0] == '0')
                    s = string.Format("{0:F0} {1}", ds, unit_str);
                else if (InitCommonVars.g_PrintAccuracy2[0] == '1')
                    s = string.Format("{0:F1} {1}", ds, unit_str);
                else if (InitCommonVars.g_PrintAccuracy2[0] == '2')
                    s = string.Format("{0:F2} {1}", ds, unit_str);
                else if (InitCommonVars.g_PrintAccuracy2[0] == '3')
                    s = string.Format("{0:F3} {1}", ds, unit_str);
                else if (InitCommonVars.g_PrintAccuracy2[0] == '4')
                    s = string.Format("{0:F4} {1}", ds, unit_str);
                else if (InitCommonVars.g_PrintAccuracy2[0] == '5')
                    s = string.Format("{0:F5} {1}", ds, unit_str);
                else if (InitCommonVars.g_PrintAccuracy2[0] == '6')
                    s = string.Format("{0:F6} {1}", ds, unit_str);
                else if (InitCommonVars.g_PrintAccuracy2[0] == '7')
                    s = string.Format("{0:F7} {1}", ds, unit_str);
                else
                    s = string.Format("{0:F2} {1}", ds, unit_str);
            }
            catch
            {
            }

            return s;
        }

        string GetScaleName(string Scale_Code)
        {
            return "";
        }

        /// <summary>
        /// 获取打印关键字
        /// </summary>
        /// <param name="line"></param>
        /// <param name="position"></param>
        /// <returns></returns>
        string GetPrintKey(string line, ref int position)
        {
            // A key is the six characters that start one place before an underscore, so it always
            // has the form x_xxxx. An underscore counts only if at least one character comes
            // before it and four come after it. For example, in "^FDm_code^FS" the underscore is
            // at index 4 and the method returns "m_code". Position is left on the underscore, and
            // callers rely on that: the key itself starts at position - 1. Any other underscore
            // that meets these bounds is also taken as a key, and if no branch knows it, the
            // caller replaces it with a single space.
            for (; position < line.Length; position++)
                if (line[position] == '_' && position > 0 && position < line.Length - 4)
                    return line.Substring(position - 1, 6);
            // Returning "" ends the caller's loop, with position left at the line length.
            return "";
        }
    }
}
