/*
 * Serializable holder of seven public string fields and one bool, flag_internal, with no behavior
 * of its own.
 */
using System;

namespace IOServers.print
{
    [Serializable]
    public class AVSInfo
    {
        public string var_license;
        public string dec_weight;
        public string id_unit;
        public string date_weight;
        public string var_order;
        public bool flag_internal;
        public string dec_gross;
        public string dec_tare;
    }
}
