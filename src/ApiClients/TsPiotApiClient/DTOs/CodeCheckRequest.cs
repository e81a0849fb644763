/*
 * Builds the check request body for one marking code, which is stored Base64-encoded from its
 * UTF-8 bytes in a single-element codes array next to the client info.
 */
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Helpers;
using Newtonsoft.Json;
using PostSharp.Patterns.Contracts;
using System;
using System.Text;

namespace Get.Front.SoldaFen.ApiClients.TsPiotApiClient.DTOs;

public class CodeCheckRequest
{
    public CodeCheckRequest(string markingCode, ClientInfo clientInfo)
    {
        // Example: "ab" becomes "YWI="; a null markingCode throws here.
        var encodedCode = Convert.ToBase64String(Encoding.UTF8.GetBytes(markingCode));
        Codes = new[] { encodedCode };
        ClientInfo = clientInfo;
    }
    
    [Required]
    [JsonProperty("codes")]
    [SingleElementArray]
    public string[] Codes { get; set; }

    [Required]
    [JsonProperty("client_info")]
    public ClientInfo ClientInfo { get; set; }
}
