/*
 * Dialog window whose layout is loaded from its markup, optionally bound to a supplied setup view
 * model.
 */
using Avalonia.Controls;
using Talrovik.ViewModels;
using Avalonia.Interactivity;

namespace Talrovik.Views;

public partial class HiddenModeSetupDialog : Window
{
    public HiddenModeSetupDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so the layout is built before the view model becomes DataContext.
    /// </summary>
    public HiddenModeSetupDialog(HiddenModeSetupViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
