// Stand-in for the host program's plug-in API (Resto.Front.Api): the plug-in's entry point into the
// host, on in-memory state that a test or an example sets up. The host's licence check always refuses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Runtime.CompilerServices;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable { }

    /// <summary>The host's services as the plug-in sees them; one instance of each per process.</summary>
    public static class PluginContext
    {
        public static HostOperations Operations { get; } = new HostOperations();
        public static HostNotifications Notifications { get; } = new HostNotifications();
        public static HostLog Log { get; } = new HostLog();
        public static HostIntegration Integration { get; } = new HostIntegration();

        /// <summary>True once the plug-in has asked the host to unload it.</summary>
        public static bool ShutdownRequested { get; set; }

        public static void Shutdown()
        {
            Log.Info("Host: plug-in asked for shutdown");
            ShutdownRequested = true;
        }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
        void InfoFormat(string format, params object[] args);
        void WarnFormat(string format, params object[] args);
    }

    /// <summary>The host's plug-in log: entries are kept in memory ("LEVEL message").</summary>
    public sealed class HostLog : ILog
    {
        private readonly List<string> entries = new List<string>();

        public IReadOnlyList<string> Entries { get { lock (entries) return entries.ToList(); } }

        public void Clear() { lock (entries) entries.Clear(); }

        private void Write(string level, string message) { lock (entries) entries.Add(level + " " + message); }

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + " " + exception);
        // The host formats with the current culture; a format without placeholders keeps its args unused.
        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));
        public void WarnFormat(string format, params object[] args) => Warn(string.Format(format, args));
    }

    public sealed class HostIntegration
    {
        public string DataStorageDirectoryPath { get; set; } = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData");

        public string GetDataStorageDirectoryPath() => DataStorageDirectoryPath;
    }

    /// <summary>Events the host raises; a test raises them with OnNext (an observer's exception reaches the caller).</summary>
    public sealed class HostNotifications
    {
        public Subject<Tuple<CultureInfo, CultureInfo>> CurrentCultureChanged { get; } = new Subject<Tuple<CultureInfo, CultureInfo>>();
        public Subject<IScreen> ScreenChanged { get; } = new Subject<IScreen>();
        public Subject<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)> BeforeDoCheque { get; } =
            new Subject<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)>();
        public PosResolving BillChequePosResolving { get; } = new PosResolving();
    }

    /// <summary>The host asks subscribers which point of sale prints an order's bill; the first answer wins.</summary>
    public sealed class PosResolving
    {
        private readonly List<Func<IOrder, IPointOfSale>> resolvers = new List<Func<IOrder, IPointOfSale>>();

        public IDisposable Subscribe(Func<IOrder, IPointOfSale> resolver)
        {
            resolvers.Add(resolver);
            return new Unsubscriber(() => resolvers.Remove(resolver));
        }

        public IPointOfSale Resolve(IOrder order) => resolvers.Select(r => r(order)).FirstOrDefault(pos => pos != null);

        private sealed class Unsubscriber : IDisposable
        {
            private Action action;
            public Unsubscriber(Action action) { this.action = action; }
            public void Dispose() { action?.Invoke(); action = null; }
        }
    }

    public interface IOperationService
    {
        IDisposable RegisterBeforeFormatDocumentHandler(Func<(Guid orderId, Document document), Document> handler);
        IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);
        IHostTerminalSettings GetHostTerminalSettings();
        IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale();
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed);
        IReadOnlyCollection<PastOrder> GetPastOrders(int orderNumber, DateTime closeDate);
        IProduct GetProductById(Guid productId);
        ICashRegisterInfo GetCashRegisterInfoById(Guid cashRegisterId);
        void AddOrUpdateCustomData(string key, string value);
        string TryGetCustomData(string key);
        ICredentials AuthenticateByPin(string pin);
    }

    /// <summary>The host's operations over its in-memory state; every list and setting is public so a test can fill it.</summary>
    public sealed class HostOperations : IOperationService
    {
        public HostTerminalSettings TerminalSettings { get; set; } = new HostTerminalSettings();
        public List<IPointOfSale> PointsOfSale { get; } = new List<IPointOfSale>();
        public List<IOrder> Orders { get; } = new List<IOrder>();
        public List<PastOrder> PastOrders { get; } = new List<PastOrder>();
        public List<IProduct> Products { get; } = new List<IProduct>();
        public List<ICashRegisterInfo> CashRegisters { get; } = new List<ICashRegisterInfo>();
        public Dictionary<string, string> CustomData { get; } = new Dictionary<string, string>();
        /// <summary>PIN → user name of the terminal's users.</summary>
        public Dictionary<string, string> UserPins { get; } = new Dictionary<string, string>();

        // Registration is where the host checks the plug-in's licence module; the stand-in holds no licence.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IDisposable RegisterBeforeFormatDocumentHandler(Func<(Guid orderId, Document document), Document> handler) => CheckLicense(Assembly.GetCallingAssembly());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory) => CheckLicense(Assembly.GetCallingAssembly());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor) => CheckLicense(Assembly.GetCallingAssembly());

        private static IDisposable CheckLicense(Assembly plugin)
        {
            Type[] types;
            try { types = plugin.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); } // e.g. WPF types under Mono
            var moduleId = types
                .Select(t => t.GetCustomAttribute<PluginLicenseModuleIdAttribute>())
                .FirstOrDefault(a => a != null)?.ModuleId;
            throw new LicenseRestrictionException(moduleId == null
                ? $"Plug-in {plugin.GetName().Name} names no licence module."
                : $"No licence for module {moduleId} (plug-in {plugin.GetName().Name}).");
        }

        public IHostTerminalSettings GetHostTerminalSettings() => TerminalSettings;

        public IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale() => PointsOfSale.ToList();

        public IOrder GetOrderById(Guid orderId) =>
            TryGetOrderById(orderId) ?? throw new InvalidOperationException($"Order {orderId} not found.");

        public IOrder TryGetOrderById(Guid orderId) => Orders.FirstOrDefault(o => o.Id == orderId);

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed) =>
            Orders.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && (includeClosed || o.Status != OrderStatus.Closed)).ToList();

        /// <summary>Closed orders with this number closed on this day, by close time.</summary>
        public IReadOnlyCollection<PastOrder> GetPastOrders(int orderNumber, DateTime closeDate) =>
            PastOrders.Where(o => o.Number == orderNumber && o.CloseTime.Date == closeDate.Date).OrderBy(o => o.CloseTime).ToList();

        /// <summary>Null for an unknown product or register.</summary>
        public IProduct GetProductById(Guid productId) => Products.FirstOrDefault(p => p.Id == productId);

        public ICashRegisterInfo GetCashRegisterInfoById(Guid cashRegisterId) => CashRegisters.FirstOrDefault(c => c.Id == cashRegisterId);

        public void AddOrUpdateCustomData(string key, string value) { lock (CustomData) CustomData[key] = value; }

        public string TryGetCustomData(string key) { lock (CustomData) return CustomData.TryGetValue(key, out var value) ? value : null; }

        public ICredentials AuthenticateByPin(string pin) =>
            pin != null && UserPins.TryGetValue(pin, out var name)
                ? new Credentials(name)
                : throw new System.Security.Authentication.AuthenticationException("Unknown PIN.");
    }
}
