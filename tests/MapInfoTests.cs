/*
 * Tests the map information screen 007 shown after a card is inserted. Some tests run the app in
 * an AppSession; others call the app's classes directly. The UI tests build a card, optionally
 * with MakeCard options for a download limit or another server state folder, and read labels,
 * dialog codes and menu lines from the screen text. The direct tests cover picking the newest map
 * within a delivery limit, decoding the server's KEY fields, parsing map sizes under German
 * culture, and saving and loading UpdateInfo. Several of them set static members of common.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using Xunit;

namespace mapUpdate.Tests
{
    /// <summary>
    /// Issue 4: カードを入れたときの地図情報画面 (frm007) とその規則
    /// </summary>
    public class MapInfoTests
    {
        // ---- 画面から (アプリを起動、スタンドインサーバー) ----

        /// <summary>カードを作ってアプリを起動し、地図情報が出た画面を返す</summary>
        static string CardScreen(AppSession s, string version, params string[] makeCard)
        {
            // Extra options follow the disk name. The screen is returned once lblUpdExists
            // appears, which is when the map information has been filled in.
            s.MakeCard("CARD1", version, "disk4", makeCard);
            s.Start();
            return s.Expect("lblUpdExists:");
        }

        [Fact]
        public void OlderCardShowsTheUpdateTheLimitAndTheLatestMap()
        {
            using (var s = new AppSession())
            {
                // A limit far in the future keeps the update on offer.
                string screen = CardScreen(s, "7GEU240301", "--limit", "2099-06-30");
                // Expected labels end with a newline, so a longer value or a [disabled] suffix
                // would fail the match.
                Assert.Contains("lblMapVersion: 2024Q1\n", screen);
                Assert.Contains("lblUpdExists: Update available\n", screen);
                Assert.Contains("lblMapVersionAft: 2024Q2\n", screen);
                // Only the year on the limit line is checked, not its whole text.
                Assert.Contains("2099", screen.Split('\n').First(l => l.StartsWith("lblUpdLimit:")));
                Assert.Contains("7GEU 2024Q2 (7GEU240601)", screen);
                Assert.Contains("Release date: June 2024", screen);
                // The trailing newline proves the backup menu item carries no [disabled] suffix on
                // a sound card.
                Assert.Contains("menu Restore/Back up\n", screen);
            }
        }

        [Fact]
        public void NewestCardShowsNoUpdate()
        {
            using (var s = new AppSession())
            {
                // A card already at the latest map gets no update and a dash as the target
                // version.
                string screen = CardScreen(s, "7GEU240601");
                Assert.Contains("lblUpdExists: No update\n", screen);
                Assert.Contains("lblMapVersionAft: -\n", screen);
            }
        }

        [Theory]
        [InlineData("size")]
        [InlineData("novlf")]
        public void DamagedCardShowsI007AndDisablesBackup(string damage)
        {
            using (var s = new AppSession())
            {
                string vol = s.MakeCard("CARD1", "7GEU240301");
                // Two kinds of damage: roads.dat made one byte longer, or m7g.vlf removed. Each
                // must bring I007 and a disabled backup item.
                if (damage == "size") File.AppendAllText(Path.Combine(vol, "MAP", "map", "roads.dat"), "x");
                else File.Delete(Path.Combine(vol, "MAP", "m7g.vlf"));
                s.Start();
                s.Do("[I007]", "btn1Click:");
                Assert.Contains("menu Restore/Back up [disabled]", s.Expect("lblUpdExists:"));
            }
        }

        [Fact]
        public void CardUnknownToTheServerGivesE024()
        {
            using (var s = new AppSession())
            {
                // --state points the card at another server state folder, so the server does not
                // know it and E024 appears. After OK, 007 shows no map information.
                s.MakeCard("CARD1", "7GEU240301", "disk4", "--state", Path.Combine(s.Dir, "other"));
                s.Start();
                s.Do("[E024]", "btn1Click:");
                Assert.DoesNotContain("lblUpdExists:", s.Expect(") 007 ==="));
            }
        }

        [Fact]
        public void PassedDownloadLimitRefusesTheUpdateWithW005()
        {
            using (var s = new AppSession())
            {
                // With a limit that has passed, the screen shows no update, and pressing update
                // still brings W005.
                Assert.Contains("lblUpdExists: No update\n", CardScreen(s, "7GEU240301", "--limit", "2024-04-01"));
                s.Send("btnUpdateClick:");
                s.Expect("[W005]");
            }
        }

        [Fact]
        public void ThaiShowsTheReleaseDateInTheBuddhistCalendar()
        {
            // Under the Thai locale the release year is shown in the Buddhist era, the common year
            // plus 543, so 2024 becomes 2567.
            using (var s = new AppSession { Lang = "th_TH.UTF-8" })
            {
                string screen = CardScreen(s, "7GEU240301");
                // Cuts the screen from the release date label to the end of that line, so the year
                // is looked for only there.
                string release = screen.Substring(screen.IndexOf("Release date:"));
                Assert.Contains("2567", release.Substring(0, release.IndexOf('\n')));
            }
        }

        [Fact]
        public void ServerDownWhenCardIsInsertedShowsTheErrorDialogAndKeepsRunning()
        {
            using (var s = new AppSession())
            {
                s.Start();
                s.Expect(") 007 ===");
                // The server is stopped after 007 is up but before the card arrives, so reading
                // the card's map information fails.
                s.StopServer();
                s.MakeCard("CARD1", "7GEU240301");
                // The E999 dialog text names screen 007. After OK and End the app must exit with
                // code 0, showing the failure did not end it.
                Assert.Contains("\"007\"", s.Do("[E999]", "btn1Click:"));
                s.Do(") 007 ===", "btnEndClick:");
                Assert.Equal(0, s.WaitExit());
            }
        }

        /// <summary>先頭の LCF (m7gB.lcf) が通らなければ次の m7g.lcf で認証する (復旧用情報の経路ではない: トークンが出る)</summary>
        [Fact]
        public void AuthTriesTheNextLcfWhenTheFirstIsRefused()
        {
            using (var s = new AppSession())
            {
                string vol = s.MakeCard("CARD1", "7GEU240301");
                // The first LCF is overwritten with 128 bytes of 0x55 so the server refuses it.
                File.WriteAllBytes(Path.Combine(vol, "MAP", "m7gB.lcf"), Enumerable.Repeat((byte)0x55, 128).ToArray());
                s.Start();
                Assert.Contains("lblUpdExists: Update available\n", s.Expect("lblUpdExists:"));
                // The disks file is tab separated with the CID in its second column. A token entry
                // for that CID shows authentication went through the second LCF.
                string cid = File.ReadAllLines(s.Disks)[0].Split('\t')[1];
                Assert.Contains(cid, File.ReadAllText(Path.Combine(s.State, "tokens.txt")));
            }
        }

        // ---- 規則 (アプリのクラスを直接) ----

        static string Map(string version, string date) => "<QUARTER no='" + version.Substring(7, 1) + "'><MAP no='1'><MAP_VERSION>" + version
            + "</MAP_VERSION><MAP_DELIVERY_DATE>" + date + "</MAP_DELIVERY_DATE></MAP></QUARTER>";

        /// <summary>
        /// Limits are yyyymmdd integers, and the requested area's three maps are listed out of
        /// order while the other area has the latest delivery of all. A far limit picks the latest
        /// map of the requested area only. A limit on a delivery day includes that map, the day
        /// before it falls back to the earlier map, and a limit before every delivery yields null.
        /// </summary>
        [Theory]
        [InlineData(20991231, "7GEU240901")]
        [InlineData(20240601, "7GEU240601")]
        [InlineData(20240531, "7GEU240301")]
        [InlineData(20240229, null)]
        public void NodeIsTheNewestMapDeliveredOnOrBeforeTheLimit(int limit, string version)
        {
            var doc = new XmlDocument();
            doc.LoadXml("<RESPONSE><GEN model='7.0OV'><AREA name='7GEU'><CMU range='7GEU' version='7GEU01'><YEAR yyyy='2024'>"
                + Map("7GEU240301", "2024-03-01") + Map("7GEU240901", "2024-09-01") + Map("7GEU240601", "2024-06-01")
                + "</YEAR></CMU></AREA><AREA name='7GNA'><CMU range='7GNA' version='7GNA01'><YEAR yyyy='2024'>"
                + Map("7GNA241201", "2024-12-01") + "</YEAR></CMU></AREA></GEN></RESPONSE>");
            XmlNode node = MapInfoXml.getNewOrLimitDateMapNode7GOV(doc, "7GEU", limit);
            // node?. turns a missing node into a null version, matching the null case.
            Assert.Equal(version, node?.SelectSingleNode("MAP_VERSION").InnerText);
        }

        [Fact]
        public void DecodeKeyReadsTheYearAndNowOfTheServersMapInfo()
        {
            using (var s = new AppSession())
            using (var web = new WebClient())
            {
                // The session's server answers on the loopback address at the session's port.
                string url = "http://127.0.0.1:" + s.Port + "/MapManage/";
                var tool = new XmlDocument();
                tool.LoadXml(web.DownloadString(url + "GetToolVersion"));
                // SUM from GetToolVersion and the dev stage feed common.getKey, whose result is
                // sent as the x-api-key header for GetMapInfo.
                common.sum = tool.DocumentElement.SelectSingleNode("SUM").InnerText;
                common.TMISTAGE = "dev";
                web.Headers["x-api-key"] = common.getKey(true, "eu");
                var info = new XmlDocument();
                info.LoadXml(web.DownloadString(url + "GetMapInfo"));
                // KEY must decode to the current UTC year, and KEY2 to a time within one minute of
                // now in either direction.
                Assert.Equal(DateTime.UtcNow.Year.ToString(), common.DecodeKey(info.DocumentElement.SelectSingleNode("KEY").InnerText));
                DateTimeOffset now = DateTimeOffset.Parse(common.DecodeKey(info.DocumentElement.SelectSingleNode("KEY2").InnerText), CultureInfo.InvariantCulture);
                Assert.InRange((DateTimeOffset.UtcNow - now).TotalMinutes, -1, 1);
            }
        }

        [Theory]
        [InlineData("1.5M", 1572864)]
        [InlineData("2G", 2147483648)]
        [InlineData("0.5k", 512)]
        [InlineData("100", 0)]
        public void ConvertByteReadsMapSizeWhateverTheLanguage(string mapSize, long bytes)
        {
            // German culture writes decimals with a comma, yet "1.5M" must give 1.5 × 1024 × 1024
            // = 1,572,864. "2G" gives 2 × 1024³ = 2,147,483,648, beyond int range, and a size with
            // no unit gives 0. The culture name is set back to en afterwards.
            common.CultureName = "de";
            try { Assert.Equal(bytes, common.ConvertByte(mapSize)); }
            finally { common.CultureName = "en"; }
        }

        [Fact]
        public void UpdateInfoSurvivesSaveAndLoad()
        {
            // UpdateInfo is shared through GetInstance, so values set here stay in that instance
            // after the test.
            UpdateInfo u = UpdateInfo.GetInstance();
            string csv = Path.Combine(Path.GetTempPath(), "updinfo-" + Guid.NewGuid().ToString("N"), "updateInfo.csv");
            u.currentMapVersion = "7GEU240301";
            u.updateMapVersion = "7GEU240601";
            u.updateMapVersionYear = "2024";
            u.updateMapVersionQuarter = "2";
            // The values hold commas, CR LF pairs, a literal backslash n and backslashes, all of
            // which must survive the CSV file.
            u.updateMapInfo = "Latest map version: 7GEU 2024Q2\r\n\r\nRelease date: June 2024, \\n";
            u.execBackUpName = "bk,1";
            u.execBackUpPath = "/Users/a\\b/backup";
            u.skipBkup = true;
            u.saveUpdateData(csv);
            u.Clear();
            // After Clear the current version is set to empty, so the value compared later must
            // come from the file.
            u.currentMapVersion = "";
            // The CSV's folder is never created in the test, so loading succeeds only if saving
            // made it. The folder is deleted before the comparison, and a second load must then
            // report false.
            Assert.True(u.getUpdateData(csv));
            Directory.Delete(Path.GetDirectoryName(csv), true);
            Assert.Equal(new object[] { "7GEU240301", "7GEU240601", "2024", "2", "Latest map version: 7GEU 2024Q2\r\n\r\nRelease date: June 2024, \\n", "bk,1", "/Users/a\\b/backup", true },
                new object[] { u.currentMapVersion, u.updateMapVersion, u.updateMapVersionYear, u.updateMapVersionQuarter, u.updateMapInfo, u.execBackUpName, u.execBackUpPath, u.skipBkup });
            Assert.False(u.getUpdateData(csv));
        }
    }
}
