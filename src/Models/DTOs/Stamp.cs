/*
 * A list of marking codes together with the fiscal drive number they belong to.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class Stamp
    {
        [JsonProperty("codes")]
        public List<string> Codes { get; set; }
        [JsonProperty("fiscalDriveNumber")]
        public string FiscalNumber { get; set; }
    }
}
