/*
 * Fetches the marking API's list of CDN hosts, times each host with a health check and keeps the
 * three fastest. It also checks marking codes against a given host list, trying the hosts in order
 * until one answers successfully. Every HTTP call goes through ApiRequest, which builds a fresh
 * PluginHttpClientHelper for the given mode, writes the method, masked headers, body and response
 * to the plugin's request log, and then either deserializes a success body or throws. A failed
 * code check is also stored in the plugin's response storage before the throw. The client keeps no
 * fields; the only shared state it touches is LanroVelHandler.LastTimeUpdateCdnPlatform.
 */
using Get.Front.SoldaFen.ApiClients.Helpers;
using Get.Front.SoldaFen.Services.InternalServices.Models.Enums;
using Newtonsoft.Json;
using Resto.Front.Api;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Get.Front.SoldaFen.ApiClients.Helpers.Enums;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs;
using Get.Front.SoldaFen.Services.InternalServices.Helpers;

namespace Get.Front.SoldaFen.ApiClients.CrptApiClient
{
    /// <summary>
    /// Dispose is empty because the client owns nothing: each request creates its own
    /// PluginHttpClientHelper and disposes it.
    /// </summary>
    public class CrptApiClient: IDisposable
    {
        #region Методы

        /// <summary>
        /// Получить список CDN-площадок и оставить три самые быстрые по времени ответа
        /// </summary>
        public CdnPlatform GetCdnPlatforms(Guid crptToken)
        {
            try
            {
                // Crpt mode gives the configured base URL, the key header and a 1.5 s timeout, and
                // any failure here reaches the outer catch.
                var cdnPlatform =
                    ApiRequest<CdnPlatform>("cdn/info", HttpMethod.Get, PluginMode.Crpt, token: crptToken.ToString());

                // Hosts are probed one after another. A host whose probe fails is ranked last; a
                // null host list makes the whole method log and rethrow.
                cdnPlatform.Hosts.ForEach(x =>
                {
                    try
                    {
                        x.AvgTimeMs = GetCdnHealthStat(crptToken.ToString(), x.Url).AnswerTime;
                    }
                    catch (Exception)
                    {
                        // int.MaxValue sorts a failed host after every measured one, so a failed
                        // host survives only when fewer than three hosts answered.
                        x.AvgTimeMs = int.MaxValue;
                    }
                });

                // Example: times 40, failed, 12 and 25 sort to 12, 25, 40, failed, and the first
                // three remain; with two hosts, both remain. OrderBy is stable, so equal times
                // keep the server's order.
                cdnPlatform.Hosts = cdnPlatform.Hosts.OrderBy(x => x.AvgTimeMs).Take(3).ToList();

                return cdnPlatform;
            }
            catch (Exception e)
            {
                PluginHelper.LogInnerExceptions(e);
                throw;
            }
        }

        /// <summary>
        /// Проверка доступности CDN-площадки (среднее время ответа)
        /// </summary>
        private CdnHealthStat GetCdnHealthStat(string crptToken, string cdnUrl)
        {
            // CrptCdn mode resolves this relative path against the host URL plus /api/v4/true-api/
            // and sets no timeout of its own, so HttpClient's default applies.
            return ApiRequest<CdnHealthStat>("cdn/health/check", HttpMethod.Get, PluginMode.CrptCdn, token: crptToken, baseUrl: cdnUrl);
        }

        /// <summary>
        /// Проверка кодов маркировки на CDN-площадках, по очереди до первого успешного ответа
        /// </summary>
        public VerifiedMark ValidateStamp(Guid crptToken, Stamp stamp, List<Host> legalPersonHosts)
        {
            // Stays null when the list is empty or every host fails, because ApiRequest throws
            // before the assignment; the caller then gets null rather than an exception.
            VerifiedMark output = null;

            foreach (var host in legalPersonHosts)
            {
                try
                {
                    SoldaFenPlugin.CrptApiLogInstance.Log($"----- CDN PLATFORM URL -----");
                    SoldaFenPlugin.CrptApiLogInstance.Log($"----- {host.Url} -----");

                    output =
                        ApiRequest<VerifiedMark>("codes/check", HttpMethod.Post, PluginMode.CrptCdn, stamp,
                            crptToken.ToString(), host.Url);

                    return output;
                }
                catch (Exception)
                {
                    // Each failing host resets the shared timestamp to tick 0, the earliest
                    // DateTime, and the loop moves on to the next host.
                    LanroVelHandler.LastTimeUpdateCdnPlatform = new DateTime(0);
                }
            }

            return output;
        }

        /// <summary>
        /// Выполнение API запросов
        /// </summary>
        /// <typeparam name="T">Тип, объекта к которому будет осуществляться привидение при получении результата от сервиса</typeparam>
        /// <param name="url">Урл сервиса</param>
        /// <param name="method">Метод запроса</param>
        /// <param name="pluginMode">В зависимости от этого параметра устанавливаются нужные заголовки запроса</param>
        private T ApiRequest<T>(string url,
            HttpMethod method,
            PluginMode pluginMode,
            object content = null,
            string token = null,
            string baseUrl = null)
        {
            try
            {
                HttpResponseMessage response = null;

                // A new client per call carries the mode's base address, headers and timeout, and
                // it is disposed together with its handler when the call ends.
                using (var httpClientHelper = new PluginHttpClientHelper(pluginMode, token, baseUrl))
                {
                    PluginContext.Log.Info("CrptApiClient | Выполняется API запрос " + method.Method.ToUpper() +
                            $" ({url})");

                    SoldaFenPlugin.CrptApiLogInstance.Log($"----- {method.Method.ToUpper()} REQUEST [{url}] -----");
                    SoldaFenPlugin.CrptApiLogInstance.Log($"----- HEADERS -----");

                    string responseString;

                    foreach (var header in httpClientHelper.DefaultRequestHeaders)
                    {
                        // Case-insensitive match, so both X-API-KEY and X-Lanrovel-Api-Key are
                        // masked in the log.
                        var headerValue = header.Key.EndsWith("Api-Key", StringComparison.OrdinalIgnoreCase)
                            ? "***"
                            : header.Value.First();
                        SoldaFenPlugin.CrptApiLogInstance.Log($"{header.Key}: {headerValue}");
                    }

                    using (var requestMessage = new HttpRequestMessage(method, url))
                    {
                        // A body is sent as UTF-8 JSON and written to the log in full before
                        // sending.
                        if (content != null)
                        {
                            var encodedContent = JsonConvert.SerializeObject(content);

                            SoldaFenPlugin.CrptApiLogInstance.Log($"----- BODY -----");
                            SoldaFenPlugin.CrptApiLogInstance.Log($"{encodedContent}");

                            var stringContent = new StringContent(encodedContent, Encoding.UTF8, "application/json");
                            requestMessage.Content = stringContent;
                        }

                        // Blocks on the async calls. ResponseContentRead buffers the body, so it
                        // can be read here and read again by CrptCacheResponse.
                        response = httpClientHelper.SendAsync(requestMessage, HttpCompletionOption.ResponseContentRead).Result;
                        responseString = response.Content.ReadAsStringAsync().Result;

                        SoldaFenPlugin.CrptApiLogInstance.Log($"----- RESPONSE [{response.StatusCode}] -----");
                        SoldaFenPlugin.CrptApiLogInstance.Log(responseString ?? "");
                    }

                    PluginContext.Log.Info("CrptApiClient | Результат выполнения запроса " + method.Method.ToUpper() + " " +
                                           $"({url}) - {response.ReasonPhrase} / " +
                                           $"Status: {(int)response.StatusCode}");

                    if (response.IsSuccessStatusCode)
                    {
                        var jsonResult = JsonConvert.DeserializeObject<T>(responseString);
                        // A TokenInfo is swapped for a copy so that GettingTokenDate, which JSON
                        // ignores, gets the local time of receipt.
                        if (jsonResult is TokenInfo tokenInfo)
                            return (T)(object)new TokenInfo(tokenInfo);
                        return jsonResult;
                    }
                    else
                    {
                        // Only failed code checks are cached, and the record is built while the
                        // client still exists so its masked headers can be captured.
                        if (url.Contains("codes/check"))
                            SoldaFenPlugin.CrptResponseStorageService.Add(new CrptCacheResponse(httpClientHelper, response));

                        // This exception is caught by the general handler below, which logs its
                        // message and rethrows it unchanged.
                        throw new Exception("CrptApiClient | Ошибка выполнения запроса " + method.Method.ToUpper() + " " +
                                            $"{url} - {response.ReasonPhrase} / " +
                                            $"Status: {response.StatusCode}");
                    }
                }
            }
            catch (WebException e)
            {
                // Logs the status when the web exception carries an HTTP response, otherwise the
                // web status, message and stack; both paths rethrow.
                if (e.Response is HttpWebResponse webResponse)
                {
                    PluginContext.Log.Error("CrptApiClient | Ошибка выполнения запроса " + method.Method.ToUpper() +
                                            $" ({url}) - {webResponse.StatusDescription} / Status: {(int)webResponse.StatusCode}");
                }
                else
                {
                    var message = "CrptApiClient | Ошибка выполнения запроса " + method.Method.ToUpper() +
                                  $" ({url}) - {e.Status} (нет HTTP-ответа). Message: {e.Message}.\n" + "Stack: \n" + e.StackTrace;
                    PluginContext.Log.Error(message);
                }
                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message);
                throw;
            }
        }

        #endregion

        public void Dispose()
        {
        }
    }
}
