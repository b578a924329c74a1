/*
 * Holds the label list for a label-management view and keeps it in step with ILabelService.
 * LoadLabelsAsync is the central refresh: initialization, search, clear-search, refresh and a
 * successful edit all route through it, while add and delete patch the local collection directly.
 * Failures are caught and written to debug output, and TotalCount is reset from Labels.Count after
 * each successful change. ViewLabelFilesAsync loads nothing itself; it raises LabelFilesRequested
 * with the label's id, name and color for a subscriber.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

/// <summary>
/// 标签管理视图模型
/// </summary>
public partial class LabelManagerViewModel : ObservableObject
{
    private readonly ILabelService _labelService;

    /// <summary>
    /// 标签列表
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Label> _labels = new();

    /// <summary>
    /// 当前选中的标签
    /// </summary>
    [ObservableProperty]
    private Label? _selectedLabel;

    /// <summary>
    /// 是否正在加载
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// 搜索关键词
    /// </summary>
    [ObservableProperty]
    private string _searchKeyword = string.Empty;

    /// <summary>
    /// 标签总数
    /// </summary>
    [ObservableProperty]
    private int _totalCount;

    /// <summary>
    /// 预定义的颜色列表
    /// </summary>
    public ObservableCollection<string> PredefinedColors { get; } = new()
    {
        "#FF0000", "#FF7F00", "#FFFF00", "#00FF00", "#0000FF", "#4B0082", "#9400D3",
        "#FF1493", "#00CED1", "#FF6347", "#32CD32", "#FFD700"
    };

    /// <summary>
    /// 查看标签文件事件（供 View 订阅）
    /// </summary>
    public event EventHandler<(string LabelId, string LabelName, string LabelColor)>? LabelFilesRequested;

    public LabelManagerViewModel(ILabelService labelService)
    {
        _labelService = labelService;
    }

    /// <summary>
    /// 初始化
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadLabelsAsync();
    }

    /// <summary>
    /// 加载标签列表
    /// </summary>
    [RelayCommand]
    private async Task LoadLabelsAsync()
    {
        IsLoading = true;

        try
        {
            // A blank or whitespace-only keyword becomes null, so the service receives "no filter"
            // rather than an empty string.
            var keyword = string.IsNullOrWhiteSpace(SearchKeyword) ? null : SearchKeyword;
            // The call is made once with the fixed arguments 0 and 100, and TotalCount is later
            // taken from what came back, not from any total the service might report.
            var response = await _labelService.GetLabelListAsync(keyword, 0, 100);

            if (response.Success && response.Data != null)
            {
                // The list is cleared only after a successful response with data, so a failed load
                // keeps the previous labels on screen.
                Labels.Clear();
                // OrderBy is a stable sort, so labels with equal Sort values keep the order the
                // service returned.
                foreach (var label in response.Data.OrderBy(l => l.Sort))
                {
                    Labels.Add(label);
                }
                
                TotalCount = Labels.Count;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"加载标签列表失败: {ex.Message}");
        }
        finally
        {
            // Runs on success, failure and exception alike, so the loading flag cannot stay stuck
            // at true.
            IsLoading = false;
        }
    }

    /// <summary>
    /// 添加标签
    /// </summary>
    public async Task AddLabelAsync(string name, string color)
    {
        // A null or whitespace name is ignored without any call; the color is passed through
        // unchecked.
        if (string.IsNullOrWhiteSpace(name))
            return;

        try
        {
            var response = await _labelService.AddLabelAsync(name, color);
            if (response.Success && response.Data != null)
            {
                // The new label is appended at the end without re-sorting, so it may sit out of
                // Sort order until the next load.
                Labels.Add(response.Data);
                TotalCount = Labels.Count;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"添加标签失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 修改标签
    /// </summary>
    public async Task EditLabelAsync(Label label, string newName, string newColor)
    {
        if (label == null || string.IsNullOrWhiteSpace(newName))
            return;

        try
        {
            var response = await _labelService.UpdateLabelAsync(label.Id, newName, newColor);
            // Only a successful response updates the object and reloads; on failure the label
            // keeps its old name and color.
            if (response.Success)
            {
                // 更新本地列表
                label.Name = newName;
                label.Color = newColor;
                
                // 重新加载列表
                await LoadLabelsAsync();
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"修改标签失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 删除标签
    /// </summary>
    [RelayCommand]
    private async Task DeleteLabelAsync(Label? label)
    {
        if (label == null)
            return;

        try
        {
            var response = await _labelService.DeleteLabelAsync(label.Id);
            if (response.Success)
            {
                // Removal relies on Label equality, so the argument must match an item in Labels
                // or nothing is removed.
                Labels.Remove(label);
                TotalCount = Labels.Count;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"删除标签失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 搜索标签
    /// </summary>
    [RelayCommand]
    private async Task SearchAsync()
    {
        await LoadLabelsAsync();
    }

    /// <summary>
    /// 清除搜索
    /// </summary>
    [RelayCommand]
    private async Task ClearSearchAsync()
    {
        // Clearing the keyword first makes the reload below pass a null filter.
        SearchKeyword = string.Empty;
        await LoadLabelsAsync();
    }

    /// <summary>
    /// 刷新列表
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadLabelsAsync();
    }

    /// <summary>
    /// 查看标签文件
    /// </summary>
    [RelayCommand]
    private async Task ViewLabelFilesAsync(Label? label)
    {
        if (label == null)
            return;

        // Event handlers run synchronously inside Invoke, so an exception thrown by a subscriber
        // lands in the catch below.
        try
        {
            // 触发事件通知 View 层切换视图并加载标签文件
            LabelFilesRequested?.Invoke(this, (label.Id, label.Name, label.Color));
            await Task.Delay(100);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"查看标签文件失败: {ex.Message}");
        }
    }
}
