/*
 * Wraps a RawSentryHandler, built with the configured DSN, and fills its scope with data about the
 * order being processed. The full constructor runs a fixed sequence: order tags, order and waiter
 * context, cheque context, a starting breadcrumb, then the keg and bottle lists. The internal
 * methods add more breadcrumbs and contexts later in the flow. Each of them goes through the
 * handler's ConfigureScope and acts only when the handler is a RawSentryHandler. Capture and
 * breadcrumb calls are passed straight to the handler, and Dispose releases it.
 */
namespace Get.Front.SoldaFen.Services.IntegrationServices.Sentry
{
    #region

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Get.Front.SoldaFen.Properties;
    using Get.Front.SoldaFen.Services.IikoServices.Models;
    using Get.Front.SoldaFen.Services.IntegrationServices.Sentry.DTOs;
    using Get.Front.SoldaFen.Services.IntegrationServices.Sentry.Enums;
    using Get.Front.SoldaFen.Services.IntegrationServices.Sentry.Extensions;
    using Get.Front.SoldaFen.Services.IntegrationServices.Sentry.Interfaces;
    using Newtonsoft.Json;
    using Resto.Front.Api.Data.Device.Tasks;
    using Resto.Front.Api.Data.Orders;

    #endregion

    internal class Sentry : ISentry, IDisposable
    {
        #region Constants

        /// <summary>
        /// Every instance reports to this one project (the SentryDsn setting); the handler receives
        /// it when it is constructed.
        /// </summary>
        private static string Dsn => Settings.Default.SentryDsn;

        #endregion
        /// <summary>
        /// The handler that every capture, breadcrumb and scope call is forwarded to. It is created
        /// in the constructor and disposed in Dispose.
        /// </summary>
        private readonly ISentry _iSentry;

        #region Constructors

        /// <summary> CTOR </summary>
        internal Sentry()
        {
            _iSentry = new RawSentryHandler(Dsn);
        }

        /// <summary> CTOR </summary>
        internal Sentry(IOrder order, object cheque, List<ChequeSale> chequeTaskSales, List<KegExternalDataObject> kegsList, List<MarkingProductExternalDataObject> bottleList) : this()
        {
            // The chained this() call creates the handler first, so the handler already exists
            // when the scope is filled.
            InitializeScope(order, cheque, chequeTaskSales, kegsList, bottleList);
        }

        #endregion

        #region SetTags

        /// <summary> Инициализация Scope </summary>
        private void InitializeScope(IOrder order,
                                     object cheque,
                                     List<ChequeSale> chequeTaskSales,
                                     List<KegExternalDataObject> kegsList,
                                     List<MarkingProductExternalDataObject> bottleList)
        {
            // SetOrderTags and AddOrderToScope skip a null order. AddInitialBreadcrumbs reads
            // order and chequeTaskSales directly, so this constructor needs both to be non-null.
            SetOrderTags(order);
            AddOrderToScope(order);
            AddChequeTaskToScope(cheque);
            AddInitialBreadcrumbs(order, chequeTaskSales, kegsList, bottleList);
            AddMarkingProductsListToScope(kegsList, bottleList);
        }

        /// <summary>
        /// Задать тэги для события
        /// </summary>
        /// <param name="order">Order которого обрабатывает система</param>
        internal void SetOrderTags(IOrder order)
        {
            // A null order adds no tags and leaves the scope unchanged.
            if (order == null) {return;}

            _iSentry.ConfigureScope(handler =>
            {
                // The callback only writes when the handler is a RawSentryHandler. Any other
                // ISentry implementation is left untouched.
                if (!(handler is RawSentryHandler rawSentryHandler)) { return; }

                rawSentryHandler.SetTag("OrderId", order.Id.ToString());
                rawSentryHandler.SetTag("OrderNumber", order.Number.ToString());
            });
        }

        /// <summary> Данные о предмете удаляемого заказа , в случае крашей иико </summary>
        internal void SendDeleteBottleItemDataToSentry(MarkingProductExternalDataObject item)
        {
            // The item is serialized to JSON before the callback runs, so the breadcrumb records
            // its state at the moment of this call.
            var breadcrumbData = new Dictionary<string, string> { { "BottleItem", JsonConvert.SerializeObject(item) } };

            _iSentry.ConfigureScope(handler =>
            {
                if (!(handler is RawSentryHandler rawSentryHandler)) { return; }

                rawSentryHandler.AddBreadcrumb(breadcrumbData, $"Для удаления найден объект {item.ProductName} - {item.OrderItemId}", BreadcrumbType.Debug, BreadcrumbCategory.Log, BreadcrumbLevel.Warning);
            });
        }

        /// <summary> Дополнительная инфо для заказа отправляемого в иико (бутылочное пиво) </summary>
        internal void AddOrderBeerItemsToScope(List<IOrderProductItem> orderItem)
        {
            // An empty list adds no context. The list itself must not be null, because Any is
            // called on it directly.
            if (!orderItem.Any()){ return; }

            _iSentry.ConfigureScope(handler =>
            {
                if (!(handler is RawSentryHandler rawSentryHandler)) { return; }

                // Each product item is copied into a SentryOrderItem. The list is built
                // immediately, so later edits to the items do not change the context.
                rawSentryHandler.AddContext("Beer Items", new { BeerItems = new SentryItems(orderItem.Select(x => new SentryOrderItem(x)).ToList()) });
            });
        }

        /// <summary> Добавление список кег/бутылок в кружку </summary>
        internal void AddMarkingProductsListToScope(List<KegExternalDataObject> kegList, List<MarkingProductExternalDataObject> bottleList = null)
        {
            // A null keg list skips the context entirely, even when a bottle list is given. A null
            // bottle list is still sent, as null.
            if (kegList == null) { return; }

            _iSentry.ConfigureScope(handler =>
            {
                if (!(handler is RawSentryHandler rawSentryHandler)) { return; }

                // The names of the anonymous object's properties come from the parameter names
                // kegList and bottleList.
                rawSentryHandler.AddContext("Beer List", new { kegList, bottleList });
            });
        }

        /// <summary> Добавление инфо о cheque. сейчас обрабатывает кег </summary>
        private void AddChequeTaskToScope(object cheque)
        {
            if (cheque == null) { return; }

            _iSentry.ConfigureScope(handler =>
            {
                if (!(handler is RawSentryHandler rawSentryHandler)) { return; }

                // The cheque is typed as object, so an object of any type can be attached here
                // unchanged.
                rawSentryHandler.AddContext("Cheque", new { cheque });
            });
        }

        /// <summary> Начальное событие, откуда начинается цепочка отправки кег / бутылок в иико </summary>
        private void AddInitialBreadcrumbs(IOrder order, List<ChequeSale> chequeSales, object extKegData, object extBottleData)
        {
            // A null Items collection gives a null "Items Count" value through the
            // null-conditional operator. chequeSales is read without a check. For example, an
            // order with 3 items and 2 sales gives "3" and "2".
            var breadcrumbData = new Dictionary<string, string>
                                     {
                                         { "Number", order.Number.ToString() },
                                         { "Id", order.Id.ToString() },
                                         { "Items Count", order.Items?.Count.ToString() },
                                         { "Items In Cheque", chequeSales.Count.ToString() },
                                         { "ExtKegData", JsonConvert.SerializeObject(extKegData) },
                                         { "ExtBottleData", JsonConvert.SerializeObject(extBottleData) }
                                     };

            _iSentry.ConfigureScope(handler =>
            {
                if (!(handler is RawSentryHandler rawSentryHandler)){ return; }

                // This breadcrumb marks the start of the chain that sends kegs and bottles to
                // iiko. Later breadcrumbs follow it in the trail.
                rawSentryHandler.AddBreadcrumb(breadcrumbData, "Start BeforeDoCheckAction", BreadcrumbType.Default, BreadcrumbCategory.System, BreadcrumbLevel.Info);
            });
        }

        /// <summary> Order, который обрабатывает система </summary>
        private void AddOrderToScope(IOrder order)
        {
            if (order == null) { return; }

            _iSentry.ConfigureScope(handler =>
            {
                if (!(handler is RawSentryHandler rawSentryHandler)) { return; }

                // The user is set only when the order has a waiter. Otherwise any user set before
                // is kept.
                if (order.Waiter != null)
                {
                    rawSentryHandler.SetUser(new Dictionary<string, string>
                                                 {
                                                     { "id", order.Waiter.Id.ToString() },
                                                     { "username", order.Waiter.Name },
                                                     { "card", order.Waiter.Card},
                                                     { "cellphone", order.Waiter.CellPhone },
                                                     { "code", order.Waiter.Code },
                                                     { "sessionOpen", order.Waiter.IsSessionOpen.ToString() }
                                                 });
                }

                rawSentryHandler.AddContext("Order", new
                                                         {
                                                             OrderNumber = order.Number,
                                                             Id = order.Id,
                                                             Revision = order.Revision,
                                                             ResultSum = order.ResultSum,
                                                             OrderType = order.OrderType,
                                                             FullSum = order.FullSum,
                                                             Items = order.Items.OfType<IOrderProductItem>().Select(x => new
                                                                                                                             {
                                                                                                                                 ProductName = x.Product.Name,
                                                                                                                                 ProductId = x.Product.Id,
                                                                                                                                 Amount = x.Amount,
                                                                                                                                 Cost = x.Cost,
                                                                                                                                 Price = x.Price,
                                                                                                                                 ResultSum = x.ResultSum
                                                                                                                             }).ToList()
                                                         });
            });
        }

        internal void AddCustomSalesToScope(List<ChequeSale> newSales)
        {
            // A null list adds no context. An empty list is still attached.
            if (newSales == null) { return; }

            _iSentry.ConfigureScope(handler =>
            {
                if (!(handler is RawSentryHandler rawSentryHandler)) { return; }

                rawSentryHandler.AddContext("New Sales", new { NewSales = newSales });
            });
        }

        internal void LogSalesForDelete(List<ChequeSale> salesForDelete)
        {
            // The whole list is serialized into one breadcrumb value when this method is called.
            var breadcrumbData = new Dictionary<string, string> { { "SalesForDelete", JsonConvert.SerializeObject(salesForDelete) } };

            _iSentry.ConfigureScope(handler =>
            {
                if (!(handler is RawSentryHandler rawSentryHandler)) { return; }

                rawSentryHandler.AddBreadcrumb(breadcrumbData, "Receiving goods for removal", BreadcrumbType.Navigation, BreadcrumbCategory.Query, BreadcrumbLevel.Info);
            });
        }

        #endregion

        #region Basic Errors handlers

        /// <summary> В случае простых ошибок / SentrySDK </summary>
        public string CaptureMessage(string message, BreadcrumbLevel level = BreadcrumbLevel.Info)
        {
            // The event ID returned by the handler is passed back to the caller.
            return _iSentry.CaptureMessage(message, level);
        }

        /// <summary> Отправка ошибки в Sentry </summary>
        public string CaptureException(Exception ex, string message)
        {
            // The exception and the message go to the handler together in one call.
            return _iSentry.CaptureException(ex, message);
        }

        #endregion

        #region Interface

        /// <summary> Отправка тебльки в Sentry </summary>
        public void AddBreadcrumb(Dictionary<string,string> data,
                                  string message,
                                  BreadcrumbType type = BreadcrumbType.Default,
                                  BreadcrumbCategory category = BreadcrumbCategory.Default,
                                  BreadcrumbLevel level = BreadcrumbLevel.Info)
        {
            // The breadcrumb is forwarded with its type, category and level. Omitted values take
            // the defaults declared in this signature.
            _iSentry.AddBreadcrumb(data, message, type, category, level);
        }

        /// <summary> Выполнение кода sentry (pseudo Using) </summary>
        public void ConfigureScope(Action<ISentry> config)
        {
            // The callback runs synchronously and receives this wrapper, not the inner handler. A
            // callback passed here that tests for RawSentryHandler, like the ones above, therefore
            // does nothing.
            config(this);
        }

        /// <summary> Dispose </summary>
        public void Dispose()
        {
            // The inner handler is disposed only when it is a RawSentryHandler.
            if (_iSentry is RawSentryHandler rawSentryHandler) { rawSentryHandler.Dispose(); }

            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
