/*
 * Drives serial weighing indicators through a modbus object and exposes each weighing channel
 * through the ScalesInf members. Callers run init(configs) first, because it stores the
 * configuration that the five-argument init then needs to map each configured scale to a register
 * layout before it opens the port. Readings come from one block read (SendFc3) starting at
 * register 0, decoded in place two registers per float value. Commands and settings are written
 * with SendFc16, and warning lamps are switched with SendFc5. Most getters refill one shared
 * scaleData before formatting a field of it.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;

namespace IOServers.Scaletools
{
    /// <summary>
    /// Serves up to three channels on one slave. The caller's scale number indexes _scalePos, so
    /// every method assumes that init has filled that slot.
    /// </summary>
    public class ScalesST550 : ScalesInf
    {
        private string _portName;
        /// <summary>
        /// One connection, opened by init and shared by every read, write and lamp call of the
        /// instance.
        /// </summary>
        private modbus mb = new modbus();
        private int _baudRate;
        private Parity _parity;
        private int _dataBits;
        private StopBits _stopBits;
        /// <summary>
        /// Set by init(configs) and read by the five-argument init and by GetScaleWeight, which
        /// takes the unit text from it.
        /// </summary>
        private configs _cfg;
        /// <summary>
        /// Slot i receives the layout selected by the i-th configuration entry, so a scale number
        /// at or past the configured count finds null here.
        /// </summary>
        private scalePos[] _scalePos = new scalePos[3];
        /// <summary>
        /// These two values replace the device-derived increment and decimal count for layout 3
        /// only. They are loaded from the configuration entry with no == 2 and otherwise keep 0 and
        /// 2.
        /// </summary>
        private float _Increment = 0;
        private int _digital = 2;

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="cfg">配置</param>
        /// <param name="baudRate">波特率</param>
        /// <param name="parity">奇偶校验</param>
        /// <param name="dataBits">数据位</param>
        /// <param name="stopBits">停止字节</param>
        
         
        public void init(configs cfg, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            _portName = cfg.server;
            _baudRate = baudRate;
            _parity = parity;
            _dataBits = dataBits;
            _stopBits = stopBits;

            #region

            // Offsets are relative to startAddress 0, so they index straight into the array filled
            // by SendFc3. Layouts 1 and 2 interleave within registers 0-29. Layout 3 lies at 30-38
            // and has 0 for max, zero, Increment and std, which the methods that check num == 3
            // never use.
            scalePos s1 = new scalePos();
            scalePos s2 = new scalePos();
            scalePos s3 = new scalePos();

            s1.num = 1;
            s2.num = 2;
            s3.num = 3;
           
            s1.net = 0;            
            s2.net = 4;
            s3.net = 30;
            
            s1.tare = 2;
            s2.tare = 6;
            s3.tare=32;
            
            s1.isStable = 8;
            s2.isStable = 9;
            s3.isStable= 34;
            
            s1.doTare = 18;       
            s2.doTare = 20;
            s3.doTare = 36;
            
            s1.doCmd = 22;           
            s2.doCmd = 23;
            s3.doCmd = 38;
            
            s1.max = 10;            
            s2.max = 12;
            s3.max = 0;
            
            s1.zero = 24;            
            s2.zero = 25;
            s3.zero = 0;
            
            s1.unit = 16;            
            s2.unit = 17;
            s3.unit = 35;

            s1.Increment = 14;            
            s2.Increment = 15;
            s3.Increment = 0;

            string incrementText = "0";
            // The entry with no == 2 is the one that selects s3 in the loop below (ss[2]), so
            // finding it means a layout-3 channel is configured.
            var sca = _cfg.lists.Where(m => m.no == 2).FirstOrDefault();
            if (sca!=null)
            {
                // Layout 3 keeps net at 30-31, tare at 32-33, isStable at 34 and unit at 35, all
                // past the default read of registers 0-29, so the block read grows to 40
                // registers.
                this.numberOfPoints = 40;
                incrementText = sca.increament;
                if (!string.IsNullOrEmpty(incrementText))
                {
                    // float.Parse follows the current culture and throws on text that isn't a
                    // number.
                    _Increment = float.Parse(incrementText);
                }
                // Throws if digital is null or not an integer, so a layout-3 entry must carry it.
                _digital = int.Parse(sca.digital);
            }


            s1.std = 26;          
            s2.std  = 28;
            s3.std = 0;

            // Indexed by the configuration entry's no: 0, 1 and 2 pick s1, s2 and s3.
            scalePos[] ss = new scalePos[3] { s1, s2, s3 };

            int i = 0;
            // Example: entries with no 2 then 0 give scale 0 layout 3 and scale 1 layout 1. A
            // fourth entry or a no outside 0-2 throws IndexOutOfRangeException.
            foreach (var scal in _cfg.lists)
            {
                _scalePos[i] = ss[scal.no];
                i++;
            }

            #endregion

            try
            {
                // The port opens only after every layout is built. An exception from Open reaches
                // the caller of init.
                mb.Open(cfg.server, baudRate, dataBits, parity, stopBits);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool DoScaleZeroCmd(int scaleNo, bool b) {
            byte by = 0;

            ushort registerAddress = (ushort)_scalePos[scaleNo].doCmd;

            by = SetBits(by, 1, 7);

            byte a1 = 0;
            byte[] b1 = new byte[] { a1, by };
            short a2 = ToShort(b1);

            // The command methods all write to the layout's doCmd register and differ only in the
            // value: 1 here, 4 for clearing tare and 2 for push-button tare, one bit each (bits 0,
            // 2 and 1). True is returned without looking at any reply.
            mb.SendFc16(slaveAddress, registerAddress, 1, new short[] { 1 });
            return true;
        }

        public bool DoScaleClearTare(int scaleNo, bool b) {
            byte by = 0;

            ushort registerAddress = (ushort)_scalePos[scaleNo].doCmd;

            by = SetBits(by, 1, 2);

            byte a1 = 0;
            byte[] b1 = new byte[] { by, a1 };
            short a2 = ToShort(b1);

            // Value 4 sets bit 2 of the same command register.
            mb.SendFc16(slaveAddress, registerAddress, 1, new short[] { 4 });

            return true;
        }

        public bool DoScalePushButtonTare(int scaleNo, bool b) {
            byte by = 0;

            ushort registerAddress = (ushort)_scalePos[scaleNo].doCmd;

            by = SetBits(by, 1, 1);

            byte a1 = 0;
            byte[] b1 = new byte[] { a1, by };
            short a2 = ToShort(b1);

            // Value 2 sets bit 1 of the same command register.
            mb.SendFc16(slaveAddress, registerAddress, 1, new short[] { 2 });

            return true;
        }

        /// <summary>
        /// Layout 3 has no zero register, so nothing is sent for it, but true is still returned.
        /// </summary>
        public bool DoScaleZeroStdCmd(int scaleNo)
        {
            ushort registerAddress = (ushort)_scalePos[scaleNo].zero;
            if (_scalePos[scaleNo].num!=3)
            {
                mb.SendFc16(slaveAddress, registerAddress, 1, new short[] { 1 });
            }

            return true;
        }

        /// <summary>
        /// The weight goes out as a float spread over two registers, for example 26-27 on layout 1.
        /// Layout 3 is skipped while still returning true.
        /// </summary>
        public bool DoScaleWeightStdCmd(int scaleNo, float weight)
        {
            ushort registerAddress = (ushort)_scalePos[scaleNo].std;
            if (_scalePos[scaleNo].num != 3)
            {
                mb.SendFc16(slaveAddress, registerAddress, 2, float2short(weight));
            }

            return true;
        }

        /// <summary>
        /// Writes the unit code, the increment code and the capacity, in that order, as three
        /// separate writes. Layout 3 returns false before anything is sent.
        /// </summary>
        public bool SetScaleStd(int scaleNo, stdData stddata)
        {
            if (_scalePos[scaleNo].num == 3)
            {
                return false;
            }
            
            ushort ps = (ushort)_scalePos[scaleNo].unit;
            // "kg" maps to 0, "g" to 2, and any other text, null included, to 1. GetScaleStd reads
            // 1 back as "lb".
            short unit = (short)(stddata.unit == "kg" ? 0 : (stddata.unit == "g" ? 2 : 1));

            mb.SendFc16(slaveAddress, ps, 1, new short[] { unit });

            ps = (ushort)_scalePos[scaleNo].Increment;
            // digital is written raw as the increment code, the same register GetScaleWeight
            // translates through its table (code 6 means a step of 0.01 with 2 decimals).
            mb.SendFc16(slaveAddress, ps, 1, new short[] { (short)stddata.digital });

            ps = (ushort)_scalePos[scaleNo].max;
            // Capacity fills two registers: 10-11 on layout 1, 12-13 on layout 2.
            mb.SendFc16(slaveAddress, ps, 2, float2short(stddata.max));

            return true;
        }

        public stdData GetScaleStd(int scale) {
            // Layout 3 gets an empty stdData and causes no device read.
            if (_scalePos[scale].num == 3)
            {
                return new stdData();
            }
            stdData sd = new stdData();
            // The buffer always has 60 slots, whatever numberOfPoints is (30 or 40), so offsets up
            // to 59 stay in range.
            short[] scalestatus = new short[60];
            mb.SendFc3(slaveAddress, startAddress, numberOfPoints, ref scalestatus);
            sd.max = convertFloat(scalestatus, (ushort)_scalePos[scale].max);

            int ps = (ushort)_scalePos[scale].Increment;
            // The raw increment code is returned without translation, so code 6 comes back as 6.
            sd.digital = scalestatus[ps];

            ps = (ushort)_scalePos[scale].unit;
            // Code 0 gives "kg", 2 gives "g" and every other code gives "lb".
            sd.unit = scalestatus[ps] == 0 ? "kg" : (scalestatus[ps] == 2 ? "g" : "lb");
            return sd;
        }

        public bool DoScaleTareCmd(int scaleNo, float tare) {
            // The preset tare goes out as a float over two registers: 18-19 on layout 1, 20-21 on
            // layout 2, 36-37 on layout 3.
            ushort ps = (ushort)_scalePos[scaleNo].doTare;
            mb.SendFc16(slaveAddress, ps, 2, float2short(tare));
                        
            return true;
        }

        public decimal GetScaleDisplayGross(int scaleNo)
        {
            // Constant 1 with no device read. Callers typed as ScalesInf reach the string version
            // further down, which does read the scale.
            return 1;
        }

        /// <summary>
        /// Refreshes the given scaleData from one block read. Net and tare are decoded as floats at
        /// the layout offsets, the step and decimals come from a code table, and stability comes
        /// from one register. Every getter in this class passes the shared field sd.
        /// </summary>
        public void GetScaleWeight(scaleData sd, int scale)
        {
            short[] scalestatus = new short[60];
            mb.SendFc3(slaveAddress, startAddress, numberOfPoints, ref scalestatus);

            if (sd == null)
            {
                sd = new scaleData();
            }

            sd.net = this.convertFloat(scalestatus, (ushort)_scalePos[scale].net);
            sd.tare = this.convertFloat(scalestatus, (ushort)_scalePos[scale].tare);
            sd.isStable = true;
            int ps = (ushort)_scalePos[scale].unit;
            // The unit text comes from the configuration entry at the same position, not from the
            // device.
            sd.unit = _cfg.lists[scale].unit;
           
            // The increment code is taken by position, not by layout: register 14 for scale 0 and
            // 15 for every other scale. For a layout-3 channel the result is replaced below.
            ps = scale == 0 ? 14 : 15;

            // Each code is a step of 1, 2 or 5 times a power of ten, and the decimals are that
            // step's places. For example, 7 gives 0.02 with 2 decimals and 13 gives 2 with 0
            // decimals.
            switch (scalestatus[ps])
            {
                case 0:
                    sd.Increment = 0.0001f;
                    sd.Digitals = 4;
                    break;
                case 1:
                    sd.Increment = 0.0002f;
                    sd.Digitals = 4;
                    break;
                case 2:
                    sd.Increment = 0.0005f;
                    sd.Digitals = 4;
                    break;
                case 3:
                    sd.Increment = 0.001f;
                    sd.Digitals = 3;
                    break;
                case 4:
                    sd.Increment = 0.002f;
                    sd.Digitals = 3;
                    break;
                case 5:
                    sd.Increment = 0.005f;
                    sd.Digitals = 3;
                    break;
                case 6:
                    sd.Increment = 0.01f;
                    sd.Digitals = 2;
                    break;
                case 7:
                    sd.Increment = 0.02f;
                    sd.Digitals = 2;
                    break;
                case 8:
                    sd.Increment = 0.05f;
                    sd.Digitals = 2;
                    break;
                case 9:
                    sd.Increment = 0.1f;
                    sd.Digitals = 1;
                    break;
                case 10:
                    sd.Increment = 0.2f;
                    sd.Digitals = 1;
                    break;
                case 11:
                    sd.Increment = 0.5f;
                    sd.Digitals = 1;
                    break;
                case 12:
                    sd.Increment = 1.0f;
                    sd.Digitals = 0;
                    break;
                case 13:
                    sd.Increment = 2.0f;
                    sd.Digitals = 0;
                    break;
                case 14:
                    sd.Increment = 5f;
                    sd.Digitals = 0;
                    break;
                case 15:
                    sd.Increment = 10f;
                    sd.Digitals = 0;
                    break;
                case 16:
                    sd.Increment = 20f;
                    sd.Digitals = 0;
                    break;
                case 17:
                    sd.Increment = 50f;
                    sd.Digitals = 0;
                    break;
                // Codes outside 0-17 set the decimals to 0 and leave Increment as sd already held
                // it from an earlier read or its default.
                default:
                    sd.Digitals = 0;
                    break;
            }

            // Layout 3 always takes the configured step and decimal count.
            if (_scalePos[scale].num == 3)
            {
                sd.Increment = _Increment;
                sd.Digitals = _digital;
            }

            ps = (ushort)_scalePos[scale].isStable;
            // A register value of 0 means stable, and any other value means unstable.
            sd.isStable = (scalestatus[ps] == 0 ? true : false);
        }

        private float convertFloat(short[] values, int pos)
        {
            // Reads values[pos] and values[pos + 1], so pos must be at most the array length minus
            // two.
            short[] tem = new short[2] { values[pos], values[pos + 1] };
            float[] temWeight = new float[1];
            // The bytes are copied in memory order. On a little-endian machine values[pos] is the
            // low half, so 1.0f (0x3F800000) comes from values[pos] = 0 and values[pos + 1] =
            // 0x3F80.
            Buffer.BlockCopy(tem, 0, temWeight, 0, 4);
            return temWeight[0];
        }

        /// <summary>
        /// Inverse of convertFloat with the same word order, so a written value reads back
        /// unchanged: float2short(1.0f) gives {0, 16256}.
        /// </summary>
        private short[] float2short(float f)
        {
            short[] values = new short[2];

            float[] temVal = new float[] { f };

            Buffer.BlockCopy(temVal, 0, values, 0, 4);

            return values;
        }

        public  bool IsScaleMotion()
        {
            return false;
        }

        public  bool IsScaleOverCapacity()
        {
            return false;
        }

        public bool IsScaleUnderZero() {
            return false;
        }

        /// <summary>
        /// 设置对应的二进制位
        /// </summary>
        /// <param name="_word">16位二进制数</param>
        /// <param name="value">设置的值</param>
        /// <param name="offset">位偏移</param>
        /// <returns></returns>
        public static byte SetBits(byte _word, byte value, int offset)
        {
            //将对应的bit位设值为value[0]或value[1]
            byte shiftedValue = (byte)(value << offset);
            // Bits already set in _word stay set. With value 0 the result equals _word. Example:
            // SetBits(0, 1, 7) gives shiftedValue 0x80, keptBits 0, result 0x80.
            byte keptBits = (byte)(~shiftedValue & _word);

            return (byte)(shiftedValue | keptBits);
        }

        /// <summary>
        /// 转化成16位的short类型
        /// </summary>
        /// <param name="numberBytes"></param>
        /// <returns></returns>
        public static short ToShort(byte[] numberBytes)
        {
            //获取short类型数据
            // Byte order follows BitConverter, which uses machine order. On little-endian {0x00,
            // 0x80} gives 0x8000, which is -32768.
            return BitConverter.ToInt16(numberBytes, 0);
        }
        /// <summary>
        /// The tare text is parsed with the current culture. Text that isn't a number throws
        /// FormatException before anything is sent.
        /// </summary>
        public bool DoScaleKeyboardTare(int scalno, string tare, bool errorPromptFlag)
        {
            ushort ps = (ushort)_scalePos[scalno].doTare;
            mb.SendFc16(slaveAddress, ps, 2,  float2short(float.Parse(tare)));

            return true;
        }

        public bool DoScaleDisplayBlankSwitch(int scalno, bool blankDisplayFlag) {
            // Returns true without any device write.
            return true;
        }

        public double GetScaleIncrement(int scalno)
        {
            // Each getter below performs a full block read into the shared sd and then reads a
            // single field.
            GetScaleWeight(sd, scalno);
            return sd.Increment;
        }

        public string GetScaleAll(int scalno)
        {
            GetScaleWeight(sd, scalno);
            // Nine semicolon-separated fields: gross (net + tare), tare, net, unit, 1 or 0 for
            // stable, two fixed zeros, step and decimals. Example: net 1.5, tare 0.5, "kg",
            // stable, code 6 gives "2;0.5;1.5;kg;1;0;0;0.01;2", with number formatting taken from
            // the current culture.
            return (sd.net + sd.tare) + ";" + sd.tare + ";" + sd.net + ";" + sd.unit + ";" + (sd.isStable ? "1" : "0") + ";" + "0" + ";0;" + sd.Increment + ";" + sd.Digitals;
        }

        public string GetScaleDisplayUint(int scalno)
        {
            GetScaleWeight(sd, scalno);
            return sd.unit;
        }

        /// <summary>
        /// Explicit interface member, so only callers typed as ScalesInf get this reading version.
        /// </summary>
        string ScalesInf.GetScaleDisplayGross(int scalno)
        {
            GetScaleWeight(sd, scalno);
            return (sd.net + sd.tare).ToString();
        }

        public string GetScaleDisplayTare(int scalno)
        {
            GetScaleWeight(sd, scalno);
            return sd.tare.ToString();
        }

        public string GetScaleDisplayNet(int scalno)
        {
            GetScaleWeight(sd, scalno);
            return sd.net.ToString();
        }

        public string[] GetScaleDisplayGNTUTSinfo(int scalno)
        {
            // Returns null, so callers must check before indexing.
            return null;
        }

        public bool IsScaleNetMode(int scalno)
        {
            return true;
        }

        public bool IsScaleMotion(int scalno)
        {
            return false;
        }

        public bool IsScaleOverCapacity(int scalno)
        {
            return false;
        }

        public bool IsScaleUnderZero(int scalno)
        {
            return false;
        }

        /// <summary>
        /// Slave for every scale read and write. It stays 1 unless init(configs) finds slaveId set.
        /// </summary>
        private byte slaveAddress = byte.Parse("1");
        /// <summary>
        /// Slave for lamp coils. It takes lampSlaveId only when the lamp shares the scale's port,
        /// and otherwise stays 1.
        /// </summary>
        private byte lampSlaveAddress = byte.Parse("1");
        /// <summary>
        /// Reads start at 0 so that layout offsets index directly into the result array.
        /// </summary>
        private ushort startAddress = 0;
        /// <summary>
        /// Covers registers 0-29. The five-argument init raises it to 40 when layout 3 is
        /// configured.
        /// </summary>
        private ushort numberOfPoints = 30;
        /// <summary>
        /// Refilled by every getter and shared across them, so each result reflects the most recent
        /// read.
        /// </summary>
        private scaleData sd = new scaleData();
        /// <summary>
        /// Must run before any other member, because the five-argument init it calls reads
        /// _cfg.lists and opens the port.
        /// </summary>
        public void init(configs cfg) {
            this._cfg = cfg;
            if (!string.IsNullOrEmpty(cfg.slaveId))
            {
                slaveAddress = byte.Parse(cfg.slaveId);
            }
            // 38400 baud, 8 data bits, no parity and one stop bit apply when cfg.baudRate is
            // empty.
            int baudRate = 38400;
            int dataBits = 8;
            Parity parity = Parity.None;
            StopBits stopBits = StopBits.One;
            if (!string.IsNullOrEmpty(cfg.baudRate))
            {
                baudRate = int.Parse(cfg.baudRate);
                // dataBits is parsed whenever baudRate is set, so missing or non-numeric dataBits
                // then throws.
                dataBits = int.Parse(cfg.dataBits);
                // Compared in lower case, so "N", "O" and "E" work too. Other letters keep
                // Parity.None, and a null parity throws NullReferenceException from ToLower.
                if (cfg.parity.ToLower() == "n") {
                    parity = Parity.None;
                }
                else if (cfg.parity.ToLower() == "o")
                {
                    parity = Parity.Odd;
                }
                else if (cfg.parity.ToLower() == "e")
                {
                    parity = Parity.Even;
                }

                // Only "1" and "2" are recognised. Any other text keeps StopBits.One.
                if (cfg.stopBits == "1")
                {
                    stopBits = StopBits.One;
                }
                else if (cfg.stopBits == "2") {
                    stopBits = StopBits.Two;
                }
            }

            // A lamp wired to the scale's own port takes a separate slave id. lampSlaveId must
            // then parse as a byte.
            if (cfg.server == cfg.lampComNo)
            {
                lampSlaveAddress = byte.Parse(cfg.lampSlaveId);
            }
            this.init(cfg, baudRate, parity, dataBits, stopBits);
        }
        /// <summary>
        /// All four coils are written on every call, so only the requested lamps stay lit: 16 for
        /// "blue", 18 for "green", 17 for "red", and 18 plus 19 for "locker". Any other text, for
        /// example "off", switches all four off.
        /// </summary>
        public void setWarning(string led)
        {
            if (led == "blue")
            {
                setLight(16, true);
                System.Threading.Thread.Sleep(50);
            }
            else {
                setLight(16, false);
                System.Threading.Thread.Sleep(10);
            }
            if (led == "green")
            {
                setLight(18, true);
                System.Threading.Thread.Sleep(10);
            }
            else {
                setLight(18, false);
                System.Threading.Thread.Sleep(10);
            }
            if (led == "red")
            {
                setLight(17, true);
                System.Threading.Thread.Sleep(10);
            }
            else {
                setLight(17, false);
                System.Threading.Thread.Sleep(10);
            }
            if (led == "locker")
            {
                setLight(18, true);
                setLight(19, true);
                System.Threading.Thread.Sleep(10);
            }
            else
            {
                // Example with "green": coil 18, switched on above, is left alone here, so green
                // stays lit while 19 goes off.
                if (led != "green") setLight(18, false);
                setLight(19, false);
                System.Threading.Thread.Sleep(10);
            }
               
        }

        /// <summary>
        /// Logs the coil number, then writes one coil with SendFc5 on lampSlaveAddress. Exceptions
        /// are logged and not rethrown, so setWarning continues with the next coil.
        /// </summary>
        public void setLight(int no,bool flag)
        {
            try
            {
                Log.WriteLog("Send::"+no);
                mb.SendFc5(lampSlaveAddress, (ushort)no, flag);
            }
            catch (Exception ex)
            {
                Log.WriteLog("Error" + ex.ToString());
            }
        }

    }

    /// <summary>
    /// One register layout. Every field except num is a register offset from startAddress, and
    /// two-register floats occupy offset and offset + 1. num == 3 marks the layout that several
    /// methods treat specially, and an offset of 0 on that layout marks a register it doesn't have.
    /// </summary>
    public class scalePos
    {
        public int num;

        public int net;
        public int tare;
        public int isStable;
        public int unit;
        public int doTare;
        public int doCmd;
        public int zero;
        public int std;
        public int Increment;
        public int max;
    }

    /// <summary>
    /// Settings passed to SetScaleStd and returned by GetScaleStd: capacity, unit text, and in
    /// digital the raw increment code.
    /// </summary>
    public class stdData
    {
        public float max;
        public string unit;
        public int digital;
        public float increment;
    }

    /// <summary>
    /// Four-channel variant on two slaves. Each method first rewrites slaveAddress and folds the
    /// scale number: 0 and 1 go to slave 1 at positions 0 and 1, 2 goes to slave 2 at position 0,
    /// and any larger number goes to slave 2 at position 1. Because slaveAddress is instance state,
    /// the choice made by one call stays in effect for the next.
    /// </summary>
    public class ScalesST550s : ScalesInf
    {
        private string _portName;
        private modbus mb = new modbus();
        private int _baudRate;
        private Parity _parity;
        private int _dataBits;
        private StopBits _stopBits;
        private configs _cfg;
        /// <summary>
        /// Has four slots, but after folding only positions 0 and 1 are ever indexed.
        /// </summary>
        private scalePos[] _scalePos = new scalePos[4];
        private float _Increment = 0;
        private int _digital = 2;

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="cfg">配置</param>
        /// <param name="baudRate">波特率</param>
        /// <param name="parity">奇偶校验</param>
        /// <param name="dataBits">数据位</param>
        /// <param name="stopBits">停止字节</param>


        public void init(configs cfg, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            _portName = cfg.server;
            _baudRate = baudRate;
            _parity = parity;
            _dataBits = dataBits;
            _stopBits = stopBits;

            #region

            // s3 and s4 repeat the offsets of s1 and s2 because both slaves are read through the
            // same register map.
            scalePos s1 = new scalePos();
            scalePos s2 = new scalePos();
            scalePos s3 = new scalePos();
            scalePos s4 = new scalePos();
            s1.num = 1;
            s2.num = 2;
            s3.num = 3;
            s3.num = 4;
            s1.net = 0;
            s2.net = 4;
            s3.net = 0;
            s4.net = 4;

            s1.tare = 2;
            s2.tare = 6;
            s3.tare = 2;
            s4.tare = 6;

            s1.isStable = 8;
            s2.isStable = 9;
            s3.isStable = 8;
            s4.isStable = 9;


            s1.doTare = 18;
            s2.doTare = 20;
            s3.doTare = 18;
            s4.doTare = 20;


            s1.doCmd = 22;
            s2.doCmd = 23;
            s3.doCmd = 22;
            s4.doCmd = 23;

            s1.max = 10;
            s2.max = 12;
            s3.max = 10;
            s4.max = 12;

            s1.zero = 24;
            s2.zero = 25;
            s3.zero = 24;
            s4.zero = 25;

            s1.unit = 16;
            s2.unit = 17;
            s3.unit = 16;
            s4.unit = 17;

            s1.Increment = 14;
            s2.Increment = 15;
            s3.Increment = 14;
            s4.Increment = 15;


            s1.std = 26;
            s2.std = 28;
            s3.std = 26;
            s4.std = 28;

            scalePos[] ss = new scalePos[4] { s1, s2, s3, s4 };

            int i = 0;
            // Each entry's no selects from ss, 0 to 3. More than four entries, or a no outside
            // that range, throws IndexOutOfRangeException.
            foreach (var scal in _cfg.lists)
            {
                _scalePos[i] = ss[scal.no];
                i++;
            }

            #endregion

            try
            {
                // The port opens once and serves both slaves, since only the slave address changes
                // between calls.
                mb.Open(cfg.server, baudRate, dataBits, parity, stopBits);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool DoScaleZeroCmd(int scaleNo, bool b)
        {
            byte by = 0;
            // Example: scaleNo 3 selects slave 2 and index 1, so a layout-2 entry there receives
            // value 1 at register 23.
            if (scaleNo > 1)
            {
                slaveAddress = byte.Parse("2");

                if (scaleNo == 2)
                {
                    scaleNo = 0;
                }
                else
                {
                    scaleNo = 1;
                }
            }
            else
            {
                slaveAddress = byte.Parse("1");
            }

            // Uses the folded index, so it depends on configuration entries 0 and 1 having filled
            // the first two slots.
            ushort registerAddress = (ushort)_scalePos[scaleNo].doCmd;

            by = SetBits(by, 1, 7);

            byte a1 = 0;
            byte[] b1 = new byte[] { a1, by };
            short a2 = ToShort(b1);

            mb.SendFc16(slaveAddress, registerAddress, 1, new short[] { 1 });
            return true;
        }

        public bool DoScaleClearTare(int scaleNo, bool b)
        {
            byte by = 0;
            if (scaleNo > 1)
            {
                slaveAddress = byte.Parse("2");

                if (scaleNo == 2)
                {
                    scaleNo = 0;
                }
                else
                {
                    scaleNo = 1;
                }
            }
            else
            {
                slaveAddress = byte.Parse("1");
            }
            ushort registerAddress = (ushort)_scalePos[scaleNo].doCmd;

            by = SetBits(by, 1, 2);

            byte a1 = 0;
            byte[] b1 = new byte[] { by, a1 };
            short a2 = ToShort(b1);

            // Value 4 sets bit 2 of the command register on the chosen slave.
            mb.SendFc16(slaveAddress, registerAddress, 1, new short[] { 4 });

            return true;
        }

        public bool DoScalePushButtonTare(int scaleNo, bool b)
        {
            if (scaleNo > 1)
            {
                slaveAddress = byte.Parse("2");

                if (scaleNo == 2)
                {
                    scaleNo = 0;
                }
                else
                {
                    scaleNo = 1;
                }
            }
            else
            {
                slaveAddress = byte.Parse("1");
            }
            byte by = 0;

            ushort registerAddress = (ushort)_scalePos[scaleNo].doCmd;

            by = SetBits(by, 1, 1);

            byte a1 = 0;
            byte[] b1 = new byte[] { a1, by };
            short a2 = ToShort(b1);

            // Value 2 sets bit 1 of the command register on the chosen slave.
            mb.SendFc16(slaveAddress, registerAddress, 1, new short[] { 2 });

            return true;
        }

        public bool DoScaleZeroStdCmd(int scaleNo)
        {
            if (scaleNo > 1)
            {
                slaveAddress = byte.Parse("2");

                if (scaleNo == 2)
                {
                    scaleNo = 0;
                }
                else
                {
                    scaleNo = 1;
                }
            }
            else
            {
                slaveAddress = byte.Parse("1");
            }
            ushort registerAddress = (ushort)_scalePos[scaleNo].zero;
            if (_scalePos[scaleNo].num != 3)
            {
                mb.SendFc16(slaveAddress, registerAddress, 1, new short[] { 1 });
            }

            return true;
        }

        public bool DoScaleWeightStdCmd(int scaleNo, float weight)
        {
            if (scaleNo > 1)
            {
                slaveAddress = byte.Parse("2");

                if (scaleNo == 2)
                {
                    scaleNo = 0;
                }
                else
                {
                    scaleNo = 1;
                }
            }
            else
            {
                slaveAddress = byte.Parse("1");
            }
            ushort registerAddress = (ushort)_scalePos[scaleNo].std;
            if (_scalePos[scaleNo].num != 3)
            {
                mb.SendFc16(slaveAddress, registerAddress, 2, float2short(weight));
            }

            return true;
        }

        public bool SetScaleStd(int scaleNo, stdData stddata)
        {
            if (scaleNo > 1)
            {
                slaveAddress = byte.Parse("2");

                if (scaleNo == 2)
                {
                    scaleNo = 0;
                }
                else
                {
                    scaleNo = 1;
                }
            }
            else
            {
                slaveAddress = byte.Parse("1");
            }

            // Same write sequence as the single-slave class, but with no layout-3 guard, so every
            // folded position is written.
            ushort ps = (ushort)_scalePos[scaleNo].unit;
            short unit = (short)(stddata.unit == "kg" ? 0 : (stddata.unit == "g" ? 2 : 1));

            mb.SendFc16(slaveAddress, ps, 1, new short[] { unit });

            ps = (ushort)_scalePos[scaleNo].Increment;
            mb.SendFc16(slaveAddress, ps, 1, new short[] { (short)stddata.digital });

            ps = (ushort)_scalePos[scaleNo].max;
            mb.SendFc16(slaveAddress, ps, 2, float2short(stddata.max));

            return true;
        }

        public stdData GetScaleStd(int scale)
        {
            if (scale > 1)
            {
                slaveAddress = byte.Parse("2");

                if (scale == 2)
                {
                    scale = 0;
                }
                else
                {
                    scale = 1;
                }
            }
            else
            {
                slaveAddress = byte.Parse("1");
            }
            stdData sd = new stdData();
            short[] scalestatus = new short[60];
            // One block read of registers 0-29 from whichever slave the folding picked.
            mb.SendFc3(slaveAddress, startAddress, numberOfPoints, ref scalestatus);
            sd.max = convertFloat(scalestatus, (ushort)_scalePos[scale].max);

            int ps = (ushort)_scalePos[scale].Increment;
            sd.digital = scalestatus[ps];

            ps = (ushort)_scalePos[scale].unit;
            sd.unit = scalestatus[ps] == 0 ? "kg" : (scalestatus[ps] == 2 ? "g" : "lb");
            return sd;
        }

        public bool DoScaleTareCmd(int scaleNo, float tare)
        {
            if (scaleNo > 1)
            {
                slaveAddress = byte.Parse("2");

                if (scaleNo == 2)
                {
                    scaleNo = 0;
                }
                else
                {
                    scaleNo = 1;
                }
            }
            else
            {
                slaveAddress = byte.Parse("1");
            }
            ushort ps = (ushort)_scalePos[scaleNo].doTare;
            // The preset tare goes out as two registers (18-19 or 20-21) on the chosen slave.
            mb.SendFc16(slaveAddress, ps, 2, float2short(tare));

            return true;
        }

        public decimal GetScaleDisplayGross(int scaleNo)
        {
            return 1;
        }

        public void GetScaleWeight(scaleData sd, int scale)
        {
            if (scale > 1)
            {
                slaveAddress = byte.Parse("2");

                if (scale == 2)
                {
                    scale = 0;
                }
                else
                {
                    scale = 1;
                }
            }
            else
            {
                slaveAddress = byte.Parse("1");
            }
            short[] scalestatus = new short[60];
            // The read goes to the slave set just above, so a channel's values come only from its
            // own slave.
            mb.SendFc3(slaveAddress, startAddress, numberOfPoints, ref scalestatus);

            if (sd == null)
            {
                sd = new scaleData();
            }

            sd.net = this.convertFloat(scalestatus, (ushort)_scalePos[scale].net);
            sd.tare = this.convertFloat(scalestatus, (ushort)_scalePos[scale].tare);
            sd.isStable = true;
            int ps = (ushort)_scalePos[scale].unit;
            // Unlike the single-slave class, the unit text is decoded from the device register
            // here.
            if (_scalePos[scale].num!=3)
            {
                sd.unit = scalestatus[ps] == 0 ? "kg" : (scalestatus[ps] == 2 ? "g" : "lb");
            }
            else
            {
                // A layout with num 3 reads only 0 as "kg" and every other code as "g".
                sd.unit = scalestatus[ps] == 0 ? "kg" : "g";
            }
            // As in the single-slave class, the increment code comes from register 14 or 15 by
            // folded position.
            ps = scale == 0 ? 14 : 15;

            switch (scalestatus[ps])
            {
                case 0:
                    sd.Increment = 0.0001f;
                    sd.Digitals = 4;
                    break;
                case 1:
                    sd.Increment = 0.0002f;
                    sd.Digitals = 4;
                    break;
                case 2:
                    sd.Increment = 0.0005f;
                    sd.Digitals = 4;
                    break;
                case 3:
                    sd.Increment = 0.001f;
                    sd.Digitals = 3;
                    break;
                case 4:
                    sd.Increment = 0.002f;
                    sd.Digitals = 3;
                    break;
                case 5:
                    sd.Increment = 0.005f;
                    sd.Digitals = 3;
                    break;
                case 6:
                    sd.Increment = 0.01f;
                    sd.Digitals = 2;
                    break;
                case 7:
                    sd.Increment = 0.02f;
                    sd.Digitals = 2;
                    break;
                case 8:
                    sd.Increment = 0.05f;
                    sd.Digitals = 2;
                    break;
                case 9:
                    sd.Increment = 0.1f;
                    sd.Digitals = 1;
                    break;
                case 10:
                    sd.Increment = 0.2f;
                    sd.Digitals = 1;
                    break;
                case 11:
                    sd.Increment = 0.5f;
                    sd.Digitals = 1;
                    break;
                case 12:
                    sd.Increment = 1.0f;
                    sd.Digitals = 0;
                    break;
                case 13:
                    sd.Increment = 2.0f;
                    sd.Digitals = 0;
                    break;
                case 14:
                    sd.Increment = 5f;
                    sd.Digitals = 0;
                    break;
                case 15:
                    sd.Increment = 10f;
                    sd.Digitals = 0;
                    break;
                case 16:
                    sd.Increment = 20f;
                    sd.Digitals = 0;
                    break;
                case 17:
                    sd.Increment = 50f;
                    sd.Digitals = 0;
                    break;
                default:
                    sd.Digitals = 0;
                    break;
            }

            // In this class _Increment and _digital are never loaded, so this branch gives 0 and
            // 2.
            if (_scalePos[scale].num == 3)
            {
                sd.Increment = _Increment;
                sd.Digitals = _digital;
            }

            ps = (ushort)_scalePos[scale].isStable;
            sd.isStable = (scalestatus[ps] == 0 ? true : false);
        }

        private float convertFloat(short[] values, int pos)
        {
            short[] tem = new short[2] { values[pos], values[pos + 1] };
            float[] temWeight = new float[1];
            Buffer.BlockCopy(tem, 0, temWeight, 0, 4);
            return temWeight[0];
        }

        private short[] float2short(float f)
        {
            short[] values = new short[2];

            float[] temVal = new float[] { f };

            Buffer.BlockCopy(temVal, 0, values, 0, 4);

            return values;
        }

        public bool IsScaleMotion()
        {
            return false;
        }

        public bool IsScaleOverCapacity()
        {
            return false;
        }

        public bool IsScaleUnderZero()
        {
            return false;
        }

        /// <summary>
        /// 设置对应的二进制位
        /// </summary>
        /// <param name="_word">16位二进制数</param>
        /// <param name="value">设置的值</param>
        /// <param name="offset">位偏移</param>
        /// <returns></returns>
        public static byte SetBits(byte _word, byte value, int offset)
        {
            //将对应的bit位设值为value[0]或value[1]
            byte shiftedValue = (byte)(value << offset);
            byte keptBits = (byte)(~shiftedValue & _word);

            return (byte)(shiftedValue | keptBits);
        }

        /// <summary>
        /// 转化成16位的short类型
        /// </summary>
        /// <param name="numberBytes"></param>
        /// <returns></returns>
        public static short ToShort(byte[] numberBytes)
        {
            //获取short类型数据
            return BitConverter.ToInt16(numberBytes, 0);
        }
        /// <summary>
        /// Parses the tare text before sending anything, so invalid text throws FormatException
        /// after slaveAddress has already been switched.
        /// </summary>
        public bool DoScaleKeyboardTare(int scalno, string tare, bool errorPromptFlag)
        {
            if (scalno > 1)
            {
                slaveAddress = byte.Parse("2");

                if (scalno == 2)
                {
                    scalno = 0;
                }
                else
                {
                    scalno = 1;
                }
            }
            else
            {
                slaveAddress = byte.Parse("1");
            }
            ushort ps = (ushort)_scalePos[scalno].doTare;
            mb.SendFc16(slaveAddress, ps, 2, float2short(float.Parse(tare)));

            return true;
        }

        public bool DoScaleDisplayBlankSwitch(int scalno, bool blankDisplayFlag)
        {
            return true;
        }

        public double GetScaleIncrement(int scalno)
        {
            // Each getter re-reads the device through GetScaleWeight, which also sets slaveAddress
            // for this scale.
            GetScaleWeight(sd, scalno);
            return sd.Increment;
        }

        public string GetScaleAll(int scalno)
        {
            GetScaleWeight(sd, scalno);
            // Same nine-field layout as the single-slave class.
            return (sd.net + sd.tare) + ";" + sd.tare + ";" + sd.net + ";" + sd.unit + ";" + (sd.isStable ? "1" : "0") + ";" + "0" + ";0;" + sd.Increment + ";" + sd.Digitals;
        }

        public string GetScaleDisplayUint(int scalno)
        {
            GetScaleWeight(sd, scalno);
            return sd.unit;
        }

        string ScalesInf.GetScaleDisplayGross(int scalno)
        {
            GetScaleWeight(sd, scalno);
            return (sd.net + sd.tare).ToString();
        }

        public string GetScaleDisplayTare(int scalno)
        {
            GetScaleWeight(sd, scalno);
            return sd.tare.ToString();
        }

        public string GetScaleDisplayNet(int scalno)
        {
            GetScaleWeight(sd, scalno);
            return sd.net.ToString();
        }

        public string[] GetScaleDisplayGNTUTSinfo(int scalno)
        {
            return null;
        }

        public bool IsScaleNetMode(int scalno)
        {
            return true;
        }

        public bool IsScaleMotion(int scalno)
        {
            return false;
        }

        public bool IsScaleOverCapacity(int scalno)
        {
            return false;
        }

        public bool IsScaleUnderZero(int scalno)
        {
            return false;
        }

        /// <summary>
        /// Starts at 1 and is overwritten by the folding at the start of every scale method.
        /// </summary>
        private byte slaveAddress = byte.Parse("1");
        private ushort startAddress = 0;
        /// <summary>
        /// Stays 30 in this class, which covers registers 0-29, the highest used being std at
        /// 28-29.
        /// </summary>
        private ushort numberOfPoints = 30;
        private scaleData sd = new scaleData();
        /// <summary>
        /// Always opens at 38400 baud, 8 data bits, no parity and one stop bit. The configuration's
        /// serial and slave fields are not consulted.
        /// </summary>
        public void init(configs cfg)
        {
            this._cfg = cfg;
            
            this.init(cfg, 38400, Parity.None, 8, StopBits.One);
        }

        /// <summary>
        /// Lamps are not driven by this class, so the call has no effect.
        /// </summary>
        public void setWarning(string led)
        {
        }


    }

}
