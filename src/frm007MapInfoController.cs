/*
 * Drives the map information screen for one removable card. show() runs sdCK(), which watches
 * mount and unmount notifications and classifies the card as Non, Single or Multiple. For a single
 * card, getDispInfo() reads the card, then getDispInfo7G() gets car data from the server by
 * authentication or by a restore request, parses the download deadline, and hands over to
 * getDispInfo7G2(). That method confirms the card VLF, finds the current and update versions in
 * common.MiXml, checks the card files and fills the labels. The buttons then check the deadline
 * and free space, handle interrupted work and backups, and replace the window content with the
 * next screen.
 */
using System;
using Foundation;
using AppKit;
using System.IO;
using System.Xml;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using mapUpdate.Util;
using mapUpdate.ErrorInfo;
using System.Globalization;
using System.Threading;
using System.Collections;

namespace mapUpdate
{
	[Register ("frm007MapInfoController")]
	public partial class frm007MapInfoController : NSViewController
	{
      #region 変数
         /// <summary>
         /// Set once in AwakeFromNib from the loaded view's frame and exposed read-only through
         /// viewSize; nothing else in this class writes it, so it does not follow later resizes.
         /// </summary>
         private CoreGraphics.CGSize _viewSize;
         public CoreGraphics.CGSize viewSize { get { return _viewSize; } }
         /// <summary>
         /// Workspace notification center, fetched in show() before sdCK() is first called; sdCK()
         /// removes and re-adds its mount and unmount observers on every run, so it must not be
         /// null when a check runs.
         /// </summary>
         private NSNotificationCenter notification;	// 監視用
         private const string TEMP_KEY = "temp";	// 退避用
         public string currentCmuVersion;            // 現在のCMUバージョン
         /// <summary>
         /// Treated as "now" by isUpdateAvailLimit7GOV, which sets it from the decoded KEY2 value
         /// of the catalog XML rather than from the system clock.
         /// </summary>
         private DateTimeOffset nowDateTime;
         /// <summary>
         /// Parsed in getDispInfo7G from the server's download term. If parsing fails it keeps its
         /// previous value, which is the default DateTimeOffset before the first successful parse.
         /// </summary>
         private DateTimeOffset downloadLimitDateTime;
         /// <summary>
         /// Packs the three string parts into a yyyymmdd integer, e.g. "2030", "07", "09" gives
         /// 2030*10000 + 7*100 + 9 = 20300709. The parts stay empty until getDispInfo7G splits the
         /// download term, and int.Parse throws FormatException on an empty string, so this must
         /// only be called after that split.
         /// </summary>
         public int getDlLimitDate()
         {
            int tmp = int.Parse(downloadLimitYear) * 10000 + int.Parse(downloadLimitMonth) * 100 + int.Parse(downloadLimitDate);
            return tmp;
         }
         //downloadLimitDateTime確認用
         public DateTimeOffset getDlLimitDate2()
         {
            // Returns the parsed deadline with its offset, alongside the integer form from
            // getDlLimitDate.
            return downloadLimitDateTime;
         }
         
         /// <summary>
         /// Set only by RegisterChangeNotify around its own sdCK call, so a second notification
         /// that arrives while that check runs is dropped instead of starting a nested check.
         /// </summary>
         private bool isSDChecked = false;
         /// <summary>
         /// Stays true until ViewDidAppear runs show() once. While it is true, sdCK returns at
         /// once. Each switch to another screen sets it back to true, which stops
         /// notification-driven checks and makes show() run again if this view reappears.
         /// </summary>
         private Boolean firstView = true;
         public AppDelegate parentAppDelegate;
         private static Dictionary<string, mapUpdate.Util.BkupInfo> dicBknameInfo = new Dictionary<string, mapUpdate.Util.BkupInfo>();
         private NSViewController ctlPrev = null;
         /// <summary>
         /// Lets confProgStateOV do its full resume handling (adopting the saved folder, the resume
         /// dialog and possible deletion) only on the first call for this controller. Later calls
         /// only reload update data for the Update state.
         /// </summary>
         private Boolean isFirstCall = true;
         public List<String> lstCmuVersion = new List<String>();
         /// <summary>
         /// Cleared by resumeConfirm and backupConf while their dialogs and file or server work
         /// run. sdCK does nothing while it is false.
         /// </summary>
         private Boolean IsDeviceCheckAvail = true;
         private string firstRegistYear = "";
         private string updateLimitYear = "";
         private string updateLimitMonth = "";
         private string updateLimitDate = "";
         private string currentAllMapVersionYear = "";
         private string updateMapVersionNo = "";
         /// <summary>
         /// Year, month and day strings cut from the server download term in getDispInfo7G.
         /// showMapInfo treats an empty year as "no deadline known" and leaves the limit label
         /// blank.
         /// </summary>
         private string downloadLimitYear = "";
         private string downloadLimitMonth = "";
         private string downloadLimitDate = "";
         /// <summary>
         /// True when car data came from the restore request instead of authentication.
         /// getDispInfo7G then skips getInfo, and getVlf returns "0" without a request because the
         /// VLF is already held.
         /// </summary>
         private bool isRestore = false;
         /// <summary>
         /// Set by getRe when a restore succeeded while the card gave no map version. showMapInfo
         /// then shows the current version as unknown and always reports an update, and
         /// isLatestMapVersion returns false.
         /// </summary>
         private bool isRestoreVersion = false;
         /// <summary>
         /// True only while sdCK has its observers removed and is checking the card;
         /// RegisterChangeNotify ignores notifications while it is set.
         /// </summary>
         private bool isSDChk = false;
         /// <summary>
         /// バックアップスキップ
         ///  true:スキップする　false:スキップしない
         /// </summary>
         private bool isBkupSkip = true;
         /// <summary>
         /// Non is no usable card, Single is exactly one card (the only state in which map data is
         /// loaded and updates proceed), and Multiple is more than one card.
         /// </summary>
         private enum _deviceState
         {
            Non,
            Single,
            Multiple
         }
         /// <summary>
         /// Recomputed by sdCK from the card check. Several server and data failures later in the
         /// flow also reset it to Non, which makes btnUpdateClick show E002.
         /// </summary>
         private _deviceState deviceState = _deviceState.Non;
         #endregion
		#region Constructors

		// Called when created from unmanaged code
        public frm007MapInfoController (IntPtr handle) : base (handle)
		{
           Initialize ();
		}
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public frm007MapInfoController (NSCoder coder) : base (coder)
		{
           Initialize ();
		}

		// Call to load from the XIB/NIB file
		public frm007MapInfoController () : base ("frm007MapInfo", NSBundle.MainBundle)
		{
           Initialize ();
		}
        // 前画面を引数に追加
        public frm007MapInfoController(NSViewController pCtlPrev) : this ()
        {
            this.ctlPrev = pCtlPrev;
        }
        /// <summary>
        /// homeProc
        /// </summary>
        /// <param name="appDelegate">親Window</param>
        public frm007MapInfoController(AppDelegate appDelegate) : base ("frm007MapInfo", NSBundle.MainBundle)
        {
            // Only this constructor sets parentAppDelegate, and ViewDidLoad calls
            // BackUpMenuVisible and MainMenuVisible on it, so this screen is expected to be built
            // through this constructor.
            parentAppDelegate = appDelegate;
            Initialize ();
          //---バックアップデータメニュー作成
            BkupInfos binf = BkupInfos.getInstance();
            // Every stored backup record is read from the BkupInfos singleton. A record adds
            // restore and delete menu items only when its path contains both its CID hash and its
            // name, e.g. a path ending in ".../<hash>/<name>". A record whose folder lies
            // elsewhere is only logged as skipped.
            List<BkupInfo> lstBkinf = binf.GetAll();

            foreach (BkupInfo bkinf in lstBkinf)
            {
               //追加予定ボリュームかチェック
               if (bkinf.Path.Contains(bkinf.CidHash) && bkinf.Path.Contains(bkinf.Name))
               {
                  AddBkupMenu(bkinf.Name);
                  common.writeLog(common.ErrorLevel.Level3, "バックアップレコード追加 " + bkinf.Name + "," + bkinf.CidHash);
               }
               else
               {
                  common.writeLog(common.ErrorLevel.Level3, "バックアップレコードスキップ:" + bkinf.Name);
               }

            }
        }
		void Initialize ()
		{

		}
        #endregion

        /// <summary>
        ///  画面初期化時の処理
        /// </summary>
        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
            // Taken after the nib is loaded, so viewSize holds the size designed for this screen
            // before any window resizing by screen switches.
            _viewSize = this.View.Frame.Size;
            common.writeLog(common.ErrorLevel.Level3, "画面007(地図情報表示画面)作成");
            // The window is picked by AppDelegate.windowsCount as an index into the application's
            // window list, so that count must point at the window that holds this view.
            NSApplication.SharedApplication.Windows[AppDelegate.windowsCount].Title = "MapUpdateGlobalAdv(v" + common.CURRENT_VERSION + ") 007";
        }

       public override void ViewDidLoad()
        {
           // Every caption comes from the localized Resources class. The CMU label and its value
           // are hidden here, and setItemVisible keeps lblCmuVersion hidden in every case.
           this.btnUpdate.Title = Resources.frm007btnUpdate;
           this.btnEnd.Title = Resources.frm007btnEnd;
           this.btnSDReload.Title = Resources.frm007btnSDReload;
           this.btnChkSD.Title = Resources.frm007btnChkSD;
           // On operating system major versions above 24 the reload caption is trimmed of
           // surrounding whitespace. btnUpdateClick does the same for the backup dialog buttons.
           if(NSProcessInfo.ProcessInfo.OperatingSystemVersion.Major > 24)
           {
            this.btnSDReload.Title = Resources.frm007btnSDReload.Trim();
           }
           this.btnFileRef.Title = Resources.frm007btnFileRef;
           this.btnManual.Title = Resources.frm007lnkManual;
           this.btnLicense.Title = Resources.frm007lnkLicense;
           this.lblSDInsertMsg.StringValue = Resources.frm007lblSDInsertMsg;
           this.lblCMUVersionLabel.StringValue = Resources.frm007label1;
           this.lblCMUVersionLabel.Hidden = true;
           this.lblCmuVersion.Hidden = true;
           this.lblUpdateLimitLabel.StringValue = Resources.frm007label2;
           this.boxUpdateMapInfo.Title = Resources.frm007groupBox1;
           this.boxMapInfo.Title = Resources.frm007groupBox2;
           this.lblCapMapVersion.StringValue = Resources.frm007lblCapMapVersion;
           this.lblCapUpdExists.StringValue = Resources.frm007lblCapUpdExists;
           this.lblCapMapVersionAft.StringValue = Resources.frm007lblCapMapVersionAft;
           this.lblTmpFilePathLabel.StringValue = Resources.frm007label9;

           // The backup menu starts hidden and is shown only after getDispInfo7G2 has verified the
           // card's map data. The main menu is enabled while this screen waits for input.
           parentAppDelegate.BackUpMenuVisible(false);
           parentAppDelegate.MainMenuVisible(true);
           common.writeLog(common.ErrorLevel.Level3, "ViewDidLoad");
           // init() sets the temporary folder text from settings before the view appears; show()
           // later replaces it if the folder does not exist.
           init();
        }

        public override void ViewDidAppear()
        {
           common.writeLog(common.ErrorLevel.Level3, "ViewDidAppear");

           //---リンクの色とフォントを設定する
           NSMutableDictionary attributeColorData = new NSMutableDictionary();
           // Gives the manual and license buttons a blue title (0x11, 0x66, 0xFF) while keeping
           // each button's own font, so they look like links. This runs on every appearance, while
           // the screen logic below runs only the first time.
           NSMutableDictionary attributeFontData = new NSMutableDictionary();
           NSColor colorSet = NSColor.FromRgb(0x11, 0x66, 0xFF);
           //                                  R,   G,  B
           NSFont fontData = this.btnManual.Font;
           NSFont fontDataL = this.btnLicense.Font;

           attributeColorData.SetValueForKey(colorSet, new NSString("NSColor"));
           attributeColorData.SetValueForKey(fontData, new NSString("NSFont"));
           attributeFontData.SetValueForKey(colorSet, new NSString("NSColor"));
           attributeFontData.SetValueForKey(fontDataL, new NSString("NSFont"));

           NSAttributedString manWithFormat = new NSAttributedString(this.btnManual.Title, attributeColorData);
           NSAttributedString licWithFormat = new NSAttributedString(this.btnLicense.Title, attributeFontData);

           this.btnManual.AttributedTitle = manWithFormat;
           this.btnLicense.AttributedTitle = licWithFormat;

           //---各メソッドへ移動
            if (firstView)
            {
               // firstView must be cleared before show() is called, because sdCK, reached from
               // show(), returns at once while firstView is true. In the other order, the first
               // card check would be skipped.
               firstView = false;
               show();
            }
        }

        [Action("execTest2:")]
        public void TEST( Foundation.NSObject sender )
        {
        }


        /// <summary>
        /// show
        /// </summary>
        private void show()
        {
            common.writeLog(common.ErrorLevel.Level3,"Showメソッド 開始");
                // Reset to Non so that sdCK sees a change of state as soon as a single card is
                // found, and therefore loads its map data.
                deviceState = _deviceState.Non;
                NSMenu langMenu = parentAppDelegate.MGmenuLanguage.Submenu;
                // 監視ノードがなければ生成
                if (notification == null)
                {
                    // Mount and unmount notifications are posted on the workspace notification
                    // center, not on the default center, so the observers must be registered
                    // there.
                    notification = NSWorkspace.SharedWorkspace.NotificationCenter;
                }
                //一時ファイル保存先の初期値設定
                if (!Directory.Exists(txtTmpFilePath.StringValue))
                {
                    // A folder from settings that no longer exists, e.g. a deleted custom folder,
                    // is replaced by the Personal special folder.
                    this.txtTmpFilePath.StringValue = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                }
                //エラー情報
               mapUpdate.ErrorInfo.AppInfo appInfo = mapUpdate.ErrorInfo.AppInfo.GetInstance();
               // The error reporter gets the application subfolder of the chosen temporary folder,
               // built by getTempAppDir from the executing assembly's file name.
               appInfo.SetTempPath(this.getTempAppDir(this.txtTmpFilePath.StringValue));
                //---行間スタイルを設定
                NSAttributedString html = this.lblUpdMapInfo.AttributedStringValue;
                // Copies the label's attributed text, adds a paragraph style with zero line
                // spacing under the key LineSpacing over the whole length, and writes the copy
                // back to the label.
                NSMutableAttributedString at = new NSMutableAttributedString(html);
                NSMutableParagraphStyle mps = new NSMutableParagraphStyle() { LineSpacing = 0 }; 
                at.AddAttribute(new NSString("LineSpacing"), mps, new NSRange(0, at.Length));
                this.lblUpdMapInfo.AttributedStringValue = at;

                // Runs the first card check. Later checks come from mount notifications through
                // RegisterChangeNotify and from the reload button.
                this.sdCK();

            common.writeLog(common.ErrorLevel.Level3,"Showメソッド 終了");
        }

        public override void ViewDidDisappear()
        {
            base.ViewDidDisappear();
        }

        /// <summary>
        /// init
        /// </summary>
        private void init()
        {
            // Hides every card-dependent item and clears the selected CMU, so nothing from an
            // earlier card shows before the first check.
            setItemVisible(false);
            deviceState = _deviceState.Non;
            common.UpdateInfo.selectedCmuDisp = "";
            this.txtTmpFilePath.StringValue = this.getTempDir();
        }


        /// <summary>
        ///  SDカードチェック処理
        /// </summary>
        private void sdCK()
        {
           common.writeLog(common.ErrorLevel.Level3, "SDカードチェック開始:" + firstView.ToString());
            // No check runs before the first ViewDidAppear or after leaving for another screen
            // (firstView true), nor while resumeConfirm or backupConf hold IsDeviceCheckAvail
            // false.
            if (firstView) { return; }
            if (IsDeviceCheckAvail == false)
            {
               return;
            }
            // Blocks the calling thread for five seconds before reading mount state;
            // NSThread.SleepFor takes seconds.
            NSThread.SleepFor(5); 

            // Keeps the previous state and drive so that, after the check, map data is reloaded
            // only when a card was inserted, removed or swapped.
            _deviceState beforeDeviceState = this.deviceState;
            SdCardDrives beforeSdDrive = common.SdDrive;

            // 変化通知監視停止
            notification.RemoveObserver(Self, NSWorkspace.DidMountNotification, null);
            // Both observers are removed for the duration of the check, so mounts seen while
            // checking do not call back into sdCK. They are added again below, whatever the
            // result.
            notification.RemoveObserver(Self, NSWorkspace.DidUnmountNotification, null);
            common.writeLog(common.ErrorLevel.Level3, "検知停止");

            // SDカードチェック
            this.isSDChk = true;
            // Starts as "0" (one card). It keeps that value when the known drive is still fully
            // mounted, so the current drive is reused without a new insertion check.
            string retCardCk = "0";

            Boolean isMountedDisk = false;
            // A known drive counts as still mounted only when each of its drive names is in the
            // workspace list of mounted removable media. For example, two names with one mounted
            // gives 1 of 2 and forces a new check. A drive with zero names never counts.
            if(common.SdDrive == null)
            {
               isMountedDisk = false;
            }
            else
            {
               // SDカードが挿入されているかのチェック
               List<string> lstMountedMedia = AppKit.NSWorkspace.SharedWorkspace.MountedRemovableMedia.ToList();
               int mountedCnt = 0;
               foreach( string path in common.SdDrive.driveNames)
               {
                  if (lstMountedMedia.Contains(path))
                  {
                     mountedCnt++;
                  }
               }
               if(mountedCnt != 0 && common.SdDrive.driveNames.Count == mountedCnt)
               {
                  isMountedDisk = true;
               }
            }

            if (!isMountedDisk)
            {
               // common.sdInsertCK answers "E002" for no card, "0" for one card and "E003" for
               // several; "007" names this screen.
               retCardCk = common.sdInsertCK("007", false);
            }
            // Both notifications call RegisterChangeNotify through the exported selector, so this
            // selector string must match its Export name.
            this.notification.AddObserver(this.Self, new ObjCRuntime.Selector("RegisterChangeNotify:"), NSWorkspace.DidMountNotification, null);
            this.notification.AddObserver(this.Self, new ObjCRuntime.Selector("RegisterChangeNotify:"), NSWorkspace.DidUnmountNotification, null);
            common.writeLog(common.ErrorLevel.Level3, "検知再開");
            this.isSDChk = false;

            // SD状態による処理分岐
            if (retCardCk == "E002")
            {
                // SDカード無し
                setItemVisible(false);
                // No card: card items are hidden and the screen waits for a mount notification or
                // the reload button.
                deviceState = _deviceState.Non;
            }
            else
            {
                // Any code other than "0", "E002" and "E003" leaves deviceState as it was, but
                // still takes this branch, hiding the insert prompt and starting drive data
                // collection.
                if (retCardCk == "0")
                {
                    deviceState = _deviceState.Single;
                   /*
                    * 第一ドライバー名から、ボリューム名を可能であれば取得、
                    * 取得後はドライバー名にボリューム名をセットする
                    */
                   List<string> tmpVolName = new List<string>();
                   // Asks for the volume names of the device. Exactly two entries are expected;
                   // the first becomes firstDriver and the whole list replaces driveNames. With
                   // any other count the failure is logged and the old names stay.
                   Api.changeDriveName(common.SdDrive.deviceName, ref tmpVolName);
                   if(tmpVolName.Count != 2)
                   {
                      // ファイルシステム破損
                      common.writeLog(common.ErrorLevel.Level1, "ファイルシステムが破損しており、マウントボリューム名取得不可：" + common.SdDrive.deviceName);
                   }else{
                      common.writeLog(common.ErrorLevel.Level1, "ファイルシステムのマウントボリューム名取得：" + common.SdDrive.deviceName + ", " + tmpVolName[0]);
                      common.SdDrive.firstDriver = tmpVolName[0];
                      common.SdDrive.driveNames = tmpVolName;
                   }
                }
                else if (retCardCk == "E003")
                {
                    // SD複数挿入
                    setItemVisible(false);
                    deviceState = _deviceState.Multiple;
                }
                // For every result except E002 the insert prompt and reload button are hidden,
                // including the multiple-card case.
                this.lblSDInsertMsg.Hidden = true;
                this.btnSDReload.Hidden = true;
                AppInfo appInfo = AppInfo.GetInstance();
                // Error reporting begins collecting drive data once a card is present.
                appInfo.UpdateDriveInfoStart();
            }
            // 挿抜してなければなにもしない
            if (deviceState != beforeDeviceState || !common.chkSdDrive(beforeSdDrive))
            {
                // Map data is loaded only when the state changed or common.chkSdDrive rejects the
                // previous drive, and only for a single card. Rechecking an unchanged card does
                // nothing more.
                if (deviceState == _deviceState.Single)
                {
                    // 最新地図とカーの現行地図のバージョンを解析 
                    getDispInfo();
                }
            }
            common.writeLog(common.ErrorLevel.Level3, "SDカードチェック終了");
        }

        [Export("RegisterChangeNotify:")]
        private void RegisterChangeNotify (Foundation.NSNotification notify)
        {
                // Mount and unmount are handled the same way: each runs sdCK once.
                common.writeLog(common.ErrorLevel.Level3, "RegisterChangeNotify Start:" + notify.Name);
            // 通知の内容により処理分岐
            if (notify.Name.Equals(NSWorkspace.DidMountNotification.ToString()))
            {
                // The isSDChk and isSDChecked guards drop a notification that arrives during a
                // running check rather than queueing it. A change that happens during a check is
                // picked up only by a later event or the reload button.
                if (!this.isSDChk && !this.isSDChecked)
                {
                    isSDChecked = true;
                    this.sdCK();
                    isSDChecked = false;
                }
            }
            else if (notify.Name.Equals(NSWorkspace.DidUnmountNotification.ToString()))
            {
                if (!this.isSDChk && !this.isSDChecked)
                {
                    isSDChecked = true;
                    this.sdCK();
                    isSDChecked = false;
                }
            }
        }


        /// <summary>
        /// 画面表示情報を取得して表示するまでの処理
        /// </summary>
        private void getDispInfo()
        {
           common.writeLog(common.ErrorLevel.Level3, "getDispInfoメソッド 開始");
            try
            {
                Boolean isSDVin = false;

                // getSDInfo fills common.UpdateInfo.currentMapVersion through the ref and records
                // it per drive in DriveMapVersion. False means the card vanished or reading
                // failed, and nothing else is loaded.
                if (!getSDInfo(ref common.UpdateInfo.currentMapVersion, ref isSDVin))
                {
                    return;
                }
                //7G対応
                // 品番が、7Gで始まるか、m3で始まる場合
                if(common.Pid.Substring(0, 2).Equals("7G") || common.Pid.Substring(0, 2).Equals("m3"))
                {
                   // Only product ids starting with "7G" or "m3" continue into the server flow.
                   // For other ids the method ends after reading the card, and the screen is not
                   // filled.
                   getDispInfo7G();
                   return;
                }
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "getDispInfoメソッド 終了");
            }
        }

        private void getDispInfo7G()
        {
           // Car data comes from one of two paths. First, each stored LCF of the drive is posted
           // for authentication until one returns "0" or "E001-001"; "E023" aborts at once. If
           // none succeeds, a restore request built from the card's map version and first VLF is
           // tried. Either path supplies the download term that is parsed below.
           string retRe = null;
           string serviceTerm = null;
           // Separators used to cut the download term. For example, "2030-07-09T12:00:00.000Z"
           // splits into "2030", "07", "09", "12", …, so indexes 0 to 2 are year, month and day.
           char[] splitChar = { '-', 'T', ':', '.' };
           string updateTerm = null;
           string downloadTerm = null;
           Boolean isGetCarInfo = false;
           // Both restore flags are reset for each new card, so results from an earlier card do
           // not carry over.
           isRestore = false;
           isRestoreVersion = false;

           // A drive with no LCF entry skips authentication and goes straight to the restore path
           // below.
           if(common.DriveLcf.ContainsKey(common.SdDrive.firstDriver))
           { 
              // LCF配列の個数分回す
              foreach(byte[] idLcf in common.DriveLcf[common.SdDrive.firstDriver])
              {
                 common.writeLog(common.ErrorLevel.Level3, "認証：ドライブ" + common.SdDrive.firstDriver);
                 common.writeLog(common.ErrorLevel.Level3, "認証：lcf" + idLcf.ToString());
                 //IDのlcfでjsonを作り、post
                 mapUpdate.Json.AuthRequest authReq = new mapUpdate.Json.AuthRequest(idLcf, common.CidBytes);
                 
                 //Jsonに変換
                 string jsonStr = JsonConvert.SerializeObject(authReq, new JsonSerializerSettings
                  {
                     NullValueHandling = NullValueHandling.Ignore
                  });
                 
                 // Each request holds one LCF and common.CidBytes, with null members left out of
                 // the JSON. postAuth stores the returned token in common.Token on "0" or
                 // "E001-001", and getInfo and getVlf use it later.
                 retRe = postAuth(jsonStr);
                 if(retRe == "E023")
                 {
                    // E023 is reported through serverErrorProc. The drive is then forgotten
                    // (common.SdDrive null) and the state reset, so the next check starts from
                    // scratch.
                    common.writeLog(common.ErrorLevel.Level3, "認証不可 サーバー応答エラー:" + common.ConnectivityApiInfo);
                    
                    common.serverErrorProc(retRe, "007", false);
                    deviceState = _deviceState.Non;
                    common.SdDrive = null;
                    return;
                 }
                 // OK:0 サービス提供期限優先警告:E001-001 以外は次のLCFで認証する
                 if(!(retRe.Equals("0")) && !(retRe.Equals("E001-001")))
                 {
                    // Any other code moves on to the next LCF. If the last one also fails,
                    // isGetCarInfo stays false and the restore path runs.
                    common.writeLog(common.ErrorLevel.Level3, "認証不可:" + common.ApiResultCode);
                    isGetCarInfo = false;
                    continue;
                 }
                 isGetCarInfo = true;
                 //地図バージョン取得処理へ
                 string[] currentMapVerArray = common.UpdateInfo.currentMapVersion.Split('@');

                 // The card version is split on '@' and only the part before it is looked at, e.g.
                 // "A@B" gives "A".
                 if (string.IsNullOrEmpty(currentMapVerArray[0]))
                 {
                   // When the card gave no version, a restore request is sent even after
                   // successful authentication, with the drive's first VLF if there is one, so
                   // that getRe can take the version id from the server. Its term outputs go to
                   // locals and do not set the deadline.
                   string vin = string.Empty;
                   string vDate = string.Empty;

                   // 復旧によるバージョン情報取得
                   List<byte[]> arrayVlf = null;
                   common.DriveVlf.TryGetValue(common.SdDrive.firstDriver, out arrayVlf);
                   byte[] vlf = null;
                   if (arrayVlf != null)
                   {
                      if (arrayVlf.Count > 0)
                      {
                         vlf = arrayVlf[0];
                      }
                   }
                   retRe = getRe(currentMapVerArray[0], vlf, ref vin, ref vDate, out vlf);
                 }
                 // Stops at the first LCF that authenticated; the rest are not tried.
                 break;
              }
           }
           // 認証できなかった場合は復旧用情報で取得する
           if (!isGetCarInfo)
           {
              // Restore path: the drive's first VLF (or null) and its recorded map version before
              // any '@' are sent. The returned VLF and terms come back through the out and ref
              // parameters.
              common.DriveVlf.TryGetValue(common.SdDrive.firstDriver, out List<byte[]> arrayVlf);
               byte[] vlf = null;
               byte[] retVlf = null;
               if (arrayVlf != null)
               {
                   if (arrayVlf.Count > 0)
                   {
                      vlf = arrayVlf[0];
                   }
               }
               common.DriveMapVersion.TryGetValue(common.SdDrive.firstDriver, out string str);
               if(str != null)
               {
                  str = str.Split('@')[0];
               }
               // Only "0" is accepted here. On "0" the restored VLF becomes common.Vlf and
               // isRestore is set, which later makes getVlf skip its request. "E001-001" counts as
               // a failure on this path.
               retRe = getRe(str, vlf, ref updateTerm, ref downloadTerm, out retVlf);
              // 戻りが、0なら、復旧情報で続行
              if(retRe.Equals("0"))
              {
                  common.Vlf = retVlf;
                  isRestore = true;
                  isGetCarInfo = true;
                  
              }else{
                  isGetCarInfo = false;
              }
           }
          // Neither path gave car data, so the last code is reported and the card is treated as
          // unusable.
          if (!isGetCarInfo)
          {
            common.serverErrorProc(retRe, "007", false);
            deviceState = _deviceState.Non;
            return;
          }

            if (!isRestore)
            {
              // Authenticated path: the service, update and download terms come from getInfo using
              // the token from postAuth. getInfo already reports codes other than "0" and
              // "E001-001", so this only stops.
              retRe = getInfo(common.Token, ref serviceTerm, ref updateTerm, ref downloadTerm);
             
                  if (retRe != "0" && retRe != "E001-001")
                 {
                    deviceState = _deviceState.Non;
                    return;
                 }
            }
            // ダウンロード期限をInvariantCultureで取得する
            try
            {
               // A term that fails to parse is logged, and downloadLimitDateTime keeps its
               // previous value. The string split below still runs on the same term.
               downloadLimitDateTime = DateTimeOffset.Parse(downloadTerm, CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level1, "Error:" + e.ToString());
                common.writeLog(common.ErrorLevel.Level1, "ErrorStr:" + updateTerm);

            }
                // Year, month and day are kept as strings for getDlLimitDate,
                // getUpdateMapVersion7GOV and showMapInfo.
                string[] limitParts = downloadTerm.Split(splitChar);
                downloadLimitYear = limitParts[0];
                downloadLimitMonth = limitParts[1];
                downloadLimitDate = limitParts[2];

            common.writeLog(common.ErrorLevel.Level3, "downloadLimitYear" + downloadLimitYear);
            common.writeLog(common.ErrorLevel.Level3, "downloadLimitMonth" + downloadLimitMonth);
            common.writeLog(common.ErrorLevel.Level3, "downloadLimitDate" + downloadLimitDate);
            // A code other than "0" here, e.g. "E001-001", sets the state to Non. If the card also
            // gave no map version, the map is flagged corrupt, E021 is shown and reported, and
            // processing ends. Otherwise the flow goes on with the state set to Non.
            if (retRe != "0")
            {
               deviceState = _deviceState.Non;
               if (string.IsNullOrEmpty(common.UpdateInfo.currentMapVersion))
               {
                       // ナビから地図バージョンが取得できなかった（地図バージョンがnullだった）場合特定不能
                       common.IsCorruptedCurrentMap = true;
                  string msg = messages.getMsg("E021");
                  dlg1ButtonsController pDlg1Controller = new dlg1ButtonsController(msg, "017");
                  AppInfo appInfo = AppInfo.GetInstance();
                  appInfo.Update();
                  Api.ErrorInfo(common.SdDrive, appInfo.ToString());
                  NSApplication.SharedApplication.RunModalForWindow (pDlg1Controller.Window);
                  pDlg1Controller.Close();
                  pDlg1Controller.Dispose();
                  return;
               }
            }

           // On the first call, confProgStateOV may show the resume dialog. An interrupted update
           // (Update state) then also shows I007 before continuing.
           common._progState prog = confProgStateOV();
           if (prog == common._progState.Update)
           {
              // 更新中の中断データがある旨のメッセージを出す
              dlg1ButtonsController pDlg1Controller = new dlg1ButtonsController(messages.getMsg("I007"), "017");
              NSApplication.SharedApplication.RunModalForWindow (pDlg1Controller.Window);
              pDlg1Controller.Close();
              pDlg1Controller.Dispose();
           }

           // PAR data for the card's CID hash is kept as bytes together with its checksum. On any
           // other result both are cleared, so values from a previous card are not reused.
           retRe = Api7g.GetSdInfo(common.CidHash, out string strPar, out string strParCheckSum);
           if(retRe == "0")
           {
              common.Par = FileUtil.GetBytesFromHexString(strPar);
              common.ParCheckSum = strParCheckSum;
              common.writeLog(common.ErrorLevel.Level3,"VAR設定");
           }
           else
           {
              common.Par = null;
              common.ParCheckSum = string.Empty;
              common.writeLog(common.ErrorLevel.Level3,"VAR未取得");
           }
            // Continues with map-version work, which needs the token, VLF and deadline that were
            // set above.
            getDispInfo7G2 ();
        }

        private void getDispInfo7G2 ()
        {
          // Confirms the card VLF with the server, works out the current and update map versions
          // from the catalog XML, fetches the update VLF while the deadline holds, checks the card
          // files, and then fills the screen through afterCmuSelectProc.
          common.writeLog(common.ErrorLevel.Level3, "getDispInfo7G2:開始");
          string retConf = null;
          Boolean isConfVLF = false;
          byte[] sdVlf = null;
          string vlfHash = null;
          common.writeLog(common.ErrorLevel.Level3, "common.SdDrive.firstDriver" + common.SdDrive.firstDriver);
          common.writeLog(common.ErrorLevel.Level3, "common.DriveMapVersion.Count" + common.DriveMapVersion.Count);
          // The drive's version was stored by getSDInfo earlier in getDispInfo; indexing the
          // dictionary throws if that entry is missing.
          common.writeLog(common.ErrorLevel.Level3, "common.DriveMapVersion[common.SdDrive.firstDriver]" + common.DriveMapVersion[common.SdDrive.firstDriver]);
          string sdMapVer = common.DriveMapVersion[common.SdDrive.firstDriver];
          // common.getMapInfo loads the update catalog into common.MiXml, and every XPath lookup
          // below depends on it. A failure ends here with nothing shown.
          if (!common.getMapInfo("007"))
          {
             // 更新地図一覧の情報を取得できなければ何もしない
             return;
          }
          // Only when MAP/m7g.vlf exists on the card are its bytes and MD5 hash posted with the
          // map version. Without that file the VLF stays unconfirmed, and chkMapData7G then
          // reports the map as damaged.
          if(File.Exists(Path.Combine(common.SdDrive.firstDriver, "MAP/m7g.vlf")))
          {
              common.writeLog(common.ErrorLevel.Level3, "vlf承認");
              getSDVlf(Path.Combine(common.SdDrive.firstDriver, "MAP/m7g.vlf"), ref sdVlf, ref vlfHash);
              if (sdVlf != null)
              {
                 // IDのvlfでjsonを作り、Confirmをpost
                 mapUpdate.Json.ConfirmRequest confReq = new mapUpdate.Json.ConfirmRequest(sdVlf, vlfHash, sdMapVer);

                 // Jsonに変換
                 string jsonStr = JsonConvert.SerializeObject(confReq);
                 // Uses the token from postAuth. Any code other than "0" leaves isConfVLF false
                 // and sends an error report.
                 retConf = postConfirm(common.Token, jsonStr);
                 if (retConf == "0")
                 {
                    isConfVLF = true;
                 }
                 else
                 {
                     common.writeLog(common.ErrorLevel.Level3, "vlf認証エラー：" + sdVlf + "、地図バージョン:" + sdMapVer);
                    AppInfo appInfo = AppInfo.GetInstance();
                    appInfo.Update();
                    Api.ErrorInfo(common.SdDrive, appInfo.ToString());
                 }
              }
            }

            string strAfYear = null;
            string currentMapNo = null;
            string mapVersionLatest = null;
            string errCD;


            // Set to null first. getCmuVersionList7GOV replaces it with an empty string when the
            // card version is non-empty, and then with the YEAR attribute if the version is found.
            // Empty therefore means "not in the catalog", while null means the card gave no
            // version.
            common.UpdateInfo.currentMapVersionYear = null;
            // Only the ref outputs are used here: the current CMU (strAfYear), year, quarter and
            // map number. The returned list itself is not kept.
            getCmuVersionList7GOV(common.UpdateInfo.currentMapVersion, ref strAfYear, ref common.UpdateInfo.currentMapVersionYear, ref common.UpdateInfo.currentMapVersionQuarter, ref currentMapNo);

            common.writeLog(common.ErrorLevel.Level3, "common.UpdateInfo.currentMapVersionYear:" + common.UpdateInfo.currentMapVersionYear);
            common.writeLog(common.ErrorLevel.Level3, "common.UpdateInfo.currentMapVersionQuarter:" + common.UpdateInfo.currentMapVersionQuarter);
            common.writeLog(common.ErrorLevel.Level3, "currentMapNo:" + currentMapNo);
            common.writeLog(common.ErrorLevel.Level3, "currentVersion:" + strAfYear);
            common.writeLog(common.ErrorLevel.Level3, "downloadLimitYear:" + downloadLimitYear);
            common.writeLog(common.ErrorLevel.Level3, "downloadLimitMonth:" + downloadLimitMonth);
            common.writeLog(common.ErrorLevel.Level3, "downloadLimitDate:" + downloadLimitDate);
            // Picks the newest deliverable version for the current CMU within the download
            // deadline. It returns empty when the current year is empty or the deadline has
            // passed.
            mapVersionLatest = getUpdateMapVersion7GOV(strAfYear, downloadLimitYear, downloadLimitMonth, downloadLimitDate, ref common.UpdateInfo.updateMapVersionYear, ref common.UpdateInfo.updateMapVersionQuarter, ref updateMapVersionNo);
            common.writeLog(common.ErrorLevel.Level3, "mapVersionLatest:" + mapVersionLatest);
            common.writeLog(common.ErrorLevel.Level3, "common.UpdateInfo.currentMapVersionYear:" + common.UpdateInfo.currentMapVersionYear);
            // With no update version, or with the current version not in the catalog, E999 is
            // raised only while the deadline still holds. After the deadline the flow continues,
            // so the screen can show that no update exists.
            if(string.IsNullOrEmpty(mapVersionLatest) || common.UpdateInfo.currentMapVersionYear == string.Empty)
            {
               if (isUpdateAvailLimit7GOV())
               {
                   common.serverErrorProc("E999", "007", false);
                   this.deviceState = _deviceState.Non;
                   AppInfo appInfo = AppInfo.GetInstance();
                   appInfo.Update();
                   Api.ErrorInfo(common.SdDrive, appInfo.ToString());
                  return;
               }

            }
            // The update VLF is fetched only before the deadline. In restore mode getVlf returns
            // "0" at once and keeps the VLF from the restore response.
            if (isUpdateAvailLimit7GOV())
            {
               // 現在配信地図バージョンに対して、MAPのvlfを取得する
               errCD = getVlf(common.Token, mapVersionLatest, ref common.Vlf, ref common.VlfCheckSum);
               if (!(errCD.Equals("0")) && !(errCD.Equals("E001-001")))
               {
                  this.deviceState = _deviceState.Non;
                  return;
               }
            }

            // An interrupted update means the card's map may be half written, so it is flagged
            // corrupt and the backup menu stays hidden. Otherwise the file check below decides
            // both.
            common._progState prog = confProgStateOV();
            if (prog == common._progState.Update)
            {
               common.IsCorruptedCurrentMap = true;
               this.parentAppDelegate.BackUpMenuVisible(false);
            }
            else
            {
               // A passing check (known version, confirmed VLF and matching files) allows backups.
               // A failure flags the map corrupt, sends an error report and shows I007.
               if (chkMapData7G(sdMapVer, isConfVLF))
               {
                  common.IsCorruptedCurrentMap = false;
                  parentAppDelegate.BackUpMenuVisible(true);
               }
               else
               {
                  common.IsCorruptedCurrentMap = true;
                  // バックアップ使用不可
                  parentAppDelegate.BackUpMenuVisible(false);
                  AppInfo appInfo = AppInfo.GetInstance();
                  appInfo.Update();
                  Api.ErrorInfo(common.SdDrive, appInfo.ToString());
                  dlg1ButtonsController pDlg1Controller = new dlg1ButtonsController(messages.getMsg("I007"), "017");
                  NSApplication.SharedApplication.RunModalForWindow(pDlg1Controller.Window);
                  pDlg1Controller.Close();
                  pDlg1Controller.Dispose();
               }
            }
            // The CMU that holds the card's current version becomes the selection used by
            // afterCmuSelectProc, getMapSize and updateStartNotify.
            common.UpdateInfo.selectedCmuDisp = strAfYear;
            common.writeLog(common.ErrorLevel.Level3, "対象CMU:" + common.UpdateInfo.selectedCmuDisp);
      
            if (this.lstCmuVersion == null)
            {
               return;
            }
            // Builds the update text, removes interrupted data for other versions, and fills the
            // labels.
            afterCmuSelectProc();
      // The SD check button is shown only for ids starting with "7G", not "m3", which overrides
      // what setItemVisible set inside showMapInfo.
      if(common.Pid.Substring(0, 2) == "7G")
      {
         this.btnChkSD.Hidden = false;
      }else{
         this.btnChkSD.Hidden = true;
      }
          common.writeLog(common.ErrorLevel.Level3, "getDispInfo7G2:終了");
        }

        /// <summary>
        /// cmuバージョン選択時処理
        /// </summary>
        private void afterCmuSelectProc()
        {
          common.writeLog(common.ErrorLevel.Level3, "afterCmuSelectProc:開始");
            // An empty result means the catalog lookup failed and an error dialog was already
            // shown, so nothing further is displayed.
            common.UpdateInfo.updateMapInfo = getUpdMapInfoOV(common.UpdateInfo.selectedCmuDisp);
            if (common.UpdateInfo.updateMapInfo == "")
                return;

            string mapEditionYear = null;
            string mapEditionQuarter = null;
            // Only the returned version and the year are kept in common.UpdateInfo; the quarter
            // and number outputs go to local variables here.
            common.UpdateInfo.updateMapVersion = getUpdateMapVersion7GOV(common.UpdateInfo.selectedCmuDisp, downloadLimitYear, downloadLimitMonth, downloadLimitDate, ref common.UpdateInfo.updateMapVersionYear, ref mapEditionYear, ref mapEditionQuarter);

            // Interrupted data for any other version is removed before display. A failed removal
            // stops here after its own error dialog.
            if (!deleteOhterMapVersionData(common.UpdateInfo.updateMapVersion, common.SdDrive.strCid))
                return;

            showMapInfo();
            common.writeLog(common.ErrorLevel.Level3, "afterCmuSelectProc:終了");
        }

        private string getTempDir()
        {
            Settings settings = new Settings();
            string strDir = settings.TempFolder;
            // An empty TempFolder setting falls back to Documents under the Personal folder. A
            // non-empty value is returned without checking that it exists; show() checks that
            // later.
            if (strDir == "")
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/Documents";
            }
            else
            {
                return strDir;
            }
        }

        private common._progState confProgStateOV()
        {
            // Returns the progress state for the current card. With no card it returns NoData
            // without consuming isFirstCall, so the first real call still gets the full resume
            // handling.
            string dirTmp = "";
            string savedir = "";
            if(common.SdDrive == null)
            {
                return common._progState.NoData;
            }
            common._progState prog = common.getProgState(ref dirTmp, ref savedir);
            // The CSV path is built from the folder shown on screen, not from savedir.
            string fileName = Path.Combine(getTempCidDir(this.txtTmpFilePath.StringValue), "updateInfo.csv");
            if (isFirstCall)
            {
                isFirstCall = false;
                // A non-empty temporary path from the progress file means interrupted work was
                // recorded.
                if (dirTmp.Length > 0)
                {
                    // Saved data is used only if its per-CID folder still exists; otherwise NoData
                    // is returned at once.
                    string sdDir = this.getTempCidDir(savedir);
                    if (!Directory.Exists(sdDir))
                    {
                        common.writeLog(common.ErrorLevel.Level3, "sdDir is not found." + sdDir);
                        prog = common._progState.NoData;
                        return prog;
                    }

                    // 中断データがある場合は、自動設定を変更
                    Settings settings = new Settings();
                    // The saved folder becomes the default temporary folder, even when the state
                    // then turns out to be NoData.
                    settings.TempFolder = savedir;
                    settings.Save();
                    if (prog == common._progState.NoData)
                    {
                        return prog;
                    }

                    // 更新データ取得
                    common.UpdateInfo.getUpdateData(fileName);
                    // バックアップ作成中による中断の場合
                    if (prog == common._progState.Backup)
                    {
                        // resumeConfirm returns true when the user chose not to resume and the
                        // data was deleted. The state then becomes NoData and the loaded update
                        // data is cleared.
                        Boolean rc = resumeConfirm(savedir, common.UpdateInfo.execBackUpPath);
                        if (rc)
                        {
                            //中断したデータを破棄
                            prog = common._progState.NoData;
                            common.UpdateInfo.Clear();
                        }
                    }
                    // ダウンロード中による中断の場合
                    else if (prog == common._progState.Download)
                    {
                        Boolean rc = resumeConfirm(savedir, null);
                        if (rc)
                        {
                            prog = common._progState.NoData;
                            common.UpdateInfo.Clear();
                        }
                    }
                }
                return prog;
            }
            else{
                // Later calls reload update data only for an interrupted update, and never ask the
                // user again.
                if (prog == common._progState.Update)
                {
                    common.UpdateInfo.getUpdateData(fileName);
                }
                return prog;
            }


        }

        /// <summary>
        /// CMUバージョンリスト・現行CMUバージョン名取得海外版
        /// </summary>
        /// <param name="pMapVersion">現在の地図バージョン</param>
        /// <param name="pCurrentVer">現在のcmu名</param>
        /// <param name="pCurrentYear">現在地図の年</param>
        /// <param name="pCurrentQuarter">現在地図の四半期</param>
        /// <param name="pCurrentMapNo">現在地図のNo</param>
        /// <returns>CMUバージョンリスト</returns>
        private List<string> getCmuVersionList7GOV(string pMapVersion, ref string pCurrentVer, ref string pCurrentYear, ref string pCurrentQuarter, ref string pCurrentMapNo)
        {
            // Walks every CMU under GEN with model 7.0OV, adding each range attribute to the list,
            // and looks under YEAR/QUARTER/MAP/MAP_VERSION for text that equals the card version
            // exactly. A match sets the current CMU, year (YEAR yyyy), quarter (QUARTER no) and
            // map number (MAP no).
            List<String> lstCmu = new List<String>();
            string mapVer = pMapVersion;
            // The year is cleared only when a version is known, so that the caller can tell "not
            // in the catalog" (empty) from "no version" (unchanged).
            if (mapVer != string.Empty){
                //  ナビの内部地図バージョンは取得できる
                pCurrentYear = string.Empty;
            }


            common.writeLog(common.ErrorLevel.Level3, "CMUバージョンリスト･現行CMUバージョン取得");
            try
            {
               XmlDocument xmlDoc = common.MiXml;
               
               //---GENタグのmodelが7.0OVのものを対象に、AREAタグの子要素CMUを取得 
               XmlNodeList xmlNodeCmu =  xmlDoc.DocumentElement.SelectNodes("GEN[@model='7.0OV']/AREA/CMU");

               // 現在のCMUバージョン取得判定処理
               for (Int32 i = 0; i < xmlNodeCmu.Count; i++)
               {
                //取得したCMUのrange属性から文字列取得
                    lstCmu.Add(xmlNodeCmu[i].Attributes["range"].Value);
                    common.writeLog(common.ErrorLevel.Level3, "追加cmuVer:" + lstCmu[lstCmu.Count - 1]);
                 XmlNodeList xmlNodeMapVer = xmlNodeCmu[i].SelectNodes("YEAR/QUARTER/MAP/MAP_VERSION");
                   for(Int32 j = 0; j < xmlNodeMapVer.Count; j++)

                   {
                        //CMU/YEAR QUARTERを遡るので  
                        if(xmlNodeMapVer[j].InnerText == mapVer)
                        {
                       // The break ends only the inner loop. The outer loop continues, so if a
                       // later CMU lists the same version, its values overwrite the earlier ones.
                       pCurrentVer = lstCmu[lstCmu.Count - 1];
                       // MAP_VERSION's parent is MAP, then QUARTER, then YEAR, so three ParentNode
                       // steps reach the yyyy attribute.
                       pCurrentYear = xmlNodeMapVer[j].ParentNode.ParentNode.ParentNode.Attributes["yyyy"].Value;
                       pCurrentQuarter = xmlNodeMapVer[j].ParentNode.ParentNode.Attributes["no"].Value;
                       pCurrentMapNo = xmlNodeMapVer[j].ParentNode.Attributes["no"].Value;
                            common.writeLog(common.ErrorLevel.Level3, "現行cmuVer:" + pCurrentVer);
                            common.writeLog(common.ErrorLevel.Level3, "現行地図年四半期:" + pCurrentYear + "Q" + pCurrentQuarter);
                            common.writeLog(common.ErrorLevel.Level3, "地図No:" + pCurrentMapNo);
                            // 一つ見つけたらもう良く、他の地図バージョン見つけないように抜ける
                           break;
                        }
                    }           
               }
               // The list holds one range per CMU node in document order, including CMUs with no
               // matching version.
               return lstCmu;
            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);

                common.Trace = e.StackTrace;

                // The E999 text gets the screen id "007" for %1 and the name of the current SD
                // state for %2. Every error handler in this class uses this pattern.
                string errmsg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)(common.SDState)]);
                // 例外エラー対応
                dlg1ButtonsController pDlg1Controller = new dlg1ButtonsController(errmsg, "017");
                NSApplication.SharedApplication.RunModalForWindow (pDlg1Controller.Window);
                pDlg1Controller.Close();
                pDlg1Controller.Dispose();

                AppInfo appInfo = AppInfo.GetInstance();
                appInfo.Update(e.StackTrace);
                Api.ErrorInfo(common.SdDrive, appInfo.ToString());
                // After the error dialog and report, an empty list is returned, and the ref
                // outputs keep whatever was set before the exception.
                return new List<String>();
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "CMUバージョンリスト･現行CMUバージョン取得 END");
            }

        }
        /// <summary>
        /// 更新地図情報取得海外版
        /// </summary>
        /// <param name="pSelectedCmuVersion">CMUバージョン</param>
        /// <returns>更新地図情報</returns>
        private string getUpdMapInfoOV(string pSelectedCmuVersion)
        {
            common.writeLog(common.ErrorLevel.Level3, "更新地図情報取得海外版");
            try
            {
               XmlDocument xmlDoc = common.MiXml;

               StringBuilder builder = new StringBuilder ();
               string consQuarter = "GEN[@model='7.0OV']/AREA/CONSIDER_YEAR_QUARTER";
               // A missing CONSIDER_YEAR_QUARTER node or non-numeric text throws here and ends in
               // the error dialog below.
               string strConsQuarter = xmlDoc.DocumentElement.SelectSingleNode(consQuarter).InnerText;
               int iConsQuaterInf = int.Parse(strConsQuarter);

               // MapInfoXml picks the MAP node for the CMU allowed by the yyyymmdd deadline from
               // getDlLimitDate, so the deadline fields must be filled first.
               XmlNode dbgNodeData = MapInfoXml.getNewOrLimitDateMapNode7GOV(common.MiXml, pSelectedCmuVersion, getDlLimitDate());

               // From the MAP node, the parent is QUARTER (its no is shown after "Q") and the
               // grandparent is YEAR. The name attribute comes from the node four levels above
               // MAP.
               string mapNo = dbgNodeData.ParentNode.Attributes["no"].Value;
               string mapVerYear = dbgNodeData.ParentNode.ParentNode.Attributes["yyyy"].Value;
               string cmuVer = dbgNodeData.ParentNode.ParentNode.ParentNode.ParentNode.Attributes["name"].Value;
               string latestMapDate = dbgNodeData.SelectSingleNode("MAP_DELIVERY_DATE").InnerText;
                // The delivery date is parsed with the invariant culture, then the "Y" format
                // gives the current culture's year-month pattern.
                DateTime latestMapDateDt = DateTime.Parse(latestMapDate, CultureInfo.InvariantCulture);
               string tmpSelectVersion = dbgNodeData.SelectSingleNode("MAP_VERSION").InnerText;
               string latestMapDateStr = latestMapDateDt.ToString("Y");


               // Thai uses an NSDateFormatter with the Buddhist calendar and a month-and-year
               // pattern in the system time zone.
               if(common.CultureName == "th")
               {
                  NSDateFormatter formatter = new NSDateFormatter();
                  formatter.Calendar = new NSCalendar( NSCalendarType.Buddhist);
                  formatter.Locale = new NSLocale("th-TH");
                  formatter.TimeZone = NSTimeZone.SystemTimeZone;
                  formatter.DateFormat = "MMMM y";
                  // OSXではタイムゾーンがついたDateで入ってくるため、Localeに変換して使用
                  
                  DateTime localdt = System.TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(2001, 1, 1,0,0,0));
                  // Converts DateTime to NSDate by taking the seconds from the Cocoa reference
                  // date, expressed in local time, so latestMapDateDt is treated as local time.
                  NSDate transformDt = NSDate.FromTimeIntervalSinceReferenceDate((latestMapDateDt - localdt).TotalSeconds);
                  latestMapDateStr = formatter.ToString(transformDt);
               }

               // The result is: latest-version label, name, space, year, "Q", quarter, the version
               // in parentheses, three CRLF pairs, then the release label and the date.
               builder.Append(Resources.StrLblLatestMapVersion);
               builder.Append(cmuVer);
               builder.Append(" ");
               builder.Append(mapVerYear);
                builder.Append("Q");
               builder.Append(mapNo);
               builder.Append(" (");
               builder.Append(tmpSelectVersion);
               builder.Append(")");
               builder.Append("\r\n");
               builder.Append("\r\n");
               builder.Append("\r\n");

               builder.Append(Resources.StrLblReleaseDate);
               builder.Append(latestMapDateStr);

               common.writeLog(common.ErrorLevel.Level3, "各年度の最新配信年月取得");
                return builder.ToString ();
            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);

                common.Trace = e.StackTrace;

                // 例外エラー対応
                string errmsg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)(common.SDState)]);
                dlg1ButtonsController pDlg1Controller = new dlg1ButtonsController(errmsg, "017");
                NSApplication.SharedApplication.RunModalForWindow (pDlg1Controller.Window);
                pDlg1Controller.Close();
                pDlg1Controller.Dispose();

                AppInfo appInfo = AppInfo.GetInstance();
                appInfo.Update();
                Api.ErrorInfo(common.SdDrive, appInfo.ToString());
                // An empty string tells afterCmuSelectProc to stop after the error dialog.
                return "";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "更新地図情報取得 END");
            }

        }
      
        private Boolean isUpdateAvailLimit()
      {
        // Any state other than Single returns true, so a missing card is not reported as an
        // expired deadline.
        Boolean ret = false;

         common.writeLog(common.ErrorLevel.Level3, "みなし年度と更新期限チェック START");
         //SD抜の場合は結果をtrueでかえす
         if (deviceState != _deviceState.Single)
         {
            return true;
         }
         try
         {
            //みなし年度・期限チェック
            XmlDocument xmlDoc = common.MiXml;
            string keyStr = "GEN[@model='7.0OV']/AREA/CONSIDER_YEAR_QUARTER";
            string consYrStr = xmlDoc.DocumentElement.SelectSingleNode(keyStr).InnerText;
            int iConsYrStr = int.Parse(consYrStr);

            // After the CONSIDER_YEAR_QUARTER node has parsed, the result is whatever the deadline
            // check gives. Any exception shows E999 and returns false.
            ret = isUpdateAvailLimit7GOV();
        }
         catch (Exception e)
         {
            common.writeLog(common.ErrorLevel.Level1, e.Message);
            common.writeLog(common.ErrorLevel.Level1, e.StackTrace);

            common.Trace = e.StackTrace;

            // 例外エラー対応
            string errmsg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)(common.SDState)]);
            dlg1ButtonsController pDlg1Controller = new dlg1ButtonsController(errmsg, "017");
                NSApplication.SharedApplication.RunModalForWindow (pDlg1Controller.Window);
            pDlg1Controller.Close ();
            pDlg1Controller.Dispose ();

            AppInfo appInfo = AppInfo.GetInstance();
            appInfo.Update(e.StackTrace);
            Api.ErrorInfo(common.SdDrive, appInfo.ToString());
            ret = false;
         }
         finally
         {
            common.writeLog(common.ErrorLevel.Level3, "みなし年度と更新期限チェック END[" + ret.ToString()+ "]");
         }
         return ret;
      }
      private Boolean isUpdateAvailLimit7GOV()
      {
         // KEY and KEY2 are read from the catalog and decoded by common.DecodeKey. KEY must parse
         // as an integer, and KEY2 is parsed as the time that counts as now.
         Boolean ret = false;
         common.writeLog(common.ErrorLevel.Level3, "7GOVみなし年度と更新期限チェック START");
         //SD抜の場合は結果をtrueでかえす
         if (deviceState != _deviceState.Single)
         {
            // As in isUpdateAvailLimit, having no single card counts as still within the deadline.
            return true;
         }
         try
         {
            //みなし年度・期限チェック
            XmlDocument xmlDoc = common.MiXml;
            string keyStr = xmlDoc.DocumentElement.SelectSingleNode("KEY").InnerText;
            string key2Str = xmlDoc.DocumentElement.SelectSingleNode("KEY2").InnerText;
            
            string consYrStr = common.DecodeKey(keyStr);
            string consDate = common.DecodeKey(key2Str);
            common.writeLog(common.ErrorLevel.Level3, "date:" + consYrStr);
            common.writeLog(common.ErrorLevel.Level3, "date2:" + consDate);
            int iConsYrStr = int.Parse(consYrStr);
            int iConsYrStrNow = 0;
            int iConsMonthStrNow = 0;
            int iConsDateStrNow = 0;

            common.writeLog(common.ErrorLevel.Level3, string.Format("intNowDateYearMonthDate:{0}", iConsYrStr));

            // DateTimeOffset comparison uses the UTC instant, so the two values compare correctly
            // even when their offsets differ.
            nowDateTime = DateTimeOffset.Parse(consDate, CultureInfo.InvariantCulture);

            common.writeLog(common.ErrorLevel.Level3, string.Format("nowDateTime:{0}", nowDateTime));
            common.writeLog(common.ErrorLevel.Level3, string.Format("downloadLimitDateTime:{0}", downloadLimitDateTime));
            
            // Equal instants count as still available, and the deadline is inclusive.
            if (downloadLimitDateTime >= nowDateTime)
            {
               ret = true;
            }

         }
         catch (Exception e)
         {
            common.writeLog(common.ErrorLevel.Level1, e.Message);
            common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
            common.Trace = e.StackTrace;
            // 例外エラー対応
            string errmsg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)(common.SDState)]);
            dlg1ButtonsController pDlg1Controller = new dlg1ButtonsController(errmsg, "017");
                    NSApplication.SharedApplication.RunModalForWindow (pDlg1Controller.Window);
            pDlg1Controller.Close();
            pDlg1Controller.Dispose();
            AppInfo appInfo = AppInfo.GetInstance();
            appInfo.Update(e.StackTrace);
            Api.ErrorInfo(common.SdDrive, appInfo.ToString());
            // An unreadable key, a parse failure or a missing node shows E999 and gives false,
            // which callers treat as an expired deadline.
            ret = false;
         }
         finally
         {
            common.writeLog(common.ErrorLevel.Level3, "7GOVみなし年度と更新期限チェック END[" + ret.ToString() + "]");
         }
         return ret;
    }

      /// <summary>
      /// 7GOV向け更新対象地図データ特定
      /// </summary>
      /// <param name="pSelectedCmuVersion">CMUバージョン</param>
      /// <param name="pUpdateLimitYear">地図更新期限年</param>
      /// <param name="pUpdateLimitMonth">地図更新期限月</param>
      /// <param name="pUpdateLimitDate">地図更新期限日</param>
      /// <param name="pUpdateYear">更新地図の年</param>
      /// <param name="pUpdateQuarter">更新地図の四半期</param>
      /// <param name="pUpdateNo">更新地図のNo</param>
      /// <returns>更新地図バージョン</returns>
      private string getUpdateMapVersion7GOV(string pSelectedCmuVersion, string pUpdateLimitYear, string pUpdateLimitMonth, string pUpdateLimitDate, ref string pUpdateYear, ref string pUpdateQuarter, ref string pUpdateNo)
      {
         common.writeLog(common.ErrorLevel.Level3, "7GOV向け更新対象地図データ特定");
         // Returns the update map version for the CMU at the deadline, and fills year (YEAR yyyy),
         // quarter (QUARTER no) and number (MAP no). Each output is cleared first, so every early
         // return leaves them empty.
         string updMapVersion = "";
         pUpdateYear = string.Empty;
         pUpdateQuarter = string.Empty;
         pUpdateNo = string.Empty;


         // The deadline is rebuilt as yyyymmdd for the log, e.g. "2030", "07", "09" gives
         // 20300709. Empty parts make int.Parse throw before the try block.
         int intUpdateLimit = int.Parse(pUpdateLimitYear) * 10000 + int.Parse(pUpdateLimitMonth) * 100 + int.Parse(pUpdateLimitDate);
         common.writeLog(common.ErrorLevel.Level3, string.Format("updateLimit:{0}", intUpdateLimit));

         // An empty current year means the card's version is not in the catalog, so no update
         // target is chosen.
         if (common.UpdateInfo.currentMapVersionYear == string.Empty)
         return string.Empty;
         try
         {
            // The node choice uses getDlLimitDate() rather than the parameters, so it relies on
            // the deadline fields.
            XmlNode node = MapInfoXml.getNewOrLimitDateMapNode7GOV(common.MiXml, pSelectedCmuVersion, getDlLimitDate());

            common.writeLog(common.ErrorLevel.Level3, "mapNode 取得");
            // 念のため、再度チェック処理
            if(isUpdateAvailLimit7GOV() == false)
            {
               // The deadline is checked again; if it has passed, the node found above is dropped
               // and empty is returned.
               return string.Empty;
            }
            updMapVersion = node.SelectSingleNode("MAP_VERSION").InnerText;
            common.writeLog(common.ErrorLevel.Level3, "updMapVersion : " + updMapVersion);
            // MAP's parent is QUARTER and QUARTER's parent is YEAR, matching the walk in
            // getCmuVersionList7GOV.
            XmlNode parentNodeLv3 = node.ParentNode;
            XmlNode parentNodeLv2 = parentNodeLv3.ParentNode;
            pUpdateYear = parentNodeLv2.Attributes["yyyy"].Value;
            common.writeLog(common.ErrorLevel.Level3, "pUpdateYear : " + pUpdateYear);
            pUpdateQuarter = parentNodeLv3.Attributes["no"].Value;
            common.writeLog(common.ErrorLevel.Level3, "pUpdateQuarter : " + pUpdateQuarter);
            pUpdateNo = node.Attributes["no"].Value;
            common.writeLog(common.ErrorLevel.Level3, "pUpdateNo : " + pUpdateNo);
            return updMapVersion;
         }
         catch (Exception ex)
         {
            common.writeLog(common.ErrorLevel.Level3, "Exception::");
            common.writeLog(common.ErrorLevel.Level1, ex.Message);
            common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);

            common.Trace = ex.StackTrace;

            // 例外エラー対応
            string errmsg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)(common.SDState)]);
            dlg1ButtonsController pDlg1Controller = new dlg1ButtonsController(errmsg, "017");
                    NSApplication.SharedApplication.RunModalForWindow (pDlg1Controller.Window);
            pDlg1Controller.Close ();
            pDlg1Controller.Dispose ();

            AppInfo appInfo = AppInfo.GetInstance();
            appInfo.Update(ex.StackTrace);
            Api.ErrorInfo(common.SdDrive, appInfo.ToString());
            return "";
         }
         finally
         {
            common.writeLog(common.ErrorLevel.Level3, "7GOV向け更新対象地図データ特定 END");
         }
      }


      /// <summary>
      /// 別地図バージョンデータ削除
      /// </summary>
      /// <param name="pUpdateVersion"></param>
      /// <param name="pCid"></param>
      /// <returns></returns>
      private Boolean deleteOhterMapVersionData(string pUpdateVersion, string pCid)
      {
         common.writeLog(common.ErrorLevel.Level3, "別地図バージョンデータ削除");
         try
         {
            common.writeLog(common.ErrorLevel.Level3, "一時ファイル保存先取得");
            // Reads the saved temporary folder from the progress file. With none, or with no
            // per-CID folder under it, there is nothing to delete and true is returned.
            string tmp = "";
            string saveDir = "";
            common.getProgState(ref tmp, ref saveDir);
            if (saveDir == "")
            {
               common.writeLog(common.ErrorLevel.Level3, "中断データなし");
               return true;
            }
            saveDir = getTempCidDir(saveDir);
            if (!Directory.Exists(saveDir))
            {
               return true;
            }

            // Every subfolder not named exactly after pUpdateVersion is removed. For example, with
            // folders A and B and version B, only A goes. The progress state for the CID is
            // deleted after each removal.
            string[] dirs = Directory.GetDirectories(saveDir);
            for (int i = 0; i < dirs.Length; i++)
            {
               if (dirs[i] != Path.Combine(saveDir, pUpdateVersion))
               {
                  common.writeLog(common.ErrorLevel.Level3, "フォルダ削除:" + dirs[i]);
                  NSFileManager.DefaultManager.Remove(dirs[i], out NSError error);
                        if(error != null){
                            // LocalizedFailureReason is preferred over the description when
                            // present. The error becomes an exception, which ends in the E999
                            // dialog and a false result.
                            string errorstr = error.LocalizedDescription;
                            if(error.LocalizedFailureReason != null)
                                errorstr = error.LocalizedFailureReason;
                            throw new Exception(errorstr);
                        }
                  progFile.deleteState(pCid);
               }

            }
            return true;
         }
         catch (Exception ex)
         {
            common.Trace = ex.StackTrace;

            common.writeLog(common.ErrorLevel.Level1, ex.Message);
            common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);

            // 例外エラー対応
            string errmsg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)(common.SDState)]);

            dlg1ButtonsController pDlg1Controller = new dlg1ButtonsController(errmsg, "017");
                    NSApplication.SharedApplication.RunModalForWindow (pDlg1Controller.Window);
            pDlg1Controller.Close ();
            pDlg1Controller.Dispose ();

            AppInfo appInfo = AppInfo.GetInstance();
            appInfo.Update(ex.StackTrace);
            Api.ErrorInfo(common.SdDrive, appInfo.ToString());
            return false;
         }
         finally
         {
            common.writeLog(common.ErrorLevel.Level3, "別地図バージョンデータ削除 END");
         }
      }



      /// <summary>
      /// 地図情報表示
      /// </summary>
      private void showMapInfo()
      {
         common.writeLog(common.ErrorLevel.Level3, "showMapInfo:開始");
            // Card items are made visible before the values are filled, so if an exception occurs
            // they stay visible with whatever had been set.
            setItemVisible(true);
            try
            {
               this.lblCmuVersion.StringValue = common.UpdateInfo.selectedCmuDisp;
                // With no deadline year the limit label is blank. Otherwise it shows the deadline
                // in local time, in the UI culture's full date with short time, followed by the
                // offset such as "+09:00".
                if(this.downloadLimitYear == string.Empty)
                {
                    this.lblUpdLimit.StringValue = string.Empty;
                }
                else
                {
                  this.lblUpdLimit.StringValue = downloadLimitDateTime.ToLocalTime().ToString("f", Thread.CurrentThread.CurrentUICulture) + "  " + downloadLimitDateTime.ToLocalTime().ToString("zzz", Thread.CurrentThread.CurrentUICulture);
                    // タイ語だけ NSDateFormatterを使う
                    if(common.CultureName == "th")
                    {

                      // For Thai, the date part is replaced by a Buddhist-calendar formatter in
                      // the system time zone; the offset suffix is kept.
                      NSDateFormatter formatter = new NSDateFormatter();
                      formatter.Calendar = new NSCalendar( NSCalendarType.Buddhist);
                      formatter.Locale = new NSLocale("th-TH");
                      formatter.TimeZone = NSTimeZone.SystemTimeZone;
                      formatter.DateFormat = "d MMMM y H:mm";

                      // Same local reference-date conversion as in getUpdMapInfoOV, giving the
                      // seconds NSDate expects.
                      DateTime localdt = System.TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(2001, 1, 1,0,0,0));
                      NSDate currentDate = NSDate.FromTimeIntervalSinceReferenceDate((downloadLimitDateTime - localdt).TotalSeconds);
                      string langStr = formatter.ToString(currentDate);
                      this.lblUpdLimit.StringValue = langStr + "  " + downloadLimitDateTime.ToLocalTime().ToString("zzz", Thread.CurrentThread.CurrentUICulture);

                    }
                    
                }
                
                
                this.lblUpdMapInfo.StringValue = common.UpdateInfo.updateMapInfo;
                // A current version that is not in the catalog shows nothing. A missing year or
                // quarter, or a restore-derived version, shows the unknown text. Otherwise it
                // shows "yyyyQn".
                if (common.UpdateInfo.currentMapVersionYear == string.Empty)
                {
                  this.lblMapVersion.StringValue = string.Empty;
                }
                else
                {
                  if(!string.IsNullOrEmpty(common.UpdateInfo.currentMapVersionYear) && !string.IsNullOrEmpty(common.UpdateInfo.currentMapVersionQuarter) && isRestoreVersion == false)
                     this.lblMapVersion.StringValue = common.UpdateInfo.currentMapVersionYear + "Q" + common.UpdateInfo.currentMapVersionQuarter;
                  else
                     this.lblMapVersion.StringValue = Resources.StrUnknownData;
                }
                if (common.UpdateInfo.updateMapVersion != string.Empty)
                {
               common.writeLog(common.ErrorLevel.Level3, "updateMapVersionYear:" + common.UpdateInfo.updateMapVersionYear);
               common.writeLog(common.ErrorLevel.Level3, "updateMapVersionMonth:" + common.UpdateInfo.updateMapVersionQuarter);

               common.writeLog(common.ErrorLevel.Level3, "currentMapVersionYear:" + common.UpdateInfo.currentMapVersionYear);
               common.writeLog(common.ErrorLevel.Level3, "currentMapVersionMonth:" + common.UpdateInfo.currentMapVersionQuarter);

               // Versions compare as year*100 + quarter. For example, 2030 Q2 is 203002 and 2029
               // Q4 is 202904, so an update exists.
               int iUpdateMapVersion = int.Parse(common.UpdateInfo.updateMapVersionYear) * 100 + int.Parse(common.UpdateInfo.updateMapVersionQuarter);
               int iCurrentMapVersion = int.Parse(common.UpdateInfo.currentMapVersionYear) * 100 + int.Parse(common.UpdateInfo.currentMapVersionQuarter);
               
               int currentAllMapVersionYearInt;
               int.TryParse(currentAllMapVersionYear, out currentAllMapVersionYearInt);

               // A restore-derived version always shows an update, whatever the numbers say.
               if (((iUpdateMapVersion > iCurrentMapVersion) || isRestoreVersion == true))
               {
                  this.lblUpdExists.StringValue = Resources.StrUpdExists;
                  this.lblMapVersionAft.StringValue = common.UpdateInfo.updateMapVersionYear + "Q" + common.UpdateInfo.updateMapVersionQuarter;
               }
               else
               {
                  this.lblUpdExists.StringValue = Resources.StrUpdNotExists;
                  this.lblMapVersionAft.StringValue = "-";
               }

            }
            else
            {
               this.lblUpdExists.StringValue = Resources.StrUpdNotExists;
                  this.lblMapVersionAft.StringValue = "-";

                }
               
            }
            catch (Exception e)
            {
               common.Trace = e.StackTrace;
               common.writeLog(common.ErrorLevel.Level1, e.Message);
               common.writeLog(common.ErrorLevel.Level1, e.StackTrace);

               string errmsg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)(common.SDState)]);
               // 例外エラー対応
               dlg1ButtonsController pDlg1Controller = new dlg1ButtonsController(errmsg, "017");
                NSApplication.SharedApplication.RunModalForWindow (pDlg1Controller.Window);
               pDlg1Controller.Close ();
               pDlg1Controller.Dispose ();

               AppInfo appInfo = AppInfo.GetInstance();
               appInfo.Update(e.StackTrace);
               Api.ErrorInfo(common.SdDrive, appInfo.ToString());
            }
            finally
            {
               common.writeLog(common.ErrorLevel.Level3, "showMapInfo:終了");
            }
      }
      /// <summary>
      /// 更新再開可否確認
      /// 再開しない場合は中断データを削除する
      /// </summary>
      /// <param name="saveDir">保存先</param>
      /// <param name="bkupDir">バックアップ先</param>
      /// <returns>true:中断データを破棄した</returns>
      private Boolean resumeConfirm(string saveDir, string bkupDir)
      {
         common.writeLog(common.ErrorLevel.Level3, "更新再開確認画面表示");

         // Card checks are blocked during the dialog and the deletion, so a mount event cannot
         // rerun sdCK meanwhile. They are allowed again in the finally block and after the if.
         this.IsDeviceCheckAvail = false;
         Boolean ret = false;
         dlgResumptionConfController dlgController = new dlgResumptionConfController();
         var result = NSApplication.SharedApplication.RunModalForWindow (dlgController.Window);
         dlgController.Close ();
         dlgController.Dispose ();
         // Only a NO answer deletes data, in this order: the per-CID temporary folder, the backup
         // folder if one was given, then the progress state. Any other answer keeps everything and
         // returns false.
         if (result == dlgResumptionConfController.NO)
         {
            ret = true;
            try
            {
               // データを削除
               // 中断データが保存されているトップパスを取得する。
               string delPath = getTempCidDir(saveDir);
               // Missing folders are skipped. A removal error becomes an exception and leads to
               // the E999 dialog, but true is still returned.
               if (Directory.Exists(delPath))
               {
                  NSFileManager.DefaultManager.Remove(delPath, out NSError error);
                        if(error != null){
                            string errorstr = error.LocalizedDescription;
                            if(error.LocalizedFailureReason != null)
                                errorstr = error.LocalizedFailureReason;
                            throw new Exception(errorstr);
                        }
               }

               if (!string.IsNullOrEmpty(bkupDir))
               {
                  if (Directory.Exists(bkupDir))
                  {
                    NSFileManager.DefaultManager.Remove(bkupDir, out NSError error);
                        if(error != null){
                            string errorstr = error.LocalizedDescription;
                            if(error.LocalizedFailureReason != null)
                                errorstr = error.LocalizedFailureReason;
                            throw new Exception(errorstr);
                        }
                        common.writeLog(common.ErrorLevel.Level3, "バックアップフォルダ削除");
                  }
                  else
                  {
                     common.writeLog(common.ErrorLevel.Level3, "バックアップフォルダフォルダ無し");
                  }
                  // v2.0対応 中断データを削除した際にバックアップ情報を初期化
                  common.UpdateInfo.execBackUpName = "-";
                  // Backup info is reset only when a backup folder was passed, which
                  // confProgStateOV does for the Backup state.
                  common.UpdateInfo.execBackUpPath = "";
                  common.UpdateInfo.skipBkup = false;
               }
               // The progress state is cleared for the card's CID whether or not a backup folder
               // existed.
               progFile.deleteState(common.SdDrive.strCid);
            }
            catch (Exception ex)
            {
               common.writeLog(common.ErrorLevel.Level1, ex.Message);
               common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);

               common.Trace = ex.StackTrace;

               // 例外エラー対応
               string errmsg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)(common.SDState)]);
               
               dlg1ButtonsController pDlg1Controller = new dlg1ButtonsController(errmsg, "017");
                NSApplication.SharedApplication.RunModalForWindow (pDlg1Controller.Window);
               pDlg1Controller.Close ();
               pDlg1Controller.Dispose ();
                AppInfo appInfo = AppInfo.GetInstance();
                appInfo.Update(ex.StackTrace);
                Api.ErrorInfo(common.SdDrive, appInfo.ToString());      
            }
            finally
            {
               // Re-enables card checks even when the deletion failed.
               this.IsDeviceCheckAvail = true;
            }
         }
         //SDチェック許可
         this.IsDeviceCheckAvail = true;
         return ret;
      }
      /// <summary>
      /// 現行地図バックアップ確認
      /// </summary>
      private void backupConf()
      {
         common.writeLog(common.ErrorLevel.Level3, "復元確認");

         // Reloads updateInfo.csv from the folder on screen. A false result stops quietly, and an
         // exception shows E999 and stops.
         string fileName = Path.Combine(getTempCidDir(this.txtTmpFilePath.StringValue), "updateInfo.csv");
         bool pRc;
         try
         {
            pRc = common.UpdateInfo.getUpdateData(fileName);
            if (!pRc)
            {
               return;
            }
         }
         catch (Exception ex)
         {
            common.Trace = ex.StackTrace;

            common.writeLog(common.ErrorLevel.Level1, ex.Message);
            common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
            // 例外エラー対応
            string errmsg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)(common.SDState)]);
            dlg1ButtonsController pDlg1Controller = new dlg1ButtonsController(errmsg, "017");
                    NSApplication.SharedApplication.RunModalForWindow (pDlg1Controller.Window);
            pDlg1Controller.Close ();
            pDlg1Controller.Dispose ();

         AppInfo appInfo = AppInfo.GetInstance();
         appInfo.Update(ex.StackTrace);
         Api.ErrorInfo(common.SdDrive, appInfo.ToString());
            return;
         }

         // The screen is refreshed first. Card checks are then blocked while the update VLF is
         // fetched and the backup files are counted.
         showMapInfo();
         IsDeviceCheckAvail = false;

         string tmpDir = "";
         string saveDir = "";
         common._progState prog = common.getProgState(ref tmpDir, ref saveDir);
         string currentMapInfo = getTempCidDir(saveDir);
         string bkupMapInfo = common.UpdateInfo.execBackUpPath;
         Boolean isMapWrited = Directory.Exists(bkupMapInfo);
         int fileCnt = 0;
         // The update VLF is requested only before the deadline. Any code other than "0" and
         // "E001-001" ends the method.
         if (this.isUpdateAvailLimit7GOV() == true)
         {
            string retErrCD = getVlf(common.Token, common.UpdateInfo.updateMapVersion, ref common.Vlf, ref common.VlfCheckSum);
            if (!(retErrCD.Equals("0")) && !(retErrCD.Equals("E001-001")))
            {
               return;
            }
         }

         // Counts the files of an existing backup folder, up to FileUtil.ListCountMax.
         if (isMapWrited)
         {
            int counter = 0;
           fileCnt = FileUtil.GetAllFilesInfo(bkupMapInfo, ref counter, FileUtil.ListCountMax, false).Count;
         }
         IsDeviceCheckAvail = true;
      }

      /// <summary>
      /// 再開確認
      /// </summary>
      private void confResumption()
      {
         common.writeLog(common.ErrorLevel.Level3, "再開確認");
         // Acts only for a single card.
         if (deviceState != _deviceState.Single)
         {
         }
         else
         {
            string tmpDir = "";
            string savedir = "";
            common.getProgState(ref tmpDir, ref savedir);
            String sdDir = getTempCidDir(savedir);
            // A progress file that points to a folder which no longer exists is cleared, along
            // with the progress state for the CID.
            if (savedir != string.Empty)
            {
               if (!Directory.Exists(savedir))
               {
                  savedir = "";
                  tmpDir = "";
                  progFile.deleteState(common.SdDrive.strCid);
               }
            }
            common.writeLog(common.ErrorLevel.Level3, "進捗ファイルの一時フォルダ:" + savedir);
            // Progress saved under a folder other than the one on screen has its application
            // subfolder deleted along with the progress state, so the update starts fresh in the
            // chosen folder.
            if (savedir != "" && savedir != this.txtTmpFilePath.StringValue)
            {
               common.writeLog(common.ErrorLevel.Level3, "進捗データ有り、一時保存フォルダが画面と異なる");
                    // The application subfolder name is the bundle file name without its
                    // extension, e.g. "Name.app" gives "Name".
                    string lang = NSBundle.MainBundle.BundlePath;

                    String app_path = lang.Substring(lang.LastIndexOf("/") + 1);
                    app_path = app_path.Substring(0, app_path.LastIndexOf("."));

                    string tmpPath = savedir + "/" + app_path + "/";
               // 中断データ１つ分の一時データを削除処理
               try
               {
                  if (Directory.Exists(tmpPath))
                  {
                     NSFileManager.DefaultManager.Remove(tmpPath, out NSError error);
                        if(error != null){
                            string errorstr = error.LocalizedDescription;
                            if(error.LocalizedFailureReason != null)
                                errorstr = error.LocalizedFailureReason;
                            throw new Exception(errorstr);
                        }
                  }
                  progFile.deleteState(common.SdDrive.strCid);
               }
               catch (Exception ex)
               {
                  common.writeLog(common.ErrorLevel.Level1, ex.Message);
                  common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                   AppInfo appInfo = AppInfo.GetInstance();
                appInfo.Update(ex.StackTrace);
                Api.ErrorInfo(common.SdDrive, appInfo.ToString());
               }
            }
            common.writeLog(common.ErrorLevel.Level3, "再開確認 END");
         }
      }
      /// <summary>
      /// 地図バージョンをみて、最新バージョンであればtrue
      /// </summary>
      /// <returns>true:最新</returns>
      private Boolean isLatestMapVersion()
      {
         // Returns true when no update is needed. No single card gives false, no update year gives
         // true, and a restore-derived version gives false.
         if (deviceState != _deviceState.Single)
         {
            return false;
         }
         else if (common.UpdateInfo.updateMapVersionYear == null || common.UpdateInfo.updateMapVersionYear == string.Empty)
         {
            // 更新版地図バージョン（年）がなければ最新扱い
            return true;
         }
         else if (isRestoreVersion)
         {
            common.writeLog(common.ErrorLevel.Level3, "RESTOREで取得したバージョンのため、上書き可能");
            return false;
         }
         else
         {
            // みなし年度とSD情報年度を比較する
            int iCurrentAllMapVersionYear = 0;
            int conQuarter = 0;
            int currentMapVersionYear = 0;
            int currentMapVersionMonth = 0;
            int updateMapVersionYear = 0;
            int updateMapVersionMonth = 0;

            int.TryParse(currentAllMapVersionYear, out iCurrentAllMapVersionYear);
            int.TryParse(common.UpdateInfo.currentMapVersionQuarter, out currentMapVersionMonth);
            int.TryParse(common.UpdateInfo.updateMapVersionQuarter, out updateMapVersionMonth);
            int.TryParse(common.UpdateInfo.currentMapVersionYear, out currentMapVersionYear);
            int.TryParse(common.UpdateInfo.updateMapVersionYear, out updateMapVersionYear);

            // Same year*100 + quarter scheme as showMapInfo. Parts that do not parse count as 0.
            int iCurrentMapVersion = currentMapVersionYear * 100 + currentMapVersionMonth;
            int iUpdateMapVersion = updateMapVersionYear * 100 + updateMapVersionMonth;

            // A lower currentAllMapVersionYear than conQuarter means an update is allowed, a
            // higher one means latest. Equal values compare the map versions.
            if (iCurrentAllMapVersionYear < conQuarter)
            {
               common.writeLog(common.ErrorLevel.Level3, "SDが旧年度のため、更新可能");
               return false;
            }
            else if (iCurrentAllMapVersionYear == conQuarter)
            {
               if (common.IsCorruptedCurrentMap)
               {
                  return false;
               }
               else if (iCurrentMapVersion < iUpdateMapVersion)
               {
                  return false;
               }
               else
               {
                  // When the map is not corrupt and already at or past the update version, W001
                  // asks whether to update again. YES returns false, so the update continues.
                  string strMsg = messages.getMsg("W001");
                  dlg2ButtonsController pDlg2Controller = new dlg2ButtonsController(strMsg,
                                                                                     Resources.BtnTxtUpdateAgain,
                                                                                     Resources.BtnTxtAbort,"020");
                  var result = NSApplication.SharedApplication.RunModalForWindow (pDlg2Controller.Window);

                  pDlg2Controller.Close ();
                  pDlg2Controller.Dispose ();

                  if (result == dlg2ButtonsController.YES)
                  {
                     return false;
                  }
                  return true;
               }
            }
            else
            {
               return true;
            }
         }
      }

        /// <summary>
        /// 更新開始notify
        /// </summary>
        /// <returns></returns>
        private bool updateStartNotify()
      {
        string selCmuVer;
        // Turns the selected CMU range into its version name. A failure shows E999 and stops the
        // update.
        string errCd = common.getCmuVersionName(common.UpdateInfo.selectedCmuDisp, out selCmuVer);

            if (!errCd.Equals("0"))
            {
                string msg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)(common.SDState)]);
                dlg1ButtonsController pDlg1Controller = new dlg1ButtonsController(msg, "017");
                    NSApplication.SharedApplication.RunModalForWindow (pDlg1Controller.Window);
               pDlg1Controller.Close ();
               pDlg1Controller.Dispose ();
                return false;
            }

         string carId = common.CidHash;
         // Tells the server that the update starts for the car's CID hash, current map version and
         // CMU name. Only "0" counts as success here, and other codes are reported through
         // serverErrorProc.
         string errCD = Api.StartDataUpdate(carId, common.UpdateInfo.currentMapVersion, selCmuVer);
         if (!errCD.Equals("0"))
         {
               common.serverErrorProc(errCD, "007", false);
               return false;
         }
         return true;

      }


      /// <summary>
      /// SD-vin情報取得
      /// </summary>
      /// <param name="pVin">VINあり:1, VINファイルあり:0, VINファイルなし:2</param>
      /// <returns>true:処理成功 false:処理異常</returns>
      private bool getSDVinInfo(ref int pVin)
      {
         common.writeLog(common.ErrorLevel.Level3, "SD-vin情報取得");
         // Encodes the VIN state as 1 when getSDInfo found a non-initial VIN, 0 when LCINFO.KWI
         // exists but is initial, and 2 when it is missing. The return value is getSDInfo's
         // result.
         Boolean isSDVin = false;
         String mapVersion = String.Empty;
         bool ret = getSDInfo(ref mapVersion, ref isSDVin);
         if (isSDVin == true)
         {
            pVin = 1;
         }
         else
         {
            common.writeLog(common.ErrorLevel.Level3, "Vin確認");
            byte[] buff = new byte[4096];

            string vinFileName = common.SdDrive.firstDriver + "/" + "LCINFO.KWI";

            if (!File.Exists(vinFileName))
            {
               // VINファイルなし
               pVin = 2;
               common.writeLog(common.ErrorLevel.Level3, "Vin無し(LCINFO.KWIファイル無し)");
            }
            else
            {
                    pVin = 0;
            }
         }

         common.writeLog(common.ErrorLevel.Level3, "pVin[" + pVin + "] result[" + ret + "]");
         common.writeLog(common.ErrorLevel.Level3, "SD-vin情報取得");
         return ret;

      }

        /// <summary>
        /// SD情報取得
        /// SDカードから地図バージョン、vinを取得
        /// </summary>
        /// <param name="pMapVersion">地図バージョン</param>
        /// <param name="pExistsVin">SD挿入時vinあり:true, VINやSDなし:false</param>
        /// <returns>true:処理成功 false:処理異常</returns>
        private Boolean getSDInfo(ref string pMapVersion, ref Boolean pExistsVin)
        {
          common.writeLog(common.ErrorLevel.Level3, "SD情報取得");
            try
            {
                // SDカードマウントの確認
                if (!Directory.Exists(common.SdDrive.firstDriver) && common.SdDrive.firstDriver != "/dev/null")
                {
                    // 途中でSDが抜かれたら処理しない
                    return false;
                }

                // プロパティファイル存在確認
                common.writeLog(common.ErrorLevel.Level3, "地図バージョン取得");
                // Before this, a missing card root returns false without a dialog, unless the root
                // is /dev/null. The version is then read from MAP/map/baseversion.properties on
                // the card.
                string fileName = Path.Combine(common.SdDrive.firstDriver, "MAP/map/baseversion.properties");
                // The current year, quarter and version are cleared first, so a failed read cannot
                // leave values from the previous card.
                common.UpdateInfo.currentMapVersionYear = string.Empty;
            common.UpdateInfo.currentMapVersionQuarter = string.Empty;
                common.UpdateInfo.currentMapVersion = string.Empty;
               if (File.Exists(fileName))
               {
                  try
               {
                  // プロパティファイル読込・地図バージョン取得
                  pMapVersion = common.GetMapVersion(fileName);
               }
               catch (Exception)
               {
                  // An unreadable properties file counts as no version, the same as a missing
                  // file.
                  pMapVersion = "";
               }
                }
                else
                {
                    pMapVersion = string.Empty;
                }
                // The per-drive cache is written even when empty. getDispInfo7G, getDispInfo7G2
                // and getRe read it later.
                common.DriveMapVersion[common.SdDrive.firstDriver] = pMapVersion;

                common.writeLog(common.ErrorLevel.Level3, "Vin確認");
            byte[] buff;

            // ＶＩＮ(LCINFO.KWI)
            string vinFileName = common.SdDrive.firstDriver + "/" + "LCINFO.KWI";

            // A missing LCINFO.KWI means no VIN.
            if (!File.Exists(vinFileName))
            {
               // VINファイルなし
               pExistsVin = false;
               common.writeLog(common.ErrorLevel.Level3, "Vin無し(LCINFO.KWIファイル無し)");
            }
            else
            {
               common.writeLog(common.ErrorLevel.Level3, "LCINFO.KWIからcode取得");
               using (FileStream vinFs = new FileStream(vinFileName, FileMode.Open, FileAccess.Read) )
               {
                  buff = new byte[vinFs.Length];
                  vinFs.Read(buff, 0, (int)vinFs.Length);
                  vinFs.Close();
               }
               // The whole file is read into memory. libNavCX.fs_nav_SDCpyGrdInitChk returning 0
               // means the content still holds its initial value, so there is no VIN.
               if (libNavCX.fs_nav_SDCpyGrdInitChk(buff) == 0)
               {
                  common.writeLog(common.ErrorLevel.Level3, "Vin無し(初期値)");
                  // VIN空き
                  pExistsVin = false;
               }
               else
               {
                  common.writeLog(common.ErrorLevel.Level3, "Vin有り(初期値でない)");
                  pExistsVin = true;
               }
            }
            return true;
         }
         catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);

                common.Trace = e.StackTrace;

                // 例外エラー対応
                string errmsg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)(common.SDState)]);
                dlg1ButtonsController pDlg1Controller = new dlg1ButtonsController(errmsg, "017");
                    NSApplication.SharedApplication.RunModalForWindow (pDlg1Controller.Window);
                pDlg1Controller.Close ();
                pDlg1Controller.Dispose ();

                // Exceptions show E999 and return false. This handler sends no error report.
                return false;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "SD情報取得 END");
            }
        }


      /// <summary>
      /// 年度内の最新MAPノードを取得する
      /// </summary>
      /// <param name="pYearNode">年度ノード</param>
      /// <returns>最新MAPノード</returns>
      public XmlNode getLatestMapNode(XmlNode pYearNode)
        {
          common.writeLog(common.ErrorLevel.Level3, "年度内最新MAPノード取得");
            try
            {
            common.writeLog(common.ErrorLevel.Level3, "pYearNode node:");
            // Picks, among the MAP children, the one with the largest MAP_VERSION text.
            XmlNodeList nodeLst = pYearNode.SelectNodes("MAP");

                /*ノードが１つの場合のみ*/
               if (nodeLst.Count == 1)
               {
                  return nodeLst[0];
               }

               int maxMapIdx = 0;
               // With no MAP children, nodeLst[0] throws; the exception is logged and rethrown.
               string maxMapVerStr = nodeLst[0].SelectSingleNode("MAP_VERSION").InnerText;
               for (int i = 1; i < nodeLst.Count; i++)
               {
                  String forChkStr = nodeLst[i].SelectSingleNode("MAP_VERSION").InnerText;
                  // String comparison, not numeric, so "B2" beats "A9" and "10" sorts below "9".
                  // Ties keep the first node.
                  if (forChkStr.CompareTo(maxMapVerStr) > 0)
                  {
                 maxMapVerStr = forChkStr;
                 maxMapIdx = i;
                  }
               }

                return nodeLst[maxMapIdx];
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "年度内最新MAPノード取得 END");
            }
      }
      /// <summary>
      /// 7G 年度内の最新MAPノードを取得する
      /// </summary>
      /// <param name="pYearNode">年度ノード</param>
      /// <returns>最新MAPノード</returns>
      public XmlNode getLatestMapNode7G( XmlNode pYearNode)
      {
         common.writeLog(common.ErrorLevel.Level3, "7G年度内最新MAPノード取得");
         try
         {
            XmlNode nodeMonth = null;
            // 指定年度の月を取得する。取得した月で最大月の月ノードを使う
            int maxIdxMonth = 0;

            // Chooses the MONTH with the largest mm attribute, e.g. months 3, 11 and 7 pick 11.
            // Ties keep the first, and a single month uses index 0.
            XmlNodeList nodeLstMonth = pYearNode.SelectNodes("MONTH");
            
            if (nodeLstMonth.Count == 1)
            {
                    nodeMonth =  nodeLstMonth[0];
            }
            else
            {
               int maxIdxMonth2 = 0;
               maxIdxMonth2 = int.Parse(nodeLstMonth[0].Attributes["mm"].Value);
               for (int i = 1; i < nodeLstMonth.Count; i++)
               {
                  int tmp = int.Parse(nodeLstMonth[i].Attributes["mm"].Value);
                  if (maxIdxMonth2 < tmp)
                  {
                     maxIdxMonth2 = tmp;
                     maxIdxMonth = i;
                  }
               }
            }
                
               
            // 月ノードの下にぶら下がっている全ての地図ノードを取得する
            XmlNodeList nodeLstMap = nodeLstMonth[maxIdxMonth].SelectNodes("MAP");


            // 1つしかなければその地図ノードを返す。
            if (nodeLstMap.Count == 1)
            {
                    return nodeLstMap[0];
            }
                int maxIdxMap = 0;
                // Within that month, the MAP with the largest numeric no wins. An empty list
                // throws, and the exception is logged and rethrown.
                int maxMapId = int.Parse(nodeLstMap[0].Attributes["no"].Value);
                for (int i = 1; i < nodeLstMap.Count; i++)
                {
                    int tmp = int.Parse(nodeLstMap[i].Attributes["no"].Value);
                    if (tmp > maxMapId)
                    {
                        maxMapId = tmp;
                        maxIdxMap = i;
                    }
                }

            // 複数あれば、地図IDが最も大きい地図ノードを返す。
            return nodeLstMap[maxIdxMap];
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "7G年度内最新MAPノード取得 END");
            }
        }

      /// <summary>
      /// 7G 年度内の最新リリースMAPノードを取得する
      /// </summary>
      /// <param name="pYearNode">年度ノード</param>
      /// <param name="currentRelease">みなし年月</param>
      /// <param name="updateLimitDate">地図更新期限</param>
      /// <returns>最新リリースMAPノード</returns>
      public XmlNode getLatestReleasedMapNode7G(XmlNode pYearNode, int currentRelease, int updateLimitDate)
      {
         common.writeLog(common.ErrorLevel.Level3, "7G年度内最新リリースMAPノード取得");
         XmlNode retMapNode = null;
         try
         {
            // Selects only MAP nodes that have a MAP_RELEASE_DATE child, by stepping back up to
            // the parent with "..".
            XmlNodeList nodeLstMap = pYearNode.SelectNodes("MONTH/MAP/MAP_RELEASE_DATE/..");

            if (nodeLstMap.Count == 1)
            {
                    //MAP_RELEASE_DATEのみ
               string tmp = nodeLstMap[0].SelectSingleNode("MAP_RELEASE_DATE").InnerText;
               int tmpInt = int.Parse(tmp);
                    
               // The release value is a yyyymmdd integer; dividing by 100 gives yyyymm to compare
               // with currentRelease, e.g. 20300709 / 100 = 203007. It is skipped if that is later
               // than currentRelease or if the full value is later than updateLimitDate.
               if(currentRelease < (tmpInt / 100))
               {
                  common.writeLog(common.ErrorLevel.Level3, "みなし年月以降の設定のため取得しない。みなし[" + currentRelease + "]、リリース[" + tmp + "]");
               }else if(updateLimitDate < tmpInt){
                  common.writeLog(common.ErrorLevel.Level3, "地図更新期限以降の設定のため取得しない。期限[" + updateLimitDate + "]、リリース[" + tmp + "]");
               }else{
                  retMapNode = nodeLstMap[0];
               }
            }
            else{
               // With several candidates, the last qualifying node in document order wins, not the
               // newest.
               for (int i = 0; i < nodeLstMap.Count; i++)
                {
                  string tmp = nodeLstMap[i].SelectSingleNode("MAP_RELEASE_DATE").InnerText;
                  int tmpInt = int.Parse(tmp);   
                  if(currentRelease < (tmpInt / 100) )
                  {
                        common.writeLog(common.ErrorLevel.Level3, "みなし年月以降の設定のため取得しない。みなし[" + currentRelease + "]、リリース[" + tmp + "]");
                  }else if(updateLimitDate < tmpInt){
                        common.writeLog(common.ErrorLevel.Level3, "地図更新期限以降の設定のため取得しない。期限[" + updateLimitDate + "]、リリース[" + tmp + "]");
                  }else{
                  retMapNode = nodeLstMap[i];
                  }
                }
            }

            // Null when no node qualifies.
            return retMapNode;
         }
         catch (Exception ex)
         {
            common.writeLog(common.ErrorLevel.Level1, ex.Message);
            common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
            throw;
         }
         finally
         {
            common.writeLog(common.ErrorLevel.Level3, "7G年度内最新リリースMAPノード取得 END");
         }
      }
        public string getTempCidDir(string pTempDir)
        {
            // Builds "<temp>/<app name>/<MD5 of common.st plus the card CID>", where the app name
            // is the bundle file name without extension. common.SdDrive must be set.
            string lang = NSBundle.MainBundle.BundlePath;

            String app_path = lang.Substring(lang.LastIndexOf("/") + 1);
            app_path = app_path.Substring(0, app_path.LastIndexOf("."));
            return pTempDir + "/" + app_path + "/" + common.MD5(common.st + common.SdDrive.strCid);
        }

      /// <summary>
      /// バックアップ用一時フォルダ取得
      /// </summary>
      /// <param name="pTempDir"></param>
      /// <returns></returns>
      public string getTempBkupCidDir(string pTempDir)
        {
            // Backups go to "<temp>/<assembly name>/BkupData/<CID hash>". This uses the assembly
            // name, not the bundle name that getTempCidDir uses.
            return Path.Combine(Path.Combine(this.getTempAppDir(pTempDir), "BkupData"), common.CidHash);
        }

      /// <summary>
      /// アプリ用一時フォルダ取得
      /// </summary>
      /// <param name="pTempDir"></param>
      /// <returns></returns>
      public string getTempAppDir(string pTempDir)
        {
            // The executing assembly's file name without extension, e.g. "App.exe" gives "App".
            string asm = System.Reflection.Assembly.GetExecutingAssembly().Location;

            String app_path = asm.Substring(asm.LastIndexOf("/") + 1);
            app_path = app_path.Substring(0, app_path.LastIndexOf("."));

            return pTempDir + "/" + app_path;
        }

        /// <summary>
        /// 空き容量チェック
        /// </summary>
        /// <param name="pTempDir">一時ディレクトリ</param>
        /// <param name="pDownloadFileSize">ダウンロードファイルサイズ</param>
        /// <returns></returns>
        private Boolean ckFreeSpace(string pTempDir, ref float pDownloadFileSize, Boolean isBkupSkip, Boolean isBkupOnly)
        {
         common.writeLog(common.ErrorLevel.Level3, "空き容量チェック");
         // Having no single card passes the check.
         if (deviceState != _deviceState.Single)
            {
                return true;
            }

            long latestMapSize = 0;
            long compressMapSize = 0;
            // For backup-only runs, the download size stays 0, so only the backup and the margin
            // count.
            if (!isBkupOnly)
            {
           //今回ダウンロード予定の圧縮ファイル全ての合計サイズ
           if (!getMapSize(out latestMapSize, out compressMapSize))
              return false;
        }
            //compressMapSizeからGiB換算（小数点以下切り上げ）
            pDownloadFileSize = (float)ToRoundUp(compressMapSize / Math.Pow(2, 30), 1);
            // The reported size is in GiB, rounded up to one decimal, e.g. 2.31 GiB becomes 2.4.
            common.writeLog(common.ErrorLevel.Level3, "ダウンロード地図サイズ:" + pDownloadFileSize + "(GB)");
            float bkupMapSize;
            long bkupMap;
            // The backup size is the whole card tree under firstDriver, leaving out system and
            // temporary items. With backup skipped it counts as 0.
            if (!isBkupSkip)
            {

                DirectoryInfo bkupDrive = new DirectoryInfo(common.SdDrive.firstDriver);
                bkupMap = GetDirectorySize(bkupDrive);
                bkupMapSize = (float)ToRoundUp(bkupMap / Math.Pow(2, 30), 1);
            common.writeLog(common.ErrorLevel.Level3, "バックアップ地図サイズ:" + bkupMapSize + "(GB)");
            }
            else
            {
                bkupMap = 0;
                bkupMapSize = 0;
            }
            common.writeLog(common.ErrorLevel.Level3, "バックアップ地図サイズ:" + bkupMapSize + "(GB)");
            Settings settings = new Settings();
            // The multiplier from settings is only logged.
            float rate = settings.MultipleRate;
            common.writeLog(common.ErrorLevel.Level3, "掛け率:" + rate);
            string tempDir = getTempCidDir(pTempDir);
            // Bytes needed = download + backup + a 0.8 GiB margin. For example, a 3 GiB download
            // with a 1 GiB backup needs 4.8 GiB.
            long requiredFreeSpaceByte = (long)((compressMapSize) + (bkupMap) + 0.8 * Math.Pow(2, 30));
            //更新先フォルダにバージョンフォルダがあれば、その分を必要容量から差し引く


            if (Directory.Exists(Path.Combine(tempDir, common.UpdateInfo.updateMapVersion)))
            {
                common.writeLog(common.ErrorLevel.Level3, "一時フォルダ有り)");

                // Data already downloaded for the update version, plus a nested folder named after
                // the current version if present, is subtracted. For example, 4.8 GiB needed with
                // 2 GiB present leaves 2.8 GiB.
                long tempFileSize = GetDirectorySize(new DirectoryInfo(Path.Combine(tempDir, common.UpdateInfo.updateMapVersion)));
               //バックアップフォルダの追加処理
               if (Directory.Exists(tempDir + "/" + common.UpdateInfo.updateMapVersion + "/" + common.UpdateInfo.currentMapVersion  ))
               {
                  tempFileSize += GetDirectorySize(new DirectoryInfo(tempDir + "/" + common.UpdateInfo.updateMapVersion + "/" + common.UpdateInfo.currentMapVersion));
               }
                float tempFileSizeFloat = (float)ToRoundUp(tempFileSize / Math.Pow(2, 30), 1) ;
                common.writeLog(common.ErrorLevel.Level3, "一時ファイルサイズ:" + tempFileSizeFloat + "(GB)");
                //今回のダウンロードで必要なファイルサイズ
                requiredFreeSpaceByte = requiredFreeSpaceByte - tempFileSize;
            }
            else
            {
                common.writeLog(common.ErrorLevel.Level3, "一時フォルダ無し(新地図データ)");
            }
            float requiredFreeSpaceByteFloat = (float)ToRoundUp(requiredFreeSpaceByte / Math.Pow(2, 30), 1);
            common.writeLog(common.ErrorLevel.Level3, "必要空き容量:" + requiredFreeSpaceByteFloat + "(GB)");

            //空き容量取得
            NSFileSystemAttributes attr = NSFileManager.DefaultManager.GetFileSystemAttributes(pTempDir, out NSError error);
            
            // Free size of the volume that holds pTempDir, taken from its file system attributes.
            long freeSpace = (long)attr.FreeSize;
            
            // 20190928byte→GiBの表示切り替え
            float freeSpaceFloat = (float)ToRoundUp(freeSpace / Math.Pow(2, 30), 1);
            common.writeLog(common.ErrorLevel.Level3, "一時ファイル空き容量:" + freeSpaceFloat + "(GB)");

            // When space is short, E004 shows the rounded need in GiB and the method returns
            // false.
            if (freeSpace < requiredFreeSpaceByte)
            {
                string strMsg = ToRoundUp(requiredFreeSpaceByte / Math.Pow(2, 30), 1).ToString();
                string strMessage = messages.getMsg("E004").Replace("%1", strMsg);
                dlg1ButtonsController pDlg1Controller = new dlg1ButtonsController(strMessage, "017");
                    NSApplication.SharedApplication.RunModalForWindow (pDlg1Controller.Window);
                pDlg1Controller.Close ();
                pDlg1Controller.Dispose ();
                return false;
            }
            else
            {
                return true;
            }
        }
      /// <summary>
      /// 新地図サイズ・ダウンロード地図サイズ取得
      /// </summary>
      /// <param name="pLatestMapSize"></param>
      /// <param name="pCompressMapSize"></param>
      /// <returns></returns>
      private Boolean getMapSize(out long pLatestMapSize, out long pCompressMapSize)
      {
         common.writeLog(common.ErrorLevel.Level3, "新地図サイズ･ダウンロード地図サイズ取得");
         pLatestMapSize = 0;
         pCompressMapSize = 0;
         try
         {
            XmlDocument xmlDoc = common.MiXml;

            string nodeSlctStr = "CMU[@range='" + common.UpdateInfo.selectedCmuDisp + "']/YEAR[@yyyy='" + common.UpdateInfo.updateMapVersionYear + "']";
            XmlNode nodeSvc = null;
            
            // The MAP node for the selected CMU and the update version gives MAP_SIZE, converted
            // by common.ConvertByte, and MAP_FILE_SPLIT_COUNT.
            nodeSvc = MapInfoXml.getMapNode7GOV(common.MiXml, common.UpdateInfo.selectedCmuDisp, common.UpdateInfo.updateMapVersion);

            pLatestMapSize = common.ConvertByte(nodeSvc.SelectSingleNode("MAP_SIZE").InnerText);
            common.writeLog(common.ErrorLevel.Level3, "新地図サイズ:" + pLatestMapSize);

            int splitCnt = int.Parse(nodeSvc.SelectSingleNode("MAP_FILE_SPLIT_COUNT").InnerText);
            common.writeLog(common.ErrorLevel.Level3, "地図分割数:" + splitCnt);
            common.writeLog(common.ErrorLevel.Level3, "分割ファイルサイズ:" + common.MAP_COMPRESS_SIZE);

            // The download size is the part count times the fixed part size, e.g. 12 parts of S
            // bytes give 12×S. The cast to long comes before the multiplication, so large counts
            // do not overflow int.
            pCompressMapSize = splitCnt * (long)common.MAP_COMPRESS_SIZE;
            common.writeLog(common.ErrorLevel.Level3, "圧縮地図サイズ:" + pCompressMapSize);

            return true;
         }
         catch (Exception ex)
         {
            common.Trace = ex.StackTrace;

            common.writeLog(common.ErrorLevel.Level1, ex.Message);
            common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
            // 例外エラー対応
            string errmsg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)(common.SDState)]);
            dlg1ButtonsController pDlg1Controller = new dlg1ButtonsController(errmsg, "017");
                    NSApplication.SharedApplication.RunModalForWindow (pDlg1Controller.Window);
            pDlg1Controller.Close ();
            pDlg1Controller.Dispose ();

            AppInfo appInfo = AppInfo.GetInstance();
            appInfo.Update(ex.StackTrace);
            Api.ErrorInfo(common.SdDrive, appInfo.ToString());
            return false;
         }
         finally
         {
            common.writeLog(common.ErrorLevel.Level3, "新地図サイズ･ダウンロード地図サイズ取得 END");
         }
      }

      /// <summary>
      /// 表示アイテム制御
      /// </summary>
      /// <param name="pIsSDInserted">SDカード挿入有り:true, SDカード挿入なし:false</param>
      private void setItemVisible(bool pIsSDInserted)
      {
            // The reload button and insert prompt are shown exactly when the other items are
            // hidden. lblCmuVersion always stays hidden and btnUpdate is always enabled, whatever
            // pIsSDInserted is.
            this.btnSDReload.Hidden = pIsSDInserted;

            this.lblSDInsertMsg.Hidden = pIsSDInserted;

            // Later, getDispInfo7G2 hides this button again for ids not starting with "7G".
            this.btnChkSD.Hidden = !pIsSDInserted;
         this.lblCmuVersion.Hidden = true;

            this.lblUpdLimit.Hidden = !pIsSDInserted;

            this.lblUpdMapInfo.Hidden = !pIsSDInserted;

            this.lblCapMapVersion.Hidden = !pIsSDInserted;
            this.lblMapVersion.Hidden = !pIsSDInserted;

            this.lblCapUpdExists.Hidden = !pIsSDInserted;
            this.lblUpdExists.Hidden = !pIsSDInserted;

            this.lblCapMapVersionAft.Hidden = !pIsSDInserted;
            this.lblMapVersionAft.Hidden = !pIsSDInserted;

            this.btnUpdate.Enabled = true;
            // Without a card, the backup menu is hidden and the restore menu is set for an empty
            // hash. With a card, the restore and delete menus are set for the current CID hash,
            // and failures there are only logged.
            if (!pIsSDInserted)
            {
                parentAppDelegate.BackUpMenuVisible(false);
                parentAppDelegate.ResoreDataVisible(string.Empty);
            }
            else
            {
                try
                {
                    parentAppDelegate.ResoreDataVisible(common.CidHash);
                    parentAppDelegate.DeleteBackupDataVisible(common.CidHash);
                }
                catch (Exception ex)
                {
               common.writeLog(common.ErrorLevel.Level3, "Exception:" + ex);
                }
            }
        }

      /// <summary>
      /// フォルダサイズ取得
      /// </summary>
      /// <param name="pDirInfo"></param>
      /// <returns></returns>
      private Int64 GetDirectorySize(DirectoryInfo pDirInfo)
        {
          common.writeLog(common.ErrorLevel.Level3, "フォルダサイズ取得");
         // Starts the recursion at depth 0.
         Int64 totalSize = GetDirectorySize(pDirInfo, 0);
          common.writeLog(common.ErrorLevel.Level3, "フォルダサイズ取得 END");
         return totalSize;
        }

      /// <summary>
      /// フォルダサイズ取得（再帰）
      /// </summary>
      /// <param name="pDirInfo"></param>
      /// <param name="pCnt"></param>
      /// <returns></returns>
      private Int64 GetDirectorySize(DirectoryInfo pDirInfo, Int32 pCnt)
      {
         Int64 size = 0;
         // A missing folder counts as 0. Subfolders and files are summed in two separate try
         // blocks, so an access error skips only that part of that level.
         if (!Directory.Exists(pDirInfo.FullName))
            return 0;

         try
         { 
         // フォルダ分
         DirectoryInfo[] subDirs = pDirInfo.GetDirectories();
         // Folders with the System or Temporary attribute flag are left out and logged.
         foreach (DirectoryInfo di in subDirs)
         {
            // System(0x4)、Temporary(0x100)属性を持っていたらスキップする
            if((di.Attributes & FileAttributes.System) != FileAttributes.System &&
                     !((di.Attributes & FileAttributes.Temporary) == FileAttributes.Temporary))
            {
                            size = GetDirectorySize(di, pCnt + 1) + size;
            }
                    else
                    {
                        common.writeLog(common.ErrorLevel.Level1, "システムファイルが存在：" + di.FullName);
                    }
                 }
         }
         catch (Exception ex)
         {
            common.writeLog(common.ErrorLevel.Level3, "フォルダサイズ取得失敗(アクセス拒否フォルダをスキップ)");
            common.writeLog(common.ErrorLevel.Level1, ex.Message);
            common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
         }

         try
         {
            // ファイル分
            FileInfo[] files = pDirInfo.GetFiles();
            // Files are filtered by the same flag test as folders.
            foreach (FileInfo fi in files)
            {
               if ((fi.Attributes & FileAttributes.System) != FileAttributes.System &&
                  !((fi.Attributes & FileAttributes.Temporary) == FileAttributes.Temporary))
               {
                  size = fi.Length + size;
               }
                        else
                        {
                            common.writeLog(common.ErrorLevel.Level1, "システムファイルが存在：" + fi.FullName);
                        }
                    }
         }
         catch (Exception ex)
         {
            common.writeLog(common.ErrorLevel.Level3, "フォルダサイズ取得失敗(アクセス拒否ファイルをスキップ)");
            common.writeLog(common.ErrorLevel.Level1, ex.Message);
            common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
         }

         return size;
      }

      /// <summary>
      /// 指定した小数点以下の桁で切り上げを行う
      /// </summary>
      /// <param name="pValue"></param>
      /// <param name="pDigits"></param>
      /// <returns></returns>
      private double ToRoundUp(double pValue, int pDigits)
      {
         // Rounds away from zero at pDigits decimals. For example, 1.23 with 1 digit gives
         // ceil(12.3)/10 = 1.3, and -1.23 gives floor(-12.3)/10 = -1.3; 0 stays 0.
         double scale = Math.Pow(10, pDigits);
         return pValue > 0 ? Math.Ceiling(pValue * scale) / scale : Math.Floor(pValue * scale) / scale;
      }

        // strongly typed view accessor
        public new frm007MapInfo View {
			get {
				// Typed access to the view loaded from the nib; the cast fails if that view is not
				// a frm007MapInfo.
				return (frm007MapInfo)base.View;
			}
		}
        /// <summary>
      /// VLF情報取得(SD)
      /// </summary>
      /// <param name="filename"></param>
      /// <param name="vlf"></param>
      /// <param name="vlfHash"></param>
      private void getSDVlf(string filename, ref byte[] vlf, ref string vlfHash)
      {
         common.writeLog(common.ErrorLevel.Level3, "VLF取得(SD)");
         StringBuilder builder = new StringBuilder();
         try
         {
            // Reads the whole file and hashes it with MD5 into 32 uppercase hex characters, the
            // form sent in the confirm request.
            using (FileStream fsVlf = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
               vlf = new byte[fsVlf.Length];

               int size = fsVlf.Read(vlf, 0, vlf.Length);
               //ハッシュ処理
               MD5 md1 = MD5.Create();
               byte[] key = md1.ComputeHash(vlf);
               foreach (byte b in key)
               {
                  builder.Append(b.ToString("X2"));
               }
               vlfHash = builder.ToString();
               fsVlf.Close();
            }
         }
         catch (Exception ex)
         {
            common.writeLog(common.ErrorLevel.Level3, "VLF取得時例外発生");
            common.writeLog(common.ErrorLevel.Level1, ex.Message);
            common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
            // On any error, vlf becomes null and the hash empty, which makes getDispInfo7G2 skip
            // the confirmation.
            vlf = null;
            vlfHash = string.Empty;
            AppInfo appInfo = AppInfo.GetInstance();
                    appInfo.Update(ex.StackTrace);
                    Api.ErrorInfo(common.SdDrive, appInfo.ToString());
         }
         common.writeLog(common.ErrorLevel.Level3, "VLF取得(SD) END");
        }

      /// <summary>
      /// 7G地図データチェック
      /// </summary>
      /// <param name="mapVersion"></param>
      /// <param name="isVlfConfirm"></param>
      /// <returns></returns>
      private Boolean chkMapData7G(string mapVersion, Boolean isVlfConfirm)
      {
         common.writeLog(common.ErrorLevel.Level3, "7G地図データチェック");
         bool ret = true;
         StringBuilder builder = new StringBuilder();

         // The card counts as intact only when there is a known version, a server-confirmed VLF,
         // and every catalog file present with one of its listed sizes.
         string ver = mapVersion;
         // 地図バージョンが取得できなかった場合

         if (string.IsNullOrEmpty(ver))
         {
            common.writeLog(common.ErrorLevel.Level3, "地図バージョン取得不可のため、データ破損扱い。[" + ver + "]");
            return false;
         }

         // An unconfirmed VLF fails without looking at any files.
         if (!isVlfConfirm)
         {
            common.writeLog(common.ErrorLevel.Level3, "VLF破損");
            return false;
         }

         try
         {
                System.Collections.Generic.IEnumerable<string> sdFiles;

               // hiddenも含めて取得する
               sdFiles= Directory.EnumerateFiles(Path.Combine(common.SdDrive.firstDriver, "MAP"), "*.*", SearchOption.AllDirectories);
               // Files under squashfs are added when that folder exists; hidden files are
               // included.
               if(Directory.Exists(Path.Combine(common.SdDrive.firstDriver, "squashfs")))
               {
                  System.Collections.Generic.IEnumerable<string> sdFiles2 = Directory.EnumerateFiles(Path.Combine(common.SdDrive.firstDriver, "squashfs"), "*.*", SearchOption.AllDirectories);
                  sdFiles = sdFiles.Concat(sdFiles2);
               }
               
               var sdMap = new Dictionary<string, long>();

               //共通
               foreach (string f in sdFiles)
               {
               FileInfo fileInfo = new FileInfo(f);
               //SystemファイルやTemporaryファイルはカウントしない
               if ((fileInfo.Attributes == FileAttributes.System) || fileInfo.Attributes == FileAttributes.Temporary)
                  {
                   continue;
               }
               // Only files whose attributes are exactly System or exactly Temporary are skipped,
               // because equality is used instead of a flag test.
               var size = fileInfo.Length;
                   // Keys are relative to the card root with forward slashes, e.g.
                   // "<root>/MAP/a.dat" becomes "MAP/a.dat", to match the catalog keys.
                   string relativeFullpath = Path.GetFullPath(f).Replace(common.SdDrive.firstDriver + "/", "").Replace("\\", "/");
                   sdMap.Add(relativeFullpath, size);
               }
               // The catalog gives, per relative path, the list of sizes it accepts for this map
               // version.
               Dictionary<string, List<long>> dicMapInfo = MapInfoXml.getDicMapFileInfo7G(mapVersion);
               common.writeLog(common.ErrorLevel.Level3, "dicMapInfo.Count:" + dicMapInfo.Count);

               foreach (KeyValuePair<string, List<long>> kvp in dicMapInfo)
               {
                  if (sdMap.ContainsKey(kvp.Key))
                  {
                     // Extra files on the card are ignored. The first missing file or size
                     // mismatch ends the check with false, and an exception such as a duplicate
                     // key also gives false.
                     if (!kvp.Value.Contains(sdMap[kvp.Key]))
                     {
                        //サイズ不一致
                        ret = false;
                        common.writeLog(common.ErrorLevel.Level3, "ファイルサイズ不一致:" + kvp.Key + ", SD[" + sdMap[kvp.Key]  + "]");
                        break;
                     }
                  }
                  else
                  {
                     // SDにファイルが存在しない
                     ret = false;
                     common.writeLog(common.ErrorLevel.Level3, "ファイル不一致:" + kvp.Key);
                     break;
                  }
               }
            }

         catch (Exception e)
         {
            common.writeLog(common.ErrorLevel.Level3, e.ToString());
            common.writeLog(common.ErrorLevel.Level3, "ファイル確認で例外発生");
            ret = false;
         }
         finally
         {
            common.writeLog(common.ErrorLevel.Level3, "7G地図データチェック END");
         }
         return ret;
      }

      /// <summary>
      /// 車両認証処理
      /// </summary>
      /// <param name="json">lcf json文字列(IDのlcf)</param>
      /// <returns></returns>
      private string postAuth(string json)
      {
         common.writeLog(common.ErrorLevel.Level3, "車両認証");
         mapUpdate.Json.AuthResponse authResp = null;
         // The response object is filled by Api7g.PostAuth.
         string strMsg = Api7g.PostAuth(json, ref authResp);
        if (strMsg != "0" && strMsg != "E001-001")
        {
            // 認証失敗時はトークンを更新しない
        }else{
            // The token is replaced only on "0" or "E001-001". Other codes keep the previous
            // common.Token.
            common.Token = authResp.Token;
        }
          common.writeLog(common.ErrorLevel.Level3, "errCD:" + strMsg);
          common.writeLog(common.ErrorLevel.Level3, "車両認証 END");
        return strMsg;
    }

    /// <summary>
    /// セキュリティ情報確認
    /// </summary>
    /// <param name="token"></param>
    /// <param name="json"></param>
    /// <returns></returns>
    private string postConfirm(string token, string json)
    {
      common.writeLog(common.ErrorLevel.Level3, "セキュリティ情報確認");
      // The code is returned unchanged; the caller decides what counts as success.
      String strMsg = Api7g.PostConfirm(token, json);
      common.writeLog(common.ErrorLevel.Level3, "errCD:" + strMsg);
      common.writeLog(common.ErrorLevel.Level3, "セキュリティ情報確認 END");
      return strMsg;
   }

    /// <summary>
    /// 車両情報確認
    /// </summary>
    /// <param name="token"></param>
    /// <param name="serviceTerm"></param>
    /// <param name="updateTerm"></param>
    /// <param name="downloadTerm"></param>
    /// <returns></returns>
    private string getInfo(string token, ref string serviceTerm, ref string updateTerm, ref string downloadTerm)
    {
        common.writeLog(common.ErrorLevel.Level3, "車両情報確認");
       // The three terms come back through the ref parameters.
       string ret = Api7g.GetInfo(token, ref serviceTerm, ref updateTerm, ref downloadTerm);

        // Codes other than "0" and "E001-001" are reported here, so callers only need to stop.
        if (!(ret.Equals("0")) && !ret.Equals("E001-001"))
        {
            common.serverErrorProc(ret, "007", false);

            AppInfo appInfo = AppInfo.GetInstance();
                appInfo.Update();
                Api.ErrorInfo(common.SdDrive, appInfo.ToString());
        }
        common.writeLog(common.ErrorLevel.Level3, "errCD:" + ret);
        common.writeLog(common.ErrorLevel.Level3, "車両情報確認 END");
        return ret;
    }

    /// <summary>
    /// VLF取得
    /// </summary>
    /// <param name="token"></param>
    /// <param name="mapVersion"></param>
    /// <param name="vlf"></param>
    /// <param name="vlfHash"></param>
    /// <returns></returns>
    private string getVlf(string token, string mapVersion, ref byte[] vlf, ref string vlfHash)
    {
        common.writeLog(common.ErrorLevel.Level3, "VLF取得");
        mapUpdate.Json.VlfResponse vlfResp = null;
        //リストアの場合は復旧用情報で取得済みのため取得しない
            if(isRestore)
            {
                // Restore mode already holds the VLF from getRe, so "0" is returned without a
                // request.
                return "0";
            }
         string strMsg = Api7g.GetVlf(token, mapVersion, ref vlfResp);

      if (!(strMsg.Equals("0")) && !(strMsg.Equals("E001-001")))
      {
            common.serverErrorProc(strMsg, "007", false);

            AppInfo appInfo = AppInfo.GetInstance();
                appInfo.Update();
                Api.ErrorInfo(common.SdDrive, appInfo.ToString());
        }
      // Only "0" copies the VLF bytes and hash. "E001-001" is accepted by callers but leaves the
      // ref values as they were.
      if(strMsg == "0")
      {
         vlf = vlfResp.VlfByte();
         vlfHash = vlfResp.Hash;
      }
        common.writeLog(common.ErrorLevel.Level3, "errCD:" + strMsg);
        common.writeLog(common.ErrorLevel.Level3, "VLF取得 END");
        return strMsg;
    }

        /// <summary>
        /// 復旧用セキュリティ情報取得
        /// </summary>
        /// <param name="sdMapVer"></param>
        /// <param name="sdVlf"></param>
        /// <param name="updateTerm"></param>
        /// <param name="downloadTerm"></param>
        /// <param name="vlf"></param>
        /// <returns></returns>
      private string getRe(string sdMapVer, byte[] sdVlf, ref string updateTerm, ref string downloadTerm, out byte[] vlf)
      {
         common.writeLog(common.ErrorLevel.Level3, "復旧用セキュリティ情報取得");
         string downloadTimeLimit, id;
         //日付文字列編集用
         char[] delimiterChars = { '-', 'T', ':', '.' };

         // The restore request carries the card VLF, map version, CID and sender type; null
         // members are left out of the JSON.
         mapUpdate.Json.RestoreRequest rtRe = new mapUpdate.Json.RestoreRequest(sdVlf, sdMapVer, common.SdDrive.strCid, common.SENDER_TYPE);
         // Jsonに変換
         string jsonStr = JsonConvert.SerializeObject(rtRe, new JsonSerializerSettings
         {
            NullValueHandling = NullValueHandling.Ignore
         });
         string strMsg = Api7g.PostRestore(jsonStr, out vlf, out downloadTimeLimit, out id, out updateTerm, out downloadTerm);
         // If the first request fails and it carried a VLF, hash or version, it is sent once more
         // with those three cleared, so a rejected VLF falls back to a request without them.
         if(strMsg != "0" && strMsg != "E001-001")
         {
            if (rtRe.Vlf != null || rtRe.Hash != null || rtRe.MapVersion != null)
            {
                rtRe.Vlf = null;
                rtRe.Hash = null;
                rtRe.MapVersion = null;
                jsonStr = JsonConvert.SerializeObject(rtRe, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
                strMsg = Api7g.PostRestore(jsonStr, out vlf, out downloadTimeLimit, out id, out updateTerm, out downloadTerm);
                
            }
         }
         // On failure an error report is sent. On success, an empty current version sets
         // isRestoreVersion.
         if (strMsg != "0" && strMsg != "E001-001")
         {
                AppInfo appInfo = AppInfo.GetInstance();
                appInfo.Update();
                Api.ErrorInfo(common.SdDrive, appInfo.ToString());
            } else
            {
                if (string.IsNullOrEmpty(common.UpdateInfo.currentMapVersion))
                {
                    isRestoreVersion = true;

                }

                if (common.DriveMapVersion != null)
                {
                    // When the drive has no recorded version, the returned id becomes the current
                    // version and the update version is cleared.
                    if (string.IsNullOrEmpty(common.DriveMapVersion[common.SdDrive.firstDriver]))
                    {
                        common.UpdateInfo.currentMapVersion = id;
                        common.UpdateInfo.updateMapVersion = string.Empty;
                    }
                }
            }

        common.writeLog(common.ErrorLevel.Level3, "errCD:" + strMsg);
        common.writeLog(common.ErrorLevel.Level3, "復旧用セキュリティ情報取得 END");
         return strMsg;
         
      }


      // ボタンイベント

      /// <summary>
      /// バックアップメニュー押下時
      /// </summary>
      /// <param name="sender"></param>
        public void BkupToolStripMenuItem_Click(NSObject sender)
        {
            float tmp = 0;
            // Checks space for a backup only, counting the backup and leaving out the download. If
            // space is short, the main menu is re-enabled and nothing else happens.
            if (!ckFreeSpace(this.txtTmpFilePath.StringValue, ref tmp, false, true))
            {
                parentAppDelegate.MainMenuVisible(true);
                return;
            }

         // 次回表示用に値を退避する。
            mapUpdate.Settings.Default.TempFolder = this.txtTmpFilePath.StringValue;
            mapUpdate.Settings.Default.Save();
            // The backup name is the current version, "_", and the local time as yyyyMMddHHmmss.
            // This formats with the current culture, unlike the invariant one used in
            // btnUpdateClick.
            string nowTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            string bkupName = common.UpdateInfo.currentMapVersion + "_" + nowTime;
            // The path lies under the backup folder built by getTempBkupCidDir from the folder on
            // screen.
            string bkupPath = Path.Combine( getTempBkupCidDir(this.txtTmpFilePath.StringValue), bkupName);
            common.UpdateInfo.execBackUpName = bkupName;
            common.UpdateInfo.execBackUpPath = bkupPath;

         dlg1ButtonsController pDlg1Controller = new dlg1ButtonsController(messages.getMsg("I011"), "024");
         NSApplication.SharedApplication.RunModalForWindow (pDlg1Controller.Window);
         pDlg1Controller.Close();
         pDlg1Controller.Dispose();

         // Switches the window to frm010 in backup mode (true) and sizes the window to that view.
         frm010MapUpdateController mapUpdateController = new frm010MapUpdateController(this, nowTime, true);
         common.writeLog(common.ErrorLevel.Level3, "画面010へ遷移");
         View.Window.SetContentSize(mapUpdateController.View.Frame.Size);
         View.Window.ContentMaxSize = mapUpdateController.View.Frame.Size;
         View.Window.ContentMinSize = mapUpdateController.View.Frame.Size;
         // Set so that this screen's card checks stop, and show() runs again if this view returns.
         firstView = true;
         View.Window.ContentView = mapUpdateController.View;

        }
      /// <summary>
      /// バックアップメニュー追加
      /// </summary>
      /// <param name="name"></param>
      public void AddBkupMenu(string name)
      {
         BkupInfos bkups = BkupInfos.getInstance();
         BkupInfo tmpInfo = bkups.Get(name);
            // The restore item is enabled only when a card is present, the record's CID hash
            // matches it, and the record is not marked deleted.
            NSMenuItem tsi = new NSMenuItem ();
            tsi.Title = name;
            // The lambdas capture the item, so each handler receives it as sender and reads its
            // Title as the backup name.
            tsi.Activated += (sender, e) => contextMenuStrip_ItemRestore(tsi);

            if (tmpInfo != null)
            {
                if (common.SdDrive != null)
                {
                    tsi.Enabled = (tmpInfo.CidHash.Equals(common.CidHash));
                }
                else
                {
                    tsi.Enabled = false;
                }
                if (tmpInfo.HasDeleted)
                {
                    tsi.Enabled = false;
                }
                tsi.ToolTip = tmpInfo.Path;
            }

            //--- 削除メニューのデータを追加
            NSMenuItem tsi2 = new NSMenuItem ();
            tsi2.Title = name;
            tsi2.Activated += (sender, e) => contextMenuStrip_ItemDelete(tsi2);
            if (tmpInfo != null)
            {
                // The delete item is enabled only while the backup folder exists. Items for names
                // missing from BkupInfos keep their default enabled state.
                if (System.IO.Directory.Exists ( tmpInfo.Path) == true)
                {
                    tsi2.Enabled = true;
                }else{
                    tsi2.Enabled = false;
                }
                tsi2.ToolTip = tmpInfo.Path;
            }
            parentAppDelegate.AddResoreData(tsi);
            parentAppDelegate.AddDeleteBackupData(tsi2);
            
            common.writeLog(common.ErrorLevel.Level3, string.Format("AddBkupMenu NOWCurrentCulture:{0}",System.Globalization.CultureInfo.CurrentCulture));
            common.writeLog(common.ErrorLevel.Level3, string.Format("AddBkupMenu NOWCurrentUICulture:{0}",System.Globalization.CultureInfo.CurrentUICulture));

            // The thread culture and UI culture are set from common.CultureName, and later
            // formatting on this thread uses them.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo(common.CultureName);
            System.Globalization.CultureInfo.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture(common.CultureName);
            
            common.writeLog(common.ErrorLevel.Level3, "AddBkupMenu name:" + name);
            common.writeLog(common.ErrorLevel.Level3, string.Format("AddBkupMenu NOWCurrentCulture:{0}",System.Globalization.CultureInfo.CurrentCulture));
            common.writeLog(common.ErrorLevel.Level3, string.Format("AddBkupMenu NOWCurrentUICulture:{0}",System.Globalization.CultureInfo.CurrentUICulture));
            common.writeLog(common.ErrorLevel.Level3, "common.CultureName:" + common.CultureName);
            common.writeLog(common.ErrorLevel.Level3, "Add したので、No Dataを削除 Restore:" + Resources.StrLblNoData);
            // Once a real entry exists, the placeholder entry titled with the no-data text is
            // removed from both menus.
            parentAppDelegate.DelResoreData(Resources.StrLblNoData);
            common.writeLog(common.ErrorLevel.Level3, "Add したので、No Dataを削除 delBkup:" + Resources.StrLblNoData);
            parentAppDelegate.DelDeleteBackupData(Resources.StrLblNoData);
            
        }

    /// <summary>
    /// メニューからのリストア
    /// </summary>
    /// <param name="sender"></param>
    private void contextMenuStrip_ItemRestore(NSObject sender)
    {
        common.writeLog(common.ErrorLevel.Level3, "メニューよりリストア開始");
        parentAppDelegate.MainMenuVisible(false);//ツールバー制御 20190122
        // The menu item's title is the backup name; it is used in I012 and for the BkupInfos
        // lookup.
        NSMenuItem recordMenu = (NSMenuItem)sender;
        string restoreMsg = messages.getMsg("I012").Replace("%1", recordMenu.Title);
        dlg2ButtonsController restoreDlg = new dlg2ButtonsController (restoreMsg, Resources.BtnTxtRestore025, Resources.BtnTxtCancel, "025", true);
        // 対象ボリューム名を退避しておく
        string bkupTarget = recordMenu.Title;
        var result = NSApplication.SharedApplication.RunModalForWindow (restoreDlg.Window);
            restoreDlg.Close();
            restoreDlg.Dispose();
        if (result == dlg2ButtonsController.YES )
        {
            BkupInfos bkups = BkupInfos.getInstance();
            BkupInfo tmpInfo = bkups.Get(recordMenu.Title);

            parentAppDelegate.MainMenuVisible(false);
            // YES opens frm014 with the stored backup path. Any other answer re-enables the main
            // menu.
            frm014MapRestorationController restroingForm = new frm014MapRestorationController(this, tmpInfo.Path, recordMenu.Title);
            View.Window.SetContentSize(restroingForm.View.Frame.Size);
            View.Window.ContentMaxSize = restroingForm.View.Frame.Size;
            View.Window.ContentMinSize = restroingForm.View.Frame.Size;
            firstView = true;
            View.Window.ContentView = restroingForm.View;
        }else
        {
            parentAppDelegate.MainMenuVisible(true);//ツールバー制御 20190122
        }
      common.writeLog(common.ErrorLevel.Level3, "メニューよりリストア終了");
    }

    /// <summary>
    /// メニューからのバックアップ削除
    /// </summary>
    /// <param name="sender"></param>
    private void contextMenuStrip_ItemDelete(NSObject sender)
    {
        common.writeLog(common.ErrorLevel.Level3, "メニューよりバックアップ削除開始");
        parentAppDelegate.MainMenuVisible(false);//ツールバー制御 20190122
        NSMenuItem recordMenu = (NSMenuItem)sender;
        BkupInfos bkups = BkupInfos.getInstance();
        BkupInfo tmpInfo = bkups.Get(recordMenu.Title);
        // The record for the title is looked up and its path read before the dialog, so tmpInfo
        // must exist for this name.
        string bkupTarget = tmpInfo.Path;


        dlg2ButtonsController deleteDlg = new dlg2ButtonsController (messages.getMsg("I010").Replace("%1", recordMenu.Title + "(" + bkupTarget +")"), Resources.BtnTxtDelete, Resources.BtnTxtCancel, "023");
        var result = NSApplication.SharedApplication.RunModalForWindow (deleteDlg.Window);
        deleteDlg.Close();
        deleteDlg.Dispose();
        if (result == dlg2ButtonsController.NO)
         {
            parentAppDelegate.MainMenuVisible(true);//ツールバー制御 20190122
        }
        else if (result == dlg2ButtonsController.YES)
         {
            //名前とパスと登録日をセットで管理して削除する
            bkups.Delete(recordMenu.Title);
            // The record is removed and saved first. The folder is deleted recursively only when
            // its path contains both the CID hash and the name, and errors from that delete are
            // ignored.
            bkups.Write();


            //パスがIDと名前に紐付いている場合のみ削除
            if (bkupTarget.Contains(tmpInfo.CidHash) && bkupTarget.Contains(tmpInfo.Name))
            {
                //存在チェックして、存在したらDelete処理を実行
                if(System.IO.Directory.Exists(bkupTarget))
                {
                    try
                    {
                        System.IO.Directory.Delete(bkupTarget, true);
                    }catch (Exception)
                    {
                    }
                    
                }
            }
            else
            {
                common.writeLog(common.ErrorLevel.Level3, "削除スキップ");
            }


            //--- メニューアイテム削除
            parentAppDelegate.DelResoreData(recordMenu.Title);
            // Both menu items for the name are removed whether or not the folder was deleted.
            parentAppDelegate.DelDeleteBackupData(recordMenu.Title);
            parentAppDelegate.MainMenuVisible(true);//ツールバー制御 20190122
            common.writeLog(common.ErrorLevel.Level3, "メニューよりバックアップ削除終了");
         }
        else
        {
            parentAppDelegate.MainMenuVisible(true);
        }
      
    }

        #region btnChkSDClick
		partial void btnChkSDClick (NSObject sender)
		{
         // Runs the deadline check, a free-space check (download only, backup skipped) and a
         // confirmation, then saves settings and updateInfo.csv and opens frm027.
         common.writeLog(common.ErrorLevel.Level3, "SD検証実行ボタン押下");

            common.writeLog(common.ErrorLevel.Level3, "MainMenuVisible:false start");
            parentAppDelegate.MainMenuVisible(false);//ツールバー制御 20190122
            common.writeLog(common.ErrorLevel.Level3, "MainMenuVisible:false end");
            // Every early exit re-enables the main menu and this button, and the finally block
            // re-enables the button in every case.
            btnChkSD.Enabled = false;
         try
         {
            //1.更新期限チェック
            if (!isUpdateAvailLimit())
            {
               dlg1ButtonsController pDlg1Controller = new dlg1ButtonsController(messages.getMsg("W005"), "017");
                            NSApplication.SharedApplication.RunModalForWindow (pDlg1Controller.Window);
               pDlg1Controller.Close();
               pDlg1Controller.Dispose();
               parentAppDelegate.MainMenuVisible(true);//ツールバー制御 20190122
               btnChkSD.Enabled = true;
               return;
            }

            //2.空き容量チェック
            isBkupSkip = true;
            // The skip flag is stored in UpdateInfo, so it is saved with updateInfo.csv.
            common.UpdateInfo.skipBkup = isBkupSkip;
            float downloadFileSize = 0;
            if(!ckFreeSpace(this.txtTmpFilePath.StringValue, ref downloadFileSize, isBkupSkip, false))
            {
               parentAppDelegate.MainMenuVisible(true);//ツールバー制御 20190122
               btnChkSD.Enabled = true;
               return;
            }

            // 3.最終確認
            dlg2ButtonsController pDlg2Controller = new dlg2ButtonsController (messages.getMsg("I013"), Resources.StrBtnStart, Resources.StrBtnCancel, " 026");
            var result = NSApplication.SharedApplication.RunModalForWindow (pDlg2Controller.Window);
            pDlg2Controller.Close();
            pDlg2Controller.Dispose();

            if (result != dlg2ButtonsController.YES)
            {
               parentAppDelegate.MainMenuVisible(true);//ツールバー制御 20190122
               btnChkSD.Enabled = true;
               return;
            }

			var tempFileFolder = this.txtTmpFilePath.StringValue;

            // 4.SDカードをチェックする画面に遷移する
            Settings settings = new Settings();
            // The chosen folder becomes the default for later runs.
            settings.TempFolder = this.txtTmpFilePath.StringValue;
            settings.Save();
            common.writeLog(common.ErrorLevel.Level3, "設定ファイルの一時フォルダ変更");

			string fileName = Path.Combine(getTempCidDir(this.txtTmpFilePath.StringValue), "updateInfo.csv");
			try
			{
               // A save failure is reported but does not stop the switch to frm027.
               common.UpdateInfo.saveUpdateData(fileName);
            }catch (Exception ex)
            {
               common.Trace = ex.StackTrace;

               common.writeLog(common.ErrorLevel.Level1, ex.Message);
               common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
               // 例外エラー対応
               AppInfo appInfo = AppInfo.GetInstance();
               appInfo.Update(ex.StackTrace);
               Api.ErrorInfo(common.SdDrive, appInfo.ToString());
            }

            // frm027 receives whether the version came from a restore, and the current map
            // version.
            frm027SDCheckController frmCtl = new frm027SDCheckController(this, isRestoreVersion, common.UpdateInfo.currentMapVersion);
            common.writeLog(common.ErrorLevel.Level3, "画面027へ遷移");
            View.Window.SetContentSize(frmCtl.View.Frame.Size);
            View.Window.ContentMaxSize = frmCtl.View.Frame.Size;
            View.Window.ContentMinSize = frmCtl.View.Frame.Size;
            firstView = true;
            View.Window.ContentView = frmCtl.View;
         }
         finally
         {
             btnChkSD.Enabled = true;
         }
		}
        #endregion

        #region btnEndClick	
		partial void btnEndClick (NSObject sender)
		{
            // The exit flag is set before the catalog XML is deleted. A delete failure is logged,
            // and the application still terminates.
            common.flagAppExit = true;
            try
            {
                // 地図更新情報XMLを削除する
                if (File.Exists(common.FILE_PATH_MAP_INFO))
                {
                    File.Delete(common.FILE_PATH_MAP_INFO);
                }
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level3, "終了処理：地図更新情報XML削除失敗");
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
            }
            common.writeLog(common.ErrorLevel.Level3, "終了ボタンクリック");
            NSApplication.SharedApplication.Terminate (this);
		}
      #endregion

        #region btnFileRefClick	
		partial void btnFileRefClick (NSObject sender)
		{
			// Opens a folder picker at the current folder; a result of 1 is the OK button.
			var dirUrl = new NSUrl (this.txtTmpFilePath.StringValue, true);
			var winPanel = new NSOpenPanel();
			winPanel.DirectoryUrl = dirUrl;
			winPanel.CanChooseDirectories = true;
			winPanel.CanChooseFiles = false;
			var result = winPanel.RunModal ();
			if (result == 1) {
				// The new folder is accepted when no card is present (SDState 0) or ckFreeSpace
				// passes with the backup left out. Otherwise the field keeps the old folder.
				float tmp = 0;
				//SDが挿入されていない、または空き容量が足りる場合のみ一時フォルダを変更する
				if ((int)common.SDState == 0 || ckFreeSpace (winPanel.Filename, ref tmp, true, false)) {
					this.txtTmpFilePath.StringValue = winPanel.Filename;
				}
            }

            dirUrl.Dispose();
            winPanel.Dispose();
		}
      #endregion

        #region btnLicenseClick	
		partial void btnLicenseClick (NSObject sender)
		{
         common.writeLog(common.ErrorLevel.Level3, "使用許諾クリック");
         // Opens the license page in the default browser.
         var winbrowser = new NSWorkspace();
        winbrowser.OpenUrl(new NSUrl("https://support.example/download.html"));
        winbrowser.Dispose();
		}
      #endregion

        #region btnManualClick
		partial void btnManualClick (NSObject sender)
		{
         common.writeLog(common.ErrorLevel.Level3, "操作手順クリック");
         // Opens the usage steps page in the default browser.
         var winbrowser = new NSWorkspace();
        winbrowser.OpenUrl(new NSUrl("https://support.example/flow2.html"));
        winbrowser.Dispose();
		}
      #endregion

        #region btnSDReloadClick
		partial void btnSDReloadClick (NSObject sender)
		{
         common.writeLog(common.ErrorLevel.Level3, "地図SD再認識ボタン押下");
            // A manual recheck, still subject to the firstView and IsDeviceCheckAvail guards.
            sdCK();
		}
      #endregion

        #region btnUpdateClick	
		partial void btnUpdateClick (NSObject sender)
		{
         common.writeLog(common.ErrorLevel.Level3, "更新実行ボタンクリック");
         Boolean ret = false;
            Boolean _IsBkup = true;

            // A drive whose first path is /dev/null gets E008 and stops. The null-conditional
            // operator makes a missing drive skip this branch.
            if (common.SdDrive?.firstDriver == "/dev/null")
            {
               string msgChk = messages.getMsg("E008");
               dlg1ButtonsController pDlg1Controller = new dlg1ButtonsController(msgChk, "017");
                    NSApplication.SharedApplication.RunModalForWindow (pDlg1Controller.Window);
               this.isSDChk = false;
               pDlg1Controller.Close();
               pDlg1Controller.Dispose();
                        
               parentAppDelegate.MainMenuVisible(true);//ツールバー制御 20190122
        }
            else {
        parentAppDelegate.MainMenuVisible(false);//ツールバー制御 20190122
        string dateTime = string.Empty;

        // An interrupted update marks the current map as corrupt, so no backup is offered below.
        common._progState prog = confProgStateOV();
            if (prog == common._progState.Update)
            {
               common.IsCorruptedCurrentMap = true;
            }

            mapUpdate.ErrorInfo.AppInfo appInfo = mapUpdate.ErrorInfo.AppInfo.GetInstance();
            // No card gives E002 and several cards give E003; in both cases the main menu is
            // re-enabled.
            if (deviceState == _deviceState.Non || deviceState == _deviceState.Multiple)
            {
                string msgId = "E002";
                if (deviceState == _deviceState.Non)
                {
                    msgId = "E002";
                }
                else
                {
                    msgId = "E003";
                }
               string msg = messages.getMsg(msgId);

               dlg1ButtonsController pDlg1Controller = new dlg1ButtonsController(msg, "017");
               NSApplication.SharedApplication.RunModalForWindow (pDlg1Controller.Window);
               this.isSDChk = false;
               pDlg1Controller.Close();
               pDlg1Controller.Dispose();
               parentAppDelegate.MainMenuVisible(true);//ツールバー制御 20190122
        }
            else if (deviceState == _deviceState.Single)
            {
                //④再開可否確認
                confResumption();

                // confResumption has already cleared progress saved under another folder. Then the
                // catalog is checked, then the deadline, and then whether the map is already the
                // latest. Each failure re-enables the menu and stops.
                Boolean rslt = common.ckMapInfoXml("007");
                if (rslt == false)
                {
                    parentAppDelegate.MainMenuVisible(true);//ツールバー制御 20190122
                    return;
                }
                //更新期限チェックNG
                else if (isUpdateAvailLimit() == false)
                {
                    dlg1ButtonsController pDlg1Controller = new dlg1ButtonsController(messages.getMsg("W005"), "017");
                            NSApplication.SharedApplication.RunModalForWindow (pDlg1Controller.Window);
                    pDlg1Controller.Close();
                    pDlg1Controller.Dispose();
                    parentAppDelegate.MainMenuVisible(true);//ツールバー制御 20190122
                    return;
                }
                    // 最新の地図バージョンの場合につき、アップグレード不要
                    else if (isLatestMapVersion())
                {
                    parentAppDelegate.MainMenuVisible(true);//ツールバー制御 20190122
                    return;
                }


               //バックアップ確認
               if (prog == common._progState.NoData)
               {
                   // Fresh start: a backup is offered unless the map is corrupt. Space is checked
                   // only in this branch.
                   common.writeLog(common.ErrorLevel.Level3, "進捗：なし");

                   //現行地図が破損している場合は、バックアップをスキップする
                   if (!common.IsCorruptedCurrentMap)
                   {
                       // On operating system major versions above 24 the two button captions are
                       // trimmed, as in ViewDidLoad.
                       string strBkupExec = Resources.StrBtnBkupExec;
                       string strBkupSkip = Resources.StrBtnBkupSkip;
                       if (NSProcessInfo.ProcessInfo.OperatingSystemVersion.Major > 24)
                       {
                           strBkupExec = Resources.StrBtnBkupExec.Trim();
                           strBkupSkip = Resources.StrBtnBkupSkip.Trim();
                       }

                       //ボタン押下がOKボタンかスキップボタンで処理を分岐(バックアップスキップ確認)
                       dlg2ButtonsController bkupDlg = new dlg2ButtonsController(messages.getMsg("I009"), strBkupExec, strBkupSkip, "022");
                       var resNum = NSApplication.SharedApplication.RunModalForWindow(bkupDlg.Window);
                       bkupDlg.Close();
                       bkupDlg.Dispose();

                       // Any answer other than YES skips the backup, which sets the name to "-"
                       // and clears the path.
                       if (resNum != dlg2ButtonsController.YES)
                       {
                           // バックアップを実行しない
                           isBkupSkip = true;
                           common.UpdateInfo.skipBkup = isBkupSkip;
                           common.UpdateInfo.execBackUpName = "-";
                           common.UpdateInfo.execBackUpPath = string.Empty;

                       }
                       else
                       {
                           // バックアップを実行する
                           isBkupSkip = false;
                           common.UpdateInfo.skipBkup = isBkupSkip;

                           // The invariant culture keeps the 14-digit stamp in ASCII digits for
                           // the backup name and for frm010.
                           dateTime = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                           string bkupName = common.UpdateInfo.currentMapVersion + "_" + dateTime;
                           string bkupPath = Path.Combine(getTempBkupCidDir(this.txtTmpFilePath.StringValue), bkupName);
                           common.UpdateInfo.execBackUpName = bkupName;
                           common.UpdateInfo.execBackUpPath = bkupPath;

                       }

                   }
                   else
                   {
                      // A corrupt map is never backed up.
                      isBkupSkip = true;
                      common.UpdateInfo.skipBkup = isBkupSkip;
                      common.UpdateInfo.execBackUpName = "-";
                      common.UpdateInfo.execBackUpPath = string.Empty;
                   }

                   //空き容量チェック
                   float downloadFileSize = 0;
                   // The space check counts the backup only when one was chosen.
                   if (!ckFreeSpace(this.txtTmpFilePath.StringValue, ref downloadFileSize, isBkupSkip, false))
                   {
                       parentAppDelegate.MainMenuVisible(true);//ツールバー制御 20190122
                       return;
                   }

               }
               else if (prog == common._progState.Backup)
               {
                   // Resuming an interrupted backup always runs the backup again.
                   common.writeLog(common.ErrorLevel.Level3, "進捗：バックアップ");
                   //中断してバックアップから開始
                   isBkupSkip = false;
                   common.UpdateInfo.skipBkup = isBkupSkip;

                   common.writeLog(common.ErrorLevel.Level3, string.Format("common.UpdateInfo.skipBkup:{0}", common.UpdateInfo.skipBkup));
                   common.writeLog(common.ErrorLevel.Level3, "common.UpdateInfo.execBackUpName:" + common.UpdateInfo.execBackUpName);
                   // The stamp is taken as 14 characters from index 11 of the saved name (version,
                   // "_", stamp). This lines up when the version part is 10 characters: 10 + 1 +
                   // 14 = 25 characters.
                   dateTime = common.UpdateInfo.execBackUpName.Substring(11, 14);
                   common.writeLog(common.ErrorLevel.Level3, "dateTime:" + dateTime);
               }

               //ダウンロードサイズを取得後、確認メッセージを表示する
               long latestMapSize;
               long compressMapSize;

               // Size lookup failures already showed E999, so this only re-enables the menu.
               if (!getMapSize(out latestMapSize, out compressMapSize))
               {
                   parentAppDelegate.MainMenuVisible(true);//ツールバー制御 20190122
                   return;
               }
               // The I001 estimate is 0.1 per part, shown with one decimal, e.g. 25 parts show
               // "2.5".
               long splitCnt = compressMapSize / common.MAP_COMPRESS_SIZE;
               float exCompressFast = splitCnt * (0.1f);

               dlg2ButtonsController pDlg2Controller = new dlg2ButtonsController (messages.getMsg("I001").Replace("%1", exCompressFast.ToString("F1")), Resources.StrBtnStart, Resources.StrBtnCancel,"009");
                    var result = NSApplication.SharedApplication.RunModalForWindow (pDlg2Controller.Window);

               pDlg2Controller.Close ();
               pDlg2Controller.Dispose ();
               if (result != dlg2ButtonsController.YES)
               {
                   parentAppDelegate.MainMenuVisible(true);//ツールバー制御 20190122
                   return;
               }

               // The CID is stored before the server is told that the update starts.
               common.StoreProcCID();
               // 9. 更新開始通知
               if (!updateStartNotify())
               {
                   parentAppDelegate.MainMenuVisible(true);//ツールバー制御 20190122
                   return;
               }

               var tempFileFolder = this.txtTmpFilePath.StringValue;

               //設定ファイルに登録
               Settings settings = new Settings();
               // The folder on screen is saved as the default before the update data is written
               // there.
               settings.TempFolder = this.txtTmpFilePath.StringValue;
               settings.Save();

               // The update data goes to updateInfo.csv in the per-CID folder, where
               // confProgStateOV reads it on a later resume.
               string tmpChk = Path.Combine(getTempCidDir(this.txtTmpFilePath.StringValue), "updateInfo.csv");
               try
               {
                   // A save failure is reported, and the update still proceeds.
                   common.UpdateInfo.saveUpdateData(tmpChk);
               }
               catch (Exception ex)
               {
                   common.Trace = ex.StackTrace;

                   common.writeLog(common.ErrorLevel.Level1, ex.Message);
                   common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                   // 例外エラー対応
                   
                   appInfo.Update(ex.StackTrace);
                   Api.ErrorInfo(common.SdDrive, appInfo.ToString());
               }

               // 11. 地図更新実行処理
               parentAppDelegate.MainMenuVisible(false);//ツールバー制御 20190122
               // frm010 gets the stamp, which stays empty when the backup was skipped on a fresh
               // start, and false for full update mode.
               frm010MapUpdateController nextForm = new frm010MapUpdateController(this, dateTime, false);

               common.writeLog(common.ErrorLevel.Level3, "画面010へ遷移");
               View.Window.SetContentSize(nextForm.View.Frame.Size);
               View.Window.ContentMaxSize = nextForm.View.Frame.Size;
               View.Window.ContentMinSize = nextForm.View.Frame.Size;
               firstView = true;
               View.Window.ContentView = nextForm.View;
           }
        }
        }
        #endregion
    }
}
