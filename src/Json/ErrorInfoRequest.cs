/*
 * Carries four strings that serialize under the JSON names info, cid, senderType and senderType2.
 * The constructor assigns them in that parameter order, so callers must pass the values
 * positionally in the same sequence.
 */
using Newtonsoft.Json;

namespace mapUpdate.Json {
    /// <summary>
    /// エラー情報送信(ErrorInfo)のリクエスト
    /// </summary>
    public class ErrorInfoRequest {
        [JsonProperty("info")]
        public string Info { get; set; }

        [JsonProperty("cid")]
        public string Cid { get; set; }

        [JsonProperty("senderType")]
        public string SenderType { get; set; }

        [JsonProperty("senderType2")]
        public string SenderType2 { get; set; }

        public ErrorInfoRequest(string info, string cid, string senderType, string senderType2) {
            this.Info = info;
            this.Cid = cid;
            this.SenderType = senderType;
            this.SenderType2 = senderType2;
        }
    }
}
