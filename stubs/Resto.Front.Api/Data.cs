// Stand-in for the POS host's plug-in API (Resto.Front.Api): the data types the Logus plug-in reads, and
// plain classes that the in-memory host fills from its data file.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T> : EventArgs
    {
        public EntityChangedEventArgs(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed }

    public interface INamed
    {
        string Name { get; }
    }

    public interface IOrderType : INamed
    {
    }

    public interface IProduct : INamed
    {
        string Number { get; }
        INamed Category { get; }
    }

    public interface IDiscountType : INamed
    {
        Guid Id { get; }
        bool IsActive { get; }
    }

    public interface IDiscountItem
    {
        IDiscountType DiscountType { get; }
    }

    public interface IOrderItem
    {
        Guid Id { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
    }

    public interface IOrderServiceItem : IOrderItem
    {
        IProduct Service { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        DateTime? BillTime { get; }
        DateTime? CloseTime { get; }
        IUser Waiter { get; }
        IOrderType OrderType { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IDiscountItem> Discounts { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public class Named : IOrderType, IUser
    {
        public string Name { get; set; }
    }

    public class Product : IProduct
    {
        public string Name { get; set; }
        public string Number { get; set; }
        public INamed Category { get; set; }
    }

    public class DiscountType : IDiscountType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
    }

    public class DiscountItem : IDiscountItem
    {
        public IDiscountType DiscountType { get; set; }
    }

    public class ProductItem : IOrderProductItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public decimal Cost { get; set; }
        public decimal ResultSum { get; set; }
    }

    public class ServiceItem : IOrderServiceItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IProduct Service { get; set; }
        public decimal Cost { get; set; }
        public decimal ResultSum { get; set; }
    }

    public class Order : IOrder
    {
        public int Number { get; set; }
        public Guid Id { get; set; } = Guid.NewGuid();
        public OrderStatus Status { get; set; }
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public DateTime? BillTime { get; set; }
        public DateTime? CloseTime { get; set; }
        public IUser Waiter { get; set; }
        public IOrderType OrderType { get; set; }
        public List<IOrderItem> Items { get; set; } = new List<IOrderItem>();
        public List<IDiscountItem> Discounts { get; set; } = new List<IDiscountItem>();
        public List<IPaymentItem> Payments { get; set; } = new List<IPaymentItem>();

        IReadOnlyList<IOrderItem> IOrder.Items => Items;
        IReadOnlyList<IDiscountItem> IOrder.Discounts => Discounts;
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentStatus { Processed, Eaten, Deleted }

    public enum PaymentTypeKind { Unknown, Cash, Card }

    public interface IPaymentType
    {
        string Name { get; }
        PaymentTypeKind Kind { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        IPaymentType Type { get; }
        decimal Sum { get; }
        PaymentStatus Status { get; }
    }

    public class PaymentType : IPaymentType
    {
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public PaymentStatus Status { get; set; }
    }
}

namespace Resto.Front.Api.Data.View
{
    public interface IInputDialogResult
    {
    }

    public class ExtendedInputDialogSettings
    {
        public string TabTitleBarcode { get; set; }
        public string TabTitleNumericString { get; set; }
        public bool EnableBarcode { get; set; }
        public bool EnableCardSlider { get; set; }
        public bool EnableNumericString { get; set; }
    }

    public class StringInputDialogResult : IInputDialogResult
    {
        public string Result { get; set; }
    }

    public class BarcodeInputDialogResult : IInputDialogResult
    {
        public string Barcode { get; set; }
    }

    public class NumberInputDialogResult : IInputDialogResult
    {
        public long Number { get; set; }
    }

    public class CardInputDialogResult : IInputDialogResult
    {
        public string Track2 { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device
{
    public interface ICashRegisterInfo
    {
    }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public class PostResult
    {
    }

    public class BeforeDoCheckActionResult
    {
    }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public class ChequeTask
    {
        public bool IsRefund { get; set; }
        public Guid OrderId { get; set; }
    }

    public class CashRegisterChequeExtensions
    {
    }
}
