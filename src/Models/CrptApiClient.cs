/*
 * Talks to the marking API over HTTP. It fetches the list of CDN hosts, times each one with a
 * health check and keeps the fastest, then checks a stamp against those hosts. Every call goes
 * through ApiRequest, which builds a fresh PluginHttpClient for the given mode, token and base
 * URL, logs the request and reply, and blocks until the reply arrives. Failures are logged and
 * rethrown, except in ValidateStamp, which returns null when both of its attempts fail.
 */
namespace Get.Front.SoldaFen.Models
{
    using Get.Front.SoldaFen.Models.DTOs;
    using Get.Front.SoldaFen.Models.Helpers;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    using Resto.Front.Api;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Text;

    public class CrptApiClient
    {
        public CdnPlatform GetCdnPlatforms(Guid crptToken)
        {
            try
            {
                var cdnList = ApiRequest<CdnPlatform>($"cdn/info", HttpMethod.Get, PluginMode.CRPT, null, crptToken.ToString());
                cdnList.Hosts.ForEach(x =>
                {
                    x.AvgTimeMs = this.GetCdnHealthStat(crptToken.ToString(), x.Url).AnswerTime;
                });
                // Each host's health-check AnswerTime is stored as AvgTimeMs, and the list is
                // sorted ascending and cut to at most three, e.g. 40, 10, 90 and 25 ms leave 10,
                // 25 and 40. A health check that throws aborts the whole call instead of skipping
                // that host.
                cdnList.Hosts = cdnList.Hosts.OrderBy(x => x.AvgTimeMs).Take(3).ToList();
                return cdnList;
            }
            catch (Exception ex)
            {
                CrptHelper.LogInnerExceptions(ex);
                throw;
            }
        }

        private CdnHealthStat GetCdnHealthStat(string crptToken, string cdnUrl)
        {
            return ApiRequest<CdnHealthStat>($"cdn/health/check", HttpMethod.Get, PluginMode.CDN, null, crptToken, cdnUrl);
        }

        /// <summary>
        /// Posts the stamp to codes/check on legalPersonHosts[0], then on [1] if the first attempt
        /// throws; the first successful reply is returned.
        /// </summary>
        public VerifiedMark ValidateStamp(Guid crptToken, Stamp stamp, List<Host> legalPersonHosts)
        {
            VerifiedMark result = null;

            for (int i = 0; i < 2; i++)
            {
                try
                {
                    result = ApiRequest<VerifiedMark>($"codes/check", HttpMethod.Post, PluginMode.CDN, stamp, crptToken.ToString(), legalPersonHosts[i].Url);
                    return result;
                }
                catch (Exception)
                {
                    // Any exception, including an index past the end of a list with fewer than two
                    // hosts, moves on to the next host.
                    continue;
                }
            }

            // Reached only when both attempts failed: LastTimeUpdateCdnPlatform is set to tick
            // zero and null is returned.
            LanroVelHandler.LastTimeUpdateCdnPlatform = new DateTime(0);
            return result;
        }

        /// <summary>
        /// Метод отправки запроса в API
        /// </summary>
        /// <typeparam name="T">Тип ответа</typeparam>
        /// <param name="url">URL адрес запроса</param>
        /// <param name="method">метод запроса</param>
        /// <param name="pluginMode">тип плагина</param>
        /// <param name="content">содержимое тела запроса</param>
        /// <param name="token">токен авторизации в API</param>
        /// <param name="baseUrl">URL адрес API</param>
        /// <returns>ответ в виде объекта типа T</returns>
        /// <exception cref="Exception">исключение</exception>
        private T ApiRequest<T>(string url, HttpMethod method, PluginMode pluginMode, object content = null, string token = null, string baseUrl = null)
        {
            try
            {
                HttpResponseMessage response = null;

                using (var client = new PluginHttpClient(pluginMode, token, baseUrl))
                {
                    PluginContext.Log.Info($"----- {method.Method.ToUpper()} REQUEST [{url}] -----");

                    PluginContext.Log.Info($"----- HEADERS -----");
                    string responseContent;
                    foreach (var header in client.DefaultRequestHeaders)
                    {
                        // A header is masked when its name contains auth, token or key in any
                        // case, so Authorization is logged as ***; otherwise only its first value
                        // is written.
                        var isSecret = header.Key.IndexOf("auth", StringComparison.OrdinalIgnoreCase) >= 0
                            || header.Key.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0
                            || header.Key.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0;
                        PluginContext.Log.Info($"{header.Key}: {(isSecret ? "***" : header.Value.First())}");
                    }

                    using (var request = new HttpRequestMessage(method, url))
                    {
                        if (content != null)
                        {
                            var json = JsonConvert.SerializeObject(content);
                            PluginContext.Log.Info($"----- BODY -----");
                            PluginContext.Log.Info($"{json}");

                            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        }
                        response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead).Result;
                        responseContent = response.Content.ReadAsStringAsync().Result;
                        PluginContext.Log.Info($"----- RESPONSE [{response.StatusCode}] -----");
                        PluginContext.Log.Info($"{responseContent ?? ""}");
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        var responseResult = JsonConvert.DeserializeObject<T>(responseContent);

                        // A TokenInfo result is passed through the TokenInfo constructor that
                        // takes an existing instance, and that new object is returned instead.
                        if (responseResult is TokenInfo resultObj)
                        {
                            return (T)(object)new TokenInfo(resultObj);
                        }
                        return responseResult;
                    }
                    else if (url.Contains("codes/check"))
                    {
                        // Failed stamp checks are stored with the client and response while the
                        // client is still inside its using block, before it is disposed.
                        SoldaFenPlugin.NotSendedCache.AddErrorCacheResponse(new CrptCacheResponse(client, response));
                    }
                }

                // Reached for every non-success status; the outer catch logs the message and
                // rethrows, as it does for network and parsing errors.
                throw new Exception($"Ошибка при запросе {url} [{response.StatusCode}");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
                throw;
            }
        }
    }


    /// <summary>
    /// Класс переопределяющий кастомный формат даты iso в json
    /// </summary>
    public class CustomDateTimeConverter : IsoDateTimeConverter
    {
        public CustomDateTimeConverter() : base()
        {
            // Dates are written with whole seconds and no fractional part or time zone offset.
            DateTimeFormat = "yyyy-MM-ddTHH:mm:ss";
        }
    }
}
