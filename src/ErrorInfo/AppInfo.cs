/*
 * Collects diagnostic text to send when an error occurs, and keeps it in one shared instance.
 * Callers take drive snapshots at three points (UpdateDriveInfoPre, UpdateDriveInfoStart, then
 * Update), and may set a temp path, a stack trace and extra info. ToString turns all of this into
 * one report. It also reports the SD drive's state and empties the shared log queue from common
 * into the report. Because ToString drains that queue and resets the stack trace and extra info,
 * each call reports only what has gathered since the previous call.
 */
using mapUpdate.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace mapUpdate.ErrorInfo
{
    /// <summary>
    /// Holds a directory path and the file paths found under it, for the SD file listing built by
    /// UpdateSdInfo.
    /// </summary>
    class FileListInfo {
        public String FilePath { get; set; }

        public List<String> FileList { get; set; }

        /// <summary>
        /// Blanks the path and empties the list in place when one exists, so a list never assigned
        /// stays null rather than becoming an empty list.
        /// </summary>
        public void Clear() {
            this.FilePath = string.Empty;
            if(FileList != null) {
                this.FileList.Clear();
            }
        }
    }

    /// <summary>
    /// エラー時に送信する情報を保持するクラス
    /// </summary>
    public class AppInfo
    {
        /// <summary>
        /// Set by Update(string) and reset to an empty string at the end of ToString, so each stack
        /// trace appears in one report only.
        /// </summary>
        private String stackTrace;
        private String addInfo;
        private DriveInfo sdDriveInfo;
        /// <summary>
        /// The three drive snapshots stay null until their update method runs; ToString then prints
        /// a "取得不可" line for that snapshot instead of its drives.
        /// </summary>
        private DriveInfo[] preDriveInfo;
        private DriveInfo[] startDriveInfo;
        private DriveInfo[] currentDriveInfo;
        private string culture;
        private string tempPath;
        private Queue<string> logfile;

        public static string Delimiter = "\t";

        public static string Newline = "\r\n";

        /// <summary>
        /// Passed to FileUtil.GetAllFilesInfo as its limit argument when listing the SD directory.
        /// </summary>
        static int getFileListMax = 2000;

        //シングルトンパターンでオブジェクト作成
        private static AppInfo _instance = new AppInfo();
        /// <summary>
        /// Every caller gets the same object, so values set by one part of the program show up in
        /// reports built by another.
        /// </summary>
        public static AppInfo GetInstance() {
            return AppInfo._instance;
        }

        //非Publicの空コンストラクタ
        private AppInfo() {
            //nop
        }

        public void SetTempPath(String tempPath) {
            this.tempPath = tempPath;
        }

        public void SetAddInfo(String addInfo) {
            this.addInfo = addInfo;
        }

        /// <summary>
        /// Stores the trace first, so the culture and current drive snapshot read by Update() are
        /// taken at the same moment the error is recorded.
        /// </summary>
        public void Update(String stackTrace) {
            this.stackTrace = stackTrace;
            this.Update();
        }

        /// <summary>
        /// カルチャ名とドライブ情報を更新
        /// </summary>
        public void Update() {
            // Reads the culture name from common, which overwrites any earlier value.
            this.culture = common.CultureName;
            UpdateDriveInfo(ref this.currentDriveInfo);
        }

        public void UpdateDriveInfoPre() {
            UpdateDriveInfo(ref this.preDriveInfo);
        }

        public void UpdateDriveInfoStart() {
            UpdateDriveInfo(ref this.startDriveInfo);
        }

        /// <summary>
        /// Replaces the referenced array with a fresh DriveInfo.GetDrives() result, so each
        /// snapshot field holds the drive list from its own moment.
        /// </summary>
        private void UpdateDriveInfo(ref DriveInfo[] info) {
            info = DriveInfo.GetDrives();
        }

        /// <summary>
        /// SDカードのファイルリスト更新
        /// </summary>
        private void UpdateSdInfo(FileListInfo info, String path) {
            info.FilePath = path;
            if(Directory.Exists( info.FilePath ))
            {
                // A failure while listing files becomes a one-entry list that holds the stack
                // trace, so the report still shows why the listing is missing.
                try {
                    int fileCount = 0;
                    info.FileList = FileUtil.GetAllFilesInfo( info.FilePath, ref fileCount, getFileListMax, true );

                }catch (Exception e) {
                    info.FileList = new List<string>();
                    info.FileList.Add("SDファイルリスト取得時に例外発生:" + e.StackTrace);
                }
            }
            else
            {
                info = null;
            }
        }
        
        /// <summary>
        /// Has side effects beyond building text: it drains common.logfile, writes a log line, and
        /// clears addInfo and stackTrace, so a second call in a row gives empty log, trace and
        /// extra-info sections.
        /// </summary>
        public override String ToString() {

            logfile = common.logfile;
            
            //文字列ビルダー
            StringBuilder stb = new StringBuilder();

            //ドライブ情報の取得
            try {
                stb.Append("DriveInfo pre").Append(Newline);
                foreach (DriveInfo drive in this.preDriveInfo) {
                    // The inner try keeps one failing drive from ending the list: a drive that
                    // throws on DriveFormat, VolumeLabel or the size properties gets a single "is
                    // throw Exception" line, and the loop moves on to the next drive.
                    try {
                        stb.Append(drive.Name).Append("/").Append(drive.DriveFormat).Append("/").Append(drive.DriveType);
                        stb.Append("/").Append(drive.VolumeLabel).Append("/").Append(drive.AvailableFreeSpace).Append("/").Append(drive.TotalSize);
                        stb.Append(Newline);
                    }catch (Exception) {
                        stb.Append(drive.Name).Append(" is throw Exception").Append(Newline);
                    }
                }
            } catch (Exception e) {
                stb.Append("preDriveInfoが取得不可").Append(Newline);
                stb.Append(e.Message);
                stb.Append(e.StackTrace);
            }

            try {
                stb.Append("DriveInfo start").Append(Newline);
                foreach (DriveInfo drive in this.startDriveInfo) {
                    try {
                        stb.Append(drive.Name).Append("/").Append(drive.DriveFormat).Append("/").Append(drive.DriveType);
                        stb.Append("/").Append(drive.VolumeLabel).Append("/").Append(drive.AvailableFreeSpace).Append("/").Append(drive.TotalSize);
                        stb.Append(Newline);
                    }catch (Exception) {
                        stb.Append(drive.Name).Append(" is throw Exception").Append(Newline);
                    }
                }
            } catch (Exception e) {
                stb.Append("startDriveInfoが取得不可").Append(Newline);
                stb.Append(e.Message);
                stb.Append(e.StackTrace);
            }

            try {
                stb.Append("DriveInfo current").Append(Newline);
                foreach (DriveInfo drive in this.currentDriveInfo) {
                    try {
                        stb.Append(drive.Name).Append("/").Append(drive.DriveFormat).Append("/").Append(drive.DriveType);
                        stb.Append("/").Append(drive.VolumeLabel).Append("/").Append(drive.AvailableFreeSpace).Append("/").Append(drive.TotalSize);
                        stb.Append(Newline);
                    }catch (Exception) {
                        stb.Append(drive.Name).Append(" is throw Exception").Append(Newline);
                    }
                }
            } catch (Exception e) {
                stb.Append("currentDriveInfoが取得不可").Append(Newline);
                stb.Append(e.Message);
                stb.Append(e.StackTrace);
            }

            stb.Append("Temp:").Append(this.tempPath).Append(Newline);
            // The null-conditional prints an empty value when no SD drive is known; the next
            // constructor call then fails and the catch below records the error.
            stb.Append("SD:").Append(common.SdDrive?.firstDriver).Append(Newline);
            DriveInfo sdinfo = null;
            try {
                // new DriveInfo throws for a null or invalid drive name, and the property reads
                // below can throw for a drive that isn't ready; both cases end in the single catch
                // line.
                sdinfo = new DriveInfo(common.SdDrive.firstDriver);
                if (sdinfo == null) {
                    stb.Append("SD DriveInfo:").Append("SD is not Found.")
                          .Append(Newline);
                } else {
                    stb.Append("SD DriveInfo[AvailableFreeSpace]:").Append(sdinfo.AvailableFreeSpace)
                      .Append(Newline);
                    stb.Append("SD DriveInfo[DriveFormat]:").Append(sdinfo.DriveFormat)
                      .Append(Newline);
                    stb.Append("SD DriveInfo[DriveType]:").Append(sdinfo.DriveType)
                      .Append(Newline);
                    stb.Append("SD DriveInfo[TotalFreeSpace]:").Append(sdinfo.TotalFreeSpace)
                      .Append(Newline);
                    stb.Append("SD DriveInfo[TotalSize]:").Append(sdinfo.TotalSize)
                      .Append(Newline);
                    stb.Append("SD DriveInfo[VolumeLabel]:").Append(sdinfo.VolumeLabel)
                      .Append(Newline);
                    stb.Append("SD DriveInfo[IsReady]:").Append(sdinfo.IsReady)
                      .Append(Newline);
                    stb.Append("SD DriveInfo[Name]:").Append(sdinfo.Name)
                      .Append(Newline);
                }
            } catch (Exception) {
                stb.Append("SD DriveInfo取得エラー[" + common.SdDrive?.firstDriver +"]")
                      .Append(Newline);
            }

            //StackTrace情報
            stb.Append("---StackTrace---").Append(Newline);
            if (stackTrace != null) {
                stb.Append(stackTrace).Append(Newline);
            }
            stb.Append("---AddInfo---").Append(Newline);
            if (addInfo != null) {
                stb.Append(addInfo).Append(Newline);
            }

            // The count is written before the loop, so it shows how many queued entries follow; a
            // null queue prints empty brackets and skips the loop.
            stb.Append("---logfile---[").Append(logfile?.Count).Append("]").Append(Newline);
            if (logfile != null) {
                // Dequeue removes each entry as it is written, so these log lines go out once and
                // are not repeated in a later report.
                while ( 0 < logfile.Count ) {
                    stb.Append(logfile.Dequeue()).Append(Newline);
                }
            }
            stb.Append("---End---").Append(Newline);
            // Written after the queue is drained, so this marker line is not part of the report
            // being built.
            common.writeLog(common.ErrorLevel.Level3, "-----------ここまでのログメッセージ送信済み-----------");
            this.addInfo = string.Empty;
            this.stackTrace = string.Empty;
            return stb.ToString();
        }
    }
}
