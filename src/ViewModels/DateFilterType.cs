/*
 * Enumerates date ranges for filtering, from no limit to the last 30 days.
 */
namespace Talrovik.ViewModels
{
    /// <summary>
    /// 日期筛选类型
    /// </summary>
    public enum DateFilterType
    {
        All,
        Today,
        Last7Days,
        Last30Days
    }
}
