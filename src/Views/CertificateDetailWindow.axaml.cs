/*
 * Shows a certificate's details bound to a CertificateDetailViewModel and turns the save, delete
 * and close buttons into view-model calls with message-box feedback. Save runs the view model's
 * save and reports its message. Delete first asks the user to confirm, then closes the window with
 * the result "deleted" on success or shows the error message otherwise.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Talrovik.ViewModels;

namespace Talrovik.Views
{
    /// <summary>
    /// 证照详情窗口
    /// </summary>
    public partial class CertificateDetailWindow : Window
    {
        /// <summary>
        /// 视图模型引用
        /// </summary>
        private readonly CertificateDetailViewModel? _viewModel;

        /// <summary>
        /// 构造函数
        /// </summary>
        public CertificateDetailWindow()
        {
            // Builds the controls from the XAML markup; the view-model constructor chains here
            // first, so the controls exist before DataContext is set.
            InitializeComponent();
        }

        /// <summary>
        /// 构造函数（带ViewModel参数）
        /// </summary>
        /// <param name="viewModel">证照详情视图模型</param>
        public CertificateDetailWindow(CertificateDetailViewModel viewModel) : this()
        {
            // Stays null when the parameterless constructor is used, in which case both the save
            // and delete handlers return without doing anything.
            _viewModel = viewModel;
            DataContext = viewModel;
        }

        /// <summary>
        /// 关闭按钮点击事件
        /// </summary>
        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// 保存按钮点击事件
        /// </summary>
        private async void OnSaveClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_viewModel == null) return;

                // The view model reports both the outcome and the text to show; success picks the
                // info title and icon, and failure picks the error ones.
                var (success, message) = await _viewModel.PerformSaveAsync();

                var box = MessageBoxManager.GetMessageBoxStandard(
                    success ? "保存成功" : "保存失败",
                    message,
                    ButtonEnum.Ok,
                    success ? MsBox.Avalonia.Enums.Icon.Info : MsBox.Avalonia.Enums.Icon.Error,
                    WindowStartupLocation.CenterScreen);
                // Shown modal to this window, so the user must dismiss it before going on.
                await box.ShowWindowDialogAsync(this);
            }
            catch (Exception)
            {
                // 忽略错误
            }
        }

        /// <summary>
        /// 删除按钮点击事件
        /// </summary>
        private async void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_viewModel == null) return;

                var confirmBox = MessageBoxManager.GetMessageBoxStandard(
                    "确认删除",
                    "确定要删除这条证照吗？",
                    ButtonEnum.YesNo,
                    MsBox.Avalonia.Enums.Icon.Question,
                    WindowStartupLocation.CenterScreen);
                var confirmResult = await confirmBox.ShowWindowDialogAsync(this);
                // Any result other than Yes cancels the deletion and leaves the window open.
                if (confirmResult != ButtonResult.Yes)
                {
                    return;
                }

                var (success, message) = await _viewModel.PerformDeleteAsync();

                if (success)
                {
                    // Passes "deleted" as the dialog result to whoever opened this window; the
                    // error box below is reached only on failure.
                    Close("deleted");
                    return;
                }

                var errorBox = MessageBoxManager.GetMessageBoxStandard(
                    "删除失败",
                    message,
                    ButtonEnum.Ok,
                    MsBox.Avalonia.Enums.Icon.Error,
                    WindowStartupLocation.CenterScreen);
                await errorBox.ShowWindowDialogAsync(this);
            }
            catch (Exception)
            {
                // 忽略错误
            }
        }

    }
}
