/*
 * Snapshot of one HTTP exchange: each instance gets a fresh Identity and the local RequestDate,
 * plus the helper's ToString, the request URI, the method and the response body.
 */
using System;
using System.Net.Http;
using Get.Front.SoldaFen.ApiClients.Helpers;

namespace Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Models;

public class ValidateCacheResponse
{
    public ValidateCacheResponse(PluginHttpClientHelper httpClientHelper, HttpResponseMessage responseMessage)
    {
        Identity = Guid.NewGuid();
        RequestDate = DateTime.Now;
        HttpClientInfo = httpClientHelper.ToString();
        // RequestMessage must be set, or this line throws NullReferenceException.
        RequestUri = responseMessage.RequestMessage.RequestUri.ToString();
        // Reading the body through .Result blocks the constructor until the content has been read.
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
