/*
 * Record of a failed codes/check call, built by ApiRequest just before it throws. It holds a fresh
 * id, the local time, the masked client description, the request URI and method, and the response
 * body. The constructor reads the body synchronously; the body was already buffered, so the same
 * text that was logged comes back.
 */
using Get.Front.SoldaFen.ApiClients.Helpers;
using Get.Front.SoldaFen.Services.InternalServices.Helpers;
using System;
using System.Net.Http;

namespace Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs
{
    public class CrptCacheResponse
    {
        public CrptCacheResponse(PluginHttpClientHelper httpClientHelper, HttpResponseMessage responseMessage)
        {
            Identity = Guid.NewGuid();
            RequestDate = DateTime.Now;
            HttpClientInfo = httpClientHelper.ToString();
            RequestUri = responseMessage.RequestMessage.RequestUri.ToString();
            ReturnText = responseMessage.Content.ReadAsStringAsync().Result;
            Method = responseMessage.RequestMessage.Method.Method;
        }

        public Guid Identity { get; set; }
        public DateTime RequestDate { get; }
        public string HttpClientInfo { get; }
        public string ReturnText { get; }
        public string RequestUri { get; }
        public string Method { get; }
    }
}
