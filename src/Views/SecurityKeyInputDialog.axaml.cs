/*
 * Hosts a view model as an Avalonia dialog that closes with true after successful verification or
 * false on cancel, which becomes the dialog's result.
 */
using Avalonia.Controls;
using Talrovik.ViewModels;

namespace Talrovik.Views;

public partial class SecurityKeyInputDialog : Window
{
    public SecurityKeyInputDialog()
    {
        InitializeComponent();
    }

    public SecurityKeyInputDialog(SecurityKeyInputDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        
        // Assigning these callbacks lets the view model close the window without holding a
        // reference to it.
        viewModel.OnVerifySuccess = (password) =>
        {
            Close(true);
        };
        
        viewModel.OnCancel = () =>
        {
            Close(false);
        };
    }
}
