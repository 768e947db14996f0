/*
 * Builds the JSON body of an authentication request: the lcf and optional ozk bytes go as Base64
 * with lowercase hex MD5 hashes. The cid itself is not sent; only a salted hash of it is sent,
 * together with the salt used.
 */
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Web.Security;

namespace mapUpdate.Json
{
	/// <summary>
	/// 認証のリクエスト
	/// </summary>
	public class AuthRequest {

		[JsonProperty("lcf")]
		public string Lcf { get; set; }

		[JsonProperty("hash")]
		public string Hash { get; set; }

		[JsonProperty("cid_hash")]
		public string CidHash { get; set; }
		
		[JsonProperty("cid_salt")]
		public string Salt { get; set; }

		[JsonProperty("ozk")]
		public string Ozk { get; set; }

		[JsonProperty("ozkhash")]
		public string OzkHash { get; set; }

		[JsonProperty("dealer")]
		public string Dealer { get; set; }

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="lcf"></param>
		/// <param name="cid"></param>
		public AuthRequest(byte[] lcf, byte[] cid) {
			this.Lcf = Convert.ToBase64String(lcf);
			var md5 = MD5.Create();
			// MD5 gives 16 bytes, so Hash is always 32 lowercase hex characters ("x2").
			var lcfHash = md5.ComputeHash(lcf);
			var sb = new StringBuilder();
			foreach (var x in lcfHash) {
				sb.Append(x.ToString("x2"));
			}
			this.Hash = sb.ToString();

			// Makes 16 random characters with no forced non-alphanumeric ones; ASCII encoding
			// turns them into 16 salt bytes.
			var saltString = Membership.GeneratePassword(16, 0); //ランダムな文字列
			var saltBytes = Encoding.ASCII.GetBytes(saltString);

			//salt + cidの末尾を\0にする
			byte[] full = new byte[saltBytes.Length + cid.Length];
			Array.Copy(saltBytes, 0, full, 0, saltBytes.Length);
			Array.Copy(cid, 0, full, saltBytes.Length, cid.Length);
			// Zeroes the last byte of salt+cid, which is the last cid byte; for example, 16 salt
			// bytes and 8 cid bytes give 24 bytes, and index 23 is set to 0 before hashing.
			full[full.Length-1] = 0;

			var fullHash = md5.ComputeHash(full);
			sb.Clear();
			foreach (var x in fullHash) {
				sb.Append(x.ToString("x2"));
			}
			this.CidHash = sb.ToString();
			// The salt goes out as Base64 of the same bytes that were hashed, so the receiver can
			// rebuild salt+cid and compare hashes.
			this.Salt = Convert.ToBase64String(saltBytes);
		}

        public AuthRequest(byte[] lcf, byte[] cid, byte[] ozk, int? senderType) : this(lcf, cid) {
            // Dealer stays null when no sender type is given, so the property is sent as null.
            if (senderType != null) {
                this.Dealer = senderType.ToString();
            }
            
            if (ozk == null) {
                this.Ozk = null;
                this.OzkHash = null;
            }
            else {
                this.Ozk = Convert.ToBase64String(ozk);
                var md5 = MD5.Create();
                var ozkHash = md5.ComputeHash(ozk);
                // The initial capacity of 16 is only a starting size; the builder grows to hold
                // all 32 hex characters.
                var sb = new StringBuilder(ozkHash.Length);
                foreach (var x in ozkHash) {
                    sb.Append(x.ToString("x2"));
                }
                this.OzkHash = sb.ToString();
            }
        }
	}
}
