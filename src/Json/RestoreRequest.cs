/*
 * Builds a restore request from a hex cid string, optional vlf bytes, an optional map version and
 * a sender type. The cid is parsed to bytes, its last byte is zeroed and the result goes as
 * Base64. The vlf is hashed with uppercase hex MD5.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace mapUpdate.Json {
    public class RestoreRequest {

        [JsonProperty("cid")]
        public string Cid { get; set; }

        [JsonProperty("vlf")]
        public string Vlf { get; set; }

        [JsonProperty("hash")]
        public string Hash { get; set; }
        [JsonProperty("map_ver")]
        public string MapVersion { get; set; }

        [JsonProperty("dealer")]
        public string Dealer { get; set; }

        public RestoreRequest(byte[] vlf, string mapVersion, string cid, int senderType) {
            if (vlf != null) {
                this.Vlf = Convert.ToBase64String(vlf);
            }

            List<byte> bytes = new List<byte>();
            // Reads two hex characters per byte; an odd trailing character is ignored, so "0A1B2C"
            // gives {0x0A,0x1B,0x2C}.
            for (int i = 0; i < cid.Length / 2; i++) {
                bytes.Add(Convert.ToByte(cid.Substring(i * 2, 2), 16));
            }
            byte[] cidBytesInner = bytes.ToArray();
            // Forces the last byte to 0, so {0x0A,0x1B,0x2C} is sent as {0x0A,0x1B,0x00}; an empty
            // or one-character cid gives an empty array, and this index then throws.
            cidBytesInner[cidBytesInner.Length - 1] = 0;

            this.Cid = Convert.ToBase64String(cidBytesInner);

            if (vlf != null) {
                var md5 = MD5.Create();
                var sb = new StringBuilder();
                var hash = md5.ComputeHash(vlf);

                foreach (byte b in hash) {
                    // Uses uppercase "X2", so this hash differs in case from the lowercase hashes
                    // in AuthRequest.
                    sb.Append(b.ToString("X2"));
                }

                this.Hash = sb.ToString();
            }

            // Null or empty versions leave MapVersion null, so it is sent as null rather than as
            // an empty string.
            if (!String.IsNullOrEmpty(mapVersion)) {
                this.MapVersion = mapVersion;
            }

            this.Dealer = senderType.ToString();
        }
    }
}
