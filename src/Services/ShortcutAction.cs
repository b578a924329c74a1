/*
 * Enumerates the actions a keyboard shortcut can trigger, covering file operations, navigation,
 * search and window control.
 */
namespace Talrovik.Services
{
    /// <summary>
    /// 快捷键动作
    /// </summary>
    public enum ShortcutAction
    {
        /// <summary>
        /// None is the first member, so it is the default value of the enum.
        /// </summary>
        None,
        Open,
        Delete,
        Copy,
        Paste,
        Cut,
        SelectAll,
        Rename,
        ShowInfo,
        Duplicate,
        Star,
        GoBack,
        GoForward,
        GoToParent,
        Refresh,
        ToggleSidebar,
        Search,
        ClearSearch,
        NewWindow,
        CloseWindow,
        Minimize,
        Preferences,
        Quit
    }
}
