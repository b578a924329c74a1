namespace Talrovik.ViewModels
{
    /// <summary>
    /// 视图模式
    /// </summary>
    public enum ViewMode
    {
        /// <summary>
        /// List is the default view.
        /// </summary>
        List,
        Grid
    }
}
