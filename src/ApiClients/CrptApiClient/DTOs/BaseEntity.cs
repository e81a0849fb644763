/*
 * Code and description fields shared by the CdnHealthStat, CdnPlatform and VerifiedMark replies.
 */
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs
{
    public class BaseEntity
    {
        [JsonProperty("code")]
        public int Code { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
    }
}
