/*
 * An OAuth-style token response: id token, access token, type and lifetime in seconds. It also
 * records when the token was obtained, which is not part of the JSON.
 */
using Newtonsoft.Json;
using System;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class TokenInfo
    {
        public TokenInfo() { }
        /// <summary>
        /// Copies the four response fields and stamps GettingTokenDate with the local time of the
        /// copy.
        /// </summary>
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
        /// <summary>
        /// Not read from JSON, so a freshly deserialized instance has the default DateTime until it
        /// is copied.
        /// </summary>
        [JsonIgnore]
        public DateTime GettingTokenDate { get; set; }
    }
}
