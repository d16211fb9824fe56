namespace Brarovo.Front.Api.Spark115FiscalRegister.Resources {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и т.д.
    /// </summary>
    // Этот класс был автоматически создан средством StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и перезапустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Spark115Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Spark115Resources() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Brarovo.Front.Api.Spark115FiscalRegister.Resources.Spark115Resources", typeof(Spark115Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string AccessKey {
            get {
                return ResourceManager.GetString("AccessKey", resourceCulture);
            }
        }

        internal static string CashNumber {
            get {
                return ResourceManager.GetString("CashNumber", resourceCulture);
            }
        }

        internal static string DeviceStarted {
            get {
                return ResourceManager.GetString("DeviceStarted", resourceCulture);
            }
        }

        internal static string DeviceStopped {
            get {
                return ResourceManager.GetString("DeviceStopped", resourceCulture);
            }
        }
        
        internal static string DiscountText {
            get {
                return ResourceManager.GetString("DiscountText", resourceCulture);
            }
        }

        internal static string Error_CalculatedDataIsNotMatchActual {
            get {
                return ResourceManager.GetString("Error_CalculatedDataIsNotMatchActual", resourceCulture);
            }
        }
        
        internal static string Error_CantCreateDriverInstance {
            get {
                return ResourceManager.GetString("Error_CantCreateDriverInstance", resourceCulture);
            }
        }

        internal static string Error_CashDrawer {
            get {
                return ResourceManager.GetString("Error_CashDrawer", resourceCulture);
            }
        }
        
        internal static string Error_ChequeSaleData {
            get {
                return ResourceManager.GetString("Error_ChequeSaleData", resourceCulture);
            }
        }
        
        internal static string Error_ConsiderationPaymentType {
            get {
                return ResourceManager.GetString("Error_ConsiderationPaymentType", resourceCulture);
            }
        }

        internal static string Error_CreditPaymentType {
            get {
                return ResourceManager.GetString("Error_CreditPaymentType", resourceCulture);
            }
        }

        internal static string Error_DeviceStart {
            get {
                return ResourceManager.GetString("Error_DeviceStart", resourceCulture);
            }
        }

        internal static string Error_DocumentNotFound {
            get {
                return ResourceManager.GetString("Error_DocumentNotFound", resourceCulture);
            }
        }


        internal static string Error_Functionality {
            get {
                return ResourceManager.GetString("Error_Functionality", resourceCulture);
            }
        }
        
        internal static string Error_IncompatibleDriverVersion {
            get {
                return ResourceManager.GetString("Error_IncompatibleDriverVersion", resourceCulture);
            }
        }

        internal static string Error_InitDeviceDriver {
            get {
                return ResourceManager.GetString("Error_InitDeviceDriver", resourceCulture);
            }
        }
        
        internal static string Error_InvalidItemCategoryFormat {
            get {
                return ResourceManager.GetString("Error_InvalidItemCategoryFormat", resourceCulture);
            }
        }

        internal static string Error_InvalidLineNumberFormat {
            get {
                return ResourceManager.GetString("Error_InvalidLineNumberFormat", resourceCulture);
            }
        }
        
        internal static string Error_InvalidTransferTypeFormat {
            get {
                return ResourceManager.GetString("Error_InvalidTransferTypeFormat", resourceCulture);
            }
        }
        
        internal static string Error_NoncashPaymentRegisterId {
            get {
                return ResourceManager.GetString("Error_NoncashPaymentRegisterId", resourceCulture);
            }
        }
        
        internal static string Error_PrepaymentType {
            get {
                return ResourceManager.GetString("Error_PrepaymentType", resourceCulture);
            }
        }
        
        internal static string Error_QrCodeSize {
            get {
                return ResourceManager.GetString("Error_QrCodeSize", resourceCulture);
            }
        }

        internal static string Error_ReadDocumentNumber {
            get {
                return ResourceManager.GetString("Error_ReadDocumentNumber", resourceCulture);
            }
        }

        internal static string Error_TaxIdIncorrectFormat {
            get {
                return ResourceManager.GetString("Error_TaxIdIncorrectFormat", resourceCulture);
            }
        }

        internal static string Error_TaxNotFound {
            get {
                return ResourceManager.GetString("Error_TaxNotFound", resourceCulture);
            }
        }
        
        internal static string Error_TaxNotFoundFormat {
            get {
                return ResourceManager.GetString("Error_TaxNotFoundFormat", resourceCulture);
            }
        }
        
        internal static string Error_TotalSum {
            get {
                return ResourceManager.GetString("Error_TotalSum", resourceCulture);
            }
        }

        internal static string Error_WrongCancelInfoResponse {
            get {
                return ResourceManager.GetString("Error_WrongCancelInfoResponse", resourceCulture);
            }
        }

        internal static string Error_WrongKkmResponse {
            get {
                return ResourceManager.GetString("Error_WrongKkmResponse", resourceCulture);
            }
        }

        internal static string Error_WrongRegInfoResponse {
            get {
                return ResourceManager.GetString("Error_WrongRegInfoResponse", resourceCulture);
            }
        }
        
        internal static string Font0AttributesLabel {
            get {
                return ResourceManager.GetString("Font0AttributesLabel", resourceCulture);
            }
        }
        
        internal static string Font0Width {
            get {
                return ResourceManager.GetString("Font0Width", resourceCulture);
            }
        }

        internal static string Message_CashInSucceeded {
            get {
                return ResourceManager.GetString("Message_CashInSucceeded", resourceCulture);
            }
        }

        internal static string Message_CashOutSucceeded {
            get {
                return ResourceManager.GetString("Message_CashOutSucceeded", resourceCulture);
            }
        }

        internal static string Message_FiscalReceiptCompleted {
            get {
                return ResourceManager.GetString("Message_FiscalReceiptCompleted", resourceCulture);
            }
        }

        internal static string Message_SessionOpened {
            get {
                return ResourceManager.GetString("Message_SessionOpened", resourceCulture);
            }
        }
        
        internal static string Message_ShiftAlreadyClosed {
            get {
                return ResourceManager.GetString("Message_ShiftAlreadyClosed", resourceCulture);
            }
        }

        internal static string Message_ShiftAlreadyOpened {
            get {
                return ResourceManager.GetString("Message_ShiftAlreadyOpened", resourceCulture);
            }
        }
        
        internal static string Message_TextPrinted {
            get {
                return ResourceManager.GetString("Message_TextPrinted", resourceCulture);
            }
        }
        
        internal static string Message_XReportPrinted {
            get {
                return ResourceManager.GetString("Message_XReportPrinted", resourceCulture);
            }
        }

        internal static string Message_ZReportPrinted {
            get {
                return ResourceManager.GetString("Message_ZReportPrinted", resourceCulture);
            }
        }

        internal static string NoncashPaymentFormat {
            get {
                return ResourceManager.GetString("NoncashPaymentFormat", resourceCulture);
            }
        }

        internal static string OfdProtocolVersion {
            get {
                return ResourceManager.GetString("OfdProtocolVersion", resourceCulture);
            }
        }

        internal static string OperationComplete {
            get {
                return ResourceManager.GetString("OperationComplete", resourceCulture);
            }
        }
        
        internal static string PaymentType_Cash {
            get {
                return ResourceManager.GetString("PaymentType_Cash", resourceCulture);
            }
        }

        internal static string PaymentType_Credit {
            get {
                return ResourceManager.GetString("PaymentType_Credit", resourceCulture);
            }
        }

        internal static string PaymentType_ElectronicCash {
            get {
                return ResourceManager.GetString("PaymentType_ElectronicCash", resourceCulture);
            }
        }
        
        internal static string PaymentType_NonCash2 {
            get {
                return ResourceManager.GetString("PaymentType_NonCash2", resourceCulture);
            }
        }
        
        internal static string PaymentType_NonCash3 {
            get {
                return ResourceManager.GetString("PaymentType_NonCash3", resourceCulture);
            }
        }
        
        internal static string PaymentType_NonCash4 {
            get {
                return ResourceManager.GetString("PaymentType_NonCash4", resourceCulture);
            }
        }
        
        internal static string PaymentType_Other {
            get {
                return ResourceManager.GetString("PaymentType_Other", resourceCulture);
            }
        }
        
        internal static string PaymentType_Prepayment {
            get {
                return ResourceManager.GetString("PaymentType_Prepayment", resourceCulture);
            }
        }

        internal static string PrintFullCashierNameSetting {
            get {
                return ResourceManager.GetString("PrintFullCashierNameSetting", resourceCulture);
            }
        }

        internal static string ReloadDriver {
            get {
                return ResourceManager.GetString("ReloadDriver", resourceCulture);
            }
        }

        internal static string Spark115DeviceName {
            get {
                return ResourceManager.GetString("Spark115DeviceName", resourceCulture);
            }
        }

        internal static string Spark115FiscalRegisterName {
            get {
                return ResourceManager.GetString("Spark115FiscalRegisterName", resourceCulture);
            }
        }
        
        internal static string StartedState {
            get {
                return ResourceManager.GetString("StartedState", resourceCulture);
            }
        }
        
        internal static string StoppedState {
            get {
                return ResourceManager.GetString("StoppedState", resourceCulture);
            }
        }
        
        internal static string SurchargeText {
            get {
                return ResourceManager.GetString("SurchargeText", resourceCulture);
            }
        }

        internal static string TaxationSystem {
            get {
                return ResourceManager.GetString("TaxationSystem", resourceCulture);
            }
        }
        
        internal static string TaxationSystemCommon {
            get {
                return ResourceManager.GetString("TaxationSystemCommon", resourceCulture);
            }
        }

        internal static string TaxationSystemPatent {
            get {
                return ResourceManager.GetString("TaxationSystemPatent", resourceCulture);
            }
        }

        internal static string TaxationSystemSimplified1 {
            get {
                return ResourceManager.GetString("TaxationSystemSimplified1", resourceCulture);
            }
        }

        internal static string TaxationSystemSimplified2 {
            get {
                return ResourceManager.GetString("TaxationSystemSimplified2", resourceCulture);
            }
        }

        internal static string TaxationSystemSingleAgriculturalTax {
            get {
                return ResourceManager.GetString("TaxationSystemSingleAgriculturalTax", resourceCulture);
            }
        }

        internal static string TaxationSystemSingleTaxOnImputedIncome {
            get {
                return ResourceManager.GetString("TaxationSystemSingleTaxOnImputedIncome", resourceCulture);
            }
        }


        internal static string Vat_0 {
            get {
                return ResourceManager.GetString("Vat_0", resourceCulture);
            }
        }

        internal static string Vat_10 {
            get {
                return ResourceManager.GetString("Vat_10", resourceCulture);
            }
        }

        internal static string Vat_10_110 {
            get {
                return ResourceManager.GetString("Vat_10_110", resourceCulture);
            }
        }

        internal static string Vat_20 {
            get {
                return ResourceManager.GetString("Vat_20", resourceCulture);
            }
        }

        internal static string Vat_20_120 {
            get {
                return ResourceManager.GetString("Vat_20_120", resourceCulture);
            }
        }

        internal static string Vat_NoTaxable {
            get {
                return ResourceManager.GetString("Vat_NoTaxable", resourceCulture);
            }
        }
        
        internal static string Warning_LinesModified {
            get {
                return ResourceManager.GetString("Warning_LinesModified", resourceCulture);
            }
        }
    }
}
