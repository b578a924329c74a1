/*
 * Holds the state for a note detail dialog. InitializeAsync stores the note id and loads that note
 * for the given user. The close command runs whatever action the host registered through
 * SetCloseAction.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

public partial class NoteDetailDialogViewModel : ObservableObject
{
    private readonly INotesService _notesService;

    [ObservableProperty]
    private NoteItem? _note;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    private Action? _closeAction;

    public long NoteId { get; private set; }

    public NoteDetailDialogViewModel(INotesService notesService)
    {
        _notesService = notesService;
    }

    public async Task InitializeAsync(long noteId, long userId)
    {
        NoteId = noteId;
        await LoadNoteDetailAsync(userId);
    }

    private async Task LoadNoteDetailAsync(long userId)
    {
        try
        {
            IsLoading = true;
            ErrorMessage = string.Empty;

            // The service returns a tuple in which a null item means failure. Its message is
            // shown, or fixed text is used when the message is null. On failure Note keeps its
            // previous value.
            var (item, message) = await _notesService.GetNoteDetailAsync(NoteId, userId.ToString());

            if (item != null)
            {
                Note = item;
            }
            else
            {
                ErrorMessage = message ?? "加载记事详情失败";
            }
        }
        catch (Exception)
        {
            // Any exception is replaced by a fixed message, so callers of InitializeAsync never
            // see the exception itself.
            ErrorMessage = "加载记事详情时发生错误";
        }
        finally
        {
            IsLoading = false;
        }
    }

    public void SetCloseAction(Action closeAction)
    {
        _closeAction = closeAction;
    }

    [RelayCommand]
    private async Task CloseAsync()
    {
        // If SetCloseAction was never called, the close command does nothing.
        _closeAction?.Invoke();
        await Task.CompletedTask;
    }
}
