/*
 * Loads the window's XAML markup and, when feedback and notification services are supplied, binds
 * the window to a feedback view model built from them.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Talrovik.Services;
using Talrovik.ViewModels;

namespace Talrovik.Views
{
    public partial class FeedbackWindow : Window
    {
        public FeedbackWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chaining to the parameterless constructor loads the markup before the data context is
        /// set.
        /// </summary>
        public FeedbackWindow(IFeedbackService feedbackService, INotificationService notificationService) : this()
        {
            DataContext = new FeedbackViewModel(feedbackService, notificationService, this);
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
