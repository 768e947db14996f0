/*
 * View controller for a screen that formats the SD card. On first appearance it queues a
 * background operation that checks the card, formats its "s1" partition and drives a two-step
 * progress bar. The completion block then returns to the previous map-info screen on failure. On
 * success it clears the backup fields, sends an update-start notice to the server and moves to the
 * map-update screen. Background code posts error dialogs to the main thread and spins on the
 * volatile closed flag until each is dismissed; resultFormat carries the format result from the
 * work block to the completion block.
 */
using System;

using Foundation;
using AppKit;
using CoreGraphics;
using System.Diagnostics;
using System.Linq;
using Device.Addmount;
using System.Net.Sockets;
using mapUpdate.ErrorInfo;
using ObjCRuntime;
using System.Collections.Concurrent;

namespace mapUpdate
{
    public partial class frm030SDFormatController : NSViewController
    {

        /// <summary>
        /// 前画面オブジェクト
        /// </summary>
        private frm007MapInfoController frmPrev;

        /// <summary>
        /// Captured in AwakeFromNib from the loaded view's frame and exposed read-only through
        /// viewSize.
        /// </summary>
        private CGSize _viewSize;
        public CGSize viewSize
        {
            get { return _viewSize; }
        }

        /// <summary>
        /// 地図更新状態変更フラグ
        /// </summary>
        private bool flgShowPrev = false;

        /// <summary>
        /// 処理終了フラグ
        /// </summary>
        private volatile bool closed = true;

        /// <summary>
        /// 復元完了ダイアログ表示制御フラグ
        /// </summary>
        private bool flgShowDlg = true;

        /// <summary>
        /// 初回画面表示フラグ
        /// </summary>
        private bool firstView = true;

        /// <summary>
        /// SDフォーマット処理結果
        /// </summary>
        private bool resultFormat = false;


        /// <summary>
        /// キャンセルフラグ
        /// </summary>
        private bool canceled = false;

        #region コンストラクタ
        // Called when created from unmanaged code
        public frm030SDFormatController(IntPtr handle) : base(handle)
        {
            Initialize();
        }
        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public frm030SDFormatController(NSCoder coder) : base(coder)
        {
            Initialize();
        }
        // Call to load from the XIB/NIB file
        public frm030SDFormatController() : base("frm030SDFormat", NSBundle.MainBundle)
        {
            Initialize();
        }

        /// <summary>
        /// The constructor that sets frmPrev, which screenBack, screenNext and threadSDFormatEnd
        /// use; the other constructors leave it null.
        /// </summary>
        public frm030SDFormatController(frm007MapInfoController pFrmPrev) : base("frm030SDFormat", NSBundle.MainBundle)
        {
            Initialize();
            this.frmPrev = pFrmPrev;
        }

        // Shared initialization code
        void Initialize()
        {
        }
        #endregion
        #region テキストラベル初期化処理

        /// <summary>
        /// テキストラベル初期化処理
        /// </summary>
        public override void AwakeFromNib()
        {
            common.writeLog(common.ErrorLevel.Level3, "frm030 AwakeFromNib Start");

            base.AwakeFromNib();

            common.writeLog(common.ErrorLevel.Level3, "frm030 base.AwakeFromNib call end");

            // The size is recorded here because the view frame is available once the nib has
            // loaded.
            this._viewSize = this.View.Frame.Size;

            // 画面情報出力
            common.writeLog(common.ErrorLevel.Level3, "画面030(SDフォーマット画面)作成");
            // Retitles the window at index AppDelegate.windowsCount with the version and screen ID
            // "030".
            NSApplication.SharedApplication.Windows[AppDelegate.windowsCount].Title = "MapUpdateGlobalAdv(v" + common.CURRENT_VERSION + ") 030";
        }

        /// <summary>
        /// 状態からテキストラベル実装
        /// </summary>
        public override void ViewDidLoad()
        {
            common.writeLog(common.ErrorLevel.Level3, "frm030 ViewDidLoad Start");

            // Sets label texts and visibility before the view first appears.
            this.init();

            common.writeLog(common.ErrorLevel.Level3, "frm030 ViewDidLoad End");

        }

        /// <summary>
        /// フォーム表示時リスナー
        /// </summary>
        public override void ViewDidAppear()
        {
            base.ViewDidAppear();

            common.writeLog(common.ErrorLevel.Level3, "frm030 ViewDidAppear Start");

            // Runs mainProc only on the first appearance. screenBack and screenNext set firstView
            // back to true, so a later display of this controller formats again.
            if (this.firstView)
            {
                this.firstView = false;

                common.StoreProcCID();

                this.mainProc();
            }

            common.writeLog(common.ErrorLevel.Level3, "frm030 ViewDidAppear Start");

        }
        #endregion

        #region 初期化処理

        /// <summary>
        /// 初期化
        /// </summary>
        private void init()
        {
            common.writeLog(common.ErrorLevel.Level3, "frm030 init start");


            // 完了ラベルを非表示にする。
            this.lblSDFormatComp.Hidden = true;

            // 画面の項目ラベルを生成する。
            this.lblSDFormat.StringValue = Resources.frm030lblSDFormat;
            this.lblSDFormatComp.StringValue = Resources.frm030lblSDFormatComp;

            this.lblFormatNum.StringValue = String.Empty;

            common.writeLog(common.ErrorLevel.Level3, "frm030 init end");

        }
        #endregion

        #region 状態表示 SDフォーマット進捗

        /// <summary>
        /// SDフォーマット開始状態作成
        /// </summary>
        /// <param name="pValue">プログレスバー初期値</param>
        /// <param name="pMaxValue">プログレスバーmax値</param>
        private void initSDFormatProgress(double pValue, double pMaxValue)
        {
            // Called on the main thread through BeginInvokeOnMainThread from the worker.
            common.writeLog(common.ErrorLevel.Level3, "SDFormat進捗状態準備 value:" + pValue.ToString() + ",max:" + pMaxValue.ToString());

            prgFormat.MaxValue = pMaxValue;
            prgFormat.DoubleValue = pValue;

            prgFormat.Hidden = false;
            // The ">" prefix marks the step in progress; setSDFormatProgressValue removes it when
            // the step completes.
            this.lblSDFormat.StringValue = ">" + this.lblSDFormat.StringValue;
            // Example: initSDFormatProgress(1, 2) shows "1/2".
            this.lblFormatNum.StringValue = pValue.ToString("0") + "/" + pMaxValue.ToString("0");

            this.lblFormatNum.Hidden = false;
            this.lblSDFormatComp.Hidden = true;
        }

        /// <summary>
        /// 復元進捗設定
        /// </summary>
        /// <param name="pValue">復元進捗</param>
        private void setSDFormatProgressValue(double pValue)
        {
            prgFormat.DoubleValue = pValue;
            this.lblFormatNum.StringValue = pValue.ToString("0") + "/" + prgFormat.MaxValue.ToString("0");

            // Example: with a maximum of 2, a value of 2 shows "2/2", strips ">", hides the bar
            // and shows the completion label.
            if (pValue == prgFormat.MaxValue)
            {
                common.writeLog(common.ErrorLevel.Level3, "復元進捗100%");

                // The completion label is still hidden only the first time the maximum is reached,
                // so the prefix is removed once.
                if (lblSDFormatComp.Hidden)
                {
                    this.lblSDFormat.StringValue = this.lblSDFormat.StringValue.Substring(1);
                }
                prgFormat.Hidden = true;
                this.lblSDFormatComp.Hidden = false;
            }
        }

        #endregion

        #region エラーダイアログ表示処理

        /// <summary>
        /// エラーダイアログ表示処理
        /// </summary>
        /// <param name="pErrCD"></param>
        private void showErrDlg(string pErrCD)
        {
            // Runs on the main thread. closed is false while the modal dialog is up and is set
            // back to true after it closes, which releases any worker spinning on it.
            try
            {
                this.flgShowDlg = false;

                this.closed = false;

                String errMsg;

                // E999 gets "014" in %1 and the text for the current SD state in %2; other codes
                // use their message unchanged.
                if (pErrCD != "E999")
                {
                    errMsg = messages.getMsg(pErrCD);
                }
                else
                {
                    //それ以外メッセージIDだった場合
                    errMsg = messages.getMsg("E999").Replace("%1", "014").Replace("%2", common.strSDState[(int)common.SDState]);
                }

                dlg1ButtonsController vFrmDlg = new dlg1ButtonsController(errMsg, "017");
                NSApplication.SharedApplication.RunModalForWindow(vFrmDlg.Window);
                vFrmDlg.Close();
                vFrmDlg.Dispose();

                common.writeLog(common.ErrorLevel.Level3, "frm030 showErrDlg Closed : false->true");
                this.closed = true;

            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level3, "frm030 showErrDlg catch exception");
                common.writeLog(common.ErrorLevel.Level3, e.ToString());
            }

            common.writeLog(common.ErrorLevel.Level3, "frm030 showErrDlg End");

        }

        #endregion

        #region 画面の遷移

        /// <summary>
        /// 画面007へ遷移する。
        /// </summary>
        private void screenBack()
        {
            try
            {
                // Restores the "007" title and the main menu, locks the window to the previous
                // view's size by setting the same minimum and maximum, then swaps its view in.
                NSApplication.SharedApplication.Windows[AppDelegate.windowsCount].Title = "MapUpdateGlobalAdv(v" + common.CURRENT_VERSION + ") 007";
                this.frmPrev.parentAppDelegate.MainMenuVisible(true);
                this.View.Window.SetContentSize(this.frmPrev.viewSize);
                this.View.Window.ContentMaxSize = this.frmPrev.viewSize;
                this.View.Window.ContentMinSize = this.frmPrev.viewSize;
                this.firstView = true;
                this.View.Window.ContentView = this.frmPrev.View;

            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level3, "frm030 screenBack Catch Exception");
                common.writeLog(common.ErrorLevel.Level3, e.ToString());
            }
        }

        private void screenNext()
        {
            try
            {
                // Hides the main menu and builds the map-update screen on frmPrev; any exception
                // falls back to screenBack.
                this.frmPrev.parentAppDelegate.MainMenuVisible(false);
                frm010MapUpdateController vFrmMapUpdate = new frm010MapUpdateController(this.frmPrev, "", false);

                common.writeLog(common.ErrorLevel.Level3, "画面010へ遷移");

                this.View.Window.SetContentSize(vFrmMapUpdate.View.Frame.Size);
                this.View.Window.ContentMaxSize = vFrmMapUpdate.View.Frame.Size;
                this.View.Window.ContentMinSize = vFrmMapUpdate.View.Frame.Size;
                this.firstView = true;
                this.View.Window.ContentView = vFrmMapUpdate.View;
            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level3, "frm030 screenNext Catch Exception");
                common.writeLog(common.ErrorLevel.Level3, e.ToString());

                screenBack();
            }
        }

        #endregion

        #region スレッド用メソッド

        /// <summary>
        /// スレッド(007より起動)終了処理
        /// </summary>
        private void threadSDFormatEnd()
        {
            // Runs as the operation's completion block on a background thread, after
            // threadSDFormatStart returns.
            common.writeLog(common.ErrorLevel.Level3, "frm030 threadSDFormatEnd start");

            // SDフォーマット処理が完了していない場合は、画面を007へ戻す。
            if (!this.resultFormat)
            {
                // ダイアログの終了待ち
                while (!closed) { }

                base.BeginInvokeOnMainThread(() =>
                {
                    // 画面を007へ戻す。            
                    screenBack();
                });


            }
            else
            {
                // 画面を010へ遷移する。
                common.writeLog(common.ErrorLevel.Level3, "画面010表示");

                // The format erased the card, so the backup is marked as skipped with name "-" and
                // an empty path, and the card's saved progress is deleted.
                common.UpdateInfo.skipBkup = true;
                common.UpdateInfo.execBackUpName = "-";
                common.UpdateInfo.execBackUpPath = String.Empty;

                // 進捗削除
                progFile.deleteState(common.SdDrive.strCid);

                // 更新開始通知
                if (!this.updateStartNotify())
                {
                    // ダイアログの終了待ち
                    while (!closed) { }
                    base.BeginInvokeOnMainThread(() =>
                    {
                        // 画面を007へ戻す。			
                        screenBack();
                    });

                    return;
                }


                // ダイアログの終了待ち
                while (!closed) { }

                base.BeginInvokeOnMainThread(() =>
                {
                    // 画面を010へ遷移する。			
                    screenNext();
                });


                common.writeLog(common.ErrorLevel.Level3, "frm030 threadSDFormatEnd  End");

            }
        }

        /// <summary>
        /// スレッド(007より起動)スタート開始
        /// </summary>
        private void threadSDFormatStart()
        {
            common.writeLog(common.ErrorLevel.Level3, "SDFormatスレッドスタート");

            common.StoreProcCID();

            // Catches anything that escapes threadSDFormat and shows E999.
            try
            {
                // スレッド処理を実行する
                this.threadSDFormat();
            }
            catch (Exception)
            {
                // closed is cleared before the dialog is queued. showErrDlg clears it only when it
                // runs later on the main thread, so without this the spin below could pass at
                // once.
                this.closed = false;
                base.BeginInvokeOnMainThread(() =>
                {
                    this.showErrDlg("E999");
                });

                while (!closed) { }
            }

        }
        #endregion



        #region SDフォーマット処理

        /// <summary>
        /// SDフォーマット処理
        /// </summary>
        private void threadSDFormat()
        {
            common.writeLog(common.ErrorLevel.Level3, "SDフォーマットスレッドスタート");

            // Two progress steps: the bar starts at 1 of 2 and moves to 2 after the format
            // attempt.
            int count = 2;

            base.BeginInvokeOnMainThread(() =>
            {
                this.initSDFormatProgress(1, count);
            });


            try
            {
                // ローカル変数の定義
                bool result = false;

                // Reset so that only the successful path at the end of the try block sets it true.
                this.resultFormat = false;

                common.writeLog(common.ErrorLevel.Level3, " SDチェック");

                // chkSame failing ends the step with E008, leaving resultFormat false.
                if (!common.chkSame())
                {
                    String errorCd = "E008";
                    this.closed = false;
                    base.BeginInvokeOnMainThread(() =>
                    {
                        this.showErrDlg(errorCd);
                    });

                    while (!closed) { }

                    return;
                }

                // The partition name is built by appending "s1" to the device name; for example, a
                // deviceName of disk4 gives disk4s1.
                result = common.foramtDrive(common.SdDrive_process.deviceName + "s1");

                // Progress reaches 2/2 even when formatting fails, so the bar hides before any
                // E025 dialog appears.
                base.BeginInvokeOnMainThread(() =>
                {
                    this.setSDFormatProgressValue(count);
                });

                if (!result)
                {
                    String errorCd = "E025";
                    this.closed = false;
                    base.BeginInvokeOnMainThread(() =>
                    {
                        this.showErrDlg(errorCd);
                    });

                    while (!closed) { }
                    return;
                }

                this.resultFormat = true;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                // Stored so that dlg1ButtonsController logs this trace when it shows an E999
                // message.
                common.Trace = ex.StackTrace.ToString();

                //エラー情報取得
                AppInfo appInfo = AppInfo.GetInstance();
                appInfo.Update();

                // Sends the refreshed AppInfo text to the server together with the current SD
                // drive before the dialog is shown.
                Api.ErrorInfo(common.SdDrive, appInfo.ToString());

                String errorCd = "E999";
                this.closed = false;
                base.BeginInvokeOnMainThread(() =>
                {
                    this.showErrDlg(errorCd);
                });

                while (!closed) { }

                return;
            }

            common.writeLog(common.ErrorLevel.Level3, "スレッドエンド");
        }

        #endregion

        #region 更新開始通知（地図更新）

        /// <summary>
        /// 更新開始通知（地図更新）
        /// </summary>
        /// <returns>更新開始通知処理結果 true：開始成功 false：開始失敗</returns>
        private bool updateStartNotify()
        {

            string cmuVersion;
            // CMUバージョンIDからCMUバージョン名とCMUシリアル番号に分ける
            string result = common.getCmuVersionName(common.UpdateInfo.selectedCmuDisp, out cmuVersion);
            if (result != "0")
            {
                String errMsg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", common.strSDState[(int)common.SDState]);

                // 完了ブロック(バックグラウンドスレッド)から呼ばれるため、ダイアログはメインスレッドで表示する
                base.InvokeOnMainThread(() =>
                {
                    dlg1ButtonsController vFrmDlg = new dlg1ButtonsController(errMsg, "017");
                    NSApplication.SharedApplication.RunModalForWindow(vFrmDlg.Window);
                    vFrmDlg.Close();
                    vFrmDlg.Dispose();
                });

                // エラー情報
                AppInfo appInfo = AppInfo.GetInstance();
                appInfo.Update();
                Api.ErrorInfo(common.SdDrive, appInfo.ToString());

                return false;
            }

            string cid = null;

			cid = common.CidHash;

            // Sends the card hash, the current map version and the CMU version name; any result
            // other than "0" is a server error code.
            result = Api.StartDataUpdate(cid, common.UpdateInfo.currentMapVersion, cmuVersion);

            if (result != "0")
            {
                // エラーの場合
                base.InvokeOnMainThread(() => common.serverErrorProc(result, "007", false));
                return false;
            }

            return true;
        }

        #endregion


        #region 状態処理

        /// <summary>
        /// メイン処理
        /// </summary>
        private void mainProc()
        {
            common.writeLog(common.ErrorLevel.Level3, "frm030 mainProc start");

            // スレッド処理定義
            common.writeLog(common.ErrorLevel.Level3, "SDFormatスレッド 開始");

            // The execution block runs the format work. The completion block runs after it
            // finishes, including when threadSDFormatStart has caught an exception, so the screen
            // always moves on.
            NSBlockOperation nsb = new NSBlockOperation();
            nsb.AddExecutionBlock(() =>
            {
                this.threadSDFormatStart();
            });
            nsb.CompletionBlock = () =>
            {
                this.threadSDFormatEnd();
            };

            // Adding the operation to a new queue starts it on a background thread, leaving the
            // main thread free for the dialogs and progress updates the worker posts.
            NSOperationQueue nsQueue = new NSOperationQueue();
            nsQueue.AddOperation(nsb);
        }

        #endregion

        //strongly typed view accessor
        public new frm030SDFormat View
        {
            get
            {
                // Casts the base view to the screen's concrete view type.
                return (frm030SDFormat)base.View;
            }
        }

    }
}
