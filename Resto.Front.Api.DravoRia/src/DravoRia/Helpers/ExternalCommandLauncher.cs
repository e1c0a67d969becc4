using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.DravoRia.TalnotixTypes;
using Resto.Front.Api.DravoRia.Extensions;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api.DravoRia.Helpers
{
    /// <summary>
    /// Static facade over the driver: every call goes through RunCommand, which turns the driver's
    /// integer result into exceptions. Start must run before any command, or _talnotixFiscal is
    /// null.
    /// </summary>
    internal static class ExternalCommandLauncher
    {
        private static TalnotixFiscal _talnotixFiscal = null;
        private const int _success = 0;

        #region Common methods

        private static decimal _lastAcceptedDepositsSum = decimal.Zero;
        private static readonly LibraryPatchPlugin _libraryPatchPlugin = new LibraryPatchPlugin();

        internal static void Start()
        {
            // The path is the plugin's lib folder plus the driver file name, the same folder that
            // LibraryUpdaterFromMelnovia copies into.
            _talnotixFiscal = new TalnotixFiscal( _libraryPatchPlugin.DerectoryLib + @"\bridezo.dll" );
        }

        #endregion Common methods

        public static void PrintZReport()
        {
            RunCommand(_talnotixFiscal.PrintZReport);
        }

        public static void PrintXReport()
        {
            RunCommand(_talnotixFiscal.PrintXReport);
        }

        /// <summary>
        /// Returns the fiscal information specified by iType.
        /// When blIsArray = False the pstrInfo string constis of one part. If blIsArray = True - array. 
        /// </summary>
        /// <param name="iType">Info type</param>
        /// <returns>Fiscal information</returns>
        public static String GetFiscalInfo(TalnotixTypes.EInfoType iType)
        {
            return GetFiscalInfo((int)iType);
        }

        public static String GetFiscalInfo(int iType)
        {
            // Stays zero if the command fails, and RunCommand then throws.
            IntPtr ptrInfo = new IntPtr();
            RunCommand(() => _talnotixFiscal.GetFiscalInfo(iType, out ptrInfo));
            return Marshal.PtrToStringAnsi(ptrInfo);
        }

        public static IEnumerable<string> GetFiscalInfoA(TalnotixTypes.EInfoType iType)
        {
            return GetFiscalInfoA((int)iType);
        }

        public static IEnumerable<string> GetFiscalInfoA( int iType )
        {
            // The driver packs array answers as fields separated by the 0x1C character; a single
            // value yields a one-element sequence.
            return GetFiscalInfo( iType ).Split( '\x1C' );
        }

        /// <summary>
        /// Adds the last field of every info code from firstInfoCode to lastInfoCode inclusive. Empty
        /// answers count as zero.
        /// </summary>
        private static decimal PaymentsSum(int firstInfoCode, int lastInfoCode)
        {
            var sum = decimal.Zero;
            for (int i = firstInfoCode; i <= lastInfoCode; i++)
            {
                sum += GetFiscalInfoA(i).LastOrDefault()?.FromMoneyString() ?? decimal.Zero;
            }
            return sum;
        }

        public static decimal GetTotalIncomeSum()
        {
            // Total income is the last field of info 130 plus the payment sums from codes 140 to
            // 148, which is nine codes. For example, 100.00 plus 20.00 and 5.00 from two of those
            // codes gives 125.00.
            var cashSales = GetFiscalInfoA(EInfoType.SalesInCash).LastOrDefault()?.FromMoneyString() ?? decimal.Zero;
            var paymentsSum = PaymentsSum(140, 148);
            return cashSales + paymentsSum;
        }

        public static IEnumerable<KeyValuePair<string, string>> GetVatTable()
        {
            var list = new List<KeyValuePair<string, string>>(6);
            for (int i = 0; i <= 5; i++)
            {
                // Only the VATTableItem0 to VATTableItem5 members that exist in EInfoType are
                // read. Missing ones are skipped, so the list may hold fewer than six entries.
                if (Enum.TryParse($@"VATTableItem{i}", true, out EInfoType vatInfoType))
                {
                    var fields = GetFiscalInfoA(vatInfoType);
                    // The first field is taken as the rate name and the last as the rate; with a
                    // single-field answer both are the same string.
                    list.Add( new KeyValuePair<string, string>( 
                        /*vat name = */ fields.First(), 
						/*vat rate (%) = */ fields.Last() ) );
                }
            }

            return list;
        }

        /// <summary>
        /// A payment type missing from the dictionary counts as 0.
        /// </summary>
        private static double CreditValue(this Dictionary<string, double> credits, string key)
        {
            if (credits.TryGetValue(key, out var result))
                return result;
            return 0.0;
        }

        /// <summary>
        /// Maps named payment sums onto the driver's nine positional amounts. Extra cash is added
        /// to the "Cash" slot, and Prepaid is added to the rCredit8 slot. For example, rCash 10,
        /// Cash 5 and Prepaid 3 with rCredit8 2 gives a first argument of 15 and a last of 5.
        /// </summary>
        private static int FinishFiscalReceipt(double rCash, Dictionary<string, double> CreditSum, double Prepaid, Func< double, double, double, double, double, double, double, double, double, int> FinichAct)
        {
            return FinichAct(
                rCash + CreditSum.CreditValue("Cash"),
                CreditSum.CreditValue("rCredit1"),
                CreditSum.CreditValue("rCredit2"),
                CreditSum.CreditValue("rCredit3"),
                CreditSum.CreditValue("rCredit4"),
                CreditSum.CreditValue("rCredit5"),
                CreditSum.CreditValue("rCredit6"),
                CreditSum.CreditValue("rCredit7"),
                CreditSum.CreditValue("rCredit8") + Prepaid);
        }

        #region Fiscal receipt (Фискальный чек)

        /// <summary>
        /// Cancels a failed receipt (if any) and sets fiscal mode.
        /// This command must be the first command after connecting to the port.
        /// </summary>
        public static void ResetFiscal()
        {
            RunCommand(_talnotixFiscal.ResetFiscal);
        }

        /// <summary>
        /// Begins a fiscal receipt.
        /// </summary>
        public static void BeginFiscalReceipt()
        {
            RunCommand(_talnotixFiscal.BeginFiscalReceipt);
        }

        /// <summary>
        /// The command is only used if "non-fiscal receipt with payments" is printed.
        /// A non-fiscal receipt has to be started with the command BeginNonFiscalReceipt. 
        /// </summary>
        public static void EndRecPayment(double rCash, double rCredit1)
        {
            RunCommand(() => _talnotixFiscal.EndRecPayment(rCash, rCredit1, 0, 0, 0, 0, 0, 0));
        }

        /// <summary>
        /// The caches of the current receipt will be executed, if after the command "BeginFiscalReceipt" something has been printed 
        /// (PrintFreeText, PrintDescription, PrintCommentFontSize etc.). Afterwards a new cache is opened. 
        /// The caches cannot be switched between normal and pre-receipts. Pre-receipts are always printed.
        /// </summary>
        public static void EndFiscalCacheReceipt()
        {
            RunCommand(_talnotixFiscal.EndFiscalCacheReceipt);
        }

        /// <summary>
        /// The fiscal receipt will be closed (with payments). BeginFiscalReceipt must have been called before.
        /// If all items should be credit sales, the parameter CreditValue should be transfered with 0.01. With this value outpayment (survey) is not printed
        /// </summary>
        public static void EndFiscalReceiptCurr(double rCash, double rCredit)
        {
            RunCommand(() => _talnotixFiscal.EndFiscalReceiptCurr(rCash, rCredit, 0, 0, 0, 0, 0, 0));
        }

        public static void EndFiscalReceiptEx(double rCash, Dictionary<string, double> CreditSum, double Prepaid)
        {
            RunCommand(() => FinishFiscalReceipt(rCash, CreditSum, Prepaid, _talnotixFiscal.EndFiscalReceiptEx));
        }

        public static void GoodsReturnEx(double rCash, Dictionary<string, double> CreditSum, double Prepaid)
        {
            RunCommand(() => FinishFiscalReceipt(rCash, CreditSum, Prepaid, _talnotixFiscal.GoodsReturnEx));
        }

        /// <summary>
        /// Fiscally prints "Funds receipt". Only the sum of "Funds receipt" is printed.
        /// </summary>
        public static void PrintDepositReceive(string pstrDescription, double rQuantity, double rUnitPrice)
        {
            // The unmanaged string copies are not freed here.
            RunCommand(() => _talnotixFiscal.PrintDepositReceive(Marshal.StringToHGlobalAnsi(pstrDescription), rQuantity, rUnitPrice));
        }

        /// <summary>
        /// Fiscally prints "Funds receipt" – with deposit.
        /// </summary>
        public static void PrintDepositReceiveCredit(string pstrDescription, double rQuantity, double rUnitPrice)
        {
            RunCommand(() => _talnotixFiscal.PrintDepositReceiveCredit(Marshal.StringToHGlobalAnsi(pstrDescription), rQuantity, rUnitPrice));
        }

        /// <summary>
        /// Fiscally prints "Funds repayment". Only the sum of "Funds repayment" is printed.
        /// </summary>
        public static void PrintDepositRefund(string pstrDescription, double rQuantity, double rUnitPrice)
        {
            RunCommand(() => _talnotixFiscal.PrintDepositRefund(Marshal.StringToHGlobalAnsi(pstrDescription), rQuantity, rUnitPrice));
        }

        public static void GoodsReturnCacheReceipt()
        {
            RunCommand(_talnotixFiscal.GoodsReturnCacheReceipt);
        }

        #endregion Fiscal receipt (Фискальный чек)

        #region Pre-receipt (Предварительный чек)

        public static void EndPreReceipt()
        {
            RunCommand(_talnotixFiscal.EndPreReceipt);
        }

        /// <summary>
        /// The comment line will be printed on the fiscal receipt, after BeginFiscalReceipt or BeginNonFiscalReceipt. If there are no entries, a space in the line "pstrLine" is recommended.
        /// </summary>
        /// <param name="pstrLine">Comment line to be printed. If there are no entries, a space is recommended.</param>
        public static void PrintCommentLine(string pstrLine)
        {
            var line = Marshal.StringToHGlobalAnsi(pstrLine);
            try
            {
                RunCommand(() => _talnotixFiscal.PrintCommentLine(line, 0));
            }
            finally
            {
                Marshal.FreeHGlobal(line);
            }
        }

        /// <summary>
        /// A product line (quantity and price/total sum) will be printed on the fiscal receipt BeginFiscalReceipt is expected to be nonzero. The length of the description must be less or equal to 80 characters. Longer strings will be cut off. Description
        /// has to have all characters, but no LINEFEED(LF)/CR.
        /// </summary>
        public static void PrintRecItem(string pstrDescription, double rQuantity, double rUnitPrice, int iVATID, string pstrDimension)
        {
            var description = Marshal.StringToHGlobalAnsi(pstrDescription);
            var dimension = Marshal.StringToHGlobalAnsi(pstrDimension);
            try
            {
                RunCommand(() => _talnotixFiscal.PrintRecItem(description, rQuantity, rUnitPrice, iVATID, dimension));
            }
            finally
            {
                Marshal.FreeHGlobal(description);
                Marshal.FreeHGlobal(dimension);
            }
        }

        public static void PrintTareItem(string pstrDescription, double rQuantity, double rUnitPrice)
        {
            RunCommand(() => _talnotixFiscal.PrintTareItem(Marshal.StringToHGlobalAnsi(pstrDescription), rQuantity, rUnitPrice));
        }

        /// <summary>
        /// Discount or additional amount for the latest receipt line. The entered value will be added as discount or surchage to the current item (surcharge is a negative discount).
        /// </summary>
        /// <param name="iDAType">0: discount in per cents, 1: discount in absolute amount, 2: surcharge in percents,
        /// 3: surcharge in absolute amount</param>
        /// <param name="rAmount">Percentage or absolute amount for discount or surcharge</param>
        public static void DiscountAdditionForItem(TalnotixTypes.DAType iDAType, double rAmount)
        {
            RunCommand(() => _talnotixFiscal.DiscountAdditionForItem( (int)iDAType, rAmount) );
        }

        /// <summary>
        /// Discount or additional amount for the total receipt amount. The entered value will be added as discount or surchage to the receipt total (surcharge is a negative
        /// discount).
        /// </summary>
        /// <param name="iDAType">0: discount in per cents, 1: discount in absolute amount, 2: surcharge in percents, 3: surcharge in absolute amount</param>
        /// <param name="rAmount">Percentage or absolute amount for discount or surcharge</param>
        public static void DiscountAdditionForReceipt(TalnotixTypes.DAType iDAType, double rAmount)
        {
            RunCommand(() => _talnotixFiscal.DiscountAdditionForReceipt((int)iDAType, rAmount));
        }

        /// <summary>
        /// returns prints the return document references
        /// </summary>
        public static void RefundReceiptInfo(string pstrReceiptNo, string pstrDocNo)
        {
            // The register's unique number is read first, as its own command, and is then passed
            // along with the receipt references.
            var pstrECR = GetFiscalInfo(EInfoType.UniqueNumber);
            RunCommand(() => _talnotixFiscal.RefundReceiptInfo(Marshal.StringToHGlobalAnsi(pstrECR), Marshal.StringToHGlobalAnsi(pstrReceiptNo), Marshal.StringToHGlobalAnsi(pstrDocNo)));
        }

        public static void ItemReturn(string pstrDescription, double rQuantity, double rUnitPrice, int iVATID, string pstrDimension, double rDAInCurrPersent, double rDAInCurrAbsolute)
        {
            RunCommand(() => _talnotixFiscal.ItemReturn(
                    Marshal.StringToHGlobalAnsi(pstrDescription),
                    rQuantity,
                    rUnitPrice,
                    iVATID,
                    Marshal.StringToHGlobalAnsi(pstrDimension),
                    rDAInCurrPersent,
                    rDAInCurrAbsolute
                ));
        }

        #endregion Pre-receipt (Предварительный чек)

        #region Non-fiscal receipt (Нефискальный чек)

        /// <summary>
        /// Begins a nonfiscal receipt.
        /// </summary>
        public static void BeginNonFiscalReceipt()
        {
            RunCommand(_talnotixFiscal.BeginNonFiscalReceipt);
        }

        /// <summary>
        /// Ends a nonfiscal receipt.
        /// </summary>
        public static void EndNonFiscalReceipt()
        {
            RunCommand(_talnotixFiscal.EndNonFiscalReceipt);
        }

        /// <summary>
        /// A line will be printed on a nonfiscal receipt after the command BeginNonFiscalReceipt. (Ignores pstrLine > CommentLength. There are no lineand page breaks possible. The LINEFEED(LF)/CR is not allowed in the line.)
        /// </summary>
        public static void PrintNonFiscalLine(string pstrLine)
        {
            var line = Marshal.StringToHGlobalAnsi(pstrLine);
            try
            {
                RunCommand(() => _talnotixFiscal.PrintNonFiscalLine(line, 0));
            }
            finally
            {
                Marshal.FreeHGlobal(line);
            }
        }

        public static void PayIn(double rSum)
        {
            RunCommand(() => _talnotixFiscal.MoneyIn(rSum));
        }

        public static void PayOut(double rSum)
        {
	        RunCommand(() => _talnotixFiscal.MoneyOut(rSum));
        }

        public static void OpenCashDrawer()
        {
            RunCommand(_talnotixFiscal.OpenCashDrawer);
        }

        #endregion Non-fiscal receipt (Нефискальный чек)

        public static void PrintBarCode(string content)
        {
            // The two leading arguments are fixed driver parameters passed as 7.
            RunCommand(() => _talnotixFiscal.PrintBarCode( 7, 7, Marshal.StringToHGlobalAnsi(content)) );
        }
        public static void PrintCopyOfLastReceipt()
        {
            RunCommand(_talnotixFiscal.PrintCopyOfLastReceipt);
        }
        #region Printed reports (Напечатанные отчеты)
        /// <summary>
        /// The fiscal memory will be read depending on time (yyyymmmdd).
        /// </summary>
        public static void PrintPeriodicReport(string pstrDateFrom, string pstrDateUntil)
        {
            RunCommand(() => _talnotixFiscal.PrintPeriodicReport(
                Marshal.StringToHGlobalAnsi(pstrDateFrom),
                Marshal.StringToHGlobalAnsi(pstrDateUntil)
            ));
        }

        /// <summary>
        /// The fiscal memory will be read depending on the report number
        /// </summary>
        public static void PrintPeriodicReportByNumber(int iNumberFrom, int iNumberUntil)
        {
            RunCommand(() => _talnotixFiscal.PrintPeriodicReportByNumber(iNumberFrom, iNumberUntil));
        }

        public static void PrintSumPeriodicReportByNumber(int iNumberFrom, int iNumberUntil)
        {
            RunCommand(() => _talnotixFiscal.PrintSumPeriodicReportByNumber(iNumberFrom, iNumberUntil));
        }

        public static void PrintSumPeriodicReport(string pstrDateFrom, string pstrDateUntil)
        {
            RunCommand(() => _talnotixFiscal.PrintSumPeriodicReport(
                Marshal.StringToHGlobalAnsi(pstrDateFrom),
                Marshal.StringToHGlobalAnsi(pstrDateUntil)
            ));
        }

        #endregion Printed reports (Напечатанные отчеты)

        public static void LinkPreReceipt(string pstrReceiptNo, double rAmount)
        {
            RunCommand(() => _talnotixFiscal.LinkPreReceipt(Marshal.StringToHGlobalAnsi(pstrReceiptNo), rAmount));
        }

        public static TalnotixTypes.BrideZoState GetFiscalState()
        {
            // The state text must match an BrideZoState member name or number exactly, because the
            // parse is case-sensitive.
            if (Enum.TryParse(GetFiscalInfo(EInfoType.State), out TalnotixTypes.BrideZoState state))
                return state;
            throw new ArgumentException("Can't parse response from BrideZo");
        }

        /// <summary>
        /// Result code ranges: above 160 is a software error, 16 to 60 is a command error, 4 to 7
        /// is a serial error, 0 is success, and any other code becomes a DeviceException. The range
        /// checks run before the zero check, so their order does not change the outcome.
        /// </summary>
        private static int Validate(int resultCode)
        {
            // Software exceptions
            if (resultCode > 160)
                throw new EmpSoftwareException(resultCode);

            // API execution error
            if (resultCode >= 16 && resultCode <= 60)
                throw new EmpCommandException(resultCode);

            // Serial operations error 
            if (resultCode >= 4 && resultCode <= 7)
                throw new EmpSerialException(resultCode);

            if (resultCode != _success)
            {
                throw new DeviceException($"Unknown error: {BrideZoErrorCodes.GetMessage( resultCode)}");
            }

            return resultCode;
        }

        /// <summary>
        /// Every failure path calls ResetFiscal, which cancels any open receipt on the register
        /// before the error is passed on; a failing ResetFiscal itself is not reset again.
        /// </summary>
        public static void RunCommand(Func<int> command)
        {
            var methodName = PluginHelpers.GetMethodName(command.Method.Name);
            try
            {
                Validate(command.Invoke());
            }
            catch (TalnotixException ex)
            {
                PluginContext.Log.DebugError($@"{methodName} :: Command not executed.");
                PluginContext.Log.DebugError($@"{methodName} :: ErrorEx code - {ex.ErrorCode}", ex);
                // ResetFiscal itself goes through RunCommand, so a failing reset is not reset again.
                if (methodName != nameof(ResetFiscal)) ResetFiscal();
                throw new DeviceException(BrideZoErrorCodes.GetMessage(ex.ErrorCode));
            }
            catch (EntryPointNotFoundException ex)
            {
                PluginContext.Log.DebugError($@" Command not executed.", ex);
                if (methodName != nameof(ResetFiscal)) ResetFiscal();
                // This also fires when the driver lacks an export the wrapper binds.
                throw new Exception("Operation not supported", ex);
            }
            catch (DllNotFoundException ex)
            {
                PluginContext.Log.DebugError($"{methodName} :: Command not executed.", ex);
                PluginContext.Log.DebugError($"{methodName} :: {ex.Message}");
                if (methodName != nameof(ResetFiscal)) ResetFiscal();
                throw;
            }
            catch (DeviceException ex)
            {
                PluginContext.Log.DebugError("Command not executed.", ex);
                PluginContext.Log.DebugError($"{methodName} :: {ex.Message}");
                if (methodName != nameof(ResetFiscal)) ResetFiscal();
                throw;
            }
            catch (Exception ex)
            {
                // A general exception is logged as a warning and rethrown, so the caller does not
                // take the command for done.
                if (methodName != nameof(ResetFiscal)) ResetFiscal();
                PluginContext.Log.DebugWarn(ex.Message);
                throw;
            }
        }

        public static void Dispose()
        {
            _talnotixFiscal?.Dispose();
        }
    }
}
