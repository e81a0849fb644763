/*
 * Describes a legal person with a token, a permissive-mode flag and a name taken from JSON, plus a
 * second token and a host list that JSON ignores. Both tokens start as Guid.Empty, and the host
 * list starts empty.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class LegalPerson
    {
        [JsonProperty("token")]
        public Guid CrptToken { get; set; } = Guid.Empty;
        [JsonIgnore]
        public Guid LanroVelToken { get; set; } = Guid.Empty;
        [JsonProperty("isPermissiveModeActive")]
        public bool IsPermissiveModeActive { get; set; }
        [JsonProperty("legalPersonName")]
        public string LegalPersonName { get; set; }
        [JsonIgnore]
        public List<Host> Hosts { get; set; } = new List<Host>();
    }
}
