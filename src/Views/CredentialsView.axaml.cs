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
    /// The 0, 1 and 2 written to SelectedTabIndex must match the ConverterParameter values in the
    /// XAML. The view model loads a tab whose list is empty when it is switched to, after the
    /// security key check.
    /// </summary>
    private void OnCertificateTabClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is CredentialsViewModel viewModel)
        {
            viewModel.SelectedTabIndex = 0;
        }
    }

    private void OnDiaryTabClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is CredentialsViewModel viewModel)
        {
            viewModel.SelectedTabIndex = 1;
        }
    }

    private void OnPasswordTabClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is CredentialsViewModel viewModel)
        {
            viewModel.SelectedTabIndex = 2;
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
