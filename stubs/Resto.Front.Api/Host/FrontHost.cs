// Stand-in for the POS host: a plain in-memory host behind PluginContext, and the public actions a host performs
// (orders, screens, buttons, popups answers, payment, bill, cheques, refunds, FFD 1.1 corrections, cafe session,
// external operations).
// Written from the plug-in's callers only. Thread-safe: state under one lock, output through one synchronized sink.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;

namespace FrontHostStandIn
{
    public sealed class FrontHost
    {
        private static readonly object OutputLock = new object();

        internal readonly object Sync = new object();
        internal readonly Dictionary<Guid, OrderState> Orders = new Dictionary<Guid, OrderState>();
        internal readonly Dictionary<Guid, Reserve> Reserves = new Dictionary<Guid, Reserve>();
        internal readonly List<IChequeTaskProcessor> ChequeTaskProcessors = new List<IChequeTaskProcessor>();
        internal readonly List<(string caption, Delegate callback)> PluginsMenuButtons = new List<(string, Delegate)>();
        internal readonly List<(string caption, Delegate callback)> OrderButtons = new List<(string, Delegate)>();
        internal readonly List<(string caption, Delegate callback)> DeliveryOrderButtons = new List<(string, Delegate)>();
        internal readonly List<ExternalOperation> ExternalOperations = new List<ExternalOperation>();
        private readonly ConcurrentQueue<string> _answers = new ConcurrentQueue<string>();
        private readonly Dictionary<Guid, int> _shownRevisions = new Dictionary<Guid, int>();
        private readonly HostNotifications _notifications = new HostNotifications();
        private readonly HostOperations _operations;
        private Guid _currentOrderId;
        private int _lastOrderNumber;

        internal readonly Terminal Terminal;
        internal readonly TerminalSettings TerminalSettings;
        internal readonly Restaurant Restaurant;
        internal readonly TerminalsGroup TerminalsGroup;
        internal readonly List<PointOfSale> PointsOfSale;
        internal readonly List<User> Users;
        internal readonly List<Product> Products;
        internal readonly PrinterRef ReceiptPrinter = new PrinterRef { Name = "receipt" };
        internal readonly HostViewManager ViewManager;
        internal CafeSession CafeSession;
        internal IScreen CurrentScreen = new OtherScreen("order list", Guid.Empty);

        /// <summary>Fills the host from the data and puts it behind PluginContext.</summary>
        public FrontHost(HostData data, string dataStorageDirectory, TextWriter output = null)
        {
            Output = output ?? Console.Out;
            DataStorageDirectory = dataStorageDirectory;
            Directory.CreateDirectory(dataStorageDirectory);
            ApplicationVersion = data.ApplicationVersion;
            Terminal = new Terminal { Id = data.Terminal.Id, Name = data.Terminal.Name };
            TerminalSettings = new TerminalSettings { IsMainTerminal = data.Terminal.IsMainTerminal };
            Restaurant = data.Restaurant == null ? null : new Restaurant { CompanyName = data.Restaurant };
            TerminalsGroup = data.TerminalsGroup == null ? null : new TerminalsGroup { Name = data.TerminalsGroup };
            PointsOfSale = data.PointsOfSale.Select(x => new PointOfSale
            {
                Id = x.Id,
                Name = x.Name,
                CashRegister = new CashRegister { Id = x.CashRegisterId, Name = x.CashRegisterName }
            }).ToList();
            Users = data.Users.Select((x, i) => new User
            {
                Id = x.Id, Name = x.Name, Pin = x.Pin, Card = x.Card, CellPhone = x.CellPhone, Code = x.Code, IsSessionOpen = i == 0
            }).ToList();
            Products = data.Products.Select(x => new Product
            {
                Id = x.Id,
                Name = x.Name,
                Price = x.Price,
                MeasuringUnit = new MeasuringUnit { Name = x.MeasuringUnit },
                Scale = x.Sizes == null || x.Sizes.Count == 0
                    ? null
                    : new ProductScale { Sizes = x.Sizes.Select(s => new ProductSize { Name = s }).ToList() },
                ImmediateCookingStart = x.ImmediateCookingStart,
                Code = x.Code,
                PointOfSale = x.PointOfSale
            }).ToList();
            if (data.CafeSession != null)
            {
                CafeSession = new CafeSession
                {
                    Number = data.CafeSession.Number,
                    OpenTime = data.CafeSession.OpenTime,
                    CloseTime = data.CafeSession.IsOpen ? (DateTime?)null : data.CafeSession.OpenTime
                };
            }

            ViewManager = new HostViewManager(this);
            _operations = new HostOperations(this);
            PluginContext.Log = new HostLog(this);
            PluginContext.Operations = _operations;
            PluginContext.Notifications = _notifications;
            PluginContext.Integration = new HostIntegration(this);
            PluginContext.ShutdownHandler = () =>
            {
                ShutdownRequested = true;
                Print("[host] the plug-in asked the host to shut it down");
            };
        }

        public TextWriter Output { get; }
        public string DataStorageDirectory { get; }
        public string ApplicationVersion { get; }

        /// <summary>How the host knows the loaded plug-in, for external operations.</summary>
        public int PluginId { get; set; } = 1;
        public string PluginName { get; set; } = "plugin";
        public Guid PluginGuid { get; set; } = new Guid("1f000000-0000-0000-0000-000000000001");

        public bool ShutdownRequested { get; private set; }

        /// <summary>Writes one line (or block) to the host's output; safe from any thread.</summary>
        public void Print(string text)
        {
            lock (OutputLock)
            {
                Output.WriteLine(text);
                Output.Flush();
            }
        }

        #region Orders and screens

        /// <summary>Creates an order (or a delivery order) and opens its edit screen. Returns its number.</summary>
        public int CreateOrder(bool delivery = false)
        {
            OrderState state;
            lock (Sync)
            {
                state = new OrderState
                {
                    Id = Guid.NewGuid(),
                    Number = ++_lastOrderNumber,
                    IsDelivery = delivery,
                    Waiter = Users.FirstOrDefault()
                };
                state.Guests.Add(new Guest { Name = "Гость 1" });
                Orders.Add(state.Id, state);
            }

            Print($"[host] {(delivery ? "delivery order" : "order")} #{state.Number} created");
            RaiseOrdersChanged(new[] { state.Snapshot() });
            OpenOrder(state.Number);
            return state.Number;
        }

        /// <summary>Opens an order's screen: the edit screen (delivery edit screen) or, for a closed order, the closed order screen.</summary>
        public void OpenOrder(int number)
        {
            IScreen screen;
            lock (Sync)
            {
                var state = OrderByNumber(number);
                if (state.Status == OrderStatus.Deleted) throw new InvalidOperationException($"Order #{number} is Deleted.");
                _currentOrderId = state.Id;
                var snapshot = state.Snapshot();
                screen = state.Status == OrderStatus.Closed
                    ? new ClosedOrderScreen { Order = snapshot }
                    : state.IsDelivery
                        ? new DeliveryOrderEditScreen { Order = (IDeliveryOrder)snapshot }
                        : (IScreen)new OrderEditScreen { Order = snapshot };
            }

            ChangeScreen(screen);
        }

        /// <summary>The id of the current order (the one last created or opened).</summary>
        public Guid CurrentOrderId => _currentOrderId;

        /// <summary>The id of line N (1-based) of the current order.</summary>
        public Guid CurrentOrderLineId(int line)
        {
            lock (Sync)
            {
                var state = CurrentOrderState ?? throw new InvalidOperationException("No order is open.");
                if (line < 1 || line > state.Items.Count) throw new InvalidOperationException($"Order #{state.Number} has no line {line}.");
                return state.Items[line - 1].Id;
            }
        }

        /// <summary>Leaves the order for the order list.</summary>
        public void LeaveOrder() => ChangeScreen(new OtherScreen("order list", Guid.Empty));

        /// <summary>Adds a product (by id or name) with an amount to the current order.</summary>
        public void AddProduct(string productIdOrName, decimal amount)
        {
            var product = FindProduct(productIdOrName);
            AddItem(CurrentOrder().Id, product, amount, null, null);
        }

        /// <summary>True when the text is a product's id or its whole name.</summary>
        public bool IsProduct(string idOrName) =>
            Products.Any(x => x.Id.ToString() == idOrName || string.Equals(x.Name, idOrName, StringComparison.OrdinalIgnoreCase));

        /// <summary>Changes the amount of line N (1-based, deleted lines counted) of the current order.</summary>
        public void ChangeAmount(int line, decimal amount)
        {
            if (amount <= 0) throw new InvalidOperationException("The amount must be positive.");
            var orderId = CurrentOrder().Id;
            ChangeOrders(new[] { orderId }, s => Line(s[orderId], line).Amount = amount);
        }

        /// <summary>Deletes line N (1-based) of the current order.</summary>
        public void DeleteLine(int line)
        {
            var orderId = CurrentOrder().Id;
            ChangeOrders(new[] { orderId }, s => Line(s[orderId], line).Deleted = true);
        }

        /// <summary>A barcode scanned on the order screen: offered to the plug-in's handlers.</summary>
        public bool ScanBarcode(string barcode)
        {
            IOrder order;
            lock (Sync)
            {
                if (!(CurrentScreen is OrderEditScreen || CurrentScreen is DeliveryOrderEditScreen))
                    throw new InvalidOperationException("No order edit screen is open.");
                order = CurrentOrderState.Snapshot();
            }

            var handled = _notifications.Barcode.Raise((barcode, order, _operations, ViewManager), this);
            Print(handled ? "[host] barcode handled by a plug-in" : "[host] barcode not handled: no product with this barcode");
            return handled;
        }

        /// <summary>Presses a plug-in button of the open order edit screen or delivery order edit screen.</summary>
        public void PressButton(string caption)
        {
            IScreen screen;
            OrderSnapshot order;
            lock (Sync)
            {
                screen = CurrentScreen;
                order = CurrentOrderState?.Snapshot();
            }

            if (screen is OrderEditScreen)
            {
                var callback = (Action<(IOrder, IOperationService, Resto.Front.Api.UI.IViewManager)>)FindButton(OrderButtons, caption);
                RunButton(caption, () => callback((order, _operations, ViewManager)));
            }
            else if (screen is DeliveryOrderEditScreen)
            {
                var callback = (Action<(IDeliveryOrder, IOperationService, Resto.Front.Api.UI.IViewManager, (Guid, string, bool, string))>)
                    FindButton(DeliveryOrderButtons, caption);
                RunButton(caption, () => callback(((IDeliveryOrder)order, _operations, ViewManager, default)));
            }
            else
            {
                throw new InvalidOperationException("No order edit screen is open.");
            }
        }

        /// <summary>Presses a button of the plugins menu.</summary>
        public void PressPluginsMenuButton(string caption)
        {
            var callback = (Action<(Resto.Front.Api.UI.IViewManager, Resto.Front.Api.UI.IReceiptPrinter)>)FindButton(PluginsMenuButtons, caption);
            RunButton(caption, () => callback((ViewManager, ReceiptPrinter)));
        }

        /// <summary>Queues an answer for the next popup: a chooser index, yes/no, retry/ignore/cancel, a number or a text.</summary>
        public void QueueAnswer(string answer) => _answers.Enqueue(answer);

        public int UnusedAnswers => _answers.Count;

        /// <summary>Goes to the payment screen of the current order; false when a plug-in cancelled it.</summary>
        public bool GoToPayment()
        {
            var order = CurrentOrder();
            try
            {
                _notifications.NavigatingSubject.RaiseCancellable((order, PointsOfSale.FirstOrDefault(), _operations, ViewManager, new NavigatingContext()));
            }
            catch (Exception e)
            {
                Print($"[host] payment cancelled by the plug-in: {e.Message}");
                return false;
            }

            ChangeScreen(new OtherScreen("payment", order.Id));
            return true;
        }

        /// <summary>
        /// Prints the bill (pre-cheque) of the current order; false when a plug-in cancelled it. Started from another
        /// device (a waiter terminal, another plug-in), the plug-ins get no view manager.
        /// </summary>
        public bool Bill(bool fromAnotherDevice = false)
        {
            var viewManager = fromAnotherDevice ? null : ViewManager;
            var order = CurrentOrder();
            if (order.Status != OrderStatus.New) throw new InvalidOperationException($"Order #{order.Number} is {order.Status}.");
            try
            {
                _notifications.BeforeOrderBillSubject.RaiseCancellable((order, CurrentUser, _operations, viewManager));
            }
            catch (Exception e)
            {
                Print($"[host] bill cancelled by the plug-in: {e.Message}");
                return false;
            }

            ChangeOrders(new[] { order.Id }, s => s[order.Id].Status = OrderStatus.Bill);
            Print($"[printer receipt] bill of order #{order.Number}: sum {Num(order.ResultSum)}");
            return true;
        }

        /// <summary>Prints the fiscal cheque of the current order; false when it was cancelled. As for the bill, from another device.</summary>
        public bool PrintCheque(bool fromAnotherDevice = false)
        {
            var viewManager = fromAnotherDevice ? null : ViewManager;
            var order = CurrentOrder();
            if (order.Status != OrderStatus.New && order.Status != OrderStatus.Bill)
                throw new InvalidOperationException($"Order #{order.Number} is {order.Status}.");
            var payments = new List<IPaymentItem> { new PaymentItem { Type = "Наличные", Sum = order.ResultSum } };
            try
            {
                _notifications.BeforeDoChequeSubject.RaiseCancellable((order, payments.AsReadOnly(), _operations, viewManager));
            }
            catch (Exception e)
            {
                Print($"[host] cheque cancelled by the plug-in: {e.Message}");
                return false;
            }

            return DoCheque(order.Id, false, fromAnotherDevice);
        }

        /// <summary>Closes the current order.</summary>
        public void CloseOrder()
        {
            var order = CurrentOrder();
            if (order.Status != OrderStatus.New && order.Status != OrderStatus.Bill)
                throw new InvalidOperationException($"Order #{order.Number} is {order.Status}.");
            ChangeOrders(new[] { order.Id }, s => s[order.Id].Status = OrderStatus.Closed);
            LeaveOrder();
        }

        /// <summary>Prints a refund cheque for a closed order (the current one when no number is given).</summary>
        public bool Refund(int? number = null)
        {
            var order = number.HasValue ? OrderSnapshotByNumber(number.Value) : CurrentOrder();
            if (order.Status != OrderStatus.Closed) throw new InvalidOperationException($"Order #{order.Number} is {order.Status}.");
            return DoCheque(order.Id, true);
        }

        /// <summary>
        /// An FFD 1.1 correction (cheque, refund or refund cheque) of an order (the current one when no number is
        /// given), run as a cheque is, through the processors' correction actions.
        /// </summary>
        public bool Correction(CorrectionDocumentType type, int? number = null)
        {
            var order = number.HasValue ? OrderSnapshotByNumber(number.Value) : CurrentOrder();
            return DoCheque(order.Id, type != CorrectionDocumentType.Cheque, false, type);
        }

        /// <summary>
        /// Storno of a closed order (the current one when no number is given): a new order that points at it
        /// (StornedOrderId) with its lines, paid back with a refund cheque and closed. Returns its number.
        /// </summary>
        public int Storno(int? number = null)
        {
            OrderState storno;
            lock (Sync)
            {
                var original = number.HasValue ? OrderByNumber(number.Value) : CurrentOrderState ?? throw new InvalidOperationException("No order is open.");
                if (original.Status != OrderStatus.Closed) throw new InvalidOperationException($"Order #{original.Number} is {original.Status}.");
                storno = new OrderState
                {
                    Id = Guid.NewGuid(),
                    Number = ++_lastOrderNumber,
                    IsDelivery = original.IsDelivery,
                    Waiter = CurrentUser,
                    StornedOrderId = original.Id,
                    Guests = original.Guests.ToList(),
                    Items = original.Items.Where(x => !x.Deleted).Select(x =>
                    {
                        var item = x.Clone();
                        item.Id = NewItemId();
                        return item;
                    }).ToList()
                };
                Orders.Add(storno.Id, storno);
            }

            Print($"[host] storno order #{storno.Number} created for the closed order");
            RaiseOrdersChanged(new[] { storno.Snapshot() });
            if (DoCheque(storno.Id, true))
            {
                ChangeOrders(new[] { storno.Id }, s => s[storno.Id].Status = OrderStatus.Closed);
            }

            return storno.Number;
        }

        /// <summary>Deletes an order (the current one when no number is given) with its lines.</summary>
        public void DeleteOrder(int? number = null)
        {
            var order = number.HasValue ? OrderSnapshotByNumber(number.Value) : CurrentOrder();
            if (order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
                throw new InvalidOperationException($"Order #{order.Number} is {order.Status}.");
            ChangeOrders(new[] { order.Id }, s =>
            {
                s[order.Id].Status = OrderStatus.Deleted;
                s[order.Id].Items.ForEach(x => x.Deleted = true);
            });
            if (order.Id == _currentOrderId)
            {
                LeaveOrder();
            }
        }

        /// <summary>
        /// Splits the current order by cash registers: one new order per point of sale its lines are sold
        /// through; the original order is deleted. Returns the new orders' numbers.
        /// </summary>
        public int[] SplitByCashRegisters()
        {
            OrderSnapshot original;
            var newOrders = new List<OrderState>();
            lock (Sync)
            {
                var state = CurrentOrderState ?? throw new InvalidOperationException("No order is open.");
                if (state.Status != OrderStatus.New && state.Status != OrderStatus.Bill)
                    throw new InvalidOperationException($"Order #{state.Number} is {state.Status}.");
                var groups = state.Items.Where(x => !x.Deleted).GroupBy(x => x.Product.PointOfSale).OrderBy(x => x.Key).ToList();
                if (groups.Count < 2) throw new InvalidOperationException("All lines go to one cash register: nothing to split.");
                original = state.Snapshot();
                foreach (var group in groups)
                {
                    var part = new OrderState
                    {
                        Id = Guid.NewGuid(),
                        Number = ++_lastOrderNumber,
                        IsDelivery = state.IsDelivery,
                        Waiter = state.Waiter,
                        Guests = state.Guests.ToList(),
                        Items = group.Select(x =>
                        {
                            var item = x.Clone();
                            item.Id = NewItemId();
                            return item;
                        }).ToList()
                    };
                    Orders.Add(part.Id, part);
                    newOrders.Add(part);
                }
            }

            RaiseOrdersChanged(newOrders.Select(x => x.Snapshot()).ToList());
            ChangeOrders(new[] { original.Id }, s =>
            {
                s[original.Id].Status = OrderStatus.Deleted;
                s[original.Id].Items.ForEach(x => x.Deleted = true);
            });
            _notifications.OrderSplittedSubject.Raise((original, newOrders.Select(x => x.Id).ToArray(), CurrentUser), this, "OrderSplittedByCashRegisters");
            Print($"[host] order #{original.Number} split into #{string.Join(", #", newOrders.Select(x => x.Number))}");
            if (original.Id == _currentOrderId)
            {
                LeaveOrder();
            }

            return newOrders.Select(x => x.Number).ToArray();
        }

        #endregion

        #region Cafe session

        /// <summary>Opens a new cafe session (the register's session opened through the cheque task processors).</summary>
        public void OpenCafeSession()
        {
            var register = (CashRegister)PointsOfSale.FirstOrDefault()?.CashRegister;
            CafeSession session;
            lock (Sync)
            {
                if (CafeSession != null && CafeSession.CloseTime == null) throw new InvalidOperationException("The cafe session is open already.");
            }

            foreach (var processor in ProcessorsCopy())
            {
                processor.BeforeOpenSession(register, CurrentUser, ViewManager);
            }

            lock (Sync)
            {
                session = CafeSession = new CafeSession { Number = (CafeSession?.Number ?? 0) + 1, OpenTime = DateTime.Now };
            }

            Print($"[host] cafe session #{session.Number} opened");
            foreach (var processor in ProcessorsCopy())
            {
                RunAfter(processor, () => processor.AfterOpenSession(register, new RegisterPostResult { Message = "OK", Session = session.Number }, ViewManager));
            }

            _notifications.CafeSessionChangedSubject.Raise(new EntityChangedEventArgs<ICafeSession>(session), this, "CafeSessionChanged");
        }

        /// <summary>Closes the cafe session (with the register's Z report through the cheque task processors).</summary>
        public void CloseCafeSession()
        {
            var register = (CashRegister)PointsOfSale.FirstOrDefault()?.CashRegister;
            CafeSession session;
            lock (Sync)
            {
                session = CafeSession;
                if (session == null || session.CloseTime != null) throw new InvalidOperationException("No cafe session is open.");
            }

            foreach (var processor in ProcessorsCopy())
            {
                processor.BeforeZReport(register, register?.CashSum ?? 0, CurrentUser, ViewManager);
            }

            lock (Sync)
            {
                session.CloseTime = DateTime.Now;
            }

            Print($"[host] cafe session #{session.Number} closed");
            foreach (var processor in ProcessorsCopy())
            {
                RunAfter(processor, () => processor.AfterZReport(register, new RegisterPostResult { Message = "OK", Session = session.Number }, CurrentUser, ViewManager));
            }

            _notifications.CafeSessionChangedSubject.Raise(new EntityChangedEventArgs<ICafeSession>(session), this, "CafeSessionChanged");
        }

        #endregion

        #region External operations

        /// <summary>The request type of an operation a plug-in registered (null when there is none).</summary>
        public Type GetExternalOperationRequestType(string serviceName, string operationName)
        {
            lock (Sync)
            {
                return ExternalOperations.FirstOrDefault(x => x.ServiceName == serviceName && x.OperationName == operationName)?.RequestType;
            }
        }

        /// <summary>Calls an operation that a plug-in registered, as another plug-in (the caller) would.</summary>
        public object CallExternalOperation(string serviceName, string operationName, object request, string callerName, int callerId, Guid callerGuid)
        {
            ExternalOperation operation;
            lock (Sync)
            {
                operation = ExternalOperations.FirstOrDefault(x => x.ServiceName == serviceName && x.OperationName == operationName)
                            ?? throw new InvalidOperationException($"No external operation {serviceName}/{operationName} is registered.");
            }

            return CallExternalOperation(operation.PluginId, serviceName, operationName, request, operation.RequestType, operation.ResponseType,
                callerName, callerId, callerGuid);
        }

        /// <summary>Registers an operation of another plug-in (the given id), as that plug-in would.</summary>
        public IDisposable RegisterExternalOperation<TRequest, TResponse>(int pluginId, string serviceName, string operationName,
            Func<(TRequest request, string callerName, int callerId, Guid callerGuid), TResponse> handler) =>
            RegisterExternalOperation(pluginId, serviceName, operationName, typeof(TRequest), typeof(TResponse), handler);

        internal IDisposable RegisterExternalOperation(int pluginId, string serviceName, string operationName, Type requestType, Type responseType, Delegate handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            var operation = new ExternalOperation
            {
                PluginId = pluginId, ServiceName = serviceName, OperationName = operationName,
                RequestType = requestType, ResponseType = responseType, Handler = handler
            };
            lock (Sync)
            {
                if (ExternalOperations.Any(x => x.PluginId == pluginId && x.ServiceName == serviceName && x.OperationName == operationName))
                    throw new InvalidOperationException($"External operation {serviceName}/{operationName} is registered already.");
                ExternalOperations.Add(operation);
            }

            Print($"[host] external operation registered: {serviceName}/{operationName}");
            return new Unsubscriber(() =>
            {
                lock (Sync)
                {
                    ExternalOperations.Remove(operation);
                }

                Print($"[host] external operation unregistered: {serviceName}/{operationName}");
            });
        }

        internal object CallExternalOperation(int pluginId, string pluginName, string operationName, object request, Type requestType, Type responseType,
            string callerName, int callerId, Guid callerGuid)
        {
            ExternalOperation operation;
            lock (Sync)
            {
                operation = ExternalOperations.FirstOrDefault(x => x.PluginId == pluginId && x.ServiceName == pluginName && x.OperationName == operationName)
                            ?? throw new InvalidOperationException($"No external operation {pluginName}/{operationName} of plug-in {pluginId} is registered.");
            }

            if (operation.RequestType != requestType || operation.ResponseType != responseType)
                throw new InvalidOperationException($"External operation {pluginName}/{operationName} takes {operation.RequestType} and gives {operation.ResponseType}.");
            var argument = Activator.CreateInstance(typeof(ValueTuple<,,,>).MakeGenericType(requestType, typeof(string), typeof(int), typeof(Guid)),
                request, callerName, callerId, callerGuid);
            try
            {
                return operation.Handler.DynamicInvoke(argument);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException;
            }
        }

        internal sealed class ExternalOperation
        {
            public int PluginId;
            public string ServiceName;
            public string OperationName;
            public Type RequestType;
            public Type ResponseType;
            public Delegate Handler;
        }

        #endregion

        #region Showing orders

        /// <summary>Prints an order (the current one when no number is given): lines, fiscal cheques, external data.</summary>
        public void ShowOrder(int? number = null)
        {
            lock (Sync)
            {
                var state = number.HasValue ? OrderByNumber(number.Value) : CurrentOrderState ?? throw new InvalidOperationException("No order is open.");
                PrintOrder(state);
            }
        }

        /// <summary>Prints every order that changed since it was last printed.</summary>
        public void ShowChangedOrders()
        {
            lock (Sync)
            {
                foreach (var state in Orders.Values.OrderBy(x => x.Number))
                {
                    if (!_shownRevisions.TryGetValue(state.Id, out var revision) || revision != state.Revision)
                    {
                        PrintOrder(state);
                    }
                }
            }
        }

        private void PrintOrder(OrderState state)
        {
            _shownRevisions[state.Id] = state.Revision;
            var lines = new List<string>
            {
                $"[order #{state.Number}{(state.IsDelivery ? " delivery" : "")} {state.Status}] id {state.Id}, revision {state.Revision}, sum {Num(state.ResultSum)}" +
                (state.StornedOrderId.HasValue ? $", storno of {state.StornedOrderId}" : "") +
                (state.FiscalChequeNumbers.Any() ? $", fiscal cheques {string.Join(", ", state.FiscalChequeNumbers)}" : "")
            };
            var n = 0;
            foreach (var item in state.Items)
            {
                lines.Add($"    {++n}. {item.Product.Name}{(item.Size != null ? " " + item.Size.Name : "")}: {Num(item.Amount)} x {Num(item.Price)} = {Num(item.Amount * item.Price)}" +
                          $" [{(item.Deleted ? "Deleted" : item.Status.ToString())}] id {item.Id}");
            }

            foreach (var data in state.ExternalData.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                lines.Add($"    external data {data.Key}{(data.Value.IsPublic ? " (public)" : "")} = {data.Value.Value}");
            }

            Print(string.Join(Environment.NewLine, lines));
        }

        #endregion

        #region Host internals

        internal OrderState CurrentOrderState => _currentOrderId != Guid.Empty && Orders.TryGetValue(_currentOrderId, out var state) ? state : null;

        internal User CurrentUser => Users.FirstOrDefault();

        internal string TakeAnswer() => _answers.TryDequeue(out var answer) ? answer : null;

        internal static Guid NewItemId() => Guid.NewGuid();

        internal static ItemState LiveItem(OrderState order, Guid itemId) =>
            order.Items.FirstOrDefault(x => x.Id == itemId && !x.Deleted)
            ?? throw new InvalidOperationException($"Order #{order.Number} has no item {itemId}.");

        internal Product ProductById(Guid id) => Products.FirstOrDefault(x => x.Id == id) ?? throw new InvalidOperationException($"Product {id} not found.");

        internal void CheckCredentials(ICredentials credentials)
        {
            // Any Credentials instance passes here, whoever it belongs to. The real front checks
            // credentials against its users and their rights.
            if (!(credentials is Credentials))
                throw new UnauthorizedAccessException("Credentials are required.");
        }

        internal IDisposable AddButton(List<(string caption, Delegate callback)> buttons, string caption, Delegate callback)
        {
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            var entry = (caption, callback);
            lock (Sync)
            {
                buttons.Add(entry);
            }

            var where = buttons == PluginsMenuButtons ? "plugins menu" : buttons == OrderButtons ? "order edit screen" : "delivery order edit screen";
            Print($"[host] button added to the {where}: {caption}");
            return new Unsubscriber(() =>
            {
                lock (Sync)
                {
                    buttons.Remove(entry);
                }
            });
        }

        private Delegate FindButton(List<(string caption, Delegate callback)> buttons, string caption)
        {
            lock (Sync)
            {
                return buttons.FirstOrDefault(x => x.caption == caption).callback
                       ?? throw new InvalidOperationException($"No button \"{caption}\" here.");
            }
        }

        private void RunButton(string caption, Action press)
        {
            Print($"[host] button pressed: {caption}");
            try
            {
                press();
            }
            catch (Exception e)
            {
                Print($"[host] the button's handler failed: {e}");
            }
        }

        internal IOrderProductItem AddItem(Guid orderId, Product product, decimal amount, ProductSize size, decimal? price)
        {
            if (amount <= 0) throw new InvalidOperationException("The amount must be positive.");
            var item = new ItemState { Id = NewItemId(), Product = product, Amount = amount, Price = price ?? product.Price, Size = size };
            ChangeOrders(new[] { orderId }, s =>
            {
                if (s[orderId].Status != OrderStatus.New) throw new InvalidOperationException($"Order #{s[orderId].Number} is {s[orderId].Status}.");
                s[orderId].Items.Add(item);
            });
            return new ItemSnapshot(item);
        }

        /// <summary>Changes orders all at once (or not at all), then raises OrderChanged for each.</summary>
        internal void ChangeOrders(IEnumerable<Guid> orderIds, Action<Dictionary<Guid, OrderState>> change)
        {
            List<OrderSnapshot> changed;
            lock (Sync)
            {
                var ids = orderIds.ToList();
                var states = ids.ToDictionary(x => x, x => Orders.TryGetValue(x, out var state) ? state : throw new InvalidOperationException($"Order {x} not found."));
                var backups = states.ToDictionary(x => x.Key, x => x.Value.Clone());
                try
                {
                    change(states);
                }
                catch
                {
                    foreach (var backup in backups)
                    {
                        Orders[backup.Key] = backup.Value;
                    }

                    throw;
                }

                changed = states.Values.Select(x =>
                {
                    x.Revision++;
                    return x.Snapshot();
                }).ToList();
            }

            RaiseOrdersChanged(changed);
        }

        private void RaiseOrdersChanged(IEnumerable<OrderSnapshot> orders)
        {
            foreach (var order in orders)
            {
                _notifications.OrderChangedSubject.Raise(new EntityChangedEventArgs<IOrder>(order), this, "OrderChanged");
            }
        }

        private void ChangeScreen(IScreen screen)
        {
            lock (Sync)
            {
                CurrentScreen = screen;
            }

            Print($"[screen] {Describe(screen)}");
            _notifications.ScreenChangedSubject.Raise(screen, this, "ScreenChanged");
        }

        private static string Describe(IScreen screen) => screen switch
        {
            OrderEditScreen s => $"order edit screen, order #{s.Order.Number}",
            DeliveryOrderEditScreen s => $"delivery order edit screen, order #{s.Order.Number}",
            ClosedOrderScreen s => $"closed order screen, order #{s.Order.Number}",
            _ => screen.ToString()
        };

        /// <summary>
        /// A fiscal cheque (or refund cheque) for an order: a task from its lines, the processors' Before actions
        /// (a result's Sales replace the lines; an exception stops the cheque), print, register result, the fiscal
        /// number added to the order, the processors' After actions, OrderChanged. A correction runs the processors'
        /// correction actions instead.
        /// </summary>
        private bool DoCheque(Guid orderId, bool isRefund, bool fromAnotherDevice = false, CorrectionDocumentType? correction = null)
        {
            var viewManager = fromAnotherDevice ? null : ViewManager;
            ChequeTask task;
            CashRegister register;
            lock (Sync)
            {
                var state = Orders[orderId];
                var guest = state.Guests.FirstOrDefault()?.Name;
                task = correction.HasValue ? new Ffd11CorrectionTask { DocumentType = correction.Value } : new ChequeTask();
                task.OrderId = state.Id;
                task.OrderNumber = state.Number;
                task.IsRefund = isRefund;
                task.ResultSum = state.ResultSum;
                task.RoundSum = 0m;
                task.Sales = state.Items.Where(x => !x.Deleted).Select(x => new ChequeSale(
                    x.Product.Name + (x.Size != null ? " " + x.Size.Name : ""), x.Product.Code, x.Price, x.Amount, guest, null,
                    null, 0m, 0m, x.Price * x.Amount, null, null)
                {
                    ProductId = x.Product.Id
                }).ToList();
                register = (CashRegister)PointsOfSale.FirstOrDefault()?.CashRegister
                           ?? throw new InvalidOperationException("The terminal has no cash register.");
            }

            foreach (var processor in ProcessorsCopy())
            {
                try
                {
                    var result = task is Ffd11CorrectionTask correctionTask
                        ? processor.BeforeDoFfd11CorrectionOnPaymentOrderAction(correctionTask, register, viewManager)
                        : processor.BeforeDoChequeAction(task, register, new CashRegisterChequeExtensions(), viewManager);
                    if (result?.Sales != null)
                    {
                        task.Sales = result.Sales;
                    }
                }
                catch (Exception e)
                {
                    Print($"[host] {(correction.HasValue ? "correction" : "cheque")} cancelled by {processor.GetType().Name}: {e.Message}");
                    return false;
                }
            }

            RegisterPostResult postResult;
            List<OrderSnapshot> changed;
            lock (Sync)
            {
                var sum = task.Sales.Sum(x => x.Sum ?? 0m) - task.RoundSum;
                register.CashSum += isRefund ? -sum : sum;
                // The register never fails in this stub: every post result reads OK and takes the
                // next counter number. In the real front, the result is what the fiscal register
                // reports.
                postResult = new RegisterPostResult
                {
                    Message = "OK",
                    DocumentNumber = ++register.LastDocumentNumber,
                    CashSum = register.CashSum,
                    Session = CafeSession?.Number ?? 0
                };
                var state = Orders[orderId];
                state.FiscalChequeNumbers.Add(postResult.DocumentNumber);
                state.Revision++;
                changed = new List<OrderSnapshot> { state.Snapshot() };
            }

            var lines = new List<string>
            {
                $"[{(correction.HasValue ? "correction " + correction.Value.ToString().ToLowerInvariant() : isRefund ? "cheque refund" : "cheque sale")} #{postResult.DocumentNumber}] order #{task.OrderNumber}, register {register.Name}, session {postResult.Session}"
            };
            var n = 0;
            foreach (var sale in task.Sales)
            {
                lines.Add($"    {++n}. {sale.Name}: amount {Num(sale.Amount)}, price {Num(sale.Price)}, sum {Num(sale.Sum)}" +
                          (sale.Ffd12 == null
                              ? ""
                              : $", marking \"{sale.Ffd12.MarkingCode?.Replace("\u001d", "<GS>")}\" status {sale.Ffd12.Status} unit {sale.Ffd12.Unit}"));
            }

            lines.Add($"    total {Num(task.Sales.Sum(x => x.Sum ?? 0m))}");
            Print(string.Join(Environment.NewLine, lines));

            foreach (var processor in ProcessorsCopy())
            {
                RunAfter(processor, () =>
                {
                    if (task is Ffd11CorrectionTask correctionTask)
                        processor.AfterDoFfd11CorrectionOnPaymentOrderAction(correctionTask, postResult, register, viewManager);
                    else
                        processor.AfterDoChequeAction(task, postResult, register, _operations, viewManager);
                });
            }

            RaiseOrdersChanged(changed);
            return true;
        }

        private void RunAfter(IChequeTaskProcessor processor, Action after)
        {
            try
            {
                after();
            }
            catch (Exception e)
            {
                Print($"[host] {processor.GetType().Name} failed after the register operation: {e}");
            }
        }

        private List<IChequeTaskProcessor> ProcessorsCopy()
        {
            lock (Sync)
            {
                return ChequeTaskProcessors.ToList();
            }
        }

        private OrderSnapshot CurrentOrder()
        {
            lock (Sync)
            {
                return (CurrentOrderState ?? throw new InvalidOperationException("No order is open.")).Snapshot();
            }
        }

        private OrderState OrderByNumber(int number) =>
            Orders.Values.FirstOrDefault(x => x.Number == number) ?? throw new InvalidOperationException($"No order #{number}.");

        private OrderSnapshot OrderSnapshotByNumber(int number)
        {
            lock (Sync)
            {
                return OrderByNumber(number).Snapshot();
            }
        }

        private static ItemState Line(OrderState order, int line)
        {
            if (line < 1 || line > order.Items.Count) throw new InvalidOperationException($"Order #{order.Number} has no line {line}.");
            var item = order.Items[line - 1];
            if (item.Deleted) throw new InvalidOperationException($"Line {line} of order #{order.Number} is deleted.");
            return item;
        }

        private Product FindProduct(string idOrName)
        {
            if (Guid.TryParse(idOrName, out var id)) return ProductById(id);
            var matches = Products.Where(x => string.Equals(x.Name, idOrName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0)
                matches = Products.Where(x => x.Name.IndexOf(idOrName, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            return matches.Count == 1 ? matches[0] : throw new InvalidOperationException($"{(matches.Count == 0 ? "No" : "More than one")} product \"{idOrName}\".");
        }

        private static string Num(decimal? value) => value?.ToString("0.###", CultureInfo.InvariantCulture) ?? "-";

        #endregion
    }
}
