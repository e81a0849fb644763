/*
 * Access-token reply. GettingTokenDate is not read from JSON, so ApiRequest replaces a
 * deserialized TokenInfo with a copy from the copy constructor, which stamps the local time of
 * receipt while keeping the token fields and lifetime in seconds.
 */
using Newtonsoft.Json;
using System;

namespace Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs
{
    public class TokenInfo
    {
        public TokenInfo()
        {
        }

        public TokenInfo(TokenInfo tokenInfo)
        {
            TokenId = tokenInfo.TokenId;
            Token = tokenInfo.Token;
            TokenType = tokenInfo.TokenType;
            ExpiresInSeconds = tokenInfo.ExpiresInSeconds;
            GettingTokenDate = DateTime.Now;
        }

        [JsonProperty("id_token")]
        public string TokenId { get; set; }
        [JsonProperty("access_token")]
        public string Token { get; set; }
        [JsonProperty("token_type")]
        public string TokenType { get; set; }
        [JsonProperty("expires_in")]
        public int ExpiresInSeconds { get; set; }

        [JsonIgnore]
        public DateTime GettingTokenDate { get; set; }
    }
}
