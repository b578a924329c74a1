/*
 * A window for editing one file's note. The file-taking constructor builds a view model from
 * app-wide services and binds it as the data context. It runs the view model's initialization once
 * the window has loaded, then focuses the text box. Save awaits the save command and closes with
 * true; Cancel closes with false.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Talrovik.ViewModels;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.Views;

// FileNoteDialog - A dialog for editing file notes
public partial class FileNoteDialog : Window
{
    /// <summary>
    /// Stays null when only the parameterless constructor runs, so Save has to check it.
    /// </summary>
    private readonly FileNoteDialogViewModel? _viewModel;
    private readonly TextBox _noteTextBox;

    public FileNoteDialog()
    {
        InitializeComponent();
        // Initialize control fields from XAML
        _noteTextBox = this.FindControl<TextBox>("NoteTextBox") ?? throw new InvalidOperationException("NoteTextBox not found");
    }

    public FileNoteDialog(FileNode file) : this()
    {
        if (file == null)
        {
            throw new ArgumentNullException(nameof(file));
        }

        // Create ViewModel with dependencies
        var noteService = App.GetService<IFileNoteService>();
        var notificationService = App.GetService<INotificationService>();
        _viewModel = new FileNoteDialogViewModel(noteService, notificationService, file);
        DataContext = _viewModel;

        // Waiting for Loaded means the text box is in place before it takes focus.
        Loaded += async (sender, e) => 
        {
            await _viewModel.InitializeAsync();
            _noteTextBox.Focus();
        };
    }

    private async void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null)
        {
            // Without a view model there is nothing to save, so the dialog reports false.
            Close(false);
            return;
        }
        
        await _viewModel.SaveNoteCommand.ExecuteAsync(null);
        Close(true);
    }
    
    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        var result = _viewModel?.HasChanges ?? false;
        Close(false);
    }
}
