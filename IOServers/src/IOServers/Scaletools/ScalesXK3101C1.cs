/*
 * Reads and commands weighing terminals over Modbus through the modbus helper. init(configs) must
 * run first: it stores _cfg, which the five-argument init reads to pick scalePos entries before it
 * opens the port. Commands write one value to register 26 of the slave with function 16. The
 * string queries read a register block with function 3 into the shared sd object and scale net,
 * tare and increment by 10 to the power of the decimal count. Many ScalesInf members return fixed
 * values without talking to the device.
 */
using System;
using System.Linq;
using System.Timers;
using System.IO.Ports;



namespace IOServers.Scaletools
{
    public class ScalesXK3101C1 : ScalesInf
    {
        private modbus mb = new modbus();
        /// <summary>
        /// Indexed by each scale's position in _cfg.lists, not by its number.
        /// </summary>
        scalePos[] _scalePos = new scalePos[3];
        private string _portName;
        private int _baudRate;
        private Parity _parity;
        private int _dataBits;
        private StopBits _stopBits;
        private float _Increment = 0F;
        private int _digital = 2;
        private configs _cfg;

        public void init(configs cfg, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            _portName = cfg.server;
            _baudRate = baudRate;
            _parity = parity;
            _dataBits = dataBits;
            _stopBits = stopBits;
            //
            scalePos sp1 = new scalePos();
            scalePos sp2 = new scalePos();
            scalePos sp3 = new scalePos();
            sp1.num = 1;
            sp2.num = 2;
            sp3.num = 3;
            sp1.net = 2;
            sp2.net = 2;
            sp3.net = 2;
            sp1.tare = 1;
            sp2.tare = 1;
            sp3.tare = 1;
            sp1.doTare = 18; //去皮标志 0x12
            sp2.doTare = 20; //去皮标志 0x14
            sp3.doTare = 36; //去皮标志 0x24
            sp1.max = 10;
            sp2.max = 12;
            sp3.max = 0;
            sp1.Increment = 3;
            sp2.Increment = 3;
            sp3.Increment = 3;

            string increment = "0";
            // Only a scale with number 2 raises numberOfPoints to 40 and supplies the increment
            // and decimal count. float.Parse and int.Parse throw on bad configuration text.
            scales sc = _cfg.lists.Where(m => m.no == 2).FirstOrDefault<scales>();
            if (sc != null)
            {
                numberOfPoints = 40;
                increment = sc.increament;

                if(!string.IsNullOrEmpty(increment))
                {
                    _Increment = float.Parse(increment);
                }

                _digital = int.Parse(sc.digital);
            }

            sp1.std = 26;
            sp2.std = 28;
            sp3.std = 0;

            //
            scalePos[] sps = { sp1, sp2, sp3 };
            // sps is indexed by scale.no, so each number must be 0 to 2, and the list may hold at
            // most three entries. Otherwise an IndexOutOfRangeException is thrown.
            int i = 0;
            foreach (scales scale in _cfg.lists)
            {
                _scalePos[i] = sps[scale.no]; ;
                i++;
            }

            try
            {
                mb.Open(cfg.server, baudRate, dataBits, parity, stopBits);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public bool DoScaleZeroCmd(int scaleNo, bool errorPromptFlag)
        {

            // The scale number is turned into the slave address with byte.Parse, which throws
            // outside 0 to 255. True is returned unless SendFc16 throws, whatever the device
            // answers.
            mb.SendFc16(byte.Parse(scaleNo.ToString()) ,26, 1, new short[] { 1 });
            return true;
        }

        public bool DoScaleClearTare(int scaleNo, bool errorPromptFlag)
        {

            mb.SendFc16(byte.Parse(scaleNo.ToString()), 26, 1, new short[] { 4 });
            return true;
        }
        public bool DoScalePushButtonTare(int scaleNo, bool errorPromptFlag)
        {
            mb.SendFc16(byte.Parse(scaleNo.ToString()), 26, 1, new short[] { 2 });
            return true;
        }
        public bool DoScaleZeroStdCmd(int scaleNo)
        {
            return true;
        }
        public bool DoScaleWeightStdCmd(int scaleNo, float weight)
        {
            return true;
        }

        public bool SetScaleStd(int scaleNo, stdData stddata)
        {
            return true;
        }

        public stdData GetScaleStd(int scale)
        {
            return null;
        }
        public bool DoScaleTareCmd(int scaleNo, float tare)
        {
            return true;
        }
        public decimal GetScaleDisplayGross(int scaleNo)
        {
            return 1;
        }
        /// <summary>
        /// Reads numberOfPoints registers from startAddress 0 into a 60-element array, then takes
        /// the values from fixed indices 1 to 4. A new object created for a null sd is never seen
        /// by the caller, because sd is passed by value. Example: raw net 1234 with Digitals 2
        /// gives net 12.34.
        /// </summary>
        public void GetScaleWeight(scaleData sd, int scale)
        {
            short[] values = new short[60];
            mb.SendFc3(byte.Parse(scale.ToString()), startAddress, numberOfPoints, ref values);
            if (sd == null)
            {
                sd = new scaleData();
            }
            sd.net = values[2];
            sd.tare = values[1];
            sd.Increment = values[3];
            sd.Digitals = values[4];
            sd.net = sd.net / (float)(Math.Pow(10, sd.Digitals));
            sd.tare = sd.tare / (float)(Math.Pow(10, sd.Digitals));
            sd.Increment = sd.Increment / (float)(Math.Pow(10, sd.Digitals));
            sd.isStable = true;
        }

        /// <summary>
        /// Reinterprets two 16-bit registers as one 32-bit float in the machine's byte order.
        /// sizeof(int) is simply the 4-byte count that is copied.
        /// </summary>
        private float convertFloat(short[] values, int pos)
        {
            short[] s = { values[pos], values[pos + 1] };
            float[] f = new float[1];
            Buffer.BlockCopy(s, 0, f, 0, sizeof(int));
            return f[0];
        }

        /// <summary>
        /// The inverse of convertFloat: splits a float into two shorts in the machine's byte order.
        /// </summary>
        private short[] float2short(float f)
        {
            short[] s = new short[2];
            float[] ff = { f };
            Buffer.BlockCopy(ff, 0, s, 0, sizeof(int));
            return s;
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
        /// The result equals _word | (value &lt;&lt; offset), so a value of 0 leaves the bits as
        /// they were. Example: _word 0b1010, value 1, offset 0 gives 0b1011.
        /// </summary>
        public static byte SetBits(byte _word, byte value, int offset)
        {
            byte shiftedValue = (byte)(value << offset);
            byte temp = (byte)(~shiftedValue & _word);
            return (byte)(shiftedValue | temp);

        }

        /// <summary>
        /// Uses the first two bytes in the machine's byte order.
        /// </summary>
        public static short ToShort(byte[] numberBytes)
        {
            return System.BitConverter.ToInt16(numberBytes, 0);
        }

        public bool DoScaleKeyboardTare(int scalno, string tare, bool errorPromptFlag)
        {
            return true;
        }

        public bool DoScaleDisplayBlankSwitch(int scalno, bool blankDisplayFlag)
        {
            return true;
        }

        #region 无用的秤控制命令 

        private byte slaveAddress = byte.Parse("1");
        private ushort startAddress = 0;
        /// <summary>
        /// Stays 8 unless init finds scale number 2.
        /// </summary>
        private ushort numberOfPoints = 8;

        /// <summary>
        /// One scaleData shared by all query methods, so each call overwrites the previous reading.
        /// </summary>
        scaleData sd = new scaleData();

        public double GetScaleIncrement(int scalno)
        {
            GetScaleWeight(sd, scalno);
            return sd.Increment;
        }

        public string GetScaleAll(int scalno)
        {
            GetScaleWeight(sd, scalno);
            // Gross is computed as net plus tare. The fields are joined with ';' in this order:
            // gross, tare, net, unit, stable flag, two fixed "0" fields, increment, decimals.
            return (sd.net + sd.tare)
                + ";" + sd.tare + ";" + sd.net + ";" + sd.unit + ";" + (sd.isStable ? "1" : "0") + ";" + "0" + ";" + "0"
                + ";" + sd.Increment + ";" + sd.Digitals;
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
        /// _cfg must be set before the full init runs, because that method reads _cfg.lists. The
        /// settings used are 9600 baud, no parity, 8 data bits and one stop bit.
        /// </summary>
        public void init(configs cfg)
        {
            _cfg = cfg;
            init(cfg, 9600, Parity.None, 8, StopBits.One);
        }

        public void setWarning(string led)
        {

        }

        #endregion

    }
}
