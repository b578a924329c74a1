/*
 * Code-behind for an Avalonia window that builds its view model from a share item and two services
 * resolved from the app, closes when the view model requests it, and starts the view model's data
 * loading once the window opens.
 */
using Avalonia.Controls;
using Talrovik.ViewModels;
using Talrovik.Services;
using Talrovik.Models;
using System;

namespace Talrovik.Views;

public partial class FamilyShareManagementWindow : Window
{
    public FamilyShareManagementWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() runs InitializeComponent first, so the XAML content exists before the
    /// data context is set.
    /// </summary>
    public FamilyShareManagementWindow(FamilyShareItem shareItem) : this()
    {
        var familyShareService = App.GetService<IFamilyShareService>();
        var dialogService = App.GetService<IDialogService>();
        var viewModel = new FamilyShareManagementViewModel(shareItem, familyShareService, dialogService);
        
        // 订阅关闭事件
        viewModel.CloseRequested += (s, e) => Close();
        
        DataContext = viewModel;
        
        // 窗口打开时初始化数据
        Opened += async (s, e) => 
        {
            await viewModel.InitializeAsync();
        };
    }
}
