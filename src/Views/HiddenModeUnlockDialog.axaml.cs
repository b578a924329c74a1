/*
 * Dialog window that loads its markup layout, optionally binding a supplied unlock view model as
 * its data context.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Talrovik.ViewModels;

namespace Talrovik.Views;

public partial class HiddenModeUnlockDialog : Window
{
    public HiddenModeUnlockDialog()
    {
        InitializeComponent();
    }
    
    /// <summary>
    /// Chaining to this() builds the controls before the view model is set as DataContext.
    /// </summary>
    public HiddenModeUnlockDialog(HiddenModeUnlockViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
