/*
 * Registers four external operations in the "MarkingOperations" group with the plugin API and
 * keeps each registration handle, so a repeated registration is skipped and Dispose can release
 * them. A process-wide MemoryCache is trimmed by 100 percent, which empties it: at registration,
 * hourly by a shared static timer, on disposal, and when the check data is cleared. CodesCheckData
 * holds ValidateResponse entries by string key and is only emptied here. TestOperations calls
 * three handlers directly with test values and writes any exception to the console.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reactive.Disposables;
using System.Runtime.Caching;
using System.Threading;
using Get.Front.SoldaFen.ApiClients.Helpers;
using Get.Front.SoldaFen.Services.Integrations.Plugins.Models;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace Get.Front.SoldaFen.Services.IntegrationServices.Plugins.Models
{
    public class ExternalWaiterInstance : IDisposable
    {
        /// <summary>
        /// One cache for the whole process, created with default settings; every trim in this class
        /// removes 100 percent of its entries.
        /// </summary>
        public static readonly MemoryCache MemoryCache = new MemoryCache(nameof(ExternalWaiterInstance), new NameValueCollection());

        /// <summary>
        /// Disposable.Empty marks a handle as not registered, which is how registration skips
        /// duplicates and Dispose skips releasing.
        /// </summary>
        private IDisposable IsProductMarked { get; set; } = Disposable.Empty;

        private IDisposable GetOrderItemMarkingCode { get; set; } = Disposable.Empty;

        private IDisposable SetOrderItemMarkingCode { get; set; } = Disposable.Empty;

        private IDisposable OnlineCheck { get; set; } = Disposable.Empty;

        /// <summary>
        /// Never null; this class only empties it, in Dispose and ClearCodesCheckData.
        /// </summary>
        [NotNull] public Dictionary<string, ValidateResponse> CodesCheckData { get; } = new Dictionary<string, ValidateResponse>();

        /// <summary>
        /// Static, so one timer serves every instance: the first registration creates it, and any
        /// instance's Dispose stops it and resets it to null so a later registration starts a new
        /// one.
        /// </summary>
        private static Timer _cacheTimer;

        public void RegisterWaiterInstance()
        {
            PluginContext.Log.Info($"Start register waiter instance");

            // Trims the cache at once, then every hour after a one-hour delay. A repeated call
            // keeps the running timer.
            ClearCache(null);
            _cacheTimer ??= new Timer(ClearCache, null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));

            // Registers only while the handle is still Disposable.Empty, so a second call keeps
            // the existing registration instead of adding a duplicate.
            IsProductMarked = IsProductMarked.Equals(Disposable.Empty)
                ? PluginContext.Operations.RegisterExternalOperation<Guid, bool>("MarkingOperations", "IsProductMarked", ExternalOperations.IsProductMarked)
                : IsProductMarked;

            GetOrderItemMarkingCode = GetOrderItemMarkingCode.Equals(Disposable.Empty)
                ? PluginContext.Operations.RegisterExternalOperation<(Guid, Guid), string>("MarkingOperations", "GetOrderItemMarkingCode", ExternalOperations.GetOrderItemMarkingCode)
                : GetOrderItemMarkingCode;

            SetOrderItemMarkingCode = SetOrderItemMarkingCode.Equals(Disposable.Empty)
                ? PluginContext.Operations.RegisterExternalOperation<(Guid, Guid, string, string), bool>("MarkingOperations", "SetOrderItemMarkingCode", ExternalOperations.SetOrderItemMarkingCode)
                : SetOrderItemMarkingCode;


            // The operation exposed as OnlineCheck is served by ExternalOperations.CheckMark,
            // taking and returning strings.
            OnlineCheck = OnlineCheck.Equals(Disposable.Empty)
                ? PluginContext.Operations.RegisterExternalOperation<string, string>("MarkingOperations", "OnlineCheck", ExternalOperations.CheckMark)
                : OnlineCheck;
        }

        public void Dispose()
        {
            PluginContext.Log.Info($"ExternalWaiterInstance dispose");
            CodesCheckData.Clear();

            // Each handle is released once and reset to Disposable.Empty, so Dispose can run twice
            // and a later RegisterWaiterInstance registers again.
            if (IsProductMarked != null && !IsProductMarked.Equals(Disposable.Empty))
            {
                IsProductMarked?.Dispose();
                IsProductMarked = Disposable.Empty;
            }

            if (GetOrderItemMarkingCode != null && !GetOrderItemMarkingCode.Equals(Disposable.Empty))
            {
                GetOrderItemMarkingCode?.Dispose();
                GetOrderItemMarkingCode = Disposable.Empty;
            }

            if (SetOrderItemMarkingCode != null && !SetOrderItemMarkingCode.Equals(Disposable.Empty))
            {
                SetOrderItemMarkingCode?.Dispose();
                SetOrderItemMarkingCode = Disposable.Empty;
            }

            if (OnlineCheck !=  null && !OnlineCheck.Equals(Disposable.Empty))
            {
                OnlineCheck?.Dispose();
                OnlineCheck = Disposable.Empty;
            }

            if (_cacheTimer != null && !_cacheTimer.Equals(Disposable.Empty))
            {
                _cacheTimer?.Dispose();
                _cacheTimer = null;
            }

            // Empties the shared cache for all instances, not only entries tied to this one.
            ClearCache(null);
        }

        /// <summary>
        /// Same trim as the private overload; the tuple argument is ignored.
        /// </summary>
        public static void ClearCache((IViewManager ViewManager, IReceiptPrinter ReceiptPrinter) obj)
        {
            MemoryCache.Trim(100);
        }

        /// <summary>
        /// Its signature fits TimerCallback, which lets the hourly timer call it; state is unused.
        /// </summary>
        private static void ClearCache(object state)
        {
            MemoryCache.Trim(100);
        }

        public void ClearCodesCheckData()
        {
            CodesCheckData.Clear();
            // The cached OnlineCheck answers carry the request ids cleared above, so they go too.
            ClearCache(null);
        }

        /// <summary>
        /// Calls three handlers directly rather than through the registrations, with empty Guids
        /// and TEST values; results are discarded and any exception is only written to the console.
        /// </summary>
        public static void TestOperations((IViewManager ViewManager, IReceiptPrinter ReceiptPrinter) obj)
        {
            try
            {
                var markResult = ExternalOperations.IsProductMarked((Guid.Empty, "TEST", 1, Guid.Empty));
                var markingCodeResult = ExternalOperations.GetOrderItemMarkingCode(((Guid.Empty, Guid.Empty), "TEST", 1, Guid.Empty));
                // The first tuple item is a MarkCheckRequest serialized to JSON.
                var checkMarkResult = ExternalOperations.CheckMark((JsonConvert.SerializeObject(new MarkCheckRequest(){CommodityMark = "TEST", ProductId = Guid.Empty}), "TEST",
                    1,
                    Guid.Empty));
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
    }
}
