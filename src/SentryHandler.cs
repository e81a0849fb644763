/*
 * Wraps the Sentry SDK for the plugin. The constructor starts the SDK, naming the environment
 * after the host restaurant's company and terminal group and the release after this assembly's
 * file version. The Add and Set methods write order, sale, keg and bottle data into the SDK scope
 * under fixed keys, so later captured events carry the latest values, and a second call with the
 * same key replaces the earlier value. SentryOrderItem, SentryItems and SentrySales copy order
 * data into plain field objects for that context.
 */
namespace Get.Front.SoldaFen
{
    using Get.Front.SoldaFen.Models;
    using Get.Front.SoldaFen.Models.DTOs;

    using Newtonsoft.Json;

    using Resto.Front.Api;
    using Resto.Front.Api.Data.Device.Tasks;
    using Resto.Front.Api.Data.Orders;

    using Sentry;
    using Sentry.Protocol;

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.Serialization;

    public class SentryHandler : IDisposable
    {
        /// <summary>
        /// Returned by SentrySdk.Init; disposing it flushes the pending events and releases the
        /// client.
        /// </summary>
        private readonly IDisposable _sentrySdk;

        /// <summary>
        /// Needs PluginContext to be ready, since the environment, tags and context read the host
        /// restaurant, terminal group and application version.
        /// </summary>
        public SentryHandler()
        {
            _sentrySdk = SentrySdk.Init(options =>
            {
                options.Dsn = new Dsn("https://SENTRY_KEY_PLACEHOLDER@sentry.example/7");
                // Debug makes the SDK write its own diagnostic output.
                options.Debug = true;
                options.Environment = $"{PluginContext.Operations.GetHostRestaurant().CompanyName} - {PluginContext.Operations.GetHostTerminalsGroup().Name}";
                FileVersionInfo version = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                options.Release = version.FileVersion;
            });

            // The tag and Plugin context set here stay on the scope for every event captured
            // later.
            SentrySdk.ConfigureScope(scope =>
            {
                scope.SetTag("IikoVersion", PluginContext.Integration.GetApplicationVersion());
                scope.Contexts["Plugin"] = new
                {
                    licenseInfo = $"{{\"licenseInfo\": \"{21016318}\"}}",
                    terminalGroupGuid = PluginContext.Operations.GetHostTerminalsGroup().Id // GUID группы терминалов
                };
            });
        }

        /// <summary>
        /// Breadcrumbs are kept by the SDK and attached to later captured events. The type is sent
        /// as the member's EnumMember value, so @default goes as "default".
        /// </summary>
        public void AddBreadcrumb(Dictionary<string, string> dictionary, string message, BreadcrumbType type, string category, BreadcrumbLevel level)
        {
            // The enum member's name is used to find its field by reflection and read its
            // EnumMember value; all ten members carry that attribute, so the cast result has a
            // Value.
            SentrySdk.AddBreadcrumb(message: message, category: category,
                    type: ((EnumMemberAttribute)Attribute.GetCustomAttribute(typeof(BreadcrumbType).GetField(type.ToString()), typeof(EnumMemberAttribute))).Value,
                    data: dictionary, level: level);
        }

        public void AddOrderBeerItemsToScope(List<IOrderProductItem> orderItems)
        {
            // An empty list returns before touching the scope, so any Beer Items context from an
            // earlier call stays in place.
            if (!orderItems.Any())
                return;

            SentrySdk.ConfigureScope(scope =>
            {
                scope.Contexts["Beer Items"] = new
                {
                    items = new SentryItems(orderItems.Select(x => new SentryOrderItem(x)).ToList())
                };
            });
        }

        public void SetOrderTags(IOrder order)
        {
            // A null order leaves the current tags unchanged.
            if (order == null)
                return;

            SentrySdk.ConfigureScope(scope =>
            {
                scope.SetTag("Order Id", order.Id.ToString());
                scope.SetTag("Order Number", order.Number.ToString());
            });
        }

        public void AddOrderToScope(IOrder order)
        {
            if (order == null)
                return;

            SentrySdk.ConfigureScope(scope =>
            {
                // The order's cashier becomes the Sentry user, with card, phone, code and session
                // state in Other; order.Cashier must be set.
                scope.User = new User
                {
                    Id = order.Cashier.Id.ToString(),
                    Username = order.Cashier.Name,
                    Other = new Dictionary<string, string>
                    {
                        { "Card", order.Cashier.Card },
                        { "CellPhone", order.Cashier.CellPhone },
                        { "Code", order.Cashier.Code },
                        { "SessionOpen", order.Cashier.IsSessionOpen.ToString() },
                    }
                };

                // Only IOrderProductItem entries are copied into items; OfType leaves out other
                // item kinds in order.Items.
                scope.Contexts["Order"] = new
                {
                    orderNumber = order.Number, // номер заказа
                    orderId = order.Id, // GUID заказа
                    revision = order.Revision, // версия заказа
                    resultSum = order.ResultSum, // полная стоимость заказа, учитывая весь процессинг 
                    orderType = order.OrderType, // тип заказа
                    items = new SentryItems(order.Items.OfType<IOrderProductItem>().Select(x => new SentryOrderItem(x)).ToList()),
                    fullSum = order.FullSum
                };
            });
        }

        public void AddChequeTaskToScope(ChequeTask chequeTask)
        {
            if (chequeTask is null)
                return;

            SentrySdk.ConfigureScope(scope =>
            {
                // The ChequeTask object is stored as it is rather than copied into a snapshot
                // type.
                scope.Contexts["Cheque Task"] = new
                {
                    items = chequeTask
                };
            });
        }

        public void AddCustomSalesToScope(List<ChequeSale> newSales)
        {
            if (newSales is null)
                return;

            SentrySdk.ConfigureScope(scope =>
            {
                scope.Contexts["New Sales"] = new
                {
                    items = new SentrySales(newSales)
                };
            });
        }

        public void AddKegListToScope(List<KegExternalDataObject> kegList)
        {
            if (kegList is null)
                return;

            SentrySdk.ConfigureScope(scope =>
            {
                scope.Contexts["KegList"] = new
                {
                    items = kegList
                };
            });
        }

        public void AddBeerListToScope(List<KegExternalDataObject> kegList, List<MarkingProductExternalDataObject> bottleList)
        {
            // Only kegList is checked for null; a null bottleList is still stored alongside it.
            if (kegList is null)
                return;

            SentrySdk.ConfigureScope(scope =>
            {
                scope.Contexts["Beer List"] = new
                {
                    kegList,
                    bottleList
                };
            });
        }

        /// <summary>
        /// The returned SentryId is the one HandleException puts into its message.
        /// </summary>
        public SentryId CaptureException(System.Exception ex) => SentrySdk.CaptureException(ex);

        public void CaptureMessage(string message)
        {
            // Sent at Info level, and the returned event id is written to the plugin log.
            var sentryEvent = SentrySdk.CaptureMessage(message, SentryLevel.Info);
            PluginContext.Log.Info($"CaptureMessage event - {sentryEvent}");
        }

        public void CaptureEvent(SentryEvent sentryEvent)
        {
            var sendedEvent = SentrySdk.CaptureEvent(sentryEvent);
            PluginContext.Log.Info($"Sentry event - {sendedEvent}");
        }

        public void Dispose()
        {
            _sentrySdk?.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Each member's EnumMember value is the string AddBreadcrumb sends; the @ lets the keyword
        /// default serve as a member name.
        /// </summary>
        public enum BreadcrumbType
        {
            [EnumMember(Value = "default")]
            @default,
            [EnumMember(Value = "debug")]
            debug,
            [EnumMember(Value = "error")]
            error,
            [EnumMember(Value = "navigation")]
            navigation,
            [EnumMember(Value = "http")]
            http,
            [EnumMember(Value = "info")]
            info,
            [EnumMember(Value = "query")]
            query,
            [EnumMember(Value = "transaction")]
            transaction,
            [EnumMember(Value = "ui")]
            ui,
            [EnumMember(Value = "user")]
            user,
        }

        public void AddBottleListToScope(List<MarkingProductExternalDataObject> bottleList)
        {
            if (bottleList is null)
                return;

            SentrySdk.ConfigureScope(scope =>
            {
                scope.Contexts["BottleList"] = new
                {
                    items = bottleList
                };
            });
        }

        /// <summary>
        /// The whole list is serialized to JSON as one data entry and recorded on sentryClient, not
        /// on this instance, as a navigation breadcrumb.
        /// </summary>
        public void LogSalesForDelete(SentryHandler sentryClient, List<ChequeSale> salesForDelete)
        {
            var data = new Dictionary<string, string>
            {
                {"SalesForDelete", JsonConvert.SerializeObject(salesForDelete) },
            };

            sentryClient.AddBreadcrumb(data, "Receiving goods for removal", SentryHandler.BreadcrumbType.navigation, "Sales 4 Delete", BreadcrumbLevel.Info);
        }

        /// <summary>
        /// Always throws: the exception is sent to Sentry and logged with the method name, then a
        /// new Exception is thrown whose message adds the Sentry event id and the order's id and
        /// number, so order must not be null.
        /// </summary>
        public void HandleException(string method, SentryHandler sentryClient, Exception ex, IOrder order)
        {
            var sentryId = sentryClient.CaptureException(ex);
            PluginContext.Log.Error($"[{method}] {ex}");
            throw new Exception($"{ex.Message}\nEvent: {sentryId}\nId: {order.Id}\nOrder: {order.Number}");
        }
    }

    /// <summary>
    /// Flat copy of an order product item with public fields, so the product name, price and unit
    /// appear directly in the Sentry context.
    /// </summary>
    public class SentryOrderItem
    {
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

        public SentryOrderItem(IOrderProductItem orderItem)
        {
            // A null item yields an object with default values: zeros, empty Guids and null
            // strings.
            if (orderItem == null)
                return;
            Amount = orderItem.Amount;
            Cost = orderItem.Cost;
            Deleted = orderItem.Deleted;
            Id = orderItem.Id;
            Price = orderItem.Price;
            ResultSum = orderItem.ResultSum;
            ProductName = orderItem.Product.Name;
            ProductId = orderItem.Product.Id;
            ProductPrice = orderItem.Product.Price;
            ProductMeasuringUnitName = orderItem.Product.MeasuringUnitName;
        }
    }

    /// <summary>
    /// Wrapper so the list appears under an OrderItems field in the context.
    /// </summary>
    public class SentryItems
    {
        public List<SentryOrderItem> OrderItems;

        public SentryItems(List<SentryOrderItem> orderItems)
        {
            OrderItems = orderItems;
        }
    }

    /// <summary>
    /// Wrapper so the sales appear under a NewSales field in the context.
    /// </summary>
    public class SentrySales
    {
        public List<ChequeSale> NewSales;

        public SentrySales(List<ChequeSale> sales)
        {
            NewSales = sales;
        }
    }
}
