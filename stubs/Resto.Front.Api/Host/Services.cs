// Stand-in for the POS host: the services behind PluginContext (log, integration, notifications, view manager,
// edit sessions). Written from the plug-in's callers only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace FrontHostStandIn
{
    internal sealed class HostLog : ILog
    {
        private readonly FrontHost _host;

        public HostLog(FrontHost host) => _host = host;

        /// <summary>
        /// Log lines go to the host's printed output rather than to the plug-in log file the real
        /// host writes.
        /// </summary>
        public void Info(string message) => _host.Print("[log INFO] " + message);
        public void Warn(string message) => _host.Print("[log WARN] " + message);
        public void Error(string message) => _host.Print("[log ERROR] " + message);
        public void Error(string message, Exception exception) => _host.Print("[log ERROR] " + message + Environment.NewLine + exception);
    }

    internal sealed class HostIntegration : IIntegrationService
    {
        private readonly FrontHost _host;

        public HostIntegration(FrontHost host) => _host = host;

        public string GetApplicationVersion() => _host.ApplicationVersion;
        public string GetDataStorageDirectoryPath() => _host.DataStorageDirectory;
    }

    /// <summary>
    /// A notification stream. The host raises it synchronously on the thread that did what raises it.
    /// </summary>
    internal sealed class HostSubject<T> : IObservable<T>
    {
        private readonly object _gate = new object();
        private volatile IObserver<T>[] _observers = new IObserver<T>[0];

        public IDisposable Subscribe(IObserver<T> observer)
        {
            lock (_gate)
            {
                _observers = _observers.Concat(new[] { observer }).ToArray();
            }

            return new Unsubscriber(() =>
            {
                lock (_gate)
                {
                    _observers = _observers.Where(x => x != observer).ToArray();
                }
            });
        }

        /// <summary>Raises to every subscriber; an exception thrown by a subscriber propagates (it cancels the host's action).</summary>
        public void RaiseCancellable(T value)
        {
            foreach (var observer in _observers)
            {
                observer.OnNext(value);
            }
        }

        /// <summary>Raises to every subscriber; the host logs a subscriber's exception and goes on.</summary>
        public void Raise(T value, FrontHost host, string what)
        {
            foreach (var observer in _observers)
            {
                try
                {
                    observer.OnNext(value);
                }
                catch (Exception e)
                {
                    host.Print($"[host] a plug-in handler of {what} failed: {e}");
                }
            }
        }
    }

    internal sealed class BarcodeNotification : IBarcodeScannedNotification
    {
        private readonly object _gate = new object();
        private volatile Func<(string, IOrder, IOperationService, IViewManager), bool>[] _handlers =
            new Func<(string, IOrder, IOperationService, IViewManager), bool>[0];

        public IDisposable Subscribe(Func<(string barcode, IOrder order, IOperationService os, IViewManager vm), bool> handler)
        {
            lock (_gate)
            {
                _handlers = _handlers.Concat(new[] { handler }).ToArray();
            }

            return new Unsubscriber(() =>
            {
                lock (_gate)
                {
                    _handlers = _handlers.Where(x => x != handler).ToArray();
                }
            });
        }

        /// <summary>Offers the barcode to the subscribers in turn until one handles it.</summary>
        public bool Raise((string, IOrder, IOperationService, IViewManager) value, FrontHost host)
        {
            foreach (var handler in _handlers)
            {
                try
                {
                    if (handler(value))
                    {
                        return true;
                    }
                }
                catch (Exception e)
                {
                    host.Print($"[host] a plug-in barcode handler failed: {e}");
                }
            }

            return false;
        }
    }

    internal sealed class HostNotifications : INotificationService
    {
        public readonly HostSubject<EntityChangedEventArgs<IOrder>> OrderChangedSubject = new HostSubject<EntityChangedEventArgs<IOrder>>();
        public readonly HostSubject<EntityChangedEventArgs<ICafeSession>> CafeSessionChangedSubject = new HostSubject<EntityChangedEventArgs<ICafeSession>>();
        public readonly HostSubject<IScreen> ScreenChangedSubject = new HostSubject<IScreen>();
        public readonly HostSubject<(IOrder, Guid[], IUser)> OrderSplittedSubject = new HostSubject<(IOrder, Guid[], IUser)>();
        public readonly BarcodeNotification Barcode = new BarcodeNotification();
        public readonly HostSubject<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)> BeforeDoChequeSubject =
            new HostSubject<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)>();
        public readonly HostSubject<(IOrder, IUser, IOperationService, IViewManager)> BeforeOrderBillSubject =
            new HostSubject<(IOrder, IUser, IOperationService, IViewManager)>();
        public readonly HostSubject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> NavigatingSubject =
            new HostSubject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => OrderChangedSubject;
        public IObservable<EntityChangedEventArgs<ICafeSession>> CafeSessionChanged => CafeSessionChangedSubject;
        public IObservable<IScreen> ScreenChanged => ScreenChangedSubject;
        public IObservable<(IOrder originalOrder, Guid[] newOrderIds, IUser user)> OrderSplittedByCashRegisters => OrderSplittedSubject;
        public IBarcodeScannedNotification OrderEditBarcodeScanned => Barcode;
        public IObservable<(IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService os, IViewManager vm)> BeforeDoCheque => BeforeDoChequeSubject;
        public IObservable<(IOrder order, IUser user, IOperationService os, IViewManager vm)> BeforeOrderBill => BeforeOrderBillSubject;
        public IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => NavigatingSubject;
    }

    /// <summary>
    /// Popups: printed, and answered from the host's queue of answers. An empty queue gives the cancel answer.
    /// </summary>
    internal sealed class HostViewManager : IViewManager
    {
        private readonly FrontHost _host;

        public HostViewManager(FrontHost host) => _host = host;

        private static string OneLine(string text) => (text ?? "").Replace("\r", "").Replace("\n", " / ");

        /// <summary>
        /// selectedIndex and buttonWidth are ignored here; the real host preselects that item and
        /// sizes the buttons. The queued answer may be an index or an item's text
        /// (case-insensitive), and an unknown or out-of-range answer gives -1, the same as cancel.
        /// </summary>
        public int ShowChooserPopup(string title, IEnumerable<string> items, int selectedIndex = -1, ButtonWidth buttonWidth = ButtonWidth.Small)
        {
            var list = (items ?? Enumerable.Empty<string>()).ToList();
            _host.Print($"[popup chooser] {OneLine(title)}");
            for (var i = 0; i < list.Count; i++)
            {
                _host.Print($"    {i}) {OneLine(list[i])}");
            }

            var answer = _host.TakeAnswer();
            var index = -1;
            if (answer != null && !int.TryParse(answer, NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
            {
                index = list.FindIndex(x => string.Equals(x, answer, StringComparison.OrdinalIgnoreCase));
            }

            if (index < -1 || index >= list.Count)
            {
                index = -1;
            }

            _host.Print($"    -> {(index == -1 ? "-1 (cancel)" : $"{index} ({OneLine(list[index])})")}");
            return index;
        }

        public void ShowOkPopup(string title, string message)
        {
            _host.Print($"[popup ok] {OneLine(title)}" + Environment.NewLine + "    " + (message ?? "").Replace("\r", "").Replace("\n", Environment.NewLine + "    "));
        }

        public void ShowErrorPopup(string message)
        {
            _host.Print($"[popup error] {OneLine(message)}");
        }

        public bool ShowYesNoPopup(string title, string message)
        {
            _host.Print($"[popup yes/no] {OneLine(title)}: {OneLine(message)}");
            var answer = _host.TakeAnswer();
            var yes = IsOneOf(answer, "yes", "y", "да", "true", "retry");
            _host.Print($"    -> {(yes ? "yes" : "no")}");
            return yes;
        }

        public bool ShowRetryCancelPopup(string title, string message, string retryButtonText, string cancelButtonText)
        {
            _host.Print($"[popup retry/cancel] {OneLine(title)}: {OneLine(message)} [{OneLine(retryButtonText)} | {OneLine(cancelButtonText)}]");
            var answer = _host.TakeAnswer();
            var retry = IsOneOf(answer, "retry", "yes", "y", "true");
            _host.Print($"    -> {(retry ? OneLine(retryButtonText) : OneLine(cancelButtonText))}");
            return retry;
        }

        public bool? ShowRetryIgnoreCancelPopup(string title, string message, string retryButtonText, string ignoreButtonText, string cancelButtonText)
        {
            _host.Print($"[popup retry/ignore/cancel] {OneLine(title)}: {OneLine(message)} [{OneLine(retryButtonText)} | {OneLine(ignoreButtonText)} | {OneLine(cancelButtonText)}]");
            var answer = _host.TakeAnswer();
            bool? result = IsOneOf(answer, "retry", "yes", "true") ? true : IsOneOf(answer, "ignore", "no", "false") ? false : (bool?)null;
            _host.Print($"    -> {(result == true ? OneLine(retryButtonText) : result == false ? OneLine(ignoreButtonText) : OneLine(cancelButtonText))}");
            return result;
        }

        public InputDialogResult ShowInputDialog(string title, InputDialogTypes type, int? initialValue)
        {
            _host.Print($"[popup input {type}] {OneLine(title)} (initial {initialValue})");
            var answer = _host.TakeAnswer();
            if (answer != null && int.TryParse(answer, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
            {
                _host.Print($"    -> {number}");
                return new NumberInputDialogResult(number);
            }

            _host.Print("    -> cancel");
            return null;
        }

        /// <summary>
        /// Only the title is used: initialText, maxLength and the flags are ignored, so an answer
        /// longer than maxLength is returned whole, whereas the real on-screen keyboard limits
        /// input to maxLength.
        /// </summary>
        public string ShowKeyboard(string title, string initialText, bool flag1, int maxLength, bool flag2, bool flag3, object arg7, object arg8)
        {
            _host.Print($"[popup keyboard] {OneLine(title)}");
            var answer = _host.TakeAnswer();
            _host.Print($"    -> {(answer == null ? "cancel" : answer)}");
            return answer;
        }

        private static bool IsOneOf(string answer, params string[] words) =>
            answer != null && words.Any(x => string.Equals(x, answer.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Edits of orders, collected and applied together by SubmitChanges.</summary>
    internal sealed class EditSession : IEditSession
    {
        internal readonly List<(Guid orderId, Action<OrderState> apply)> Changes = new List<(Guid, Action<OrderState>)>();

        public bool HasChanges => Changes.Count > 0;

        public void AddOrderExternalData(string key, ExternalDataItem data, IOrder order)
        {
            if (string.IsNullOrEmpty(key) || data == null) throw new ArgumentNullException(string.IsNullOrEmpty(key) ? nameof(key) : nameof(data));
            Changes.Add((OrderId(order), o => o.ExternalData[key] = data));
        }

        public void SplitOrderCookingItem(decimal amount, IOrder order, IOrderProductItem item)
        {
            var itemId = ItemId(item);
            Changes.Add((OrderId(order), o =>
            {
                var line = FrontHost.LiveItem(o, itemId);
                if (amount <= 0 || amount >= line.Amount)
                {
                    throw new InvalidOperationException($"Cannot split {amount} off an item of amount {line.Amount}.");
                }

                line.Amount -= amount;
                var split = line.Clone();
                split.Id = FrontHost.NewItemId();
                split.Amount = amount;
                o.Items.Add(split);
            }));
        }

        public void SetOpenPrice(decimal price, IOrderProductItem item, IOrder order)
        {
            var itemId = ItemId(item);
            Changes.Add((OrderId(order), o => FrontHost.LiveItem(o, itemId).Price = price));
        }

        public void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItemStub item, IOrder order)
        {
            var itemId = ItemId(item as IOrderProductItem);
            Changes.Add((OrderId(order), o =>
            {
                if (amount <= 0) throw new InvalidOperationException($"Amount {amount} is not allowed.");
                FrontHost.LiveItem(o, itemId).Amount = amount;
            }));
        }

        public void DeleteOrderItem(IOrder order, IOrderProductItem item)
        {
            var itemId = ItemId(item);
            Changes.Add((OrderId(order), o => FrontHost.LiveItem(o, itemId).Deleted = true));
        }

        private static Guid OrderId(IOrder order) => order?.Id ?? throw new ArgumentNullException(nameof(order));
        private static Guid ItemId(IOrderProductItem item) => item?.Id ?? throw new ArgumentNullException(nameof(item));
    }
}
