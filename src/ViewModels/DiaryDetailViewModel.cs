/*
 * Drives the detail view of one diary entry. It first shows the summary fields from the list item,
 * then fetches the full entry through the notes service and passes the body HTML to the view
 * through events. Stored content starts with a paragraph holding the subject: loading removes it
 * with ExtractBodyHtml, and saving puts it back in front of the edited body, so both sides must
 * keep the same shape. Commands switch edit mode and raise EditModeChanged, and saving asks the
 * view for the edited body through RequestGetHtmlContent. Diary.Info is refreshed after a load and
 * after a successful save, and CancelEdit restores from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;
using System.Text.Json;
using Newtonsoft.Json;
using NotifyIcon = MsBox.Avalonia.Enums.Icon;

namespace Talrovik.ViewModels;

public partial class DiaryDetailViewModel : ObservableObject
{
    private readonly INotesService _notesService;
    private readonly IDialogService _dialogService;

    // 事件：请求从 WebView2 获取内容（编辑后保存时）
    public event Func<Task<string>>? RequestGetHtmlContent;

    // 事件：设置 WebView2 内容（加载完整内容时）
    public event Action<string>? HtmlContentLoaded;

    // 事件：编辑模式改变（通知 View 切换 WebView2 可编辑状态）
    public event Action<bool>? EditModeChanged;

    [ObservableProperty]
    private DiaryItem? _diary;

    [ObservableProperty]
    private string _subject = string.Empty;

    [ObservableProperty]
    private string _htmlContent = string.Empty;

    [ObservableProperty]
    private string _formattedDate = string.Empty;

    [ObservableProperty]
    private string _tags = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isEditing;

    public DiaryDetailViewModel(INotesService notesService, IDialogService dialogService)
    {
        _notesService = notesService;
        _dialogService = dialogService;
    }

    /// <summary>
    /// 初始化：从列表传入的日记数据
    /// </summary>
    public async Task InitializeAsync(DiaryItem diary)
    {
        // Diary must be set before loading, because LoadFullContentAsync reads its DiaryId and
        // returns early when Info is null.
        Diary = diary;

        // 先显示摘要（快速显示）
        if (diary.Info != null)
        {
            // These summary values stay on screen until the full detail arrives; a missing subject
            // falls back to the placeholder title.
            Subject = diary.Info.Subject ?? "无标题";
            FormattedDate = diary.Info.FormattedUserTime ?? "";
            Tags = string.Join(", ", diary.Info.TagsList ?? new List<string>());
        }

        // 加载完整内容
        await LoadFullContentAsync();
    }

    /// <summary>
    /// 加载完整日记内容
    /// </summary>
    [RelayCommand]
    private async Task LoadFullContentAsync()
    {
        // With no diary info there is no id to fetch, so nothing changes and IsLoading is never
        // set.
        if (Diary?.Info == null) return;

        try
        {
            IsLoading = true;

            var detail = await _notesService.GetDiaryDetailAsync(Diary.Info.DiaryId);

            // Only a response with State true and non-null Data changes anything; any other
            // response silently keeps the summary display.
            if (detail?.State == true && detail.Data != null)
            {
                // 更新标题，优先使用 API 返回的 subject
                if (!string.IsNullOrEmpty(detail.Data.Subject))
                {
                    Subject = detail.Data.Subject;
                }

                var rawContent = detail.Data.Content ?? string.Empty;
                // The editor gets only the body, with the leading subject paragraph removed,
                // because the subject is edited separately.
                HtmlContent = ExtractBodyHtml(rawContent, detail.Data.Subject);

                // 同时更新 Diary 模型中的原始数据，确保保存时能正确合并
                if (Diary?.Info != null)
                {
                    if (!string.IsNullOrEmpty(detail.Data.Subject))
                    {
                        Diary.Info.Subject = detail.Data.Subject;
                    }
                    // The raw content, still carrying its subject paragraph, is kept so CancelEdit
                    // can extract the body from it again.
                    Diary.Info.Content = rawContent;
                }

                // 通知 View 设置 WebView2 内容
                HtmlContentLoaded?.Invoke(HtmlContent);
            }
        }
        catch (Exception ex)
        {
            // 保持当前显示
            await _dialogService.ShowMessageAsync("错误", $"加载失败: {ex.Message}", DialogButton.OK, DialogIcon.Information);
        }
        finally
        {
            // Runs on success, on a rejected response and on an exception alike.
            IsLoading = false;
        }
    }

    /// <summary>
    /// 保存编辑
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        if (Diary?.Info == null) return;

        try
        {
            IsLoading = true;

            // 从 WebView2 获取编辑后的内容（仅正文部分）
            string? editedBodyHtml = null;
            // If no view has subscribed, editedBodyHtml stays null and the current HtmlContent is
            // used below.
            if (RequestGetHtmlContent != null)
            {
                editedBodyHtml = await RequestGetHtmlContent.Invoke();
            }

            // 如果没有编辑内容，使用原始内容
            if (string.IsNullOrEmpty(editedBodyHtml) && !string.IsNullOrEmpty(HtmlContent))
            {
                // An empty reply from the view is treated the same as no reply, so the last loaded
                // body is saved.
                editedBodyHtml = HtmlContent;
            }

            // Example: subject " A<B " becomes "<p>A&lt;B</p>", the exact prefix ExtractBodyHtml
            // tries first; the "\n" separator is the one it trims on load. Tags go to the service
            // split on ',' and '，' without trimming.
            var subjectParagraph = $"<p>{WebUtility.HtmlEncode(Subject.Trim())}</p>";
            var fullContent = string.IsNullOrEmpty(editedBodyHtml)
                ? subjectParagraph
                : subjectParagraph + "\n" + editedBodyHtml;

            // 保存内容
            var success = await _notesService.UpdateDiaryContentAsync(
                Diary.Info.DiaryId,
                fullContent,
                Tags.Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries),
                Diary.Info.UserTime
            );

            if (success)
            {
                IsEditing = false;
                EditModeChanged?.Invoke(false);
                // HtmlContent keeps only the body, while Diary.Info.Content keeps the full text,
                // matching the split a fresh load would produce.
                HtmlContent = editedBodyHtml ?? string.Empty;

                if (Diary?.Info != null)
                {
                    Diary.Info.Content = fullContent;
                    Diary.Info.Subject = Subject.Trim();

                    // Example: "a, b，,c" gives ["a","b","c"], stored in Info.Tags as a JSON array
                    // string.
                    var tagsList = Tags.Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(t => t.Trim())
                        .Where(t => !string.IsNullOrEmpty(t))
                        .ToList();
                    Diary.Info.Tags = Newtonsoft.Json.JsonConvert.SerializeObject(tagsList);
                }

                await _dialogService.ShowMessageAsync("保存成功", "日记已保存", DialogButton.OK, DialogIcon.Information);
            }
            else
            {
                await _dialogService.ShowMessageAsync("保存失败", "无法保存日记，请稍后重试", DialogButton.OK, DialogIcon.Information);
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowMessageAsync("错误", $"保存失败: {ex.Message}", DialogButton.OK, DialogIcon.Information);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 切换编辑模式
    /// </summary>
    [RelayCommand]
    private void ToggleEdit()
    {
        // Only flips the mode and notifies the view; no content is saved or restored here.
        IsEditing = !IsEditing;
        EditModeChanged?.Invoke(IsEditing);
    }

    /// <summary>
    /// 取消编辑
    /// </summary>
    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        EditModeChanged?.Invoke(false);
        // 恢复原始内容
        if (Diary?.Info != null)
        {
            // Diary.Info holds the last loaded or saved values, so unsaved edits to subject, tags
            // and body are dropped and the body is pushed back into the view.
            Subject = Diary.Info.Subject ?? "无标题";
            Tags = string.Join(", ", Diary.Info.TagsList ?? new List<string>());
            var originalHtml = ExtractBodyHtml(Diary.Info.Content, Diary.Info.Subject);
            HtmlContent = originalHtml;
            HtmlContentLoaded?.Invoke(HtmlContent);
        }
    }

    /// <summary>
    /// Returns the content with a leading subject paragraph removed. Empty content gives an empty
    /// string, and an empty subject or a content with no matching prefix is returned unchanged. The
    /// encoded form is tried before the raw form, both case-insensitively.
    /// </summary>
    private static string ExtractBodyHtml(string content, string? subject)
    {
        if (string.IsNullOrEmpty(content))
        {
            return string.Empty;
        }

        if (string.IsNullOrEmpty(subject))
        {
            return content;
        }

        var subjectEncoded = WebUtility.HtmlEncode(subject.Trim());
        var subjectParagraph = $"<p>{subjectEncoded}</p>";

        // Example: subject "A&B" matches the prefix "<p>A&amp;B</p>"; leading CR/LF left by the
        // save separator is dropped.
        if (content.StartsWith(subjectParagraph, StringComparison.OrdinalIgnoreCase))
        {
            return content.Substring(subjectParagraph.Length).TrimStart('\r', '\n');
        }

        // 兼容之前可能保存的未编码版本
        var rawParagraph = $"<p>{subject.Trim()}</p>";
        if (content.StartsWith(rawParagraph, StringComparison.OrdinalIgnoreCase))
        {
            return content.Substring(rawParagraph.Length).TrimStart('\r', '\n');
        }

        return content;
    }

}
