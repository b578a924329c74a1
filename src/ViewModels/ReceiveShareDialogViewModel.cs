/*
 * Drives a dialog that saves another user's share into the user's own storage. InitializeAsync
 * stores the share code and optional password, checks the share through the share service, and
 * then lists up to ten folders from the root for quick picking. If the check fails with a message
 * about a code, the dialog switches to password mode, and VerifyPasswordAsync copies the typed
 * code into Password and checks again. ReceiveAsync sends the code, the password and
 * SelectedFolderId to the service and reports the result through ReceiveCompleted, which Cancel
 * also raises with false. The change hooks keep CanReceive current and refresh the Receive
 * command's enabled state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.Views;
using Talrovik.Helpers;
using Avalonia.Controls;
using System.Linq;

namespace Talrovik.ViewModels
{
    /// <summary>
    /// 接收分享对话框 ViewModel
    /// </summary>
    public partial class ReceiveShareDialogViewModel : ObservableObject
    {
        private readonly IShareService _shareService;
        private readonly IFileService _fileService;
        /// <summary>
        /// This may be null after construction. SelectFolderAsync will not open the picker until
        /// SetOwnerWindow supplies a window.
        /// </summary>
        private Window? _ownerWindow;

        [ObservableProperty]
        [NotNull]
        private string _shareCode = string.Empty;

        /// <summary>
        /// Holds the accepted code. It is set by InitializeAsync or VerifyPasswordAsync, and when
        /// non-empty it takes priority over InputPassword in both service calls.
        /// </summary>
        [ObservableProperty]
        private string? _password;

        [ObservableProperty]
        [NotNull]
        private string _shareTitle = "正在加载...";

        [ObservableProperty]
        [NotNull]
        private string _shareSizeText = "";

        [ObservableProperty]
        [NotNull]
        private string _shareStateText = "";

        [ObservableProperty]
        [NotNull]
        private string _fileCategoryText = "";

        [ObservableProperty]
        [NotNull]
        private string _expireTimeText = "";

        [ObservableProperty]
        [NotNull]
        private string _inputPassword = "";

        [ObservableProperty]
        private bool _requirePassword;

        [ObservableProperty]
        private bool _isLoading = true;

        [ObservableProperty]
        private bool _canReceive;

        [ObservableProperty]
        [NotNull]
        private string _errorMessage = "";

        /// <summary>
        /// "0" is the same id used for the root when listing recent folders. It stays the transfer
        /// target unless the picker returns another id.
        /// </summary>
        [ObservableProperty]
        [NotNull]
        private string _selectedFolderId = "0";

        [ObservableProperty]
        [NotNull]
        private string _selectedFolderName = "根目录";

        [ObservableProperty]
        [NotNull]
        private List<FileNode> _recentFolders = new();

        /// <summary>
        /// Holds the last successful check result. It is read only inside LoadShareInfoAsync.
        /// </summary>
        private ShareInfo? _shareInfo;

        /// <summary>
        /// 转存是否成功（用于关闭对话框）
        /// </summary>
        public event EventHandler<bool>? ReceiveCompleted;

        /// <summary>
        /// 初始化
        /// </summary>
        public ReceiveShareDialogViewModel(IShareService shareService, IFileService fileService, Window? ownerWindow = null)
        {
            _shareService = shareService;
            _fileService = fileService;
            _ownerWindow = ownerWindow;
        }

        /// <summary>
        /// Sets the window that becomes the parent of the folder picker dialog.
        /// </summary>
        public void SetOwnerWindow(Window window)
        {
            _ownerWindow = window;
        }

        /// <summary>
        /// 初始化加载分享信息
        /// </summary>
        public async Task InitializeAsync(string shareCode, string? password = null)
        {
            ShareCode = shareCode;
            Password = password;
            InputPassword = password ?? "";

            // The two loads run one after the other. Each catches its own exceptions, so a failed
            // share check does not stop the folder list from loading.
            await LoadShareInfoAsync();
            await LoadRecentFoldersAsync();
        }

        /// <summary>
        /// 加载分享信息
        /// </summary>
        private async Task LoadShareInfoAsync()
        {
            IsLoading = true;
            ErrorMessage = "";
            CanReceive = false;

            try
            {
                // A null Password falls back to the typed text. An empty-string Password is sent
                // as it is.
                var result = await _shareService.CheckReceiveShareAsync(ShareCode, Password ?? InputPassword);

                if (result.Success && result.Data != null)
                {
                    _shareInfo = result.Data;
                    ShareTitle = _shareInfo.ShareTitle;
                    ShareSizeText = FormatFileSize(_shareInfo.TotalSize);
                    FileCategoryText = GetFileCategoryText(_shareInfo.FileCategory);
                    ExpireTimeText = FormatExpireTime(_shareInfo.ExpireTime);
                    ShareStateText = GetShareStateText(_shareInfo.ShareState);

                    // Password mode is on only when the share demands a code and none was supplied
                    // yet. After a successful VerifyPasswordAsync, Password is non-empty, so this
                    // evaluates to false.
                    RequirePassword = _shareInfo.RequireReceiveCode && string.IsNullOrEmpty(Password);
                    // Example: the share needs a code, Password is null and InputPassword is "".
                    // RequirePassword becomes true and CanReceive becomes false.
                    CanReceive = !RequirePassword || !string.IsNullOrEmpty(InputPassword);
                }
                else
                {
                    var errorMsg = result.ErrorMessage ?? "无法接收此分享";
                    
                    // The title is replaced on every failure, including errors that are not about
                    // the code.
                    ShareTitle = "需要验证";
                    // The failure is classed as a missing or wrong code by matching substrings of
                    // the service message. Other errors keep their own text.
                    var isPasswordError = errorMsg.Contains("提取码") || 
                        errorMsg.Contains("访问码") || 
                        errorMsg.Contains("access") ||
                        errorMsg.Contains("password") ||
                        errorMsg.Contains("请输入") ||
                        errorMsg.Contains("receive_code");
                    
                    if (isPasswordError)
                    {
                        // The change hook recomputes CanReceive from InputPassword only if this
                        // value actually changes. Otherwise CanReceive keeps the false set at the
                        // top of the method.
                        RequirePassword = true;
                        ErrorMessage = "";
                    }
                    else
                    {
                        ErrorMessage = errorMsg;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError("加载分享信息失败: " + ex.Message);
                // The exception is not rethrown. The message is shown in the dialog instead.
                ErrorMessage = "加载失败: " + ex.Message;
                ShareTitle = "加载失败";
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// 加载最近文件夹（用于快速选择）
        /// </summary>
        private async Task LoadRecentFoldersAsync()
        {
            try
            {
                // Requests the first 100 entries of the root with the "user_utime" ordering. Only
                // directories are kept, capped at ten, so the list can be shorter or empty.
                var result = await _fileService.GetFileListAsync("0", 0, 100, "user_utime", false);

                if (result.Success && result.Data != null)
                {
                    // 过滤出文件夹
                    RecentFolders = result.Data.Files
                        .Where(f => f.IsDirectory)
                        .Take(10)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError("加载最近文件夹失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 验证密码
        /// </summary>
        [RelayCommand]
        private async Task VerifyPasswordAsync()
        {
            // Whitespace-only input is rejected here, although the InputPassword change hook
            // counts it as non-empty.
            if (string.IsNullOrWhiteSpace(InputPassword))
            {
                ErrorMessage = "请输入访问码";
                return;
            }

            // Once the code is promoted to Password, the recheck below clears RequirePassword on
            // success.
            Password = InputPassword;
            ErrorMessage = "";

            await LoadShareInfoAsync();
        }

        /// <summary>
        /// 选择保存位置
        /// </summary>
        [RelayCommand]
        private async Task SelectFolderAsync()
        {
            if (_ownerWindow == null)
            {
                LogHelper.LogWarning("ReceiveShareDialogViewModel: Owner window is null, cannot show folder picker");
                ErrorMessage = "无法打开文件夹选择器：窗口引用丢失";
                return;
            }

            try
            {
                // A fresh picker view model is created for each call. Its Breadcrumbs are read
                // after the dialog closes to build the display name.
                var folderPickerVM = new FolderPickerViewModel(_fileService);
                var folderPickerWindow = new FolderPickerWindow
                {
                    DataContext = folderPickerVM
                };

                // 显示对话框
                var result = await folderPickerWindow.ShowDialog<string?>(_ownerWindow);

                // A null or empty result means the dialog was cancelled. The previous selection is
                // kept.
                if (!string.IsNullOrEmpty(result))
                {
                    SelectedFolderId = result;
                    // 显示当前路径（面包屑路径）
                    if (folderPickerVM.Breadcrumbs != null && folderPickerVM.Breadcrumbs.Count > 0)
                    {
                        // Example: breadcrumbs "A" and "B" produce "A > B".
                        SelectedFolderName = string.Join(" > ", folderPickerVM.Breadcrumbs.Select(b => b.FolderName));
                    }
                    else
                    {
                        SelectedFolderName = "根目录";
                    }
                    LogHelper.LogInfo($"ReceiveShareDialogViewModel: Folder selected - {SelectedFolderName} (ID: {SelectedFolderId})");
                }
                else
                {
                    LogHelper.LogInfo($"ReceiveShareDialogViewModel: Folder selection cancelled");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError("ReceiveShareDialogViewModel: Error showing folder picker: " + ex.Message);
                ErrorMessage = "无法打开文件夹选择器: " + ex.Message;
            }
        }

        /// <summary>
        /// 执行转存
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanReceive))]
        private async Task ReceiveAsync()
        {
            if (string.IsNullOrEmpty(ShareCode))
            {
                ErrorMessage = "分享码为空";
                return;
            }

            // IsLoading stays true for the whole transfer and is reset in the finally block.
            IsLoading = true;
            ErrorMessage = "";

            try
            {
                // The verified Password is preferred over the typed text. An empty value reaches
                // the service as null.
                var receivePassword = !string.IsNullOrEmpty(Password) ? Password : InputPassword;
                var result = await _shareService.ReceiveShareAsync(
                    ShareCode,
                    !string.IsNullOrEmpty(receivePassword) ? receivePassword : null,
                    SelectedFolderId
                );

                // The call counts as a success only if both the outer result and the inner result
                // report success.
                if (result.Success && result.Data != null && result.Data.Success)
                {
                    var data = result.Data;
                    LogHelper.LogInfo($"转存成功！\n" +
                        $"文件: {data.ReceiveTitle}\n" +
                        $"数量: {data.ReceivedFileCount} 个文件, {data.ReceivedFolderCount} 个文件夹\n" +
                        $"大小: {FormatFileSize(data.ReceiveSize)}");

                    // Raising the event with true tells the listener the transfer succeeded so the
                    // dialog can close.
                    ReceiveCompleted?.Invoke(this, true);
                }
                else
                {
                    // The message is chosen in order: the inner message, then the outer error,
                    // then the default text.
                    ErrorMessage = result.Data?.Message ?? result.ErrorMessage ?? "转存失败";
                    ReceiveCompleted?.Invoke(this, false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError("转存失败: " + ex.Message);
                ErrorMessage = "转存失败: " + ex.Message;
                ReceiveCompleted?.Invoke(this, false);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// 取消
        /// </summary>
        [RelayCommand]
        private void Cancel()
        {
            // Cancel raises the same false signal as a failed transfer.
            ReceiveCompleted?.Invoke(this, false);
        }

        /// <summary>
        /// 格式化文件大小
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            if (bytes == 0) return "0 B";
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            double size = bytes;
            // Divides by 1024 until the value is below 1024 or the TB unit is reached. Example:
            // 1536 becomes 1.5, giving "1.50 KB". Values of 1024 TB or more stay in TB.
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size /= 1024;
            }
            return $"{size:F2} {sizes[order]}";
        }

        /// <summary>
        /// 获取文件类型描述
        /// </summary>
        private string GetFileCategoryText(int category)
        {
            // Maps the share's category number to a label. Any other value shows the unknown
            // label.
            return category switch
            {
                0 => "文件夹",
                1 => "单个文件",
                2 => "多个文件",
                _ => "未知"
            };
        }

        /// <summary>
        /// 获取分享状态描述
        /// </summary>
        private string GetShareStateText(int state) => ShareItem.StateText(state);

        /// <summary>
        /// 格式化过期时间
        /// </summary>
        private string FormatExpireTime(DateTime expireTime)
        {
            // DateTime.MaxValue is treated as "no expiry".
            if (expireTime == DateTime.MaxValue)
                return "永久有效";

            // Compared against local time. Example: 2.5 days left gives "剩余 2 天". 90 minutes gives
            // TotalHours 1.5, so "剩余 1 小时". 59 minutes gives "剩余 59 分钟". A time already past falls
            // through to the last line.
            var timeSpan = expireTime - DateTime.Now;

            if (timeSpan.TotalDays > 1)
                return $"剩余 {timeSpan.Days} 天";
            if (timeSpan.TotalHours > 1)
                return $"剩余 {timeSpan.Hours} 小时";
            if (timeSpan.TotalMinutes > 0)
                return $"剩余 {timeSpan.Minutes} 分钟";

            return "即将过期";
        }

        /// <summary>
        /// 输入密码变化
        /// </summary>
        partial void OnInputPasswordChanged(string value)
        {
            // Typing affects CanReceive only in password mode. Otherwise the value from the last
            // share check stands.
            if (RequirePassword)
            {
                CanReceive = !string.IsNullOrEmpty(value);
                if (!string.IsNullOrEmpty(value))
                {
                    ErrorMessage = "";
                }
                ReceiveCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// 需要密码变化
        /// </summary>
        partial void OnRequirePasswordChanged(bool value)
        {
            // When password mode turns off, CanReceive is left as the share check set it.
            if (value)
            {
                CanReceive = !string.IsNullOrEmpty(InputPassword);
            }
            ReceiveCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// CanReceive 变化
        /// </summary>
        partial void OnCanReceiveChanged(bool value)
        {
            // The Receive command's CanExecute reads CanReceive, so this refresh is what enables
            // or disables the button.
            ReceiveCommand.NotifyCanExecuteChanged();
        }
    }
}
