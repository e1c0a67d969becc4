using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.DravoRia.Helpers;
using Resto.Front.Api.DravoRia.Properties;
using Resto.Front.Api.TalnotixDriverPlugin.TalnotixCashRegister;
using Resto.Front.Api.TalnotixFiscalDriverPlugin;

namespace DravoRia.Tests
{
    // What the host and the plug-in's start do before a cash register works, past the licence check:
    // the driver stand-in (stubs/bridezo, built by `make -C stubs`) is installed from the folder named by
    // PathToTheMelnoviaFolder, ExternalCommandLauncher.Start loads it, the factory builds its default
    // settings from the printer, and the host creates and starts one register.
    public sealed class DriverFixture : IDisposable
    {
        internal readonly TalnotixFactory Factory;
        internal readonly TalnotixCashRegister Register;
        public readonly Guid DeviceId = Guid.NewGuid();
        public readonly string Journal;
        public readonly Guid TaxCategory10 = Guid.NewGuid();

        public DriverFixture()
        {
            PluginContext.Integration.DataStorageDirectoryPath = Path.Combine(Path.GetTempPath(), "dravoria-" + Guid.NewGuid().ToString("N"));
            var melnovia = FindDriverFolder();
            Settings.Default["PathToTheMelnoviaFolder"] = melnovia;
            var lib = new LibraryPatchPlugin().DerectoryLib;
            Directory.CreateDirectory(lib);
            Journal = Path.Combine(lib, "bridezo-journal.txt");
            File.Delete(Journal);
            File.Delete(Path.Combine(lib, LibraryPatchPlugin.Dllname)); // a fresh till: the update installs the driver
            LibraryUpdaterFromMelnovia.Update();

            ExternalCommandLauncher.Start();
            Factory = TalnotixFactory.Instance;
            Register = (TalnotixCashRegister)Factory.Create(DeviceId, (CashRegisterSettings)Factory.DefaultDeviceSettings);
            PluginContext.Operations.CashRegisters.Add(new CashRegisterInfo
            {
                Id = DeviceId,
                TaxCategoryToFiscalRegisterTaxItems = new List<TaxCategoryToFiscalRegisterTaxItem> { new TaxCategoryToFiscalRegisterTaxItem { TaxCategoryId = TaxCategory10, TaxId = "2" } }
            });
            Register.Start();
            if (Register.GetDeviceInfo().State != State.Started)
                throw new InvalidOperationException("The register did not start: " + string.Join("\n", PluginContext.Log.Entries));
        }

        private static string FindDriverFolder()
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var folder = Path.Combine(dir.FullName, "stubs", "bridezo");
                if (File.Exists(Path.Combine(folder, "bridezo.dll")))
                    return folder;
            }
            throw new InvalidOperationException("stubs/bridezo/bridezo.dll not found: run `make -C stubs` first.");
        }

        /// <summary>What the printer adds to its journal while the action runs.</summary>
        public string Printed(Action action)
        {
            var from = File.Exists(Journal) ? new FileInfo(Journal).Length : 0;
            action();
            var all = File.Exists(Journal) ? File.ReadAllBytes(Journal) : new byte[0];
            return Encoding.UTF8.GetString(all, (int)from, all.Length - (int)from);
        }

        public Product Product(string name, Guid? taxCategory = null)
        {
            var product = new Product { Name = name, MeasuringUnit = new MeasuringUnit { Name = "pcs" }, TaxCategory = taxCategory == null ? null : new TaxCategory { Id = taxCategory.Value } };
            PluginContext.Operations.Products.Add(product);
            return product;
        }

        /// <summary>An open order holding one product line per product, added to the host.</summary>
        public Order Order(decimal sum, params Product[] products)
        {
            var order = new Order { Status = OrderStatus.Bill, FullSum = sum, ResultSum = sum, Items = products.Select(p => (IOrderRootItem)new ProductItem { Product = p }).ToList() };
            PluginContext.Operations.Orders.Add(order);
            return order;
        }

        public static ChequeSale Sale(Product product, decimal amount, decimal price, string taxId = null, decimal? discount = null, ChequeTransferType type = ChequeTransferType.Sale) =>
            new ChequeSale { ProductId = product.Id, Name = product.Name, Amount = amount, Price = price, Sum = amount * price - (discount ?? 0), DiscountSum = discount, TaxId = taxId, TransferType = type };

        public static ChequeTask Cheque(Order order, decimal cash, params ChequeSale[] sales)
        {
            var task = new ChequeTask { OrderId = order.Id, OrderNumber = 7, ResultSum = sales.Sum(s => s.Sum.Value), Sales = sales.ToList() };
            if (cash != 0) task.CashPayments.Add(new ChequeCashPayment { Sum = cash });
            return task;
        }

        public void Dispose() => ExternalCommandLauncher.Dispose();
    }
}
