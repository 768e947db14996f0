/*
 * Holds one process-wide instance of the current and target map versions, the selected CMU and the
 * backup settings. It persists every public instance field to a UTF-8 file of name,value lines via
 * reflection. saveUpdateData escapes backslashes and line breaks so each field stays on one line,
 * and getUpdateData reverses that escaping and converts each value back to the field's type. As a
 * result, a public field added to the class is saved and restored without further code.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace mapUpdate
{
    /// <summary>
    /// 地図更新情報 (中断・再開用に一時フォルダの updateInfo.csv へ「項目名,値」で保存)
    /// </summary>
    public class UpdateInfo
    {
        public string currentMapVersion = string.Empty;        // SDの地図バージョン
        public string currentMapVersionYear = string.Empty;
        public string currentMapVersionQuarter = string.Empty;
        public string updateMapVersion = string.Empty;         // 更新地図バージョン
        public string updateMapVersionYear = string.Empty;
        public string updateMapVersionQuarter = string.Empty;
        public string updateMapInfo = string.Empty;            // 更新地図情報(表示用)
        public string selectedCmuDisp = string.Empty;          // 対象CMU
        public string execBackUpName = "-";                    // バックアップ名
        public string execBackUpPath = string.Empty;           // バックアップ先
        public bool skipBkup = false;                          // バックアップしない

        /// <summary>
        /// Created once when the type is initialized; every caller of GetInstance shares this
        /// object and its fields.
        /// </summary>
        private static readonly UpdateInfo _instance = new UpdateInfo();

        public static UpdateInfo GetInstance()
        {
            return _instance;
        }

        private UpdateInfo()
        {
        }

        /// <summary>
        /// 更新対象・バックアップ情報をクリア (SDから読んだ現行地図の情報は残す)
        /// </summary>
        public void Clear()
        {
            // The current* fields are kept, and the backup name returns to its '-' default rather
            // than to empty.
            updateMapVersion = updateMapVersionYear = updateMapVersionQuarter = updateMapInfo = selectedCmuDisp = string.Empty;
            execBackUpName = "-";
            execBackUpPath = string.Empty;
            skipBkup = false;
        }

        /// <summary>
        /// 更新情報読込。ファイルが無ければ false
        /// </summary>
        public bool getUpdateData(string csvPath)
        {
            common.writeLog(common.ErrorLevel.Level3, "更新情報読込:" + csvPath);
            if (!File.Exists(csvPath))
            {
                return false;
            }
            foreach (string line in File.ReadAllLines(csvPath, Encoding.UTF8))
            {
                int pos = line.IndexOf(',');
                // Splits at the first comma only, so values may themselves contain commas. Lines
                // with no comma, a leading comma or an unknown field name are skipped, and static
                // fields are never set.
                FieldInfo f = pos > 0 ? typeof(UpdateInfo).GetField(line.Substring(0, pos)) : null;
                if (f != null && !f.IsStatic)
                {
                    // Undoes the escaping: backslash-r and backslash-n become CR and LF, and a
                    // backslash before any other character yields that character, so a doubled
                    // backslash reads back as one.
                    string v = Regex.Replace(line.Substring(pos + 1), @"\\(.)", m => m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value);
                    // ChangeType turns the text back into the field's type, for example the text
                    // True into the bool skipBkup.
                    f.SetValue(this, Convert.ChangeType(v, f.FieldType));
                }
            }
            return true;
        }

        /// <summary>
        /// 更新情報保存 (フォルダが無ければ作成)
        /// </summary>
        public void saveUpdateData(string csvPath)
        {
            common.writeLog(common.ErrorLevel.Level3, "更新情報保存:" + csvPath);
            Directory.CreateDirectory(Path.GetDirectoryName(csvPath));
            StringBuilder sb = new StringBuilder();
            foreach (FieldInfo f in typeof(UpdateInfo).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                // A null string field is written as an empty value.
                string v = Convert.ToString(f.GetValue(this)) ?? string.Empty;
                // Backslashes are escaped first, because escaping them after CR and LF would
                // double the backslashes those replacements add and break the round trip.
                sb.Append(f.Name).Append(',').Append(v.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n")).Append('\n');
            }
            File.WriteAllText(csvPath, sb.ToString(), Encoding.UTF8);
        }
    }
}
