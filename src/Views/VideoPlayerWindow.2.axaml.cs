#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Talrovik.ViewModels;
using LibVLCSharp.Shared;
using LibVLCSharp.Avalonia;

namespace Talrovik.Views
{
    public partial class VideoPlayerWindow : Window
    {
        // 进度条交互方法
        private void OnProgressBarPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is Border progressBar)
            {
                // 捕获指针以确保在拖拽过程中持续接收事件
                e.Pointer.Capture(progressBar);
                // This flag gates move handling, so moves before a press never touch the bar.
                _isDraggingSlider = true;
                e.Handled = true;
                
                // 显示拖拽圆圈
                var thumb = this.FindControl<Ellipse>("ProgressBarThumb");
                if (thumb != null && !thumb.Classes.Contains("dragging"))
                {
                    thumb.Classes.Add("dragging");
                }
                
                UpdateDragPreview(progressBar, e);
            }
        }
        
        private void OnProgressBarPointerMoved(object? sender, PointerEventArgs e)
        {
            if (!_isDraggingSlider) return;
            
            if (sender is Border progressBar)
            {
                e.Handled = true;
                UpdateDragPreview(progressBar, e);
            }
        }
        
        private void OnProgressBarPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (sender is Border progressBar)
            {
                // 完全阻止事件传播
                e.Handled = true;
                
                // 隐藏拖拽圆圈
                var thumb = this.FindControl<Ellipse>("ProgressBarThumb");
                if (thumb != null)
                {
                    thumb.Classes.Remove("dragging");
                }
                
                // 保存当前拖拽位置
                var targetPosition = _dragTargetPosition;
                
                // 先清理状态
                _isDraggingSlider = false;
                // Releasing capture after the flag is cleared ends the drag before the seek is
                // applied.
                e.Pointer.Capture(null);
                
                // 然后应用跳转到保存的目标位置
                if (_mediaPlayer != null)
                {
                    // The seek uses the target saved before the drag state was cleared, so a late
                    // move event cannot change where the player lands.
                    _mediaPlayer.Position = (float)targetPosition;
                    
                    // 同步更新ViewModel，让进度条保持在正确位置
                    if (ViewModel != null)
                    {
                        // The flag marks this ViewModel write as coming from the player, so
                        // position-change handling can tell it apart from a user edit; the finally
                        // clears it even if the setter throws.
                        _isUpdatingPosition = true;
                        try
                        {
                            ViewModel.Position = targetPosition;
                        }
                        finally
                        {
                            _isUpdatingPosition = false;
                        }
                    }
                }
            }
        }
        
        private void OnProgressBarPointerEntered(object? sender, PointerEventArgs e)
        {
        }
        
        private void OnProgressBarPointerExited(object? sender, PointerEventArgs e)
        {
        }
        
        private void UpdateDragPreview(Border progressBar, PointerEventArgs e)
        {
            // Without a player there is nothing to preview, so neither the target nor the bar
            // changes.
            if (_mediaPlayer == null) return;
            
            var position = e.GetPosition(progressBar);
            var actualWidth = progressBar.Bounds.Width;
            
            var maxWidth = actualWidth;
            var adjustedPosition = position.X;
            
            // 计算预览位置
            if (maxWidth > 0)
            {
                // 确保position不超过maxWidth，允许进度条填满到100%
                var previewPosition = Math.Clamp(adjustedPosition / maxWidth, 0.0, 1.0);
                _dragTargetPosition = previewPosition;
                
                // 更新进度条显示
                UpdateProgressBarWidth(previewPosition);
                
                // 注意：拖拽时不执行跳转，只在松开时跳转
                
                // 更新当前时间显示
                if (ViewModel != null && _mediaPlayer.Length > 0)
                {
                    // Length is in milliseconds, so a 600000 ms video previewed at 0.25 shows
                    // 150000 ms, that is 2:30.
                    var previewTime = TimeSpan.FromMilliseconds(_mediaPlayer.Length * previewPosition);
                    ViewModel.UpdateCurrentTime(previewTime);
                }
            }
        }
        
        private void UpdateProgressBarWidth(double position)
        {
            try
            {
                var progressBarFill = this.FindControl<Border>("ProgressBarFill");
                var progressBarContainer = this.FindControl<Border>("ProgressBarContainer");
                var thumb = this.FindControl<Ellipse>("ProgressBarThumb");
                
                if (progressBarFill != null && progressBarContainer != null)
                {
                    // 使用容器的实际宽度来计算进度条宽度
                    var containerWidth = progressBarContainer.Bounds.Width;
                    // Before layout the container width is 0, so the fill is left unchanged rather
                    // than set to zero.
                    if (containerWidth > 0)
                    {
                        var newWidth = containerWidth * position;
                        progressBarFill.Width = newWidth;
                        
                        // 同时更新拖拽圆圈位置
                        if (thumb != null)
                        {
                            // The 7 offset centres the thumb on the fill's end, which assumes the
                            // thumb is 14 wide; at 0% the margin goes to -7.
                            thumb.Margin = new Thickness(newWidth - 7, 0, 0, 0);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 如果无法直接访问控件属性，不中断功能
            }
        }
        
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
        
        /// <summary>
        /// Null or empty input returns an empty string instead of throwing.
        /// </summary>
        private string ExtractUidFromCookie(string cookie)
        {
            if (string.IsNullOrEmpty(cookie)) return string.Empty;
            
            var parts = cookie.Split(';');
            foreach (var part in parts)
            {
                var trimmed = part.Trim();
                // Splitting into at most two parts keeps any '=' inside the value, so "UID=a=b"
                // yields "a=b".
                var kvp = trimmed.Split('=', 2);
                // The key match is exact and case-sensitive; a cookie without a UID pair returns
                // an empty string.
                if (kvp.Length == 2 && kvp[0] == "UID")
                {
                    return kvp[1];
                }
            }
            return string.Empty;
        }
        
        // 添加静态变量来跟踪播放器实例
        private static readonly SemaphoreSlim _instanceLock = new SemaphoreSlim(1, 1);
        private static bool _isInstanceActive = false;
    }
}
