// Stand-in for the host SDK: the Resto.Front.Api.Data.* namespaces, written from the plug-in's callers only.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Data.Common
{
    public interface IEntity
    {
        Guid Id { get; }
    }

    public class EntityChangedEventArgs<T>
    {
        internal EntityChangedEventArgs(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }

    public interface ICafeSession
    {
        int Number { get; }
        DateTime OpenTime { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IOrder : IEntity
    {
        int Number { get; }
        OrderStatus Status { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IOrderGuestItem> Guests { get; }
        IReadOnlyList<int> FiscalChequeNumbers { get; }
        IUser Waiter { get; }
        bool IsBanquetOrder { get; }
        decimal ResultSum { get; }
        decimal FullSum { get; }
        Guid? StornedOrderId { get; }
        int EstimatedGuestsCount { get; }
        Guid? ReserveId { get; }
        int Revision { get; }
        object OrderType { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
    }

    public interface IOrderRootItem
    {
        Guid Id { get; }
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        IProductSize Size { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        decimal Cost { get; }
        OrderItemStatus Status { get; }
    }

    public interface IOrderGuestItem
    {
        string Name { get; }
    }

    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public enum OrderItemStatus
    {
        Added
    }

    public class ExternalDataItem
    {
        public ExternalDataItem(string value, bool isPublic)
        {
            Value = value;
            IsPublic = isPublic;
        }

        internal string Value { get; }
        internal bool IsPublic { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        decimal Price { get; }
        IMeasuringUnit MeasuringUnit { get; }
        IProductScale Scale { get; }
        bool ImmediateCookingStart { get; }
    }

    public interface IMeasuringUnit
    {
        string Name { get; }
    }

    public interface IProductScale
    {
    }

    public interface IProductSize
    {
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IReserve
    {
        int GuestsCount { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface ITerminalSettings
    {
        bool IsMainTerminal { get; }
    }

    public interface IRestaurant
    {
        string CompanyName { get; }
    }

    public interface ITerminalsGroup
    {
        string Name { get; }
    }

    public interface ICashRegister
    {
    }

    public interface IPointOfSale
    {
        ICashRegister CashRegister { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentItem
    {
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public interface IOrderEditScreen : IScreen
    {
        Orders.IOrder Order { get; }
    }

    public interface IDeliveryOrderEditScreen : IScreen
    {
        Orders.IDeliveryOrder Order { get; }
    }

    public interface IClosedOrderScreen : IScreen
    {
        Orders.IOrder Order { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    /// <summary>What AuthenticateByPin returns; the plug-in hands it back to the host as it is.</summary>
    public interface ICredentials
    {
    }

    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        string Card { get; }
        string CellPhone { get; }
        string Code { get; }
        bool IsSessionOpen { get; }
    }
}

namespace Resto.Front.Api.Data.View
{
    public enum InputDialogTypes
    {
        INTEGER_NOT_NULL,
        Quantity
    }

    /// <summary>What ShowInputDialog returns; null when the dialog is cancelled.</summary>
    public abstract class InputDialogResult
    {
    }

    public class NumberInputDialogResult : InputDialogResult
    {
        public NumberInputDialogResult(int number)
        {
            Number = number;
        }

        public int Number { get; }
    }
}

namespace Resto.Front.Api.Data.Views
{
    /// <summary>The plug-in imports this namespace and uses nothing from it.</summary>
    internal static class NamespacePlaceholder
    {
    }
}
