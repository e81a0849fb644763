/*
 * Client identity block sent as client_info inside CodeCheckRequest; each of its four fields maps
 * to a lowercase JSON key and is marked Required.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace Get.Front.SoldaFen.ApiClients.TsPiotApiClient.DTOs;

public class ClientInfo
{
    [Required]
    [JsonProperty("id")]
    public string Id { get; set; }

    [Required]
    [JsonProperty("name")]
    public string Name { get; set; }

    [Required]
    [JsonProperty("version")]
    public string Version { get; set; }

    [Required]
    [JsonProperty("token")]
    public string Token { get; set; }
}
