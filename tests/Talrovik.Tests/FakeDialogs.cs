using Talrovik.Services;

namespace Talrovik.Tests;

/// <summary>The dialogs as the tests answer them: what was shown, and the text and folder a test gives.</summary>
internal sealed class FakeDialogs : IDialogService
{
    public List<(string Title, string Message)> Shown { get; } = new();
    public string? Input { get; set; }
    public string? Folder { get; set; }
    public bool Confirm { get; set; } = true;

    public Task<DialogResult> ShowMessageAsync(string title, string message, DialogButton button = DialogButton.OK, DialogIcon icon = DialogIcon.Information)
    {
        Shown.Add((title, message));
        return Task.FromResult(DialogResult.OK);
    }
    public Task<bool> ShowConfirmAsync(string title, string message) => Task.FromResult(Confirm);
    public Task ShowErrorAsync(string title, string message) => ShowMessageAsync(title, message);
    public Task ShowInfoAsync(string title, string message) => ShowMessageAsync(title, message);
    public Task<string?> ShowInputAsync(string title, string message, string defaultValue = "") => Task.FromResult(Input);
    public Task<string?> ShowFolderPickerAsync() => Task.FromResult(Folder);
}
