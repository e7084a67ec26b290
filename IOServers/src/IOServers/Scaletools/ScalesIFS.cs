/*
 * Drives up to three weighing channels of one Modbus device over a serial port through the mb
 * object. init fills a table of register offsets for each channel and opens the port. After that,
 * each command or read looks up the caller's channel index in that table before a function-16
 * write or a function-3 read. Weight reads go through GetScaleWeight, which fills the shared sd
 * object and takes digits, unit and increment from _cfg; the display methods and GetScaleAll call
 * it and then format sd's fields. Because of this, init(configs) must run first. Multi-word values
 * are packed and unpacked with Buffer.BlockCopy helpers that order the two 16-bit words in
 * different ways.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Collections;
namespace IOServers.Scaletools
{
    public class ScalesIFS : ScalesInf
    {
        /// <summary>
        /// Serial settings stored by init; the port itself is opened with init's arguments, not
        /// with these fields.
        /// </summary>
        private string _portName ; //串口名
        private int _baudRate;  //波特率
        private Parity _parity;  //检验位
        private int _dataBits; //数位
        private StopBits _stopBits; //停止位

        /// <summary>
        /// The single Modbus connection, opened in init and used by every command and read in this
        /// class.
        /// </summary>
        modbus mb = new modbus();
        /// <summary>
        /// Per-channel register offsets indexed by scaleNo 0..2; the entries stay null until init
        /// runs, so any call before init, or with an index outside 0..2, throws.
        /// </summary>
        private scalePos[] _scalePos = new scalePos[3];
     
        private float _Increment = 0f;

        /// <summary>
        /// Count of divisions by ten applied to raw weights; GetScaleWeight overwrites it from the
        /// config on each call.
        /// </summary>
        private int _digital = 2;  //增量倍率

        private string _unit = "kg";

        /// <summary>
        /// Every request in this class goes to Modbus unit 1.
        /// </summary>
        private byte slaveAddress = byte.Parse("1");
        private ushort startAddress = 0;
        /// <summary>
        /// Word count of the block that GetScaleStd reads from startAddress 0.
        /// </summary>
        private ushort numberOfPoints = 103;

        /// <summary>
        /// Shared result buffer: each display method refills it through GetScaleWeight, so each
        /// call overwrites the values from the previous call.
        /// </summary>
        private scaleData sd = new scaleData();
        private configs _cfg;
        /// <summary>
        /// Builds the channel table and then opens the port; it does not set _cfg, which
        /// GetScaleWeight needs, so callers go through init(configs).
        /// </summary>
        public void init(configs cfg, int baudRate, Parity parity, int dataBits, StopBits stopBits )
        {
            _portName = cfg.server;
            _baudRate = baudRate;
            _parity = parity;
            _dataBits = dataBits;
            _stopBits = stopBits;
            scalePos scalePos0 = new scalePos();
            scalePos scalePos1 = new scalePos();
            scalePos scalePos2 = new scalePos();
            // num identifies the channel as 1, 2 or 3; DoScaleZeroCmd and GetScaleStd test num ==
            // 3 to skip the third channel.
            scalePos0.num = 1;
            scalePos1.num = 2;
            scalePos2.num = 3;

            scalePos0.net = 2;
            scalePos1.net = 4;
            scalePos2.net = 30;

            scalePos0.tare = 4;
            scalePos1.tare = 6;
            scalePos2.tare = 32;

            scalePos0.isStable = 8;
            scalePos1.isStable = 9;
            scalePos2.isStable = 34;

            scalePos0.doTare = 18;
            scalePos1.doTare = 20;
            scalePos2.doTare = 36;

            scalePos0.doCmd = 39;
            scalePos1.doCmd = 23;
            scalePos2.doCmd=38;

            // Channel 3 gets 0 for its max, zero, Increment and std offsets.
            scalePos0.max = 10;
            scalePos1.max = 12;
            scalePos2.max = 0;

            scalePos0.zero =98;
            scalePos1.zero =25;
            scalePos2.zero = 0;

            scalePos0.unit = 16;
            scalePos1.unit = 17;
            scalePos2.unit = 35;

            scalePos0.Increment = 102;
            scalePos1.Increment = 15;
            scalePos2.Increment = 0;

            scalePos0.std = 18;
            scalePos1.std = 28;
            scalePos2.std = 0;

            //初始化秤数据位置
            _scalePos[0] = scalePos0;
            _scalePos[1] = scalePos1;
            _scalePos[2] = scalePos2;
            try
            {
                // The port is opened only after the table is filled; an exception from Open
                // reaches the caller.
                mb.Open(cfg.server, baudRate, dataBits, parity, stopBits);
            }
            catch (Exception e)
            {
                throw e;
            }


        }

        /// <summary>
        /// 置零
        /// </summary>
        /// <param name="scaleNo"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public bool DoScaleZeroCmd(int scaleNo, bool b)
        {
            ushort registerAddress = (ushort)_scalePos[scaleNo].zero;

            // Writes one register at the channel's zero offset with the first half of
            // float2short(65535). Channel 3 has no zero register, so nothing is sent for it.
            if (_scalePos[scaleNo].num != 3)
            {
                mb.SendFc16(slaveAddress, registerAddress, 1, float2short(65535));
            }
            return true;
        }

        /// <summary>
        /// 去皮开关
        /// </summary>
        /// <param name="scaleNo"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public bool DoScaleClearTare(int scaleNo, bool b)
        {
            // Writes a single 0 word to the channel's doCmd register; DoScalePushButtonTare writes
            // 1 to the same register. The bool argument is not read.
            ushort registerAddress = (ushort)_scalePos[scaleNo].doCmd;
            short[] outbuf = new short[1];
            mb.SendFc16(slaveAddress, registerAddress, 1, outbuf);

            return true;
        }

        /// <summary>
        /// 按键去皮
        /// </summary>
        /// <param name="scaleNo"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public bool DoScalePushButtonTare(int scaleNo, bool b)
        {
            ushort registerAddress = (ushort)_scalePos[scaleNo].doCmd;
            // Same register as DoScaleClearTare, but with the value 1.
            mb.SendFc16(slaveAddress, registerAddress, 1, new short[1]{1});

            return true;

        }
        /// <summary>
        /// 标准物质判别
        /// </summary>
        /// <param name="scaleNo"></param>
        /// <returns></returns>
        public bool DoScaleZeroStdCmd(int scaleNo)
        {

            // Uses the fixed address 16 whatever scaleNo is. The int constant is converted to
            // float, so 2147483647 becomes 2147483648 before float2short splits its four bytes
            // into two words.
            ushort registerAddress = 16;

            mb.SendFc16(slaveAddress, registerAddress, 2, float2short(2147483647));
            return true;
        }
        /// <summary>
        /// 转换为ushort 类型
        /// </summary>
        /// <param name="f"></param>
        /// <returns></returns>
        public ushort[] int2short(int f)
        {

            // Splits an int into two words with the high word first; on a little-endian machine
            // 0x00012345 copies to {0x2345, 0x0001} and the swap gives {0x0001, 0x2345}.
            ushort[] shorts = new ushort[2];
            int[] dd = new[] {  f };

            Buffer.BlockCopy(dd, 0, shorts, 0, 4);
            ushort i1 = shorts[1];
            shorts[1] = shorts[0];
            shorts[0] = i1;
            return shorts;
        }
        /// <summary>
        /// 标准重量
        /// </summary>
        /// <param name="scaleNo"></param>
        /// <param name="weight"></param>
        /// <returns></returns>
        public bool DoScaleWeightStdCmd(int scaleNo, int weight)
        {
            // Writes the constant float to the channel's std register, waits 200 ms, then writes
            // the weight as a float to the fixed address 20. The float overload further down sends
            // nothing and returns false.
            ushort registerAddress = (ushort)_scalePos[scaleNo].std;
            mb.SendFc16(slaveAddress, registerAddress, 2, float2short(2147483647));
            Thread.Sleep(200);

            registerAddress = 20;

            mb.SendFc16(slaveAddress, registerAddress, 2, float2short(weight));
            return true;
        }

        /// <summary>
        /// 获取分度值
        /// </summary>
        /// <param name="scaleNo"></param>
        /// <returns></returns>
        public int GetScaleDiv(int scaleNo)
        {
            // Returns one word read from the channel's Increment offset as a signed 16-bit value;
            // for channel 3 that offset is 0, so register 0 is read.
            ushort startAddress = (ushort)_scalePos[scaleNo].Increment;

            short[] shorts = new short[1];
            mb.SendFc3(slaveAddress, startAddress,1, ref shorts);

            return shorts[0];
        }


        /// <summary>
        /// 设置分度值
        /// </summary>
        /// <param name="scaleNo"></param>
        /// <param name="divisions"></param>
        /// <returns></returns>
        public bool SetScaleDiv(int scaleNo, int divisions)
        {
            ushort startAddress = (ushort)_scalePos[scaleNo].Increment;

            // The cast keeps only the low 16 bits, e.g. 70000 becomes 4464.
            short[] s = new short[] { (short)divisions };
            mb.SendFc16(slaveAddress, startAddress, 1, s);


            return true;
        }

        /// <summary>
        /// 设置标准物质
        /// </summary>
        /// <param name="scaleNo"></param>
        /// <param name="stddata"></param>
        /// <returns></returns>
        public bool SetScaleStd(int scaleNo, stdData stddata)
        {
            
            // Writes digital to the Increment register and then max as a two-word float at the max
            // offset; stddata.unit is not sent.
            ushort startAddress = (ushort)_scalePos[scaleNo].Increment;
            short[] s = new short[] { (short)(stddata.digital) };
            mb.SendFc16(slaveAddress, startAddress, 1, s);

   
            startAddress = (ushort)_scalePos[scaleNo].max;
            mb.SendFc16(slaveAddress, startAddress, 2, float2short( stddata.max));
            return true;
        }

        /// <summary>
        /// 获取标准物质数据
        /// </summary>
        /// <param name="scale"></param>
        /// <returns></returns>
        public stdData GetScaleStd(int scale)
        {

            if (_scalePos[scale].num == 3)
            {
                return new stdData();
            }

            stdData stdD = new stdData();
            short[] shorts1 = new short[numberOfPoints];

            // Reads numberOfPoints (103) words from address 0, so the max, Increment and unit
            // offsets of channels 1 and 2 (10, 12, 102, 15, 16, 17) lie inside the block.
            mb.SendFc3(slaveAddress, startAddress, numberOfPoints, ref shorts1);
            // convertFloat keeps the words in read order, matching float2short, so a max written
            // by SetScaleStd reads back unchanged.
            stdD.max = convertFloat(shorts1, (ushort)_scalePos[scale].max);

            int incrementPos = (ushort)_scalePos[scale].Increment;
            stdD.digital = shorts1[incrementPos];

            int unitPos = (ushort)_scalePos[scale].unit;
            // Unit code 0 maps to "kg", 2 maps to "g", and any other value maps to "lb".
            stdD.unit = shorts1[unitPos] == 0 ? "kg" : shorts1[unitPos] == 2 ? "g" : "lb";

            return stdD;
        }

        /// <summary>
        /// 设置去皮值
        /// </summary>
        /// <param name="scaleNo"></param>
        /// <param name="tare"></param>
        /// <returns></returns>
        public bool DoScaleTareCmd(int scaleNo, float tare)
        {
            ushort registerAddress = (ushort)_scalePos[scaleNo].doTare;
            mb.SendFc16(slaveAddress, registerAddress, 2, float2short(tare));

            return true;
        }

        public decimal GetScaleDisplayGross(int scaleNo)
        {
            return 1;
        }

        /// <summary>
        /// 获取秤的重量
        /// </summary>
        /// <param name="sd"></param>
        /// <param name="scale"></param>
        public void GetScaleWeight(scaleData sd, int scale)
        {
            // Reads six words starting at address 114 and throws when SendFc3 reports failure.
            ushort startAddress = 114;
            ushort numberOfPoints =6;
            short[] shorts =new short[6];
            if (!mb.SendFc3(slaveAddress, startAddress, numberOfPoints, ref shorts))
            {
                throw new InvalidOperationException("weight not read");
            }
            if (sd == null)
            {
                sd = new scaleData();
            }

            // convertInt treats values[pos] as the high word, e.g. {0x0001, 0x86A0} gives 100000.
            sd.net = convertInt(shorts, (ushort)_scalePos[scale].net);
             sd.tare = convertInt(shorts, (ushort)_scalePos[scale].tare);

            // Digits, unit and increment are parsed from the config entry at index scale on every
            // call; non-numeric text makes int.Parse or float.Parse throw.
            _digital = int.Parse( _cfg.lists[scale].digital);
            sd.unit = _cfg.lists[scale].unit;
            sd.Increment = float.Parse(_cfg.lists[scale].increament);
            sd.Digitals = _digital;

            // Worked example: raw net 1234567 with unit "kg" and digital 2 becomes 1234.567 after
            // the division by 1000, then 12.34567 after two divisions by ten.
            if (sd.unit == "kg")
            {
                sd.net = sd.net / 1000f;
                sd.tare = sd.tare / 1000f;
            }
            for (var i = 0; i < _digital; i++)
            {
                sd.net = sd.net / 10f;
                sd.tare = sd.tare / 10f;
            }
            short[] buffer16 = new short[1];
            // The status word at address 42 is read separately, and the return value of this read
            // is not checked.
            mb.SendFc3(slaveAddress, 42, 1, ref buffer16);
            // int2byte puts the high byte first, so bi[8] is bit 0 of the register; for example,
            // 0x0001 gives bytes {0x00, 0x01} and isStable is true.
            byte[] states = int2byte(buffer16[0]);
            BitArray bi;
            bi = byte2bit(states);
            sd.isStable = bi[8];
        }
      

        /// <summary>
        /// BitArray numbers the bits of each byte from least significant first, and the bytes in
        /// array order.
        /// </summary>
        public static BitArray byte2bit(byte[] myBytes)
        {
            return new BitArray(myBytes);
        }


        /// <summary>
        /// Copies the low two bytes of f and swaps them into big-endian order; on a little-endian
        /// machine 0xABCD gives {0xAB, 0xCD}.
        /// </summary>
        private byte[] int2byte(int f)
        {
            byte[] bytes = new byte[2];
            int[] dd = new[] { f };

            Buffer.BlockCopy(dd, 0, bytes, 0, 2);
            byte i1 = bytes[0];
            bytes[0] = bytes[1];
            bytes[1] = i1;
            return bytes;
        }
        /// <summary>
        /// 读取信息
        /// </summary>
        /// <param name="values"></param>
        /// <param name="pos"></param>
        /// <returns></returns>
        private int byte2int(byte[] values, int pos)
        {
            // Reads the big-endian word number pos from a byte array whose data start at byte 3;
            // for example, bytes 3 and 4 equal to 0x01 and 0x02 give 258 for pos 0.
            byte[] dd = new byte[2];
            dd[0] = values[pos * 2 + 3];
            dd[1] = values[pos * 2 + 4];

            return (dd[0] << 8) + dd[1];

        }
        /// <summary>
        /// 转换整型
        /// </summary>
        /// <param name="values"></param>
        /// <param name="pos"></param>
        /// <returns></returns>
        private int convertInt(short[] values, int pos)
        {
            // The swap puts values[pos] in the high half of the int on a little-endian machine.
            short[] data = { values[pos + 1], values[pos] };

            int[] result = new int[1];

            Buffer.BlockCopy(data, 0, result, 0, 4);
            return result[0];
        }
        /// <summary>
        /// 转换浮点数
        /// </summary>
        /// <param name="values"></param>
        /// <param name="pos"></param>
        /// <returns></returns>
        private float convertFloats(short[] values, int pos)
        {
            // Same word swap as convertInt, but the four bytes are reinterpreted as a float.
            short[] data = { values[pos + 1], values[pos] };

            float[] result = new float[1];

            Buffer.BlockCopy(data, 0, result, 0, 4);
            return result[0];
        }


        /// <summary>
        /// 转换浮点数
        /// </summary>
        /// <param name="values"></param>
        /// <param name="pos"></param>
        /// <returns></returns>
        private float convertFloat(short[] values, int pos)
        {
            // No swap: values[pos] is the low word, which is the order float2short produces.
            short[] data = { values[pos], values[pos + 1] };
            float[] result = new float[1];

            Buffer.BlockCopy(data, 0, result, 0, 4);
            return result[0];
        }

        /// <summary>
        /// On a little-endian machine the low word comes first, e.g. 1.0f (0x3F800000) gives
        /// {0x0000, 0x3F80}.
        /// </summary>
        private short[] float2short(float f)
        {
            short[] shorts = new short[2];
            float[] dd = new[] { f };

            Buffer.BlockCopy(dd, 0, shorts, 0, 4);

            return shorts;


        }
        public bool IsScaleMotion()
        {
            return false;
        }

        /// <summary>
        /// 判断秤是否超量程
        /// </summary>
        /// <returns></returns>
        public bool IsScaleOverCapacity()
        {
            return false;
        }

        /// <summary>
        /// 判断秤是否负量程
        /// </summary>
        /// <returns></returns>
        public bool IsScaleUnderZero()
        {
            return false;
        }

        /// <summary>
        /// Since keptBits is _word without the shifted bits, the result equals _word | (value
        /// &lt;&lt; offset); e.g. _word 0b1010 with value 1 at offset 0 gives 0b1011, and value 0
        /// returns _word unchanged.
        /// </summary>
        public static byte SetBits(byte _word, byte value, int offset)
        {
            byte shiftedValue = (byte)(value << offset);

            byte keptBits = (byte)(~shiftedValue & _word);

            return (byte)(shiftedValue | keptBits);

        }

        /// <summary>
        /// Reads the first two bytes in machine byte order and throws if fewer than two are given.
        /// </summary>
        public static short ToShort(byte[] numberBytes)
        {
            return BitConverter.ToInt16(numberBytes, 0);
        }

        public bool DoScaleKeyboardTare(int scalno, string tare, bool errorPromptFlag)
        {
            ushort registerAddress = (ushort)_scalePos[scalno].doTare;
           
            // float.Parse uses the current culture and throws on text that is not a number.
            mb.SendFc16(slaveAddress, registerAddress, 2, float2short(float.Parse(tare)));

            return true;
        }

        public bool DoScaleDisplayBlankSwitch(int scalno, bool blankDisplayFlag)
        {
            return true;
        }

        public double GetScaleIncrement(int scalno)
        {

            // Runs a full weight poll, but the value returned is the configured increment that
            // GetScaleWeight copies into sd.
            GetScaleWeight(sd, scalno);
            return sd.Increment;
        }

        public string GetScaleAll(int scalno)
        {

            GetScaleWeight(sd, scalno);

            // Gross, tare, net and stable come from the register reads; unit, Increment and Digitals
            // are the configured ones. The over-capacity and negative fields are always 0.
            return (sd.net + sd.tare) + ";" + sd.tare + ";" + (sd.net) + ";" + sd.unit + ";" + (sd.isStable ? "1" : "0") + ";0;0;" + sd.Increment.ToString() + ";"+sd.Digitals.ToString();
            //1078.890;10.110;1068.780;kg;1;0;0;0.020;3
        }

        public string GetScaleDisplayUint(int scalno)
        {
            GetScaleWeight(sd, scalno);

            return sd.unit;
        }

        /// <summary>
        /// Explicit interface member, so calls through ScalesInf land here; the public decimal
        /// GetScaleDisplayGross above returns the constant 1 and is reached only through a
        /// ScalesIFS reference.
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
        /// Stores _cfg before the port is opened with 9600 baud, no parity, 8 data bits and 1 stop
        /// bit, because the five-argument init does not set it.
        /// </summary>
        public void init(configs cfg)
        {
            _cfg = cfg;
            init(cfg,9600,Parity.None,8,StopBits.One);
        }
        /// <summary>
        /// 标准重量开关
        /// </summary>
        /// <param name="scalno"></param>
        /// <param name="weight"></param>
        /// <returns></returns>
        public bool DoScaleWeightStdCmd(int scalno, float weight)
        {
            return false;
        }

        public void setWarning(string led)
        {
        }
    }
}
