/*
 * Lets a dialog edit one file's rating and remembers the rating it started with, so HasChanges
 * tells whether there is anything to save. SetRating takes a string command parameter and accepts
 * only 0 to 5. OnRatingChanged re-raises HasChanges so bindings update. SaveAsync sends the rating
 * through the file service, writes it back into the FileNode, resets the original value and shows
 * a notification. It returns true when nothing changed or the save succeeded, and false on any
 * failure.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;
using System.Threading.Tasks;

namespace Talrovik.ViewModels;

/// <summary>
/// 文件评分弹窗 ViewModel
/// </summary>
public partial class RateFileDialogViewModel : ObservableObject
{
    private readonly IFileService _fileService;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// This node is updated in place after a successful save, so other holders of it see the new
    /// rating.
    /// </summary>
    private readonly FileNode _file;
    
    // 文件信息
    [ObservableProperty]
    private string _fileName = string.Empty;
    
    [ObservableProperty]
    private int _rating;
    
    [ObservableProperty]
    private int _originalRating;
    
    [ObservableProperty]
    private bool _isSaving;
    
    /// <summary>
    /// 是否有变更
    /// </summary>
    public bool HasChanges => Rating != OriginalRating;

    public RateFileDialogViewModel(
        IFileService fileService,
        INotificationService notificationService,
        FileNode file)
    {
        _fileService = fileService;
        _notificationService = notificationService;
        _file = file;
        
        FileName = file.FileName;
        Rating = file.Rating;
        // Both start equal, so HasChanges stays false until a different value is picked.
        OriginalRating = file.Rating;
    }
    
    /// <summary>
    /// 设置评分
    /// </summary>
    [RelayCommand]
    private void SetRating(string ratingStr)
    {
        // Non-numeric or out-of-range parameters, e.g. "7" or "-1", are ignored and leave Rating
        // unchanged.
        if (int.TryParse(ratingStr, out var rating) && rating >= 0 && rating <= 5)
        {
            Rating = rating;
        }
    }
    
    /// <summary>
    /// 评分变更时通知 HasChanges
    /// </summary>
    partial void OnRatingChanged(int value)
    {
        OnPropertyChanged(nameof(HasChanges));
    }
    
    /// <summary>
    /// 保存评分
    /// </summary>
    [RelayCommand]
    private async Task<bool> SaveAsync()
    {
        if (!HasChanges)
        {
            // An unchanged rating counts as success without calling the service.
            return true;
        }
        
        IsSaving = true;
        
        try
        {
            var result = await _fileService.SetFileRatingAsync(_file.FileId, Rating);
            // A rejected result is thrown so that it reaches the same catch path as a service
            // exception. A null error message falls back to the default text.
            if (!result.Success)
                throw new InvalidOperationException(result.ErrorMessage ?? "服务器未接受评分");
            
            // 更新文件节点
            _file.Rating = Rating;
            
            // 更新原始值
            OriginalRating = Rating;
            
            // A rating of 0 is reported as a cleared rating.
            if (Rating == 0)
            {
                _notificationService.ShowSuccess("已清除评分");
            }
            else
            {
                _notificationService.ShowSuccess($"已设置为 {Rating} 星");
            }
            
            return true;
        }
        catch (Exception ex)
        {
            // The notification is guarded so that a failure while showing it cannot escape, and
            // the method still returns false.
            try { _notificationService.ShowError($"保存评分失败: {ex.Message}"); } catch { }
            return false;
        }
        finally
        {
            IsSaving = false;
        }
    }
}
