namespace mapUpdate
{
    /// <summary>
    /// 差分更新zipファイル情報 (common.dicDiffZip の型。差分更新は未使用)
    /// </summary>
    public class DiffZip
    {
    }
}
