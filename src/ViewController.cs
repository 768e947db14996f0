/*
 * Registers a view controller under the Objective-C name ViewController that adds nothing beyond
 * the base view loading.
 */
using System;

using AppKit;
using Foundation;

namespace mapUpdate
{
	[Register ("ViewController")]
	public partial class ViewController : NSViewController
	{
		public ViewController (IntPtr handle) : base (handle)
		{
		}

		public override void ViewDidLoad ()
		{
			base.ViewDidLoad ();
		}
	}
}
