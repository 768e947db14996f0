/*
 * Drives the map update screen. A background operation runs backup, download, extract, SD write
 * and verify in that order, resuming from the state recorded in the progress file for the card's
 * CID, or only the backup in backup-only mode. The main thread owns the UI and the cancel button.
 * The volatile step, askingCancel and canceled fields, guarded by lockCancel, let the worker pause
 * at step boundaries and inside loops while a cancel confirmation is open. Dialogs and SD checks
 * are marshalled synchronously to the main thread, while progress updates are posted
 * asynchronously. When the worker ends, a completion block navigates to nextScreen, or back to
 * screen 007 when it is null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using AppKit;
using Foundation;

using mapUpdate.ErrorInfo;
using mapUpdate.Util;

namespace mapUpdate
{
    public partial class frm010MapUpdateController : NSViewController
    {
        #region フィールド
        // 工程
        private enum Step
        {
            /// <summary>
            /// The numeric values double as indexes into the per-step label and progress arrays
            /// built in init, and the cancel logic compares them by order, so steps must stay in
            /// this sequence.
            /// </summary>
            Backup = 0,     // バックアップ
            Download = 1,   // ダウンロード
            Extract = 2,    // 解凍
            Update = 3,     // SD書込み
            Verify = 4,     // 検証
        }

        private frm007MapInfoController frmPrev = null;     // 前画面のコントローラー
        private string dateTime = string.Empty;             // 実行日時
        private bool isBkupOnly = false;                    // true:バックアップのみ(メニューから)
        private bool firstView = true;                      // 初回表示
        private NSOperationQueue _queue = null;             // スレッドのオペレーションキュー

        // 中止制御
        private readonly object lockCancel = new object();
        /// <summary>
        /// These three flags are shared between the worker and the main thread. btnCancelClick and
        /// nextStep read and set them under lockCancel, so a step change and a cancel request
        /// cannot interleave.
        /// </summary>
        private volatile Step step = Step.Backup;           // 実行中の工程
        private volatile bool askingCancel = false;         // 中止確認(W002)表示中
        private volatile bool canceled = false;             // 中止確定

        private string cid = string.Empty;                  // 処理中のCID
        /// <summary>
        /// Passed to the progress file on each state update, so a later run can locate the
        /// temporary data.
        /// </summary>
        private string tempRoot = string.Empty;             // 一時フォルダ(進捗ファイルに記録)
        private string tempVerDir = string.Empty;           // 一時フォルダ/アプリ/CIDハッシュ/更新地図バージョン
        private string extractDir = string.Empty;           // 解凍先
        /// <summary>
        /// Filled in archive order by downloadProc; extractProc concatenates the parts in exactly
        /// this order to rebuild the zip.
        /// </summary>
        private readonly List<string> parts = new List<string>();   // 分割ファイル(順番)
        /// <summary>
        /// error(Exception) compares this with the card's free space to report an I/O failure
        /// during writing as a space shortage.
        /// </summary>
        private long copyingSize = 0;                       // 書込み中ファイルサイズ(容量不足判定用)
        /// <summary>
        /// cancelProc deletes the backup folder only while this is still false.
        /// </summary>
        private bool bkupCompleted = false;                 // バックアップ完了(登録済み)
        /// <summary>
        /// Set by askUpdateAgain on the worker thread and read by the completion block after the
        /// worker has finished.
        /// </summary>
        private Action nextScreen = null;                   // 終了後の遷移先(null:画面007)

        // 工程ごとの表示部品
        private NSTextField[] lblStep, lblStepNum, lblStepComp;
        private NSProgressIndicator[] prgStep;
        private string[] stepTitles;
        #endregion

        #region コンストラクタ
        public frm010MapUpdateController(IntPtr handle) : base(handle)
        {
        }

        [Export("initWithCoder:")]
        public frm010MapUpdateController(NSCoder coder) : base(coder)
        {
        }

        /// <summary>
        /// Loads the view from the nib named frm010MapUpdate.
        /// </summary>
        public frm010MapUpdateController() : base("frm010MapUpdate", NSBundle.MainBundle)
        {
        }

        // コンストラクタ (prev:画面007 dateTime:実行日時 isBkupOnly:true=バックアップのみ)
        public frm010MapUpdateController(frm007MapInfoController prev, string dateTime, bool isBkupOnly) : this()
        {
            common.writeLog(common.ErrorLevel.Level3, "Constructor frm010 dateTime:" + dateTime + ", isBkupOnly:" + isBkupOnly);
            this.frmPrev = prev;
            this.dateTime = dateTime;
            this.isBkupOnly = isBkupOnly;
        }
        #endregion

        #region イベント
        // Nibからロードされた後の初期化処理
        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
            common.writeLog(common.ErrorLevel.Level3, "画面010(地図更新画面)作成");
            // Names the window at index AppDelegate.windowsCount with the app version and the
            // screen number 010.
            NSApplication.SharedApplication.Windows[AppDelegate.windowsCount].Title = "MapUpdateGlobalAdv(v" + common.CURRENT_VERSION + ") 010";
        }

        // 画面初期化処理
        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
            this.init();
        }

        // 画面表示時処理
        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            // Starts the worker only once per display; screenBack and screenRestore set firstView
            // back to true when leaving. StoreProcCID is called before the worker, which reads
            // common.SdDrive_process.strCid.
            if (this.firstView)
            {
                this.firstView = false;
                common.StoreProcCID();
                this.mainProc();
            }
        }

        // 中止ボタン押下処理
        partial void btnCancelClick(NSObject sender)
        {
            common.writeLog(common.ErrorLevel.Level3, "中止ボタン押下 工程:" + step);
            // Checking the step and raising askingCancel together under the lock keeps nextStep
            // from advancing into Update between the two. Once the SD write or verify has started,
            // or a cancel is already confirmed, no confirmation is asked.
            lock (lockCancel)
            {
                // 更新・検証中は中止不可
                if (step < Step.Update && !canceled)
                {
                    askingCancel = true;
                }
            }
            // W004 is shown only when cancelling is refused because writing has begun. A second
            // press after a confirmed cancel does nothing.
            if (!askingCancel)
            {
                if (step >= Step.Update)
                {
                    showErrDlg("W004");
                }
                return;
            }
            bool stop = runDlg(() => new dlg2ButtonsController(messages.getMsg("W002"), "011")) == dlg2ButtonsController.YES;
            common.writeLog(common.ErrorLevel.Level3, "中止確認 結果:" + stop);
            // canceled is set before askingCancel is cleared, so the waiting worker sees the final
            // answer when it resumes.
            canceled = stop;
            btnCancel.Enabled = !stop;
            askingCancel = false;
        }
        #endregion

        #region 画面表示
        // 画面スタート・初期化
        private void init()
        {
            // Each array is indexed by the Step values, so the element order here must match the
            // enum.
            lblStep = new[] { lblBackup, lblDownload, lblExtract, lblUpdate, lblVerify };
            lblStepNum = new[] { lblBackupFileNum, lblDownloadFileNum, lblExtractFileNum, lblUpdateFileNum, lblVerifyFileNum };
            lblStepComp = new[] { lblBackupComp, lblDownloadComp, lblExtractComp, lblUpdateComp, lblVerifyComp };
            prgStep = new[] { prgBackup, prgDownload, prgExtract, prgUpdate, prgVerify };
            stepTitles = new[] { Resources.frm010lblBackup, Resources.frm010lblDownload, Resources.frm010lblExtract, Resources.frm010lblUpdate, Resources.frm010lblVerify };
            string[] comps = { Resources.frm010lblBackupComp, Resources.frm010lblDownloadComp, Resources.frm010lblExtractComp, Resources.frm010lblUpdateComp, Resources.frm010lblVerifyComp };
            for (int i = 0; i < lblStep.Length; i++)
            {
                lblStep[i].StringValue = stepTitles[i];
                // バックアップのみの場合はバックアップ以外を表示しない
                lblStep[i].Hidden = isBkupOnly && i > 0;
                lblStepComp[i].StringValue = comps[i];
                lblStepComp[i].Hidden = true;
                lblStepNum[i].StringValue = string.Empty;
                lblStepNum[i].Hidden = true;
                prgStep[i].Hidden = true;
            }
            btnCancel.Title = Resources.frm010btnCancel;
        }

        // プログレスバー初期表示
        private void initProgress(Step s, double pMaxValue)
        {
            int i = (int)s;
            common.writeLog(common.ErrorLevel.Level3, "進捗状態準備 工程:" + s + ",max:" + pMaxValue.ToString("0"));
            prgStep[i].MaxValue = pMaxValue;
            prgStep[i].DoubleValue = 0;
            prgStep[i].Hidden = false;
            // The '>' prefix marks the step in progress; setProgressValue restores the plain title
            // when the step completes.
            lblStep[i].StringValue = ">" + stepTitles[i];
            lblStepNum[i].Hidden = false;
            lblStepComp[i].Hidden = true;
        }

        // プログレスバー進捗反映(最大値で完了表示)
        private void setProgressValue(Step s, double pValue)
        {
            int i = (int)s;
            prgStep[i].DoubleValue = pValue;
            lblStepNum[i].StringValue = pValue.ToString("0") + "/" + prgStep[i].MaxValue.ToString("0");
            // At the maximum, the bar is swapped for the completion label. With a maximum of 0,
            // the very first call with value 0 already marks the step complete.
            if (pValue >= prgStep[i].MaxValue)
            {
                common.writeLog(common.ErrorLevel.Level3, "進捗100% 工程:" + s);
                prgStep[i].Hidden = true;
                lblStepComp[i].Hidden = false;
                lblStep[i].StringValue = stepTitles[i];
            }
        }

        // 進捗表示(スレッドから。value=0で初期表示)
        private void showProgress(Step s, int value, int max)
        {
            this.BeginInvokeOnMainThread(() =>
            {
                // Called with value 0 before each loop, so the bar is prepared and shown on the
                // same main-thread pass as the first value.
                if (value == 0)
                {
                    this.initProgress(s, max);
                }
                this.setProgressValue(s, value);
            });
        }

        // ダイアログ表示(メインスレッドで同期実行)
        private nint runDlg(Func<NSWindowController> create)
        {
            nint ret = 0;
            // Blocks the calling thread until the modal dialog closes and returns its response
            // code. Callers compare that code with dlg2ButtonsController.YES or RETRY.
            this.InvokeOnMainThread(() =>
            {
                NSWindowController dlg = create();
                ret = NSApplication.SharedApplication.RunModalForWindow(dlg.Window);
                dlg.Close();
                dlg.Dispose();
            });
            return ret;
        }

        // エラー・メッセージダイアログ表示
        private void showErrDlg(string pErrCD, string p1 = "")
        {
            string strMsg;
            // Ordinary codes substitute p1 for %1. E999 instead fills %1 with the screen id 010
            // and %2 with the text for the current SD state.
            if (pErrCD != "E999")
            {
                strMsg = messages.getMsg(pErrCD).Replace("%1", p1);
            }
            else
            {
                strMsg = messages.getMsg("E999").Replace("%1", "010").Replace("%2", common.strSDState[(int)common.SDState]);
            }
            runDlg(() => new dlg1ButtonsController(strMsg, "017"));
        }

        // 画面007に戻る(SDカードを再読込させる)
        private void screenBack()
        {
            try
            {
                common.writeLog(common.ErrorLevel.Level3, "画面007へ遷移");
                // Clearing the drive fields makes screen 007 read the card again. Any exception
                // while switching views is only logged.
                common.SdDrive.firstDriver = string.Empty;
                common.SdDrive.driveNames = new List<string>();
                NSApplication.SharedApplication.Windows[AppDelegate.windowsCount].Title = "MapUpdateGlobalAdv(v" + common.CURRENT_VERSION + ") 007";
                frmPrev.parentAppDelegate.MainMenuVisible(true);
                // The window is fixed to the size of screen 007 by setting its minimum and maximum
                // to the same value.
                this.View.Window.SetContentSize(frmPrev.viewSize);
                this.View.Window.ContentMaxSize = frmPrev.viewSize;
                this.View.Window.ContentMinSize = frmPrev.viewSize;
                this.firstView = true;
                this.View.Window.ContentView = frmPrev.View;
            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level3, "frm010 screenBack Catch Exception");
                common.writeLog(common.ErrorLevel.Level3, e.ToString());
            }
        }

        // バックアップから復元(画面014)に遷移
        private void screenRestore(BkupInfo bkup)
        {
            try
            {
                frm014MapRestorationController dispfrm = new frm014MapRestorationController(frmPrev, bkup.Path, bkup.Name);
                common.writeLog(common.ErrorLevel.Level3, "画面014へ遷移");
                // The window is fixed to the size of the restore screen. If building that screen
                // throws, the code falls back to screen 007.
                this.View.Window.SetContentSize(dispfrm.View.Frame.Size);
                this.View.Window.ContentMaxSize = dispfrm.View.Frame.Size;
                this.View.Window.ContentMinSize = dispfrm.View.Frame.Size;
                this.firstView = true;
                this.View.Window.ContentView = dispfrm.View;
            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level3, "frm010 screenRestore Catch Exception");
                common.writeLog(common.ErrorLevel.Level3, e.ToString());
                screenBack();
            }
        }
        #endregion

        #region スレッド
        // 地図更新スレッドの開始
        private void mainProc()
        {
            common.writeLog(common.ErrorLevel.Level3, "frm010 mainProc start");
            if (_queue == null) _queue = new NSOperationQueue();
            NSBlockOperation blockOperation = new NSBlockOperation();
            blockOperation.AddExecutionBlock(() =>
            {
                this.threadMapUpdate();
            });
            // The completion block runs after the execution block on a queue thread, so navigation
            // is posted back to the main thread. nextScreen is read at that point, after the
            // worker may have set it.
            blockOperation.CompletionBlock = () =>
            {
                // 終了後の画面遷移
                Action next = nextScreen ?? new Action(screenBack);
                this.BeginInvokeOnMainThread(() => next());
            };
            _queue.AddOperation(blockOperation);
        }

        // 地図更新スレッド
        private void threadMapUpdate()
        {
            common.writeLog(common.ErrorLevel.Level3, "地図更新スレッド 開始");
            try
            {
                this.mapUpdateProc();
            }
            catch (Exception e)
            {
                // Any exception not handled by a step becomes an E999 dialog, so the operation
                // always ends normally and the completion navigation still runs.
                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.ToString());
                this.error("E999");
            }
            common.writeLog(common.ErrorLevel.Level3, "地図更新スレッド 終了");
        }

        // 地図更新処理(進捗ファイルの状態から再開)
        private void mapUpdateProc()
        {
            UpdateInfo info = common.UpdateInfo;
            cid = common.SdDrive_process.strCid;
            tempRoot = new Settings().TempFolder;
            // The temporary data is kept per CID folder and map version, so an interrupted update
            // resumes only for the same card and target version.
            tempVerDir = Path.Combine(frmPrev.getTempCidDir(tempRoot), info.updateMapVersion);
            extractDir = Path.Combine(tempVerDir, "extract");

            string state = string.Empty;
            string saveDir = string.Empty;
            // state is the step recorded in the progress file for this CID when an earlier run was
            // interrupted.
            progFile.getState(cid, ref state, ref saveDir);
            common.writeLog(common.ErrorLevel.Level3, string.Format("地図更新 進捗:[{0}] 一時フォルダ:{1} 更新地図:{2} バックアップ:{3}({4}) skip:{5}",
                state, tempRoot, info.updateMapVersion, info.execBackUpName, info.execBackUpPath, info.skipBkup));

            // ダウンロード以降で中断していればバックアップはしない。更新・検証中の中断は解凍済みデータから書込み
            bool resumeUpdate = state == progFile.STATE_UPDATE || state == progFile.STATE_VERIFY;
            bool started = resumeUpdate || state == progFile.STATE_DL;
            resumeUpdate = resumeUpdate && !isBkupOnly && Directory.Exists(extractDir);

            // 1.バックアップ
            if (isBkupOnly || (!info.skipBkup && !started))
            {
                // On a plain error the dialog has already been shown and cancelProc returns at
                // once, because it acts only on a confirmed cancel.
                if (!backupProc())
                {
                    cancelProc();
                    return;
                }
            }
            if (isBkupOnly)
            {
                return;
            }
            // 2.ダウンロード 3.解凍
            if (!resumeUpdate && !(downloadProc() && extractProc()))
            {
                cancelProc();
                return;
            }
            // 4.SD書込み 5.検証
            while (true)
            {
                if (!writeProc())
                {
                    cancelProc();
                    return;
                }
                if (verifyProc())
                {
                    break;
                }
                if (!askUpdateAgain())
                {
                    return;
                }
            }
            // 6.終了
            finishProc();
        }
        #endregion

        #region 工程
        // 1.バックアップ (SDカード全体を相対パスのままコピー)
        private bool backupProc()
        {
            // Copies every non-hidden file from the card root into the backup path, keeping
            // relative paths. The progress file records BKUP only for a full update, because
            // backup-only mode never touches the progress state.
            if (!nextStep(Step.Backup)) return false;
            string src = common.SdDrive_process.firstDriver;
            string dst = common.UpdateInfo.execBackUpPath;
            string name = common.UpdateInfo.execBackUpName;
            common.writeLog(common.ErrorLevel.Level3, "バックアップ開始:" + dst);
            if (!isBkupOnly)
            {
                progFile.UpdateState(cid, progFile.STATE_BKUP, tempRoot);
            }
            try
            {
                int cnt = 0;
                List<string> files = FileUtil.GetAllFilesInfo(src, ref cnt, FileUtil.ListCountMax);
                showProgress(Step.Backup, 0, files.Count);
                for (int i = 0; i < files.Count; i++)
                {
                    // Cancelling is checked before each file and waits while a confirmation dialog
                    // is open.
                    if (isCanceled()) return false;
                    string file = files[i].Split(FileUtil.Delimiter)[0];
                    string target = Path.Combine(dst, relPath(src, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Each copy is checked byte for byte; if it still differs after three
                    // attempts, the backup fails with E006.
                    if (!copyFile(file, target))
                    {
                        common.Trace = Environment.StackTrace;
                        return error("E006");
                    }
                    showProgress(Step.Backup, i + 1, files.Count);
                }
            }
            catch (Exception e)
            {
                return error(e, "E006");
            }

            // バックアップ情報登録
            BkupInfos bkups = BkupInfos.getInstance();
            // Registration runs only after every file was copied. A menu entry is added only for a
            // new backup name, since re-registering an existing name must not duplicate the entry.
            bool isNew = bkups.Get(name) == null;
            bkups.Add(name, dst, common.CidHash);
            bkups.Write();
            // Marks the backup as registered, so a later cancel no longer deletes its folder.
            bkupCompleted = true;
            if (isNew)
            {
                this.InvokeOnMainThread(() => frmPrev.AddBkupMenu(name));
            }
            common.writeLog(common.ErrorLevel.Level3, "バックアップ終了:" + name + " dateTime:" + dateTime);
            return true;
        }

        // 2.ダウンロード (地図情報XMLの分割ファイル。MD5一致のダウンロード済みファイルは再利用)
        private bool downloadProc()
        {
            if (!nextStep(Step.Download)) return false;
            progFile.UpdateState(cid, progFile.STATE_DL, tempRoot);
            // The server must answer "0" before downloading, otherwise its code is shown through
            // serverError.
            string ret = Api.StartDataDownload(common.CidHash);
            if (ret != "0") return serverError(ret);

            XmlNode map = MapInfoXml.getMapNode7GOV(common.MiXml, common.UpdateInfo.selectedCmuDisp, common.UpdateInfo.updateMapVersion);
            int ti = common.TagIndex;
            XmlNodeList archives = map.SelectNodes(common.TAG_ARCHIVE_CHECK_SUM[ti]);
            try
            {
                Directory.CreateDirectory(tempVerDir);
                parts.Clear();
                showProgress(Step.Download, 0, archives.Count);
                for (int i = 0; i < archives.Count; i++)
                {
                    string url = archives[i].SelectSingleNode(common.TAG_FILE_NAME[ti]).InnerText.Trim();
                    string md5 = archives[i].SelectSingleNode(common.TAG_CHECK_SUM_VALUE[ti]).InnerText.Trim();
                    // The local name is the last segment of the URL path, without any query
                    // string.
                    string file = Path.Combine(tempVerDir, Path.GetFileName(new Uri(url).AbsolutePath));
                    // Every part is listed, including reused ones, so extraction sees the complete
                    // sequence.
                    parts.Add(file);
                    if (md5Match(file, new[] { md5 }))
                    {
                        common.writeLog(common.ErrorLevel.Level3, "ダウンロード済み:" + file);
                    }
                    else
                    {
                        string err;
                        // On a connection error, the user either reconnects, which retries the
                        // same part, or closes the dialog. Closing returns false without an error
                        // dialog, and cancelProc then does nothing.
                        while ((err = downloadFile(url, file)) == "E001")
                        {
                            // 通信エラー：再接続確認
                            if (runDlg(() => new dlg2ButtonsController(messages.getMsg("E001"), Resources.BtnTxtConnect, Resources.BtnTxtClose, "016") { MsgAlign = NSTextAlignment.Left }) != dlg2ButtonsController.YES)
                            {
                                return false;
                            }
                        }
                        if (err == "CANCEL") return false;
                        if (err != "0") return error(err);
                        // A finished download with the wrong MD5 is deleted and reported as E012.
                        if (!md5Match(file, new[] { md5 }))
                        {
                            common.writeLog(common.ErrorLevel.Level1, "ダウンロードファイル破損(md5):" + file);
                            common.Trace = Environment.StackTrace;
                            File.Delete(file);
                            return error("E012");
                        }
                    }
                    showProgress(Step.Download, i + 1, archives.Count);
                    if (isCanceled()) return false;
                }
            }
            catch (Exception e)
            {
                return error(e, "E005");
            }
            return true;
        }

        // 分割ファイル1つのダウンロード (0:成功 E001:通信エラー E005:書込みエラー CANCEL:中止)
        private string downloadFile(string url, string file)
        {
            bool done = false;
            Exception err = null;
            HttpConnectAsync http = new HttpConnectAsync();
            // The first callback aborts the transfer once canceled is set. The second callback
            // records the outcome, turning a cancelled transfer into a WebException so it is
            // treated as a connection error.
            bool started = http.Download(url, file,
                (s, e) => { e.Cancel = canceled; },
                (s, e) => { err = e.Error ?? (e.Cancelled ? new WebException("canceled") : null); done = true; });
            // Polls every 100 ms until the transfer completes or the user cancels. If Download did
            // not start, the loop is skipped.
            while (started && !done && !canceled)
            {
                Thread.Sleep(100);
            }
            // A confirmed cancel takes precedence over any result the transfer produced.
            if (canceled)
            {
                http.Abort();
                return "CANCEL";
            }
            if (err != null)
            {
                common.writeLog(common.ErrorLevel.Level1, "ダウンロード失敗:" + url + " " + err.Message);
                common.Trace = err.StackTrace;
            }
            // Failing to start or any WebException gives E001, which triggers the reconnect
            // prompt; any other exception gives E005.
            if (!started || err is WebException) return "E001";
            return err == null ? "0" : "E005";
        }

        // 3.解凍 (分割ファイルを結合してzipを展開)
        private bool extractProc()
        {
            if (!nextStep(Step.Extract)) return false;
            string ret = Api.StartDataExtract(common.CidHash);
            if (ret != "0") return serverError(ret);

            string zip = Path.Combine(tempVerDir, common.UpdateInfo.updateMapVersion + ".zip");
            try
            {
                // FileMode.Create truncates any earlier zip before the parts are appended in
                // order.
                using (FileStream fs = new FileStream(zip, FileMode.Create, FileAccess.Write))
                {
                    foreach (string p in parts)
                    {
                        using (FileStream ps = File.OpenRead(p))
                        {
                            ps.CopyTo(fs);
                        }
                    }
                }
                // The old extract folder is removed first, so files from an earlier run are not
                // copied to the card.
                if (Directory.Exists(extractDir))
                {
                    Directory.Delete(extractDir, true);
                }
                using (ZipArchive za = ZipFile.OpenRead(zip))
                {
                    int n = za.Entries.Count;
                    showProgress(Step.Extract, 0, n);
                    for (int i = 0; i < n; i++)
                    {
                        if (isCanceled()) return false;
                        ZipArchiveEntry entry = za.Entries[i];
                        string dest = Path.Combine(extractDir, entry.FullName);
                        // Entries whose names end in '/' are folders; files overwrite any existing
                        // copy. A damaged archive raises InvalidDataException, which error maps to
                        // E012.
                        if (entry.FullName.EndsWith("/"))
                        {
                            Directory.CreateDirectory(dest);
                        }
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(dest));
                            entry.ExtractToFile(dest, true);
                        }
                        showProgress(Step.Extract, i + 1, n);
                    }
                }
                // The downloaded parts are kept; only finishProc or cancelProc removes tempVerDir.
                File.Delete(zip);
            }
            catch (Exception e)
            {
                return error(e, "E005");
            }
            return true;
        }

        // 4.SD書込み (旧地図削除 → 解凍データコピー → コピーガード・PAR書込み)
        private bool writeProc()
        {
            if (!nextStep(Step.Update)) return false;
            // 新地図のコピーガード(VLF)確認
            if (common.Vlf == null || !string.Equals(FileUtil.GetFileMD5HashFast(common.Vlf), common.VlfCheckSum, StringComparison.OrdinalIgnoreCase))
            {
                common.writeLog(common.ErrorLevel.Level1, "VLFチェックサム不一致:" + common.VlfCheckSum);
                common.Trace = Environment.StackTrace;
                return error("E999");
            }
            if (!sdCheck(common.IsSDwritable)) return error("E007");
            if (!sdCheck(common.IsReadyTheSDdrive)) return error("E008");
            string ret = Api.StartMapUpdate(common.CidHash);
            if (ret != "0") return serverError(ret);

            // The UPDATE state is recorded before anything on the card changes, so an interrupted
            // write resumes from the extracted data.
            progFile.UpdateState(cid, progFile.STATE_UPDATE, tempRoot);
            common.SDState = common.eSdState.Writing;
            common.writeLog(common.ErrorLevel.Level3, "SD状態変更:書き換え中");
            string card = common.SdDrive_process.firstDriver;
            try
            {
                int cnt = 0;
                // Hidden files are included here so that everything extracted reaches the card.
                List<string> files = FileUtil.GetAllFilesInfo(extractDir, ref cnt, FileUtil.ListCountMax, true);
                showProgress(Step.Update, 0, files.Count);
                // Old data is removed before free space is measured, so the space it occupied
                // counts toward the new map.
                deleteSDData(card);

                // 空き容量確認
                long need = files.Sum(f => long.Parse(f.Split(FileUtil.Delimiter)[1]));
                if (freeSize(card) < need)
                {
                    common.writeLog(common.ErrorLevel.Level1, "SD容量不足 必要:" + need);
                    common.Trace = Environment.StackTrace;
                    return error("E020");
                }
                for (int i = 0; i < files.Count; i++)
                {
                    string[] fileInfo = files[i].Split(FileUtil.Delimiter);
                    string rel = relPath(extractDir, fileInfo[0]);
                    string target = Path.Combine(card, rel);
                    copyingSize = long.Parse(fileInfo[1]);
                    // Card presence is checked before every file; cancelling is not checked,
                    // because it is refused from this step on.
                    if (!sdCheck(common.IsReadyTheSDdrive)) return error("E008");
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (!copyFile(fileInfo[0], target))
                    {
                        common.Trace = Environment.StackTrace;
                        return error("E016", rel);
                    }
                    showProgress(Step.Update, i + 1, files.Count);
                }
            }
            catch (Exception e)
            {
                return error(e, "E016");
            }

            // コピーガード書込み
            string errCd = common.writeCpyGrd7G();
            if (errCd != "0") return error(errCd);
            common.writePar();
            FileUtil.MakeNaviResourceDir();
            return true;
        }

        // 旧地図データ削除 (frm014同様、更新データのフォルダ単位。カード固有ファイルは残す)
        private void deleteSDData(string card)
        {
            common.writeLog(common.ErrorLevel.Level3, "SDデータ削除");
            string[] keep = { common.LCF_FILE_BODY, common.VLF_FILE_BODY, common.PAR_FILE_BODY, common.VER_FILE_BODY, common.COPY_GUARD_FILE_NAME };
            // Only top-level names present in the new data are cleared. For example, if the
            // extract folder holds folder M and file F, the card's M is emptied and F deleted,
            // while other card entries stay.
            foreach (string entry in Directory.GetFileSystemEntries(extractDir))
            {
                string name = Path.GetFileName(entry);
                string target = Path.Combine(card, name);
                // The navigation resource folder and card-specific files are kept; these names
                // match case-insensitively.
                if (name.Equals("telenav_resources") || keep.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (Directory.Exists(target))
                {
                    int cnt = 0;
                    // Files are deleted one by one so kept names survive inside folders. Hidden
                    // files are not listed, so folders that still hold them remain after
                    // DeleteEmptyFolder.
                    foreach (string info in FileUtil.GetAllFilesInfo(target, ref cnt, FileUtil.ListCountMax))
                    {
                        string file = info.Split(FileUtil.Delimiter)[0];
                        if (!keep.Contains(Path.GetFileName(file), StringComparer.OrdinalIgnoreCase))
                        {
                            File.Delete(file);
                        }
                    }
                    FileUtil.DeleteEmptyFolder(target);
                }
                else if (File.Exists(target))
                {
                    File.Delete(target);
                }
            }
            common.writeLog(common.ErrorLevel.Level3, "SDデータ削除 END");
        }

        // 5.検証 (地図情報XMLの全ファイルをMD5で確認)
        private bool verifyProc()
        {
            progFile.UpdateState(cid, progFile.STATE_VERIFY, tempRoot);
            // The step is set directly instead of via nextStep, because cancelling is never
            // honoured at this point.
            step = Step.Verify;
            Dictionary<string, List<string>> dic = MapInfoXml.getDicMapFileInfoCheckSum7G(common.UpdateInfo.updateMapVersion);
            showProgress(Step.Verify, 0, dic.Count);
            int i = 0;
            foreach (var kVp in dic)
            {
                string file = Path.Combine(common.SdDrive_process.firstDriver, kVp.Key);
                // A file passes when its MD5 equals either the primary or the alternate checksum.
                // A missing file fails, and the first failure stops the check without an error
                // dialog.
                if (!md5Match(file, kVp.Value))
                {
                    common.writeLog(common.ErrorLevel.Level1, "Corrupted file (md5 fail):[" + file + "]");
                    return false;
                }
                showProgress(Step.Verify, ++i, dic.Count);
            }
            return true;
        }

        // 検証NG時の確認 (I003:再更新/復元/中止、バックアップが無い場合 I003_2)。true:再更新
        private bool askUpdateAgain()
        {
            // The current map is flagged as corrupted and error info is sent before asking the
            // user.
            common.IsCorruptedCurrentMap = true;
            sendErrorInfo();
            BkupInfo bkup = BkupInfos.getInstance().Get(common.UpdateInfo.execBackUpName);
            nint ret;
            // The three-button prompt with restore is offered only when the registered backup is
            // neither marked deleted nor missing on disk.
            if (bkup != null && !bkup.HasDeleted && Directory.Exists(bkup.Path))
            {
                ret = runDlg(() => new dlg2ButtonsController(messages.getMsg("I003"), Resources.BtnTxtUpdateAgain, Resources.BtnTxtCancel, Resources.BtnTxtRestore025, "019", true));
            }
            else
            {
                ret = runDlg(() => new dlg2ButtonsController(messages.getMsg("I003_2"), Resources.BtnTxtUpdateAgain, Resources.BtnTxtCancel, "019"));
            }
            common.writeLog(common.ErrorLevel.Level3, "I003 結果:" + (int)ret);
            // RETRY here means restore: the worker then ends, and the completion block opens
            // screen 014 with this backup.
            if (ret == dlg2ButtonsController.RETRY)
            {
                nextScreen = () => screenRestore(bkup);
            }
            return ret == dlg2ButtonsController.YES;
        }

        // 6.終了処理
        private void finishProc()
        {
            // Local cleanup comes before the server call, so a server failure afterwards does not
            // leave resumable state behind.
            progFile.deleteState(cid);
            if (Directory.Exists(tempVerDir))
            {
                Directory.Delete(tempVerDir, true);
            }
            common.SDState = common.eSdState.PreWrite;
            common.IsCorruptedCurrentMap = false;

            // ユーザ情報更新
            string cmuVer;
            string ret = common.getCmuVersionName(common.UpdateInfo.selectedCmuDisp, out cmuVer);
            if (ret == "0")
            {
                ret = Api.UpdateUserInfo(common.CidHash, common.UpdateInfo.updateMapVersion, cmuVer);
            }
            // A failure from either the CMU version lookup or the user info update is shown
            // through serverError, and the success message I002 is not shown.
            if (ret != "0")
            {
                serverError(ret);
                return;
            }
            common.writeLog(common.ErrorLevel.Level3, "地図更新完了:" + common.UpdateInfo.updateMapVersion);
            showErrDlg("I002");
        }

        // 中止確定時の処理 (W003:次回用にデータを残すか)
        private void cancelProc()
        {
            // Only a confirmed cancel is handled; error paths return here without touching the
            // saved data.
            if (!canceled) return;
            common.writeLog(common.ErrorLevel.Level3, "更新中止 工程:" + step);
            // Backup-only mode never offers to keep data. Answering YES keeps the progress file
            // and the downloaded data so the next run can resume.
            bool keep = !isBkupOnly && runDlg(() => new dlg2ButtonsController(messages.getMsg("W003"), "012")) == dlg2ButtonsController.YES;
            if (keep)
            {
                // 進捗ファイル・ダウンロード済みデータを残す
                return;
            }
            // A backup interrupted before registration is deleted; a registered one stays.
            if (step == Step.Backup && !bkupCompleted)
            {
                deleteDir(common.UpdateInfo.execBackUpPath);
            }
            if (!isBkupOnly)
            {
                deleteDir(tempVerDir);
                progFile.deleteState(cid);
            }
        }
        #endregion

        #region 共通
        // 工程切替(中止確認中は回答を待つ)。false:中止
        private bool nextStep(Step s)
        {
            while (true)
            {
                // Waits while a cancel confirmation is open. The check and the step change happen
                // under the lock that btnCancelClick uses, so a confirmed cancel always stops the
                // next step from starting.
                lock (lockCancel)
                {
                    if (!askingCancel)
                    {
                        if (canceled) return false;
                        step = s;
                        return true;
                    }
                }
                Thread.Sleep(100);
            }
        }

        // 中止確認(確認中は回答を待つ)
        private bool isCanceled()
        {
            // Sleeps in 100 ms intervals until the user answers the open confirmation.
            while (askingCancel)
            {
                Thread.Sleep(100);
            }
            return canceled;
        }

        // ファイルコピー(3回まで、バイナリ比較で確認)
        private static bool copyFile(string src, string dst)
        {
            // Overwrites the target on each attempt; exceptions from File.Copy propagate to the
            // caller's catch.
            for (int cnt = 1; cnt <= 3; cnt++)
            {
                File.Copy(src, dst, true);
                if (common.binaryCompare(src, dst))
                {
                    return true;
                }
                common.writeLog(common.ErrorLevel.Level3, "整合性NG(" + cnt + "回目):" + dst);
            }
            return false;
        }

        // MD5がいずれかと一致するか(大文字小文字無視)
        private static bool md5Match(string file, IEnumerable<string> sums)
        {
            string md5 = File.Exists(file) ? FileUtil.GetFileMD5HashFast(file) : null;
            // A missing file or an unreadable hash never matches.
            return md5 != null && sums.Any(v => string.Equals(md5, v, StringComparison.OrdinalIgnoreCase));
        }

        private static string relPath(string root, string path)
        {
            // Strips the root prefix and leading slashes, e.g. root /a/ and path /a/M/F give M/F.
            // The path must start with root.
            return path.Substring(root.TrimEnd('/').Length).TrimStart('/');
        }

        private static long freeSize(string path)
        {
            NSFileSystemAttributes attr = NSFileManager.DefaultManager.GetFileSystemAttributes(path, out NSError err);
            // Returns 0 when the file system attributes cannot be read.
            return attr == null ? 0 : (long)attr.FreeSize;
        }

        private static void deleteDir(string dir)
        {
            // Empty or missing paths are ignored.
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                common.writeLog(common.ErrorLevel.Level3, "フォルダ削除:" + dir);
                Directory.Delete(dir, true);
            }
        }

        // SDチェック(メインスレッドで実行)
        private bool sdCheck(Func<bool> check)
        {
            bool ret = false;
            // Runs the check on the main thread and blocks until it returns.
            this.InvokeOnMainThread(() => ret = check());
            return ret;
        }

        // 例外からエラーコードを決めて通知
        private bool error(Exception e, string ioCode)
        {
            common.Trace = e.StackTrace;
            common.writeLog(common.ErrorLevel.Level1, e.ToString());
            string code = "E999";
            // A missing card is tested first, so its code wins regardless of the exception type.
            if (!sdCheck(common.IsReadyTheSDdrive))
            {
                code = "E008";      // SDカードが抜かれた
            }
            else if (e is InvalidDataException)
            {
                code = "E012";      // 地図データ破損
            }
            else if (e is IOException || e is UnauthorizedAccessException)
            {
                // Example: an IOException while writing a 50 MB file with 10 MB free becomes E020
                // instead of E016. Other steps keep their own I/O code.
                code = ioCode == "E016" && freeSize(common.SdDrive_process.firstDriver) < copyingSize ? "E020" : ioCode;
            }
            return error(code, e.Message);
        }

        // エラー通知(サーバ送信・ダイアログ表示)
        private bool error(string code, string p1 = "")
        {
            // Returns false so callers can write return error(...) in one line.
            sendErrorInfo();
            showErrDlg(code, p1);
            return false;
        }

        // サーバ側エラー表示
        private bool serverError(string errCd)
        {
            // Shows the server code with the screen id 010 on the main thread and returns false
            // for the same one-line use.
            this.InvokeOnMainThread(() => common.serverErrorProc(errCd, "010"));
            return false;
        }

        private void sendErrorInfo()
        {
            AppInfo appInfo = AppInfo.GetInstance();
            appInfo.Update();
            // Refreshes the app info before sending it together with common.SdDrive.
            Api.ErrorInfo(common.SdDrive, appInfo.ToString());
        }
        #endregion

        // Strongly typed view accessor
        public new frm010MapUpdate View
        {
            get { return (frm010MapUpdate)base.View; }
        }
    }
}
