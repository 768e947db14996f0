/*
 * Receives a status response: result code and detail, whether the connectivity API is running,
 * information about it, and the current stage, all as strings except the code.
 */
using Newtonsoft.Json;

namespace mapUpdate.Json {
    /// <summary>
    /// 状態取得のレスポンス
    /// </summary>
    public class StatResponse {
        [JsonProperty("result_code")]
        public int ResultCode { get; set; }

        [JsonProperty("result_detail")]
        public string ResultDetail { get; set; }

        /// <summary>
        /// Kept as a string, so callers compare its text rather than read a boolean.
        /// </summary>
        [JsonProperty("connectivity_api_running")]
        public string ConnectivityApiRunning { get; set; }

        [JsonProperty("connectivity_api_info")]
        public string ConnectivityApiInfo { get; set; }

        [JsonProperty("stage")]
        public string Stage { get; set; }
    }
}
