/*
 * Captures one HTTP exchange as read-only values: the local time of construction, the client's
 * string form, the request URI and method, and the response body text. Every value is set once in
 * the constructor. The constructor waits for the body to be read, so it returns only after the
 * content is available.
 */
using Get.Front.SoldaFen.Models.Helpers;

namespace Get.Front.SoldaFen.Models.DTOs
{
    using System;
    using System.Net.Http;

    public class CrptCacheResponse
    {
        public CrptCacheResponse(PluginHttpClient httpClient, HttpResponseMessage responseMessage)
        {
            this.RequestDate = DateTime.Now;
            this.HttpClientInfo = httpClient.ToString();
            this.RequestUri = responseMessage.RequestMessage.RequestUri.ToString();
            this.ReturnText = responseMessage.Content.ReadAsStringAsync().Result;
            this.Method = responseMessage.RequestMessage.Method.Method;
        }

        public DateTime RequestDate { get; }

        public string HttpClientInfo { get; }

        public string ReturnText { get; }

        public string RequestUri { get; }

        public string Method { get; }
    }
}
