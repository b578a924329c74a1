/*
 * Closes the window when its PhoneBindingViewModel produces a result, and reports false to that
 * view model when the window closes without one. Opening starts the wait, and a flag shared with
 * the closing handler keeps a result that was already set from being answered again.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Talrovik.ViewModels;
using System;
using System.Threading.Tasks;

namespace Talrovik.Views
{
    /// <summary>
    /// 手机绑定验证窗口
    /// </summary>
    public partial class PhoneBindingWindow : Window
    {
        private bool _resultSet = false;

        public PhoneBindingWindow()
        {
            InitializeComponent();
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);

            // 监听ViewModel的结果
            if (DataContext is PhoneBindingViewModel viewModel)
            {
                _ = MonitorResultAsync(viewModel);
            }
        }

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            base.OnClosing(e);

            // 如果窗口关闭而没有设置结果,则视为取消
            if (!_resultSet && DataContext is PhoneBindingViewModel viewModel)
            {
                _resultSet = true;
                viewModel.SetResult(false);
            }
        }

        private async Task MonitorResultAsync(PhoneBindingViewModel viewModel)
        {
            try
            {
                await viewModel.WaitForResultAsync();
                // Set before Close, so that OnClosing sees the flag and does not report false over
                // the result.
                _resultSet = true;
                Close();
            }
            catch (Exception)
            {
                // The flag stays unset on failure, so OnClosing then reports false.
                Close();
            }
        }
    }
}
