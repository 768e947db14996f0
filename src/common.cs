/*
 * Holds the shared state and helpers of a map-update tool. The shared state covers endpoint URLs,
 * per-stage key blobs, the detected SD card and its CID, the map info XML and the log queue. The
 * helpers run HTTP calls with retry dialogs, detect the SD card, write copy-guard and PAR files,
 * format drives and decrypt keys. sdInsertCK enumerates removable disks, reads LCF/VLF headers and
 * the map version, fetches each CID, picks the area and rewrites the car URLs, then fills Cid and
 * SdDrive; StoreProcCID snapshots those into the _process fields that IsSDwritable,
 * IsReadyTheSDdrive, IsTheSDdrive and chkSame read, so it has to run after a successful check. The
 * network helpers return either the response body or an error code string such as "E999", which
 * serverErrorProc turns into a modal dialog, and WMI work goes through runWmiThread, which blocks
 * on a separate thread and rethrows that thread's exception to the caller.
 */
using mapUpdate.CustomException;
using mapUpdate.ErrorInfo;
using mapUpdate.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace mapUpdate
{
    /// <summary>
    /// 共通クラスファイル
    /// </summary>
    public static class common
    {
        //error情報格納
        public static string errMsg = "";           //エラーメッセージ
        /// <summary>
        /// Stack trace text of the last failure; serverErrorProc fills it from
        /// Environment.StackTrace only when it is still empty, so a trace stored earlier by a
        /// failing method is kept for the report.
        /// </summary>
        public static string Trace = "";            //スタックトレース
        public static Exception ex = null;

        //共用変数
        public static bool flagAppExit = false;     //強制終了ボタン押下
        public static string CompanyCD;             //Company
        public static string DealerCD;              //Dealer
        /// <summary>
        /// Text whose UTF-8 bytes serve as both DES key and IV in getKey and DecodeKey; DES needs
        /// an 8-byte key, so these bytes must be exactly 8 long before either method is called.
        /// </summary>
        public static string sum = "";              //TermId
        //************************
        //*** システム設定する項目
        //************************
        public static readonly string URL_ADDR = "https://api.portal.example/MapManage/";
        public static readonly string URL_ADDR_DEV = "https://api.pre.portal.example/MapManage/";
        // ラジオ局発行専用
        public static readonly string URL_ADDR_RAD = "https://api.radio.example/MapManage/";

        // 7G用
        public static readonly string URL_ADDR_7G = "https://api.carservice.example";
        /// <summary>
        /// Hosts for the other stages; the three-argument UpdateUrl accepts any base host, while
        /// the two-argument overload always uses the URL field.
        /// </summary>
        public static readonly string URL_ADDR_7G_PP = "https://api-pp.carservice.example";
        public static readonly string URL_ADDR_7G_DEV = "https://api-dev.carservice.example";
        public static readonly string URL_ADDR_7G_STAT = "https://status.carservice.example";

        /// <summary>
        /// Endpoint URLs are plain mutable fields so UpdateBravibexUrl can rebuild all twelve from
        /// a different base; each one is base plus method name, so any base must end with '/'.
        /// </summary>
        public static string URL_TOOL_VER = URL_ADDR + "GetToolVersion";                        //★最新Tool名バージョン
        public static string URL_GET_USER_DATA = URL_ADDR + "GetUserData";                      //★会員情報取得
        public static string URL_REG_USER_DATA = URL_ADDR + "RegistUserData";                   //新規追加
        public static string URL_UPD_USER_DATA = URL_ADDR + "UpdateUserData";                   //更新
        public static string URL_START_DATA_UPD = URL_ADDR + "StartDataUpdate";                 //★データ更新開始
        public static string URL_START_DATA_DL = URL_ADDR + "StartDataDownload";                   //★データダウンロード開始
        public static string URL_START_MAP_UPD = URL_ADDR + "StartMapDataUpdate";               //★地図更新
        public static string URL_GET_SHOP_INFO = URL_ADDR + "GetShopInfo";                      //★ショップ情報
        public static string URL_GET_MAP_INFO = URL_ADDR + "GetMapInfo";                        //★地図更新地域情報
        public static string URL_ERROR_INFO = URL_ADDR + "ErrorInfo";
        public static string URL_START_DATA_EXTRACT = URL_ADDR + "StartDataExtract";           //★解凍制御開始情報
        public static string URL_GET_SD_INFO = URL_ADDR + "GetSdInfo";          //★SD情報取得

        // 7G用
        public static string URL_AUTH = URL_ADDR_7G + "/global-%%%AREA%%%-%%%STAGE%%%/v3/cars/auth";                                // 認証
        /// <summary>
        /// These start with literal %%%AREA%%% and %%%STAGE%%% tokens; UpdateUrl overwrites
        /// URL_AUTH, URL_INFO, URL_VLF, URL_CONFIRM and URL_RE with a concrete area and stage, e.g.
        /// area "eu" and stage "prod" give the base plus "/global-eu-prod/v3/cars/info".
        /// </summary>
        public static string URL_INFO = URL_ADDR_7G + "/global-%%%AREA%%%-%%%STAGE%%%/v3/cars/info";                                // 地図最新状況
        public static string URL_VLF = URL_ADDR_7G + "/global-%%%AREA%%%-%%%STAGE%%%/v3/cars/security";                              // VLF/CHKデータ取得
        public static string URL_CONFIRM = URL_ADDR_7G + "/global-%%%AREA%%%-%%%STAGE%%%/v3/cars/security/confirm";                  // VLF/CHKデータ適用確認
        /// <summary>
        /// UpdateUrl never rewrites this one, so the status check stays on the status host whatever
        /// area or stage is selected.
        /// </summary>
        public static string URL_SV_STAT = URL_ADDR_7G_STAT + "/api/v3/status";                                                       // サーバメンテナンス状況
        /// <summary>
        /// Starts without the /global-area-stage segment; UpdateUrl inserts that segment when it
        /// rebuilds this URL together with the other car endpoints.
        /// </summary>
        public static string URL_RE = URL_ADDR_7G + "/v3/cars/security/restore";  // コピーガード回復
        public const string URL_MAINTENANCE = "https://support.portal.example/";
        public const string URL_MANUAL = "https://support.portal.example/flow2.html";
        public const string URL_LICENSE = "https://support.portal.example/download.html";
        public const string URL_TOOL_DL = "https://support.portal.example/download.html";
        /// <summary>
        /// Log file in a log folder beside the executable; the static constructor creates the
        /// folder, and writeLog appends only Level1 lines to this file.
        /// </summary>
        private static readonly string FILE_PATH_LOG = Path.Combine(Application.StartupPath, "log", "mapUpdateGlobalAdv.log");
        public static readonly string FILE_PATH_MAP_INFO = Path.Combine(Application.StartupPath, "mapInfo.xml");
        public static readonly string FILE_PATH_PROG_MNG = Path.Combine(Application.StartupPath, "progres.csv");
        public const string FILE_NAME_UPDATE_INFO = "updateInfo.csv";
        // 設定ファイル(user.config)の保存先フォルダ
        public static readonly string AppconfigPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        public const string TOOL_NAME = "MapUpdateGlobalAdv";
        /// <summary>
        /// STAGE and AREA choose the key blob in getKey and are passed to UpdateUrl; sdInsertCK
        /// replaces AREA with "us", "eu" or "adr" based on the card's CID, while TMISTAGE chooses
        /// the blob only for the Bravibex branch of getKey.
        /// </summary>
        public static string STAGE = "prod";
        /// <summary>
        /// Base host used by the two-argument UpdateUrl when the car endpoints are rebuilt.
        /// </summary>
        public static string URL = URL_ADDR_7G;
        public static string AREA = "eu";
        public static string TMISTAGE = "prod";
        /// <summary>
        /// Substituted for %1 in the E023 message shown by serverErrorProc.
        /// </summary>
        public static string ConnectivityApiInfo = "-";
        /// <summary>
        /// Substituted for %1 in the E018, E019 and E024 messages shown by serverErrorProc.
        /// </summary>
        public static string ApiResultCode = string.Empty;

        // versioninfo.jsonファイル生成用
        private static System.Diagnostics.FileVersionInfo ver = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
        public static readonly string CURRENT_VERSION = ver.FileMajorPart + "." + ver.FileMinorPart + "." + ver.FileBuildPart;

        public const string COPY_GUARD_FILE_NAME = "LCINFO.KWI";

        /// <summary>
        /// The *_FILE_BODY names are bare file names, while the *_FILE_NAME forms are the same
        /// files relative to the card root and are combined with a volume path such as
        /// SdDrive.firstDriver before use.
        /// </summary>
        public const string LCF_FILE_BODY = "m7g.lcf";
        public const string VLF_FILE_BODY = "m7g.vlf";
        public const string NOW_FILE_BODY = "baseversion.properties";
        public const string LCF_FILE_NAME = "MAP/m7g.lcf";
        public const string VLF_FILE_NAME = "MAP/m7g.vlf";
        public const string NOW_FILE_NAME = "MAP/map/baseversion.properties";

        /// <summary>
        /// B and C variants sit next to the plain LCF/VLF file; getLcf and getVlf decide which of
        /// the three files end up in the list and in what order.
        /// </summary>
        public const string LCFB_FILE_BODY = "m7gB.lcf";
        public const string LCFC_FILE_BODY = "m7gC.lcf";
        public const string VLFB_FILE_BODY = "m7gB.vlf";
        public const string VLFC_FILE_BODY = "m7gC.vlf";
        public const string LCFB_FILE_NAME = "MAP/m7gB.lcf";
        public const string LCFC_FILE_NAME = "MAP/m7gC.lcf";
        public const string VLFB_FILE_NAME = "MAP/m7gB.vlf";
        public const string VLFC_FILE_NAME = "MAP/m7gC.vlf";
        /// <summary>
        /// writePar writes only PAR_FILE_NAME; the .ver name is not read or written anywhere in
        /// this class.
        /// </summary>
        public const string PAR_FILE_BODY = "m7g.par";
        public const string VER_FILE_BODY = "m7g.ver";
        public const string PAR_FILE_NAME = "MAP/m7g.par";

        // 言語コード -> 言語コード
        public const string LANGAGE_DISPLAY_NAME_IND = "Bahasa Indonesia";
        /// <summary>
        /// These display names are the keys of dicLangNameCode, so changing one of them changes
        /// which lookups in that dictionary succeed, including the "en" lookup in ConvertByte.
        /// </summary>
        public const string LANGAGE_DISPLAY_NAME_CES = "Česká";
        public const string LANGAGE_DISPLAY_NAME_DAN = "Dansk";
        public const string LANGAGE_DISPLAY_NAME_DEU = "Deutsch";
        public const string LANGAGE_DISPLAY_NAME_EST = "Eesti";
        public const string LANGAGE_DISPLAY_NAME_ENG = "English";
        public const string LANGAGE_DISPLAY_NAME_SPA = "Español";
        public const string LANGAGE_DISPLAY_NAME_FRA = "Français";
        public const string LANGAGE_DISPLAY_NAME_HRV = "Hrvatski";
        public const string LANGAGE_DISPLAY_NAME_ITA = "Italiano";
        public const string LANGAGE_DISPLAY_NAME_LAV = "Latviešu";
        public const string LANGAGE_DISPLAY_NAME_LIT = "Lietuvių";
        public const string LANGAGE_DISPLAY_NAME_HUN = "Magyar";
        public const string LANGAGE_DISPLAY_NAME_NLD = "Nederlands";
        public const string LANGAGE_DISPLAY_NAME_NOR = "Norsk";
        public const string LANGAGE_DISPLAY_NAME_POL = "Polski";
        public const string LANGAGE_DISPLAY_NAME_POR = "Português";
        public const string LANGAGE_DISPLAY_NAME_RON = "Română";
        public const string LANGAGE_DISPLAY_NAME_SLK = "Slovenčina";
        public const string LANGAGE_DISPLAY_NAME_SLV = "Slovenščina";
        public const string LANGAGE_DISPLAY_NAME_FIN = "Suomi";
        public const string LANGAGE_DISPLAY_NAME_SWE = "Svenska";
        public const string LANGAGE_DISPLAY_NAME_TUR = "Türkçe";
        public const string LANGAGE_DISPLAY_NAME_ELL = "Ελληνικά";
        public const string LANGAGE_DISPLAY_NAME_RUS = "Русский";
        public const string LANGAGE_DISPLAY_NAME_UKR = "Українська";
        public const string LANGAGE_DISPLAY_NAME_THA = "ไทย";
        public const string LANGAGE_DISPLAY_NAME_ZHO_CN = "简体中文";
        public const string LANGAGE_DISPLAY_NAME_ZHO_TW = "繁體中文";
        public const string LANGAGE_DISPLAY_NAME_JPN = "日本語";

        // 地図表示言語 -> culture code
        public static Dictionary<string, string> dicLangNameCode = new Dictionary<string, string> { 
            { LANGAGE_DISPLAY_NAME_IND, "id" },
            { LANGAGE_DISPLAY_NAME_CES, "cs" },
            { LANGAGE_DISPLAY_NAME_DAN, "da" },
            { LANGAGE_DISPLAY_NAME_DEU, "de" },
            { LANGAGE_DISPLAY_NAME_EST, "et" },
            { LANGAGE_DISPLAY_NAME_ENG, "en" },
            { LANGAGE_DISPLAY_NAME_SPA, "es" },
            { LANGAGE_DISPLAY_NAME_FRA, "fr" },
            { LANGAGE_DISPLAY_NAME_HRV, "hr" },
            { LANGAGE_DISPLAY_NAME_ITA, "it" },
            { LANGAGE_DISPLAY_NAME_LAV, "lv" },
            { LANGAGE_DISPLAY_NAME_LIT, "lt" },
            { LANGAGE_DISPLAY_NAME_HUN, "hu" },
            { LANGAGE_DISPLAY_NAME_NLD, "nl" },
            { LANGAGE_DISPLAY_NAME_NOR, "no" },
            { LANGAGE_DISPLAY_NAME_POL, "pl" },
            { LANGAGE_DISPLAY_NAME_POR, "pt" },
            { LANGAGE_DISPLAY_NAME_RON, "ro" },
            { LANGAGE_DISPLAY_NAME_SLK, "sk" },
            { LANGAGE_DISPLAY_NAME_SLV, "sl" },
            { LANGAGE_DISPLAY_NAME_FIN, "fi" },
            { LANGAGE_DISPLAY_NAME_SWE, "sv" },
            { LANGAGE_DISPLAY_NAME_TUR, "tr" },
            { LANGAGE_DISPLAY_NAME_ELL, "el" },
            { LANGAGE_DISPLAY_NAME_RUS, "ru" },
            { LANGAGE_DISPLAY_NAME_UKR, "uk" },
            { LANGAGE_DISPLAY_NAME_THA, "th" },
            { LANGAGE_DISPLAY_NAME_ZHO_CN, "zh-Hans" },
            { LANGAGE_DISPLAY_NAME_ZHO_TW, "zh-Hant" },
            { LANGAGE_DISPLAY_NAME_JPN, "ja" }
        };

        /// <summary>
        /// Culture that ConvertByte puts back on the thread after parsing under "en"; it must be a
        /// name that CultureInfo.CreateSpecificCulture accepts, or that call throws.
        /// </summary>
        public static string CultureName = "en";

        //ツール情報格納
        public static List<string> DataDirs = new List<string> { "MAP", "squashfs", "telenav_resources" };

        /// <summary>
        /// ToolのVersionFileのFileパス
        /// </summary>
        public static readonly string TOOL_VERSION = "TOOLS/FOR_USER_7GOV/VERSION";

        /// <summary>
        /// true : MapUpdate2.0用IF対応の地図データを使用する。
        /// false: MapUpdate2.0用IF未対応の地図データを使用する。
        /// </summary>
        public static bool IsVer2 = false;

        /// <summary>
        /// The numeric values double as array indexes into the TAG_* pairs: 0 selects the long tag
        /// name and 1 the short one.
        /// </summary>
        public enum TagName
        {
            G65 = 0,
            G7 = 1,
        }

        /// <summary>
        /// Tag名
        /// </summary>
        public static readonly string[] TAG_CHECK_SUM = { "CHECK_SUM", "C" };

        /// <summary>
        /// Tag名
        /// </summary>
        public static readonly string[] TAG_FILE_NAME = { "FILE_NAME", "F" };

        /// <summary>
        /// Tag名
        /// </summary>
        public static readonly string[] TAG_CHECK_SUM_VALUE = { "CHECK_SUM_VALUE", "V" };
        /// <summary>
        /// Same two-entry layout as the other tag arrays: long name at index 0, short name at index
        /// 1, chosen through TagIndex.
        /// </summary>
        public static readonly string[] TAG_ALTERNATE_CHECK_SUM_VALUE = { "ALTERNATE_CHECK_SUM_VALUE", "AV" };

        /// <summary>
        /// Tag名
        /// </summary>
        public static readonly string[] TAG_SIZE = { "SIZE", "S" };

        public static readonly string[] TAG_ALTERNATE_SIZE = { "ALTERNATE_SIZE", "AZ" };

        /// <summary>
        /// タグ名取得
        /// </summary>
        public static int TagIndex
        {
            get
            {
                // With IsVer2 true, TAG_FILE_NAME[TagIndex] is "F"; otherwise it is "FILE_NAME".
                // MiXml sets IsVer2 while parsing, so TagIndex reflects the map info only after
                // MiXml has been read.
                return common.IsVer2 ? (int)common.TagName.G7 : (int)common.TagName.G65;
            }
        }

        /// <summary>
        /// Tag名
        /// </summary>
        public static readonly string[] TAG_ARCHIVE_CHECK_SUM = { "ARCHIVE_CHECK_SUM", "A" };

        //地図更新情報
        public static bool ShouldUpdateOnlyDiff = false;

        /// <summary>
        /// XMLから作成した、対象ファイル情報
        /// </summary>
        public static UpdateInfo UpdateInfo = UpdateInfo.GetInstance();

        /// <summary>
        /// 差分更新zipファイル情報
        /// Key1:差分ファイル名
        /// Key2:DiffZipインスタンス
        /// </summary>
        public static Dictionary<string, DiffZip> dicDiffZip = null;

        /// <summary>
        /// 差分更新対象ファイル
        /// Key1:差分ファイル名
        /// </summary>
        public static HashSet<string> dicDiffFilename = new HashSet<string> { };

        /// <summary>
        /// GetResponseString always sends SENDER_TYPE2_7GW_WIN, value 21, as senderType2 on
        /// MapManage calls, whatever platform constants are defined here.
        /// </summary>
        public static readonly int SENDER_TYPE2_65G_WIN = 1;
        public static readonly int SENDER_TYPE2_7G_WIN = 11;
        public static readonly int SENDER_TYPE2_7GW_WIN = 21;
        public static readonly int SENDER_TYPE2_65G_MAC = 2;
        public static readonly int SENDER_TYPE2_7G_MAC = 12;
        public static readonly int SENDER_TYPE2_7GW_MAC = 22;

        /// <summary>
        /// Encrypted 48-byte key blobs per area, chosen in getKey by STAGE and the area argument
        /// and decrypted with sum; the keys "eu", "us" and "adr" match the areas sdInsertCK can
        /// assign to AREA.
        /// </summary>
        public static readonly Dictionary<string, byte[]> DicAreabDataDev = new Dictionary<string, byte[]>()
        {
            { "eu", new byte[] { 0xEF, 0x39, 0x7F, 0xFF, 0xC5, 0x05, 0x49, 0x7A, 0xD3, 0xE7, 0x0E, 0x88, 0x13, 0x4F, 0xD0, 0x49, 0x77, 0xDD, 0xAC, 0x3B, 0xDF, 0xC5, 0xDD, 0xBC, 0x58, 0x5D, 0x04, 0x57, 0x04, 0x7F, 0xBD, 0xEB, 0x4A, 0x49, 0x1F, 0x92, 0x5D, 0x2A, 0xA7, 0xE3, 0xE5, 0xD0, 0x1D, 0x1C, 0x1C, 0x36, 0xE8, 0x15 } },
            { "us", new byte[] { 0xEF, 0x39, 0x7F, 0xFF, 0xC5, 0x05, 0x49, 0x7A, 0xBE, 0x9C, 0xD8, 0x0A, 0xA3, 0xB5, 0xE6, 0x39, 0x62, 0xE1, 0x58, 0x55, 0xC5, 0x15, 0x22, 0x35, 0x89, 0x4C, 0x99, 0xAB, 0xB4, 0xA4, 0x07, 0xBD, 0x0C, 0x42, 0xD4, 0x47, 0xB8, 0x0A, 0x63, 0xB1, 0xAA, 0x2D, 0x58, 0xE4, 0x6B, 0x98, 0x16, 0xCF } },
            { "adr", new byte[] { 0xEF, 0x39, 0x7F, 0xFF, 0xC5, 0x05, 0x49, 0x7A, 0xE6, 0xF4, 0x1F, 0xBF, 0x01, 0x91, 0x95, 0x95, 0xA5, 0x3F, 0xA8, 0xC6, 0x16, 0x50, 0x70, 0xAF, 0x73, 0xF3, 0x5F, 0x6E, 0xCD, 0x5D, 0x97, 0xF0, 0x88, 0xBD, 0x39, 0xB2, 0x20, 0x8D, 0x7C, 0x55, 0x04, 0xCC, 0xA7, 0x1F, 0x8D, 0xE2, 0xA4, 0x6E } }
        };

        /// <summary>
        /// Same area keys for the pp stage; getKey looks up the area here when STAGE is "pp".
        /// </summary>
        public static readonly Dictionary<string, byte[]> DicAreabDataPp = new Dictionary<string, byte[]>()
        {
            { "eu", new byte[48] },
            { "us", new byte[48] },
            { "adr", new byte[48] }
        };

        /// <summary>
        /// Prod table; getKey uses it for any STAGE value other than "dev" and "pp".
        /// </summary>
        public static readonly Dictionary<string, byte[]> DicAreabDataProd = new Dictionary<string, byte[]>()
        {
            { "eu", new byte[48] },
            { "us", new byte[48] },
            { "adr", new byte[48] }
        };

        /// <summary>
        /// Blob for the Bravibex branch of getKey, chosen by TMISTAGE alone; the area argument does
        /// not matter in that branch.
        /// </summary>
        public static readonly byte[] bDataBravibexDev = new byte[] { 0x46, 0x58, 0xD2, 0x3C, 0x9B, 0xBB, 0x5A, 0xFC, 0x22, 0x90, 0xE0, 0xAA, 0x65, 0x49, 0xD0, 0x89, 0x66, 0xDB, 0xEF, 0xCD, 0xDF, 0xBF, 0x49, 0x2E, 0xC9, 0x77, 0x90, 0x59, 0x64, 0x0A, 0x3C, 0xB0, 0xE1, 0xB5, 0xEB, 0xFF, 0xB7, 0x3D, 0x8A, 0xF2, 0x6A, 0xFF, 0x9E, 0x9B, 0x11, 0xD2, 0xCF, 0xCF };
        public static readonly byte[] bDataBravibexPp = new byte[48];
        public static readonly byte[] bDataBravibexProd = new byte[48];

        /// <summary>
        /// ﾒｲﾝ地図情報XML
        /// </summary>
        private static string mi = null;

        /// <summary>
        /// ﾒｲﾝ地図情報 XMLドキュメント
        /// </summary>
        private static XmlDocument miXml = null;

        public static string FomratErrorInfo = null;

        /// <summary>
        /// ﾒｲﾝ地図情報 XMLドキュメント
        /// </summary>
        public static string Mi
        {
            get
            {
                // Triggers Api.GetMapInfo only when nothing is cached; the getter then returns
                // whatever mi holds, which can still be null if that call stored no value.
                if (mi == null)
                {
                    //mi取得
                    Api.GetMapInfo();
                }
                return mi;
            }
            set
            {
                mi = value;
            }
        }

        /// <summary>
        /// ﾒｲﾝ地図情報 XMLドキュメント
        /// </summary>
        public static XmlDocument MiXml
        {
            get
            {
                // Parsed once and cached; getMapInfo sets miXml to null so the next read parses Mi
                // again. A root child VER whose text is exactly "2.0" switches IsVer2 on, and
                // nothing in this class switches it off again.
                if (miXml == null)
                {
                    miXml = new XmlDocument();
                    miXml.LoadXml(common.Mi);
                    var ver = miXml.DocumentElement.SelectSingleNode("VER");
                    if (ver != null && ver.InnerText == "2.0")
                    {
                        common.IsVer2 = true;
                    }
                }
                return miXml;
            }
            // Assignments through this property are discarded; the cache changes only through the
            // miXml field itself.
            private set { }
        }

        /// <summary>
        /// CIDのハッシュ値
        /// </summary>
        public static string CidHash
        {
            get
            {
                // Lowercase 32-hex-digit MD5 of st followed by Cid; string concatenation treats a
                // null Cid as empty, so before a card is accepted the hash covers st alone.
                return MD5(st + Cid);
            }
        }

        /// <summary>
        /// 104857600 = 100 × 2^20 bytes.
        /// </summary>
        public const int MAP_COMPRESS_SIZE = 104857600; //圧縮地図データファイルサイズ(Byte)[100MB]
        /// <summary>
        /// 7516192768 = 7 × 2^30 bytes and 37580963840 = 35 × 2^30 bytes; GetRemovableDrives,
        /// GetRemovableDrives2 and GetRemovableDrivesMac keep only disks whose byte size lies in
        /// this closed range.
        /// </summary>
        public const long MAP_DRIVE_SIZE_MIN = 7516192768;      //記憶媒体サイズ下限値(Gbyte)
        public const long MAP_DRIVE_SIZE_MAX = 37580963840;     //記憶媒体サイズ上限値(Gbyte)
        public const int SHOW_UPDATE_YEAR_NUM = 4; //地図情報更新日表示桁数

        public static string GetOsVersion()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("0.");
            sb.Append(OsVersionMajor).Append(".");
            sb.Append(OsVersionMiner).Append(".");
            sb.Append(OsVersionBuild);
            return sb.ToString();
        }

        /// <summary>
        /// Indexed by (int)SDState: PreInsert gives "-", PreWrite and Writing give the two resource
        /// texts, and the result fills %2 in the E001 and E999 messages. A new eSdState member
        /// needs a matching entry here, or the index runs past the array.
        /// </summary>
        public static string[] strSDState = { "-", Resources.MsgE999SDStatus1, Resources.MsgE999SDStatus2 };

        //SD状態
        public enum eSdState
        {
            /// <summary>
            /// Member order matters, because the values index strSDState; sdInsertCK moves the
            /// state between PreInsert and PreWrite.
            /// </summary>
            PreInsert,
            PreWrite,
            Writing
        }

        //SD状態
        public static eSdState SDState = eSdState.PreInsert;
        /// <summary>
        /// Set by sdInsertCK to the 32 uppercase hex digits of CidBytes once exactly one map card
        /// is found; error reports throughout this class send it along.
        /// </summary>
        public static string Cid = null;
        /// <summary>
        /// Raw 16 CID bytes of the accepted card; sdInsertCK allocates a fresh zeroed array at the
        /// start of every scan.
        /// </summary>
        public static byte[] CidBytes;
        /// <summary>
        /// Card chosen by sdInsertCK; replaced with an SdCardDrives that has an empty firstDriver
        /// and no volumes when zero or several cards are found.
        /// </summary>
        public static SdCardDrives SdDrive = null;
        public static uint SdDriveDiskNum = uint.MaxValue;      //m3nT対応 2025.04.01
        /// <summary>
        /// Prefix hashed together with Cid in CidHash.
        /// </summary>
        public static string st = "CID_SALT_PLACEHOLDER";

        public static bool IsCorruptedCurrentMap = false;

        /// <summary>
        /// Snapshots written by StoreProcCID; IsSDwritable, IsReadyTheSDdrive, IsTheSDdrive and
        /// chkSame read these, so a later sdInsertCK that finds another card does not change the
        /// card they check.
        /// </summary>
        public static string Cid_process;
        public static SdCardDrives SdDrive_process;

        public static void StoreProcCID()
        {
            // Copies references only, so the snapshot and SdDrive share one SdCardDrives object
            // until sdInsertCK assigns a different one.
            Cid_process = Cid;
            SdDrive_process = SdDrive;
        }
        /// <summary>
        /// Read by GetOsVersion to build the reported OS version string.
        /// </summary>
        public static int OsVersionMajor = 0;
        public static int OsVersionMiner = 0;
        public static int OsVersionBuild = 0;
        /// <summary>
        /// Five-character area code cut from the CID text (characters 3 to 7), e.g. "7GEN ";
        /// GetResponseString sends it trimmed as the area parameter, and sdInsertCK clears it when
        /// no single card is found.
        /// </summary>
        public static string Pid = "";                                                      //PlaceId
        /// <summary>
        /// ドライブ名とCIDの紐づけ情報
        /// Key:ドライブ名 Value:CID
        /// </summary>
        public static Dictionary<string, string> DriveCid = new Dictionary<string, string>();
        /// <summary>
        /// ドライブの検索・列挙が完了したときの、地図一覧
        /// Key:ドライブ名 Value:地図一覧
        /// </summary>
        public static Dictionary<string, List<byte[]>> DriveLcf = new Dictionary<string, List<byte[]>>();
        /// <summary>
        /// ドライブの検索・列挙が完了したときの、VLF一覧
        /// Key:ドライブ名 Value:地図一覧
        /// </summary>
        public static Dictionary<string, List<byte[]>> DriveVlf = new Dictionary<string, List<byte[]>>();
        /// <summary>
        /// ドライブの検索・列挙が完了したときの、地図バージョン
        /// Key:ドライブ名 Value:地図バージョン
        /// </summary>
        public static Dictionary<string, string> DriveMapVersion = new Dictionary<string, string>();
        /// <summary>
        /// ドライブの検索・列挙が完了したときの、差分OZKファイルのハッシュ値
        /// Key:ドライブ名 Value:地図バージョン
        /// </summary>
        public static Dictionary<string, byte[]> DriveOzk = new Dictionary<string, byte[]>();

        // TMI送信データ
        public static readonly int SENDER_TYPE = 0;
        public static string Token = "";                //トークン
        /// <summary>
        /// Copy-guard bytes that writeCpyGrd7G writes unchanged to MAP/m7g.vlf on the card.
        /// </summary>
        public static byte[] Vlf;
        public static string VlfCheckSum = "";
        /// <summary>
        /// PAR bytes that writePar writes only when their MD5 equals ParCheckSum in lowercase.
        /// </summary>
        public static byte[] Par;
        public static string ParCheckSum = "";

        //ERREVEL
        public enum ErrorLevel { Level1 = 1, Level2 = 2, Level3 = 3 };
        /// <summary>
        /// Threshold for the log file: writeLog writes a line only when its level is not above this
        /// one, so with Level1 the Level2 and Level3 lines reach only the in-memory queue.
        /// </summary>
        private const ErrorLevel ERROR_LEVEL = ErrorLevel.Level1;

        //ログキュー
        public static Queue<string> logfile = new Queue<string>();
        /// <summary>
        /// Cap of the logfile queue; at 7000 entries writeLog drops the oldest line before adding
        /// the new one, so the queue never grows past 7000.
        /// </summary>
        private const int queueMaxLine = 7000;

        static common()
        {
            //ログファイルのフォルダ存在チェック
            string dirName = System.IO.Path.GetDirectoryName(FILE_PATH_LOG);
            // Field initializers run before this body, so FILE_PATH_LOG and logfile already exist;
            // the Level3 log call here only reaches the queue, not the file.
            if (!System.IO.Directory.Exists(dirName))
            {
                System.IO.Directory.CreateDirectory(dirName);
                common.writeLog(ErrorLevel.Level3, "ログフォルダ作成:" + dirName);
            }
        }

        /// <summary>
        /// Result of getProgState; NoData also covers an unknown state text and a failed read.
        /// </summary>
        public enum _progState
        {
            NoData
          , Backup
          , Download
          , Update
        };

        /// <summary>
        /// MD5ハッシュ値を求める
        /// </summary>
        /// <param name="src">変換対象文字列</param>
        /// <returns></returns>
        public static string MD5(string src)
        {
            // ASCII encoding turns every non-ASCII character into '?', so such characters hash
            // exactly like '?'.
            byte[] srcByte = Encoding.ASCII.GetBytes(src);
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] dstByte = md5.ComputeHash(srcByte);
            md5.Clear();

            // BitConverter gives "AB-CD-..."; lowering the case and removing the dashes leaves 32
            // lowercase hex digits.
            return BitConverter.ToString(dstByte).ToLowerInvariant().Replace("-", "");
        }

        /// <summary>
        /// サーバとの疎通をする
        /// </summary>
        /// <param name="pUrl">URL</param>
        /// <param name="pParam">パラメータ</param>
        /// <param name="isApiKey">ApiKeyを使用するならtrue</param>
        /// <returns></returns>
        public static string GetResponseString(string pUrl, List<KeyValuePair<string, string>> pParam, bool isApiKey, bool isBravibex)
        {
            // Only MapManage URLs get the sender fields; they are appended to the caller's own
            // list, so passing the same list to two calls sends these pairs twice on the second
            // call.
            if (pUrl.Contains("/MapManage"))
            {
                pParam.Add(new KeyValuePair<string, string>("senderType", "0"));
                int senderType2 = SENDER_TYPE2_7GW_WIN;
                pParam.Add(new KeyValuePair<string, string>("senderType2", senderType2.ToString()));

                if (!string.IsNullOrEmpty(Pid))
                {
                    pParam.Add(new KeyValuePair<string, string>("area", Pid.Trim()));
                }
            }

            //共通処理呼び出し
            HttpConnect httpConnect = new HttpConnect();

            //TMIのリトライはSDK側によるリトライを出来るだけ減らすため
            if (isBravibex && !pUrl.Contains("StartDataUpdate"))
            {
                // Bravibex calls other than StartDataUpdate pause one second before the first
                // request only; the retries below have their own waits.
                writeLog(ErrorLevel.Level3, "API発行前１秒待ち");               
                System.Threading.Thread.Sleep(1000);
            }

            // HttpConnect.Get returning null counts as a failed connection and starts the retry
            // rounds; any non-null response, whatever its status, skips them.
            HttpWebResponse webResponse = httpConnect.Get(pUrl, pParam, isApiKey, isBravibex);

            if (webResponse == null)
            {
                #region リトライ

                // Each outer round makes up to RetryCount attempts, each after RetryInterval
                // seconds checked in 500 ms steps, and a dialog follows every failed round except
                // the last. E.g. RetryCount 3 and RetryInterval 5 give rounds i = 0 to 3, up to 12
                // retries, with dialogs after rounds 0, 1 and 2; RetryCount 0 makes no retry and
                // ends with E999.
                for (int i = 0; (webResponse == null) && i <= Settings.Default.RetryCount; i++)
                {
                    for (int j = 0; (webResponse == null) && j < Settings.Default.RetryCount; j++)
                    {
                        DateTime st = DateTime.Now;
                        TimeSpan ts = DateTime.Now - st;
                        while (ts.TotalSeconds < Settings.Default.RetryInterval)
                        {
                            // Moving i to RetryCount makes this the last round, so no dialog
                            // follows; break leaves only the wait, so the remaining attempts of
                            // the round still run, each without waiting.
                            if (common.flagAppExit)
                            {
                                i = Settings.Default.RetryCount;
                                break;
                            }
                            System.Threading.Thread.Sleep(500);
                            ts = DateTime.Now - st;
                        }

                        webResponse = httpConnect.Get(pUrl, pParam, isApiKey, isBravibex);
                    }
                    if (webResponse != null)
                    {
                        //リトライで成功した場合はループ終了
                        break;
                    }
                    //リトライで失敗した場合のみチェックボックスをのぞく
                    if (i < Settings.Default.RetryCount)
                    {
                        //通信終了
                        dlg2ButtonsController dl = new dlg2ButtonsController(messages.getMsg("E001"), Resources.BtnTxtConnect, Resources.BtnTxtClose, "016");
                        dl.MsgAlign = AppKit.NSTextAlignment.Left;
                        // The close button (NO) ends the call with E999 at once; the connect
                        // button starts the next round of attempts.
                        if (AppKit.NSApplication.SharedApplication.RunModalForWindow(dl.Window) == dlg2ButtonsController.NO)
                        {
                            Trace = Environment.StackTrace;
                            errMsg = messages.getMsg("E999");
                            return "E999";
                        }
                    }
                }
                #endregion

                #region リトライしても失敗した場合
                // Reached when every round failed or the exit flag shortened them; the caller
                // receives E999 with errMsg and Trace filled.
                if (webResponse == null)
                {
                    writeLog(ErrorLevel.Level3, "サーバ接続回数分失敗");
                    errMsg = messages.getMsg("E999");
                    Trace = Environment.StackTrace;
                    return "E999";
                }
                #endregion
            }

            writeLog(ErrorLevel.Level3, "レスポンスCD:" + webResponse.StatusCode.ToString());
            // Any status other than 200 closes the response and returns a code instead of a body:
            // Bravibex calls always get E999, and other calls get E023 for 404 or 502 and E999 for
            // the rest. Callers tell codes from bodies only by the returned string.
            if (webResponse.StatusCode != HttpStatusCode.OK)
            {
                writeLog(ErrorLevel.Level3, "HttpStatusCode.OK以外");
                webResponse.Close();
                errMsg = messages.getMsg("E999");
                Trace = Environment.StackTrace;
                if (isBravibex)
                {
                    return "E999";
                }
                if (webResponse.StatusCode == HttpStatusCode.NotFound || webResponse.StatusCode == HttpStatusCode.BadGateway)
                {
                    return "E023";   //APIリクエストでHttpサーバエラー
                }
                return "E999";
            }

            //レスポンスデータ取得

            string retJson = httpConnect.GetResponseString(webResponse);

            // The body is read completely into retJson before the response is closed, which
            // releases the connection.
            webResponse.Close();

            return retJson;
        }

        /// <summary>
        /// サーバとの疎通をする
        /// </summary>
        /// <param name="pUrl">URL</param>
        /// <param name="pParam">パラメータ</param>
        /// <param name="isApiKey">ApiKeyを使用するならtrue</param>
        /// <returns></returns>
        public static string PostRequest(string pUrl, string json, List<KeyValuePair<string, string>> pParam, bool isApiKey, bool isBravibex)
        {
            //共通処理呼び出し
            HttpConnect httpConnect = new HttpConnect();

            // Unlike GetResponseString, every POST waits one second first, Bravibex or not, and no
            // sender fields are added to the parameters.
            writeLog(ErrorLevel.Level3, "API発行前１秒待ち");
            System.Threading.Thread.Sleep(1000);

            HttpWebResponse webResponse = null;
            string retJson = null;

            try
            {
                // The surrounding try/finally closes the response on every path, including the
                // early returns from the retry dialog and the status check.
                webResponse = httpConnect.PostJson(pUrl, json, pParam, isApiKey, isBravibex);

                if (webResponse == null)
                {
                    #region リトライ

                    // Same retry rounds, exit-flag handling and reconnect dialog as in
                    // GetResponseString, with PostJson sending the same JSON each time.
                    for (int i = 0; (webResponse == null) && i <= Settings.Default.RetryCount; i++)
                    {
                        for (int j = 0; (webResponse == null) && j < Settings.Default.RetryCount; j++)
                        {
                            DateTime st = DateTime.Now;
                            TimeSpan ts = DateTime.Now - st;
                            while (ts.TotalSeconds < Settings.Default.RetryInterval)
                            {
                                if (common.flagAppExit)
                                {
                                    i = Settings.Default.RetryCount;
                                    break;
                                }
                                System.Threading.Thread.Sleep(500);
                                ts = DateTime.Now - st;
                            }

                            webResponse = httpConnect.PostJson(pUrl, json, pParam, isApiKey, isBravibex);
                        }
                        if (webResponse != null)
                        {
                            //リトライで成功した場合はループ終了
                            break;
                        }
                        //リトライで失敗した場合のみチェックボックスをのぞく
                        if (i < Settings.Default.RetryCount)
                        {
                            //通信終了
                            dlg2ButtonsController dl = new dlg2ButtonsController(messages.getMsg("E001"), Resources.BtnTxtConnect, Resources.BtnTxtClose, "016");
                            dl.MsgAlign = AppKit.NSTextAlignment.Left;
                            if (AppKit.NSApplication.SharedApplication.RunModalForWindow(dl.Window) == dlg2ButtonsController.NO)
                            {
                                Trace = Environment.StackTrace;
                                errMsg = messages.getMsg("E999");
                                return "E999";
                            }
                        }
                    }
                    #endregion

                    #region リトライしても失敗した場合
                    if (webResponse == null)
                    {
                        writeLog(ErrorLevel.Level3, "サーバ接続回数分失敗");
                        errMsg = messages.getMsg("E999");
                        Trace = Environment.StackTrace;
                        return "E999";
                    }
                    #endregion
                }

                writeLog(ErrorLevel.Level3, "レスポンスCD:" + webResponse.StatusCode.ToString());
                // Any non-200 status gives E999 for Bravibex calls and E023 for all others; there
                // is no separate handling of 404 and 502 here.
                if (webResponse.StatusCode != HttpStatusCode.OK)
                {
                    errMsg = messages.getMsg("E999");
                    Trace = Environment.StackTrace;
                    if (isBravibex)
                    {
                        return "E999";
                    }
                    return "E023";   //外部Tool連携APIリクエストエラー
                }
                retJson = httpConnect.GetResponseString(webResponse);
            }
            finally
            {
                if (webResponse != null)
                {
                    webResponse.Close();
                }
            }

            return retJson;
        }

        /// <summary>
        /// ログ取得
        /// </summary>
        /// <param name="pLogLevel"></param>
        /// <param name="pMsg"></param>
        public static void writeLog(ErrorLevel pLogLevel, String pMsg)
        {
            // The timestamp uses the invariant format info, so its digits and separators do not
            // follow the thread culture that ConvertByte switches.
            String errmsg = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff", DateTimeFormatInfo.InvariantInfo) + ":\t" 
                + pMsg;
            // 一定の行数になったら、先頭から削っていく。
            if (logfile.Count >= queueMaxLine)
            {
                logfile.Dequeue();
            }
            // Every line enters the queue, whatever its level, before the level filter below
            // decides about the file.
            logfile.Enqueue(errmsg);

            // ErrorLevel compares by its numeric value 1 to 3, so with ERROR_LEVEL at Level1 any
            // Level2 or Level3 line returns here.
            if (pLogLevel > ERROR_LEVEL)
            {
                return;
            }

            // The file is opened in append mode for each line and shared for read and write, so
            // other handles on the log do not block this write.
            using (FileStream stream = new FileStream(FILE_PATH_LOG, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 0x1000, true))
            using (StreamWriter writer = new StreamWriter(stream, Encoding.UTF8))
            {
                writer.WriteLine(errmsg);
                writer.Close();
            }
        }

        /// <summary>
        /// サーバ側エラー処理
        /// </summary>
        /// <param name="pErrCD"></param>
        public static void serverErrorProc(string pErrCD, string pPgCD, bool isShowMaintenance = false)
        {
            AppKit.NSWindowController frm = null;
            // E001-002 opens the maintenance window only when isShowMaintenance is true; without
            // the flag the code reaches the generic E999 dialog at the end. The single & evaluates
            // both sides but gives the same result as &&.
            if (pErrCD == "E001-002" & isShowMaintenance)
            {
                writeLog(ErrorLevel.Level3, "サーバメンテナンス中");
                // frm018を表示するように変更
                frm = new frm018MaintenanceController();
            }
            else if (pErrCD == "E001")
            {
                //サーバ側エラー
                frm = new dlg1ButtonsController(messages.getMsg(pErrCD).Replace("%1", pPgCD).Replace("%2", strSDState[(int)SDState]), Resources.BtnTxtClose, "017");
            }
            else if (pErrCD == "E021" || pErrCD == "E022")
            {
                //地図ファイル　チェックSUM不正
                frm = new dlg1ButtonsController(messages.getMsg(pErrCD), Resources.BtnTxtClose, "017");
            }
            else if (pErrCD == "E018" || pErrCD == "E019" || pErrCD == "E024")
            {
                //更新サーバーからのエラー
                frm = new dlg1ButtonsController(messages.getMsg(pErrCD).Replace("%1", ApiResultCode), Resources.BtnTxtClose, "017");
            }
            else if (pErrCD == "E023")
            {
                //API疎通時のエラー表示
                frm = new dlg1ButtonsController(messages.getMsg(pErrCD).Replace("%1", ConnectivityApiInfo), Resources.BtnTxtClose, "017");
            }
            else
            {
                // Unknown codes show E999 with %1 set to pPgCD and %2 to the SD state text, e.g.
                // pPgCD "007" while SDState is PreInsert fills in "007" and "-".
                String msg_ = messages.getMsg("E999").Replace("%1", pPgCD).Replace("%2", strSDState[(int)SDState]);
                if (Trace == "")
                {
                    Trace = Environment.StackTrace;
                }
                //ツールエラー
                frm = new dlg1ButtonsController(msg_, Resources.BtnTxtClose, "017");
            }

            // Blocks until the modal window ends, then closes and disposes it; every branch above
            // assigns frm, so it is set here.
            AppKit.NSApplication.SharedApplication.RunModalForWindow(frm.Window);
            frm.Close();
            frm.Dispose();
        }

        /// <summary>
        /// SDの書き込み状態取得
        /// </summary>
        /// <returns></returns>
        public static bool IsSDwritable()
        {
            bool retValue = true;

            try
            {
                string path;
                string tempFileName;

                do
                {
                    // Draws random names until one does not exist on the card, so the probe file
                    // never overwrites an existing file.
                    tempFileName = Path.GetRandomFileName(); // ファイル操作に使えない文字は返ってこないって書いてあった
                    path = Path.Combine(SdDrive_process.firstDriver, tempFileName);
                } while (File.Exists(path)); // 同名ファイルが既にあった場合は取り直し

                // Creates an empty file (nothing is written into it) and deletes it again; a
                // failure of either step means not writable. SdDrive_process must be set by
                // StoreProcCID, otherwise the null access lands in the general catch and the
                // result is false.
                new StreamWriter(path, true, Encoding.ASCII).Close(); // 書き込み可なら何かしら書く
                File.Delete(path);
            }
            catch (System.IO.IOException e)
            {
                common.writeLog(ErrorLevel.Level1, e.Message);
                common.writeLog(ErrorLevel.Level1, e.StackTrace);
                retValue = false;
            }
            catch (Exception exp)
            {
                common.writeLog(ErrorLevel.Level1, exp.Message);
                common.writeLog(ErrorLevel.Level1, exp.StackTrace);
                retValue = false;
            }

            return retValue;
        }

        /// <summary>
        /// SDのドライブステータスが準備完了であるかを取得
        /// </summary>
        /// <returns></returns>
        public static bool IsReadyTheSDdrive()
        {
            bool retValue = false;
            try
            {
                // IsTheSDdrive runs first, so Directory.Exists is checked only for a path that is
                // still listed among the mounted removable media.
                retValue = IsTheSDdrive() && Directory.Exists(SdDrive_process.firstDriver);
            }
            catch (System.Exception e)
            {
                common.writeLog(ErrorLevel.Level1, e.Message);
                common.writeLog(ErrorLevel.Level1, e.StackTrace);
                retValue = false;
            }

            return retValue;
        }

        public static int getReadyRemovableDrives()
        {
            int rtValue = 0;

            List<DriveInfo> removables = GetRemovableDrives2();
            // First character of the executable's path, e.g. "C" for a path starting with "C:\";
            // removable drives with that letter are not counted.
            string expDrive = Assembly.GetEntryAssembly().Location.Substring(0, 1).ToUpperInvariant();

            for (int iCntDrv = 0; iCntDrv < removables.Count; iCntDrv++)
            {
                // GetRemovableDrives2 can return drives that are not ready; only those ready now
                // and not on the executable's drive are counted.
                if ((removables[iCntDrv].IsReady)
                    && removables[iCntDrv].Name.Substring(0, 1).ToUpperInvariant() != expDrive)
                {
                    rtValue++;
                }
            }

            return rtValue;
        }

        /// <summary>
        /// LCF取得
        /// </summary>
        /// <param name="path"></param>
        /// <param name="listLcf"></param>
        /// <returns>LCF数</returns>
        private static int getLcf(string path, ref List<byte[]> listLcf)
        {
            // The ref list is always replaced with a new one, so whatever list the caller passed
            // in is discarded.
            listLcf = new List<byte[]>();

            string lcfPath = Path.Combine(path, LCF_FILE_NAME);
            string lcfbPath = Path.Combine(path, LCFB_FILE_NAME);
            string lcfcPath = Path.Combine(path, LCFC_FILE_NAME);

            byte[] lcfBodyByte = null;
            byte[] lcfbBodyByte = null;
            byte[] lcfcBodyByte = null;

            if (File.Exists(lcfPath))
            {
                // Only the first 128 bytes are read with a single Read call; bytes it does not
                // fill stay zero, so a short file yields a zero-padded header.
                lcfBodyByte = new byte[128];
                using (System.IO.FileStream fs_ = new FileStream(lcfPath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    fs_.Read(lcfBodyByte, 0, lcfBodyByte.Length);
                    fs_.Close();
                }
                common.writeLog(common.ErrorLevel.Level3, "LCF["+ BitConverter.ToString(lcfBodyByte)+ "]");
            }
            if (File.Exists(lcfbPath))
            {
                lcfbBodyByte = new byte[128];
                using (System.IO.FileStream fs_ = new FileStream(lcfbPath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    fs_.Read(lcfbBodyByte, 0, lcfbBodyByte.Length);
                    fs_.Close();
                }
                common.writeLog(common.ErrorLevel.Level3, "LCFB[" + BitConverter.ToString(lcfbBodyByte) + "]");
            }
            if (File.Exists(lcfcPath))
            {
                lcfcBodyByte = new byte[128];
                using (System.IO.FileStream fs_ = new FileStream(lcfcPath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    fs_.Read(lcfcBodyByte, 0, lcfcBodyByte.Length);
                    fs_.Close();
                }
                common.writeLog(common.ErrorLevel.Level3, "LCFC[" + BitConverter.ToString(lcfcBodyByte) + "]");
            }
            // Selection: plain and B give [B, plain]; plain alone or plain with C gives [plain]; B
            // and C without plain give [B, C]; B alone gives [B]; C alone gives [C]; none gives an
            // empty list. C is used only when the plain file is missing, and B always comes first.
            if (lcfBodyByte != null
                && lcfbBodyByte != null)
            {
                listLcf.Add(lcfbBodyByte);
                listLcf.Add(lcfBodyByte);
                common.writeLog(common.ErrorLevel.Level3, "LCF ptrn[3]");
            }
            else if (lcfBodyByte != null
                && lcfbBodyByte == null)
            {
                listLcf.Add(lcfBodyByte);
                common.writeLog(common.ErrorLevel.Level3, "LCF ptrn[1]");
            }
            else if (lcfBodyByte == null
                && lcfbBodyByte != null
                && lcfcBodyByte != null)
            {
                listLcf.Add(lcfbBodyByte);
                listLcf.Add(lcfcBodyByte);
                common.writeLog(common.ErrorLevel.Level3, "LCF ptrn[4]");
            }
            else if (lcfBodyByte == null
                && lcfbBodyByte != null
                && lcfcBodyByte == null)
            {
                listLcf.Add(lcfbBodyByte);
                common.writeLog(common.ErrorLevel.Level3, "LCF ptrn[2]");
            }
            else if (lcfBodyByte == null
                && lcfbBodyByte == null
                && lcfcBodyByte != null)
            {
                listLcf.Add(lcfcBodyByte);
                common.writeLog(common.ErrorLevel.Level3, "LCF ptrn[5]");
            }
            else if (lcfBodyByte == null
                && lcfbBodyByte == null
                && lcfcBodyByte == null)
            {
                common.writeLog(common.ErrorLevel.Level3, "LCF ptrn[6]");
            }

            // The count lets sdInsertCK compare the set of files read before and after the CID
            // query.
            return listLcf.Count;
        }

        /// <summary>
        /// VLF取得
        /// </summary>
        /// <param name="path"></param>
        /// <param name="listVlf"></param>
        /// <returns>VLF数</returns>
        private static int getVlf(string path, ref List<byte[]> listVlf)
        {
            // Same three files and selection rules as getLcf, but each header is 96 bytes and a
            // read failure is logged and treated as if that file were absent, instead of
            // propagating.
            listVlf = new List<byte[]>();

            string vlfPath = Path.Combine(path, VLF_FILE_NAME);
            string vlfbPath = Path.Combine(path, VLFB_FILE_NAME);
            string vlfcPath = Path.Combine(path, VLFC_FILE_NAME);

            byte[] vlfBodyByte = null;
            byte[] vlfbBodyByte = null;
            byte[] vlfcBodyByte = null;

            if (File.Exists(vlfPath))
            {
                try
                {
                    vlfBodyByte = new byte[96];
                    using (System.IO.FileStream fs_ = new FileStream(vlfPath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        fs_.Read(vlfBodyByte, 0, vlfBodyByte.Length);
                        fs_.Close();
                    }
                    common.writeLog(common.ErrorLevel.Level3, "VLF[" + BitConverter.ToString(vlfBodyByte) + "]");
                }
                catch (Exception)
                {
                    common.writeLog(common.ErrorLevel.Level3, "catch Exeption:VLF is null");
                    vlfBodyByte = null;
                }
            }
            if (File.Exists(vlfbPath))
            {
                try
                {
                    vlfbBodyByte = new byte[96];
                    using (System.IO.FileStream fs_ = new FileStream(vlfbPath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        fs_.Read(vlfbBodyByte, 0, vlfbBodyByte.Length);
                        fs_.Close();
                    }
                    common.writeLog(common.ErrorLevel.Level3, "VLFB[" + BitConverter.ToString(vlfbBodyByte) + "]");
                }
                catch (Exception)
                {
                    common.writeLog(common.ErrorLevel.Level3, "catch Exeption:VLFB is null");
                    vlfbBodyByte = null;
                }
            }
            if (File.Exists(vlfcPath))
            {
                try
                {
                    vlfcBodyByte = new byte[96];
                    using (System.IO.FileStream fs_ = new FileStream(vlfcPath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        fs_.Read(vlfcBodyByte, 0, vlfcBodyByte.Length);
                        fs_.Close();
                    }
                    common.writeLog(common.ErrorLevel.Level3, "VLFC[" + BitConverter.ToString(vlfcBodyByte) + "]");
                }
                catch (Exception)
                {
                    common.writeLog(common.ErrorLevel.Level3, "catch Exeption:VLFC is null");
                    vlfcBodyByte = null;
                }
            }
            // A file that failed to read counts as missing here, e.g. an unreadable plain file
            // with B and C present gives [B, C].
            if (vlfBodyByte != null
                && vlfbBodyByte != null)
            {
                listVlf.Add(vlfbBodyByte);
                listVlf.Add(vlfBodyByte);
                common.writeLog(common.ErrorLevel.Level3, "VLF ptrn[3]");
            }
            else if (vlfBodyByte != null
                && vlfbBodyByte == null)
            {
                listVlf.Add(vlfBodyByte);
                common.writeLog(common.ErrorLevel.Level3, "VLF ptrn[1]");
            }
            else if (vlfBodyByte == null
                && vlfbBodyByte != null
                && vlfcBodyByte != null)
            {
                listVlf.Add(vlfbBodyByte);
                listVlf.Add(vlfcBodyByte);
                common.writeLog(common.ErrorLevel.Level3, "VLF ptrn[4]");
            }
            else if (vlfBodyByte == null
                && vlfbBodyByte != null
                && vlfcBodyByte == null)
            {
                listVlf.Add(vlfbBodyByte);
                common.writeLog(common.ErrorLevel.Level3, "VLF ptrn[2]");
            }
            else if (vlfBodyByte == null
                && vlfbBodyByte == null
                && vlfcBodyByte != null)
            {
                listVlf.Add(vlfcBodyByte);
                common.writeLog(common.ErrorLevel.Level3, "VLF ptrn[5]");
            }
            else if (vlfBodyByte == null
                && vlfbBodyByte == null
                && vlfcBodyByte == null)
            {
                common.writeLog(common.ErrorLevel.Level3, "VLF ptrn[6]");
            }

            return listVlf.Count;
        }

        /// <summary>
        /// SD挿入チェック
        /// </summary>
        /// <returns></returns>
        public static string sdInsertCK()
        {
            // Scans for exactly one map SD card: "0" on success, E002 for none, E003 for several,
            // E014 for a card with more than one volume, E021 for a changed map version, E022 for
            // changed LCF files and E999 for any exception.
            common.writeLog(common.ErrorLevel.Level3, "SDチェック");
            List<SdCardDrives> removables;
            byte[] cidByte;
            try
            {
                // Disks come grouped by whole disk from diskutil and already limited to the
                // allowed size range.
                removables = GetRemovableDrivesMac();
                // Fresh buffers on each scan: CidBytes ends up holding the accepted card's CID,
                // while cidByte is reused for every disk queried.
                CidBytes = new byte[16];
                cidByte = new byte[16];
                List<SdCardDrives> removeDrives = new List<SdCardDrives>();

                // The per-drive dictionaries describe only the current scan, so they are emptied
                // before any drive is read.
                DriveCid.Clear();
                DriveLcf.Clear();
                DriveMapVersion.Clear();
                DriveOzk.Clear();
                DriveVlf.Clear();

                for (int iCntDrv = 0; iCntDrv < removables.Count; iCntDrv++)
                {
                    //mapUpdateV3からmapUpdateGlobalAdv版になる際にCPUパワーが弱いため
                    //影響と思われる事象への対応
                    //CID取得のsleep時間を増やす
                    System.Threading.Thread.Sleep(1000);
                    ///地図取得
                    string mapVersion = null;
                    // Map version file on the disk's first volume, i.e. that volume's path plus
                    // MAP/map/baseversion.properties.
                    string fileMapVersion = Path.Combine(removables[iCntDrv].firstDriver, NOW_FILE_NAME);

                    common.writeLog(common.ErrorLevel.Level3, "事前取得");
                    List<byte[]> listLcf = null;
                    // LCF and VLF headers and the map version are read before the CID query so
                    // that they can be read again afterwards and compared.
                    int pre_lcf_count = getLcf(removables[iCntDrv].firstDriver, ref listLcf);
                    List<byte[]> listVlf = null;
                    // Only drives with at least one file get an entry, so DriveLcf and DriveVlf
                    // have no key for cards without those files.
                    if (getVlf(removables[iCntDrv].firstDriver, ref listVlf) > 0)
                    {
                        DriveVlf.Add(removables[iCntDrv].firstDriver, listVlf);
                    }
                    if (pre_lcf_count > 0)
                    {
                        DriveLcf.Add(removables[iCntDrv].firstDriver, listLcf);
                    }
                    common.writeLog(common.ErrorLevel.Level3, "地図バージョン事前取得");
                    // Only an existing baseversion.properties creates a DriveMapVersion entry;
                    // GetMapVersion may still store an empty string for it.
                    if (File.Exists(fileMapVersion))
                    {
                        mapVersion = common.GetMapVersion(fileMapVersion);
                        DriveMapVersion.Add(removables[iCntDrv].firstDriver, mapVersion);
                    }

                    //AppInfoインスタンス取得
                    AppInfo info = AppInfo.GetInstance();
                    // deviceName is the whole-disk name from diskutil, e.g. "disk4", so
                    // Substring(4) yields "4", the number passed to Api.GetCid. A name without a
                    // number after "disk" makes int.Parse throw and the whole scan returns E999; a
                    // false result drops the drive.
                    if (Api.GetCid(int.Parse(removables[iCntDrv].deviceName.Substring(4)), ref cidByte))
                    {
                        // The 16 bytes are read as ASCII text for DriveCid and the area checks,
                        // unlike Cid, which holds their hex form.
                        byte[] cidCopy = new byte[16];

                        for (int i = 0; i < cidCopy.Length; i++)
                        {
                            cidCopy[i] = cidByte[i];
                        }
                        string cidHex = System.Text.Encoding.ASCII.GetString(cidCopy);
                        DriveCid.Add(removables[iCntDrv].firstDriver, cidHex);

                        //地図SDか判定
                        string areaCode = cidHex.Substring(3, 5);
                        // Characters 3 to 7 of the CID text form the area code: the first two are
                        // the type and the remaining three the space-padded area, e.g. "7GEN "
                        // gives type "7G" and area "EN ", which maps to AREA "eu".
                        string type = areaCode.Substring(0, 2);
                        string area = areaCode.Substring(2, areaCode.Length - 2);
                        
                        // Only these exact padded combinations count as map cards, e.g. type "m3"
                        // with area "e  " is accepted and maps to "eu", while "7G" with "e  " is
                        // dropped.
                        if (((type == "7G") && (area == "N  " || area == "EN " || area == "O  " || area == "C  " || area == "A  " || area == "NK "))
                            || ((type == "m3") && (area == "e  " || area == "n  " || area == "a  ")))
                        {
                            // Trimming removes the padding before the switch, so "N  " and "n  "
                            // both map to "us".
                            switch (area.Trim())
                            {
                                case "N":
                                case "n":
                                case "NK":
                                    AREA = "us";
                                    break;
                                case "EN":
                                case "e":
                                case "O":
                                case "C":
                                    AREA = "eu";
                                    break;
                                case "A":
                                case "a":
                                    AREA = "adr";
                                    break;
                                default:
                                    break;
                            }
                            // Rebuilds the car endpoint URLs for the detected area with the
                            // current STAGE, so each accepted card from another area switches them
                            // again.
                            common.UpdateUrl(STAGE, AREA);
                            common.writeLog(common.ErrorLevel.Level3, "地図SD　ドライブ: " + removables[iCntDrv].firstDriver + " Area: " + area);

                            ///地図取得
                            common.writeLog(common.ErrorLevel.Level3, "再取得");
                            List<byte[]> post_listLcf = null;
                            // Second read of the LCF files after the CID query; a different count,
                            // or any header that differs, means the card content changed, and the
                            // scan reports it and returns E022.
                            int post_lcf_count = getLcf(removables[iCntDrv].firstDriver, ref post_listLcf);
                            if (post_lcf_count == pre_lcf_count)
                            {
                                if (pre_lcf_count == 0)
                                {
                                    common.writeLog(common.ErrorLevel.Level3, "lcfファイルが0件");
                                }
                                else
                                {
                                    // Headers are compared in list order; the report names the
                                    // position as the index plus one.
                                    var pre_lcf = DriveLcf[removables[iCntDrv].firstDriver];
                                    for (int iLcf = 0; iLcf < pre_lcf.Count; iLcf++)
                                    {
                                        string lcf_pre = BitConverter.ToString(pre_lcf[iLcf]);
                                        string lcf_post= BitConverter.ToString(post_listLcf[iLcf]);
                                        if (!lcf_pre.Equals(lcf_post))
                                        {
                                            info.Update();
                                            StringBuilder shu = new StringBuilder();
                                            shu.Append("事前取得とLCFの内容が異なる。");
                                            shu.Append(iLcf + 1).Append("個目");
                                            shu.Append(AppInfo.Newline);
                                            info.SetAddInfo(shu.ToString());
                                            Api.ErrorInfo(common.Cid, info.ToString());
                                            return "E022";
                                        }
                                    }
                                }
                            }
                            else
                            {
                                info.Update();
                                StringBuilder shu = new StringBuilder();
                                shu.Append("事前取得とLCFの取得個数が異なる。");
                                shu.Append("Pre[").Append(pre_lcf_count).Append("]<->");
                                shu.Append("After[").Append(post_lcf_count).Append("]");
                                shu.Append(AppInfo.Newline);
                                info.SetAddInfo(shu.ToString());
                                Api.ErrorInfo(common.Cid, info.ToString());
                                return "E022";
                            }

                            // The version is compared only if the file still exists now. If it was
                            // missing before the CID query but exists now, the DriveMapVersion
                            // lookup throws and the scan ends with E999.
                            if (File.Exists(fileMapVersion))
                            {
                                common.writeLog(common.ErrorLevel.Level3, "地図バージョン再取得");
                                if (File.Exists(fileMapVersion))
                                {
                                    mapVersion = common.GetMapVersion(fileMapVersion);
                                }
                                if (!DriveMapVersion[removables[iCntDrv].firstDriver].Equals(mapVersion))
                                {
                                    return "E021";      //挿入SDにある地図ファイルバージョンが変わった。CHK,地図サイズを再計算
                                }
                            }

                            bool retIsMapSd = true;
                            try
                            {
                                // A map card must expose exactly one mounted volume;
                                // GetRemovableDrivesMac collects every volume of a disk in
                                // driveNames, so a card with two volumes returns E014 at once.
                                retIsMapSd = (removables[iCntDrv].driveNames.Count == 1);
                            }
                            catch (Exception e)
                            {
                                common.writeLog(common.ErrorLevel.Level1, e.Message);
                                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                                // On failure the drive is dropped and the scan continues with the
                                // next disk.
                                removeDrives.Add(removables[iCntDrv]);
                                continue;
                            }

                            if (retIsMapSd == false)
                            {
                                return "E014";	//物理的に地図SDではない
                            }

                            //複数あっても最後の地図SDの情報を保持（複数検知するとエラーで処理終了するので問題ない）
                            Pid = areaCode;
                            // CidBytes takes this card's CID; if several cards pass, the last one
                            // wins, but more than one card ends with E003 below anyway.
                            for (int i = 0; i < CidBytes.Length; i++)
                            {
                                CidBytes[i] = cidByte[i];
                            }
                        }
                        else
                        {
                            removeDrives.Add(removables[iCntDrv]);
                        }
                    }
                    else
                    {
                        // Api.GetCid failed, so the drive cannot be identified and is dropped.
                        removeDrives.Add(removables[iCntDrv]);
                    }
                }

                //地図SDでないドライブを削除
                foreach (SdCardDrives removeDrv in removeDrives)
                {
                    // Removing only after the loop keeps the indexes used inside the loop pointing
                    // at the right drives.
                    removables.Remove(removeDrv);
                }

                //複数ドライブ認識時
                common.writeLog(common.ErrorLevel.Level3, "地図SD数:" + removables.Count);
                // Exactly one remaining card is accepted: its CID bytes become uppercase hex
                // without dashes in Cid, e.g. 0x01 0xAB give "01AB", SDState moves to PreWrite,
                // and SdDrive gets the CID in both forms.
                if (removables.Count == 1)
                {
                    //cid
                    Cid = BitConverter.ToString(CidBytes).Replace("-", "");
                    common.SDState = eSdState.PreWrite;
                    common.writeLog(common.ErrorLevel.Level3, "SD状態変更:書き換え前");
                    common.writeLog(common.ErrorLevel.Level3, "cidByte=" + common.Cid);

                    //sdDrive
                    SdDrive = removables[0];
                    // SdDrive keeps the CID both as hex text and as raw bytes; chkSdDrive and
                    // chkSame compare the hex text later.
                    SdDrive.strCid = Cid;
                    SdDrive.cid = CidBytes;
                    common.writeLog(ErrorLevel.Level3, "sdDrive=" + removables[0].firstDriver);

                    return "0";
                }
                else
                {
                    // Zero or several cards reset the selection, the state and Pid; two or more
                    // return E003 and none returns E002.
                    SdDrive = new SdCardDrives { firstDriver = "", driveNames = new List<string>() };
                    SDState = eSdState.PreInsert;
                    common.writeLog(common.ErrorLevel.Level3, "SD状態変更:挿入前");
                    Pid = "";

                    if (removables.Count > 1)
                    {
                        return "E003";
                    }
                    else
                    {
                        return "E002";
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends the scan with E999 and leaves Cid and SdDrive as they were,
                // although CidBytes may already hold a new array.
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                Trace = e.StackTrace;
                AppInfo info = AppInfo.GetInstance();
                info.Update(e.ToString());
                return "E999";
            }
            finally
            {
                common.writeLog(ErrorLevel.Level3, "SDチェック END");
            }
        }

        /// <summary>
        /// 地図バージョン取得
        /// </summary>
        /// <param name="fileBaseVersionProperties">baseversion.propertiesファイルのフルパス</param>
        /// <returns></returns>
        public static string GetMapVersion(string fileBaseVersionProperties)
        {
            common.writeLog(common.ErrorLevel.Level3, "地図バージョン取得 START");

            string mapVersion = string.Empty;
            string MajorVersion = string.Empty;
            string minorVersion = string.Empty;

            try
            {
                // Reads key=value lines; lines without '=' or with more than one '=' are skipped,
                // and a later duplicate of a key replaces the earlier value.
                string[] lines = System.IO.File.ReadAllLines(fileBaseVersionProperties);
                foreach (string line in lines)
                {
                    string[] splitlines = line.Split('=');
                    if (splitlines.Length == 2)
                    {
                        string key = splitlines[0].Trim();

                        if (key.Equals("majorVersion"))
                        {
                            MajorVersion = splitlines[1].Trim();
                        }
                        else if (key.Equals("minorVersion"))
                        {
                            minorVersion = splitlines[1].Trim();
                        }
                    }
                }

                // If either value is missing or blank the result stays empty, and no error report
                // is sent.
                if (!string.IsNullOrWhiteSpace(MajorVersion) && !string.IsNullOrWhiteSpace(minorVersion))
                {
                    // Result is majorVersion followed by six characters of minorVersion starting
                    // at index 4, e.g. majorVersion 7 and minorVersion 0000654321 give "7654321".
                    // A minorVersion shorter than 10 characters throws, which the catch turns into
                    // an empty result plus an error report.
                    mapVersion = MajorVersion + minorVersion.Substring(4, 6); // 末尾6桁の数字を取得
                }
            }
            catch (Exception e)
            {
                mapVersion = string.Empty;

                AppInfo info = AppInfo.GetInstance();
                info.Update(e.StackTrace);
                Api.ErrorInfo(common.Cid, info.ToString());
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "majorVersion:" + MajorVersion);
                common.writeLog(common.ErrorLevel.Level3, "minorVersion:" + minorVersion);
                common.writeLog(common.ErrorLevel.Level3, "地図バージョン取得:mapVersion[" + mapVersion + "] END");
            }

            return mapVersion;
        }

        /// <summary>
        /// SD挿入チェック
        /// 地図書込COMP画面用
        /// </summary>
        /// <returns></returns>
        public static string sdInsertCK(string pFrmID, bool pIsShowE002)
        {
            // Wraps the scan with dialogs and returns its code unchanged, so callers still branch
            // on "0", E002 and the other codes.
            string retValue = sdInsertCK();
            writeLog(ErrorLevel.Level3, "SDチェック結果:" + retValue);
            // When removable media is mounted but no map card matched, the E002 dialog is shown
            // whatever pIsShowE002 says.
            if (AppKit.NSWorkspace.SharedWorkspace.MountedRemovableMedia.Length > 0 && retValue == "E002")
            {
                //挿入チェック
                errMsg = messages.getMsg(retValue);
                dlg1ButtonsController dl_ = new dlg1ButtonsController(errMsg, "017");
                AppKit.NSApplication.SharedApplication.RunModalForWindow(dl_.Window);
                dl_.Dispose();
            }
            else if (retValue != "0")
            {
                // Otherwise E002 is shown only when pIsShowE002 is true, which in this branch
                // means no removable media is mounted; every other non-zero code is always shown.
                if (retValue != "E002" ||
                    (retValue == "E002" & pIsShowE002))
                {
                    string msg_;
                    if (retValue == "E999")
                    {
                        // E999 fills %1 with the caller's screen id and %2 with the SD state text,
                        // and also sends an error report with the current Cid.
                        msg_ = messages.getMsg(retValue).Replace("%1", pFrmID).Replace("%2", strSDState[(int)SDState]);

                        AppInfo info = AppInfo.GetInstance();
                        info.Update();
                        Api.ErrorInfo(common.Cid, info.ToString());
                    }
                    else
                    {
                        msg_ = messages.getMsg(retValue);
                    }

                    dlg1ButtonsController dl_ = new dlg1ButtonsController(msg_, "017");
                    AppKit.NSApplication.SharedApplication.RunModalForWindow(dl_.Window);
                    dl_.Dispose();
                }
            }
            return retValue;
        }

        /// <summary>
        /// 状態ファイル存在チェック
        /// </summary>
        /// <param name="pProgState"></param>
        /// <param name="pSaveDir"></param>
        /// <returns></returns>
        public static _progState getProgState(ref string pProgState, ref string pSaveDir)
        {
            common.writeLog(common.ErrorLevel.Level3, "中断データ取得");
            pProgState = "";
            try
            {
                // progFile.getState fills the state text and save folder for the current Cid;
                // backup, download and update or verify states map to the enum, and any other text
                // gives NoData.
                progFile.getState(common.Cid, ref pProgState, ref pSaveDir);
                if (pProgState == progFile.STATE_BKUP) //バックアップ
                {
                    return common._progState.Backup;
                }
                if (pProgState == progFile.STATE_DL) //ダウンロード中
                {
                    return common._progState.Download;
                }
                if (pProgState == progFile.STATE_UPDATE || pProgState == progFile.STATE_VERIFY) //更新・検証
                {
                    return common._progState.Update;
                }
                return common._progState.NoData;
            }
            catch (Exception e)
            {
                // On failure the E999 dialog uses screen id "007", an error report is sent, and
                // the state text is cleared, so the result matches the no-data case.
                common.Trace = e.StackTrace;
                writeLog(common.ErrorLevel.Level1, e.Message);
                writeLog(common.ErrorLevel.Level1, e.StackTrace);
                dlg1ButtonsController dl = new dlg1ButtonsController(messages.getMsg("E999").Replace("%1", "007").Replace("%2", strSDState[(int)SDState]), "017");
                AppKit.NSApplication.SharedApplication.RunModalForWindow(dl.Window);
                dl.Close();

                AppInfo info = AppInfo.GetInstance();
                info.Update(e.StackTrace);
                Api.ErrorInfo(common.Cid, info.ToString());
                pProgState = "";
                return common._progState.NoData;
            }
        }
        /// <summary>
        /// コピーガード書込み処理
        /// 7G用
        /// </summary>
        /// <returns></returns>
        public static string writeCpyGrd7G()
        {
            // Returns "0" after writing, E008 when the card path is gone, E007 when the card is
            // present but the write fails, and E999 for anything else, including a missing SdDrive
            // or Vlf.
            string vlfPath;
            byte[] vlfb = null;
            //コピーガードファイル書込み
            common.writeLog(ErrorLevel.Level3, "コピーガードファイル書き込み7G");
            try
            {
                vlfPath = Path.Combine(SdDrive.firstDriver, VLF_FILE_NAME);

                vlfb = Vlf;

                common.writeLog(ErrorLevel.Level3, "コピーガード書き込み:" + vlfPath);
                // FileMode.Create replaces any existing copy-guard file completely with the Vlf
                // bytes.
                using (System.IO.FileStream fs = new FileStream(vlfPath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    fs.Write(vlfb, 0, vlfb.Length);
                    fs.Close();
                }
                return "0";
            }
            catch (System.IO.FileNotFoundException e)
            {
                // The three specific exceptions derive from IOException, so they must be caught
                // before it; each means the path on the card could not be found and returns E008.
                common.writeLog(ErrorLevel.Level1, e.Message);
                common.writeLog(ErrorLevel.Level1, e.StackTrace);
                Trace = e.StackTrace;
                return "E008";
            }
            catch (System.IO.DriveNotFoundException e)
            {
                common.writeLog(ErrorLevel.Level1, e.Message);
                common.writeLog(ErrorLevel.Level1, e.StackTrace);
                Trace = e.StackTrace;
                return "E008";
            }
            catch (System.IO.DirectoryNotFoundException e)
            {
                common.writeLog(ErrorLevel.Level1, e.Message);
                common.writeLog(ErrorLevel.Level1, e.StackTrace);
                Trace = e.StackTrace;
                return "E008";
            }
            catch (System.IO.IOException e)
            {
                common.writeLog(ErrorLevel.Level1, e.Message);
                common.writeLog(ErrorLevel.Level1, e.StackTrace);
                Trace = e.StackTrace;
                // For other IO errors a missing card root means the card was removed (E008), while
                // a root that still exists means the file itself could not be written (E007).
                if (!Directory.Exists(SdDrive.firstDriver))
                {
                    return "E008";		//地図書込不可
                }
                else
                {
                    return "E007";		//コピーガード書き込み不可
                }
            }
            catch (Exception e)
            {
                common.writeLog(ErrorLevel.Level1, e.Message);
                common.writeLog(ErrorLevel.Level1, e.StackTrace);
                Trace = e.StackTrace;
                return "E999";
            }
            finally
            {
                common.writeLog(ErrorLevel.Level3, "コピーガードファイル書き込み END");
            }
        }

        /// <summary>
        /// メイン地図情報ファイルチェック
        /// </summary>
        /// <param name="pDispID">画面ID</param>
        /// <returns>メイン地図情報ファイルが存在する(true)／メイン地図情報ファイルがない(false)</returns>
        public static bool ckMapInfoXml(String pDispID)
        {
            // An existing mapInfo.xml beside the executable counts as present without any server
            // call; only a missing file leads to getMapInfo and its possible error dialog.
            if (File.Exists(common.FILE_PATH_MAP_INFO))
            {
                return true;
            }
            return common.getMapInfo(pDispID);
        }

        /// <summary>
        /// メイン地図情報ファイル取得
        /// </summary>
        /// <param name="pDispID">画面ID</param>
        /// <returns>取得成功(true)／取得失敗(false)</returns>
        public static bool getMapInfo(string pDispID)
        {
            //XMLドキュメントクリア
            common.miXml = null;
            // miXml was cleared just before, so the next MiXml read parses Mi again; any code
            // other than "0" shows the server error dialog with screen id "007" and maintenance
            // display off.
            string pErrCD = Api.GetMapInfo();
            if (pErrCD != "0")
            {
                serverErrorProc(pErrCD, "007", false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 入力したバイト列をDES復号する
        /// </summary> 
        /// <param name="bstr1">処理文字列byte</param>
        /// <param name="bstr2">キー</param>
        /// <returns></returns>
        public static byte[] EncodeByte(byte[] bstr1, byte[] bstr2)
        {
            // Runs DES decryption with key and IV both set to bstr2, using the provider's default
            // CBC mode and PKCS7 padding, so bstr2 must be 8 bytes and bstr1 a whole number of
            // 8-byte blocks with valid padding, or TransformFinalBlock throws.
            ICryptoTransform encode = new DESCryptoServiceProvider() { Key = bstr2, IV = bstr2 }.CreateDecryptor();
            byte[] bOut = encode.TransformFinalBlock(bstr1, 0, bstr1.Length);
            encode.Dispose();

            return bOut;
        }
        /// <summary>
        /// CMUバージョン名取得
        /// </summary>
        /// <param name="pSelectCmuDisp">CMU名</param>
        /// <param name="pCmuVersion">バージョン名</param>
        /// <returns></returns>
        public static string getCmuVersionName(string pSelectCmuDisp, out string pCmuVersion)
        {
            common.writeLog(ErrorLevel.Level3, "CMUバージョン名取得");
            pCmuVersion = "";
            try
            {
                // Reading MiXml may fetch and parse the map info on first use, which can also
                // change IsVer2.
                XmlDocument xDoc = common.MiXml;
                // The range value is placed inside single quotes in the XPath, e.g. "A" gives
                // GEN[@model='7.0OV']/AREA/CMU[@range='A']; a value containing a quote, a missing
                // node or a missing version attribute all throw and return E999 with pCmuVersion
                // left empty.
                string xmlPath = @"GEN[@model='7.0OV']/AREA/CMU[@range='" + pSelectCmuDisp + "']";
                XmlNode xNode = xDoc.DocumentElement.SelectSingleNode(xmlPath);
                pCmuVersion = xNode.Attributes["version"].Value;
                return "0";
            }
            catch (Exception e)
            {
                common.writeLog(ErrorLevel.Level1, e.Message);
                common.writeLog(ErrorLevel.Level1, e.StackTrace);
                Trace = e.StackTrace;
                return "E999";
            }
            finally
            {
                common.writeLog(ErrorLevel.Level3, "CMUバージョン名取得 END");
            }
        }
        /// <summary>
        /// 使用可能なドライブリストを返す
        /// 
        /// 条件　：　リムーバブルドライブ
        ///          Global7規定地図容量区分（7.5G-37Gbytes)　※Global6.5容量区分に合わせている
        ///          実行ファイルが起動された場所
        /// </summary>
        /// <returns></returns>
        public static List<DriveInfo> GetRemovableDrives()
        {
            List<DriveInfo> rtValue = new List<DriveInfo>();

            // Same executable-letter rule as getReadyRemovableDrives: a removable drive with the
            // entry assembly's drive letter is never returned.
            string expDrive = Assembly.GetEntryAssembly().Location.Substring(0, 1).ToUpperInvariant();
            DriveInfo[] rawDrives = DriveInfo.GetDrives();
            for (int iCntDrv = 0; iCntDrv < rawDrives.Length; iCntDrv++)
            {
                if (rawDrives[iCntDrv].DriveType == DriveType.Removable)
                {
                    try
                    {
                        // TotalSize throws IOException for a drive without media, so such drives
                        // are skipped by the catch below; sizes outside MAP_DRIVE_SIZE_MIN to
                        // MAP_DRIVE_SIZE_MAX are skipped as well.
                        if (rawDrives[iCntDrv].TotalSize < MAP_DRIVE_SIZE_MIN)
                        {
                            continue;
                        }
                        if (rawDrives[iCntDrv].TotalSize > MAP_DRIVE_SIZE_MAX)
                        {
                            continue;
                        }
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        common.writeLog(ErrorLevel.Level1, rawDrives[iCntDrv].Name + "ドライブ 情報取得不可");
                        common.writeLog(ErrorLevel.Level1, e.ToString());
                        continue;
                    }
                    catch (DriveNotFoundException e)
                    {
                        common.writeLog(ErrorLevel.Level1, rawDrives[iCntDrv].Name + "ドライブ 情報取得不可");
                        common.writeLog(ErrorLevel.Level1, e.ToString());
                        continue;
                    }
                    catch (IOException e)
                    {
                        common.writeLog(ErrorLevel.Level1, rawDrives[iCntDrv].Name + "ドライブ 情報取得不可");
                        common.writeLog(ErrorLevel.Level1, e.ToString());
                        continue;
                    }

                    if (rawDrives[iCntDrv].Name.Substring(0, 1).ToUpperInvariant() != expDrive)
                    {
                        rtValue.Add(rawDrives[iCntDrv]);
                    }
                }
            }

            return rtValue;
        }

        /// <summary>
        /// 使用可能なドライブリストを返す（圧縮ファイル解凍時で使用）
        /// 
        /// 条件　：　リムーバブルドライブ
        ///          Global7規定地図容量区分（7.5G-37Gbytes)　※Global6.5容量区分に合わせている
        ///          実行ファイルが起動された場所
        /// </summary>
        /// <returns></returns>
        public static List<DriveInfo> GetRemovableDrives2()
        {
            List<DriveInfo> rtValue = new List<DriveInfo>();
            string expDrive = Assembly.GetEntryAssembly().Location.Substring(0, 1).ToUpperInvariant();

            // 物理ドライブサイズのマッピング（ドライブレター -> サイズ）
            Dictionary<string, long> driveLetterToSize = new Dictionary<string, long>();

            // WMIから物理ドライブ情報を取得
            try
            {
                // First pass: WMI maps each drive letter, such as "E:", on a removable physical
                // disk of allowed size to that disk's size, so a drive that is not ready can still
                // be judged by its physical disk.
                runWmiThread(() =>
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive WHERE MediaType='Removable Media'"))
                    {
                        foreach (ManagementObject drive in searcher.Get())
                        {
                            try
                            {
                                // サイズ取得
                                object sizeObj = drive["Size"];
                                // Disks without a Size value are skipped; an exception for one
                                // disk is logged and the loop goes on with the next disk.
                                if (sizeObj == null)
                                {
                                    common.writeLog(ErrorLevel.Level3, string.Format("物理ドライブ {0} のサイズ情報なし", drive["DeviceID"]));
                                    continue;
                                }

                                long driveSize = Convert.ToInt64(sizeObj);

                                // サイズ範囲チェック（下限：7.5GB以上、上限：37GB以下）
                                if (driveSize < MAP_DRIVE_SIZE_MIN || driveSize > MAP_DRIVE_SIZE_MAX)
                                {
                                    common.writeLog(ErrorLevel.Level3, string.Format("物理ドライブ {0} のサイズが範囲外: {1} bytes", drive["DeviceID"], driveSize));
                                    continue;
                                }

                                // ドライブレターを取得
                                string deviceId = drive["DeviceID"].ToString();
                                string query = string.Format("ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{0}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition", deviceId);

                                using (var partitionSearcher = new ManagementObjectSearcher(query))
                                {
                                    foreach (ManagementBaseObject partition in partitionSearcher.Get())
                                    {
                                        string partitionDeviceId = ((ManagementObject)partition)["DeviceID"].ToString();
                                        string logicalQuery = string.Format("ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{0}'}} WHERE AssocClass = Win32_LogicalDiskToPartition", partitionDeviceId);

                                        using (var logicalSearcher = new ManagementObjectSearcher(logicalQuery))
                                        {
                                            foreach (ManagementBaseObject logical in logicalSearcher.Get())
                                            {
                                                string driveLetter = ((ManagementObject)logical)["DeviceID"]?.ToString();
                                                if (!string.IsNullOrEmpty(driveLetter))
                                                {
                                                    // Every letter on the disk gets the disk's full
                                                    // size; a letter seen again simply overwrites its
                                                    // entry.
                                                    driveLetterToSize[driveLetter] = driveSize;
                                                    common.writeLog(ErrorLevel.Level3, string.Format("物理ドライブマッピング: {0} -> {1} bytes", driveLetter, driveSize));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                common.writeLog(ErrorLevel.Level3, "物理ドライブ情報取得エラー: " + ex.Message);
                                common.writeLog(ErrorLevel.Level3, ex.StackTrace);
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // If the WMI pass fails, the map stays partly filled or empty and an error report
                // is sent; the drive loop below still runs with whatever was collected.
                common.writeLog(ErrorLevel.Level3, "WMIクエリエラー: " + ex.Message);
                common.writeLog(ErrorLevel.Level3, ex.StackTrace);
                AppInfo info = AppInfo.GetInstance();
                info.Update();
                Api.ErrorInfo(common.Cid, info.ToString());
            }

            // Second pass over the drives Windows reports as removable, judging each by readiness
            // and size.
            DriveInfo[] rawDrives = DriveInfo.GetDrives();
            for (int iCntDrv = 0; iCntDrv < rawDrives.Length; iCntDrv++)
            {
                if (rawDrives[iCntDrv].DriveType == DriveType.Removable)
                {
                    try
                    {
                        // ドライブが準備完了状態でない場合は物理ドライブから直接取得
                        if (!rawDrives[iCntDrv].IsReady)
                        {
                            common.writeLog(ErrorLevel.Level3, rawDrives[iCntDrv].Name + "ドライブ 未準備状態。フィジカルドライブで取得");

                            // DriveInfo names end in a backslash, e.g. "E:\"; trimming gives "E:",
                            // the form WMI uses as the logical disk DeviceID.
                            string driveLetter = rawDrives[iCntDrv].Name.TrimEnd('\\');
                            if (driveLetterToSize.ContainsKey(driveLetter))
                            {
                                long physicalDriveSize = driveLetterToSize[driveLetter];
                                common.writeLog(ErrorLevel.Level3, string.Format("{0} ドライブ未準備。物理ドライブサイズで判定: {1} bytes", driveLetter, physicalDriveSize));
                            }
                            else
                            {
                                common.writeLog(ErrorLevel.Level3, driveLetter + " ドライブ未準備。物理ドライブサイズ情報なし");
                                continue;
                            }
                        }
                        else
                        {
                            // サイズチェック（下限：7.5GB以上、上限：37GB以下）
                            if (rawDrives[iCntDrv].TotalSize < MAP_DRIVE_SIZE_MIN)
                            {
                                continue;
                            }
                            if (rawDrives[iCntDrv].TotalSize > MAP_DRIVE_SIZE_MAX)
                            {
                                continue;
                            }
                        }
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        common.writeLog(ErrorLevel.Level1, rawDrives[iCntDrv].Name + "ドライブ 情報取得不可");
                        common.writeLog(ErrorLevel.Level1, e.ToString());
                        continue;
                    }
                    catch (DriveNotFoundException e)
                    {
                        common.writeLog(ErrorLevel.Level1, rawDrives[iCntDrv].Name + "ドライブ 情報取得不可");
                        common.writeLog(ErrorLevel.Level1, e.ToString());
                        continue;
                    }
                    catch (IOException e)
                    {
                        common.writeLog(ErrorLevel.Level1, rawDrives[iCntDrv].Name + "ドライブ 情報取得不可");
                        common.writeLog(ErrorLevel.Level1, e.ToString());
                        continue;
                    }

                    // The executable's drive letter is excluded after all size checks, as in
                    // GetRemovableDrives.
                    if (rawDrives[iCntDrv].Name.Substring(0, 1).ToUpperInvariant() != expDrive)
                    {
                        rtValue.Add(rawDrives[iCntDrv]);
                    }
                }
            }

            return rtValue;
        }

        /// <summary>
        /// バイナリ比較
        /// </summary>
        /// <param name="pFilePath1"></param>
        /// <param name="pFilePath2"></param>
        /// <returns></returns>
        public static bool binaryCompare(string pFilePath1, string pFilePath2)
        {
            bool rtValue = false;
            // Starts at -1 so that after the loop it holds the zero-based offset of the last pair
            // read, which is the first differing pair.
            long iCnt = -1;

            StringBuilder messageStr = new StringBuilder();
            try
            {
                using (System.IO.FileStream file1 =
                    new FileStream(pFilePath1, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    using (System.IO.FileStream file2 =
                        new FileStream(pFilePath2, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        // Files of different length are reported without reading any bytes; files
                        // of equal length are compared one byte at a time.
                        if (file1.Length == file2.Length)
                        {
                            int byte1;
                            int byte2;
                            do
                            {
                                // 1バイト読み込む。最後に達した場合は -1 を返す
                                byte1 = file1.ReadByte();
                                byte2 = file2.ReadByte();
                                iCnt++;
                            } while (byte1 == byte2 && byte1 != -1);

                            // 最後まで読み込んだ場合は -1 が返ってくるので、-1 ＝ -1 の場合に true を返ようにする
                            if (byte1 == byte2)
                            {
                                rtValue = true;
                            }
                            else
                            {
                                // エラー情報を取得
                                messageStr.Append("[BinaryCompare Error]").Append(AppInfo.Newline);
                                messageStr.Append("File1:").Append(pFilePath1).Append(AppInfo.Newline);
                                messageStr.Append("File2:").Append(pFilePath2).Append(AppInfo.Newline);
                                messageStr.Append("File1 size:").Append(file1.Length).Append(AppInfo.Newline);
                                messageStr.Append("File2 size:").Append(file2.Length).Append(AppInfo.Newline);
                                // The offset prints as eight hex digits, e.g. a difference in the
                                // third byte leaves iCnt at 2 and prints "0x00000002:" followed by
                                // both byte values.
                                messageStr.Append("0x").Append(string.Format("{0:X8}", iCnt)).Append(":");
                                if (byte1 == -1 || byte2 == -1)
                                {
                                    if (byte1 == -1)
                                    {
                                        messageStr.Append("File1がFile2より短いファイルです").Append(AppInfo.Newline);
                                    }
                                    else
                                    {
                                        messageStr.Append("File1がFile2より長いファイルです").Append(AppInfo.Newline);
                                    }
                                }
                                else
                                {
                                    messageStr.Append(string.Format("{0:X2}", byte1));
                                    messageStr.Append(" ");
                                    messageStr.Append(string.Format("{0:X2}", byte2));
                                    messageStr.Append(AppInfo.Newline);
                                }

                                //AppInfo要素を設定
                                AppInfo inf = AppInfo.GetInstance();
                                // The mismatch details go into AppInfo only; this method sends no
                                // report itself and simply returns false.
                                inf.Update();
                                inf.SetAddInfo(messageStr.ToString());
                            }
                        }
                        else
                        {
                            messageStr.Append("[BinaryCompare Error]").Append(AppInfo.Newline);
                            messageStr.Append("File1:").Append(pFilePath1).Append(AppInfo.Newline);
                            messageStr.Append("File2:").Append(pFilePath2).Append(AppInfo.Newline);
                            messageStr.Append("File1 size:").Append(file1.Length).Append(AppInfo.Newline);
                            messageStr.Append("File2 size:").Append(file2.Length).Append(AppInfo.Newline);
                            if (file1.Length < file2.Length)
                            {
                                messageStr.Append("File1がFile2より短いファイルです").Append(AppInfo.Newline);
                            }
                            else
                            {
                                messageStr.Append("File1がFile2より長いファイルです").Append(AppInfo.Newline);
                            }

                            AppInfo inf = AppInfo.GetInstance();
                            inf.Update();
                            inf.SetAddInfo(messageStr.ToString());
                        }
                        file2.Close();
                    }
                    file1.Close();
                }
                return rtValue;
            }
            catch (Exception e)
            {
                Trace = e.StackTrace;
                common.writeLog(ErrorLevel.Level1, e.Message);
                common.writeLog(ErrorLevel.Level1, e.StackTrace);
                // Open and read failures are logged, kept in Trace and rethrown, so callers see an
                // exception rather than false.
                throw e;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "binaryCompare END");
            }
        }
        /// <summary>
        /// パーティション確認
        /// </summary>
        /// <param name="pid"></param>
        /// <returns></returns>
        public static bool isMapSdPartition(string strDriveLetter, string pid)
        {
            string strDriveDeviceID;
            string strPartitionDeviceID;
            string strLogicalDeviceID;
            string strPNPDeviceID;
            int partitionNum = 1;
            bool result = false;

            // Waits one second before querying, then runs the whole WMI scan on each of three
            // passes.
            System.Threading.Thread.Sleep(1000);

            // There is no early exit on success: each pass rescans and result stays true once set.
            // A failed pass waits one second; a failure on the third pass sends an error report
            // and throws.
            for (int iCnt = 0; iCnt < 3; iCnt++)
            {
                try
                {
                    runWmiThread(() =>
                    {
                        using (ManagementObjectSearcher mSearcher = new ManagementObjectSearcher(@"root\CIMV2",
                            "SELECT * FROM Win32_DiskDrive WHERE MediaType='Removable Media'"))
                        {
                            foreach (ManagementObject mObject in mSearcher.Get())
                            {
                                strDriveDeviceID = mObject.GetPropertyValue("DeviceID").ToString();

                                // The same searcher is pointed at association queries while its
                                // first result set is enumerated: disk to partitions here,
                                // partition to logical disks below.
                                mSearcher.Query.QueryString =
                                           @"ASSOCIATORS OF {Win32_DiskDrive.DeviceID='" +
                                           strDriveDeviceID + @"'} WHERE AssocClass = Win32_DiskDriveToDiskPartition";
                                ManagementObjectCollection partitionCollection = mSearcher.Get();
                                // mapUpdate1.0ではパーティションが0件ならfalseで処理終了していた。
                                // 今は0件でも処理は継続する。
                                if (partitionCollection.Count != 0)
                                {
                                    foreach (ManagementObject partition in partitionCollection)
                                    {
                                        strPartitionDeviceID = partition.GetPropertyValue("DeviceID").ToString();

                                        mSearcher.Query.QueryString =
                                            @"ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" +
                                            strPartitionDeviceID + @"'} WHERE AssocClass = Win32_LogicalDiskToPartition";
                                        ManagementObjectCollection logicalCollection = mSearcher.Get();
                                        if (logicalCollection.Count != 0)
                                        {
                                            foreach (ManagementObject logical in logicalCollection)
                                            {
                                                strLogicalDeviceID = logical.GetPropertyValue("DeviceID").ToString();
                                                strPNPDeviceID = mObject.GetPropertyValue("PNPDeviceID").ToString();

                                                // True only when the logical disk matches
                                                // strDriveLetter and its physical disk has exactly
                                                // one partition, e.g. "E:" on a card with two
                                                // partitions leaves result false.
                                                if (strLogicalDeviceID == strDriveLetter
                                                    && partitionCollection.Count == partitionNum)
                                                {
                                                    result = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    });
                }
                catch (Exception e)
                {
                    e.ToString();
                    if (iCnt == 2)
                    {
                        common.writeLog(ErrorLevel.Level3, "Can't get Partition.");
                        AppInfo info = AppInfo.GetInstance();
                        info.Update();
                        Api.ErrorInfo(common.Cid, info.ToString());
                        throw new Exception("Can't get Partition.");
                    }
                    System.Threading.Thread.Sleep(1000);
                }
            }
            return result;
        }

        public static string getKey(bool isBravibex, string area)
        {
            byte[] srcByteKey;
            // The Bravibex branch picks its blob by TMISTAGE alone; the other branch by STAGE and
            // area, where area must be "eu", "us" or "adr" or the dictionary lookup throws. Any
            // stage other than "dev" or "pp" selects the prod blob.
            if (isBravibex)
            {
                switch (common.TMISTAGE)
                {
                    case "dev":
                        srcByteKey = common.bDataBravibexDev;
                        break;
                    case "pp":
                        srcByteKey = common.bDataBravibexPp;
                        break;
                    default:
                        srcByteKey = common.bDataBravibexProd;
                        break;
                }
            }
            else
            {
                switch (common.STAGE)
                {
                    case "dev":
                        srcByteKey = common.DicAreabDataDev[area];
                        break;
                    case "pp":
                        srcByteKey = common.DicAreabDataPp[area];
                        break;
                    default:
                        srcByteKey = common.DicAreabDataProd[area];
                        break;
                }
            }

            // The chosen blob is DES-decrypted through EncodeByte with the UTF-8 bytes of sum as
            // key and IV, and the plaintext is read back as UTF-8 text.
            byte[] srcByteSum = System.Text.Encoding.UTF8.GetBytes(common.sum);

            byte[] srcByteKeyBase = EncodeByte(srcByteKey, srcByteSum);
            return System.Text.Encoding.UTF8.GetString(srcByteKeyBase);
        }

        public static void UpdateUrl(string url, string stage, string area)
        {
            common.URL_AUTH = url + @"/global-" + area + @"-" + stage + @"/v3/cars/auth";
            common.URL_INFO = url + @"/global-" + area + @"-" + stage + @"/v3/cars/info";
            common.URL_VLF = url + @"/global-" + area + @"-" + stage + @"/v3/cars/security";
            common.URL_CONFIRM = url + @"/global-" + area + @"-" + stage + @"/v3/cars/security/confirm";
            common.URL_RE = url + @"/global-" + area + @"-" + stage + @"/v3/cars/security/restore";
        }

        public static void UpdateUrl(string stage, string area)
        {
            // Uses the URL field as the base host; the argument order is stage then area, as in
            // the three-argument overload after url.
            UpdateUrl(URL, stage, area);
        }

        /// <summary>
        /// TMI用Url更新
        /// </summary>
        /// <param name="url"></param>
        public static void UpdateBravibexUrl(string url)
        {
            // Each method name is appended directly, so url must end with '/', as URL_ADDR does.
            common.URL_TOOL_VER = url + "GetToolVersion";
            common.URL_GET_USER_DATA = url + "GetUserData";
            common.URL_REG_USER_DATA = url + "RegistUserData";
            common.URL_UPD_USER_DATA = url + "UpdateUserData";
            common.URL_START_DATA_UPD = url + "StartDataUpdate";
            common.URL_START_DATA_DL = url + "StartDataDownload";
            common.URL_START_MAP_UPD = url + "StartMapDataUpdate";
            common.URL_GET_SHOP_INFO = url + "GetShopInfo";
            common.URL_GET_MAP_INFO = url + "GetMapInfo";
            common.URL_ERROR_INFO = url + "ErrorInfo";
            common.URL_START_DATA_EXTRACT = url + "StartDataExtract";
            common.URL_GET_SD_INFO = url + "GetSdInfo";
        }

        /// <summary>
        /// Keyを復号する
        /// </summary>
        /// <param name="key">暗号化されてたKey</param>
        /// <returns>復号されたKey</returns>
        public static string DecodeKey(string key)
        {
            string encCode = "";
            try
            {
                // Expects hex text, e.g. "0AFF" becomes bytes 0x0A 0xFF; these bytes are
                // DES-decrypted with sum the same way as in getKey, and the result is read as
                // UTF-8.
                byte[] srcByte = FromHexString(key);
                byte[] srcByteSum = System.Text.Encoding.UTF8.GetBytes(common.sum);

                byte[] srcByteKeyBase = EncodeByte(srcByte, srcByteSum);
                encCode = System.Text.Encoding.UTF8.GetString(srcByteKeyBase);

            }
            catch (Exception ex)
            {
                throw ex;
            }

            return encCode;
        }

        private static byte[] FromHexString(string str)
        {
            try
            {
                // Length / 2 drops a trailing odd character; a pair that is not hex throws
                // FormatException, which is rethrown to the caller.
                int dataLength = str.Length / 2;
                byte[] HexString = new byte[dataLength];
                int aa = 0;
                for (int i = 0; i < dataLength; i++)
                {
                    HexString[i] = Convert.ToByte(str.Substring(aa, 2), 16);
                    aa = aa + 2;
                }
                return HexString;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// B・KB・MB・GB相互変換共用体
        /// </summary>
        /// <param name="pValue">任意</param>
        /// <returns>バイト数</returns>
        public static long ConvertByte(string pValue)
        {
            //カルチャー固定
            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(dicLangNameCode[LANGAGE_DISPLAY_NAME_ENG]);
            long retValue = 0;
            // The thread culture was switched to "en" just before so float.Parse reads '.' as the
            // decimal point; the switch affects the whole thread and is undone at the end with
            // CultureName.
            pValue = pValue.ToUpper();
            // Units are checked in the order G, M, K and must follow at least one character, e.g.
            // "1.5GB" gives 1.5 × 2^30 = 1610612736 and "500MB" gives 524288000. A value without a
            // unit, or with the unit at index 0, returns 0, and parsing is single precision before
            // the cast.
            if (pValue.IndexOf("G") > 0)
            {
                retValue = (long)(float.Parse(pValue.Substring(0, pValue.IndexOf("G"))) * Math.Pow(2, 30));
            }
            else if (pValue.IndexOf("M") > 0)
            {
                retValue = (long)(float.Parse(pValue.Substring(0, pValue.IndexOf("M"))) * Math.Pow(2, 20));
            }
            else if (pValue.IndexOf("K") > 0)
            {
                retValue = (long)(float.Parse(pValue.Substring(0, pValue.IndexOf("K"))) * Math.Pow(2, 10));
            }

            //カルチャー戻し
            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(common.CultureName);
            return retValue;
        }

        /// <summary>
        /// 記憶媒体のフォーマット処理
        /// 7G用
        /// </summary>
        /// <returns>0:成功</returns>
        public static int foramtDrive2(string drive, out string errorMessage)
        {
            // Return codes: 0 for success, 1 to 18 from Win32_Volume.Format, 11 also when no
            // physical disk is found, -1 on an exception or when no volume matched, and the
            // diskpart result otherwise.
            int intRet = -1;

            string query;
            char[] trimChar = { '\\' };
            // A drive given as "E:\" is trimmed to "E:" for both DriveInfo and the Win32_Volume
            // query.
            string name = drive.TrimEnd(trimChar);
            DriveInfo df = new DriveInfo(name);
            errorMessage = string.Empty;

            string msg = string.Empty;

           

            try
            {
                //状態確認
                if (df.IsReady == false)
                {
                    // A volume without media cannot be formatted through Win32_Volume, so the
                    // whole physical disk is repartitioned and formatted with diskpart; if no
                    // physical disk is found the result is 11, the code Win32_Volume uses for no
                    // media.
                    writeLog(common.ErrorLevel.Level3, "物理ドライブ経由でフォーマットを実施。");

                    int physicalDriveNumber = GetPhysicalDriveNumber(name);

                    if (physicalDriveNumber == -1)
                    {
                        errorMessage = "Physical drive not found";
                        writeLog(ErrorLevel.Level3, "物理ドライブが見つかりません: " + name);
                        return 11; // No media in drive
                    }

                    // FAT32, quick format, 32768-byte clusters and an empty label match the WMI
                    // path below; the diskpart result is returned as it is.
                    intRet = FormatPhysicalDriveWithDiskpart(physicalDriveNumber, "FAT32", true, 32768, "", out errorMessage);
                    return intRet;
                }

                //パラメータ設定
                query = "select * from Win32_Volume WHERE DriveLetter = '"
                     + name + "'";
                //フォーマット
                runWmiThread(() =>
                {
                    // Formats every volume whose DriveLetter matches; intRet keeps the return
                    // value of the last one and stays -1 if none matched.
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                    {
                        foreach (ManagementObject mgmtObj in searcher.Get())
                        {
                            ManagementBaseObject inParams =
                                                mgmtObj.GetMethodParameters("Format");
                            inParams["FileSystem"] = "FAT32";
                            inParams["QuickFormat"] = true;
                            // (1024 * 1024) / 32 = 32768 bytes, the same cluster size the diskpart
                            // path uses.
                            inParams["ClusterSize"] = (uint)((1024 * 1024) / 32);     //32Kbyte固定
                            inParams["Label"] = "";
                            inParams["EnableCompression"] = false;
                            //実行
                            common.writeLog(common.ErrorLevel.Level3, "format start");
                            ManagementBaseObject outParams = mgmtObj.InvokeMethod("Format", inParams, null);
                            common.writeLog(common.ErrorLevel.Level3, "format end");
                            //戻り値格納
                            common.writeLog(common.ErrorLevel.Level3, "format returnValue : " + outParams["returnValue"]);
                            // A non-zero return value is translated to text for the log and
                            // errorMessage; values outside 1 to 18 log "ErrorCode out of boundary"
                            // and leave "Unknown error" in errorMessage.
                            intRet = int.Parse(outParams["returnValue"].ToString());
                            if (intRet != 0)
                            {
                                string errorCode = "ErrorCode out of boundary";
                                msg = "Unknown error";

                                switch (intRet)
                                {
                                    case 1:
                                        errorCode = "Unsupported file system";
                                        msg = "Unsupported file system";
                                        break;
                                    case 2:
                                        errorCode = "Incompatible media in drive";
                                        msg = "Incompatible media in drive";
                                        break;
                                    case 3:
                                        errorCode = "Access denied";
                                        msg = "Access denied";
                                        break;
                                    case 4:
                                        errorCode = "Call canceled";
                                        msg = "Call canceled";
                                        break;
                                    case 5:
                                        errorCode = "Call cancellation request too late";
                                        msg = "Call cancellation request too late";
                                        break;
                                    case 6:
                                        errorCode = "Volume write protected";
                                        msg = "Volume write protected";
                                        break;
                                    case 7:
                                        errorCode = "Volume lock failed";
                                        msg = "Volume lock failed。";
                                        break;
                                    case 8:
                                        errorCode = "Unable to quick format";
                                        msg = "Unable to quick format";
                                        break;
                                    case 9:
                                        errorCode = "Input/Output (I/O) error";
                                        msg = "Input/Output (I/O) error";
                                        break;
                                    case 10:
                                        errorCode = "Invalid volume label";
                                        msg = "Invalid volume label";
                                        break;
                                    case 11:
                                        errorCode = "No media in drive";
                                        msg = "No media in drive";
                                        break;
                                    case 12:
                                        errorCode = "Volume is too small";
                                        msg = "Volume is too small";
                                        break;
                                    case 13:
                                        errorCode = "Volume is too large";
                                        msg = "Volume is too large";
                                        break;
                                    case 14:
                                        errorCode = "Volume is not mounted";
                                        msg = "Volume is not mounted";
                                        break;
                                    case 15:
                                        errorCode = "Cluster size is too small";
                                        msg = "Cluster size is too small";
                                        break;
                                    case 16:
                                        errorCode = "Cluster size is too large";
                                        msg = "Cluster size is too large";
                                        break;
                                    case 17:
                                        errorCode = "Cluster size is beyond 32 bits";
                                        msg = "Cluster size is beyond 32 bits";
                                        break;
                                    case 18:
                                        errorCode = "Unknown error";
                                        msg = "Unknown error";
                                        break;
                                    default:
                                        break;
                                }
                                common.writeLog(ErrorLevel.Level1, "フォーマットでエラー発生:" + errorCode);
                            }
                        }
                    }
                });

                // Stays empty on success, because msg is set only for non-zero return values.
                errorMessage = msg;
            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level1, "フォーマット例外発生:" + e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                errorMessage = e.Message;
                // Exceptions, including those rethrown by runWmiThread, give -1 and the exception
                // message.
                intRet = -1;
            }

            return intRet;
        }

        /// <summary>
        /// ドライブレターから物理ドライブ番号を取得する
        /// </summary>
        /// <param name="driveLetter">ドライブレター（例: "E:"）</param>
        /// <returns>物理ドライブ番号（例: 1）、失敗時は-1</returns>
        private static int GetPhysicalDriveNumber(string driveLetter)
        {
            int physicalDriveNumber = -1;

            try
            {
                runWmiThread(() =>
                {
                    // Walks from the logical disk to its partitions and on to physical disks; each
                    // DeviceID such as \\.\PHYSICALDRIVE1 loses its prefix and parses to 1. When
                    // several disks match the last one wins, and nothing found or an exception
                    // gives -1.
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                        "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + driveLetter + "'} WHERE ResultClass=Win32_DiskPartition"))
                    {
                        foreach (ManagementObject partition in searcher.Get())
                        {
                            string partitionDeviceID = partition["DeviceID"].ToString();

                            using (ManagementObjectSearcher diskSearcher = new ManagementObjectSearcher(
                                "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partitionDeviceID + "'} WHERE ResultClass=Win32_DiskDrive"))
                            {
                                foreach (ManagementObject disk in diskSearcher.Get())
                                {
                                    // DeviceIDは "\\.\PHYSICALDRIVE1" のような形式
                                    string deviceId = disk["DeviceID"].ToString();
                                    int number;
                                    if (int.TryParse(deviceId.Replace(@"\\.\PHYSICALDRIVE", ""), out number))
                                    {
                                        common.writeLog(ErrorLevel.Level3, string.Format("物理ドライブ番号: {0}", number));
                                        physicalDriveNumber = number;
                                    }
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level1, "物理ドライブ番号取得中にエラー: " + e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
            }

            return physicalDriveNumber;
        }

        /// <summary>
        /// diskpartを使用して物理ドライブをフォーマットする
        /// </summary>
        /// <param name="physicalDriveNumber">物理ドライブ番号</param>
        /// <param name="fileSystem">ファイルシステム（"FAT32" または "NTFS"）</param>
        /// <param name="quickFormat">クイックフォーマット</param>
        /// <param name="clusterSize">クラスターサイズ（バイト）</param>
        /// <param name="label">ボリュームラベル</param>
        /// <param name="errorMessage">エラーメッセージ出力</param>
        /// <returns>成功時は0、失敗時は-1</returns>
        private static int FormatPhysicalDriveWithDiskpart(int physicalDriveNumber, string fileSystem,
            bool quickFormat, uint clusterSize, string label, out string errorMessage)
        {
            // Returns 0 on success, -1 on an exception or when no partition appears in time, -9
            // when the old letter cannot be restored, or diskpart's own non-zero exit code.
            errorMessage = "";

            try
            {
                // フォーマット前のドライブレターを保存
                string preFormatDriveLetter = null;
                // The current letter is noted before diskpart removes the partitions, so it can be
                // put back after diskpart assigns a new one.
                bool preFormatDriveLetterKnown = GetDriveLettersFromPhysicalDrive(physicalDriveNumber, out preFormatDriveLetter);
                if (preFormatDriveLetterKnown)
                {
                    common.writeLog(ErrorLevel.Level3, "元のドライブレターを保存: " + preFormatDriveLetter);
                }

                // 最適化されたdiskpartスクリプトを作成
                // clean はパーティション構造を完全にクリアする
                string diskpartScript = string.Format(@"
select disk {0}
clean
create partition primary
format fs={1} quick label=""{2}"" unit={3}
assign
", physicalDriveNumber, fileSystem, label, clusterSize);

                // The script selects the disk, removes all its partitions, creates one primary
                // partition, formats it quickly with the given file system, label and unit, and
                // assigns a letter, e.g. disk 1 with FAT32, label "" and 32768 gives format
                // fs=FAT32 quick label="" unit=32768.
                common.writeLog(ErrorLevel.Level3, string.Format("Diskpart スクリプト実行: ディスク{0}", physicalDriveNumber));

                // 一時スクリプトファイルを作成
                string tempScriptPath = Path.Combine(Path.GetTempPath(), "diskpart_script.txt");
                // The script goes to a fixed name in the temp folder and is deleted once diskpart
                // ends; a failed deletion is ignored.
                File.WriteAllText(tempScriptPath, diskpartScript);

                // diskpartプロセスを起動
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "diskpart.exe",
                    Arguments = "/s \"" + tempScriptPath + "\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    Verb = "runas"
                };

                using (Process proc = Process.Start(psi))
                {
                    // Standard output is read to its end before standard error and before waiting,
                    // and the whole diskpart output is logged.
                    string output = proc.StandardOutput.ReadToEnd();
                    string error = proc.StandardError.ReadToEnd();
                    proc.WaitForExit();

                    common.writeLog(ErrorLevel.Level3, "Diskpart 出力: " + output);
                    if (!string.IsNullOrEmpty(error))
                    {
                        common.writeLog(ErrorLevel.Level1, "Diskpart エラー: " + error);
                    }

                    // 一時ファイルを削除
                    try { File.Delete(tempScriptPath); } catch { }

                    // Exit code 0 alone is not taken as success: the method then waits until
                    // Windows shows a partition on that disk.
                    if (proc.ExitCode == 0)
                    {
                        common.writeLog(ErrorLevel.Level3, "diskpartによるフォーマットが成功しました");

                        // WMIがパーティション情報を認識するまで待機（最大30秒）
                        common.writeLog(ErrorLevel.Level3, "Windowsがパーティション情報を登録するまで待機中...");
                        bool partitionRecognized = false;
                        int maxWaitSeconds = 30;
                        int checkIntervalMs = 2000; // 2秒ごとにチェック
                        int elapsedMs = 0;

                        // Polls every 2 s until 30 s have passed, so at most 15 checks with the
                        // sleep before each one; a WMI error during a check is logged and polling
                        // goes on.
                        while (elapsedMs < maxWaitSeconds * 1000)
                        {
                            System.Threading.Thread.Sleep(checkIntervalMs);

                            // WMIでパーティション情報が認識されているか確認
                            string physicalDrivePath = string.Format(@"\\.\PHYSICALDRIVE{0}", physicalDriveNumber);
                            string query = "ASSOCIATORS OF {Win32_DiskDrive.DeviceID='" + physicalDrivePath +
                                         "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition";

                            try
                            {
                                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                                {
                                    if (searcher.Get().Count > 0)
                                    {
                                        common.writeLog(ErrorLevel.Level3, string.Format("パーティションが認識されました（待機時間: {0}秒）", elapsedMs / 1000));
                                        partitionRecognized = true;
                                        break;
                                    }
                                    else
                                    {
                                        common.writeLog(ErrorLevel.Level3, string.Format("パーティション待機中...（経過時間: {0}秒）", elapsedMs / 1000));
                                    }
                                }
                            }
                            catch (ManagementException wmiEx)
                            {
                                common.writeLog(ErrorLevel.Level3, "パーティションチェック中のWMIエラー（継続）: " + wmiEx.Message);
                                // WMI エラーが発生しても、ループを継続してタイムアウトまで待機する
                            }

                            elapsedMs += checkIntervalMs;
                        }

                        if (!partitionRecognized)
                        {
                            common.writeLog(ErrorLevel.Level1, string.Format("タイムアウト: {0}秒経過してもパーティションが認識されませんでした", maxWaitSeconds));
                            errorMessage = "Partition not recognized after diskpart completion";
                            return -1;
                        }

                        // フォーマット成功後、元のドライブレターに戻す
                        if (preFormatDriveLetterKnown && !string.IsNullOrEmpty(preFormatDriveLetter))
                        {
                            // パーティション認識後に少し待機して、MountManager が自動割り当てを行う時間を与える
                            System.Threading.Thread.Sleep(3000);

                            // フォーマット後の新しいドライブレターを取得
                            string newDriveLetter = null;
                            // After a 3 s pause the new letter is read, and only if it differs is
                            // the old one restored through ChangeDriveLetter; a failed read or a
                            // failed restore returns -9 with errorMessage still empty.
                            if (GetDriveLettersFromPhysicalDrive(physicalDriveNumber, out newDriveLetter))
                            {
                                // ドライブレターが変更されている場合のみ元に戻す
                                if (newDriveLetter != preFormatDriveLetter)
                                {
                                    common.writeLog(ErrorLevel.Level3, "ドライブレターを元に戻します: " + newDriveLetter + " → " + preFormatDriveLetter);
                                    if (ChangeDriveLetter(newDriveLetter, preFormatDriveLetter) == 0)
                                    {
                                        common.writeLog(ErrorLevel.Level3, "ドライブレターの復元に成功しました: " + preFormatDriveLetter);
                                    }
                                    else
                                    {
                                        common.writeLog(ErrorLevel.Level1, "ドライブレターの復元に失敗しました（新しいドライブレター: " + newDriveLetter + "）");
                                        return -9;
                                    }
                                }
                                else
                                {
                                    common.writeLog(ErrorLevel.Level3, "ドライブレターは変更されませんでした");
                                }
                            }
                            else
                            {
                                common.writeLog(ErrorLevel.Level1, "ドライブレターの取得に失敗しました（復元をスキップ）");
                                return -9;
                            }
                        }

                        // Reached on success, including when no letter was known before
                        // formatting, in which case the letter diskpart assigned is kept.
                        return 0;
                    }
                    else
                    {
                        errorMessage = string.Format("Diskpart failed with exit code {0}", proc.ExitCode);
                        common.writeLog(ErrorLevel.Level1, errorMessage);
                        // A non-zero diskpart exit code becomes the result, so callers see it in
                        // place of the Win32_Volume format codes.
                        return proc.ExitCode;
                    }
                }
            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level1, "diskpartフォーマット中にエラー: " + e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                errorMessage = e.Message;
                return -1;
            }
        }

        /// <summary>
        /// ドライブレターを変更する
        /// </summary>
        private static int ChangeDriveLetter(string oldDriveLetter, string newDriveLetter)
        {
            int result = -1;

            try
            {
                common.writeLog(ErrorLevel.Level3, "ドライブレター変更: " + oldDriveLetter + " → " + newDriveLetter);

                // Sets DriveLetter on every Win32_Volume with the old letter and saves it with
                // Put; the result is 0 if at least one volume changed and -1 if none matched or
                // WMI threw.
                runWmiThread(() =>
                {
                    // 1. Win32_Volumeを使用してドライブレターを変更
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                        "SELECT * FROM Win32_Volume WHERE DriveLetter = '" + oldDriveLetter + "'"))
                    {
                        ManagementObjectCollection volumes = searcher.Get();
                        if (volumes.Count == 0)
                        {
                            common.writeLog(ErrorLevel.Level1, "ドライブ " + oldDriveLetter + " が見つかりません");
                            result = -1;
                        }

                        foreach (ManagementObject volume in volumes)
                        {
                            // ドライブレターを変更
                            volume["DriveLetter"] = newDriveLetter;
                            volume.Put(); // WMIで変更を適用

                            common.writeLog(ErrorLevel.Level3, "ドライブレターの変更が成功しました: " + oldDriveLetter + " → " + newDriveLetter);
                            result = 0;
                        }
                    }
                });
            }
            catch (ManagementException me)
            {
                common.writeLog(ErrorLevel.Level1, "WMI ManagementException: " + me.Message);
                common.writeLog(ErrorLevel.Level1, string.Format("ErrorCode: {0}", me.ErrorCode));
                common.writeLog(ErrorLevel.Level1, me.StackTrace);
                return result;
            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level1, "ドライブレター変更中にエラー: " + e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                return result;
            }

            return result;
        }

        /// <summary>
        /// 物理ドライブからドライブレターを取得する
        /// </summary>
        private static bool GetDriveLettersFromPhysicalDrive(int physicalDriveNumber, out string driveLetter)
        {
            bool result = false;
            driveLetter = string.Empty;  // out パラメータを即座に初期化
            string dl = string.Empty;

            // Builds the WMI DeviceID, e.g. disk 1 gives \\.\PHYSICALDRIVE1, then walks from
            // partitions to logical disks; when several letters exist, the last one seen is
            // returned.
            string physicalDrivePath = string.Format(@"\\.\PHYSICALDRIVE{0}", physicalDriveNumber);

            try
            {
                runWmiThread(() =>
                {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                        "ASSOCIATORS OF {Win32_DiskDrive.DeviceID='" + physicalDrivePath + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition"))
                    {
                        foreach (ManagementObject drive in searcher.Get())
                        {
                            using (ManagementObjectSearcher partitionSearcher = new ManagementObjectSearcher(
                                string.Format("ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{0}'}} ", drive["DeviceID"]) +
                                "WHERE AssocClass = Win32_LogicalDiskToPartition"))
                            {
                                foreach (ManagementObject logical in partitionSearcher.Get())
                                {
                                    dl = logical["DeviceID"]?.ToString();
                                    if (!string.IsNullOrEmpty(dl))
                                    {
                                        result = true;
                                    }
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception e)
            {
                common.writeLog(common.ErrorLevel.Level1, "ドライブレター取得中にエラー: " + e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                driveLetter = string.Empty;  // エラー時も空文字列に設定
                return result;
            }

            driveLetter = dl;  // 成功時は明示的に設定
            return result;
        }


        /// <summary>
        /// PAR書込み
        /// </summary>
        public static void writePar()
        {
            common.writeLog(ErrorLevel.Level3, "PARファイル書き込み");
            string filePath;
            byte[] fileByte = null;
            try
            {
                filePath = Path.Combine(SdDrive.firstDriver, PAR_FILE_NAME);
                // An existing PAR file is never replaced; the method returns as soon as it finds
                // one.
                if (File.Exists(filePath))
                {
                    common.writeLog(ErrorLevel.Level3, "既にPARファイル存在:" + filePath);
                    return;
                }
                else
                {
                    fileByte = Par;
                    // The bytes are written only when their MD5 from FileUtil equals ParCheckSum
                    // lowercased; a mismatch skips the write without any error log.
                    if(mapUpdate.Util.FileUtil.GetFileMD5HashFast(fileByte).Equals(ParCheckSum.ToLower()))
                    {
                        common.writeLog(ErrorLevel.Level3, "PARファイル:" + filePath);
                        using (System.IO.FileStream fs = new FileStream(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                        {
                            fs.Write(fileByte, 0, fileByte.Length);
                            fs.Close();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures, including a null Par or SdDrive, are logged at Level3 only, so they
                // reach just the in-memory queue, and the caller carries on; Trace keeps the
                // stack.
                common.writeLog(ErrorLevel.Level3, e.Message);
                common.writeLog(ErrorLevel.Level3, e.StackTrace);
                common.writeLog(ErrorLevel.Level3, "PARファイル書込みエラー。処理継続");
                common.Trace = e.StackTrace;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "PARファイル書き込み END");
            }
        }

        /// <summary>
        /// 取り外し可能なドライブか？
        /// </summary>
        /// <returns></returns>
        public static bool IsTheSDdrive()
        {
            bool retValue = false;
            try
            {
                // True when the snapshot's first volume path is among the mounted removable media
                // paths; a null SdDrive_process lands in the catch and gives false.
                retValue = ((IList<string>)AppKit.NSWorkspace.SharedWorkspace.MountedRemovableMedia).Contains(SdDrive_process.firstDriver);
            }
            catch (System.Exception e)
            {
                common.writeLog(ErrorLevel.Level1, e.Message);
                common.writeLog(ErrorLevel.Level1, e.StackTrace);
                retValue = false;
            }

            return retValue;
        }

        /// <summary>
        /// 同じSDカードが挿入されたままか？
        /// </summary>
        /// <param name="pBeforeSdDrive">前回のSDカード</param>
        /// <returns></returns>
        public static bool chkSdDrive(SdCardDrives pBeforeSdDrive)
        {
            if (pBeforeSdDrive == null || SdDrive == null)
            {
                return false;
            }
            // Compares the given card with the current SdDrive by hex CID and first volume path,
            // so the same card mounted under another path counts as different.
            return pBeforeSdDrive.strCid == SdDrive.strCid && pBeforeSdDrive.firstDriver == SdDrive.firstDriver;
        }

        /// <summary>
        /// 処理中のSDカードが挿入されているか？
        /// </summary>
        /// <returns></returns>
        public static bool chkSame()
        {
            try
            {
                byte[] cidByte = new byte[16];
                // Requires the snapshot from StoreProcCID, the volume still mounted, and a fresh
                // CID read from the same disk number; if any of these fails the result is false.
                if (SdDrive_process == null || !IsTheSDdrive()
                    || !Api.GetCid(int.Parse(SdDrive_process.deviceName.Substring(4)), ref cidByte))
                {
                    return false;
                }
                // The fresh CID becomes uppercase hex without dashes, the same form sdInsertCK
                // stores in strCid, so equal bytes compare equal.
                return BitConverter.ToString(cidByte).Replace("-", "").Equals(SdDrive_process.strCid);
            }
            catch (Exception e)
            {
                common.writeLog(ErrorLevel.Level1, e.Message);
                common.writeLog(ErrorLevel.Level1, e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// WMI処理を別スレッドで実行する。スレッド内の例外は呼び出し元のcatchで処理できるように投げ直す
        /// </summary>
        public static void runWmiThread(ThreadStart pProc)
        {
            Exception wmiEx = null;
            // Runs pProc on a new thread and blocks the caller with Join until it ends; an
            // exception inside is captured and thrown again on the calling thread, and results
            // travel back through variables the lambda captures.
            Thread wmiThread = new Thread(() => { try { pProc(); } catch (Exception wex) { wmiEx = wex; } });
            wmiThread.Start();
            wmiThread.Join();
            if (wmiEx != null)
                throw wmiEx;
        }

        /// <summary>
        /// SDフォーマット(Mac)
        /// </summary>
        /// <param name="pPartition">パーティション(diskNsM)</param>
        /// <returns></returns>
        public static bool foramtDrive(string pPartition)
        {
            int status = -1;
            string volName;
            // Reads the current volume name from diskutil info and erases the partition as MS-DOS
            // under that name, using an empty name when none is found; success means diskutil
            // exited with status 0.
            getDiskInfo(pPartition).TryGetValue("Volume Name", out volName);
            common.writeLog(ErrorLevel.Level3, "フォーマット:" + pPartition + " " + volName);
            execDiskutil(new string[] { "eraseVolume", "MS-DOS", volName ?? "", pPartition }, ref status);
            return status == 0;
        }

        /// <summary>
        /// diskutil コマンド実行
        /// </summary>
        public static string execDiskutil(string[] pArgs, ref int pStatus)
        {
            Foundation.NSPipe pipeOut = new Foundation.NSPipe();
            Foundation.NSTask ntask = new Foundation.NSTask();
            ntask.LaunchPath = "/bin/sh";
            // 引数はシェルに解釈させず、そのまま diskutil に渡す
            ntask.Arguments = new string[] { "-c", "diskutil \"$@\"", "diskutil" }.Concat(pArgs).ToArray();
            ntask.StandardOutput = pipeOut;
            ntask.Launch();
            // Standard output is read to its end before waiting, so diskutil cannot stall on a
            // full pipe; standard error is not captured.
            Foundation.NSData data = pipeOut.ReadHandle.ReadDataToEndOfFile();
            ntask.WaitUntilExit();
            pStatus = ntask.TerminationStatus;
            string result = (new Foundation.NSString(data, Foundation.NSStringEncoding.UTF8)).ToString();
            ntask.Dispose();
            pipeOut.Dispose();
            return result;
        }

        /// <summary>
        /// diskutil info の項目取得
        /// </summary>
        public static Dictionary<string, string> getDiskInfo(string pTarget)
        {
            Dictionary<string, string> dicInfo = new Dictionary<string, string>();
            int status = 0;
            foreach (string line in execDiskutil(new string[] { "info", pTarget }, ref status).Split('\n'))
            {
                // Each line splits at its first colon, e.g. "   Part of Whole:   disk4" gives key
                // "Part of Whole" and value "disk4". Lines without a colon or starting with one
                // are skipped, a repeated key keeps its last value, and the exit status is not
                // checked.
                int idx = line.IndexOf(':');
                if (idx > 0)
                {
                    dicInfo[line.Substring(0, idx).Trim()] = line.Substring(idx + 1).Trim();
                }
            }
            return dicInfo;
        }

        /// <summary>
        /// 取り外し可能ディスク取得(Mac)
        /// </summary>
        /// <returns>ディスク毎のマウントボリューム</returns>
        public static List<SdCardDrives> GetRemovableDrivesMac()
        {
            // Returns one SdCardDrives per whole disk within the size range, each listing all of
            // that disk's mounted removable volumes.
            List<SdCardDrives> rtValue = new List<SdCardDrives>();
            foreach (string volume in AppKit.NSWorkspace.SharedWorkspace.MountedRemovableMedia)
            {
                string disk;
                // Volumes whose info has no "Part of Whole" entry are skipped; the rest are
                // grouped by whole disk.
                if (!getDiskInfo(volume).TryGetValue("Part of Whole", out disk))
                {
                    continue;
                }
                SdCardDrives sd = rtValue.Find(x => x.deviceName == disk);
                if (sd == null)
                {
                    // サイズチェック（下限：7.5GB以上、上限：37GB以下）
                    string size;
                    // Size comes from the byte count in parentheses, e.g. "15.9 GB (15931539456
                    // Bytes)" gives 15931539456; no match gives 0, which is out of range and skips
                    // the disk.
                    getDiskInfo(disk).TryGetValue("Disk Size", out size);
                    System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(size ?? "", @"\((\d+) Bytes\)");
                    long diskSize = m.Success ? long.Parse(m.Groups[1].Value) : 0;
                    if (diskSize < MAP_DRIVE_SIZE_MIN || diskSize > MAP_DRIVE_SIZE_MAX)
                    {
                        common.writeLog(ErrorLevel.Level3, string.Format("物理ドライブ {0} のサイズが範囲外: {1} bytes", disk, diskSize));
                        continue;
                    }
                    // The first volume seen for a disk becomes firstDriver; later volumes of the
                    // same disk are only added to driveNames, which sdInsertCK counts.
                    sd = new SdCardDrives { deviceName = disk, firstDriver = volume, driveNames = new List<string>() };
                    rtValue.Add(sd);
                }
                sd.driveNames.Add(volume);
            }
            return rtValue;
        }
    }
}
