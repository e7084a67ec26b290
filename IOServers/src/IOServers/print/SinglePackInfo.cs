/*
 * Records one weighing of a single pack as virtual string properties that start null and carry no
 * logic. Material_Weight and Material_Tare are kept separately, and no net weight is stored or
 * computed here, so a caller derives it from the two strings in the unit given by WUnit.
 */
namespace IOServers.print
{
    public class SinglePackInfo
    {
        public virtual string Eid { get; set; }
        public virtual string Task_Name { get; set; }                    //任务代码
        public virtual string Product_Code { get; set; }                 //产品代码
        public virtual string Product_Name { get; set; }                 //产品名称
        public virtual string BatchNo { get; set; }                      //产品批号
        public virtual string ProductNo { get; set; }                    //订单号
        public virtual string Container_Code { get; set; }               //储藏方式
        /// <summary>
        /// Material_Serial and Weight_Serial are single values, unlike the numbered serial slots of
        /// PackInfo.
        /// </summary>
        public virtual string Material_Serial { get; set; }              //物料序列
        public virtual string Weight_Serial { get; set; }                //称量序号
        public virtual string Material_Weight { get; set; }              //物料毛重
        public virtual string Material_Tare { get; set; }                //物料皮重
        public virtual string WUnit { get; set; }                        //称量单位
        public virtual string W_User { get; set; }                       //称量员工
        public virtual string C_User { get; set; }                       //复核员工
        public virtual string W_Date { get; set; }                       //称量时间
        public virtual string Upload { get; set; }                       //接口上传状态
    }
}
