/*
 * Backup window: the service-taking constructor loads the markup, builds a view model from those
 * services and the window itself, and starts its asynchronous initialization once the window
 * opens.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Talrovik.Services;
using Talrovik.ViewModels;

namespace Talrovik.Views;

public partial class BackupWindow : Window
{
    public BackupWindow()
    {
        InitializeComponent();
    }

    public BackupWindow(IBackupService backupService, IDialogService dialogService, INotificationService notificationService) : this()
    {
        var viewModel = new BackupViewModel(backupService, dialogService, notificationService, this);
        DataContext = viewModel;
        
        // Initialization is deferred to the Opened event, so the view model starts its work only
        // after the window has been shown.
        Opened += async (_, _) => await viewModel.InitializeAsync();
    }

    private void InitializeComponent() => Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
