/*
 * Tests SD card detection in two ways. The first group launches the app through AppSession, makes
 * or ejects cards in its disk table, and checks the screens and error codes shown. The second
 * group calls common.sdInsertCK in this process against a disk table and volumes built in a temp
 * folder, then checks the static values it leaves in common. xUnit makes a new instance for each
 * test, so the constructor and Dispose give every test its own folder, disk table and STUB_DISKS
 * setting. These settings and common's fields are process-wide, so the tests rely on running one
 * at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace mapUpdate.Tests
{
    /// <summary>
    /// Issue 3: SDカード検知 (frm007 と common.sdInsertCK)
    /// </summary>
    public class CardTests : IDisposable
    {
        // ---- 画面から (アプリを起動) ----

        [Fact]
        public void CardInsertedLaterIsRecognisedAndEjectShowsInsertAgain()
        {
            using (var s = new AppSession())
            {
                s.Start();
                // Waits until the screen whose header ends in ") 007 ===" is shown.
                string screen = s.Expect(") 007 ===");
                Assert.Contains("lblSDInsertMsg: Please insert the map SD card.", screen);
                Assert.Contains("btnSDReloadClick:", screen);
                // The card is made only after the insert prompt is up, so the running app must
                // pick it up without a restart.
                s.MakeCard("CARD1", "7GEU240301");
                screen = s.Expect("lblMapVersion:");
                Assert.Contains("lblMapVersion: 2024Q1", screen);
                Assert.DoesNotContain("lblSDInsertMsg", screen);
                // Pulling disk4 must bring the prompt back and drop the shown map version.
                s.Eject("disk4");
                screen = s.Expect("lblSDInsertMsg:");
                Assert.Contains("btnSDReloadClick:", screen);
                Assert.DoesNotContain("lblMapVersion:", screen);
            }
        }

        [Fact]
        public void TwoMapCardsGiveE003AlsoOnUpdate()
        {
            using (var s = new AppSession())
            {
                s.MakeCard("CARD1", "7GEU240301", "disk4");
                s.MakeCard("CARD2", "7GEU240301", "disk5");
                s.Start();
                // E003 appears at start; once it is dismissed, pressing update on screen 007 must
                // show E003 again rather than go on.
                s.Do("[E003]", "btn1Click:");
                s.Do(") 007 ===", "btnUpdateClick:");
                s.Expect("[E003]");
            }
        }

        [Fact]
        public void AuthServerErrorThenUpdateShowsE002()
        {
            using (var s = new AppSession())
            using (var l = new System.Net.HttpListener())
            {
                s.Start();
                s.Expect(") 007 ===");
                // 車両認証が 404 (E023) になるサーバーに替えてからカードを入れる
                s.StopServer();
                l.Prefixes.Add("http://127.0.0.1:" + s.Port + "/");
                l.Start();
                new Thread(() => { try { while (true) { var c = l.GetContext(); c.Response.StatusCode = 404; c.Response.Close(); } } catch { } }) { IsBackground = true }.Start();
                // make-card writes its files directly, so it needs no listening server.
                s.MakeCard("CARD1", "7GEU240301");
                s.Do("[E023]", "btn1Click:");
                s.Do(") 007 ===", "btnUpdateClick:");
                s.Expect("[E002]");
            }
        }

        [Fact]
        public void MapCardWithTwoPartitionsGivesE014()
        {
            using (var s = new AppSession())
            {
                string vol = s.MakeCard("CARD1", "7GEU240301");
                // Reuses the first disk line's disk name, CID and size for a second line with
                // another volume folder, so one card shows two volumes.
                string[] line = File.ReadAllLines(s.Disks)[0].Split('\t');
                Directory.CreateDirectory(vol + "B");
                File.AppendAllText(s.Disks, string.Join("\t", line[0], line[1], line[2], vol + "B") + "\n");
                s.Start();
                s.Expect("[E014]");
            }
        }

        [Fact]
        public void OtherCardsAreNotCountedAndReloadFindsTheMapCard()
        {
            using (var s = new AppSession())
            {
                // The "XXXX" product name and the 40000000000 size are both outside what detection
                // accepts (see the tests below), so neither card counts and E002 is expected.
                s.MakeCard("OTHER", "7GEU240301", "disk6", "--name", "XXXX");
                s.MakeCard("BIG", "7GEU240301", "disk7", "--size", "40000000000");
                s.Start();
                s.Expect("[E002]");
                // メッセージ表示中(検知停止中)に差し替える
                s.Eject("disk6");
                s.Eject("disk7");
                s.MakeCard("CARD1", "7GEU240301");
                Thread.Sleep(3000);
                s.Send("btn1Click:");
                // After the message is dismissed, the insert prompt must come first; only then
                // must reload find CARD1 and show its version.
                s.Do("lblSDInsertMsg:", "btnSDReloadClick:");
                Assert.Contains("lblMapVersion: 2024Q1", s.Expect("lblMapVersion:"));
            }
        }

        // ---- common.sdInsertCK を直接 (一時ディスク表と一時ボリューム) ----
        readonly string dir = Path.Combine(Path.GetTempPath(), "cardtest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        string Disks => Path.Combine(dir, "disks");

        public CardTests()
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Disks, "");
            // Points the app code in this process at this test's disk table; Dispose clears the
            // setting again.
            Environment.SetEnvironmentVariable("STUB_DISKS", Disks);
            string bin = Path.Combine(AppSession.Repo, "stubs", "bin");
            // Puts stubs/bin first on PATH, so programs the app code starts by name are looked up
            // there first; the check keeps later instances from adding it again.
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(bin)) Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            // カードリーダーのライブラリはバンドルと同じくアプリのアセンブリの隣に置く (xunit のシャドウコピー先)
            string so = Path.Combine(Path.GetDirectoryName(typeof(common).Assembly.Location), "libRdCIDinfo.so");
            if (!File.Exists(so)) File.Copy(Path.Combine(AppSession.Repo, "src", "bin", "MapUpdateGlobalAdv.app", "Contents", "MonoBundle", "libRdCIDinfo.so"), so);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("STUB_DISKS", null);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Builds the CID in hex: "03", then the ASCII of "SD" plus the name padded to five
        /// characters, then a fixed tail. For example, "7GN" becomes "7GN  " with two spaces, which
        /// is what Pid is expected to equal.
        /// </summary>
        static string CidOf(string name) => "03" + BitConverter.ToString(Encoding.ASCII.GetBytes("SD" + name.PadRight(5))).Replace("-", "") + "1012345678018A01";

        /// <summary>ボリュームを作りディスク表に入れる。lcf: MAP/ に置く LCF (128 バイト、内容は名前の 4 文字目)</summary>
        string Insert(string name = "7GEN", long size = 15931539456, string lcf = "m7g.lcf")
        {
            // Volume folders are numbered by the disk table's current line count, so each Insert
            // gets a new one; every line it writes uses disk4.
            string vol = Path.Combine(dir, "vol" + File.ReadAllLines(Disks).Length);
            Directory.CreateDirectory(Path.Combine(vol, "MAP", "map"));
            // From these two lines, the tests expect the map version "7GEU240301".
            File.WriteAllText(Path.Combine(vol, "MAP", "map", "baseversion.properties"), "majorVersion=7GEU\nminorVersion=R01_240301\n");
            foreach (string f in lcf.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                File.WriteAllBytes(Path.Combine(vol, "MAP", f), Enumerable.Repeat((byte)f[3], 128).ToArray());
            File.AppendAllText(Disks, "disk4\t" + CidOf(name) + "\t" + size + "\t" + vol + "\n");
            return vol;
        }

        [Fact]
        public void RecognisedCardIsDescribedBySdDriveAndDriveTables()
        {
            string vol = Insert();
            // Adds a 96-byte m7g.vlf so that DriveVlf gets an entry for the volume.
            File.WriteAllBytes(Path.Combine(vol, "MAP", "m7g.vlf"), new byte[96]);
            Assert.Equal("0", common.sdInsertCK());
            Assert.Equal("disk4", common.SdDrive.deviceName);
            Assert.Equal(vol, common.SdDrive.firstDriver);
            Assert.Equal(new[] { vol }, common.SdDrive.driveNames);
            Assert.Equal(CidOf("7GEN"), common.SdDrive.strCid);
            Assert.Equal(common.Cid, common.SdDrive.strCid);
            Assert.Equal("7GEN ", common.Pid);
            Assert.Equal("7GEU240301", common.DriveMapVersion[vol]);
            Assert.Single(common.DriveLcf[vol]);
            Assert.Single(common.DriveVlf[vol]);
        }

        /// <summary>ボリューム名の引用符はシェルに解釈させず diskutil に渡す (検知とフォーマット)</summary>
        [Fact]
        public void CardWithQuotesInItsVolumeNameIsFoundAndFormatted()
        {
            string vol = Insert(), named = Path.Combine(dir, "Map \"EU\"");
            Directory.Move(vol, named);
            // The volume is renamed to a name holding a space and double quotes, and the disk
            // table follows the new path.
            File.WriteAllText(Disks, File.ReadAllText(Disks).Replace(vol, named));
            Assert.Equal("0", common.sdInsertCK());
            Assert.Equal(named, common.SdDrive.firstDriver);
            // Formatting partition disk4s1 must succeed and leave the renamed volume empty.
            Assert.True(common.foramtDrive("disk4s1"));
            Assert.Empty(Directory.GetFileSystemEntries(named));
        }

        [Theory]
        [InlineData("7GEN", "eu")]
        [InlineData("7GN", "us")]
        [InlineData("7GNK", "us")]
        [InlineData("7GO", "eu")]
        [InlineData("7GC", "eu")]
        [InlineData("7GA", "adr")]
        [InlineData("m3e", "eu")]
        [InlineData("m3n", "us")]
        [InlineData("m3a", "adr")]
        [InlineData("7GE", null)]
        [InlineData("m3N", null)]
        [InlineData("8GN", null)]
        public void AreaComesFromTheCidProductName(string name, string area)
        {
            Insert(name);
            // AREA is cleared so that the value checked afterwards comes from this call and not
            // from an earlier row.
            common.AREA = "";
            // Rejected names such as "7GE", "m3N" (upper-case where "m3n" is accepted) and "8GN"
            // give E002.
            Assert.Equal(area == null ? "E002" : "0", common.sdInsertCK());
            if (area == null) return;
            Assert.Equal(area, common.AREA);
            // The auth URL carries the area as "/global-<area>-".
            Assert.Contains("/global-" + area + "-", common.URL_AUTH);
            Assert.Equal(name.PadRight(5), common.Pid);
        }

        [Theory]
        [InlineData(7516192767, "E002")]
        [InlineData(7516192768, "0")]
        [InlineData(37580963840, "0")]
        [InlineData(37580963841, "E002")]
        public void DiskSizeMustBeWithinBounds(long size, string result)
        {
            // The rows sit on each side of both bounds: 7516192767 fails and 7516192768 passes,
            // while 37580963840 passes and 37580963841 fails, so both ends are inclusive.
            Insert(size: size);
            Assert.Equal(result, common.sdInsertCK());
        }

        [Theory]
        [InlineData("m7g.lcf", ".")]
        [InlineData("m7g.lcf m7gB.lcf", "B.")]
        [InlineData("m7g.lcf m7gB.lcf m7gC.lcf", "B.")]
        [InlineData("m7g.lcf m7gC.lcf", ".")]
        [InlineData("m7gB.lcf m7gC.lcf", "BC")]
        [InlineData("m7gB.lcf", "B")]
        [InlineData("m7gC.lcf", "C")]
        [InlineData("", "")]
        public void LcfFilesAreReadInAuthOrder(string files, string order)
        {
            string vol = Insert(lcf: files);
            Assert.Equal("0", common.sdInsertCK());
            common.DriveLcf.TryGetValue(vol, out var list);
            // The expected string spells the first byte of each list entry in order. For example,
            // "m7g.lcf m7gB.lcf m7gC.lcf" expects "B.": m7gB is read first, then m7g, and m7gC is
            // not read. With no files, TryGetValue leaves list null and the expected string is
            // empty.
            Assert.Equal(order, list == null ? "" : new string(list.Select(l => (char)l[0]).ToArray()));
        }

        /// <summary>事前取得と再取得の間にカードの内容が変わる: ファイルを名前付きパイプにして 1 回目と 2 回目で違う内容を渡す
        /// (1 回目が読み終わってから 2 回目を書く。万一 3 回目を読めば空を返し、止まらないようにする)</summary>
        [Theory]
        [InlineData("MAP/m7g.lcf", "E022")]
        [InlineData("MAP/map/baseversion.properties", "E021")]
        public void CardChangedBetweenTheTwoReadsIsRefused(string file, string result)
        {
            string vol = Insert(), fifo = Path.Combine(vol, file);
            string first = Path.Combine(dir, "first"), second = Path.Combine(dir, "second");
            File.Copy(fifo, first);
            // The first read gets the original content. The second gets 128 'x' bytes for the LCF,
            // or the same major version with minorVersion R01_240601.
            File.WriteAllText(second, file.EndsWith(".lcf") ? new string('x', 128) : "majorVersion=7GEU\nminorVersion=R01_240601\n");
            File.Delete(fifo);
            // Once the file is a named pipe, each read of it waits until the script opens the pipe
            // for writing.
            Process.Start("mkfifo", "\"" + fifo + "\"").WaitForExit();
            // The paths go inside single quotes in the script, so the temp folder path must not
            // contain one; ": >" opens and closes the pipe without writing any data.
            File.WriteAllText(Path.Combine(dir, "feed.sh"), string.Format("cat '{0}' > '{2}'; sleep 0.5; cat '{1}' > '{2}'; sleep 5; : > '{2}'\n", first, second, fifo));
            var writer = Process.Start("sh", "\"" + Path.Combine(dir, "feed.sh") + "\"");
            // sdInsertCK reads the file twice; content that differs on the second read must be
            // refused with E022 for the LCF or E021 for the properties.
            string ret = common.sdInsertCK();
            // Kill throws InvalidOperationException when the script has already ended; that case
            // is ignored.
            try { writer.Kill(); } catch (InvalidOperationException) { }
            Assert.Equal(result, ret);
        }
    }
}
