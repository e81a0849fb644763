/*
 * Flat snapshots of order product items and cheque sales, shaped to be attached to Sentry events
 * as context. SentryOrderItem copies scalar values from an IOrderProductItem and from its Product
 * and measuring unit. SentryItems and SentrySales only wrap lists of these values.
 */
namespace Get.Front.SoldaFen.Services.IntegrationServices.Sentry.DTOs
{
    #region

    using System;
    using System.Collections.Generic;
    using Resto.Front.Api.Data.Device.Tasks;
    using Resto.Front.Api.Data.Orders;

    #endregion

    public class SentryItems
    {
        #region Fields

        public List<SentryOrderItem> OrderItems;

        #endregion

        #region Constructors

        public SentryItems(List<SentryOrderItem>orderItems)
        {
            // The caller's list is stored by reference, so later changes to that list show through
            // this object.
            OrderItems = orderItems;
        }

        #endregion
    }

    public class SentryOrderItem
    {
        #region Fields

        public decimal Amount;

        public decimal Cost;

        public bool Deleted;

        public Guid Id;

        public decimal Price;

        public decimal ResultSum;

        public string ProductName;

        public Guid ProductId;

        public decimal ProductPrice;

        public string ProductMeasuringUnitName;

        #endregion

        #region Constructors

        /// <summary>
        /// A null item leaves every field at its default (zero amounts, false, Guid.Empty, null
        /// strings) instead of throwing.
        /// </summary>
        protected internal SentryOrderItem(IOrderProductItem orderItem)
        {
            if (orderItem == null) { return; }

            Amount = orderItem.Amount;
            Cost = orderItem.Cost;
            Deleted = orderItem.Deleted;
            Id = orderItem.Id;
            Price = orderItem.Price;
            ResultSum = orderItem.ResultSum;
            // The product fields are read once, here, so the snapshot does not follow later
            // changes to the product.
            ProductName = orderItem.Product.Name;
            ProductId = orderItem.Product.Id;
            ProductPrice = orderItem.Product.Price;
            ProductMeasuringUnitName = orderItem.Product.MeasuringUnit.Name;
        }

        #endregion
    }

    public class SentrySales
    {
        #region Fields

        public List<ChequeSale> NewSales;

        #endregion

        #region Constructors

        public SentrySales(List<ChequeSale> sales)
        {
            NewSales = sales;
        }

        #endregion
    }
}
