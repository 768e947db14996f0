using System;
using System.CodeDom.Compiler;
using Foundation;
using AppKit;

namespace mapUpdate
{
    /// <summary>
    /// 画面001(地図バージョンアップ画面)フォームコントローラ
    /// </summary>
    [Register ("frm001VerUpController")]
    partial class frm001VerUpController
    {
        [Outlet]
        AppKit.NSButton btnEnd { get; set; }
        
        [Outlet]
        AppKit.NSButton btnUrl { get; set; }
        
        [Outlet]
        AppKit.NSTextField lblNewVersion { get; set; }


        [Outlet]
        AppKit.NSTextField lblNewVersionLabel { get; set; }


        [Outlet]
        AppKit.NSTextField lblNewVersionMessage { get; set; }

        [Outlet]
        AppKit.NSTextField lblNewVersionMessageFooter { get; set; }
        
        [Outlet]
        AppKit.NSTextField lblOldVersion { get; set; }
        
        [Outlet]
        AppKit.NSTextField lblOldVersionLabel { get; set; }

        [Action ("btnEndClick:")]
        partial void btnEndClick (Foundation.NSObject sender);
        
        [Action ("btnUrlClick:")]
        partial void btnUrlClick (Foundation.NSObject sender);

        void ReleaseDesignerOutlets ()
        {
            if (btnEnd != null) {
                btnEnd.Dispose ();
                btnEnd = null;
            }

            if (btnUrl != null) {
                btnUrl.Dispose ();
                btnUrl = null;
            }

            if (lblNewVersion != null) {
                lblNewVersion.Dispose ();
                lblNewVersion = null;
            }

            if (lblNewVersionLabel != null) {
                lblNewVersionLabel.Dispose ();
                lblNewVersionLabel = null;
            }

            if (lblNewVersionMessage != null) {
                lblNewVersionMessage.Dispose ();
                lblNewVersionMessage = null;
            }

            if (lblNewVersionMessageFooter != null) {
                lblNewVersionMessageFooter.Dispose ();
                lblNewVersionMessageFooter = null;
            }

            if (lblOldVersion != null) {
                lblOldVersion.Dispose ();
                lblOldVersion = null;
            }

            if (lblOldVersionLabel != null) {
                lblOldVersionLabel.Dispose ();
                lblOldVersionLabel = null;
            }
        }
    }
}
