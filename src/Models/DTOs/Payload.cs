/*
 * Holds a URL and a signature. Null values are omitted when written.
 */
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class Payload
    {
        /// <summary>
        /// Copies Url and Sign. The source must not be null.
        /// </summary>
        public Payload(Payload payload)
        {
            Url = payload.Url;
            Sign = payload.Sign;
        }
        public Payload() { }

        [JsonProperty("url", NullValueHandling = NullValueHandling.Ignore)]
        public string Url { get; set; }
        [JsonProperty("sign", NullValueHandling = NullValueHandling.Ignore)]
        public string Sign { get; set; }
    }
}
