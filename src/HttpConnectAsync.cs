/*
 * Downloads a URL to a file asynchronously through a chain of callbacks. Download starts
 * BeginGetResponse with retries; ResponseCallback opens the target file and starts the first read.
 * ReadCallback then writes each chunk, raises the progress event and starts the next read until
 * the stream ends. Each pending step is watched by a thread-pool wait that, after 300 seconds,
 * aborts the request and reports an error. Completion, cancellation and failure all reach the
 * completed handler as AsyncCompletedEventArgs. State lives in instance fields shared by these
 * threads, so one instance tracks a single download, and closeProc releases it from any path.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;

namespace mapUpdate
{
    class HttpConnectAsync
    {
        /// <summary>
        /// Target path; the callbacks create it and delete it again after a failed read or
        /// response.
        /// </summary>
        private string filePath;
        /// <summary>
        /// Current request; it is set by Download and stays non-null until closeProc clears it,
        /// which is what Abort and Download check.
        /// </summary>
        private HttpWebRequest webReq;
        /// <summary>
        /// Output file stream, opened by ResponseCallback and written by ReadCallback.
        /// </summary>
        private FileStream requestData;
        /// <summary>
        /// 64 KiB read buffer, reused by every read in the chain.
        /// </summary>
        private byte[] buf;
        /// <summary>
        /// Response stream, kept in a field so that closeProc and the error paths can close it.
        /// </summary>
        private Stream st;
        /// <summary>
        /// Result of BeginGetResponse; Abort polls it, and Download returns false when it stays
        /// null.
        /// </summary>
        private IAsyncResult iaResult;
        private AsyncCompletedEventArgs compArgs;
        private readonly object lockClose = new object();

        public delegate void DlProgressChangedEventHandler(Object sender, CancelEventArgs e);
        public delegate void DlCompletedEventHandler(Object sender, AsyncCompletedEventArgs e);

        /// <summary>
        /// Set only through Download's handler arguments, which replace any earlier handler rather
        /// than add to it.
        /// </summary>
        private event DlProgressChangedEventHandler dlProgressChanged;
        private event DlCompletedEventHandler dlCompleted;

        //中断処理
        public bool Abort()
        {
            // Returns true only when a request was open and aborting, waiting and releasing it
            // raised no exception; with no open request it does nothing and returns false.
            bool lBoo = false;
            //ダウンロードプロセスの強制中断
            if (webReq != null)
            {
                try
                {
                    webReq.Abort();         //この中断が非同期終了コールバックに即座に反映される考えられてはいるが、

                    // Once the response phase has finished, IsCompleted is already true, so during
                    // the read phase this loop exits at once.
                    while (iaResult.IsCompleted != true)
                        Thread.Sleep(50);       //通知より先にリターンしないように同期

                    closeProc();
                    lBoo = true;
                }
                catch (Exception ex)
                {
                    common.writeLog(common.ErrorLevel.Level3, "ダウンロード中断処理中に失敗");
                    common.writeLog(common.ErrorLevel.Level1, ex.Message);
                    common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                    common.Trace = ex.StackTrace;
                }
            }
            return lBoo;
        }
        //
        //ダウンロード処理を開始する
        //
        public bool Download(String pUrl, String pSaveFileName, DlProgressChangedEventHandler pProgressChangeHandler, DlCompletedEventHandler pCompleteHandler)
        {
            common.writeLog(common.ErrorLevel.Level3, "非同期ダウンロード url:" + pUrl);
            // An empty URL or file name returns false before any state changes.
            if (pUrl == "")
                return false;
            if (pSaveFileName == "")
                return false;

            //リトライ実行時にはhandlerは再設定しない
            if (webReq == null)
            {
                // webReq is null on first use and after closeProc, so a new download takes the
                // given handlers, while a call made with a request still open keeps the old ones.
                // A null handler argument also keeps the previous handler.
                if (pProgressChangeHandler != null)
                    dlProgressChanged = pProgressChangeHandler;
                if (pCompleteHandler != null)
                    dlCompleted = pCompleteHandler;
            }
            filePath = pSaveFileName;
            // Cleared so that, after the loop, a null iaResult means no attempt got
            // BeginGetResponse to return.
            iaResult = null;

            //最大リトライ回数分実行する
            for (int i = 0; i <= Settings.Default.RetryCount; ++i)
            {
                // Makes up to RetryCount + 1 attempts (RetryCount 2 gives 3). It retries only when
                // starting the request throws here; failures after the request has started are
                // reported through the callbacks instead.
                try
                {
                    webReq = (HttpWebRequest)System.Net.WebRequest.Create(pUrl);
                    webReq.Timeout = 1000;
                    //非同期
                    iaResult = webReq.BeginGetResponse(new AsyncCallback(ResponseCallback), webReq);
                    // Reset on each attempt. A watchdog sets it before aborting, so the
                    // RequestCanceled path in the callbacks does not report a second completion.
                    common.ex = null;
                    //BeginGetResponse中でタイムアウトを検出させる仕組みを作る RegisterWaitForSingleObjectを使って別スレッドでGetResponseの終了を待ち合わせ5分でタイムアウト
                    ThreadPool.RegisterWaitForSingleObject(iaResult.AsyncWaitHandle, (state, timeout) => {
                        if (timeout)
                        {
                            Exception ex = new WebException("ネットワーク異常を検知しました:on Download");
                            common.ex = ex;         //中断によるコールバック側の通知を抑止する
                            HttpWebRequest req = state as HttpWebRequest;
                            if (req != null)
                                req.Abort();
                            closeProc();
                            compArgs = new AsyncCompletedEventArgs(ex, false, null);
                            dlCompleted(this, compArgs);
                            return;
                        }
                    }, webReq, TimeSpan.FromSeconds(300), true);
                }
                catch (Exception e)
                {
                    common.writeLog(common.ErrorLevel.Level3, "非同期ダウンロード開始時に失敗");
                    common.writeLog(common.ErrorLevel.Level1, e.Message);
                    common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                    common.Trace = e.StackTrace;

                    //Retry回数分未すの場合
                    if (i < Settings.Default.RetryCount)
                    {
                        //Retry間隔時間　待ち
                        DateTime dt1 = DateTime.Now;
                        // Waits RetryInterval seconds, checking every 500 ms. If
                        // common.flagAppExit is set, i is raised to RetryCount, so the continue
                        // below ends the loop without another attempt.
                        TimeSpan ts = DateTime.Now - dt1;
                        while (ts.TotalSeconds < Settings.Default.RetryInterval)
                        {
                            if (common.flagAppExit)
                            {
                                i = Settings.Default.RetryCount;
                                break;
                            }
                            Thread.Sleep(500);
                            ts = DateTime.Now - dt1;
                        }
                    }
                    continue;
                }
                // Reached only when the request started without an exception, so no further
                // attempt is made.
                break;
            }
            
            if (iaResult == null)
                return false;

            return true;
        }
        //
        //非同期  ダウンロード開始　登録コールバック
        //
        private void ResponseCallback(IAsyncResult ar)
        {
            try
            {
                // EndGetResponse throws a WebException with status RequestCanceled when Abort or a
                // watchdog aborted the request; that case is handled below.
                HttpWebResponse wr = (HttpWebResponse)((HttpWebRequest)ar.AsyncState).EndGetResponse(ar);

                Stream resStream = wr.GetResponseStream();
                st = resStream;     //保存ファイルが開けない場合もクローズできるように保持
                // FileMode.Create truncates any existing file. If opening fails, the general catch
                // below closes st and deletes the path.
                requestData = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                buf = new byte[65536];
                // The read callback receives the response stream as its state, and each completed
                // read starts the next one from ReadCallback.
                IAsyncResult readAsyncResult = resStream.BeginRead(buf, 0, buf.Length, new AsyncCallback(ReadCallback), resStream);

                //BeginRead中でタイムアウトを検出させる仕組みを作る RegisterWaitForSingleObjectを使って別スレッドでReadの終了を待ち合わせ5分でタイムアウト
                ThreadPool.RegisterWaitForSingleObject(readAsyncResult.AsyncWaitHandle, (state, timeout) => {
                    if (timeout)
                    {
                        Exception ex = new WebException("ネットワーク異常を検知しました:on ResponseCallback");
                        common.ex = ex;         //中断によるコールバック側の通知を抑止する
                        HttpWebRequest req = state as HttpWebRequest;
                        if (req != null)
                            req.Abort();
                        closeProc();
                        compArgs = new AsyncCompletedEventArgs(ex, false, null);
                        dlCompleted(this, compArgs);
                        return;
                    }
                }, webReq, TimeSpan.FromSeconds(300), true);
            }
            catch (WebException ex)
            {
                common.writeLog(common.ErrorLevel.Level3, "非同期終了コールバック内で異常");
                common.writeLog(common.ErrorLevel.Level3, "ex.Status" + ex.Status.ToString());
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;
                if (ex.Status == WebExceptionStatus.RequestCanceled)
                {
                    // A set common.ex means a watchdog caused the abort and has already reported
                    // the error. So only an abort from elsewhere is reported here, as a
                    // cancellation with no Error.
                    if (common.ex == null)
                    {
                        //擬似エラーを作り出し、終了時処理をさせる
                        compArgs = new AsyncCompletedEventArgs(null, true, null);
                        dlCompleted(this, compArgs);
                        return;
                    }
                    else
                        return;
                }
                else
                {
                    // Other statuses, such as protocol or connection errors, close the response
                    // stream, release the rest and report the exception as the error.
                    try
                    {
                        //!!!!!!このクローズでファイルロック中のを開放しないとファイル削除できヒン!!!!!!
                        if (st != null)
                            st.Close();
                    }
                    catch (Exception e)
                    {
                        common.writeLog(common.ErrorLevel.Level3, "非同期終了コールバック内で失敗 ストーリムクローズ異常");
                        common.writeLog(common.ErrorLevel.Level1, e.Message);
                        common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                        common.Trace = e.StackTrace;
                    }
                    //以下、実態開放
                    closeProc();
                    //非同期終了、エラー終わり
                    compArgs = new AsyncCompletedEventArgs(ex, false, null);
                    dlCompleted(this, compArgs);
                }
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level3, "非同期終了コールバック内で異常");
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;
                // On this path the completed handler runs before the stream is closed and the
                // partial file is deleted.
                compArgs = new AsyncCompletedEventArgs(ex, false, null);
                dlCompleted(this, compArgs);
                
                if (st != null)
                    st.Close();
                closeProc();
                try
                {
                    if (filePath != null && File.Exists(filePath))
                        File.Delete(filePath);
                }
                catch (Exception e)
                {
                    common.writeLog(common.ErrorLevel.Level3, "非同期終了コールバック内で失敗ファイル削除異常");
                    common.writeLog(common.ErrorLevel.Level1, e.Message);
                    common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                    common.Trace = e.StackTrace;
                }
            }
        }
        //
        //非同期  読み込み完了後の登録コールバック
        //
        private void ReadCallback(IAsyncResult ar)
        {
            CancelEventArgs ce;
            try
            {
                st = (Stream)ar.AsyncState;
                // EndRead returns this chunk's byte count; 0 means the body has ended.
                int n = st.EndRead(ar);
                if (n > 0)
                {
                    requestData.Write(buf, 0, n);
                    // The progress handler can set Cancel to stop the download once this chunk has
                    // been written.
                    ce = new CancelEventArgs();
                    dlProgressChanged(this, ce);
                    if (ce.Cancel && webReq != null)
                    {
                        webReq.Abort();
                        //読み込み待ちが無いため中断は通知されない。ここで解放して中止を通知する
                        closeProc();
                        compArgs = new AsyncCompletedEventArgs(null, true, null);
                        dlCompleted(this, compArgs);
                        return;
                    }
                    // Chains the next read into the same buffer; this chunk was already written,
                    // so buf is free to reuse.
                    IAsyncResult readAsyncResult = st.BeginRead(buf, 0, buf.Length, new AsyncCallback(ReadCallback), st);
                    //ReadCallback中でタイムアウトを検出させる仕組みを作る RegisterWaitForSingleObjectを使って別スレッドでReadの終了を待ち合わせ5分でタイムアウト
                    ThreadPool.RegisterWaitForSingleObject(readAsyncResult.AsyncWaitHandle, (state, timeout) => {
                        if (timeout)
                        {
                            Exception ex = new WebException("ネットワーク異常を検知しました");
                            common.ex = ex;         //中断によるコールバック側の通知を抑止する
                            HttpWebRequest req = state as HttpWebRequest;
                            if (req != null)
                                req.Abort();
                            closeProc();
                            compArgs = new AsyncCompletedEventArgs(ex, false, null);
                            dlCompleted(this, compArgs);
                        }
                        return;
                    }, webReq, TimeSpan.FromSeconds(300), true);
                }
                else
                {
                    // On end of stream, closing the file stream flushes it before success (no
                    // Error, not cancelled) is reported.
                    closeProc();          //!!!!!!このクローズでファイルロック中のを開放しないとファイル削除できヒン!!!!!!
                    compArgs = new AsyncCompletedEventArgs(null, false, null);
                    dlCompleted(this, compArgs);
                }
            }
            catch (WebException ex)
            {
                common.writeLog(common.ErrorLevel.Level3, "非同期読み込み完了時コールバック内で異常");
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;
                // When a watchdog has set common.ex, it has already reported, so the cancellation
                // notice is skipped. Either way the partial file is then released and deleted, and
                // statuses other than RequestCanceled are reported as errors afterwards.
                if (ex.Status == WebExceptionStatus.RequestCanceled)
                {
                    if (common.ex == null)
                    {
                        //擬似エラーを作り出し、終了時処理をさせる
                        compArgs = new AsyncCompletedEventArgs(null, true, null);
                        dlCompleted(this, compArgs);
                    }
                }
                closeProc();
                try
                {
                    if (filePath != null && File.Exists(filePath))
                        File.Delete(filePath);
                }
                catch (Exception e)
                {
                    common.writeLog(common.ErrorLevel.Level3, "非同期読み込み完了時コールバック内で異常:onReadCallback1");
                    common.writeLog(common.ErrorLevel.Level1, e.Message);
                    common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                    common.Trace = e.StackTrace;
                }
                if (ex.Status != WebExceptionStatus.RequestCanceled)
                {
                    //非同期終了、エラー終わり
                    compArgs = new AsyncCompletedEventArgs(ex, false, null);
                    dlCompleted(this, compArgs);
                }
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level3, "非同期読み込み完了時コールバック内で異常:onReadCallback2");
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;
                // Any other failure reports the error first, then releases the streams and deletes
                // the partial file.
                compArgs = new AsyncCompletedEventArgs(ex, false, null);
                dlCompleted(this, compArgs);
                
                closeProc();  //!!!!!!このクローズでファイルロック中のを開放しないとファイル削除できヒン!!!!!!
                try
                {
                    File.Delete(filePath);
                }
                catch (Exception e)
                {
                    common.writeLog(common.ErrorLevel.Level3, "非同期読み込み完了時コールバック内で異常:onReadCallback3");
                    common.writeLog(common.ErrorLevel.Level1, e.Message);
                    common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                    common.Trace = e.StackTrace;
                }
            }
        }

        /// <summary>
        /// Each field is closed and set to null inside the lock, so calls from several threads
        /// close each object once and later calls do nothing. webReq is only dropped, not aborted;
        /// this makes Abort return false and lets the next Download take new handlers.
        /// </summary>
        private void closeProc()
        {
            //中断とコールバックの両スレッドから呼ばれるため排他する
            lock (lockClose)
            {
                if (st != null)
                {
                    st.Close();
                    st = null;
                }
                if (requestData != null)
                {
                    requestData.Close();
                    requestData = null;
                }
                if (webReq != null)
                {
                    webReq = null;
                }
            }
        }
    }
}
