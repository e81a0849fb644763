/*
 * Device and storage identifiers read from JSON; Timeout keeps its default of 1800 when
 * codesCheckTimeout is absent, because Newtonsoft leaves unmatched properties at their
 * initializers.
 */
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.TsPiotApiClient.DTOs;

public class KKTInfo
{
    [JsonProperty("tspiotId")]
    public string TsPiotId { get; set; }

    [JsonProperty("kktSerial")]
    public string KKTSerialNumber { get; set; }

    [JsonProperty("fnSerial")]
    public string FiscalSerialNumber { get; set; }

    [JsonProperty("kktInn")]
    public string KKTInn { get; set; }

    [JsonProperty("codesCheckTimeout")]
    public int Timeout { get; set; } = 1800;
}
