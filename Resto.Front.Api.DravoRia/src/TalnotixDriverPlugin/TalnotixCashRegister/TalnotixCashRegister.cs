/*
 * Drives a fiscal cash register for the Resto front API by turning its device tasks into calls on
 * ExternalCommandLauncher, which sends the fiscal commands. Most public task methods first check
 * the device state that Start sets. They then print receipt sections, items, discounts and
 * payments in a fixed order, and finish by reading the register counters back through
 * GetCashRegisterData to build the result. Pre-bill receipt numbers are saved per order in local
 * storage and later linked into that order's fiscal or prepayment receipt. Fiscal document numbers
 * are kept as order custom data so that a refund can cite them. DoCheque first compares the
 * register income total and order count with a snapshot kept in the operation context, so a
 * repeated cheque task that already went through is not printed again.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.TalnotixFiscalDriverPlugin;
using Resto.Front.Api.TalnotixFiscalDriverPlugin.Helpers;
using Resto.Front.Api.TalnotixFiscalDriverPlugin.Models;
using Resto.Front.Api.TalnotixDriverPlugin.Windows.View;
using Resto.Front.Api.DravoRia;
using Resto.Front.Api.DravoRia.Extensions;
using Resto.Front.Api.DravoRia.Helpers;
using Resto.Front.Api.DravoRia.LocalStorage;
using Resto.Front.Api.DravoRia.LocalStorage.Models;
using Resto.Front.Api.DravoRia.Resourses;
using TalnotixTypes = Resto.Front.Api.DravoRia.TalnotixTypes;
using Helpers = Resto.Front.Api.DravoRia.Helpers;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace Resto.Front.Api.TalnotixDriverPlugin.TalnotixCashRegister
{
	/// <summary>
	/// One instance serves one configured device. State starts as Stopped, and most task methods
	/// call CheckStarted first, so Start must succeed before anything is printed through this
	/// instance.
	/// </summary>
	internal sealed class TalnotixCashRegister : ICashRegister, IDevice
    {
        #region Constants

        /// <summary>
        /// Key of the single entry in a DirectIo result. It is set to "OK" first and then replaced
        /// with a localized outcome message.
        /// </summary>
        private const string ResultIndex = "result";
        /// <summary>
        /// Guest-group threshold. A bill with more groups than this (two or more distinct guest
        /// names, where sales without a name count as one group) gets per-guest headers, subtotals
        /// and separators.
        /// </summary>
        private const int MoreThanOneCustomer = 1;
        /// <summary>
        /// Receipt line width. It is used for the dashed separator before payment custom data, and
        /// as the length from which CleanSpacesIfLong collapses whitespace.
        /// </summary>
        private const int _maximumLengthOnCheck = 40;
        /// <summary>
        /// Prefix of the order custom-data key "DocNum_{orderId}". DoContainers and DoFiscalCheque
        /// store the document number under this key, and GetDocumentNumber reads it back when a
        /// refund needs the original receipt.
        /// </summary>
        private const string DocumentNumberKey = "DocNum";
        #endregion

	    #region Fields

		private readonly Guid deviceId;
	    /// <summary>
	    /// Replaced together with talnotixSettings in UpdateSettings. DeviceName and the driver
	    /// parameters read it on each call.
	    /// </summary>
	    private CashRegisterSettings cashRegisterSettings;
	    private TalnotixSettings talnotixSettings;
	    /// <summary>
	    /// Set to Launching, Started, Failed or Stopped by Start, Init and Stop. CheckStarted
	    /// compares it against Started only.
	    /// </summary>
	    private Data.Device.State State = Data.Device.State.Stopped;
	    /// <summary>
	    /// Per-order pre-bill lists are kept here as JSON. DoBillCheque writes them, and
	    /// GetBillList and LinkPreReceipts read them back.
	    /// </summary>
	    private Storage _storage = new Storage();
		
	    private readonly ILog _log = PluginContext.Log;
	    /// <summary>
	    /// A 27-dash line printed after each guest subtotal in a multi-guest bill.
	    /// </summary>
	    private readonly string EndLine = new string('-', 27);
	    /// <summary>
	    /// PrintText holds this lock for its whole print sequence, so documents sent to the same
	    /// instance from two threads are not interleaved line by line.
	    /// </summary>
	    private readonly object _lockObject = new object();
	    #endregion

	    #region TalnotixSettings

	    /// <summary>
	    /// Static copy shared by every instance. The constructor and UpdateSettings overwrite it,
	    /// and the static NeedsDeliveryPrepaymentProcessing reads it, so it holds the settings of
	    /// the most recently constructed or reconfigured device.
	    /// </summary>
	    internal static TalnotixSettings TalnotixSettings;
        #endregion

        #region Constructor

        public TalnotixCashRegister(Guid deviceId, CashRegisterSettings cashRegisterSettings)
		{
			this.deviceId = deviceId;
			this.cashRegisterSettings = cashRegisterSettings;
			// The plugin-specific settings are derived from the same CashRegisterSettings object
			// and also published to the static field.
			talnotixSettings = new TalnotixSettings(cashRegisterSettings);
			TalnotixSettings = talnotixSettings;
		}
		#endregion

		#region GetCredentials

        private const string PluginPin = "PLUGIN_PIN_PLACEHOLDER";

        /// <summary>
        /// Authenticates through the given operation service with the fixed plugin PIN and returns
        /// whatever credentials AuthenticateByPin produces. Any failure of that call reaches the
        /// caller unchanged.
        /// </summary>
        internal static ICredentials GetCredentials(IOperationService os)
        {
            return os.AuthenticateByPin(PluginPin);
        }
        #endregion

        #region CheckStarted

        /// <summary>
        /// Throws a DeviceNotStartedException with a localized message for every state other than
        /// Started, including Launching and Failed.
        /// </summary>
        private void CheckStarted()
		{
			if (State != Data.Device.State.Started)
            {
                // Фискальное устройство не запущено
                throw new DeviceNotStartedException(Resource.ResourceManager.GetString("DeviceNotStartedString", CultureInfo.CurrentCulture));
			}
		}
        #endregion

        #region CheckStateIdle

        /// <summary>
        /// Queries the register and accepts only IDLE and ZIDLE. Any other state, such as FIS,
        /// raises a DeviceException, which stops DoPayIn and DoPayOut before they send a money
        /// command.
        /// </summary>
        private void CheckStateIdle()
	    {
	        switch (ExternalCommandLauncher.GetFiscalState())
	        {
	            case TalnotixTypes.BrideZoState.IDLE:
	                break;
	            case TalnotixTypes.BrideZoState.ZIDLE:
	                break;
	            default:
	                throw new DeviceException(Resource.ResourceManager.GetString("DeviceMustBeIDLE", CultureInfo.CurrentCulture));
	        }
	    }

        #endregion

        #region BeginNonFiscalOperation

        /// <summary>
        /// Opens a non-fiscal document. A DeviceException from the driver becomes a localized
        /// open-port error, and any other exception is rethrown as a DeviceException carrying only
        /// its message. The original is written to the log in both cases.
        /// </summary>
        private void BeginNonFiscalOperation()
		{
		    _log.StartMethod();
			try
			{
				ExternalCommandLauncher.BeginNonFiscalReceipt();
			}
			catch (DeviceException ex)
			{
			    _log.DebugError("DeviceException", ex);
                throw new DeviceException(Resource.ResourceManager.GetString("OpenPortErrorString", CultureInfo.CurrentCulture));
			}
			catch (Exception ex)
			{
			    _log.DebugError("Exception", ex);
			    throw new DeviceException(ex.Message);
			}
		    _log.FinishMethod();
		}
        #endregion

        #region EndNonFiscalOperation

        /// <summary>
        /// Closes the non-fiscal document opened by BeginNonFiscalOperation and translates errors
        /// the same way, using the localized close-port message.
        /// </summary>
        private void EndNonFiscalOperation()
	    {
	        _log.StartMethod();
	        try
	        {
	            ExternalCommandLauncher.EndNonFiscalReceipt();
	        }
	        catch (DeviceException ex)
	        {
	            _log.DebugError("DeviceException", ex);
                throw new DeviceException(Resource.ResourceManager.GetString("ClosePortErrorString"));
            }
	        catch (Exception ex)
	        {
	            _log.DebugError("Exception", ex);
                throw new DeviceException(ex.Message);
            }
	        _log.FinishMethod();
	    }

        #endregion

        #region BeginReceipt

        /// <summary>
        /// Runs the supplied opening action. On any failure it calls ResetFiscal before rethrowing
        /// as a DeviceException, so the register's fiscal state is reset before the error reaches
        /// the caller. A null action does nothing.
        /// </summary>
        private void BeginReceipt(Action beginningMethod)
		{
			try
			{
				beginningMethod?.Invoke();
			}
			catch (DeviceException ex)
			{
			    _log.DebugError("DeviceException", ex);
                ExternalCommandLauncher.ResetFiscal();
                throw new DeviceException(Resource.ResourceManager.GetString("OpenPortErrorString", CultureInfo.CurrentCulture));
			}
			catch (Exception ex)
			{
			    _log.DebugError("Exception", ex);
                ExternalCommandLauncher.ResetFiscal();
                throw new DeviceException(ex.Message);
			}
		    _log.FinishMethod();
		}
        #endregion

        #region EndReceipt

        /// <summary>
        /// Runs the supplied closing action. A TalnotixException is turned into the text that
        /// BrideZoErrorCodes.GetMessage gives for its error code. Other DeviceExceptions become the
        /// localized close-port message, and remaining exceptions keep their message.
        /// </summary>
        private void EndReceipt(Action endingMethod)
		{
		    _log.StartMethod();
			try
			{
				endingMethod?.Invoke();
			}
			catch (TalnotixException ex)
			{
			    _log.DebugError("TalnotixException", ex);
			    throw new DeviceException(TalnotixTypes.BrideZoErrorCodes.GetMessage(ex.ErrorCode));
			}
			catch (DeviceException ex)
			{
			    _log.DebugError("DeviceException", ex);
                throw new DeviceException(Resource.ResourceManager.GetString("ClosePortErrorString"));
			}
			catch (Exception ex)
			{
			    _log.DebugError("Exception", ex);
			    throw new DeviceException(ex.Message);
			}
		    _log.FinishMethod();
		}

        #endregion

        #region ShiftIsOpened

        /// <summary>
        /// Returns false for ZIDLE, true for every other state the register reports, and null when
        /// the state query throws, so a caller can tell an unknown state apart from a false answer.
        /// </summary>
        private bool? ShiftIsOpened()
		{
			try
			{
				return ExternalCommandLauncher.GetFiscalState() != TalnotixTypes.BrideZoState.ZIDLE;
			}
			catch
			{
				return null;
			}
		}
        #endregion

        #region Print methods

        /// <summary>
        /// Prints the text lines extracted from a markup element. When there is at least one line,
        /// a 30-dash separator is printed before them. An element without text lines prints
        /// nothing, not even the separator.
        /// </summary>
        private void PrintComment(XElement data)
		{
            _log.StartMethod();
            List<string> textLines = PrintHelpers.GetTextLines(data);
			if (textLines.Count > 0)
			{
                PrintComment(new string('-', 30));
                foreach (string text in textLines)
				{
                    PrintComment(text);
				}
			}
            _log.FinishMethod();
        }

	    /// <summary>
	    /// A table number of 0 yields an empty string. PrintComment skips empty text, so orders
	    /// without a table print no table line.
	    /// </summary>
	    private string GetTableOrderComment(BillTask chequeTask)
	    {
	        return chequeTask.TableNumber == 0 ? string.Empty : chequeTask.TableNumberLocalized;
        }

		/// <summary>
		/// Null or empty text prints nothing. The register state is queried on every call: in FIS,
		/// which is the state inside an open fiscal receipt, the text goes out as a fiscal comment
		/// line, and otherwise as a non-fiscal line.
		/// </summary>
		private void PrintComment(string data)
		{
            _log.StartMethod("data is", data);
            if (string.IsNullOrEmpty(data))
			{
				return;
			}
			if (ExternalCommandLauncher.GetFiscalState() == TalnotixTypes.BrideZoState.FIS)
			{
				ExternalCommandLauncher.PrintCommentLine(data);
			}
			else
			{
				ExternalCommandLauncher.PrintNonFiscalLine(data);
			}
            _log.FinishMethod();
		}
        #endregion

        #region IDevice Members


        #region DoXReport

        /// <summary>
        /// Requires Started, prints the X report, and returns counters read after the report.
        /// </summary>
        public CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager)
		{
            _log.StartMethod();

            CheckStarted();
            ExternalCommandLauncher.PrintXReport();

            _log.FinishMethod($"Device: '{DeviceName} ({deviceId})'. X-Report printed.");
		    return GetCashRegisterData();
		}
		#endregion

		#region DoZReport

		/// <summary>
		/// Requires Started, prints the Z report, and then reads the counters, so the returned Z
		/// report number and totals reflect the register after the report.
		/// </summary>
		public CashRegisterResult DoZReport(ICafeSession cafeSession, ZReportTask task, IUser cashier, IViewManager viewManager)
		{
            _log.StartMethod();

            CheckStarted();
            ExternalCommandLauncher.PrintZReport();

            _log.FinishMethod();
			return GetCashRegisterData();
		}
		#endregion


		#region CustomerDisplay stubs

		/// <summary>
		/// The customer display calls only write a log line. Nothing is sent to the register.
		/// </summary>
		public void CustomerDisplayIdle(TimeSpan timeToIdle)
		{
            PluginContext.Log.InfoFormat($"{System.Reflection.MethodBase.GetCurrentMethod().Name} :: Device: {{0}} ({{1}}).", DeviceName, deviceId);
		}

		public void CustomerDisplayText(CustomerDisplayTextTask task)
		{
            PluginContext.Log.InfoFormat($"{System.Reflection.MethodBase.GetCurrentMethod().Name} :: Device: {{0}} ({{1}}).", DeviceName, deviceId);
		}
		#endregion


		#region DirectIo

		/// <summary>
		/// Runs a named service command and reports the outcome in ResultData[ResultIndex] instead
		/// of throwing. Errors inside the switch are caught, and the localized failure text plus
		/// the exception message is stored. Only a null command code throws, before any logging. An
		/// unknown command code leaves the initial "OK".
		/// </summary>
		public DirectIoResult DirectIo(DirectIoTask task, IUser cashier, IViewManager viewManager)
		{
			if (task.CommandCode == null)
			{
				throw new ArgumentNullException(nameof(task.CommandCode));
			}
			var result = new DirectIoResult(new Document(), new Dictionary<string, string> { { ResultIndex, "OK" } });
			PluginContext.Log.Info($"{MethodBase.GetCurrentMethod().Name} :: '{DeviceName} ({deviceId})' started.");
			try
			{
				switch (task.CommandCode)
				{
					case "PrintLastReceipt":
						PluginContext.Log.Info($"{MethodBase.GetCurrentMethod().Name} (PrintLastReceipt) :: '{DeviceName} ({deviceId})' started.");
						ExternalCommandLauncher.PrintCopyOfLastReceipt();
						result.ResultData[ResultIndex] = Resource.ResourceManager.GetString("CommandSuccessfulString", CultureInfo.CurrentCulture);
						break;
					case "PrintPeriodicReport":
						PluginContext.Log.Info($"{MethodBase.GetCurrentMethod().Name} (PrintPeriodicReport) :: '{DeviceName} ({deviceId})' started.");
						// StartWindow opens the periodic report window, and ThreadJoin blocks this
						// call until the window thread ends. GetResult then returns a tuple
						// holding the report type in Item1 and the bounds in Item2 and Item3. A
						// null tuple or an empty Item2 counts as not executed.
						PluginStartWindowHelpers.StartWindow();
						PluginStartWindowHelpers.ThreadJoin();
						var reportData = PluginStartWindowHelpers.GetResult();
						if (reportData == null || string.IsNullOrEmpty(reportData.Item2))
						{
							result.ResultData[ResultIndex] = Resource.ResourceManager.GetString("CommandNotExecutedString", CultureInfo.CurrentCulture);
						}
						else
						{
							PrintPeriodicReport(reportData);
							result.ResultData[ResultIndex] = Resource.ResourceManager.GetString("CommandSuccessfulString", CultureInfo.CurrentCulture);
						}
						break;
				}
				PluginContext.Log.Info($"{MethodBase.GetCurrentMethod().Name} :: '{DeviceName} ({deviceId})' finished.");
			}
			catch (Exception ex)
			{
				result.ResultData[ResultIndex] = Resource.ResourceManager.GetString("CommandUnSuccessfulString", CultureInfo.CurrentCulture) + Environment.NewLine + ex.Message;
				PluginContext.Log.Error($"{MethodBase.GetCurrentMethod().Name} ::  {DeviceName} ({deviceId})", ex);
			}
			return result;
		}

		/// <summary>
		/// Maps the report type chosen in the window to one launcher call. The date-based types
		/// pass Item2 and Item3 through as strings. The number-based types parse them as ints and
		/// throw ArgumentException with the localized parse message when parsing fails.
		/// ByZReportNumberFyll uses one number for both bounds, so "15" prints report 15 through
		/// 15. An unknown type returns without printing.
		/// </summary>
		private void PrintPeriodicReport(Tuple<int, string, string> dataForReport)
		{
			switch (dataForReport.Item1)
			{
				case (int)WindowUsers.TypeReport.ByDateFyll:
					ExternalCommandLauncher.PrintPeriodicReport(dataForReport.Item2, dataForReport.Item3);
					return;
				case (int)WindowUsers.TypeReport.SumPeriodicReport:
					ExternalCommandLauncher.PrintSumPeriodicReport(dataForReport.Item2, dataForReport.Item3);
					return;
				case (int)WindowUsers.TypeReport.ByZReportNumberFyll:
					if (int.TryParse(dataForReport.Item2, out var documentNumber))
					{
						ExternalCommandLauncher.PrintPeriodicReportByNumber(documentNumber, documentNumber);
						return;
					}
					throw new ArgumentException(Resource.ResourceManager.GetString("CantParseDocNum", CultureInfo.CurrentCulture));
				case (int)WindowUsers.TypeReport.SumPeriodicReportByNumber:
					if (int.TryParse(dataForReport.Item2, out var fromNumber) && int.TryParse(dataForReport.Item3, out var toNumber))
					{
						ExternalCommandLauncher.PrintSumPeriodicReportByNumber(fromNumber, toNumber);
						return;
					}
					throw new ArgumentException(Resource.ResourceManager.GetString("CantParseDocNum", CultureInfo.CurrentCulture));
				default:
					return;
			}
		}
		#endregion


		#region DeviceId

		public Guid DeviceId
		{
			get { return deviceId; }
		}
		#endregion


		#region DeviceName

		public string DeviceName
        {
            // The display name used in log lines comes from the current settings, so it changes
            // after Setup.
            get { return cashRegisterSettings.FriendlyName; }
        }
        #endregion


        #endregion


        /// <summary>
        /// Внесение средств в денежный ящик.
        /// </summary>
        public CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager)
        {
            // Requires Started and an idle register. The decimal sum is converted to double for
            // the launcher, and counters are read afterwards so the cash amount in the result
            // includes this pay-in.
            _log.StartMethod();
            CheckStarted();
            CheckStateIdle();
            ExternalCommandLauncher.PayIn(Convert.ToDouble(task.Sum));
            _log.FinishMethod("task.Sum", task.Sum);
            return GetCashRegisterData();
        }

        /// <summary>
        /// Отрицательное внесение в денежный ящик (выплата из кассы).
        /// </summary>
        public CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager)
        {
            // Same checks and order as DoPayIn, but with the PayOut command.
            _log.StartMethod();
            CheckStarted();
            CheckStateIdle();
            ExternalCommandLauncher.PayOut(Convert.ToDouble(task.Sum));
            _log.FinishMethod("task.Sum", task.Sum);    
            return GetCashRegisterData();
        }

        /// <summary>
        /// Sends no command to the register. It only verifies that the device is started, logs, and
        /// returns the current counters.
        /// </summary>
        public CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager)
        {
            _log.StartMethod();
            CheckStarted();
            PluginContext.Log.InfoFormat("Device: {0} ({1}). Session opened.", DeviceName, deviceId);
			_log.FinishMethod();
			return GetCashRegisterData();
        }

        /// <summary>
        /// Печать пречека (PreBill).
        /// </summary>
        public CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager)
        {
            _log.StartMethod();
            // When the WaitingForTheDocumentHandler setting is on, this call blocks on
            // BillRegisteredSemaphore before anything else, including the refund and zero-sum
            // checks below.
            if (talnotixSettings.WaitingForTheDocumentHandler.Value)
            {
                BillRegisteredSemaphore.Wait();    
            }
            // Refund bills and bills whose ResultSum is exactly zero print nothing and just return
            // counters. These checks run before CheckStarted, so such bills succeed even when the
            // device is not started.
            if(billTask.IsRefund || IsZeroSumBillCheck(billTask))
            {
                return GetCashRegisterData();
            }
            CheckStarted();
            // The pre-bill is printed inside a fiscal receipt opened here and closed by
            // EndPreReceipt. Between the two come the table line, the text before the cheque, the
            // header, the sales grouped by guest, the footer and the receipt-level increase.
            ExternalCommandLauncher.BeginFiscalReceipt();
            var tableOrderComment = GetTableOrderComment(billTask);
            PrintComment(tableOrderComment);
            if (billTask.TextBeforeCheque?.Markup != null) PrintComment(billTask.TextBeforeCheque.Markup);
            PrintBillChequeHeader(billTask);
            ProceedBillChequeSales(billTask);
            PrintBilChequeFooter(billTask);
            DoDiscountForReceipt(billTask.Sales);
            EndReceipt(ExternalCommandLauncher.EndPreReceipt);
            // After closing, the next receipt number minus one is taken as this pre-bill's number.
            // For example, if the next number is 42, the entry 41 is stored with the order's
            // ResultSum. If parsing fails, docNum stays 0 and the key becomes -1.
            int.TryParse(ExternalCommandLauncher.GetFiscalInfo(TalnotixTypes.EInfoType.TotalNumberNextReceipt), out var docNum);
	        var order = PluginContext.Operations.GetOrderById(billTask.OrderId);
	        // The order's earlier pre-bills are loaded and extended, so LinkPreReceipts later
	        // links every pre-bill printed for the order, not just the last one.
	        var chequeList = GetBillList(order);
	        chequeList.Add(docNum - 1, (double)order.ResultSum);
            // Stored as JSON under the order id. LinkPreReceipts reads it back when the order's
            // final or prepayment receipt is printed.
            _storage.TryAddCheque(new Cheque()
            {
                BillList = JsonConvert.SerializeObject(chequeList),
                OrderId = order.Id
            });
            _log.FinishMethod();
            return GetCashRegisterData();
        }

        /// <summary>
        /// Returns the stored pre-bill map for the order, keyed by receipt number with the sum as
        /// value, or an empty map when nothing has been stored yet.
        /// </summary>
        private Dictionary<int, double> GetBillList(IOrder order)
        {
	        var chequeInfo = _storage.TryGetCheque(order.Id)?.BillList;
            return !string.IsNullOrEmpty(chequeInfo) ? JsonConvert.DeserializeObject<Dictionary<int, double>>(chequeInfo) : new Dictionary<int, double>();
        }

        private static bool IsZeroSumBillCheck(BillTask billTask)
        {
            return billTask.ResultSum == Decimal.Zero;
        }

        
        /// <summary>
        /// Groups sales by guest name, with null treated as empty, and prints each group through
        /// ProceedSales. With two or more groups it also prints a title line, each guest name, a
        /// subtotal and a separator. For example, guests A and B with sales of 120 and 80 for A
        /// print "... A: 200" after A's items.
        /// </summary>
        private void ProceedBillChequeSales(BillTask billTask)
        {
            _log.StartMethod();
            var saleGroups = billTask.Sales.GroupBy(cs => cs.GuestName ?? string.Empty).Select(g => new {GuestName = g.Key, ChequeSales = g.ToList()});
            var isPaymentChequeForGuests = saleGroups.Count() > MoreThanOneCustomer;
            if (isPaymentChequeForGuests)
            {
                PrintComment(Resource.Title + "                      " + Resource.Sum);
            }
            foreach (var saleGroup in saleGroups)
            {
                if (isPaymentChequeForGuests) PrintComment(saleGroup.GuestName);
                // Sales without a guest name form one group under the empty name, which filters
                // them alone.
                ProceedSales(billTask, saleGroup.GuestName);
                if (isPaymentChequeForGuests)
                {
                    PrintComment($@"{Resource.TotalPayment} {saleGroup.GuestName}: {saleGroup.ChequeSales.Sum(x => x.Sum)}");
                    PrintComment(EndLine);
                }
            }
            _log.FinishMethod();
        }

        private void PrintBillChequeHeader(BillTask billTask)
        {
            _log.StartMethod();
            
            PrintBillReceiptCustomAddition(billTask, BeforeFormatDocumentHelpers.Header);
            _log.FinishMethod();
        }

        private void PrintBilChequeFooter(BillTask billTask)
        {
            _log.StartMethod();
            
            PrintBillReceiptCustomAddition(billTask, BeforeFormatDocumentHelpers.Footer);
            _log.FinishMethod();
        }

        /// <summary>
        /// Prints the shared header or footer lines from BeforeFormatDocumentHelpers for plain
        /// bills only. An empty addition or a ChequeTask returns at once, and fiscal cheques print
        /// their sections through PrintChequeSection instead.
        /// </summary>
        private void PrintBillReceiptCustomAddition(BillTask billTask, IEnumerable<string> addition)
        {
            _log.StartMethod();

            if(addition.Count() <= 0 || billTask is ChequeTask)
            {
                return;
            }
            PrintCustomAddition(addition);
            _log.FinishMethod();
        }

        /// <summary>
        /// A line starting with "qr:" is printed as a barcode of the remaining text, so "qr:ABC"
        /// prints "ABC". A bare "qr:" prints nothing. All other lines go through PrintComment.
        /// </summary>
        private void PrintCustomAddition(IEnumerable<string> addition)
        {
            foreach (var line in addition)
            {
                if (line.StartsWith("qr:"))
                {
                    var dataString = line.Replace("qr:", string.Empty);
                    if (!string.IsNullOrEmpty(dataString)) ExternalCommandLauncher.PrintBarCode(dataString);
                }
                else
                {
                    PrintComment(line);
                }
            }
        }

        #region DoCheque method

        /// <summary>
        /// Entry point for payment and refund cheques. Checks run in this order: the device must be
        /// started; a task already completed by an earlier attempt returns counters; a prepayment
        /// goes to DoPrepayment; a non-refund with a negative sum goes to DoContainers; and
        /// otherwise the task becomes a refund or a sale receipt.
        /// </summary>
        public CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context, IOperationService operationService)
        {
            _log.StartMethod();
            CheckStarted();
            if (IsChequeOperationSuccessful(chequeTask, context))
            {
                _log.FinishMethod();
                return GetCashRegisterData();
            }
            // The order is looked up by the task's order id, with PartialRefundHelper.PastOrderId
            // passed as the alternative id. The result may be null, and the branches below handle
            // that.
            IOrder order = OrderHelpers.GetOrder(chequeTask.OrderId, PartialRefundHelper.PastOrderId);
            var needsDeliveryPrepaymentProcessing = NeedsDeliveryPrepaymentProcessing(order);
            // A task with prepayment ids whose first sale is a deposit transfer goes to the
            // non-fiscal prepayment receipt. When delivery prepayment processing is enabled and
            // the order is a delivery order, such a task falls through to the fiscal receipt
            // instead.
            if (IsPrepayment(chequeTask) && IsPrepaymentTransferType(chequeTask) && !needsDeliveryPrepaymentProcessing)
            {
                return DoPrepayment(chequeTask, order);
            }
            if (IsContainers(chequeTask))
            {
                return DoContainers(chequeTask, order);
            }
            return chequeTask.IsRefund ? DoRefund(chequeTask, viewManager, order) : DoFiscalCheque(chequeTask, order, viewManager, context);
        }

        /// <summary>
        /// Adds increases and subtracts discounts over all sales. For example, discounts of 10 and
        /// increases of 25 give +15, which is sent as an absolute receipt-level addition. A zero or
        /// negative total sends nothing, because item discounts are already printed per item in
        /// ProceedSales.
        /// </summary>
        private void DoDiscountForReceipt(IEnumerable<ChequeSale> chequeSales)
        {
            _log.StartMethod();
            var totalAdjustments = -chequeSales.Sum(x => x.DiscountSum ?? 0) + chequeSales.Sum(x => x.IncreaseSum ?? 0);
            if(totalAdjustments == 0)
            {
                return;
            }
            if (IsIncrease(totalAdjustments))
            {
                ExternalCommandLauncher.DiscountAdditionForReceipt(TalnotixTypes.DAType.Absolute, (double)totalAdjustments);
            }
            _log.FinishMethod($"DiscountAdditionForReceipt({TalnotixTypes.DAType.Absolute},{totalAdjustments})");
        }

        private bool IsIncrease(decimal totalAdjustments)
        {
            return totalAdjustments > 0; 
        }

        #region Chcect prepayments

        /// <summary>
        /// A non-refund cheque with a negative ResultSum is treated as a container return, which is
        /// printed as tare items on a non-fiscal receipt.
        /// </summary>
        private bool IsContainers(ChequeTask chequeTask)
        {
            _log.StartMethod();
            var result = !chequeTask.IsRefund && chequeTask.ResultSum < decimal.Zero;
            _log.FinishMethod("result is", result);
            return result;
        }

        /// <summary>
        /// A null order makes the lookup use PartialRefundHelper.PastOrderId. Each stored pair is
        /// linked to the open receipt as a receipt number string and a sum. For example, {41: 500,
        /// 43: 120} produces two LinkPreReceipt calls. A missing or empty entry links nothing.
        /// </summary>
        private void LinkPreReceipts(IOrder order)
        {
            _log.StartMethod();
            var preReceiptInfo = _storage.TryGetCheque(order?.Id ?? PartialRefundHelper.PastOrderId)?.BillList ?? string.Empty;
            if (!string.IsNullOrEmpty(preReceiptInfo))
            {
                var billList = JsonConvert.DeserializeObject<Dictionary<int, double>>(preReceiptInfo);
                foreach (var bill in billList)
                {
                    ExternalCommandLauncher.LinkPreReceipt(bill.Key.ToString(), bill.Value);
                }
            }
            _log.FinishMethod();
        }

        /// <summary>
        /// Builds a map from each sale's hash code to the comma-joined discount type names of the
        /// order's applied discounts that have a nonzero sum on the matching order item. The
        /// matching item is the first one whose product id equals the sale's. An order that cannot
        /// be found, or that has no items, yields an empty map.
        /// </summary>
        private Dictionary<int, string> ExtractSurDiscNames(BillTask billTask)
        {
            _log.StartMethod();
            var result = new Dictionary<int, string>();
            var origOrder = OrderHelpers.GetOrder(billTask.OrderId, Helpers.PartialRefundHelper.PastOrderId);
            if (origOrder == null)
            {
                return result;
            }
            var mapOrderItemIdMenuItemId = OrderHelpers.GetOrderProductsByItems(origOrder);
            if (mapOrderItemIdMenuItemId.Count == 0)
            {
                return result;
            }
            foreach (var sale in billTask.Sales)
            {
                var orderItemId = mapOrderItemIdMenuItemId.FirstOrDefault(p => p.Value == sale.ProductId);
                var discountName = string.Join(", ", origOrder.AppliedDiscounts
                    .Where(d => d.DiscountSum != 0 && d.DiscountSumByOrderItemId.ContainsKey(orderItemId.Key))
                    .Select(d => d.Discount.DiscountType.Name));
                result.Add(sale.GetHashCode(), discountName);
            }
            _log.FinishMethod();
            return result;
        }

        /// <summary>
        /// For each sale, prints an item line with its name, quantity, absolute price, fiscal tax
        /// id and measuring unit. A sale with a nonzero discount and an entry in the discount-name
        /// map then gets an item-level absolute adjustment of minus its discount, followed by the
        /// discount names as a comment.
        /// </summary>
        private void ProceedSales(BillTask chequeTask, string filterByGuestName = null)
        {
            _log.StartMethod();
            // The register info supplies the mapping from tax categories to fiscal tax items that
            // GetSaleTaxId falls back on.
            var CRInfo = PluginContext.Operations.GetCashRegisterInfoById(DeviceId);
            var discountNames = ExtractSurDiscNames(chequeTask);
            foreach (var sale in GetSales(chequeTask, filterByGuestName))
            {
                var product = PluginContext.Operations.GetProductById(sale.ProductId);
                int saleTaxId = GetSaleTaxId(CRInfo, sale, product);
                var price = ConvertToPositiveValue(sale.Price);
                _log.DebugInfo($"FP.printRecItem(\"{sale.Name}\", {price}, {(double) sale.Amount.Value}, {saleTaxId})");
                ExternalCommandLauncher.PrintRecItem(sale.Name, (double) sale.Amount, price, saleTaxId, product?.MeasuringUnit?.Name);
                if (discountNames.TryGetValue(sale.GetHashCode(), out var discountName))
                {
                    var discSum = sale.DiscountSum ?? 0M;
                    if (discSum != decimal.Zero)
                    {
                        ExternalCommandLauncher.DiscountAdditionForItem(TalnotixTypes.DAType.Absolute,
                            (double) (-sale.DiscountSum ?? 0M));
                        PrintComment(discountName);
                    }
                }
            }

            _log.FinishMethod();
        }

        /// <summary>
        /// A null filter returns all sales. Otherwise a sale matches when its guest name, with null
        /// treated as empty, equals the filter, so the empty filter selects the unnamed sales. The
        /// result is evaluated lazily by the caller's loop.
        /// </summary>
        private IEnumerable<ChequeSale> GetSales(BillTask chequeTask, string filterByGuestName)
        {
            _log.StartMethod();
            IEnumerable<ChequeSale> sales = chequeTask.Sales;
            if (filterByGuestName != null)
            {
                sales = sales.Where(s => (s.GuestName ?? string.Empty) == filterByGuestName);
            }
            _log.FinishMethod();
            return sales;
        }

        /// <summary>
        /// A numeric sale.TaxId is used directly, so "2" gives 2. Otherwise the product's tax
        /// category is looked up in the register mapping. When neither yields an integer, TryParse
        /// leaves 0, which is returned.
        /// </summary>
        private int GetSaleTaxId(ICashRegisterInfo CRInfo, ChequeSale sale, IProduct product)
        {
            _log.StartMethod();
            if (int.TryParse(sale.TaxId, out var vatId)) return vatId;
            var result = CRInfo.TaxCategoryToFiscalRegisterTaxItems.FirstOrDefault(t => t.TaxCategoryId == product.TaxCategory?.Id);
            int.TryParse(result?.TaxId, out var saleTaxId);
            _log.FinishMethod("saleTaxId is", saleTaxId);
            return saleTaxId;
        }

        /// <summary>
        /// True only for a ChequeTask whose PrepaymentIds count is not zero. BillTasks that are not
        /// ChequeTasks always give false.
        /// </summary>
        private bool IsPrepayment(BillTask chequeTask)
        {
            return chequeTask is ChequeTask task && task.PrepaymentIds?.Count != 0;
        }

        /// <summary>
        /// Only the first sale's transfer type is checked. Deposit and ExternalDeposit count as a
        /// prepayment transfer, and a task with no sales gives false.
        /// </summary>
        private bool IsPrepaymentTransferType(BillTask chequeTask)
        {
            _log.StartMethod();
            var transferType = chequeTask.Sales.FirstOrDefault()?.TransferType;
            var result = transferType != null && (transferType == ChequeTransferType.Deposit || transferType == ChequeTransferType.ExternalDeposit);
            _log.FinishMethod("result is", result);
            return result;
        }

        #endregion
        #region DoContainer
        /// <summary>
        /// Prints container sales as tare items on a non-fiscal receipt, then reads counters. When
        /// the order is known, the document number is stored under "DocNum_{orderId}" for later
        /// refunds.
        /// </summary>
        internal CashRegisterResult DoContainers(ChequeTask chequeTask, IOrder order)
        {
            _log.StartMethod();
            ExternalCommandLauncher.BeginNonFiscalReceipt();
            ProceedSalesContainers(chequeTask.Sales);
            ExternalCommandLauncher.EndNonFiscalReceipt();
            var result = GetCashRegisterData();
            if (order != null)
            {
                PluginContext.Operations.AddOrUpdateCustomData($"{DocumentNumberKey}_{order.Id}", result.DocumentNumber.ToString());
            }
            _log.FinishMethod();
            return result;
        }

        private void ProceedSalesContainers(List<ChequeSale> sales)
        {
            _log.StartMethod();
            foreach (ChequeSale sale in sales)
            {
                // Prices are sent as absolute values because container sales carry negative
                // amounts in the cheque.
                var price = ConvertToPositiveValue(sale.Price);
                _log.DebugInfo($"FP.PrintTareItem(\"{sale.Name},{(double)sale.Amount.Value}, {price}");
                ExternalCommandLauncher.PrintTareItem(sale.Name, (double)sale.Amount.Value, price);
            }
            _log.FinishMethod();
        }

        /// <summary>
        /// Null becomes 0 and negatives lose their sign, so -35.5 becomes 35.5.
        /// </summary>
        private static double ConvertToPositiveValue(decimal? value)
        {
            return value == null ? 0 : Convert.ToDouble(Math.Abs(value.Value));
        }
        #endregion
        #region DoFinal
        /// <summary>
        /// Opens a fiscal receipt and prints the table line, the text before the cheque, the header
        /// section, every sale, the footer section, any other footer elements, and the card custom
        /// data. It then links pre-bills, applies the receipt-level increase, and closes the
        /// receipt with payments. The order of these steps is the order in which lines appear on
        /// the receipt.
        /// </summary>
        public CashRegisterResult DoFiscalCheque(ChequeTask chequeTask, IOrder order, IViewManager viewManager,IOperationDataContext operationDataContext)
        {
            _log.StartMethod();
            ExternalCommandLauncher.BeginFiscalReceipt();
            var tableOrderComment = GetTableOrderComment(chequeTask);
            PrintComment(tableOrderComment);
            if (chequeTask.TextBeforeCheque?.Markup != null) PrintComment(chequeTask.TextBeforeCheque.Markup);
            PrintChequeSection(chequeTask, TalnotixTypes.FormatDocumentType.Header);

            ProceedSales(chequeTask, null);
            PrintChequeSection(chequeTask, TalnotixTypes.FormatDocumentType.Footer);
            PrintFiscalFooter(chequeTask);
            PrintCustomData(order);
            // Pre-bills are linked for this order and also for its parent order, when there is
            // one, so a split order's fiscal receipt references the pre-bills printed before the
            // split.
            LinkPreReceipts(order);
            if(order!=null)
	            if (order.ParentOrderId != null)
	            {
		            LinkPreReceipts(PluginContext.Operations.TryGetOrderById(order.ParentOrderId.Value));
	            }
            DoDiscountForReceipt(chequeTask.Sales);
	        var creditPayments = GetCreditPayments(chequeTask);
            // The receipt is closed with the cash sum, the card payments summed per payment
            // register id, and the prepayment sum, all converted to double.
            ExternalCommandLauncher.EndFiscalReceiptEx((double)chequeTask.CashPayment, creditPayments, (double)chequeTask.PrepaymentSum);

            // Counters are read after closing, so DocumentNumber is the number of the receipt just
            // printed. That number is what gets stored for refunds.
            var cashRegisterResult = GetCashRegisterData().UpdateChequeVatTotalizers(chequeTask.Sales);
            if (order != null)
            {
                PluginContext.Operations.AddOrUpdateCustomData($"{DocumentNumberKey}_{order.Id}", cashRegisterResult.DocumentNumber.ToString());    
            }
            _log.FinishMethod();
            return cashRegisterResult;
        }

	    /// <summary>
	    /// Prints the TextAfterCheque elements other than the section elements, which
	    /// PrintChequeSection handles by name.
	    /// </summary>
	    private void PrintFiscalFooter(ChequeTask chequeTask)
	    {
            // Every top-level element whose name differs from the section element name is printed
            // by its text value, with "qr:" lines becoming barcodes.
            var footerLines = chequeTask.TextAfterCheque.Markup.Elements().Where(x => x.Name != TalnotixTypes.FormatDocumentType.Section.GetEnumMemberValue())
		        .Select(x => x.Value);
	        if (footerLines != null && footerLines.Count() != 0)
	        {
	            PrintCustomAddition(footerLines);
            }
	    }

	    #endregion


        /// <summary>
        /// Prints the lines of the section element named after the document type (for example
        /// Header or Footer) that GetAdditionalByName extracts from TextAfterCheque.
        /// </summary>
        private void PrintChequeSection(ChequeTask chequeTask, TalnotixTypes.FormatDocumentType documentType)
	    {
            _log.StartMethod();
            
            var lines = BeforeFormatDocumentHelpers.GetAdditionalByName(chequeTask.TextAfterCheque.Markup, documentType.GetEnumMemberValue());
	        PrintCustomAddition(lines);
            _log.FinishMethod();
        }

        /// <summary>
        /// For each payment of the order that has additional data with non-empty CustomData, prints
        /// a 40-dash separator and then the CustomData lines split on '\n', with long lines
        /// compacted. Payments without data, or whose data cannot be converted, are skipped. A null
        /// order prints nothing.
        /// </summary>
        private void PrintCustomData(IOrder order)
        {
            _log.StartMethod();
            if (order == null)
            {
                _log.FinishMethod("order is null");
                return;
            }
            foreach (var paymentItem in order.Payments)
            {
                var additionalData = paymentItem.AdditionalData;
                if (additionalData == null)
                {
                    _log.DebugInfo($"additionalData is null, paymentItem.Type.Name is {paymentItem.Type.Name}.");
                    continue;
                }
                _log.DebugInfo("additionalData is", additionalData);
                CardPaymentItemAdditionalData model;
                try
                {
                    // The additional data is serialized to JSON and read back as
                    // CardPaymentItemAdditionalData, so any object with a CustomData member
                    // converts. A conversion failure is logged, and that payment is skipped.
                    model = JsonConvert.DeserializeObject<CardPaymentItemAdditionalData>(JsonConvert.SerializeObject(additionalData));
                    if (string.IsNullOrEmpty(model?.CustomData))
                    {
                        _log.FinishMethod("customData is null or empty.");
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    _log.DebugError("Exception", ex);
                    continue;
                }
                var adds = model?.CustomData.Split('\n').Select(CleanSpacesIfLong) ?? new string[] {};
                PrintComment(new string('-', _maximumLengthOnCheck));
                PrintCustomAddition(adds);
            }
            _log.FinishMethod();
        }

	    /// <summary>
	    /// Lines shorter than 40 characters stay as they are. Longer lines have every run of
	    /// whitespace collapsed to one space and are trimmed. For example, a 45-character line with
	    /// padded columns shrinks to single spaces.
	    /// </summary>
	    private string CleanSpacesIfLong(string input)
	    {
	        return input.Length < _maximumLengthOnCheck
	            ? input
	            : Regex.Replace(input, @"\s+", " ").Trim();
	    }

	    #endregion

        #region DoPrepayment method

        /// <summary>
        /// CheckFullPrepayment may throw before anything is printed. The prepayment is printed as a
        /// non-fiscal receipt in this order: table line, text before, header section, deposit
        /// lines, footer section, linked pre-bills of the order and its parent, and text after.
        /// </summary>
        public CashRegisterResult DoPrepayment(ChequeTask chequeTask, IOrder order)
        {
            _log.StartMethod();
            CheckFullPrepayment(chequeTask, order);
            ExternalCommandLauncher.BeginNonFiscalReceipt();
            var tableOrderComment = GetTableOrderComment(chequeTask);
            PrintComment(tableOrderComment);
            if (chequeTask.TextBeforeCheque?.Markup != null) PrintComment(chequeTask.TextBeforeCheque.Markup);
            PrintChequeSection(chequeTask, TalnotixTypes.FormatDocumentType.Header);
            SetPrepayment(chequeTask);
            PrintChequeSection(chequeTask, TalnotixTypes.FormatDocumentType.Footer);
            LinkPreReceipts(order);
            if(order!=null)
	            if (order.ParentOrderId != null)
	            {
		            LinkPreReceipts(PluginContext.Operations.TryGetOrderById(order.ParentOrderId.Value));
	            }

            if (chequeTask.TextAfterCheque?.Markup != null) PrintComment(chequeTask.TextAfterCheque.Markup);
            ExternalCommandLauncher.EndNonFiscalReceipt();
            _log.FinishMethod();
            return GetCashRegisterData();
        }

        /// <summary>
        /// Uses the static settings copy. It is true only when delivery prepayment is enabled and
        /// the order is a delivery order, and it is false for a null order.
        /// </summary>
        internal static bool NeedsDeliveryPrepaymentProcessing(IOrder order)
        {
            return TalnotixSettings.EnableDeliveryPrepayment.Value && order is IDeliveryOrder;
        }

        /// <summary>
        /// In a refund task, every sale prints a deposit refund line. Otherwise each deposit sale
        /// prints a cash deposit line when there are cash payments and a credit deposit line when
        /// there are card payments, so both are printed when both kinds of payment exist. Sales of
        /// other transfer types print nothing.
        /// </summary>
        private void SetPrepayment(ChequeTask chequeTask)
        {
            _log.StartMethod();
            foreach (var sale in chequeTask.Sales)
            {
                _log.InfoFormat("sale is",sale);
                if (chequeTask.IsRefund)
                {
                    ExternalCommandLauncher.PrintDepositRefund(sale.Name, (double) sale.Amount.Value, (double) sale.Price.Value);
                }
                else
                {
                    switch (sale.TransferType)
                    {
                        case ChequeTransferType.Deposit:
                        case ChequeTransferType.ExternalDeposit:
                            if (chequeTask.CashPayments.Count > 0)
                            {
                                ExternalCommandLauncher.PrintDepositReceive(sale.Name, (double) sale.Amount.Value, (double) sale.Price.Value);
                            }
                            if (chequeTask.CardPayments.Count > 0)
                            {
                                ExternalCommandLauncher.PrintDepositReceiveCredit(sale.Name, (double) sale.Amount.Value, (double) sale.Price.Value);
                            }
                            break;
                    }
                }
            }
            _log.FinishMethod();
        }

        /// <summary>
        /// Runs only on the orders-by-waiter and order-pay screens. There it throws
        /// ArgumentException with a localized message when a positive order is covered only by
        /// prepayments or externally fiscalized payments and the task has no prepayment ids.
        /// </summary>
        private void CheckFullPrepayment(ChequeTask chequeTask, IOrder order)
        {
            _log.StartMethod();
            var screen = CurrentScreenInfo.ScreenState;
            if (!(screen is IOrdersByWaiterScreen || screen is IOrderPayScreen))
            {
                return;
            }
            var hasPrepaymentIds = chequeTask.PrepaymentIds?.Count != 0;
            if (order != null && order.ResultSum > 0 && order.Payments.All(p => p.IsPrepay || p.IsFiscalizedExternally) && !hasPrepaymentIds)
            {
                var errorText = Resource.ResourceManager.GetString("FullPrepaymentError", CultureInfo.CurrentCulture);
                _log.DebugError(errorText);
                throw new ArgumentException(errorText);
            }
            _log.FinishMethod();
        }

        #endregion

        #region DoRefund

        /// <summary>
        /// The original document number is resolved before the fiscal receipt opens. A missing
        /// number becomes "0" and is sent with the order number as refund info. Sales, sections and
        /// the receipt-level increase follow, and then GoodsReturnEx closes the return with the
        /// absolute cash sum, card payments per register, and the prepayment sum.
        /// </summary>
        public CashRegisterResult DoRefund(ChequeTask chequeTask, IViewManager viewManager, IOrder order)
        {
            _log.StartMethod();
            var documentNum = GetDocumentNumber(chequeTask, viewManager);
            ExternalCommandLauncher.BeginFiscalReceipt();
            if (documentNum == null)
            {
                documentNum = "0";
            }
            ExternalCommandLauncher.RefundReceiptInfo(documentNum, chequeTask.OrderNumber.ToString());
            var tableOrderComment = GetTableOrderComment(chequeTask);
            PrintComment(tableOrderComment);
            if (chequeTask.TextBeforeCheque?.Markup != null) PrintComment(chequeTask.TextBeforeCheque.Markup);
            PrintChequeSection(chequeTask, TalnotixTypes.FormatDocumentType.Header);
            ProceedSales(chequeTask);
            PrintChequeSection(chequeTask, TalnotixTypes.FormatDocumentType.Footer);
            var creditPayments = GetCreditPayments(chequeTask);
            PrintCustomData(order);
            DoDiscountForReceipt(chequeTask.Sales);
            ExternalCommandLauncher.GoodsReturnEx(ConvertToPositiveValue(chequeTask.CashPayment), creditPayments, (double)chequeTask.PrepaymentSum);
            // The stored past order id is cleared once the return is printed, so later order and
            // document lookups stop falling back to it.
            PartialRefundHelper.CleanPastOrderId();
            _log.FinishMethod();
            return GetCashRegisterData().UpdateChequeVatTotalizers(chequeTask.Sales);
        }

        /// <summary>
        /// Card payments are grouped by payment register id and summed. For example, 100 and 50 on
        /// the same register give one entry of 150, and GroupBy guarantees unique keys.
        /// </summary>
        private static Dictionary<string, double> GetCreditPayments(ChequeTask chequeTask)
        {
            return chequeTask.CardPayments.GroupBy(p => p.PaymentRegisterId).ToDictionary(g => g.Key, el => (double)el.Sum(p => p.Sum));
        }

        /// <summary>
        /// Looks for a stored document number in this order: under the task's order id, under the
        /// past order id, under the storned order id of the looked-up order, and finally from
        /// OrderHelpers.GetOrderNumber with the sales and view manager. The first non-null value
        /// wins.
        /// </summary>
        private string GetDocumentNumber(BillTask chequeTask, IViewManager viewManager)
        {
            _log.StartMethod();
            var documentNum = PluginContext.Operations.TryGetCustomData($"{DocumentNumberKey}_{chequeTask.OrderId}");
            if (documentNum == null)
            {
                documentNum = PluginContext.Operations.TryGetCustomData($"{DocumentNumberKey}_{Helpers.PartialRefundHelper.PastOrderId}");
            }
            if (documentNum == null)
            {
                var order = OrderHelpers.GetOrder(chequeTask.OrderId, Helpers.PartialRefundHelper.PastOrderId);
                if (order != null)
                {
                    documentNum = PluginContext.Operations.TryGetCustomData($"{DocumentNumberKey}_{order.StornedOrderId}");
                }
            }
            if (documentNum == null)
            {
                documentNum = OrderHelpers.GetOrderNumber(chequeTask.Sales, viewManager);
            }
            _log.StartMethod($"documentNum is", documentNum);
            return documentNum;
        }
        #endregion

        #region GetCashRegisterData

        /// <summary>
        /// Снятие показаний фискального сервера
        /// </summary>
        public CashRegisterResult GetCashRegisterData()
        {
            _log.StartMethod();
            var cashAmount = ExternalCommandLauncher.GetFiscalInfoA(TalnotixTypes.EInfoType.AmountInCashDrawer).Last().FromMoneyString();
            var uniqueNum = ExternalCommandLauncher.GetFiscalInfo(TalnotixTypes.EInfoType.UniqueNumber);
            var incomeAmount = ExternalCommandLauncher.GetTotalIncomeSum();
            if (!int.TryParse(ExternalCommandLauncher.GetFiscalInfo(TalnotixTypes.EInfoType.NumberZReport), out var zReportNum))
                throw new ArgumentException("Can't parse smenNum");
            if (!int.TryParse(ExternalCommandLauncher.GetFiscalInfo(TalnotixTypes.EInfoType.TotalNumberNextReceipt), out var receiptNum))
                throw new ArgumentException("Can't parse lastReceiptNum");
            // The document number is the next receipt number minus one. For example, a next number
            // of 158 gives "157". The time is the local clock formatted with the current culture.
            var result = new CashRegisterResult(cashAmount, incomeAmount, zReportNum, uniqueNum, (receiptNum - 1).ToString(), default(int?), default(int?), DateTime.Now.ToString());
            _log.FinishMethod("resultCC", result);
            return result;
        }
        #endregion

        #region GetCashRegisterDriverParameters

        public CashRegisterDriverParameters GetCashRegisterDriverParameters()
        {
            // Font0Width comes from settings and defaults to 38 when unset. The other widths and
            // capability flags are fixed, and they tell the front which tasks, such as bills and
            // buy cheques, this driver accepts.
            var param = new CashRegisterDriverParameters
            {
                CanPrintText = true,
                CanPrintBarcode = true,
                CanPrintLogo = true,
                CanPrintQRCode = true,
                CanUseFontSizes = false,
                Font0Width = (int)cashRegisterSettings.Font0Width.Value.GetValueOrDefault(38)
            };
            
            param.Font1Width = 38;
            param.Font2Width = 22;
            param.IsCancellationSupported = false;
            param.ZeroCashOnClose = false;
            param.IsBillTaskSupported = true;
            param.IsRegisterStatusSupported = false;
            param.SupportsPayInAfterSessionClose = false;
            param.IsBuyChequeSupported = true;
            param.PrintNonFiscalPrepayCheque = true;
            param.PrintDetailedChequeWithPrepay = true;
            param.IsCustomDuplicateCheckSupported = true;
            return param;
        }

        #endregion

        #region GetCashRegisterStatus()

        /// <summary>
        /// A TalnotixException from the state query is reported as its error code with the comment
        /// "Error" and a null session status. Any other exception propagates.
        /// </summary>
        public CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task)
		{
			_log.StartMethod();
			TalnotixTypes.BrideZoState? state = null;
			int? error = null;
			string comment;
			try
			{
				state = ExternalCommandLauncher.GetFiscalState();
				comment = "OK";
			}
			catch (TalnotixException ex)
			{
				error = ex.ErrorCode;
				comment = "Error";
			}
			int? status = null;
			if (state != null)
			{
				// IDLE reports session status 1 and ZIDLE reports 0. Other states leave the status
				// null. Only TalnotixException is caught, and any other error propagates.
				switch (state.GetValueOrDefault())
				{
				case TalnotixTypes.BrideZoState.IDLE:
					status = 1;
					break;
				case TalnotixTypes.BrideZoState.ZIDLE:
					status = 0;
					break;
				}
			}
			var result = new CashRegisterStatus
			{
				ErrorCode = error,
				SessionStatus = status,
				StatusBarInfo = comment
			};
			_log.FinishMethod();
			return result;
		}

		#endregion

        #region GetDeviceInfo

        /// <summary>
        /// Reports the local State field without querying the register, together with the current
        /// settings.
        /// </summary>
        public DeviceInfo GetDeviceInfo()
        {
            PluginContext.Log.Info($"{MethodBase.GetCurrentMethod().Name}: {DeviceName} ({DeviceId})");
       
            return new DeviceInfo
            {
                State = State,
                Comment = State.ToString(),
                Settings = cashRegisterSettings
            };
        }

        #endregion

        #region GetQueryInfo

        /// <summary>
        /// Advertises the two command codes that DirectIo handles, with localized captions.
        /// </summary>
        public QueryInfoResult GetQueryInfo()
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. Get query info.", DeviceName, deviceId);
            return new QueryInfoResult
            {
                 SupportedCommands = new List<SupportedCommand>
                 {
                     new SupportedCommand("PrintLastReceipt", Resource.ResourceManager.GetString("PrintLastReceiptString", CultureInfo.CurrentCulture)),
                     new SupportedCommand("PrintPeriodicReport", Resource.ResourceManager.GetString("PrintPeriodicReportString", CultureInfo.CurrentCulture))                     
                 },
                 CapQueryElectronicJournalByLastSession = false
            };
        }

        #endregion

        #region IsDrawerOpened

        /// <summary>
        /// Always reports the drawer as closed. The register is never asked.
        /// </summary>
        public bool IsDrawerOpened()
	    {
	        return false;
	    }

        #endregion

        #region OpenDrawer

        /// <summary>
        /// Requires Started and sends the open-drawer command. Nothing else is returned or checked.
        /// </summary>
        public void OpenDrawer(IUser cashier, IViewManager viewManager)
        {
            _log.StartMethod();
            CheckStarted();
            ExternalCommandLauncher.OpenCashDrawer();
            _log.DebugInfo($" {DeviceName} ({deviceId}). Drawer is open.");
            _log.FinishMethod();
        }
        #endregion


        #region OperationVerifier

        /// <summary>
        /// On the first attempt the context has no saved data, so a snapshot of the current state
        /// is stored and false is returned. On a retry the saved snapshot is compared with the
        /// current state, and true means the earlier attempt already completed.
        /// </summary>
        private bool IsChequeOperationSuccessful(ChequeTask chequeTask, IOperationDataContext operationDataContext)
        {
            PluginContext.Log.StartMethod();
            var stateBefore = GetStateBefore(operationDataContext);
            var currentState = GetCurrentState();
            if (stateBefore != null)
            {
                if (IsChequeOperationSuccessful(chequeTask, stateBefore, currentState))
                {
                    PluginContext.Log.FinishMethod($"Checking success for operation {chequeTask.Id}, previous operation attempt successful.");
                    return true;
                }
                PluginContext.Log.DebugInfo($"Checking success for operation {chequeTask.Id}, previous operation attempt unsuccessful, continuing.");
            }
            else
            {
                PluginContext.Log.DebugInfo($"stateBefore == null, setting customData for operation {chequeTask.Id}");
                operationDataContext.SetCustomData(VerifierState.SerializeState(currentState));
            }
            PluginContext.Log.FinishMethod();
            return false;
        }

        /// <summary>
        /// The expected income change is cash plus all card sums, negated for a refund. For
        /// example, cash 200 and card 50 expect +250, or -250 for a refund.
        /// </summary>
        private bool IsChequeOperationSuccessful(ChequeTask chequeTask, VerifierState stateBefore, VerifierState currentState)
        {
            var expectedTotalIncomeSumDiff = chequeTask.CashPayment + chequeTask.CardPayments.Sum(item => item.Sum);
            if (chequeTask.IsRefund)
            {
                expectedTotalIncomeSumDiff = -expectedTotalIncomeSumDiff;
            }
            return IsChequeOperationSuccessful(stateBefore, currentState, expectedTotalIncomeSumDiff);
        }

        /// <summary>
        /// Success requires that the income total moved by exactly the expected amount, or that
        /// either total is unknown, and that the order count equals the saved count. For example,
        /// totals of 1000 before and 1250 now, with the same count and an expected 250, return
        /// true. A warning with both differences is logged whenever true is returned.
        /// </summary>
        private bool IsChequeOperationSuccessful(VerifierState stateBefore, VerifierState currentState, decimal expectedTotalIncomeSumDiff)
        {
            var isSumDiffExpected = currentState.TotalIncomeSum == null || stateBefore.TotalIncomeSum == null
                || currentState.TotalIncomeSum.Value - stateBefore.TotalIncomeSum.Value == expectedTotalIncomeSumDiff;
            var isOrdersCountEqual = currentState.OrdersBefore == stateBefore.OrdersBefore;
            if (isSumDiffExpected && isOrdersCountEqual)
            {
                var actualSumDiff = (currentState.TotalIncomeSum - stateBefore.TotalIncomeSum).GetValueOrDefault();
                PluginContext.Log.Warn("Total income sum or closed orders count deviation detected:\n"
                    + $"expected sum diff: {expectedTotalIncomeSumDiff}, actual sum diff : {actualSumDiff}\n"
                    + $"expected orders count: {stateBefore.OrdersBefore}, actual: {currentState.OrdersBefore}");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Snapshot of the register income total and the number of orders returned by
        /// GetOrders(false, false).
        /// </summary>
        private VerifierState GetCurrentState()
        {
            var totalIncomeSum = ExternalCommandLauncher.GetTotalIncomeSum();
            var ordersCount = PluginContext.Operations.GetOrders(false, false).Count;
            return new VerifierState
            {
                TotalIncomeSum = totalIncomeSum,
                OrdersBefore = ordersCount
            };
        }

        /// <summary>
        /// Returns null when the context holds no custom data, which marks the first attempt of the
        /// operation.
        /// </summary>
        private static VerifierState GetStateBefore(IOperationDataContext operationDataContext)
        {
            var customData = operationDataContext.GetCustomData();
            return string.IsNullOrEmpty(customData) ? null : VerifierState.DeserializeState(customData);
        }

        #endregion


        #region PrintTextTask

        public CashRegisterResult PrintText(PrintTextTask task, IUser cashier, IViewManager viewManager)
        {
            // A document whose markup value is the empty-document marker prints nothing and
            // returns counters without checking the device state.
            if (task.Document.Markup.Value.Trim().Equals("<nodoc><nodoc/>".Trim(), StringComparison.OrdinalIgnoreCase))
            {
                //пропускаем печать пустого документа
                return GetCashRegisterData();
            }

            // The whole print sequence, including the pause at the end, runs under the lock.
            lock (_lockObject)
            {
                CheckStarted();
                BeginNonFiscalOperation();
                // Splitting on both '\n' and '\r' leaves empty entries between CRLF pairs, and the
                // loop skips them.
                var lines = task.Document.Markup.ToString().Split(new[] { '\n', '\r' });
                var tagPattern = new Regex(@"<\/?[\w\d\s:]*\/?>");//обрезает теги \ дает пустую строку
                // Matches a line that starts with a tag having up to three word-valued attributes,
                // optionally closed by the same tag. The group "line" is the inner text. Lines
                // that do not match have all tags stripped by tagPattern.
                var taggedLinePattern = new Regex(@"^<(?<tag>\w+)(?:\s*(?<attribute1>\w+)=""(?<attributeValue1>\w*)"")?(?:\s*(?<attribute2>\w+)=""(?<attributeValue2>\w*)"")?(?:\s*(?<attribute3>\w+)=""(?<attributeValue3>\w*)"")?\s*/?>(?<line>.*?)(?:</\k<tag>>)?$");
                foreach (var line in lines)
                {
                    if (string.IsNullOrEmpty(line)) continue;
                    // Attribute names become keys, so a line with a repeated attribute name makes
                    // Add throw.
                    var attributes = new Dictionary<string, string>(3);
                    var matcher = taggedLinePattern.Match(line);
                    if (matcher.Success)
                    {
                        if (matcher.Groups["attribute1"].Success) attributes.Add(matcher.Groups["attribute1"].Value, matcher.Groups["attributeValue1"].Value);
                        if (matcher.Groups["attribute2"].Success) attributes.Add(matcher.Groups["attribute2"].Value, matcher.Groups["attributeValue2"].Value);
                        if (matcher.Groups["attribute3"].Success) attributes.Add(matcher.Groups["attribute3"].Value, matcher.Groups["attributeValue3"].Value);

                        var text = matcher.Groups["line"].Value;
                        string tag = matcher.Groups["tag"].Value.ToLower();
                        switch (tag)
                        {
                            // Paper cut and bell tags print nothing, and the loop moves on to the
                            // next line.
                            case "pagecut":
                                continue;
                            case "papercut":
                                continue;
                            case "pagecut ":
                                continue;
                            case "bell":
                                continue;
                            case "barcode":
                                var barCodeData = text;
                                // The data attribute takes precedence. Without it, the inner text
                                // is the barcode data, so <barcode data="123"/> prints 123.
                                if (!attributes.TryGetValue("data", out barCodeData))
                                    barCodeData = text;
                                ExternalCommandLauncher.PrintBarCode(barCodeData);
                                break;
                            case "qrcode":
                                // QR code and logo lines are printed as plain text lines.
                                ExternalCommandLauncher.PrintNonFiscalLine(text);
                                break;
                            case "logo":
                                ExternalCommandLauncher.PrintNonFiscalLine(text);
                                break;
                            case "f0":
                            case "f1":
                            case "f2":
                            default:
                                ExternalCommandLauncher.PrintNonFiscalLine(text);
                                break;
                        }
                    }
                    else
                    {
                        // Lines that do not match are printed with every tag removed, so
                        // "<b>Total</b>" prints "Total".
                        ExternalCommandLauncher.PrintNonFiscalLine(tagPattern.Replace(line, string.Empty));
                    }
                }

                EndNonFiscalOperation();

                // The two-second pause happens while the lock is held, so a following PrintText on
                // this instance starts at least that much later.
                Thread.Sleep(2000);
            }
            return GetCashRegisterData();
        }

        #endregion


        #region RemoveDevice

        public void RemoveDevice()
        {
            PluginContext.Log.InfoFormat($"{System.Reflection.MethodBase.GetCurrentMethod().Name} :: Device: {{0}} ({{1}}) was removed.", DeviceName, deviceId);
        }
        #endregion


        #region Setup

        /// <summary>
        /// With Autorun set, the device is stopped, the new settings are applied, and the device is
        /// started again. Otherwise only the settings are swapped and the current State stays as it
        /// is.
        /// </summary>
        public void Setup(DeviceSettings newSettings)
        {
            _log.StartMethod();
            var newTalnotixSettings = new TalnotixSettings((CashRegisterSettings)newSettings);
            var startNewSettings = newSettings.Autorun;
            _log.DebugInfo("newTalnotixSettings is", newTalnotixSettings);
            if (startNewSettings)
            {
                Stop();
                UpdateSettings(newSettings,newTalnotixSettings);
                Start();
            }
            else
            {
                UpdateSettings(newSettings, newTalnotixSettings);
            }
            _log.FinishMethod();
        }

        /// <summary>
        /// Updates the instance settings and the static copy together, so
        /// NeedsDeliveryPrepaymentProcessing sees the new values.
        /// </summary>
        private void UpdateSettings(DeviceSettings newSettings, TalnotixSettings newTalnotixSettings)
        {
            cashRegisterSettings = (CashRegisterSettings)newSettings;
            talnotixSettings = newTalnotixSettings;
            TalnotixSettings = newTalnotixSettings;
        }

        #endregion

        #region Start

        /// <summary>
        /// Sets Launching and runs Init. On success the state becomes Started. On failure the state
        /// is set to Failed and Stop is called, which leaves the state at Stopped, and the
        /// exception does not reach the caller.
        /// </summary>
        public void Start()
        {
            _log.StartMethod();
            State = Data.Device.State.Launching;
            try
            {
                Init();
                State = Data.Device.State.Started;
                _log.DebugInfo($@"Device: {DeviceName} ({deviceId}) was started");
                _log.FinishMethod();
            }
            catch (TalnotixException ex)
            {
                _log.DebugError($"{DeviceName} ({DeviceId}) was stopped, because printer couldn't be open.");
                _log.DebugError("Failed to start", ex);
                State = Data.Device.State.Failed;
                Stop();
            }
            catch (Exception ex)
            {
                _log.DebugError("internal error", ex);
                State = Data.Device.State.Failed;
                Stop();
            }
        }
        /// <summary>
        /// Queries the fiscal state and calls ResetFiscal for any state other than IDLE or ZIDLE,
        /// so the device starts from an idle register. Any failure sets Stopped and is rethrown as
        /// a DeviceException with the localized object-not-found message.
        /// </summary>
        private void Init()
        {
            _log.StartMethod();		
			try
			{
				var state = ExternalCommandLauncher.GetFiscalState();
				switch (state)
				{
					case TalnotixTypes.BrideZoState.IDLE:
					case TalnotixTypes.BrideZoState.ZIDLE:
						break;
					default:
						ExternalCommandLauncher.ResetFiscal();
						break;
				}

			    PluginContext.Log.Info(state.ToString());
            }
            catch (Exception ex)
            {
                State = Data.Device.State.Stopped;
                _log.DebugError("Exception", ex);
                throw new DeviceException(Resource.ResourceManager.GetString("COMObjectNotFoundString", CultureInfo.CurrentCulture));
			}
        }
        #endregion

        #region Stop

        /// <summary>
        /// Sends no command to the register. It only logs and sets the state to Stopped.
        /// </summary>
        public void Stop()
        {
            _log.StartMethod();
            try
            {
                PluginContext.Log.Info($"{System.Reflection.MethodBase.GetCurrentMethod().Name} :: Device: {DeviceName} ({deviceId}) was stopped");
                State = Data.Device.State.Stopped;
            }
            catch (TalnotixException ex)
            {
                _log.DebugError("Was stopped, because printer couldn't be open.", ex);
                State = Data.Device.State.Failed;
                Stop();
            }
            catch (Exception ex)
            {
                _log.DebugError("Internal error.", ex);
                State = Data.Device.State.Failed;
                Stop();
            }
            _log.FinishMethod();
        }
        #endregion


    }
}
