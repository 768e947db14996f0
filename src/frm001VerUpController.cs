/*
 * Controller for screen 001, which shows the current and latest version, a download link and an
 * end button. The version strings are kept in static fields, so whichever instance was built last
 * supplies the values for every instance. ViewDidAppear fills all labels and styles the link each
 * time the view appears. The link opens in the default handler, and the end button quits the
 * application.
 */
using System;

using Foundation;
using AppKit;
using mapUpdate;


namespace mapUpdate
{
    /// <summary>
    /// 画面001(地図バージョンアップ画面)フォームコントローラ
    /// </summary>
    public partial class frm001VerUpController : NSViewController
    {
        /// <summary>
        /// These fields are shared by every instance and are set only by the two-string
        /// constructor.
        /// </summary>
        private static string _currentVer;
        private static string _latestVer;

        #region コンストラクタ

        public frm001VerUpController (IntPtr handle) : base (handle)
        {
            Initialize ();
        }

        [Export("initWithCoder:")]
        public frm001VerUpController (NSCoder coder) : base (coder)
        {
            Initialize ();
        }

        public frm001VerUpController () : base ("frm001VerUp", NSBundle.MainBundle)
        {
            Initialize ();

        }


        /// <summary>
        /// Chains to the nib-loading constructor before it stores the versions.
        /// </summary>
        public frm001VerUpController(string pCurrentVer, string pLatestVer) : this()
        {

            _currentVer = pCurrentVer;
            _latestVer = pLatestVer;

        }

        /// <summary>
        /// Initialize this instance.
        /// </summary>
        void Initialize ()
        {
        }

        #endregion


        public new frm001VerUp View
		{
			get{ return (frm001VerUp)base.View; }
		}
       
        #region メソッドオーバーライド

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            common.writeLog(common.ErrorLevel.Level3, "画面001(地図バージョンアップ画面作成)");

            //ウィンドウタイトル設定
            NSApplication.SharedApplication.Windows[AppDelegate.windowsCount].Title = "MapUpdateGlobalAdv(v" + common.CURRENT_VERSION + ") " + "001";
        }

        public override void ViewDidLoad ()
        {
        }


        public override void ViewDidAppear()
        {

            // The labels are filled here rather than at load time, so they are refreshed on every
            // appearance.
            lblOldVersion.StringValue = _currentVer;
            lblNewVersion.StringValue = _latestVer;
            lblOldVersionLabel.StringValue = Resources.frm001label2;
            lblNewVersionLabel.StringValue = Resources.frm001label3;
            lblNewVersionMessage.StringValue = Resources.frm001label1;
            lblNewVersionMessageFooter.StringValue= Resources.frm001lnkGuide;
            btnUrl.StringValue = "https://download-portal.example/download.html";

            //リンクテキスト生成
            btnUrl.Title = "https://download-portal.example/download.html";


            btnEnd.Title = Resources.frm001btnEnd;

            //リンクカラー指定
            var td = new NSMutableDictionary();
            // Builds a fixed RGB colour from 0–255 components.
            var color = NSColor.FromRgb(17, 102, 255);
            var font = btnUrl.Font;
            // "NSColor" and "NSFont" are the AppKit attribute keys for foreground colour and font.
            // Reusing the button's own font means only the colour changes.
            td.SetValueForKey( color, new NSString( "NSColor" ) );
            td.SetValueForKey( font, new NSString( "NSFont" ) );
            var linkTitle = new NSAttributedString( "https://download-portal.example/download.html", td );
            // The attributed title replaces the plain Title set above when the button is drawn.
            btnUrl.AttributedTitle = linkTitle;

        }

        #endregion


        partial void btnEndClick(Foundation.NSObject sender)
        {
            common.writeLog(common.ErrorLevel.Level3, "終了ボタン押下");

            //全画面終了
            NSApplication.SharedApplication.Terminate(this);
        }

        partial void btnUrlClick(Foundation.NSObject sender)
        {
            common.writeLog(common.ErrorLevel.Level3, "リンククリック");

            // A separate workspace instance opens the URL in the default handler and is disposed
            // right after.
            NSWorkspace ws = new NSWorkspace();
            ws.OpenUrl(new NSUrl("https://download-portal.example/download.html"));
            ws.Dispose();
        }
    }
}
