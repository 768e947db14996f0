/*
 * Receives map update info; the start date and the full and delta update periods stay as strings
 * and are not parsed here.
 */
using Newtonsoft.Json;

namespace mapUpdate.Json {
    /// <summary>
    /// map更新情報
    /// </summary>
    public class InfoResponse {

        /// <summary>
        /// Properties absent from the JSON keep their defaults when deserialized: 0 for ResultCode
        /// and null for the strings.
        /// </summary>
        [JsonProperty("result_code")]
        public int ResultCode { get; set; }

        [JsonProperty("result_detail")]
        public string ResultDetail { get; set; }
        /// <summary>
        /// 更新開始日
        /// </summary>
        [JsonProperty("start_date")]
        public string StartDate { get; set; }

        /// <summary>
        /// フル更新周期
        /// </summary>
        [JsonProperty("map_all_update_term")]
        public string MapAllUpdateTerm { get; set; }

        /// <summary>
        /// デルタ更新周期
        /// </summary>
        [JsonProperty("map_diff_update_term")]
        public string MapDiffUpdateTerm { get; set; }
    }
}
