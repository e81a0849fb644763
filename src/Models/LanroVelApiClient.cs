/*
 * Wraps an HTTP API behind a few entry points that all follow the same pattern: build a
 * PluginHttpClient, log the request line and headers, send, log the response, then turn the status
 * and body into the caller's result. The hard-alcohol methods share one synchronous, lock-guarded
 * ApiRequest<T>. ApiRequest<T> picks the result shape from the exact URL text and the HTTP method,
 * and its catch blocks map some failures to default tuples instead of throwing. The keg-beer,
 * legal-person and marking methods are async, use the Marking mode with a key the caller passes,
 * and turn any non-success status into an exception. A pair of GUID-path regexes decide which
 * order URLs get close-style handling and which get extra query logging.
 */
using Get.Front.SoldaFen.Models;
using Get.Front.SoldaFen.Models.DTOs;
using Get.Front.SoldaFen.Models.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PostSharp.Extensibility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Get.Front.SoldaFen.Models
{
    public class LanroVelApiClient
    {
        /// <summary>
        /// Per-instance lock that serializes every ApiRequest call on this instance; two instances
        /// do not block each other, and the async methods below never take it.
        /// </summary>
        private readonly object _locker = new object();

        /// <summary>
        /// On a 2xx this yields (true, parsed list, empty string). On any failure it yields (false,
        /// empty list, message): a non-success status throws inside ApiRequest, and the general
        /// catch maps "dishes/alco" to that tuple.
        /// </summary>
        public (bool success, List<LanroVelDishInfo> lanrovelDish, string errorMessage) GetProducts()
        {
            return ApiRequest<(bool success, List<LanroVelDishInfo> lanrovelDish, string errorMessage)>($"dishes/alco", HttpMethod.Get);
        }

        #region LanroVelHardAlcoApi

        /// <summary>
        /// T is bool, so a 2xx returns true. Other statuses throw; "receipts/{id}/return" matches
        /// none of the fallback branches, so the exception reaches the caller after being logged.
        /// </summary>
        public bool ReturnHardAlcoOrder(string orderId)
        {
            return ApiRequest<bool>($"receipts/{orderId}/return", HttpMethod.Put);
        }

        /// <summary>
        /// The path is built from closedOrder.Receipt.Identity rather than from the orderId
        /// argument. A 2xx gives (true, body) and a 406 gives (false, body); this holds even when
        /// the identity is not a GUID, because the "orders/" checks catch it. Any other status
        /// throws.
        /// </summary>
        public (bool success, string errorMessage) CloseHardAlcoOrder(LanroVelClosedOrderInfo closedOrder, string orderId)
        {
            return ApiRequest<(bool success, string errorMessage)>($"orders/{closedOrder.Receipt.Identity}/close", HttpMethod.Post, closedOrder, orderId);
        }

        /// <summary>
        /// The anonymous object is serialized with exactly these lower-camel keys. It is sent for
        /// every method the caller picks, DELETE included, because ApiRequest attaches a body
        /// whenever content is non-null.
        /// </summary>
        public (bool success, string errorMessage) ChangeHardAlcoItem(HardAlcoItem hardAlcoItem, string orderItemId, string orderId, HttpMethod method)
        {
            return ApiRequest<(bool success, string errorMessage)>($"orders/{orderId}/items/{orderItemId}", method,
                new
                {
                    productId = hardAlcoItem.ProductId,
                    price = hardAlcoItem.Price,
                    quantity = hardAlcoItem.Quantity
                }, orderId);
        }

        /// <summary>
        /// T must be the exact type that the matching URL branch builds, for example (bool, string)
        /// for order URLs or bool for a bool request. The (T)(object) casts unbox at run time and
        /// throw InvalidCastException when the shape differs.
        /// </summary>
        private T ApiRequest<T>(string url, HttpMethod method, object content = null, string orderId = null)
        {
            lock (_locker)
            {
                HttpResponseMessage response = null;
                string responseContent = string.Empty;
                try
                {
                    // A new client is created and disposed on every call. It uses the HardAlco
                    // mode and the token read from SoldaFenPlugin at call time, so a changed token
                    // takes effect on the next request.
                    using (var client = new PluginHttpClient(PluginMode.HardAlco, SoldaFenPlugin.LanroVelHardAlcoToken.ToString()))
                    {
                        // LogAsync is not awaited on this synchronous path, so the request goes
                        // ahead without waiting for the log writes to finish.
                        SoldaFenPlugin.LogInstance.LogAsync($"----- {method.Method.ToUpper()} REQUEST [{url}] -----", LogStatus.LanroVelApi);

                        // For "orders/A/items/B", Split('/') gives ["orders", "A", "items", "B"],
                        // so index 1 is the order identity and index 3 is the item identity. This
                        // relies on the URL starting with "orders/", as ChangeHardAlcoItem builds
                        // it.
                        if (CheckChangeHardAlcoItemUrlByRegex(url))
                        {
                            var splitUrl = url.Split('/');
                            SoldaFenPlugin.LogInstance.LogAsync("----- QUERY ------ ", LogStatus.LanroVelApi);
                            SoldaFenPlugin.LogInstance.LogAsync($"orderIdentity: {splitUrl[1]}", LogStatus.LanroVelApi);
                            SoldaFenPlugin.LogInstance.LogAsync($"itemIdentity: {splitUrl[3]}", LogStatus.LanroVelApi);
                        }

                        SoldaFenPlugin.LogInstance.LogAsync($"----- HEADERS -----", LogStatus.LanroVelApi);
                        foreach (var header in client.DefaultRequestHeaders)
                        {
                            // Only the first value of each default header is written.
                            SoldaFenPlugin.LogInstance.LogAsync($"{header.Key}: {header.Value.First()}", LogStatus.LanroVelApi);
                        }

                        using (var request = new HttpRequestMessage(method, url))
                        {
                            // The effect is that a body is attached whenever content is non-null.
                            // ReturnHardAlcoOrder and GetProducts pass none, so their requests go
                            // out without a body.
                            if (content != null || (!url.Contains("orders/") && method != HttpMethod.Delete && content != null))
                            {
                                var json = JsonConvert.SerializeObject(content);

                                SoldaFenPlugin.LogInstance.LogAsync($"----- BODY -----", LogStatus.LanroVelApi);
                                SoldaFenPlugin.LogInstance.LogAsync($"{json}", LogStatus.LanroVelApi);

                                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                            }

                            // .Result blocks the calling thread while the lock is held, so
                            // concurrent callers on this instance wait one after another.
                            response = client.SendAsync(request).Result;
                            responseContent = response.Content.ReadAsStringAsync().Result;

                            // Responses from URLs other than "dishes/alco" are always logged. The
                            // dish list is logged only when LanroVelHelper.IsNeedLogging approves
                            // it with argument 2.
                            if (!url.Contains("dishes/alco") || LanroVelHelper.IsNeedLogging(responseContent, 2))
                            {
                                SoldaFenPlugin.LogInstance.LogAsync($"----- RESPONSE [{response.StatusCode}] -----", LogStatus.LanroVelApi);
                                SoldaFenPlugin.LogInstance.LogAsync(responseContent ?? "", LogStatus.LanroVelApi);
                            }
                            // This check runs before the success check, so an exact "receipts" URL
                            // returns (status code, raw text) for every status code.
                            if (url == $"receipts")
                            {
                                return (T)(object)(response.StatusCode, responseContent);
                            }
                            else if (url == $"shifts/emptybottles" && method == HttpMethod.Post)
                            {
                                // The body is parsed whatever the status code, and the "status"
                                // field comes back as a string. Non-JSON text makes JObject.Parse
                                // throw, and the general catch then returns string.Empty for this
                                // URL.
                                var responseJson = JObject.Parse(responseContent);
                                return (T)(object)(string)responseJson["status"];
                            }
                            if (response.IsSuccessStatusCode)
                            {
                                if (url == $"dishes/alco")
                                {
                                    // Only the element types of the tuple matter at run time, so
                                    // this matches the (bool, List<LanroVelDishInfo>, string)
                                    // requested by GetProducts.
                                    return (T)(object)(true, JsonConvert.DeserializeObject<List<LanroVelDishInfo>>(responseContent), string.Empty);
                                }
                                else if (typeof(T) == typeof(bool))
                                {
                                    // This branch sits after the "dishes/alco" check and before
                                    // the order checks, so any bool request resolves to true here
                                    // on a 2xx.
                                    return (T)(object)response.IsSuccessStatusCode;
                                }
                                else if (CheckCloseUrlByRegex(url))
                                {
                                    // For example,
                                    // "orders/12345678-1234-1234-1234-123456789abc/close" lands
                                    // here. A close path whose segment is not a GUID falls through
                                    // to the next branch instead and gives the same (true, body).
                                    return (T)(object)(true, responseContent);
                                }
                                else if (url.Contains($"orders/"))
                                {
                                    return (T)(object)(true, responseContent);
                                }

                                // This is reached only for URLs that none of the branches above
                                // matched. The body is deserialized directly as T.
                                return JsonConvert.DeserializeObject<T>(responseContent);
                            }
                            else if (response.StatusCode == HttpStatusCode.NotAcceptable && CheckCloseUrlByRegex(url))
                            {
                                return (T)(object)(false, responseContent);
                            }
                            // The message is in Russian. It names LanroVelHardAlcoToken on a 401
                            // and refers to support otherwise. This throw is caught by the general
                            // catch below, which logs it and may still turn it into a fallback
                            // result for the URL.
                            throw new Exception($"Ошибка запроса LanroVel {url} [{response.StatusCode}]: " +
                                               $"{(response.StatusCode == HttpStatusCode.Unauthorized ? "Неправильный LanroVelHardAlcoToken в конфиге плагина" : "Обратитесь в техническую поддержку")}");
                        }
                    }
                }
                catch (WebException webEx)
                {
                    // Only a protocol error on the exact "receipts" URL is turned into a (status
                    // code, text) result here. The error response's bytes are copied out and read
                    // as text.
                    if (webEx.Status == WebExceptionStatus.ProtocolError && url == $"receipts")
                    {
                        SoldaFenPlugin.LogInstance.LogAsync($"LanroVel api error [{((HttpWebResponse)webEx.Response).StatusCode}]", LogStatus.LanroVelApi);
                        SoldaFenPlugin.LogInstance.LogAsync($"Status Description : {((HttpWebResponse)webEx.Response).StatusDescription}", LogStatus.LanroVelApi);

                        var responseText = string.Empty;
                        using (var stream = new MemoryStream((webEx.Response.GetResponseStream() as MemoryStream).ToArray()))
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                responseText = reader.ReadToEnd();
                            }
                        }
                        return (T)(object)(((HttpWebResponse)webEx.Response).StatusCode, responseText);
                    }
                    else if (response != null && response.StatusCode == HttpStatusCode.NotAcceptable && url.Contains($"orders/"))
                    {
                        return (T)(object)(false, responseContent);
                    }
                    else if (url == $"shifts/emptybottles" && method == HttpMethod.Delete)
                    {
                        return (T)(object)false;
                    }
                    else if (url == $"shifts/emptybottles")
                    {
                        return (T)(object)string.Empty;
                    }
                    else if (url == $"dishes/alco")
                    {
                        return (T)(object)(false, new List<LanroVelDishInfo>(), webEx.Message);
                    }
                    // Any other WebException leaves the method unchanged, lock released.
                    throw webEx;
                }
                catch (Exception ex)
                {
                    // Every exception reaching this catch is logged with its stack trace before it
                    // is either mapped or rethrown, including the status exception thrown above.
                    SoldaFenPlugin.LogInstance.LogAsync($"Exception: {ex.Message}", LogStatus.LanroVelApi);
                    SoldaFenPlugin.LogInstance.LogAsync($"Trace: {ex.StackTrace}", LogStatus.LanroVelApi);

                    // This covers the status exception from a 406 on a non-GUID order URL, such as
                    // an item change. That exception reaches here, and responseContent still holds
                    // the body.
                    if (response != null && response.StatusCode == HttpStatusCode.NotAcceptable && url.Contains($"orders/"))
                    {
                        return (T)(object)(false, responseContent);
                    }
                    else if (url == $"shifts/emptybottles" && method == HttpMethod.Delete)
                    {
                        return (T)(object)false;
                    }
                    else if (url == $"shifts/emptybottles")
                    {
                        return (T)(object)string.Empty;
                    }
                    else if (url == $"dishes/alco")
                    {
                        return (T)(object)(false, new List<LanroVelDishInfo>(), ex.Message);
                    }
                    else if (url == $"receipts")
                    {
                        // Same (status code, text) shape as the answered case; with no response
                        // the status code is 0.
                        return (T)(object)(response?.StatusCode ?? default(HttpStatusCode), ex.Message);
                    }
                    // Anything not matched above goes back to the caller after logging.
                    throw ex;
                }
            }
        }

        #endregion LanroVelHardAlcoApi

        #region KegsBeerApi

        /// <summary>
        /// Failures propagate as exceptions. A 401 names LanroVelToken, not the hard-alcohol token.
        /// </summary>
        public async Task<List<KegsBeer>> GetKegsBeer(string url, HttpMethod method, string apiKey)
        {
            // Unlike ApiRequest, this takes no lock, uses the Marking mode with the caller's
            // apiKey, and sends no body for any method.
            HttpResponseMessage response = null;
            try
            {
                using (var client = new PluginHttpClient(PluginMode.Marking, apiKey))
                {
                    await SoldaFenPlugin.LogInstance.LogAsync($"----- {method.Method.ToUpper()} REQUEST [{url}] -----", LogStatus.LanroVelApi);

                    await SoldaFenPlugin.LogInstance.LogAsync($"----- HEADERS -----", LogStatus.LanroVelApi);
                    foreach (var header in client.DefaultRequestHeaders)
                    {
                        await SoldaFenPlugin.LogInstance.LogAsync($"{header.Key}: {header.Value.First()}", LogStatus.LanroVelApi);
                    }

                    var responseContent = string.Empty;
                    using (var request = new HttpRequestMessage(method, url))
                    {
                        response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                        responseContent = await response.Content.ReadAsStringAsync();

                        // The response is logged only when LanroVelHelper.IsNeedLogging approves
                        // it with argument 1.
                        if (LanroVelHelper.IsNeedLogging(responseContent, 1))
                        {
                            await SoldaFenPlugin.LogInstance.LogAsync($"----- RESPONSE [{response.StatusCode}] -----", LogStatus.LanroVelApi);
                            await SoldaFenPlugin.LogInstance.LogAsync(responseContent ?? "", LogStatus.LanroVelApi);
                        }

                        if (response.IsSuccessStatusCode)
                        {
                            return JsonConvert.DeserializeObject<List<KegsBeer>>(responseContent);
                        }

                        // The 401 text names LanroVelToken, matching the Marking-mode key.
                        throw new Exception($"Ошибка запроса LanroVel {url} [{response.StatusCode}]: " +
                                           $"{(response.StatusCode == HttpStatusCode.Unauthorized ? "Неправильный LanroVelToken в конфиге плагина" : "Обратитесь в техническую поддержку")}");
                    }
                }
            }
            catch (Exception ex)
            {
                // `throw;` rethrows the same exception object with its original stack trace.
                throw;
            }
        }

        /// <summary>
        /// The URL and the GET method are fixed here. The Guid key is turned into its string form
        /// for the client, in the same way the other Marking-mode calls pass theirs.
        /// </summary>
        public async Task<LegalPerson> GetLegalPerson(Guid apiKey)
        {
            var url = $"legal-person";
            HttpMethod method = HttpMethod.Get;
            HttpResponseMessage response = null;
            try
            {
                using (var client = new PluginHttpClient(PluginMode.Marking, apiKey.ToString()))
                {
                    await SoldaFenPlugin.LogInstance.LogAsync($"----- {method.Method.ToUpper()} REQUEST [{url}] -----", LogStatus.LanroVelApi);

                    await SoldaFenPlugin.LogInstance.LogAsync($"----- HEADERS -----", LogStatus.LanroVelApi);
                    foreach (var header in client.DefaultRequestHeaders)
                    {
                        await SoldaFenPlugin.LogInstance.LogAsync($"{header.Key}: {header.Value.First()}", LogStatus.LanroVelApi);
                    }

                    var responseContent = string.Empty;
                    using (var request = new HttpRequestMessage(method, url))
                    {
                        response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                        responseContent = await response.Content.ReadAsStringAsync();

                        if (LanroVelHelper.IsNeedLogging(responseContent, 1))
                        {
                            await SoldaFenPlugin.LogInstance.LogAsync($"----- RESPONSE [{response.StatusCode}] -----", LogStatus.LanroVelApi);
                            await SoldaFenPlugin.LogInstance.LogAsync(responseContent ?? "", LogStatus.LanroVelApi);
                        }

                        if (response.IsSuccessStatusCode)
                        {
                            // A 2xx body is deserialized as a single LegalPerson object rather
                            // than a list.
                            return JsonConvert.DeserializeObject<LegalPerson>(responseContent);
                        }

                        throw new Exception($"Ошибка запроса LanroVel {url} [{response.StatusCode}]: " +
                                           $"{(response.StatusCode == HttpStatusCode.Unauthorized ? "Неправильный LanroVelToken в конфиге плагина" : "Обратитесь в техническую поддержку")}");
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        #endregion KegsBeerApi

        #region MarkingApi

        /// <param name="method">Метод запроса</param>
        /// <param name="apiKey">Token интеграции</param>
        public async Task<List<MarkingProduct>> GetMarkingProducts(string url, HttpMethod method, string apiKey)
        {
            HttpResponseMessage response = null;
            string responseContent = string.Empty;
            try
            {
                using (var client = new PluginHttpClient(PluginMode.Marking, apiKey))
                {
                    await SoldaFenPlugin.LogInstance.LogAsync($"----- {method.Method.ToUpper()} REQUEST [{url}] -----", LogStatus.LanroVelApi);

                    await SoldaFenPlugin.LogInstance.LogAsync($"----- HEADERS -----", LogStatus.LanroVelApi);
                    foreach (var header in client.DefaultRequestHeaders)
                    {
                        await SoldaFenPlugin.LogInstance.LogAsync($"{header.Key}: {header.Value.First()}", LogStatus.LanroVelApi);
                    }
                    responseContent = string.Empty;
                    using (var request = new HttpRequestMessage(method, url))
                    {
                        response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                        responseContent = await response.Content.ReadAsStringAsync();

                        // This call uses argument 3 for IsNeedLogging, where the keg and
                        // legal-person calls use 1.
                        if (LanroVelHelper.IsNeedLogging(responseContent, 3))
                        {
                            await SoldaFenPlugin.LogInstance.LogAsync($"----- RESPONSE [{response.StatusCode}] -----", LogStatus.LanroVelApi);
                            await SoldaFenPlugin.LogInstance.LogAsync(responseContent ?? "", LogStatus.LanroVelApi);
                        }

                        if (response.IsSuccessStatusCode)
                        {
                            var settings = new JsonSerializerSettings();
                            // The converter is built with the same apiKey used for the request, so
                            // that key is also available while each MarkingProduct is
                            // deserialized.
                            settings.Converters.Add(new MarkingProductConverter(apiKey));
                            return JsonConvert.DeserializeObject<List<MarkingProduct>>(responseContent, settings);
                        }

                        // Non-success statuses throw; the catch below rethrows them unchanged.
                        throw new Exception($"Ошибка запроса LanroVel {url} [{response.StatusCode}]: " +
                                           $"{(response.StatusCode == HttpStatusCode.Unauthorized ? "Неправильный LanroVelToken в конфиге плагина" : "Обратитесь в техническую поддержку")}");
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        #endregion MarkingApi

        static bool CheckCloseUrlByRegex(string input)
        {
            // Case-insensitive and unanchored, so it matches "orders/<GUID>/close" anywhere in the
            // input. "orders/12345678-1234-1234-1234-123456789abc/close" matches, while
            // "orders/abc/close" does not. The pattern is compiled again on every call.
            Regex regex = new Regex(@"orders\/[0-9A-Fa-f]{8}\-[0-9A-Fa-f]{4}\-[0-9A-Fa-f]{4}\-[0-9A-Fa-f]{4}\-[0-9A-Fa-f]{12}\/close", RegexOptions.IgnoreCase);
            return regex.IsMatch(input);
        }

        static bool CheckChangeHardAlcoItemUrlByRegex(string input)
        {
            // Matches "orders/<GUID>/items/<GUID>" anywhere in the input, case-insensitively.
            // ApiRequest uses it only to decide whether to log the two identities.
            Regex regex = new Regex(@"orders\/[0-9A-Fa-f]{8}\-[0-9A-Fa-f]{4}\-[0-9A-Fa-f]{4}\-[0-9A-Fa-f]{4}\-[0-9A-Fa-f]{12}\/items\/[0-9A-Fa-f]{8}\-[0-9A-Fa-f]{4}\-[0-9A-Fa-f]{4}\-[0-9A-Fa-f]{4}\-[0-9A-Fa-f]{12}", RegexOptions.IgnoreCase);
            return regex.IsMatch(input);
        }
    }
}
