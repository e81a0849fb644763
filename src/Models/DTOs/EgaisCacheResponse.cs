/*
 * Holds a JSON reply made up of url, code, message, trace, source, sign, receipt items, status and
 * payload. It can be built from raw JSON text, which keeps only the status and the payload.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class EgaisCacheResponse
    {
        /// <summary>
        /// NullValueHandling.Ignore leaves out null members when writing. When reading, it skips
        /// JSON nulls, so a key that is null or missing keeps the default null.
        /// </summary>
        [JsonProperty("url", NullValueHandling = NullValueHandling.Ignore)]
        public string Url { get; set; }
        [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
        public string Code;
        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
        public string Message;
        [JsonProperty("traceId", NullValueHandling = NullValueHandling.Ignore)]
        public string TraceId;
        [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
        public string Source;
        [JsonProperty("sign", NullValueHandling = NullValueHandling.Ignore)]
        public string Sign { get; set; }
        [JsonProperty("receiptItems", NullValueHandling = NullValueHandling.Ignore)]
        public List<ReceiptItem> ReceiptItems { get; set; }
        [JsonProperty("status", NullValueHandling = NullValueHandling.Ignore)]
        public string Status { get; set; }
        [JsonProperty("payload", NullValueHandling = NullValueHandling.Ignore)]
        public Payload Payload { get; set; }

        /// <summary>
        /// Parses the text into a temporary instance through the parameterless constructor. It then
        /// copies only Status and passes the parsed payload to a new Payload. Url, Code, Message,
        /// Sign, ReceiptItems and the other fields stay null on this path.
        /// </summary>
        public EgaisCacheResponse(string input)
        {
            var egaisCacheResponse = JsonConvert.DeserializeObject<EgaisCacheResponse>(input);
            Status = egaisCacheResponse.Status;
            Payload = new DTOs.Payload(egaisCacheResponse.Payload);
        }

        public EgaisCacheResponse() { }

    }
}
