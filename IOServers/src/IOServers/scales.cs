  
/*
 * Settings records. scales holds one scale's identity, display values and serial-port parameters,
 * with Parity kept as text and the other port values as numbers. signalLamp holds only the port
 * name of the lamp. Both are plain properties with no checks.
 */
namespace IOServers  
{  
    public class scales  
    {  
        public int no { get; set; }  
        public string name { get; set; }  
        public int allNo { get; set; }  
        public string unit { get; set; }  
        public int group { get; set; }  
        public string increament { get; set; }  
        public string digital { get; set; }  
        public int max { get; set; }  
  
        public int BaudRate  //波特率  
        {  
            get;  
            set;  
        }  
  
        public int DataBits   //数据位  
        {  
            get;  
            set;  
        }  
  
        public string Parity //奇偶检验位  
        {  
            get;  
            set;  
        }  
  
        public int StopBits //停止位  
        {  
            get;  
            set;  
        }  
  
        public string loc { get; set; }  
    }  
  
    public class signalLamp  
    {  
        public string server { get; set; }  
    }  
  
}  
