
/*
 * Plain holder for one PLC task: flag type, location and next location.
 */
namespace IxteTix
{
    public class PlcDatas
    {
        public string flag_type;
        public string location;
        public string next_location;
    }
}
