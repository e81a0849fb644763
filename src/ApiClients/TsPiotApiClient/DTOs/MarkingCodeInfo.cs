/*
 * Per-code result that Validator inspects in a fixed order: error code first, then the flags,
 * expiry, ownership and group checks, and last Mrp and Smp against the order line price.
 */
using System;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.TsPiotApiClient.DTOs;

public class MarkingCodeInfo
{
    [JsonProperty("cis")]
    public string Cis { get; set; }

    [JsonProperty("found")]
    public bool IsFound { get; set; }

    [JsonProperty("valid")]
    public bool IsValid { get; set; }

    [JsonProperty("printView")]
    public string PrintView { get; set; }

    [JsonProperty("isOwner")]
    public bool IsOwner { get; set; }

    [JsonProperty("isTracking")]
    public bool IsTracking { get; set; }

    [JsonProperty("gtin")]
    public string Gtin { get; set; }

    [JsonProperty("groupIds")]
    public int[] GroupIds { get; set; }

    [JsonProperty("verified")]
    public bool IsVerified { get; set; }

    [JsonProperty("realizable")]
    public bool IsRealizable { get; set; }

    [JsonProperty("utilised")]
    public bool IsUtilised { get; set; }

    [JsonProperty("isBlocked")]
    public bool IsBlocked { get; set; }

    [JsonProperty("sold")]
    public bool IsSold { get; set; }

    [JsonProperty("grayZone")]
    public bool IsGrayZone { get; set; }

    /// <summary>
    /// Validator divides this by 100m before comparing it with the item price, so 15000 reads as
    /// 150.00 and acts as an upper bound.
    /// </summary>
    [JsonProperty("mrp")]
    public long Mrp { get; set; }

    /// <summary>
    /// Uses the same scale as Mrp: 12000 reads as 120.00 and acts as a lower bound on the price.
    /// </summary>
    [JsonProperty("smp")]
    public int Smp { get; set; }

    [JsonProperty("packageType")]
    public string PackageType { get; set; }

    [JsonProperty("version")]
    public string Version { get; set; }

    /// <summary>
    /// Values outside ValidateStatus are read as ValidationError by Validator.
    /// </summary>
    [JsonProperty("errorCode")]
    public int ErrorCode { get; set; }

    /// <summary>
    /// Stays at DateTime.MinValue when expireDate is absent, which Validator treats as having no
    /// expiry date.
    /// </summary>
    [JsonProperty("expireDate")]
    public DateTime ExpireDate { get; set; }
}
