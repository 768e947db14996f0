// Stand-in for Xamarin.Mac's Foundation: only the members the project calls, built on .NET/Mono, not the real framework.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using AppKit;

namespace Foundation
{
    public class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    public class ExportAttribute : Attribute
    {
        public ExportAttribute(string selector) { Selector = selector; }
        public string Selector { get; }
    }

    public class ActionAttribute : ExportAttribute
    {
        public ActionAttribute(string selector) : base(selector) { }
    }

    public class OutletAttribute : Attribute { }

    public class NSObject : IDisposable
    {
        public NSObject Self => this;
        public virtual void AwakeFromNib() { }
        public void InvokeOnMainThread(Action action) => NSApplication.Invoke(action);
        public void BeginInvokeOnMainThread(Action action) => NSApplication.Post(action);
        public void Dispose() => Dispose(true);
        protected virtual void Dispose(bool disposing) { }
    }

    public class NSCoder : NSObject { }

    public enum NSStringEncoding { UTF8 = 4 }

    public class NSString : NSObject
    {
        readonly string s;
        public NSString(string str) { s = str; }
        /// <summary>
        /// The encoding argument is ignored and the bytes are always decoded as UTF-8, while
        /// Foundation decodes them with the encoding given.
        /// </summary>
        public NSString(NSData data, NSStringEncoding encoding) { s = Encoding.UTF8.GetString(data.Bytes); }
        public override string ToString() => s;
        public static implicit operator string(NSString str) => str?.s;
    }

    public class NSData : NSObject
    {
        internal readonly byte[] Bytes;
        internal NSData(byte[] bytes) { Bytes = bytes; }
    }

    public class NSDictionary : NSObject { }

    public class NSMutableDictionary : NSDictionary
    {
        /// <summary>
        /// Stores nothing, unlike Foundation, where the value becomes readable under the key.
        /// </summary>
        public void SetValueForKey(NSObject value, NSString key) { }
    }

    public class NSAttributedString : NSObject
    {
        public NSAttributedString(string str, NSDictionary attributes = null) { Value = str ?? ""; }
        public string Value { get; }
        public nint Length => Value.Length;
    }

    public class NSMutableAttributedString : NSAttributedString
    {
        public NSMutableAttributedString(NSAttributedString other) : base(other.Value) { }
        /// <summary>
        /// Drops the attribute, so fonts, colors and paragraph styles never reach the text, unlike
        /// Foundation.
        /// </summary>
        public void AddAttribute(NSString attributeName, NSObject value, NSRange range) { }
    }

    public struct NSRange
    {
        /// <summary>
        /// Start and length are discarded, while Foundation keeps them as the range's location and
        /// length.
        /// </summary>
        public NSRange(nint start, nint len) { }
    }

    public class NSUrl : NSObject
    {
        readonly string s;
        public NSUrl(string urlString) { s = urlString; }
        public NSUrl(string path, bool isDir) { s = path; }
        public override string ToString() => s;
    }

    public class NSMutableUrlRequest : NSObject
    {
        public NSMutableUrlRequest(NSUrl url) { }
    }

    public class NSError : NSObject
    {
        internal NSError(string message) { LocalizedDescription = message; }
        public string LocalizedDescription { get; }
        public string LocalizedFailureReason => null;
    }

    public class NSNotification : NSObject
    {
        internal NSNotification(string name) { Name = name; }
        public string Name { get; }
    }

    // 通知はメインスレッドで、登録された観察者の [Export] セレクタを呼ぶ
    public class NSNotificationCenter : NSObject
    {
        readonly List<(NSObject obs, string sel, string name)> observers = new List<(NSObject, string, string)>();

        public void AddObserver(NSObject observer, ObjCRuntime.Selector aSelector, NSString aName, NSObject anObject)
        {
            // The anObject argument is ignored here and in RemoveObserver, so notifications are
            // not filtered by sender as Foundation filters them.
            lock (observers) observers.Add((observer, aSelector.Name, aName));
        }

        public void RemoveObserver(NSObject observer, NSString aName, NSObject anObject)
        {
            lock (observers) observers.RemoveAll(o => o.obs == observer && (aName == null || o.name == aName));
        }

        internal void Post(string name) => NSApplication.Post(() =>
        {
            List<(NSObject obs, string sel, string name)> targets;
            lock (observers) targets = observers.Where(o => o.name == name).ToList();
            foreach (var o in targets)
                NSApplication.FindMethod(o.obs.GetType(), o.sel, false)?.Invoke(o.obs, new object[] { new NSNotification(name) });
        });
    }

    public class NSPipe : NSObject
    {
        internal Process Process;
        public NSFileHandle ReadHandle => new NSFileHandle(this);
    }

    public class NSFileHandle : NSObject
    {
        readonly NSPipe pipe;
        internal NSFileHandle(NSPipe pipe) { this.pipe = pipe; }

        public NSData ReadDataToEndOfFile()
        {
            var ms = new MemoryStream();
            pipe.Process?.StandardOutput.BaseStream.CopyTo(ms);
            return new NSData(ms.ToArray());
        }
    }

    // コマンドを実際に実行する (Mono は引数をシェルの規則で分けるので、1つずつ '...' で囲む)
    public class NSTask : NSObject
    {
        Process p;
        public string LaunchPath { get; set; }
        public string[] Arguments { get; set; }
        public NSObject StandardOutput { get; set; }

        public void Launch()
        {
            string args = string.Join(" ", (Arguments ?? new string[0]).Select(a => "'" + a.Replace("'", "'\\''") + "'"));
            p = Process.Start(new ProcessStartInfo(LaunchPath, args) { UseShellExecute = false, RedirectStandardOutput = StandardOutput is NSPipe });
            if (StandardOutput is NSPipe pipe) pipe.Process = p;
        }

        public bool IsRunning => p != null && !p.HasExited;
        public void WaitUntilExit() => p.WaitForExit();
        public int TerminationStatus => p.ExitCode;

        public void Terminate()
        {
            if (IsRunning) p.Kill();
        }

        protected override void Dispose(bool disposing) => p?.Dispose();
    }

    public static class NSThread
    {
        public static void SleepFor(double seconds) => Thread.Sleep(TimeSpan.FromSeconds(seconds));
        public static string[] NativeCallStack => Environment.StackTrace.Split('\n');
    }

    public class NSLocale : NSObject
    {
        internal readonly string Id;
        public NSLocale(string identifier) { Id = identifier; }

        // LANG (en_US.UTF-8 → en-US) から。未設定・C/POSIX は en-US
        public static string[] PreferredLanguages
        {
            get
            {
                string lang = (Environment.GetEnvironmentVariable("LANG") ?? "").Split('.', '@')[0].Replace('_', '-');
                return new[] { lang == "" || lang == "C" || lang == "POSIX" ? "en-US" : lang };
            }
        }
    }

    public enum NSCalendarType { Buddhist }

    public class NSCalendar : NSObject
    {
        public NSCalendar(NSCalendarType type) { }
    }

    public class NSTimeZone : NSObject
    {
        internal TimeZoneInfo Info;
        public static NSTimeZone SystemTimeZone => new NSTimeZone { Info = TimeZoneInfo.Local };
    }

    public class NSDate : NSObject
    {
        internal DateTime Utc;
        public static NSDate FromTimeIntervalSinceReferenceDate(double secs) =>
            new NSDate { Utc = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(secs) };
    }

    // 書式はロケールの既定の暦で .NET の書式に置き換える (Unicode の "y" = 年全体)
    public class NSDateFormatter : NSObject
    {
        public NSCalendar Calendar { get; set; }
        public NSLocale Locale { get; set; }
        public NSTimeZone TimeZone { get; set; }
        public string DateFormat { get; set; }

        public string ToString(NSDate date) =>
            TimeZoneInfo.ConvertTimeFromUtc(date.Utc, TimeZone?.Info ?? TimeZoneInfo.Local)
                .ToString(Regex.Replace(DateFormat, "(?<!y)y(?!y)", "yyyy"), new CultureInfo(Locale?.Id ?? "en-US"));
    }

    public class NSBundle : NSObject
    {
        public static NSBundle MainBundle { get; } = new NSBundle();

        // MonoBundle/../.. = .app フォルダ
        public string BundlePath { get; } = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? typeof(NSBundle).Assembly).Location), "..", ".."));

        public string BundleIdentifier => Info("CFBundleIdentifier");

        internal string Info(string key)
        {
            string path = Path.Combine(BundlePath, "Contents", "Info.plist");
            if (!File.Exists(path)) return null;
            // Only an XML Info.plist with a top-level dict can be read here, while Foundation also
            // reads binary property lists.
            var items = XDocument.Load(path).Root.Element("dict").Elements().ToList();
            int i = items.FindIndex(e => e.Name == "key" && e.Value == key);
            return i < 0 ? null : items[i + 1].Value;
        }
    }

    public struct NSOperatingSystemVersion
    {
        public int Major, Minor, PatchVersion;
    }

    public class NSProcessInfo : NSObject
    {
        public static NSProcessInfo ProcessInfo { get; } = new NSProcessInfo();
        public int ProcessIdentifier => Process.GetCurrentProcess().Id;

        // Darwin のリリース(uname) → macOS の版: 20 以降は major = darwin - 9、それより前は 10.(darwin - 4)
        public NSOperatingSystemVersion OperatingSystemVersion
        {
            get
            {
                Version d = Environment.OSVersion.Version;
                return d.Major >= 20
                    ? new NSOperatingSystemVersion { Major = d.Major - 9, Minor = d.Minor }
                    : new NSOperatingSystemVersion { Major = 10, Minor = d.Major - 4, PatchVersion = d.Minor };
            }
        }
    }

    public class NSFileAttributes : NSObject
    {
        public string OwnerAccountName { get; set; }
    }

    public class NSFileSystemAttributes : NSObject
    {
        public ulong FreeSize { get; internal set; }
    }

    // 実ファイル操作。所有者属性は無視する(ここでは root で動く)
    public class NSFileManager : NSObject
    {
        public static NSFileManager DefaultManager { get; } = new NSFileManager();

        public bool CreateDirectory(string path, bool createIntermediates, NSFileAttributes attributes)
        {
            // Intermediate folders are always created whatever createIntermediates says, the
            // attributes are ignored, and a failure throws instead of giving false as Foundation
            // does.
            Directory.CreateDirectory(path);
            return true;
        }

        public bool SetAttributes(NSFileAttributes attributes, string path) => File.Exists(path) || Directory.Exists(path);

        /// <summary>
        /// Only a file can be copied: a folder source fails inside File.Copy and comes back as an
        /// error, whereas Foundation copies a folder with its contents.
        /// </summary>
        public bool Copy(string srcPath, string dstPath, out NSError error) => Try(() => File.Copy(srcPath, dstPath), out error);

        public bool Remove(string path, out NSError error) =>
            Try(() => { if (Directory.Exists(path)) Directory.Delete(path, true); else if (File.Exists(path)) File.Delete(path); else throw new FileNotFoundException("No such file: " + path); }, out error);

        public NSFileSystemAttributes GetFileSystemAttributes(string path, out NSError error)
        {
            var buf = new ulong[16];   // struct statvfs: f_bsize, f_frsize, f_blocks, f_bfree, f_bavail, ...
            error = statvfs(path, buf) == 0 ? null : new NSError("statvfs failed: " + path);
            return error == null ? new NSFileSystemAttributes { FreeSize = buf[4] * buf[1] } : null;
        }

        static bool Try(Action a, out NSError error)
        {
            try { a(); error = null; }
            catch (Exception e) { error = new NSError(e.Message); }
            return error == null;
        }

        [DllImport("libc")]
        static extern int statvfs(string path, ulong[] buf);
    }

    public class NSOperation : NSObject
    {
        public Action CompletionBlock { get; set; }
        internal virtual void Run() { }
    }

    public class NSBlockOperation : NSOperation
    {
        readonly List<Action> blocks = new List<Action>();
        public void AddExecutionBlock(Action block) => blocks.Add(block);
        /// <summary>
        /// The blocks run one after another on the calling thread, while Foundation may run a block
        /// operation's blocks concurrently.
        /// </summary>
        internal override void Run() => blocks.ForEach(b => b());
    }

    // ワーカースレッドでブロック、続けて同じスレッドで CompletionBlock
    public class NSOperationQueue : NSObject
    {
        /// <summary>
        /// Every added operation starts at once on a new thread, so nothing caps how many run
        /// together, unlike Foundation's queue with its concurrency limit.
        /// </summary>
        public void AddOperation(NSOperation op) =>
            new Thread(() => { op.Run(); op.CompletionBlock?.Invoke(); }) { IsBackground = true }.Start();
    }
}
