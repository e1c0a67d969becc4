// Stand-in for the host program's plug-in API (Resto.Front.Api): its data types (orders, payments,
// products, terminal, screens, users, documents, dialogs), as plain settable classes for tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { ModuleId = moduleId; }
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    [Serializable]
    public class LicenseRestrictionException : Exception { public LicenseRestrictionException(string message) : base(message) { } }

    [Serializable]
    public class PaymentSystemRegistrationException : Exception { public PaymentSystemRegistrationException(string message) : base(message) { } }

    [Serializable]
    public class DeviceException : Exception { public DeviceException(string message) : base(message) { } }

    [Serializable]
    public class DeviceNotStartedException : DeviceException { public DeviceNotStartedException(string message) : base(message) { } }

    [Serializable]
    public class PaymentActionCancelledException : Exception { public PaymentActionCancelledException(string message) : base(message) { } }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        MeasuringUnit MeasuringUnit { get; }
        TaxCategory TaxCategory { get; }
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public MeasuringUnit MeasuringUnit { get; set; }
        public TaxCategory TaxCategory { get; set; }
    }

    public class MeasuringUnit { public string Name { get; set; } }

    public class TaxCategory { public Guid Id { get; set; } = Guid.NewGuid(); }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentStatus { New, Processed, Storned, Deleted }

    public class PaymentType { public string Name { get; set; } }

    /// <summary>Data a payment system attaches to a payment.</summary>
    public class PaymentAdditionalData { }

    public class CardPaymentItemAdditionalData : PaymentAdditionalData
    {
        /// <summary>Lines the payment system wants printed on the cheque, separated by '\n'.</summary>
        public string CustomData { get; set; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }

    public interface ICafeSession { }

    public interface IOrder
    {
        Guid Id { get; }
        OrderStatus Status { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        bool WasPrepaid { get; }
        Guid? ParentOrderId { get; }
        Guid? StornedOrderId { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<DiscountItem> AppliedDiscounts { get; }
    }

    public interface IDeliveryOrder : IOrder { }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public OrderStatus Status { get; set; }
        public decimal FullSum { get; set; }
        public decimal ResultSum { get; set; }
        public bool WasPrepaid { get; set; }
        public Guid? ParentOrderId { get; set; }
        public Guid? StornedOrderId { get; set; }
        public IReadOnlyList<IOrderRootItem> Items { get; set; } = new List<IOrderRootItem>();
        public IReadOnlyList<IPaymentItem> Payments { get; set; } = new List<IPaymentItem>();
        public IReadOnlyList<DiscountItem> AppliedDiscounts { get; set; } = new List<DiscountItem>();
    }

    public class DeliveryOrder : Order, IDeliveryOrder { }

    public interface IOrderRootItem
    {
        Guid Id { get; }
        bool Deleted { get; }
    }

    public interface IOrderModifierItem
    {
        Guid Id { get; }
        IProduct Product { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderServiceItem : IOrderRootItem { }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        CompoundItemComponent PrimaryComponent { get; }
        /// <summary>Null when the item has one component.</summary>
        CompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public class ModifierItem : IOrderModifierItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IProduct Product { get; set; }
    }

    public class ProductItem : IOrderProductItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public IProduct Product { get; set; }
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; set; } = new List<IOrderModifierItem>();
    }

    public class ServiceItem : IOrderServiceItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
    }

    public class CompoundItemComponent
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public IReadOnlyList<IOrderModifierItem> Modifiers { get; set; } = new List<IOrderModifierItem>();
    }

    public class CompoundItem : IOrderCompoundItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public CompoundItemComponent PrimaryComponent { get; set; }
        public CompoundItemComponent SecondaryComponent { get; set; }
        public IReadOnlyList<IOrderModifierItem> CommonModifiers { get; set; } = new List<IOrderModifierItem>();
    }

    public interface IPaymentItem
    {
        PaymentType Type { get; }
        decimal Sum { get; }
        PaymentStatus Status { get; }
        bool IsPrepay { get; }
        bool IsFiscalizedExternally { get; }
        PaymentAdditionalData AdditionalData { get; }
    }

    public class PaymentItem : IPaymentItem
    {
        public PaymentType Type { get; set; } = new PaymentType();
        public decimal Sum { get; set; }
        public PaymentStatus Status { get; set; }
        public bool IsPrepay { get; set; }
        public bool IsFiscalizedExternally { get; set; }
        public PaymentAdditionalData AdditionalData { get; set; }
    }

    /// <summary>A discount applied to an order, with the part of its sum that falls on each order item.</summary>
    public class DiscountItem
    {
        public Discount Discount { get; set; }
        public decimal DiscountSum { get; set; }
        public IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; set; } = new Dictionary<Guid, decimal>();
    }

    public class Discount { public DiscountType DiscountType { get; set; } }

    public class DiscountType { public string Name { get; set; } }

    /// <summary>A closed order of an earlier day, as the host keeps it for refunds.</summary>
    public class PastOrder
    {
        public int Number { get; set; }
        public DateTime CloseTime { get; set; }
        public List<PastOrderItem> Items { get; set; } = new List<PastOrderItem>();
    }

    public class PastOrderItem
    {
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IHostTerminalSettings
    {
        CultureInfo Culture { get; }
        CultureInfo UICulture { get; }
    }

    public class HostTerminalSettings : IHostTerminalSettings
    {
        public CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;
        public CultureInfo UICulture { get; set; } = CultureInfo.CurrentUICulture;
    }

    public interface IPointOfSale
    {
        ICashRegisterInfo CashRegister { get; }
    }

    public class PointOfSale : IPointOfSale
    {
        public ICashRegisterInfo CashRegister { get; set; }
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen { }
    public interface IOrdersByWaiterScreen : IScreen { }
    public interface IOrderPayScreen : IScreen { }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser { }

    public interface ICredentials { }

    public sealed class Credentials : ICredentials
    {
        public Credentials(string userName) { UserName = userName; }
        public string UserName { get; }
    }
}

namespace Resto.Front.Api.Data.Print
{
    /// <summary>A document in the host's markup: a root element holding lines and sections.</summary>
    public class Document
    {
        public XElement Markup { get; set; } = new XElement("doc");
    }
}

namespace Resto.Front.Api.Data.View
{
    public enum InputDialogTypes { Number, String }

    public interface IInputDialogResult { }

    public class NumberInputDialogResult : IInputDialogResult
    {
        public NumberInputDialogResult(int number) { Number = number; }
        public int Number { get; }
    }
}

namespace Resto.Front.Api.UI
{
    using Resto.Front.Api.Data.View;

    /// <summary>The dialogs the host shows for a plug-in; null from a dialog means the user cancelled.</summary>
    public interface IViewManager
    {
        IInputDialogResult ShowInputDialog(string title, InputDialogTypes type);
        DateTime? ShowCalendarPopup(DateTime initialDate, string title, DateTime minDate, DateTime maxDate);
        int ShowChooserPopup(string title, IReadOnlyList<string> items);
    }
}
