/*
 * Plain data holders for starting an upload, with no behavior of their own. The credentials type
 * carries the object-storage target and temporary keys, callback data for the upload, and the
 * quick-upload outcome. The response wraps a success flag, an error, the resulting identifiers and
 * optional credentials. UserKeyInfo pairs a user key with a user id.
 */
using System.Collections.Generic;

namespace Talrovik.Models;

/// <summary>
/// OSS上传凭证
/// </summary>
public class OSSUploadCredentials
{
    public string AccessKeyId { get; set; }
    public string AccessKeySecret { get; set; }
    public string SecurityToken { get; set; }
    public string Bucket { get; set; }
    public string Object { get; set; }
    public string Endpoint { get; set; }

    // 回调相关
    public string CallbackUrl { get; set; }
    /// <summary>
    /// Callback text and variables are kept both as raw strings and, for the variables, as a
    /// dictionary. Callers choose which form to use.
    /// </summary>
    public string CallbackBody { get; set; }
    public Dictionary<string, string> CallbackVars { get; set; }
    public string PickCode { get; set; }
    public string Callback { get; set; }
    public string CallbackVar { get; set; }

    // 秒传相关
    public bool IsQuickUpload { get; set; }
    public string QuickUploadMessage { get; set; }
    public string FileSHA1 { get; set; }
    public long FileSize { get; set; }
}

/// <summary>
/// 上传初始化响应
/// </summary>
public class UploadInitResponse
{
    /// <summary>
    /// When Success is false, ErrorMessage explains why, and OSSCredentials may be null. Check it
    /// before reading the fields.
    /// </summary>
    public bool Success { get; set; }
    public string ErrorMessage { get; set; }
    public bool IsQuickUpload { get; set; }
    public string FileId { get; set; }
    public string PickCode { get; set; }
    public OSSUploadCredentials OSSCredentials { get; set; }
}

/// <summary>
/// 用户验证密钥信息
/// </summary>
public class UserKeyInfo
{
    public string UserKey { get; set; }
    public string UserId { get; set; }
}
