/*
 * Drives the app end to end through an AppSession: start it, send button and menu commands as text
 * lines, wait for screen titles or message codes in its output, then check screen text, exit codes
 * and files. The tests cover the main screen, language choice from LANG or a launch argument,
 * relaunch after a language change, a second instance, an old Darwin release, the version-up and
 * maintenance screens, and retrying with no server. Two tests call the app's code in-process
 * instead: one maps server error codes to screens, the other sends an error report that the server
 * stores.
 */
using System.IO;
using AppKit;
using Xunit;

namespace mapUpdate.Tests
{
    /// <summary>起動、バージョンアップ画面、メンテナンス画面、メイン画面、エラー情報送信</summary>
    public class StartTests
    {
        [Fact]
        public void GeneralStartRelaunchesPrivilegedAndOpensMainScreen()
        {
            // The session sits in a using block, so Dispose runs even when an assertion throws
            // partway through.
            using (var s = new AppSession())
            {
                // Written before start; the last assertion checks that this file is gone after the
                // app ends through btnEndClick.
                File.WriteAllText(Path.Combine(s.MonoBundle, "mapInfo.xml"), "<x/>");
                s.Start();
                // ") 007 ===" is the main screen title, and the returned text carries the label
                // values and menu states checked below.
                string screen = s.Expect(") 007 ===");
                Assert.Contains("lblSDInsertMsg: Please insert the map SD card.", screen);
                // With no folder chosen yet, the temporary folder path shown is the session's home
                // directory.
                Assert.Contains("txtTmpFilePath: " + s.Home, screen);
                Assert.Contains("menu Language/English [on]", screen);
                Assert.Contains("menu Restore/Restore/No data [disabled]", screen);
                Assert.Contains("menu Restore/Delete backup/No data [disabled]", screen);
                s.Send("btnManualClick:");
                s.Expect("open https://support.example/flow2.html");
                s.Send("btnLicenseClick:");
                s.Expect("open https://support.example/download.html");
                // フォルダ参照: 空行はキャンセル、フォルダを選ぶと一時フォルダが変わる
                s.Send("btnFileRefClick:");
                s.Do("choose a folder", "");
                s.Send("btnFileRefClick:");
                s.Do("choose a folder", s.Dir);
                // The trailing newline makes the match exact, so a longer path that merely starts
                // with s.Dir would not pass.
                s.Expect("txtTmpFilePath: " + s.Dir + "\n");
                s.Send("btnEndClick:");
                // Ending through btnEndClick must give exit code 0.
                Assert.Equal(0, s.WaitExit());
                Assert.False(File.Exists(Path.Combine(s.MonoBundle, "mapInfo.xml")));
            }
        }

        /// <summary>
        /// Rows with a null argument take the language from LANG alone. The "th" row shows that the
        /// argument overrides an English LANG. The "xx" row expects English, the same as its LANG.
        /// </summary>
        [Theory]
        [InlineData("de_DE.UTF-8", null, "Deutsch")]
        [InlineData("zh_Hans_CN.UTF-8", null, "简体中文")]
        [InlineData("en_US.UTF-8", "xx", "English")]
        [InlineData("en_US.UTF-8", "th", "ไทย")]
        public void LanguageFromLangOrArgument(string lang, string arg, string menu)
        {
            using (var s = new AppSession())
            {
                s.Lang = lang;
                // The language code goes second, after "Privilege", and the third argument is left
                // empty.
                if (arg == null) s.Start(); else s.Start("Privilege", arg, "");
                Assert.Contains("menu Language/" + menu + " [on]", s.Expect(") 007 ==="));
            }
        }

        [Fact]
        public void LanguageMenuRelaunchesInChosenLanguage()
        {
            using (var s = new AppSession())
            {
                s.Start();
                // After the choice, the main screen appears again with Deutsch ticked.
                s.Do(") 007 ===", "menu Language/Deutsch");
                Assert.Contains("menu Language/Deutsch [on]", s.Expect(") 007 ==="));
                // 再起動できない(ランチャーを実行できない)ときは E017 を出して終わる
                System.Diagnostics.Process.Start("chmod", "-x \"" + Path.Combine(s.Bundle, "Contents", "MacOS", "MapUpdateGlobalAdv") + "\"").WaitForExit();
                s.Send("menu Language/English");
                s.Do("[E017]", "btn1Click:");
                Assert.Equal(0, s.WaitExit());
            }
        }

        [Fact]
        public void SecondInstanceEndsAtOnce()
        {
            using (var s = new AppSession())
            {
                s.Start();
                s.Expect(") 007 ===");
                // Launched while the first instance is still on the main screen.
                var second = s.Launch();
                // It must exit on its own within 30 seconds and never print the main screen title.
                Assert.True(second.WaitForExit(30000));
                Assert.DoesNotContain(") 007 ===", second.StandardOutput.ReadToEnd());
            }
        }

        [Fact]
        public void OldMacOsShowsE015AndEnds()
        {
            using (var s = new AppSession())
            {
                // With this Darwin release, E015 is shown and the app ends without reaching the
                // main screen.
                s.DarwinRelease = "13.0.0";
                s.Start();
                s.Do("[E015]", "btn1Click:");
                Assert.Equal(0, s.WaitExit());
                Assert.DoesNotContain(") 007 ===", s.Output);
            }
        }

        [Fact]
        public void NewerToolVersionShowsVersionUpScreen()
        {
            // true starts the server with the session, and the extra arguments make it report tool
            // version 1.2.0 against the installed 1.0.0.
            using (var s = new AppSession(true, "--tool-version", "1.2.0"))
            {
                s.Start();
                string screen = s.Expect(") 001 ===");
                Assert.Contains("lblOldVersion: 1.0.0", screen);
                Assert.Contains("lblNewVersion: 1.2.0", screen);
                s.Send("btnUrlClick:");
                s.Expect("open https://download-portal.example/download.html");
                s.Send("btnEndClick:");
                Assert.Equal(0, s.WaitExit());
            }
        }

        [Fact]
        public void MaintenanceShowsI006AndEnds()
        {
            // The server is started in maintenance mode, so screen 018 with I006 is shown instead
            // of the main screen.
            using (var s = new AppSession(true, "--maintenance", "true"))
            {
                s.Start();
                Assert.Contains("[I006]", s.Expect(") 018 ==="));
                s.Send("btnLabelClick:");
                s.Expect("open https://maintenance-info.example/");
                s.Send("btnEndClick:");
                Assert.Equal(0, s.WaitExit());
                Assert.DoesNotContain(") 007 ===", s.Output);
            }
        }

        [Fact]
        public void NoServerShowsE001RetryDialog()
        {
            // false leaves the server unstarted, so the first connection fails and the retry
            // dialog 016 appears.
            using (var s = new AppSession(false))
            {
                s.Start();
                string screen = s.Expect("[E001]");
                Assert.Contains(") 016 ===", screen);
                Assert.Contains("btnYes: Connect", screen);
                Assert.Contains("btnNo: Close", screen);
                // サーバーが動いてから「接続」: メイン画面へ進む
                s.StartServer();
                // "Connect" retries the connection and now reaches the main screen.
                s.Send("btnYesClick:");
                Assert.Contains("lblSDInsertMsg: Please insert the map SD card.", s.Expect(") 007 ==="));
            }
        }

        /// <summary>serverErrorProc: エラーコード → 表示する画面とメッセージ</summary>
        [Theory]
        [InlineData("E001", ") 017 ===", "[E001]")]
        [InlineData("E001-002", ") 018 ===", "[I006]")]
        [InlineData("E024", ") 017 ===", "[E024]")]
        [InlineData("X999", ") 017 ===", "[E999]")]
        public void ServerErrorChoosesScreen(string code, string title, string msg)
        {
            // serverErrorProc runs in-process here: its screen text goes to this StringWriter and
            // its input comes from the scripted lines.
            var output = new StringWriter();
            NSApplication.StandInOutput = output;
            // Two button lines are queued so that a dialog and then a screen shown by the call can
            // each be closed.
            NSApplication.StandInInput = new StringReader("btn1Click:\nbtnEndClick:\n");
            common.serverErrorProc(code, "007", true);
            string shown = output.ToString();
            // E001-002 starts with E001 but still gets the maintenance screen 018, and the unknown
            // X999 falls back to E999.
            Assert.Contains(title, shown);
            Assert.Contains(msg, shown);
        }

        [Fact]
        public void ErrorInfoReportIsStoredByServer()
        {
            using (var s = new AppSession())
            {
                string version = "";
                common.TMISTAGE = "dev";
                // Points the API at the session's server port, with the stage set to "dev" just
                // above.
                common.UpdateBravibexUrl("http://127.0.0.1:" + s.Port + "/MapManage/");
                // A result of "0" from GetLatestVersion is checked first; the report is only sent
                // after this call succeeds.
                Assert.Equal("0", Api.GetLatestVersion(ref version));
                mapUpdate.ErrorInfo.AppInfo info = mapUpdate.ErrorInfo.AppInfo.GetInstance();
                info.Update();
                info.SetAddInfo("report-from-test");
                // The card CID and the app info text, including the added marker, go in one
                // report.
                Api.ErrorInfo(new SdCardDrives { strCid = "0353443747454E2010AD4A8F7B018A01" }, info.ToString());
                string[] reports = Directory.GetFiles(Path.Combine(s.State, "reports"));
                // The server must have stored exactly one report file in its state folder, and
                // that file must hold both the marker and the CID.
                Assert.Single(reports);
                string report = File.ReadAllText(reports[0]);
                Assert.Contains("report-from-test", report);
                Assert.Contains("0353443747454E2010AD4A8F7B018A01", report);
            }
        }
    }
}
