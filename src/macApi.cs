/*
 * Keeps the Mac awake by starting "caffeinate -d" through /bin/sh as a child process held in a
 * static field. EndThreadExecutionState stops that process, so the two calls must be made in that
 * order.
 */
using Foundation;
using AppKit;
using System.Timers;
using mapUpdate;
using Newtonsoft.Json;
using static mapUpdate.macApi;


namespace mapUpdate
{
    class macApi
    {
        /// <summary>ファイル削除結果ステイタス</summary>
        public enum ResultStatus
        {
            Completed,
            Failed,
            Stoped,
            Continue,
        }
        
        /// <summary>SDカードチェック結果ステイタス</summary>
        public enum SDCheckStatus
        {
            Completed,
            Failed,
            Continue,
        }


        /// <summary>
        /// This holds the single running caffeinate process that the end method terminates.
        /// </summary>
        static Foundation.NSTask _task;

        /// <summary>
        /// 使用停止防止
        /// </summary>
        public static void SetThreadExecutionState()
        {
            string launchPath = "/bin/sh";
            // The -d flag keeps the display from sleeping for as long as the process runs.
            string[] arguments = new string[2] { "-c", "caffeinate -d" };
            _task = new NSTask();
            _task.LaunchPath = launchPath;
            _task.Arguments = arguments;
            _task.Launch();
        }

        /// <summary>
        /// 使用停止防止解除
        /// </summary>
        public static void EndThreadExecutionState()
        {
            // The null check lets EndThreadExecutionState be called even if
            // SetThreadExecutionState never ran.
            if(_task != null)
            {
                _task.Terminate();
                _task.Dispose();
            }
        }    
    }
}
