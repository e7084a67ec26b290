/*
 * Serializable holder of eight public string fields with no behavior; even dec_qty is kept as
 * text, not a number.
 */
using System;

namespace IOServers.print
{
    [Serializable]
    public class FillingInfo
    {
        public string id_item;
        public string var_item;
        public string id_product;
        public string var_product;
        public string dec_qty;
        public string id_unit;
        public string var_serial;
        public string var_batch;
    }
}
