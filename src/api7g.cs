/*
 * Wraps the server calls for authentication, vehicle information, server status, restore data, VLF
 * retrieval, security confirmation and SD information, and turns each reply into a short result
 * string. Every method follows the same path: build a header list, send through common.PostRequest
 * or common.GetResponseString, return the helper's own error code unchanged, otherwise deserialize
 * JSON (or parse XML in GetSdInfo) and map the server result code to "0" or an E-code. Most
 * methods write the raw server code to the shared common.ApiResultCode so callers can read it
 * after the returned code has been mapped. Any exception is logged, its stack trace stored in
 * common.Trace, and "E999" returned.
 */
using mapUpdate.Json;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;


namespace mapUpdate
{
    /// <summary>
    /// Stateless static class; the only state it touches is in common (ApiResultCode, Trace, Cid
    /// and the thread culture), so callers that run these methods at the same time share those
    /// values.
    /// </summary>
    public static class Api7g
    {
        /// <summary>
        /// 認証API(v2.1)
        /// </summary>
        public static string PostAuth(string json, ref AuthResponse authResponse)
        {
            // Unlike the other request methods, this one does not clear common.ApiResultCode
            // first, so if the helper returns an error code, the value left by an earlier call
            // remains.
            common.writeLog(common.ErrorLevel.Level3, "認証API");


            // Left empty on purpose: authentication sends only the JSON body, with no token header
            // yet.
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> headerList = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
            try
            {
                string ret = common.PostRequest(common.URL_AUTH, json, headerList, true, false);
                // These codes come from the request helper rather than the server body, so they
                // are passed straight up and authResponse is not touched.
                if (ret == "E001" || ret == "E999" || ret == "E023")
                {
                    return ret;
                }
                // authResponse is replaced only when the request succeeded; the caller's object is
                // kept on the early-return and exception paths.
                authResponse = JsonConvert.DeserializeObject<AuthResponse>(ret);

                string resultCD = "0";
                if (authResponse != null)
                {
                    resultCD = authResponse.ResultCode.ToString();
                    //API通信結果コードを保持する
                    common.ApiResultCode = authResponse.ResultCode.ToString();
                    // Any non-zero server code becomes "E018", while the raw code stays readable
                    // in common.ApiResultCode; for example, a server code of 3 returns "E018" and
                    // ApiResultCode is "3".
                    if (!resultCD.Equals("0"))
                    {
                        resultCD = "E018";
                    }
                }
                else
                {
                    // A null result (for example an empty body) is treated as an unexpected
                    // failure, not as an authentication refusal.
                    resultCD = ("E999");
                }
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);

                return resultCD;

            }
            catch (Exception ex)
            {
                // The stack trace is stored so callers can report it after only "E999" comes back.
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "認証API End");
            }

        }
        /// <summary>
        /// 車両情報取得
        /// </summary>
        /// <param name="token"></param>
        /// <param name="serviceTerm"></param>
        /// <param name="updateTerm"></param>
        /// <param name="downloadTerm"></param>
        /// <returns></returns>
        public static string GetInfo(string token, ref string serviceTerm, ref string updateTerm, ref string downloadTerm)
        {
            common.writeLog(common.ErrorLevel.Level3, "車両情報取得");

            //API通信結果コードをクリア
            common.ApiResultCode = string.Empty;

            try
            {
                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> headerList = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
                headerList.Add(new System.Collections.Generic.KeyValuePair<string, string>("token", token));
                // The "ver" header selects the v2.1 form of the response, whose MapAllUpdateTerm
                // field is used below.
                headerList.Add(new System.Collections.Generic.KeyValuePair<string, string>("ver", "v2.1"));

                string retRequest = common.GetResponseString(common.URL_INFO, headerList, true, false);
                // E019 is also in this list, so a helper-side E019 and a server-side failure
                // mapped to E019 below look the same to the caller.
                if (retRequest == "E001" || retRequest == "E019" || retRequest == "E999" || retRequest == "E023")
                {
                    return retRequest;
                }
                InfoResponse result = JsonConvert.DeserializeObject<InfoResponse>(retRequest);
                string resultCD = "0";
                if (result != null)
                {
                    resultCD = result.ResultCode.ToString();
                    //API通信結果コードを保持する
                    common.ApiResultCode = resultCD;
                    if (resultCD == "0")
                    {

                        //V2.1更新情報の取得
                        string api21MapAllUpdateTerm = result.MapAllUpdateTerm;
                        common.writeLog(common.ErrorLevel.Level3, "v2.1更新可能期限:" + api21MapAllUpdateTerm);

                        string api21MapDiffUpdateTerm = result.MapDiffUpdateTerm;
                        common.writeLog(common.ErrorLevel.Level3, "v2.1差分DL可能期限:" + api21MapDiffUpdateTerm);

                        //2019/4/27 v2.1をv2.0形式に再設定(サーバーから取得した値を設定
                        if (!string.IsNullOrEmpty(api21MapAllUpdateTerm))
                        {
                            updateTerm = api21MapAllUpdateTerm;
                            common.writeLog(common.ErrorLevel.Level3, "v2.1更新可能期限(updateTerm):" + updateTerm);

                            // The download term is set to the same server value as the update
                            // term; nothing here computes a separate download deadline.
                            downloadTerm = api21MapAllUpdateTerm;
                        }

                        // Both terms must be present; if the server gave none and the caller
                        // passed empty strings, the result is "E019" even though the server code
                        // was 0.
                        if (string.IsNullOrEmpty(updateTerm) || string.IsNullOrEmpty(downloadTerm))
                        {
                            resultCD = "E019";
                        }
                        else
                        {
                            //更新可能期限が当日の場合、見本市が処理終了するのでUTCのOffSetをもたせておく
                            //※現状、ダウンロードは当日分まで可能のため更新可能期限のみ変更
                            DateTime updateTermUTC_bk = DateTime.ParseExact(updateTerm, "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                            // Only the fraction width changes: "2020-01-02T03:04:05.678Z" parses
                            // to a DateTime and comes back as "2020-01-02T03:04:05.6780000Z". The
                            // exact format needs three fraction digits, so "2020-01-02T03:04:05Z"
                            // throws FormatException and the method returns "E999".
                            // InvariantCulture keeps the ':' separator fixed whatever the thread
                            // culture.
                            updateTerm = updateTermUTC_bk.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

                            common.writeLog(common.ErrorLevel.Level3, "更新可能期限(UTC):" + updateTerm);
                            // downloadTerm is logged unchanged; it keeps the three-digit server
                            // format.
                            common.writeLog(common.ErrorLevel.Level3, "DL可能期限-1Day:" + downloadTerm);
                        }




                    }
                    else
                    {
                        // Any non-zero server code is reported as "E019"; the raw value is still
                        // in common.ApiResultCode.
                        resultCD = "E019";
                    }
                }
                else
                {
                    resultCD = ("E019");
                }
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);

                return resultCD;

            }
            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "車両情報取得 END");
            }
        }
        /// <summary>
        /// 動作情報取得
        /// </summary>
        /// <returns></returns>
        public static string GetServerStat(string stage, ref string connectivityApiInfo, ref string connectivityApiRunning, ref string resultDetail)
        {
            // This method neither clears nor sets common.ApiResultCode, so that field keeps the
            // value from the previous call.
            common.writeLog(common.ErrorLevel.Level3, "動作情報取得");

            try
            {
                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> headerList = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
                // The caller's stage value is the only header; no token is sent.
                headerList.Add(new System.Collections.Generic.KeyValuePair<string, string>("stage", stage));

                string retRequest = common.GetResponseString(common.URL_SV_STAT, headerList, true, false);
                // E023 is not in this list, so if the helper returned it, deserializing it as JSON
                // would most likely fail and the catch would turn it into "E999".
                if (retRequest == "E001" || retRequest == "E019" || retRequest == "E999")
                {
                    return retRequest;
                }
                StatResponse result = JsonConvert.DeserializeObject<StatResponse>(retRequest);
                string resultCD = "0";
                if (result != null)
                {
                    resultCD = result.ResultCode.ToString();
                    if (resultCD == "0")
                    {
                        // The three ref outputs are written only when the server code is 0; on any
                        // other path they keep the caller's values.
                        connectivityApiInfo = result.ConnectivityApiInfo;
                        common.writeLog(common.ErrorLevel.Level3, "ConnectivityApiInfo:" + connectivityApiInfo);

                        connectivityApiRunning = result.ConnectivityApiRunning;
                        common.writeLog(common.ErrorLevel.Level3, "ConnectivityApiRunning:" + connectivityApiRunning);

                        resultDetail = result.ResultDetail;
                        common.writeLog(common.ErrorLevel.Level3, "ResultDetail:" + resultDetail);
                    }
                    else if (!resultCD.Equals("0"))
                    {
                        // Because this branch is reached only when the code is not "0", every
                        // non-zero server code returns "E019".
                        resultCD = "E019";
                    }
                }
                else
                {
                    resultCD = ("E019");
                }
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);

                return resultCD;

            }
            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "動作情報取得 END");
            }
        }
        /// <summary>
        /// リストア情報取得
        /// </summary>
        /// <param name="vlf"></param>
        /// <param name="hash"></param>
        /// <returns></returns>
        public static string PostRestore(string json, out byte[] vlf, out string hash, out string mapVer, out string mapUpdateTerm, out string mapDownloadTerm)
        {
            common.writeLog(common.ErrorLevel.Level3, "リストア情報");

            //API通信結果コードをクリア
            common.ApiResultCode = string.Empty;

            // All outputs start as null so every failure path, including exceptions, hands back
            // nulls instead of unassigned values.
            vlf = null;
            hash = null;
            mapVer = null;
            mapUpdateTerm = null;
            mapDownloadTerm = null;

            try
            {
                // Turns the hex string common.Cid into bytes, two characters per byte: "0A1B"
                // gives {0x0A, 0x1B}. An odd trailing character is dropped by the integer
                // division, and a non-hex pair throws FormatException, which returns "E999".
                List<byte> bytesCId = new List<byte>();
                for (int cnt = 0; cnt < common.Cid.Length / 2; cnt++)
                {
                    bytesCId.Add(Convert.ToByte(common.Cid.Substring(cnt * 2, 2), 16));
                }
                // If common.Cid is empty, the array has length 0 and the index on the next
                // statement throws, so the method returns "E999" before any request is sent.
                byte[] bytesCId2 = bytesCId.ToArray();
                //DEBUG
                bytesCId2[bytesCId2.Length - 1] = 0x00;

                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> headerList = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();

                // The request carries only the JSON body; the header list stays empty.
                string ret = common.PostRequest(common.URL_RE, json, headerList, true, false);
                if (ret == "E001" || ret == "E019" || ret == "E999")
                {
                    return ret;
                }
                RestoreResponse result = JsonConvert.DeserializeObject<RestoreResponse>(ret);
                string resultCD = "0";
                if (result != null)
                {
                    resultCD = result.ResultCode.ToString();

                    //API通信結果コードを保持する
                    common.ApiResultCode = resultCD;
                    if (resultCD == "0")
                    {
                        // Vlf arrives as Base64; a malformed string throws here after
                        // ApiResultCode has already been set to "0", and the method then returns
                        // "E999" with every output still null.
                        vlf = Convert.FromBase64String(result.Vlf);

                        hash = result.Hash;
                        common.writeLog(common.ErrorLevel.Level3, "hash:" + hash);
                        mapVer = result.MapVersion;
                        common.writeLog(common.ErrorLevel.Level3, "mapVer:" + mapVer);

                        //V2.1更新情報の取得
                        string api21MapAllUpdateTerm = result.MapAllUpdateTerm;
                        common.writeLog(common.ErrorLevel.Level3, "v2.1更新可能期限:" + api21MapAllUpdateTerm);

                        string api21MapDiffUpdateTerm = result.MapDiffUpdateTerm;
                        common.writeLog(common.ErrorLevel.Level3, "v2.1差分DL可能期限:" + api21MapDiffUpdateTerm);
                        //2019/4/27 v2.1をv2.0形式に再設定(サーバーから取得した値を設定
                        if (!string.IsNullOrEmpty(api21MapAllUpdateTerm))
                        {
                            mapUpdateTerm = api21MapAllUpdateTerm;
                            common.writeLog(common.ErrorLevel.Level3, "v2.1更新可能期限(updateTerm):" + mapUpdateTerm);

                            //DL期限判定無
                            mapDownloadTerm = api21MapAllUpdateTerm;
                        }

                        if (string.IsNullOrEmpty(mapUpdateTerm) || string.IsNullOrEmpty(mapDownloadTerm))
                        {
                            resultCD = "E024";
                        }
                        else
                        {

                            //更新可能期限が当日の場合、見本市が処理終了するのでUTCのOffSetをもたせておく
                            //※現状、ダウンロードは当日分まで可能のため更新可能期限のみ変更
                            System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(common.dicLangNameCode["English"]);
                            try
                            {
                                // Same rewrite as in GetInfo: three fraction digits in, seven out.
                                // Any other shape throws, and the catch below returns "E999".
                                DateTime updateTermUTC_bk = DateTime.ParseExact(mapUpdateTerm, "yyyy-MM-ddTHH:mm:ss.fffZ", null);
                                mapUpdateTerm = updateTermUTC_bk.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'");
                            }
                            finally
                            {
                                // Restores common.CultureName in finally so the thread culture is
                                // put back even when parsing throws, before the outer catch runs.
                                System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(common.CultureName);
                            }

                            
                            // mapDownloadTerm is logged unchanged in the server's format; only
                            // mapUpdateTerm was rewritten.
                            common.writeLog(common.ErrorLevel.Level3, "更新可能期限-1Day:" + mapUpdateTerm);
                            common.writeLog(common.ErrorLevel.Level3, "DL可能期限-1Day:" + mapDownloadTerm);
                        }


                    }
                    else if (!resultCD.Equals("0"))
                    {
                        // Restore failures use "E024", not the "E019" used by the info and VLF
                        // calls, so callers can tell which call failed.
                        resultCD = ("E024");
                    }
                }
                else
                {
                    resultCD = ("E024");
                }
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);
                return resultCD;

            }
            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "リストア情報 END");
            }
        }

        /// <summary>
        /// VLF取得
        /// </summary>
        /// <param name="token"></param>
        /// <param name="mapVersion">地図データバージョン</param>
        /// <returns></returns>
        public static string GetVlf(string token, string mapVersion, ref VlfResponse vlfResponse)
        {
            common.writeLog(common.ErrorLevel.Level3, "VLF取得");

            //API通信結果コードをクリア
            common.ApiResultCode = string.Empty;

            try
            {
                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> headerList = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
                // The token and the requested map version go in headers; this call has no body.
                headerList.Add(new System.Collections.Generic.KeyValuePair<string, string>("token", token));
                headerList.Add(new System.Collections.Generic.KeyValuePair<string, string>("map_ver", mapVersion));


                string retRequest = common.GetResponseString(common.URL_VLF, headerList, true, false);
                if (retRequest == "E001" || retRequest == "E999" || retRequest == "E023")
                {
                    return retRequest;
                }
                // vlfResponse is replaced whenever deserialization succeeds, even when the server
                // code is non-zero, so the caller must check the returned code before using its
                // contents.
                vlfResponse = JsonConvert.DeserializeObject<VlfResponse>(retRequest);
                string resultCD = "0";
                if (vlfResponse != null)
                {
                    resultCD = vlfResponse.ResultCode.ToString();
                    //API通信結果コードを保持する
                    common.ApiResultCode = vlfResponse.ResultCode.ToString();
                    // A non-zero server code returns "E019"; the raw code stays in
                    // common.ApiResultCode.
                    if (!resultCD.Equals("0"))
                    {
                        resultCD = "E019";
                    }
                }
                else
                {
                    resultCD = ("E019");
                }
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);

                return resultCD;

            }
            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "VLF取得 END");
            }
        }

        /// <summary>
        /// セキュリティ情報確認
        /// </summary>
        /// <returns></returns>
        public static string PostConfirm(string token, string json)
        {
            common.writeLog(common.ErrorLevel.Level3, "セキュリティ情報確認API");

            //API通信結果コードをクリア
            common.ApiResultCode = string.Empty;

            // Only the JSON body is sent; the token parameter is not added to the header list.
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> headerList = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
            ConfirmResponse result = null;
            try
            {
                string ret = common.PostRequest(common.URL_CONFIRM, json, headerList, true, false);
                if (ret == "E001" || ret == "E999" || ret == "E023")
                {
                    return ret;
                }

                result = JsonConvert.DeserializeObject<ConfirmResponse>(ret);

                string resultCD = "0";
                if (result != null)
                {
                    // Unlike the other calls, the server code is returned as is, not mapped to an
                    // E-code, so callers receive "0" or the server's own numeric code.
                    resultCD = result.ResultCode.ToString();

                    //API通信結果コードを保持する
                    common.ApiResultCode = result.ResultCode.ToString();
                }
                else
                {
                    // A null result returns "E999", the same code used for exceptions.
                    resultCD = ("E999");
                }
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);

                return resultCD;

            }
            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "セキュリティ情報確認API End");
            }
        }

        /// <summary>
        /// PAR取得
        /// </summary>
        /// <param name="cidHash"></param>
        /// <param name="varBinary"></param>
        /// <param name="varHash"></param>
        /// <returns></returns>
        public static string GetSdInfo(string cidHash, out string varBinary, out string varHash)
        {
            common.writeLog(common.ErrorLevel.Level3, "PAR取得");

            //API通信結果コードをクリア
            common.ApiResultCode = string.Empty;

            // Outputs start empty and are filled only when the server code is "0", so every other
            // code leaves both as empty strings.
            varBinary = string.Empty;
            varHash = string.Empty;

            try
            {
                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> headerList = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
                headerList.Add(new System.Collections.Generic.KeyValuePair<string, string>("cid", cidHash));

                // The fourth argument is true here, unlike every other call in this class; the
                // reply is then read as XML rather than JSON.
                string retRequest = common.GetResponseString(common.URL_GET_SD_INFO, headerList, true, true);
                if (retRequest == "E001" || retRequest == "E999" || retRequest == "E023")
                {
                    return retRequest;
                }
                //XMLのデータを解析
                XmlDocument xmlProduct = new XmlDocument();
                // Malformed XML makes Load throw, which returns "E999".
                xmlProduct.Load(new StringReader(retRequest));
                // The CODE element is looked up as a direct child of the root; if it is missing,
                // SelectSingleNode returns null, reading InnerText throws, and the result is
                // "E999".
                string resultCD = xmlProduct.DocumentElement.SelectSingleNode("CODE").InnerText;
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);

                // On code "0" all four child elements must exist, or reading one throws and the
                // method returns "E999" with the outputs still empty.
                if (resultCD == "0")
                {
                    string hash = xmlProduct.DocumentElement.SelectSingleNode("HASH").InnerText;
                    string apiBlob = xmlProduct.DocumentElement.SelectSingleNode("BLOB").InnerText;
                    string label = xmlProduct.DocumentElement.SelectSingleNode("LABEL").InnerText;
                    string apiBlobHash = xmlProduct.DocumentElement.SelectSingleNode("BLOBHASH").InnerText;
                    common.writeLog(common.ErrorLevel.Level3, "Label:" + label);
                    common.writeLog(common.ErrorLevel.Level3, "apiBlob:" + apiBlob);
                    common.writeLog(common.ErrorLevel.Level3, "apiBlobHash:" + apiBlobHash);

                    // BLOB and BLOBHASH are returned as raw text; HASH and LABEL are read but only
                    // logged or discarded.
                    varBinary = apiBlob;
                    varHash = apiBlobHash;
                }

                // On code "1" only HASH must be present; the logged values are empty strings and
                // the outputs stay empty.
                if (resultCD == "1")
                {
                    string hash = xmlProduct.DocumentElement.SelectSingleNode("HASH").InnerText;
                    string apiBlob = string.Empty;
                    string label = string.Empty;
                    string apiBlobHash = string.Empty;
                    common.writeLog(common.ErrorLevel.Level3, "Label:" + label);
                    common.writeLog(common.ErrorLevel.Level3, "apiBlob:" + apiBlob);
                    common.writeLog(common.ErrorLevel.Level3, "apiBlobHash:" + apiBlobHash);
                }

                // The XML code is returned as read, not mapped: "0", "1" or any other server value
                // reaches the caller directly.
                return resultCD;
            }
            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "PAR取得 END");
            }

        }

        /// <summary>
        /// Plain value type grouping three string fields with no behaviour; the methods in this
        /// class do not use it.
        /// </summary>
        public struct _userInfo
        {
            public string firstRegistYear;
            public string mapVersion;
            public string updateLimit;
        };


    }
}
