// Stand-in for the Windows print spooler (winspool) raw-printing helper ZPLPrinter.RawPrinterHelper.
// There is no spooler here: each job is appended as raw bytes to a file whose path is the printer
// name. A rooted name is used as is; any other name is a file of that name in the current directory.
using System.IO;
using System.Text;

namespace ZPLPrinter
{
    public static class RawPrinterHelper
    {
        public static bool SendByteToPrinter(string szPrinterName, byte[] bytes)
        {
            using (FileStream f = new FileStream(Path.GetFullPath(szPrinterName), FileMode.Append, FileAccess.Write))
                f.Write(bytes, 0, bytes.Length);
            return true;
        }

        // Plain strings go out in the ANSI code page of a Chinese Windows, GBK (936).
        public static bool SendStringToPrinter(string szPrinterName, string szString)
        {
            return SendStringToPrinter(szPrinterName, szString, "GBK");
        }

        public static bool SendStringToPrinter(string szPrinterName, string szString, string encodingName)
        {
            return SendByteToPrinter(szPrinterName, Encoding.GetEncoding(encodingName).GetBytes(szString));
        }

        public static bool SendStringToPrinterUTF8(string szPrinterName, string szString)
        {
            return SendByteToPrinter(szPrinterName, new UTF8Encoding(false).GetBytes(szString));
        }

        public static bool SendStringToPrinterGBK(string szPrinterName, string szString)
        {
            return SendStringToPrinter(szPrinterName, szString, "GBK");
        }
    }
}
