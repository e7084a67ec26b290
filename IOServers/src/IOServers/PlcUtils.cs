/*
 * Talks to a PLC over Modbus on a serial port. The constructor opens the port from config.xml,
 * getAddress reads one holding register, and sendPosition2Line writes register 10. sendMsg runs a
 * handshake: it waits until register 0 reads 0, writes 2 there to claim the block, writes the
 * location into the first free slot among registers 1–8 and into registers 9, 11 and location*10
 * depending on flag_type, and its finally block writes 0 back to register 0. The values array and
 * value_0 are instance state reused by every sendMsg call, so two concurrent calls on one instance
 * would overwrite each other's reads.
 */
namespace IOServers
{
    using IOServers.Scaletools;
    using Newtonsoft.Json;
    using System;
    using System.IO.Ports;
    using System.Linq;
    using System.Threading;
    using System.Xml.Linq;

    public class PlcUtils
    {
        /// <summary>
        /// Protected so that derived types share this link. They pick their config element through
        /// the protected constructor's tag.
        /// </summary>
        protected modbus _mb = new modbus();
        /// <summary>
        /// Used only for reads. Every write in sendMsg and sendPosition2Line passes slave 1
        /// literally.
        /// </summary>
        private byte slaveAddress = byte.Parse("1");
        private ushort startAddress = 0;
        /// <summary>
        /// Each read asks for 30 registers, enough to cover indices 0–11, which sendMsg inspects.
        /// </summary>
        private ushort numberOfPoints = 30;
        /// <summary>
        /// These strings are parsed with short.Parse before each write. 0 clears a register, and 45
        /// is what sendMsg writes to register 9 when a type-2 task ends or changes location.
        /// </summary>
        private string str_0 = "0";
        private string str_45 = "45";
        private string str_46 = "46";
        /// <summary>
        /// Read buffer shared across sendMsg calls. getAddress reads into its own local buffer
        /// instead.
        /// </summary>
        private short[] values = new short[60];
        private string value_0 = "";

        public PlcUtils() : this("plc")
        {
        }

        /// <summary>
        /// Opens the port named by the first tag element of config.xml (server, baudrate,
        /// databits, parity, stopbits).
        /// </summary>
        protected PlcUtils(string tag)
        {
            // Any failure here is logged and leaves the port unopened. That includes a missing
            // config.xml, a tag element without one of its five children, or a non-numeric
            // baudrate.
            try
            {
                XElement element = XElement.Load("config.xml");
                string name = "";
                // 0x4b00 is 19200 baud. These defaults only matter when no tag element exists, and
                // then name stays empty and nothing is opened.
                int baudRate = 0x4b00;
                int dataBits = 8;
                Parity parity = Parity.None;
                StopBits stopBits = StopBits.None;
                string parityCode = "0";
                string stopBitsCode = "0";
                foreach (XElement element2 in from ele in element.Elements(tag) select ele)
                {
                    name = element2.Element("server").Value;
                    baudRate = int.Parse(element2.Element("baudrate").Value);
                    dataBits = int.Parse(element2.Element("databits").Value);
                    parityCode = element2.Element("parity").Value;
                    stopBitsCode = element2.Element("stopbits").Value;
                    break;
                }
                // Parity codes map as 1 Odd, 2 Even, 3 Mark, 4 Space, and anything else None. Stop
                // bit codes map as 1 One, 2 Two, 3 OnePointFive, and anything else None.
                switch (parityCode)
                {
                    case "1":
                        parity = Parity.Odd;
                        break;

                    case "2":
                        parity = Parity.Even;
                        break;

                    case "3":
                        parity = Parity.Mark;
                        break;

                    case "4":
                        parity = Parity.Space;
                        break;
                }
                switch (stopBitsCode)
                {
                    case "1":
                        stopBits = StopBits.One;
                        break;

                    case "2":
                        stopBits = StopBits.Two;
                        break;

                    case "3":
                        stopBits = StopBits.OnePointFive;
                        break;
                }
                if (!string.IsNullOrEmpty(name))
                {
                    this._mb.Open(name, baudRate, dataBits, parity, stopBits);
                }
            }
            catch (Exception exception)
            {
                Log.WriteLog("PlcUtils", exception.Message);
            }
        }

        /// <summary>
        /// Reads 30 registers starting at start and returns only the first as decimal text, so
        /// getAddress(10) returns register 10. Any exception gives "-1", which a caller cannot tell
        /// apart from a register that holds -1.
        /// </summary>
        public string getAddress(int start)
        {
            try
            {
                short[] values = new short[60];
                this._mb.SendFc3(this.slaveAddress, (ushort)start, this.numberOfPoints, ref values);
                return values[0].ToString();
            }
            catch (Exception exception)
            {
                Log.WriteLog("getAddressValue", exception.Message);
                return "-1";
            }
        }

        public bool sendMsg(PlcData p)
        {
            // Set only after this call has written 2 to register 0, so the finally block releases
            // the claim only when this call made it.
            bool claimed = false;
            try
            {
                this._mb.SendFc3(this.slaveAddress, this.startAddress, this.numberOfPoints, ref this.values);
                this.value_0 = this.values[0].ToString();
                // One first read plus up to 40 more, 500 ms apart. A PLC that keeps register 0
                // non-zero therefore blocks the call for about 20 s before it returns false.
                int polls = 0;
                while ((this.value_0 != "0") && (polls < 40))
                {
                    Thread.Sleep(500);
                    polls++;
                    this._mb.SendFc3(this.slaveAddress, this.startAddress, this.numberOfPoints, ref this.values);
                    this.value_0 = this.values[0].ToString();
                }
                // Gives up without writing anything. claimed is still false, so the finally block
                // leaves register 0 alone.
                if (this.value_0 != "0")
                {
                    return false;
                }
                // Claims the block. The slot values examined below come from the last read before
                // this write and are not read again after claiming.
                this._mb.SendFc16(1, 0, 1, new short[] { 2 });
                claimed = true;
                // Scans slots 1–8 and acts only on the first slot whose value is 0. Every path for
                // a free slot returns, so at most one slot is written per call. When all eight are
                // non-zero, the loop only logs at i == 8 and then ends.
                for (int i = 1; i < 9; i++)
                {
                    if (this.values[i] != 0)
                    {
                        if (i == 8)
                        {
                            Log.WriteLog("line112", "1号位至8号位都不为0,退出此次数据发送(数据内容:type=" + p.flag_type + ",location=" + p.location + ",next=" + p.next_location + ")");
                        }
                    }
                    else
                    {
                        // Type 3 writes nothing. It only logs register 9 and returns once a free
                        // slot exists.
                        if (p.flag_type == "3")
                        {
                            Log.WriteLog("line119", "(开始任务前)9号位状态:" + this.values[9].ToString());
                            return true;
                        }
                        if (p.flag_type == "2")
                        {
                            Log.WriteLog("line119", "9号位状态:" + this.values[9].ToString());
                        }
                        // These two cases write 45 to register 9 and 0 to register 11 and never
                        // touch a slot, whichever slot is free. They are type 2 with location
                        // "type1", and type 2 with location "end" when next_location is not
                        // "type2".
                        if ((p.flag_type == "2") && (p.location == "type1"))
                        {
                            this._mb.SendFc16(1, 9, 1, new short[] { short.Parse(this.str_45) });
                            this._mb.SendFc16(1, 11, 1, new short[] { short.Parse(this.str_0) });
                            Log.WriteLog("line119", "(上一物料结束，当前物料无库位)给9号位发送45,同时将11号位置0");
                            Thread.Sleep(200);
                            return true;
                        }
                        if (((p.flag_type == "2") && (p.location == "end")) && (p.next_location != "type2"))
                        {
                            this._mb.SendFc16(1, 9, 1, new short[] { short.Parse(this.str_45) });
                            this._mb.SendFc16(1, 11, 1, new short[] { short.Parse(this.str_0) });
                            Log.WriteLog("line120", "(当前任务结束)给9号位发送45,同时将11号位置0");
                            Thread.Sleep(200);
                            return true;
                        }
                        // For slot 1, type 2 with next_location "f" writes 0 to register 9 and the
                        // location to registers 11 and 1. Other type 2 tasks write only when the
                        // location differs from register 11, and then write 45 to register 9 first
                        // unless next_location is "type2". Any other type always writes the
                        // location to register 1. Each write path also stores flag_type at
                        // register location*10. For example, location "3" with type "1" writes 3
                        // to register 1 and 1 to register 30.
                        if (i == 1)
                        {
                            if (p.flag_type == "2")
                            {
                                if (p.next_location == "f")
                                {
                                    this._mb.SendFc16(1, 9, 1, new short[] { short.Parse(this.str_0) });
                                    this._mb.SendFc16(1, 11, 1, new short[] { short.Parse(p.location) });
                                    this._mb.SendFc16(1, 1, 1, new short[] { short.Parse(p.location) });
                                    // short.Parse and int.Parse throw for a location that is not a
                                    // number. The catch then logs p as JSON and returns false, and
                                    // the finally block still writes 0 to register 0.
                                    this._mb.SendFc16(1, (ushort)(int.Parse(p.location) * 10), 1, new short[] { short.Parse(p.flag_type) });
                                    Log.WriteLog("line134", "(初次配料)给9号位发0,给1号位和11号位发库位=" + p.location);
                                }
                                else if (this.values[11].ToString() != p.location)
                                {
                                    if (p.next_location != "type2")
                                    {
                                        this._mb.SendFc16(1, 9, 1, new short[] { short.Parse(this.str_45) });
                                        Log.WriteLog("line144", "(非初次配料)先给9号位发送45");
                                    }
                                    this._mb.SendFc16(1, 1, 1, new short[] { short.Parse(p.location) });
                                    this._mb.SendFc16(1, 11, 1, new short[] { short.Parse(p.location) });
                                    this._mb.SendFc16(1, (ushort)(int.Parse(p.location) * 10), 1, new short[] { short.Parse(p.flag_type) });
                                    Log.WriteLog("line144", "(非初次配料)给1号位和11号位发库位=" + p.location);
                                }
                            }
                            else
                            {
                                this._mb.SendFc16(1, (ushort)i, 1, new short[] { short.Parse(p.location) });
                                this._mb.SendFc16(1, (ushort)(int.Parse(p.location) * 10), 1, new short[] { short.Parse(p.flag_type) });
                                Log.WriteLog("line152", "(库存)给1号位发库位=" + p.location);
                            }
                            Thread.Sleep(200);
                            return true;
                        }
                        // Slots 2–8 follow the slot-1 rules for type 2 but write to slot i. A type
                        // 2 whose location already equals register 11 writes nothing and still
                        // returns true.
                        if ((p.flag_type == "2") && (p.next_location == "f"))
                        {
                            this._mb.SendFc16(1, 9, 1, new short[] { short.Parse(this.str_0) });
                            this._mb.SendFc16(1, 11, 1, new short[] { short.Parse(p.location) });
                            this._mb.SendFc16(1, (ushort)i, 1, new short[] { short.Parse(p.location) });
                            this._mb.SendFc16(1, (ushort)(int.Parse(p.location) * 10), 1, new short[] { short.Parse(p.flag_type) });
                            Log.WriteLog("line163", "(初次配料)给9号位发0,给" + i.ToString() + "号位和11号位发库位=" + p.location);
                            Thread.Sleep(200);
                            return true;
                        }
                        if ((p.flag_type == "2") && (this.values[11].ToString() != p.location))
                        {
                            if (p.next_location != "type2")
                            {
                                this._mb.SendFc16(1, 9, 1, new short[] { short.Parse(this.str_45) });
                                Log.WriteLog("line174", "(非初次配料)先给9号位发送45");
                            }
                            this._mb.SendFc16(1, 11, 1, new short[] { short.Parse(p.location) });
                            this._mb.SendFc16(1, (ushort)i, 1, new short[] { short.Parse(p.location) });
                            this._mb.SendFc16(1, (ushort)(int.Parse(p.location) * 10), 1, new short[] { short.Parse(p.flag_type) });
                            Log.WriteLog("line174", "(非初次配料)给" + i.ToString() + "号位和11号位发库位=" + p.location);
                            Thread.Sleep(200);
                        }
                        // Type 1 writes only when the previous slot (values[i - 1]) does not
                        // already hold this location. Otherwise, and for any type other than 1, 2
                        // or 3, the call returns true without writing.
                        if ((p.flag_type == "1") && (this.values[i - 1].ToString() != p.location))
                        {
                            this._mb.SendFc16(1, (ushort)i, 1, new short[] { short.Parse(p.location) });
                            this._mb.SendFc16(1, (ushort)(int.Parse(p.location) * 10), 1, new short[] { short.Parse(p.flag_type) });
                            Log.WriteLog("line182", "(库存)给" + i.ToString() + "号位发库位=" + p.location);
                            Thread.Sleep(200);
                        }
                        return true;
                    }
                }
            }
            catch (Exception exception)
            {
                Log.WriteLog("sendMsg", exception.Message + "||" + JsonConvert.SerializeObject(p));
                return false;
            }
            finally
            {
                // Runs on every exit after the claim, exceptions included, and writes a single 0
                // (new short[1]) to register 0. If this write itself throws, that exception leaves
                // sendMsg.
                if (claimed)
                {
                    this._mb.SendFc16(1, 0, 1, new short[1]);
                }
            }
            // The catch has already returned false, so apart from the timeout above, sendMsg
            // returns true here, also when all eight slots are full.
            return true;
        }

        /// <summary>
        /// Writes to register 10 on slave 1 with no try, so parse and transport errors reach the
        /// caller. The cast to short wraps large values: 40000 becomes -25536.
        /// </summary>
        public bool sendPosition2Line(string position)
        {
            this._mb.SendFc16(1, 10, 1, new short[] { (short)int.Parse(position) });
            return true;
        }
    }
}
