/*
 * Holds the check result for one marking code (CIS). It maps JSON flags such as "valid", "found",
 * "utilised", "sold" and "grayZone" onto Is-prefixed booleans. It also carries the GTIN, group
 * ids, producer INN, package type and unit counts. Booleans and ints that the JSON leaves out stay
 * false and 0. ExpireDate is a non-nullable DateTime and ProductionDate is a raw string.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class StampInfo
    {
        [JsonProperty("cis")]
        public string Cis { get; set; }

        [JsonProperty("valid")]
        public bool IsValid { get; set; }

        [JsonProperty("printView")]
        public string PrintView { get; set; }

        [JsonProperty("gtin")]
        public string Gtin { get; set; }

        [JsonProperty("groupIds")]
        public List<int> GroupIds { get; set; }

        [JsonProperty("verified")]
        public bool IsVerified { get; set; }

        [JsonProperty("found")]
        public bool IsFound { get; set; }

        [JsonProperty("realizable")]
        public bool IsRealizable { get; set; }

        [JsonProperty("utilised")]
        public bool IsUtilised { get; set; }

        [JsonProperty("isBlocked")]
        public bool IsBlocked { get; set; }

        /// <summary>
        /// Json.NET cannot put a JSON null into this non-nullable DateTime. The key must hold a
        /// date or be absent, in which case the value stays DateTime.MinValue.
        /// </summary>
        [JsonProperty("expireDate")]
        public DateTime ExpireDate { get; set; }

        [JsonProperty("productionDate")]
        public string ProductionDate { get; set; }

        [JsonProperty("errorCode")]
        public int ErrorCode { get; set; }

        [JsonProperty("isTracking")]
        public bool IsTracking { get; set; }

        [JsonProperty("sold")]
        public bool IsSold { get; set; }

        [JsonProperty("packageType")]
        public string PackageType { get; set; }

        [JsonProperty("producerInn")]
        public string ProducerInn { get; set; }

        [JsonProperty("grayZone")]
        public bool IsGrayZone { get; set; }

        [JsonProperty("soldUnitCount")]
        public int SoldUnitCount { get; set; }

        [JsonProperty("innerUnitCount")]
        public int InnerUnitCount { get; set; }

    }
}
