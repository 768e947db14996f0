// Stand-in for Xamarin.Mac's NSApplication: the main loop, modal sessions, the storyboard, and a text console
// (the screen is printed to StandInOutput, the user's actions are read from StandInInput). Not the real framework.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Foundation;

namespace AppKit
{
    public class NSApplicationDelegate : NSObject
    {
        public virtual void WillFinishLaunching(NSNotification notification) { }
        public virtual void DidFinishLaunching(NSNotification notification) { }
        public virtual void WillTerminate(NSNotification notification) { }
    }

    public class NSApplication : NSObject
    {
        public static NSApplication SharedApplication { get; } = new NSApplication();
        public static TextReader StandInInput { get; set; } = Console.In;
        public static TextWriter StandInOutput { get; set; } = new StreamWriter(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false)) { AutoFlush = true };

        internal const string PidFilePrefix = "standin-app-";
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        class Session { public NSWindow Window; public bool Stopped; public nint Code; }

        static Thread mainThread;
        static readonly Queue<Action> queue = new Queue<Action>();
        static readonly List<Session> sessions = new List<Session>();
        static readonly List<NSWindow> windows = new List<NSWindow>();   // できた順 (Mac と同じ)
        static NSApplicationDelegate appDelegate;
        static NSWindow mainWindow;
        static NSMenu mainMenu;
        static TextReader reading;
        static NSWindow shownWindow;
        static string shownText, panelAnswer;
        static bool panelOpen;

        /// <summary>
        /// Only records the calling thread as the main thread, unlike Xamarin.Mac's Init, which
        /// sets up the native runtime.
        /// </summary>
        public static void Init() => mainThread = Thread.CurrentThread;

        public static void Main(string[] args)
        {
            // Unlike AppKit's Main, which loads the storyboard and runs the native event loop,
            // this runs a loop of queued work driven by lines of StandInInput and writes a pid
            // file holding the bundle identifier to the temp folder; a second call skips setup and
            // only runs the loop.
            if (appDelegate == null)
            {
                LoadStoryboard();
                string pidFile = Path.Combine(Path.GetTempPath(), PidFilePrefix + NSProcessInfo.ProcessInfo.ProcessIdentifier + ".pid");
                File.WriteAllText(pidFile, NSBundle.MainBundle.BundleIdentifier);
                AppDomain.CurrentDomain.ProcessExit += (s, e) => File.Delete(pidFile);
                appDelegate.WillFinishLaunching(new NSNotification("NSApplicationWillFinishLaunchingNotification"));
                appDelegate.DidFinishLaunching(new NSNotification("NSApplicationDidFinishLaunchingNotification"));
            }
            RunLoop(() => false);
        }

        /// <summary>
        /// Lists only the main window and windows passed to RunModalForWindow that have not been
        /// closed, unlike AppKit, which lists every window the app has.
        /// </summary>
        public NSWindow[] Windows => windows.ToArray();

        public nint RunModalForWindow(NSWindow theWindow)
        {
            if (!OnMainThread)
            {
                nint code = 0;
                Invoke(() => code = RunModalForWindow(theWindow));
                return code;
            }
            if (!windows.Contains(theWindow)) windows.Add(theWindow);
            var s = new Session { Window = theWindow };
            sessions.Add(s);
            try { RunLoop(() => s.Stopped); }
            finally { sessions.Remove(s); }
            return s.Code;
        }

        public void StopModalWithCode(nint returnCode)
        {
            if (sessions.Count == 0) return;
            sessions[sessions.Count - 1].Stopped = true;
            sessions[sessions.Count - 1].Code = returnCode;
        }

        /// <summary>
        /// Exits at once with code 0 after WillTerminate, without asking the delegate whether to
        /// terminate as AppKit does.
        /// </summary>
        public void Terminate(NSObject sender)
        {
            appDelegate?.WillTerminate(new NSNotification("NSApplicationWillTerminateNotification"));
            StandInOutput.Flush();
            Environment.Exit(0);
        }

        internal static void CloseWindow(NSWindow window) => windows.Remove(window);

        // ---- スレッドと作業キュー ----
        static bool OnMainThread => mainThread == null || Thread.CurrentThread == mainThread;

        internal static void Post(Action action)
        {
            lock (queue) { queue.Enqueue(action); Monitor.Pulse(queue); }
        }

        internal static void Invoke(Action action)
        {
            if (OnMainThread) { action(); return; }
            using (var done = new ManualResetEventSlim())
            {
                Post(() => { try { action(); } finally { done.Set(); } });
                done.Wait();
            }
        }

        // キューが空になったら画面を(変わっていれば)出力し、次の作業を待つ
        static void RunLoop(Func<bool> stop)
        {
            StartReader();
            while (!stop())
            {
                Action next = null;
                lock (queue) if (queue.Count > 0) next = queue.Dequeue();
                if (next == null)
                {
                    Show();
                    lock (queue)
                    {
                        while (queue.Count == 0) Monitor.Wait(queue);
                        next = queue.Dequeue();
                    }
                }
                try { next(); }
                catch (Exception e) { Console.Error.WriteLine("stand-in main loop: " + (e is TargetInvocationException ? e.InnerException : e)); }
            }
        }

        // 標準入力の1行 = 1操作。入力が終わったら Cmd-Q と同じく終了
        static void StartReader()
        {
            TextReader r = StandInInput;
            if (r == reading) return;
            reading = r;
            new Thread(() =>
            {
                string line;
                while ((line = r.ReadLine()) != null && r == StandInInput)
                {
                    string l = line.TrimEnd('\r');
                    Post(() => Input(l));
                }
                Post(() => { if (r == StandInInput) SharedApplication.Terminate(null); });
            }) { IsBackground = true }.Start();
        }

        internal static string AskLine(string prompt)
        {
            panelAnswer = null;
            panelOpen = true;
            shownWindow = null;
            Write(prompt);
            RunLoop(() => panelAnswer != null);
            return panelAnswer;
        }

        internal static void Write(string text)
        {
            lock (StandInOutput) { StandInOutput.Write(text); StandInOutput.Flush(); }
        }

        static NSWindow Front => sessions.Count > 0 ? sessions[sessions.Count - 1].Window : mainWindow;

        static NSObject ControllerOf(NSWindow w) => (NSObject)w?.WindowController ?? w?.ContentView?.Controller;

        static void Input(string line)
        {
            Show();   // 利用者は今の画面を見てから操作する
            if (panelOpen) { panelOpen = false; panelAnswer = line; return; }
            NSObject ctl = ControllerOf(Front);
            bool done;
            if (line.StartsWith("menu ")) done = sessions.Count == 0 && Menu(line.Substring(5));
            else if (line.StartsWith("set ")) done = Set(ctl, line.Substring(4));
            else if (done = ctl != null && Actions(ctl).Contains(line))
                FindMethod(ctl.GetType(), line, true).Invoke(ctl, new object[] { Sender(ctl, line) });
            if (!done) Write("? " + line + "\n");
        }

        static bool Set(NSObject ctl, string args)
        {
            string[] a = args.Split(new[] { ' ' }, 2);
            if (ctl == null || !(Outlets(ctl.GetType()).FirstOrDefault(p => p.Name == a[0])?.GetValue(ctl) is NSControl c) || c.Hidden || !c.Enabled)
                return false;
            c.StringValue = a.Length > 1 ? a[1] : "";
            return true;
        }

        // 「menu タイトル/タイトル」: 項目の Activated、なければアクションを AppDelegate へ (terminate: はアプリへ)
        static bool Menu(string path)
        {
            NSMenuItem item = MenuLeaves().FirstOrDefault(m => m.path == path && m.enabled).item;
            if (item == null) return false;
            if (item.Activate()) return true;
            // Without an Activated handler the action goes only to the AppDelegate, or to the app
            // for terminate:, unlike AppKit, which sends it along the responder chain.
            MethodInfo action = FindMethod(appDelegate.GetType(), item.Action, true);
            if (action != null) action.Invoke(appDelegate, new object[] { item });
            else if (item.Action == "terminate:") SharedApplication.Terminate(item);
            else return false;
            return true;
        }

        static IEnumerable<(string path, NSMenuItem item, bool enabled)> MenuLeaves(NSMenu menu = null, string prefix = "", bool enabled = true)
        {
            foreach (NSMenuItem i in (menu ?? mainMenu)?.Items ?? new NSMenuItem[0])
            {
                // メニューバーの項目名はサブメニューの題名
                string title = menu == null && i.Submenu != null && i.Submenu.Title != "" ? i.Submenu.Title : i.Title;
                string path = prefix + new string(title.Where(ch => ch >= ' ').ToArray()).Trim();
                if (i.Submenu == null) yield return (path, i, enabled && i.Enabled);
                else foreach (var leaf in MenuLeaves(i.Submenu, path + "/", enabled && i.Enabled)) yield return leaf;
            }
        }

        // ---- 画面 ----
        static void Show()
        {
            NSWindow w = Front;
            if (w == null || panelOpen) return;
            var sb = new StringBuilder("=== " + w.Title + " ===\n");
            NSObject ctl = ControllerOf(w);
            if (ctl != null)
            {
                foreach (PropertyInfo p in Outlets(ctl.GetType()))
                {
                    object v = p.GetValue(ctl);
                    string text = v is NSButton b ? b.Title : v is NSControl c ? c.StringValue : v is NSBox x ? x.Title
                        : v is NSProgressIndicator pi ? pi.DoubleValue.ToString(CultureInfo.InvariantCulture) + "/" + pi.MaxValue.ToString(CultureInfo.InvariantCulture) : null;
                    if (text == null || ((NSView)v).Hidden) continue;
                    sb.Append(p.Name + ": " + text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' '));
                    sb.Append(v is NSControl c2 && !c2.Enabled ? " [disabled]\n" : "\n");
                }
                sb.Append("actions:" + string.Concat(Actions(ctl).Select(a => " " + a)) + "\n");
            }
            if (w == mainWindow)
                foreach (var m in MenuLeaves())
                    sb.Append("menu " + m.path + (m.enabled ? "" : " [disabled]") + (m.item.State == NSCellStateValue.On ? " [on]" : "") + "\n");
            sb.Append("===\n");
            string screen = sb.ToString();
            if (w == shownWindow && screen == shownText) return;
            shownWindow = w;
            shownText = screen;
            Write(screen);
        }

        // ---- リフレクション ----
        internal static IEnumerable<PropertyInfo> Outlets(Type t) =>
            t.GetProperties(Members).Where(p => p.IsDefined(typeof(OutletAttribute)));

        internal static MethodInfo FindMethod(Type t, string selector, bool actionOnly) =>
            t.GetMethods(Members).FirstOrDefault(m => (actionOnly ? m.GetCustomAttribute<ActionAttribute>() : m.GetCustomAttribute<ExportAttribute>())?.Selector == selector);

        // 送り主 = 名前がセレクタの頭と一致する(最長の)アウトレット
        static NSObject Sender(NSObject ctl, string selector) =>
            Outlets(ctl.GetType()).Where(p => selector.StartsWith(p.Name)).OrderByDescending(p => p.Name.Length)
                .Select(p => p.GetValue(ctl) as NSObject).FirstOrDefault();

        // 利用者が送れるアクション: 送り主が隠れている・無効なものは除く
        static IEnumerable<string> Actions(NSObject ctl) =>
            ctl.GetType().GetMethods(Members).Select(m => m.GetCustomAttribute<ActionAttribute>()?.Selector).Where(s => s != null)
                .Where(s => !(Sender(ctl, s) is NSView v) || !v.Hidden && (!(v is NSControl c) || c.Enabled));

        internal static Type FindRegistered(string name, Type baseType) =>
            AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(n => n.Name == "Xamarin.Mac"))
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .FirstOrDefault(t => baseType.IsAssignableFrom(t) && t.GetCustomAttribute<RegisterAttribute>(false)?.Name == name);

        // ---- Main.storyboard: メニュー、AppDelegate のアウトレット接続、ウィンドウ ----
        static void LoadStoryboard()
        {
            // Builds only the main menu, a main window carrying just the first window's title, and
            // the AppDelegate with its outlets, unlike AppKit, which creates the storyboard's
            // controllers and views.
            NSBundle b = NSBundle.MainBundle;
            XDocument doc = XDocument.Load(Path.Combine(b.BundlePath, "Contents", "Resources", b.Info("NSMainStoryboardFile") + ".storyboard"));
            var objects = new Dictionary<string, NSObject>();
            NSMenu ReadMenu(XElement e)
            {
                var menu = new NSMenu { Title = (string)e.Attribute("title") ?? "" };
                objects[(string)e.Attribute("id")] = menu;
                foreach (XElement i in e.Element("items")?.Elements("menuItem") ?? Enumerable.Empty<XElement>())
                {
                    var item = new NSMenuItem
                    {
                        Title = (string)i.Attribute("title") ?? "",
                        Action = (string)i.Element("connections")?.Element("action")?.Attribute("selector"),
                    };
                    objects[(string)i.Attribute("id")] = item;
                    if (i.Element("menu") != null) item.Submenu = ReadMenu(i.Element("menu"));
                    menu.AddItem(item);
                }
                return menu;
            }
            mainMenu = ReadMenu(doc.Descendants("menu").First(e => (string)e.Attribute("key") == "mainMenu"));
            mainWindow = new NSWindow { Title = (string)doc.Descendants("window").First().Attribute("title") ?? "" };
            windows.Add(mainWindow);
            XElement del = doc.Descendants("customObject").First(e => (string)e.Attribute("customClass") == "AppDelegate");
            appDelegate = (NSApplicationDelegate)Activator.CreateInstance(FindRegistered("AppDelegate", typeof(NSApplicationDelegate)));
            foreach (XElement o in del.Element("connections")?.Elements("outlet") ?? Enumerable.Empty<XElement>())
                appDelegate.GetType().GetProperty((string)o.Attribute("property"), Members)
                    .SetValue(appDelegate, objects[(string)o.Attribute("destination")]);
        }
    }
}
