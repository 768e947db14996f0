/*
 * Sends synchronous HTTP requests and reads their responses. Get appends query parameters to the
 * URL and issues a GET; PostJson builds the URL the same way and writes a JSON body in a POST.
 * Both can add an x-api-key header taken from common.getKey. Failures are logged and their message
 * kept in errMsg, which each request clears first, so GetErr reports only the latest call. A
 * returned response is then passed to GetResponseString for text or to SaveDlFile for a file, and
 * neither of these checks the status code.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;

namespace mapUpdate
{
    class HttpConnect
    {
        /// <summary>
        /// Empty unless the latest Get or PostJson call had an empty URL or caught an exception.
        /// </summary>
        private string errMsg = "";

        public String GetErr()
        {
            return errMsg;
        }

        //==================================
        //HTTP GET
        //==================================
        public System.Net.HttpWebResponse Get(string pUrl, List<KeyValuePair<string, string>> pParam, bool isApiKey, bool isTmi)
        {
            common.writeLog(common.ErrorLevel.Level3, "GET送信");
            errMsg = "";
            if (pUrl == "")
            {
                errMsg = "URLが指定されていません。";
                return null;
            }

            //パラメータの制作
            if (pParam != null)
            {
                // Parameters are joined in list order as key=value pairs separated by &, written
                // as given; for example [(a,1),(b,2)] gives url?a=1&b=2. A non-null empty list
                // still appends a bare ?.
                string strPara = "";
                for (int i = 0; i < pParam.Count; i++)
                {
                    if (i > 0)
                        strPara += "&";
                    strPara += pParam[i].Key + "=" + pParam[i].Value;
                }
                pUrl = pUrl + "?" + strPara;
            }
            common.writeLog(common.ErrorLevel.Level3, "URL:" + pUrl);
            //リクエスト作成
            HttpWebRequest webReq = (HttpWebRequest)System.Net.WebRequest.Create(pUrl);
            webReq.ContentType = "application/x-www-form-urlencoded";
            // Gzip-compressed bodies are decompressed before GetResponseString or SaveDlFile read
            // them.
            webReq.AutomaticDecompression = DecompressionMethods.GZip;

            if (isApiKey)
            {
                // The key comes from common.getKey using isTmi and common.AREA; without isApiKey
                // the header is left out.
                webReq.Headers.Add("x-api-key", common.getKey(isTmi, common.AREA));
            }
            webReq.UserAgent = "map-update";

            //レスポンス取得
            HttpWebResponse res = null;
            try
            {
                res = (HttpWebResponse)webReq.GetResponse();
            }
            catch (WebException ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                errMsg = ex.Message;
                // For HTTP error statuses the WebException carries the server's response, so the
                // caller still gets a response to inspect. When no response arrived at all, for
                // example on a connection failure, ex.Response is null and null is returned.
                res = (HttpWebResponse)ex.Response;
            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                errMsg = e.Message;
                // Any other exception yields null, with its message left in errMsg for GetErr.
                res = null;
            }
            return res;
        }
        //==================================
        //HTTP POST JSON送信 POST受信
        //==================================
        public System.Net.HttpWebResponse PostJson(string pUrl, string json, List<KeyValuePair<string, string>> pParam, bool isApiKey, bool isTmi)
        {
            common.writeLog(common.ErrorLevel.Level3, "Post送信");
            errMsg = "";
            if (pUrl == "")
            {
                errMsg = "URLが指定されていません。";
                return null;
            }

            //パラメータの制作
            if (pParam != null)
            {
                StringBuilder strPara = new StringBuilder();
                strPara.Append(pUrl);
                strPara.Append("?");
                for (int i = 0; i < pParam.Count; i++)
                {
                    if (i > 0)
                        strPara.Append("&");
                    strPara.Append(pParam[i].Key).Append("=").Append(pParam[i].Value);
                }
                pUrl = strPara.ToString();
            }
            common.writeLog(common.ErrorLevel.Level3, "URL:" + pUrl);
            //リクエスト作成
            HttpWebRequest webReq = (HttpWebRequest)System.Net.WebRequest.Create(pUrl);
            
            webReq.ContentType = "application/json";
            webReq.Method = "POST";
            if (isApiKey)
            {
                webReq.Headers.Add("x-api-key", common.getKey(isTmi, common.AREA));
            }
            webReq.UserAgent = "map-update";

            // The JSON body is written, and the request stream closed, before GetResponse is
            // called. Errors raised while opening or writing this stream are outside the try below
            // and propagate to the caller.
            using (StreamWriter streamWriter = new StreamWriter(webReq.GetRequestStream()))
            {
                streamWriter.Write(json);
            }

            //レスポンス取得
            HttpWebResponse res = null;
            try
            {
                res = (HttpWebResponse)webReq.GetResponse();
            }
            catch (WebException ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                errMsg = ex.Message;
                res = (HttpWebResponse)ex.Response;
            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                errMsg = e.Message;
                res = null;
            }

            return res;
        }
        //==================================
        //HTTP 応答へのアクセス 文字列として返す
        //==================================
        public string GetResponseString(HttpWebResponse pRes)
        {
            string retStr = "";
            // The body is decoded as UTF-8 whatever charset the response declares; disposing the
            // reader also closes the response stream.
            using (StreamReader sr = new StreamReader(pRes.GetResponseStream(), Encoding.GetEncoding("UTF-8")))
            {
                common.writeLog(common.ErrorLevel.Level3, "応答データ取得");
                retStr = sr.ReadToEnd();
            }
            return retStr;
        }
        //==================================
        //HTTP 応答へのアクセス ファイルに保存
        //==================================
        public void SaveDlFile(HttpWebResponse pRes, string pFilePath)
        {
            common.writeLog(common.ErrorLevel.Level3, "ダウンロードファイル保存　保存先:" + pFilePath);
            // Copies the body in 4096-byte chunks until Read returns 0. FileMode.Create overwrites
            // any existing file at pFilePath, and exceptions propagate to the caller.
            using (Stream st = pRes.GetResponseStream())
            using (FileStream fs = new FileStream(pFilePath, FileMode.Create, FileAccess.Write))
            {
                byte[] buf = new byte[4096];
                int iSize = 0;

                while (true)
                {
                    iSize = st.Read(buf, 0, buf.Length);
                    if (iSize == 0)
                        break;
                    fs.Write(buf, 0, iSize);
                }
            }
            common.writeLog(common.ErrorLevel.Level3, "ダウンロードファイル保存 END");
        }
    }
}
