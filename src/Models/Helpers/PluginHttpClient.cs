/*
 * An HttpClient preset per PluginMode with base address, API-key header and timeout. The two
 * Lanrovel modes also add fixed identification headers taken from settings, the plugin context and
 * the executing assembly. ToString renders the base address and headers as JSON.
 */
using System;
using System.Linq;
using System.Net.Http;
using Get.Front.SoldaFen.Properties;
using Newtonsoft.Json;
using PostSharp.Patterns.Diagnostics;
using Resto.Front.Api;

namespace Get.Front.SoldaFen.Models.Helpers
{
    /// <summary>
    /// Custom client with default headers.
    /// </summary>
    public class PluginHttpClient : HttpClient
    {
        /// <summary>
        /// CDN mode sets nothing unless both baseUrl and token are given, leaving a client with no
        /// base address. Kegs mode always gets a bare client with the default timeout.
        /// </summary>
        public PluginHttpClient(PluginMode mode, string token = null, string baseUrl = null)
        {
            switch(mode)
            {
                case PluginMode.Marking:
                    BaseAddress = new Uri(Settings.Default.XLanroVelBeerUrl); //Ссылка на пивную LANROVEL (INT)
                    DefaultRequestHeaders.Add("X-Lanrovel-Api-Key", token);
                    SetDefaultRequestHeaders();
                    break;
                case PluginMode.HardAlco:
                    BaseAddress = new Uri(Settings.Default.LanroVelBaseUrl); //Ссылка на AlcoDet (KUB)
                    DefaultRequestHeaders.Add("X-Lanrovel-Api-Key", token);
                    SetDefaultRequestHeaders();
                    break;
                case PluginMode.CRPT:
                    BaseAddress = new Uri(@"https://cdn.crpt.ru/api/v4/true-api/"); //Ссылка на CRPT (INT)
                    if (!string.IsNullOrEmpty(token))
                    {
                        DefaultRequestHeaders.Add("X-API-KEY", token);
                    }
                    // CRPT requests give up after 1.5 seconds instead of the configured timeout.
                    Timeout = TimeSpan.FromSeconds(1.5);
                    break;
                case PluginMode.CDN:
                    if (!string.IsNullOrEmpty(baseUrl) && !string.IsNullOrEmpty(token))
                    {
                        // The trailing slash keeps relative request paths appended after
                        // "true-api/" instead of replacing its last segment; a baseUrl ending in
                        // "/" would produce a double slash.
                        BaseAddress = new Uri($@"{baseUrl}/api/v4/true-api/"); //Ссылка на CRPT CDN (INT / KUB)
                        DefaultRequestHeaders.Add("X-API-KEY", token);
                    }
                    break;
                case PluginMode.Kegs:
                    break;
            }
        }

        private void SetDefaultRequestHeaders()
        {
            // The Lanrovel modes share this configured timeout, unlike CRPT's fixed 1.5 seconds.
            Timeout = Settings.Default.RequestsTimeOut;

            DefaultRequestHeaders.Add("X-Lanrovel-System-Code", "IIKO");
            // These values come from the plugin context, so these modes need a running plugin with
            // a host terminal.
            DefaultRequestHeaders.Add("X-Lanrovel-System-Version", PluginContext.Integration.GetApplicationVersion());
            // nameof yields only the last identifier, so the value is "Get.Front.SoldaFen".
            DefaultRequestHeaders.Add("X-Lanrovel-App-Name", $"{nameof(Get)}.{nameof(Front)}.{nameof(SoldaFen)}");
            DefaultRequestHeaders.Add("X-Lanrovel-App-Version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            DefaultRequestHeaders.Add("X-Lanrovel-Device-Name", PluginContext.Operations.GetHostTerminal().Id.ToString());
            DefaultRequestHeaders.Add("X-Lanrovel-Payload", @"{""licenseInfo"": ""00000000""}");
        }

        public override string ToString()
        {
            // The base address goes in first under "Url"; each header then contributes only its
            // first value.
            var headers = new System.Collections.Generic.Dictionary<string, object> { { "Url", BaseAddress } };
            foreach (var header in DefaultRequestHeaders)
            {
                headers.Add(header.Key, header.Value.FirstOrDefault());
            }
            return JsonConvert.SerializeObject(headers);
        }
    }
}
