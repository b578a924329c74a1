/*
 * Enumerates playback loop modes; None, the first member, is the default value.
 */
namespace Talrovik.ViewModels
{
    /// <summary>
    /// 循环模式
    /// </summary>
    public enum LoopMode
    {
        None,
        Single,
        List,
        Shuffle
    }
}
