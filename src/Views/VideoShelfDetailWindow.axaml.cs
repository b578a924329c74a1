/*
 * Binds the window to the given view model and queues that view model's asynchronous loading for
 * the stored id onto the UI thread.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Talrovik.ViewModels;

namespace Talrovik.Views;

/// <summary>
/// 视频信息详情窗口
/// </summary>
public partial class VideoShelfDetailWindow : Window
{
    private readonly VideoShelfDetailViewModel _viewModel;
    private readonly int _detailId;

    public VideoShelfDetailWindow(VideoShelfDetailViewModel viewModel, int detailId)
    {
        InitializeComponent();
        
        _viewModel = viewModel;
        _detailId = detailId;
        DataContext = viewModel;

        // 异步初始化数据
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                // This runs only after the constructor has returned, because Post queues the
                // delegate rather than running it at once.
                await _viewModel.InitializeAsync(_detailId);
            }
            catch (Exception)
            {
            }
        });
    }
}
