/*
 * Builds a confirm request carrying Base64 vlf bytes, a hash supplied by the caller and a map
 * version.
 */
using Newtonsoft.Json;
using System;

namespace mapUpdate.Json {
    public class ConfirmRequest {
        /// <summary>
        /// VLFをBASE64に変換したもの
        /// </summary>
        [JsonProperty("vlf")]
        public string Vlf { get; set; }

        /// <summary>
        /// VLFのハッシュ
        /// </summary>
        [JsonProperty("hash")]
        public string Hash { get; set; }

        [JsonProperty("map_ver")]
        public string MapVersion { get; set; }

        public ConfirmRequest(byte[] vlf, string vlfHash, string mapVersion) {
            this.Vlf = Convert.ToBase64String(vlf);
            // The hash is stored exactly as passed and is not computed from vlf here, so the
            // caller must pass the hash that matches these bytes.
            this.Hash = vlfHash;
            this.MapVersion = mapVersion;
        }
    }
}
