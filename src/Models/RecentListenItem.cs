namespace Talrovik.Models
{
    /// <summary>
    /// 最近在听列表项（调用方目前只转发列表，不读取任何字段）
    /// </summary>
    public class RecentListenItem
    {
    }
}
