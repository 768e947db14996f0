/*
 * Maps message codes such as "E001", "W002" or "I010" to dialog text. The static constructor
 * switches the current thread's UI culture to common.CultureName and then copies each localized
 * string from Resources into one dictionary, and getMsg reads codes out of it. The constructor
 * runs once, on the first use of the class, so common.CultureName must be set before then, and a
 * later culture change does not reach the cached strings. Codes that are not in the dictionary
 * fall back to the E999 text. The private constants hold Japanese wordings of the messages, each
 * beginning with its bracketed code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace mapUpdate
{

    /// <summary>
    /// メッセージ定義クラス
    /// ダイアログメッセージを返す
    /// </summary>
    public static class messages
    {
        // エラーメッセージ
        // 先頭にエラーコードを入れておくとエラー箇所を特定しやすい
        private const string E001 =
                "[E001]\r\n" +
                "インターネット接続に失敗しました。\r\n" +
                "\r\n" +
                "通信状態を確認してください。";
        private const string E002 =
                "[E002]\r\n" +
                "地図SDカードが認識できません。\r\n" +
                "\r\n" +
                "地図SDカードを挿入してください。";
        private const string E003 =
                "[E003]\r\n" +
                "地図SDカードが複数枚認識されました。\r\n" +
                "\r\n" +
                "更新する1枚のみ挿入してください。";
        /// <summary>
        /// The %1 in the last line marks where a gigabyte figure goes: the free disk space the user
        /// is asked to make available.
        /// </summary>
        private const string E004 =
                "[E004]\r\n" +
                "ハードディスクの空き容量が不足しています。\r\n" +
                "\r\n" +
                "%1GBの空き容量を確保してください。";
        /// <summary>
        /// E005 and E006 both report the map SD state as "before rewrite", so the download-file or
        /// backup-file write failed before the card's contents were changed.
        /// </summary>
        private const string E005 =
                "[E005]\r\n" +
                "地図データのダウンロードファイル書き込みに失敗しました。\r\n" +
                "地図SD状態「書き換え前」\r\n" +
                "\r\n" +
                "更新ツールを再実行してください。\r\n" +
                "\r\n";
        private const string E006 =
                "[E006]\r\n" +
                "地図SDデータのバックアップファイル書き込みに失敗しました。\r\n" +
                "地図SD状態「書き換え前」\r\n" +
                "\r\n" +
                "更新ツールを再実行してください。\r\n" +
                "\r\n";
        /// <summary>
        /// E007 and E016 share the same wording; E016 adds a final %1 line after the blank line for
        /// further detail.
        /// </summary>
        private const string E007 =
                "[E007]\r\n" +
                "地図SDカードへの書き込みに失敗しました。\r\n" +
                "\r\n" +
                "地図SDカードが正しく挿入されていることを確認し、\r\n" +
                "更新ツールを再実行してください。\r\n" +
                "\r\n";
        private const string E008 =
                "[E008]\r\n" +
                "地図SDカードが途中で抜かれました。\r\n" +
                "\r\n" +
                "更新ツールを再実行してください。\r\n" +
                "\r\n";
        private const string E012 =
                "[E012]\r\n" +
                "地図データが破損しています。\r\n" +
                "\r\n" +
                "更新ツールを再実行してください。\r\n" +
                "\r\n";
        private const string E014 =
                "[E014]\r\n" +
                "ご利用のSDカードリーダー/ライターで地図SDカードの内容が\r\n" +
                "認識できないため、地図更新を行うことができません。";
        private const string E015 =
                "[E015]\r\n" +
                "ご利用のOSは動作対象外です。";
        private const string E016 =
                "[E016]\r\n" +
                "地図SDカードへの書き込みに失敗しました。\r\n" +
                "\r\n" +
                "地図SDカードが正しく挿入されていることを確認し、\r\n" +
                "更新ツールを再実行してください。\r\n" +
                "\r\n" +
                "%1";

        /// <summary>
        /// E017 turns away Windows 10 version 1703 and later, while E015 is the general
        /// unsupported-OS text under the code that Main picks for anything older than Windows 10 or
        /// not NT-based.
        /// </summary>
        private const string E017 =
                "[E017]\r\n" +
                "ご利用のOSは動作対象外です。\r\n" +
                "現在、Windows10 バージョン1703（Creators Update）以降の\r\n" +
                "バージョンには対応しておりません。";

        /// <summary>
        /// E018, E019, E023 and E024 close with an error-code line whose brackets hold %1.
        /// </summary>
        private const string E018 =
                "[E018]\r\n" +
                "お使いの地図SDカードの認証ができませんでした。\r\n" +
                "\r\n" +
                "更新ツールを再実行してください。\r\n" +
                "\r\n" +
                "エラーコード[%1]";

        // =========== E019 start ===========
        private const string E019 =
                "[E019]\r\n" +
                "お使いの地図SDカード情報が取得できませんでした。\r\n" +
                "\r\n" +
                "更新ツールを再実行してください。\r\n" +
                "\r\n" +
                "エラーコード[%1]";
        // =========== E019 end ===========


        // =========== E020 start ===========
        private const string E020 = 
                "[E020]\r\n" +
                "お使いの地図SDカードの容量が不足しています。\r\n" +
                "\r\n" +
                "地図データ以外のデータが書き込まれていないかご確認ください。";
        // =========== E020 end ===========
        
        private const string E021 =
                "[E021]\r\n" +
                "お使いの地図SDカードの地図データが取得できませんでした。\r\n" +
                "\r\n" +
                "更新ツールを再実行してください。";

        private const string E022 =
                "[E022]\r\n" +
                "お使いの地図SDカードの地図データが取得できませんでした。\r\n" +
                "\r\n" +
                "再度お車に地図SDカードを戻し、ナビ上で地図が表示されることを\r\n" +
                "確認の上、更新ツールを再実行してください。";

        private const string E023 =
                "[E023]\r\n" +
                "サーバーが動作停止中ですサーバーからの応答がありません。\r\n" +
                "\r\n" +
                "時間を置いて再度更新を行ってください。\r\n" +
                "\r\n" +
                "エラーコード[%1]";

        private const string E024 =
                "[E024]\r\n" +
                "地図SDカード情報が登録されていません。\r\n" +
                "\r\n" +
                "地図更新権の確認ができないため、地図更新できません。\r\n" +
                "\r\n" +
                "エラーコード[%1]";

        /// <summary>
        /// E999 is also the code getMsg falls back to. Its %1 marks the code of the step where
        /// processing stopped, and its %2 marks the SD card state.
        /// </summary>
        private const string E999 =
                "[E999]\r\n" +
                "予期しないエラーにより更新を中断しました。\r\n" +
                "中断工程コード「%1」\r\n" +
                "地図SD状態「%2」\r\n" +
                "\r\n" +
                "更新ツールを再実行してください。\r\n" +
                "\r\n";


        // 警告メッセージ
        // 先頭に警告コードを入れておくと警告箇所を特定しやすい
        private const string W001 =
                "[W001]\r\n" +
                "現在、お使いの地図データは最新です。\r\n" +
                "\r\n" +
                "再更新しますか？";

        /// <summary>
        /// W002 confirms a press of the cancel button, W003 then asks whether to keep data so the
        /// next run can resume, and W004 says cancelling is refused while map data is being updated
        /// or verified.
        /// </summary>
        private const string W002 =
                "[W002]\r\n" +
                "中止ボタンが押されました。\r\n" +
                "\r\n" +
                "更新処理を中止しますか？";

        private const string W003 =
                "[W003]\r\n" +
                "更新処理を中止しました。\r\n" +
                "\r\n" +
                "次回続きから行えるようデータを残しますか？";

        private const string W004 =
                "[W004]\r\n" +
                "地図データ更新、地図データ検証中は処理を中止できません。";

        private const string W005 =
                "[W005]\r\n" +
                "地図データの更新期限を過ぎている為、\r\n" +
                "更新することができません。";

        private const string W007 =
                "[W007]\r\n" +
                "地図SD内のデータに異常を検出しました。\r\n" +
                "\r\n" +
                "フォーマットを実施し、SDカードを復旧しますか？";


        // 情報メッセージ
        // 先頭に情報コードを入れておくと表示箇所を特定しやすい
        private const string I001 =
                "[I001]\r\n" +
                "%1GBのファイルをダウンロードします。\r\n" +
                "環境によっては更新が長時間になることがあります。\r\n" +
                "更新中はSDカードを抜かないでください。\r\n" +
                "\r\n" +
                "更新処理を開始しますか？";
        private const string I002 =
                "[I002]\r\n" +
                "地図データの更新が完了しました。";

        private const string I003 =
                "[I003]\r\n" +
                "地図SDのデータが破損しています。\r\n" +
                "\r\n" +
                "地図データの更新を再実行しますか？\r\n" +
                "バックアップから復元しますか？";

        /// <summary>
        /// I003_2 is I003 without the closing question about restoring from a backup, so only the
        /// offer to rerun the update remains.
        /// </summary>
        private const string I003_2 =
                "[I003]\r\n" +
                "地図SDのデータが破損しています。\r\n" +
                "\r\n" +
                "地図データの更新を再実行しますか？\r\n";

        private const string I005 =
                "[I005]\r\n" +
                "地図データの更新処理が前回処理途中で中断されています。\r\n" +
                "\r\n" +
                "前回続きから再開しますか？";

        /// <summary>
        /// The %1 at the end marks where the link to the maintenance schedule goes.
        /// </summary>
        private const string I006 =
                "[I006]\r\n" +
                "ただいま地図更新サーバのメンテナンス中のため、\r\n" +
                "地図データの更新を行うことができません。\r\n" +
                "\r\n" +
                "時間を置いて再度更新を行ってください。\r\n" +
                "メンテナンス期間については下記のリンクを参照ください。\r\n" +
                "\r\n" +
                "%1";
        // ==========I007 start==========
        private const string I007 =
                "[I007]\r\n" +
                "地図SDのデータが破損しています。\r\n" +
                "\r\n" +
                "データバックアップは実施せず地図更新を実行します。";
        // ==========I007 end==========

        // ==========I008 start==========
        private const string I008 =
                "[I008]\r\n" +
                "現在、お使いの地図データより公開中の地図データが古いため。\r\n" +
                "地図データの更新を行うことができません。";
        // ==========I008 end==========

        // =========== I009 start ===========
        private const string I009 =
                "[I009]\r\n" +
                "更新時にバックアップも実行しますか？\r\n" +
                "（バックアップは地図データのみで、検索履歴、登録地点等の個人情報は含まれません。）\r\n" +
                "\r\n" +
                "バックアップには時間がかかります\r\n";
        // =========== I009 end ===========


        // =========== I010 start ===========
        private const string I010 =
                "[I010]\r\n" +
                "[%1]を削除しますか？\r\n" +
                "\r\n" +
                "削除後元に戻すことはできません。";
        // =========== I010 end ===========


        // =========== I011 start ===========
        private const string I011 =
                "[I011]\r\n" +
                "バックアップを実行します。\r\n" +
                "（バックアップは地図データのみで、検索履歴、登録地点等の個人情報は含まれません。）\r\n" +
                "\r\n" +
                "バックアップには時間がかかります\r\n";
        // =========== I011 end ===========


        // =========== I012 start ===========
        private const string I012 =
        "[I012]\r\n" +
        "[%1]をリストアを実行します。\r\n" +
        "\r\n" +
        "リストアには時間がかかります\r\n";
        // =========== I012 end ===========

        private const string I013 =
                "[I013]\r\n" +
                "地図SD内のデータに異常がないか検証します。\r\n" +
                "\r\n" +
                "\r\n" +
                "この検証には30分以上時間がかかります。\r\n";

        /// <summary>
        /// These public response codes are a message code plus a three-digit suffix. They are not
        /// keys of dicMsg, so passing one straight to getMsg yields the E999 text.
        /// </summary>
        public const string RESPONSE_NO_DATA = "E001-001";
        public const string RESPONSE_MAINTENANCE = "E001-002";

        /// <summary>
        /// Keys are message codes, including suffixed variants such as "W001_2" and "I003_2" as
        /// separate entries, and values are the localized texts. The dictionary is filled only in
        /// the static constructor and is only read afterwards.
        /// </summary>
        private static Dictionary<string, string> dicMsg;

        /// <summary>
        /// Runs once, before the first access to any member of the class, so every later getMsg
        /// call sees the strings loaded in the culture that was current at that moment.
        /// </summary>
        static messages()
        {
            // Setting the UI culture first makes each Resources property below return the text for
            // common.CultureName rather than for the system language. This changes the UI culture
            // of whichever thread first touches the class.
            System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(common.CultureName);

            // Add throws ArgumentException on a repeated key. Inside a static constructor that
            // failure would make every later use of the class throw TypeInitializationException,
            // so each code must appear only once.
            dicMsg = new Dictionary<string, string>();

            dicMsg.Add("E001", Resources.MsgE001);
            dicMsg.Add("E002", Resources.MsgE002);
            dicMsg.Add("E003", Resources.MsgE003);
            dicMsg.Add("E004", Resources.MsgE004);
            dicMsg.Add("E005", Resources.MsgE005);
            dicMsg.Add("E006", Resources.MsgE006);
            dicMsg.Add("E007", Resources.MsgE007);
            dicMsg.Add("E008", Resources.MsgE008);
            dicMsg.Add("E012", Resources.MsgE012);
            dicMsg.Add("E014", Resources.MsgE014);
            dicMsg.Add("E015", Resources.MsgE015);
            dicMsg.Add("E016", Resources.MsgE016);
            dicMsg.Add("E017", Resources.MsgE017);
            dicMsg.Add("E018", Resources.MsgE018);
            dicMsg.Add("E019", Resources.MsgE019);
            dicMsg.Add("E020", Resources.MsgE020);
            dicMsg.Add("E021", Resources.MsgE021);
            dicMsg.Add("E022", Resources.MsgE022);
            dicMsg.Add("E023", Resources.MsgE023);
            dicMsg.Add("E024", Resources.MsgE024);
            dicMsg.Add("E025", Resources.MsgE025);

            // E999 must stay in the table because getMsg's catch block reads it unconditionally.
            dicMsg.Add("E999", Resources.MsgE999);

            // W001_2 and W001_3 are separate entries next to W001 and are looked up by their full
            // suffixed code.
            dicMsg.Add("W001", Resources.MsgW001);
            dicMsg.Add("W001_2", Resources.MsgW001_2);
            dicMsg.Add("W001_3", Resources.MsgW001_3);
            dicMsg.Add("W002", Resources.MsgW002);
            dicMsg.Add("W003", Resources.MsgW003);
            dicMsg.Add("W004", Resources.MsgW004);
            dicMsg.Add("W005", Resources.MsgW005);
            dicMsg.Add("W007", Resources.MsgW007);
            dicMsg.Add("W008", Resources.MsgW008);
           
            dicMsg.Add("I001", Resources.MsgI001);
            dicMsg.Add("I002", Resources.MsgI002);
            dicMsg.Add("I003", Resources.MsgI003);
            dicMsg.Add("I003_2", Resources.MsgI003_2);
            dicMsg.Add("I005", Resources.MsgI005);
            dicMsg.Add("I006", Resources.MsgI006);
            dicMsg.Add("I007", Resources.MsgI007);
            dicMsg.Add("I008", Resources.MsgI008);
            dicMsg.Add("I009", Resources.MsgI009);
            dicMsg.Add("I010", Resources.MsgI010);
            dicMsg.Add("I011", Resources.MsgI011);
            dicMsg.Add("I012", Resources.MsgI012);
            dicMsg.Add("I013", Resources.MsgI013);
            dicMsg.Add("I014", Resources.MsgI014);
        }

        /// <summary>
        /// Returns the localized text for a code, or the E999 text if the lookup fails for any
        /// reason, so callers always get a string for a dialog and never an exception.
        /// </summary>
        public static string getMsg(string pMsgCD)
        {
            try
            {
                // The indexer throws KeyNotFoundException for an unknown code and
                // ArgumentNullException for null. The catch below handles both.
                return dicMsg[pMsgCD];
            }
            catch (Exception ex)
            {
                // The message and the stack trace are logged at Level1, so a bad code passed by a
                // caller can be found in the log even though the user sees only E999.
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);

                // Example: getMsg("E009") finds no key, logs the KeyNotFoundException, and returns
                // the E999 entry.
                return dicMsg["E999"];
            }
        }
    }
}
