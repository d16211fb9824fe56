/*
 * Translates cheque data into the numeric codes the device expects, and classifies fiscal tag
 * codes by how their values are encoded. ProtocolHelper calls GetFiscalTagType to pick a decoder
 * for each parsed tag. The remaining Get methods convert item category, transfer type and taxation
 * system values; each logs an error and throws when a value has no mapping. The lookup tables are
 * static and are only read by the code here.
 */
using System;
using System.Collections.Generic;

using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Spark115FiscalRegister.Resources;

namespace Brarovo.Front.Api.Spark115FiscalRegister.Ffd
{
	public class Common
	{
		/// <summary>
		/// Default category returned when a sale carries no category text.
		/// </summary>
		internal const int ItemCategoryGoods = 1;

		/// <summary>
		/// Internal, so it is visible across the assembly as well as to the transfer type table
		/// below.
		/// </summary>
		internal const int TransferTypeFullPayment = 4;

		/// <summary>
		/// Maps each known fiscal tag code to the format its value is stored in. Codes absent from
		/// it, such as 1087 to 1096, fall back to TagUnknown and are then decoded as text by
		/// ProtocolHelper.
		/// </summary>
		private static readonly Dictionary<int, FiscalTagType> FiscalTags = new Dictionary<int, FiscalTagType>
		{
			{1000, FiscalTagType.TagString},
			{1001, FiscalTagType.TagNumber},
			{1002, FiscalTagType.TagNumber},
			{1003, FiscalTagType.TagString},
			{1004, FiscalTagType.TagString},
			{1005, FiscalTagType.TagStlv},
			{1006, FiscalTagType.TagString},
			{1007, FiscalTagType.TagString},
			{1008, FiscalTagType.TagString},
			{1009, FiscalTagType.TagString},
			{1010, FiscalTagType.TagVlv},
			{1011, FiscalTagType.TagVlv},
			{1012, FiscalTagType.TagDateTime},
			{1013, FiscalTagType.TagString},
			{1014, FiscalTagType.TagString},
			{1015, FiscalTagType.TagNumber},
			{1016, FiscalTagType.TagStlv},
			{1017, FiscalTagType.TagString},
			{1018, FiscalTagType.TagString},
			{1019, FiscalTagType.TagString},
			{1020, FiscalTagType.TagVlv},
			{1021, FiscalTagType.TagString},
			{1022, FiscalTagType.TagNumber},
			{1023, FiscalTagType.TagFvln},
			{1024, FiscalTagType.TagString},
			{1025, FiscalTagType.TagString},
			{1026, FiscalTagType.TagStlv},
			{1027, FiscalTagType.TagString},
			{1028, FiscalTagType.TagString},
			{1029, FiscalTagType.TagString},
			{1030, FiscalTagType.TagString},
			{1031, FiscalTagType.TagVlv},
			{1032, FiscalTagType.TagStlv},
			{1033, FiscalTagType.TagStlv},
			{1034, FiscalTagType.TagFvln},
			{1035, FiscalTagType.TagVlv},
			{1036, FiscalTagType.TagString},
			{1037, FiscalTagType.TagString},
			{1038, FiscalTagType.TagNumber},
			{1039, FiscalTagType.TagString},
			{1040, FiscalTagType.TagNumber},
			{1041, FiscalTagType.TagString},
			{1042, FiscalTagType.TagNumber},
			{1043, FiscalTagType.TagVlv},
			{1044, FiscalTagType.TagStlv},
			{1045, FiscalTagType.TagString},
			{1046, FiscalTagType.TagString},
			{1047, FiscalTagType.TagStlv},
			{1048, FiscalTagType.TagString},
			{1049, FiscalTagType.TagString},
			{1050, FiscalTagType.TagNumber},
			{1051, FiscalTagType.TagNumber},
			{1052, FiscalTagType.TagNumber},
			{1053, FiscalTagType.TagNumber},
			{1054, FiscalTagType.TagNumber},
			{1055, FiscalTagType.TagNumber},
			{1056, FiscalTagType.TagNumber},
			{1057, FiscalTagType.TagNumber},
			{1058, FiscalTagType.TagNumber},
			{1059, FiscalTagType.TagStlv},
			{1060, FiscalTagType.TagString},
			{1061, FiscalTagType.TagString},
			{1062, FiscalTagType.TagNumber},
			{1063, FiscalTagType.TagFvln},
			{1064, FiscalTagType.TagVlv},
			{1065, FiscalTagType.TagString},
			{1066, FiscalTagType.TagString},
			{1067, FiscalTagType.TagStlv},
			{1068, FiscalTagType.TagStlv},
			{1069, FiscalTagType.TagStlv},
			{1070, FiscalTagType.TagFvln},
			{1071, FiscalTagType.TagStlv},
			{1072, FiscalTagType.TagVlv},
			{1073, FiscalTagType.TagString},
			{1074, FiscalTagType.TagStlv},
			{1075, FiscalTagType.TagStlv},
			{1076, FiscalTagType.TagString},
			{1077, FiscalTagType.TagByteArray},
			{1078, FiscalTagType.TagByteArray},
			{1079, FiscalTagType.TagVlv},
			{1080, FiscalTagType.TagString},
			{1081, FiscalTagType.TagVlv},
			{1082, FiscalTagType.TagString},
			{1083, FiscalTagType.TagString},
			{1084, FiscalTagType.TagStlv},
			{1085, FiscalTagType.TagString},
			{1086, FiscalTagType.TagString},
			{1097, FiscalTagType.TagNumber},
			{1098, FiscalTagType.TagDateTime},
			{1101, FiscalTagType.TagNumber},
			{1102, FiscalTagType.TagVlv},
			{1103, FiscalTagType.TagVlv},
			{1104, FiscalTagType.TagVlv},
			{1105, FiscalTagType.TagVlv},
			{1106, FiscalTagType.TagVlv},
			{1107, FiscalTagType.TagVlv},
			{1108, FiscalTagType.TagNumber},
			{1109, FiscalTagType.TagNumber},
			{1110, FiscalTagType.TagNumber},
			{1111, FiscalTagType.TagNumber},
			{1112, FiscalTagType.TagStlv},
			{1113, FiscalTagType.TagString},
			{1114, FiscalTagType.TagString},
			{1115, FiscalTagType.TagString},
			{1116, FiscalTagType.TagNumber},
			{1117, FiscalTagType.TagString},
			{1118, FiscalTagType.TagNumber},
			{1119, FiscalTagType.TagString},
			{1126, FiscalTagType.TagNumber},
			{1129, FiscalTagType.TagStlv},
			{1130, FiscalTagType.TagStlv},
			{1131, FiscalTagType.TagStlv},
			{1132, FiscalTagType.TagStlv},
			{1133, FiscalTagType.TagStlv},
			{1134, FiscalTagType.TagNumber},
			{1135, FiscalTagType.TagNumber},
			{1136, FiscalTagType.TagVlv},
			{1138, FiscalTagType.TagVlv},
			{1139, FiscalTagType.TagVlv},
			{1140, FiscalTagType.TagVlv},
			{1141, FiscalTagType.TagVlv},
			{1142, FiscalTagType.TagVlv},
			{1143, FiscalTagType.TagVlv},
			{1144, FiscalTagType.TagNumber},
			{1145, FiscalTagType.TagStlv},
			{1146, FiscalTagType.TagStlv},
			{1147, FiscalTagType.TagNumber},
			{1148, FiscalTagType.TagNumber},
			{1149, FiscalTagType.TagNumber},
			{1150, FiscalTagType.TagVlv},
			{1151, FiscalTagType.TagVlv},
			{1152, FiscalTagType.TagVlv},
			{1153, FiscalTagType.TagVlv},
			{1154, FiscalTagType.TagVlv},
			{1155, FiscalTagType.TagVlv},
			{1157, FiscalTagType.TagStlv},
			{1158, FiscalTagType.TagStlv},
			{1162, FiscalTagType.TagByteArray},
			{1171, FiscalTagType.TagString},
			{1173, FiscalTagType.TagNumber},
			{1174, FiscalTagType.TagStlv},
			{1177, FiscalTagType.TagString},
			{1178, FiscalTagType.TagDateTime},
			{1179, FiscalTagType.TagString},
			{1183, FiscalTagType.TagVlv},
			{1184, FiscalTagType.TagVlv},
			{1187, FiscalTagType.TagString},
			{1188, FiscalTagType.TagString},
			{1189, FiscalTagType.TagNumber},
			{1190, FiscalTagType.TagNumber},
			{1191, FiscalTagType.TagStlv},
			{1192, FiscalTagType.TagString},
			{1193, FiscalTagType.TagNumber},
			{1194, FiscalTagType.TagStlv},
			{1195, FiscalTagType.TagString},
			{1196, FiscalTagType.TagString},
			{1197, FiscalTagType.TagString},
			{1198, FiscalTagType.TagVlv},
			{1199, FiscalTagType.TagNumber},
			{1200, FiscalTagType.TagVlv},
			{1201, FiscalTagType.TagVlv},
			{1203, FiscalTagType.TagString},
			{1205, FiscalTagType.TagNumber},
			{1206, FiscalTagType.TagNumber},
			{1207, FiscalTagType.TagNumber},
			{1208, FiscalTagType.TagString},
			{1209, FiscalTagType.TagNumber},
			{1210, FiscalTagType.TagNumber},
			{1212, FiscalTagType.TagNumber},
			{1213, FiscalTagType.TagNumber},
			{1214, FiscalTagType.TagNumber},
			{1215, FiscalTagType.TagVlv},
			{1216, FiscalTagType.TagVlv},
			{1217, FiscalTagType.TagVlv},
			{1218, FiscalTagType.TagVlv},
			{1219, FiscalTagType.TagVlv},
			{1220, FiscalTagType.TagVlv},
			{1221, FiscalTagType.TagNumber},
			{1222, FiscalTagType.TagNumber},
			{1223, FiscalTagType.TagStlv},
			{1224, FiscalTagType.TagStlv},
			{1225, FiscalTagType.TagString},
			{1226, FiscalTagType.TagString}
		};

		/// <summary>
		/// Device codes 0 to 5 for the taxation systems; an enum member not listed makes
		/// GetTaxationSystem throw.
		/// </summary>
		private static readonly Dictionary<TaxationSystem, int> TaxationSystems = new Dictionary<TaxationSystem, int>
		{
			{TaxationSystem.Osn, 0},
			{TaxationSystem.UsnIncome, 1},
			{TaxationSystem.UsnIncomeOutcome, 2},
			{TaxationSystem.Esn, 3},
			{TaxationSystem.Patent, 4},
			{TaxationSystem.Evn, 5}
		};

		/// <summary>
		/// Device codes 1 to 7 for the transfer types; an unlisted type makes GetTransferType
		/// throw.
		/// </summary>
		private static readonly Dictionary<ChequeTransferType, int> TransferTypeToCode = new Dictionary<ChequeTransferType, int>
		{
			{ChequeTransferType.FullPrepayment, 1},
			{ChequeTransferType.Prepayment, 2},
			{ChequeTransferType.Advance, 3},
			{ChequeTransferType.FullPayment, TransferTypeFullPayment},
			{ChequeTransferType.PartialPayment, 5},
			{ChequeTransferType.Credit, 6},
			{ChequeTransferType.CreditPayment, 7},
		};
		
		/// <summary>
		/// These are the value formats the parser tells apart. TagStlv holds nested tags, TagFvln
		/// holds a number with its own decimal count, TagVlv an unsigned number and TagNumber a
		/// signed one. TagUnknown marks codes missing from the table.
		/// </summary>
		public enum FiscalTagType
		{
			TagNumber,
			TagVlv,
			TagFvln,
			TagString,
			TagDateTime,
			TagStlv,
			TagByteArray,
			TagUnknown
		}

		/// <summary>
		/// Never throws; an unmapped code yields TagUnknown.
		/// </summary>
		public static FiscalTagType GetFiscalTagType(int tag)
		{
			if (!FiscalTags.TryGetValue(tag, out var tagType))
				return FiscalTagType.TagUnknown;
				
			return tagType;
		}

		/// <summary>
		/// Null or empty text yields 1, and digits such as "4" yield 4. Any other text, e.g.
		/// "goods", is logged and raises DeviceException. Parsed values are not range-checked, so
		/// "-3" returns -3.
		/// </summary>
		public static int GetItemCategory(ChequeSale sale)
		{
			if (string.IsNullOrEmpty(sale.ItemCategory))
				return ItemCategoryGoods;
			if (int.TryParse(sale.ItemCategory, out var parseResult))
				return parseResult;

			PluginContext.Log.Error("Invalid item category type: " + sale.ItemCategory);
			throw new DeviceException(Spark115Resources.Error_InvalidItemCategoryFormat, sale.ItemCategory);
		}

		/// <summary>
		/// Looks the type up in TransferTypeToCode, so Credit gives 6; a type outside the table is
		/// logged and raises DeviceException.
		/// </summary>
		public static int GetTransferType(ChequeSale sale)
		{
			if (TransferTypeToCode.TryGetValue(sale.TransferType, out var transferType))
				return transferType;
			
			PluginContext.Log.Error($"Invalid transfer type: {sale.TransferType}");
			throw new DeviceException(Spark115Resources.Error_InvalidTransferTypeFormat, sale.TransferType);
				
		}
		
		/// <summary>
		/// Returns the table code, so Patent gives 4; an unmapped value is logged and raises
		/// ArgumentException.
		/// </summary>
		public static int GetTaxationSystem(TaxationSystem taxationSystem)
		{
			if (TaxationSystems.TryGetValue(taxationSystem, out var value))
				return value;

			PluginContext.Log.Error($"Invalid taxation system: {taxationSystem}");
			throw new ArgumentException(nameof(taxationSystem));
		}
	}
}
