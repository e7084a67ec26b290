/*
 * Models a stock record for one material item in two layers. Thirty-two core values live in the
 * public string array info and are exposed through named properties that read and write fixed
 * slots. Further details sit in ordinary public string fields. Because the array and the
 * properties share storage, writing info[7] and setting Gross_Weight change the same value, and
 * code that handles the array as a whole sees exactly those 32 core values. The constructor seeds
 * the weight slots and two fields with "0", and Clone produces an independent copy of both layers.
 * MaterialInventoryState is a separate flat status record with no link to the array layout.
 */
namespace IOServers.print
{
    public class MaterialInventory
    {
        /// <summary>
        /// Only six values get defaults: Gross_Weight, Tare_Weight, Net_Weight and Box_Weight,
        /// which write slots 7, 8, 9 and 12, plus the plain fields Box_Tare and CountFlag. Every
        /// other slot and field starts null, so a fresh instance has exactly six values reading
        /// "0".
        /// </summary>
        public MaterialInventory()
        { 
            Gross_Weight = "0";
            Tare_Weight = "0";
            Net_Weight = "0";
            Box_Weight = "0";
            Box_Tare = "0";
            CountFlag = "0";
        }
        /// <summary>
        /// The index layout is fixed. Each property below maps to one slot from 0 to 31, and every
        /// slot has exactly one property, so reordering or resizing this array changes what the
        /// properties return. The field is public and not readonly, so a caller can also replace
        /// the whole array.
        /// </summary>
        public string[] info = new string[32];
        /// <summary>
        /// Every slot property reads straight from info with no fallback. A property therefore
        /// returns null for any slot no one has written, apart from the four weight slots the
        /// constructor seeds.
        /// </summary>
        public string id { get { return info[0]; } set { info[0] = value; } }                                           //记录ID
        public string Material_Batch { get { return info[1]; } set { info[1] = value; } }                               //物料批次
        public string Material_Serial { get { return info[2]; } set { info[2] = value; } }                              //物料序列号
        public string Weight_Serial { get { return info[3]; } set { info[3] = value; } }                                //称量序号
        public string Material_Code { get { return info[4]; } set { info[4] = value; } }                                //物料编码
        public string Material_Name { get { return info[5]; } set { info[5] = value; } }                                //物料名称
        public string Position_Name { get { return info[6]; } set { info[6] = value; } }                                //仓位编号
        /// <summary>
        /// Gross, tare and net weight are stored as independent strings, and nothing here derives
        /// Net_Weight from the other two. For example, setting Gross_Weight to "12.5" and
        /// Tare_Weight to "0.5" leaves Net_Weight at whatever it held, which is "0" on a fresh
        /// instance.
        /// </summary>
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
        public string W_User { get { return info[18]; } set { info[18] = value; } }                                      //称量操作员编码
        public string C_User { get { return info[19]; } set { info[19] = value; } }                                      //复核员工编码
        public string Weight_Time { get { return info[20]; } set { info[20] = value; } }                                 //称量时间
        public string Remark { get { return info[21]; } set { info[21] = value; } }                                      //备注
        public string Store_Area { get { return info[22]; } set { info[22] = value; } }                                  //存储区
        public string Tag_Flag { get { return info[23]; } set { info[23] = value; } }                                    //标签打印标记
        /// <summary>
        /// In this class Upload (slot 24) and W_User (slot 18) are part of the array.
        /// MaterialInventory_bar keeps its own W_User and Upload outside the array.
        /// </summary>
        public string Upload { get { return info[24]; } set { info[24] = value; } }                                      //是否已上传
        public string IO_Flag { get { return info[25]; } set { info[25] = value; } }                                     //入库标记
        public string Produce_Time { get { return info[26]; } set { info[26] = value; } }                                //物料生成时间
        /// <summary>
        /// BInfo1 to BInfo5 occupy the last five slots, 27 to 31. Another slot-backed property
        /// therefore needs the array to grow beyond 32.
        /// </summary>
        public string BInfo1 { get { return info[27]; } set { info[27] = value; } }                                      //存储物料状态，正常，生产点，收料终端是否已校验
        public string BInfo2 { get { return info[28]; } set { info[28] = value; } }                                      //工单编码
        public string BInfo3 { get { return info[29]; } set { info[29] = value; } }                                      //产品编码
        public string BInfo4 { get { return info[30]; } set { info[30] = value; } }                                      //产品名称
        public string BInfo5 { get { return info[31]; } set { info[31] = value; } }                                      //工段Code
        /// <summary>
        /// From here on the values are plain fields outside info. Anything that works only on the
        /// array, such as a loop over info, does not carry them, which is why Clone copies each one
        /// by name.
        /// </summary>
        public string Box_Tare;                                                                                          //包装桶皮重
        public string BagType;                                                                                           //袋子类型
        public string Qty;                                                                                               //数量（KG）
        public string BagCount;                                                                                          //袋数
        public string BatchNo;                                                                                           //批次数
        public string ToWarehouse_Code;                                                                                  //移动位置编码
        public string Container_Code;                                                                                    //容器编号
        public string M_Serial;
        public string BatchCount;                                                                                        //每袋批数
        /// <summary>
        /// This count is kept as a string and set to "0" by the constructor, so an unset count
        /// reads "0" rather than null.
        /// </summary>
        public string CountFlag;                                                                                         //物料个数
        public string T_MARK;                                                                                            //年份码
        public string Check_Time;                                                                                        //通过日期
        public string catalog;
        public string attr;
        public string size;
        public string storage;
        public string p_concentrate;                                                                                     //浓度
        public string transtemp;                                                                                         //运输温度
        public string transtime;                                                                                         //运输时间
        public string description;
        public string note;
        public string id_supp;
        public string var_supp;
        public string dateRecheck;                                                                                       //复检日期
        public string var_bill;                                                                                          //送检单号
        public string date_bill;   
        
        public string var_store;
        public string act_unit;//实发单位
        public string B_CODE;
        public string Tag_Weight;
        public string ageing_begin_time;
        public string ageing_end_time;
        public string alias_name;
        public string d_info1;
        public string d_info2;
        public string date_in;
        public string dec_batch_weight;
        public string id_manufacturer;
        public string qty_plan;
        public string var_batch_prod;
        public string var_bill_no;
        public string var_item_en;
        public string var_item_sap;
        public string var_manufacturer;
        public string var_purchase_order;
        /// <summary>
        /// Copies all 32 info slots and then every named field.
        /// </summary>
        public MaterialInventory Clone()
        {
            // The new instance first receives the constructor defaults, and the code below then
            // overwrites them. For example, a source whose Gross_Weight or CountFlag is null
            // yields a copy with null there, not "0".
            MaterialInventory material = new MaterialInventory();
            // The loop runs over the source array's length, 32 by default. The copy keeps its own
            // array, and since strings are immutable, later changes to a slot on either instance
            // do not reach the other.
            for (int i = 0; i < this.info.Length; i++)
                material.info[i] = this.info[i];
            // Named fields are copied one by one and each assignment is independent. A field added
            // to the class later keeps its constructor value in the copy (null unless the
            // constructor sets it) until a line for it is added here.
            material.Box_Tare = this.Box_Tare;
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
            material.id_supp = this.id_supp;
            material.var_supp = this.var_supp;
            material.note = this.note;
            material.dateRecheck = this.dateRecheck;
            material.var_bill = this.var_bill;
            material.date_bill = this.date_bill;
            material.M_Serial = this.M_Serial;
            material.BatchCount = this.BatchCount;
            material.CountFlag = this.CountFlag;
            material.Check_Time = this.Check_Time;
            material.var_store = this.var_store;
            material.act_unit = this.act_unit;
            material.B_CODE = this.B_CODE;
            material.Tag_Weight = this.Tag_Weight;
            material.ageing_begin_time = this.ageing_begin_time;
            material.ageing_end_time = this.ageing_end_time;
            material.alias_name = this.alias_name;
            material.d_info1 = this.d_info1;
            material.d_info2 = this.d_info2;
            material.date_in = this.date_in;
            material.dec_batch_weight = this.dec_batch_weight;
            material.id_manufacturer = this.id_manufacturer;
            material.qty_plan = this.qty_plan;
            material.var_batch_prod = this.var_batch_prod;
            material.var_bill_no = this.var_bill_no;
            material.var_item_en = this.var_item_en;
            material.var_item_sap = this.var_item_sap;
            material.var_manufacturer = this.var_manufacturer;
            material.var_purchase_order = this.var_purchase_order;
            // The returned copy shares no mutable state with the source: info is a separate array
            // and every other member is a string.
            return material;
        }
    }


    //原料库存信息状态
    public class MaterialInventoryState
    {
        /// <summary>
        /// This status record has no constructor and no array backing. All string members start
        /// null, and AssUseRate, the only decimal, starts at 0.
        /// </summary>
        public string Material_Serial;
        public string Material_Code;
        public string Material_Name;
        public string Position_Name;
        public string Material_Batch;
        public string Expire;
        public string MState;
        public string Supplier_Code;
        public string Supplier_Name;
        public string Terminal_Code;
        public string Terminal_Name;
        public string Store_Area;
        public string Container_Code;
        /// <summary>
        /// As a decimal, AssUseRate can take arithmetic results directly. The weights below, such
        /// as Tare_Weight, Bal_Weight and Tag_Weight, remain strings that must be parsed first.
        /// </summary>
        public decimal AssUseRate;
        public string Weight_Time;
        public string Inspect_Code;
        public string MLevel;
        public string Tag_Flag;
        public string Tare_Weight;
        public string Bal_Weight;
        public string Tag_Weight;
        public string MUnit;
        public string BagCount;
        public string MakeDate;
        public string BagType;
        public string Qty;
        /// <summary>
        /// Ori_Qty sits beside Qty as a second quantity string, and nothing here keeps the two in
        /// step.
        /// </summary>
        public string Ori_Qty; 
        public string BInfo1;
        public string BInfo2;
        public string BInfo3;
        public string BInfo4;
        public string BInfo5;
        public string act_unit;
        public string wh;
        public string flag_check;
        public string flag_sale_out;
        public string id_supp;
        public string var_supp;
        /// <summary>
        /// IsContainer and CBCount are auto-properties while every other member is a field. Code
        /// that reflects over properties only would see just these two.
        /// </summary>
        public string IsContainer { get;  set; }
        public string CBCount { get;  set; }

    }
}
