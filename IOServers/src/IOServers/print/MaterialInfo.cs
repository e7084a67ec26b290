/*
 * Plain holder of seventeen public string fields, not marked Serializable unlike AVSInfo and
 * FillingInfo. Numeric-looking values such as Box_Weight, ValidDays and SamplingRate are kept as
 * text, so any arithmetic on them needs parsing first.
 */
namespace IOServers.print
{

    public class MaterialInfo
    {
        public string id;
        public string Material_Code;
        public string Material_Name;
        public string Position_Name;
        public string Box_Weight;
        public string Box_Tare;
        public string BagType;
        public string WUnit;
        public string MLevel;
        public string ValidDays;
        public string SamplingRate;
        public string MInfo1;
        public string MInfo2;
        public string MInfo3;
        public string MInfo4;
        public string MInfo5;
        public string Remark;
    }
}
