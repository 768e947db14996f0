using Foundation;
using System.CodeDom.Compiler;

namespace mapUpdate
{
    [Register("frm030SDFormatController")]
    partial class frm030SDFormatController
    {
        [Outlet]
        AppKit.NSTextField lblFormatNum { get; set; }

        [Outlet]
        AppKit.NSTextField lblSDFormat { get; set; }

        [Outlet]
        AppKit.NSTextField lblSDFormatComp { get; set; }

        [Outlet]
        AppKit.NSProgressIndicator prgFormat { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (lblFormatNum != null)
            {
                lblFormatNum.Dispose();
                lblFormatNum = null;
            }

            if (lblSDFormatComp != null)
            {
                lblSDFormatComp.Dispose();
                lblSDFormatComp = null;
            }

            if (lblSDFormat != null)
            {
                lblSDFormat.Dispose();
                lblSDFormat = null;
            }

            if (prgFormat != null)
            {
                prgFormat.Dispose();
                prgFormat = null;
            }
        }
    }
}
