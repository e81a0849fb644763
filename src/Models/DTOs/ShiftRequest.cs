/*
 * Request body that pairs a scanned mark with the shift it belongs to, written as markInfo and
 * shift.
 */
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class ShiftRequest
    {
        [JsonProperty("markInfo")]
        public string MarkInfo { get; set; }

        [JsonProperty("shift")]
        public TerminalData Shift { get; set; }
    }
}
