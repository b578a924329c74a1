using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Threading;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.ViewModels;
using System;

namespace Talrovik.Views;

/// <summary>
/// FamilyShareView.xaml 的交互逻辑
/// </summary>
public partial class FamilyShareView : UserControl
{
    public FamilyShareView()
    {
        this.InitializeComponent();
        
        // 订阅数据绑定时的事件
        this.DataContextChanged += OnDataContextChanged;
    }
    
    private void OnDataContextChanged(object sender, EventArgs e)
    {
        // Handlers are attached only when the DataContext is a MainViewModel. Any other
        // DataContext is ignored.
        if (DataContext is MainViewModel mainViewModel)
        {
            // 订阅FamilyShareViewModel的事件
            mainViewModel.FamilyShareViewModel.ManagementWindowRequested += OnManagementWindowRequested;
            mainViewModel.FamilyShareViewModel.SharedFolderBrowserRequested += OnSharedFolderBrowserRequested;
        }
    }
    
    private async void OnManagementWindowRequested(object? sender, Talrovik.Models.FamilyShareItem shareItem)
    {
        // Each request opens a separate management window for the given share. Nothing is awaited,
        // so the handler returns right after Show.
        var managementWindow = new FamilyShareManagementWindow(shareItem);
        managementWindow.Show();
    }

    /// <summary>
    /// 处理打开共享文件夹浏览器请求
    /// </summary>
    private async void OnSharedFolderBrowserRequested(object? sender, (string folderUrl, string accessCode, string password, Models.FamilyShareType shareType) args)
    {
        // The window is shown only after InitializeAsync finishes, so the contents are loaded
        // first. If creating the view model or loading fails, the window is never shown and the
        // catch reports the error instead.
        try
        {
            var appFamilyShareService = App.GetService<IFamilyShareService>();
            var appFileOpenService = App.GetService<IFileOpenService>();
            var appDialogService = App.GetService<IDialogService>();
            var appFileService = App.GetService<IFileService>();
            #pragma warning disable CS0618
            // CS0618 is suppressed only around this constructor call, which is marked obsolete.
            var viewModel = new Talrovik.ViewModels.SharedFolderBrowserViewModel(
                args.folderUrl!,
                args.accessCode!,
                args.password!,
                args.shareType,
                appFamilyShareService,
                appFileOpenService,
                appDialogService,
                appFileService
            );
            #pragma warning restore CS0618

            // 创建并显示浏览器窗口
            var browserWindow = new SharedFolderBrowserWindow
            {
                DataContext = viewModel
            };
            
            // 初始化浏览器
            await viewModel.InitializeAsync();
            
            // 显示窗口
            browserWindow.Show();
        }
        catch (Exception ex)
        {
            // 通过通知服务反馈错误
            var notificationService = App.GetService<INotificationService>();
            notificationService?.ShowError($"打开共享文件浏览器失败: {ex.Message}", 3);
        }
    }

    /// <summary>
    /// 查找父窗口实例
    /// </summary>
    private T? FindParent<T>(Control? control = null) where T : class
    {
        // This walks up the Parent chain from this control, or from the given control, and returns
        // the nearest ancestor of type T. It returns null when no ancestor matches or the chain
        // ends at a non-Control.
        control = control ?? this;
        var parent = control.Parent;

        while (parent != null)
        {
            if (parent is T parentInstance)
            {
                return parentInstance;
            }
            parent = (parent as Control)?.Parent;

            if (parent is null && (control.Parent is not null))
            {
                break;
            }
        }

        return null;
    }

    /// <summary>
    /// 处理共享项双击事件
    /// </summary>
    private async void OnShareItemDoubleClick(object? sender, TappedEventArgs e)
    {
        // This outer catch covers failures outside the command calls, such as reading the view
        // model. Command failures are reported by the inner catches.
        try
        {
            if (DataContext is not Talrovik.ViewModels.MainViewModel mainViewModel)
            {
                return;
            }

            // 获取DataGrid
            if (sender is DataGrid dataGrid && dataGrid.SelectedItem is Talrovik.Models.FamilyShareItem selectedItem)
            {
                try
                {
                    await mainViewModel.FamilyShareViewModel.OpenShareFolderCommand.ExecuteAsync(selectedItem);
                }
                catch (Exception ex)
                {
                    // 通过通知服务反馈错误
                    var notificationService = App.GetService<INotificationService>();
                    notificationService?.ShowError($"打开家庭文件夹失败: {ex.Message}", 3);
                }
                // Returning here keeps the fallback below from opening the share a second time.
                return;
            }

            // 备用方案：直接从 ViewModel 的选中项获取
            var selectedShareItem = mainViewModel.FamilyShareViewModel.SelectedShareItem;
            // With no selected item anywhere, the double-click does nothing.
            if (selectedShareItem != null)
            {
                try
                {
                    await mainViewModel.FamilyShareViewModel.OpenShareFolderCommand.ExecuteAsync(selectedShareItem);
                }
                catch (Exception ex)
                {
                    // 通过通知服务反馈错误
                    var notificationService = App.GetService<INotificationService>();
                    notificationService?.ShowError($"打开家庭文件夹失败: {ex.Message}", 3);
                }
            }
        }
        catch (Exception ex)
        {
            var innerException = ex.InnerException?.Message;
            // 通过通知服务反馈错误
            var notificationService = App.GetService<INotificationService>();
            notificationService?.ShowError($"打开家庭文件夹失败: {ex.Message}", 3);
        }
    }
}
