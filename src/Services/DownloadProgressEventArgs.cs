/*
 * Carries a download's byte counts and measured speed to progress event handlers as plain settable
 * values.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Talrovik.Models;
using Serilog;

namespace Talrovik.Services;

/// <summary>
/// 下载进度事件参数
/// </summary>
public class DownloadProgressEventArgs : EventArgs
{
    public long DownloadedBytes { get; set; }
    public long TotalBytes { get; set; }
    public double SpeedBytesPerSecond { get; set; }
}
