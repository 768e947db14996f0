/*
 * Tests restoring a backup onto the card on screen 014 and deleting backups from the Restore menu,
 * through an AppSession and through direct calls. AddBackup copies a card's files into a folder
 * named by the MD5 of common.st plus the card's CID and appends a row to bkupInfo.csv. Cid reads
 * that CID from the session's disks file, and Tree lists a folder with an MD5 per file so whole
 * trees can be compared. The UI tests cover Yes and No at I012 and I010, enabled menu items, a
 * write-protected card, an undeletable file and a card pulled out mid-restore.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using mapUpdate.Util;
using Xunit;

namespace mapUpdate.Tests
{
    /// <summary>
    /// 課題6: バックアップの復元(frm014)とバックアップの削除(復元メニュー)
    /// </summary>
    public class RestoreTests
    {
        /// <summary>
        /// Backup name used by most tests; it appears unchanged in the Restore and Delete backup
        /// menu paths.
        /// </summary>
        const string Bk = "7GEU240301_20240101000000";

        [Fact]
        public void RestoreWritesTheBackupBackAndCancelChangesNothing()
        {
            using (var s = new AppSession())
            {
                string vol = s.MakeCard("CARD1", "7GEU240301");
                // The backup is taken from the older card. The same card is then remade at the
                // newer version before the restore.
                string bk = AddBackup(s, Cid(s, vol), Bk, vol);
                Directory.CreateDirectory(Path.Combine(bk, "MAP", "empty"));            // 空フォルダも戻る
                s.MakeCard("CARD1", "7GEU240601");                                      // 同じカードを新しい版に
                File.WriteAllText(Path.Combine(vol, "MAP", "map", "extra.dat"), "x");   // バックアップに無い地図ファイルは消える
                File.WriteAllText(Path.Combine(vol, "MAP", "m7g.par"), "par");          // カード固有ファイルは残る
                // The card state before any restore, compared in the No case.
                string[] before = Tree(vol);
                // The card-specific file's entry, with its MD5, is kept to build the expected tree
                // after the restore.
                string par = before.Single(x => x.StartsWith("/MAP/m7g.par "));
                s.Start();
                s.Expect("lblMapVersion: 2024Q2");
                s.Send("menu Restore/Restore/" + Bk);
                // No at I012 must leave the menu item enabled and the card tree unchanged.
                s.Do("[I012]", "btnNoClick:");
                Assert.Contains("menu Restore/Restore/" + Bk + "\n", s.Expect(") 007 ==="));
                Assert.Equal(before, Tree(vol));

                s.Send("menu Restore/Restore/" + Bk);
                s.Do("[I012]", "btnYesClick:");
                // After Yes, the finish screen names the backup, and 007 then reads the older
                // version.
                Assert.Contains("lblRestorationName: " + Bk, s.Expect("lblRestorationComp: Complete"));
                s.Expect("lblMapVersion: 2024Q1");
                // Expected result: the backup's tree, including its empty folder, plus m7g.par
                // with unchanged content and the telenav_resources folder that stays on the card.
                // extra.dat must be gone.
                Assert.Equal(Tree(bk).Concat(new[] { par, "/telenav_resources/" }).OrderBy(x => x, StringComparer.Ordinal), Tree(vol));
            }
        }

        [Fact]
        public void RestoreMenuEnablesOnlyThisCardsExistingBackups()
        {
            using (var s = new AppSession())
            {
                string vol = s.MakeCard("CARD1", "7GEU240301");
                // A CID different from this card's, used to register a backup that belongs to
                // another card.
                string other = "0353443747454E20100000000001AA01";
                AddBackup(s, Cid(s, vol), Bk, vol);
                AddBackup(s, other, "7GEU240301_20240202000000", vol);                             // 他のカードのバックアップ
                // Registered in bkupInfo.csv, but its folder is deleted at once.
                Directory.Delete(AddBackup(s, Cid(s, vol), "7GEU240301_20240303000000", vol), true); // フォルダが消えたバックアップ
                s.Start();
                string screen = s.Expect("lblMapVersion: 2024Q1");
                // Restore is enabled only for this card's backup with an existing folder. Delete
                // backup stays enabled for the other card's backup and is disabled only where the
                // folder is gone.
                Assert.Contains("menu Restore/Restore/" + Bk + "\n", screen);
                Assert.Contains("menu Restore/Restore/7GEU240301_20240202000000 [disabled]", screen);
                Assert.Contains("menu Restore/Restore/7GEU240301_20240303000000 [disabled]", screen);
                Assert.Contains("menu Restore/Delete backup/" + Bk + "\n", screen);
                Assert.Contains("menu Restore/Delete backup/7GEU240301_20240202000000\n", screen);
                Assert.Contains("menu Restore/Delete backup/7GEU240301_20240303000000 [disabled]", screen);
            }
        }

        [Fact]
        public void DeleteBackupRemovesItsFolderAndMenuItemsCancelKeepsIt()
        {
            using (var s = new AppSession())
            {
                string vol = s.MakeCard("CARD1", "7GEU240301");
                string bk = AddBackup(s, Cid(s, vol), Bk, vol);
                s.Start();
                s.Expect("lblMapVersion: 2024Q1");
                s.Send("menu Restore/Delete backup/" + Bk);
                // No at I010 keeps both the menu item and the folder.
                s.Do("[I010]", "btnNoClick:");
                Assert.Contains("menu Restore/Delete backup/" + Bk + "\n", s.Expect(") 007 ==="));
                Assert.True(Directory.Exists(bk));

                s.Send("menu Restore/Delete backup/" + Bk);
                // Yes removes the folder, its row in bkupInfo.csv and both menu entries, leaving
                // No data in each menu.
                s.Do("[I010]", "btnYesClick:");
                string screen = s.Expect(") 007 ===");
                Assert.Contains("menu Restore/Restore/No data [disabled]", screen);
                Assert.Contains("menu Restore/Delete backup/No data [disabled]", screen);
                Assert.DoesNotContain(Bk, screen);
                Assert.False(Directory.Exists(bk));
                Assert.DoesNotContain(Bk, File.ReadAllText(Path.Combine(s.MonoBundle, "bkupInfo.csv")));
            }
        }

        [Fact]
        public void RestoreToWriteProtectedCardShowsE007()
        {
            using (var s = new AppSession())
            {
                string vol = s.MakeCard("CARD1", "7GEU240301");
                AddBackup(s, Cid(s, vol), Bk, vol);
                // ボリュームをリンクにしておき、復元の直前に root でも書込めないフォルダ(/proc)へ差し替える
                Directory.Move(vol, vol + ".real");
                Sh("ln -s '" + vol + ".real' '" + vol + "'");
                s.Start();
                s.Expect("lblMapVersion: 2024Q1");
                s.Send("menu Restore/Restore/" + Bk);
                s.Expect("[I012]");
                // While I012 waits, a new link replaces the volume link in one step. mv -T treats
                // the target as a file, so the link itself is replaced instead of the new link
                // being moved into the folder. Writing the restore then fails and E007 appears.
                Sh("ln -s /proc '" + vol + ".ro' && mv -T '" + vol + ".ro' '" + vol + "'");
                s.Send("btnYesClick:");
                s.Expect("[E007]");
            }
        }

        [Fact]
        public void RestoreOverUndeletableCardFileShowsE007()
        {
            using (var s = new AppSession())
            {
                string vol = s.MakeCard("CARD1", "7GEU240301");
                AddBackup(s, Cid(s, vol), Bk, vol);
                s.MakeCard("CARD1", "7GEU240601");
                string roads = Path.Combine(vol, "MAP", "map", "roads.dat");
                Sh("chattr +i '" + roads + "'");                                          // root でも消せないファイル
                // The flag is cleared in finally so the file can be removed after the test.
                try
                {
                    s.Start();
                    s.Expect("lblMapVersion: 2024Q2");
                    s.Send("menu Restore/Restore/" + Bk);
                    s.Do("[I012]", "btnYesClick:");
                    s.Do("[I007]", "btn1Click:");                                             // 007 に戻ると途中まで戻したカードは壊れている
                    // E007 follows the I007 dialog.
                    s.Expect("[E007]");
                }
                finally
                {
                    Sh("chattr -i '" + roads + "'");
                }
            }
        }

        [Fact]
        public void CardEjectedDuringRestoreShowsE008()
        {
            using (var s = new AppSession())
            {
                string vol = s.MakeCard("CARD1", "7GEU240301");
                string bk = AddBackup(s, Cid(s, vol), Bk, vol);
                Directory.CreateDirectory(Path.Combine(bk, "MAP", "big"));   // 復元に時間が掛かるように
                // Three files of 30,000,000 bytes, about 90 MB in total, keep screen 014 busy long
                // enough to eject the card.
                for (int i = 0; i < 3; i++) File.WriteAllBytes(Path.Combine(bk, "MAP", "big", i + ".dat"), new byte[30000000]);
                s.Start();
                s.Expect("lblMapVersion: 2024Q1");
                s.Send("menu Restore/Restore/" + Bk);
                s.Do("[I012]", "btnYesClick:");
                s.Expect(") 014 ===");
                // The card is ejected once 014 is showing. E008 follows, and after OK 007 asks for
                // a card.
                s.Eject("disk4");
                s.Do("[E008]", "btn1Click:");
                s.Expect("lblSDInsertMsg: Please insert the map SD card.");
            }
        }

        [Fact]
        public void DeleteStepClearsBackedUpFoldersButKeepsCardSpecificFiles()
        {
            string root = Path.Combine(Path.GetTempPath(), "rst-" + Guid.NewGuid().ToString("N"));
            string bk = Path.Combine(root, "bk"), card = Path.Combine(root, "card");
            try
            {
                // The backup holds a root file plus the MAP, squashfs and telenav_resources
                // folders. The card also has card-specific MAP files, a poi folder and a user
                // folder absent from the backup.
                Touch(bk, "LCINFO.KWI", "MAP/map/roads.dat", "squashfs/a.sqfs", "telenav_resources/r.dat");
                Touch(card, "LCINFO.KWI", "MAP/m7g.lcf", "MAP/M7G.VLF", "MAP/m7g.par", "MAP/m7g.ver", "MAP/map/baseversion.properties",
                      "MAP/map/roads.dat", "MAP/poi/poi.db", "squashfs/a.sqfs", "telenav_resources/r.dat", "user/u.dat");
                // The delete step works on common.SdDrive, set to the card folder here and reset
                // to null in finally.
                common.SdDrive = new SdCardDrives { firstDriver = card };
                var frm = new frm014MapRestorationController(null, bk, "x");
                var delete = typeof(frm014MapRestorationController).GetMethod("deleteSDData7G", BindingFlags.NonPublic | BindingFlags.Instance);
                // deleteSDData7G must return true.
                Assert.True((bool)delete.Invoke(frm, null));
                // 地図フォルダ(バックアップにある最上位フォルダ)のみ対象。カード固有ファイルとナビリソース、ルートのファイルは残す。空になったフォルダは消す
                var kept = new[] { "/LCINFO.KWI", "/MAP/", "/MAP/M7G.VLF", "/MAP/m7g.lcf", "/MAP/m7g.par", "/MAP/m7g.ver", "/MAP/map/",
                    "/MAP/map/baseversion.properties", "/telenav_resources/", "/telenav_resources/r.dat", "/user/", "/user/u.dat" };
                // The MD5 part of each Tree entry is dropped, leaving only paths, and folders end
                // in a slash. squashfs and MAP/poi vanish once emptied, while user, absent from
                // the backup, stays whole.
                Assert.Equal(kept.OrderBy(x => x, StringComparer.Ordinal), Tree(card).Select(x => x.Split(' ')[0]));
            }
            finally
            {
                common.SdDrive = null;
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void FileListingSkipsFoldersAndHiddenEntriesAndEmptyFoldersAreRemoved()
        {
            string root = Path.Combine(Path.GetTempPath(), "rst-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Two normal files, plus a hidden file and a file inside a hidden folder.
                Touch(root, "a.dat", "sub/b.dat", ".hidden", ".Spotlight-V100/s.db");
                Directory.CreateDirectory(Path.Combine(root, "empty", "deeper"));
                int count = 0;
                // Each entry joins its fields with FileUtil.Delimiter, the first field being the
                // full path. The default listing returns only the two visible files, and count
                // ends at 2.
                var list = FileUtil.GetAllFilesInfo(root, ref count, FileUtil.ListCountMax);
                Assert.Equal(new[] { Path.Combine(root, "a.dat"), Path.Combine(root, "sub", "b.dat") }, list.Select(x => x.Split(FileUtil.Delimiter)[0]).OrderBy(x => x));
                // Every entry's second field is "1"; Touch writes one-character files.
                Assert.All(list, x => Assert.Equal("1", x.Split(FileUtil.Delimiter)[1]));
                Assert.Equal(2, count);
                // With the extra true argument the listing returns four entries.
                Assert.Equal(4, FileUtil.GetAllFilesInfo(root, ref count, FileUtil.ListCountMax, true).Count);

                // DeleteEmptyFolder removes the empty chain empty/deeper and keeps folders that
                // still hold files.
                FileUtil.DeleteEmptyFolder(root);
                Assert.False(Directory.Exists(Path.Combine(root, "empty")));
                Assert.True(File.Exists(Path.Combine(root, "sub", "b.dat")));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        // frm010 と同じ置き場所(一時フォルダ/MapUpdateGlobalAdv/BkupData/CIDハッシュ/名前)にコピーし、bkupInfo.csv に登録する
        static string AddBackup(AppSession s, string cid, string name, string from)
        {
            // The folder name is the MD5 of common.st followed by the CID, so backups of one card
            // share a parent folder.
            string hash = common.MD5(common.st + cid);
            string path = Path.Combine(s.Home, "MapUpdateGlobalAdv", "BkupData", hash, name);
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // Strips the volume path and its separator to keep each file's relative path. Only
                // files are copied, so empty folders are not.
                string to = Path.Combine(path, f.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            // Row fields: backup name, CID hash, timestamp, folder path.
            File.AppendAllText(Path.Combine(s.MonoBundle, "bkupInfo.csv"), string.Join(",", name, hash, "20240101000000", path) + "\n");
            return path;
        }

        /// <summary>
        /// Each line of the disks file is tab separated, ends with the volume path and has the CID
        /// in its second column.
        /// </summary>
        static string Cid(AppSession s, string vol) => File.ReadAllLines(s.Disks).First(l => l.EndsWith("\t" + vol)).Split('\t')[1];

        static void Touch(string root, params string[] files)
        {
            foreach (string f in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, f)));
                // Each file holds the single character 1.
                File.WriteAllText(Path.Combine(root, f), "1");
            }
        }

        // フォルダ配下の一覧 ("/相対パス/" またはファイルは "/相対パス MD5")
        static string[] Tree(string dir) => Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories)
            .Select(p => p.Substring(dir.Length) + (Directory.Exists(p) ? "/" : " " + Md5(p))).OrderBy(x => x, StringComparer.Ordinal).ToArray();

        static string Md5(string path)
        {
            // BitConverter gives upper-case hex bytes joined by hyphens. The format differs from
            // FileUtil's hash, but Tree compares only its own output.
            using (var md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path)));
        }

        static void Sh(string cmd)
        {
            // Runs the command through /bin/sh -c with inner double quotes escaped and waits for
            // it. Any non-zero exit fails the test, so a failed setup stops the test at once.
            var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/bin/sh", "-c \"" + cmd.Replace("\"", "\\\"") + "\"") { UseShellExecute = false });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }
    }
}
