/*
 * Keeps per-card progress in the text file common.FILE_PATH_PROG_MNG, read and written as UTF-8,
 * one line per card in the form "hash,state,saveDir". The hash is common.MD5 of common.st
 * concatenated with the CID, so the raw CID is never written. UpdateState calls deleteState and
 * then appends, which keeps at most one line per CID. getState reads the state and directory back
 * for a CID and leaves its ref arguments untouched when there is no file or no matching line.
 * Every method logs and rethrows failures rather than returning false.
 */
using System;
using System.Windows.Forms;
using System.Text;
using System.IO;

namespace mapUpdate
{
    internal static class progFile
    {
        /// <summary>
        /// Stage values that callers store as the second field through UpdateState and compare
        /// against what getState returns.
        /// </summary>
        public static readonly string STATE_BKUP = "0";
        public static readonly string STATE_NO = "-";
        public static readonly string STATE_DL = "1-1";
        public static readonly string STATE_UPDATE = "2";
        public static readonly string STATE_VERIFY = "3";

        /// <summary>
        /// 進捗情報取得
        /// </summary>
        /// <remarks>進捗情報から、該当CIDの進捗状況を取得する</remarks>
        /// <param name="pCid"></param>
        /// <param name="pState"></param>
        /// <param name="pSaveDir"></param>
        /// <returns>結果</returns>
        public static bool getState(string pCid ,ref string pState, ref string pSaveDir)
        {

            common.writeLog(common.ErrorLevel.Level3, "進捗情報取得");

            try
            {
                //進捗管理ファイルがなかったら何もせず終了
                if (!File.Exists(common.FILE_PATH_PROG_MNG))
                {
                    common.writeLog(common.ErrorLevel.Level3, "進捗ファイルなし");
                    // A missing file counts as success. The ref arguments keep whatever values the
                    // caller passed in, so callers must pre-set their defaults.
                    return true;
                }

                using (StreamReader sr = new StreamReader(common.FILE_PATH_PROG_MNG, Encoding.UTF8))
                {
                    while (sr.Peek() > -1)
                    {
                        // An empty line splits into a single empty field, which cannot match the
                        // hash, so it is skipped.
                        string[] lines = sr.ReadLine().Split(',');

                        //進捗管理ファイルから該当しているcidの進捗取得
                        if (lines[0] == common.MD5(common.st + pCid))
                        {
                            // A matching line needs at least three fields, or the indexing throws
                            // and is logged and rethrown. A save directory that contains a comma
                            // is cut at that comma, because only the third field is read.
                            pState = lines[1];
                            pSaveDir = lines[2];
                            // The first matching line wins; any later lines for the same hash are
                            // ignored.
                            break;
                        }
                    }
                    sr.Close();
                }
                return true;

            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                // A bare throw rethrows while keeping the original stack trace, so callers see the
                // real I/O or parsing error.
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "進捗情報取得 END");
            }
        }

        public static bool deleteState(string pCid)
        {
            common.writeLog(common.ErrorLevel.Level3, "該当CIDの進捗情報削除");

            try
            {
                if (!File.Exists(common.FILE_PATH_PROG_MNG))
                {
                    common.writeLog(common.ErrorLevel.Level3, "進捗ファイルなし");
                    return true;
                }

                // Collects every line to keep, each ending in "\r\n", and holds the whole
                // rewritten file in memory.
                string strWrite = "";
                using (StreamReader sr = new StreamReader(common.FILE_PATH_PROG_MNG, Encoding.UTF8))
                {
                    while (sr.Peek() > -1)
                    {
                        string str = sr.ReadLine();
                        // Keeps non-empty lines whose hash field differs from this CID's hash;
                        // empty lines are dropped from the rewritten file. A non-empty line
                        // without a comma makes IndexOf return -1, and Substring then throws.
                        if(str != "" && str.Substring(0, str.IndexOf(",")) != common.MD5(common.st + pCid))
                        {
                            strWrite += str + "\r\n";
                        }
                        
                    }
                }
                // The writer opens only after the reader's using block has closed the same file.
                // Append is false, so the file is replaced by the kept lines; if no lines remain,
                // the file is left empty rather than deleted.
                using (StreamWriter sw = new StreamWriter(common.FILE_PATH_PROG_MNG, false, Encoding.UTF8))
                {
                    sw.Write( strWrite );
                }
                return true;

            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "該当CIDの進捗情報削除 END");
            }
        }

        /// <summary>
        /// 進捗更新
        /// </summary>
        /// <remarks>進捗管理ファイルの、該当CIDの進捗状況を更新する</remarks>
        /// <param name="pCid"></param>
        /// <param name="pProgress"></param>
        /// <param name="pTempPath"></param>
        /// <returns>結果</returns>
        public static bool UpdateState(string pCid, string pProgress, string pTempPath)
        {
            common.writeLog(common.ErrorLevel.Level3, "進捗ファイル書き込み 進捗[" + pProgress + "]");

            try
            {
                // 該当CIDの進捗情報を一度削除してから追記する
                progFile.deleteState(pCid);

                // Append mode creates the file if it does not exist. Because deleteState has just
                // removed this CID's line, the new line becomes its only entry.
                using (StreamWriter sw = new StreamWriter(common.FILE_PATH_PROG_MNG, true, Encoding.UTF8))
                {
                    // Example: state "2" with path C:\tmp gives a line of the form
                    // "<hash>,2,C:\tmp".
                    sw.WriteLine(common.MD5(common.st + pCid) + "," + pProgress + "," + pTempPath);
                    sw.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "進捗ファイル書き込み END");
            }
        }
    }
}
