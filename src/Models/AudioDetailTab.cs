/*
 * Names the two tabs an audio detail page can show.
 */
namespace Talrovik.Models
{
    /// <summary>
    /// 音频详情页标签枚举
    /// </summary>
    public enum AudioDetailTab
    {
        /// <summary>
        /// Implicitly 0, so this is the default of an unset value.
        /// </summary>
        RelatedFiles,
        SubCollections
    }
}
