/*
 * Drives the macOS menu bar and the main window. At launch, DidFinishLaunching localizes the
 * menus, ticks the current language and puts either the version-up view or the map info view into
 * the last application window, depending on whether the current version equals the latest one.
 * Other code then calls the public helpers to enable menus and to add or remove restore and
 * delete-backup entries. Most of these helpers marshal onto the main thread and log and swallow
 * any exception. Choosing a language relaunches the executable with privileges and then quits this
 * instance, whether or not the relaunch succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Foundation;
using ObjCRuntime;

namespace mapUpdate {
    /// <summary>
    /// Mutable URL request subclass that exports an Objective-C class selector answering the
    /// per-host certificate question; the shown implementation answers false for every host.
    /// </summary>
    public class NSURLRequestSSL : NSMutableUrlRequest {
        [Export("allowsAnyHTTPSCertificateForHost:")]
        private static Boolean Allow(string host){
            return false;
        } 

        public NSURLRequestSSL(NSUrl url) : base(url) { }
    }
    [Register("AppDelegate")]
    public class AppDelegate : AppKit.NSApplicationDelegate
    {

        /// <summary>
        /// Index of the last application window, captured once in DidFinishLaunching and reused as
        /// the window that hosts the content view; it stays 0 until then.
        /// </summary>
        static int _windowsCount;
        /// <summary>
        /// Assigned only in DidFinishLaunching when the current version equals the latest one; on
        /// the version-up path it stays null.
        /// </summary>
        frm007MapInfoController frm007;
        /// <summary>
        /// Menu action that only writes a Level3 log entry.
        /// </summary>
        [Action("hoverRestore:")]
        void hoverRestore(NSObject sender)
        {
            common.writeLog(common.ErrorLevel.Level3, "hoverRestore");
        }

        //##################################################NSMenuItem#################################################
        [Outlet]
        AppKit.NSMenuItem BkupToolStripMenuItem { get; set; }

        [Outlet]
        AppKit.NSMenuItem DelBackupToolStripMenuItem { get; set; }
        [Outlet]
        AppKit.NSMenuItem menuLanguage { get; set; }

        [Outlet]
        AppKit.NSMenu nsMainMenu { get; set; }

        [Outlet]
        AppKit.NSMenu nsMenuDeleteBackupData { get; set; }

        [Outlet]
        AppKit.NSMenu nsMenuLanguage { get; set; }

        [Outlet]
        AppKit.NSMenu nsMenuRestore { get; set; }

        [Outlet]
        AppKit.NSMenu nsMenuRestoreData { get; set; }
        [Outlet]
        AppKit.NSMenuItem RestoreToolStripMenuItemChild { get; set; }

        /// <summary>
        /// Disposes each menu outlet and clears its reference; the null checks make a second call
        /// do nothing.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (BkupToolStripMenuItem != null) {
                BkupToolStripMenuItem.Dispose();
                BkupToolStripMenuItem = null;
            }

            if (DelBackupToolStripMenuItem != null) {
                DelBackupToolStripMenuItem.Dispose();
                DelBackupToolStripMenuItem = null;
            }

            if (menuLanguage != null) {
                menuLanguage.Dispose();
                menuLanguage = null;
            }

            if (nsMainMenu != null) {
                nsMainMenu.Dispose();
                nsMainMenu = null;
            }

            if (nsMenuDeleteBackupData != null) {
                nsMenuDeleteBackupData.Dispose();
                nsMenuDeleteBackupData = null;
            }

            if (nsMenuLanguage != null) {
                nsMenuLanguage.Dispose();
                nsMenuLanguage = null;
            }

            if (nsMenuRestore != null) {
                nsMenuRestore.Dispose();
                nsMenuRestore = null;
            }

            if (nsMenuRestoreData != null) {
                nsMenuRestoreData.Dispose();
                nsMenuRestoreData = null;
            }
        

            if (RestoreToolStripMenuItemChild != null) {
                RestoreToolStripMenuItemChild.Dispose();
                RestoreToolStripMenuItemChild = null;
            }
        }
        /// <summary>
        /// Read-only view of the window index captured at launch, not a live count of windows.
        /// </summary>
        public static int windowsCount
        {
            get { return _windowsCount; }
        }

        /// <summary>
        /// Exposes the language menu item outlet so other code can read or replace it.
        /// </summary>
        public AppKit.NSMenuItem MGmenuLanguage
        {
            get { return menuLanguage; }
            set { menuLanguage = value; }
        }

        public AppDelegate()
        {
        }

        //菜单切换语言
        [Action("selectLanguage:")]
        public void SelectLanguage(NSObject sender)
        {
            string strMainPath = NSBundle.MainBundle.BundlePath;
            // Builds the path of the app's own executable inside the bundle, so the relaunch runs
            // this same program.
            strMainPath += "/Contents/MacOS/MapUpdateGlobalAdv";
            AppKit.NSMenuItem item = (AppKit.NSMenuItem)sender;
            string strLangName = item.Title;
            // The clicked item's title is the dictionary key; a title with no entry makes the
            // indexer throw KeyNotFoundException before any relaunch is tried.
            string languageCode = common.dicLangNameCode[strLangName];
            // The relaunched process receives "Privilege" and the chosen language code, for
            // example the code mapped from the clicked language name, plus an empty third
            // argument.
            string[] arguments = {"Privilege",languageCode,""};
            var flags = Security.AuthorizationFlags.Defaults;
            using (var authorization = Security.Authorization.Create(flags))
            {
                var error = (Security.AuthorizationStatus)authorization.ExecuteWithPrivileges(strMainPath, flags, arguments);
                // A status of 0 means success; any other status is put into message E017 in place
                // of %1, logged at Level1 and shown in a modal one-button dialog before quitting.
                if(error != 0)
                {
                    string message = messages.getMsg("E017");
                    message = message.Replace("%1", error.ToString());
                    common.writeLog(common.ErrorLevel.Level1, message);
                    var myController = new dlg1ButtonsController(message, "017");
                    AppKit.NSApplication.SharedApplication.RunModalForWindow(myController.Window);
                    myController.Close();
                    myController.Dispose();
                }
                // Runs after both success and failure, so this instance always quits once a
                // language is chosen.
                AppKit.NSApplication.SharedApplication.Terminate(this);
            }
        }

        //菜单进行备份
        [Action("backUpMenuClick:")]
        public void BackUp(NSObject sender)
        {
            //菜单不可见
            MainMenuVisible(false);
            // Menu items 1 and 2 are disabled first so no restore or second backup can start while
            // the backup runs; frm007 must already be set by DidFinishLaunching.
            frm007.BkupToolStripMenuItem_Click(sender);
        }

        //备份菜单是否可见
        public void BackUpMenuVisible(bool enable)
        {
            common.writeLog(common.ErrorLevel.Level3, "BackUpMenuVisible 開始");
            // Menu state is changed on the main thread; the start and end log lines are written by
            // the calling thread.
            InvokeOnMainThread(() => {
                try
                {
                    BkupToolStripMenuItem.Enabled = enable;
                }
                catch (Exception e)
                {
                    common.writeLog(common.ErrorLevel.Level1, "Error in BackUpMenuVisible: " + e.Message);
                }
            });

            common.writeLog(common.ErrorLevel.Level3, "BackUpMenuVisible 終了");
        }

        //菜单有效小项添加
        public void AddResoreData(AppKit.NSMenuItem item)
        {
            common.writeLog(common.ErrorLevel.Level3, "AddResoreData 開始");
            InvokeOnMainThread(() => {
                try
                {
                    // Appends the caller's item to the restore submenu as is; duplicates are not
                    // checked here.
                    nsMenuRestoreData.AddItem(item);
                }
                catch (Exception e)
                {
                    common.writeLog(common.ErrorLevel.Level1, "Error in AddResoreData: " + e.Message);
                }
            });

            common.writeLog(common.ErrorLevel.Level3, "AddResoreData 終了");
        }

        //菜单有效小项添加
        public void AddDeleteBackupData(AppKit.NSMenuItem item)
        {
            common.writeLog(common.ErrorLevel.Level3, "AddDeleteBackupData 開始");
            InvokeOnMainThread(() => {
                try
                {
                    nsMenuDeleteBackupData.AddItem(item);
                }
                catch (Exception e)
                {
                    common.writeLog(common.ErrorLevel.Level1, "Error in AddDeleteBackupData: " + e.Message);
                }
            });

            common.writeLog(common.ErrorLevel.Level3, "AddDeleteBackupData 終了");
        }
        //菜单是否有效
        public void MainMenuVisible(bool enable)
        {
            common.writeLog(common.ErrorLevel.Level3, "MainMenuVisible 開始");
            InvokeOnMainThread(() =>
            {
                try
                {
                    // Indexes are zero-based positions in the main menu, so this toggles the
                    // second and third top-level menus together; a missing position raises an
                    // exception that is only logged.
                    nsMainMenu.ItemAt(1).Enabled = enable;
                    nsMainMenu.ItemAt(2).Enabled = enable;
                }
                catch (Exception e)
                {
                    common.writeLog(common.ErrorLevel.Level1, "Error in MainMenuVisible: " + e.Message);
                }
            });
            common.writeLog(common.ErrorLevel.Level3, "MainMenuVisible 終了");
        }
        //菜单是否有效
        public void MainMenuRestoreVisible(bool enable)
        {
            common.writeLog(common.ErrorLevel.Level3, "MainMenuRestoreVisible 開始");
            InvokeOnMainThread(() =>
            {
                try
                {
                    // Toggles only the third top-level menu, leaving item 1 as it was.
                    nsMainMenu.ItemAt(2).Enabled = enable;
                }
                catch (Exception e)
                {
                    common.writeLog(common.ErrorLevel.Level1, "Error in MainMenuRestoreVisible: " + e.Message);
                }
            });
            common.writeLog(common.ErrorLevel.Level3, "MainMenuRestoreVisible 完了");
        }

        //菜单删除小项
        public void DelResoreData(string itemTitle)
        {
            common.writeLog(common.ErrorLevel.Level3, "DelResoreData:" + itemTitle);
            InvokeOnMainThread(() =>
            {
                try
                {
                    AppKit.NSMenuItem[] items = nsMenuRestoreData.Items;
                    // Only the first item with a matching title is removed; the break keeps the
                    // snapshot indexes valid, since RemoveItemAt shifts the later items.
                    for (int n = 0; n < items.Length; n++)
                    {
                        if (items[n].Title.Equals(itemTitle))
                        {
                            common.writeLog(common.ErrorLevel.Level3, string.Format("DelResoreData RemoveItemAt:{0},{1}", n , items[n].Title));
                            nsMenuRestoreData.RemoveItemAt(n);
                            break;
                        }
                    }
                    common.writeLog(common.ErrorLevel.Level3, "DelResoreData nodata add?:" + itemTitle + "," + Resources.StrLblNoData);
                    // Keeps the submenu from being left empty: removing the last real entry, e.g.
                    // the only backup "A", adds a disabled no-data placeholder. Deleting the
                    // placeholder title itself does not re-add one.
                    if (nsMenuRestoreData.Items.Length == 0 && !itemTitle.Equals(Resources.StrLblNoData))
                    {
                        AppKit.NSMenuItem newItem = new AppKit.NSMenuItem();
                        newItem.Title = Resources.StrLblNoData;
                        newItem.Enabled = false;
                        common.writeLog(common.ErrorLevel.Level3, "DelResoreData nodata add!:" + Resources.StrLblNoData);
                        // The tooltip repeats the title so the placeholder shows the same text on
                        // hover.
                        newItem.ToolTip = newItem.Title;
                        nsMenuRestoreData.AddItem(newItem);
                    }
                }
                catch (Exception e)
                {
                    common.writeLog(common.ErrorLevel.Level1, "Error in MainMenuRestoreVisible: " + e.Message);
                }
            });
            common.writeLog(common.ErrorLevel.Level3, "DelResoreData 終了");
        }

        //菜单删除小项
        public void DelDeleteBackupData(string itemTitle)
        {
            common.writeLog(common.ErrorLevel.Level3, "DelDeleteBackupData 開始");

            InvokeOnMainThread(() =>
            {
                try
                {
                    AppKit.NSMenuItem[] items = nsMenuDeleteBackupData.Items;
                    for (int n = 0; n < items.Length; n++)
                    {
                        // Same first-match removal as DelResoreData, applied to the delete-backup
                        // submenu.
                        if (items[n].Title.Equals(itemTitle))
                        {
                            common.writeLog(common.ErrorLevel.Level3, string.Format("DelDeleteBackupData RemoveItemAt:{0},{1}", n, items[n].Title));
                            nsMenuDeleteBackupData.RemoveItemAt(n);
                            break;
                        }
                    }
                    common.writeLog(common.ErrorLevel.Level3, "DelDeleteBackupData nodata add?:" + itemTitle + "," + Resources.StrLblNoData);
                    // Same empty-menu rule: a disabled no-data placeholder is added unless the
                    // removed title was the placeholder itself.
                    if (nsMenuDeleteBackupData.Items.Length == 0 && !itemTitle.Equals(Resources.StrLblNoData))
                    {
                        AppKit.NSMenuItem newItem = new AppKit.NSMenuItem();
                        newItem.Title = Resources.StrLblNoData;
                        newItem.Enabled = false;
                        common.writeLog(common.ErrorLevel.Level3, "DelDeleteBackupData nodata add!:" + Resources.StrLblNoData);
                        newItem.ToolTip = newItem.Title;
                        nsMenuDeleteBackupData.AddItem(newItem);
                    }
                }
                catch (Exception e)
                {
                    common.writeLog(common.ErrorLevel.Level1, "Error in MainMenuRestoreVisible: " + e.Message);
                }
            });
            common.writeLog(common.ErrorLevel.Level3, "DelDeleteBackupData 終了");
        }
        //ResoreData菜单是否有效
        public void ResoreDataVisible(string cidHash)
        {
            common.writeLog(common.ErrorLevel.Level3, "ResoreDataVisible 開始");
            // Unlike the helpers above, this reads and changes the items on the calling thread.
            AppKit.NSMenuItem[] menus = nsMenuRestoreData.Items;
            Util.BkupInfos infos = Util.BkupInfos.getInstance();
            // Backup entries are looked up by name; ToDictionary throws ArgumentException if two
            // entries share a name.
            Dictionary<string, Util.BkupInfo> dicInfos = infos.GetAll().ToDictionary(x => x.Name, x => x);
            for (int n = 0; n < menus.Length; n++)
            {
                // Every item starts disabled, so the no-data placeholder and any title without a
                // backup entry end up disabled.
                menus[n].Enabled = false;
                if(!dicInfos.ContainsKey(menus[n].Title))
                {
                    continue;
                }
                Util.BkupInfo info = dicInfos[menus[n].Title];

                // With an empty hash nothing is enabled, and this skips the directory check, so
                // HasDeleted is left as it was.
                if (cidHash.Equals(string.Empty))
                {
                    continue;
                }
                else if (Directory.Exists(info.Path))
                {
                    // Plain substring match: for hash "ab12", an existing backup whose path
                    // contains "ab12" is enabled and any other existing backup stays disabled.
                    if (info.Path.Contains(cidHash))
                    {
                        common.writeLog(common.ErrorLevel.Level3, String.Format("items[{0}]{1} is Enable", n, menus[n].Title));
                        menus[n].Enabled = true;
                    }
                    else
                    {
                        continue;
                    }
                }
                else
                {
                    // A backup whose directory no longer exists stays disabled and is flagged on
                    // the shared BkupInfo object.
                    info.HasDeleted = true;
                }
            }

            common.writeLog(common.ErrorLevel.Level3, "ResoreDataVisible 完了");
        }

        //DeleteBackupData菜单是否有效
        public void DeleteBackupDataVisible(string cidHash)
        {
            common.writeLog(common.ErrorLevel.Level3, "DeleteBackupDataVisible 開始");
            AppKit.NSMenuItem[] menus = nsMenuDeleteBackupData.Items;
            Util.BkupInfos infos = Util.BkupInfos.getInstance();
            Dictionary<string, Util.BkupInfo> dicInfos = infos.GetAll().ToDictionary(x => x.Name, x => x);
            for (int n = 0; n < menus.Length; n++)
            {
                menus[n].Enabled = false;
                if (!dicInfos.ContainsKey(menus[n].Title))
                {
                    continue;
                }
                Util.BkupInfo info = dicInfos[menus[n].Title];
                // Unlike restore, any backup whose directory still exists can be deleted, whatever
                // its path contains.
                if (Directory.Exists(info.Path))
                {
                    common.writeLog(common.ErrorLevel.Level3, String.Format("items[{0}]{1} is Enable", n, menus[n].Title));
                    menus[n].Enabled = true;
                }
                else
                {
                    info.HasDeleted = true;
                }
            }

            common.writeLog(common.ErrorLevel.Level3, "DeleteBackupDataVisible 終了");
        }

        public override void WillFinishLaunching(NSNotification notification)
        {
        }

        public override void DidFinishLaunching(NSNotification notification)
        {
            common.writeLog(common.ErrorLevel.Level3, "DidFinishLaunching");
            // When MainClass.chkEnd is set, the app quits before any menu or window is set up.
            if (MainClass.chkEnd)
            {
                AppKit.NSApplication.SharedApplication.Terminate(this);
                common.writeLog(common.ErrorLevel.Level3, "DidFinishLaunching終了");
                return;
            }
            //获取系统的语言并赋初值
            KeyValuePair<string, string> data = common.dicLangNameCode.FirstOrDefault(c => c.Value == common.CultureName);
            string curLang = data.Key;
            AppKit.NSMenu menu = menuLanguage.Submenu;
            AppKit.NSMenuItem[] aryItems = menu.Items;
            foreach (AppKit.NSMenuItem item in aryItems)
            {
                if (item.Title.Equals(curLang))
                {
                    item.State = AppKit.NSCellStateValue.On;
                }
                else
                {
                    item.State = AppKit.NSCellStateValue.Off;
                }
            }
            
            //菜单赋初值
            nsMenuLanguage.Title = Resources.frm007languageToolStripMenuItem + "\x1B";
            nsMenuRestore.Title = Resources.frm007RestoreToolStripMenuItem1;
            RestoreToolStripMenuItemChild.Title = Resources.frm007RestoreToolStripMenuItem1;
            BkupToolStripMenuItem.Title = Resources.frm007BkupToolStripMenuItem;
            DelBackupToolStripMenuItem.Title = Resources.frm007DelBackupToolStripMenuItem;
            // Both submenus start with a single disabled no-data placeholder, the same label the
            // Del methods compare against.
            RestoreToolStripMenuItemChild.Submenu.ItemAt(0).Title = Resources.StrLblNoData;
            RestoreToolStripMenuItemChild.Submenu.ItemAt(0).Enabled = false;
            DelBackupToolStripMenuItem.Submenu.ItemAt(0).Title = Resources.StrLblNoData;
            DelBackupToolStripMenuItem.Submenu.ItemAt(0).Enabled = false;

            // Paired with EndThreadExecutionState in WillTerminate.
            macApi.SetThreadExecutionState();

            common.writeLog(common.ErrorLevel.Level3, "CurrentVer=" + common.CURRENT_VERSION);
            common.writeLog(common.ErrorLevel.Level3, "初期画面へ遷移");
            // Length minus one picks the last window in the Windows array; every later
            // Windows[...] access depends on it.
            _windowsCount = AppKit.NSApplication.SharedApplication.Windows.Length - 1;

            // A version mismatch shows the version-up view and disables the restore menu; only the
            // matching-version path creates frm007.
            if (common.CURRENT_VERSION != MainClass.latestVer)
            {
                MainMenuRestoreVisible(false);

                frm001VerUpController frm001 = new frm001VerUpController(common.CURRENT_VERSION, MainClass.latestVer);
                // Setting the size, maximum and minimum to the view's frame size keeps the window
                // at exactly that size.
                AppKit.NSApplication.SharedApplication.Windows[_windowsCount].SetContentSize(frm001.View.Frame.Size);
                AppKit.NSApplication.SharedApplication.Windows[_windowsCount].ContentMaxSize = frm001.View.Frame.Size;
                AppKit.NSApplication.SharedApplication.Windows[_windowsCount].ContentMinSize = frm001.View.Frame.Size;
                AppKit.NSApplication.SharedApplication.Windows[_windowsCount].ContentView = frm001.View;
            }
            else
            {
                frm007 = new frm007MapInfoController(this);
                AppKit.NSApplication.SharedApplication.Windows[_windowsCount].SetContentSize(frm007.View.Frame.Size);
                AppKit.NSApplication.SharedApplication.Windows[_windowsCount].ContentMaxSize = frm007.View.Frame.Size;
                AppKit.NSApplication.SharedApplication.Windows[_windowsCount].ContentMinSize = frm007.View.Frame.Size;
                AppKit.NSApplication.SharedApplication.Windows[_windowsCount].ContentView = frm007.View;
            }

            common.writeLog(common.ErrorLevel.Level3, "DidFinishLaunching終了");
        }

        public override void WillTerminate(NSNotification notification)
        {
            common.writeLog(common.ErrorLevel.Level3, "アプリ終了");
            // Undoes the launch-time SetThreadExecutionState call.
            macApi.EndThreadExecutionState();
        }



    }
}
