/*
 * Combines the 32-slot info layout of MaterialInventory with every member name of PackInfo, so one
 * object carries both the slot-based record and the pack fields. Slot properties read and write
 * the shared info array. The pack-style members are separate auto-properties, and the rest are
 * plain fields or properties. The constructor seeds the same six values with "0" as
 * MaterialInventory does. Clone converts the object into a MaterialInventory rather than another
 * instance of this class, carrying over the array and a selected set of named members.
 */
namespace IOServers.print
{
    public class MaterialInventory_bar
    {
        /// <summary>
        /// Gross_Weight, Tare_Weight, Net_Weight and Box_Weight write into slots 7, 8, 9 and 12,
        /// while Box_Tare and CountFlag are fields. This gives the same six "0" starting values as
        /// MaterialInventory, and everything else starts null.
        /// </summary>
        public MaterialInventory_bar()
        {
            Gross_Weight = "0";
            Tare_Weight = "0";
            Net_Weight = "0";
            Box_Weight = "0";
            Box_Tare = "0";
            CountFlag = "0";
        }
        /// <summary>
        /// This uses the same 32-slot layout as MaterialInventory, except that slots 18 and 24 have
        /// no property here. W_User and Upload below are auto-properties outside the array, so
        /// setting them never touches info[18] or info[24].
        /// </summary>
        public string[] info = new string[32];
        public string id { get { return info[0]; } set { info[0] = value; } }                                           //记录ID
        public string Material_Batch { get { return info[1]; } set { info[1] = value; } }                               //物料批次
        public string Material_Serial { get { return info[2]; } set { info[2] = value; } }                              //物料序列号
        public string Weight_Serial { get { return info[3]; } set { info[3] = value; } }                                //称量序号
        public string Material_Code { get { return info[4]; } set { info[4] = value; } }                                //物料编码
        public string Material_Name { get { return info[5]; } set { info[5] = value; } }                                //物料名称
        public string Position_Name { get { return info[6]; } set { info[6] = value; } }                                //仓位编号
        public string Gross_Weight { get { return info[7]; } set { info[7] = value; } }                                 //物料总重
        public string Tare_Weight { get { return info[8]; } set { info[8] = value; } }                                   //物料皮重
        public string Net_Weight { get { return info[9]; } set { info[9] = value; } }                                    //物料净重
        public string MUnit { get { return info[10]; } set { info[10] = value; } }                                       //物料数量单位
        public string Expire { get { return info[11]; } set { info[11] = value; } }                                      //物料保质期
        public string Box_Weight { get { return info[12]; } set { info[12] = value; } }                                  //容器重量
        public string Supplier_Code { get { return info[13]; } set { info[13] = value; } }                               //供应商编码
        public string Supplier_Name { get { return info[14]; } set { info[14] = value; } }                               //供应商名称
        public string Terminal_IP { get { return info[15]; } set { info[15] = value; } }                                 //称量终端IP地址
        public string Terminal_Name { get { return info[16]; } set { info[16] = value; } }                               //称量终端名称
        public string Scale_Code { get { return info[17]; } set { info[17] = value; } }                                  //称量设备编码
        public string C_User { get { return info[19]; } set { info[19] = value; } }                                      //复核员工编码
        public string Weight_Time { get { return info[20]; } set { info[20] = value; } }                                 //称量时间
        public string Remark { get { return info[21]; } set { info[21] = value; } }                                      //备注
        public string Store_Area { get { return info[22]; } set { info[22] = value; } }                                  //存储区
        public string Tag_Flag { get { return info[23]; } set { info[23] = value; } }                                    //标签打印标记
        public string IO_Flag { get { return info[25]; } set { info[25] = value; } }                                     //入库标记
        public string Produce_Time { get { return info[26]; } set { info[26] = value; } }                                //物料生成时间
        public string BInfo1 { get { return info[27]; } set { info[27] = value; } }                                      //存储物料状态，正常，生产点，收料终端是否已校验
        public string BInfo2 { get { return info[28]; } set { info[28] = value; } }                                      //工单编码
        public string BInfo3 { get { return info[29]; } set { info[29] = value; } }                                      //产品编码
        public string BInfo4 { get { return info[30]; } set { info[30] = value; } }                                      //产品名称
        public string BInfo5 { get { return info[31]; } set { info[31] = value; } }                                      //工段Code

        /// <summary>
        /// From here on each PackInfo member appears with the same name, including Material_Serial1
        /// to Material_Serial10 and date_exp. These members are independent of info and start null.
        /// </summary>
        public virtual string Eid { get; set; }                                                                            //SN
        public virtual string Task_Name { get; set; }                                                                      //任务代码
        public virtual string Product_Code { get; set; }                                                                   //产品代码
        public virtual string Product_Name { get; set; }                                                                   //产品名称
        public virtual string BatchNo { get; set; }                                                                        //产品批号
        public virtual string ProductNo { get; set; }                                                                      //订单号
        public virtual string Container_Code { get; set; }                                                                 //储藏方式
        public virtual string BagQty { get; set; }                                                                         //袋数
        public virtual string BagType { get; set; }                                                                        //袋类型
        public virtual string Material_Serial1 { get; set; }                                                               //物料序列
        public virtual string Material_Serial2 { get; set; }                                                               //物料序列
        public virtual string Material_Serial3 { get; set; }                                                               //物料序列
        public virtual string Material_Serial4 { get; set; }                                                               //物料序列
        public virtual string Material_Serial5 { get; set; }                                                               //物料序列
        public virtual string Material_Serial6 { get; set; }                                                               //物料序列
        public virtual string Material_Serial7 { get; set; }                                                               //物料序列
        public virtual string Material_Serial8 { get; set; }                                                               //物料序列
        public virtual string Material_Serial9 { get; set; }                                                               //物料序列
        public virtual string Material_Serial10 { get; set; }                                                              //物料序列
        /// <summary>
        /// Clone copies info but not these two properties. The MaterialInventory it returns
        /// therefore takes W_User and Upload from slots 18 and 24 of this object's array, not from
        /// the values set here.
        /// </summary>
        public virtual string W_User { get; set; }                                                                         //称量员工
        public virtual string W_Date { get; set; }                                                                         //称量时间
        public virtual string Upload { get; set; }                                                                         //接口上传状态
        public virtual string W_Tare { get; set; }
        public virtual string W_Data { get; set; }
        public virtual string unit { get; set; }
        public virtual string used_scale { get; set; }
        public virtual string date_exp { get; set; }                                                                       //有效期
        /// <summary>
        /// catalog through note are non-virtual auto-properties, unlike the virtual ones above, so
        /// a derived type cannot override them.
        /// </summary>
        public string catalog { get; set; }
        public string attr { get; set; }
        public string size { get; set; }
        public string storage { get; set; }
        public string transtemp { get; set; }
        public string transtime { get; set; }
        public string description { get; set; }
        public string note { get; set; }
        /// <summary>
        /// These plain fields share their names with MaterialInventory fields, which lets Clone
        /// assign most of them across directly.
        /// </summary>
        public string Box_Tare;                                                                                           //包装桶皮重
        public string Qty;                                                                                                //数量（KG）
        public string BagCount;                                                                                           //袋数
        public string M_Serial;
        public string ToWarehouse_Code;                                                                                   //移动位置编码
        public string BatchCount;                                                                                         //每袋批数
        public string CountFlag;                                                                                          //物料个数
        public string T_MARK;                                                                                             //年份码
        public string Check_Time;                                                                                         //通过日期
        /// <summary>
        /// p_concentrate is a property here but a field on MaterialInventory. Clone reads it and
        /// assigns the string, which works either way.
        /// </summary>
        public string p_concentrate { get; set; }                                                                         //取样浓度
        /// <summary>
        /// Returns a MaterialInventory, not a MaterialInventory_bar, so callers receive the
        /// slot-based record type. The new object holds its constructor defaults until the lines
        /// below overwrite them.
        /// </summary>
        public MaterialInventory Clone()
        {
            MaterialInventory material = new MaterialInventory();
            // All 32 slots move over unchanged, including slots 18 and 24 that have no property
            // here. The copy's W_User and Upload therefore come from whatever was written to info
            // directly.
            for (int i = 0; i < this.info.Length; i++)
                material.info[i] = this.info[i];
            // Only the named members on the following lines are copied. Others, such as Eid, the
            // Material_Serial properties, M_Serial, BatchCount, CountFlag and Check_Time, keep the
            // copy's own constructor values. For example, CountFlag is "0" in the copy even if it
            // was "3" on the source.
            material.Box_Tare = this.Box_Tare;
            // BagType, BatchNo and Container_Code are virtual properties on this class but fields
            // on MaterialInventory. The read goes through the property, so an override in a
            // derived type decides the value copied.
            material.BagType = this.BagType;
            material.Qty = this.Qty;
            material.BagCount = this.BagCount;
            material.BatchNo = this.BatchNo;
            material.ToWarehouse_Code = this.ToWarehouse_Code;
            material.Container_Code = this.Container_Code;
            material.T_MARK = this.T_MARK;
            material.catalog = this.catalog;
            material.attr = this.attr;
            material.size = this.size;
            material.storage = this.storage;
            material.p_concentrate = this.p_concentrate;
            material.transtemp = this.transtemp;
            material.transtime = this.transtime;
            material.description = this.description;
            material.note = this.note;
            return material;
        }
    }
}
