/*
 * Error-style reply with code, message, traceId and source. Unlike CacheResponse, null fields are
 * written out.
 */
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class ValidMark
    {
        [JsonProperty("code")]
        public string Code;
        [JsonProperty("message")]
        public string Message;
        [JsonProperty("traceId")]
        public string TraceId;
        [JsonProperty("source")]
        public string Source;
    }
}
