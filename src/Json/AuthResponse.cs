/*
 * Receives the authentication result: a numeric code, a detail text and a token.
 */
using Newtonsoft.Json;

namespace mapUpdate.Json
{
    public class AuthResponse
    {
        [JsonProperty("result_code")]
        public int ResultCode { get; set; }

        [JsonProperty("result_detail")]
        public string ResultDetail { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }
    }
}
