using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Threading;
using IOServers.Scaletools;

namespace IOServers
{
    public class TcpUtils
    {
        public Socket newclient;
        private Thread myThread;

        /// <summary>
        /// 连接到C#系统
        /// </summary>
        /// <returns></returns>
        public Socket Connect()
        {
            // A new socket replaces newclient on every call, even when connecting then fails. In
            // that case null is returned and newclient keeps the unconnected socket.
            newclient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // With this 3000 ms timeout, Receive in msg throws about every 3 s of silence. msg
            // catches that and keeps looping.
            newclient.ReceiveTimeout = 3000;
            IPEndPoint ie = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 19201);

            try
            {
                newclient.Connect(ie);
                return newclient;
            }
            catch (SocketException)
            {
                return null;
            }
        }

        /// <summary>
        /// 接收来自c#的消息
        /// </summary>
        public void msg()
        {
            string str = "";
            // Runs until the connection is closed or lost, so it needs its own thread. The 3 s
            // receive timeout is swallowed and the loop goes on.
            while (true)
            {
                try
                {
                    byte[] receiveBuffer = new byte[4096];
                    this.newclient.Blocking = true;
                    int received = this.newclient.Receive(receiveBuffer);
                    if (received == 0) break;
                    str = Encoding.UTF8.GetString(receiveBuffer, 0, received);
                }
                catch
                {
                    if (!this.newclient.Connected) break;
                }
            }
        }

        private void sendMsg(string s)
        {
            // The text is sent as ASCII, and the float in DoScaleTareCmd uses the current
            // culture's ToString. Under a culture with a comma decimal separator,
            // DoScaleTareCmd(1, 2.5f) sends "1|T|2,5". DoScaleZeroCmd(2) sends "2|0".
            byte[] rBytes = Encoding.ASCII.GetBytes(s);
            newclient.Send(rBytes);
        }

        /// <summary>
        /// 秤归零
        /// </summary>
        /// <returns></returns>
        public bool DoScaleZeroCmd(int scaleNo)
        {
            string msg = scaleNo.ToString() + "|0";
            this.sendMsg(msg);
            return true;
        }

        /// <summary>
        /// 对秤去皮
        /// </summary>
        /// <param name="tare"></param>
        /// <returns></returns>
        public bool DoScaleTareCmd(int scaleNo, float tare)
        {
            string msg = scaleNo.ToString() + "|T|" + tare.ToString();
            this.sendMsg(msg);
            return true;
        }

        /// <summary>
        ///  //清除皮重
        /// </summary>
        /// <returns></returns>
        public bool DoScaleClearTareCmd(int scaleNo)
        {
            string msg = scaleNo.ToString() + "|C";
            this.sendMsg(msg);
            return true;
        }

        /// <summary>
        /// 采集去皮指令
        /// </summary>
        /// <returns></returns>
        public bool DoScaleTareCmd(int scaleNo)
        {
            string msg = scaleNo.ToString() + "|P";
            this.sendMsg(msg);
            return true;
        }
    }

}
