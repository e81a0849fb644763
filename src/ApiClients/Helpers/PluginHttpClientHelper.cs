/*
 * HttpClient subclass whose constructor sets the base address, headers and timeout according to
 * the PluginMode, so callers pass only relative paths. Marking and HardAlco share a set of
 * identifying headers and the timeout from settings. Crpt and CrptCdn send their key as X-API-KEY,
 * and TsPiot targets a service on the local machine. ToString turns the configuration into JSON
 * with the keys masked, for logs and cached error records.
 */
using Get.Front.SoldaFen.ApiClients.Helpers.Enums;
using Get.Front.SoldaFen.Properties;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Collections.Generic;
using System.Reflection;
using Resto.Front.Api;

namespace Get.Front.SoldaFen.ApiClients.Helpers
{
    public class PluginHttpClientHelper : HttpClient
    {
        /// <summary>
        /// Inserted into the JSON of the X-Lanrovel-Payload header as is, so it must contain no
        /// quotes or backslashes for that JSON to stay valid.
        /// </summary>
        private const string LicenseModuleId = "<LICENSE_MODULE_ID>";

        /// <summary>
        /// When no handler is given, a new HttpClientHandler is created, and HttpClient disposes it
        /// together with the client.
        /// </summary>
        public PluginHttpClientHelper(PluginMode mode, string token = null, string baseUrl = null, HttpMessageHandler handler = null) :
            base(handler ?? new HttpClientHandler())
        {
            switch (mode)
            {
                // Marking and HardAlco differ only in base URL and in HardAlco's timestamp header,
                // which takes local time at construction, to the second.
                case PluginMode.Marking:
                    BaseAddress = new Uri(Settings.Default.XLanroVelBeerUrl);
                    DefaultRequestHeaders.Add("X-Lanrovel-Api-Key", token);
                    SetDefaultRequestHeaders();
                    break;
                case PluginMode.HardAlco:
                    BaseAddress = new Uri(Settings.Default.LanroVelBaseUrl);
                    DefaultRequestHeaders.Add("X-Lanrovel-Api-Key", token);
                    DefaultRequestHeaders.Add("X-Lanrovel-System-Timestamp", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
                    SetDefaultRequestHeaders();
                    break;
                case PluginMode.Crpt:
                    BaseAddress = new Uri(Settings.Default.CrptBaseUrl);
                    if (!string.IsNullOrEmpty(token))
                        DefaultRequestHeaders.Add("X-API-KEY", token);
                    Timeout = TimeSpan.FromSeconds(1.5);
                    break;
                // The timeout comes from KKTInfo in milliseconds, falling back to 1800 ms; no key
                // header is sent.
                case PluginMode.TsPiot:
                    Timeout = SoldaFenPlugin.KKTInfo != null
                        ? TimeSpan.FromMilliseconds(SoldaFenPlugin.KKTInfo.Timeout)
                        : TimeSpan.FromMilliseconds(1800);
                    BaseAddress = new Uri("https://localhost:51401/api/v1/");
                    break;
                // Plain string joining, so the configured base and baseUrl must supply the
                // separating slashes themselves; a null baseUrl adds nothing.
                case PluginMode.LanrovelCdn:
                    BaseAddress = new Uri(Settings.Default.ConfigsBaseUrl + baseUrl);
                    break;
                // Without both a host and a key, neither a base address nor a key is set, and
                // sending a relative path such as codes/check then fails, which ValidateStamp
                // counts as a failed host.
                case PluginMode.CrptCdn:
                    if (!string.IsNullOrEmpty(baseUrl) &&
                        !string.IsNullOrEmpty(token))
                    {
                        BaseAddress = new Uri(baseUrl + "/api/v4/true-api/");
                        DefaultRequestHeaders.Add("X-API-KEY", token);
                    }
                    break;
                // These modes leave the client bare: no base address, no headers and the default
                // timeout.
                case PluginMode.Kegs:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Replaces any earlier timeout with the one from settings, and reads the front
        /// application's version and the host terminal id, so the plugin context must be available.
        /// </summary>
        private void SetDefaultRequestHeaders()
        {
            Timeout = Settings.Default.RequestsTimeOut;
            DefaultRequestHeaders.Add("X-Lanrovel-System-Code", "IIKO");
            DefaultRequestHeaders.Add("X-Lanrovel-System-Version", Resto.Front.Api.PluginContext.Integration.GetApplicationVersion());
            DefaultRequestHeaders.Add("X-Lanrovel-App-Name", "Get.Front.SoldaFen");
            DefaultRequestHeaders.Add("X-Lanrovel-App-Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            DefaultRequestHeaders.Add("X-Lanrovel-Device-Name", Resto.Front.Api.PluginContext.Operations.GetHostTerminal().Id.ToString());
            DefaultRequestHeaders.Add("X-Lanrovel-Payload",
                $"{{\"licenseInfo\": \"{LicenseModuleId}\"}}");
        }

        /// <summary>
        /// JSON of the base URL plus the first value of every default header. Stored with failed
        /// code checks, so the API keys are masked as in the request log.
        /// </summary>
        public override string ToString()
        {
            // Url is written first and is null when no base address was set, for example in
            // CrptCdn mode without a host or key.
            var output = new Dictionary<string, object>()
            {
                { "Url", BaseAddress }
            };

            foreach (var header in DefaultRequestHeaders)
            {
                output.Add(header.Key, header.Key.EndsWith("Api-Key", StringComparison.OrdinalIgnoreCase) ? "***" : header.Value.FirstOrDefault());
            }
            return JsonConvert.SerializeObject(output);
        }
    }
}
