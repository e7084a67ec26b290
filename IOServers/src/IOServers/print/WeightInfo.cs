/*
 * Holds one weighing record using the same pattern as MaterialInventory. Forty-six named
 * properties each read and write a fixed slot of a 64-element public string array, and further
 * details are plain string fields outside it. The array is what Clone copies, so slot-backed
 * values travel with a copy while the named fields and reprinter do not. There is no constructor,
 * so every slot, field and property starts null, including the weight and error values, which are
 * stored as text.
 */
namespace IOServers.print
{
    public class WeightInfo
    {
        /// <summary>
        /// Slots 0 to 45 are bound to the properties below. Slots 46 to 63 have no property and can
        /// be reached only through info directly, though Clone still copies them.
        /// </summary>
        public string[] info = new string[64];

        public string id { get { return info[0]; } set { info[0] = value; } }                                           // 记录ID
        public string id_num { get { return info[1]; } set { info[1] = value; } }                                        //整批的ID号
        public string task_id { get { return info[2]; } set { info[2] = value; } }                                       //任务ID
        public string process_code { get { return info[3]; } set { info[3] = value; } }                                  //工段编码
        public string process_name { get { return info[4]; } set { info[4] = value; } }                                  //工段名称
        public string peifang_code { get { return info[5]; } set { info[5] = value; } }                                  //清洗配方编码
        public string peifang_name { get { return info[6]; } set { info[6] = value; } }                                  //清洗配方名称
        public string material_code { get { return info[7]; } set { info[7] = value; } }                                 //物料编码
        public string material_name { get { return info[8]; } set { info[8] = value; } }                                 //物料名称
        public string position_name { get { return info[9]; } set { info[9] = value; } }                                 //仓位名称
        public string material_batch { get { return info[10]; } set { info[10] = value; } }                              //物料批次
        /// <summary>
        /// standar_weight, standar_p_err and standar_n_err are independent strings in slots 11 to
        /// 13. Nothing here checks material_weight against them or fills material_error from them.
        /// </summary>
        public string standar_weight { get { return info[11]; } set { info[11] = value; } }                              //标准物料重量
        public string standar_p_err { get { return info[12]; } set { info[12] = value; } }                               //允许偏差上限
        public string standar_n_err { get { return info[13]; } set { info[13] = value; } }                               //允许偏差下限
        /// <summary>
        /// box_weight (slot 14) and material_tare (slot 30) are separate slots, so a record can
        /// hold a container weight and a tare that differ; no code here relates them.
        /// </summary>
        public string box_weight { get { return info[14]; } set { info[14] = value; } }                                  //容器重量
        public string weigh_mode { get { return info[15]; } set { info[15] = value; } }                                  //称量模式，天平或秤
        public string unit { get { return info[16]; } set { info[16] = value; } }                                        //称量单位
        public string terminal_ip { get { return info[17]; } set { info[17] = value; } }                                 //称量终端IP地址
        public string terminal_name { get { return info[18]; } set { info[18] = value; } }                               //称量终端名称
        public string used_scale { get { return info[19]; } set { info[19] = value; } }                                  //称量设备编号
        public string material_prop { get { return info[20]; } set { info[20] = value; } }                               //物料类型,状态：投料，产出
        public string material_phase { get { return info[21]; } set { info[21] = value; } }                              //物料相态，固态，液态
        public string product_qry { get { return info[22]; } set { info[22] = value; } }                                 //产品订单
        public string product_batch { get { return info[23]; } set { info[23] = value; } }                               //产品批号
        public string process_prop { get { return info[24]; } set { info[24] = value; } }                                //工段状态类型
        public string material_serial { get { return info[25]; } set { info[25] = value; } }                             //物料生成序号
        public string container { get { return info[26]; } set { info[26] = value; } }                                   //存储容器：小车/吨桶/包
        public string process_id { get { return info[27]; } set { info[27] = value; } }                                  //工段ID用来判断下一工段
        /// <summary>
        /// weight_serial in slot 28, material_serial in slot 25 and Serials in slot 40 are three
        /// distinct slots, and setting one leaves the others unchanged.
        /// </summary>
        public string weight_serial { get { return info[28]; } set { info[28] = value; } }                               //称量序号
        public string u_material_batch { get { return info[29]; } set { info[29] = value; } }                            //可用物料批次
        public string material_tare { get { return info[30]; } set { info[30] = value; } }                               //物料皮重
        /// <summary>
        /// No code here computes this value from a gross reading and material_tare; the stored
        /// string is returned unchanged.
        /// </summary>
        public string material_weight { get { return info[31]; } set { info[31] = value; } }                             //称量物料重量-净重
        public string material_error { get { return info[32]; } set { info[32] = value; } }                              //允许偏差值
        public string weight_time { get { return info[33]; } set { info[33] = value; } }                                 //称量时间
        public string w_user { get { return info[34]; } set { info[34] = value; } }                                      //称量操作员
        public string c_user { get { return info[35]; } set { info[35] = value; } }                                      //复核操作员
        public string status { get { return info[36]; } set { info[36] = value; } }                                      //称量状态
        public string upload { get { return info[37]; } set { info[37] = value; } }                                      //上传状态
        public string istatus { get { return info[38]; } set { info[38] = value; } }                                     //来料状态
        public string remark { get { return info[39]; } set { info[39] = value; } }                                      //备注
        public string Serials { get { return info[40]; } set { info[40] = value; } }                                     //物料序列号
        public string MTFTaskBomEid { get { return info[41]; } set { info[41] = value; } }                               //SSO原始数据表EID
        public string MTFTaskMaterialEid { get { return info[42]; } set { info[42] = value; } }                          //SSO备料单表EID
        public string BagQty { get { return info[43]; } set { info[43] = value; } }                                      //袋数 
        public string BagType { get { return info[44]; } set { info[44] = value; } }                                     //袋子类型
        public string MGroup { get { return info[45]; } set { info[45] = value; } }                                      //SSO采集组别 Magroup
        /// <summary>
        /// From Expire onward the members are plain fields outside info, so Clone leaves them null
        /// in the copy. For example, a source with task_num "T1" yields a clone whose task_num is
        /// null.
        /// </summary>
        public string Expire;                                                                                            //有效期
        public string process_sap;                                                                                       //工段编码 sap 参数
        public string material_sap;                                                                                      //物料编码 sap 参数
        public string task_num;                                                                                          //任务单号
        public string material_batch_prod;                                                                               //产品批次
        public string batch_weight;                                                                                      //产品重量
        public string intsteps;                                                                                          //投料步骤
        public string code_formula;                                                                                      //配方编码 
        public string code_producer;                                                                                     //称量操作员编码
        public string name_producer;                                                                                     //称量操作员名称
        public string var_store;                                                                                         //库存指标，仓库地点
        public string reprint_remark;                                                                                    //重打原因备注
        public string preparation_item;
        public string act_unit;

        /// <summary>
        /// reprinter is the only auto-property in the class, and like the fields above it is not
        /// copied by Clone.
        /// </summary>
        public string reprinter { get;  set; }
        /// <summary>
        /// Builds the copy from a fresh instance whose slots are all null, then copies each slot
        /// across. The copy owns a separate array and strings are immutable, so later edits to
        /// either object's slots do not affect the other.
        /// </summary>
        public WeightInfo Clone()
        {
            WeightInfo weightInfo = new WeightInfo();
            // The loop bound is the source array's length, 64 by default.
            for (int i = 0; i < this.info.Length; i++)
                weightInfo.info[i] = this.info[i];
            // The returned copy has every slot of the source but null in all named fields and in
            // reprinter.
            return weightInfo;
        }

    }
}
