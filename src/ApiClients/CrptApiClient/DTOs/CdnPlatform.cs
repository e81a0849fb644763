/*
 * Reply to cdn/info, whose host list is probed, sorted and cut to three.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs
{
    public class CdnPlatform : BaseEntity
    {
        [JsonProperty("hosts")]
        public List<Host> Hosts { get; set; }
    }
}
