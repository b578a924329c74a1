/*
 * Holds the settings a filter and sort dialog edits: sort order, file-type filter, an optional
 * date range, folder pinning, view mode and hidden mode. Each field becomes a change-notifying
 * property through the toolkit's source generator, and each command sets these properties from
 * view parameters. The date filter counts as active only after ApplyDateFilter runs with both ends
 * set. IsConfirmed records whether Confirm or Cancel ran last.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using System;

namespace Talrovik.ViewModels;

/// <summary>
/// 过滤和排序面板的ViewModel
/// </summary>
public partial class FilterPanelDialogViewModel : ObservableObject
{
    [ObservableProperty]
    private FileSortOption _selectedSortOption = FileSortOption.DateDescending;

    [ObservableProperty]
    private FileTypeFilterExtended _selectedFileFilter = FileTypeFilterExtended.All;

    [ObservableProperty]
    private DateTime? _startDate = null;

    [ObservableProperty]
    private DateTime? _endDate = null;

    [ObservableProperty]
    private bool _isFolderPinnedToTop = true;

    /// <summary>
    /// Not recomputed when StartDate or EndDate change; only ApplyDateFilter, ClearDateFilter and
    /// ResetAll set it.
    /// </summary>
    [ObservableProperty]
    private bool _hasDateFilter = false;

    [ObservableProperty]
    private ViewMode _currentViewMode = ViewMode.List;

    /// <summary>
    /// 是否为隐藏版块模式
    /// </summary>
    [ObservableProperty]
    private bool _isHiddenModeEnabled = false;

    /// <summary>
    /// 指示用户是否确认了对话框
    /// </summary>
    public bool IsConfirmed { get; internal set; } = false;

    /// <summary>
    /// 选择排序选项命令
    /// </summary>
    [RelayCommand]
    private void SelectSortOption(object? parameter)
    {
        // 支持直接传入枚举值或数值字符串
        if (parameter is string strParam && int.TryParse(strParam, out var intParam))
        {
            // A string such as "2" is parsed and cast to the enum by its numeric value; a
            // parameter of any other type leaves the selection unchanged.
            SelectedSortOption = (FileSortOption)intParam;
        }
        else if (parameter is FileSortOption sortOption)
        {
            SelectedSortOption = sortOption;
        }
    }

    /// <summary>
    /// 选择文件类型过滤命令
    /// </summary>
    [RelayCommand]
    private void SelectFileFilter(object? parameter)
    {
        // 支持直接传入枚举值或数值字符串
        if (parameter is string strParam && int.TryParse(strParam, out var intParam))
        {
            SelectedFileFilter = (FileTypeFilterExtended)intParam;
        }
        else if (parameter is FileTypeFilterExtended filter)
        {
            SelectedFileFilter = filter;
        }
    }

    /// <summary>
    /// 应用日期过滤命令
    /// </summary>
    [RelayCommand]
    private void ApplyDateFilter()
    {
        // For example, a set StartDate with a null EndDate gives false.
        HasDateFilter = StartDate.HasValue && EndDate.HasValue;
    }

    /// <summary>
    /// 清除日期过滤命令
    /// </summary>
    [RelayCommand]
    private void ClearDateFilter()
    {
        StartDate = null;
        EndDate = null;
        HasDateFilter = false;
    }

    /// <summary>
    /// 切换视图模式命令
    /// </summary>
    [RelayCommand]
    private void ToggleViewMode()
    {
        // Flips between List and Grid; any mode other than List switches to List.
        CurrentViewMode = CurrentViewMode == ViewMode.List ? ViewMode.Grid : ViewMode.List;
    }

    /// <summary>
    /// 选择视图模式命令
    /// </summary>
    [RelayCommand]
    private void SelectViewMode(object? parameter)
    {
        // Unlike the other selectors, the string is parsed by enum name, such as "Grid"; a
        // parameter that is not a string leaves the mode unchanged.
        if (parameter is string strParam && Enum.TryParse<ViewMode>(strParam, out var mode))
        {
            CurrentViewMode = mode;
        }
    }

    /// <summary>
    /// 确认命令
    /// </summary>
    [RelayCommand]
    private void Confirm()
    {
        IsConfirmed = true;
    }

    /// <summary>
    /// 取消命令
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        IsConfirmed = false;
    }

    /// <summary>
    /// 重置所有过滤和排序设置
    /// </summary>
    [RelayCommand]
    private void ResetAll()
    {
        // Uses the same values as the field initializers, so a reset dialog matches a newly
        // constructed one.
        SelectedSortOption = FileSortOption.DateDescending;
        SelectedFileFilter = FileTypeFilterExtended.All;
        StartDate = null;
        EndDate = null;
        HasDateFilter = false;
        CurrentViewMode = ViewMode.List;
        IsFolderPinnedToTop = true;
        IsHiddenModeEnabled = false;
    }
}
