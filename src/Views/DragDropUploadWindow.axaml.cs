/*
 * Turns the window into a drop target that queues dropped files and folders for upload to the
 * destination "0". The constructor stores the services and registers four drag handlers on the
 * window. Enter and over decide whether a copy is offered, while enter and leave switch the
 * highlight on the border named MainBorder. On drop, the paths are counted by kind for one start
 * notice, and each path is then passed to the transfer service. The window hides after the loop,
 * and the border colour is reset in a finally block whatever happens.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Talrovik.Services;
using System.IO;
using System.Linq;

namespace Talrovik.Views;

public partial class DragDropUploadWindow : Window
{
    private readonly IUploadService _uploadService;
    private readonly ITransferService _transferService;
    private readonly INotificationService _notificationService;

    public DragDropUploadWindow(IUploadService uploadService, ITransferService transferService, INotificationService notificationService)
    {
        _uploadService = uploadService;
        _transferService = transferService;
        _notificationService = notificationService;
        
        InitializeComponent();
        
        // 设置拖拽事件处理
        DragDrop.SetAllowDrop(this, true);
        // Both routing strategies are requested so the window receives these events in the tunnel
        // phase as well as the bubble phase.
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Bubble | RoutingStrategies.Tunnel);
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Bubble | RoutingStrategies.Tunnel);
        AddHandler(DragDrop.DragEnterEvent, OnDragEnter, RoutingStrategies.Bubble | RoutingStrategies.Tunnel);
        AddHandler(DragDrop.DragLeaveEvent, OnDragLeave, RoutingStrategies.Bubble | RoutingStrategies.Tunnel);
    }

    private void OnDragEnter(object? sender, DragEventArgs e)
    {
        // Only drags carrying file data get the Copy effect and the green highlight; anything else
        // shows no drop and leaves the border untouched.
        if (e.Data.Contains(DataFormats.Files))
        {
            e.DragEffects = DragDropEffects.Copy;
            // 添加视觉反馈
            var border = this.FindControl<Border>("MainBorder");
            if (border != null)
            {
                border.BorderBrush = Brushes.Green;
            }
        }
        else
        {
            e.DragEffects = DragDropEffects.None;
        }
    }

    private void OnDragLeave(object? sender, DragEventArgs e)
    {
        // 恢复原始边框颜色
        var border = this.FindControl<Border>("MainBorder");
        if (border != null)
        {
            // This blue literal also appears in the finally block of OnDrop, so change both
            // together.
            border.BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#0078D4"));
        }
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // 允许拖拽
        if (e.Data.Contains(DataFormats.Files))
        {
            // The effect is set again here because drag-over fires repeatedly while the pointer
            // moves.
            e.DragEffects = DragDropEffects.Copy;
        }
        else
        {
            e.DragEffects = DragDropEffects.None;
        }
    }

    /// <summary>
    /// Being async void, nothing outside can observe a failure, so the outer try must catch
    /// everything.
    /// </summary>
    private async void OnDrop(object? sender, DragEventArgs e)
    {
        try
        {
            if (e.Data.Contains(DataFormats.Files))
            {
                var storageItems = e.Data.GetFiles();
                if (storageItems != null && storageItems.Any())
                {
                    // Each storage item is reduced to a local filesystem path, and every later
                    // step works on these strings.
                    var filePaths = storageItems.Select(f => f.Path.LocalPath).ToArray();
                    
                    // 统计文件和文件夹数量
                    int fileCount = 0;
                    int directoryCount = 0;
                    
                    foreach (var filePath in filePaths)
                    {
                        // Directories are checked first; a path that exists as neither adds to no
                        // count. For example, two files and one folder give "2 个文件和 1 个文件夹", and
                        // if nothing exists itemTypes stays empty but the notice still shows.
                        if (Directory.Exists(filePath))
                        {
                            directoryCount++;
                        }
                        else if (File.Exists(filePath))
                        {
                            fileCount++;
                        }
                    }
                    
                    // 显示拖拽开始的通知
                    string itemTypes = "";
                    if (fileCount > 0 && directoryCount > 0)
                    {
                        itemTypes = $"{fileCount} 个文件和 {directoryCount} 个文件夹";
                    }
                    else if (fileCount > 0)
                    {
                        itemTypes = $"{fileCount} 个文件";
                    }
                    else if (directoryCount > 0)
                    {
                        itemTypes = $"{directoryCount} 个文件夹";
                    }
                    
                    _notificationService.ShowSuccess($"开始上传 {itemTypes} 到根目录", 3);
                    
                    // 处理每个拖拽的文件或文件夹
                    foreach (var filePath in filePaths)
                    {
                        try
                        {
                            // Existence is checked again per path, so a path that vanished after
                            // counting reaches the error branch.
                            if (Directory.Exists(filePath))
                            {
                                // 处理文件夹
                                await _transferService.AddFolderUploadTaskAsync(filePath, "0"); // 直接上传到根目录
                            }
                            else if (File.Exists(filePath))
                            {
                                // 处理文件
                                _transferService.AddUploadTask(filePath, "0"); // 直接上传到根目录
                            }
                            else
                            {
                                _notificationService.ShowError($"文件不存在: {Path.GetFileName(filePath)}", 3);
                            }
                        }
                        catch (System.Exception)
                        {
                            // A failure on one path is reported by file name only, and the loop
                            // moves on to the rest.
                            _notificationService.ShowError($"上传 {Path.GetFileName(filePath)} 时出错", 3);
                        }
                    }

                    
                    // 隐藏窗口
                    Hide();
                }
            }
        }
        catch (System.Exception ex)
        {
            // This catch covers failures outside the per-path loop, such as reading the dropped
            // data.
            _notificationService.ShowError($"处理拖拽失败: {ex.Message}", 3);
        }
        finally
        {
            // 恢复原始边框颜色
            var finallyBorder = this.FindControl<Border>("MainBorder");
            if (finallyBorder != null)
            {
                // This also runs when the drop held no files, so the highlight is reset in every
                // case.
                finallyBorder.BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#0078D4"));
            }
        }
    }
}
