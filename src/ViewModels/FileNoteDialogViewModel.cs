/*
 * Backs a dialog that edits the note of one FileNode through IFileNoteService and reports save and
 * delete outcomes through INotificationService. The constructor seeds the text from the node's
 * existing Note, and InitializeAsync fetches from the service only when that note is blank.
 * NoteText is compared with OriginalNote to decide whether a save is needed, and the 500-character
 * limit is checked before any service call. Each successful load, save or delete also writes the
 * result into the node passed in, so the caller's reference carries the current note.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

/// <summary>
/// 备注对话框 ViewModel
/// </summary>
public partial class FileNoteDialogViewModel : ObservableObject
{
    private readonly IFileNoteService _fileNoteService;
    private readonly INotificationService _notificationService;
    private readonly FileNode _file;

    /// <summary>
    /// 最大字符数
    /// </summary>
    public int MaxCharacters => 500;

    [ObservableProperty]
    private string _noteText = string.Empty;

    [ObservableProperty]
    private string _originalNote = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isSaving;

    [ObservableProperty]
    private string _fileName = string.Empty;

    [ObservableProperty]
    private int _characterCount;

    /// <summary>
    /// 是否有变化
    /// </summary>
    public bool HasChanges => NoteText != OriginalNote;

    /// <summary>
    /// 备注是否有效
    /// </summary>
    public bool IsNoteValid => NoteText.Length <= MaxCharacters;

    public FileNoteDialogViewModel(
        IFileNoteService fileNoteService,
        INotificationService notificationService,
        FileNode file)
    {
        _fileNoteService = fileNoteService;
        _notificationService = notificationService;
        _file = file;

        FileName = file.FileName;
        NoteText = file.Note ?? string.Empty;
        // OriginalNote starts equal to the text, so a freshly opened dialog reports no changes.
        OriginalNote = NoteText;
        CharacterCount = NoteText.Length;
    }

    /// <summary>
    /// 初始化数据
    /// </summary>
    public async Task InitializeAsync()
    {
        // 如果文件对象中已经包含备注，直接使用；否则尝试从服务获取
        if (string.IsNullOrWhiteSpace(_file.Note))
        {
            await LoadNoteAsync();
        }
    }

    /// <summary>
    /// 加载备注
    /// </summary>
    [RelayCommand]
    private async Task LoadNoteAsync()
    {
        IsLoading = true;
        try
        {
            var result = await _fileNoteService.GetFileNoteAsync(_file.FileId);
            // A successful call with null data changes nothing. A failed call is only written to
            // debug output, and the dialog stays usable with the text it already had.
            if (result.Success && result.Data != null)
            {
                NoteText = result.Data;
                OriginalNote = result.Data;
                // 同步更新到 FileNode
                _file.Note = result.Data;
                CharacterCount = NoteText.Length;
            }
            else if (!result.Success)
            {
                // 加载失败不影响使用，可能是备注为空
                System.Diagnostics.Debug.WriteLine($"[FileNoteDialogViewModel] 加载备注失败: {result.ErrorMessage}");
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[FileNoteDialogViewModel] 加载备注异常: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 保存备注
    /// </summary>
    [RelayCommand]
    private async Task<bool> SaveNoteAsync()
    {
        // Validation runs first, so a 501-character note is rejected with false and no service
        // call; an unchanged note then returns true without contacting the service.
        if (!IsNoteValid)
        {
            _notificationService.ShowError($"备注内容不能超过{MaxCharacters}字", 3);
            return false;
        }

        // 如果内容没有变化，直接返回成功
        if (!HasChanges)
        {
            return true;
        }

        IsSaving = true;
        try
        {
            var result = await _fileNoteService.SetFileNoteAsync(_file.FileId, NoteText);
            if (result.Success)
            {
                // 同步更新到 FileNode 对象，这样父窗口可以通过引用获取到最新备注
                _file.Note = NoteText;
                // Resetting the baseline to the saved text makes HasChanges false until the next
                // edit.
                OriginalNote = NoteText;
                _notificationService.ShowSuccess("备注已保存", 3);
                return true;
            }
            else
            {
                _notificationService.ShowError($"保存备注失败: {result.ErrorMessage ?? "未知错误"}", 3);
                return false;
            }
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"保存备注异常: {ex.Message}", 3);
            return false;
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// 删除备注
    /// </summary>
    [RelayCommand]
    private async Task DeleteNoteAsync()
    {
        // Whitespace counts as empty here: with NoteText "  " and OriginalNote "" nothing is sent
        // to the service.
        if (string.IsNullOrWhiteSpace(NoteText) && string.IsNullOrWhiteSpace(OriginalNote))
        {
            return;
        }

        IsSaving = true;
        try
        {
            var result = await _fileNoteService.DeleteFileNoteAsync(_file.FileId);
            if (result.Success)
            {
                // The text, baseline and node are cleared only after the service confirms
                // deletion; on failure they keep their values.
                NoteText = string.Empty;
                OriginalNote = string.Empty;
                // 同步更新到 FileNode 对象
                _file.Note = string.Empty;
                CharacterCount = 0;
                _notificationService.ShowSuccess("备注已删除", 3);
            }
            else
            {
                _notificationService.ShowError($"删除备注失败: {result.ErrorMessage ?? "未知错误"}", 3);
            }
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"删除备注异常: {ex.Message}", 3);
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// 清空备注文本
    /// </summary>
    [RelayCommand]
    private void ClearNote()
    {
        // Only clears the local text; nothing is removed from the service until a save or delete
        // command runs, and HasChanges becomes true if a note existed.
        NoteText = string.Empty;
        CharacterCount = 0;
    }

    partial void OnNoteTextChanged(string value)
    {
        // Keeps the counter in step with every assignment to NoteText, including edits from the
        // view. It also re-raises HasChanges and IsNoteValid, which are computed and have no
        // setters of their own.
        CharacterCount = value?.Length ?? 0;
        OnPropertyChanged(nameof(HasChanges));
        OnPropertyChanged(nameof(IsNoteValid));
    }
}
