/*
 * Holds a JSON response from a cache service. It carries a URL and signature, receipt items, a
 * status, a nested payload, and error fields code, message, traceId and source. The string
 * constructor parses JSON itself but keeps only Status and Payload from the parsed result. With
 * NullValueHandling.Ignore, null members are left out when the object is written. A JSON null
 * leaves the member unassigned when it is read.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class CacheResponse
    {
        /// <summary>
        /// Deserializes into a temporary instance through the parameterless constructor and copies
        /// two members. Url, Sign, ReceiptItems and the error fields stay null. The input must
        /// contain a payload object, because the Payload copy constructor reads its members.
        /// </summary>
        public CacheResponse(string input)
        {
            var receiptResp = JsonConvert.DeserializeObject<CacheResponse>(input);
            Status = receiptResp.Status;
            Payload = new Payload(receiptResp.Payload);
        }
        public CacheResponse() { }

        [JsonProperty("url", NullValueHandling = NullValueHandling.Ignore)]
        public string Url { get; set; }
        [JsonProperty("sign", NullValueHandling = NullValueHandling.Ignore)]
        public string Sign { get; set; }
        [JsonProperty("receiptItems", NullValueHandling = NullValueHandling.Ignore)]
        public List<ReceiptItem> ReceiptItems { get; set; }
        [JsonProperty("status", NullValueHandling = NullValueHandling.Ignore)]
        public string Status { get; set; }
        [JsonProperty("payload", NullValueHandling = NullValueHandling.Ignore)]
        public Payload Payload { get; set; }

        [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
        public string Code;
        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
        public string Message;
        [JsonProperty("traceId", NullValueHandling = NullValueHandling.Ignore)]
        public string TraceId;
        [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
        public string Source;
    }
}
