/*
 * Holds the settings for one scale connection: the drivers use server as the serial port name and
 * read each scale's unit, increment and digit count as text from the lists entries.
 */
using System.Collections.Generic;

namespace IOServers
{
    public class configs
    {
        public string type { get; set; }

        public int group { get; set; }

        public string server { get; set; }

        public string valid { get; set; }

        public string slaveId { get; set; }

        public string baudRate { get; set; }

        public string dataBits { get; set; }

        public string parity { get; set; }

        public string stopBits { get; set; }

        public string lampComNo { get; set; }

        public string lampSlaveId { get; set; }

        public List<scales> lists { get; set; }
    }
}
