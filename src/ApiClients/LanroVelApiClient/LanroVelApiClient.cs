/*
 * Wraps calls to one HTTP service: hard-alcohol orders, product lists, GTIN scans, plugin
 * configuration files and marking data. Each request, its masked headers and its response body are
 * logged to SoldaFenPlugin.LanroVelApiLogInstance. The synchronous public methods build a relative
 * URL and pass it to the generic ApiRequest, which sends it under a lock and chooses the shape of
 * its result by matching that URL against the regex helpers and the status code. Results are cast
 * from boxed tuples, so each caller's T must be exactly the tuple type ApiRequest builds for its
 * URL. GetLegalPerson, GetKegsBeer and GetMarkingProducts are async, take no lock and throw on
 * every non-success status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs;
using Newtonsoft.Json;
using Resto.Front.Api;
using Get.Front.SoldaFen.ApiClients.Helpers;
using Get.Front.SoldaFen.Services.InternalServices.Models.Enums;
using Get.Front.SoldaFen.ApiClients.Helpers.Enums;
using Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs;
using PostSharp;
using PostSharp.Aspects;
using PostSharp.Serialization;

namespace Get.Front.SoldaFen.ApiClients.LanroVelApiClient
{
    /// <summary>
    /// Client for the LanroVel marking service. Every call creates and disposes its own
    /// PluginHttpClientHelper, so the instance holds no connection state and Dispose has nothing to
    /// release.
    /// </summary>
    public class LanroVelApiClient : IDisposable
    {
        /// <summary>
        /// Guards ApiRequest only, so synchronous calls on one instance go out one at a time. The
        /// three async methods never take it and can run alongside them.
        /// </summary>
        private readonly object _locker = new object();

        /// <summary>
        /// Метод для отправки запроса на получение номенклатуры товаров, подлежащих обязательной фискализации.
        /// </summary>
        /// <returns>Список позиций меню с сервера.</returns>
        [PostSharpLoggerAspect()]
        public (bool isOk, List<LanroVelDishInfo> dishes, string message) GetProducts()
        {
            // The success tuple is assembled in ApiRequest from the body parsed as a list of
            // LanroVelDishInfo. On failure the list is empty and the message is set.
            return ApiRequest<(bool isOk, List<LanroVelDishInfo> dishes, string message)>("nomenclatures/alco", HttpMethod.Get, pluginMode: PluginMode.HardAlco);
        }

        /// <summary>
        /// Метод для отправки запроса на подтверждение формирования хардалко чека.
        /// </summary>
        /// <returns>Сообщения для Оператора.</returns>
        [PostSharpLoggerAspect()]
        public (bool isOk, string message) FinalizeHardAlcoOrder(HardAlcoOrderItems hardAlcoOrderItems, string orderId, int receiptCount, bool isForce = false)
        {
            // nameof yields the literal "receiptCount" and the bool is lowered, giving e.g.
            // orders/{id}/finalize?receiptCount=2&force=false. That is the exact shape
            // CheckFinalizeUrlByRegex needs. With that match, ApiRequest returns (false, body) on
            // a 4xx or on any caught exception instead of throwing.
            return ApiRequest<(bool isOk, string message)>($"orders/{orderId}/finalize?{nameof(receiptCount)}={receiptCount}&force={isForce.ToString().ToLower()}",
                HttpMethod.Post,
                content: hardAlcoOrderItems,
                pluginMode: PluginMode.HardAlco);
        }

        /// <summary>
        /// Метод для отправки запроса на фискализацию хардалко чека.
        /// </summary>
        /// <returns>CacheResponse.</returns>
        [PostSharpLoggerAspect()]
        public CacheResponse FiscalizeHardAlcoOrder(HardAlcoOrderReceipt receipt, string orderId, int receiptCount)
        {
            // The count sent is one more than the one passed: receiptCount 2 becomes
            // receiptCount=3. On success the body is deserialized as CacheResponse, because
            // fiscalization URLs are excluded from the tuple branches. Any failure status ends in
            // a rethrown exception.
            return ApiRequest<CacheResponse>($"orders/{orderId}/fiscalization?{nameof(receiptCount)}={receiptCount + 1}", HttpMethod.Post, receipt, pluginMode: PluginMode.HardAlco);
        }

        /// <summary>
        /// Метод для отправки запроса на отмену формирования хардалко чека.
        /// </summary>
        [PostSharpLoggerAspect()]
        public bool CancelHardAlcoOrder(string orderId)
        {
            // Success gives true through the bool check in ApiRequest, and a 406 gives false
            // through the validation branch in the catch. Other failures are rethrown to the
            // caller.
            return ApiRequest<bool>($"orders/{orderId}/cancel", HttpMethod.Post, pluginMode: PluginMode.HardAlco);
        }

        /// <summary>
        /// Метод для отправки запроса на возврат невыбитого хардалко чека.
        /// </summary>
        [PostSharpLoggerAspect()]
        public (bool isOk, string message) ReturnHardAlcoOrder(string orderId, int receiptCount)
        {
            // The refund regex expects exactly this path with a single receiptCount parameter.
            // Success gives (true, body) through the orders branch, because "fiscalization/return"
            // does not match the fiscalization regex. Every 4xx gives (false, body).
            return ApiRequest<(bool isOk, string message)>($"orders/{orderId}/fiscalization/return?{nameof(receiptCount)}={receiptCount}", HttpMethod.Post, pluginMode: PluginMode.HardAlco);
        }

        /// <summary>
        /// Метод для отправки запроса на закрытие фискализированного хардалко чека.
        /// </summary>
        [PostSharpLoggerAspect()]
        public (bool isOk, string message) CloseHardAlcoOrder(string orderId)
        {
            // Success gives (true, body) and a 406 gives (false, body). Other failure statuses
            // throw and are rethrown, because close is not among the URLs the catch turns into a
            // result.
            return ApiRequest<(bool isOk, string message)>($"orders/{orderId}/close", HttpMethod.Post, pluginMode: PluginMode.HardAlco);
        }

        /// <summary>
        /// Метод для отправки запроса на добавление/обновление хардалко позиции в чеке.
        /// </summary>
        [PostSharpLoggerAspect()]
        public (bool isOk, string message) ChangeHardAlcoItem(HardAlcoOrderItem hardAlcoItem, string orderItemId, string orderId, int receiptCount, HttpMethod method)
        {
            // The HTTP method comes from the caller, so the same URL serves adding and updating.
            // Both ids must be GUIDs for the request log to split out the order and item
            // identities. Success gives (true, body), and a 406 is caught and returned as (false,
            // body).
            return ApiRequest<(bool isOk, string message)>(
                $"orders/{orderId}/items/{orderItemId}?{nameof(receiptCount)}={receiptCount}",
                method,
                hardAlcoItem,
                orderId,
                pluginMode: PluginMode.HardAlco);
        }

        /// <summary>
        /// Стучится на сервер чтобы сохранить скан из системы.
        /// </summary>
        [PostSharpLoggerAspect()]
        public (bool isOk, string message) SaveGtinToServer(LanroVelGtinInfo gtinInfo)
        {
            // The key is the first element of SoldaFenPlugin.LanroVelMarkingToken converted to a
            // string, used in place of the hard-alcohol token ApiRequest would fall back to.
            // Success gives (true, body), and every failure status throws out of ApiRequest.
            return ApiRequest<(bool isOk, string message)>("gtins/scan", HttpMethod.Post, gtinInfo, pluginMode: default(PluginMode), apiKey: SoldaFenPlugin.LanroVelMarkingToken.FirstOrDefault().ToString());
        }

        /// <summary>
        /// Метод для отправки запроса на получение списка конфигураций плагинов
        /// </summary>
        public (bool isOk, string fileData) GetPluginConfigurations(string fileName)
        {
            // fileName is sent as the relative URL. In CDN mode ApiRequest returns
            // (IsSuccessStatusCode, body) before any status handling, so a failed status comes
            // back as false with the error body rather than as an exception. Only a failure to
            // send is rethrown.
            return ApiRequest<(bool isOk, string fileData)>(fileName, HttpMethod.Get, pluginMode: PluginMode.LanrovelCdn);
        }

        /// <summary>
        /// Метод для отправки запроса на получение LegalPerson
        /// </summary>
        [PostSharpLoggerAspect()]
        public async Task<LegalPerson> GetLegalPerson(Guid apiKey)
        {
            var responseContentString = string.Empty;

            try
            {
                var method = HttpMethod.Get;
                var url = $"legal-person";
                HttpResponseMessage response;
                // Uses Marking mode with the Guid as the key. The helper is disposed when the
                // block ends, after the response has been read.
                using (var client = new PluginHttpClientHelper(PluginMode.Marking, apiKey.ToString()))
                {
                    PluginContext.Log.Info($"{nameof(LanroVelApiClient)} | Выполняется API запрос {method.Method.ToUpper()} ({url})");

                    SoldaFenPlugin.LanroVelApiLogInstance.Log($"----- {method.Method.ToUpper()} REQUEST [{url}] -----");
                    SoldaFenPlugin.LanroVelApiLogInstance.Log("----- HEADERS -----");
                    foreach (var header in client.DefaultRequestHeaders)
                    {
                        // Only the first value of each default header is logged, masked down to
                        // its last four characters.
                        SoldaFenPlugin.LanroVelApiLogInstance.Log($"{header.Key}: {MaskHeaderValue(header.Value.First())}");
                    }

                    using (var request = new HttpRequestMessage(method, url))
                    {
                        response = await client.SendAsync(request).ConfigureAwait(false);

                        // The body is read before the status is checked so that error responses
                        // are logged in full as well.
                        responseContentString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                        SoldaFenPlugin.LanroVelApiLogInstance.Log($"----- RESPONSE [{response.StatusCode}] -----");
                        SoldaFenPlugin.LanroVelApiLogInstance.Log(responseContentString ?? "");
                    }

                    PluginContext.Log.Info($"{nameof(LanroVelApiClient)} | Результат выполнения запроса {method.Method.ToUpper()} " +
                                          $"({url}) - {response.ReasonPhrase} / Status: {(int)response.StatusCode}");

                    if (response.IsSuccessStatusCode)
                    {
                        // A success body is deserialized straight into LegalPerson. Malformed JSON
                        // throws a Newtonsoft exception, which the catch below passes on.
                        return JsonConvert.DeserializeObject<LegalPerson>(responseContentString);
                    }
                    else
                    {
                        // A 401 is reported as a wrong LanroVelToken in the plug-in config. Every
                        // other failure status tells the operator to contact support.
                        throw new Exception($"Ошибка запроса LanroVel {url} [{response.StatusCode}]: " +
                                          $"{(response.StatusCode == HttpStatusCode.Unauthorized ? "Неправильный LanroVelToken в конфиге плагина" :
                                          "Обратитесь в техническую поддержку")}");
                    }
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged, so callers see either the status exception built above or
                // the original transport or JSON error.
                throw;
            }
        }

        /// <summary>
        /// Метод для запроса кег
        /// </summary>
        /// <param name="url">Запрашиваемый путь</param>
        /// <param name="method">Метод запроса</param>
        /// <param name="apiKey">API-ключ</param>
        /// <returns>Список кег</returns>
        [PostSharpLoggerAspect()]
        public async Task<List<KegsBeer>> GetKegsBeer(string url, HttpMethod method, string apiKey)
        {
            var responseContentString = string.Empty;

            try
            {
                HttpResponseMessage response;
                using (var client = new PluginHttpClientHelper(PluginMode.Marking, apiKey))
                {
                    PluginContext.Log.Info($"{nameof(LanroVelApiClient)} | Выполняется API запрос {method.Method.ToUpper()} ({url})");

                    SoldaFenPlugin.LanroVelApiLogInstance.Log($"----- {method.Method.ToUpper()} REQUEST [{url}] -----");
                    SoldaFenPlugin.LanroVelApiLogInstance.Log("----- HEADERS -----");
                    foreach (var header in client.DefaultRequestHeaders)
                    {
                        SoldaFenPlugin.LanroVelApiLogInstance.Log($"{header.Key}: {MaskHeaderValue(header.Value.First())}");
                    }

                    using (var request = new HttpRequestMessage(method, url))
                    {
                        // ResponseContentRead makes SendAsync complete only once the whole body is
                        // buffered, so the read that follows works on content already in memory.
                        response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);

                        responseContentString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                        SoldaFenPlugin.LanroVelApiLogInstance.Log($"----- RESPONSE [{response.StatusCode}] -----");
                        SoldaFenPlugin.LanroVelApiLogInstance.Log(responseContentString ?? "");
                    }

                    PluginContext.Log.Info($"{nameof(LanroVelApiClient)} | Результат выполнения запроса {method.Method.ToUpper()} " +
                                          $"({url}) - {response.ReasonPhrase} / Status: {(int)response.StatusCode}");

                    if (response.IsSuccessStatusCode)
                    {
                        // Deserialized with default settings; unlike GetMarkingProducts, no
                        // converter is added.
                        var responseData = JsonConvert.DeserializeObject<List<KegsBeer>>(responseContentString);

                        PluginContext.Log.Info($"{nameof(LanroVelApiClient)} | Количество кег в ответе: {responseData.Count}");
                        return responseData;
                    }
                    else
                    {
                        throw new Exception($"Ошибка запроса LanroVel {url} [{response.StatusCode}]: " +
                                          $"{(response.StatusCode == HttpStatusCode.Unauthorized ? "Неправильный LanroVelToken в конфиге плагина" :
                                          "Обратитесь в техническую поддержку")}");
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Метод для запроса табачной продукции
        /// </summary>
        /// <param name="url">Запрашиваемый путь</param>
        /// <param name="method">Метод запроса</param>
        /// <param name="apiKey">API-ключ</param>
        /// <returns>Список табачной продукции</returns>
        [PostSharpLoggerAspect()]
        public async Task<List<MarkingProduct>> GetMarkingProducts(string url, HttpMethod method, string apiKey)
        {
            var responseContentString = string.Empty;
            try
            {
                HttpResponseMessage response;
                using (var client = new PluginHttpClientHelper(PluginMode.Marking, apiKey))
                {
                    PluginContext.Log.Info($"{nameof(LanroVelApiClient)} | Выполняется API запрос {method.Method.ToUpper()} ({url})");

                    SoldaFenPlugin.LanroVelApiLogInstance.Log($"----- {method.Method.ToUpper()} REQUEST [{url}] -----");
                    SoldaFenPlugin.LanroVelApiLogInstance.Log("----- HEADERS -----");
                    foreach (var header in client.DefaultRequestHeaders)
                    {
                        SoldaFenPlugin.LanroVelApiLogInstance.Log($"{header.Key}: {MaskHeaderValue(header.Value.First())}");
                    }

                    using (var request = new HttpRequestMessage(method, url))
                    {
                        response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);

                        responseContentString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                        SoldaFenPlugin.LanroVelApiLogInstance.Log($"----- RESPONSE [{response.StatusCode}] -----");
                        SoldaFenPlugin.LanroVelApiLogInstance.Log(responseContentString ?? "");
                    }

                    PluginContext.Log.Info($"{nameof(LanroVelApiClient)} | Результат выполнения запроса {method.Method.ToUpper()} " +
                                          $"({url}) - {response.ReasonPhrase} / Status: {(int)response.StatusCode}");

                    if (response.IsSuccessStatusCode)
                    {
                        var markingSerializationSettings = new JsonSerializerSettings();
                        // The key used for the request is also handed to the
                        // MarkingProductConverter registered for this one deserialization, so the
                        // product list is read through that converter rather than with default
                        // settings.
                        markingSerializationSettings.Converters.Add(new MarkingProductConverter(apiKey));
                        var responseData = JsonConvert.DeserializeObject<List<MarkingProduct>>(responseContentString, markingSerializationSettings);

                        PluginContext.Log.Info($"{nameof(LanroVelApiClient)} | Количество продуктов в ответе: {responseData.Count}");
                        return responseData;
                    }
                    else
                    {
                        throw new Exception($"Ошибка запроса LanroVel {url} [{response.StatusCode}]: " +
                                          $"{(response.StatusCode == HttpStatusCode.Unauthorized ? "Неправильный LanroVelToken в конфиге плагина" :
                                          "Обратитесь в техническую поддержку")}");
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Выполнение запроса к API LanroVel. Ошибки работы API должны быть отловлены в месте вызова данного метода.
        /// </summary>
        /// <typeparam name="T">Ответ API - ожидаемый тип данных</typeparam>
        /// <param name="url">Эндпоинт</param>
        /// <param name="method">Метод запроса</param>
        /// <param name="content">Тело запроса</param>
        private T ApiRequest<T>(string url, HttpMethod method, object content = null, string orderId = null, PluginMode pluginMode = PluginMode.HardAlco, string apiKey = null)
        {
            // The whole request runs inside the lock, including the blocking waits on .Result. A
            // slow response therefore delays every other synchronous call on this instance.
            lock (_locker)
            {
                HttpResponseMessage response = null;
                // Stays empty if the send fails before a body is read, so the fallbacks that
                // return the body then give (false, "").
                var responseContentString = string.Empty;
                try
                {
                    // An explicit apiKey wins; otherwise the hard-alcohol token is used, whatever
                    // the pluginMode.
                    using (
                        var client = new PluginHttpClientHelper(pluginMode, apiKey ?? SoldaFenPlugin.LanroVelHardAlcoToken.ToString()))
                    {
                        PluginContext.Log.Info($"{nameof(LanroVelApiClient)} | Выполняется API запрос {method.Method.ToUpper()} ({url})");

                        SoldaFenPlugin.LanroVelApiLogInstance.Log($"----- {method.Method.ToUpper()} REQUEST [{url}] -----");
                        // For an item URL such as orders/A/items/B?receiptCount=2, the split gives
                        // "orders", "A", "items" and "B?receiptCount=2". Index 1 is therefore the
                        // order id, and index 3 is the item id followed by its query.
                        if (CheckChangeHardAlcoItemUrlByRegex(url))
                        {
                            var urlParts = url.Split('/');
                            SoldaFenPlugin.LanroVelApiLogInstance.Log("----- QUERY ------ ");
                            SoldaFenPlugin.LanroVelApiLogInstance.Log($"orderIdentity: {urlParts[1]}");
                            SoldaFenPlugin.LanroVelApiLogInstance.Log($"itemIdentity: {urlParts[3]}");
                        }
                        SoldaFenPlugin.LanroVelApiLogInstance.Log("----- HEADERS -----");
                        foreach (var header in client.DefaultRequestHeaders)
                        {
                            SoldaFenPlugin.LanroVelApiLogInstance.Log($"{header.Key}: {MaskHeaderValue(header.Value.First())}");
                        }

                        using (var request = new HttpRequestMessage(method, url))
                        {
                            // Requests without content (cancel, close, return and the gets) carry
                            // no body. Any content given is serialized as UTF-8 JSON and logged
                            // before sending.
                            if (content != null)
                            {
                                var jsonContent = JsonConvert.SerializeObject(content);
                                SoldaFenPlugin.LanroVelApiLogInstance.Log($"----- BODY -----");
                                SoldaFenPlugin.LanroVelApiLogInstance.Log(jsonContent);
                                var stringContent = new StringContent(jsonContent, Encoding.UTF8, "application/json");
                                request.Content = stringContent;
                            }

                            // Blocks on .Result, so a failed send surfaces wrapped in an
                            // AggregateException rather than as the inner exception itself.
                            response = client.SendAsync(request).Result;

                            responseContentString = response.Content.ReadAsStringAsync().Result;

                            SoldaFenPlugin.LanroVelApiLogInstance.Log($"----- RESPONSE [{response.StatusCode}] -----");
                            SoldaFenPlugin.LanroVelApiLogInstance.Log(responseContentString ?? "");
                        }

                        PluginContext.Log.Info($"{nameof(LanroVelApiClient)} | Результат выполнения запроса {method.Method.ToUpper()} " +
                                              $"({url}) - {response.ReasonPhrase} / Status: {(int)response.StatusCode}");

                        // CDN results skip all status handling and return (IsSuccessStatusCode,
                        // body) as (bool, string), whatever the status.
                        if (pluginMode == PluginMode.LanrovelCdn)
                        {
                            return ((T)(object)(response.IsSuccessStatusCode, responseContentString));
                        }

                        // The success branches are checked in order and the first match decides
                        // the result. Each cast needs T to equal the tuple it builds; otherwise an
                        // InvalidCastException goes to the general catch.
                        if (response.IsSuccessStatusCode)
                        {
                            // Exact string match. The product list gives the three-field tuple
                            // with an empty message.
                            if (url == "nomenclatures/alco")
                            {
                                return ((T)(object)(true,
                                    JsonConvert.DeserializeObject<List<LanroVelDishInfo>>(responseContentString),
                                    string.Empty));
                            }
                            if (CheckFinalizeUrlByRegex(url))
                            {
                                return (T)(object)((response.IsSuccessStatusCode, responseContentString));
                            }
                            // Checked before the close and orders branches, so cancel, whose T is
                            // bool, gets true instead of a tuple cast that would fail.
                            if (typeof(T) == typeof(bool))
                            {
                                return (T)(object)response.IsSuccessStatusCode;
                            }
                            if (CheckCloseUrlByRegex(url))
                            {
                                return (T)(object)((true, responseContentString));
                            }
                            // Covers item changes and the return URL. Fiscalization is left to the
                            // deserializing branch so that its body becomes a CacheResponse.
                            if (url.Contains("orders/") && !CheckFiscalizeUrlByRegex(url))
                            {
                                return (T)(object)((true, responseContentString));
                            }
                            if (url.Contains("gtins/scan"))
                            {
                                return (T)(object)((true, responseContentString));
                            }
                            // Any other URL deserializes the body to T, e.g. CacheResponse for
                            // fiscalization.
                            return JsonConvert.DeserializeObject<T>(responseContentString);
                        }
                        // Only 4xx statuses can be turned into results here; a 5xx falls through
                        // to the throw.
                        if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500)
                        {
                            if (CheckFinalizeUrlByRegex(url))
                            {
                                return (T)(object)((false, responseContentString));
                            }
                            // Close accepts only 406 as a handled failure. A 400 on close, for
                            // example, reaches the throw and, matching no catch branch, is
                            // rethrown.
                            if (response.StatusCode == HttpStatusCode.NotAcceptable && CheckCloseUrlByRegex(url))
                            {
                                return (T)(object)((false, responseContentString));
                            }
                            // Any 4xx on return gives (false, body).
                            if (CheckRefundUrlByRegex(url))
                            {
                                return (T)(object)((false, responseContentString));
                            }
                        }

                        // This throw is inside the try, so the general catch below receives it and
                        // can still turn it into a result. A 500 on nomenclatures/alco ends as
                        // (false, empty list, this message), and a 406 on an item change ends as
                        // (false, body).
                        throw
                            new Exception(
                                $"Ошибка запроса LanroVel {url} [{response.StatusCode}]: " +
                                $"{(response.StatusCode == HttpStatusCode.Unauthorized ? "Неправильный LanroVelHardAlcoToken в конфиге плагина" : "Обратитесь в техническую поддержку")}");
                    }
                }
                catch (WebException error)
                {
                    // Logs the HTTP status if the exception carries a response; otherwise it logs
                    // the exception's status, message and stack. The same fallbacks as in the
                    // general catch then apply.
                    var webResponse = error.Response as HttpWebResponse;
                    if (webResponse != null)
                    {
                        PluginContext.Log.Error($"{nameof(LanroVelApiClient)} | Ошибка выполнения запроса {method.Method.ToUpper()} " +
                                              $"({url}) - {webResponse.StatusDescription} / Status: {(int)webResponse.StatusCode}");
                    }
                    else
                    {
                        PluginContext.Log.Error($"{nameof(LanroVelApiClient)} | Ошибка выполнения запроса {method.Method.ToUpper()} " +
                                              $"({url}) - {error.Status} (нет HTTP-ответа). Message: {error.Message}.\n" +
                                              $"Stack: \n{error.StackTrace}");
                    }

                    // Finalize always gets a result tuple on failure, carrying whatever body was
                    // read, possibly an empty one.
                    if (CheckFinalizeUrlByRegex(url))
                    {
                        return (T)(object)((false, responseContentString));
                    }
                    // A 406 on an order URL is treated as a validation failure and given back as
                    // (false, body) so the caller can show it, or as false to a bool request such
                    // as cancel. Fiscalization is excluded and rethrows.
                    if (response != null && response.StatusCode == HttpStatusCode.NotAcceptable && url.Contains("orders/") && !CheckFiscalizeUrlByRegex(url)) // Валидационная ошибка
                    {
                        return typeof(T) == typeof(bool) ? (T)(object)false : (T)(object)((false, responseContentString));
                    }
                    // The product list never throws: failures give an empty list and the exception
                    // message.
                    if (url == "nomenclatures/alco")
                    {
                        return ((T)(object)(false, new List<LanroVelDishInfo>(), error.Message));
                    }

                    // Everything else is rethrown with its original stack.
                    throw;
                }
                catch (Exception ex)
                {
                    // Logged at warning level, including exceptions that the fallbacks below turn
                    // into results.
                    PluginContext.Log.Warn($"Exception: {ex.Message}");
                    PluginContext.Log.Warn($"Trace: {ex.StackTrace}");
                    if (CheckFinalizeUrlByRegex(url))
                    {
                        return (T)(object)((false, responseContentString));
                    }
                    // response is still null when sending failed, so this branch needs an actual
                    // 406 reply. A 406 on cancel gives false; a 406 on close or on an item change
                    // gives (false, body).
                    if (response != null && response.StatusCode == HttpStatusCode.NotAcceptable && url.Contains("orders/") && !CheckFiscalizeUrlByRegex(url)) // Валидационная ошибка
                    {
                        return typeof(T) == typeof(bool) ? (T)(object)false : (T)(object)((false, responseContentString));
                    }
                    if (url == "nomenclatures/alco")
                    {
                        return ((T)(object)(false, new List<LanroVelDishInfo>(), ex.Message));
                    }

                    // Rethrown for fiscalization, GTIN scans, configuration files and any status
                    // or exception not matched above.
                    throw;
                }
            }
        }

        /// <summary>
        /// Keeps only the last four characters, so "abcdefgh" logs as "****efgh". Values of four
        /// characters or fewer, and empty values, log as "****" alone.
        /// </summary>
        private static string MaskHeaderValue(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= 4)
            {
                return "****";
            }
            return "****" + value.Substring(value.Length - 4);
        }

        /// <summary>
        /// Unanchored, so it matches the close path anywhere in the URL. The order id must be a
        /// hyphenated GUID of 8-4-4-4-12 hex digits, in either case.
        /// </summary>
        private static bool CheckCloseUrlByRegex(string input)
        {
            Regex regex = new Regex(
            @"orders/[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}/close",
            RegexOptions.IgnoreCase);
            return regex.IsMatch(input);
        }

        /// <summary>
        /// Anchored and limited to a single receiptCount parameter. Any extra query parameter makes
        /// it fail, which leaves return failures to the throw.
        /// </summary>
        private static bool CheckRefundUrlByRegex(string input)
        {
            Regex regex = new Regex(
            @"^orders/[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}/fiscalization/return\?receiptCount=[^&]+$",
            RegexOptions.IgnoreCase);
            return regex.IsMatch(input);
        }

        /// <summary>
        /// Requires "fiscalization?" directly after the order id, so the return URL, with "/return"
        /// in between, does not match.
        /// </summary>
        private static bool CheckFiscalizeUrlByRegex(string input)
        {
            Regex regex = new Regex(
            @"^orders/[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}/fiscalization\?receiptCount=[^&]+$",
            RegexOptions.IgnoreCase);
            return regex.IsMatch(input);
        }

        /// <summary>
        /// Anchored at both ends, with receiptCount and then force as the query parameters, as
        /// FinalizeHardAlcoOrder builds the URL.
        /// </summary>
        private static bool CheckFinalizeUrlByRegex(string input)
        {
            Regex regex = new Regex(
            @"^orders/[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}/finalize\?receiptCount=[^&]+&force=[^&]+$",
            RegexOptions.IgnoreCase);
            return regex.IsMatch(input);
        }

        /// <summary>
        /// Unanchored, and both ids must be GUIDs. A match only adds the query section to the
        /// request log.
        /// </summary>
        private static bool CheckChangeHardAlcoItemUrlByRegex(string input)
        {
            Regex regex = new Regex(
                @"orders/[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}/items/[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}",
                RegexOptions.IgnoreCase);
            return regex.IsMatch(input);
        }

        public void Dispose()
        {
        }
    }
}
