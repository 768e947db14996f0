using System.CodeDom.Compiler;
using Foundation;
using AppKit;

namespace mapUpdate
{
	partial class ViewController
	{
		[Outlet]
		AppKit.NSScrollView _documentText { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (_documentText != null) {
				_documentText.Dispose ();
				_documentText = null;
			}
		}
	}
}
