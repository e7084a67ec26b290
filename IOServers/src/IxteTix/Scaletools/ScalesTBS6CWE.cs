/*
 * Adapts two balances to ScalesInf. ScalesTBS6CWE wraps a TBS6CWEScale built in init and reads the
 * copy its polling thread keeps. Its tare and zero calls only raise flags that the thread carries
 * out later, so they return true before anything reaches the balance. ScalesYKXQ instead talks
 * Modbus on every call: each weight query reads 30 registers from slave 2, and zero and tare write
 * a single register. Both take unit, increment and digit count from the configured scale list, and
 * their std and display-blank methods return fixed values.
 */
using System;
using System.IO.Ports;
using IOServers;

namespace IxteTix.Scaletools
{
    /// <summary>
    /// init must run before any other member, since ss_client and _cfg stay null until then. The
    /// scalno arguments are ignored, and the settings always come from lists[0].
    /// </summary>
    public class ScalesTBS6CWE : ScalesInf
    {
        private configs _cfg = null;
        TBS6CWEScale ss_client = null;
        /// <summary>
        /// Reused buffer that each query refills from the driver's shared state.
        /// </summary>
        TBS6CWE_Balance_Info BalanceInfo = new TBS6CWE_Balance_Info();

        #region ScalesInf 成员

        public bool DoScaleClearTare(int scalno, bool errorPromptFlag)
        {
            // Only queues the clear; true comes back whatever the outcome.
            ss_client.TBS6CWE_ClearTare();
            return true;
        }

        /// <summary>
        /// Builds nine fields separated by ";": gross, tare, net, unit, stable flag, over-capacity,
        /// negative, increment, digits. Gross is computed by parsing net and tare: net "  12.34"
        /// and tare "5" give "17.34;5;  12.34;g;1;0;0;…", with the net's padding kept. An
        /// unparsable weight makes double.Parse throw to the caller.
        /// </summary>
        public string GetScaleAll(int scalno)
        {
            ss_client.TBS6CWE_GetWeight(ref BalanceInfo);
            return (double.Parse(BalanceInfo.s_gross_net) + double.Parse(BalanceInfo.s_tare)).ToString() + ";"
                          + BalanceInfo.s_tare + ";"
                          + BalanceInfo.s_gross_net + ";"
                          + BalanceInfo.s_unit + ";"
                          + (BalanceInfo.b_static == 1 ? "1" : "0") + ";"
                          + BalanceInfo.b_overcap.ToString() + ";"
                          + BalanceInfo.b_Nweight.ToString() + ";"
                          + _cfg.lists[0].increament + ";"
                          + _cfg.lists[0].digital;
        }

        public bool DoScaleDisplayBlankSwitch(int scalno, bool blankDisplayFlag)
        {
            return true;
        }

        /// <summary>
        /// Passes the text on, but the driver only raises its flag and does not apply the value.
        /// </summary>
        public bool DoScaleKeyboardTare(int scalno, string tare, bool errorPromptFlag)
        {
            ss_client.TBS6CWE_DigitalTare(tare);
            return true;
        }

        public bool DoScalePushButtonTare(int scalno, bool errorPromptFlag)
        {
            ss_client.TBS6CWE_Tare();
            return true;
        }

        public bool DoScaleZeroCmd(int scalno, bool errorPromptFlag)
        {
            ss_client.TBS6CWE_Zero();
            return true;
        }

        /// <summary>
        /// Returns null; callers must handle that.
        /// </summary>
        public string[] GetScaleDisplayGNTUTSinfo(int scalno)
        {
            return null;
        }

        public string GetScaleDisplayGross(int scalno)
        {
            ss_client.TBS6CWE_GetWeight(ref BalanceInfo);
            return (double.Parse(BalanceInfo.s_gross_net) + double.Parse(BalanceInfo.s_tare)).ToString();
        }

        public string GetScaleDisplayNet(int scalno)
        {
            ss_client.TBS6CWE_GetWeight(ref BalanceInfo);
            return BalanceInfo.s_gross_net;
        }

        public string GetScaleDisplayTare(int scalno)
        {
            ss_client.TBS6CWE_GetWeight(ref BalanceInfo);
            return BalanceInfo.s_tare;
        }

        public string GetScaleDisplayUint(int scalno)
        {
            ss_client.TBS6CWE_GetWeight(ref BalanceInfo);
            return BalanceInfo.s_unit;
        }

        /// <summary>
        /// Any failure, such as a missing list, an empty list or text that does not parse, leaves
        /// the result at 0.
        /// </summary>
        public double GetScaleIncrement(int scalno)
        {
            double val = 0;
            try
            {
                val = double.Parse(_cfg.lists[0].increament);
            }
            catch
            { }
            return val;
        }

        /// <summary>
        /// Constructing the driver opens the port and starts its polling thread, so readings arrive
        /// only after this call.
        /// </summary>
        public void init(IOServers.configs cfg)
        {
            ss_client = new TBS6CWEScale(cfg);
            _cfg = cfg;
        }

        /// <summary>
        /// Anything but 1 counts as moving, including the zero that b_static holds before the first
        /// reply.
        /// </summary>
        public bool IsScaleMotion(int scalno)
        {
            ss_client.TBS6CWE_GetWeight(ref BalanceInfo);
            return BalanceInfo.b_static != 1;
        }

        public bool IsScaleNetMode(int scalno)
        {
            ss_client.TBS6CWE_GetWeight(ref BalanceInfo);
            return BalanceInfo.b_net == 1;
        }

        public bool IsScaleOverCapacity(int scalno)
        {
            ss_client.TBS6CWE_GetWeight(ref BalanceInfo);
            return BalanceInfo.b_overcap == 1;
        }

        public bool IsScaleUnderZero(int scalno)
        {
            ss_client.TBS6CWE_GetWeight(ref BalanceInfo);
            return BalanceInfo.b_Nweight == 1;
        }

        /// <summary>
        /// This std method and the next three accept and return without sending anything.
        /// </summary>
        public bool SetScaleStd(int scaleNo, IOServers.Scaletools.stdData stddata)
        {
            return true;
        }

        public IOServers.Scaletools.stdData GetScaleStd(int scale)
        {
            return new IOServers.Scaletools.stdData();
        }
        public bool DoScaleWeightStdCmd(int scaleNo, float weight)
        {
            return true;
        }

        public bool DoScaleZeroStdCmd(int scaleNo)
        {
            return true;
        }

        /// <summary>
        /// 点灯
        /// </summary>
        /// <param name="led"></param>
        public void setWarning(string led)
        {
        }
        #endregion
    }


    /// <summary>
    /// Reads each value straight from the device through Modbus at 9600 baud, 8 data bits, no
    /// parity and one stop bit. scalno selects the entry in _cfg.lists that supplies unit,
    /// increment and digits.
    /// </summary>
    public class ScalesYKXQ : ScalesInf
    {

        private string _portName;
        private int _baudRate;
        private Parity _parity;
        private int _dataBits;
        private StopBits _stopBits;
        private configs _cfg;
        //modbus start
        private byte slaveAddress = byte.Parse("2");
        private IOServers.Scaletools.modbus mb = new IOServers.Scaletools.modbus();
        private float _Increment = 0;
        private int _digital = 2;


        // The starting address of first read register
        ushort startAddress = 0x00;
        // Number of consecutive registers to read
        ushort numberOfPoints = 30;


        /// <summary>
        /// Shared reading buffer refilled by every wrapper call through GetScaleWeight.
        /// </summary>
        scaleData sd = new scaleData();
        #region ScalesInf 成员

        /// <summary>
        /// Stores the settings and opens the Modbus port; an open failure is rethrown to the
        /// caller.
        /// </summary>
        public void init(configs cfg, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            _portName = cfg.server;
            _baudRate=baudRate;
            _parity=parity;
            _dataBits=dataBits;
            _stopBits=stopBits;

            //modbus start
            try
            {
                mb.Open(cfg.server, baudRate, dataBits, parity, stopBits);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            //modbus stop
        }
        public bool DoScaleZeroCmd(int scaleNo, bool b)
        { 
            // Writes value 1 to register 12 on slave 2 and returns true regardless of the reply.
            mb.SendFc16(slaveAddress, 12, 1, new short[] { 1 });
            return true;
        }

        //天平不需要清皮
        public bool DoScaleClearTare(int scaleNo, bool b)
        {
            return true;
        }
        public bool DoScalePushButtonTare(int scaleNo, bool b)
        {
            // Writes value 1 to register 11 on slave 2 and returns true regardless of the reply.
            mb.SendFc16(slaveAddress, 11, 1, new short[] { 1 });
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

        public bool SetScaleStd(int scaleNo, IOServers.Scaletools.stdData stddata)
        {
            return true;
        }

        public IOServers.Scaletools.stdData GetScaleStd(int scale)
        {
            return new IOServers.Scaletools.stdData();
        }

        public bool DoScaleTareCmd(int scaleNo, float tare)
        {
            return true;
        }


        /// <summary>
        /// This class-level method returns a fixed 1. Calls made through ScalesInf reach the
        /// explicit implementation further down, which reads the registers.
        /// </summary>
        public decimal GetScaleDisplayGross(int scaleNo)
        {
            return decimal.One;
        }


        /// <summary>
        /// This reads registers 0 to 29 in one function-3 request. Net is the float in registers 25
        /// and 26, tare the float in 22 and 23, and the scale counts as stable when register 13 is
        /// nonzero. The unit, increment and digits come from _cfg.lists[scale], so scale must be a
        /// valid index there.
        /// </summary>
        public void GetScaleWeight(scaleData sd, int scale)
        {
            short[] values = new short[30];

            //read 30 registers
            mb.SendFc3(slaveAddress, startAddress, numberOfPoints, ref values);

            if (sd == null)
                sd = new scaleData();
            sd.net = convertFloat(values,25);
            sd.tare = convertFloat(values, 22);
            sd.unit = _cfg.lists[scale].unit;
            // float.Parse throws on increment or digit text it cannot read, and the digit count is
            // held as a float.
            sd.Increment = float.Parse(_cfg.lists[scale].increament);
            sd.Digitals = float.Parse(_cfg.lists[scale].digital);
            sd.isStable = (values[13]==0?0:1)==1;
           
        }


        /// <summary>
        /// BlockCopy moves the two shorts' four bytes in memory order, so on a little-endian
        /// machine values[pos] supplies the low half of the float. Example: registers 0x0000 and
        /// 0x3F80 form bits 0x3F800000, which is 1.0f.
        /// </summary>
        private float convertFloat(short[] values, int pos)
        {

            short[] arrShort = new short[2] { values[pos], values[pos+1] };
            float[] arrFloat = new float[1];
            Buffer.BlockCopy(arrShort, 0, arrFloat, 0, 4);

            return arrFloat[0];
        }

        /// <summary>
        /// Reverse of convertFloat: 1.0f becomes { 0x0000, 0x3F80 } on a little-endian machine.
        /// </summary>
        private short[] float2short(float f)
        {

            short[] arrShort = new short[2];
            float[] arrFloat = new float[1] { f };
            Buffer.BlockCopy(arrFloat, 0, arrShort, 0, 4);

            return arrShort;
        }


        /// <summary>
        /// Parameterless versions that always answer false.
        /// </summary>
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
        /// Shifts value left by offset and sets those bits in _word, so the result equals _word |
        /// (value &lt;&lt; offset); zero bits in value never clear anything. Example: _word
        /// 0b10100000, value 1, offset 2 gives 0b10100100.
        /// </summary>
        public static byte SetBits(byte _word, byte value, int offset)
        {
            byte val = (byte)(value << offset);
            byte mask = (byte)~val;
            byte _mask = (byte)(mask & _word);
            return (byte)(val | _mask);
        }
        /// <summary>
        /// Reads the first two bytes in machine byte order.
        /// </summary>
        public static short ToShort(byte[] numberBytes)
        {
            return BitConverter.ToInt16(numberBytes, 0);
        }
        #endregion

        #region ScalesInf 成员


        public bool DoScaleKeyboardTare(int scalno, string tare, bool errorPromptFlag)
        {
            return true;
        }

        public bool DoScaleDisplayBlankSwitch(int scalno, bool blankDisplayFlag)
        {
            return true;
        }

        /// <summary>
        /// Performs a full register read even though the increment comes only from the
        /// configuration.
        /// </summary>
        public double GetScaleIncrement(int scalno)
        {
            GetScaleWeight(sd, scalno);
            return sd.Increment;
        }

        /// <summary>
        /// Over-capacity and negative fields are fixed at "0". Example: net 12.5 and tare 2.5 give
        /// "15;2.5;12.5;g;1;0;0;" followed by increment and digits.
        /// </summary>
        public string GetScaleAll(int scalno)
        {
            GetScaleWeight(sd, scalno);
            return (sd.net + sd.tare).ToString() + ";"
                          + sd.tare.ToString() + ";"
                          + sd.net.ToString() + ";"
                          + sd.unit + ";"
                          + (sd.isStable ? "1" : "0") + ";"
                          + "0" + ";"  //0 for net mode ,  1 for gross mode ,2 for simple kit setting
                          + "0" + ";"  //< 0gross * 2  breakpoint 
                          + sd.Increment.ToString() + ";"
                          + sd.Digitals.ToString()
                          ;
        }
        public string GetScaleDisplayUint(int scalno)
        {
            GetScaleWeight(sd, scalno);
            return sd.unit;
        }

        /// <summary>
        /// Explicit ScalesInf member: gross is the float net plus tare from a fresh register read.
        /// </summary>
        string ScalesInf.GetScaleDisplayGross(int scalno)
        {
            GetScaleWeight(sd, scalno);
            return (sd.net + sd.tare).ToString();
        }

        public string GetScaleDisplayTare(int scalno)
        {
            GetScaleWeight(sd, scalno);
            return (sd.tare).ToString();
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

        /// <summary>
        /// Fixed answers: net mode always true, and motion, over-capacity and under-zero always
        /// false, whatever the registers hold.
        /// </summary>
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
        /// _cfg is set before the port opens, so the register readers can index lists; the serial
        /// strings in cfg are not used.
        /// </summary>
        public void init(configs cfg)
        {
            _cfg = cfg;
            init(cfg, 9600, Parity.None, 8, StopBits.One);
        }
        /// <summary>
        /// Empty: nothing is switched.
        /// </summary>
        public  void setWarning(string led)
        {
        }
        #endregion
    }
}
