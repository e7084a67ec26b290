/*
 * Drives a Modbus indicator over a serial port for up to three configured scales. init maps each
 * config entry to a channel slot, keeps its max and opens the port. It then reads one increment
 * word whose flags at positions 4 to 7 select the division size and decimal count; GetScaleWeight
 * later multiplies raw counts by that division size. Zero and tare commands are single writes to
 * the fixed registers 100 and 102, while the standard and keyboard-tare commands use per-channel
 * offsets. The display methods share the sd buffer that GetScaleWeight fills, and everything
 * depends on init(configs) setting _cfg before the five-argument init runs.
 */
using System;
using System.IO.Ports;

namespace IOServers.Scaletools
{
    public class ScalesInd320L : ScalesInf
    {
        private string _portName; //串口名
        private int _baudRate;  //波特率
        private Parity _parity;  //检验位
        private int _dataBits; //数位
        private StopBits _stopBits; //停止位

        modbus mb = new modbus();
        private scalePos[] _scalePos = new scalePos[3];
         /// <summary>
         /// Maximum capacity of each config slot, copied in init and returned by GetScaleStd.
         /// </summary>
         private float[] _scale_Max = new float[3];
        /// <summary>
        /// Flags read by init from the device; their string form selects _Increment and _digital.
        /// </summary>
        private bool[] incrementBits = new bool[16];
        /// <summary>
        /// Division size detected in init; it stays 0 when the flags are empty or the code is not
        /// in the table.
        /// </summary>
        private float _Increment = 0f;
        
        private int _digital = 2;  //增量倍率

    

        private byte slaveAddress = byte.Parse("1");
        private ushort startAddress = 0;
        /// <summary>
        /// Number of words each poll requests from startAddress 0; the receive buffers hold 60.
        /// </summary>
        private ushort numberOfPoints = 30;

        
      
        private scaleData sd = new scaleData();
        private configs _cfg;
        /// <summary>
        /// Reads _cfg.lists, so _cfg must already be set; init(configs) does this before calling
        /// here.
        /// </summary>
        public void init(configs cfg, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            _portName = cfg.server;
            _baudRate = baudRate;
            _parity = parity;
            _dataBits = dataBits;
            _stopBits = stopBits;
            scalePos scalePos0 = new scalePos();
            scalePos scalePos1 = new scalePos();
            scalePos scalePos2 = new scalePos();

            // Fresh scalePos objects; no offsets are assigned to them in this method.
            scalePos[] lists = new scalePos[3] { scalePos0, scalePos1, scalePos2 };
            //初始化秤数据位置
            int i = 0;
            // s.no selects the table entry, so it must be 0..2; a fourth config entry would
            // overflow _scalePos, and two entries with the same no share one object.
            foreach (scales s in _cfg.lists)
            {
                _scalePos[i] = lists[s.no];
                _scale_Max[i]=s.max;
                i++;
            }
         
            try
            {
                mb.Open(cfg.server, baudRate, dataBits, parity, stopBits);
                string sflags = "";
                incrementBits = mb.getIncrementByte(slaveAddress, 3, 1);
                if(incrementBits.Length>0)
                {
                    foreach (bool bit_value in incrementBits)
                    {
                        // Builds one character per flag, in array order, e.g. "0000010000000000".
                        sflags +=bit_value ? "1": "0";
                    }
                    // Characters 4 to 7 give the code, so the flags need at least eight entries or
                    // Substring throws; in the example above the code is "0100", which selects
                    // 0.02 with 2 digits.
                    string divisionCode = sflags.Substring(4, 4);
                    switch(divisionCode)
                    {
                        // Each case sets _digital to the number of decimal places in _Increment.
                        case "0000":
                            _Increment= 0.001f;
                            _digital=3;
                            break;
                        case "0001":
                            _Increment = 0.002f;
                            _digital = 3;
                            break;
                        case "0010":
                            _Increment =0.005f;
                            _digital = 3;
                            break;
                        case "0011":
                            _Increment = 0.01f;
                            _digital = 2;
                            break;
                        case "0100":
                            _Increment = 0.02f;
                            _digital = 2;
                            break;
                        case "0101":
                            _Increment = 0.05f;
                            _digital = 2;
                            break;
                        case "0110":
                            _Increment =0.1f;
                            _digital = 1;
                            break;
                        case "0111":
                            _Increment = 0.2f;
                            _digital = 1;
                            break;
                        case "1000":
                            _Increment = 0.5f;
                            _digital = 1;
                            break;
                        case "1001":
                            _Increment = 1.0f;
                            _digital = 0;
                            break;
                        case "1010":
                            _Increment = 2.0f;
                            _digital = 0;
                            break;
                        case "1011":
                            _Increment = 5.0f;
                            _digital = 0;
                            break;
                        case "1100":
                            _Increment = 10.0f;
                            _digital = 0;
                            break;
                        case "1101":
                            _Increment = 20.0f;
                            _digital = 0;
                            break;
                        case "1110":
                            _Increment = 50.0f;
                            _digital = 0;
                            break;
						// Codes not listed, such as "1111", leave the field values unchanged.
						default:break;
                    }

                }
                
            }
            catch (Exception e)
            {
                // Open and flag-read failures reach the caller.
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
            // Zero, clear-tare and push-button tare each write a single word to register 100 with
            // function 6, as 0x4000, 0x2000 and 0x1000; scaleNo and b are not read.
            mb.SendFc6(slaveAddress, 100, 1, 0x4000);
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
            mb.SendFc6(slaveAddress, 100, 1, 0x2000);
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
            mb.SendFc6(slaveAddress, 100, 1,0x1000);
            return true;

        }
        /// <summary>
        /// 标准物质判别
        /// </summary>
        /// <param name="scaleNo"></param>
        /// <returns></returns>
        public bool DoScaleZeroStdCmd(int scaleNo)
        {
            // Writes 0 to register 102 unless the channel's num is 3.
            if (_scalePos[scaleNo].num != 3)
            {
                mb.SendFc6(slaveAddress, 102, 1, 0);
            }
            return true;
        }

        /// <summary>
        /// 标准重量
        /// </summary>
        /// <param name="scaleNo"></param>
        /// <param name="weight"></param>
        /// <returns></returns>
        public bool DoScaleWeightStdCmd(int scaleNo, float weight)
        {

            // Scales the weight by 10 to the configured digits and truncates it to a short, e.g.
            // 1.25 with digits "2" gives 125; the product must fit in a short.
            double digital = double.Parse(_cfg.lists[scaleNo].digital);
            weight = weight * float.Parse(Math.Pow(10, digital).ToString());
            if (_scalePos[scaleNo].num != 3)
            {
                mb.SendFc6(slaveAddress, 102,1, (short)(weight));
            }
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
            try
            {
                // Returns false only for channel 3; exceptions from the writes are logged and the
                // method still returns true.
                if (_scalePos[scaleNo].num == 3)
                {
                    return false;
                }
                    ushort startAddress = (ushort)_scalePos[scaleNo].unit;
                    // Unit codes are 0 for "kg", 2 for "g" and 1 for anything else.
                    short unit = (short)(stddata.unit == "kg" ?  0 : (stddata.unit == "g" ? 2 : 1));

                    mb.SendFc16(slaveAddress, startAddress, 1, new short[1] { unit });

                    startAddress = (ushort)_scalePos[scaleNo].Increment;

                    mb.SendFc16(slaveAddress, startAddress, 1, new short[1] { (short)(stddata.digital) });

                    startAddress = (ushort)_scalePos[scaleNo].max;
                    mb.SendFc16(slaveAddress, startAddress, 2, float2short(stddata.max));

                }
            catch (Exception e)
            {
                Log.WriteLog("IND320L_SetScaleStd", e.Message);
            }
            return true;

        }

        /// <summary>
        /// 获取标准物质数型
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
            short[] shorts1 = new short[60];

            // The fields returned come from _scale_Max, the increment detected in init and a fixed
            // "kg", not from the words read here.
            mb.SendFc3(slaveAddress, startAddress, numberOfPoints, ref shorts1);

            stdD.max = _scale_Max[scale];
            stdD.increment = _Increment;//这个特殊本该为digital

           
            stdD.unit = "kg";
            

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

            // Polls numberOfPoints words from address 0 whatever scale is; a failed read throws.
            short[] shorts = new short[60];


            if (!mb.SendFc3(slaveAddress, startAddress, numberOfPoints, ref shorts))
            {
                throw new InvalidOperationException("weight not read");
            }

            if (sd == null)
            {
                sd = new scaleData();
            }

            // Raw counts are multiplied by the detected division, e.g. 1234 with _Increment 0.01
            // gives 12.34; net is word 1 and tare is word 8.
            sd.net = shorts[1] * _Increment;
            sd.tare =shorts[8] * _Increment;
            // The stable flag is true when word 3 is below 8198, and the unit is always "kg".
            sd.isStable = shorts[3] < 8198 ? true : false;
            sd.unit = "kg";
           
        }

        private float convertFloat(short[] values, int pos)
        {
            // values[pos] is taken as the low word, the order float2short produces.
            short[] data = { values[pos], values[pos + 1] };
            float[] result = new float[1];

            Buffer.BlockCopy(data, 0, result, 0, 4);
            return result[0];
        }

        private short[] float2short(float f)
        {
            // On a little-endian machine the low word comes first, e.g. 1.0f gives {0x0000,
            // 0x3F80}.
            short[] shorts = new short[2];
            float[] dd = new[] { f };

            Buffer.BlockCopy(dd, 0, shorts, 0, 4);

            return shorts;


        }
        /// <summary>
        /// 闸是否稳定
        /// </summary>
        /// <returns></returns>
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

        public static byte SetBits(byte _word, byte value, int offset)
        {
            // The result equals _word | (value << offset); e.g. 0b1010 with value 1 at offset 0
            // gives 0b1011.
            byte shiftedValue = (byte)(value << offset);

            byte keptBits = (byte)(~shiftedValue & _word);

            return (byte)(shiftedValue | keptBits);

        }

        public static short ToShort(byte[] numberBytes)
        {
            // Reads the first two bytes in machine byte order and throws if fewer than two are
            // given.
            return BitConverter.ToInt16(numberBytes, 0);
        }

        public bool DoScaleKeyboardTare(int scalno, string tare, bool errorPromptFlag)
        {
            ushort registerAddress = (ushort)_scalePos[scalno].doTare;
            // float.Parse throws on text that is not a number.
            mb.SendFc16(slaveAddress, registerAddress, 2, float2short(float.Parse(tare)));
            return true;
        }

        public bool DoScaleDisplayBlankSwitch(int scalno, bool blankDisplayFlag)
        {
            return true;
        }

        public double GetScaleIncrement(int scalno)
        {

           GetScaleWeight(sd, scalno);
           // The poll refreshes sd, but the value returned is the division detected in init.
           return _Increment;
        }

        public string GetScaleAll(int scalno)
        {
            GetScaleWeight(sd, scalno);
            // The increment and digit fields come from the init detection, not from the config.
            return (sd.net + sd.tare) + ";" + sd.tare + ";" + (sd.net) + ";" + sd.unit + ";" + (sd.isStable ? "1" : "0") + ";0;0;" + _Increment.ToString()+ ";" + _digital.ToString();
            //1078.890;10.110;1068.780;kg;1;0;0;0.020;3
        }

        public string GetScaleDisplayUint(int scalno)
        {
            GetScaleWeight(sd, scalno);

            return sd.unit;
        }

        /// <summary>
        /// Explicit interface member; the public decimal overload above returns 1 and is reached
        /// only through a ScalesInd320L reference.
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

        public void init(configs cfg)
        {
            // _cfg must be set before the five-argument init, which iterates _cfg.lists.
            _cfg = cfg;
            init(cfg, 9600, Parity.None, 8, StopBits.One);
        }
         public void setWarning(string led)
        {
        }
    }
}
