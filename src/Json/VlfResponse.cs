/*
 * Receives a vlf response with a result code, detail, Base64 vlf and its hash, and decodes the vlf
 * on request.
 */
using Newtonsoft.Json;
using System;

namespace mapUpdate.Json {
    public class VlfResponse {

        [JsonProperty("result_code")]
        public int ResultCode { get; set; }

        [JsonProperty("result_detail")]
        public string ResultDetail { get; set; }

        [JsonProperty("vlf")]
        public string Vlf { get; set; }
        
        [JsonProperty("hash")]
        public string Hash { get; set; }

        /// <summary>
        /// Decodes on each call; a null Vlf throws ArgumentNullException and text that isn't valid
        /// Base64 throws FormatException, so check ResultCode before calling.
        /// </summary>
        public byte[] VlfByte() {
            return Convert.FromBase64String(this.Vlf);
        }
    }
}
