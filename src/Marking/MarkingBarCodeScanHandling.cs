/*
 * Adds the product behind a scanned marking code or GTIN to an open iiko order and records the
 * code's marking data on that order. Processing parses the barcode, resolves the iiko product and
 * its scale sizes, and loads the order's "LanroVel_MarkingProducts" list from external data. It
 * then validates the code through CrptHelper, asks the user for a guest and a size when there is
 * more than one, adds one unit, and appends a MarkingProductExternalDataObject. The list is read
 * near the start and written back whole as JSON at the end. Any exception is logged, shown to the
 * user and turned into false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.Helpers;
using Get.Front.SoldaFen.ApiClients.Helpers.Enums;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Models;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Models.Enums;
using Get.Front.SoldaFen.Marking.Helpers;
using Get.Front.SoldaFen.Services.IikoServices;
using Get.Front.SoldaFen.Services.IikoServices.Enums;
using Get.Front.SoldaFen.Services.IikoServices.Models;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Views;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;

namespace Get.Front.SoldaFen.Marking
{
    /// <summary> Обработчки сканирования </summary>
    public class MarkingBarCodeScanHandling
    {
        /// <summary> Добавление позиций по штрихкоду </summary>
        /// <returns></returns>
        public static bool Processing((string barcode, IOrder order, IOperationService os, IViewManager viewManager) arg)
        {
            // The method returns false only for a null order, a Forbidden result or an exception.
            // It returns true in every other case, including paths where no item was added to the
            // order.
            try
            {
                PluginContext.Log.Info("Попытка добавить продукт через сканирование по КМ/Gtin " + arg.barcode);
                var order = arg.order;
                // A null order returns false without a log entry or a user message.
                if (order == null)
                {
                    return false;
                }

                var scanResult = MarkingHelper.ParseBarcode(arg.barcode, arg.os);

                var dish = MarkingHelper.FindProduct(scanResult.Gtin);

                // A product missing from iiko throws. The catch block below reports that
                // exception's message to the user.
                var product = arg.os.TryGetProductById(dish.Id) ?? throw new Exception("Товар не найден в iiko");
                var sizes = new List<IProductSize>();
                // Only products with a scale get size options. For any other product the list
                // stays empty, so size is later passed as null.
                if (product.Scale is not null)
                {
                    sizes = PluginContext.Operations.GetProductScaleSizes(product.Scale).ToList();
                }

                var products = order.Items.OfType<IOrderProductItem>();
                // The marking list lives in order external data under this key. When nothing is
                // stored there, the method starts from an empty list.
                var markingProductsData = IikoService.TryGetExternalData<List<MarkingProductExternalDataObject>>(order, "LanroVel_MarkingProducts", arg.os) ?? new List<MarkingProductExternalDataObject>();

                // Entries are matched on the full raw barcode, so an entry saved under a GTIN (the
                // NotAvailable paths) never matches here.
                var alreadyExistProduct = markingProductsData.FirstOrDefault(x => x.Cis.Equals(arg.barcode));
                // An entry whose order item no longer exists is dropped and the list is saved
                // right away. The order is then fetched again, so the later steps work with its
                // current state.
                if (alreadyExistProduct is not null && products.FirstOrDefault(x => x.Id.Equals(alreadyExistProduct.OrderItemId)) == null)
                {
                    // если не нашли позицию, то файл стоит почистить от данных
                    markingProductsData.Remove(alreadyExistProduct);
                    IikoService.TryAddOrderExternalData("LanroVel_MarkingProducts", JsonConvert.SerializeObject(markingProductsData), false, order, arg.os);
                    
                    //Перезапрашиваем заказ
                    order = PluginContext.Operations.GetOrderById(order.Id);
                }
                
                // The legal person is found by the dish token and may be null. In that case
                // permissive mode is passed as false.
                var legalPerson = LanroVelHandler.LegalPersonsList.FirstOrDefault(x => x.LanroVelToken == dish.Token);
                var (isCheckCorrect, validationResult) = CrptHelper.ValidateCis(legalPerson, arg.barcode, legalPerson?.IsPermissiveModeActive ?? false, order);
                
                MarkingProductExternalDataObject newMarkingProduct = null;


                int guestIndex = 0;
                int sizeIndex = 0;
                
                // Chooser popups appear only when there are at least two options. With zero or one
                // option the index is 0.
                guestIndex = order.Guests.Count > 1 ? arg.viewManager.ShowChooserPopup("Какому гостю добавить позицию?", order.Guests.Select(x => x.Name).ToList()) : 0;
                sizeIndex = sizes.Count > 1 ? arg.viewManager.ShowChooserPopup("Выберете размер продукта", sizes.Select(x => x.Name).ToList()) : 0;
                // A chooser result of -1 falls back to the first option. For example, -1 for the
                // size becomes 0, which selects sizes[0].
                if (sizeIndex == -1)
                {
                    sizeIndex = 0;
                }

                if (guestIndex == -1)
                {
                    guestIndex = 0;
                }
                
                IProductSize size = null;
                // Indexing is guarded so that an empty size list or guest list yields null rather
                // than an out-of-range exception.
                if (sizes.Any())
                {
                    size = sizes[sizeIndex];
                }

                IOrderGuestItem guest = null;
                if(order.Guests.Any())
                {
                    guest = order.Guests[guestIndex];
                }
                
                // The TS_PIOT response type uses the TsPiotValidateResponse payload. Every other
                // response type takes the standard branch below.
                if (validationResult.ResponseType == PermissiveModeType.TS_PIOT)
                {
                    TsPiotValidateResponse response = validationResult.GetResponse<TsPiotValidateResponse>();
                    
                    if (isCheckCorrect)
                    {
                        if (validationResult.MarkStatus == MarkStatus.Validated) // Актив
                        {
                            // The price is overridden only for MRP or SMP validation errors that
                            // carry a non-zero correction price. For example, MrpValidationError
                            // with CorrectionPrice 150 adds the item at 150. The same error with a
                            // correction price of 0 passes null, which keeps the default price.
                            bool needToCorrect =
                                (response.Status == ValidateStatus.MrpValidationError ||
                                 response.Status == ValidateStatus.SmpValidationError) &&
                                response.CorrectionPrice != decimal.Zero;


                            newMarkingProduct = new MarkingProductExternalDataObject(
                                arg.os.AddOrderProductItem(1, product, order, guest, size, LanroVelHandler.Credentials,
                                    price: needToCorrect ? response.CorrectionPrice : null), dish.Token, legalPerson, arg.barcode, validationResult.MarkStatus);

                            newMarkingProduct.ReqId = response.ReqId;
                            newMarkingProduct.ReqTimeStamp = response.ReqTimestamp;

                            // An offline-approved mark also stores Inst, Version and the offline
                            // flag. ReqId and the timestamp are reassigned with the same values
                            // set just above.
                            if (response.Status == ValidateStatus.OfflineMarkOk) // Можно пробивать офлайн
                            {
                                newMarkingProduct.ReqId = response.ReqId;
                                newMarkingProduct.ReqTimeStamp = response.ReqTimestamp;
                                newMarkingProduct.Inst = response.Inst;
                                newMarkingProduct.Version = response.Version;
                                newMarkingProduct.IsCheckedOffline = true;
                            }
                        }
                    }
                    else if (validationResult.MarkStatus ==
                             MarkStatus.NotAvailable)
                    {
                        // When validation is not available, the item is still added, but the GTIN
                        // is stored as the code instead of the full barcode.
                        newMarkingProduct = new MarkingProductExternalDataObject(
                            arg.os.AddOrderProductItem(1, product, order, guest, size, LanroVelHandler.Credentials), dish.Token, legalPerson, scanResult.Gtin, validationResult.MarkStatus);
                    }
                    else if (validationResult.MarkStatus == MarkStatus.Forbidden)
                    {
                        // A forbidden mark stops processing before anything is added. The service
                        // message is shown to the user.
                        ShowErrorMessage("Не удалось добавить продукт в заказ: " + response.Message, arg.os);
                        return false;
                    }
                }
                else // Стандартный режим
                {
                    if (isCheckCorrect)
                    {
                        if (validationResult.MarkStatus == MarkStatus.Validated) // Актив
                        {
                            newMarkingProduct = new MarkingProductExternalDataObject(
                                arg.os.AddOrderProductItem(1, product, order, guest, size, LanroVelHandler.Credentials), dish.Token, legalPerson, arg.barcode, validationResult.MarkStatus);

                            newMarkingProduct.ReqId = validationResult.ReqId;
                            // In standard mode the request id comes from the validation result
                            // itself. The timestamp comes from its VerifiedMark payload.
                            newMarkingProduct.ReqTimeStamp = validationResult.GetResponse<VerifiedMark>().ReqTimestamp;
                        }
                    }
                    else if (validationResult.MarkStatus == MarkStatus.NotAvailable)
                    {
                        newMarkingProduct = new MarkingProductExternalDataObject(
                            arg.os.AddOrderProductItem(1, product, order, guest, size, LanroVelHandler.Credentials), dish.Token, legalPerson, scanResult.Gtin, validationResult.MarkStatus);
                    }
                    else if (validationResult.MarkStatus == MarkStatus.Forbidden && scanResult.IsMarkCode)
                    {
                        // In standard mode a forbidden result blocks the scan only when the
                        // barcode was a marking code. Otherwise the method continues without
                        // adding an item.
                        ShowErrorMessage("Не удалось добавить продукт в заказ: " + validationResult.Message, arg.os);
                        return false;
                    }
                }
                
                // An entry is appended only on paths that actually added an order item.
                if (newMarkingProduct != null)
                {
                    markingProductsData.Add(newMarkingProduct);
                }
                
                // The list is saved even when nothing was appended, and it overwrites whatever was
                // stored under the key.
                IikoService.TryAddOrderExternalData(
                    "LanroVel_MarkingProducts", 
                    JsonConvert.SerializeObject(markingProductsData), 
                    false, 
                    order, 
                    arg.os);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Ошибка при добавлении позиции в заказ с помощью сканирования: {ex}");
                ShowErrorMessage(ex.Message, arg.os);
                return false;
            }


            return true;
        }

        private static void ShowErrorMessage(string msg, IOperationService os)
        {
            // Errors appear as a "DocsInBox" notification that lasts ten seconds.
            os.AddErrorMessage(msg, "DocsInBox", TimeSpan.FromSeconds(10));
        }
    }
}
