/*
 * Two JSON shapes for the same check result: the wrapper reads codesResponse through
 * CodesResponseConverter and takes message, while CodeCheckResponse binds the list directly and
 * takes description.
 */
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Helpers;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Get.Front.SoldaFen.ApiClients.TsPiotApiClient.DTOs;

public class CodeCheckResponse
{
    [JsonProperty("codesResponse")]
    public List<CodeCheck> CodeCheckList { get; set; }

    [JsonProperty("code")]
    public int Code { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }
    
}


public class CodeCheckResponseWrapper
{
    [JsonProperty("codesResponse")]
    [JsonConverter(typeof(CodesResponseConverter))]
    public List<CodeCheck> CodeChecks { get; set; }

    [JsonProperty("code")]
    public int Code { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; }
}
