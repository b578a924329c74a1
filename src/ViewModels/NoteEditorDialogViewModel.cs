/*
 * Drives a dialog for creating or editing a note through the injected notes service. The host
 * registers a close callback, then calls one of the two initializers. Both load the category list,
 * and edit mode then fetches the note to fill its content and matching category. The Save command
 * checks the content, creates or updates the note, and on success sets DialogResult and runs the
 * close callback; Cancel closes with a false result. Failures are reported through ErrorMessage
 * instead of being thrown.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

/// <summary>
/// 记事编辑弹窗ViewModel
/// </summary>
public partial class NoteEditorDialogViewModel : ObservableObject
{
    private readonly INotesService _notesService;

    /// <summary>
    /// 是否为编辑模式
    /// </summary>
    public bool IsEditMode { get; private set; }

    /// <summary>
    /// 待编辑的记事ID
    /// </summary>
    public long? NoteId { get; private set; }

    /// <summary>
    /// 记事内容
    /// </summary>
    [ObservableProperty]
    private string _content = string.Empty;

    /// <summary>
    /// 选中的分类
    /// </summary>
    [ObservableProperty]
    private NoteCategory? _selectedCategory;

    /// <summary>
    /// 分类列表
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<NoteCategory> _categories = new();

    /// <summary>
    /// 是否显示加载中
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// 错误消息
    /// </summary>
    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// 弹窗结果
    /// </summary>
    public bool DialogResult { get; private set; }

    /// <summary>
    /// 关闭弹窗的回调
    /// </summary>
    private Action? _closeAction;

    public NoteEditorDialogViewModel(INotesService notesService)
    {
        _notesService = notesService;
    }

    /// <summary>
    /// 设置关闭动作
    /// </summary>
    /// <param name="closeAction">关闭动作</param>
    public void SetCloseAction(Action closeAction)
    {
        // Used by CloseDialogAsync; if it is never set, Save and Cancel still set DialogResult but
        // nothing closes the dialog.
        _closeAction = closeAction;
    }

    /// <summary>
    /// 初始化新建模式
    /// </summary>
    public async Task InitializeForCreateAsync()
    {
        IsEditMode = false;
        NoteId = null;
        // Clears any content from an earlier initialization so create mode starts empty.
        Content = string.Empty;
        await LoadCategoriesAsync();
    }

    /// <summary>
    /// 初始化编辑模式
    /// </summary>
    /// <param name="noteId">记事ID</param>
    public async Task InitializeForEditAsync(long noteId)
    {
        IsEditMode = true;
        NoteId = noteId;
        // Categories must load first, because LoadNoteDetailAsync looks up the note's Cid in
        // Categories; in the reverse order the lookup would find nothing and the first category
        // would stay selected.
        await LoadCategoriesAsync();
        await LoadNoteDetailAsync(noteId);
    }

    /// <summary>
    /// 加载分类列表
    /// </summary>
    private async Task LoadCategoriesAsync()
    {
        try
        {
            var categories = await _notesService.GetCategoriesAsync();
            if (categories != null)
            {
                // Clearing before refilling stops repeated initialization from adding duplicates;
                // a null result leaves the existing list and selection untouched.
                Categories.Clear();
                // 过滤掉 cid=-25、-15、-10 的分类
                foreach (var category in categories)
                {
                    // 过滤掉 API 返回的虚拟分类
                    if (category.Cid == "-25" || category.Cid == "-15" || category.Cid == "-10")
                    {
                        continue;
                    }
                    Categories.Add(category);
                }

                // 默认选中第一个分类
                if (Categories.Count > 0)
                {
                    // In edit mode, LoadNoteDetailAsync later replaces this default when the
                    // note's Cid matches a listed category.
                    SelectedCategory = Categories[0];
                }
            }
        }
        catch (Exception)
        {
            ErrorMessage = "加载分类失败";
        }
    }

    /// <summary>
    /// 加载记事详情
    /// </summary>
    private async Task LoadNoteDetailAsync(long noteId)
    {
        try
        {
            IsLoading = true;

            var (note, error) = await _notesService.GetNoteDetailAsync(noteId, null);
            if (note?.Info != null)
            {
                Content = note.Info.Content ?? string.Empty;

                // 设置分类
                if (!string.IsNullOrEmpty(note.Info.Cid))
                {
                    // If no listed category matches, the default first category stays selected.
                    var category = Categories.FirstOrDefault(c => c.Cid == note.Info.Cid);
                    if (category != null)
                    {
                        SelectedCategory = category;
                    }
                }
            }
            else
            {
                // Uses the service's error text when it gives one, otherwise a generic message.
                ErrorMessage = error ?? "加载记事详情失败";
            }
        }
        catch (Exception)
        {
            ErrorMessage = "加载记事详情失败";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 保存命令
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            // 验证输入
            if (string.IsNullOrWhiteSpace(Content))
            {
                ErrorMessage = "内容不能为空";
                return;
            }

            IsLoading = true;
            ErrorMessage = string.Empty;

            bool success;
            // For example, a Cid of "12" gives 12, while no selection or a non-numeric Cid gives
            // 0. The value is computed in both modes but only passed when creating a note.
            int cid = int.TryParse(SelectedCategory?.Cid ?? "0", out var cidValue) ? cidValue : 0;

            // Edit mode without a NoteId falls through to creating a new note.
            if (IsEditMode && NoteId.HasValue)
            {
                // 更新记事 - 移除分类更新,分类只能在新建时设置
                success = await _notesService.UpdateNoteAsync(NoteId.Value, "", Content);
            }
            else
            {
                // 创建记事
                success = await _notesService.CreateNoteAsync("", Content, cid);
            }

            if (success)
            {
                DialogResult = true;
                // The dialog closes only on success; on failure it stays open and shows the
                // message so the user can retry.
                await CloseDialogAsync();
            }
            else
            {
                ErrorMessage = "保存失败，请重试";
            }
        }
        catch (Exception)
        {
            ErrorMessage = "保存时发生错误";
        }
        finally
        {
            // This also runs after the empty-content return, where IsLoading was never set to
            // true.
            IsLoading = false;
        }
    }

    /// <summary>
    /// 取消命令
    /// </summary>
    [RelayCommand]
    private async Task CancelAsync()
    {
        DialogResult = false;
        await CloseDialogAsync();
    }

    /// <summary>
    /// 关闭弹窗
    /// </summary>
    private async Task CloseDialogAsync()
    {
        _closeAction?.Invoke();
        // The close callback runs synchronously; awaiting a completed task only gives the method
        // its async form.
        await Task.CompletedTask;
    }
}
