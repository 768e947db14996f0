/*
 * Window controller for a one-button modal message dialog loaded from the "dlg1Buttons" nib. The
 * constructor stores the message, button text and dialog ID, and AwakeFromNib copies them onto the
 * outlets and into the window title. The button ends the app's modal session, so callers run
 * RunModalForWindow on Window, then Close and Dispose it.
 */
using AppKit;
using Foundation;
using System;

namespace mapUpdate
{
    [Register("dlg1ButtonsController")]
    public partial class dlg1ButtonsController : NSWindowController
    {
        private string _pMsg;
        private string _pBtnText;
        private string _pDlgID;
        /// <summary>
        /// Left by default; MsgAlign changes it, but it only reaches the label if set before the
        /// nib wakes, since AwakeFromNib applies it.
        /// </summary>
        private NSTextAlignment _pAlignment = NSTextAlignment.Left;

        public dlg1ButtonsController(IntPtr handle) : base(handle) { }

        [Export("initWithCoder:")]
        public dlg1ButtonsController(NSCoder coder) : base(coder) { }

        public dlg1ButtonsController() : base("dlg1Buttons") { }

        /// <summary>
        /// Uses the standard close-button text from Resources.
        /// </summary>
        public dlg1ButtonsController(String pMsg, String pDlgID) : this(pMsg, Resources.BtnTxtClose, pDlgID) {  }

        public dlg1ButtonsController(String pMsg, String pBtnText, String pDlgID) : this()
        {
            common.writeLog(common.ErrorLevel.Level3, "ボタン1ダイアログ作成 ID:" + pDlgID + ",ボタン1:" + pBtnText);
            common.writeLog(common.ErrorLevel.Level1,  pMsg.Replace("\r\n", " ") );
            // When characters 1 to 4 of the message read "E999", the saved common.Trace is logged
            // as well. The length check keeps Substring in range.
            if (pMsg.Length >= 5 && pMsg.Substring(1, 4) == "E999")
            {
                common.writeLog(common.ErrorLevel.Level1, common.Trace);
            }
            this._pMsg = pMsg;
            this._pBtnText = pBtnText;
            this._pDlgID = pDlgID;
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            this.lblMsg.StringValue = _pMsg;
			this.lblMsg.Alignment = _pAlignment;

            this.btn1.Title = _pBtnText;

            this.Window.Title = "MapUpdateGlobalAdv(v" + common.CURRENT_VERSION + ") " + _pDlgID;
        }

        public NSTextAlignment MsgAlign
        {
            set
            {
                _pAlignment = value;
                common.writeLog(common.ErrorLevel.Level3, "メッセージ位置変更：" + value.ToString());
            }
            get
            {
                return _pAlignment;
            }
        }
        new public dlg1Buttons Window
        {
            get { return (dlg1Buttons)base.Window; }
        }
        partial void btn1Click(NSObject sender)
        {
            common.writeLog(common.ErrorLevel.Level3, "ボタン1押下");
            // Code 1 becomes the return value of the caller's RunModalForWindow.
            NSApplication.SharedApplication.StopModalWithCode(1);
        }
    }
}
