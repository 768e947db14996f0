using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace mapUpdate.Util
{
    /// <summary>
    /// バックアップ情報(1件)
    /// </summary>
    public class BkupInfo
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string CidHash { get; set; }
        public DateTime RegistDate { get; set; }    // 登録日
        public bool HasDeleted { get; set; }        // バックアップフォルダ削除済み(保存しない)
    }

    /// <summary>
    /// バックアップ情報管理 (進捗ファイルと同じフォルダの bkupInfo.csv : 名前,CIDハッシュ,登録日,パス)
    /// </summary>
    public class BkupInfos
    {
        /// <summary>
        /// The CSV sits in the same folder as the progress file. Its path is fixed when the type is
        /// first used.
        /// </summary>
        public static readonly string FILE_PATH = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(common.FILE_PATH_PROG_MNG), "bkupInfo.csv");
        private const string DATE_FORMAT = "yyyyMMddHHmmss";
        private static BkupInfos _instance = null;
        private readonly List<BkupInfo> infos = new List<BkupInfo>();

        /// <summary>
        /// The first call reads the CSV once. Add and Delete only change memory, so nothing reaches
        /// disk until Write is called.
        /// </summary>
        public static BkupInfos getInstance()
        {
            if (_instance == null)
            {
                _instance = new BkupInfos();
                _instance.Read();
            }
            return _instance;
        }

        private void Read()
        {
            try
            {
                if (!File.Exists(FILE_PATH))
                {
                    return;
                }
                foreach (string line in File.ReadAllLines(FILE_PATH, Encoding.UTF8))
                {
                    // The split is limited to 4 fields, so a path that contains commas stays whole
                    // in v[3]. Lines with fewer than 4 fields are skipped.
                    string[] v = line.Split(new[] { ',' }, 4);
                    if (v.Length < 4)
                    {
                        continue;
                    }
                    // If the date does not parse, it is left as DateTime.MinValue.
                    DateTime.TryParseExact(v[2], DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date);
                    // An entry whose folder is gone is kept in memory but dropped on the next
                    // Write.
                    Set(new BkupInfo { Name = v[0], CidHash = v[1], RegistDate = date, Path = v[3], HasDeleted = !Directory.Exists(v[3]) });
                }
            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level1, "バックアップ情報読込エラー:" + e.Message);
            }
        }

        private void Set(BkupInfo info)
        {
            // Name is the key. For a duplicate name the last line read wins, and the replacing
            // entry moves to the end of the list.
            infos.RemoveAll(x => x.Name == info.Name);
            infos.Add(info);
        }

        public List<BkupInfo> GetAll()
        {
            // A new list is returned, but its BkupInfo objects are the stored ones.
            return new List<BkupInfo>(infos);
        }

        public BkupInfo Get(string name)
        {
            return infos.Find(x => x.Name == name);
        }

        /// <summary>
        /// バックアップ登録 (同名は置換え、登録日は現在日時)
        /// </summary>
        public void Add(string name, string path, string cidHash)
        {
            Set(new BkupInfo { Name = name, Path = path, CidHash = cidHash, RegistDate = DateTime.Now });
        }

        public void Delete(string name)
        {
            infos.RemoveAll(x => x.Name == name);
        }

        public void Write()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (BkupInfo i in infos)
                {
                    if (i.HasDeleted)
                    {
                        continue;
                    }
                    sb.Append(i.Name).Append(',').Append(i.CidHash).Append(',')
                      .Append(i.RegistDate.ToString(DATE_FORMAT, CultureInfo.InvariantCulture)).Append(',').Append(i.Path).Append('\n');
                }
                // The whole file is rewritten. Errors are only logged and are not rethrown to the
                // caller.
                File.WriteAllText(FILE_PATH, sb.ToString(), Encoding.UTF8);
                // The count includes deleted entries that were not written.
                common.writeLog(common.ErrorLevel.Level3, "バックアップ情報書込 件数:" + infos.Count);
            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level1, "バックアップ情報書込エラー:" + e.Message);
            }
        }
    }
}
