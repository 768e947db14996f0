/*
 * Starts the application. Main picks the UI language from the first command-line argument or the
 * system culture, then uses a named mutex so that only one instance runs. It prepares the shared
 * AppInfo, chooses server URLs from the settings, refuses unsupported Windows versions with a
 * dialog, keeps the system awake, and migrates settings from an earlier version. It then asks the
 * server for the latest version and opens either the version-up form or the map-info form. Every
 * exit after the mutex is taken releases it. RdCIDinfoW declares a native entry point in
 * RdCIDinfo.dll.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Globalization;
using System.Runtime.InteropServices;
using mapUpdate.ErrorInfo;

namespace mapUpdate
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // カルチャ変数の宣言
            string[] args = Environment.GetCommandLineArgs();
            // The system UI culture name, such as "ja-JP", is captured before it might be
            // overwritten and is logged in both branches.
            string sysLangName = Thread.CurrentThread.CurrentUICulture.Name;       
            
            // GetCommandLineArgs puts the executable path in args[0], so args[1] is the first real
            // argument, which is used as a language code.
            if (args.Length > 1)
            {
                // 引数の言語コードがdicに定義されている場合はCultureNameに格納
                if (common.dicLangNameCode.ContainsValue(args[1]))
                {
                    // The argument is accepted only if it matches one of the codes stored as
                    // values in common.dicLangNameCode. For example, an argument "xx" that is not
                    // listed falls through to the English code.
                    common.CultureName = args[1];
                }
                else
                {
                    common.CultureName = common.dicLangNameCode["English"];
                }

                // The UI culture is built with CreateSpecificCulture, which turns a neutral code
                // into a specific culture, so formatting and resource lookup both follow the
                // chosen language.
                Thread.CurrentThread.CurrentCulture = new CultureInfo(common.CultureName);
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(common.CultureName);
                common.writeLog(common.ErrorLevel.Level1, "Lang:" + sysLangName + ", code:" + common.CultureName);
            }
            else
            {
                // Starts from "en" and replaces it only when the system language maps to a
                // supported code.
                common.CultureName = "en";
                // 対応していないシステム言語はデフォルトでEnglishとして設定
                string langEngName = Thread.CurrentThread.CurrentUICulture.EnglishName;
                //Majorコード
                string[] cultureCodes = sysLangName.Split('-');
                common.writeLog(common.ErrorLevel.Level1, "Lang:" + sysLangName + ", code:" + common.CultureName);
                common.writeLog(common.ErrorLevel.Level1, "langEngName:" + langEngName);
                if (cultureCodes.Length > 0)
                {
                    // FirstOrDefault on the dictionary returns a default pair with a null Key when
                    // nothing matches, which is why the test below checks Key and not the pair
                    // itself. Example: "ja-JP" gives the major code "ja", which is kept if "ja" is
                    // a listed value.
                    var ret = common.dicLangNameCode.FirstOrDefault(c => c.Value == cultureCodes[0]);
                    if (!string.IsNullOrEmpty(ret.Key))
                    {
                        common.CultureName = ret.Value;
                    }
                    else
                    {
                        // 簡体/繁体はEnglishNameから判定する
                        switch (cultureCodes[0])
                        {
                            // Chinese is split by the culture's English name: a name containing
                            // "Simplified" or "Traditional" selects the matching entry, and any
                            // other name leaves the culture at "en".
                            case "zh":
                                if (langEngName.Contains("Simplified"))
                                {
                                    common.CultureName = common.dicLangNameCode["简体中文"];
                                    common.writeLog(common.ErrorLevel.Level1, "Simplified");
                                    break;
                                }
                                if (langEngName.Contains("Traditional"))
                                {
                                    common.CultureName = common.dicLangNameCode["繁體中文"];
                                    common.writeLog(common.ErrorLevel.Level1, "Traditional");
                                    break;
                                }
                                break;

                            // Both Norwegian codes, "nb" and "nn", map to the single "Norsk"
                            // entry.
                            case "nb":
                            case "nn":
                                // ノルウェー複数言語対応
                                common.CultureName = common.dicLangNameCode["Norsk"];
                                break;
                            default:
                                break;
                        }
                    }
                }
                common.writeLog(common.ErrorLevel.Level1, "Lang:" + sysLangName + ", code:" + common.CultureName);

                Thread.CurrentThread.CurrentCulture = new CultureInfo(common.CultureName);
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(common.CultureName);
            }

            //二重起動防止
            Mutex mt = new Mutex(false, "mapUpdate");
            // WaitOne with a zero timeout returns at once. It returns false when another process
            // already holds the "mapUpdate" mutex, and in that case the program exits without
            // showing a dialog.
            if (!mt.WaitOne(0, false))
            {
                //二重起動していたら終了
                common.writeLog(common.ErrorLevel.Level3, "既に起動済み");
                return;
            }

            // The shared AppInfo instance is refreshed up front; the catch block below fetches the
            // same instance again to build an error report.
            AppInfo ai = AppInfo.GetInstance();
            ai.Update();
            ai.UpdateDriveInfoPre();

            //接続先サーバは設定で切り替える
            // 7Gサーバ
            if (mapUpdate.Properties.Settings.Default.CnSv.Equals("pp"))
            {
                //PP
                common.STAGE = "pp";
                // A CnSv value other than "pp" or "dev" leaves common.URL and common.STAGE at the
                // values they already had.
                common.URL = common.URL_ADDR_7G_PP;
            }
            else if (mapUpdate.Properties.Settings.Default.CnSv.Equals("dev"))
            {
                //開発
                common.STAGE = "dev";
                common.URL = common.URL_ADDR_7G_DEV;
            }

            // VICSサーバ
            if (mapUpdate.Properties.Settings.Default.TcnSv.Equals("pp"))
            {
                //PP
                common.TMISTAGE = "pp";
                // TcnSv works the same way: any other value leaves the defaults set inside common
                // in place.
                common.UpdateTmiUrl(common.URL_ADDR_DEV);
            }
            else if (mapUpdate.Properties.Settings.Default.TcnSv.Equals("dev"))
            {
                //開発
                common.TMISTAGE = "dev";
                common.UpdateTmiUrl(common.URL_ADDR_RAD);
            }

            // Fills entries 1 and 2 of common.strSDState with localized SD-state texts now that
            // the culture has been chosen.
            common.strSDState[1] = Resources.MsgE999SDStatus1;
            common.strSDState[2] = Resources.MsgE999SDStatus2;
            

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            common.writeLog(common.ErrorLevel.Level3, "処理開始");

            //////////////////////////////////////////////////
            // 動作対象OSチェック
            //////////////////////////////////////////////////
            string errMsgCd = "0";
            // errMsgCd stays "0" unless a check below assigns a message code, and "0" means the OS
            // is accepted.
            OperatingSystem osIfno = Environment.OSVersion;
            common.OsVersionMajor = osIfno.Version.Major;
            common.OsVersionMiner = osIfno.Version.Minor;
            common.OsVersionBuild = osIfno.Version.Build;

            // Windows 10未満なら動かさない
            if (osIfno.Platform == PlatformID.Win32NT)
            {
                // On NT platforms, only a major version below 10 is refused. For example, version
                // 6.3 sets E015, while 10.0 passes.
                if (osIfno.Version.Major < 10)
                {
                    errMsgCd = "E015";
                    common.writeLog(common.ErrorLevel.Level3, "Win10より前のOS :Ver" + common.OsVersionMajor.ToString() + "." + common.OsVersionMiner.ToString() + "." + common.OsVersionBuild.ToString());
                }
            }
            else
            {
                // Any platform other than Win32NT is refused with the same E015 message.
                errMsgCd = "E015";
                common.writeLog(common.ErrorLevel.Level3, "Win32NT以外のOS :PlatformID" + osIfno.Platform.ToString());
            }

            if (errMsgCd != "0")
            {
                // OK Back
                dlg1Buttons sd = new dlg1Buttons(messages.getMsg(errMsgCd), "017");

                // The dialog is modal, so the program stays here until the user closes it, and
                // then it releases the mutex and ends.
                sd.ShowDialog();
                sd.Dispose();

                mt.ReleaseMutex();
                common.writeLog(common.ErrorLevel.Level3, "処理終了");
                return;
            }
            ////////////////////////////////////////////////////
            
            // 処理中のスリープ抑止
            win32Api.SetThreadExecutionState(win32Api.ExecutionState.SystemRequired | win32Api.ExecutionState.Continuous);

            // 設定引継ぎ
            common.writeLog(common.ErrorLevel.Level3, "前バージョンから設定の引継(初回のみ)");
            // IsUpgrade is false on the first run after an install that starts with fresh
            // settings. Upgrade copies the previous version's user settings, and saving the flag
            // as true ensures this happens only once.
            if (mapUpdate.Properties.Settings.Default.IsUpgrade == false)
            {
                mapUpdate.Properties.Settings.Default.Upgrade();
                mapUpdate.Properties.Settings.Default.IsUpgrade = true;
                mapUpdate.Properties.Settings.Default.Save();
            }

            // 起動時SD状態:挿入前とする
            common.SDState = common.eSdState.PreInsert;
            common.writeLog(common.ErrorLevel.Level3, "SD状態変更:挿入前");

            // 最新バージョン取得処理
            string latestVer = "";
            // A return value of "0" means the latest version was fetched into latestVer; any other
            // value is treated as a server error code.
            string wkResponse = Api.GetLatestVersion(ref latestVer);
            if(wkResponse != "0")
            {
                // serverErrorProc handles the reply code; after it returns, the program releases
                // the mutex and exits without opening any form.
                common.serverErrorProc(wkResponse, "000", true);
                mt.ReleaseMutex();
                common.writeLog(common.ErrorLevel.Level3, "処理終了");
                return;
            }

            common.writeLog(common.ErrorLevel.Level3, "CurrentVer=" + common.CURRENT_VERSION);
            try
            {
                Form frm;
                // The versions are compared as plain strings, so any difference, in either
                // direction, opens the version-up form.
                if (common.CURRENT_VERSION != latestVer)
                {
                    // 最新バージョンが現在のバージョンと異なる場合
                    frm = new frm001VerUp(common.CURRENT_VERSION, latestVer);
                }
                else
                {
                    frm = new frm007MapInfo();
                }
                common.writeLog(common.ErrorLevel.Level3, "初期画面へ遷移");
                // Application.Run blocks until the chosen form closes, and exceptions that escape
                // the message loop land in the catch below.
                Application.Run(frm);
            }
            catch (Exception e)
            {
                AppInfo ai2 = AppInfo.GetInstance();
                ai2.Update(e.ToString());
                // The exception text is added to AppInfo and sent with common.Cid. The exception
                // is not rethrown, so the mutex is still released below.
                Api.ErrorInfo(common.Cid, ai2.ToString());
            }
    

            mt.ReleaseMutex();
            common.writeLog(common.ErrorLevel.Level3, "処理終了");
        }
    }

    /// <summary>
    /// Declares the native RdCIDinfo function that common code calls through RdCIDinfoW.RdCIDinfo.
    /// </summary>
    public class RdCIDinfoW
    {
        /// <summary>
        /// The function uses the stdcall convention. The caller supplies the byte and UInt32
        /// arrays, which are marshalled as buffers that the native code can fill.
        /// </summary>
        [DllImport("RdCIDinfo.dll", EntryPoint = "RdCIDinfo", CallingConvention = CallingConvention.StdCall)]
        public static extern int RdCIDinfo( UInt32 a,
                                            byte[] cid,
                                            UInt32[] b,
                                            byte[] c,
                                                int d);
    }
}
