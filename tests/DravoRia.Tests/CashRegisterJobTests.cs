/*
 * Drives the fiscal-register plug-in through one DriverFixture shared by the whole class. Each
 * test builds orders and cheque tasks with the fixture's Product, Order, Cheque and Sale helpers.
 * It then calls the register, the refund processor or a plug-in hook, and asserts on the returned
 * sums and document numbers and on the journal text that f.Printed gives back for the action. The
 * register, printer and stored data carry over between tests, so most money checks compare against
 * a reading taken earlier in the same test. Tests that change static state reset it in finally
 * blocks: an open receipt, the current screen or the formatting hook.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Devices;
using Resto.Front.Api.DravoRia.Helpers;
using Resto.Front.Api.DravoRia.LocalStorage;
using Resto.Front.Api.DravoRia.Resourses;
using Resto.Front.Api.DravoRia.TalnotixChequeTaskProcessors;
using Resto.Front.Api.DravoRia.TalnotixTypes;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.TalnotixFiscalDriverPlugin;
using Resto.Front.Api.UI;
using Xunit;
using static DravoRia.Tests.DriverFixture;

namespace DravoRia.Tests
{
    // Jobs B2-B13 through ICashRegister and the plug-in's handlers, on the printer-driver stand-in,
    // asserting on the results and on what the printer put in its journal. B11 (DirectIo) is not
    // called: Mono cannot compile it (it reaches the WPF window's helper).
    [Collection("Host")]
    public class CashRegisterJobTests : IClassFixture<DriverFixture>
    {
        private readonly DriverFixture f;

        public CashRegisterJobTests(DriverFixture fixture) { f = fixture; }

        private ICashRegister Register => f.Register;

        /// <summary>
        /// Looks strings up under the current culture, the same culture the plug-in's messages come
        /// from, so that expected and actual texts agree.
        /// </summary>
        private static string Res(string name) => Resource.ResourceManager.GetString(name, CultureInfo.CurrentCulture);

        /// <summary>
        /// Every call gets a new OperationDataContext; only the retry test passes one context
        /// twice.
        /// </summary>
        private CashRegisterResult Do(ChequeTask task, IViewManager view = null) =>
            Register.DoCheque(task, view, new OperationDataContext(), PluginContext.Operations);

        /// <summary>The cashier's answers to the refund dialogs: a receipt number (null cancels), today, the last order.</summary>
        private sealed class Cashier : IViewManager
        {
            private readonly int? number;
            public Cashier(int? number) { this.number = number; }
            /// <summary>
            /// A null number returns no dialog result, which the refund path treats as the cashier
            /// cancelling.
            /// </summary>
            public IInputDialogResult ShowInputDialog(string title, InputDialogTypes type) => number == null ? null : new NumberInputDialogResult(number.Value);
            public DateTime? ShowCalendarPopup(DateTime initialDate, string title, DateTime minDate, DateTime maxDate) => initialDate;
            /// <summary>
            /// Picks the last entry, so a list of three orders gives 2; an empty list would give
            /// -1.
            /// </summary>
            public int ShowChooserPopup(string title, IReadOnlyList<string> items) => items.Count - 1;
        }

        /// <summary>
        /// Has no members; only its type matters when it is handed to
        /// CurrentScreenInfo.OnScreenChanged.
        /// </summary>
        private sealed class PayScreen : IOrderPayScreen { }

        [Fact]
        public void B2_FactoryDefaultsComeFromThePrinterAndCreateMakesARegister()
        {
            var settings = (CashRegisterSettings)f.Factory.DefaultDeviceSettings;

            // Expects nine ids: Cash, then rCredit1 to rCredit8 from Range(1, 8).
            Assert.Equal(new[] { "Cash" }.Concat(Enumerable.Range(1, 8).Select(i => "rCredit" + i)), settings.FiscalRegisterPaymentTypes.Select(p => p.Id));
            Assert.Equal(new[] { "0", "1", "2", "3", "4", "5" }, settings.FiscalRegisterTaxItems.Select(t => t.TaxId));
            var vat1 = settings.FiscalRegisterTaxItems[1];
            Assert.Equal(20m, vat1.TaxPercent);
            Assert.Equal(Res("TaxCategoryString") + "1", vat1.Name);
            // The names are sorted first, so the order in which the defaults list their settings
            // does not matter.
            Assert.Equal(new[] { "EnableDeliveryPrepayment", "NoPrintReceiptTemplate", "WaitingForTheDocumentHandler" }, settings.Settings.Select(s => s.Name).OrderBy(n => n));
            Assert.Equal(42m, settings.Font0Width.Value);

            var id = Guid.NewGuid();
            var register = f.Factory.Create(id, settings);
            Assert.Equal(id, register.DeviceId);
            Assert.Same(register, TalnotixFactory.Register);
            // Create stores the new register in TalnotixFactory.Register, and it rejects null
            // settings.
            Assert.Throws<ArgumentNullException>(() => f.Factory.Create(Guid.NewGuid(), null));
        }

        [Fact]
        public void B3_RegisterStartsResettingAnOpenReceiptAndReportsItsInfo()
        {
            var defaults = (CashRegisterSettings)f.Factory.DefaultDeviceSettings;
            // Reuses the default Settings list but sets the font width to 48, so that the driver
            // parameters show the value from the settings rather than the default of 42.
            CashRegisterSettings Till(string name, bool autorun) => new CashRegisterSettings { FriendlyName = name, Autorun = autorun, Settings = defaults.Settings, Font0Width = new DeviceNumberSetting { Value = 48 } };
            var register = f.Factory.Create(Guid.NewGuid(), Till("Till 2", false));
            Assert.Equal(State.Stopped, register.GetDeviceInfo().State);

            // A receipt is opened on the printer before Start, so Start must cancel it, and the
            // journal then shows the cancellation.
            ExternalCommandLauncher.BeginFiscalReceipt(); // a receipt left open on the printer
            Assert.Contains("*** DOCUMENT CANCELLED ***", f.Printed(register.Start));
            Assert.Equal(State.Started, register.GetDeviceInfo().State);

            var status = register.GetCashRegisterStatus(new GetCashRegisterStatusTask());
            Assert.Equal("OK", status.StatusBarInfo);
            // The expected value depends on the printer's state left by earlier tests: 1 when it
            // reports IDLE, otherwise 0.
            Assert.Equal(ExternalCommandLauncher.GetFiscalInfo(EInfoType.State) == "IDLE" ? 1 : 0, status.SessionStatus);
            var parameters = register.GetCashRegisterDriverParameters();
            Assert.Equal(48, parameters.Font0Width);
            Assert.True(parameters.IsBillTaskSupported && parameters.IsCustomDuplicateCheckSupported);
            Assert.Equal(new[] { "PrintLastReceipt", "PrintPeriodicReport" }, register.GetQueryInfo().SupportedCommands.Select(c => c.Code));

            // With Autorun set, Setup leaves the register started under the new name.
            register.Setup(Till("Till 3", true)); // autorun: stopped, set up and started again
            Assert.Equal("Till 3", register.DeviceName);
            Assert.Equal(State.Started, register.GetDeviceInfo().State);
            register.CustomerDisplayText(new CustomerDisplayTextTask());
            register.Stop();
            Assert.Equal(State.Stopped, register.GetDeviceInfo().State);
            register.RemoveDevice();
            Assert.Contains(PluginContext.Log.Entries, e => e.Contains("Till 3") && e.Contains("was removed"));
        }

        [Fact]
        public void B4_XReportThenZReportClosesTheDay()
        {
            // Opens the session and records its number and cash, then makes a 5.00 cash sale so
            // that the Z report closes a day with turnover.
            var before = Register.DoOpenSession(new OpenSessionTask(), null, null);
            var water = f.Product("Water");
            Do(Cheque(f.Order(5m, water), 5m, Sale(water, 1, 5m, "0")));

            Assert.Matches(@"X REPORT\n(.*\n)*TURNOVER +\d", f.Printed(() => Register.DoXReport(new XReportTask(), null, null)));
            CashRegisterResult z = null;
            var printed = f.Printed(() => z = Register.DoZReport(null, new ZReportTask(), null, null));

            // Closing the day raises the session number by one and brings the income to 0. Cash
            // stays in the drawer, so the cash total is the earlier reading plus the 5.00 sale.
            Assert.Equal(before.Session + 1, z.Session);
            Assert.Contains($"Z REPORT No {z.Session}", printed);
            Assert.Equal(0m, z.TotalIncomeSum);
            Assert.Equal(before.CashSum + 5m, z.CashSum); // the drawer keeps its cash
            Assert.Equal(0, Register.GetCashRegisterStatus(new GetCashRegisterStatusTask()).SessionStatus);
            // After the Z report, the register data reports the Z report's number as the last
            // document.
            Assert.Equal(z.DocumentNumber, Register.GetCashRegisterData().DocumentNumber);
        }

        [Fact]
        public void B5_PayInAndPayOutMoveTheDrawerAndOpenDrawerIsJournalled()
        {
            var before = Register.GetCashRegisterData();
            var payIn = f.Printed(() => Register.DoPayIn(new PayInTask { Sum = 50m }, null, null));
            var after = Register.DoPayOut(new PayOutTask { Sum = 20m }, null, null);

            Assert.Matches(@"CASH IN\nSUM +50\.00", payIn);
            // 50 in minus 20 out moves the drawer by +30. Income is unchanged because neither
            // movement is a sale.
            Assert.Equal(before.CashSum + 30m, after.CashSum);
            Assert.Equal(before.TotalIncomeSum, after.TotalIncomeSum);
            Assert.Contains("<cash drawer opened>", f.Printed(() => Register.OpenDrawer(null, null)));
        }

        [Fact]
        public void B6_SaleWithItemDiscountPaidByCardAndCash()
        {
            var pizza = f.Product("Pizza");
            var soup = f.Product("Soup", f.TaxCategory10);
            var order = f.Order(23m, pizza, soup);
            // The 2.00 discount is tied only to the first order item, the pizza, through
            // DiscountSumByOrderItemId.
            order.AppliedDiscounts = new List<DiscountItem> { new DiscountItem { Discount = new Discount { DiscountType = new DiscountType { Name = "Happy hour" } }, DiscountSum = 2m, DiscountSumByOrderItemId = new Dictionary<Guid, decimal> { { order.Items[0].Id, 2m } } } };
            order.Payments = new List<IPaymentItem> { new PaymentItem { Sum = 10m, AdditionalData = new CardPaymentItemAdditionalData { CustomData = "Card ****1234\nAuth 777" } } };
            // Pizza is 2 × 10 = 20 less the 2 discount, which gives 18; with the 5.00 soup the
            // total is 23. The card pays 10 of it and cash pays 13.
            var task = Cheque(order, 13m, Sale(pizza, 2, 10m, "1", 2m), Sale(soup, 1, 5m));
            task.CardPayments.Add(new ChequeCardPayment { Sum = 10m, PaymentRegisterId = "rCredit1" });
            task.TableNumber = 4;
            task.TableNumberLocalized = "Table 4";
            var before = Register.GetCashRegisterData();

            CashRegisterResult result = null;
            var printed = f.Printed(() => result = Do(task));

            // The drawer grows only by the cash part (13), while income grows by the whole total
            // (23).
            Assert.Equal(before.CashSum + 13m, result.CashSum);
            Assert.Equal(before.TotalIncomeSum + 23m, result.TotalIncomeSum);
            // The card data from the payment's CustomData is printed above the total, one line per
            // line of the string.
            Assert.Matches(@"Table 4\nPizza\n  2\.000 pcs x 10\.00  V1 +20\.00\n  DISCOUNT +-2\.00\nHappy hour\nSoup\n  1\.000 pcs x 5\.00  V2 +5\.00\n-{40}\nCard \*{4}1234\nAuth 777\nTOTAL +23\.00\n", printed);
            Assert.Matches($@"CASH +13\.00\nCREDIT 1 +10\.00\nFISCAL RECEIPT No {result.DocumentNumber}\n", printed);
            // The fiscal number is kept as the operation custom data "DocNum_" plus the order id,
            // which is where a later refund finds it.
            Assert.Equal(result.DocumentNumber, PluginContext.Operations.TryGetCustomData("DocNum_" + order.Id));
        }

        [Fact]
        public void B7_PartialRefundQuotesTheStoredDocumentNumber()
        {
            var cola = f.Product("Cola");
            var order = f.Order(6m, cola);
            var sold = Do(Cheque(order, 6m, Sale(cola, 2, 3m, "1")));
            // The host's refund is a new order; the processor learns the sold order from the cheque extensions.
            var refund = new ChequeTask { OrderId = Guid.NewGuid(), OrderNumber = 8, IsRefund = true, ResultSum = 3m, Sales = { Sale(cola, 1, 3m, "1") }, CashPayments = { new ChequeCashPayment { Sum = 3m } } };
            // Sets the past order id before DoCheque so the refund can quote the sold receipt's
            // number.
            new TalnotixChequeTaskProcessor().BeforeDoChequeAction(refund, null, new CashRegisterChequeExtensions { PastOrderId = order.Id }, null);

            CashRegisterResult result = null;
            var printed = f.Printed(() => result = Do(refund));

            Assert.Matches($@"RETURN\nECR BZ-00017342  receipt No {sold.DocumentNumber}\nOrder No 8\nCola\n", printed);
            Assert.Contains($"RETURN RECEIPT No {result.DocumentNumber}", printed);
            Assert.Equal(sold.CashSum - 3m, result.CashSum);
            Assert.Equal(sold.TotalIncomeSum - 3m, result.TotalIncomeSum);
            // The past order id is back to empty after the refund, so it cannot attach to the next
            // refund.
            Assert.Equal(Guid.Empty, PartialRefundHelper.PastOrderId);
        }

        [Fact]
        public void RefundWithoutStoredNumberTakesTheCashiersNumberOnlyWhenTheReturnFits()
        {
            var juice = f.Product("Juice");
            // Both past orders have number 31, today's date and one juice each.
            PluginContext.Operations.PastOrders.Add(new PastOrder { Number = 31, CloseTime = DateTime.Today, Items = { new PastOrderItem { Product = juice, Amount = 1 } } });
            // Another order of that number and day: the return fits the chosen one alone.
            PluginContext.Operations.PastOrders.Add(new PastOrder { Number = 31, CloseTime = DateTime.Today, Items = { new PastOrderItem { Product = juice, Amount = 1 } } });
            // These refunds carry no past order id, so the plug-in has no stored number and asks
            // the Cashier for one. Refund(2) returns 2 juices for 4.00, which is more than the
            // single juice of the chosen order.
            ChequeTask Refund(int amount) => new ChequeTask { OrderId = Guid.NewGuid(), IsRefund = true, ResultSum = 2m * amount, Sales = { Sale(juice, amount, 2m, "1") }, CashPayments = { new ChequeCashPayment { Sum = 2m * amount } } };
            Do(Cheque(f.Order(2m, juice), 2m, Sale(juice, 1, 2m, "1")));

            PaymentActionCancelledException refused = null;
            // An over-large return is refused with the ExceedsAllowedAmount message before
            // anything is printed.
            Assert.Equal("", f.Printed(() => refused = Assert.Throws<PaymentActionCancelledException>(() => Do(Refund(2), new Cashier(31)))));
            Assert.Contains(Resource.ExceedsAllowedAmount, refused.Message);
            // A cancelled number dialog also throws, and nothing is printed.
            Assert.Equal("", f.Printed(() => Assert.Throws<PaymentActionCancelledException>(() => Do(Refund(1), new Cashier(null)))));

            // A one-juice return fits, so the number the cashier typed is printed as the receipt
            // number.
            Assert.Contains("receipt No 31\n", f.Printed(() => Do(Refund(1), new Cashier(31))));
        }

        [Fact]
        public void B8_PreBillStoresItsNumberAndTheSaleLinksIt()
        {
            var steak = f.Product("Steak");
            var order = f.Order(15m, steak);
            CashRegisterResult billed = null;
            var preBill = f.Printed(() => billed = Register.DoBillCheque(new BillTask { OrderId = order.Id, ResultSum = 15m, Sales = { Sale(steak, 1, 15m, "1") } }, null));

            Assert.Matches($@"Steak\n.*\nTOTAL +15\.00\n\*\*\* NOT A FISCAL DOCUMENT \*\*\*\nPRE-RECEIPT No {billed.DocumentNumber}\n", preBill);
            // The local Storage keeps, per order, a JSON map from each pre-receipt number to its
            // sum, here {"n":15.0}.
            Assert.Equal($"{{\"{billed.DocumentNumber}\":15.0}}", new Storage().TryGetCheque(order.Id).BillList);

            var sale = f.Printed(() => Do(Cheque(order, 15m, Sale(steak, 1, 15m, "1"))));
            // The sale of the same order lists the earlier pre-receipt with its sum before the
            // total.
            Assert.Matches($@"PRE-RECEIPT No {billed.DocumentNumber} +15\.00\nTOTAL +15\.00\n(.*\n)*FISCAL RECEIPT No", sale);

            // Guests: one named, one not; each sale is printed once, under its guest.
            var wine = f.Product("Wine");
            var guests = new BillTask { OrderId = f.Order(19m, steak, wine).Id, ResultSum = 19m, Sales = { Sale(steak, 1, 15m, "1"), Sale(wine, 1, 4m, "1") } };
            guests.Sales[1].GuestName = "Ann";
            var forGuests = f.Printed(() => Register.DoBillCheque(guests, null));
            // Splitting on a word gives one more piece than it occurs, so Length - 1 counts it: a
            // single "Steak" gives 2 pieces and so 1.
            Assert.Equal((1, 1), (forGuests.Split(new[] { "Steak" }, StringSplitOptions.None).Length - 1, forGuests.Split(new[] { "Wine" }, StringSplitOptions.None).Length - 1));
        }

        [Fact]
        public void ZeroSumOrRefundPreBillPrintsNothing()
        {
            var order = f.Order(0m);
            // A pre-bill with a zero sum prints nothing, and neither does a refund pre-bill with a
            // non-zero sum.
            Assert.Equal("", f.Printed(() => Register.DoBillCheque(new BillTask { OrderId = order.Id, ResultSum = 0m }, null)));
            Assert.Equal("", f.Printed(() => Register.DoBillCheque(new BillTask { OrderId = order.Id, ResultSum = 5m, IsRefund = true }, null)));
        }

        [Fact]
        public void B9_PrepaymentAndTareReturnArePrintedAsNonFiscalDocuments()
        {
            var advance = f.Product("Banquet advance");
            // Deposit type plus a prepayment id makes a non-fiscal receipt for funds received. The
            // 30.00 still enters the drawer.
            var prepayment = Cheque(f.Order(30m, advance), 30m, Sale(advance, 1, 30m, type: ChequeTransferType.Deposit));
            prepayment.PrepaymentIds.Add(Guid.NewGuid());
            var before = Register.GetCashRegisterData();
            CashRegisterResult paid = null;
            Assert.Matches(@"NON-FISCAL RECEIPT\nFUNDS RECEIVED \(CASH\)\nBanquet advance\n", f.Printed(() => paid = Do(prepayment)));
            Assert.Equal(before.CashSum + 30m, paid.CashSum);

            // On the pay screen, a prepayment whose id list is null is printed as one with ids.
            var noIds = Cheque(f.Order(10m, advance), 10m, Sale(advance, 1, 10m, type: ChequeTransferType.Deposit));
            noIds.PrepaymentIds = null;
            // Makes the current screen the pay screen for this one cheque. The finally block
            // clears it so that later tests are not on it.
            CurrentScreenInfo.OnScreenChanged(new PayScreen());
            try
            {
                paid = Do(noIds);
            }
            finally
            {
                CurrentScreenInfo.OnScreenChanged(null);
            }
            // The 10.00 prepayment without ids is counted like the first one: 30 + 10 gives 40
            // over the earlier reading.
            Assert.Equal(before.CashSum + 40m, paid.CashSum);

            var bottle = f.Product("Bottle");
            var tareOrder = f.Order(-1m, bottle);
            CashRegisterResult returned = null;
            // Two bottles at -0.5 give -1.00 in all. The journal shows the price as 0.50 with a
            // negative line total, and the drawer drops by 1.
            Assert.Matches(@"TARE Bottle\n  2\.000 x 0\.50 +-1\.00\n", f.Printed(() => returned = Do(Cheque(tareOrder, -1m, Sale(bottle, 2, -0.5m)))));
            Assert.Equal(paid.CashSum - 1m, returned.CashSum);
            Assert.Equal(returned.DocumentNumber, PluginContext.Operations.TryGetCustomData("DocNum_" + tareOrder.Id));
        }

        [Fact]
        public void B10_TextDocumentIsPrintedAsANonFiscalReceipt()
        {
            // Font tags f0 and f1 and a pagecut in the markup, printed inside one non-fiscal
            // receipt.
            var document = new Document { Markup = XElement.Parse("<doc><f0>Kitchen order 12</f0><f1>2 x Soup</f1><pagecut/></doc>") };
            var printed = f.Printed(() => Register.PrintText(new PrintTextTask { Document = document }, null, null));
            Assert.Matches(@"NON-FISCAL RECEIPT\n(.*\n)*.*Kitchen order 12\n.*2 x Soup\n(.*\n)*NON-FISCAL RECEIPT No \d+\n", printed);

            var barcode = new Document { Markup = XElement.Parse("<barcode data=\"4006381333931\">Scan me</barcode>") };
            Assert.Contains("[BARCODE 7] 4006381333931\n", f.Printed(() => Register.PrintText(new PrintTextTask { Document = barcode }, null, null)));
        }

        [Fact]
        public void B12_FormattingHookPutsHeaderAndFooterOnThePreBill()
        {
            var document = new Document { Markup = XElement.Parse("<doc><section><line>Unnamed</line></section><section name=\"Header\"><line>Welcome to Dravo</line></section><section name=\"Footer\"><line name=\"qr\">https://dravo.example/r/1</line></section></doc>") };
            var fish = f.Product("Fish");
            var order = f.Order(9m, fish);
            // A register that waits for the hook before its pre-bill: the hook releases it.
            var defaults = (CashRegisterSettings)f.Factory.DefaultDeviceSettings;
            // A separate register whose WaitingForTheDocumentHandler is true, with its other
            // settings taken from the defaults.
            var waiting = f.Factory.Create(Guid.NewGuid(), new CashRegisterSettings { Settings = defaults.Settings.Select(s => s.Name == "WaitingForTheDocumentHandler" ? new DeviceBooleanSetting { Name = s.Name, Value = true } : s).ToList() });
            // Runs on another task because this refund pre-bill does not return until the
            // formatting hook runs.
            var waitingBill = System.Threading.Tasks.Task.Run(() => waiting.DoBillCheque(new BillTask { OrderId = order.Id, ResultSum = 9m, IsRefund = true }, null));
            // The one-second pause gives the background call time to start before the hook is
            // invoked.
            System.Threading.Thread.Sleep(1000);
            try
            {
                // The hook hands back the same Document instance it received.
                Assert.Same(document, BeforeFormatDocumentHelpers.BeforeFormatDocumentHandler((Guid.NewGuid(), document)));
                // Once the hook has run, the waiting pre-bill must finish within two seconds.
                Assert.True(waitingBill.Wait(2000));
                var printed = f.Printed(() => Register.DoBillCheque(new BillTask { OrderId = order.Id, ResultSum = 9m, Sales = { Sale(fish, 1, 9m, "1") } }, null));
                // Only the Header and Footer sections reach the pre-bill, and the unnamed one does
                // not. The footer line named qr is printed as a barcode.
                Assert.Matches(@"Welcome to Dravo\nFish\n.*\n\[BARCODE 7\] https://dravo\.example/r/1\nTOTAL", printed);
            }
            finally
            {
                // Runs the hook with an empty document and an empty id, so that later pre-bills do
                // not carry this header and footer.
                BeforeFormatDocumentHelpers.BeforeFormatDocumentHandler((Guid.Empty, new Document()));
            }
        }

        [Fact]
        public void NoPrintTemplateEmptiesTheDocumentAndPrintTextSkipsIt()
        {
            var defaults = (CashRegisterSettings)f.Factory.DefaultDeviceSettings;
            // Creating this register with NoPrintReceiptTemplate set to Marked is what changes how
            // the hook treats documents; the register itself is not kept.
            f.Factory.Create(Guid.NewGuid(), new CashRegisterSettings { Settings = defaults.Settings.Select(s => s.Name == "NoPrintReceiptTemplate" ? new DeviceStringSetting { Name = s.Name, Value = "Marked" } : s).ToList() });
            var document = new Document { Markup = XElement.Parse("<doc><section name=\"marked\"><line>Marked goods</line></section></doc>") };
            BeforeFormatDocumentHelpers.BeforeFormatDocumentHandler((Guid.NewGuid(), document));

            // The section named "marked" matches the template Marked despite the different case,
            // and the document's elements are replaced by the text "<nodoc><nodoc/>".
            Assert.Empty(document.Markup.Elements());
            Assert.Equal("<nodoc><nodoc/>", document.Markup.Value);
            // PrintText prints nothing for a document emptied this way.
            Assert.Equal("", f.Printed(() => Register.PrintText(new PrintTextTask { Document = document }, null, null)));

            var plain = new Document { Markup = XElement.Parse("<doc><section name=\"NoPrint\"><line>Plain goods</line></section></doc>") };
            BeforeFormatDocumentHelpers.BeforeFormatDocumentHandler((Guid.NewGuid(), plain));
            // A section named NoPrint does not match the Marked template, so its line is printed.
            Assert.Contains("Plain goods", f.Printed(() => Register.PrintText(new PrintTextTask { Document = plain }, null, null)));
        }

        [Fact]
        public void B13_FullyPrepaidBillIsCancelledBeforeTheCheque()
        {
            var order = new Order { Status = OrderStatus.Bill, WasPrepaid = true, FullSum = 40m, ResultSum = 40m, Payments = new List<IPaymentItem> { new PaymentItem { Sum = 40m, IsPrepay = true, Status = PaymentStatus.Processed } } };
            // A bill whose processed prepayment (40) equals its total (40) is stopped before the
            // cheque, with the PrepaymentAmountEqualsTotalMessage text.
            var ex = Assert.Throws<OperationCanceledException>(() => TalnotixBeforeDoCheque.OnBeforeDoCheque((order, order.Payments, PluginContext.Operations, null)));
            Assert.Equal(Resource.PrepaymentAmountEqualsTotalMessage, ex.Message);

            order.Payments = new List<IPaymentItem> { new PaymentItem { Sum = 25m, IsPrepay = true } }; // partly prepaid: the cheque goes on
            // A 25.00 prepayment against the 40.00 total passes without an exception.
            TalnotixBeforeDoCheque.OnBeforeDoCheque((order, order.Payments, PluginContext.Operations, null));
        }

        [Fact]
        public void RetriedChequeAlreadyCountedIsNotPrintedTwice()
        {
            var tea = f.Product("Green tea");
            var task = Cheque(f.Order(4m, tea), 4m, Sale(tea, 1, 4m, "0"));
            var context = new OperationDataContext();
            var first = Register.DoCheque(task, null, context, PluginContext.Operations);

            CashRegisterResult retry = null;
            // The same task with the same context prints nothing on the second call. It returns
            // the first call's income and document number.
            Assert.Equal("", f.Printed(() => retry = Register.DoCheque(task, null, context, PluginContext.Operations)));
            Assert.Equal(first.TotalIncomeSum, retry.TotalIncomeSum);
            Assert.Equal(first.DocumentNumber, retry.DocumentNumber);
        }

        [Fact]
        public void DriverErrorCodeReachesTheCallerAndTheReceiptIsCancelled()
        {
            var tea = f.Product("Black tea");
            var before = Register.GetCashRegisterData();
            DeviceException ex = null;
            // Tax id "9" lies outside the six tax items 0 to 5. The driver answers with error 25,
            // and the cheque fails with that code's message.
            var printed = f.Printed(() => ex = Assert.Throws<DeviceException>(() => Do(Cheque(f.Order(3m, tea), 3m, Sale(tea, 1, 3m, "9")))));

            Assert.Equal(BrideZoErrorCodes.GetMessage(25), ex.Message);
            // The failed receipt is cancelled on the printer, and the income is left as it was.
            Assert.Contains("*** DOCUMENT CANCELLED ***", printed);
            Assert.Equal(before.TotalIncomeSum, Register.GetCashRegisterData().TotalIncomeSum);
            // Any other failure of a command reaches the caller as well.
            Assert.Throws<InvalidOperationException>(() => ExternalCommandLauncher.RunCommand(() => throw new InvalidOperationException("driver fault")));
        }

        [Fact]
        public void PayInWhileAReceiptIsOpenFailsWithDeviceMustBeIdle()
        {
            ExternalCommandLauncher.BeginFiscalReceipt();
            try
            {
                // A pay-in while a fiscal receipt is open is refused with the DeviceMustBeIDLE
                // text. The finally block resets the printer for the following tests.
                var ex = Assert.Throws<DeviceException>(() => Register.DoPayIn(new PayInTask { Sum = 5m }, null, null));
                Assert.Equal(Res("DeviceMustBeIDLE"), ex.Message);
            }
            finally
            {
                ExternalCommandLauncher.ResetFiscal();
            }
        }

        [Fact]
        public void CallBeforeStartFailsWithDeviceNotStarted()
        {
            var register = f.Factory.Create(Guid.NewGuid(), (CashRegisterSettings)f.Factory.DefaultDeviceSettings);
            // A register from Create stays stopped until Start, so the X report throws
            // DeviceNotStartedException.
            var ex = Assert.Throws<DeviceNotStartedException>(() => register.DoXReport(new XReportTask(), null, null));
            Assert.Equal(Res("DeviceNotStartedString"), ex.Message);
        }
    }
}
