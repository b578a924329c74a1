/*
 * Enumerates link kinds: a 115 share, magnet, ed2k, plain HTTP download, or Unknown.
 */
namespace Talrovik.Services
{
    /// <summary>
    /// 链接类型
    /// </summary>
    public enum LinkType
    {
        Share115,
        Magnet,
        Ed2k,
        HttpDownload,
        Unknown
    }
}
