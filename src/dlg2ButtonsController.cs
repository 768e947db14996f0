/*
 * Shows a modal message dialog with up to three buttons. The constructors only store the message,
 * button titles, visibility flags and dialog ID in fields. AwakeFromNib copies them into the
 * outlets after the "dlg2Buttons" nib loads. Each button ends the application's modal session with
 * YES, NO or RETRY, and the caller running the modal loop reads that code to learn which button
 * was pressed. Settings such as MsgAlign take effect only if they are assigned before AwakeFromNib
 * runs.
 */
using System;

using Foundation;
using AppKit;

namespace mapUpdate
{
    public partial class dlg2ButtonsController : NSWindowController
    {
	    public dlg2ButtonsController(IntPtr handle) : base (handle){}

        [Export("initWithCoder:")]
        public dlg2ButtonsController(NSCoder coder) : base(coder){}

        string _pMsg;
        string _pBtn1Text;
        string _pBtn2Text;
        string _pDlgID;
        bool _isBtn2;

        /// <summary>
        /// These values are passed to StopModalWithCode and come back to the caller as the modal
        /// response: 1 for the first button, 2 for the second and 3 for the third.
        /// </summary>
        static public nint YES { get { return 1; }  }
        static public nint NO { get { return 2; } }
        static public nint RETRY { get { return 3; } }

        //ボタン3追加
        string _pBtn3Text;
        /// <summary>
        /// A third button appears only when the six-argument constructor is used, because only that
        /// constructor sets this flag to true.
        /// </summary>
        bool _isBtn3 = false;

        /// <summary>ダイアログメッセージ位置</summary>
        private NSTextAlignment _pAlignment = NSTextAlignment.Left;


        public dlg2ButtonsController() : base("dlg2Buttons")
        {

        }

        /// <summary>
        /// Uses the resource Yes/No titles and shows both buttons. The call goes through the
        /// four-argument constructor, then the five-argument one, then the parameterless one that
        /// names the nib.
        /// </summary>
        public dlg2ButtonsController(string pMsg, string pDlgID) : this(pMsg, Resources.BtnTxtYes, Resources.BtnTxtNo, pDlgID)
        {

        }

        public dlg2ButtonsController(string pMsg, string pBtn1Text, string pBtn2Text, string pDlgID) : this(pMsg, pBtn1Text, pBtn2Text, pDlgID, true)
        {

        }

        /// <summary>
        /// pMsg must not be null, because Replace is called on it for the log line. The third
        /// button is cleared and hidden here.
        /// </summary>
        public dlg2ButtonsController(string pMsg, string pBtn1Text, string pBtn2Text, string pDlgID, bool isBtn2) : this()
        {
            common.writeLog(common.ErrorLevel.Level3, "ボタン2ダイアログ作成 ID:" + pDlgID + ",ボタン1:" + pBtn1Text + ",ボタン2:" + pBtn2Text);
            // Logs the message on a single line by turning each CRLF into a space.
            common.writeLog(common.ErrorLevel.Level1, pMsg.Replace("\r\n", " "));
            _pMsg = pMsg;
            _pBtn1Text = pBtn1Text;
            _pBtn2Text = pBtn2Text;
            _isBtn2 = isBtn2;
            _pBtn3Text = string.Empty;
            _isBtn3 = false;

            _pDlgID = pDlgID;
        }

        /// <summary>
        /// ボタン3追加コンストラクタ
        /// </summary>
        public dlg2ButtonsController(string pMsg, string pBtn1Text, string pBtn2Text, string pBtn3Text, string pDlgID, bool isBtn2):this()
        {
            common.writeLog(common.ErrorLevel.Level3, "ボタン2ダイアログ作成 ID:" + pDlgID + ",ボタン1:" + pBtn1Text + ",ボタン2:" + pBtn2Text);
            common.writeLog(common.ErrorLevel.Level1, pMsg.Replace("\r\n", " "));
            _pMsg = pMsg;
            _pBtn1Text = pBtn1Text;
            _pBtn2Text = pBtn2Text;
            _pBtn3Text = pBtn3Text;
            _isBtn2 = isBtn2;
            _isBtn3 = true;
            _pDlgID = pDlgID;
        }

        public new dlg2Buttons Window
		{
			get{ return (dlg2Buttons)base.Window; }
		}

        #region PUBLIC method
        public override void AwakeFromNib()
        {
            base .AwakeFromNib ();
            lblMsg.StringValue = _pMsg;
            lblMsg.LineBreakMode = NSLineBreakMode.ByWordWrapping;
            // Applies the alignment that was stored through MsgAlign. The default is Left.
            lblMsg.Alignment = _pAlignment;
            this.btnYes.Title = _pBtn1Text;

            this.btnNo.Title = _pBtn2Text;

            // When isBtn2 is false, the No button is hidden and the dialog offers a single choice.
            this.btnNo.Hidden = !_isBtn2;

            //Windowタイトル設定
            this.Window.Title = "MapUpdateGlobalAdv(v" + common.CURRENT_VERSION + ") " + _pDlgID;

            //ボタン3追加
            btnRetry.Title = _pBtn3Text;
            btnRetry.Hidden = !_isBtn3;
            
            //ボタン3が有効な場合、ボタンの位置調整
            if(!btnRetry.Hidden)
            {
                btnYes.SetFrameOrigin(new CoreGraphics.CGPoint(61, 29));
                btnNo.SetFrameOrigin(new CoreGraphics.CGPoint(266, 29));
                btnRetry.SetFrameOrigin(new CoreGraphics.CGPoint(144, 29));
            }
        }

        /// <summary>Gets the msg align.</summary>
        /// <value>The msg align.</value>
        public NSTextAlignment MsgAlign
        {
            get { return _pAlignment;}
            set
            {
                _pAlignment = value;
                common.writeLog(common.ErrorLevel.Level3, "メッセージ位置変更" + value.ToString());
            }
        }
        #endregion

        #region PARTIAL METHOD
        partial void btnNoClick(Foundation.NSObject sender)
        {
            common.writeLog(common.ErrorLevel.Level3, "ボタン2押下");
            // StopModalWithCode ends the modal loop that the caller started and hands it this
            // button's code.
            NSApplication.SharedApplication.StopModalWithCode(NO);
        }
        partial void btnRetryClick(Foundation.NSObject sender)
        {
            common.writeLog(common.ErrorLevel.Level3, "ボタン3押下");
            NSApplication.SharedApplication.StopModalWithCode(RETRY);
        }
        partial void btnYesClick(Foundation.NSObject sender)
        {
            common.writeLog(common.ErrorLevel.Level3, "ボタン1押下");
            NSApplication.SharedApplication.StopModalWithCode(YES);
        }
        #endregion
    }
}
