/*
 * Wraps the map-update tool's server requests and reads SD card CIDs through libRdCIDinfo. Each
 * request method puts its parameters in a list of key/value pairs and passes it to
 * common.GetResponseString. It hands back the "E001" or "E999" strings unchanged; otherwise it
 * parses the reply as XML and returns the text of its CODE element. On code "0", some methods also
 * copy reply fields into a ref argument or into shared static state on common. Exceptions are
 * logged, their stack trace is kept in common.Trace, and the method returns "E999"; ErrorInfo
 * posts a JSON error report and returns nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using mapUpdate.Json;
using Newtonsoft.Json;

namespace mapUpdate
{
    /// <summary>
    /// Stateless apart from the static members of common that it reads and writes, so callers must
    /// set values such as CompanyCD, DealerCD, SdDrive and DriveMapVersion before the requests that
    /// read them.
    /// </summary>
    public static class Api
    {
        /// <summary>
        /// Filled by GetUserInfo and RegistUserInfo only when the server code is "0"; every field
        /// is the raw element text, with no parsing into numbers or dates. It is a struct passed by
        /// ref, so the caller's own variable is what changes.
        /// </summary>
        public struct _userInfo
        {
            public string firstRegistYear;
            public string mapVersion;
            public string updateLimit;
        }

        //最新のツールバージョン取得
        public static string GetLatestVersion(ref string toolVersion)
        {
            // Returns the server code. toolVersion and common.sum change only on "0"; on any other
            // result toolVersion keeps whatever the caller passed in. This is the only request
            // here that passes false as the third argument to GetResponseString.
            common.writeLog(common.ErrorLevel.Level3, "最新バージョン取得");

            // The list is built before the try block, so an exception from GetOsVersion reaches
            // the caller instead of becoming "E999".
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            list.Add(new KeyValuePair<string, string>("ov", common.GetOsVersion()));

            try
            {
                // API通信
                var res = common.GetResponseString(common.URL_TOOL_VER, list, false, true);
                // These two strings come back in place of XML and must be checked before parsing.
                // "E001" is not valid XML, so without this check Load would throw and the caller
                // would get "E999" instead.
                if (res == "E001" || res == "E999")
                {
                    return res;
                }
                XmlDocument document = new XmlDocument();
                // A body that is not well-formed XML makes Load throw, and the catch block returns
                // "E999".
                document.Load(new StringReader(res));

                // 戻りを取得
                string resultCD = document.DocumentElement.SelectSingleNode("CODE").InnerText;
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);

                // Only "0" is handled as success here; any other code goes back to the caller
                // unchanged for it to interpret.
                if (resultCD == "0")
                {
                    toolVersion = document.DocumentElement.SelectSingleNode(common.TOOL_VERSION).InnerText;
                    common.writeLog(common.ErrorLevel.Level3, "LatestVer:" + toolVersion);

                    //チェックサムを保持
                    common.sum = document.DocumentElement.SelectSingleNode("SUM").InnerText;
                }

                return resultCD;
            }
            catch (Exception ex)
            {
                // common.Trace holds only the most recent failure, because each failing call
                // overwrites it.
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                // A parse failure and a failed call both end as "E999", the same string
                // GetResponseString can return, so the caller cannot tell the two cases apart.
                return "E999";
            }
            finally
            {
                // Runs on every exit, including the early return of "E001"/"E999", so each start
                // entry in the log gets its end entry.
                common.writeLog(common.ErrorLevel.Level3, "最新バージョン取得 End");
            }
        }

        //ユーザ情報取得
        public static string GetUserInfo(string cid, ref _userInfo userInfo)
        {
            // Sends the cid and the OS version. On "0" it fills all three userInfo fields; on any
            // other code userInfo is left as the caller passed it.
            common.writeLog(common.ErrorLevel.Level3, "ユーザ情報取得");

            try
            {
                List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
                list.Add(new KeyValuePair<string, string>("cid", cid));
                list.Add(new KeyValuePair<string, string>("ov", common.GetOsVersion()));

                // API通信
                var res = common.GetResponseString(common.URL_GET_USER_DATA, list, true, true);
                if (res == "E001" || res == "E999")
                {
                    return res;
                }
                XmlDocument document = new XmlDocument();
                document.Load(new StringReader(res));

                // 戻りを取得
                string resultCD = document.DocumentElement.SelectSingleNode("CODE").InnerText;
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);

                if (resultCD == "0")
                {
                    // If a later element is missing, the fields assigned before it stay changed in
                    // the caller's struct and the method returns "E999". For example, with no
                    // UPDATE_LIMIT element, firstRegistYear and mapVersion are already set.
                    userInfo.firstRegistYear = document.DocumentElement.SelectSingleNode("FIRST_REGIST_YEAR").InnerText;
                    userInfo.mapVersion = document.DocumentElement.SelectSingleNode("MAP_VERSION").InnerText;
                    userInfo.updateLimit = document.DocumentElement.SelectSingleNode("UPDATE_LIMIT").InnerText;
                    common.writeLog(common.ErrorLevel.Level3, "初期登録年度:" + userInfo.firstRegistYear + ",現地図バージョン:" + userInfo.mapVersion + ",更新期限:" + userInfo.updateLimit);
                }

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
                common.writeLog(common.ErrorLevel.Level3, "ユーザ情報取得 END");
            }
        }

        //ユーザ情報登録
        public static string RegistUserInfo(string cid, int vin, string mapVersion, ref _userInfo userInfo)
        {
            // The reply has the same shape as GetUserInfo's and fills userInfo the same way. This
            // request sends vin and mapVersion but not the OS version.
            common.writeLog(common.ErrorLevel.Level3, "ユーザ情報登録");

            try
            {
                List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
                list.Add(new KeyValuePair<string, string>("cid", cid));
                // vin is sent as its decimal text, for example 1234 becomes "1234".
                list.Add(new KeyValuePair<string, string>("vin", vin.ToString()));
                list.Add(new KeyValuePair<string, string>("mapVersion", mapVersion));

                // API通信
                var res = common.GetResponseString(common.URL_REG_USER_DATA, list, true, true);
                if (res == "E001" || res == "E999")
                {
                    return res;
                }
                XmlDocument document = new XmlDocument();
                document.Load(new StringReader(res));

                // 戻りを取得
                string resultCD = document.DocumentElement.SelectSingleNode("CODE").InnerText;
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);

                if (resultCD == "0")
                {
                    // Same partial-fill behaviour as GetUserInfo: the fields assigned before a
                    // missing element stay changed.
                    userInfo.firstRegistYear = document.DocumentElement.SelectSingleNode("FIRST_REGIST_YEAR").InnerText;
                    userInfo.mapVersion = document.DocumentElement.SelectSingleNode("MAP_VERSION").InnerText;
                    userInfo.updateLimit = document.DocumentElement.SelectSingleNode("UPDATE_LIMIT").InnerText;
                    common.writeLog(common.ErrorLevel.Level3, "初期登録年度:" + userInfo.firstRegistYear + ",現地図バージョン:" + userInfo.mapVersion + ",更新期限:" + userInfo.updateLimit);
                }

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
                common.writeLog(common.ErrorLevel.Level3, "ユーザ情報登録 END");
            }
        }

        //ユーザ情報更新
        public static string UpdateUserInfo(string cid, string mapVersion, string cmuVersion)
        {
            // The map version is sent under the key "updateMapVersion", not "mapVersion". Only the
            // result code is returned; the reply has no other fields read.
            common.writeLog(common.ErrorLevel.Level3, "ユーザ情報更新");

            try
            {
                List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
                list.Add(new KeyValuePair<string, string>("cid", cid));
                list.Add(new KeyValuePair<string, string>("updateMapVersion", mapVersion));
                list.Add(new KeyValuePair<string, string>("cmuVersion", cmuVersion));

                // API通信
                var res = common.GetResponseString(common.URL_UPD_USER_DATA, list, true, true);
                if (res == "E001" || res == "E999")
                {
                    return res;
                }
                XmlDocument document = new XmlDocument();
                document.Load(new StringReader(res));

                // 戻りを取得
                string resultCD = document.DocumentElement.SelectSingleNode("CODE").InnerText;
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
                common.writeLog(common.ErrorLevel.Level3, "ユーザ情報更新 END");
            }
        }

        //更新開始通知
        public static string StartDataUpdate(string cid, string mapVersion, string cmuVersion)
        {
            // Store and dealer codes are read from common at call time, so they must be set before
            // this request to be sent with real values.
            common.writeLog(common.ErrorLevel.Level3, "更新開始通知");

            try
            {
                List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
                list.Add(new KeyValuePair<string, string>("cid", cid));
                list.Add(new KeyValuePair<string, string>("storeCode", common.CompanyCD));
                list.Add(new KeyValuePair<string, string>("dealerCode", common.DealerCD));
                list.Add(new KeyValuePair<string, string>("mapVersion", mapVersion));
                list.Add(new KeyValuePair<string, string>("cmuVersion", cmuVersion));

                // API通信
                var res = common.GetResponseString(common.URL_START_DATA_UPD, list, true, true);
                if (res == "E001" || res == "E999")
                {
                    return res;
                }
                XmlDocument document = new XmlDocument();
                document.Load(new StringReader(res));

                // 戻りを取得
                string resultCD = document.DocumentElement.SelectSingleNode("CODE").InnerText;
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
                common.writeLog(common.ErrorLevel.Level3, "更新開始通知 END");
            }
        }

        //転送開始通知
        public static string StartDataDownload(string cid)
        {
            // Sends only the cid; the result handling matches the other notification requests.
            common.writeLog(common.ErrorLevel.Level3, "転送開始通知");

            try
            {
                List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
                list.Add(new KeyValuePair<string, string>("cid", cid));

                // API通信
                var res = common.GetResponseString(common.URL_START_DATA_DL, list, true, true);
                if (res == "E001" || res == "E999")
                {
                    return res;
                }
                XmlDocument document = new XmlDocument();
                document.Load(new StringReader(res));

                // 戻りを取得
                string resultCD = document.DocumentElement.SelectSingleNode("CODE").InnerText;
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
                common.writeLog(common.ErrorLevel.Level3, "転送開始通知 END");
            }
        }

        //地図データ更新開始通知
        public static string StartMapUpdate(string cid)
        {
            // Same pattern as StartDataDownload but posted to URL_START_MAP_UPD.
            common.writeLog(common.ErrorLevel.Level3, "地図データ更新開始通知");

            try
            {
                List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
                list.Add(new KeyValuePair<string, string>("cid", cid));

                // API通信
                var res = common.GetResponseString(common.URL_START_MAP_UPD, list, true, true);
                if (res == "E001" || res == "E999")
                {
                    return res;
                }
                XmlDocument document = new XmlDocument();
                document.Load(new StringReader(res));

                // 戻りを取得
                string resultCD = document.DocumentElement.SelectSingleNode("CODE").InnerText;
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
                common.writeLog(common.ErrorLevel.Level3, "地図データ更新開始通知 END");
            }
        }

        //地図更新情報取得
        public static string GetMapInfo()
        {
            // The map version sent depends on the entry in common.DriveMapVersion for the first SD
            // drive. On "0" the raw XML is kept in common.Mi and written to disk for later use.
            common.writeLog(common.ErrorLevel.Level3, "地図更新情報取得");

            try
            {
                List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
                string valueMapVer = string.Empty;
                // This is inside the try block, so a null common.SdDrive throws and the method
                // returns "E999".
                string drive = common.SdDrive.firstDriver;
                // The stored value is split on '@' into a version and a full version. "A@B" sends
                // mapVersion "A" and mapVersionAll "B"; "A" sends "A" and ""; "A@B@C" sends both
                // empty. A missing key also sends both empty, so the server always gets both keys.
                if(common.DriveMapVersion.TryGetValue(drive, out valueMapVer))
                {
                    var tmp = valueMapVer.Split('@');
                    var tmpLen = tmp.Length;
                    if (tmpLen == 2)
                    {
                        list.Add(new KeyValuePair<string, string>("mapVersion", tmp[0]));
                        list.Add(new KeyValuePair<string, string>("mapVersionAll", tmp[1]));
                    }
                    else if (tmpLen == 1)
                    {
                        list.Add(new KeyValuePair<string, string>("mapVersion", tmp[0]));
                        list.Add(new KeyValuePair<string, string>("mapVersionAll", ""));
                    }
                    else
                    {
                        list.Add(new KeyValuePair<string, string>("mapVersion", ""));
                        list.Add(new KeyValuePair<string, string>("mapVersionAll", ""));
                    }

                }
                else
                {
                    list.Add(new KeyValuePair<string, string>("mapVersion", ""));
                    list.Add(new KeyValuePair<string, string>("mapVersionAll", ""));
                }

                // API通信
                var res = common.GetResponseString(common.URL_GET_MAP_INFO, list, true, true);
                if (res == "E001" || res == "E999")
                {
                    return res;
                }
                XmlDocument document = new XmlDocument();
                document.Load(new StringReader(res));

                // 戻りを取得
                string resultCD = document.DocumentElement.SelectSingleNode("CODE").InnerText;
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);

                if (resultCD == "0")
                {
                    common.writeLog(common.ErrorLevel.Level3, "更新情報XML上書き");
                    // common.Mi is set before the file is written, so if the write fails it
                    // already holds the new reply while the method returns "E999".
                    common.Mi = res;

                    // false means the file is overwritten, not appended. Encoding.UTF8 writes a
                    // byte order mark at the start.
                    using (StreamWriter sw = new StreamWriter(common.FILE_PATH_MAP_INFO, false, Encoding.UTF8))
                    {
                        sw.Write(res);
                    }
                }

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
                common.writeLog(common.ErrorLevel.Level3, "地図更新情報取得 END");
            }
        }

        //CID取得(Mac)
        public static bool GetCid(int pDiskNum, ref byte[] pCid)
        {
            // There is no try block, so exceptions from the native call or from Array.Copy reach
            // the caller. The native call fills a 128-byte buffer, and a return value of 1 means
            // success.
            common.writeLog(common.ErrorLevel.Level3, "CID取得処理　disk:" + pDiskNum);
            byte[] dCid = new byte[128];
            uint[] dRet = new uint[1];
            byte[] dData = new byte[32];
            if (libRdCIDinfo.ATPSDCid(pDiskNum, dCid, dRet, dData) == 1)
            {
                // Only the first 16 bytes are copied into the caller's existing array, which must
                // hold at least 16 bytes or Array.Copy throws.
                Array.Copy(dCid, pCid, 16);
                return true;
            }
            common.writeLog(common.ErrorLevel.Level3, "CID取得処理　END　: false");
            return false;
        }

        //マウントボリューム名取得
        public static void changeDriveName(string pDeviceName, ref List<string> pVolNames)
        {
            // Queries the device name with "s1" appended. The list can gain zero, one or two
            // entries (mount point, then volume name), with no duplicate check, and empty values
            // are skipped.
            Dictionary<string, string> dicInfo = common.getDiskInfo(pDeviceName + "s1");
            string value;
            if (dicInfo.TryGetValue("Mount Point", out value) && value != "")
            {
                pVolNames.Add(value);
            }
            if (dicInfo.TryGetValue("Volume Name", out value) && value != "")
            {
                pVolNames.Add(value);
            }
        }

        //CID取得
        public static bool GetCid(char pDriveLetter, ref byte[] pCid)
        {
            // First maps the letter to a number from 1 to 26. If the drive reports not ready, it
            // instead looks up the physical drive number through WMI. Either number is then passed
            // to the native CID reader.
            common.writeLog(common.ErrorLevel.Level3, "CID取得処理　driveletter:" + pDriveLetter.ToString() );

            int modeFlg = 0;    //0:取り外し可能ドライブの情報取得、1:取り外し不可能ドライブの情報取得
            string pattern = @"PHYSICALDRIVE(\d+)";

            // Example: 'c' (99) becomes 3 and 'C' (67) becomes 3. A character such as '1' (49) is
            // treated as uppercase, and 49-64 wraps around the uint to a huge value.
            uint diskNum = (uint)pDriveLetter;
            if (diskNum > 96)   // 小文字をASCIIで大文字に
            {
                diskNum -= 96;  // 小文字アルファベットをASCIIで a:1 b:2 ・・・ z:26に
            }
            else
            {
                diskNum -= 64;  // 大文字アルファベットをASCIIで A:1 B:2 ・・・ Z:26に
            }
            // Rejects the wrapped values and anything outside A–Z, such as '@' (0) or '{' (27).
            // This check runs before DriveInfo is constructed, which would throw for an invalid
            // drive name.
            if ( (diskNum < 1) || (diskNum > 26) )
            {
                return false;
            }
            // When the drive is ready, the letter number itself is what the native call receives;
            // for example 'D' gives 4.
            byte[] dCid = new byte[128];
            uint[] dRet = new uint[1];
            byte[] dData = new byte[32];

            System.IO.DriveInfo check = new System.IO.DriveInfo(pDriveLetter.ToString());
            // 取り外し可不可の判断が出来ない場合、WMIでドライブ番号を取得。
            if ( !check.IsReady )
            {
                common.writeLog(common.ErrorLevel.Level3, "フィジカルドライブでCID取得する");

                // uint.MaxValue marks "physical drive not found yet" for the retry loop below.
                modeFlg = 1;
                diskNum = uint.MaxValue;
                // Up to three attempts. The loop stops as soon as a number is found; a failed
                // attempt waits one second before the next, except the third, which reports the
                // error and returns false.
                for (int iRetry = 0; iRetry < 3; iRetry++)
                {
                    try
                    {
                        common.runWmiThread(new ThreadStart(delegate ()
                        {
                            // Win32_DiskDriveクラスを継承するオブジェクトコレクションの取得
                            using (ManagementObjectSearcher oMOS1 = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive WHERE MediaType = 'Removable media'"))
                            {
                                // オブジェクトコレクションの各オブジェクトを参照して、該当するドライブを判断
                                foreach (ManagementObject oMO1 in oMOS1.Get())
                                {
                                    // フィジカルのドライブIDを取得
                                    string sDeviceID = (String)oMO1.GetPropertyValue("DeviceID");
                                    // なくてもいいが、確認用にベンダーとモデルをコールしておく
                                    string sManufacturer = oMO1["Manufacturer"]?.ToString();
                                    string sModel = oMO1["Model"]?.ToString();

                                    // DiskDriveに紐づいて存在するパーテーションを取得
                                    System.Text.StringBuilder oQuery = new System.Text.StringBuilder();
                                    // Built from the DeviceID of the current disk, so each disk is
                                    // queried only for its own partitions.
                                    oQuery.Append("ASSOCIATORS OF {Win32_DiskDrive.DeviceID='");
                                    oQuery.Append(oMO1.Properties["DeviceID"].Value);
                                    oQuery.Append("'} WHERE AssocClass = Win32_DiskDriveToDiskPartition");
                                    using (ManagementObjectSearcher oMOS2 = new ManagementObjectSearcher(oQuery.ToString()))
                                    {
                                        foreach (ManagementObject oMO2 in oMOS2.Get())
                                        {
                                            // パーテーションに紐づくドライブを取得
                                            using (var partitions = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + oMO2["DeviceID"] + "'} WHERE AssocClass = Win32_LogicalDiskToPartition"))
                                            {
                                                foreach (ManagementObject oMO3 in partitions.Get())
                                                {
                                                    // Compares the first character of the logical disk
                                                    // name, for example "E:", with the letter, ignoring
                                                    // case. If several disks match, the last one wins.
                                                    if (oMO3["Name"].ToString().ToUpperInvariant().Substring(0, 1) == pDriveLetter.ToString().ToUpperInvariant())
                                                    {
                                                        // フィジカルドライブ番号を取得
                                                        Match match = Regex.Match(sDeviceID, pattern);
                                                        if (match.Success)
                                                        {
                                                            uint diskdrive;
                                                            if (uint.TryParse(match.Groups[1].Value, out diskdrive))
                                                            {
                                                                common.writeLog(common.ErrorLevel.Level3, string.Format("CID 取得　ドライブ番号 (整数): {0}", diskdrive));
                                                                diskNum = diskdrive;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }));
                    }
                    catch (Exception oEx)
                    {
                        common.writeLog(common.ErrorLevel.Level3, "フィジカルドライブ番号取得　再実行３回目失敗");
                        string s = oEx.ToString();
                        if (iRetry == 2)
                        {
                            common.writeLog(common.ErrorLevel.Level3, "フィジカルドライブ番号取得　再実行３回目失敗");
                            // Before giving up, sends the current application information as an
                            // error report under common.Cid.
                            mapUpdate.ErrorInfo.AppInfo instance = mapUpdate.ErrorInfo.AppInfo.GetInstance();
                            instance.Update();
                            Api.ErrorInfo(common.Cid, instance.ToString());
                            return false;
                        }
                        else
                        {
                            Thread.Sleep(1000);     //エラーでuntilし続けることがないように1秒待つ
                        }
                    }

                    // An attempt that completes without a match neither sleeps nor throws, so the
                    // next attempt starts at once.
                    if( diskNum != uint.MaxValue )
                    {
                        //対象のフィジカルドライブ番号が見つかったらwhileを抜ける
                        break;
                    }
                }
            }

            // If all three attempts finish without a match, diskNum is still uint.MaxValue, and
            // the (int) cast passes -1.
            int ret = libRdCIDinfo.ATPSDCid((int)diskNum, dCid, dRet, dData);
            if (ret == 1 )
            {
                // Same 16-byte copy as the int overload, so the same minimum length applies to
                // pCid.
                Array.Copy(dCid, pCid, 16);
                common.writeLog(common.ErrorLevel.Level3, "CID取得処理　END　: true");
                return true;
            }

            common.writeLog(common.ErrorLevel.Level3, "CID取得処理　END　: false");
            return false;
        }

        //解凍開始通知
        public static string StartDataExtract(string cid)
        {
            // Same request pattern, posted to URL_START_DATA_EXTRACT with only the cid.
            common.writeLog(common.ErrorLevel.Level3, "解凍開始通知");

            try
            {
                List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
                list.Add(new KeyValuePair<string, string>("cid", cid));

                // API通信
                var res = common.GetResponseString(common.URL_START_DATA_EXTRACT, list, true, true);
                if (res == "E001" || res == "E999")
                {
                    return res;
                }
                XmlDocument document = new XmlDocument();
                document.Load(new StringReader(res));

                // 戻りを取得
                string resultCD = document.DocumentElement.SelectSingleNode("CODE").InnerText;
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
                common.writeLog(common.ErrorLevel.Level3, "解凍開始通知 END");
            }
        }

        //エラー情報を送信
        public static void ErrorInfo(SdCardDrives sdDrive, string info)
        {
            // A null drive gives a null cid, which the other overload then replaces.
            ErrorInfo(sdDrive == null ? null : sdDrive.strCid, info);
        }

        //エラー情報を送信
        public static void ErrorInfo(string cid, string info)
        {
            // Failures are only logged and never rethrown, so reporting an error cannot break the
            // caller's own failure path, such as the one in GetCid.
            try
            {
                List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();

                // A null or empty cid is replaced by a fixed string of 32 zeros, so the cid field
                // is never empty.
                if (string.IsNullOrEmpty(cid))
                {
                    cid = "00000000000000000000000000000000";
                }
                // The report is serialized to JSON and posted as the body. The parameter list
                // stays empty, and the server's reply is not read.
                string json = JsonConvert.SerializeObject(new ErrorInfoRequest(info, cid, "0", common.SENDER_TYPE2_7GW_WIN.ToString()));
                common.PostRequest(common.URL_ERROR_INFO, json, list, true, true);
            }
            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
            }
        }
    }
}
