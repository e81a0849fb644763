// Stand-in for the POS host: IOperationService, the host's work done for real on the in-memory state.
// Written from the plug-in's callers only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace FrontHostStandIn
{
    internal sealed class HostOperations : IOperationService
    {
        private readonly FrontHost _host;

        public HostOperations(FrontHost host) => _host = host;

        #region Orders

        public IOrder GetOrderById(Guid orderId) =>
            TryGetOrderById(orderId) ?? throw new InvalidOperationException($"Order {orderId} not found.");

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (_host.Sync)
            {
                return _host.Orders.TryGetValue(orderId, out var order) ? order.Snapshot() : null;
            }
        }

        public void TryEditCurrentOrder(Action<(IOrder order, IOperationService os, IViewManager vm)> editAction)
        {
            IOrder order;
            lock (_host.Sync)
            {
                // On the closed order screen the order being edited is the storno order in progress, if any.
                var state = _host.CurrentScreen is OrderEditScreen || _host.CurrentScreen is DeliveryOrderEditScreen
                    ? _host.CurrentOrderState
                    : _host.CurrentScreen is ClosedOrderScreen closed
                        ? _host.Orders.Values.FirstOrDefault(x => x.StornedOrderId == closed.Order.Id && x.Status == OrderStatus.New)
                        : null;
                order = state?.Snapshot();
            }

            if (order == null)
            {
                throw new NotSupportedException("Current screen doesn't support this operation.");
            }

            editAction((order, this, _host.ViewManager));
        }

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            if (!(editSession is EditSession session)) throw new ArgumentNullException(nameof(editSession));
            _host.CheckCredentials(credentials);
            _host.ChangeOrders(session.Changes.Select(x => x.orderId).Distinct(), states =>
            {
                foreach (var (orderId, apply) in session.Changes)
                {
                    apply(states[orderId]);
                }
            });
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            lock (_host.Sync)
            {
                return order != null && key != null && _host.Orders.TryGetValue(order.Id, out var state) &&
                       state.ExternalData.TryGetValue(key, out var item)
                    ? item.Value
                    : null;
            }
        }

        public IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuestItem guest,
            IProductSize productSize, ICredentials credentials, decimal? price = null)
        {
            _host.CheckCredentials(credentials);
            if (product == null) throw new ArgumentNullException(nameof(product));
            if (order == null) throw new ArgumentNullException(nameof(order));
            return _host.AddItem(order.Id, _host.ProductById(product.Id), amount, productSize as ProductSize, price);
        }

        #endregion

        #region Reserves

        public IReserve GetReserveById(Guid reserveId)
        {
            lock (_host.Sync)
            {
                return _host.Reserves.TryGetValue(reserveId, out var reserve) ? reserve : null;
            }
        }

        public void ChangeReserveGuestsCount(int guestsCount, IReserve reserve, ICredentials credentials)
        {
            _host.CheckCredentials(credentials);
            lock (_host.Sync)
            {
                ((Reserve)reserve).GuestsCount = guestsCount;
            }
        }

        #endregion

        #region Assortment

        public IProduct GetProductById(Guid productId) =>
            TryGetProductById(productId) ?? throw new InvalidOperationException($"Product {productId} not found.");

        public IProduct TryGetProductById(Guid productId) => _host.Products.FirstOrDefault(x => x.Id == productId);

        public IEnumerable<IProduct> GetAllProducts() => _host.Products.ToList();

        public IEnumerable<IProductSize> GetProductScaleSizes(IProductScale scale) =>
            ((ProductScale)scale ?? throw new ArgumentNullException(nameof(scale))).Sizes.ToList();

        #endregion

        #region Terminal and organization

        public ITerminal GetHostTerminal() => _host.Terminal;

        public ITerminalSettings GetHostTerminalSettings() => _host.TerminalSettings;

        public IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale() => _host.PointsOfSale.ToList().AsReadOnly();

        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegister cashRegister)
        {
            lock (_host.Sync)
            {
                return cashRegister != null && _host.PointsOfSale.Any(x => x.CashRegister == cashRegister) &&
                       _host.CafeSession?.CloseTime == null
                    ? _host.CafeSession
                    : null;
            }
        }

        public IRestaurant GetHostRestaurant() => _host.Restaurant;

        public ITerminalsGroup GetHostTerminalsGroup() => _host.TerminalsGroup;

        #endregion

        public ICredentials AuthenticateByPin(string pin)
        {
            var user = _host.Users.FirstOrDefault(x => x.Pin != null && x.Pin == pin);
            if (user == null)
            {
                throw new UnauthorizedAccessException("Wrong PIN code.");
            }

            return new Credentials(user);
        }

        #region UI hooks and registrations

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback) =>
            _host.AddButton(_host.PluginsMenuButtons, caption, callback);

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback) =>
            _host.AddButton(_host.OrderButtons, caption, callback);

        public (Guid buttonId, IDisposable subscription) AddButtonToDeliveryOrderEditScreen(string caption, bool flag1, bool flag2,
            Action<(IDeliveryOrder order, IOperationService os, IViewManager vm, (Guid productId, string text, bool isPublic, string extDataType) context)> callback) =>
            (Guid.NewGuid(), _host.AddButton(_host.DeliveryOrderButtons, caption, callback));

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor)
        {
            if (processor == null) throw new ArgumentNullException(nameof(processor));
            lock (_host.Sync)
            {
                _host.ChequeTaskProcessors.Add(processor);
            }

            _host.Print($"[host] cheque task processor registered: {processor.GetType().Name}");
            return new Unsubscriber(() =>
            {
                lock (_host.Sync)
                {
                    _host.ChequeTaskProcessors.Remove(processor);
                }
            });
        }

        public IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName,
            Func<(TRequest request, string callerName, int callerId, Guid callerGuid), TResponse> handler) =>
            _host.RegisterExternalOperation(_host.PluginId, serviceName, operationName, typeof(TRequest), typeof(TResponse), handler);

        public IEnumerable<(int pluginId, string pluginName, string operationName)> GetExternalOperations()
        {
            lock (_host.Sync)
            {
                return _host.ExternalOperations.Select(x => (x.PluginId, x.ServiceName, x.OperationName)).ToList();
            }
        }

        public TResponse CallExternalOperation<TRequest, TResponse>(int pluginId, string pluginName, string operationName, TRequest request) =>
            (TResponse)_host.CallExternalOperation(pluginId, pluginName, operationName, request, typeof(TRequest), typeof(TResponse),
                _host.PluginName, _host.PluginId, _host.PluginGuid);

        #endregion

        #region Messages

        /// <summary>
        /// All three messages are only printed to the host's output, and the timeout is ignored;
        /// the real host shows them on the terminal screen for the given time.
        /// </summary>
        public void AddNotificationMessage(string message, string externalId, TimeSpan timeout) =>
            _host.Print($"[notification {externalId}] {message}");

        public void AddErrorMessage(string message, string externalId, TimeSpan? timeout = null) =>
            _host.Print($"[error {externalId}] {message}");

        public void AddWarningMessage(string message, string externalId, TimeSpan? timeout = null) =>
            _host.Print($"[warning {externalId}] {message}");

        #endregion

        #region Printing

        public IPrinterRef TryGetReceiptChequePrinter() => _host.ReceiptPrinter;

        public void Print(IPrinterRef printer, XElement document)
        {
            if (printer == null) throw new ArgumentNullException(nameof(printer));
            // The markup is written as text to the host's output, not rendered and sent to a
            // printer as the real host does.
            _host.Print($"[printer {((PrinterRef)printer).Name}]" + Environment.NewLine + document);
        }

        #endregion
    }
}
