/*
 * Holds paged list results as plain data: operation records with their groups, a total and a
 * more-pages flag, and recycle-bin items with a total, offset, limit and an RbPass string. Lists
 * start out empty rather than null.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Talrovik.Models;

namespace Talrovik.Services;

/// <summary>
/// 操作列表响应
/// </summary>
public class OperationListResponse
{
    public List<OperationRecord> Records { get; set; } = new();
    public List<OperationRecordGroup> Groups { get; set; } = new();
    public int TotalCount { get; set; }
    public bool HasMore { get; set; }
}

/// <summary>
/// 回收站列表响应
/// </summary>
public class RecycleBinListResponse
{
    public List<RecycleBinItem> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int Offset { get; set; }
    public int Limit { get; set; }
    public string RbPass { get; set; } = string.Empty;
}
