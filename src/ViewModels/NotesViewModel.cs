/*
 * Shows a paged list of notes with search, category filtering, create, edit, view and delete,
 * behind an optional security-key check. InitializeAsync runs the check, and notes and then
 * categories load only when it passes or is not needed. Notes and categories can arrive in either
 * order, so FillCategoryName runs on each note as it is added and again over every loaded note
 * once categories arrive, both using _categoryNameMap. Search and category filtering replace the
 * list with one page and set _isFiltered, which stops LoadMore paging until a page-zero load
 * clears it. The dialogs open over the desktop main window, and the list is then reloaded or
 * trimmed locally.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;

namespace Talrovik.ViewModels
{
    /// <summary>
    /// 记事列表 ViewModel
    /// </summary>
    public partial class NotesViewModel : ObservableObject
    {
        /// <summary>
        /// Every note fetch, category fetch, search and delete goes through this service.
        /// </summary>
        private readonly INotesService _notesService;

        /// <summary>
        /// Page-zero loads, search and filtering replace this collection; later pages are appended
        /// to it.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<NoteItem> _notes = new();

        [ObservableProperty]
        private ObservableCollection<NoteCategory> _categories = new();

        [ObservableProperty]
        private NoteItem? _selectedNote;

        [ObservableProperty]
        private NoteCategory? _selectedCategory;

        [ObservableProperty]
        private string _searchKeyword = string.Empty;

        [ObservableProperty]
        private bool _isLoading;

        /// <summary>
        /// Overwritten from each response's Count and decremented when a note is removed locally.
        /// LoadMoreAsync compares it with Notes.Count to decide whether another page exists.
        /// </summary>
        [ObservableProperty]
        private int _totalCount;

        /// <summary>
        /// Zero-based page index. The request offset is page times PageSize, so page 2 starts at
        /// item 60.
        /// </summary>
        private int _currentPage;
        /// <summary>
        /// True while the list holds search or category results. LoadMoreAsync then does nothing,
        /// and a successful page-zero load clears it.
        /// </summary>
        private bool _isFiltered;
        private const int PageSize = 30;

        // 安全密钥服务
        private readonly ISecurityKeyService? _securityKeyService;
        /// <summary>
        /// Set once the security check passes, so InitializeAsync does not repeat it. The path
        /// without a key service never sets it, so on that path each InitializeAsync call reloads
        /// the data.
        /// </summary>
        private bool _securityChecked;

        /// <summary>
        /// 分类 ID -> 名称 映射（主加载列表时也需要补 CategoryName）
        /// </summary>
        private readonly Dictionary<string, string> _categoryNameMap = new();

        /// <summary>
        /// The key service is optional. When it is null, data loads with no security check.
        /// </summary>
        public NotesViewModel(INotesService notesService, ISecurityKeyService? securityKeyService = null)
        {
            _notesService = notesService;
            _securityKeyService = securityKeyService;
            _currentPage = 0; // 服务端从0开始算第一页
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public async Task InitializeAsync()
        {
            // Stays false after a cancelled key dialog, so a later InitializeAsync shows the
            // dialog again.
            if (!_securityChecked)
            {
                await CheckSecurityAndLoadDataAsync();
            }
        }

        [RelayCommand]
        private async Task LoadNotesAsync()
        {
            try
            {
                IsLoading = true;
                // The offset is computed from the current page index. The first argument is passed
                // through as it stands.
                var response = await _notesService.GetNotesListAsync(7, _currentPage * PageSize, PageSize);

                if (response?.State == true)
                {
                    if (response.Data?.List != null)
                    {
                        // Page zero replaces the list and ends any filtered view. Other pages
                        // append, so loading the same page twice would duplicate items.
                        if (_currentPage == 0)
                        {
                            Notes.Clear();
                            _isFiltered = false;
                        }

                        foreach (var note in response.Data.List)
                        {
                            // Category names are filled before adding, so items bound in the view
                            // already carry a name; if categories are not loaded yet, the fallback
                            // name is set here and replaced once categories load.
                            FillCategoryName(note);
                            Notes.Add(note);
                        }

                        // The count from the latest page replaces the previous one rather than
                        // being added to it.
                        TotalCount = response.Data.Count;
                    }
                }
            }
            catch (Exception ex)
            {
                // Silently handle loading errors
                _ = ex;
            }
            finally
            {
                // Runs even after a caught exception, so the loading indicator always resets.
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task LoadCategoriesAsync()
        {
            try
            {
                var categories = await _notesService.GetCategoriesAsync();
                if (categories != null)
                {
                    Categories.Clear();
                    // Both are cleared only when the service returns a list. A null result leaves
                    // the previous categories and map in place.
                    _categoryNameMap.Clear();

                    // 添加"全部"分类
                    Categories.Add(new NoteCategory { Cid = "-1", Name = "全部", Count = 0 });

                    // The synthetic entry added above is never put in the map, so only categories
                    // from the service resolve names.
                    foreach (var category in categories)
                    {
                        Categories.Add(category);
                        // 构建 ID -> 名称 映射
                        if (!string.IsNullOrEmpty(category.Cid) && !string.IsNullOrEmpty(category.Name))
                        {
                            _categoryNameMap[category.Cid] = category.Name;
                        }
                    }

                    // 分类加载后，刷新已加载的记录列表中的分类名称
                    foreach (var note in Notes)
                    {
                        // Notes loaded before the categories arrived get names here; a fallback
                        // name set earlier is cleared so FillCategoryName looks it up in the map.
                        if (note.Info != null && note.Info.CategoryName == GetDefaultCategoryName(note.Info.Cid))
                        {
                            note.Info.CategoryName = string.Empty;
                        }
                        // Notes with a null Info are skipped inside FillCategoryName. Names that
                        // came from the API are kept as they are.
                        FillCategoryName(note);
                    }
                }
            }
            catch (Exception ex)
            {
                // Silently handle category loading errors
                _ = ex;
            }
        }

        /// <summary>
        /// 补全记录的分类名称（先从 API 返回值取，再查本地映射，最后兜底默认名）
        /// </summary>
        private void FillCategoryName(NoteItem note)
        {
            // Lookup order: an existing non-empty name wins, then the map, then the fixed
            // fallback. Once a name is set, this method never changes it.
            if (note?.Info == null) return;

            // 如果已有分类名称，直接返回
            if (!string.IsNullOrEmpty(note.Info.CategoryName)) return;

            // 尝试从本地映射中查找
            var cid = note.Info.Cid;
            // A null or empty cid skips the map and falls through to the fallback, which gives
            // "未分类" because null matches no case. For example, cid "-10" that is missing from the
            // map gets "云收藏".
            if (!string.IsNullOrEmpty(cid) && _categoryNameMap.TryGetValue(cid, out var categoryName))
            {
                note.Info.CategoryName = categoryName;
                return;
            }

            // 兜底：使用默认分类名
            note.Info.CategoryName = GetDefaultCategoryName(cid);
        }

        /// <summary>
        /// 获取默认分类名称
        /// </summary>
        private static string GetDefaultCategoryName(string? cid)
        {
            // Fixed names for a few special cids; any other cid, including null, maps to "未分类".
            // LoadCategoriesAsync also uses this to recognise a name that was only a fallback.
            return cid switch
            {
                "0" => "全部",
                "-25" => "瞬间",
                "-10" => "云收藏",
                "-15" => "消息备忘",
                _ => "未分类"
            };
        }

        [RelayCommand]
        private async Task SearchAsync()
        {
            try
            {
                // A blank or whitespace keyword means no search. The page resets to zero and the
                // full list reloads.
                if (string.IsNullOrWhiteSpace(SearchKeyword))
                {
                    // 重新加载所有记事
                    _currentPage = 0;
                    await LoadNotesAsync();
                    return;
                }

                IsLoading = true;
                // Only the first PageSize results are fetched. Because _isFiltered is set
                // afterwards, LoadMore never asks for more.
                var response = await _notesService.SearchNotesAsync(SearchKeyword, 0, PageSize);

                if (response?.State == true)
                {
                    if (response.Data?.List != null)
                    {
                        Notes.Clear();
                        _isFiltered = true;
                        foreach (var note in response.Data.List)
                        {
                            Notes.Add(note);
                        }
                        TotalCount = response.Data.Count;
                    }
                }
            }
            catch (Exception ex)
            {                _ = ex;            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task FilterByCategoryAsync()
        {
            try
            {
                // No selection or Id -1 is treated as showing everything, so the unfiltered list
                // reloads from page zero.
                if (SelectedCategory == null || SelectedCategory.Id == -1)
                {
                    // 加载所有记事
                    _currentPage = 0;
                    await LoadNotesAsync();
                    return;
                }

                IsLoading = true;
                // Like search, this fetches one page and leaves paging disabled through
                // _isFiltered.
                var response = await _notesService.GetNotesByCategoryAsync(SelectedCategory.Id, 0, PageSize);

                if (response?.State == true)
                {
                    if (response.Data?.List != null)
                    {
                        Notes.Clear();
                        _isFiltered = true;
                        foreach (var note in response.Data.List)
                        {
                            Notes.Add(note);
                        }
                        TotalCount = response.Data.Count;
                    }
                }
            }
            catch (Exception ex)
            {                _ = ex;            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task RefreshAsync()
        {
            // Resetting the page makes LoadNotesAsync clear the list and the filter flag instead
            // of appending.
            _currentPage = 0;
            await LoadNotesAsync();
        }

        [RelayCommand]
        private async Task LoadMoreAsync()
        {
            // Stops when the list is filtered or everything is loaded. For example, with
            // TotalCount 75 and 60 notes loaded, page 2 is fetched at offset 60.
            if (_isFiltered || Notes.Count >= TotalCount) return;

            // The index advances before the request, and it stays advanced if that load fails.
            _currentPage++;
            await LoadNotesAsync();
        }

        /// <summary>
        /// 添加记事
        /// </summary>
        [RelayCommand]
        private async Task CreateNoteAsync()
        {
            try
            {
                // A new editor view model is resolved from the container for each dialog.
                var editorViewModel = App.GetService<NoteEditorDialogViewModel>();
                await editorViewModel.InitializeForCreateAsync();

                var dialog = new Views.NoteEditorDialog(editorViewModel);
                // A true result reloads from page zero, so any extra pages loaded earlier are
                // dropped.
                var result = await dialog.ShowDialog<bool>(
                    (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow!);

                if (result)
                {
                    await RefreshAsync();
                }
            }
            catch (Exception ex)
            {
                // Handle dialog errors
                _ = ex;
            }
        }

        /// <summary>
        /// 获取记事的真实基础ID
        /// </summary>
        private static long GetRealNoteId(NoteItem note)
        {
            // 优先使用 relation_id
            var id = note.RelationId;
            // Order: RelationId, then Info.Nid parsed as a number, then Id. For example,
            // RelationId 0 with Nid "123" gives 123. If Nid does not parse, TryParse leaves 0 and
            // the method falls back to Id.
            if (id == 0 && !string.IsNullOrEmpty(note.Info?.Nid))
            {
                long.TryParse(note.Info.Nid, out id);
            }
            if (id == 0)
            {
                // 兜底：使用 id
                id = note.Id;
            }
            return id;
        }

        /// <summary>
        /// 编辑记事
        /// </summary>
        [RelayCommand]
        private async Task EditNoteAsync(NoteItem? note)
        {
            // A null note, such as a command fired with no selection, is ignored.
            if (note == null) return;

            try
            {
                var realId = GetRealNoteId(note);
                var editorViewModel = App.GetService<NoteEditorDialogViewModel>();
                // The editor is loaded with the resolved id, not the list item's own Id.
                await editorViewModel.InitializeForEditAsync(realId);

                var dialog = new Views.NoteEditorDialog(editorViewModel);
                var result = await dialog.ShowDialog<bool>(
                    (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow!);

                if (result)
                {
                    await RefreshAsync();
                }
            }
            catch (Exception ex)
            {
                // Handle dialog errors
                _ = ex;
            }
        }

        /// <summary>
        /// 查看记事详情
        /// </summary>
        [RelayCommand]
        private async Task ViewNoteAsync(NoteItem? note)
        {
            if (note == null) return;

            try
            {
                var realId = GetRealNoteId(note);
                // 获取用户ID
                var userId = note.UserId;
                // Same fallback pattern as the note id: UserId first, then the parsed Info.Uid,
                // staying 0 if neither is usable.
                if (userId == 0 && !string.IsNullOrEmpty(note.Info?.Uid))
                {
                    long.TryParse(note.Info.Uid, out userId);
                }

                var detailViewModel = App.GetService<NoteDetailDialogViewModel>();
                await detailViewModel.InitializeAsync(realId, userId);

                // If the detail load reports an error containing "已删除", the note is removed from
                // the list and no dialog opens.
                if (!string.IsNullOrEmpty(detailViewModel.ErrorMessage) &&
                    detailViewModel.ErrorMessage.Contains("已删除"))
                {
                    Notes.Remove(note);
                    // Keeps TotalCount in step with Notes.Count so LoadMoreAsync's end check stays
                    // correct.
                    TotalCount--;
                    return;
                }

                var dialog = new Views.NoteDetailDialog(detailViewModel);
                await dialog.ShowDialog(
                    (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow!);
            }
            catch (Exception ex)
            {
                // Handle dialog errors
                _ = ex;
            }
        }

        /// <summary>
        /// 删除记事
        /// </summary>
        [RelayCommand]
        private async Task DeleteNoteAsync(NoteItem? note)
        {
            if (note == null) return;

            try
            {
                // The id is resolved before asking the user, but it is used only after a Yes.
                var noteId = GetRealNoteId(note);

                // 确认删除
                var confirmDialog = MessageBoxManager
                    .GetMessageBoxStandard("确认删除", "确定要删除这条记事吗？",
                        ButtonEnum.YesNo, MsBox.Avalonia.Enums.Icon.Question,
                        Avalonia.Controls.WindowStartupLocation.CenterScreen);

                var result = await confirmDialog.ShowWindowDialogAsync(
                    (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow!);

                // Any answer other than Yes, including closing the box, cancels the delete.
                if (result != ButtonResult.Yes) return;

                // The note is removed locally only when the service reports success. A false
                // result leaves the list unchanged.
                if (await _notesService.DeleteNoteAsync(noteId))
                {
                    Notes.Remove(note);
                    TotalCount--;
                }
            }
            catch (Exception ex)
            {
                // Handle deletion errors
                _ = ex;
            }
        }

        #region 安全密钥相关

        /// <summary>
        /// 检查安全密钥并加载数据
        /// </summary>
        private async Task CheckSecurityAndLoadDataAsync()
        {
            // 如果没有安全密钥服务，直接加载数据
            if (_securityKeyService == null)
            {
                // Notes load before categories. Fallback names set during the notes load are
                // replaced once the category map exists.
                await LoadNotesAsync();
                await LoadCategoriesAsync();
                return;
            }

            try
            {
                // 检查是否需要检查安全密钥
                var needCheck = await _securityKeyService.JudgeNeedCheckSecurityPassword("note");
                // The check is asked for the "note" module. When it is not needed, loading goes
                // ahead at once.
                if (!needCheck)
                {
                    // 不需要检查（用户未开启记事模块的安全密钥）
                    _securityChecked = true;
                    await LoadNotesAsync();
                    await LoadCategoriesAsync();
                    return;
                }

                // 检查是否已有有效的安全密钥校验
                if (!_securityKeyService.IsTokenExpired() && 
                    !_securityKeyService.NeedVerifyAgain)
                {
                    // An unexpired token that does not need re-verification counts as passing,
                    // with no prompt.
                    _securityChecked = true;
                    await LoadNotesAsync();
                    await LoadCategoriesAsync();
                    return;
                }

                // 需要输入安全密钥 — 通过自定义对话框
                var dialog = new Views.SecurityKeyInputDialog(
                    App.GetService<SecurityKeyInputDialogViewModel>());

                // A false result (cancel or failed entry) loads nothing and leaves
                // _securityChecked false.
                var result = await dialog.ShowDialog<bool>(
                    (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow!);

                if (result)
                {
                    _securityChecked = true;
                    await LoadNotesAsync();
                    await LoadCategoriesAsync();
                }
            }
            catch (Exception ex)
            {                _ = ex;                // Security check failed - keep notes hidden until the check succeeds
            }
        }

        /// <summary>
        /// 验证安全密钥（供 Window 调用或内部调用）
        /// </summary>
        public async Task<bool> VerifySecurityKeyAsync(string password)
        {
            // Without a key service this always returns false. On success it only sets the flag
            // and does not load any data, and the other two values from the verify call are
            // ignored.
            if (_securityKeyService == null) return false;

            var (success, _, _) = await _securityKeyService.VerifySecurityKey(password, true);
            if (success)
            {
                _securityChecked = true;
            }
            return success;
        }

        #endregion
    }
}
