using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Talrovik.Models;
using Talrovik.ViewModels;
using Talrovik.Views;
namespace Talrovik.Services
{
    /// <summary>
    /// Service for opening files with appropriate viewers/players.
    /// Handles routing to image viewer, video player, audio player, and other file type handlers.
    /// </summary>
    public class FileOpenService : IFileOpenService
    {
        private readonly IIconService _iconService;
        private readonly IApiService _apiService;
        private readonly IFileService _fileService;
        private readonly IAuthService _authService;
        private readonly ISettingsService _settingsService;
        private readonly VideoProxyService _proxyService;
        private readonly ISystemPlayerService _systemPlayerService;
        private readonly ICloudExtractService _cloudExtractService;
        private readonly ITransferService _transferService;
        private readonly IAudioPlaybackService _audioPlaybackService;
        /// <summary>
        /// Holds the one open audio window so later audio files reuse it; cleared when that window
        /// closes.
        /// </summary>
        private AudioPlayerWindow _currentAudioPlayerWindow;
        /// <summary>
        /// Event raised when a folder is double-clicked, requesting navigation to that folder.
        /// </summary>
        public event EventHandler<FileNode> FolderNavigationRequested;
        /// <summary>
        /// Initializes a new instance of the <see cref="FileOpenService"/> class.
        /// </summary>
        /// <param name="iconService">Icon service for file type detection.</param>
        /// <param name="apiService">API service for network requests.</param>
        /// <param name="fileService">File service for file operations.</param>
        /// <param name="authService">Authentication service for user management.</param>
        /// <param name="settingsService">Settings service for reading application settings.</param>
        /// <param name="proxyService">Video proxy service for local playback.</param>
        /// <param name="systemPlayerService">System player service for external playback.</param>
        /// <param name="cloudExtractService">Cloud extract service for archive extraction.</param>
        /// <param name="transferService">Transfer service for download management.</param>
        /// <param name="audioPlaybackService">Audio playback service for audio file playback.</param>
        public FileOpenService(IIconService iconService, IApiService apiService, IFileService fileService, IAuthService authService, ISettingsService settingsService, VideoProxyService proxyService, ISystemPlayerService systemPlayerService, ICloudExtractService cloudExtractService, ITransferService transferService, IAudioPlaybackService audioPlaybackService)
        {
            _iconService = iconService;
            _apiService = apiService;
            _fileService = fileService;
            _authService = authService;
            _settingsService = settingsService;
            _proxyService = proxyService;
            _systemPlayerService = systemPlayerService;
            _cloudExtractService = cloudExtractService;
            _transferService = transferService;
            _audioPlaybackService = audioPlaybackService;
        }
        /// <summary>
        /// Asynchronously opens a file based on its type.
        /// Routes image files to ImageViewerWindow, video files to VideoPlayerWindow, audio files to AudioPlayerWindow, and shows appropriate messages for other file types.
        /// </summary>
        /// <param name="fileNode">File to open.</param>
        /// <param name="sourceModule">Source navigation module for context-aware navigation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public async Task OpenFileAsync(FileNode fileNode, NavigationModule? sourceModule = null)
        {
            if (fileNode == null)
            {
                return;
            }
            // Folders are not opened here; subscribers handle navigation, and with none attached
            // nothing happens.
            if (fileNode.IsDirectory)
            {
                FolderNavigationRequested?.Invoke(this, fileNode);
                return;
            }
            FileType fileType = _iconService.DetectFileType(fileNode.FileName);
            switch (fileType)
            {
                case FileType.Image:
                    await OpenImageViewerAsync(fileNode);
                    break;
                case FileType.Video:
                    await OpenVideoPlayerAsync(fileNode, sourceModule);
                    break;
                case FileType.Audio:
                    await OpenAudioPlayerAsync(fileNode, sourceModule);
                    break;
                case FileType.Document:
                    await OpenDocumentViewerAsync(fileNode);
                    break;
                case FileType.Text:
                    await OpenTextViewerAsync(fileNode);
                    break;
                case FileType.Archive:
                    await OpenArchiveExtractorAsync(fileNode);
                    break;
                // Executables are downloaded, never run, and are excluded from CanPreview.
                case FileType.Executable:
                    await DownloadExecutableFileAsync(fileNode);
                    break;
                default:
                    await ShowUnsupportedFileTypeAsync(fileNode);
                    break;
            }
        }
        /// <summary>
        /// Checks if a file type can be previewed within the application.
        /// </summary>
        /// <param name="fileNode">File to check.</param>
        /// <returns>True if file can be previewed, otherwise false.</returns>
        public bool CanPreview(FileNode fileNode)
        {
            if (fileNode == null || fileNode.IsDirectory)
            {
                return false;
            }
            FileType fileType = _iconService.DetectFileType(fileNode.FileName);
            switch (fileType)
            {
                case FileType.Image:
                case FileType.Video:
                case FileType.Audio:
                case FileType.Document:
                case FileType.Text:
                // Archives count as previewable even though an unsupported archive ends up queued
                // for download instead.
                case FileType.Archive:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Opens a file in the image viewer window.
        /// </summary>
        /// <param name="fileNode">Image file to open.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        private async Task OpenImageViewerAsync(FileNode fileNode)
        {
            try
            {
                ImageViewerViewModel imageViewerViewModel = new ImageViewerViewModel(_apiService, _fileService);
                ImageViewerWindow window = new ImageViewerWindow
                {
                    DataContext = imageViewerViewModel
                };
                // The image is loaded before the window is shown; a load failure lands in the
                // catch and no window appears.
                await imageViewerViewModel.LoadFileNodeAsync(fileNode);
                var folderFiles = string.IsNullOrEmpty(fileNode.ParentId) ? null : (await _fileService.GetFileListAsync(fileNode.ParentId)).Data?.Files;
                if (folderFiles != null)
                {
                    imageViewerViewModel.SetImageList(folderFiles.Where(f => f.IsImage).Select(f => f.FileId == fileNode.FileId ? fileNode : f), fileNode);
                }
                window.Show();
            }
            catch (Exception ex)
            {
                await ShowMessageBoxAsync("错误", "打开图片查看器失败: " + ex.Message);
            }
        }
        /// <summary>
        /// Opens a file in the video player window.
        /// </summary>
        /// <param name="fileNode">Video file to open.</param>
        /// <param name="sourceModule">Source navigation module for context-aware navigation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        private async Task OpenVideoPlayerAsync(FileNode fileNode, NavigationModule? sourceModule)
        {
            try
            {
                VideoPlayerViewModel videoPlayerViewModel = new VideoPlayerViewModel(_fileService, _authService, _apiService, _settingsService);
                videoPlayerViewModel.SourceModule = sourceModule;
                VideoPlayerWindow window = new VideoPlayerWindow(_apiService, _authService)
                {
                    DataContext = videoPlayerViewModel
                };
                // Show window first to ensure VideoView is initialized
                window.Show();
                // Loading waits until after Show because the video surface must exist first;
                // reversing the order breaks playback.
                var siblings = string.IsNullOrEmpty(fileNode.ParentId) ? null : (await _fileService.GetFileListAsync(fileNode.ParentId)).Data?.Files;
                await videoPlayerViewModel.InitializeAsync(fileNode, siblings);
            }
            catch (Exception ex)
            {
                await ShowMessageBoxAsync("错误", "打开视频播放器失败: " + ex.Message);
            }
        }
        /// <summary>
        /// Opens a file in the audio player window using singleton pattern.
        /// If an audio player window already exists, reuses it by loading the new audio file.
        /// </summary>
        /// <param name="fileNode">Audio file to open.</param>
        /// <param name="sourceModule">Source navigation module for context-aware navigation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        private async Task OpenAudioPlayerAsync(FileNode fileNode, NavigationModule? sourceModule)
        {
            try
            {
                // Singleton pattern: if audio player window already exists, reuse it
                if (_currentAudioPlayerWindow != null)
                {
                    // If the stored window's DataContext is not an AudioPlayerViewModel, the
                    // request is dropped and no new window opens.
                    AudioPlayerViewModel existingViewModel = _currentAudioPlayerWindow.DataContext as AudioPlayerViewModel;
                    if (existingViewModel != null)
                    {
                        // Update source module for context-aware navigation
                        existingViewModel.SourceModule = sourceModule;
                        // Load and play the new audio file
                        await existingViewModel.LoadAudioAsync(fileNode);
                        // Bring window to front
                        _currentAudioPlayerWindow.Activate();
                    }
                    return;
                }
                // No existing window, create a new one
                AudioPlayerViewModel audioPlayerViewModel = new AudioPlayerViewModel(_fileService, _settingsService, _audioPlaybackService);
                audioPlayerViewModel.SourceModule = sourceModule;
                AudioPlayerWindow window = new AudioPlayerWindow
                {
                    DataContext = audioPlayerViewModel
                };
                // Track the new window instance
                _currentAudioPlayerWindow = window;
                // Clear the reference when the window is closed
                window.Closed += (s, e) =>
                {
                    _currentAudioPlayerWindow = null;
                };
                // Audio is loaded before showing, unlike the video path, so the window appears
                // with the track ready.
                await audioPlayerViewModel.LoadAudioAsync(fileNode);
                window.Show();
            }
            catch (Exception ex)
            {
                // A window whose first load failed was never shown; dropping it lets the next open create one.
                if (_currentAudioPlayerWindow is { IsVisible: false })
                {
                    _currentAudioPlayerWindow = null;
                }
                await ShowMessageBoxAsync("错误", "打开音频播放器失败: " + ex.Message);
            }
        }
        /// <summary>
        /// Opens a file in the document viewer.
        /// </summary>
        /// <param name="fileNode">Document file to open.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        private async Task OpenDocumentViewerAsync(FileNode fileNode)
        {
            try
            {
                // Request the preview address, retrying while the preview is still being generated
                ApiResponse<DocumentPreviewInfo> previewResult = null;
                // At most three attempts, two seconds apart: about four seconds of waiting before
                // giving up.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    previewResult = await _fileService.GetDocumentPreviewUrlAsync(fileNode.PickCode, 0);
                    // Only an error whose text says the preview is being generated is retried;
                    // other failures stop the loop at once.
                    bool isGenerating = !previewResult.Success
                        && previewResult.ErrorMessage != null
                        && (previewResult.ErrorMessage.Contains("正在生成") || previewResult.ErrorMessage.Contains("稍等"));
                    if (!isGenerating)
                    {
                        break;
                    }
                    if (attempt < 2)
                    {
                        // The waiting notice is shown once, on the first retry only.
                        if (attempt == 0)
                        {
                            await ShowMessageBoxAsync("提示", "文档预览正在生成中，请稍候...\n\n程序将自动重试获取预览地址");
                        }
                        await Task.Delay(2000);
                    }
                    else
                    {
                        await ShowMessageBoxAsync("提示", "文档预览生成超时\n\n请稍后再试，或直接下载文件查看");
                        return;
                    }
                }
                // Reached when a non-generating failure broke the loop.
                if (previewResult == null || !previewResult.Success)
                {
                    await ShowMessageBoxAsync("错误", "获取文档预览地址失败: " + previewResult?.ErrorMessage);
                    return;
                }
                if (previewResult.Data == null || string.IsNullOrEmpty(previewResult.Data.Url))
                {
                    await ShowMessageBoxAsync("错误", "获取文档预览地址失败：预览地址为空");
                    return;
                }
                string iconExtension = Path.GetExtension(fileNode.FileName).TrimStart('.');
                // The viewer loads this page URL built from pick code, extension and SHA1; the Url
                // fetched above is checked for presence but not used.
                string previewUrl = $"https://115.com/?ct=preview&ac=location&pickcode={fileNode.PickCode}&ico={iconExtension}&sha1={fileNode.Sha1}";
                // Get cookies from ApiService for WebView2
                var apiService = App.GetService<IApiService>();
                string cookies = string.Empty;
                if (apiService != null)
                {
                    cookies = apiService.GetCookie();
                }
                // Get DocumentViewerViewModel from DI container
                var documentViewerViewModel = App.GetService<DocumentViewerViewModel>();
                if (documentViewerViewModel == null)
                {
                    await ShowMessageBoxAsync("错误", "无法创建文档查看器");
                    return;
                }
                // Get DocumentViewerWindow from DI container
                var window = App.GetService<DocumentViewerWindow>();
                if (window == null)
                {
                    await ShowMessageBoxAsync("错误", "无法创建文档查看器窗口");
                    return;
                }
                // Setup ViewModel
                window.DataContext = documentViewerViewModel;
                documentViewerViewModel.CurrentFileNode = fileNode;
                documentViewerViewModel.WindowTitle = fileNode.FileName;
                documentViewerViewModel.Cookies = cookies;
                documentViewerViewModel.ViewerMode = DocumentViewerViewModel.DocumentViewerMode.WebPreview;
                documentViewerViewModel.PreviewUrl = previewUrl;
                documentViewerViewModel.UpdateDocumentInfo();
                window.Show();
            }
            catch (Exception ex)
            {
                await ShowMessageBoxAsync("错误", "打开文档预览失败: " + ex.Message);
            }
        }
        /// <summary>
        /// Opens a text file in the document viewer's text mode: downloaded and shown with font size controls.
        /// </summary>
        private async Task OpenTextViewerAsync(FileNode fileNode)
        {
            var documentViewerViewModel = App.GetService<DocumentViewerViewModel>();
            var window = App.GetService<DocumentViewerWindow>();
            window.DataContext = documentViewerViewModel;
            window.Show();
            await documentViewerViewModel.LoadDocumentAsync(fileNode);
        }
        /// <summary>
        /// Opens a file in the archive extractor window.
        /// </summary>
        /// <param name="fileNode">Archive file to open.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        private async Task OpenArchiveExtractorAsync(FileNode fileNode)
        {
            try
            {
                if (!_cloudExtractService.SupportsCloudExtract(fileNode))
                {
                    await DownloadUnsupportedArchiveAsync(fileNode);
                    return;
                }
                await _cloudExtractService.StartExtractProcessAsync(fileNode);
            }
            catch (Exception ex)
            {
                await ShowMessageBoxAsync("错误", "云解压失败: " + ex.Message);
            }
        }
        /// <summary>
        /// Downloads an unsupported archive file and shows an informational message.
        /// </summary>
        /// <param name="fileNode">Archive file to download.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        private async Task DownloadUnsupportedArchiveAsync(FileNode fileNode)
        {
            try
            {
                string downloadDirectory = await _settingsService.GetSettingAsync<string>("DownloadDirectory");
                // Falls back to the user's Downloads folder when no download directory is set.
                string savePath = Path.Combine(string.IsNullOrEmpty(downloadDirectory) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads") : downloadDirectory, fileNode.FileName);
                Directory.CreateDirectory(Path.GetDirectoryName(savePath));
                int counter = 1;
                // Name clashes get a numbered suffix, such as "a.zip" becoming "a (1).zip", then
                // "a (2).zip". Only files already on disk are checked, so two queued tasks with
                // the same name can get the same path.
                while (File.Exists(savePath))
                {
                    string fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileNode.FileName);
                    string extension = Path.GetExtension(fileNode.FileName);
                    savePath = Path.Combine(Path.GetDirectoryName(savePath), $"{fileNameWithoutExt} ({counter}){extension}");
                    counter++;
                }
                _transferService.AddDownloadTask(fileNode, savePath);
                await ShowMessageBoxAsync("提示", "文件不支持云解压，已添加到下载列表\n\n" + $"文件将保存到：{savePath}");
            }
            catch (Exception ex)
            {
                await ShowMessageBoxAsync("错误", "添加下载任务失败: " + ex.Message);
            }
        }
        /// <summary>
        /// Downloads an executable file to the download directory and shows an informational message.
        /// </summary>
        /// <param name="fileNode">Executable file to download.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        private async Task DownloadExecutableFileAsync(FileNode fileNode)
        {
            try
            {
                string downloadDirectory = await _settingsService.GetSettingAsync<string>("DownloadDirectory");
                string actualDownloadDirectory = string.IsNullOrEmpty(downloadDirectory) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads") : downloadDirectory;
                // The directory must exist before File.Exists can find clashes.
                Directory.CreateDirectory(actualDownloadDirectory);
                string savePath = Path.Combine(actualDownloadDirectory, fileNode.FileName);
                int counter = 1;
                while (File.Exists(savePath))
                {
                    string fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileNode.FileName);
                    string extension = Path.GetExtension(fileNode.FileName);
                    savePath = Path.Combine(actualDownloadDirectory, $"{fileNameWithoutExt} ({counter}){extension}");
                    counter++;
                }
                _transferService.AddDownloadTask(fileNode, savePath);
                await ShowMessageBoxAsync("提示", "应用程序文件已添加到下载列表\n\n" + $"文件将保存到：{savePath}");
            }
            catch (Exception ex)
            {
                await ShowMessageBoxAsync("错误", "添加下载任务失败: " + ex.Message);
            }
        }
        /// <summary>
        /// Shows an informational message for unsupported file types.
        /// </summary>
        /// <param name="fileNode">File that cannot be previewed.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        private async Task ShowUnsupportedFileTypeAsync(FileNode fileNode)
        {
            string message = $"不支持预览此类型文件：{fileNode.FileName}\n\n" +
                             $"文件类型：{_iconService.DetectFileType(fileNode.FileName)}\n" +
                             $"文件大小：{FormatFileSize(fileNode.FileSize)}\n\n" +
                             $"您可以选择下载此文件后使用本地程序打开。";
            await ShowMessageBoxAsync("不支持的文件类型", message);
        }
        /// <summary>
        /// Shows an indication that a feature is not yet implemented.
        /// </summary>
        /// <param name="featureName">Name of the feature (e.g., "图片查看器", "视频播放器", "音频播放器", "文档查看器", "解压缩功能").</param>
        /// <param name="fileName">File name for context.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        private async Task ShowNotImplementedAsync(string featureName, string fileName)
        {
            string message = $"{featureName}功能正在开发中...\n\n" + $"文件：{fileName}\n\n" + "此功能将在后续版本中实现。";
            await ShowMessageBoxAsync(featureName + "开发中", message);
        }
        /// <summary>
        /// Shows a message box with the specified title and message.
        /// </summary>
        /// <param name="title">Message box title.</param>
        /// <param name="message">Message content.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        private async Task ShowMessageBoxAsync(string title, string message)
        {
            await MsBox.Avalonia.MessageBoxManager.GetMessageBoxStandard(title, message).ShowAsync();
        }
        /// <summary>
        /// Formats a file size in bytes to a human-readable string.
        /// </summary>
        /// <param name="bytes">File size in bytes.</param>
        /// <returns>Formatted file size string.</returns>
        private string FormatFileSize(long bytes)
        {
            string[] suffixes = new string[5] { "B", "KB", "MB", "GB", "TB" };
            double size = bytes;
            int suffixIndex = 0;
            // Divides by 1024 up to TB; for example 1536 bytes becomes "1.5 KB" and larger sizes
            // stay in TB.
            while (size >= 1024.0 && suffixIndex < suffixes.Length - 1)
            {
                size /= 1024.0;
                suffixIndex++;
            }
            // The format "0.##" keeps at most two decimals and drops trailing zeros.
            return $"{size:0.##} {suffixes[suffixIndex]}";
        }
        /// <summary>
        /// Opens a URL in the system's default browser.
        /// Works cross-platform on Windows, macOS, and Linux.
        /// </summary>
        /// <param name="url">The URL to open.</param>
        private void OpenUrlInSystemBrowser(string url)
        {
            try
            {
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    // On Windows a URL opens only through the shell, so UseShellExecute must be
                    // true.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }
                else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                {
                    System.Diagnostics.Process.Start("open", url);
                }
                else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                {
                    System.Diagnostics.Process.Start("xdg-open", url);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
