/*
 * Describes one pack as a set of public virtual string auto-properties with no constructor or
 * logic, so every value starts null and derived types can override any member. It carries ten
 * serial slots, Material_Serial1 to Material_Serial10, one more than BoxInfo, and adds date_exp
 * and several descriptive text fields. Numbers and dates stay as text for callers to parse.
 */
namespace IOServers.print
{
    public class PackInfo
    {
        public virtual string Eid { get; set; }                                          //SN
        public virtual string Task_Name { get; set; }                                    //任务代码
        public virtual string Product_Code { get; set; }                                 //产品代码
        public virtual string Product_Name { get; set; }                                 //产品名称
        public virtual string BatchNo { get; set; }                                      //产品批号
        public virtual string ProductNo { get; set; }                                    //订单号
        public virtual string Container_Code { get; set; }                               //储藏方式
        public virtual string BagQty { get; set; }                                       //袋数
        public virtual string BagType { get; set; }                                      //袋类型
        /// <summary>
        /// The serial slots are numbered properties rather than a collection. A pack lists at most
        /// ten serials here, unused slots stay null, and an eleventh serial would need a new
        /// property.
        /// </summary>
        public virtual string Material_Serial1 { get; set; }                             //物料序列
        public virtual string Material_Serial2 { get; set; }                             //物料序列
        public virtual string Material_Serial3 { get; set; }                             //物料序列
        public virtual string Material_Serial4 { get; set; }                             //物料序列
        public virtual string Material_Serial5 { get; set; }                             //物料序列
        public virtual string Material_Serial6 { get; set; }                             //物料序列
        public virtual string Material_Serial7 { get; set; }                             //物料序列
        public virtual string Material_Serial8 { get; set; }                             //物料序列
        public virtual string Material_Serial9 { get; set; }                             //物料序列
        public virtual string Material_Serial10 { get; set; }                            //物料序列
        public virtual string W_User { get; set; }                                       //称量员工
        public virtual string W_Date { get; set; }                                       //称量时间
        public virtual string Upload { get; set; }                                       //接口上传状态
        public virtual string W_Tare { get; set; }
        public virtual string W_Data { get; set; }
        public virtual string unit { get; set; }
        public virtual string used_scale { get; set; }
        public virtual string date_exp { get; set; }                                     //有效期
        /// <summary>
        /// attr, catalog, size, description and note are free text with no format enforced here.
        /// MaterialInventory_bar carries members of the same names, and its Clone copies them into
        /// MaterialInventory.
        /// </summary>
        public virtual string attr { get; set; }
        public virtual string catalog { get; set; }
        public virtual string size { get; set; }
        public virtual string description { get; set; }
        public virtual string note { get; set; }
        public virtual string p_concentrate { get; set; }                                  //浓度管控值：取样浓度 
    }
}
