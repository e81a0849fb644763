/*
 * Verification result: per-code StampInfo entries under "codes", plus the request id and
 * timestamp.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class VerifiedMark : BaseEntity
    {
        [JsonProperty("codes")]
        public List<StampInfo> StampsInfo { get; set; }
        [JsonProperty("reqId")]
        public string ReqId { get; set; }
        [JsonProperty("reqTimestamp")]
        public long ReqTimestamp { get; set; }
    }
}
