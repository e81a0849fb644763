/*
 * Registers four external operations under the event key "MarkingOperations", each backed by an
 * ExternalOperations method, and unregisters them in Dispose. Each registration handle starts as
 * Disposable.Empty, which marks it as not registered. Dispose releases only handles that are not
 * empty and resets them to Disposable.Empty, so registration can run again afterwards. A shared
 * static MemoryCache is trimmed at registration, by an hourly static timer, on disposal and
 * through the public ClearCache overload. TestOperations calls three of the operations directly
 * with empty Guids and the text "TEST" and writes any exception to the console.
 */
using System;
using System.Reactive.Disposables;
using System.Runtime.Caching;
using System.Threading;
using Get.Front.SoldaFen.Models.Helpers;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class ExternalWaiterInstance : IDisposable
    {
        /// <summary>
        /// Static, so every instance shares one cache; it is named after the class and gets an
        /// empty configuration collection.
        /// </summary>
        public static readonly MemoryCache MemoryCache = new MemoryCache(nameof(ExternalWaiterInstance), new System.Collections.Specialized.NameValueCollection());
        private IDisposable IsProductMarked { get; set; } = Disposable.Empty;
        private IDisposable GetOrderItemMarkingCode { get; set; } = Disposable.Empty;
        private IDisposable SetOrderItemMarkingCode { get; set; } = Disposable.Empty;
        private IDisposable OnlineCheck { get; set; } = Disposable.Empty;

        /// <summary>
        /// Shared by all instances; it is created only when null, and the Dispose of any instance
        /// stops it and sets it to null.
        /// </summary>
        private static Timer _cacheTimer;
        /// <summary>
        /// Each operation is registered only while its handle is still Disposable.Empty. A second
        /// call keeps the existing registrations and the existing trim timer.
        /// </summary>
        public void RegisterWaiterInstance()
        {
            PluginContext.Log.Info("Start register waiter instance");
            ClearCache(null);
            // The first tick comes one hour after creation, then every hour; the null state is
            // ignored by ClearCache(object).
            _cacheTimer = _cacheTimer ?? new Timer(ClearCache, null, new TimeSpan(1, 0, 0), new TimeSpan(1, 0, 0));
            this.IsProductMarked = this.IsProductMarked.Equals(Disposable.Empty) ? 
                PluginContext.Operations.RegisterExternalOperation<Guid, bool>(
                eventKey: "MarkingOperations",
                operationName: "IsProductMarked",
                body: ExternalOperations.IsProductMarked) : this.IsProductMarked;

            this.GetOrderItemMarkingCode = this.GetOrderItemMarkingCode.Equals(Disposable.Empty) ? 
                PluginContext.Operations.RegisterExternalOperation<(Guid, Guid), string>(
                eventKey: "MarkingOperations",
                operationName: "GetOrderItemMarkingCode",
                body: ExternalOperations.GetOrderItemMarkingCode) : this.GetOrderItemMarkingCode;

            this.SetOrderItemMarkingCode = this.SetOrderItemMarkingCode.Equals(Disposable.Empty) ? 
                PluginContext.Operations.RegisterExternalOperation<(Guid, Guid, string, string), bool>(
                eventKey: "MarkingOperations",
                operationName: "SetOrderItemMarkingCode",
                body: ExternalOperations.SetOrderItemMarkingCode) : this.SetOrderItemMarkingCode;

            this.OnlineCheck = this.OnlineCheck.Equals(Disposable.Empty) ? 
                PluginContext.Operations.RegisterExternalOperation<string, string>(
                eventKey: "MarkingOperations",
                operationName: "OnlineCheck",
                body: ExternalOperations.CheckMark) : this.OnlineCheck;
        }

        public void Dispose()
        {
            PluginContext.Log.Info("ExternalWaiterInstance dispose");
            // Handles that were never registered are skipped, so Dispose can be called more than
            // once without unregistering anything twice.
            if(this.IsProductMarked != null && !this.IsProductMarked.Equals(Disposable.Empty))
            {
                this.IsProductMarked?.Dispose();
                this.IsProductMarked = Disposable.Empty;
            }
            if (this.GetOrderItemMarkingCode != null && !this.GetOrderItemMarkingCode.Equals(Disposable.Empty))
            {
                this.GetOrderItemMarkingCode?.Dispose();
                this.GetOrderItemMarkingCode = Disposable.Empty;
            }
            if (this.SetOrderItemMarkingCode != null && !this.SetOrderItemMarkingCode.Equals(Disposable.Empty))
            {
                this.SetOrderItemMarkingCode?.Dispose();
                this.SetOrderItemMarkingCode = Disposable.Empty;
            }
            if (this.OnlineCheck != null && !this.OnlineCheck.Equals(Disposable.Empty))
            {
                this.OnlineCheck?.Dispose();
                this.OnlineCheck = Disposable.Empty;
            }
            // The timer is static, so disposing any instance stops the hourly trim for every
            // instance and lets the next registration create a new timer.
            if (_cacheTimer != null && !_cacheTimer.Equals(Disposable.Empty))
            {
                _cacheTimer?.Dispose();
                _cacheTimer = null;
            }
            ClearCache(null);
        }

        /// <summary>
        /// The tuple argument is ignored. A null literal cannot convert to the value-tuple
        /// parameter, so the inner call binds to ClearCache(object) and does not recurse.
        /// </summary>
        public static void ClearCache((IViewManager, IReceiptPrinter) obj)
        {
            ClearCache(null);
        }

        private static void ClearCache(object state)
        {
            // Trim takes a percentage of entries to remove, so 100 empties the cache on each call.
            MemoryCache.Trim(100);
        }

        /// <summary>
        /// Uses empty Guids and the text "TEST" as inputs; exceptions are printed to the console
        /// and not rethrown.
        /// </summary>
        public static void TestOperations((IViewManager, IReceiptPrinter) obj)
        {
            try
            {
                var markStatus = ExternalOperations.IsProductMarked((Guid.Empty, "TEST", 1, Guid.Empty));
                var markingCode = ExternalOperations.GetOrderItemMarkingCode(((Guid.Empty, Guid.Empty), "TEST", 1, Guid.Empty));
                // The online check takes its request as JSON, so a MarkCheckRequest with mark
                // "TEST" and an empty product id is serialized first.
                var onlineCheck = ExternalOperations.CheckMark((JsonConvert.SerializeObject(new MarkCheckRequest { CommodityMark = "TEST", ProductId = Guid.Empty }), "TEST", 1, Guid.Empty));

            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
    }
}
