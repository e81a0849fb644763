/*
 * Body of the codes/check POST: the codes to check and the fiscal drive number, serialized to
 * JSON.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs
{
    public class Stamp
    {
        [JsonProperty("codes")]
        public List<string> Codes { get; set; }

        [JsonProperty("fiscalDriveNumber")]
        public string FiscalNumber { get; set; }
    }
}
