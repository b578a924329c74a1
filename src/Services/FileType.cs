namespace Talrovik.Services
{
    /// <summary>
    /// 按扩展名检测的文件类型
    /// </summary>
    public enum FileType
    {
        Unknown,
        Video,
        Audio,
        Image,
        Document,
        Archive,
        Text,
        Code,
        Executable
    }
}
