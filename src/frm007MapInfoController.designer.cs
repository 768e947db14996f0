using Foundation;

namespace mapUpdate
{
	partial class frm007MapInfoController
	{
		[Outlet]
		AppKit.NSBox boxMapInfo { get; set; }

		[Outlet]
		AppKit.NSBox boxUpdateMapInfo { get; set; }

		[Outlet]
		AppKit.NSButton btnChkSD { get; set; }

		[Outlet]
		AppKit.NSButton btnEnd { get; set; }

		[Outlet]
		AppKit.NSButton btnFileRef { get; set; }

		[Outlet]
		AppKit.NSButton btnLicense { get; set; }

		[Outlet]
		AppKit.NSButton btnManual { get; set; }

		[Outlet]
		AppKit.NSButton btnSDReload { get; set; }

		[Outlet]
		AppKit.NSButton btnUpdate { get; set; }

		[Outlet]
		AppKit.NSTextField lblCapMapVersion { get; set; }

		[Outlet]
		AppKit.NSTextField lblCapMapVersionAft { get; set; }

		[Outlet]
		AppKit.NSTextField lblCapUpdExists { get; set; }

		[Outlet]
		AppKit.NSTextField lblCmuVersion { get; set; }

		[Outlet]
		AppKit.NSTextField lblCMUVersionLabel { get; set; }

		[Outlet]
		AppKit.NSTextField lblMapVersion { get; set; }

		[Outlet]
		AppKit.NSTextField lblMapVersionAft { get; set; }

		[Outlet]
		AppKit.NSTextField lblSDInsertMsg { get; set; }

		[Outlet]
		AppKit.NSTextField lblTmpFilePathLabel { get; set; }

		[Outlet]
		AppKit.NSTextField lblUpdateLimitLabel { get; set; }

		[Outlet]
		AppKit.NSTextField lblUpdExists { get; set; }

		[Outlet]
		AppKit.NSTextField lblUpdLimit { get; set; }

		[Outlet]
		AppKit.NSTextField lblUpdMapInfo { get; set; }

		[Outlet]
		AppKit.NSTextField txtTmpFilePath { get; set; }

		[Action ("btnChkSDClick:")]
		partial void btnChkSDClick (Foundation.NSObject sender);

		[Action ("btnEndClick:")]
		partial void btnEndClick (Foundation.NSObject sender);

		[Action ("btnFileRefClick:")]
		partial void btnFileRefClick (Foundation.NSObject sender);

		[Action ("btnLicenseClick:")]
		partial void btnLicenseClick (Foundation.NSObject sender);

		[Action ("btnManualClick:")]
		partial void btnManualClick (Foundation.NSObject sender);

		[Action ("btnSDReloadClick:")]
		partial void btnSDReloadClick (Foundation.NSObject sender);

		[Action ("btnUpdateClick:")]
		partial void btnUpdateClick (Foundation.NSObject sender);
		
		void ReleaseDesignerOutlets ()
		{
			if (boxMapInfo != null) {
				boxMapInfo.Dispose ();
				boxMapInfo = null;
			}

			if (boxUpdateMapInfo != null) {
				boxUpdateMapInfo.Dispose ();
				boxUpdateMapInfo = null;
			}

			if (btnEnd != null) {
				btnEnd.Dispose ();
				btnEnd = null;
			}

			if (btnFileRef != null) {
				btnFileRef.Dispose ();
				btnFileRef = null;
			}

			if (btnLicense != null) {
				btnLicense.Dispose ();
				btnLicense = null;
			}

			if (btnManual != null) {
				btnManual.Dispose ();
				btnManual = null;
			}

			if (btnSDReload != null) {
				btnSDReload.Dispose ();
				btnSDReload = null;
			}

			if (btnChkSD != null) {
				btnChkSD.Dispose ();
				btnChkSD = null;
			}

			if (btnUpdate != null) {
				btnUpdate.Dispose ();
				btnUpdate = null;
			}

			if (lblCapMapVersion != null) {
				lblCapMapVersion.Dispose ();
				lblCapMapVersion = null;
			}

			if (lblCapMapVersionAft != null) {
				lblCapMapVersionAft.Dispose ();
				lblCapMapVersionAft = null;
			}

			if (lblCapUpdExists != null) {
				lblCapUpdExists.Dispose ();
				lblCapUpdExists = null;
			}

			if (lblCmuVersion != null) {
				lblCmuVersion.Dispose ();
				lblCmuVersion = null;
			}

			if (lblCMUVersionLabel != null) {
				lblCMUVersionLabel.Dispose ();
				lblCMUVersionLabel = null;
			}

			if (lblMapVersion != null) {
				lblMapVersion.Dispose ();
				lblMapVersion = null;
			}

			if (lblMapVersionAft != null) {
				lblMapVersionAft.Dispose ();
				lblMapVersionAft = null;
			}

			if (lblSDInsertMsg != null) {
				lblSDInsertMsg.Dispose ();
				lblSDInsertMsg = null;
			}

			if (lblTmpFilePathLabel != null) {
				lblTmpFilePathLabel.Dispose ();
				lblTmpFilePathLabel = null;
			}

			if (lblUpdateLimitLabel != null) {
				lblUpdateLimitLabel.Dispose ();
				lblUpdateLimitLabel = null;
			}

			if (lblUpdExists != null) {
				lblUpdExists.Dispose ();
				lblUpdExists = null;
			}

			if (lblUpdLimit != null) {
				lblUpdLimit.Dispose ();
				lblUpdLimit = null;
			}

			if (lblUpdMapInfo != null) {
				lblUpdMapInfo.Dispose ();
				lblUpdMapInfo = null;
			}

			if (txtTmpFilePath != null) {
				txtTmpFilePath.Dispose ();
				txtTmpFilePath = null;
			}
		}
	}
}
