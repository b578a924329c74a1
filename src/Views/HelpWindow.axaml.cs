/*
 * Code-behind for a help window: it loads its XAML layout, binds a new HelpViewModel, and opens a
 * modal feedback dialog that shows a thank-you notification only when it returns true.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Talrovik.Services;
using Talrovik.ViewModels;

namespace Talrovik.Views
{
    public partial class HelpWindow : Window
    {
        public HelpWindow()
        {
            InitializeComponent();

            var viewModel = new HelpViewModel();
            // Item buttons reach SelectTopicCommand through the window's DataContext.
            DataContext = viewModel;
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// 打开意见反馈窗口
        /// </summary>
        private async void OnFeedbackClick(object? sender, RoutedEventArgs e)
        {
            var notificationService = App.GetService<INotificationService>()!;
            // The help window owns the dialog and waits for it to close; a false result shows no
            // notification.
            if (await new FeedbackWindow(App.GetService<IFeedbackService>()!, notificationService).ShowDialog<bool>(this))
            {
                notificationService.ShowSuccess("感谢您的反馈", 3);
            }
        }
    }
}
