/*
 * Receives the restore result: vlf data with its hash, the map version, the start date and the
 * full and differential update periods, plus an fs_applied flag.
 */
using Newtonsoft.Json;
namespace mapUpdate.Json
{
	/// <summary>
	/// VLFレスポンス
	/// </summary>
    public class RestoreResponse {
        [JsonProperty("result_code")]
        public int ResultCode { get; set; }

        [JsonProperty("result_detail")]
        public string ResultDetail { get; set; }

        /// <summary>
        /// Base64 text; unlike VlfResponse, this class has no helper that decodes it.
        /// </summary>
        [JsonProperty("vlf")]
        public string Vlf { get; set; }

        [JsonProperty("hash")]
        public string Hash { get; set; }

        /// <summary>
        /// 地図バージョン
        /// </summary>
        [JsonProperty("map_ver")]
        public string MapVersion { get; set; }

        /// <summary>
        /// 開始日
        /// </summary>
        [JsonProperty("start_date")]
        public string StartDate { get; set; }

        /// <summary>
        /// 地図のフル更新周期
        /// </summary>
        [JsonProperty("map_all_update_term")]
        public string MapAllUpdateTerm { get; set; }

        /// <summary>
        /// 地図の差分更新周期
        /// </summary>
        [JsonProperty("map_diff_update_term")]
        public string MapDiffUpdateTerm { get; set; }

        /// <summary>
        /// Being an int, a missing fs_applied deserializes to 0 and can't be told apart from an
        /// explicit 0.
        /// </summary>
        [JsonProperty("fs_applied")]
        public int FsApplied { get; set; }

    }
}
