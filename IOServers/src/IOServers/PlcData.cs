/*
 * Carries one task's type, location and next location into PlcUtils.sendMsg.
 */
namespace IOServers
{
    public class PlcData
    {
        public string flag_type;
        public string location;
        public string next_location;
    }
}
