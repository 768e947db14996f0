/*
 * Declares three entry points of the native library libRdCIDinfo through P/Invoke. Each array is
 * passed as a caller-allocated buffer, and each function returns an int.
 */
using System.Runtime.InteropServices;

namespace mapUpdate
{
    public class libRdCIDinfo
    {
        [DllImport("libRdCIDinfo")]
        public static extern int scan_ATPCards(byte[] ATPCardsPath);
        [DllImport("libRdCIDinfo")]
        public static extern int ATPSDCid(int disknum, byte[] cid, uint[ ] retryCnt, byte[] cotroller);
        [DllImport("libRdCIDinfo")]
        public static extern int mountATPCid(int disknum, byte[] cid, uint[] retryCnt, byte[] cotroller);
    }
}
