/*
 * Verifies the map files on an SD card in the background, then walks the user through result
 * dialogs and screen switches. The first time the view appears, mainProc queues
 * threadMapVerificationStart as an NSBlockOperation and sets threadMapVerificationEnd as its
 * completion block. The start step either marks the data as damaged at once or hashes each listed
 * file through verifyFiles, posting progress to the main thread. The end step reads the shared
 * canceled and isDurty flags and re-checks that the card is present. It shows modal dialogs on the
 * main thread and waits on the volatile closed flag, then returns to the previous screen or moves
 * on to the format screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AppKit;
using Foundation;
using Newtonsoft.Json;

using mapUpdate.Util;

namespace mapUpdate
{
    [Register("frm027SDCheckController")]
    public class frm027SDCheckController : NSViewController
    {
        #region frm027 new

        public enum resultStatus
        {
            Success = 0,
            Failed  = 1,
            Error   = 2,
        }

        #region "プロパティ"
        /// <summary>
        /// Previous screen controller. It is set only by the four-argument constructor. screenBack
        /// restores its view and size, and screenNext hands it to the format screen, so both
        /// dereference it.
        /// </summary>
        frm007MapInfoController frmPrev = null;

        /// <summary>
        /// 画面サイズを取得します。
        /// </summary>
        private CoreGraphics.CGSize _viewSize;
        /// <summary>
        /// Set once in AwakeFromNib from the loaded view's frame; before that it reads as a zero
        /// size.
        /// </summary>
        public CoreGraphics.CGSize viewSize
        {
            get { return _viewSize; }
        }
        #endregion

        /// <summary>
        /// 初回のページ表示
        /// </summary>
        bool flgShowPrev = false;

        #region "フィールド"
        private string bkupPath = string.Empty;

        /// <summary>
        /// When true, the start step skips hashing and marks the card data as damaged, so the end
        /// step goes straight to the recovery dialogs.
        /// </summary>
        private bool isRestoreVersion = false;
        /// <summary>
        /// Key passed to MapInfoXml.getDicMapFileInfoCheckSum7G in verifyFiles to fetch the
        /// expected file hashes for this version.
        /// </summary>
        private string mapVersion = string.Empty;

        /// <summary>
        /// 複数回表示反映用フラグ
        /// </summary>
        private bool isDruty = false;
        /// <summary>
        /// 画面表示初回遷移フラグ
        /// </summary>
        private bool firstView = true;
        /// <summary>
        /// 中止フラグ
        /// </summary>
        private bool canceled = false;
        /// <summary>
        /// 中止が動作しているかどうか
        /// </summary>
        private bool cancelEnd = false;
        /// <summary>
        /// SDカード表示チェックのダイアログcloseを確認するフラグ
        /// </summary>
        private volatile bool closed = true;
        /// <summary>
        /// ダイアログ表示フラグ
        /// </summary>
        private bool flgShowDlg = true;
        /// <summary>
        /// 制御用SDカード差出事前状態破損ありフラグ
        /// </summary>
        private bool isDurty = false;

        #endregion
        #region new
        /// <summary>
        /// Used when the controller is created from a native handle; Initialize has an empty body.
        /// </summary>
        public frm027SDCheckController(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        /// <summary>
        /// Used when the controller is unarchived from a nib or storyboard.
        /// </summary>
        [Export("initWithCoder:")]
        public frm027SDCheckController (NSCoder coder) : base (coder)
		{
            Initialize();
        }

		/// <summary>
		/// Loads the nib named frm027SDCheck from the main bundle.
		/// </summary>
		public frm027SDCheckController () : base ("frm027SDCheck", NSBundle.MainBundle)
		{
            Initialize();
        }
        #endregion
        #region function

        /// <summary>
        /// 生成処理
        /// </summary>
        /// <param name="pFrmCtl">前画面クラス</param>
        /// <param name="isRestore">true:リストアバージョンで再作成</param>
        /// <param name="sdMapVersion">地図バージョン</param>
        public frm027SDCheckController(frm007MapInfoController pFrmCtl,bool isRestore ,string sdMapVersion) : this()
        {
            // this() has already called Initialize, so this is a second call; the empty body makes
            // the repeat a no-op.
            Initialize();
            // Must be non-null before the view appears, since both screen switches read frmPrev.
            frmPrev = pFrmCtl;
            isRestoreVersion = isRestore;
            this.mapVersion = sdMapVersion;
        }

        /// <summary>
        /// 初期処理
        /// </summary>
        private void Initialize()
        {
        }

        /// <summary>
        /// 初期化処理実行後に呼び出される
        /// </summary>
        public override void AwakeFromNib()
        {
            common.writeLog(common.ErrorLevel.Level3, "frm027 AwakeFromNib Start");
            base.AwakeFromNib();
            common.writeLog(common.ErrorLevel.Level3, "frm027 base.AwakeFromNib call end");
            // Read after base.AwakeFromNib so the view exists; callers rely on this size when
            // sizing the window to this screen.
            _viewSize = this.View.Frame.Size;

            #region 画面表示処理
            common.writeLog(common.ErrorLevel.Level3, "画面027(地図更新画面)作成");

            // Titles the window at index AppDelegate.windowsCount, which must be a valid index
            // into the Windows array or this throws. The trailing 027 matches this screen, and
            // screenBack writes 007 back.
            NSApplication.SharedApplication.Windows[AppDelegate.windowsCount].Title = "MapUpdateGlobalAdv(v" + common.CURRENT_VERSION + ") 027";
            #endregion

        }

        /// <summary>
        /// 画面初期化処理
        /// </summary>
        public override void ViewDidLoad()
        {
            common.writeLog(common.ErrorLevel.Level3, "frm027 ViewDidLoad Start");
            // Sets the label texts before the view is shown; verification itself starts later, in
            // ViewDidAppear.
            this.init();
            common.writeLog(common.ErrorLevel.Level3, "frm027 ViewDidLoad End");
        }

        /// <summary>
        /// 画面表示時処理
        /// </summary>
        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            common.writeLog(common.ErrorLevel.Level3, "frm027 ViewDidAppear Start");

            // Ensures verification starts only once per display. screenBack and screenNext set
            // firstView back to true, so showing this controller again would run a new
            // verification.
            if (this.firstView)
            {
                this.firstView = false;
                common.StoreProcCID();
                // SD検証処理
                mainProc();
            }
            common.writeLog(common.ErrorLevel.Level3, "frm027 ViewDidAppear Start");
        }

        #region 挙動制御

        private void init()
        {
            common.writeLog(common.ErrorLevel.Level3, "frm027 init start");

            // 進捗は初期見えなくする.
            lblVerifyComp.Hidden = true;
            lblMapDataVerify.StringValue = Resources.frm027lblMapDataVerify;
            lblVerifyComp.StringValue = Resources.frm027lblVerifyComp;
            lblVerifyFileNum.StringValue = string.Empty;

            this.btnCancel.Title = Resources.frm027btnCancel;
            common.writeLog(common.ErrorLevel.Level3, "frm027 init end");
        }

        /// <summary>
        /// 画面027SD検証プログレスバー初期表示処理
        /// </summary>
        /// <param name="pValue">現在値</param>
        /// <param name="pMaxValue">最大値</param>
        private void initSDCheckProgress(double pValue, double pMaxValue)
        {
            common.writeLog(common.ErrorLevel.Level3, "verify進捗状態準備 value:" + pValue.ToString()+",max:"+pMaxValue.ToString());

            // MaxValue is set before DoubleValue so the current value always lies within the new
            // range.
            prgVerify.MaxValue = pMaxValue;
            prgVerify.DoubleValue = pValue;
            prgVerify.Hidden = false;

            // The leading ">" marks the verify step as active; setSDCheckProgressValue removes
            // exactly one character with Substring(1) when the bar completes.
            lblMapDataVerify.StringValue = ">" + lblMapDataVerify.StringValue;
            // Shows the count as whole numbers, for example init(0, 12) shows "0/12".
            lblVerifyFileNum.StringValue = pValue.ToString("0") + "/" + pMaxValue.ToString("0");
            lblVerifyFileNum.Hidden = false;
            lblVerifyComp.Hidden = true;
        }

        /// <summary>
        /// 画面027SD検証プログレスバー進捗反映処理
        /// </summary>
        /// <param name="pValue">現在値</param>
        private void setSDCheckProgressValue(double pValue)
        {
            prgVerify.DoubleValue = pValue;
            lblVerifyFileNum.StringValue = pValue.ToString("0") + "/" + prgVerify.MaxValue.ToString("0");
            // An exact comparison works because callers pass whole file counts. With three files,
            // the post for file 3 matches MaxValue 3 and the bar is replaced by the completion
            // label. If the loop breaks early, this is never reached and the bar stays visible.
            if (pValue == prgVerify.MaxValue)
            {
                common.writeLog(common.ErrorLevel.Level3, "復元進捗100%");
                // Strips the ">" only while the completion label is still hidden, so a second call
                // at the maximum does not cut another character off the label.
                if (lblVerifyComp.Hidden)
                {
                    lblMapDataVerify.StringValue = lblMapDataVerify.StringValue.Substring(1);
                }
                prgVerify.Hidden = true;
                lblVerifyComp.Hidden = false;
            }
        }

        /// <summary>
        /// ダイアログ表示処理
        /// </summary>
        /// <param name="pErrCD">エラーコード</param>
        private void showErrDlg(string pErrCD)
        {
			try {
                // Called on the main thread. closed goes false before the modal loop and back to
                // true after it; worker-thread waits in threadMapVerificationEnd are released by
                // that second write.
                flgShowDlg = false;
                closed = false;
                string strMsg;
                if (pErrCD != "E999")
                {
                    strMsg = messages.getMsg(pErrCD);
                }
                else
                {
                    // For E999 the message template has %1 replaced by "014" and %2 by the text in
                    // common.strSDState at the index of the current common.SDState enum value.
                    strMsg = messages.getMsg("E999").Replace("%1", "014").Replace("%2", common.strSDState[(int)common.SDState]);
                }
                dlg1ButtonsController dlg017 = new dlg1ButtonsController(strMsg, "017");
                // RunModalForWindow blocks until the dialog ends its modal session, so the Close
                // and Dispose calls below run only after the user has answered.
                NSApplication.SharedApplication.RunModalForWindow(dlg017.Window);
                dlg017.Close();
                dlg017.Dispose();
                common.writeLog(common.ErrorLevel.Level3, "frm027 showErrDlg Closed : false->true");
                closed = true;
            }
			catch (Exception e) {
				// An exception here is only logged; the closed = true line above is skipped in
				// that case.
				common.writeLog(common.ErrorLevel.Level3, "frm027 showErrDlg catch exception");
				common.writeLog(common.ErrorLevel.Level3, e.ToString());
			}
            common.writeLog(common.ErrorLevel.Level3, "frm027 showErrDlg End");
        }

        #endregion

        #region 画面

        /// <summary>
        /// 画面IDをセットしSD検証状態画面(007)に遷移
        /// </summary>
        private void screenBack()
        {
            try{
                // Restores the previous screen: its title suffix, the main menu, and a window
                // fixed to frmPrev.viewSize by setting equal min and max sizes. Only then is the
                // content view swapped back. firstView is reset so this controller verifies again
                // if shown later.
                NSApplication.SharedApplication.Windows[AppDelegate.windowsCount].Title = "MapUpdateGlobalAdv(v" + common.CURRENT_VERSION + ") 007";
                frmPrev.parentAppDelegate.MainMenuVisible(true);
                this.View.Window.SetContentSize(frmPrev.viewSize);
                this.View.Window.ContentMaxSize = frmPrev.viewSize;
                this.View.Window.ContentMinSize = frmPrev.viewSize;
                this.firstView = true;
                this.View.Window.ContentView = frmPrev.View;
            }
            catch (Exception e){
                common.writeLog(common.ErrorLevel.Level3, "frm027 screenBack Catch Exception");
                common.writeLog(common.ErrorLevel.Level3, e.ToString());
            }
        }

        /// <summary>
        /// 画面029でYes選択後、画面030に遷移
        /// </summary>
        private void screenNext()
        {
            try
            {
                // Builds the format screen and passes frmPrev so it can later return to the same
                // previous screen. Reading dispfrm.View loads its nib, and that view's frame fixes
                // the window size before the view is swapped in.
                frm030SDFormatController dispfrm = new frm030SDFormatController(frmPrev);   //画面ID(030)を指定
                common.writeLog(common.ErrorLevel.Level3, "画面030へ遷移");

                this.View.Window.SetContentSize(dispfrm.View.Frame.Size);
                this.View.Window.ContentMaxSize = dispfrm.View.Frame.Size;
                this.View.Window.ContentMinSize = dispfrm.View.Frame.Size;
                this.firstView = true;
                this.View.Window.ContentView = dispfrm.View;
            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level3, "frm027 screenBack Catch Exception");
                common.writeLog(common.ErrorLevel.Level3, e.ToString());
            }
        }
        #endregion
        #region 業務
        /// <summary>
        /// 検証処理終了後の処理
        /// </summary>
        private void threadMapVerificationEnd()
        {
            // Runs as the operation's completion block after threadMapVerificationStart returns,
            // including on its early return. Every piece of UI work is posted to the main thread.
            // The branches in order are: cancelled, card gone, data intact, then data damaged with
            // confirmation steps.
            common.writeLog(common.ErrorLevel.Level3, "frm027 threadMapVerificationEnd start");

            // canceled comes from the cancel button or from verifyFiles returning false. The loop
            // waits for any dialog that is still open before switching screens.
            if (canceled)
            {
                // 中止した
                while (!closed)
                {

                }
                // screen遷移
                this.BeginInvokeOnMainThread(() =>
                {
                    this.screenBack();
                });
            }
            else if (!common.IsTheSDdrive())
            {
                common.writeLog(common.ErrorLevel.Level3, "SDカード未検出");
                // The cached drive name and drive list are cleared so later code does not reuse
                // the removed card's details.
                common.SdDrive.firstDriver = string.Empty;
                common.SdDrive.driveNames = new List<string>();
                // closed is set false here, before posting, because showErrDlg runs later on the
                // main thread. Without it, the wait below could pass before the dialog even opens.
                closed = false;
                this.BeginInvokeOnMainThread(() =>
                {
                    // // show error
                    this.showErrDlg("E008");
                });
                flgShowPrev = true;
                while (!closed)
                {

                }
                this.BeginInvokeOnMainThread(() =>
                {
                    this.screenBack();
                });
            }
            else
            {
                // isDurty decides the path. Clean data gets the I014 dialog and a return to the
                // previous screen; damaged data goes on to the error report and the 028 and 029
                // dialogs.
                if (this.isDurty)
                {
                    // SDカード内破損データを検出
                    common.writeLog(common.ErrorLevel.Level3, "SDカード内データ破損検出");
                    // Shared flag; verifyFiles reads it on a later run and then treats the map as
                    // damaged from the start.
                    common.IsCorruptedCurrentMap = true;
                }
                else
                {
                    // SDカード内正常データを検出
                    common.writeLog(common.ErrorLevel.Level3, "SDカード内データ正常検出");
                    common.IsCorruptedCurrentMap = false;
                    String sMsg = messages.getMsg("I014");
                    common.writeLog(common.ErrorLevel.Level3, "画面017 I014 表示:" + sMsg);
                    try
                    {
                        closed = false;
                        this.BeginInvokeOnMainThread(() =>
                        {
                            // show error
                            this.showErrDlg("I014");
                        });
                        common.writeLog(common.ErrorLevel.Level3, "画面017 I014 表示完了");
                    }
                    catch (Exception e)
                    {
                        common.writeLog(common.ErrorLevel.Level3, "catch Exception");
                        common.writeLog(common.ErrorLevel.Level3, e.ToString());
                    }
                    common.writeLog(common.ErrorLevel.Level3, "画面007−2へ遷移 closed:" + closed);

                    while (!closed)
                    {
                    }
                    common.writeLog(common.ErrorLevel.Level3, "threadMapVerificationEnd while closed:end");
                    this.BeginInvokeOnMainThread(() =>
                    {
                        this.screenBack();
                    });
                    return;
                }

                // エラー情報をサーバに送信
                common.writeLog(common.ErrorLevel.Level3, "破損内容をサーバ送信");
                // Refreshes the shared AppInfo instance by calling Update on it.
                mapUpdate.ErrorInfo.AppInfo errorinfo = mapUpdate.ErrorInfo.AppInfo.GetInstance();
                errorinfo.Update();
                common.writeLog(common.ErrorLevel.Level3, "破損内容をサーバ送信 終了");

                // Card presence is checked again after each step that can take time or wait for
                // the user. A removed card then leads to the E008 dialog and the previous screen
                // instead of the next step.
                if (!common.IsTheSDdrive())
                {
                    common.writeLog(common.ErrorLevel.Level3, "SDカード未検出");
                    common.SdDrive.firstDriver = string.Empty;
                    common.SdDrive.driveNames = new List<string>();
                    closed = false;
                    this.BeginInvokeOnMainThread(() =>
                    {
                        // // show error
                        this.showErrDlg("E008");
                    });
                    flgShowPrev = true;
                    while (!closed)
                    {

                    }
                    this.BeginInvokeOnMainThread(() =>
                    {
                        this.screenBack();
                    });
                    return;
                }

                // 028 破損確認メッセージ表示

                common.writeLog(common.ErrorLevel.Level3, "画面028表示");
                common.writeLog(common.ErrorLevel.Level3, "messages.getMsg(\"W007\"):" + messages.getMsg("W007"));
                common.writeLog(common.ErrorLevel.Level3, "Resources.btnSDRecover:" + Resources.btnSDRecover);
                common.writeLog(common.ErrorLevel.Level3, "Resources.BtnTxtAbort:" + Resources.BtnTxtAbort);
                // Starts at int.MaxValue, so any result other than dlg2ButtonsController.YES,
                // including one never set, is treated as abort.
                int result028 = int.MaxValue;
                dlg2ButtonsController dlg028 = null;
                closed = false;
                // dialog表示は同期で動かす必要がある.
                this.InvokeOnMainThread(() =>
                {
                    string inputstr = Resources.btnSDRecover;
                    // When the OS major version is above 24, the recover button label is passed
                    // with surrounding whitespace trimmed.
                    if (Foundation.NSProcessInfo.ProcessInfo.OperatingSystemVersion.Major > 24)
                    {
                        inputstr = Resources.btnSDRecover.Trim();
                    }
                    dlg028 = new dlg2ButtonsController(messages.getMsg("W007"),
                                                                    inputstr, Resources.BtnTxtAbort, "028");
                    common.writeLog(common.ErrorLevel.Level3, "画面028表示１");
                    result028 = (int)NSApplication.SharedApplication.RunModalForWindow(dlg028.Window);
                    common.writeLog(common.ErrorLevel.Level3, "画面028表示２");
                    dlg028.Close();
                    dlg028.Dispose();
                    closed = true;
                });
                while (!closed)
                {
                }
                // YES continues to the backup prompt (029); any other answer returns to the
                // previous screen.
                if (result028 == dlg2ButtonsController.YES)
                {
                    common.writeLog(common.ErrorLevel.Level3, "画面029へ遷移");
                }
                else
                {
                    common.writeLog(common.ErrorLevel.Level3, "画面007-2へ遷移");
                    flgShowPrev = true;
                    this.BeginInvokeOnMainThread(() =>
                    {
                        this.screenBack();
                    });
                    return;
                }

                if (!common.IsTheSDdrive())
                {
                    common.writeLog(common.ErrorLevel.Level3, "SDカード未検出");
                    common.SdDrive.firstDriver = string.Empty;
                    common.SdDrive.driveNames = new List<string>();
                    closed = false;
                    this.BeginInvokeOnMainThread(() =>
                    {
                        // // show error
                        this.showErrDlg("E008");
                    });
                    flgShowPrev = true;
                    while (!closed)
                    {

                    }
                    this.BeginInvokeOnMainThread(() =>
                    {
                        this.screenBack();
                    });
                    return;
                }

                // 029 地図データバックアップ準備開始
                int result029 = int.MaxValue;
                dlg2ButtonsController dlg029 = null;
                closed = false;
                // dialog表示は同期で動かす必要がある.
                this.InvokeOnMainThread(() =>
                {
                    dlg029 = new dlg2ButtonsController(messages.getMsg("W008"), Resources.StrBtnStart, Resources.BtnTxtAbort, "029");
                    common.writeLog(common.ErrorLevel.Level3, "画面029表示１");
                    result029 = (int)NSApplication.SharedApplication.RunModalForWindow(dlg029.Window);
                    common.writeLog(common.ErrorLevel.Level3, "画面029表示２");
                    dlg029.Close();
                    dlg029.Dispose();
                    closed = true;
                });

                while (!closed)
                {
                }

                if (result029 == dlg2ButtonsController.YES)
                {
                    common.writeLog(common.ErrorLevel.Level3, "画面029 YES選択");
                }
                else
                {
                    flgShowPrev = true;
                    this.BeginInvokeOnMainThread(() =>
                    {
                        // screen遷移
                        this.screenBack();
                    });
                    return;
                }

                if (!common.IsTheSDdrive())
                {
                    common.writeLog(common.ErrorLevel.Level3, "SDカード未検出");
                    common.SdDrive.firstDriver = string.Empty;
                    common.SdDrive.driveNames = new List<string>();
                    closed = false;
                    this.BeginInvokeOnMainThread(() =>
                    {
                        // // show error
                        this.showErrDlg("E008");
                    });
                    flgShowPrev = true;
                    while (!closed)
                    {

                    }
                    this.BeginInvokeOnMainThread(() =>
                    {
                        this.screenBack();
                    });
                    return;
                }

                // The card is present and both prompts were accepted, so the flow moves to the
                // format screen.
                this.BeginInvokeOnMainThread(() =>
                {
                    // screen遷移
                    this.screenNext();
                });

                common.writeLog(common.ErrorLevel.Level3, "frm027 threadMapVerificationEnd  End");
                return;

            }
        }

        /// <summary>
        /// 地図検証処理
        /// </summary>
        private void threadMapVerificationStart()
        {
            common.writeLog(common.ErrorLevel.Level3, "SD検証データ検証スレッドスタート");
            // Copies bkupPath for the life of this run.
            string bkUpPath = bkupPath;     //SDカードパス格納用
            // Reset on every run so a previous result does not leak in; verifyFiles and the branch
            // below may set it again.
            this.isDurty = false;

            // SDカード内に作成するナビリソースフォルダ作成
            FileUtil.MakeNaviResourceDir();

            // 地図ファイルのMD5ハッシュ値チェック
            int count = 0;
            // If the year or quarter of the current map version is empty, or restore mode is on,
            // no hashing is done. The bar shows 0/1 and the data is marked damaged.
            if (string.IsNullOrEmpty(common.UpdateInfo.currentMapVersionYear) ||
                    string.IsNullOrEmpty(common.UpdateInfo.currentMapVersionQuarter) || this.isRestoreVersion)
            {
                common.writeLog(common.ErrorLevel.Level3, "地図バージョンが取れていない.");
                count = 1;
                this.BeginInvokeOnMainThread(() =>
                {
                    // プログレスバー初期表示
                    this.initSDCheckProgress(0, count);
                });
                this.isDurty = true;
            }
            else
            {
                common.writeLog(common.ErrorLevel.Level3, string.Format("地図バージョンが取れている. cmvYear:{0}, cmvQrt:{1}, isResVer:{2}",
                    common.UpdateInfo.currentMapVersionYear, common.UpdateInfo.currentMapVersionQuarter, this.isRestoreVersion));
                // verifyFiles returns false only when cancelled. Setting canceled here makes the
                // end step take the cancel branch.
                if (!this.verifyFiles())
                {
                    canceled = true;
                    common.writeLog(common.ErrorLevel.Level3, "SD検証データ検証スレッド中止");
                    return;
                }
            }

            // 中途ファイルを削除
            try
            {
                // Deletes the saved progress state for the card's CID once verification has
                // finished.
                progFile.deleteState(common.SdDrive.strCid);
            }
            catch (Exception exc)
            {
                common.writeLog(common.ErrorLevel.Level1, exc.Message);
                common.writeLog(common.ErrorLevel.Level1, exc.StackTrace);
                common.Trace = exc.StackTrace;

                // On failure the error info is refreshed and sent through Api.ErrorInfo, and the
                // E999 dialog is posted to the main thread.
                ErrorInfo.AppInfo errorInfo = ErrorInfo.AppInfo.GetInstance();
                errorInfo.Update();
                //API通信
                Api.ErrorInfo(common.SdDrive, errorInfo.ToString());
                this.BeginInvokeOnMainThread(() =>
                {
                    this.showErrDlg("E999");
                });
                // This method returns after the pause, and the completion block then runs
                // threadMapVerificationEnd.
                System.Threading.Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Hashes each map file listed for mapVersion and stops at the first file that is missing,
        /// fails to hash, or matches no expected hash; any of these sets isDurty. It returns false
        /// only when canceled is seen. Exceptions also count as damage and still return true.
        /// </summary>
        private bool verifyFiles()
        {
            common.writeLog(common.ErrorLevel.Level3, "frm027 verifyFiles start");
            int count = 0;
            try
            {
                // Each key is a file path relative to the card root, and its value lists every MD5
                // string accepted for that file.
                Dictionary<string, List<string>> dicMapInfo = MapInfoXml.getDicMapFileInfoCheckSum7G(this.mapVersion);
                common.writeLog(common.ErrorLevel.Level3, string.Format("mapVersion:{0}, dicMapInfo.Count:{1}",
                    this.mapVersion, dicMapInfo.Count));

                // A damage result from an earlier check sets isDurty at once, but hashing still
                // runs so progress is shown.
                if (common.IsCorruptedCurrentMap)
                {
                    common.writeLog(common.ErrorLevel.Level3, "簡易チェックで破損");
                    this.isDurty = true;
                }

                // count is kept outside the try so the catch block can tell whether the bar was
                // ever set up.
                count = dicMapInfo.Count;
                this.BeginInvokeOnMainThread(() =>
                {
                    // プログレスバー初期表示
                    this.initSDCheckProgress(0, count);
                });
                int i = 0;
                foreach (var kVp in dicMapInfo)
                {
                    common.writeLog(common.ErrorLevel.Level3, "verify file:" + kVp.Key);
                    // canceled is checked before each file, so a cancel takes effect at the next
                    // file boundary, not in the middle of a hash.
                    if (this.canceled)
                    {
                        common.writeLog(common.ErrorLevel.Level3, "verify canceled:" + this.canceled);
                        this.isDurty = true;
                        return false;
                    }
                    i++;
                    // Paths are built from common.SdDrive_process.firstDriver, while the
                    // card-removal handling elsewhere clears common.SdDrive.
                    string filePath = System.IO.Path.Combine(common.SdDrive_process.firstDriver, kVp.Key);
                    if (System.IO.File.Exists(filePath))
                    {
                        string strSDmd5sum = FileUtil.GetFileMD5HashFast(filePath);
                        // A null hash is treated as a damaged file.
                        if (strSDmd5sum != null)
                        {
                            // マップファイルのMD5ハッシュ値チェック
                            bool mismatch = true;

                            // A file passes if its hash equals any listed value, ignoring case.
                            // With two expected hashes, matching either is enough.
                            foreach (var md5 in kVp.Value)
                            {
                                // 大文字小文字を無視して比較する
                                if (string.Equals(strSDmd5sum, md5, StringComparison.OrdinalIgnoreCase))
                                {
                                    mismatch = false;
                                    break;
                                }
                            }
                            if (mismatch)
                            {
                                this.isDurty = true;
                                common.writeLog(common.ErrorLevel.Level1, "Corrupted file (md5 fail):[" + filePath + "] SDmd5sum:[" + strSDmd5sum + "]");
                                break;
                            }
                        }
                        else
                        {
                            common.writeLog(common.ErrorLevel.Level1, "Corrupted file (md5 fail FileNotFound):[" + filePath + "]");
                            this.isDurty = true;
                            break;
                        }
                    }
                    else
                    {
                        common.writeLog(common.ErrorLevel.Level1, "Not Found file:[" + filePath + "]");
                        this.isDurty = true;
                        break;
                    }
                    //breakしなかった場合のみ、実行される
                    this.BeginInvokeOnMainThread(() =>
                    {
                        // 進捗バー反映
                        this.setSDCheckProgressValue(i);
                    });
                }
            }
            catch (Exception exc)
            {
                common.writeLog(common.ErrorLevel.Level3, "frm027 verifyFiles catch Exception");
                common.writeLog(common.ErrorLevel.Level3, exc.ToString());
                this.isDurty = true;
                // count is still 0 when the failure came before the bar was set up, for example
                // while fetching the hash list. The bar is then shown as 0/1 so progress still
                // appears.
                if (count == 0)
                {
                    this.BeginInvokeOnMainThread(() =>
                    {
                        // プログレスバー初期表示
                        this.initSDCheckProgress(0, 1);
                    });
                }
            }
            common.writeLog(common.ErrorLevel.Level3, "frm027 verifyFiles end");
            return true;
        }
        #endregion

        #region MainProc
        /// <summary>
        /// main処理
        /// </summary>
        private void mainProc()
        {
            common.writeLog(common.ErrorLevel.Level3, "frm027 mainProc start");
            #region 地図検証処理

            common.writeLog(common.ErrorLevel.Level3, "SDデータ検証スレッド 開始");

            // A new queue is made on each call. The completion block runs after the execution
            // block returns, which carries the verification result to threadMapVerificationEnd
            // through the shared fields.
            NSBlockOperation blockOperation = new NSBlockOperation();
            blockOperation.AddExecutionBlock(() => {
                threadMapVerificationStart();
            });
            blockOperation.CompletionBlock = () =>
            {
                threadMapVerificationEnd();
            };
            NSOperationQueue queue = new NSOperationQueue();
            queue.AddOperation(blockOperation);
            #endregion
        } // end () mainProc
        #endregion

        #endregion
        #endregion

        #region TOOL
        /// <summary>
        /// initField
        /// </summary>
        public new frm027SDCheck View
        {
            // Returns the base view cast to frm027SDCheck; the cast throws if the loaded view is
            // of another type.
            get { return (frm027SDCheck)base.View; }
        }
        #endregion

        #region Outlets
        [Outlet]
        private NSButton btnCancel { get; set; }

        [Outlet]
        private NSTextField lblMapDataVerify { get; set; }

        [Outlet]
        private NSTextField lblVerifyComp { get; set; }

        [Outlet]
        private NSTextField lblVerifyFileNum { get; set; }

        [Outlet]
        private NSProgressIndicator prgVerify { get; set; }

        /// <summary>
        /// 中止ボタン押下処理
        /// </summary>
        [Action("btnCancel_Click:")]
        private void btnCancel_Click(NSObject sender)
        {
            // Only sets the flag and disables the button. verifyFiles sees it before its next
            // file. If verification has already finished, threadMapVerificationEnd still takes its
            // cancel branch when it checks the flag.
            common.writeLog(common.ErrorLevel.Level3, "中止ボタン押下");
            canceled = true;
            btnCancel.Enabled = false;
            common.writeLog(common.ErrorLevel.Level3, "中止ボタン押下 修了");
        }

        /// <summary>
        /// Disposes each outlet and sets it to null; the null checks make a second call do nothing.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (btnCancel != null)
            {
                btnCancel.Dispose();
                btnCancel = null;
            }
            if (lblMapDataVerify != null)
            {
                lblMapDataVerify.Dispose();
                lblMapDataVerify = null;
            }
            if (lblVerifyComp != null)
            {
                lblVerifyComp.Dispose();
                lblVerifyComp = null;
            }
            if (lblVerifyFileNum != null)
            {
                lblVerifyFileNum.Dispose();
                lblVerifyFileNum = null;
            }
            if (prgVerify != null)
            {
                prgVerify.Dispose();
                prgVerify = null;
            }
        }
        #endregion
    }

}
