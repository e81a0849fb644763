// Stand-in for the host SDK: namespace Resto.Front.Api, written from the plug-in's callers only.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>What the host hands to a plug-in. The stand-in host (FrontHostStandIn.FrontHost) fills it.</summary>
    public static class PluginContext
    {
        public static ILog Log { get; internal set; }
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static IIntegrationService Integration { get; internal set; }

        internal static Action ShutdownHandler;

        /// <summary>The plug-in asks the host to stop it.</summary>
        public static void Shutdown() => ShutdownHandler?.Invoke();
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetApplicationVersion();
        string GetDataStorageDirectoryPath();
    }

    public interface IBarcodeScannedNotification
    {
        /// <summary>The handler returns true when it has handled the barcode.</summary>
        IDisposable Subscribe(Func<(string barcode, IOrder order, IOperationService os, IViewManager vm), bool> handler);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<EntityChangedEventArgs<ICafeSession>> CafeSessionChanged { get; }
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<(IOrder originalOrder, Guid[] newOrderIds, IUser user)> OrderSplittedByCashRegisters { get; }
        IBarcodeScannedNotification OrderEditBarcodeScanned { get; }
        IObservable<(IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService os, IViewManager vm)> BeforeDoCheque { get; }
        IObservable<(IOrder order, IUser user, IOperationService os, IViewManager vm)> BeforeOrderBill { get; }
        IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
    }

    public interface IOperationService
    {
        // Orders
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        void TryEditCurrentOrder(Action<(IOrder order, IOperationService os, IViewManager vm)> editAction);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession editSession, ICredentials credentials);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuestItem guest,
            IProductSize productSize, ICredentials credentials, decimal? price = null);

        // Reserves
        IReserve GetReserveById(Guid reserveId);
        void ChangeReserveGuestsCount(int guestsCount, IReserve reserve, ICredentials credentials);

        // Assortment
        IProduct GetProductById(Guid productId);
        IProduct TryGetProductById(Guid productId);
        IEnumerable<IProduct> GetAllProducts();
        IEnumerable<IProductSize> GetProductScaleSizes(IProductScale scale);

        // Terminal and organization
        ITerminal GetHostTerminal();
        ITerminalSettings GetHostTerminalSettings();
        IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale();
        ICafeSession TryGetCafeSessionByCashRegister(ICashRegister cashRegister);
        IRestaurant GetHostRestaurant();
        ITerminalsGroup GetHostTerminalsGroup();

        // Security
        ICredentials AuthenticateByPin(string pin);

        // UI hooks and registrations
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback);

        /// <summary>The plug-in passes (false, true) for the two flags; the callers tell nothing more of them.</summary>
        (Guid buttonId, IDisposable subscription) AddButtonToDeliveryOrderEditScreen(string caption, bool flag1, bool flag2,
            Action<(IDeliveryOrder order, IOperationService os, IViewManager vm, (Guid productId, string text, bool isPublic, string extDataType) context)> callback);

        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);
        IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName,
            Func<(TRequest request, string callerName, int callerId, Guid callerGuid), TResponse> handler);
        IEnumerable<(int pluginId, string pluginName, string operationName)> GetExternalOperations();
        TResponse CallExternalOperation<TRequest, TResponse>(int pluginId, string pluginName, string operationName, TRequest request);

        // Messages
        void AddNotificationMessage(string message, string externalId, TimeSpan timeout);
        void AddErrorMessage(string message, string externalId, TimeSpan? timeout = null);
        void AddWarningMessage(string message, string externalId, TimeSpan? timeout = null);

        // Printing
        IPrinterRef TryGetReceiptChequePrinter();
        void Print(IPrinterRef printer, XElement document);
    }
}
