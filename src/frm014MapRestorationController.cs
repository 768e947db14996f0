/*
 * Restores a backup folder onto the SD card and then returns to the previous screen. The first
 * ViewDidAppear starts threadRestoration on an operation queue. That thread sizes the progress
 * bar, then deleteSDData clears card content under the backup's top-level names, then restoration
 * copies and verifies every file and recreates empty directories, and finally the card state file
 * is removed. The worker queues every UI update and card check onto the main thread, and it waits
 * on the volatile IsSDCheck for each check result. A failure shows a modal error dialog and ends
 * the steps, but the completion block still calls Hidden to swap back.
 */
using System;
using System.IO;

namespace mapUpdate
{
    using ErrorInfo;
    using static mapUpdate.macApi;
    using Util;
    using Foundation;
    using System.Collections.Generic;
    using AppKit;
    using System.Globalization;

    /// <summary>
    /// Register exposes the class to the Objective-C runtime under this name, so a nib can create
    /// it through the handle or NSCoder constructors.
    /// </summary>
    [Register("frm014MapRestorationController")]
    public class frm014MapRestorationController : AppKit.NSViewController
    {
        #region フィールド
        // サイズプロパティ保存変数
        private CoreGraphics.CGSize _viewSize;

        /// <summary>
        /// This is the screen to return to. Hidden reads its view, its viewSize and its
        /// parentAppDelegate, so it must be given through the four-argument constructor before the
        /// restoration thread ends.
        /// </summary>
        private frm007MapInfoController frmPrev = null;                 //前画面のコントローラー

        /// <summary>
        /// The queue is created on the first mainProc call and reused afterwards; it runs the
        /// restoration block off the main thread.
        /// </summary>
        private NSOperationQueue _queue = null;                             //スレッドのオペレーションキュー

        /// <summary>
        /// This field is the handshake between the worker and the main thread. The worker sets
        /// Continue, queues a check that writes Completed or Failed, and spins until the value
        /// changes. volatile makes each read in that loop see the main thread's write.
        /// </summary>
        private volatile macApi.SDCheckStatus IsSDCheck = macApi.SDCheckStatus.Continue;

        /// <summary>
        /// It is true until restoration starts, so ViewDidAppear starts restoration only once;
        /// Hidden sets it back, so a later appearance starts restoration again.
        /// </summary>
        private bool firstView = true;  // 初回表示

        /// <summary>
        /// This is the root folder of the backup. deleteSDData7G derives the top-level names to
        /// clear from it, and restoration copies everything under it. An empty value makes the
        /// delete step fail.
        /// </summary>
        private string bkupPath = string.Empty;      // バックアップパス

        /// <summary>
        /// This value is only displayed, in lblRestorationName.
        /// </summary>
        private string bkupDataName = string.Empty;  // バックアップデータ名

        #endregion

        #region プロパティ





        /// <summary>
        /// スクリーンサイズプロパティ
        /// </summary>
        public CoreGraphics.CGSize viewSize
        {
            // Returns the view size as loaded from the nib, recorded in AwakeFromNib.
            get
            {
                return _viewSize;
            }
        }

        #endregion

        #region メソッド

        #region コンストラクタ

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        /// <param name="handle">ハンドル。</param>
        public frm014MapRestorationController(nint handle) : base(handle)
        {
            Initialize();
        }

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        /// <param name="coder">コーダー。</param>
        [Export("initWithCoder:")]
        public frm014MapRestorationController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public frm014MapRestorationController() : base("frm014MapRestoration", NSBundle.MainBundle)
        {
            Initialize();
        }
        
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public frm014MapRestorationController(frm007MapInfoController pFrmPrev,string bkupInfoPath,string bkupInfoName) : this()
        {
            // The call chains to the parameterless constructor, which loads the
            // frm014MapRestoration nib from the main bundle. The three arguments are kept for the
            // restoration thread and for Hidden.
            Initialize();
            common.writeLog(common.ErrorLevel.Level3, "Constructor frm014 Start");
            this.frmPrev = pFrmPrev;
            common.writeLog(common.ErrorLevel.Level3, "frm014 bkupInfoPath" + bkupInfoPath);
            this.bkupPath = bkupInfoPath;
            common.writeLog(common.ErrorLevel.Level3, "frm014 bkupInfoName" + bkupInfoName);
            this.bkupDataName = bkupInfoName;
            common.writeLog(common.ErrorLevel.Level3, "Constructor frm014 End");
        }


        #endregion

        #region 初期化

        /// <summary>
        /// 初期化処理を行います。
        /// </summary>
        void Initialize()
        {
        }
        #endregion




        #region 初期設定

        /// <summary>
        /// 画面スタート・初期化
        /// </summary>
        private void init()
        {
            // 復元完了メッセージを強制的に非表示する
            lblRestorationComp.Hidden = true;
        }

        #endregion

        #region イベント

        /// <summary>
        /// Nibからロードされた後の初期化処理
        /// </summary>
        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
            // Load時のサイズを保存する
            _viewSize = View.Frame.Size;

            common.writeLog(common.ErrorLevel.Level3, "画面014(地図データ復元画面)作成");
            // Windows is indexed with AppDelegate.windowsCount to reach the window showing this
            // screen; Hidden sets the title suffix back to 007.
            NSApplication.SharedApplication.Windows[AppDelegate.windowsCount].Title = "MapUpdateGlobalAdv(v" + common.CURRENT_VERSION + ") 014";

            // 初期化
            this.init();
        }

        /// <summary>
        /// 画面描画後処理
        /// </summary>
        public override void ViewDidAppear()
        {
            base.ViewDidAppear();

            //Labelを表示
            lblRestorationMessage.StringValue = Resources.frm014label1;
            lblRestorationMessageFooter.StringValue = Resources.frm014label2;
            lblRestorationNameLabel.StringValue = Resources.frm014lblRestoreDataTag;
            lblRestorationName.StringValue = bkupDataName;
            // initRestorationProgress later prefixes this text with '>', and at 100%
            // setRestorationProgressValue strips the first character. The text must therefore be
            // set here, before mainProc queues that prefixing.
            lblRestoration.StringValue = Resources.frm014lblRestoration;
            lblRestorationComp.StringValue = Resources.frm014lblRestorationComp;

            // The labels above are refreshed on every appearance. The CID is stored and the thread
            // started only on the first appearance, because firstView is cleared before mainProc
            // runs.
            if (firstView)
            {
                firstView = false;
                common.StoreProcCID();
                this.mainProc();
            }
        }

        /// <summary>
        /// データ復元スレッドの開始
        /// </summary>
        private void mainProc()
        {
            common.writeLog(common.ErrorLevel.Level3, "Start mainProc");

            //オペレーションキュー生成
            if (_queue == null) _queue = new NSOperationQueue();

            //ブロック設定
            NSBlockOperation blockOperation = new NSBlockOperation();
            // The execution block runs on a queue thread, so threadRestoration reaches views only
            // through BeginInvokeOnMainThread.
            blockOperation.AddExecutionBlock(() =>
            {
                //データ復元スレッド
                this.threadRestoration();
            });
            // NSOperation runs the completion block on a background thread once the operation
            // finishes, including when threadRestoration returned early after an error. That is
            // why threadRestorationEnd marshals back to the main thread before swapping screens.
            blockOperation.CompletionBlock = () =>
            {
                //データ復元スレッドの終了
                this.threadRestorationEnd();
            };

            //キューにオペレーション登録
            _queue.AddOperation(blockOperation);

        }

        /// <summary>
        /// ナビデータ削除
        /// </summary>
        private bool deleteSDData()
        {
            // Wraps deleteSDData7G and turns any exception into a logged error dialog and a false
            // result, so the caller only checks the bool.
            common.writeLog(common.ErrorLevel.Level3, "SDデータ削除");
            bool deleted = false;
            try
            {
                common.writeLog(common.ErrorLevel.Level3, "ドライブフォーマット");
                // データ削除
                deleted = deleteSDData7G();
                // deleteSDData7G either returns true or throws; a false result is also turned into
                // an exception, so every failure takes the same catch path.
                if (!deleted)
                {
                    throw new Exception();
                }

                // 成功する
                return true;
            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                common.Trace = e.StackTrace;

                // The error shown depends on the card. If the card root directory is gone, the
                // card is reported as unreadable (E008); otherwise the deletion is reported
                // (E016). Dialogs are queued to the main thread because this method runs on the
                // worker.
                if (!Directory.Exists(common.SdDrive.firstDriver))
                {
                    //SDCARD認識不能
                    this.BeginInvokeOnMainThread(() =>
                    {
                        this.showErrDlg("E008");
                    });

                }
                else if (!deleted)
                {
                    //ドライブフォーマットエラー
                    this.BeginInvokeOnMainThread(() =>
                    {
                        this.showErrDlg("E016");
                    });

                }
                else
                {
                    //データ削除エラー
                    this.BeginInvokeOnMainThread(() =>
                    {
                        this.showErrDlg("E999");
                    });

                }

                // A false result makes threadRestoration stop before any file is restored.
                return false;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "SDデータ削除 END");
            }
        }

        /// <summary>
        /// ナビデータ削除
        /// </summary>
        private bool deleteSDData7G()
        {
            // Clears only those top-level entries on the card that the backup also contains, so
            // card content under other names is left untouched.
            common.writeLog(common.ErrorLevel.Level3, "SDデータ削除7G");

            // Relative paths may use either separator; splitting on both gives the first segment
            // in either form.
            char[] delimiter = { '/', '\\' };

            // Used as a set of top-level names; the values stay null.
            Dictionary<string, object> dicBackup = new Dictionary<string, object>();

            try
            {
                string tempDir = bkupPath;
                // Without a backup root no names can be derived. The exception reaches the catch
                // below and is rethrown to deleteSDData, which shows the error.
                if (string.IsNullOrEmpty(tempDir))
                {
                    throw new System.IO.FileNotFoundException($"tempDir:{tempDir}");
                }

                common.writeLog(common.ErrorLevel.Level3, "復元ファイルフォルダ:" + tempDir);

                int counter = 0;
                // バックアップファイル情報取得
                List<string> backupsInfo = FileUtil.GetAllFilesInfo(tempDir, ref counter, FileUtil.ListCountMax);

                // バックアップファイルリスト作成
                foreach (var item in backupsInfo)
                {
                    // The first field of each record is a full path. Removing the backup root plus
                    // one slash leaves a relative path: root /b with /b/MAP/x.dat gives MAP/x.dat,
                    // and its first segment MAP is the name collected.
                    var target = item.Split(FileUtil.Delimiter)[0].Replace(tempDir + "/", "");
                    var driver = target.Split(delimiter)[0];

                    if (!dicBackup.ContainsKey(driver))
                    {
                        // One top-level name is never collected, so that entry is never cleared on
                        // the card.
                        if (driver.Equals("telenav_resources") == false)
                        {
                            dicBackup.Add(driver, null);
                        }
                    }
                }

                // ナビ転領域削除
                foreach (var d in dicBackup.Keys)
                {
                    // Names are resolved against the card root, and names missing on the card are
                    // skipped.
                    string targetDriver = Path.Combine(common.SdDrive.firstDriver, d);
                    //対象サブディレクトリ有無
                    if (!Directory.Exists(targetDriver))
                    {
                        continue;
                    }

                    // お客様情報はクリアする
                    if ((System.IO.File.GetAttributes(targetDriver) & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        List<string> infos = FileUtil.GetAllFilesInfo(targetDriver, ref counter, FileUtil.ListCountMax);
                        foreach (var info in infos)
                        {
                            var info1 = info.Split(FileUtil.Delimiter);
                            try
                            {
                                string filename = Path.GetFileName(info1[0]);

                                if (filename.ToUpper(CultureInfo.InvariantCulture).Equals("baseversion.properties".ToUpper(CultureInfo.InvariantCulture)) ||
                                    filename.ToUpper(CultureInfo.InvariantCulture).Equals("m7g.lcf".ToUpper(CultureInfo.InvariantCulture)) ||
                                    filename.ToUpper(CultureInfo.InvariantCulture).Equals("m7g.vlf".ToUpper(CultureInfo.InvariantCulture)) ||
                                    filename.ToUpper(CultureInfo.InvariantCulture).Equals("m7g.par".ToUpper(CultureInfo.InvariantCulture)) ||
                                    filename.ToUpper(CultureInfo.InvariantCulture).Equals("m7g.ver".ToUpper(CultureInfo.InvariantCulture)))
                                {
                                    //更新データ一式とインストールプロパティは削除対象外
                                    continue;
                                }
                                // A file that cannot be deleted is skipped, so the remaining files
                                // are still processed.
                                File.Delete(info1[0]);
                            }
                            catch (Exception)
                            {
                                //失敗：無視
                            }
                        }
                        FileUtil.DeleteEmptyFolder(targetDriver);
                    }
                    else
                    {
                        // A top-level entry that is a file is deleted on its own, and a failure
                        // there is ignored too.
                        try
                        {
                            string _targetDriver = targetDriver.Replace(" ", "\\ ");
                            _targetDriver = _targetDriver.Replace("$", "\\$");
                            File.Delete(_targetDriver);
                        }
                        catch (Exception)
                        {
                            //失敗：無視
                        }
                    }
                }
                // This is reached even when individual deletes failed, because those failures are
                // swallowed.
                return true;
            }
            catch (Exception ex)
            {
                // アプリケーション履歴
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                // throw without an argument keeps the original stack trace for deleteSDData's log.
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "SDデータ削除7G END");
            }
        }

        /// <summary>
        /// データ復元スレッド
        /// </summary>
        private void threadRestoration()
        {
            common.writeLog(common.ErrorLevel.Level3, "データ復元スレッド 開始");

            //対象ファイル取得
            string restorationTarget = this.bkupPath;
            int resultCount = 0;

            // This listing only sizes the progress bar; restoration lists the backup again for the
            // copy.
            List<string> fileinfos = FileUtil.GetAllFilesInfo(restorationTarget, ref resultCount, FileUtil.ListCountMax);

            //復元進捗状態準備
            this.BeginInvokeOnMainThread(() =>
            {
                // The maximum is the file count plus one for the check step. With 3 files it is 4:
                // restoration sets 1 after its checks, then 2, 3 and 4 as each file verifies, and
                // 4 triggers the completion display.
                this.initRestorationProgress(0, fileinfos.Count + 1);
            });

            //データ削除
            //既存の削除
            if (!this.deleteSDData())
            {
                // Each step has already queued its own error dialog before returning false, so
                // returning here only ends the thread; the completion block still runs.
                return;
            }

            //データ復元
            //リストアの実行
            if (!this.restoration())
            {
                return;
            }

            //ナビリソースディレクトリの作成
            FileUtil.MakeNaviResourceDir();

            //状態ファイル削除
            try
            {
                // The state file for common.SdDrive.strCid is removed only after a full restore.
                // If removal fails, the error is reported but the restored files stay in place.
                progFile.deleteState(common.SdDrive.strCid);
            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                common.Trace = e.StackTrace;

                // As in the other error paths, the failure is also passed to Api.ErrorInfo
                // together with a refreshed AppInfo string.
                AppInfo appInfo = AppInfo.GetInstance();
                appInfo.Update();
                Api.ErrorInfo(common.SdDrive, appInfo.ToString());

                this.BeginInvokeOnMainThread(() =>
                {
                    this.showErrDlg("E999");
                });

            }

            common.writeLog(common.ErrorLevel.Level3, "スレッドエンド");
        }

        /// <summary>
        /// リストア
        /// </summary>
        private bool restoration()
        {
            common.writeLog(common.ErrorLevel.Level3, "データ復元");

            //SDの書込可チェック
            this.IsSDCheck = SDCheckStatus.Continue;
            // The status was reset to Continue before this check is queued, so the wait below
            // cannot pass on a result left over from an earlier check.
            this.BeginInvokeOnMainThread(() =>
            {
                this.mainIsSDwritable();
            });
            while (this.IsSDCheck == SDCheckStatus.Continue) { };

            //書込NGの場合、アプリ、エラー表示
            if (this.IsSDCheck == SDCheckStatus.Failed)
            {
                this.BeginInvokeOnMainThread(() =>
                {
                    this.showErrDlg("E007");
                });
                // The dialog is only queued, so reporting and returning false go ahead without
                // waiting for the user.
                AppInfo appInfo = AppInfo.GetInstance();
                appInfo.Update();
                Api.ErrorInfo(common.SdDrive, appInfo.ToString());
                return false;
            }

            //SDドライブ存在確認
            this.IsSDCheck = SDCheckStatus.Continue;
            // The second check runs after writability: the drive must still be present, and it
            // uses the same handshake.
            this.BeginInvokeOnMainThread(() =>
            {
                this.mainIsReadyTheSDdrive();
            });
            while (this.IsSDCheck == SDCheckStatus.Continue) { };

            //SDドライブが認識できない場合、アプリ、エラー表示
            if (this.IsSDCheck == SDCheckStatus.Failed)
            {
                this.BeginInvokeOnMainThread(() =>
                {
                    this.showErrDlg("E008");
                });

                AppInfo appInfo = AppInfo.GetInstance();
                appInfo.Update();
                Api.ErrorInfo(common.SdDrive, appInfo.ToString());

                return false;
            }

            // 処理状態取得
            try
            {
                string MapCancelSate = "";
                string MapState = "";

                // 処理状態取得
                common.getProgState(ref MapCancelSate, ref MapState);

                Settings appSetting = new Settings();

                // 10.復元データの確認プログレスバー
                this.BeginInvokeOnMainThread(() =>
                {
                    // Progress value 1 marks the check step as done.
                    this.setRestorationProgressValue(1);
                });

                //MacOS出力先 Ver7G
                string restoration = this.bkupPath;
                restoration = restoration.Replace("\\", "/");
                common.writeLog(common.ErrorLevel.Level3, "復元ファイルフォルダ\u3000restoration:" + restoration);
                int resultCount = 0;
                // This listing gives the files to copy. The first field of each record, split by
                // FileUtil.Delimiter, is the full source path, and stripping restoration plus "/"
                // from it later gives the path relative to the backup root.
                List<string> fileinfos = FileUtil.GetAllFilesInfo(restoration, ref resultCount, FileUtil.ListCountMax);

                // 11.復元データの確認
                List<string> restoreFiles = new List<string>();
                foreach (string info in fileinfos)
                {
                    string[] info1 = info.Split(FileUtil.Delimiter);
                    restoreFiles.Add(info1[0]);
                }

                //【先に、空ディレクトリを作る】
                //空の対象ディレクトリ取得
                IEnumerable<string> emptyDirs = Directory.EnumerateDirectories(restoration, "*", SearchOption.AllDirectories);
                //ディレクトリ作成
                foreach (string path in emptyDirs)
                {
                    // Directories that hold files are recreated by the parent-directory creation
                    // in the copy loop. Only directories with no file anywhere beneath them are
                    // added here, and hidden or system directories are skipped.
                    DirectoryInfo directoryInfo = new DirectoryInfo(path);

                    //不可視、システム属性はスキップ
                    if (((directoryInfo.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden) || ((directoryInfo.Attributes & FileAttributes.System) == FileAttributes.System))
                    {
                        continue;
                    }

                    // The search is recursive and stops at the first match, so a directory whose
                    // files sit only in subfolders still counts as non-empty.
                    IEnumerable<string> emptyFiles = Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories);

                    int fileCount = 0;

                    //ファイルが1件でもあればスキップ
                    foreach (string file in emptyFiles)
                    {
                        fileCount += 1;
                        break;
                    }

                    //空ディレクトリの場合
                    if (fileCount == 0)
                    {
                        common.writeLog(common.ErrorLevel.Level3, "Add dir:" + path);
                        restoreFiles.Add(path);
                    }
                }

                // 実行
                string[] restoreFilesArray = restoreFiles.ToArray();
                // Files come first and empty directories last in this array. When both listings
                // agree, the progress values i + 2 for files run from 2 up to the file count plus
                // 1 before any directory is reached.
                for (int i = 0; i < restoreFilesArray.Length; i++)
                {
                    //MacOS出力先(メディアパス除く)
                    string target = restoreFilesArray[i].Replace(restoration + "/", "");

                    //出力先
                    //Ver7Gの場合
                    string targetDriver = Path.Combine(common.SdDrive.firstDriver, target);

                    //デバッグログ出力
                    common.writeLog(common.ErrorLevel.Level3, "common.SdDrive.firstDriver:" + common.SdDrive.firstDriver);
                    common.writeLog(common.ErrorLevel.Level3, "common.SdDrive.strCid:" + common.SdDrive.strCid);
                    common.writeLog(common.ErrorLevel.Level3, "復元先ファイル:" + targetDriver);

                    // Each entry gets up to three attempts. An attempt ends early on success, and
                    // the third failed comparison aborts the whole restore.
                    int cnt = 0;
                    //3回チェックを行い、ファイルが異なればエラーとする
                    for (int cntFileCheck = 1; cntFileCheck <= 3; cntFileCheck++)
                    {
                        //デバッグログ出力
                        common.writeLog(common.ErrorLevel.Level3, "データ復元開始:" + restoreFilesArray[i]);

                        //SDドライブ確認
                        this.IsSDCheck = SDCheckStatus.Continue;
                        // The drive is rechecked before every attempt, so a card removed
                        // mid-restore stops the loop with E008 before the copy is tried.
                        this.BeginInvokeOnMainThread(() =>
                        {
                            this.mainIsReadyTheSDdrive();
                        });
                        while (this.IsSDCheck == SDCheckStatus.Continue) { };

                        //SDドライブ取得出来ない場合、エラー表示
                        if (this.IsSDCheck == SDCheckStatus.Failed)
                        {
                            this.BeginInvokeOnMainThread(() =>
                            {
                                this.showErrDlg("E008");
                            });

                            AppInfo appInfo = AppInfo.GetInstance();
                            appInfo.Update();
                            Api.ErrorInfo(common.SdDrive, appInfo.ToString());

                            return false;
                        }

                        //ディレクトリ存在確認
                        string parentDir = Path.GetDirectoryName(targetDriver);
                        //データドライブのディレクトリ有無
                        if (!Directory.Exists(parentDir))
                        {
                            // CreateDirectory also creates every missing ancestor, which is how
                            // directories that contain files appear on the card.
                            Directory.CreateDirectory(parentDir);
                        }

                        //対象が空ディレクトリかどうか
                        if (Directory.Exists(restoreFilesArray[i]))
                        {
                            //復元先にディレクトリを作成
                            Directory.CreateDirectory(targetDriver);
                            // Empty directories need no copy or verification, and they do not
                            // advance the progress bar.
                            break;
                        }
                        else
                        {
                            //対象ファイルがある場合は削除
                            if (System.IO.File.Exists(targetDriver))
                            {
                                //管理者権限でない場合は失敗する場合有り
                                try
                                {
                                    // An existing target is removed first because NSFileManager's
                                    // copy fails when the destination already exists. Only an
                                    // access denial is handled here; other exceptions reach the
                                    // outer catches.
                                    File.Delete(targetDriver);
                                }
                                catch (UnauthorizedAccessException e)
                                {
                                    common.Trace = e.StackTrace;
                                    common.writeLog(common.ErrorLevel.Level1, e.ToString());
                                    common.writeLog(common.ErrorLevel.Level1, e.Message);
                                    common.writeLog(common.ErrorLevel.Level1, e.StackTrace);

                                    AppInfo appInfo = AppInfo.GetInstance();
                                    appInfo.Update();
                                    Api.ErrorInfo(common.SdDrive, appInfo.ToString());

                                    //SDカードへの書込み不可
                                    this.BeginInvokeOnMainThread(() =>
                                    {
                                        this.showErrDlg("E007");
                                    });
                                    return false;
                                }
                            }


                            //復元データコピー
                            //MacOS版では、NSFileManagerを使用して、ファイルをコピーする
                            NSError error;
                            // A copy error becomes a plain Exception carrying the failure reason
                            // when there is one, else the description, and it ends in the generic
                            // catch with E999.
                            NSFileManager.DefaultManager.Copy(restoreFilesArray[i], targetDriver, out error);
                            if (error != null)
                            {
                                string errMsg = error.LocalizedDescription;
                                if (error.LocalizedFailureReason != null) errMsg = error.LocalizedFailureReason;
                                throw new Exception(errMsg);
                            }
                        }

                        //デバッグログ出力
                        common.writeLog(common.ErrorLevel.Level3, "データ復元終了:" + restoreFilesArray[i]);

                        //復元データのダイジェスト値比較
                        if (common.binaryCompare(restoreFilesArray[i], targetDriver))
                        {
                            // The binaryCompare of the backup file and the card file decides
                            // success. A mismatch falls through to the next attempt, which deletes
                            // the card file and copies it again.
                            common.writeLog(common.ErrorLevel.Level3, "整合性OK");
                            //データ復元プログレスバー (確認の1 + 復元済み件数。i はメインスレッドでの実行時には進んでいるため値を退避)
                            int progress = i + 2;
                            this.BeginInvokeOnMainThread(() =>
                            {
                                this.setRestorationProgressValue(progress);
                            });
                            break;
                        }
                        common.writeLog(common.ErrorLevel.Level3, "整合性NG");
                        if (cntFileCheck == 3)
                        {
                            // On the third mismatch the native call stack is kept in common.Trace
                            // for the error report.
                            common.Trace = string.Join("\r\n", NSThread.NativeCallStack);
                            common.writeLog(common.ErrorLevel.Level3, "復元検証失敗3回目:" + restoreFilesArray[i]);

                            //ダイジェスト値が異なる場合はエラーを通知
                            this.BeginInvokeOnMainThread(() =>
                            {
                                this.showErrDlg("E999");
                            });

                            AppInfo appInfo = AppInfo.GetInstance();
                            appInfo.Update();
                            Api.ErrorInfo(common.SdDrive, appInfo.ToString());
                            return false;
                        }
                    }
                }
                // This is reached once every entry has been created or verified.
                return true;

            }
            catch (FileNotFoundException e)
            {

                // FileNotFound, DriveNotFound and DirectoryNotFound derive from IOException and
                // must precede its catch. All three are reported as a removed card (E008),
                // including the FileNotFoundException that deleteSDData7G throws for an empty
                // backup path.
                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.ToString());
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);

                //SDカードが外された
                this.BeginInvokeOnMainThread(() =>
                {
                    this.showErrDlg("E008");
                });

                AppInfo appInfo = AppInfo.GetInstance();
                appInfo.Update();
                Api.ErrorInfo(common.SdDrive, appInfo.ToString());

                return false;

            }
            catch (DriveNotFoundException e)
            {

                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.ToString());
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);

                //SDカードが外された
                this.BeginInvokeOnMainThread(() =>
                {
                    this.showErrDlg("E008");
                });

                AppInfo appInfo = AppInfo.GetInstance();
                appInfo.Update();
                Api.ErrorInfo(common.SdDrive, appInfo.ToString());

                return false;

            }
            catch (DirectoryNotFoundException e)
            {

                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.ToString());
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);

                //SDカードが外された
                this.BeginInvokeOnMainThread(() =>
                {
                    this.showErrDlg("E008");
                });

                AppInfo appInfo = AppInfo.GetInstance();
                appInfo.Update();
                Api.ErrorInfo(common.SdDrive, appInfo.ToString());

                return false;

            }
            catch (IOException e)
            {

                // Any other IO failure is reported as the card not being writable (E007).
                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.ToString());
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);

                //SDカードへの書込み不可
                this.BeginInvokeOnMainThread(() =>
                {
                    this.showErrDlg("E007");
                });

                AppInfo appInfo = AppInfo.GetInstance();
                appInfo.Update();
                Api.ErrorInfo(common.SdDrive, appInfo.ToString());

                return false;
            }
            catch (Exception e)
            {

                // Everything else, including the wrapped copy errors, is reported as E999.
                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.ToString());
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);

                //エラーを通知
                this.BeginInvokeOnMainThread(() =>
                {
                    this.showErrDlg("E999");
                });

                AppInfo appInfo = AppInfo.GetInstance();
                appInfo.Update();
                Api.ErrorInfo(common.SdDrive, appInfo.ToString());

                return false;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "データ復元 END");
            }
        }

        /// <summary>
        /// SD-CARDパスチェックメソッド(メインスレッド)
        /// </summary>
        private void mainIsSDwritable()
        {
            // This runs on the main thread and must always end with Completed or Failed; leaving
            // Continue would keep restoration waiting forever.
            if (common.IsSDwritable())
            {
                this.IsSDCheck = SDCheckStatus.Completed;
            }
            else
            {
                this.IsSDCheck = SDCheckStatus.Failed;
            }
        }

        /// <summary>
        /// SD-CARDドライブチェックメソッド(メインスレッド)
        /// </summary>
        private void mainIsReadyTheSDdrive()
        {
            // It follows the same contract as mainIsSDwritable, using common.IsReadyTheSDdrive.
            if (common.IsReadyTheSDdrive())
            {
                this.IsSDCheck = SDCheckStatus.Completed;
            }
            else
            {
                this.IsSDCheck = SDCheckStatus.Failed;
            }
        }

        /// <summary>
        /// プログレスバー初期状態表示を行います。
        /// </summary>
        /// <param name="pValue">初期値。</param>
        /// <param name="pMaxValue">最大値。</param>
        private void initRestorationProgress(double pValue, double pMaxValue)
        {
            common.writeLog(common.ErrorLevel.Level3, "復元進捗状態準備 value:" + pValue.ToString("0") + ",max:" + pMaxValue.ToString("0"));
            this.prgRestoration.MaxValue = pMaxValue;
            this.prgRestoration.DoubleValue = pValue;
            this.prgRestoration.Hidden = false;
            // The '>' prefix marks the running step; setRestorationProgressValue removes it once
            // the maximum is reached.
            this.lblRestoration.StringValue = ">" + this.lblRestoration.StringValue;
            // For three files this shows 0/4.
            this.lblRestorationFileNum.StringValue = pValue.ToString("0") + "/" + pMaxValue.ToString("0");
            this.lblRestorationFileNum.Hidden = false;
        }

        /// <summary>
        /// プログレスバー値更新処理を行います。
        /// </summary>
        /// <param name="pValue">値。</param>
        private void setRestorationProgressValue(double pValue)
        {
            common.writeLog(common.ErrorLevel.Level3, "復元進捗状態更新 value:" + pValue.ToString("0"));
            this.prgRestoration.DoubleValue = pValue;
            this.lblRestorationFileNum.StringValue = pValue.ToString("0") + "/" + this.prgRestoration.MaxValue.ToString("0");
            // Values are whole counts, so exact equality with MaxValue is reached. With a maximum
            // of 4, value 4 hides the bar, shows the completion label and drops the '>' prefix.
            if (pValue == this.prgRestoration.MaxValue)
            {
                common.writeLog(common.ErrorLevel.Level3, "復元進捗100%");
                //復元進捗100%になった場合
                this.prgRestoration.Hidden = true;
                this.lblRestorationComp.Hidden = false;
                this.lblRestoration.StringValue = this.lblRestoration.StringValue.Substring(1);
            }
        }

        /// <summary>
        /// エラー通知画面を表示します。
        /// </summary>
        /// <param name="pErrCD">エラーコード。</param>
        private void showErrDlg(string pErrCD)
        {
            string ErrWord;
            // Only E999 gets placeholders filled: %1 becomes this screen's number 014, and %2
            // becomes the entry of common.strSDState for the current common.SDState.
            if (pErrCD != "E999")
            {
                ErrWord = messages.getMsg(pErrCD);
            }
            else
            {
                ErrWord = messages.getMsg("E999").Replace("%1", "014").Replace("%2", common.strSDState[(int)common.SDState]);
            }
            dlg1ButtonsController dlg1Buttons = new dlg1ButtonsController(ErrWord, "017");
            // RunModalForWindow blocks until the modal session ends, so the dialog controller is
            // closed and disposed only after it is dismissed. Every caller queues this call on the
            // main thread.
            NSApplication.SharedApplication.RunModalForWindow(dlg1Buttons.Window);
            dlg1Buttons.Close();
            dlg1Buttons.Dispose();

        }

        /// <summary>
        /// メインスレッドの終了
        /// </summary>
        private void threadRestorationEnd()
        {
            // This is called from the operation's completion block on a background thread, so the
            // screen swap is queued to the main thread.
            this.BeginInvokeOnMainThread(() =>
            {
                this.Hidden();
            });
        }

        /// <summary>
        /// 画面遷移メソッド。
        /// </summary>
        private void Hidden()
        {

            #region
            common.writeLog(common.ErrorLevel.Level3, "画面007へ遷移");
            common.writeLog(common.ErrorLevel.Level3, "画面007(ヘッダー)設定");
            NSApplication.SharedApplication.Windows[AppDelegate.windowsCount].Title = "MapUpdateGlobalAdv(v" + common.CURRENT_VERSION + ") 007";
            frmPrev.parentAppDelegate.MainMenuVisible(true);    //メインメニュー表示
            // The window is pinned to the previous screen's recorded size by setting the content,
            // max and min sizes to it before that screen's view is put back as content.
            this.View.Window.SetContentSize(frmPrev.viewSize);
            this.View.Window.MaxSize = frmPrev.viewSize;
            this.View.Window.MinSize = frmPrev.viewSize;
            this.View.Window.ContentView = frmPrev.View;
            // With firstView reset, showing this controller's view again would start another
            // restoration.
            firstView = true;
            #endregion

        }

        #endregion

        #region 整理

        // Strongly typed view accessor
        public new frm014MapRestoration View
        {
            get
            {
                // Casts the base view to the nib's view class; the cast throws if the loaded view
                // is of another type.
                return (frm014MapRestoration)base.View;
            }
        }

        #endregion

        #region アウトレット

        [Outlet]
        private AppKit.NSTextField lblRestoration { get; set; }

        [Outlet]
        private AppKit.NSTextField lblRestorationComp { get; set; }

        [Outlet]
        private AppKit.NSTextField lblRestorationFileNum { get; set; }

        [Outlet]
        private AppKit.NSTextField lblRestorationMessage { get; set; }

        [Outlet]
        private AppKit.NSTextField lblRestorationMessageFooter { get; set; }

        [Outlet]
        private AppKit.NSTextField lblRestorationName { get; set; }

        [Outlet]
        private AppKit.NSTextField lblRestorationNameLabel { get; set; }

        /// <summary>
        /// Its MaxValue holds the file count plus one, set by initRestorationProgress, and
        /// setRestorationProgressValue compares against it.
        /// </summary>
        [Outlet]
        private AppKit.NSProgressIndicator prgRestoration { get; set; }

        /// <summary>
        /// デザイナーアウトレットを解放します。
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            // Each outlet is disposed and nulled, so a repeated call skips it. The progress
            // methods use these outlets, so this must not run while the restoration thread can
            // still queue updates.
            if (lblRestoration != null)
            {
                lblRestoration.Dispose();
                lblRestoration = null;
            }

            if (lblRestorationComp != null)
            {
                lblRestorationComp.Dispose();
                lblRestorationComp = null;
            }

            if (lblRestorationFileNum != null)
            {
                lblRestorationFileNum.Dispose();
                lblRestorationFileNum = null;
            }

            if (prgRestoration != null)
            {
                prgRestoration.Dispose();
                prgRestoration = null;
            }

            if (lblRestorationNameLabel != null)
            {
                lblRestorationNameLabel.Dispose();
                lblRestorationNameLabel = null;
            }

            if (lblRestorationName != null)
            {
                lblRestorationName.Dispose();
                lblRestorationName = null;
            }

            if (lblRestorationMessage != null)
            {
                lblRestorationMessage.Dispose();
                lblRestorationMessage = null;
            }

            if (lblRestorationMessageFooter != null)
            {
                lblRestorationMessageFooter.Dispose();
                lblRestorationMessageFooter = null;
            }
        }

        #endregion







        #endregion
    }
}
