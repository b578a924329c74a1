/*
 * Avalonia window loading its markup layout, optionally bound to a supplied view model.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Talrovik.Views;

public partial class ShareSettingsDialog : Window
{
    public ShareSettingsDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so the markup loads before DataContext is set.
    /// </summary>
    public ShareSettingsDialog(ViewModels.ShareSettingsDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
