/*
 * Describes a plugin by id and name, with its current, available and last post-update versions.
 */
using Newtonsoft.Json;
using System;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class PluginInfo
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("currentVersion")]
        public string CurrentVersion { get; set; }
        [JsonProperty("actualAvailableVersion")]
        public string ActualAvailableVersion { get; set; }
        [JsonProperty("lastPostUpdateVersion")]
        public string LastPostUpdateVersion { get; set; }
        /// <summary>
        /// Has no JsonProperty, so Json.NET uses the key "Token".
        /// </summary>
        public string[] Token { get; set; }
    }
}
