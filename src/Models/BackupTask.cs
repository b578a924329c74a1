namespace Talrovik.Models;

/// <summary>
/// 备份类型
/// </summary>
public enum BackupType
{
    /// <summary>
    /// Explicit values start at 1, so a zero BackupType matches no member.
    /// </summary>
    WeChat = 1,    // 微信聊天记录
    Audio = 2,     // 微信语音文件
    Folder = 3     // 普通文件夹
}

/// <summary>
/// 备份频率
/// </summary>
public enum BackupFrequency
{
    Daily,   // 每天
    Weekly,  // 每周
    Monthly  // 每月
}

/// <summary>
/// 备份文件状态
/// </summary>
public enum BackupFileStatus
{
    /// <summary>
    /// Implicit values run 0 to 3 in declared order.
    /// </summary>
    Pending,     // 等待中
    InProgress,  // 进行中
    Success,     // 成功
    Failed       // 失败
}
