/*
 * Rewrites the sales lines of a fiscal cheque task: each line whose product appears in the order's
 * draft (keg) or marked-bottle external data is replaced by per-unit lines that carry the pour
 * volume or the bottle marking data, and it also runs the hard-alcohol fiscalization calls for an
 * order. On the cheque path, TryGetRawSalesForProcessing supplies a copy of the order's original
 * lines from a static per-order cache. ProcessSales then splits multi-count external entries into
 * single units and swaps matching lines for the lines built by GenerateChequeData.
 * ValidateSalesSum last moves any rounding difference onto one marked line, or throws. The keg and
 * bottle lists are changed in place: entries are split and flagged Processing as they are used, so
 * a list reused in a second run finds its entries already flagged. The static hard-alcohol methods
 * call the LanroVel API client to pre-finalize, fiscalize and return orders, and keep a static
 * list of fiscalized order ids that the refund path reads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Runtime.Remoting.Lifetime;
using System.Security.Permissions;
using System.Windows;
using FuzzySharp;
using Get.Front.SoldaFen.ApiClients.LanroVelApiClient;
using Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.Helpers;
using Get.Front.SoldaFen.HardAlco.Helpers;
using Get.Front.SoldaFen.Services.IikoServices.Enums;
using Get.Front.SoldaFen.Services.IikoServices.Models;
using Get.Front.SoldaFen.Services.IntegrationServices.Sentry;
using Get.Front.SoldaFen.Services.IntegrationServices.Sentry.Enums;
using LiteDB;
using Newtonsoft.Json;
using PostSharp.Aspects.Advices;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Get.Front.SoldaFen.Services.IikoServices.Helper;

class ChequeTaskHelper : IDisposable
{
    /// <summary>
    /// Default ItemCategory given to every generated line whose source line has an empty
    /// ItemCategory; a non-empty source value is always kept.
    /// </summary>
    private const string ItemCategory = "31";

    internal ChequeTaskHelper() { }

    #region Raw-снапшот строк чека (защита от повторного разлива)

    /// <summary>
    /// Сырой список строк чека и сумма чека, сохранённые при первой обработке заказа.
    /// Нужны для того, чтобы повторная обработка чека того же заказа не запускала
    /// повторный разлив, а работала с исходными строками.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, RawChequeSnapshot> RawSnapshots =
        new ConcurrentDictionary<Guid, RawChequeSnapshot>();

    /// <summary>
    /// One cached entry per order id in RawSnapshots. The dictionary is static, so it is shared by
    /// every helper instance and thread, and an entry stays until ClearRawSnapshot removes it or a
    /// changed sum or composition overwrites it.
    /// </summary>
    private sealed class RawChequeSnapshot
    {
        public List<ChequeSale> Sales { get; set; }

        public decimal ResultSum { get; set; }

        /// <summary>
        /// Text built by BuildCompositionFingerprint; the cache counts as valid only while both
        /// this string and ResultSum equal the current task's values.
        /// </summary>
        public string CompositionFingerprint { get; set; }
    }

    /// <summary>
    /// Возвращает сырые строки для повторной обработки: либо из кэша, либо из исходного
    /// BillTask.Sales. Если сумма или состав заказа изменились, снапшот перезаписывается
    /// новым — сырьё берётся актуальное.
    /// Возвращает false, если для этого вызова обработка пропускается полностью
    /// (вход распознан как уже обработанный, а кэш недоступен).
    /// </summary>
    internal static bool TryGetRawSalesForProcessing(ChequeTask chequeTask,
                                                     List<KegExternalDataObject> kegsList,
                                                     List<MarkingProductExternalDataObject> bottleList,
                                                     out List<ChequeSale> sales)
    {
        // Copies the incoming lines into a new list, so later work on the cache never touches
        // chequeTask.Sales itself; a null Sales becomes an empty list.
        var baseSales = chequeTask.Sales?.ToList() ?? new List<ChequeSale>();
        var fingerprint = BuildCompositionFingerprint(kegsList, bottleList);

        // A missing entry leaves snapshot null, which makes cacheValid false below.
        RawSnapshots.TryGetValue(chequeTask.OrderId, out var snapshot);
        var cacheValid = snapshot != null &&
                         snapshot.ResultSum == chequeTask.ResultSum &&
                         snapshot.CompositionFingerprint == fingerprint;

        // The already-split check runs only on a cache miss. With a valid snapshot the stored raw
        // lines are used even if the incoming lines were already rewritten.
        if (!cacheValid)
        {
            // Кэш недоступен, а входящие строки уже разлиты: повторно их не разливаем.
            if (IsAlreadyPluginSplit(baseSales, kegsList, bottleList))
            {
                // In this case the caller gets false and a null list and has to skip the rewrite
                // for this call.
                PluginContext.Log.Warn(
                    $"Снапшот сырого чека недоступен, а вход распознан как уже разлитый " +
                    $"(заказ {chequeTask.OrderId}). Отдаём строки без повторного разлива.");
                sales = null;
                return false;
            }

            // The stored lines are clones, so edits to the incoming lines after this call cannot
            // change the cache.
            snapshot = new RawChequeSnapshot
            {
                Sales = baseSales.Select(CloneSale).ToList(),
                ResultSum = chequeTask.ResultSum,
                CompositionFingerprint = fingerprint
            };
            // The indexer replaces any stale snapshot for the same order, for example after
            // ResultSum has changed.
            RawSnapshots[chequeTask.OrderId] = snapshot;
        }

        // Hands out fresh clones on every call. ProcessSales adds and removes lines in place, so
        // returning the cached list itself would corrupt it for the next pass.
        sales = snapshot.Sales.Select(CloneSale).ToList();
        return true;
    }

    /// <summary>
    /// Удаляет сырой снапшот заказа.
    /// </summary>
    internal static void ClearRawSnapshot(Guid orderId)
    {
        // Removing an id that is not present does nothing.
        RawSnapshots.TryRemove(orderId, out _);
    }

    /// <summary>
    /// Builds an order-independent text key for the external data, so the same kegs and bottles
    /// listed in another order give the same key.
    /// </summary>
    private static string BuildCompositionFingerprint(List<KegExternalDataObject> kegsList,
                                                      List<MarkingProductExternalDataObject> bottleList)
    {
        // Keg entries with a null Dish are skipped. Invariant culture keeps decimals such as a 0.5
        // volume printed with a dot whatever the machine culture is.
        var kegParts = (kegsList ?? new List<KegExternalDataObject>())
            .Where(k => k?.Dish != null)
            .Select(k => string.Format(CultureInfo.InvariantCulture, "K:{0}:{1}:{2}", k.Dish.Id, k.Count, k.FirstVolume));
        // A null list counts as empty, so a null list and an empty list give the same key.
        var bottleParts = (bottleList ?? new List<MarkingProductExternalDataObject>())
            .Select(b => string.Format(CultureInfo.InvariantCulture, "B:{0}:{1}", b.ProductId, b.Count));
        // Ordinal sorting of the parts removes list order. One keg with Count 2 and one bottle
        // gives "B:<id>:1|K:<id>:2:<volume>", because "B" sorts before "K".
        return string.Join("|", kegParts.Concat(bottleParts).OrderBy(x => x, StringComparer.Ordinal));
    }

    /// <summary>
    /// Makes a field-by-field copy so cached and working lines never share the same ChequeSale
    /// object.
    /// </summary>
    private static ChequeSale CloneSale(ChequeSale s)
    {
        // The constructor sets the core values. The reflection loop then copies every public
        // read/write property with a public setter, such as ProductId or Ffd12, so settable
        // properties carry over too. Reference-typed property values are assigned as they are, so
        // the copy and the original share those objects.
        var clone = new ChequeSale(s.Name, s.Code, s.Price, s.Amount, s.GuestName, s.Section,
                                   s.Vat, s.DiscountSum, s.IncreaseSum, s.Sum, s.TaxId, s.TransferType);
        foreach (var prop in typeof(ChequeSale).GetProperties())
        {
            if (prop.CanRead && prop.CanWrite)
            {
                var setter = prop.GetSetMethod(true);
                if (setter != null && setter.IsPublic) prop.SetValue(clone, prop.GetValue(s));
            }
        }
        return clone;
    }

    /// <summary>
    /// Эвристика «вход уже прошёл наш разлив»: в строках чека с разливным товаром
    /// Amount равен объёму пролива из внешних данных и заполнен код маркировки ФФД 1.2;
    /// в строках с бутылочным товаром Amount равен 1 и заполнен код маркировки.
    /// </summary>
    private static bool IsAlreadyPluginSplit(List<ChequeSale> sales,
                                             List<KegExternalDataObject> kegsList,
                                             List<MarkingProductExternalDataObject> bottleList)
    {
        // Detects lines that were already rewritten by ProcessSales. An empty or null list is
        // never treated as already split.
        if (sales == null || sales.Count == 0) return false;

        var kegProductIds = new HashSet<Guid>((kegsList ?? new List<KegExternalDataObject>())
            .Where(k => k?.Dish != null).Select(k => k.Dish.Id));
        // Holds both the single-pour FirstVolume and the whole Volume of each keg entry, rounded
        // to three places, so a line amount of 0.5000 matches a FirstVolume of 0.5.
        var pourVolumes = new HashSet<decimal>((kegsList ?? new List<KegExternalDataObject>())
            .SelectMany(k => new[] { k.FirstVolume, k.Volume })
            .Where(v => v > 0)
            .Select(v => Math.Round(v, 3)));

        var kegSales = sales.Where(s => kegProductIds.Contains(s.ProductId)).ToList();
        // When any line belongs to a keg product, only the keg lines decide the answer, and the
        // bottle lines are not checked.
        if (kegSales.Any())
        {
            // Each keg line must have an amount equal to a known pour volume and a non-empty
            // marking code; a single line that fails makes the whole input count as raw.
            return kegSales.All(s => s.Amount.HasValue &&
                                     pourVolumes.Contains(Math.Round(s.Amount.Value, 3)) &&
                                     !string.IsNullOrEmpty(s.Ffd12?.MarkingCode));
        }

        // Used only when no line matches a keg product.
        var bottleProductIds = new HashSet<Guid>((bottleList ?? new List<MarkingProductExternalDataObject>())
            .Select(b => b.ProductId));
        var bottleSales = sales.Where(s => bottleProductIds.Contains(s.ProductId)).ToList();
        if (bottleSales.Any())
        {
            // Each bottle line must have Amount exactly 1 and a marking code.
            return bottleSales.All(s => s.Amount == 1 && !string.IsNullOrEmpty(s.Ffd12?.MarkingCode));
        }

        // No line belongs to any external product, so there is nothing to recognise as split.
        return false;
    }

    #endregion

    /// <summary>
    /// Only logs the refund and records the order id in IikoService.RefundedOrder; no cheque line
    /// is changed here.
    /// </summary>
    internal static void HandleRefundOrder(ChequeTask chequeTask, IOrder order)
    {
        PluginContext.Log.Info($"Возврат заказа #{order.Number}");
        IikoService.RefundedOrder.Add(chequeTask.OrderId);
    }

    /// <summary>
    /// Rewrites sales in place: matching lines are collected, external entries are split into
    /// single units, each matched line is expanded into new lines appended to sales, and the
    /// originals are removed at the end.
    /// </summary>
    internal void ProcessSales(Sentry sentry, List<ChequeSale> sales, List<KegExternalDataObject> kegsList,
                               List<MarkingProductExternalDataObject> bottleList, IViewManager viewManager)
    {
        // The lines are chosen by product id before the split. Splitting copies the ids, so the
        // matched set would be the same either way.
        var salesForDelete = GetSalesForDelete(sales, kegsList, bottleList);

        // Splitting runs before ProcessSale, which picks one unused single-count entry for each
        // generated line.
        PrepareExtDataForSale(kegsList, sentry);
        PrepareExtDataForSale(bottleList, sentry);

        sentry.LogSalesForDelete(salesForDelete);
        PluginContext.Log.Info("Найдены позиции для изменения марки " +
                               JsonConvert.SerializeObject(salesForDelete));

        // Iterates the separate salesForDelete list, so adding new lines to sales inside the loop
        // does not disturb this enumeration.
        foreach (var sale in salesForDelete)
        {
            ProcessSale(sentry, sale, kegsList, bottleList, sales, viewManager);
        }

        sentry.AddCustomSalesToScope(sales);

        // The originals are removed only after every replacement line has been added; the new
        // lines are not in salesForDelete and stay.
        RemoveOldSales(sales, salesForDelete);
    }

    /// <summary>
    /// Turns every entry with Count N into N entries of Count 1. For kegs, each piece gets Volume
    /// divided by the original count. Example: Count 3, Volume 1.5, FirstVolume 0.5 gives two new
    /// entries with Volume 0.5, and the original ends with Count 1 and Volume 0.5 × 1 = 0.5.
    /// </summary>
    private void PrepareExtDataForSale<T>(List<T> list, Sentry sentry) where T : ExternalProductData, new()
    {
        sentry?.AddBreadcrumb(new Dictionary<string, string>
            {
                {"Editing List", JsonConvert.SerializeObject(list)}
            },
            "Разделение extData для подставления в чек",
            BreadcrumbType.Info,
            BreadcrumbCategory.Query,
            BreadcrumbLevel.Info);
        // ToList takes a snapshot of the entries to split, because list.Add inside the loop would
        // otherwise change the collection being enumerated and throw.
        foreach (var lanrovelItemKeg in list.Where(x => x.Count > 1).ToList())
        {
            // Keeps the starting count. The per-piece volume is always divided by the original
            // count, while the original's Count goes down on each pass.
            var currentCount = lanrovelItemKeg.Count;
            while (lanrovelItemKeg.Count > 1)
            {
                // T must have a parameterless constructor (the new() constraint) so a blank entry
                // can be created and filled by reflection.
                var newItem = new T();
                foreach (var property in typeof(T).GetProperties())
                {
                    // The NotifyPropertyChanged aspect is turned off only around each copied
                    // property. The Count and Volume assignments that follow run with it turned
                    // back on.
                    AspectControl.DisableNotifyPropertyChangedAspect = true;
                    property.SetValue(newItem, property.GetValue(lanrovelItemKeg));
                    AspectControl.DisableNotifyPropertyChangedAspect = false;
                }

                // Each copy is one unit, whatever the source count was.
                newItem.Count = 1;
                if (newItem is KegExternalDataObject kegLanroVelExternalDataObject)
                    kegLanroVelExternalDataObject.Volume = kegLanroVelExternalDataObject.Volume / currentCount;
                // Decrements until the original itself stands for the last single unit.
                lanrovelItemKeg.Count--;
                list.Add(newItem);
            }

            // The original's Volume was never divided in the loop, so it is reset here from
            // FirstVolume times its remaining Count, which is 1.
            if (lanrovelItemKeg is KegExternalDataObject kegLanroVelExternalDataObjectOld)
                kegLanroVelExternalDataObjectOld.Volume = kegLanroVelExternalDataObjectOld.FirstVolume *
                                                      lanrovelItemKeg.Count;
        }
        sentry?.AddBreadcrumb(new Dictionary<string, string>
            {
                {"Editing List", JsonConvert.SerializeObject(list)}
            },
            "Результать разделения extData для подставления в чек",
            BreadcrumbType.Info,
            BreadcrumbCategory.Log,
            BreadcrumbLevel.Info);
    }

    /// <summary>
    /// Returns keg-matched lines first and then bottle-matched lines; a null list contributes
    /// nothing.
    /// </summary>
    private List<ChequeSale> GetSalesForDelete(List<ChequeSale> sales, List<KegExternalDataObject> kegsList,
                                               List<MarkingProductExternalDataObject> bottleList)
    {
        var result = new List<ChequeSale>();
        result.AddRange(sales.Where(x => kegsList != null && kegsList.Select(k => k.Dish.Id).Contains(x.ProductId)));
        result.AddRange(sales.Where(x => bottleList != null && bottleList.Select(b => b.ProductId).Contains(x.ProductId)));
        return result;
    }

    /// <summary>
    /// Expands one original line into new lines added to sales. Each pass takes the first unused
    /// bottle entry and keg entry for the product, flags them Processing, and builds one line from
    /// them, so later passes and later lines move on to the next entries.
    /// </summary>
    private void ProcessSale(Sentry sentryClient, ChequeSale oldSale, List<KegExternalDataObject> kegsList,
                             List<MarkingProductExternalDataObject> bottleList, List<ChequeSale> sales,
                             IViewManager viewManager)
    {
        // With this value at 1, the remainder tests below only separate whole-number amounts from
        // fractional ones.
        const int minOrderMarkQuantity = 1;

        PluginContext.Log.Info($"Обработка позиции в чеке {oldSale.Name} - {oldSale.ProductId}");
        // May first multiply the line's Amount by a pack size parsed from its name, and that
        // changes how many passes the loop below makes.
        SplitSaleNameIfNecessary(sentryClient, oldSale, kegsList, bottleList);
        // Holds the quantity still to be covered. The fractional branch uses it to prefer a keg
        // entry whose Count equals exactly that amount.
        var count = oldSale.Amount;
        var i = 0;
        // Runs once per whole unit, rounded up for fractions. Amount 2 gives two new lines, and
        // Amount 0.5 gives one.
        while (i < oldSale.Amount)
        {
            // Null when bottleList is null or every matching bottle is already flagged.
            var mark = bottleList?.FirstOrDefault(x => !x.Processing && x.ProductId == oldSale.ProductId);
            KegExternalDataObject keg = null;
            // A whole-number amount takes the first unused keg entry for the product.
            if (oldSale.Amount % minOrderMarkQuantity == 0)
            {
                keg = kegsList?.FirstOrDefault(x =>
                    !x.Processing && x.Dish.Id == oldSale.ProductId && x.Count % minOrderMarkQuantity == 0);
            }
            else
            {
                // A fractional amount first tries an exact count match, then any whole-count
                // entry, then any unused entry for the product.
                var kegForProcessing = kegsList?.FirstOrDefault(x =>
                    !x.Processing && x.Dish.Id == oldSale.ProductId && x.Count == count);
                if (kegForProcessing == null)
                {
                    kegForProcessing = kegsList?.FirstOrDefault(x =>
                        !x.Processing && x.Dish.Id == oldSale.ProductId && x.Count % minOrderMarkQuantity == 0);
                    if (kegForProcessing == null)
                    {
                        kegForProcessing = kegsList?.FirstOrDefault(x =>
                            !x.Processing && x.Dish.Id == oldSale.ProductId);
                    }
                }

                keg = kegForProcessing;
            }

            // Built before the flags are set, from the entries picked in this pass; with neither
            // entry found, GenerateChequeData falls back to a one-unit copy of the original.
            var sale = CreateChequeSale(oldSale, keg, mark, viewManager);

            if (mark != null) mark.Processing = true;

            if (keg != null)
            {
                keg.Processing = true;
                // Reduces the remaining quantity by the chosen keg's Count, which is usually 1
                // after the split.
                count = count - keg.Count;
            }

            // The new line goes at the end of sales; ProcessSales removes the original afterwards.
            sales.Add(sale);
            sentryClient?.AddBreadcrumb(new Dictionary<string, string>
                {
                    {"EditChequeSale", JsonConvert.SerializeObject(sale)}
                },
                "Result of product change",
                BreadcrumbType.Query,
                BreadcrumbCategory.Log,
                BreadcrumbLevel.Info);
            i++;
        }
    }

    /// <summary>
    /// For a line with Amount 1, looks in its name for a "&lt;number&gt; &lt;unit&gt;." pair after
    /// the product name and multiplies Amount by that number. With unit name "l" and leftover
    /// tokens [..., "0.5", "l."], Amount 1 becomes 0.5. Any other Amount leaves the line unchanged.
    /// </summary>
    private void SplitSaleNameIfNecessary(Sentry sentryClient, ChequeSale oldSale, List<KegExternalDataObject> kegsList,
                                          List<MarkingProductExternalDataObject> bottleList)
    {
        // The product name comes from the keg list, then the bottle list, then the full product
        // catalogue, and becomes an empty string when none matches.
        var productName = GetProductNameFromKegsList(oldSale, kegsList)
                          ?? GetProductNameFromBottleList(oldSale, bottleList)
                          ?? PluginContext.Operations.GetAllProducts().FirstOrDefault(x => x.Id.Equals(oldSale.ProductId))?.Name
                          ?? string.Empty;
        // Removes the product name so that only the extra text, such as quantity and unit, is
        // split on spaces.
        var splitedName = oldSale.Name.Replace(productName, "").Split(' ').ToList();
        if (oldSale.Amount == 1)
        {
            var blockAmount = default(decimal);
            string unitName = PluginContext.Operations
                                   .GetProductById(oldSale.ProductId).MeasuringUnit.Name;
            // Finds the last token equal to the product's measuring unit name followed by a dot.
            var index = splitedName.FindLastIndex(x => x.Equals(unitName + "."));
            if (index != -1)
            {
                index--;
                // decimal.TryParse uses the current culture here, so the decimal separator must
                // match the machine settings or the method returns without a change.
                if (decimal.TryParse(splitedName[index], out blockAmount) is false)
                {
                    return;
                }
            }
            else
            {
                // No unit token means the name holds no pack size, and the amount stays as it is.
                return;
            }
            var logData = new Dictionary<string, string>()
                    {
                        { "Name", oldSale.Name },
                        { "Split", JsonConvert.SerializeObject(splitedName)},
                        { "OldAmount", oldSale.Amount.Value.ToString(CultureInfo.CurrentCulture) },
                        { "NewAmount", blockAmount.ToString(CultureInfo.CurrentCulture)}
                    };
            PluginContext.Log.Info($"Включено округление. Изменение количества для продукта в чеке {oldSale.Name} c {oldSale.Amount} на {blockAmount}");
            // Amount is 1 on this path, so the new amount equals the parsed value.
            oldSale.Amount = oldSale.Amount * blockAmount;
            sentryClient?.AddBreadcrumb(logData,
                                       "Split product name.",
                                       BreadcrumbType.Debug,
                                       BreadcrumbCategory.Query,
                                       BreadcrumbLevel.Warning);
        }
    }

    private string GetProductNameFromBottleList(ChequeSale oldSale, List<MarkingProductExternalDataObject> bottleList)
    {
        // A match needs the same product id and a FuzzySharp partial ratio above 80 between the
        // line name and the stored product name, which allows small differences in the cheque
        // name.
        return bottleList?.FirstOrDefault(x =>
            x.ProductId.Equals(oldSale.ProductId) && Fuzz.PartialRatio(oldSale.Name, x.ProductName) > 80)
            ?.ProductName;
    }

    /// <summary>
    /// Same matching rule as for bottles, using the keg's Dish id.
    /// </summary>
    private string GetProductNameFromKegsList(ChequeSale oldSale, List<KegExternalDataObject> kegsList)
    {
        return kegsList?.FirstOrDefault(x =>
            x.Dish.Id.Equals(oldSale.ProductId) && Fuzz.PartialRatio(oldSale.Name, x.ProductName) > 80)?.ProductName;
    }

    private ChequeSale CreateChequeSale(ChequeSale oldSale, KegExternalDataObject keg,
                                        MarkingProductExternalDataObject bottle, IViewManager viewManager)
    {
        var chequeData = GenerateChequeData(keg, bottle, oldSale, viewManager);
        // Name, price, amount and sums come from the computed data. All other fields are copied
        // from the original line, and Ffd12 falls back to the original's value when none was
        // computed.
        return new ChequeSale(chequeData.Name, oldSale.Code, chequeData.Price, chequeData.Amount,
                                  oldSale.GuestName, oldSale.Section, oldSale.Vat, chequeData.DiscountSum,
                                  chequeData.IncreaseSum, chequeData.Sum, oldSale.TaxId, oldSale.TransferType)
        {
            Comment = oldSale.Comment,
            Contractor = oldSale.Contractor,
            Discount = oldSale.Discount,
            Ffd12 = chequeData.Ffd12 ?? oldSale.Ffd12,
            CommodityMark = oldSale.CommodityMark,
            CommodityCode = oldSale.CommodityCode,
            Increase = oldSale.Increase,
            ItemCategory = string.IsNullOrEmpty(oldSale.ItemCategory) ? ItemCategory : oldSale.ItemCategory,
            ProductId = oldSale.ProductId,
            TaricCode = oldSale.TaricCode,
            GtinCode = oldSale.GtinCode,
            IsTaxable = oldSale.IsTaxable,
            TaxId = oldSale.TaxId,
            TransferType = oldSale.TransferType,
            UkraineChequeSaleData = oldSale.UkraineChequeSaleData
        };
    }

    /// <summary>
    /// Derives the values of one new line. A keg entry wins over a bottle entry, and with neither
    /// the line is a one-unit share of the original. Sums are split per unit of the original Amount
    /// and rounded to two places.
    /// </summary>
    private ChequeData GenerateChequeData(KegExternalDataObject keg, MarkingProductExternalDataObject bottle,
                                          ChequeSale oldSale, IViewManager viewManager)
    {
        if (keg != null)
        {
            // A zero pour volume would give a zero-quantity line, so it stops the cheque with a
            // message to enter the volume.
            if (keg.Volume == 0 || keg.FirstVolume == 0)
                throw new Exception($"Продукту \"{keg.ProductName}\" не введен объем пролива!");
            // Rejects zero counts; a zero Amount would also divide by zero in the sums below.
            if (keg.Count == 0 || oldSale.Amount == 0)
                throw new Exception($"Кол-во продукта \"{keg.ProductName}\" в заказе не может ровняться нулю!");

            // Quantity is the keg's pour volume. Sum is the per-unit sum times keg.Count: a Sum of
            // 600 over Amount 2 with keg Count 1 gives 300.
            return new ChequeData
            {
                Name = keg.ProductName,
                Amount = keg.Volume,
                DiscountSum = Math.Round((oldSale.DiscountSum / oldSale.Amount).Value, 2),
                IncreaseSum = Math.Round((oldSale.IncreaseSum / oldSale.Amount).Value, 2),
                Price = oldSale.Price.Value,
                Sum = Math.Round((oldSale.Sum / oldSale.Amount).Value * keg.Count, 2),
                Ffd12 = IikoService.GetFormattedFfd12Data(keg, oldSale, viewManager) ?? oldSale.Ffd12
            };
        }
        
        // Only single-unit bottles are accepted; PrepareExtDataForSale should have left each
        // bottle entry at Count 1.
        if (bottle != null)
        {
            if (bottle.Count != 1)
                throw new Exception($"Продукт \"{bottle.ProductName}\" должен быть разделен по одной штуке в заказе!");
            // At least one of Cis or Gtin has to be present.
            if (string.IsNullOrEmpty(bottle.Cis) && string.IsNullOrEmpty(bottle.Gtin))
                throw new Exception($"Необходимо отсканировать марку продукту \"{bottle.ProductName}\"!");

            // A mark status of Forbidden or None stops the cheque so a different code can be
            // scanned.
            if (bottle.MarkStatus == MarkStatus.Forbidden || bottle.MarkStatus == MarkStatus.None)
                throw new Exception($"Необходимо отсканировать другой код маркировки товара \"{bottle.ProductName}\". Код маркировки не прошел валидацию");

            return new ChequeData
            {
                Name = bottle.ProductName,
                Amount = bottle.Count,
                DiscountSum = Math.Round((oldSale.DiscountSum / oldSale.Amount).Value, 2),
                IncreaseSum = Math.Round((oldSale.IncreaseSum / oldSale.Amount).Value, 2),
                Price = oldSale.Price.Value,
                Sum = Math.Round((oldSale.Sum / oldSale.Amount).Value, 2),
                Ffd12 = IikoService.GetFormattedFfd12Data(bottle, oldSale, viewManager) ?? oldSale.Ffd12
            };
        }
        else
        {
            // Fallback when no external entry is left for this pass: one unit with the original
            // name and marking data and a per-unit share of the sums.
            return new ChequeData
            {
                Name = oldSale.Name,
                Amount = 1,
                DiscountSum = Math.Round((oldSale.DiscountSum / oldSale.Amount).Value, 2),
                IncreaseSum = Math.Round((oldSale.IncreaseSum / oldSale.Amount).Value, 2),
                Price = oldSale.Price.Value,
                Sum = Math.Round((oldSale.Sum / oldSale.Amount).Value, 2),
                Ffd12 = oldSale.Ffd12
            };
        }
    }

    /// <summary>
    /// Removes each original line from sales once; List.Remove drops only the first equal item.
    /// </summary>
    private void RemoveOldSales(List<ChequeSale> sales, List<ChequeSale> salesForDelete)
    {
        foreach (var saleForDelete in salesForDelete)
        {
            sales.Remove(saleForDelete);
        }
    }

    internal void ValidateSalesSum(ChequeTask chequeTask, List<ChequeSale> sales,
                                   List<MarkingProductExternalDataObject> markingList,
                                   List<KegExternalDataObject> draftList)
    {
        // salesSum holds the total of the lines minus RoundSum, and that is compared with
        // ResultSum. markingList and draftList must not be null.
        var salesSum = sales.Sum(x => x.Sum) - chequeTask.RoundSum;
        if (chequeTask.ResultSum != salesSum)
        {
            // Positive when the lines are short of the cheque total. A ResultSum of 300 against
            // lines totalling 299.99 with RoundSum 0 gives 0.01.
            var roundValue = chequeTask.ResultSum - salesSum;
            // The whole difference goes onto the first line with a positive price whose product is
            // in either external list; lines of other products are never adjusted.
            var firstItem = sales.FirstOrDefault(x =>
                x.Price > 0m && (markingList.Select(m => m.ProductId).Contains(x.ProductId) ||
                                 draftList.Select(m => m.Dish.Id).Contains(x.ProductId)));
            if (firstItem != null)
                firstItem.Sum += roundValue;
            
            PluginContext.Log.Info(
                $"Обнаружено расхождение суммы чека. Сумма чека {chequeTask.ResultSum}. Сумма позиций {salesSum}. Разница {roundValue}");
        }

        // Recomputed after the adjustment. When no eligible line existed, the mismatch stays and
        // the exception stops the cheque.
        salesSum = sales.Sum(x => x.Sum) - chequeTask.RoundSum;
        if (chequeTask.ResultSum != salesSum)
            throw new Exception("Сумма чека не совпадает с суммой продуктов в чеке!");
    }

    /// <summary>
    /// Writes the external data, the cheque and the rewritten lines as JSON into one info log
    /// entry.
    /// </summary>
    internal void LogInfo(object extKegData, object extBottleData, object cheque, List<ChequeSale> sales)
    {
        PluginContext.Log.Info($"\nCheque Action\nKegExternalDataInfos: {JsonConvert.SerializeObject(extKegData)}\nBottleExternalDataInfos: {JsonConvert.SerializeObject(extBottleData)}\nCheque: {JsonConvert.SerializeObject(cheque)}\nNew Sales: {JsonConvert.SerializeObject(sales)}");
    }

    /// <summary>
    /// Reads the order's draft and marked-product external data under the "LanroVel_Draft" and
    /// "LanroVel_MarkingProducts" keys, and gives empty lists when either is missing.
    /// </summary>
    internal static (List<KegExternalDataObject>, List<MarkingProductExternalDataObject>) GetExternalProductData(IOrder order)
    {
        var kegsList = IikoService.TryGetExternalData<List<KegExternalDataObject>>(order, "LanroVel_Draft") ?? new List<KegExternalDataObject>();
        var bottleList = IikoService.TryGetExternalData<List<MarkingProductExternalDataObject>>(order, "LanroVel_MarkingProducts") ?? new List<MarkingProductExternalDataObject>();
        return (kegsList, bottleList);
    }
    
    /// <summary>
    /// Заказы, по которым выполнялась фискализация крепкого алкоголя
    /// </summary>
    public static List<Guid> FiscalizeHardAlcoOrderIds = new List<Guid>();
    
    /// <summary>
    /// Sends the fiscal receipt for an order with hard-alcohol stamps and prints the EGAIS QR from
    /// the response. Every exception is logged and swallowed, so a failure here does not reach the
    /// caller.
    /// </summary>
    public static void FiscalizeHardAlcoOrder(Guid orderId, int documentNumber, IOperationService operationService = null)
    {
        try
        {
            // Lets callers pass their own operation service and otherwise uses the plugin's
            // default one.
            if (operationService == null)
                operationService = PluginContext.Operations;

            var order = operationService.GetOrderById(orderId);

            if (order == null)
                return;

            // An order without current stamps is not sent.
            var hardAlcoItems = HardAlcoHelper.GetActualStampsInfo(order);
            
            if (!hardAlcoItems.Any())
                return;

            var receipt = new Receipt(order, documentNumber);
            var receiptItem = new HardAlcoOrderReceipt
            {
                Receipt = receipt
            };

            // The number of fiscal cheque numbers on the order is passed to the API as ffdVersion;
            // the same value is used by FinalizeHardAlcoOrder and RefundHardAlcoOrder.
            var ffdVersion = order.FiscalChequeNumbers.Count;

            var response = SoldaFenPlugin.LanroVelApiClientInstance.FiscalizeHardAlcoOrder(receiptItem, order.Id.ToString(), ffdVersion);
            // Recorded only once the server has taken the receipt; RefundHardAlcoOrder and the
            // close path then treat the order as fiscalized.
            FiscalizeHardAlcoOrderIds.Add(orderId);

            if (response != null)
            {
                // A response without both Url and Sign ends the method before the QR is printed.
                if (string.IsNullOrWhiteSpace(response.Url) || string.IsNullOrWhiteSpace(response.Sign))
                    return;
            }

            IikoService.PrintEgaisQr(response);
        }
        catch (Exception ex)
        {
            PluginContext.Log.Error($"Ошибка при фискализации заказа c крепким алкоголем {ex}");
        }
    }

    /// <summary>
    /// Pre-finalizes the hard-alcohol positions of a non-delivery order before payment. It returns
    /// quietly on success or when there is nothing to check, and cancels the operation by throwing
    /// OperationCanceledException when the check fails and cannot be bypassed.
    /// </summary>
    public static void CheckHardAlcoProduct(IOrder order, IViewManager vm)
    {
        if (order == null)
            return;

        // Delivery orders are skipped completely.
        if (order is IDeliveryOrder)
            return;

        // Null stamp entries are dropped, and a null result is treated as no stamps.
        var hardAlcoItemsOrdered = HardAlcoHelper.GetActualStampsInfo(order)
                                                ?.Where(x => x != null)
                                                .ToList();

        if (hardAlcoItemsOrdered == null || hardAlcoItemsOrdered.Count == 0)
            return;

        var hardAlcoOrderItems = new HardAlcoOrderItems
        {
            HardAlcoItems = hardAlcoItemsOrdered
        };
        
        // The first attempt runs without force. A true flag means the stamps are current, and the
        // method ends.
        var (stampsInfoIsActual, response) = FinalizeHardAlcoOrder(order, hardAlcoOrderItems, false);
        
        if (stampsInfoIsActual)
            return;

        // A failure with an empty response body is let through without an error.
        if (string.IsNullOrEmpty(response))
            return;

        // The body is read as a CacheResponse. UnblockingModeEnabled decides whether the cashier
        // may bypass the error below.
        var responseInfo = JsonConvert.DeserializeObject<CacheResponse>(response) ?? new CacheResponse();
        var errorMessage = $"Предфискализация крепкого алкоголя завершилась ошибкой: {responseInfo.Message}";
        
        // Without unblocking mode, or without a view manager to ask the user, the error always
        // cancels the operation.
        if (!responseInfo.UnblockingModeEnabled)
            throw new OperationCanceledException(errorMessage);

        if (vm is null)
            throw new OperationCanceledException(errorMessage);
        
        // Repeats until a non-forced attempt succeeds. The popup keeps showing the message from
        // the first failure even after later retries.
        do
        {
            var tryAgain = vm.ShowRetryCancelPopup("Ошибка при обработке позиции крепкого алкоголя",
                                                   responseInfo.Message,
                                                   "Повторить попытку",
                                                   "Игнорировать");
            // The "ignore" choice returns false. It sends one forced finalization, and the order
            // goes on only if that call reports success.
            if (tryAgain is false)
            {
                var (success, _) = FinalizeHardAlcoOrder(order, hardAlcoOrderItems, true);

                if (!success)
                    throw new OperationCanceledException(errorMessage);

                return;
            }

            (stampsInfoIsActual, response) = FinalizeHardAlcoOrder(order, hardAlcoOrderItems, false);
        }
        while (stampsInfoIsActual != true);
    }

    /// <summary>
    /// Returns the API client's success flag together with the raw response text, which
    /// CheckHardAlcoProduct parses when the flag is false.
    /// </summary>
    private static (bool success, string response) FinalizeHardAlcoOrder(IOrder order, HardAlcoOrderItems hardAlcoOrderItems, bool force)
    {
        var ffdVersion = order.FiscalChequeNumbers.Count;
        return SoldaFenPlugin.LanroVelApiClientInstance.FinalizeHardAlcoOrder(hardAlcoOrderItems, order.Id.ToString(), ffdVersion, force);
    }
    
    /// <summary>
    /// Asks the API to return hard-alcohol fiscalization for an order; errors are logged and
    /// swallowed, as in FiscalizeHardAlcoOrder.
    /// </summary>
    internal static void RefundHardAlcoOrder(Guid orderId, IOperationService operationService = null)
    {
        try
        {
            if (operationService == null)
                operationService = PluginContext.Operations;
            
            var order = operationService.GetOrderById(orderId);

            if (order == null)
                return;

            // The refund goes ahead when the order has stamps or was fiscalized through
            // FiscalizeHardAlcoOrder before; otherwise it is skipped.
            if (!HardAlcoHelper.GetActualStampsInfo(order).Any() 
                && !FiscalizeHardAlcoOrderIds.Contains(order.Id))
            {
                PluginContext.Log.Info("Найдено 0 позиций для возврата фискализации и фискализация не была проведена");
                return;
            }

            var ffdVersion = order.FiscalChequeNumbers.Count;
            // Only the order id and the fiscal cheque count are sent; the server does not get the
            // stamp list on this path.
            SoldaFenPlugin.LanroVelApiClientInstance.ReturnHardAlcoOrder(orderId.ToString(), ffdVersion);
        }
        catch (Exception ex)
        {
            PluginContext.Log.Error($"Ошибка при возврате заказа с крепким алкоголем {ex}");
        }
    }
    
    public void Dispose() { }
}
