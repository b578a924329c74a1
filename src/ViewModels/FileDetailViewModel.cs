/*
 * Holds the state behind a property view for one FileNode. LoadFileDetailsAsync first shows the
 * node it is given, then swaps in the copy returned by IFileService.GetFileInfoAsync when that
 * call succeeds. The read-only *Display properties turn the node's fields into text. The remarks,
 * rating and star commands write through the service and then change the same node in place.
 * Because those edits do not reassign FileNode, each command raises the one display property it
 * affects, and service errors land in ErrorMessage instead of being thrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

/// <summary>
/// 文件详情视图模型
/// </summary>
public partial class FileDetailViewModel : ObservableObject
{
    private readonly IFileService _fileService;

    [ObservableProperty]
    private FileNode? _fileNode;

    [ObservableProperty]
    private string _windowTitle = "文件属性";

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isEditingRemarks;

    [ObservableProperty]
    private string _editableRemarks = string.Empty;

    [ObservableProperty]
    private int _editableRating;

    public FileDetailViewModel(IFileService fileService)
    {
        _fileService = fileService;
    }

    /// <summary>
    /// Raising with an empty name tells bindings that every property changed, so all the computed
    /// *Display properties refresh whenever the node is replaced, since they have no notifications
    /// of their own.
    /// </summary>
    partial void OnFileNodeChanged(FileNode? value) => OnPropertyChanged(string.Empty);

    /// <summary>
    /// 加载文件详情
    /// </summary>
    public async Task LoadFileDetailsAsync(FileNode fileNode)
    {
        if (fileNode == null)
            return;

        // The passed node and its editable values are applied before the service call so the view
        // has data while IsLoading is true; if the call fails or returns no data, these values
        // stay.
        FileNode = fileNode;
        WindowTitle = $"属性 - {fileNode.FileName}";
        EditableRemarks = fileNode.Desc ?? string.Empty;
        EditableRating = fileNode.Rating;

        IsLoading = true;
        ErrorMessage = null;

        try
        {
            // 获取最新的文件信息
            var result = await _fileService.GetFileInfoAsync(fileNode.FileId);
            // Only a successful result with data replaces the node; an unsuccessful result that
            // throws nothing leaves ErrorMessage null.
            if (result.Success && result.Data != null)
            {
                FileNode = result.Data;
                EditableRemarks = result.Data.Desc ?? string.Empty;
                EditableRating = result.Data.Rating;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"加载文件详情失败: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 切换编辑备注模式
    /// </summary>
    [RelayCommand]
    private void ToggleEditRemarks()
    {
        IsEditingRemarks = !IsEditingRemarks;
    }

    /// <summary>
    /// 保存备注
    /// </summary>
    [RelayCommand]
    private async Task SaveRemarksAsync()
    {
        if (FileNode == null)
            return;

        try
        {
            var result = await _fileService.SetFileRemarksAsync(FileNode.FileId, EditableRemarks);
            if (result.Success)
            {
                // Desc is changed on the existing node rather than by reassigning FileNode, so
                // OnFileNodeChanged does not fire and DescDisplay must be raised by hand; editing
                // mode ends only after the service reports success.
                FileNode.Desc = EditableRemarks;
                OnPropertyChanged(nameof(DescDisplay));
                IsEditingRemarks = false;
            }
            else
            {
                ErrorMessage = "保存备注失败";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"保存备注失败: {ex.Message}";
        }
    }

    /// <summary>
    /// 取消编辑备注
    /// </summary>
    [RelayCommand]
    private void CancelEditRemarks()
    {
        if (FileNode != null)
        {
            // Discards unsaved text by restoring it from the node's Desc, which holds the last
            // loaded or saved value.
            EditableRemarks = FileNode.Desc ?? string.Empty;
        }
        IsEditingRemarks = false;
    }

    /// <summary>
    /// 保存评分
    /// </summary>
    [RelayCommand]
    private async Task SaveRatingAsync()
    {
        if (FileNode == null)
            return;

        try
        {
            var result = await _fileService.SetFileRatingAsync(FileNode.FileId, EditableRating);
            if (result.Success)
            {
                FileNode.Rating = EditableRating;
                OnPropertyChanged(nameof(RatingDisplay));
            }
            else
            {
                ErrorMessage = "保存评分失败";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"保存评分失败: {ex.Message}";
        }
    }

    /// <summary>
    /// 切换星标状态
    /// </summary>
    [RelayCommand]
    private async Task ToggleStarAsync()
    {
        if (FileNode == null)
            return;

        try
        {
            // The new status is computed before the call and written to the node only on success,
            // so a failed call leaves IsStarred unchanged.
            var newStarStatus = !FileNode.IsStarred;
            var result = await _fileService.StarFileAsync(FileNode.FileId, newStarStatus);
            if (result.Success)
            {
                FileNode.IsStarred = newStarStatus;
                OnPropertyChanged(nameof(StarStatusDisplay));
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"设置星标失败: {ex.Message}";
        }
    }

    // 计算属性
    public string FileTypeDisplay => FileNode?.IsDirectory == true ? "文件夹" : "文件";
    /// <summary>
    /// Prefers FileSizeFormatted when it is non-empty, falls back to FormattedSize, and shows 未知
    /// when there is no node or both are null.
    /// </summary>
    public string FileSizeDisplay => !string.IsNullOrEmpty(FileNode?.FileSizeFormatted) ? FileNode.FileSizeFormatted : FileNode?.FormattedSize ?? "未知";
    public string CreateTimeDisplay => FileNode?.CreateTime.ToString("yyyy-MM-dd HH:mm:ss") ?? "未知";
    public string ModifyTimeDisplay => FileNode?.ModifyTime.ToString("yyyy-MM-dd HH:mm:ss") ?? "未知";
    public string FileIdDisplay => FileNode?.FileId ?? "未知";
    public string PickCodeDisplay => FileNode?.PickCode ?? "未知";
    public string Sha1Display => FileNode?.Sha1 ?? "无";
    public string StarStatusDisplay => FileNode?.IsStarred == true ? "⭐ 已星标" : "☆ 未星标";
    public string DescDisplay => FileNode?.Desc ?? "无";
    /// <summary>
    /// A null node makes the lifted comparison false, so both no node and a rating of 0 show 未评分; a
    /// rating of 3 gives "3 星".
    /// </summary>
    public string RatingDisplay => FileNode?.Rating > 0 ? $"{FileNode.Rating} 星" : "未评分";
    public string FileCountDisplay => FileNode?.IsDirectory == true ? $"{FileNode.FileCount} 个文件" : "";
    public string FolderCountDisplay => FileNode?.IsDirectory == true ? $"{FileNode.FolderCount} 个文件夹" : "";
}
