/*
 * Carries the fields of one weighing record as plain public data with no behaviour of its own.
 * Optional links and times use nullable types, so they can be absent, while the other numbers
 * default to zero.
 */
using System;
namespace IxteTix.print.Zebra
{
	public class WeighRecordDO
	{
		public long productId;
		public string productCode;
		public string productName;
		public long materialId;
		public string materialCode;
		public string materialName;
		/// <summary>
		/// Weights are decimal, so amounts keep their exact decimal digits instead of picking up
		/// binary rounding.
		/// </summary>
		public decimal stdWeight;
		public int stdUnit;
		public decimal tareWeight;
		public decimal actWeight;
		public int actUnit;
		/// <summary>
		/// Each of actUnit, phase and materialAttr is an int paired with a string field, so both
		/// the number and its text travel with the record.
		/// </summary>
		public string strActUnit;
		public long workstationId;
		public string workstationName;
		public long producerId;
		public string producerCode;
		public string producerName;
		public long supplierId;
		public string supplierCode;
		public string supplierName;
		public string balanceCode;
		public int decimalNum;
		public int weighMode;
		public long? formulaDetailId;
		public Decimal standardWeight;
		public Decimal negErrWeight;
		public Decimal posErrWeight;
		public Decimal errorWeight;
		public int phase;
		public string strPhase;
		public int materialAttr;
		public string strAttr;
		public long taskDetailId;
		public long taskWeighId;
		public long? taskBillId;
		public string taskBillNo;
		public long? taskBatchId;
		public string taskBatchNo;
		public int? taskBatchIndex;
		public string weighSerialNo;
		public string labelSerialNo;
		public string materialSerialNo;
		public string materialBatchNo;
		/// <summary>
		/// These nullable longs are null when unset rather than zero.
		/// </summary>
		public long? produceDate;
		public long? validDate;
		public string containerNo;
		public decimal wholeLabelWeight;
		public int isValid;
		public int supplementary;
		public long? suppleTaskBillId;
		public string suppleTaskBillNo;
		public string suppleTaskBatchNo;
		public int isReceived;
		public int isMixed;
		public long? createTime;
		public string creator;
		public string creatorCode;
		public string creatorName;
		public string checker;
		public string checkerCode;
		public string checkerName;
		public bool isLabel;
		public bool singleWsWeighComp;
		public string extraInfo;
		public int status;
	}
}
