/*
 * Avalonia window that binds a note editor view model and closes with its DialogResult when the
 * view model invokes the close action.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Talrovik.ViewModels;

namespace Talrovik.Views
{
    public partial class NoteEditorDialog : Window
    {
        public NoteEditorDialog()
        {
            this.InitializeComponent();
        }


        public NoteEditorDialog(NoteEditorDialogViewModel viewModel) : this()
        {
            DataContext = viewModel;
            // DialogResult is read at closing time, not at registration.
            viewModel.SetCloseAction(() => Close(viewModel.DialogResult));
        }
    }
}
