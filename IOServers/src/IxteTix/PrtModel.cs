/*
 * One print request; dealPrint fills it from JSON and matches template against configured printer
 * templates.
 */
using WelveTo.print;

namespace IxteTix
{
    public class PrtModel
    {
        public string data { get; set; }
        public string template { get; set; }
        public string eqiupname { get; set; }
        public int pos { get; set; }
        public string replace { get; set; }
        public string offPack { get; set; }
    }
}
