/*
 * Provides file helpers for the map updater. It lists files recursively as tab-separated path,
 * size and local write-time records, skipping hidden entries unless asked, and removes empty
 * folder trees bottom-up. It also creates the navigation resource folder on the card being
 * processed, computes lowercase hex MD5 of files or byte arrays, and converts hex text back to
 * bytes. Callers split the listing records on Delimiter and read field 0 as the path and field 1
 * as the byte length.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace mapUpdate.Util
{
    /// <summary>
    /// ファイル操作ユーティリティ
    /// </summary>
    public static class FileUtil
    {
        /// <summary>ファイル一覧の取得上限(処理用は無制限)</summary>
        public const int ListCountMax = int.MaxValue;

        /// <summary>ファイル情報の区切り文字 (パス＜TAB＞サイズ＜TAB＞更新日時)</summary>
        public const char Delimiter = '\t';

        private const string NAVI_RESOURCE_DIR = "telenav_resources";

        /// <summary>
        /// フォルダ配下の全ファイル情報取得。count に件数を加算し、max 件で打ち切る。
        /// includeHidden=false の場合、不可視・システム属性のファイル/フォルダ(.Spotlight-V100 等)は除く。
        /// </summary>
        public static List<string> GetAllFilesInfo(string dir, ref int count, int max, bool includeHidden = false)
        {
            // count is passed by reference through the whole recursion, so a caller can accumulate
            // a total across several roots, and max applies to that running total.
            List<string> list = new List<string>();
            addFilesInfo(dir, ref count, max, includeHidden, list);
            return list;
        }

        private static void addFilesInfo(string dir, ref int count, int max, bool includeHidden, List<string> list)
        {
            // Files of a folder are listed before its subfolders are descended, giving a
            // depth-first order.
            foreach (string f in Directory.GetFiles(dir))
            {
                // Once the limit is reached, this folder stops listing and skips its subfolders;
                // other branches still recurse but add nothing.
                if (count >= max)
                {
                    return;
                }
                FileInfo fi = new FileInfo(f);
                if (!includeHidden && isHidden(fi))
                {
                    continue;
                }
                // Produces one record per file in the form path, TAB, byte length, TAB, local
                // last-write time formatted with the invariant culture.
                list.Add(f + Delimiter + fi.Length + Delimiter + fi.LastWriteTime.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture));
                count++;
            }
            foreach (string d in Directory.GetDirectories(dir))
            {
                // A hidden or system folder is skipped together with everything inside it.
                if (includeHidden || !isHidden(new DirectoryInfo(d)))
                {
                    addFilesInfo(d, ref count, max, includeHidden, list);
                }
            }
        }

        private static bool isHidden(FileSystemInfo fi)
        {
            // A name starting with a dot counts as hidden even when no attribute is set.
            return fi.Name.StartsWith(".", StringComparison.Ordinal) || (fi.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0;
        }

        /// <summary>
        /// 空フォルダ削除 (配下の空フォルダと、空になった dir 自身)
        /// </summary>
        public static void DeleteEmptyFolder(string dir)
        {
            if (!Directory.Exists(dir))
            {
                return;
            }
            // Children are processed first so that a parent emptied by their removal is itself
            // deleted in the same call.
            foreach (string d in Directory.GetDirectories(dir))
            {
                DeleteEmptyFolder(d);
            }
            // Any remaining file, hidden ones included, keeps the folder. A failed delete is only
            // logged and never thrown to the caller.
            if (Directory.GetFileSystemEntries(dir).Length == 0)
            {
                try
                {
                    Directory.Delete(dir);
                }
                catch (Exception e)
                {
                    common.writeLog(common.ErrorLevel.Level3, "空フォルダ削除失敗:" + dir + " " + e.Message);
                }
            }
        }

        /// <summary>
        /// SDカード(処理中のカード)にナビのリソースフォルダを作成
        /// </summary>
        public static void MakeNaviResourceDir()
        {
            try
            {
                // The folder goes under the root of the card currently being processed. Any
                // failure is logged at Level1 and swallowed.
                string path = Path.Combine(common.SdDrive_process.firstDriver, NAVI_RESOURCE_DIR);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                    common.writeLog(common.ErrorLevel.Level3, "ナビリソースフォルダ作成:" + path);
                }
            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level1, "ナビリソースフォルダ作成エラー:" + e.Message);
            }
        }

        /// <summary>
        /// ファイルのMD5 (小文字16進)。エラー時は null
        /// </summary>
        public static string GetFileMD5HashFast(string path)
        {
            try
            {
                // Streams the file through a 1 MiB buffer while allowing other readers. Any
                // exception, such as a missing file, yields null instead of a hash.
                using (MD5 md5 = MD5.Create())
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
                {
                    return toHex(md5.ComputeHash(fs));
                }
            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level1, "MD5取得エラー:" + path + " " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// バイト列のMD5 (小文字16進)
        /// </summary>
        public static string GetFileMD5HashFast(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return toHex(md5.ComputeHash(data));
            }
        }

        private static string toHex(byte[] bytes)
        {
            // Produces two lowercase hex digits per byte, e.g. 0x0A gives "0a", so a 16-byte MD5
            // becomes 32 characters.
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 16進文字列 → バイト列
        /// </summary>
        public static byte[] GetBytesFromHexString(string hex)
        {
            // Reads pairs of hex digits, so "0aff" gives {0x0A, 0xFF}. An odd trailing digit is
            // dropped by the integer division, and a non-hex pair makes Convert.ToByte throw.
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
    }
}
