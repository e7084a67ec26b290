namespace IOServers.print
{
    /// <summary>
    /// Equipment repair card (设备维修卡). The report date is kept as text.
    /// </summary>
    public class equip
    {
        public string equipment_id;
        public string equipment_name;
        public string part;
        public string user_name;
        public string report_date;
        public string desc_var;
        public string b_code;
    }
}
