using Foundation;

namespace mapUpdate
{
    [Register("frm010MapUpdateController")]
    partial class frm010MapUpdateController
    {
        // バックアップ
        [Outlet]
        AppKit.NSTextField lblBackup { get; set; }

        [Outlet]
        AppKit.NSProgressIndicator prgBackup { get; set; }

        [Outlet]
        AppKit.NSTextField lblBackupFileNum { get; set; }

        [Outlet]
        AppKit.NSTextField lblBackupComp { get; set; }

        // ダウンロード
        [Outlet]
        AppKit.NSTextField lblDownload { get; set; }

        [Outlet]
        AppKit.NSProgressIndicator prgDownload { get; set; }

        [Outlet]
        AppKit.NSTextField lblDownloadFileNum { get; set; }

        [Outlet]
        AppKit.NSTextField lblDownloadComp { get; set; }

        // 解凍
        [Outlet]
        AppKit.NSTextField lblExtract { get; set; }

        [Outlet]
        AppKit.NSProgressIndicator prgExtract { get; set; }

        [Outlet]
        AppKit.NSTextField lblExtractFileNum { get; set; }

        [Outlet]
        AppKit.NSTextField lblExtractComp { get; set; }

        // 地図データ更新(SD書込み)
        [Outlet]
        AppKit.NSTextField lblUpdate { get; set; }

        [Outlet]
        AppKit.NSProgressIndicator prgUpdate { get; set; }

        [Outlet]
        AppKit.NSTextField lblUpdateFileNum { get; set; }

        [Outlet]
        AppKit.NSTextField lblUpdateComp { get; set; }

        // 地図データ検証
        [Outlet]
        AppKit.NSTextField lblVerify { get; set; }

        [Outlet]
        AppKit.NSProgressIndicator prgVerify { get; set; }

        [Outlet]
        AppKit.NSTextField lblVerifyFileNum { get; set; }

        [Outlet]
        AppKit.NSTextField lblVerifyComp { get; set; }

        [Outlet]
        AppKit.NSButton btnCancel { get; set; }

        [Action("btnCancelClick:")]
        partial void btnCancelClick(Foundation.NSObject sender);
    }
}
