/*
 * Holds the values of one box record as plain text, with no logic of its own. Every member is a
 * public virtual auto-property of type string, so a derived type can override any of them, and all
 * start out null until a caller assigns them. Counts, weights and dates such as BagQty, W_Date and
 * W_Data are kept as strings, so any parsing, unit handling or arithmetic happens in the code that
 * reads them.
 */
namespace IOServers.print
{
    public class BoxInfo
    {
        public virtual string Eid { get; set; }                                                                      //SN
        public virtual string Task_Name { get; set; }                                                                //任务代码
        public virtual string Customer_Name { get; set; }                                                            //客户名称
        public virtual string Product_Code { get; set; }                                                             //产品代码
        public virtual string Product_Name { get; set; }                                                             //产品名称
        public virtual string BatchNo { get; set; }                                                                  //产品批号
        public virtual string ProductNo { get; set; }                                                                //订单号
        public virtual string Container_Code { get; set; }                                                           //储藏方式
        public virtual string BagQty { get; set; }                                                                   //袋数
        public virtual string BagType { get; set; }                                                                  //袋类型
        /// <summary>
        /// Nine numbered serial slots, Material_Serial1 to Material_Serial9, hold the serials one
        /// box can list. They are separate properties rather than a collection, so a box with fewer
        /// serials leaves the unused slots null, and a tenth serial has no slot here.
        /// </summary>
        public virtual string Material_Serial1 { get; set; }                                                         //物料序列
        public virtual string Material_Serial2 { get; set; }                                                         //物料序列
        public virtual string Material_Serial3 { get; set; }                                                         //物料序列
        public virtual string Material_Serial4 { get; set; }                                                         //物料序列
        public virtual string Material_Serial5 { get; set; }                                                         //物料序列
        public virtual string Material_Serial6 { get; set; }                                                         //物料序列
        public virtual string Material_Serial7 { get; set; }                                                         //物料序列
        public virtual string Material_Serial8 { get; set; }                                                         //物料序列
        public virtual string Material_Serial9 { get; set; }                                                         //物料序列
        /// <summary>
        /// Lists is a single string, not a collection; nothing in this class splits, counts or
        /// checks the range it holds.
        /// </summary>
        public virtual string Lists { get; set; }                                                                    //一筐袋范围
        public virtual string W_User { get; set; }                                                                   //称量员工
        public virtual string W_Date { get; set; }                                                                   //称量时间
        public virtual string Upload { get; set; }                                                               //接口上传状态

        /// <summary>
        /// W_Tare, W_Data, unit and used_scale are untyped strings like the rest. No code here
        /// links W_Tare or W_Data to unit, so whoever reads a weight must pair the values itself.
        /// </summary>
        public virtual string W_Tare { get; set; }
        public virtual string W_Data { get; set; }
        public virtual string unit { get; set; }
        public virtual string used_scale { get; set; }
        
    }
}
