/*
 * Entry point that runs in two stages. In the first, an ordinary launch picks a UI culture, then
 * relaunches its own executable with administrator rights through the Authorization API, passing
 * "Privilege" and the culture name. In the second, the privileged instance sets the owner of the
 * config directory and exits if another copy is already running. It then chooses server URLs from
 * app settings, rejects unsupported OS versions, migrates settings once and fetches the latest
 * version before entering the AppKit run loop. Each path that ends early sets chkEnd before
 * calling NSApplication.Main; isAdmin and latestVer expose the rest of the launch state.
 */
using AppKit;
using mapUpdate.ErrorInfo;
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Foundation;
using ObjCRuntime;
using System.Linq;

namespace mapUpdate
{
    static class MainClass
    {
        // ユーザ名を取得するmacOS関数群
        [DllImport("/System/Library/Frameworks/Foundation.framework/Foundation", EntryPoint = "NSUserName")]
        private static extern IntPtr _NSUserName();
        [DllImport("/System/Library/Frameworks/Foundation.framework/Foundation", EntryPoint = "NSFullUserName")]
        private static extern IntPtr _NSFullUserName();

        /// <summary>
        /// In PrivilegeStart this becomes the owner account name applied to the config directory.
        /// </summary>
        public static NSString NSUserName
        {
            get => Runtime.GetNSObject<NSString>(_NSUserName());
        }

        public static NSString NSFullUserName
        {
            get => Runtime.GetNSObject<NSString>(_NSFullUserName());
        }

        /// <summary>
        /// Set in Main on every launch, from the output of the id command.
        /// </summary>
        static public bool isAdmin = false;
        static private bool _chkEnd = false;
        /// <summary>
        /// Read-only view of _chkEnd, which is set true on each early-ending path: failed
        /// authorization, a second running instance, an unsupported OS and a failed latest-version
        /// lookup.
        /// </summary>
        static public bool chkEnd
        {
            get
            {
                return _chkEnd;
            }
        }
        static private string _latestVer = "";
        /// <summary>
        /// Filled by Api.GetLatestVersion through a ref parameter in PrivilegeStart; it stays empty
        /// in the unprivileged instance.
        /// </summary>
        static public string latestVer
        {
            get { return _latestVer; }
        }
        static void Main(string[] args)
        {
            // NSApplication.Init has to run before NSTask, NSPipe or any AppKit call below.
            NSApplication.Init();

            //特権で起動されているか確認
            string cmd = "/bin/sh";

            // id is run without a user operand, so it reports the identity of this process,
            // privileged or not.
            string arg = string.Format("id ");

            String[] cmdargs = { "-c", arg };

            NSPipe pipeOut = new NSPipe();

            NSTask ntask = new NSTask();

            ntask.LaunchPath = cmd;
            ntask.Arguments = cmdargs;
            ntask.StandardOutput = pipeOut;

            ntask.Launch();

            // The loop polls every 0.1 s and breaks once the counter passes 50, so it waits at
            // most 51 sleeps (about 5.1 s). The output is read whether or not the command has
            // finished.
            int nTimeCnt = 0;
            while (ntask.IsRunning)
            {
                common.writeLog(common.ErrorLevel.Level3, "id コマンド終了待ち");
                NSThread.SleepFor(0.1);
                nTimeCnt++;
                if (nTimeCnt > 50)
                {
                    break;
                }
            }
            // ReadDataToEndOfFile blocks until the write end of the pipe is closed, which normally
            // happens when id exits.
            NSData data = pipeOut.ReadHandle.ReadDataToEndOfFile();

            string strUsername = (new NSString(data, NSStringEncoding.UTF8)).ToString();
            // A plain substring test on the id output for the text "80(admin)". Both branches
            // assign isAdmin, so no earlier value carries over.
            if (strUsername.Contains("80(admin)"))
            {
                common.writeLog(common.ErrorLevel.Level3, "isAdmin");
                isAdmin = true;
            }
            else
            {
                common.writeLog(common.ErrorLevel.Level3, "isNotAdmin");
                isAdmin = false;
            }

            // The task has exited or timed out by now; Terminate and Dispose release it and its
            // pipe before startup continues.
            ntask.Terminate();
            ntask.Dispose();

            pipeOut.Dispose();

            // OSの優先言語を取得
            string strLang = NSLocale.PreferredLanguages[0];

            //引数からCultureNameを取得
            if (args.Length >= 2)
            {
                if (common.dicLangNameCode.ContainsValue(args[1]))
                {
                    common.CultureName = args[1];
                }
                else
                {
                    common.CultureName = common.dicLangNameCode["English"];
                }

                // CurrentCulture gets the name as given, while CurrentUICulture goes through
                // CreateSpecificCulture, which turns a neutral name into a specific culture.
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo(common.CultureName);
                System.Globalization.CultureInfo.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture(common.CultureName);
                common.writeLog(common.ErrorLevel.Level1, "Lang:" + strLang + ", code:" + common.CultureName);
            }
            else
            {

                // "en" stays in place unless the OS language matches below.
                common.CultureName = "en";
                var langEngName = CultureInfo.CurrentUICulture.EnglishName;
                // Example: "zh-Hans-CN" splits into "zh", "Hans" and "CN". Split always returns at
                // least one element, so only the primary subtag is guaranteed to exist.
                string[] cultureCodes = strLang.Split('-');
                if (cultureCodes.Length > 0)
                {
                    // When no value matches, FirstOrDefault returns a default pair whose Key is
                    // null, which the IsNullOrEmpty test catches.
                    var pair = common.dicLangNameCode.FirstOrDefault(c => c.Value == cultureCodes[0]);
                    if (!String.IsNullOrEmpty(pair.Key))
                    {
                        common.CultureName = pair.Value;
                    }
                    else
                    {
                        // These codes need more than the primary subtag. Chinese picks the
                        // Simplified or Traditional entry from the script subtag (Hans or Hant),
                        // and "nb" and "nn" both map to the Norsk entry. Any other unmatched code,
                        // or a zh tag without either script, keeps "en".
                        switch (cultureCodes[0])
                        {
                            case "zh"://中文
                                common.writeLog(common.ErrorLevel.Level1, "zh　langEngName:" + langEngName);
                                common.writeLog(common.ErrorLevel.Level1, "zh　cultureCodes[0]:" + cultureCodes[0] + ", cultureCodes[1]:" + cultureCodes[1]);
                                if (cultureCodes[1].Contains("Hans"))
                                {
                                    common.CultureName = common.dicLangNameCode["简体中文"];
                                }
                                else if (cultureCodes[1].Contains("Hant"))
                                {
                                    common.CultureName = common.dicLangNameCode["繁體中文"];
                                }
                                break;
                            case "nb"://ノルウェー
                            case "nn":
                                common.CultureName = common.dicLangNameCode["Norsk"];
                                break;
                        }
                    }

                }
                common.writeLog(common.ErrorLevel.Level1, "Lang:" + strLang + ", code:" + common.CultureName);
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo(common.CultureName);
                System.Globalization.CultureInfo.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture(common.CultureName);
            }

            // Only the relaunch made by GeneralStart passes "Privilege" as the first argument.
            if ((args.Length >= 1) && (args[0] == "Privilege"))
            {
                PrivilegeStart(args);
            }
            else
            {
                GeneralStart(args);
            }
        }

        /// <summary>
        /// 一般レベルでの起動
        /// </summary>
        /// <param name="arguments"></param>
        static void GeneralStart(string[] arguments)
        {
            common.writeLog(common.ErrorLevel.Level1, "起動");

            common.writeLog(common.ErrorLevel.Level3, "一般レベルでの起動");

            // Builds the path of this app's own executable inside the bundle, so the same program
            // is started again with rights.
            string cmd = NSBundle.MainBundle.BundlePath;

            cmd += "/Contents/MacOS/MapUpdateGlobalAdv";

            // Stage marker, culture name, then an empty third argument; Main reads args[0] and
            // args[1].
            string[] args = { "Privilege", common.CultureName, "" };

            Security.AuthorizationFlags flag = Security.AuthorizationFlags.Defaults;

            using (Security.Authorization authorization = Security.Authorization.Create(flag))
            {
                // Prompts for administrator credentials and starts the privileged copy. On success
                // this method returns without entering the run loop, so this unprivileged process
                // leaves Main and ends.
                Security.AuthorizationStatus status = (Security.AuthorizationStatus)authorization.ExecuteWithPrivileges(cmd, flag, args);

                // Any non-success status, such as a cancelled prompt, shows error E017 modally and
                // then enters the run loop with chkEnd set.
                if (status != Security.AuthorizationStatus.Success)
                {
                    string strMsg = messages.getMsg("E017");
                    common.writeLog(common.ErrorLevel.Level1, strMsg);
                    dlg1ButtonsController vFrmDlg = new dlg1ButtonsController(strMsg, "017");
                    AppKit.NSApplication.SharedApplication.RunModalForWindow(vFrmDlg.Window);
                    vFrmDlg.Close();
                    vFrmDlg.Dispose();
                    _chkEnd = true;
                    AppKit.NSApplication.Main(arguments);
                }
            }
        }

        /// <summary>
        /// 特権コードでの起動
        /// </summary>
        /// <param name="args"></param>
        static void PrivilegeStart(string[] args)
        {
            common.writeLog(common.ErrorLevel.Level3, "特権レベルでの起動");

            // The same owner attribute is applied whether the directory is created here or already
            // exists.
            NSFileAttributes fileAttribute = new NSFileAttributes();
            fileAttribute.OwnerAccountName = MainClass.NSUserName;

            // ディレクトリ作成
            if (!Directory.Exists(common.AppconfigPath))
            {
                // A failed creation is retried once; an exception from the second attempt
                // propagates out of PrivilegeStart.
                try
                {
                    NSFileManager.DefaultManager.CreateDirectory(common.AppconfigPath, true, fileAttribute);
                }
                catch
                {
                    NSFileManager.DefaultManager.CreateDirectory(common.AppconfigPath, true, fileAttribute);
                }
            }
            else
            {
                NSFileManager.DefaultManager.SetAttributes(fileAttribute, common.AppconfigPath);
            }

            Settings settings = new Settings();

            // chkMultpleStart returns false when another process with this bundle identifier is
            // running. This instance then logs and enters the run loop with chkEnd set.
            if (!chkMultpleStart())
            {
                common.writeLog(common.ErrorLevel.Level1, "既に起動済みのため、終了");
                _chkEnd = true;
                AppKit.NSApplication.Main(args);
            }

            common.writeLog(common.ErrorLevel.Level3, "処理開始");

            // エラー情報初期化
            common.writeLog(common.ErrorLevel.Level3, "エラー情報初期化");
            // AppInfo is a shared instance; refreshing it here prepares the error information that
            // is later sent with Api.ErrorInfo.
            AppInfo appInfo = AppInfo.GetInstance();
            appInfo.Update();
            appInfo.UpdateDriveInfoPre();

            // サーバー設定変更
            common.writeLog(common.ErrorLevel.Level1, "接続サーバー設定:" + ConfigurationManager.AppSettings["CnSv"]);
            string svName;
            // A missing or empty "CnSv" becomes an empty string, so only "pp" or "dev" change
            // STAGE and URL; any other value leaves common's defaults.
            svName = System.Configuration.ConfigurationManager.AppSettings["CnSv"];
            if (String.IsNullOrEmpty(svName)) svName = String.Empty;
            if (svName.Equals("pp"))
            {
                common.writeLog(common.ErrorLevel.Level3, "検証サーバー");
                common.STAGE = "pp";
                common.URL = common.URL_ADDR_7G_PP;
            }
            else if (svName.Equals("dev"))
            {
                common.writeLog(common.ErrorLevel.Level3, "開発サーバー");
                common.STAGE = "dev";
                common.URL = common.URL_ADDR_7G_DEV;
            }

            common.writeLog(common.ErrorLevel.Level1, "接続サーバー設定T:" + ConfigurationManager.AppSettings["TcnSv"]);
            string svNameT;
            // "TcnSv" is independent of "CnSv": it sets TMISTAGE and replaces the second base URL
            // through common's update method.
            svNameT = System.Configuration.ConfigurationManager.AppSettings["TcnSv"];
            if (String.IsNullOrEmpty(svNameT)) svNameT = String.Empty;
            if (svNameT.Equals("pp"))
            {
                common.writeLog(common.ErrorLevel.Level3, "T検証サーバー");
                common.TMISTAGE = "pp";
                common.UpdateBravibexUrl(common.URL_ADDR_DEV);
            }
            else if (svNameT.Equals("dev"))
            {
                common.writeLog(common.ErrorLevel.Level3, "T開発サーバー");
                common.TMISTAGE = "dev";
                common.UpdateBravibexUrl(common.URL_ADDR_RAD);
            }

            // 接続先サーバーURL設定
            string svUrl = ConfigurationManager.AppSettings["SvUrl"];
            // Applied after both stage choices, so a configured SvUrl overrides them. URL gets it
            // as is, and the second base URL gets it with "/MapManage/" appended.
            if (!String.IsNullOrEmpty(svUrl))
            {
                common.writeLog(common.ErrorLevel.Level1, "接続サーバーURL:" + svUrl);
                common.URL = svUrl;
                common.UpdateBravibexUrl(svUrl + "/MapManage/");
            }

            // These texts fill the %2 slot of E999 messages, looked up by the current SD state.
            common.strSDState[(int)common.eSdState.PreWrite] = Resources.MsgE999SDStatus1;
            common.strSDState[(int)common.eSdState.Writing] = Resources.MsgE999SDStatus2;

            // "0" means no error; any other value is a message code for messages.getMsg.
            string retStr = "0";

            // OSバージョンチェック

            OperatingSystem osv = Environment.OSVersion;
            common.writeLog(common.ErrorLevel.Level3, String.Format("os:{0}.{1}.{2}",osv.Version.Major, osv.Version.Minor, osv.Version.Build));

            common.OsVersionMajor = osv.Version.Major;
            common.OsVersionMiner = osv.Version.Minor;
            // Only the Unix platform ID passes, and then only with a major version of 14 or
            // higher. Anything else sets E015.
            if (osv.Platform == PlatformID.Unix)
            {
                if (osv.Version.Major < 14)
                {
                        retStr = "E015";
                        common.writeLog(common.ErrorLevel.Level3, "Mac OS X 10.12より前のOS");
                }
            }
            else
            {
                retStr = "E015";
                common.writeLog(common.ErrorLevel.Level3, "Mac OS X以外のOS");
            }

            // Shows the E015 message in a modal dialog titled with ID "015", then enters the run
            // loop with chkEnd set.
            if (retStr != "0")
            {
                String errMsg = messages.getMsg(retStr);
                dlg1ButtonsController vFrmDlg = new dlg1ButtonsController(errMsg, "015");
                AppKit.NSApplication.SharedApplication.RunModalForWindow(vFrmDlg.Window);
                vFrmDlg.Close();
                vFrmDlg.Dispose();
                common.writeLog(common.ErrorLevel.Level3, "処理終了");
                _chkEnd = true;
                AppKit.NSApplication.Main(args);
            }

            // 前バージョンから設定の引継(初回のみ)
            common.writeLog(common.ErrorLevel.Level3, "前バージョンから設定の引継(初回のみ)");
            // Upgrade runs only while IsUpgrade is false; setting the flag and saving keeps later
            // launches from repeating it.
            if (!settings.IsUpgrade)
            {
                settings.Upgrade();
                settings.IsUpgrade = true;
                settings.Save();
            }
            //SD状態：挿入前の状態から監視を始める
            common.SDState = common.eSdState.PreInsert;
            common.writeLog(common.ErrorLevel.Level3, "SD状態変更:挿入前");

            //最新バージョン取得
            string result = Api.GetLatestVersion(ref _latestVer);
            if (result != "0")
            {
                common.serverErrorProc(result, "000", true);
                common.writeLog(common.ErrorLevel.Level3, "処理終了");
                _chkEnd = true;
            }
            // Reached on both outcomes; chkEnd tells the rest of the app whether the version
            // lookup failed.
            AppKit.NSApplication.Main(args);
        }

        /// <summary>
        /// 多重起動チェック
        /// </summary>
        /// <returns></returns>
        static private bool chkMultpleStart()
        {
            // The process counts as a duplicate only when another running app has the same bundle
            // identifier and a different process ID; this process's own entry is skipped by the
            // PID test.
            string actverId = NSBundle.MainBundle.BundleIdentifier;
            int actverPId = NSProcessInfo.ProcessInfo.ProcessIdentifier;
            common.writeLog(common.ErrorLevel.Level3, "MY APP ID : [" + actverId + "] PID[" + actverPId.ToString() + "]");
            int intCount = 0;
            AppKit.NSRunningApplication[] naApp = NSWorkspace.SharedWorkspace.RunningApplications;
            foreach (AppKit.NSRunningApplication naAppInfo in naApp)
            {
                //　起動中アプリのbundle-identifierを取得（もし特定のアプリがあったら)

                common.writeLog(common.ErrorLevel.Level3, "RUNNING APP ID : [" + naAppInfo.BundleIdentifier + "] PID[" + naAppInfo.ProcessIdentifier.ToString() + "]");

                if (actverId.Equals(naAppInfo.BundleIdentifier))
                {
                    if (actverPId != naAppInfo.ProcessIdentifier)
                    {
                        intCount++;
                        // Returns false on the first matching process; true is returned only when
                        // none match.
                        if (intCount > 0)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }
    }
}
