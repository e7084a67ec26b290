/*
 * Every reading calls GetScaleWeight, which reads 28 holding registers through Modbus_TCP and
 * rebuilds the shared sd object. Net is the float held in values 18 and 19 minus _tare, counts
 * comes from value 27, and increment and digits are parsed from the first configuration list
 * entry. Gross is reported as net plus tare, and the unit is fixed to kg. Tare commands change
 * only _tare, so the next read reflects them at once, and the status queries return constants.
 */
using System.IO.Ports;
using System;

namespace IOServers.Scaletools
{
    /// <summary>
    /// Reads a belt scale over Modbus TCP. The tare lives only in _tare and is never written to the
    /// device. Zero does nothing and reports success.
    /// </summary>
    public class ScalesBelt : ScalesInf
    {
        private string _portName;
        private int _baudRate;
        private Parity _parity;
        private int _dataBits;
        private StopBits _stopBits;
        /// <summary>
        /// Subtracted from every raw reading; 0 means no tare.
        /// </summary>
        float _tare = 0;
        Modbus_TCP mb=null;
        scalePos[] _scalePos = new scalePos[3] ;
        float _Increment=0;
        int _digital=2;
        configs _cfg;
        byte slaveAddress = Byte.Parse("3");
        UInt16 startAddress = 101;
        UInt16 numberOfPoints = 28;
        /// <summary>
        /// Reused by every getter, so each call overwrites the previous reading.
        /// </summary>
        scaleData  sd=new scaleData ();
        public void init(configs cfg)
        {
                // Open errors reach the caller, so a failed init leaves no working connection.
                mb = new Modbus_TCP(cfg.server);
                _cfg = cfg;
                try
                {

                    mb.Modbus_TCP_Open();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
      
        public bool DoScaleZeroCmd(int scaleNo,bool b)
        {
            return true;
        }

        public bool DoScaleClearTare(int scaleNo ,bool b)
        {
            _tare = 0;
            return true;
        }

        public bool DoScalePushButtonTare(int scaleNo ,bool b)
        {
            // The push-button tare stores the present gross as the tare.
            GetScaleWeight(sd, scaleNo);
            // Net plus tare equals the raw reading. With raw 50 and _tare 10, sd.net is 40 and
            // sd.tare is 10, so _tare becomes 50 and the next read shows net 0.
            _tare = sd.net + sd.tare;
            return true;
        }

        public bool DoScaleZeroStdCmd(int scaleNo)
        {
            return true;
        }

        public bool DoScaleWeightStdCmd(int scaleNo,float weight )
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

        /// <summary>
        /// Sets a numeric tare directly, with no parsing.
        /// </summary>
        public bool DoScaleTareCmd(int scaleNo,float tare)
        {
            _tare = tare;
            return true;
        }

        /// <summary>
        /// Callers holding a ScalesBelt reference get this decimal overload, which always returns
        /// 1. Calls made through ScalesInf reach the explicit string implementation further down.
        /// </summary>
        public decimal GetScaleDisplayGross(int scaleNo)
        {
            return decimal.One;
        }


        public void GetScaleWeight(scaleData sd, int scale)
        {
            // Reads 28 registers from unit 3 at address 40101 on every call, so each getter costs
            // one network round trip.
            int[] values = mb.Modbus_Read_Holding_Register(3, 40101, 28);
            if (sd == null)
            {
                sd = new scaleData();
            }
            sd.net = convertFloat(values, 18)-_tare;
            sd.counts = values[27];
            sd.tare = _tare;
            sd.isStable = true;
            // Parsed from the configuration on every read. A missing list entry, or text that is
            // not a number, throws here.
            sd.Increment = float.Parse(_cfg.lists[0].increament);
            sd.Digitals = int.Parse(_cfg.lists[0].digital);
            sd.unit = "kg";
        
            sd.isStable = true;
            
        }
        private float convertFloat(int[] values, int pos)
        {
            // Swaps the register pair so that values[pos] becomes the high half on a little-endian
            // host. Registers 0x4248 then 0x0000 give the bytes 00 00 48 42, which is the float
            // 50.0.
            ushort [] words = new ushort[2] { (ushort)values[pos+1],(ushort)values[pos]};
            float[] result = new float[1];
            Buffer.BlockCopy(words, 0, result, 0, 4);
            return result[0];
        }
        private int convertInt(int[] values, int pos)
        {
            int[] words = new int[2] { values[pos], values[pos + 1] };
            int[] result = new int[1];
            Buffer.BlockCopy(words, 0, result, 0, 4);
            return result[0];
        }
        private short[] float2short(float f)
        {
            short[] words = new short[2];
            float[] source = new float[1] { f };
            Buffer.BlockCopy(source, 0, words, 0, 4);
            return words;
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
        /// Only sets bits, since shiftedValue | (~shiftedValue &amp; _word) equals shiftedValue | _word.
        /// With _word 0x01, value 1 and offset 2 the result is 0x05. A 0 in value never clears a
        /// bit.
        /// </summary>
        public static byte SetBits( byte _word,byte value, int offset)
        {
          byte shiftedValue = (byte)(value << offset);
          byte keptBits = (byte)(~shiftedValue & _word);
          return (byte)(shiftedValue | keptBits);
        }
        /// <summary>
        /// BitConverter follows the host byte order, so on a little-endian machine byte 0 is the
        /// low byte.
        /// </summary>
        public static short ToShort(byte[] numberBytes)
        {
            return BitConverter.ToInt16(numberBytes, 0);
        }

        #region 方法重构调整
        public bool DoScaleKeyboardTare(int scalno, string tare, bool errorPromptFlag)
        {
            // float.Parse throws on text that is not a number. A parsed value replaces any
            // previous tare.
            _tare = float.Parse(tare);
            return true;
        }

        public bool DoScaleDisplayBlankSwitch(int scalno, bool blankDisplayFlag)
        { 
            return true;
        }

        public double GetScaleIncrement(int scalno)
        {
            GetScaleWeight(sd, scalno);
            return sd.Increment;
        }

        /// <summary>
        /// Returns ten ';'-separated fields, one more than the terminal version: the counts field
        /// is appended. The over- and under-capacity fields are always 0. Raw 50 with _tare 10,
        /// increment "0.1" and digits "1" gives "50;10;40;kg;1;0;0;0.1;1;" followed by the counts.
        /// </summary>
        public string GetScaleAll(int scalno)
        {
            GetScaleWeight(sd, scalno);

            return (sd.net + sd.tare).ToString() + ";" + sd.tare.ToString() + ";" + sd.net.ToString() + ";" + sd.unit + ";" + (sd.isStable ? "1" : "0") + ";0;0;" + sd.Increment.ToString()+";"+sd.Digitals.ToString() + ";"+sd.counts.ToString() ;
        }

        public string GetScaleDisplayUint(int scalno)
        {
            GetScaleWeight(sd, scalno);
              return sd.unit ;
        }

        /// <summary>
        /// Explicit interface implementation, reachable only through a ScalesInf reference.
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

        /// <summary>
        /// Fixed answers that do not depend on the reading.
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
        #endregion

        public void setWarning(string led)
        {
           
        }
    }
}
