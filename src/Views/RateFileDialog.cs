/*
 * Shows a dialog for rating one file, bound to a view model built from DI services; Save awaits
 * the view model's save command and closes the window with true, while Cancel, a failed save or a
 * missing view model closes it with false.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Talrovik.Converters;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.ViewModels;

namespace Talrovik.Views;

public partial class RateFileDialog : Window
{
    /// <summary>
    /// Stays null if only the parameterless constructor runs, which OnSaveClick checks for.
    /// </summary>
    private readonly RateFileDialogViewModel _viewModel;
    
    public RateFileDialog()
    {
        // 注册转换器到资源
        this.Resources["RatingToColorConverter"] = RatingToColorConverter.Instance;
        // The converter is registered before loading so that XAML bindings that refer to it can
        // find it.
        InitializeComponent();
    }
    
    public RateFileDialog(FileNode file) : this()
    {
        if (file == null)
            throw new ArgumentNullException(nameof(file));
        
        // 从 DI 容器获取服务
        var fileService = App.GetService<IFileService>();
        var notificationService = App.GetService<INotificationService>();
        
        _viewModel = new RateFileDialogViewModel(fileService, notificationService, file);
        DataContext = _viewModel;
    }
    
    private void InitializeComponent()
    {
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
    
    private async void OnSaveClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_viewModel == null)
        {
            Close(false);
            return;
        }
        
        try
        {
            await _viewModel.SaveCommand.ExecuteAsync(null);
            Close(true);
        }
        catch (Exception)
        {
            // Any exception from saving is caught here, so the caller only sees a false result.
            Close(false);
        }
    }
    
    private void OnCancelClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close(false);
    }
}
