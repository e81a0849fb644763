// Stand-in for the POS host: the in-memory entities behind the SDK interfaces (terminal, users, products,
// orders and their snapshots, screens). Written from the plug-in's callers only.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace FrontHostStandIn
{
    internal sealed class Terminal : ITerminal
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    internal sealed class TerminalSettings : ITerminalSettings
    {
        public bool IsMainTerminal { get; set; }
    }

    internal sealed class Restaurant : IRestaurant
    {
        public string CompanyName { get; set; }
    }

    internal sealed class TerminalsGroup : ITerminalsGroup
    {
        public string Name { get; set; }
    }

    internal sealed class CashRegister : ICashRegister, ICashRegisterInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        internal int LastDocumentNumber;
        internal decimal CashSum;
    }

    internal sealed class PointOfSale : IPointOfSale
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public ICashRegister CashRegister { get; set; }
    }

    internal sealed class CafeSession : ICafeSession
    {
        public int Number { get; set; }
        public DateTime OpenTime { get; set; }
        public DateTime? CloseTime { get; set; }
    }

    internal sealed class User : IUser
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Card { get; set; }
        public string CellPhone { get; set; }
        public string Code { get; set; }
        public bool IsSessionOpen { get; set; }
        internal string Pin;
    }

    internal sealed class Credentials : ICredentials
    {
        public Credentials(User user) => User = user;
        public User User { get; }
    }

    internal sealed class MeasuringUnit : IMeasuringUnit
    {
        public string Name { get; set; }
    }

    internal sealed class ProductSize : IProductSize
    {
        public string Name { get; set; }
    }

    internal sealed class ProductScale : IProductScale
    {
        public List<ProductSize> Sizes { get; set; } = new List<ProductSize>();
    }

    internal sealed class Product : IProduct
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public IMeasuringUnit MeasuringUnit { get; set; }
        public IProductScale Scale { get; set; }
        public bool ImmediateCookingStart { get; set; }
        internal string Code;
        internal int PointOfSale;
    }

    internal sealed class Reserve : IReserve
    {
        public int GuestsCount { get; set; }
    }

    internal sealed class Guest : IOrderGuestItem
    {
        public string Name { get; set; }
    }

    internal sealed class PaymentItem : IPaymentItem
    {
        public string Type { get; set; }
        public decimal Sum { get; set; }
    }

    internal sealed class NavigatingContext : INavigatingToPaymentScreenOperationContext
    {
    }

    internal sealed class PrinterRef : IPrinterRef, IReceiptPrinter
    {
        public string Name { get; set; }
    }

    /// <summary>The register's answer: the plug-in reads these three properties by reflection.</summary>
    internal sealed class RegisterPostResult : PostResult
    {
        public int DocumentNumber { get; set; }
        public decimal CashSum { get; set; }
        public int Session { get; set; }
    }

    // Screens the host shows.
    internal sealed class OrderEditScreen : IOrderEditScreen
    {
        public IOrder Order { get; set; }
    }

    internal sealed class DeliveryOrderEditScreen : IDeliveryOrderEditScreen
    {
        public IDeliveryOrder Order { get; set; }
    }

    internal sealed class ClosedOrderScreen : IClosedOrderScreen
    {
        public IOrder Order { get; set; }
    }

    /// <summary>A screen of the host that is no order screen (order list, payment).</summary>
    internal sealed class OtherScreen : IScreen
    {
        public OtherScreen(string name, Guid orderId)
        {
            Name = name;
            OrderId = orderId;
        }

        public string Name { get; }
        internal Guid OrderId { get; }
        public override string ToString() => Name;
    }

    /// <summary>The host's own, changing state of an order line.</summary>
    internal sealed class ItemState
    {
        public Guid Id;
        public Product Product;
        public decimal Amount;
        public decimal Price;
        public ProductSize Size;
        public bool Deleted;
        public OrderItemStatus Status = OrderItemStatus.Added;

        public ItemState Clone() => (ItemState)MemberwiseClone();
    }

    /// <summary>The host's own, changing state of an order.</summary>
    internal sealed class OrderState
    {
        public Guid Id;
        public int Number;
        public bool IsDelivery;
        public OrderStatus Status = OrderStatus.New;
        public List<ItemState> Items = new List<ItemState>();
        public List<Guest> Guests = new List<Guest>();
        public List<int> FiscalChequeNumbers = new List<int>();
        public User Waiter;
        public Guid? StornedOrderId;
        public int Revision;
        public Dictionary<string, ExternalDataItem> ExternalData = new Dictionary<string, ExternalDataItem>();

        public decimal ResultSum => Items.Where(x => !x.Deleted).Sum(x => x.Price * x.Amount);

        public OrderState Clone()
        {
            var clone = (OrderState)MemberwiseClone();
            clone.Items = Items.Select(x => x.Clone()).ToList();
            clone.Guests = Guests.ToList();
            clone.FiscalChequeNumbers = FiscalChequeNumbers.ToList();
            clone.ExternalData = new Dictionary<string, ExternalDataItem>(ExternalData);
            return clone;
        }

        /// <summary>A fresh, unchanging copy as the plug-in sees it.</summary>
        public OrderSnapshot Snapshot() => IsDelivery ? new DeliveryOrderSnapshot(this) : new OrderSnapshot(this);
    }

    internal class OrderSnapshot : IOrder
    {
        public OrderSnapshot(OrderState state)
        {
            Id = state.Id;
            Number = state.Number;
            Status = state.Status;
            Items = state.Items.Select(x => (IOrderRootItem)new ItemSnapshot(x)).ToList().AsReadOnly();
            Guests = state.Guests.Cast<IOrderGuestItem>().ToList().AsReadOnly();
            FiscalChequeNumbers = state.FiscalChequeNumbers.ToList().AsReadOnly();
            Waiter = state.Waiter;
            ResultSum = state.ResultSum;
            // FullSum is copied from ResultSum because this stub has no discounts or surcharges;
            // in the real host the two sums differ once any are applied.
            FullSum = state.ResultSum;
            StornedOrderId = state.StornedOrderId;
            EstimatedGuestsCount = state.Guests.Count;
            Revision = state.Revision;
        }

        public Guid Id { get; }
        public int Number { get; }
        public OrderStatus Status { get; }
        public IReadOnlyList<IOrderRootItem> Items { get; }
        public IReadOnlyList<IOrderGuestItem> Guests { get; }
        public IReadOnlyList<int> FiscalChequeNumbers { get; }
        public IUser Waiter { get; }
        /// <summary>
        /// IsBanquetOrder, ReserveId and OrderType are fixed here (false, null, null) whatever the
        /// order holds, unlike the real host, which reports them from the order itself.
        /// </summary>
        public bool IsBanquetOrder => false;
        public decimal ResultSum { get; }
        public decimal FullSum { get; }
        public Guid? StornedOrderId { get; }
        public int EstimatedGuestsCount { get; }
        public Guid? ReserveId => null;
        public int Revision { get; }
        public object OrderType => null;
    }

    internal sealed class DeliveryOrderSnapshot : OrderSnapshot, IDeliveryOrder
    {
        public DeliveryOrderSnapshot(OrderState state) : base(state)
        {
        }
    }

    internal sealed class ItemSnapshot : IOrderProductItem, IOrderCookingItemStub
    {
        public ItemSnapshot(ItemState state)
        {
            Id = state.Id;
            Deleted = state.Deleted;
            Product = state.Product;
            Amount = state.Amount;
            Size = state.Size;
            Price = state.Price;
            ResultSum = state.Price * state.Amount;
            Cost = ResultSum;
            Status = state.Status;
        }

        public Guid Id { get; }
        public bool Deleted { get; }
        public IProduct Product { get; }
        public decimal Amount { get; }
        public IProductSize Size { get; }
        public decimal Price { get; }
        public decimal ResultSum { get; }
        public decimal Cost { get; }
        public OrderItemStatus Status { get; }
    }

    internal sealed class Unsubscriber : IDisposable
    {
        private Action _dispose;

        public Unsubscriber(Action dispose) => _dispose = dispose;

        public void Dispose() => System.Threading.Interlocked.Exchange(ref _dispose, null)?.Invoke();
    }
}
