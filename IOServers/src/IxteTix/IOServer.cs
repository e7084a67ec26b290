/*
 * Runs as a lazily created singleton that reads config.xml once, opens one scale terminal per
 * valid scales entry, and then answers text commands through dealMsg. getCfg fills the scale, port
 * and printer lists before the constructor builds _terminals, so each terminal's array index
 * equals its config group minus one, which dealCmd and dealLamp rely on. Commands are
 * semicolon-separated, and dealMsg picks a handler by prefix. Most handlers reply with a ret;ok or
 * ret;error status, then "|", the original command and ";". The lamp, PLC, battery and line
 * helpers are created on first need, and dealPlc keeps two flags across calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using System.Linq;
using IOServers.Scaletools;
using System.Reflection;
using System.IO;
using IOServers;
using log4net;
using WelveTo.print;
using IxteTix.utils;
using IOServers.utils;
using WelveTo.utils;
using WelveTo.Scaletools;
using IxteTix.Scaletools;
using Newtonsoft.Json;
namespace IxteTix
{
    //
    //作为IO的服务器，主要用来启动配置文件，打开设备，并创建设备解析句柄
    //
    public sealed class IOServer
    {
        /// <summary>
        /// Single shared instance, built by the Instance getter while syncRoot is held.
        /// </summary>
        private static IOServer instance = null;
        private static readonly object syncRoot = new object();
		
		/// <summary>
		/// One terminal per valid scales entry, in config order; slot i serves group i+1 and stays
		/// null when the type is not recognised.
		/// </summary>
		public ScalesInf[] _terminals = null;
		
		//所有称台的列表
        private List<scales> _allScales = new List<scales>();
		
		//打开端口的列表
        private List<configs> _configs = new List<configs>();
		
		//是否与板灯共口
        private bool _shareCom = false;
		
		//板灯端口
        private string lampComNo = "";
		
		//单独使用的板灯句柄
        Lamps _lamp = null;

        //线体定位串口服务
        LineTcp lineTcp = null;

        //plc单独使用的句柄
        PlcUtils _plc = null;
        //电池检测单独使用的句柄
        BatteryUtils _battery = null;

        /// <summary>
        /// Shared by every terminal of type test; created on the first such config and reused for
        /// the rest.
        /// </summary>
        public Frm_main _frm_test=null;

        //打印机的列表
        private List<prtcfg> _prtcfgs = new List<prtcfg>();
        /// <summary>
        /// Set when a type-2 PLC task arrives with location N/A and next location f, which the log
        /// describes as the first material having no location; cleared by the next located type-2
        /// task or by end.
        /// </summary>
        private bool firstIsNa = false;
        /// <summary>
        /// True while consecutive type-2 tasks have location N/A, so only the first task of such a
        /// run is sent to the PLC, as type1.
        /// </summary>
        private bool lastIsNa = false;
        private IOServer()
        {

            StringBuilder sb = new StringBuilder();
            // CodeBase is a file URI, so after GetDirectoryName the combined path reads like
            // file:\C:\dir\log4net.Config, and Substring(6) removes the six characters file:\ to
            // leave C:\dir\log4net.Config.
            string path = Assembly.GetExecutingAssembly().GetName().CodeBase;
            path = Path.GetDirectoryName(path);
            sb.Append(Path.Combine(path, "log4net.Config"));
            path = sb.ToString().Substring(6);
            // log4net is configured only when that file exists next to the assembly.
            if (File.Exists(path))
            {
                log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo(path));
            }

            // getCfg must run first because it fills _configs and sets _shareCom, which the lamp
            // choice and the terminal array below depend on.
            getCfg();


            // A separate lamp driver is needed only when no scale uses the lamp's port; otherwise
            // lamp commands go through that scale's terminal.
            if (!_shareCom)
            {
                _lamp = new Lamps();
            }

            _plc = null;

            
            // Sized from the valid configs; i advances for every config, including unrecognised
            // types, so slots stay aligned with group numbers.
            _terminals = new ScalesInf[_configs.Count];
            int i = 0;
			
			//依次打开称台
            foreach (var cfg in _configs)
            {
                // Type matching ignores case, so SICS and sics both select ScalesSics. yubo,
                // ohauspr, tt11b and yubo833 get cfg only through their constructor, sbc and xbpi
                // through both constructor and init, and the rest only through init.
                if (cfg.type.ToLower() == "sics")
                {
                    _terminals[i] = new ScalesSics();
                    _terminals[i].init(cfg);
                }
                else if (cfg.type.ToLower() == "sics_ohaus")
                {
                    _terminals[i] = new ScalesSics_ohaus();
                    _terminals[i].init(cfg);
                }
                else if (cfg.type.ToLower() == "ormt")
                {
                    _terminals[i] = new ScalesORMT();
                    _terminals[i].init(cfg);
                }
                else if (cfg.type.ToLower() == "880a")
                {
                    _terminals[i] = new Scales880A();
                    _terminals[i].init(cfg);
                }
                else if (cfg.type.ToLower() == "st550")
                {
                    _terminals[i] = new ScalesST550();
                    _terminals[i].init(cfg);
                }
                else if (cfg.type.ToLower() == "st550s")
                {
                    _terminals[i] = new ScalesST550s();
                    _terminals[i].init(cfg);
                }
                else if (cfg.type.ToLower() == "yubo")
                {
                    _terminals[i] = new ScalesYUBO( cfg);
                }
                else if (cfg.type.ToLower() == "ohausrange")
                {
                    _terminals[i] = new ScalesRange2000();
                    _terminals[i].init(cfg);
                }
                else if (cfg.type.ToLower() == "range7000")
                {
                    _terminals[i] = new ScalesRange7000();
                    _terminals[i].init(cfg);
                }
                else if (cfg.type.ToLower() == "nv622")
                {
                    _terminals[i] = new ScalesNV622();
                    _terminals[i].init(cfg);
                }
                else if (cfg.type.ToLower() == "ohauspr")
                {
                    _terminals[i] = new ScalesOhausPR(cfg);
                }
                else if (cfg.type.ToLower() == "tt11b")
                {
                    _terminals[i] = new ScalesTT11B(cfg);
                }
                else if (cfg.type.ToLower() == "yubo833")
                {
                    _terminals[i] = new ScalesYUBO833(cfg);
                }
                else if (cfg.type.ToLower() == "sbc")
                {
                    _terminals[i] = new ScalesSBC(cfg);
                    _terminals[i].init(cfg);
                }
                else if (cfg.type.ToLower() == "xbpi")
                {
                    _terminals[i] = new ScalesXbpi(cfg);
                    _terminals[i].init(cfg);
                }
                else if (cfg.type.ToLower() == "belt")
                {
                    _terminals[i] = new ScalesBelt();
                    _terminals[i].init(cfg);
                }
                else if (cfg.type.ToLower() == "xk3101c1")
                {
                    _terminals[i] = new ScalesXK3101C1();
                    _terminals[i].init(cfg);
                }
				else if (cfg.type.ToLower() == "ind320l")
                {
                    _terminals[i] = new ScalesInd320L();
                    _terminals[i].init(cfg);
                }
				else if (cfg.type.ToLower() == "jk09s")
                {
                    _terminals[i] = new ScalesJK09S();
                    _terminals[i].init(cfg);
                }
				else if (cfg.type.ToLower() == "uwm")
                {
                    _terminals[i] = new ScalesUWM();
                    _terminals[i].init(cfg);
                }
                else if (cfg.type.ToLower() == "khw30")
                {
                    _terminals[i] = new ScalesKHW30();
                    _terminals[i].init(cfg);
                }
                else if (cfg.type.ToLower() == "dh224")
                {
                    _terminals[i] = new ScalesDH224();
                    _terminals[i].init(cfg);
                }
                else if (cfg.type.ToLower() == "hzyb620rtu")
                {
                    _terminals[i] = new ScalesHZYB620RTU();
                    _terminals[i].init(cfg);
                }
                else if (cfg.type.ToLower() == "tbs6cwe")
                {
                    _terminals[i] = new ScalesTBS6CWE();
                    _terminals[i].init(cfg);
                }
                else if (cfg.type.ToLower() == "ykxq")
                {
                    _terminals[i] = new ScalesYKXQ();
                    _terminals[i].init(cfg);
                }
                else if (cfg.type.ToLower() == "sxtc")
                {
                    _terminals[i] = new ScalesSXTC();
                    _terminals[i].init(cfg);
                }
                else if (cfg.type.ToLower() == "ifs")
                {
                    _terminals[i] = new ScalesIFS();
                    _terminals[i].init(cfg);
                }
				else if (cfg.type.ToLower() == "test")
                {
                    // Every test terminal shares this one form.
                    if (_frm_test == null)
                    {
                        _frm_test = new Frm_main();
                    }
                    _terminals[i] = new ScalesTest(_frm_test, cfg);
                    _terminals[i].init(cfg);
                }
                i++;
            }

            Log.WriteLog("启动完成"+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// Locks on every read and builds the server on first use, so loading the whole
        /// configuration and opening the devices happen while the first caller holds the lock. If
        /// the constructor throws, instance stays null and the next access tries again.
        /// </summary>
        public static IOServer Instance
        {
            get
            {
                lock (syncRoot)
                {
                    if (instance == null)
                        instance = new IOServer();
                }

                return instance;
            }

           
        }


        //从配置文件读取打开设备的内容
        private void getCfg()
        {
            // The relative path resolves against the current working directory, not the assembly
            // folder; a missing or malformed file throws out of the constructor.
            XElement xe = XElement.Load("config.xml");//根据文件路径装入XML文档 
            var xeLamps = from ele in xe.Elements("sigalLamp") select ele;

            //读取板灯端口和地址
            string lampServer="";
            string lampSlaveId="1";
            // Only the first sigalLamp element is read. A missing slaveid falls back to 1, but a
            // missing server throws out of getCfg.
            foreach (XElement cs in xeLamps)
            {
                lampServer = cs.Element("server").Value;
                try
                {
                    lampSlaveId = cs.Element("slaveid").Value;
                }
                catch (Exception)
                {
                    lampSlaveId = "1";
                }
                break;
            }


            //读取称台的端口地址配置
            XElement xeTerScales = XElement.Load("config.xml");//根据文件路径装入XML文档 
            var xeTerScalesSon = from ele in xeTerScales.Elements("scales") select ele;
            // serverGrp numbers the valid scales entries from 1, and scaleIds numbers every sacle
            // child across all entries from 1; the latter becomes allNo, the id used in SCALE
            // commands.
            int serverGrp = 0;
            int scaleIds = 0;
            // Any exception inside this try, such as a missing valid, type or server, a missing
            // no, or a non-numeric no, stops reading of the remaining scales and all printers and
            // is only logged; the linetcp part below still runs.
            try
            {
                foreach (XElement cs in xeTerScalesSon)//由于xml文件中sscale下的sScale是多个,所以使用foreach 
                {
                    if (cs.Attribute("valid").Value != "Y")//排除不生效的称台
                    {
                        continue;
                    }

                    configs cfg = new configs();
                    // Added before its fields are filled, so an exception further down still
                    // leaves this partly filled config in the list, and the constructor builds a
                    // terminal for it.
                    _configs.Add(cfg);

                    //保存称台类型
                    cfg.type = cs.Attribute("type").Value;
                    //组号加1
                    serverGrp++;
                    cfg.group = serverGrp;
                    //保存端口名
                    cfg.server = cs.Element("server").Value;
                    //判断板灯端口和称口是否在一个口
                    if (cfg.server == lampServer)
                    {
                        // When a scale shares the lamp's port, lamp commands are routed through
                        // that scale's terminal, which receives the lamp port and slave id through
                        // its config.
                        lampComNo = lampServer;
                        cfg.lampComNo = lampServer;
                        cfg.lampSlaveId = lampSlaveId;
                        _shareCom = true;
                    }

                    //获取401的地址
                    try
                    {
                        // slaveid may be absent, in which case the config carries null.
                        cfg.slaveId = cs.Element("slaveid").Value;
                    }
                    catch (Exception)
                    {
                        cfg.slaveId = null;
                    }

                    //获取校准的串口设置
                    try
                    {
                        // All four serial settings are read together; if any one is missing, all
                        // four end up null.
                        cfg.baudRate = cs.Element("baudRate").Value;
                        cfg.dataBits = cs.Element("dataBits").Value;
                        cfg.parity = cs.Element("parity").Value;
                        cfg.stopBits = cs.Element("stopBits").Value;
                    }
                    catch (Exception)
                    {
                        cfg.baudRate = null;
                        cfg.dataBits = null;
                        cfg.parity = null;
                        cfg.stopBits = null;
                    }

                    //读取称台的配置
                    cfg.lists = new List<scales>();
                    // Reads the sacle children of this entry, each becoming one scale in this
                    // group.
                    var sCalesLists = from ele in cs.Elements("sacle") select ele;//得到SScale下的sScale列表 
                    foreach (var scl in sCalesLists)//一次读出每个sscale子结点
                    {
                        scales s = new scales();
                        // Example: two valid entries with 2 and 3 sacle children give allNo 1 to 2
                        // in group 1 and 3 to 5 in group 2, while no keeps each scale's own
                        // attribute value.
                        scaleIds++;
                        s.allNo = scaleIds;
                        s.no = int.Parse(scl.Attribute("no").Value);
                        s.name = scl.Attribute("name").Value;
                        // Increment and Digital have no null check, so if either is missing the
                        // exception is swallowed and every attribute after it stays unassigned;
                        // the fallbacks below apply only when they are reached.
                        try
                        {
                            s.increament = scl.Attribute("Increment").Value;
                            s.digital = scl.Attribute("Digital").Value;
                            s.unit = scl.Attribute("unit") == null ? "kg" : scl.Attribute("unit").Value;
                            s.max = scl.Attribute("Max") == null ? 0 : int.Parse(scl.Attribute("Max").Value);
                            s.BaudRate = scl.Attribute("BaudRate") == null ? 9600 : int.Parse(scl.Attribute("BaudRate").Value);
                            s.DataBits = scl.Attribute("DataBits") == null ? 8 : int.Parse(scl.Attribute("DataBits").Value);
                            s.Parity = scl.Attribute("Parity") == null ? "None" : scl.Attribute("Parity").Value;
                            s.StopBits = scl.Attribute("StopBits") == null ? 1 : int.Parse(scl.Attribute("StopBits").Value);
                            s.loc = scl.Attribute("loc") == null ? "" : scl.Attribute("loc").Value;
                        }
                        catch { }

                        s.group = cfg.group;
                        _allScales.Add(s);
                        cfg.lists.Add(s);

                    }

                    // Publishes the list of all scales; it is reassigned after each entry but
                    // always refers to the same list.
                    IOServers.print.InitCommonVars.g_scaleConfig = _allScales;
                }

                //加载打印机的配置
                var xePrints = from ele in xeTerScales.Elements("prints") select ele;//得到根结点xePrints 
                var xePrintList = from ele in xePrints.Elements("print") select ele;
                int printGrp = 0;
                foreach (XElement xePrint in xePrintList)
                {
                    // Each valid printer needs the types, name, server, eqiupname and template
                    // attributes; only baudRate is optional.
                    if (xePrint.Attribute("valid").Value != "Y")//排除不生效的称台
                    {
                        continue;
                    }
                    prtcfg printcfg = new prtcfg();
                    _prtcfgs.Add(printcfg);

                    printGrp++;
                    printcfg.types = xePrint.Attribute("types").Value;
                    printcfg.name = xePrint.Attribute("name").Value;
                    printcfg.server = xePrint.Attribute("server").Value;
                    printcfg.eqiupname = xePrint.Attribute("eqiupname").Value;
                    printcfg.template = xePrint.Attribute("template").Value;

                    //获取校准的串口设置
                    try
                    {
                        printcfg.baudRate = xePrint.Attribute("baudRate").Value;
                    }
                    catch (Exception)
                    {
                        printcfg.baudRate = null;
                    }
                    // Only types com gets a print process; any other value leaves prts null, so
                    // print requests routed to that printer reply ret;error in dealPrint.
                    printcfg.prts = getprint(printcfg);

                }
                
            }
            catch (Exception ex)
            {
                Log.WriteLog("配置文件读写错误", ex);
            }


            // Runs even when the try above failed; the first valid linetcp element creates the
            // line service, and no settings are taken from it.
            var xelinetcp = from ele in xeTerScales.Elements("linetcp") select ele;
            foreach (XElement cs in xelinetcp)
            {
                if (cs.Attribute("valid").Value != "Y")//排除不生效的称台
                {
                    continue;
                }
                lineTcp = new IxteTix.utils.LineTcp();
                break;
            }


        }

        //根据xml的配置，获取打印设置
        private PrtInf getprint(prtcfg cfg)
        {
            // Matches the exact, case-sensitive types value, unlike the scale types.
            switch (cfg.types)
            {
                case "com":
                    return new IOServers.print.PrintProcess(cfg);
                default:
                    return null;
            }
        }


        //解析收到的命令
        public string dealMsg(string strMsg)
        {
            // Prefix checks are case-sensitive and run in this order; SCALE and Lamp need no
            // semicolon after them, the others do. An unmatched message gets an empty reply.
            if (strMsg.StartsWith("SCALE"))
            {
                return dealCmd(strMsg);
            }
            else if (strMsg.StartsWith("Lamp"))
            {
                return dealLamp(strMsg);
            }
            else if (strMsg.StartsWith("Print;"))
            {
                return dealPrint(strMsg);
            }
            else if (strMsg.StartsWith("Plc;"))
            {
                return dealPlc(strMsg);
            }
            else if (strMsg.StartsWith("Battery;"))
            {
                return dealBattery(strMsg);
            }
            else if (strMsg.StartsWith("Line;"))
            {
                return dealLine(strMsg);
            }

            return "";
        }


        //处理称台的命令
        private string dealCmd(string cmd)
        {
            // Expected form: SCALE;allNo;action, plus an argument field for taredigital, setstd
            // and setweistd.
            string[] allData = cmd.Split(';');

            string result = "";
            string all = "";
            int terminalIndex = 0;
            int scaleNo = 0;

            // Parsed outside the try, so a missing or non-numeric id throws to the caller instead
            // of producing ret;error.
            int allNo = int.Parse(allData[1]);

            //查找需要查询的称台
            scales scale = _allScales.Where(m => m.allNo == allNo).FirstOrDefault();
            if (scale == null)
            {
                return "";
            }

            // group is 1-based and _terminals is 0-based; for example, allNo 4 in group 2 with no
            // 1 goes to _terminals[1] as scale 1.
            terminalIndex = scale.group - 1;
            scaleNo = scale.no;

          
            // Errors here, including a null terminal for an unrecognised type or a missing
            // argument field, become ret;error.
            try
            {
               
                // An unknown action leaves result empty, so the reply is just "|" followed by the
                // command and ";".
                switch (allData[2].ToLower())
                {
                    case "tare":
                        _terminals[terminalIndex].DoScalePushButtonTare(scaleNo,true);
                        result = "ret;ok";
                        break;

                    case "taredigital":
                        _terminals[terminalIndex].DoScaleKeyboardTare(scaleNo, allData[3],true);
                        result = "ret;ok";
                        break;
                    case "cleartare":
                        _terminals[terminalIndex].DoScaleClearTare(scaleNo,true);
                        result = "ret;ok";
                        break;
                    case "increment":
                        // increment.ToString() formats with the current culture.
                        double increment = _terminals[terminalIndex].GetScaleIncrement(scaleNo);
                        result = "ret;ok;" + increment.ToString();
                        break;

                    case "zero":
                        _terminals[terminalIndex].DoScaleZeroCmd(scaleNo,true);
                        result = "ret;ok";
                        break;
                    case "all":
                        all = _terminals[terminalIndex].GetScaleAll(scaleNo);
                        result = "ret;ok;" + all;
                        break;
                    case "getstd":
                        //读取鼓的检定设置
                        stdData msg=_terminals[terminalIndex].GetScaleStd(scaleNo);
                        result = "ret;ok;" + JsonConvert.SerializeObject(msg);
                        break;
                    case "setstd":
                        //设置鼓的检定设置
                        stdData stdMsg = JsonConvert.DeserializeObject<stdData>(allData[3]);
                        bool setResult = _terminals[terminalIndex].SetScaleStd(scaleNo, stdMsg);
                        // Serializing the string Y or N wraps it in JSON quotes, giving ret;ok;"Y"
                        // or ret;ok;"N".
                        result = "ret;ok;" + JsonConvert.SerializeObject(setResult == true ? "Y" : "N");
                        break;
                    case "setweistd":
                        //设置标准砝码
                        _terminals[terminalIndex].DoScaleWeightStdCmd(scaleNo, float.Parse(allData[3]));
                        result = "ret;ok;";
                        break;
                    case "counts":
                        //显示称台总数
                        allData[2] = _allScales.Count().ToString();
                        string scaleName = "";
                        foreach (scales listedScale in _allScales)
                        {
                            scaleName = scaleName + ";" + listedScale.name;
                        }
                        result = "ret;ok;" + allData[2] + scaleName;
                        break;
                    default:
                        break;
                }

            }
            catch (Exception ex)
            {
                result = "ret;error";
            }

            // Example: SCALE;3;zero replies ret;ok|SCALE;3;zero;.
            return result + "|" + cmd + ";";
        }

        //处理电池检测的命令
        private string dealBattery(string cmd)
        {
            string resultBuild = "";
            // Created on the first battery command and reused afterwards; no field of the command
            // is passed to it.
            if (_battery == null)
            {
                _battery = new BatteryUtils();
            }

            try
            {
                resultBuild = "ret;ok;" + _battery.sendMsg();
            }
            catch (Exception ex)
            {
                Log.WriteLog("---------batteryerror----" + cmd, ex);
                resultBuild = "ret;error";
            }
             

            logs("<<<<<<<<<<<<<<<<<<<<<<<<<<返回信息------------" + resultBuild + "|" + cmd + ";");
            return resultBuild + "|" + cmd + ";";
        }

        //处理发送plc信息的命令
        private string dealPlc(string cmd)
        {
            // Expected form: Plc;flag_type;location;next_location. Fewer fields throw inside the
            // try and reply ret;error.
            string[] allData = cmd.Split(';');

            string result = "";
            // Starts true, so a task that sends nothing, such as a non-type-2 task at N/A, still
            // replies ret;ok.
            bool sent = true;

            if (_plc == null)
            {
                _plc = new PlcUtils();
            }

           
            try
            {
                PlcData data = new PlcData();
                data.flag_type = allData[1];
                data.location = allData[2];
                data.next_location = allData[3];
                Log.WriteLog("getPlcMsg", allData[1]+"||"+allData[2]+allData[3]);
                // For a located type-2 task, next_location becomes f if the batch began with an
                // N/A first material, or type2 after a run of N/A tasks; both flags are then
                // cleared. The f check comes first, so it wins when both flags are set.
                if (data.location != "N/A")
                {
                    if (firstIsNa && data.flag_type == "2")
                    {
                        data.next_location = "f";
                        Log.WriteLog("dealPlc","任务单第一个有库位的物料，库位号:"+allData[2]);
                    }
                    if (lastIsNa && data.flag_type == "2" &&  data.next_location !="f")
                    {
                        data.next_location = "type2";
                    }
                    sent = _plc.sendMsg(data);
                    if (data.flag_type == "2") { firstIsNa = false;lastIsNa = false; }

                }
                // Example with type 2: N/A with next f only sets firstIsNa and sends nothing,
                // while two N/A tasks in a row send one type1 task for the first and nothing for
                // the second.
                if (data.location == "N/A" && data.flag_type == "2")
                {
                    if (data.next_location == "f")
                    {
                        firstIsNa = true;
                        lastIsNa = false;
                        Log.WriteLog("dealPlc", "配料过程第一个物料无库位");
                    }
                    else
                    {
                        data.location = "type1";
                        if (!lastIsNa)
                        {
                            sent = _plc.sendMsg(data);
                        }      
                        lastIsNa = true;
                    }
                }
                if (data.location == "end" && data.flag_type == "2")
                {
                    firstIsNa = false;
                    lastIsNa = false;
               }
               

                // A task the PLC did not take (busy past the wait, or a failed write) is an error.
                result = sent ? "ret;ok" : "ret;error";
            }
            catch (Exception ex)
            {
                Log.WriteLog("---------plcerror----" + cmd, ex);
                result = "ret;error";
            }


            logs("<<<<<<<<<<<<<<<<<<<<<<<<<<返回信息------------" + result + "|" + cmd + ";");
            return result + "|" + cmd + ";";
        }

        //处理线体指令
        private string dealLine(string cmd)
        {
            
            string result = "";
            string[] allData = cmd.Split(';');
             

            // Created here when config.xml had no valid linetcp element, so line commands still
            // work without that entry.
            if (lineTcp == null)
            {
                lineTcp = new LineTcp();
            }

            // Needs at least one field after "Line;"; there is no try, so a short command throws
            // to the caller.
            // The position counts as written only when the line controller echoed the write.
            result = lineTcp.setLinePosData(allData[1]) == "1" ? "ret;ok" : "ret;error";

            return result + "|" + cmd + ";";
        }

        //处理板灯的命令

        private string dealLamp(string cmd)
        {
            string[] allData = cmd.Split(';');
            string result = "";
            // _shareCom is true only if some valid scale's server equals the lamp server, so this
            // lookup finds the first such config.
            if (_shareCom)
            {
                int terminalIndex = 0;
                configs c = _configs.Where(m => m.server == lampComNo).FirstOrDefault();
                if (c == null)
                {
                    result= "ret;error";
                }
                
                // Indexed by group minus one, as in dealCmd; allData[1] is passed to setWarning
                // unchanged.
                terminalIndex = c.group - 1;
                try
                {
                    _terminals[terminalIndex].setWarning(allData[1]);
                    result = "ret;ok";
                }
                catch (Exception ex)
                {
                    Log.WriteLog("---------lamperror----" + cmd, ex);
                    result = "ret;error";
                }

                
            }
            else
            {
                // Normally created by the constructor already; created again here if it is null.
                if (_lamp == null)
                {
                    _lamp = new Lamps();
                }

                try
                {
                    _lamp.setWarning(allData[1]);
                    result = "ret;ok";
                }
                catch (Exception ex)
                {
                    Log.WriteLog("---------lamperror----" + cmd, ex);
                    result = "ret;error";
                }
            }

            logs("<<<<<<<<<<<<<<<<<<<<<<<<<<返回信息------------" +result+"|" + cmd + ";");
            return result + "|" + cmd + ";";

            
        }

        //根据打印数据的命令，进行数据解析打印
        private string dealPrint(string cmd)
        {
            string result = "ret;ok";

            // Any failure here, such as bad JSON, no configured printers, no matching template or
            // a printer without a print process, replies ret;error.
            try
            {
                // Drops the six-character prefix Print;, and the rest must be the JSON of a
                // PrtModel.
                string prtdata = cmd.Substring(6);
                PrtModel msg = JsonConvert.DeserializeObject<PrtModel>(prtdata);
                IOServers.Log.WriteLog("获取打印数据", DateTime.Now.ToString());
                //获取打印机的配置
                prtcfg tmpCfg;
                // An empty template picks the first valid printer. Otherwise the first printer
                // whose template attribute contains the requested text is used; a request for A
                // matches a printer with template AB.
                if (string.IsNullOrEmpty(msg.template))
                {
                    tmpCfg = _prtcfgs[0];
                }
                else
                {
                    tmpCfg = _prtcfgs.Where(m => m.template.Contains(msg.template)).FirstOrDefault();
                }
                
                //保存要打印的消息
                tmpCfg.prts.addPrint(msg);
            }
            catch (Exception ex)
            {
                Log.WriteLog("---------add2print error----" + cmd, ex);
                result = "ret;error";
            }

            // Unlike the other handlers, this reply does not echo the command; ret;ok only means
            // addPrint returned without throwing.
            return result;
        }

        private void logs(string s)
        {
        }
    }
}
