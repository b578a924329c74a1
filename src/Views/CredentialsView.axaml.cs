using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Talrovik.ViewModels;

namespace Talrovik.Views;

public partial class CredentialsView : UserControl
{
    public CredentialsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The XAML needs the parameterless constructor; this one chains to it so the markup is loaded
    /// before DataContext is set.
    /// </summary>
    public CredentialsView(CredentialsViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// The 0 and 1 written to SelectedTabIndex must match the ConverterParameter values in the
    /// XAML.
    /// </summary>
    private void OnCertificateTabClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is CredentialsViewModel viewModel)
        {
            viewModel.SelectedTabIndex = 0;
            // Loads only when the tab's list is empty, so switching back to a filled tab keeps its
            // items; reloading a filled list goes through the refresh button instead.
            if (viewModel.Certificates.Count == 0)
            {
                viewModel.LoadCertificatesCommand.Execute(null);
            }
        }
    }

    private void OnDiaryTabClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is CredentialsViewModel viewModel)
        {
            viewModel.SelectedTabIndex = 1;
            if (viewModel.Diaries.Count == 0)
            {
                viewModel.LoadDiariesCommand.Execute(null);
            }
        }
    }

    private void OnCreateDiaryClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is CredentialsViewModel viewModel)
        {
            viewModel.CreateDiaryCommand.Execute(null);
        }
    }
}
