// Stand-in for the host program's plug-in API (Resto.Front.Api): device contracts, device tasks,
// results and settings the host hands to a cash-register plug-in.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Data.Device
{
    public enum State { Stopped, Launching, Started, Failed }

    public class DeviceInfo
    {
        public State State { get; set; }
        public string Comment { get; set; }
        public DeviceSettings Settings { get; set; }
    }

    /// <summary>The host's record of a configured cash register.</summary>
    public interface ICashRegisterInfo
    {
        Guid Id { get; }
        IReadOnlyList<TaxCategoryToFiscalRegisterTaxItem> TaxCategoryToFiscalRegisterTaxItems { get; }
    }

    public class CashRegisterInfo : ICashRegisterInfo
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IReadOnlyList<TaxCategoryToFiscalRegisterTaxItem> TaxCategoryToFiscalRegisterTaxItems { get; set; } = new List<TaxCategoryToFiscalRegisterTaxItem>();
    }

    /// <summary>Maps one of the host's tax categories to a tax id of the register.</summary>
    public class TaxCategoryToFiscalRegisterTaxItem
    {
        public Guid TaxCategoryId { get; set; }
        public string TaxId { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public enum ChequeTransferType { Sale, Deposit, ExternalDeposit }

    public class ChequeSale
    {
        public Guid ProductId { get; set; }
        public string Name { get; set; }
        public string GuestName { get; set; }
        public decimal? Amount { get; set; }
        public decimal? Price { get; set; }
        public decimal? Sum { get; set; }
        public decimal? DiscountSum { get; set; }
        public decimal? IncreaseSum { get; set; }
        public string TaxId { get; set; }
        public bool IsTaxable { get; set; }
        public decimal? Vat { get; set; }
        public ChequeTransferType TransferType { get; set; }
    }

    public class ChequeCashPayment { public decimal Sum { get; set; } }

    public class ChequeCardPayment
    {
        public decimal Sum { get; set; }
        public string PaymentRegisterId { get; set; }
    }

    /// <summary>A pre-bill of an order.</summary>
    public class BillTask
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid OrderId { get; set; }
        public int OrderNumber { get; set; }
        public bool IsRefund { get; set; }
        public decimal ResultSum { get; set; }
        public int TableNumber { get; set; }
        public string TableNumberLocalized { get; set; }
        public List<ChequeSale> Sales { get; set; } = new List<ChequeSale>();
        public Document TextBeforeCheque { get; set; }
        public Document TextAfterCheque { get; set; } = new Document();
    }

    /// <summary>A fiscal cheque: a bill with its payments.</summary>
    public class ChequeTask : BillTask
    {
        public List<ChequeCashPayment> CashPayments { get; set; } = new List<ChequeCashPayment>();
        public List<ChequeCardPayment> CardPayments { get; set; } = new List<ChequeCardPayment>();
        public decimal CashPayment => CashPayments.Sum(p => p.Sum);
        public decimal PrepaymentSum { get; set; }
        public List<Guid> PrepaymentIds { get; set; } = new List<Guid>();
    }

    public class XReportTask { }
    public class ZReportTask { }
    public class OpenSessionTask { }
    public class GetCashRegisterStatusTask { }
    public class Ffd11CorrectionTask { }
    public class CustomerDisplayTextTask { }
    public class PayInTask { public decimal Sum { get; set; } }
    public class PayOutTask { public decimal Sum { get; set; } }
    public class DirectIoTask { public string CommandCode { get; set; } }
    public class PrintTextTask { public Document Document { get; set; } = new Document(); }
}

namespace Resto.Front.Api.Data.Device.Results
{
    /// <summary>The register's counters after an operation.</summary>
    public class CashRegisterResult
    {
        public CashRegisterResult(decimal? cashSum, decimal? totalIncomeSum, int? session, string serialNumber,
            string documentNumber, int? billNumber, int? spoiledBillNumber, string rtcDateTime)
        {
            CashSum = cashSum;
            TotalIncomeSum = totalIncomeSum;
            Session = session;
            SerialNumber = serialNumber;
            DocumentNumber = documentNumber;
            BillNumber = billNumber;
            SpoiledBillNumber = spoiledBillNumber;
            RtcDateTime = rtcDateTime;
        }

        public decimal? CashSum { get; }
        public decimal? TotalIncomeSum { get; }
        public int? Session { get; }
        public string SerialNumber { get; }
        public string DocumentNumber { get; }
        public int? BillNumber { get; }
        public int? SpoiledBillNumber { get; }
        public string RtcDateTime { get; }
        public List<CashRegisterVatData> ChequeVatTotalizers { get; set; }
    }

    public class CashRegisterVatData
    {
        public CashRegisterVatData(string taxId, bool isTaxable, bool haveTaxPercent, decimal taxPercent, string name)
        {
            TaxId = taxId;
            IsTaxable = isTaxable;
            HaveTaxPercent = haveTaxPercent;
            TaxPercent = taxPercent;
            Name = name;
        }

        public string TaxId { get; }
        public bool IsTaxable { get; }
        public bool HaveTaxPercent { get; }
        public decimal TaxPercent { get; }
        public string Name { get; }
        public decimal TaxAmount { get; set; }
        public bool HaveTaxAmount { get; set; }
    }

    public class CashRegisterStatus
    {
        public int? ErrorCode { get; set; }
        public int? SessionStatus { get; set; }
        public string StatusBarInfo { get; set; }
    }

    public class CashRegisterDriverParameters
    {
        public bool CanPrintText { get; set; }
        public bool CanPrintBarcode { get; set; }
        public bool CanPrintLogo { get; set; }
        public bool CanPrintQRCode { get; set; }
        public bool CanUseFontSizes { get; set; }
        public int Font0Width { get; set; }
        public int Font1Width { get; set; }
        public int Font2Width { get; set; }
        public bool IsCancellationSupported { get; set; }
        public bool ZeroCashOnClose { get; set; }
        public bool IsBillTaskSupported { get; set; }
        public bool IsRegisterStatusSupported { get; set; }
        public bool SupportsPayInAfterSessionClose { get; set; }
        public bool IsBuyChequeSupported { get; set; }
        public bool PrintNonFiscalPrepayCheque { get; set; }
        public bool PrintDetailedChequeWithPrepay { get; set; }
        public bool IsCustomDuplicateCheckSupported { get; set; }
    }

    public class DirectIoResult
    {
        public DirectIoResult(Document document, Dictionary<string, string> resultData)
        {
            Document = document;
            ResultData = resultData;
        }

        public Document Document { get; }
        public Dictionary<string, string> ResultData { get; }
    }

    public class SupportedCommand
    {
        public SupportedCommand(string code, string name) { Code = code; Name = name; }
        public string Code { get; }
        public string Name { get; }
    }

    public class QueryInfoResult
    {
        public List<SupportedCommand> SupportedCommands { get; set; }
        public bool CapQueryElectronicJournalByLastSession { get; set; }
    }

    /// <summary>What a cheque-task processor returns before a cheque; the default lets it proceed.</summary>
    public class BeforeDoChequeActionResult { }

    /// <summary>The outcome of an operation, as the host passes it to the After* hooks.</summary>
    public class PostResult { }

    /// <summary>Extra data the host attaches to a cheque: the earlier order a refund refers to.</summary>
    public class CashRegisterChequeExtensions { public Guid? PastOrderId { get; set; } }
}

namespace Resto.Front.Api.Data.Device.Settings
{
    public class DeviceSetting
    {
        public string Name { get; set; }
        public string Label { get; set; }
    }

    public class DeviceStringSetting : DeviceSetting { public string Value { get; set; } }

    public class DeviceBooleanSetting : DeviceSetting { public bool Value { get; set; } }

    public enum DeviceNumberSettingKind { Integer, Decimal }

    public class DeviceNumberSetting : DeviceSetting
    {
        public decimal? Value { get; set; }
        public decimal? MinValue { get; set; }
        public decimal? MaxValue { get; set; }
        public DeviceNumberSettingKind SettingKind { get; set; }
    }

    public class DeviceCustomEnumSettingValue
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public bool IsDefault { get; set; }
    }

    public class DeviceCustomEnumSetting : DeviceSetting
    {
        public List<DeviceCustomEnumSettingValue> Values { get; set; } = new List<DeviceCustomEnumSettingValue>();
    }

    public class DeviceSettings
    {
        public string FactoryCode { get; set; }
        public string Description { get; set; }
        public string FriendlyName { get; set; }
        /// <summary>Whether the host starts the device itself (and restarts it on new settings).</summary>
        public bool Autorun { get; set; }
        public List<DeviceSetting> Settings { get; set; } = new List<DeviceSetting>();
    }

    public class FiscalRegisterPaymentType
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class FiscalRegisterTaxItem
    {
        public FiscalRegisterTaxItem(string taxId, bool isTaxable, bool isDefault, decimal taxPercent, string name)
        {
            TaxId = taxId;
            IsTaxable = isTaxable;
            IsDefault = isDefault;
            TaxPercent = taxPercent;
            Name = name;
        }

        public string TaxId { get; }
        public bool IsTaxable { get; }
        public bool IsDefault { get; }
        public decimal TaxPercent { get; }
        public string Name { get; }
    }

    public class CashRegisterSettings : DeviceSettings
    {
        public DeviceNumberSetting Font0Width { get; set; }
        public DeviceCustomEnumSetting OfdProtocolVersion { get; set; }
        public List<FiscalRegisterPaymentType> FiscalRegisterPaymentTypes { get; set; } = new List<FiscalRegisterPaymentType>();
        public List<FiscalRegisterTaxItem> FiscalRegisterTaxItems { get; set; } = new List<FiscalRegisterTaxItem>();
    }
}

namespace Resto.Front.Api.Devices
{
    public interface IDevice
    {
        Guid DeviceId { get; }
        string DeviceName { get; }
        void Setup(DeviceSettings newSettings);
        void Start();
        void Stop();
        void RemoveDevice();
        DeviceInfo GetDeviceInfo();
    }

    public interface ICashRegister : IDevice
    {
        CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoZReport(ICafeSession cafeSession, ZReportTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager);
        CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context, IOperationService operationService);
        CashRegisterResult PrintText(PrintTextTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult GetCashRegisterData();
        CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task);
        CashRegisterDriverParameters GetCashRegisterDriverParameters();
        QueryInfoResult GetQueryInfo();
        DirectIoResult DirectIo(DirectIoTask task, IUser cashier, IViewManager viewManager);
        void OpenDrawer(IUser cashier, IViewManager viewManager);
        bool IsDrawerOpened();
        void CustomerDisplayIdle(TimeSpan timeToIdle);
        void CustomerDisplayText(CustomerDisplayTextTask task);
    }

    public interface ICashRegisterFactory
    {
        string FactoryCode { get; }
        string Description { get; }
        DeviceSettings DefaultDeviceSettings { get; }
        ICashRegister Create(Guid deviceId, CashRegisterSettings settings);
    }

    /// <summary>Per-operation storage the host keeps across retries of the same operation.</summary>
    public interface IOperationDataContext
    {
        string GetCustomData();
        void SetCustomData(string data);
    }

    public class OperationDataContext : IOperationDataContext
    {
        private string customData;
        public string GetCustomData() => customData;
        public void SetCustomData(string data) => customData = data;
    }

    public interface IChequeTaskProcessor
    {
        bool IsPrimary { get; }
        BeforeDoChequeActionResult BeforeDoChequeAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager);
        void AfterDoChequeAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IOperationService operationService, IViewManager viewManager);
        void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager);
        void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager);
        void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager);
        void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
        void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager);
        void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
        void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager);
        void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager);
        void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager);
        void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager);
        BeforeDoChequeActionResult BeforeDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, ICashRegisterInfo device, IViewManager viewManager);
        void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result, ICashRegisterInfo device, IOperationService operationService, IViewManager viewManager);
    }
}
