using System.Runtime.InteropServices;

namespace mapUpdate
{
    /// <summary>
    /// Bindings into the native libNavCX library. Both entry points return 0 for a match; any other
    /// value means a mismatch or failure.
    /// </summary>
    public class libNavCX
    {
        /// <summary>
        /// 整合性チェック事前チェックライブラリ呼出
        /// </summary>
        /// <param name="code">cid</param>
        /// <returns>0:一致</returns>
        [DllImport("libNavCX", EntryPoint = "fs_nav_SDCpyGrdInitChk")]
        public static extern int fs_nav_SDCpyGrdInitChk(byte[] code);

        /// <summary>
        /// ファイル読込ライブラリ呼出
        /// </summary>
        /// <param name="cid">cid</param>
        /// <param name="map_ver">地図データ版数</param>
        /// <param name="code">m7g.ver</param>
        /// <returns>0:一致</returns>
        [DllImport("libNavCX", EntryPoint = "fs_nav_SDCpyGrdMak")]
        public static extern int fs_nav_SDCpyGrdMak(byte[] cid, string map_ver, byte[] code);

    }
}
