/*
 * Plain holder for SD card data, with get/set properties over private fields: a list of drive
 * names, a device name, a CID kept both as a 16-byte array and as a string, and a first-driver
 * path.
 */
namespace mapUpdate
{
    using System.Collections.Generic;

    /// <summary>
    /// SDカード情報取得クラス
    /// </summary>
    public class SdCardDrives
    {
        #region クラス内変数

        // CID
        private byte[] _cid = new byte[16];

        /// <summary>
        /// The list is stored and returned as the same reference, so callers that change it change
        /// this object's contents.
        /// </summary>
        private List<string> _driveNames;

        private string _deviceName;

        private string _firstDriver;

        private string _strCid;

        #endregion

        #region プロパティ

        public List<string> driveNames
        {
            get { return this._driveNames; }
            set { this._driveNames = value; }
        }

        public string deviceName
        {
            get { return this._deviceName; }
            set { this._deviceName = value; }
        }

        public byte[] cid
        {
            // The getter returns the array itself, so callers share and can change the stored
            // bytes; the setter accepts an array of any length, or null, in place of the 16-byte
            // default.
            get { return this._cid; }
            set { this._cid = value; }
        }

        public string firstDriver
        {
            get { return this._firstDriver; }
            set { this._firstDriver = value; }
        }

        public string strCid
        {
            get { return this._strCid; }
            set { this._strCid = value; }
        }

        #endregion
    }
}
