using System;
using System.Diagnostics;

namespace Talrovik.Services;

/// <summary>
/// 正在监控的操作
/// </summary>
public class PerformanceOperationRecord
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public DateTime StartTime { get; set; }
    public Stopwatch Stopwatch { get; } = new();
}
