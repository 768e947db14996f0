// Stand-in for Xamarin.Mac's AppKit views, windows, controllers, menus and workspace: values as plain properties,
// nothing is drawn (the screen is printed as text by NSApplication). Not the real framework.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    public enum NSCellStateValue { Off = 0, On = 1 }
    public enum NSTextAlignment { Left = 0 }
    public enum NSLineBreakMode { ByWordWrapping = 0 }

    public class NSColor : NSObject
    {
        /// <summary>
        /// The three components are ignored and a blank color comes back, unlike AppKit, which
        /// builds a color from them.
        /// </summary>
        public static NSColor FromRgb(int red, int green, int blue) => new NSColor();
    }

    public class NSFont : NSObject { }

    public class NSMutableParagraphStyle : NSObject
    {
        public double LineSpacing { get; set; }
    }

    public class NSView : NSObject
    {
        public NSView() { }
        public NSView(IntPtr handle) { }
        public NSView(NSCoder coder) { }
        internal NSViewController Controller;
        /// <summary>
        /// Every view here starts with a 640 by 480 frame at the origin, whereas a view made by
        /// AppKit's plain initializer has a zero-sized frame.
        /// </summary>
        public CGRect Frame { get; set; } = new CGRect { Size = new CGSize(640, 480) };
        public NSWindow Window { get; internal set; }
        public bool Hidden { get; set; }
        public void SetFrameOrigin(CGPoint newOrigin) => Frame = new CGRect { Location = newOrigin, Size = Frame.Size };
    }

    public class NSControl : NSView
    {
        public string StringValue { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public NSFont Font { get; set; } = new NSFont();
        public NSTextAlignment Alignment { get; set; }
        public NSLineBreakMode LineBreakMode { get; set; }
        public NSAttributedString AttributedStringValue
        {
            get => new NSAttributedString(StringValue);
            set => StringValue = value.Value;
        }
    }

    public class NSButton : NSControl
    {
        public string Title { get; set; } = "";
        public NSAttributedString AttributedTitle
        {
            get => new NSAttributedString(Title);
            set => Title = value.Value;
        }
    }

    public class NSTextField : NSControl { }

    public class NSBox : NSView
    {
        public string Title { get; set; } = "";
    }

    public class NSScrollView : NSView { }

    public class NSProgressIndicator : NSView
    {
        public double MaxValue { get; set; } = 100;
        public double DoubleValue { get; set; }
    }

    public class NSWindow : NSObject
    {
        public NSWindow() { }
        public NSWindow(IntPtr handle) { }
        public NSWindow(NSCoder coder) { }
        internal NSWindowController WindowController;
        NSView content;
        public string Title { get; set; } = "";
        public CGSize ContentMaxSize { get; set; }
        public CGSize ContentMinSize { get; set; }
        public CGSize MaxSize { get; set; }
        public CGSize MinSize { get; set; }
        /// <summary>
        /// Does nothing here, while AppKit resizes the window's content area to the given size.
        /// </summary>
        public void SetContentSize(CGSize size) { }

        // ビューの入れ替え: 旧ビューのコントローラへ ViewDidDisappear、新ビューのコントローラへ ViewDidAppear
        public NSView ContentView
        {
            get => content;
            set
            {
                if (value == content) return;
                NSView old = content;
                content = value;
                if (old != null) { old.Window = null; old.Controller?.ViewDidDisappear(); }
                if (value != null) { value.Window = this; value.Controller?.ViewDidAppear(); }
            }
        }
    }

    public class NSViewController : NSObject
    {
        readonly string nibName;
        NSView view;
        public NSViewController(IntPtr handle) { }
        public NSViewController(NSCoder coder) { }
        public NSViewController(string nibNameOrNull, NSBundle nibBundleOrNull) { nibName = nibNameOrNull; }

        public NSView View
        {
            get
            {
                if (view == null && nibName != null)
                {
                    view = Nib.Load<NSView>(nibName, this);
                    view.Controller = this;
                    AwakeFromNib();
                    ViewDidLoad();
                }
                return view;
            }
        }

        public virtual void ViewDidLoad() { }
        public virtual void ViewDidAppear() { }
        public virtual void ViewDidDisappear() { }
    }

    public class NSWindowController : NSObject
    {
        readonly string nibName;
        NSWindow window;
        public NSWindowController(IntPtr handle) { }
        public NSWindowController(NSCoder coder) { }
        public NSWindowController(string windowNibName) { nibName = windowNibName; }

        public NSWindow Window
        {
            get
            {
                if (window == null && nibName != null)
                {
                    window = Nib.Load<NSWindow>(nibName, this);
                    window.WindowController = this;
                    AwakeFromNib();
                }
                return window;
            }
        }

        public void Close() => NSApplication.CloseWindow(window);
    }

    // nib の代わり: nib 名で登録されたプロジェクトのクラスを作り、コントローラの [Outlet] に新しい部品を入れる
    static class Nib
    {
        internal static T Load<T>(string nibName, NSObject owner) where T : NSObject
        {
            Type type = NSApplication.FindRegistered(nibName, typeof(T)) ?? typeof(T);
            var obj = (T)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new object[] { IntPtr.Zero }, null);
            foreach (PropertyInfo p in NSApplication.Outlets(owner.GetType()))
                p.SetValue(owner, Activator.CreateInstance(p.PropertyType));
            return obj;
        }
    }

    public class NSMenu : NSObject
    {
        readonly List<NSMenuItem> items = new List<NSMenuItem>();
        public string Title { get; set; } = "";
        public NSMenuItem[] Items => items.ToArray();
        public void AddItem(NSMenuItem newItem) => items.Add(newItem);
        public void RemoveItemAt(nint index) => items.RemoveAt((int)index);
        public NSMenuItem ItemAt(nint index) => items[(int)index];
    }

    public class NSMenuItem : NSObject
    {
        internal string Action;
        public string Title { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public string ToolTip { get; set; }
        public NSCellStateValue State { get; set; }
        public NSMenu Submenu { get; set; }
        public event EventHandler Activated;

        internal bool Activate()
        {
            if (Activated == null) return false;
            Activated(this, EventArgs.Empty);
            return true;
        }
    }

    public class NSRunningApplication : NSObject
    {
        public string BundleIdentifier { get; internal set; }
        public int ProcessIdentifier { get; internal set; }
    }

    public class NSWorkspace : NSObject
    {
        public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();
        public static NSString DidMountNotification { get; } = new NSString("NSWorkspaceDidMountNotification");
        public static NSString DidUnmountNotification { get; } = new NSString("NSWorkspaceDidUnmountNotification");
        static NSNotificationCenter center;

        public bool OpenUrl(NSUrl url)
        {
            // Only prints the URL and reports success, while AppKit hands the URL to the default
            // application.
            NSApplication.Write("open " + url + "\n");
            return true;
        }

        // ディスク表 (STUB_DISKS、既定 /tmp/stub-disks) の行のうち、ボリュームのフォルダがあるもの
        public string[] MountedRemovableMedia
        {
            get
            {
                string table = Environment.GetEnvironmentVariable("STUB_DISKS");
                table = string.IsNullOrEmpty(table) ? "/tmp/stub-disks" : table;
                if (!File.Exists(table)) return new string[0];
                return File.ReadAllLines(table).Select(l => l.Split('\t')).Where(f => f.Length >= 4 && Directory.Exists(f[3]))
                    .Select(f => f[3]).ToArray();
            }
        }

        // 実行中(メインループ中)のこのバンドルのインスタンス: 一時フォルダの pid ファイルから。死んだ pid は除く
        public NSRunningApplication[] RunningApplications
        {
            get
            {
                var apps = new List<NSRunningApplication>();
                foreach (string f in Directory.GetFiles(Path.GetTempPath(), NSApplication.PidFilePrefix + "*.pid"))
                {
                    int pid = int.Parse(Path.GetFileNameWithoutExtension(f).Substring(NSApplication.PidFilePrefix.Length));
                    try
                    {
                        if (Directory.Exists("/proc/" + pid))
                            apps.Add(new NSRunningApplication { BundleIdentifier = File.ReadAllText(f), ProcessIdentifier = pid });
                        else
                            File.Delete(f);
                    }
                    catch (IOException) { }   // 読む間に終了した
                }
                return apps.ToArray();
            }
        }

        // マウント/アンマウントの通知: 約1秒ごとにディスク表を見て、変化をメインスレッドへ通知する
        public NSNotificationCenter NotificationCenter
        {
            get
            {
                lock (typeof(NSWorkspace))
                {
                    if (center != null) return center;
                    center = new NSNotificationCenter();
                }
                new Thread(() =>
                {
                    var known = MountedRemovableMedia;
                    while (true)
                    {
                        Thread.Sleep(1000);
                        var now = MountedRemovableMedia;
                        // Each notification carries only its name, with no user-info naming the
                        // volume as AppKit's mount and unmount notifications have, and one is
                        // posted per changed volume.
                        foreach (string v in now.Except(known)) center.Post(DidMountNotification);
                        foreach (string v in known.Except(now)) center.Post(DidUnmountNotification);
                        known = now;
                    }
                }) { IsBackground = true }.Start();
                return center;
            }
        }
    }

    // フォルダ選択: 案内を出し、次の入力行を選んだフォルダとする (空行 = キャンセル)
    public class NSOpenPanel : NSObject
    {
        public NSUrl DirectoryUrl { get; set; }
        public bool CanChooseDirectories { get; set; }
        public bool CanChooseFiles { get; set; }
        public string Filename { get; private set; }

        public nint RunModal()
        {
            // The typed line is taken as the chosen path without checking that it exists or is a
            // folder, and CanChooseFiles and CanChooseDirectories are never read, whereas AppKit's
            // panel only lets the user pick an existing item of the allowed kinds.
            string line = NSApplication.AskLine("=== NSOpenPanel ===\ndirectory: " + DirectoryUrl + "\nchoose a folder (an empty line cancels)\n===\n");
            Filename = line == "" ? null : line;
            return line == "" ? 0 : 1;
        }
    }
}
