using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs
{
    public class Host
    {
        /// <summary>
        /// Base address of a CDN host. /api/v4/true-api/ is appended to it per request.
        /// </summary>
        [JsonProperty("host")]
        public string Url { get; set; }

        //Время среднее по ответам на запросы
        [JsonIgnore]
        public int AvgTimeMs { get; set; }
    }
}
