/*
 * Carries a plugin's id, name and three version strings under camelCase JSON names; Token has no
 * JsonProperty, so Json.NET maps it under its own name as a string array.
 */
using System;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.Services.InternalServices.Models
{
    public class PluginInfo
    {
        [JsonProperty("id")] public Guid Id { get; set; }

        [JsonProperty("name")] public string Name { get; set; }

        [JsonProperty("currentVersion")] public string CurrentVersion { get; set; }

        [JsonProperty("actualAvailableVersion")]
        public string ActualAvailableVersion { get; set; }

        [JsonProperty("lastPostUpdateVersion")]
        public string LastPostUpdateVersion { get; set; }

        public string[] Token { get; set; }
    }
}
