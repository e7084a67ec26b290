namespace IOServers.Scaletools
{
    /// <summary>
    /// Serial balance client behind ScalesJK09S. The JK09S speaks SICS, so the port, the polling
    /// thread and the commands are SICSScale's; this class only hands the reading out as a
    /// JK09SINFO.
    /// </summary>
    public class JK09SScale : SICSScale
    {
        public JK09SScale(configs cfg) : base(cfg)
        {
        }

        /// <summary>
        /// Copies the latest SICS reading field by field into info. Always returns 1.
        /// </summary>
        public int SICS_GetWeight(ref JK09SINFO info)
        {
            t_Balance_Info bi = new t_Balance_Info();
            SICS_GetWeight(ref bi);
            info.b_connect = bi.b_connect;
            info.b_static = bi.b_static;
            info.b_overcap = bi.b_overcap;
            info.b_Nweight = bi.b_Nweight;
            info.b_coz = bi.b_coz;
            info.b_net = bi.b_net;
            info.s_gross_net = bi.s_gross_net;
            info.s_tare = bi.s_tare;
            info.s_zero = bi.s_zero;
            info.s_unit = bi.s_unit;
            return 1;
        }
    }
}
