/*
 * Reply to codes/check: one result per code, plus the request id and timestamp that the aspect
 * copies onto a keg after a token-mode check.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs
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
