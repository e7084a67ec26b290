namespace IOServers.print
{
    /// <summary>
    /// Outbound total label (出库总标签): bill, plan and supplier, then up to seven material rows
    /// numbered 0 to 6. Quantities are kept as text.
    /// </summary>
    public class outtotal
    {
        public string billno;
        public string planno;
        public string supp;
        public string Matname0;
        public string Matbatch0;
        public string Matnum0;
        public string Matname1;
        public string Matbatch1;
        public string Matnum1;
        public string Matname2;
        public string Matbatch2;
        public string Matnum2;
        public string Matname3;
        public string Matbatch3;
        public string Matnum3;
        public string Matname4;
        public string Matbatch4;
        public string Matnum4;
        public string Matname5;
        public string Matbatch5;
        public string Matnum5;
        public string Matname6;
        public string Matbatch6;
        public string Matnum6;
    }
}
