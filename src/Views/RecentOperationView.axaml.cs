/*
 * Turns pointer presses on recent-operation records into file actions: a left double click opens
 * the record, and a right click builds a context menu for opening, locating the parent folder,
 * downloading, viewing details and copying identifiers. Every action rebuilds a FileNode from the
 * record's stored fields rather than looking the file up, then hands it to a service fetched from
 * App.GetService at the moment of the click. Each action catches its own exceptions and reports
 * them through the notification service when one is registered, so a failing action never escapes
 * into the event handler.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System;
using System.Threading.Tasks;
using Talrovik.Services;
using Talrovik.Models;
using Talrovik.Helpers;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia;
using Talrovik.ViewModels;

namespace Talrovik.Views
{
    public partial class RecentOperationView : UserControl
    {
        public RecentOperationView()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// Only double left clicks and right clicks are handled here; a single left click is left
        /// for other handlers.
        /// </summary>
        private void RecordItem_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Presses on anything other than a Border bound to an OperationRecord pass through
            // without being marked handled.
            if (sender is Border border && border.DataContext is OperationRecord record)
            {
                var point = e.GetCurrentPoint(border);
                
                // 双击打开
                if (e.ClickCount == 2)
                {
                    // A double click with a non-left button falls through to the right-button
                    // check below, so a right double click still opens the menu.
                    if (point.Properties.IsLeftButtonPressed)
                    {
                        OpenRecord(record);
                        // Marking the event handled and returning keeps the opening press from
                        // reaching the right-click branch or parent handlers.
                        e.Handled = true;
                        return;
                    }
                }
                // 右键：显示上下文菜单
                if (point.Properties.IsRightButtonPressed)
                {
                    ShowContextMenu(border, record);
                    e.Handled = true;
                }
            }
        }
        
        /// <summary>
        /// 打开操作记录
        /// </summary>
        private async void OpenRecord(OperationRecord record)
        {
            // OpenRecord is async void, so this try block is the only place its failures are
            // observed; they become an error notification.
            try
            {
                var fileOpenService = App.GetService<IFileOpenService>();
                // Without a registered file-open service the user gets a warning naming the file
                // instead of an error.
                if (fileOpenService != null)
                {
                    // 创建虚拟 FileNode
                    var fileNode = new Talrovik.Models.FileNode
                    {
                        FileId = record.FileId,
                        FileName = record.FileName,
                        PickCode = record.PickCode,
                        FileSize = record.FileSize,
                        Sha1 = record.Sha1,
                        IsDirectory = false
                    };

                    // The node is marked as a file (IsDirectory false) and carries only the fields
                    // the record stores.
                    await fileOpenService.OpenFileAsync(fileNode);
                }
                else
                {
                    var notificationService = App.GetService<INotificationService>();
                    notificationService?.ShowWarning($"暂不支持打开此类型文件: {record.FileName}");
                }
            }
            catch (Exception ex)
            {
                var notificationService = App.GetService<INotificationService>();
                notificationService?.ShowError($"打开文件失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 显示上下文菜单
        /// </summary>
        private void ShowContextMenu(Control control, OperationRecord record)
        {
            // A fresh menu is built on every right click, and each handler closure captures this
            // record, so nothing carries over between clicks.
            var contextMenu = new ContextMenu();
            
            // 1. 打开（双击）
            var openItem = new MenuItem { Header = "打开" };
            openItem.Click += (s, e) => OpenRecord(record);
            contextMenu.Items.Add(openItem);
            
            // 分隔符
            contextMenu.Items.Add(new Separator());
            
            // 2. 定位到父目录
            var navigateItem = new MenuItem { Header = "定位到文件所在文件夹" };
            navigateItem.Click += (s, e) => NavigateToFile(record);
            contextMenu.Items.Add(navigateItem);
            
            // 3. 下载（重新下载）
            var downloadItem = new MenuItem { Header = "下载" };
            // Download, details and copy handlers await Task-returning methods, while open and
            // navigate call async void methods that handle their own errors.
            downloadItem.Click += async (s, e) => await DownloadFile(record);
            contextMenu.Items.Add(downloadItem);
            
            // 分隔符
            contextMenu.Items.Add(new Separator());
            
            // 4. 查看详情
            var detailsItem = new MenuItem { Header = "查看详情" };
            detailsItem.Click += async (s, e) => await ShowFileDetails(record);
            contextMenu.Items.Add(detailsItem);
            
            // 分隔符
            contextMenu.Items.Add(new Separator());
            
            // 5. 复制文件ID
            var copyIdItem = new MenuItem { Header = "复制文件ID" };
            copyIdItem.Click += async (s, e) => await CopyToClipboard(record.FileId);
            contextMenu.Items.Add(copyIdItem);
            
            // 6. 复制取件码
            var copyPickCodeItem = new MenuItem { Header = "复制PickCode" };
            copyPickCodeItem.Click += async (s, e) => await CopyToClipboard(record.PickCode);
            contextMenu.Items.Add(copyPickCodeItem);
            
            // The menu is anchored to the border that received the press.
            contextMenu.Open(control);
        }
        
        /// <summary>
        /// 定位到文件所在目录
        /// </summary>
        private async void NavigateToFile(OperationRecord record)
        {
            try
            {
                var fileOpenService = App.GetService<IFileOpenService>();
                // Both the service and a non-empty ParentId are required; otherwise only a warning
                // is shown. A null ParentName still proceeds, with a placeholder folder name.
                if (fileOpenService != null && !string.IsNullOrEmpty(record.ParentId))
                {
                    // 创建虚拟 FileNode 表示父目录（使用真实名称）
                    var parentNode = new FileNode
                    {
                        FileId = record.ParentId,
                        FileName = record.ParentName ?? "未知文件夹",
                        IsDirectory = true
                    };

                    // 使用 FileOpenService 导航到父目录
                    await fileOpenService.OpenFileAsync(parentNode);

                    // The info message appears only after OpenFileAsync has finished, and shows
                    // ParentId when ParentName is null.
                    var notificationService = App.GetService<INotificationService>();
                    notificationService?.ShowInfo($"正在导航到: {record.ParentName ?? record.ParentId}");
                }
                else
                {
                    var notificationService = App.GetService<INotificationService>();
                    notificationService?.ShowWarning("无法获取文件夹信息");
                }
            }
            catch (Exception ex)
            {
                var notificationService = App.GetService<INotificationService>();
                notificationService?.ShowError($"导航失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 重新下载文件
        /// </summary>
        private async Task DownloadFile(OperationRecord record)
        {
            try
            {
                var transferService = App.GetService<ITransferService>();
                // When no transfer service is registered the method returns without any
                // notification.
                if (transferService != null)
                {
                    // 创建虚拟 FileNode
                    var fileNode = new Talrovik.Models.FileNode
                    {
                        FileId = record.FileId,
                        FileName = record.FileName,
                        PickCode = record.PickCode,
                        FileSize = record.FileSize,
                        Sha1 = record.Sha1,
                        IsDirectory = false
                    };
                    
                    // 获取下载目录
                    var settingsService = App.GetService<ISettingsService>();
                    // An unset or empty setting falls back to a Downloads folder under the user
                    // profile, which is then created if missing.
                    var downloadDir = await settingsService.GetSettingAsync<string>("DownloadDirectory");
                    if (string.IsNullOrEmpty(downloadDir))
                    {
                        downloadDir = System.IO.Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                            "Downloads");
                    }
                    
                    // 确保目录存在
                    System.IO.Directory.CreateDirectory(downloadDir);
                    
                    // 构建保存路径
                    var safeName = System.IO.Path.GetFileName(record.FileName);
                    // GetFileName keeps only the last path segment, so "docs/a.txt" becomes
                    // "a.txt". Empty, "." or ".." fall back to FileId, so the save path always
                    // lands directly in downloadDir.
                    if (string.IsNullOrEmpty(safeName) || safeName == "." || safeName == "..")
                    {
                        safeName = record.FileId;
                    }
                    var savePath = System.IO.Path.Combine(downloadDir, safeName);
                    
                    // 如果文件已存在，添加序号
                    int counter = 1;
                    // Name and extension are split once from the original safe name, so each
                    // numbered suffix goes before the extension; a name without an extension gets
                    // the suffix at the end.
                    var nameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(safeName);
                    var ext = System.IO.Path.GetExtension(safeName);
                    // Probes numbered names until one is free. If "report.pdf" exists, "report
                    // (1).pdf" is tried next, then "report (2).pdf", and so on.
                    while (System.IO.File.Exists(savePath))
                    {
                        savePath = System.IO.Path.Combine(downloadDir, $"{nameWithoutExt} ({counter}){ext}");
                        counter++;
                    }
                    
                    // 添加下载任务
                    transferService.AddDownloadTask(fileNode, savePath);

                    var notificationService = App.GetService<INotificationService>();
                    // The success message confirms the task was queued, not that the download
                    // finished.
                    notificationService?.ShowSuccess($"已添加下载任务: {record.FileName}");
                }
            }
            catch (Exception ex)
            {
                var notificationService = App.GetService<INotificationService>();
                notificationService?.ShowError($"下载失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 显示文件详情
        /// </summary>
        private async Task ShowFileDetails(OperationRecord record)
        {
            try
            {
                var fileService = App.GetService<IFileService>();
                if (fileService != null)
                {
                    // 创建虚拟 FileNode
                    var fileNode = new Talrovik.Models.FileNode
                    {
                        FileId = record.FileId,
                        FileName = record.FileName,
                        PickCode = record.PickCode,
                        FileSize = record.FileSize,
                        Sha1 = record.Sha1,
                        IsDirectory = false
                    };
                    
                    // A new view model is created for each request and given the file service
                    // directly.
                    var viewModel = new FileDetailViewModel(fileService);

                    // 创建并打开详情窗口
                    var window = new FileDetailWindow
                    {
                        DataContext = viewModel
                    };

                    // 加载文件详情
                    await viewModel.LoadFileDetailsAsync(fileNode);

                    // The window is shown only after loading completes, so an exception during
                    // LoadFileDetailsAsync skips Show and ends in the error notification.
                    window.Show();
                }
            }
            catch (Exception ex)
            {
                var notificationService = App.GetService<INotificationService>();
                notificationService?.ShowError($"查看详情失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 复制到剪贴板
        /// </summary>
        private async Task CopyToClipboard(string text)
        {
            // Unlike the other actions, exceptions here are caught and dropped without any
            // notification.
            try
            {
                // The clipboard comes from the top-level hosting this view. If the view is not
                // attached to one, nothing is copied and no message appears.
                var clipboard = Avalonia.Controls.TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard != null)
                {
                    await clipboard.SetTextAsync(text);
                    
                    var notificationService = App.GetService<INotificationService>();
                    notificationService?.ShowSuccess("已复制到剪贴板");
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
