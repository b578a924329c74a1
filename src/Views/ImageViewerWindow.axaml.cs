/*
 * Code-behind for an image viewer window that turns keyboard shortcuts, Ctrl plus mouse wheel, and
 * window resizes into calls on an ImageViewerViewModel taken from DataContext. Each handler does
 * nothing while DataContext is not that view model. Resizes pass the usable viewport size to the
 * view model and refit the current image. Closing stops a running slideshow, then disposes the
 * view model and clears its image.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Talrovik.ViewModels;
using MsBox.Avalonia;

namespace Talrovik.Views
{
    public partial class ImageViewerWindow : Window
    {
        /// <summary>
        /// Null whenever DataContext is unset or holds another type, so each handler checks it
        /// before use.
        /// </summary>
        public ImageViewerViewModel? ViewModel => DataContext as ImageViewerViewModel;

        public ImageViewerWindow()
        {
            InitializeComponent();
            
            // 绑定键盘事件
            KeyDown += OnKeyDown;
            
            // 绑定鼠标滚轮事件（Ctrl+滚轮缩放）
            var scrollViewer = this.FindControl<ScrollViewer>("ImageScrollViewer");
            if (scrollViewer != null)
            {
                // The wheel handler is attached only when a ScrollViewer named ImageScrollViewer
                // exists in the markup.
                scrollViewer.PointerWheelChanged += OnPointerWheelChanged;
            }
            
            // 监听窗口大小变化
            PropertyChanged += OnWindowPropertyChanged;
        }
        
        private void OnWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Only client-size changes are acted on; every other property change on the window is
            // ignored.
            if (e.Property.Name == nameof(ClientSize) && ViewModel != null)
            {
                // 查找ScrollViewer控件
                var scrollViewer = this.FindControl<ScrollViewer>("ImageScrollViewer");
                if (scrollViewer != null)
                {
                    ViewModel.ViewportWidth = ClientSize.Width;
                    // Example: an 800 by 600 client area gives an 800 by 500 viewport.
                    ViewModel.ViewportHeight = ClientSize.Height - 100; // 减去工具栏和信息栏高度
                    if (ViewModel.CurrentImage != null)
                    {
                        // Refitting is skipped when no image is loaded, since there is nothing to
                        // fit.
                        ViewModel.CalculateAndApplyFitZoom();
                    }
                }
            }
        }

        private async void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (ViewModel == null) return;

            // Starts true so every matched key is marked handled; only the unmatched cases reset
            // it and let the event propagate.
            bool handled = true;
            bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
            bool meta = e.KeyModifiers.HasFlag(KeyModifiers.Meta);

            switch (e.Key)
            {
                case Key.Left:
                    // Previous and next check CanExecute first, so when a command cannot run the
                    // key does nothing but is still marked handled.
                    if (ViewModel.ShowPreviousImageCommand.CanExecute(null))
                        ViewModel.ShowPreviousImageCommand.Execute(null);
                    break;
                case Key.Right:
                    if (ViewModel.ShowNextImageCommand.CanExecute(null))
                        ViewModel.ShowNextImageCommand.Execute(null);
                    break;
                case Key.Space:
                    ViewModel.ToggleSlideshowCommand.Execute(null);
                    break;
                // This guarded case must stay above the plain D0 case. Shift+0 zooms in, while 0
                // without Shift reaches the actual-size case.
                case Key.D0 when e.KeyModifiers.HasFlag(KeyModifiers.Shift):
                case Key.Add:
                case Key.OemPlus:
                    ViewModel.ZoomInCommand.Execute(null);
                    break;
                case Key.Subtract:
                case Key.OemMinus:
                    ViewModel.ZoomOutCommand.Execute(null);
                    break;
                case Key.D0:
                case Key.NumPad0:
                    ViewModel.ZoomToActualSizeCommand.Execute(null);
                    break;
                case Key.F:
                    ViewModel.ZoomToFitCommand.Execute(null);
                    break;
                case Key.Escape:
                    Close();
                    break;
                case Key.W:
                    // Ctrl+W or Meta+W closes the window; a bare W is left unhandled for other
                    // listeners.
                    if (ctrl || meta)
                        Close();
                    else
                        handled = false;
                    break;
                default:
                    handled = false;
                    break;
            }

            e.Handled = handled;
        }

        private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
        {
            if (ViewModel == null) return;

            // Ctrl+滚轮缩放
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                // A zero vertical delta, such as a purely horizontal scroll, zooms neither way but
                // is still consumed.
                if (e.Delta.Y > 0)
                {
                    ViewModel.ZoomInCommand.Execute(null);
                }
                else if (e.Delta.Y < 0)
                {
                    ViewModel.ZoomOutCommand.Execute(null);
                }
                // Marking the event handled keeps the ScrollViewer from also scrolling. Without
                // Ctrl the event is untouched and the wheel scrolls as usual.
                e.Handled = true;
            }
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
        }

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            base.OnClosing(e);
            
            // 停止幻灯片
            if (ViewModel != null)
            {
                // The command toggles, so it runs only while a slideshow is playing; otherwise
                // closing the window would start one.
                if (ViewModel.IsSlideshowPlaying)
                {
                    ViewModel.ToggleSlideshowCommand.Execute(null);
                }
                
                // The view model is disposed first, then its image reference is dropped as the
                // window closes.
                ViewModel.Dispose();
                ViewModel.CurrentImage = null;
            }
        }
    }
}
