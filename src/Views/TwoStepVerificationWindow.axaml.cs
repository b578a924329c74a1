/*
 * Ties the window to its view model's result: it closes once the result arrives or waiting fails,
 * and reports false if closed first.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Talrovik.ViewModels;

namespace Talrovik.Views;

public partial class TwoStepVerificationWindow : Window
{
    /// <summary>
    /// Stays false in the catch branch, so closing after a failed wait still reports false.
    /// </summary>
    private bool _resultSet = false;

    public TwoStepVerificationWindow()
    {
        InitializeComponent();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // 监控ViewModel的结果
        if (DataContext is TwoStepVerificationViewModel viewModel)
        {
            // Fire-and-forget, and only started if DataContext is set before the window opens.
            _ = MonitorResultAsync(viewModel);
        }
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);

        // 如果窗口关闭时没有设置结果,则设置为false
        if (!_resultSet && DataContext is TwoStepVerificationViewModel viewModel)
        {
            _resultSet = true;
            viewModel.SetResult(false);
        }
    }

    private async Task MonitorResultAsync(TwoStepVerificationViewModel viewModel)
    {
        try
        {
            await viewModel.WaitForResultAsync();
            _resultSet = true;

            // 关闭窗口
            Close();
        }
        catch (Exception)
        {
            // 如果出错,关闭窗口
            Close();
        }
    }
}
