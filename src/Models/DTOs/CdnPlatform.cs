/*
 * Extends the base code and description with a list of hosts read from JSON "hosts".
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class CdnPlatform : BaseEntity
    {
        [JsonProperty("hosts")]
        public List<Host> Hosts { get; set; }
    }
}
