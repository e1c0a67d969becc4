/*
 * Wraps a native fiscal-printer library, loaded from a file path, behind a managed class with one
 * public method per exported function. The constructor first has the helper library object load
 * the file, then resolves each export by name into a typed delegate field. Each public method is a
 * one-line pass-through that invokes its delegate and returns the native int result unchanged,
 * with no checks, retries or conversion. String and buffer arguments cross as raw nint pointers,
 * so the caller allocates, fills, keeps alive and frees that memory. Dispose releases the loaded
 * library.
 */
using System;
using System.Runtime.InteropServices;

namespace Resto.Front.Api.DravoRia.Helpers
{
    /// <summary>
    /// Holds no state of its own beyond the library object and the delegate fields bound in the
    /// constructor. Every call is routed straight to native code on the calling thread, so the
    /// order of calls (begin a receipt, add items, end it) and any locking across threads rest
    /// entirely with the caller.
    /// </summary>
    class TalnotixFiscal : IDisposable
    {
        #region Delegates

        /// <summary>
        /// Each delegate type mirrors one native export, and its UnmanagedFunctionPointer attribute
        /// fixes the calling convention the marshaler uses when the delegate wraps a native
        /// function pointer. The convention must match the export. On 32-bit x86, StdCall has the
        /// callee pop the arguments and Cdecl has the caller do it, so a mismatch leaves the stack
        /// off by the argument size. On x64 both collapse to the single platform convention.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int BeginFiscalReceiptDelegat();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int BeginNonFiscalReceiptDelegat();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int COMConnectDelegat();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int COMDisconnectDelegat();

        /// <summary>
        /// Unlike most of the receipt and report delegates, this one and the other day-closing,
        /// setup and configuration delegates are declared Cdecl. Any new delegate added here needs
        /// its convention checked against the export, not copied from its neighbour.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int CloseECRDayDelegat();

        /// <summary>
        /// The result pointer is passed by value, so the native side cannot hand back a new address
        /// through it. It can only write into memory the pointer already addresses, which means the
        /// caller must supply a buffer large enough for whatever is written.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int CopyJournalDelegat(int iZNumber, nint pstrResult);

        /// <summary>
        /// Both lines are raw pointers. The wrapper does no string marshaling, so the encoding and
        /// termination the native side expects are up to the caller.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int CustomerDisplay2Delegat(nint pstrLine1, nint pstrLine2);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int CustomerDisplayDelegat(int iType, nint pstrLine1, nint pstrLine2);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int CustomerDisplayProDelegat(nint pstrCommand);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int DiscountAdditionForItemDelegat(int iDAType, double rAmount);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int DiscountAdditionForReceiptDelegat(int iDAType, double rAmount);

        /// <summary>
        /// Declared Cdecl, like the other setup delegates such as SetHeader and SetFooter. The
        /// single int is forwarded unchanged.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int EnableFooterDelegat(int iEnable);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int EndFiscalCacheReceiptDelegat();

        /// <summary>
        /// Carries eight doubles: cash, four credit amounts and three currency amounts, in that
        /// fixed positional order. On x86 that is 8 × 8 = 64 bytes of arguments that the StdCall
        /// callee removes from the stack.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int EndFiscalReceiptCurrDelegat(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4, double rCurrency1, double rCurrency2, double rCurrency3);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int EndFiscalReceiptDelegat(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4);

        /// <summary>
        /// Widens the credit slots from four to eight. Nine doubles are 72 bytes of stack arguments
        /// on x86, so a single missing or extra parameter here would misalign the stack.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int EndFiscalReceiptExDelegat(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4, double rCredit5, double rCredit6, double rCredit7, double rCredit8);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int EndNonFiscalReceiptDelegat();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int EndPreReceiptDelegat();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int EndRecPaymentDelegat(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4, double rCurrency1, double rCurrency2, double rCurrency3);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int EndRecPaymentExDelegat(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4, double rCredit5, double rCredit6, double rCredit7, double rCredit8);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int FiscalizationRegistrationDelegat(nint pstrDate, nint pstrCompanyCode, nint pstrCompanyName);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int ForceCloseECRDayDelegat();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int GetCardTrackDataDelegat(nint pstrTrack1Data, nint pstrTrack2Data);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int GetCopyOfReceiptDelegat(int iReceiptFrom, int iReceiptUntil, nint pstrResult);

        /// <summary>
        /// The only signature with an out parameter. The native side writes a pointer value into
        /// it. The wrapper neither reads the string behind it nor frees it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int GetFiscalInfoDelegat(int iType, out nint pstrResult);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int GoodsReturnCacheReceiptDelegat();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int GoodsReturnCurrDelegat(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4, double rCurrency1, double rCurrency2, double rCurrency3);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int GoodsReturnDelegat(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int GoodsReturnExDelegat(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4, double rCredit5, double rCredit6, double rCredit7, double rCredit8);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int InitializeECRDelegat();

        /// <summary>
        /// Has the same leading fields as PrintRecItem, plus two trailing doubles whose names
        /// suggest a percent and an absolute adjustment. Both are forwarded exactly as given.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int ItemReturnDelegat(nint pstrDescription, double rQuantity, double rUnitPrice, int iVATID, nint pstrDimension, double rDAInCurrPersent, double rDAInCurrAbsolute);

        /// <summary>
        /// The Ex form inserts a group pointer between the dimension and the two trailing doubles.
        /// Positional order matters because the native side has no parameter names to match on.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int ItemReturnExDelegat(nint pstrDescription, double rQuantity, double rUnitPrice, int iVATID, nint pstrDimension, nint pstrGroup, double rDAInCurrPersent, double rDAInCurrAbsolute);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int LinkPreReceiptDelegat(nint pstrReceiptNo, double rAmount);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int MoneyInCurr2Delegat(int iCurrencyID, double rSum);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int MoneyInCurrDelegat(int iCurrencyID, double rSum);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int MoneyInDelegat(double rSum);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int MoneyOutCurr2Delegat(int iCurrencyID, double rSum);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int MoneyOutCurrDelegat(int iCurrencyID, double rSum);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int MoneyOutDelegat(double rSum);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int OpenCashDrawerDelegat();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PrintBarCodeDelegat(int iSystem, int iHeight, nint pstrBarCode);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PrintCommentLineDelegat(nint pstrLine, int iAttrib);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PrintCopyOfLastReceiptDelegat();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PrintCopyOfReceiptDelegat(int iReceiptFrom, int iReceiptUntil);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PrintCreditsDelegat();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PrintCurrencyTableDelegat();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PrintDepositReceiveCreditDelegat(nint pstrDescription, double rQuantity, double rUnitPrice);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PrintDepositReceiveDelegat(nint pstrDescription, double rQuantity, double rUnitPrice);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PrintDepositReceiveVoidDelegat(nint pstrDescription, double rQuantity, double rUnitPrice);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PrintDepositRefundDelegat(nint pstrDescription, double rQuantity, double rUnitPrice);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int PrintECRReportDelegat();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PrintMiniXReportDelegat();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PrintNonFiscalLineDelegat(nint pstrLine, int iAttrib);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PrintPeriodicReportByNumberDelegat(int iNumberFrom, int iNumberUntil);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PrintPeriodicReportDelegat(nint pstrDateFrom, nint pstrDateUntil);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PrintRecItemDelegat(nint pstrDescription, double rQuantity, double rUnitPrice, int iVATID, nint pstrDimension);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PrintRecItemExDelegat(nint pstrDescription, double rQuantity, double rUnitPrice, int iVATID, nint pstrDimension, nint pstrGroup);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PrintSumPeriodicReportByNumberDelegat(int iNumberFrom, int iNumberUntil);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PrintSumPeriodicReportDelegat(nint pstrDateFrom, nint pstrDateUntil);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PrintTareItemDelegat(nint pstrDescription, double rQuantity, double rUnitPrice);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PrintTareItemVoidDelegat(nint pstrDescription, double rQuantity, double rUnitPrice);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PrintVatTableDelegat();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PrintXReportDelegat();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PrintZReportDelegat();

        /// <summary>
        /// The name differs from PrintZReportDelegat by one letter, and the two types differ in
        /// calling convention: this one is Cdecl, that one StdCall. Both are bound to the same
        /// export, PrintZReport, in the constructor.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int PrintZReportDelegate();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int RefundReceiptInfoDelegat(nint pstrECR, nint pstrReceiptNo, nint pstrDocNo);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int ResetFiscalDelegat();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int SetCompressionModeDelegat(int iCompression);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int SetCreditDelegat(int iCreditID, nint pstrDescription);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int SetCurrencyDelegat(int iCurrencyID, nint pstrDescription, double rRate);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int SetCustomerContactDelegat(nint pstrContact);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int SetFooterDelegat(int iAttrib1, nint pstrLine1, int iAttrib2, nint pstrLine2, int iAttrib3, nint pstrLine3, int iAttrib4, nint pstrLine4);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int SetHeaderDelegat(nint pstrHeader1, nint pstrHeader2, nint pstrHeader3, nint pstrHeader4);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int SetPrinterTypeDelegat(int iPrinterType);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int SetTillImpulseDelegat(int iImpulse1, int iImpulse2);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int SetVatDelegat(int iVATID, double rVATValue);

        #endregion

        /// <summary>
        /// The only non-nullable delegate field, assigned first in the constructor. All the fields
        /// below are declared nullable, and the public methods dereference them with the
        /// null-forgiving operator.
        /// </summary>
        PrintZReportDelegate _printZReportDelegate;
        /// <summary>
        /// The null-forgiving operator used on these fields only silences the compiler warning. If
        /// binding left a field null, the matching public method throws NullReferenceException at
        /// its Invoke call rather than failing earlier.
        /// </summary>
        ResetFiscalDelegat? _resetFiscal;
        FiscalizationRegistrationDelegat? _fiscalizationRegistration;
        SetPrinterTypeDelegat? _setPrinterType;
        SetCompressionModeDelegat? _setCompressionMode;
        SetTillImpulseDelegat? _setTillImpulse;
        SetHeaderDelegat? _setHeader;
        SetFooterDelegat? _setFooter;
        SetVatDelegat? _setVat;
        SetCurrencyDelegat? _setCurrency;
        SetCreditDelegat? _setCredit;
        EnableFooterDelegat? _enableFooter;
        CloseECRDayDelegat? _closeECRDay;
        ForceCloseECRDayDelegat? _forceCloseECRDay;
        InitializeECRDelegat? _initializeECR;
        PrintECRReportDelegat? _printECRReport;
        GetFiscalInfoDelegat? _getFiscalInfo;
        PrintVatTableDelegat? _printVatTable;
        PrintCreditsDelegat? _printCredits;
        PrintCurrencyTableDelegat? _printCurrencyTable;
        GetCardTrackDataDelegat? _getCardTrackData;
        MoneyInDelegat? _moneyIn;
        MoneyInCurrDelegat? _moneyInCurr;
        MoneyInCurr2Delegat? _moneyInCurr2;
        MoneyOutDelegat? _moneyOut;
        MoneyOutCurrDelegat? _moneyOutCurr;
        MoneyOutCurr2Delegat? _moneyOutCurr2;
        OpenCashDrawerDelegat? _openCashDrawer;
        PrintZReportDelegat? _printZReport;
        PrintXReportDelegat? _printXReport;
        PrintMiniXReportDelegat? _printMiniXReport;
        PrintSumPeriodicReportDelegat? _printSumPeriodicReport;
        PrintPeriodicReportDelegat? _printPeriodicReport;
        PrintSumPeriodicReportByNumberDelegat? _printSumPeriodicReportByNumber;
        PrintPeriodicReportByNumberDelegat? _printPeriodicReportByNumber;
        CustomerDisplayProDelegat? _customerDisplayPro;
        CustomerDisplayDelegat? _customerDisplay;
        CustomerDisplay2Delegat? _customerDisplay2;
        PrintBarCodeDelegat? _printBarCode;
        SetCustomerContactDelegat? _setCustomerContact;
        PrintDepositReceiveDelegat? _printDepositReceive;
        PrintDepositReceiveVoidDelegat? _printDepositReceiveVoid;
        PrintDepositReceiveCreditDelegat? _printDepositReceiveCredit;
        PrintDepositRefundDelegat? _printDepositRefund;
        EndNonFiscalReceiptDelegat? _endNonFiscalReceipt;
        BeginNonFiscalReceiptDelegat? _beginNonFiscalReceipt;
        PrintNonFiscalLineDelegat? _printNonFiscalLine;
        PrintTareItemDelegat? _printTareItem;
        PrintTareItemVoidDelegat? _printTareItemVoid;
        BeginFiscalReceiptDelegat? _beginFiscalReceipt;
        EndFiscalReceiptDelegat? _endFiscalReceipt;
        EndFiscalReceiptCurrDelegat? _endFiscalReceiptCurr;
        EndFiscalReceiptExDelegat? _endFiscalReceiptEx;
        EndRecPaymentDelegat? _endRecPayment;
        EndRecPaymentExDelegat? _endRecPaymentEx;
        EndFiscalCacheReceiptDelegat? _endFiscalCacheReceipt;
        GoodsReturnDelegat? _goodsReturn;
        GoodsReturnCurrDelegat? _goodsReturnCurr;
        GoodsReturnExDelegat? _goodsReturnEx;
        GoodsReturnCacheReceiptDelegat? _goodsReturnCacheReceipt;
        EndPreReceiptDelegat? _endPreReceipt;
        RefundReceiptInfoDelegat? _refundReceiptInfo;
        LinkPreReceiptDelegat? _linkPreReceipt;
        PrintRecItemDelegat? _printRecItem;
        PrintRecItemExDelegat? _printRecItemEx;
        ItemReturnDelegat? _itemReturn;
        ItemReturnExDelegat? _itemReturnEx;
        PrintCommentLineDelegat? _printCommentLine;
        DiscountAdditionForItemDelegat? _discountAdditionForItem;
        DiscountAdditionForReceiptDelegat? _discountAdditionForReceipt;
        PrintCopyOfLastReceiptDelegat? _printCopyOfLastReceipt;
        PrintCopyOfReceiptDelegat? _printCopyOfReceipt;
        GetCopyOfReceiptDelegat? _getCopyOfReceipt;
        CopyJournalDelegat? _copyJournal;
        COMConnectDelegat? _comConnect;
        COMDisconnectDelegat? _comDisconnect;

        /// <summary>
        /// Created at field initialisation, so it already exists when the constructor body runs.
        /// The constructor relies on that to call Load before any GetFunction lookups.
        /// </summary>
        readonly TalnotixLibrary _dll = new();

        /// <summary>
        /// Binding is eager: every export is looked up once here, so the per-call methods do no
        /// name lookups. Whatever GetFunction does on a missing export takes effect during
        /// construction, not at the later call.
        /// </summary>
        public TalnotixFiscal(string path)
        {
            // Must come first, because every following GetFunction call resolves an export from
            // the library this loads.
            _dll.Load(path);
            // Binds PrintZReport through the Cdecl delegate type. The same export is bound again
            // further down through the StdCall type, giving two fields that reach one native entry
            // point.
            _printZReportDelegate = _dll.GetFunction<PrintZReportDelegate>("PrintZReport");
            _resetFiscal = _dll.GetFunction<ResetFiscalDelegat>("ResetFiscal");
            _fiscalizationRegistration = _dll.GetFunction<FiscalizationRegistrationDelegat>("FiscalizationRegistration");
            _setPrinterType = _dll.GetFunction<SetPrinterTypeDelegat>("SetPrinterType");
            _setCompressionMode = _dll.GetFunction<SetCompressionModeDelegat>("SetCompressionMode");
            _setTillImpulse = _dll.GetFunction<SetTillImpulseDelegat>("SetTillImpulse");
            _setHeader = _dll.GetFunction<SetHeaderDelegat>("SetHeader");
            _setFooter = _dll.GetFunction<SetFooterDelegat>("SetFooter");
            _setVat = _dll.GetFunction<SetVatDelegat>("SetVat");
            _setCurrency = _dll.GetFunction<SetCurrencyDelegat>("SetCurrency");
            _setCredit = _dll.GetFunction<SetCreditDelegat>("SetCredit");
            _enableFooter = _dll.GetFunction<EnableFooterDelegat>("EnableFooter");
            _closeECRDay = _dll.GetFunction<CloseECRDayDelegat>("CloseECRDay");
            _forceCloseECRDay = _dll.GetFunction<ForceCloseECRDayDelegat>("ForceCloseECRDay");
            _initializeECR = _dll.GetFunction<InitializeECRDelegat>("InitializeECR");
            _printECRReport = _dll.GetFunction<PrintECRReportDelegat>("PrintECRReport");
            _getFiscalInfo = _dll.GetFunction<GetFiscalInfoDelegat>("GetFiscalInfo");
            _printVatTable = _dll.GetFunction<PrintVatTableDelegat>("PrintVatTable");
            _printCredits = _dll.GetFunction<PrintCreditsDelegat>("PrintCredits");
            _printCurrencyTable = _dll.GetFunction<PrintCurrencyTableDelegat>("PrintCurrencyTable");
            _getCardTrackData = _dll.GetFunction<GetCardTrackDataDelegat>("GetCardTrackData");
            _moneyIn = _dll.GetFunction<MoneyInDelegat>("MoneyIn");
            _moneyInCurr = _dll.GetFunction<MoneyInCurrDelegat>("MoneyInCurr");
            _moneyInCurr2 = _dll.GetFunction<MoneyInCurr2Delegat>("MoneyInCurr2");
            _moneyOut = _dll.GetFunction<MoneyOutDelegat>("MoneyOut");
            _moneyOutCurr = _dll.GetFunction<MoneyOutCurrDelegat>("MoneyOutCurr");
            _moneyOutCurr2 = _dll.GetFunction<MoneyOutCurr2Delegat>("MoneyOutCurr2");
            _openCashDrawer = _dll.GetFunction<OpenCashDrawerDelegat>("OpenCashDrawer");
            // The second binding of PrintZReport, this time through the StdCall delegate type.
            // PrintZReport uses this field and PrintZReportCdecl uses the earlier one.
            _printZReport = _dll.GetFunction<PrintZReportDelegat>("PrintZReport");
            _printXReport = _dll.GetFunction<PrintXReportDelegat>("PrintXReport");
            _printMiniXReport = _dll.GetFunction<PrintMiniXReportDelegat>("PrintMiniXReport");
            _printSumPeriodicReport = _dll.GetFunction<PrintSumPeriodicReportDelegat>("PrintSumPeriodicReport");
            _printPeriodicReport = _dll.GetFunction<PrintPeriodicReportDelegat>("PrintPeriodicReport");
            _printSumPeriodicReportByNumber = _dll.GetFunction<PrintSumPeriodicReportByNumberDelegat>("PrintSumPeriodicReportByNumber");
            _printPeriodicReportByNumber = _dll.GetFunction<PrintPeriodicReportByNumberDelegat>("PrintPeriodicReportByNumber");
            _customerDisplayPro = _dll.GetFunction<CustomerDisplayProDelegat>("CustomerDisplayPro");
            _customerDisplay = _dll.GetFunction<CustomerDisplayDelegat>("CustomerDisplay");
            _customerDisplay2 = _dll.GetFunction<CustomerDisplay2Delegat>("CustomerDisplay2");
            _printBarCode = _dll.GetFunction<PrintBarCodeDelegat>("PrintBarCode");
            _setCustomerContact = _dll.GetFunction<SetCustomerContactDelegat>("SetCustomerContact");
            _printDepositReceive = _dll.GetFunction<PrintDepositReceiveDelegat>("PrintDepositReceive");
            _printDepositReceiveVoid = _dll.GetFunction<PrintDepositReceiveVoidDelegat>("PrintDepositReceiveVoid");
            _printDepositReceiveCredit = _dll.GetFunction<PrintDepositReceiveCreditDelegat>("PrintDepositReceiveCredit");
            _printDepositRefund = _dll.GetFunction<PrintDepositRefundDelegat>("PrintDepositRefund");
            _endNonFiscalReceipt = _dll.GetFunction<EndNonFiscalReceiptDelegat>("EndNonFiscalReceipt");
            _beginNonFiscalReceipt = _dll.GetFunction<BeginNonFiscalReceiptDelegat>("BeginNonFiscalReceipt");
            _printNonFiscalLine = _dll.GetFunction<PrintNonFiscalLineDelegat>("PrintNonFiscalLine");
            _printTareItem = _dll.GetFunction<PrintTareItemDelegat>("PrintTareItem");
            _printTareItemVoid = _dll.GetFunction<PrintTareItemVoidDelegat>("PrintTareItemVoid");
            _beginFiscalReceipt = _dll.GetFunction<BeginFiscalReceiptDelegat>("BeginFiscalReceipt");
            _endFiscalReceipt = _dll.GetFunction<EndFiscalReceiptDelegat>("EndFiscalReceipt");
            _endFiscalReceiptCurr = _dll.GetFunction<EndFiscalReceiptCurrDelegat>("EndFiscalReceiptCurr");
            _endFiscalReceiptEx = _dll.GetFunction<EndFiscalReceiptExDelegat>("EndFiscalReceiptEx");
            _endRecPayment = _dll.GetFunction<EndRecPaymentDelegat>("EndRecPayment");
            _endRecPaymentEx = _dll.GetFunction<EndRecPaymentExDelegat>("EndRecPaymentEx");
            _endFiscalCacheReceipt = _dll.GetFunction<EndFiscalCacheReceiptDelegat>("EndFiscalCacheReceipt");
            _goodsReturn = _dll.GetFunction<GoodsReturnDelegat>("GoodsReturn");
            _goodsReturnCurr = _dll.GetFunction<GoodsReturnCurrDelegat>("GoodsReturnCurr");
            _goodsReturnEx = _dll.GetFunction<GoodsReturnExDelegat>("GoodsReturnEx");
            _goodsReturnCacheReceipt = _dll.GetFunction<GoodsReturnCacheReceiptDelegat>("GoodsReturnCacheReceipt");
            _endPreReceipt = _dll.GetFunction<EndPreReceiptDelegat>("EndPreReceipt");
            _refundReceiptInfo = _dll.GetFunction<RefundReceiptInfoDelegat>("RefundReceiptInfo");
            _linkPreReceipt = _dll.GetFunction<LinkPreReceiptDelegat>("LinkPreReceipt");
            _printRecItem = _dll.GetFunction<PrintRecItemDelegat>("PrintRecItem");
            _printRecItemEx = _dll.GetFunction<PrintRecItemExDelegat>("PrintRecItemEx");
            _itemReturn = _dll.GetFunction<ItemReturnDelegat>("ItemReturn");
            _itemReturnEx = _dll.GetFunction<ItemReturnExDelegat>("ItemReturnEx");
            _printCommentLine = _dll.GetFunction<PrintCommentLineDelegat>("PrintCommentLine");
            _discountAdditionForItem = _dll.GetFunction<DiscountAdditionForItemDelegat>("DiscountAdditionForItem");
            _discountAdditionForReceipt = _dll.GetFunction<DiscountAdditionForReceiptDelegat>("DiscountAdditionForReceipt");
            _printCopyOfLastReceipt = _dll.GetFunction<PrintCopyOfLastReceiptDelegat>("PrintCopyOfLastReceipt");
            _printCopyOfReceipt = _dll.GetFunction<PrintCopyOfReceiptDelegat>("PrintCopyOfReceipt");
            _getCopyOfReceipt = _dll.GetFunction<GetCopyOfReceiptDelegat>("GetCopyOfReceipt");
            _copyJournal = _dll.GetFunction<CopyJournalDelegat>("CopyJournal");
            // Export names are plain string literals and must match the native symbol exactly,
            // including case. Renaming a delegate or field does not change which export is bound.
            _comConnect = _dll.GetFunction<COMConnectDelegat>("COMConnect");
            _comDisconnect = _dll.GetFunction<COMDisconnectDelegat>("COMDisconnect");
        }

        /// <summary>
        /// Uses the non-nullable Cdecl-bound field, so unlike every other method it needs no
        /// null-forgiving operator. The returned int is the native status, passed through as is.
        /// </summary>
        public int PrintZReportCdecl() => _printZReportDelegate.Invoke();

        /// <summary>
        /// This is the pattern for every method below: invoke the stored delegate, then return the
        /// native int without interpreting it. Any meaning of non-zero codes is left to the caller.
        /// </summary>
        public int ResetFiscal() => _resetFiscal!.Invoke();

        /// <summary>
        /// The three arguments are pointers to caller-owned memory. They must stay valid until this
        /// call returns, because the wrapper neither copies nor pins anything.
        /// </summary>
        public int FiscalizationRegistration(nint pstrDate, nint pstrCompanyCode, nint pstrCompanyName) => _fiscalizationRegistration!.Invoke(pstrDate, pstrCompanyCode, pstrCompanyName);

        public int SetPrinterType(int iPrinterType) => _setPrinterType!.Invoke(iPrinterType);

        public int SetCompressionMode(int iCompression) => _setCompressionMode!.Invoke(iCompression);

        public int SetTillImpulse(int iImpulse1, int iImpulse2) => _setTillImpulse!.Invoke(iImpulse1, iImpulse2);

        /// <summary>
        /// Four independent pointers are forwarded in order. The wrapper does not check for zero
        /// pointers, so what a zero value means is decided by the native side.
        /// </summary>
        public int SetHeader(nint pstrHeader1, nint pstrHeader2, nint pstrHeader3, nint pstrHeader4) => _setHeader!.Invoke(pstrHeader1, pstrHeader2, pstrHeader3, pstrHeader4);

        /// <summary>
        /// The eight arguments are forwarded in the same interleaved order as declared. Swapping an
        /// attribute and a pointer still compiles only where both have the same type, so the int
        /// and nint alternation gives some protection against reordering.
        /// </summary>
        public int SetFooter(int iAttrib1, nint pstrLine1, int iAttrib2, nint pstrLine2, int iAttrib3, nint pstrLine3, int iAttrib4, nint pstrLine4) => _setFooter!.Invoke(iAttrib1, pstrLine1, iAttrib2, pstrLine2, iAttrib3, pstrLine3, iAttrib4, pstrLine4);

        /// <summary>
        /// The VAT value is a double forwarded bit for bit. No rounding or range check happens
        /// here. On x86 the arguments take 4 + 8 = 12 bytes under the Cdecl convention of this
        /// delegate.
        /// </summary>
        public int SetVat(int iVATID, double rVATValue) => _setVat!.Invoke(iVATID, rVATValue);

        public int SetCurrency(int iCurrencyID, nint pstrDescription, double rRate) => _setCurrency!.Invoke(iCurrencyID, pstrDescription, rRate);

        public int SetCredit(int iCreditID, nint pstrDescription) => _setCredit!.Invoke(iCreditID, pstrDescription);

        public int EnableFooter(int iEnable) => _enableFooter!.Invoke(iEnable);

        public int CloseECRDay() => _closeECRDay!.Invoke();

        public int ForceCloseECRDay() => _forceCloseECRDay!.Invoke();

        public int InitializeECR() => _initializeECR!.Invoke();

        public int PrintECRReport() => _printECRReport!.Invoke();

        /// <summary>
        /// The out pointer comes straight from native code. Reading it, for example with the
        /// Marshal string helpers, and any release it needs are the caller's job.
        /// </summary>
        public int GetFiscalInfo(int iType, out nint pstrResult) => _getFiscalInfo!.Invoke(iType, out pstrResult);

        public int PrintVatTable() => _printVatTable!.Invoke();

        public int PrintCredits() => _printCredits!.Invoke();

        public int PrintCurrencyTable() => _printCurrencyTable!.Invoke();

        /// <summary>
        /// Both track arguments are by-value pointers, so as with CopyJournal any data comes back
        /// only by being written into buffers the caller already owns.
        /// </summary>
        public int GetCardTrackData(nint pstrTrack1Data, nint pstrTrack2Data) => _getCardTrackData!.Invoke(pstrTrack1Data, pstrTrack2Data);

        /// <summary>
        /// The amount is a double. For example, 12.30 cannot be represented exactly in binary
        /// floating point, so any rounding to currency units happens on the native side or in the
        /// caller.
        /// </summary>
        public int MoneyIn(double rSum) => _moneyIn!.Invoke(rSum);

        public int MoneyInCurr(int iCurrencyID, double rSum) => _moneyInCurr!.Invoke(iCurrencyID, rSum);

        public int MoneyInCurr2(int iCurrencyID, double rSum) => _moneyInCurr2!.Invoke(iCurrencyID, rSum);

        public int MoneyOut(double rSum) => _moneyOut!.Invoke(rSum);

        public int MoneyOutCurr(int iCurrencyID, double rSum) => _moneyOutCurr!.Invoke(iCurrencyID, rSum);

        public int MoneyOutCurr2(int iCurrencyID, double rSum) => _moneyOutCurr2!.Invoke(iCurrencyID, rSum);

        /// <summary>
        /// Takes no arguments and returns the native status directly.
        /// </summary>
        public int OpenCashDrawer() => _openCashDrawer!.Invoke();

        /// <summary>
        /// Goes through the StdCall-bound field, while PrintZReportCdecl reaches the same export
        /// through the Cdecl-bound one.
        /// </summary>
        public int PrintZReport() => _printZReport!.Invoke();

        public int PrintXReport() => _printXReport!.Invoke();

        public int PrintMiniXReport() => _printMiniXReport!.Invoke();

        /// <summary>
        /// Date bounds travel as raw pointers. Their text format is not checked or built here.
        /// </summary>
        public int PrintSumPeriodicReport(nint pstrDateFrom, nint pstrDateUntil) => _printSumPeriodicReport!.Invoke(pstrDateFrom, pstrDateUntil);

        public int PrintPeriodicReport(nint pstrDateFrom, nint pstrDateUntil) => _printPeriodicReport!.Invoke(pstrDateFrom, pstrDateUntil);

        /// <summary>
        /// Range bounds are forwarded unchanged. The wrapper does not check that the from value is
        /// not greater than the until value.
        /// </summary>
        public int PrintSumPeriodicReportByNumber(int iNumberFrom, int iNumberUntil) => _printSumPeriodicReportByNumber!.Invoke(iNumberFrom, iNumberUntil);

        public int PrintPeriodicReportByNumber(int iNumberFrom, int iNumberUntil) => _printPeriodicReportByNumber!.Invoke(iNumberFrom, iNumberUntil);

        public int CustomerDisplayPro(nint pstrCommand) => _customerDisplayPro!.Invoke(pstrCommand);

        public int CustomerDisplay(int iType, nint pstrLine1, nint pstrLine2) => _customerDisplay!.Invoke(iType, pstrLine1, pstrLine2);

        public int CustomerDisplay2(nint pstrLine1, nint pstrLine2) => _customerDisplay2!.Invoke(pstrLine1, pstrLine2);

        public int PrintBarCode(int iSystem, int iHeight, nint pstrBarCode) => _printBarCode!.Invoke(iSystem, iHeight, pstrBarCode);

        public int SetCustomerContact(nint pstrContact) => _setCustomerContact!.Invoke(pstrContact);

        public int PrintDepositReceive(nint pstrDescription, double rQuantity, double rUnitPrice) => _printDepositReceive!.Invoke(pstrDescription, rQuantity, rUnitPrice);

        public int PrintDepositReceiveVoid(nint pstrDescription, double rQuantity, double rUnitPrice) => _printDepositReceiveVoid!.Invoke(pstrDescription, rQuantity, rUnitPrice);

        public int PrintDepositReceiveCredit(nint pstrDescription, double rQuantity, double rUnitPrice) => _printDepositReceiveCredit!.Invoke(pstrDescription, rQuantity, rUnitPrice);

        public int PrintDepositRefund(nint pstrDescription, double rQuantity, double rUnitPrice) => _printDepositRefund!.Invoke(pstrDescription, rQuantity, rUnitPrice);

        /// <summary>
        /// Declared before BeginNonFiscalReceipt, but member order in the class has no effect. Call
        /// order is set only by the caller.
        /// </summary>
        public int EndNonFiscalReceipt() => _endNonFiscalReceipt!.Invoke();

        public int BeginNonFiscalReceipt() => _beginNonFiscalReceipt!.Invoke();

        public int PrintNonFiscalLine(nint pstrLine, int iAttrib) => _printNonFiscalLine!.Invoke(pstrLine, iAttrib);

        public int PrintTareItem(nint pstrDescription, double rQuantity, double rUnitPrice) => _printTareItem!.Invoke(pstrDescription, rQuantity, rUnitPrice);

        public int PrintTareItemVoid(nint pstrDescription, double rQuantity, double rUnitPrice) => _printTareItemVoid!.Invoke(pstrDescription, rQuantity, rUnitPrice);

        /// <summary>
        /// Begins the sequence that item methods such as PrintRecItem and one of the End or
        /// GoodsReturn closing methods complete. This class tracks no receipt state, so nothing
        /// stops these calls from arriving out of order.
        /// </summary>
        public int BeginFiscalReceipt() => _beginFiscalReceipt!.Invoke();

        /// <summary>
        /// Arguments are positional: cash first, then credit slots 1 to 4. For example, paying
        /// 10.00 in cash and 5.00 on the first credit slot means passing 10.0, 5.0, 0, 0, 0.
        /// </summary>
        public int EndFiscalReceipt(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4) => _endFiscalReceipt!.Invoke(rCash, rCredit1, rCredit2, rCredit3, rCredit4);

        /// <summary>
        /// Extends EndFiscalReceipt with three currency slots after the four credit slots. All
        /// eight values are forwarded unchanged.
        /// </summary>
        public int EndFiscalReceiptCurr(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4, double rCurrency1, double rCurrency2, double rCurrency3) => _endFiscalReceiptCurr!.Invoke(rCash, rCredit1, rCredit2, rCredit3, rCredit4, rCurrency1, rCurrency2, rCurrency3);

        /// <summary>
        /// Takes cash plus eight credit slots, nine doubles in total. Unused slots still have to be
        /// passed explicitly.
        /// </summary>
        public int EndFiscalReceiptEx(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4, double rCredit5, double rCredit6, double rCredit7, double rCredit8) => _endFiscalReceiptEx!.Invoke(rCash, rCredit1, rCredit2, rCredit3, rCredit4, rCredit5, rCredit6, rCredit7, rCredit8);

        /// <summary>
        /// Has the same parameter shape as EndFiscalReceiptCurr but binds a different export,
        /// EndRecPayment. The two must not be swapped, because the compiler cannot tell them apart
        /// by signature.
        /// </summary>
        public int EndRecPayment(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4, double rCurrency1, double rCurrency2, double rCurrency3) => _endRecPayment!.Invoke(rCash, rCredit1, rCredit2, rCredit3, rCredit4, rCurrency1, rCurrency2, rCurrency3);

        public int EndRecPaymentEx(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4, double rCredit5, double rCredit6, double rCredit7, double rCredit8) => _endRecPaymentEx!.Invoke(rCash, rCredit1, rCredit2, rCredit3, rCredit4, rCredit5, rCredit6, rCredit7, rCredit8);

        public int EndFiscalCacheReceipt() => _endFiscalCacheReceipt!.Invoke();

        /// <summary>
        /// Mirrors EndFiscalReceipt's parameter layout for the return path. The amounts are
        /// forwarded with whatever sign the caller gives them.
        /// </summary>
        public int GoodsReturn(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4) => _goodsReturn!.Invoke(rCash, rCredit1, rCredit2, rCredit3, rCredit4);

        public int GoodsReturnCurr(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4, double rCurrency1, double rCurrency2, double rCurrency3) => _goodsReturnCurr!.Invoke(rCash, rCredit1, rCredit2, rCredit3, rCredit4, rCurrency1, rCurrency2, rCurrency3);

        public int GoodsReturnEx(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4, double rCredit5, double rCredit6, double rCredit7, double rCredit8) => _goodsReturnEx!.Invoke(rCash, rCredit1, rCredit2, rCredit3, rCredit4, rCredit5, rCredit6, rCredit7, rCredit8);

        public int GoodsReturnCacheReceipt() => _goodsReturnCacheReceipt!.Invoke();

        /// <summary>
        /// Takes no arguments. Its relation to LinkPreReceipt is left entirely to the native side.
        /// </summary>
        public int EndPreReceipt() => _endPreReceipt!.Invoke();

        public int RefundReceiptInfo(nint pstrECR, nint pstrReceiptNo, nint pstrDocNo) => _refundReceiptInfo!.Invoke(pstrECR, pstrReceiptNo, pstrDocNo);

        /// <summary>
        /// The receipt number is passed as a pointer, not an int, so the caller provides it as
        /// native text memory.
        /// </summary>
        public int LinkPreReceipt(nint pstrReceiptNo, double rAmount) => _linkPreReceipt!.Invoke(pstrReceiptNo, rAmount);

        /// <summary>
        /// The VAT id is forwarded as a plain int. Whether it refers to a slot configured through
        /// SetVat is not checked here.
        /// </summary>
        public int PrintRecItem(nint pstrDescription, double rQuantity, double rUnitPrice, int iVATID, nint pstrDimension) => _printRecItem!.Invoke(pstrDescription, rQuantity, rUnitPrice, iVATID, pstrDimension);

        public int PrintRecItemEx(nint pstrDescription, double rQuantity, double rUnitPrice, int iVATID, nint pstrDimension, nint pstrGroup) => _printRecItemEx!.Invoke(pstrDescription, rQuantity, rUnitPrice, iVATID, pstrDimension, pstrGroup);

        /// <summary>
        /// The two trailing doubles are passed after the dimension pointer, in the declared order.
        /// </summary>
        public int ItemReturn(nint pstrDescription, double rQuantity, double rUnitPrice, int iVATID, nint pstrDimension, double rDAInCurrPersent, double rDAInCurrAbsolute) => _itemReturn!.Invoke(pstrDescription, rQuantity, rUnitPrice, iVATID, pstrDimension, rDAInCurrPersent, rDAInCurrAbsolute);

        public int ItemReturnEx(nint pstrDescription, double rQuantity, double rUnitPrice, int iVATID, nint pstrDimension, nint pstrGroup, double rDAInCurrPersent, double rDAInCurrAbsolute) => _itemReturnEx!.Invoke(pstrDescription, rQuantity, rUnitPrice, iVATID, pstrDimension, pstrGroup, rDAInCurrPersent, rDAInCurrAbsolute);

        public int PrintCommentLine(nint pstrLine, int iAttrib) => _printCommentLine!.Invoke(pstrLine, iAttrib);

        /// <summary>
        /// The type code and the amount are forwarded as given. How the code selects a discount or
        /// an addition, and any sign rule, is decided by the native side.
        /// </summary>
        public int DiscountAdditionForItem(int iDAType, double rAmount) => _discountAdditionForItem!.Invoke(iDAType, rAmount);

        public int DiscountAdditionForReceipt(int iDAType, double rAmount) => _discountAdditionForReceipt!.Invoke(iDAType, rAmount);

        public int PrintCopyOfLastReceipt() => _printCopyOfLastReceipt!.Invoke();

        public int PrintCopyOfReceipt(int iReceiptFrom, int iReceiptUntil) => _printCopyOfReceipt!.Invoke(iReceiptFrom, iReceiptUntil);

        /// <summary>
        /// Like CopyJournal, the result pointer must address a caller-supplied buffer that is
        /// already allocated and large enough for the requested receipt range.
        /// </summary>
        public int GetCopyOfReceipt(int iReceiptFrom, int iReceiptUntil, nint pstrResult) => _getCopyOfReceipt!.Invoke(iReceiptFrom, iReceiptUntil, pstrResult);

        /// <summary>
        /// Passes the report number and the caller's buffer pointer. The int result is the only
        /// status the caller gets back.
        /// </summary>
        public int CopyJournal(int iZNumber, nint pstrResult) => _copyJournal!.Invoke(iZNumber, pstrResult);

        /// <summary>
        /// Bound like every other export. Whether other calls need a prior COMConnect is not
        /// enforced by this wrapper.
        /// </summary>
        public int COMConnect() => _comConnect!.Invoke();

        /// <summary>
        /// Forwarded without clearing any state in this class, so the delegate fields stay bound
        /// after a disconnect.
        /// </summary>
        public int COMDisconnect() => _comDisconnect!.Invoke();

        /// <summary>
        /// Releases only the library object. The delegate fields keep their values, and this class
        /// has no flag that later calls check before invoking them.
        /// </summary>
        public void Dispose() => _dll.Dispose();
    }
}
