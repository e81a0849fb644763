/*
 * Health-check reply whose avgTimeMs becomes a host's ranking time in GetCdnPlatforms.
 */
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs
{
    public class CdnHealthStat : BaseEntity
    {
        [JsonProperty("avgTimeMs")]
        public int AnswerTime { get; set; }
    }
}
