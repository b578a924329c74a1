/*
 * Shows an audio collection's details: binds the given view model and, after the constructor
 * returns, has it load the data for the given detail id on the UI thread.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Talrovik.ViewModels;
using System;

namespace Talrovik.Views;

/// <summary>
/// 音频合集详情窗口
/// </summary>
public partial class AudioCollectionDetailWindow : Window
{
    private readonly AudioCollectionDetailViewModel _viewModel;
    private readonly int _detailId;

    public AudioCollectionDetailWindow(AudioCollectionDetailViewModel viewModel, int detailId)
    {
        InitializeComponent();
        
        _viewModel = viewModel;
        _detailId = detailId;
        DataContext = viewModel;
        
        // 窗口加载时初始化数据
        Dispatcher.UIThread.Post(async () =>
        {
            // Any exception from loading is caught and discarded, so the window stays open.
            try
            {
                await _viewModel.InitializeAsync(_detailId);
            }
            catch (Exception)
            {
            }
        });
    }
}
