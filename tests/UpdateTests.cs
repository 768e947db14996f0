/*
 * Runs the map update screen end to end: backup, download, extract, write, verify, cancel and
 * resume, card ejection, server loss and a corrupt archive part. Card contents are compared as
 * Tree snapshots of relative path plus MD5, and the tests also check the checksums in mapInfo.xml,
 * the VLF bytes, bkupInfo.csv and progres.csv. BigMaps is created once for the class through
 * IClassFixture and shared by the tests that pass bigArgs to the server. The last tests call
 * getProgState, binaryCompare and BkupInfos in-process against files written just for them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using mapUpdate.Util;
using Xunit;

namespace mapUpdate.Tests
{
    /// <summary>地図データ: 配布している版 + 新しい版に大きなファイル(書込み・ダウンロードに時間が掛かるように)</summary>
    public sealed class BigMaps : IDisposable
    {
        /// <summary>
        /// Eight hex characters of a new GUID keep the folder name unique between runs.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "mapupd-maps-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public BigMaps()
        {
            string from = Path.Combine(AppSession.Repo, "stubs", "server", "maps");
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // from.Length + 1 strips the source root and its separator, so the copy keeps the
                // same relative layout under Dir.
                string to = Path.Combine(Dir, f.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            // Ten files of 10,000,000 zero bytes add about 100 MB to the new version, so its
            // download and write last long enough to interrupt.
            for (int i = 0; i < 10; i++) File.WriteAllBytes(Path.Combine(Dir, "7GEU240601", "squashfs", "big" + i + ".sqfs"), new byte[10000000]);
        }

        /// <summary>
        /// Runs once, after every test in the class, and removes the whole copied tree.
        /// </summary>
        public void Dispose() => Directory.Delete(Dir, true);
    }

    /// <summary>課題5: 地図更新(frm010) バックアップ・ダウンロード・解凍・書込み・検証・再開</summary>
    public class UpdateTests : IClassFixture<BigMaps>
    {
        /// <summary>
        /// Cards made with Old show lblMapVersion 2024Q1, and cards made with New show 2024Q2.
        /// </summary>
        const string Old = "7GEU240301", New = "7GEU240601";
        readonly string[] bigArgs;          // 大きな地図・小さな分割ファイル(約 25 個)のサーバー
        /// <summary>
        /// bigArgs is only used by the sessions that need a slow transfer; the others use the
        /// server's default maps.
        /// </summary>
        public UpdateTests(BigMaps maps) { bigArgs = new[] { "--maps", maps.Dir, "--part-size", "4000" }; }

        // 007 → I009(バックアップする/しない) → I001 開始
        static void StartUpdate(AppSession s, bool backup)
        {
            // Waiting for the old version label makes sure the card is recognised before
            // btnUpdateClick is sent.
            s.Do("lblMapVersion: 2024Q1", "btnUpdateClick:");
            s.Do("[I009]", backup ? "btnYesClick:" : "btnNoClick:");
            s.Do("[I001]", "btnYesClick:");
        }

        [Fact]
        public void UpdateWithBackupWritesNewMapVlfAndBackupListedAfterRestart()
        {
            using (var s = new AppSession())
            {
                // The CHK card's CID is read from the disks listing, so that CARD1 can be made
                // with the same CID below.
                string chk = s.MakeCard("CHK", New, "disk9"), cid = Cid(s, chk);   // サーバーが新しい版でこのカードに発行する VLF
                s.Eject("disk9");
                string vol = s.MakeCard("CARD1", Old, "disk4", "--cid", cid);
                // Snapshot taken before the update, to compare later with the backup folder.
                string[] before = Tree(vol);
                s.Start();
                StartUpdate(s, true);
                // Each step waits for "lbl<Step>Comp: Complete" and checks its file counter in the
                // same text; for example, "Download:2" requires "lblDownloadFileNum: 2/2".
                foreach (var step in new[] { "Backup:7", "Download:2", "Extract:4", "Update:4", "Verify:4" })
                {
                    string[] p = step.Split(':');
                    Assert.Contains("lbl" + p[0] + "FileNum: " + p[1] + "/" + p[1], s.Expect("lbl" + p[0] + "Comp: Complete"));
                }
                s.Do("[I002]", "btn1Click:");
                string screen = s.Expect("lblMapVersion: 2024Q2");
                Assert.Contains("lblUpdExists: No update", screen);
                // bk[0] is the backup name, which starts with the old version, and bk[3] is its
                // folder, which must match the card as it was before the update.
                string[] bk = Backup(s, screen);
                Assert.StartsWith(Old + "_", bk[0]);
                Assert.Equal(before, Tree(bk[3]));
                var xml = new XmlDocument();
                xml.Load(Path.Combine(s.MonoBundle, "mapInfo.xml"));
                // Picks the CHECK_SUM nodes of the new version's MAP entry. There must be four,
                // and each value must equal the MD5 of that file on the card; the comparison
                // ignores case because Md5 returns uppercase hex.
                var sums = xml.SelectNodes("//MAP[MAP_VERSION='" + New + "']/CHECK_SUM");
                Assert.Equal(4, sums.Count);
                foreach (XmlNode n in sums)
                    Assert.Equal(n["CHECK_SUM_VALUE"].InnerText, Md5(Path.Combine(vol, n["FILE_NAME"].InnerText)), StringComparer.OrdinalIgnoreCase);
                // The VLF on the card must be byte for byte the one written to the CHK card for
                // the same CID.
                Assert.Equal(File.ReadAllBytes(Path.Combine(chk, "MAP", "m7g.vlf")), File.ReadAllBytes(Path.Combine(vol, "MAP", "m7g.vlf")));
                s.Send("btnEndClick:");
                s.WaitExit();
                // After a restart, the backup must still be listed in both menus, so it persists
                // in bkupInfo.csv.
                s.Start();
                Backup(s, s.Expect("lblMapVersion: 2024Q2"));
            }
        }

        [Fact]
        public void UpdateWithoutBackupMakesNoBackup()
        {
            using (var s = new AppSession())
            {
                s.MakeCard("CARD1", Old);
                s.Start();
                StartUpdate(s, false);
                // The progress screen shows no backup row when backup was declined.
                Assert.DoesNotContain("lblBackupComp", s.Expect("lblVerifyComp: Complete"));
                s.Do("[I002]", "btn1Click:");
                Assert.Contains("menu Restore/Restore/No data [disabled]", s.Expect("lblMapVersion: 2024Q2"));
                // No backup folder may be created under the home directory.
                Assert.False(Directory.Exists(Path.Combine(s.Home, "MapUpdateGlobalAdv", "BkupData")));
            }
        }

        [Fact]
        public void NewestMapAsksW001AndAbortChangesNothing()
        {
            using (var s = new AppSession())
            {
                string vol = s.MakeCard("CARD1", New);
                string[] before = Tree(vol);
                s.Start();
                s.Do("lblMapVersion: 2024Q2", "btnUpdateClick:");
                s.Do("[W001]", "btnNoClick:");
                s.Expect(") 007 ===");
                // Declining W001 must leave the card untouched, with no progress file and no
                // backup folder.
                Assert.Equal(before, Tree(vol));
                Assert.False(File.Exists(Path.Combine(s.MonoBundle, "progres.csv")));
                Assert.False(Directory.Exists(Path.Combine(s.Home, "MapUpdateGlobalAdv", "BkupData")));
            }
        }

        [Fact]
        public void SmallTempFolderGivesE004OnUpdateAndMenuBackupAndMenusStayUsable()
        {
            using (var s = new AppSession())
            {
                s.MakeCard("CARD1", Old);
                // A 64 MB tmpfs over the home directory makes the default temporary folder too
                // small, so the space check fails with E004; the mount needs the right to mount
                // and must exit 0.
                Sh("mount -t tmpfs -o size=64m tmpfs '" + s.Home + "'");     // 一時フォルダの既定は $HOME
                try
                {
                    s.Start();
                    s.Do("lblMapVersion: 2024Q1", "btnUpdateClick:");
                    s.Do("[I009]", "btnYesClick:");
                    s.Do("[E004]", "btn1Click:");
                    string screen = s.Expect(") 007 ===");
                    // The newline right after "Back up" means no "[disabled]" suffix, so the menu
                    // stays usable after the error.
                    Assert.Contains("menu Restore/Back up\n", screen);
                    Assert.Contains("menu Language/English [on]", screen);
                    s.Send("menu Restore/Back up");
                    s.Do("[E004]", "btn1Click:");
                    Assert.Contains("menu Restore/Back up\n", s.Expect(") 007 ==="));
                    s.Send("btnEndClick:");
                    s.WaitExit();
                }
                finally { Sh("umount '" + s.Home + "'"); }
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CancelDuringDownloadKeepsDataForResumeOrDeletesIt(bool keep)
        {
            using (var s = new AppSession(true, bigArgs))
            {
                string vol = s.MakeCard("CARD1", Old);
                // The download folder is <home>/<app folder>/MD5(common.st + CID)/<new version>,
                // and part1 is its first split file.
                string temp = Path.Combine(s.Home, "MapUpdateGlobalAdv", common.MD5(common.st + Cid(s, vol)), New), part1 = Path.Combine(temp, New + ".zip.001");
                s.Start();
                StartUpdate(s, false);
                s.Expect("lblDownload: >");
                // Polls at most 300 times every 100 ms, so up to 30 seconds, for the second part
                // to appear.
                for (int i = 0; i < 300 && !File.Exists(Path.Combine(temp, New + ".zip.002")); i++) Thread.Sleep(100);
                s.Send("btnCancelClick:");                                 // 1 つ目の分割ファイルを受け取った後
                s.Do("[W002]", "btnYesClick:");
                s.Do("[W003]", keep ? "btnYesClick:" : "btnNoClick:");
                s.Expect("lblMapVersion: 2024Q1");
                string prog = File.ReadAllText(Path.Combine(s.MonoBundle, "progres.csv"));
                Assert.Equal(keep, Directory.Exists(temp));
                // Keeping the data leaves the state "1-1" for this card in progres.csv, the state
                // that getProgState maps to Download.
                Assert.Equal(keep, prog.Contains(",1-1,"));
                if (!keep) return;
                // Recorded so the resume can be shown not to download this part again.
                DateTime first = File.GetLastWriteTimeUtc(part1);
                s.Send("btnEndClick:");
                s.WaitExit();
                s.Start();
                // At start, I005 offers to resume the kept data.
                s.Do("[I005]", "btnYesClick:");
                s.Do("lblMapVersion: 2024Q1", "btnUpdateClick:");
                s.Do("[I001]", "btnYesClick:");                            // 再開: バックアップ確認なし
                s.Expect("lblUpdate: >");
                Assert.Equal(first, File.GetLastWriteTimeUtc(part1));      // ダウンロード済みの分割ファイルはそのまま
                s.Send("btnCancelClick:");                                 // 書込み中は中止できない
                // W004 rejects the cancel, and the write then runs on to I002.
                s.Do("[W004]", "btn1Click:");
                s.Do("[I002]", "btn1Click:");
                s.Expect("lblMapVersion: 2024Q2");
                // A finished update removes the download folder.
                Assert.False(Directory.Exists(temp));
            }
        }

        [Fact]
        public void MenuBackupBacksUpOnlyAndAddsMenuEntries()
        {
            using (var s = new AppSession())
            {
                string vol = s.MakeCard("CARD1", Old);
                s.Start();
                s.Do("lblMapVersion: 2024Q1", "menu Restore/Back up");
                s.Do("[I011]", "btn1Click:");
                // A backup from the menu runs only the backup step, with no download row.
                Assert.DoesNotContain("lblDownload:", s.Expect("lblBackupComp: Complete"));
                Assert.Equal(Tree(vol), Tree(Backup(s, s.Expect("lblMapVersion: 2024Q1"))[3]));
                // A backup alone leaves no progress file.
                Assert.False(File.Exists(Path.Combine(s.MonoBundle, "progres.csv")));
            }
        }

        [Fact]
        public void CardEjectedWhileWritingGivesE008AndUpdateResumesAtWrite()
        {
            using (var s = new AppSession(true, bigArgs))
            {
                s.MakeCard("CARD1", Old);
                // The disks listing is saved so it can be written back later to make the card
                // present again after Eject.
                string disks = File.ReadAllText(s.Disks);
                s.Start();
                StartUpdate(s, false);
                s.Expect("lblUpdate: >");
                s.Eject("disk4");
                s.Do("[E008]", "btn1Click:");
                s.Expect("Please insert the map SD card.");
                File.WriteAllText(s.Disks, disks);
                // The resume prompt comes after the card has been listed again.
                s.Do("[I007]", "btn1Click:");                              // 更新中に中断したデータ
                s.Do("lblMapVersionAft: 2024Q2", "btnUpdateClick:");
                s.Do("[I001]", "btnYesClick:");
                s.Do("[I002]", "btn1Click:");
                // LastIndexOf starts the search at the resume's I001, not the first one, so only
                // the resumed run is checked for download progress.
                Assert.DoesNotContain("lblDownload: >", s.Output.Substring(s.Output.LastIndexOf("[I001]")));   // 解凍済みデータから書込み
                s.Expect("lblMapVersion: 2024Q2");
            }
        }

        [Fact]
        public void ServerStoppedDuringDownloadAsksToReconnectAndContinues()
        {
            using (var s = new AppSession(true, bigArgs))
            {
                s.MakeCard("CARD1", Old);
                s.Start();
                StartUpdate(s, false);
                s.Expect("lblDownload: >");
                // Stopping the server mid-download leads to the E001 retry dialog on screen 016.
                s.StopServer();
                Assert.Contains(") 016 ===", s.Expect("[E001]"));
                // The server restarts with the same large maps, so "Connect" can continue to I002.
                s.StartServer(bigArgs);
                s.Send("btnYesClick:");
                s.Do("[I002]", "btn1Click:");
                s.Expect("lblMapVersion: 2024Q2");
            }
        }

        [Fact]
        public void PartWithWrongMd5GivesE012AndCardStaysOld()
        {
            using (var s = new AppSession())
            {
                string vol = s.MakeCard("CARD1", Old);
                string[] before = Tree(vol);
                string part = Path.Combine(s.State, "archives", New + ".zip.001");
                byte[] b = File.ReadAllBytes(part);
                // Flipping every bit of the last byte of the server's first archive part makes its
                // MD5 wrong, which gives E012 and leaves the card unchanged.
                b[b.Length - 1] ^= 0xFF;
                File.WriteAllBytes(part, b);
                s.Start();
                StartUpdate(s, false);
                s.Do("[E012]", "btn1Click:");
                s.Expect("lblMapVersion: 2024Q1");
                Assert.Equal(before, Tree(vol));
            }
        }

        // 進捗ファイルの状態 → 再開の種類(バックアップから / ダウンロードから / 書込みから)。他のカードの行は見ない
        [Theory]
        [InlineData("0", common._progState.Backup)]
        [InlineData("1-1", common._progState.Download)]
        [InlineData("2", common._progState.Update)]
        [InlineData("3", common._progState.Update)]
        [InlineData("-", common._progState.NoData)]
        public void ProgressStateChoosesWhereToResume(string state, common._progState expected)
        {
            // st and dir are filled by getProgState through ref.
            string cid = "0353443747454E2010A92A190C018A01", st = "", dir = "";
            // The first line belongs to another card with state "2". Because the "0" row still
            // gets Backup rather than Update, that line must be skipped; only the line whose hash
            // is MD5(common.st + Cid) counts. Lines end in CRLF.
            File.WriteAllText(common.FILE_PATH_PROG_MNG, common.MD5(common.st + "0353443747454E2010000000000000AA") + ",2,/x\r\n" + common.MD5(common.st + cid) + "," + state + ",/tmp\r\n");
            common.Cid = cid;
            try { Assert.Equal(expected, common.getProgState(ref st, ref dir)); }
            finally { File.Delete(common.FILE_PATH_PROG_MNG); }
            // The folder is read for every row, including "-", which gives NoData.
            Assert.Equal("/tmp", dir);
        }

        /// <summary>
        /// Only an exact copy passes: a changed last byte, a shorter file and an extra trailing
        /// zero each give false.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 1, 2, 3 }, true)]
        [InlineData(new byte[] { 1, 2, 4 }, false)]
        [InlineData(new byte[] { 1, 2 }, false)]
        [InlineData(new byte[] { 1, 2, 3, 0 }, false)]
        public void BinaryCompareNeedsSameLengthAndBytes(byte[] copy, bool same)
        {
            string a = Path.GetTempFileName(), b = Path.GetTempFileName();
            File.WriteAllBytes(a, new byte[] { 1, 2, 3 });
            File.WriteAllBytes(b, copy);
            try { Assert.Equal(same, common.binaryCompare(a, b)); }
            finally { File.Delete(a); File.Delete(b); }
        }

        // bkupInfo.csv: 名前,CIDハッシュ,登録日,パス (パスにカンマ可、項目不足の行は読まない、フォルダが無ければ削除済み)
        [Fact]
        public void BackupListSurvivesWriteAndRead()
        {
            // The comma in the folder name checks that a path containing commas is read back
            // whole.
            string dir = Path.Combine(Path.GetTempPath(), "bk,up-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // "broken,line" has too few fields and is dropped, and B points to a missing
                // folder, so it must come back marked as deleted.
                File.WriteAllText(BkupInfos.FILE_PATH, "A,h1,20240101120000," + dir + "\nbroken,line\nB,h2,20240202000000,/no/such\n");
                BkupInfos infos = Reload();
                Assert.Equal(new[] { "A", "B" }, infos.GetAll().Select(i => i.Name));
                Assert.True(infos.Get("B").HasDeleted);
                infos.Add("C", dir, "h3");
                infos.Delete("B");
                // Write and then Reload check that the added C and the removed B survive a round
                // trip through the file.
                infos.Write();
                infos = Reload();
                BkupInfo a = infos.Get("A"), c = infos.Get("C");
                Assert.Equal(new[] { "A", "C" }, infos.GetAll().Select(i => i.Name));
                // "20240101120000" is read as 2024-01-01 12:00:00, and A's folder exists, so
                // HasDeleted is false.
                Assert.Equal(new object[] { dir, "h1", new DateTime(2024, 1, 1, 12, 0, 0), false }, new object[] { a.Path, a.CidHash, a.RegistDate, a.HasDeleted });
                // Add stamps the entry with the current time, so only the date is compared.
                Assert.Equal(new object[] { dir, "h3", DateTime.Today }, new object[] { c.Path, c.CidHash, c.RegistDate.Date });
            }
            finally
            {
                File.Delete(BkupInfos.FILE_PATH);
                // Reload after the delete leaves the singleton holding no entries for later tests.
                Reload();
                Directory.Delete(dir, true);
            }
        }

        static BkupInfos Reload()
        {
            // Setting the private static _instance to null makes getInstance build a new instance,
            // as the checks after each Reload rely on.
            typeof(BkupInfos).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            return BkupInfos.getInstance();
        }

        // 登録されたただ 1 つのバックアップ(名前,CIDハッシュ,登録日,パス)。復元・削除メニューにあること
        static string[] Backup(AppSession s, string screen)
        {
            // Single requires exactly one line in bkupInfo.csv. The BOM is trimmed so the first
            // field matches the menu text, and the fields are name, CID hash, date and path.
            string[] bk = File.ReadAllLines(Path.Combine(s.MonoBundle, "bkupInfo.csv")).Single().TrimStart('\uFEFF').Split(',');
            Assert.Contains("menu Restore/Restore/" + bk[0] + "\n", screen);
            Assert.Contains("menu Restore/Delete backup/" + bk[0] + "\n", screen);
            return bk;
        }

        /// <summary>
        /// The disks listing is tab-separated, with the CID in the second field, and the line for a
        /// card ends with a tab and its volume path.
        /// </summary>
        static string Cid(AppSession s, string vol) => File.ReadAllLines(s.Disks).First(l => l.EndsWith("\t" + vol)).Split('\t')[1];

        // フォルダ配下のファイル一覧 ("相対パス MD5")
        static string[] Tree(string dir) => Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
            .Select(p => p.Substring(dir.Length) + " " + Md5(p)).OrderBy(x => x, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Uppercase hex without dashes, so callers compare it ignoring case.
        /// </summary>
        static string Md5(string path) { using (var md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path))).Replace("-", ""); }

        static void Sh(string cmd)
        {
            // The command is wrapped in double quotes for sh -c, which is why the paths inside it
            // use single quotes; a nonzero exit fails the test.
            var p = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + cmd + "\"") { UseShellExecute = false });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }
    }
}
