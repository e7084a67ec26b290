/*
 * Stateless static helpers that move values between .NET types and 16-bit registers. Floats and
 * ints are split into two words with the high word at index 0, and strings are packed two bytes
 * per register. convertFloat and ushort2string turn registers back into values. The remaining
 * helpers handle bit and byte splitting and a short date-time format.
 */
using System;
using System.Collections;
using System.Text;

namespace IOServers.utils
{
    public class convert
    {
        /// <summary>
        /// 设置浮点数
        /// </summary>
        /// <param name="values"></param>
        /// <param name="pos"></param>
        /// <returns></returns>
        public static float convertFloat(int[] values, int pos)
        {
            // values[pos] is the high word and values[pos + 1] the low word, so pos + 1 must be
            // inside the array. Each int is cast to ushort, so only its low 16 bits count. For
            // example, {0x3F80, 0x0000} at pos 0 gives 1.0f on a little-endian machine.
            ushort[] tmp = new ushort[] { (ushort)values[pos + 1], (ushort)values[pos] };
            float[] theFloat = new float[1];
            Buffer.BlockCopy(tmp, 0, theFloat, 0, 4);
            return theFloat[0];
        }

        /// <summary>
        ///此方法是把float类型拆成2个ushort类型，返回一个ushort数组
        /// </summary>
        /// <param name="f"></param>
        /// <returns></returns>
        public static ushort[] float2short(float f)
        {
            ushort[] tmp = new ushort[2];
            float[] theFloat = { f };

            // The inverse of convertFloat: 1.0f comes out as {0x3F80, 0x0000} after the swap.
            Buffer.BlockCopy(theFloat, 0, tmp, 0, 4);//把theFloat对象中的值，复制到short里面
            ushort highWord = tmp[1];
            tmp[1] = tmp[0];
            tmp[0] = highWord;
            //设置寄存器的值
            return tmp;
        }


        /// <summary>
        ///此方法是把int类型拆成2个ushort类型，返回一个ushort数组
        /// </summary>
        /// <param name="f"></param>
        /// <returns></returns>
        public static ushort[] int2short(int f)
        {
            ushort[] tmp = new ushort[2];
            int[] theInt = { f };

            // Example: 0x00010002 gives {0x0001, 0x0002}, high word first.
            Buffer.BlockCopy(theInt, 0, tmp, 0, 4);//把theInt对象中的值，复制到short里面
            ushort highWord = tmp[1];
            tmp[1] = tmp[0];
            tmp[0] = highWord;
            //设置寄存器的值
            return tmp;
        }

        /// <summary>
        /// 拆分字符串为Int16数据
        /// </summary>
        /// <param name="inString"></param>
        public static short[] stringToShort(string inString, out short[] outShort)
        {
            //国标末尾自动补空格
            if (Encoding.Default.GetByteCount(inString) % 2 == 1)
            {
                // Pads to an even byte count so the pair loop below never reads past the end.
                inString += " ";
            }
            //拆解字符串
            char[] tmpChar = inString.ToCharArray();
            //字符转ascii码字节数组
            byte[] bytes = Encoding.Default.GetBytes(tmpChar);
            // BitConverter reads each pair in machine order, so on a little-endian machine the
            // first byte is the low byte: "AB" gives 0x4241. The same array is both returned and
            // passed out through outShort.
            byte[] tmpByte = new byte[2];

            outShort = new short[bytes.Length / 2];
            for (int i = 0, k = 0; i < bytes.Length; i += 2, k++)
            {
                tmpByte[0] = bytes[i];
                tmpByte[1] = bytes[i + 1];
                outShort[k] = BitConverter.ToInt16(tmpByte, 0);
            }

            return outShort;
        }

        /// <summary>
        /// 拆分字符串为ushot
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        public static ushort[] string2ushort(string m)
        {
            // Here the first byte of each pair becomes the high byte, the opposite of
            // stringToShort, so "AB" gives 0x4142. An odd byte count is padded with "\0", which
            // adds one byte.
            Encoding gb2312 = Encoding.GetEncoding("GB2312");

            byte[] bytes = gb2312.GetBytes(m);
            byte[] re = new byte[2];
            if (bytes.Length % 2 != 0)
            {
                m += "\0";
                bytes = gb2312.GetBytes(m);
            }
            ushort[] outShort;
            outShort = new ushort[bytes.Length / 2];
            for (int i = 0, k = 0; i < bytes.Length; i += 2, k++)
            {
                re[1] = bytes[i];
                re[0] = bytes[i + 1];
                outShort[k] = BitConverter.ToUInt16(re, 0);
            }

            return outShort;
        }

        /// <summary>
        /// 拆分ASCII字符串为ushot
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        public static ushort[] asc2ushort(string m)
        {
            // Same packing as string2ushort but ASCII. Characters outside ASCII become '?' before
            // packing.
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(m);
            byte[] re = new byte[2];
            if (bytes.Length % 2 != 0)
            {
                m += "\0";
                bytes = System.Text.Encoding.ASCII.GetBytes(m);
            }
            ushort[] outShort;
            outShort = new ushort[bytes.Length / 2];
            for (int i = 0, k = 0; i < bytes.Length; i += 2, k++)
            {
                re[1] = bytes[i];
                re[0] = bytes[i + 1];
                outShort[k] = BitConverter.ToUInt16(re, 0);
            }

            return outShort;
        }

        /// <summary>
        /// Works out to _word | (value &lt;&lt; offset), cut to 8 bits. For example, SetBits(0x0A,
        /// 1, 0) = 0x0B, and SetBits(0x01, 3, 7) = 0x81 because 3 &lt;&lt; 7 = 0x180 is cut to
        /// 0x80.
        /// </summary>
        public static byte SetBits(byte _word, byte value, int offset)
        {
            byte bits = (byte)(value << offset);
            byte clearMask = (byte)~bits;
            byte kept = (byte)(clearMask & _word);
            return (byte)(bits | kept);
        }

        public static short ToShort(byte[] numberBytes)
        {
            // Reads the first two bytes in machine order. An array shorter than two bytes makes
            // BitConverter throw.
            return BitConverter.ToInt16(numberBytes, 0);
        }

        /// <summary>
        /// revert ushort to string
        /// </summary>
        /// <param name="registerBuffer"></param>
        /// <returns></returns>
        public static string ushort2string(int[] registerBuffer)
        {
            // Each int is taken as 4 bytes in memory, and the byte pairs are then swapped. The
            // filter below keeps the first two of every four characters, so each int is expected
            // to hold one register in its low half. For example, {0x4142} on a little-endian
            // machine gives bytes 41 42 00 00 and then "AB". NULs are removed and spaces trimmed.
            byte[] bytes = new byte[registerBuffer.Length * 4];
            System.Buffer.BlockCopy(registerBuffer, 0, bytes, 0, registerBuffer.Length * 4);
            for (int i = 0; i < bytes.Length; i += 2)
            {
                byte temp = bytes[i + 1];
                bytes[i + 1] = bytes[i];
                bytes[i] = temp;
            }
            string tmpstr = System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length);
            string newStr = "";
            int num = 0;
            for (int j = 0; j < tmpstr.Length; j++)
            {
                num++;
                if (num % 3 == 0)
                {
                    continue;
                }
                if (num % 4 == 0)
                {
                    num = 0;
                    continue;
                }
                else
                {
                    newStr += tmpstr[j].ToString();
                    continue;
                }
            }
            newStr = newStr.Replace("\0", "");
            return newStr.Trim();
        }

        /// <summary>
        /// 把byte转为bit数组
        /// </summary>
        /// <param name="myBytes"></param>
        /// <returns></returns>
        public static BitArray byte2bit(byte[] myBytes)
        {
            //'BitArray'来源于已安装的命名空间'System.Collections'
            //也可以用for循环自已制作，假如值是128，那么得到的二进制字符串为"10000000"
            // Index 0 is bit 0 of myBytes[0], so a byte of 128 sets index 7.
            return new System.Collections.BitArray(myBytes);
        }

        /// <summary>
        /// 把一个Int16拆成2个byte
        /// </summary>
        /// <param name="number"></param>
        /// <param name="byte1"></param>
        /// <param name="byte2"></param>
        public static void FromShort(short number, out byte byte1, out byte byte2)
        {
            // byte1 is the low byte and byte2 the high byte: 0x1234 gives 0x34 and 0x12, and -2
            // gives 0xFE and 0xFF.
            byte2 = (byte)(number >> 8);
            byte1 = (byte)(number & 0xFF);
        }


        /// <summary>
        /// time conversion
        /// yy/mm/dd hh:min:ss
        /// </summary>
        /// <param name="datetime"></param>
        /// <returns></returns>
        public static string timeformat(DateTime datetime)
        {

            // Keeps the last two digits of a four-digit year. A year below 1000 is shorter than
            // four characters and makes Substring throw. The other parts are padded to two digits,
            // so 7:05:09 becomes 07:05:09.
            string year = datetime.Year.ToString().Substring(2, 2);
            string month = datetime.Month.ToString();
            string day = datetime.Day.ToString();
            string hour = datetime.Hour.ToString();
            string minute = datetime.Minute.ToString();
            string second = datetime.Second.ToString();

            if (month.Length == 1)
            {
                month = "0" + month;
            }
            if (day.Length == 1)
            {
                day = "0" + day;
            }
            if (hour.Length == 1)
            {
                hour = "0" + hour;
            }
            if (minute.Length == 1)
            {
                minute = "0" + minute;
            }
            if (second.Length == 1)
            {
                second = "0" + second;
            }

            return year + "/" + month + "/" + day + " " + hour + ":" + minute + ":" + second;
        }



    }



}
