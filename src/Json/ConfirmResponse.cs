/*
 * Maps the JSON field result_code onto ResultCode when a response is deserialized with
 * Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace mapUpdate.Json {
    /// <summary>
    /// セキュリティ情報確認のレスポンス
    /// </summary>
    public class ConfirmResponse {
        [JsonProperty("result_code")]
        public int ResultCode { get; set; }
    }
}
