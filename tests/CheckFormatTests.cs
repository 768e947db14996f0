/*
 * Drives the app through an AppSession to test the SD check screen 027 and the format screen 030.
 * A card goes from 007 through 027 and 030, then through 010 when the card is rewritten, and back
 * to 007. Each session step names the screen text to wait for and the event to send. Helpers
 * corrupt one map file without changing its size, and snapshot the volume as sorted path and MD5
 * lines so a test can prove a card was left untouched. The last test skips the UI: it swaps the
 * static map info held by common through reflection and calls the private verifyFiles directly,
 * restoring that state in finally.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace mapUpdate.Tests
{
    /// <summary>
    /// SD検証(frm027)とSDフォーマット(frm030): 007 → 027 → 030 (→ 010) の流れと、検証の規則
    /// </summary>
    public class CheckFormatTests
    {
        /// <summary>
        /// Path of the map file that Damage corrupts, relative to the card volume root.
        /// </summary>
        const string Roads = "MAP/map/roads.dat";

        // 地図ファイル 1 つの内容を壊す(サイズは同じ)
        static void Damage(string vol)
        {
            string p = Path.Combine(vol, Roads);
            byte[] b = File.ReadAllBytes(p);
            // XOR with 0xFF flips all eight bits, so the first byte surely differs while the
            // length stays the same. Only a content checksum can notice this change, not a size
            // check. The file must hold at least one byte.
            b[0] ^= 0xFF;
            File.WriteAllBytes(p, b);
        }

        /// <summary>
        /// Only files are listed, each with its MD5, sorted so two snapshots of an unchanged tree
        /// compare equal. Empty folders do not appear.
        /// </summary>
        static string Snapshot(string vol) => string.Join("\n", Directory.GetFiles(vol, "*", SearchOption.AllDirectories).OrderBy(f => f)
            .Select(f => f + " " + mapUpdate.Util.FileUtil.GetFileMD5HashFast(f)));

        // 007 でカードを読み、SD検証を開始する
        static void StartCheck(AppSession s)
        {
            s.Start();
            // Waits for the card's version label on 007, which shows the card was read, then
            // presses the check button. I013 is the confirmation, answered Yes.
            s.Do("lblMapVersion: 2024Q1", "btnChkSDClick:");
            s.Do("[I013]", "btnYesClick:");
        }

        // 破損カードで W007 復旧 → W008 の画面まで
        static string ToW008(AppSession s)
        {
            // Returns the volume so callers can snapshot or lock it while W008 is still waiting
            // for an answer.
            string vol = s.MakeCard("CARD1", "7GEU240301");
            Damage(vol);
            StartCheck(s);
            s.Do("[W007]", "btnYesClick:");
            s.Expect("[W008]");
            return vol;
        }

        [Fact]
        public void SoundCardCheckShowsI014AndReturnsTo007()
        {
            using (var s = new AppSession())
            {
                s.MakeCard("CARD1", "7GEU240301");
                StartCheck(s);
                // A sound card ends in I014. After OK the app must be back on 007 with the same
                // version, and W007 must never have appeared.
                s.Do("[I014]", "btn1Click:");
                Assert.Contains("lblMapVersion: 2024Q1", s.Expect(") 007 ==="));
                Assert.DoesNotContain("[W007]", s.Output);
            }
        }

        [Fact]
        public void DamagedCardIsFormattedAndRewrittenWithoutBackup()
        {
            using (var s = new AppSession())
            {
                string vol = s.MakeCard("CARD1", "7GEU240301");
                Damage(vol);
                // An extra file the map data does not own; its disappearance proves the volume was
                // erased by 030, not only overwritten.
                string junk = Path.Combine(vol, "junk.txt");
                File.WriteAllText(junk, "x");
                StartCheck(s);
                s.Do("[W007]", "btnYesClick:");
                // Yes at W007 and then at W008 leads to the format screen 030, then to the writing
                // screen 010.
                s.Do("[W008]", "btnYesClick:");
                s.Expect(") 030 ===");
                s.Expect(") 010 ===");
                Assert.False(File.Exists(junk), "the volume was not erased");
                s.Do("[I002]", "btn1Click:");
                // After I002 the card is read again. The newer version, an empty Restore menu and
                // no backup progress anywhere in the output show that the rewrite took no backup.
                string screen = s.Do(") 007 ===", "btnChkSDClick:");
                Assert.Contains("lblMapVersion: 2024Q2", screen);
                Assert.Contains("menu Restore/Restore/No data [disabled]", screen);
                Assert.DoesNotContain("prgBackup", s.Output);
                // 書き直したカードは検証で正常
                s.Do("[I013]", "btnYesClick:");
                s.Expect("[I014]");
            }
        }

        [Fact]
        public void AbortAtW007LeavesCardUnchanged()
        {
            using (var s = new AppSession())
            {
                string vol = s.MakeCard("CARD1", "7GEU240301");
                Damage(vol);
                StartCheck(s);
                // Taken before W007 is answered; comparing it after No proves that branch writes
                // nothing to the card.
                string before = Snapshot(vol);
                s.Do("[W007]", "btnNoClick:");
                Assert.Contains("lblMapVersion: 2024Q1", s.Expect(") 007 ==="));
                Assert.Equal(before, Snapshot(vol));
                Assert.DoesNotContain("[W008]", s.Output);
            }
        }

        [Fact]
        public void CancelDuringCheckReturnsTo007()
        {
            using (var s = new AppSession())
            {
                string vol = s.MakeCard("CARD1", "7GEU240301");
                s.Start();
                s.Do("lblMapVersion: 2024Q1", "btnChkSDClick:");
                // 大きな地図ファイル(スパース)で検証を長引かせ、その間に中止する
                var files = Directory.GetFiles(Path.Combine(vol, "MAP", "map")).Concat(Directory.GetFiles(Path.Combine(vol, "MAP", "poi")))
                    .Concat(Directory.GetFiles(Path.Combine(vol, "squashfs"))).ToDictionary(f => f, File.ReadAllBytes);
                // Each file under MAP/map, MAP/poi and squashfs is kept in memory, then stretched
                // to 2L << 30 = 2,147,483,648 bytes. The added length is sparse, so it costs
                // little disk space yet makes the check slow enough to cancel.
                foreach (string f in files.Keys) using (var fs = File.OpenWrite(f)) fs.SetLength(2L << 30);
                s.Do("[I013]", "btnYesClick:");
                // Cancel is pressed while the counter still shows no file done.
                s.Do("lblVerifyFileNum: 0/4", "btnCancel_Click:");
                // The original bytes are written back only after Cancel shows disabled, so later
                // reads see the real content. Neither W007 nor I014 may appear, which proves the
                // check stopped instead of finishing.
                s.Expect("btnCancel: Cancel [disabled]");
                foreach (var kv in files) File.WriteAllBytes(kv.Key, kv.Value);
                Assert.Contains("lblMapVersion: 2024Q1", s.Expect(") 007 ==="));
                Assert.DoesNotContain("[W007]", s.Output);
                Assert.DoesNotContain("[I014]", s.Output);
            }
        }

        /// <summary>
        /// false removes the card. true puts a card with the same label and a different CID at the
        /// same disk, which must be caught by 030 before anything is erased.
        /// </summary>
        [Theory]
        [InlineData(false)]     // カードを抜いた → 027 で E008、カードなしの 007
        [InlineData(true)]      // 同じ場所に別のカード(登録済み、CID違い) → 030 の chkSame で E008、そのカードは消さない
        public void CardChangedBeforeFormatShowsE008(bool otherCard)
        {
            using (var s = new AppSession())
            {
                string vol = ToW008(s);
                if (otherCard)
                {
                    s.MakeCard("CARD1", "7GEU240301", "disk4", "--cid", "0353443747454E2010FFFFFFFF018A01");
                }
                else
                {
                    s.Eject("disk4");
                }
                // Taken after the swap, so the equality below checks the replacement card's files.
                string before = Snapshot(vol);
                // W008 is already on screen from ToW008, so the answer is sent without waiting.
                s.Send("btnYesClick:");
                s.Do("[E008]", "btn1Click:");
                string screen = s.Expect(") 007 ===");
                if (otherCard)
                {
                    // The swapped card reaches 030 yet stays byte for byte the same.
                    Assert.Contains(") 030 ===", s.Output);
                    Assert.Equal(before, Snapshot(vol));
                }
                else
                {
                    Assert.Contains("Please insert the map SD card.", screen);
                }
                // In neither case may the writing screen 010 start.
                Assert.DoesNotContain(") 010 ===", s.Output);
            }
        }

        [Fact]
        public void FormatFailureShowsE025()
        {
            using (var s = new AppSession())
            {
                string vol = ToW008(s);
                // 消去できないボリューム(書込み禁止のカード相当): 全ファイルを変更不可にする
                Assert.True(Chattr("+i", vol), "chattr +i failed (needs CAP_LINUX_IMMUTABLE and a file system with the flag)");
                // The immutable flag on every file makes erasing fail even for root. The finally
                // block clears it so the files can be removed after the test.
                try
                {
                    s.Send("btnYesClick:");
                    s.Expect(") 030 ===");
                    // The failed format shows E025. After OK, 007 still shows the old version and
                    // 010 never starts.
                    s.Do("[E025]", "btn1Click:");
                    Assert.Contains("lblMapVersion: 2024Q1", s.Expect(") 007 ==="));
                    Assert.DoesNotContain(") 010 ===", s.Output);
                }
                finally
                {
                    Chattr("-i", vol);
                }
            }
        }

        static bool Chattr(string flag, string path)
        {
            // Runs chattr recursively on the quoted path without a shell and blocks until it ends.
            // Success is reported only on exit code 0.
            var p = Process.Start(new ProcessStartInfo("chattr", "-R " + flag + " \"" + path + "\"") { UseShellExecute = false });
            p.WaitForExit();
            return p.ExitCode == 0;
        }

        [Theory]
        [InlineData(false)]     // 内容が ALTERNATE_CHECK_SUM_VALUE (大文字) と一致 → 正常
        [InlineData(true)]      // 一覧にあるファイルがカードにない → 破損
        public void CheckCountsAlternateSumAsSoundAndMissingFileAsDamaged(bool listMissing)
        {
            // A fresh temporary folder acts as the card root for verifyFiles.
            string dir = Path.Combine(Path.GetTempPath(), "chk-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "MAP"));
            // The text is 17 characters long, matching the SIZE of 17 in every entry that sum
            // writes.
            File.WriteAllText(Path.Combine(dir, "MAP", "a.dat"), "alternate content");
            // The upper-case MD5 of that content is used only as the alternate value, while the
            // main value is 32 zeros that do not match. A sound result therefore depends on the
            // upper-case alternate value being accepted.
            string alt = mapUpdate.Util.FileUtil.GetFileMD5HashFast(Path.Combine(dir, "MAP", "a.dat")).ToUpperInvariant();
            string sum(string name, string cs, string altCs) => "<CHECK_SUM><FILE_NAME>" + name + "</FILE_NAME><CHECK_SUM_VALUE>" + cs
                + "</CHECK_SUM_VALUE><ALTERNATE_CHECK_SUM_VALUE>" + altCs + "</ALTERNATE_CHECK_SUM_VALUE><SIZE>17</SIZE></CHECK_SUM>";
            // Private static fields of common are reached by reflection. The current mi is saved
            // so finally can put it back.
            FieldInfo miXml = typeof(common).GetField("miXml", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo miField = typeof(common).GetField("mi", BindingFlags.NonPublic | BindingFlags.Static);
            object mi = miField.GetValue(null);
            try
            {
                // Map info with one entry for MAP/a.dat. When listMissing is set, it also lists
                // MAP/b.dat, which is never written to the card.
                common.Mi = "<R><GEN model='7.0OV'><AREA name='EU'><CMU range='1' version='1'><YEAR yyyy='2024'><QUARTER no='1'><MAP no='1'>"
                    + "<MAP_VERSION>7GEU240301</MAP_VERSION>" + sum("MAP/a.dat", new string('0', 32), alt)
                    + (listMissing ? sum("MAP/b.dat", new string('1', 32), "") : "") + "</MAP></QUARTER></YEAR></CMU></AREA></GEN></R>";
                // miXml is cleared right after Mi is replaced, and again in finally.
                miXml.SetValue(null, null);
                common.IsVer2 = false;
                common.IsCorruptedCurrentMap = false;
                // Points the check at the temporary folder as the card drive.
                common.SdDrive_process = new SdCardDrives { firstDriver = dir };
                var frm = new frm027SDCheckController(null, false, "7GEU240301");
                const BindingFlags priv = BindingFlags.NonPublic | BindingFlags.Instance;
                // verifyFiles returns true in both cases. The damage result is read from the
                // private isDurty field, which must be set only when a listed file is missing.
                Assert.True((bool)typeof(frm027SDCheckController).GetMethod("verifyFiles", priv).Invoke(frm, null));
                Assert.Equal(listMissing, (bool)typeof(frm027SDCheckController).GetField("isDurty", priv).GetValue(frm));
            }
            finally
            {
                miField.SetValue(null, mi);
                miXml.SetValue(null, null);
                Directory.Delete(dir, true);
            }
        }
    }
}
