using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Talrovik.Models;
using Talrovik.ViewModels;

namespace Talrovik.Views;

public partial class ChatDetailWindow : Window
{
    public ChatDetailWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 初始化聊天数据
    /// </summary>
    public async void Initialize(Friend friend)
    {
        // 获取ViewModel
        if (DataContext is ChatDetailViewModel viewModel)
        {
            // Does nothing unless DataContext is already a ChatDetailViewModel, so the view model
            // must be assigned before this call.
            await viewModel.InitializeAsync(friend);
        }
    }
}
