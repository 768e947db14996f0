using System;
using System.CodeDom.Compiler;
using Foundation;
using AppKit;

namespace mapUpdate
{
    [Register ("dlg2ButtonsController")]
    partial class dlg2ButtonsController
    {
        [Outlet]
        AppKit.NSButton btnNo { get; set; }

        [Outlet]
        AppKit.NSButton btnRetry { get; set; }

        [Outlet]
        AppKit.NSButton btnYes { get; set; }

        [Outlet]
        AppKit.NSTextField lblMsg { get; set; }

        [Action ("btnNoClick:")]
        partial void btnNoClick (Foundation.NSObject sender);

        [Action ("btnRetryClick:")]
        partial void btnRetryClick (Foundation.NSObject sender);
        
        [Action ("btnYesClick:")]
        partial void btnYesClick (Foundation.NSObject sender);
        


        void ReleaseDesignerOutlets ()
        {
            if (btnNo != null) {
                btnNo.Dispose ();
                btnNo = null;
            }

            if (btnYes != null) {
                btnYes.Dispose ();
                btnYes = null;
            }


            if (btnRetry != null) {
                            btnRetry.Dispose ();
                            btnRetry = null;
                        }

            if (lblMsg != null) {
                lblMsg.Dispose ();
                lblMsg = null;
            }
        }
    }
}
