/*
 * Holds the settings of one packing task as virtual string properties with no behaviour. Standard
 * and production bag counts, bag types and material weights sit side by side with the allowed
 * negative and positive errors. All of them are strings and nothing here compares them, so any
 * check of MakeMaterial_Weight against StdMaterial_Weight within the error bounds is left to the
 * caller.
 */
namespace IOServers.print
{
    public class PackTask
    {
        public virtual string Eid { get; set; }
        public virtual string Product_Version { get; set; }                            //产品版本
        public virtual string Task_Name { get; set; }                                  //任务代码
        public virtual string Product_Code { get; set; }                               //产品代码
        public virtual string Product_Name { get; set; }                               //产品名称
        public virtual string RecBagQty { get; set; }                                  //收料袋数
        public virtual string BagQty { get; set; }                                     //订单袋数
        public virtual string BagType { get; set; }                                    //袋类型
        public virtual string Remark { get; set; }                                     //备注
        public virtual string ProductNo { get; set; }                                  //订单号
        public virtual string StdBagQty { get; set; }                                  //标准袋数
        public virtual string StdBagType { get; set; }                                 //标准袋类型
        public virtual string MakeBagQty { get; set; }                                 //生产袋数
        public virtual string MakeBagType { get; set; }                                //生产袋类型
        /// <summary>
        /// StdMaterial_Weight, the two error bounds and MakeMaterial_Weight carry no unit of their
        /// own; WUnit is the only unit member of this class.
        /// </summary>
        public virtual string StdMaterial_Weight { get; set; }                         //标准物料重量
        public virtual string StdMaterialErrorNeg { get; set; }                        //物料允许负差
        public virtual string StdMaterialErrorPos { get; set; }                        //物料允许正差
        public virtual string MakeMaterial_Weight { get; set; }                        //生产物料重量
        public virtual string WUnit { get; set; }                                      //称量单位
    }
}
