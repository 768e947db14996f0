using Foundation;
using System.CodeDom.Compiler;

namespace mapUpdate
{
    partial class dlg1ButtonsController
    {
        [Outlet]
        AppKit.NSButton btn1 { get; set; }

        [Outlet]
        AppKit.NSTextField lblMsg { get; set; }

        [Action("btn1Click:")]
        partial void btn1Click(NSObject sender);

        void ReleaseDesignerOutlets()
        {
            if (lblMsg != null)
            {
                lblMsg.Dispose();
                lblMsg = null;
            }

            if (btn1 != null)
            {
                btn1.Dispose();
                btn1 = null;
            }
        }
    }
}
