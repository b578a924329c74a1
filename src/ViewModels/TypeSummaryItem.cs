/*
 * Builds one display row for a file type category from an API TypeSummary. It takes the name,
 * colour and icon from FileTypeCategory and works out the type's share of total space.
 */
using System;
using Talrovik.Models;

namespace Talrovik.ViewModels;

/// <summary>
/// 文件类型统计项 ViewModel
/// </summary>
public class TypeSummaryItem
{
    public string Type { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public int Count { get; set; }
    public long Size { get; set; }
    public string SizeFormat { get; set; } = string.Empty;
    /// <summary>
    /// Keeps the API's own percent unchanged, apart from the locally computed Percent.
    /// </summary>
    public double ApiPercent { get; set; }
    /// <summary>
    /// A fraction from 0 to 1, which PercentValue scales to 0 to 100 for binding.
    /// </summary>
    public double Percent { get; set; }

    public string TypeName => Name;
    public string TypeColor => Color;

    /// <summary>
    /// 百分比数值（用于 UI 绑定）
    /// </summary>
    public double PercentValue => Percent * 100;

    /// <summary>
    /// 从 API 响应创建
    /// </summary>
    public static TypeSummaryItem FromTypeSummary(string type, TypeSummary summary, long totalSpace)
    {
        // Example: a Size of 250 with totalSpace 1000 gives 0.25, shown as 25. A totalSpace of
        // zero or less gives 0, which avoids dividing by zero.
        var percent = totalSpace > 0 ? (double)summary.Size / totalSpace : 0;

        return new TypeSummaryItem
        {
            Type = type,
            Name = FileTypeCategory.GetName(type),
            Color = FileTypeCategory.GetColor(type),
            Icon = FileTypeCategory.GetIcon(type),
            Count = summary.Count,
            Size = summary.Size,
            SizeFormat = summary.SizeFormat,
            ApiPercent = summary.Percent,
            Percent = percent
        };
    }
}
