/*
 * Backs a document viewer window for one remote file at a time. LoadDocumentAsync records the
 * node, then routes by the file name's extension: text types are downloaded and decoded into
 * TextContent, while PDF and office types only get a preview URL built from the node's pick code
 * and hash. Each path ends by setting ViewerMode, which tells the view what to show, and every
 * failure goes through ShowError, which resets the mode to Unknown. Font commands, a save-to-disk
 * command and a summary line work on the node stored by the last load.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels
{
    /// <summary>
    /// Document Viewer ViewModel
    /// </summary>
    public partial class DocumentViewerViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// 文档查看器类型
        /// </summary>
        public enum DocumentViewerMode
        {
            /// <summary>未知/不支持</summary>
            Unknown,
            /// <summary>文本查看器</summary>
            Text,
            /// <summary>网页预览 (115在线预览)</summary>
            WebPreview,
            /// <summary>本地PDF查看器</summary>
            LocalPdf
        }

        /// <summary>
        /// The file service turns a pick code into a download URL; both the text loader and the
        /// save command ask it for a fresh URL.
        /// </summary>
        private readonly IFileService _fileService;
        private readonly IDownloadService _downloadService;

        /// <summary>
        /// The source generator turns each field marked this way into a PascalCase property that
        /// raises change notifications. The code always assigns the property rather than the field,
        /// so bound views update.
        /// </summary>
        [ObservableProperty]
        private FileNode? _currentFileNode;

        [ObservableProperty]
        private string _windowTitle = "文档查看器";

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private string? _errorMessage;

        /// <summary>
        /// Defaults to Unknown, the first enum member, until a loader or ShowError sets it.
        /// </summary>
        [ObservableProperty]
        private DocumentViewerMode _viewerMode;

        [ObservableProperty]
        private string _textContent = string.Empty;

        [ObservableProperty]
        private string _previewUrl = string.Empty;

        [ObservableProperty]
        private string _cookies = string.Empty;

        [ObservableProperty]
        private string _pdfFilePath = string.Empty;

        [ObservableProperty]
        private string _documentInfo = "";

        [ObservableProperty]
        private int _fontSize = 14;

        /// <summary>
        /// Bounds for the font commands. Starting from 14 in steps of 2, the size runs 8, 10, …, 48
        /// and lands exactly on each bound.
        /// </summary>
        private const int MinFontSize = 8;
        private const int MaxFontSize = 48;

        public DocumentViewerViewModel(IFileService fileService, IDownloadService downloadService)
        {
            _fileService = fileService;
            _downloadService = downloadService;
        }

        /// <summary>
        /// 加载文档
        /// </summary>
        public async Task LoadDocumentAsync(FileNode fileNode)
        {
            // A null node stops here, before CurrentFileNode or the title change, so the previous
            // document's info line stays.
            if (fileNode == null)
            {
                ShowError("文件节点为空");
                return;
            }

            // CurrentFileNode must be set before UpdateDocumentInfo, which reads it rather than
            // taking a parameter.
            CurrentFileNode = fileNode;
            WindowTitle = fileNode.FileName;
            UpdateDocumentInfo();

            IsLoading = true;
            // Clears a message from an earlier load. ViewerMode is not reset here; it keeps its
            // old value until a loader or ShowError sets it.
            ErrorMessage = null;

            try
            {
                // Taken from the file name with its leading dot (FileExtension from the file list
                // has none), so the type lists below match values like ".txt". Lower-casing makes
                // ".TXT" and ".txt" equal.
                var extension = Path.GetExtension(fileNode.FileName).ToLower();

                // 判断文件类型
                if (IsTextFile(extension))
                {
                    // LoadTextFileAsync catches its own errors, so the catch below sees mainly
                    // failures raised while choosing the path.
                    await LoadTextFileAsync(fileNode);
                }
                else if (IsPdfFile(extension))
                {
                    await LoadWebPreviewAsync(fileNode);
                }
                else if (IsOfficeFile(extension))
                {
                    await LoadWebPreviewAsync(fileNode);
                }
                else
                {
                    ShowError($"不支持的文档类型: {extension}");
                }
            }
            catch (Exception ex)
            {
                ShowError($"加载文档失败: {ex.Message}");
            }
            finally
            {
                // Runs on success, error and early return alike, so the loading indicator never
                // stays on.
                IsLoading = false;
            }
        }

        /// <summary>
        /// 加载文本文件
        /// </summary>
        private async Task LoadTextFileAsync(FileNode fileNode)
        {
            try
            {
                var downloadUrlResponse = await _fileService.GetDownloadUrlAsync(fileNode.PickCode);
                // Checks both the flag and the data, so a reported success with an empty URL is
                // still treated as a failure.
                if (!downloadUrlResponse.Success || string.IsNullOrEmpty(downloadUrlResponse.Data))
                {
                    ShowError($"获取下载地址失败: {downloadUrlResponse.ErrorMessage}");
                    return;
                }

                var downloadUrl = downloadUrlResponse.Data;

                // A client is created per load with a 30-second limit. A non-success status makes
                // GetByteArrayAsync throw, and that lands in the catch below.
                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(30);
                var bytes = await httpClient.GetByteArrayAsync(downloadUrl);

                // 检测编码
                var encoding = DetectEncoding(bytes);
                TextContent = encoding.GetString(bytes);

                // The mode is set only after TextContent holds the decoded text, so the text view
                // never appears with stale content.
                ViewerMode = DocumentViewerMode.Text;
            }
            catch (Exception ex)
            {
                ShowError($"加载文本文件失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 加载网页预览
        /// </summary>
        private async Task LoadWebPreviewAsync(FileNode fileNode)
        {
            try
            {
                // 生成预览URL
                var ico = Path.GetExtension(fileNode.FileName).TrimStart('.');
                // Keeps the extension's original case and drops the dot. Nothing is fetched here;
                // the view loads this URL itself.
                PreviewUrl = $"https://115.com/?ct=preview&ac=location&pickcode={fileNode.PickCode}&ico={ico}&sha1={fileNode.Sha1}";

                ViewerMode = DocumentViewerMode.WebPreview;
            }
            catch (Exception ex)
            {
                ShowError($"加载在线预览失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 增大字体
        /// </summary>
        [RelayCommand]
        private void IncreaseFontSize()
        {
            if (FontSize < MaxFontSize)
            {
                // At 46 this gives 48; at 48 the check stops further growth.
                FontSize += 2;
            }
        }

        /// <summary>
        /// 减小字体
        /// </summary>
        [RelayCommand]
        private void DecreaseFontSize()
        {
            if (FontSize > MinFontSize)
            {
                FontSize -= 2;
            }
        }

        /// <summary>
        /// 重置字体
        /// </summary>
        [RelayCommand]
        private void ResetFontSize()
        {
            // Matches the field's initial value.
            FontSize = 14;
        }

        /// <summary>
        /// 判断是否为文本文件
        /// </summary>
        private bool IsTextFile(string extension)
        {
            // Compared against the lower-cased extension from LoadDocumentAsync, so every entry
            // must be lower case with a leading dot.
            return extension switch
            {
                ".txt" or ".log" or ".xml" or ".yml" or ".csv" or ".css" or ".ini" or ".cfg" or
                ".cpp" or ".bat" or ".md" or ".cs" or ".py" or ".js" or ".ts" or ".go" or ".rs" or
                ".sh" or ".json" or ".java" or ".conf" or ".yaml" or ".html" or ".c" or ".h" => true,
                _ => false
            };
        }

        /// <summary>
        /// 判断是否为PDF文件
        /// </summary>
        private bool IsPdfFile(string extension)
        {
            return extension == ".pdf";
        }

        /// <summary>
        /// 判断是否为Office文件
        /// </summary>
        private bool IsOfficeFile(string extension)
        {
            return extension switch
            {
                ".doc" or ".dps" or ".xls" or ".ppt" or ".wps" or ".docx" or ".xlsx" or ".pptx" or ".et" => true,
                _ => false
            };
        }

        /// <summary>
        /// 检测文件编码
        /// </summary>
        private Encoding DetectEncoding(byte[] data)
        {
            // UTF-8 BOM
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
                return Encoding.UTF8;

            // UTF-16 LE BOM
            if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
                return Encoding.Unicode;

            // UTF-16 BE BOM
            if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
                return Encoding.BigEndianUnicode;

            // 尝试UTF-8
            try
            {
                // The UTF-8 decoder swaps invalid byte runs for U+FFFD rather than throwing. A
                // replacement character in the result is therefore taken to mean the bytes are not
                // UTF-8. An empty array decodes to an empty string and is accepted as UTF-8.
                var utf8 = Encoding.UTF8;
                var test = utf8.GetString(data);
                if (!test.Contains('\uFFFD')) // 没有替换字符
                    return utf8;
            }
            catch { }

            // 尝试GBK (需要注册编码提供程序)
            try
            {
                // On .NET Core, code-page encodings such as GBK are only available after this
                // provider is registered; registering it again on later calls is allowed.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                return Encoding.GetEncoding("GBK");
            }
            catch
            {
                // Reached only if the GBK lookup throws, so the text still decodes, though
                // possibly wrongly.
                return Encoding.Default;
            }
        }

        /// <summary>
        /// 下载文档
        /// </summary>
        [RelayCommand]
        private async Task DownloadDocumentAsync()
        {
            // Without a loaded node there is nothing to save; the command silently does nothing.
            if (CurrentFileNode == null)
                return;

            try
            {
                var downloadUrlResponse = await _fileService.GetDownloadUrlAsync(CurrentFileNode.PickCode);
                if (!downloadUrlResponse.Success || string.IsNullOrEmpty(downloadUrlResponse.Data))
                {
                    ShowError($"获取下载地址失败: {downloadUrlResponse.ErrorMessage}");
                    return;
                }

                // Only the classic desktop lifetime exposes a main window. Under any other
                // lifetime this is null and an error is shown.
                var window = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
                if (window == null)
                {
                    ShowError("无法获取主窗口");
                    return;
                }

                var storageProvider = window.StorageProvider;
                var options = new FilePickerSaveOptions
                {
                    Title = "保存文档",
                    SuggestedFileName = CurrentFileNode.FileName,
                    DefaultExtension = CurrentFileNode.FileExtension.TrimStart('.')
                };

                // A null result means the user cancelled the dialog, which ends the command
                // without an error.
                var file = await storageProvider.SaveFilePickerAsync(options);
                if (file == null)
                    return;

                using var httpClient = new HttpClient();
                // No timeout is set, so the HttpClient default applies. The whole file is held in
                // memory before being written.
                var fileBytes = await httpClient.GetByteArrayAsync(downloadUrlResponse.Data!);

                await using var stream = await file.OpenWriteAsync();
                await stream.WriteAsync(fileBytes);
            }
            catch (Exception ex)
            {
                // Because ShowError also sets ViewerMode to Unknown, a failed save hides the
                // document that was being shown.
                ShowError($"下载文档失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 显示错误
        /// </summary>
        private void ShowError(string message)
        {
            ErrorMessage = message;
            // Pairing the message with Unknown means that whenever ErrorMessage is set through
            // here, the view switches to its error state.
            ViewerMode = DocumentViewerMode.Unknown;
        }

        /// <summary>
        /// 更新文档信息栏
        /// </summary>
        public void UpdateDocumentInfo()
        {
            if (CurrentFileNode != null)
            {
                // The modify time is shown in 24-hour form with minutes, for example "2024-03-05
                // 14:07".
                DocumentInfo = $"{CurrentFileNode.FileName} | {CurrentFileNode.FormattedSize} | 修改时间: {CurrentFileNode.ModifyTime:yyyy-MM-dd HH:mm}";
            }
            else
            {
                DocumentInfo = "";
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Empties the large content strings so they can be collected. The services are left
            // untouched.
            TextContent = string.Empty;
            PreviewUrl = string.Empty;
            PdfFilePath = string.Empty;
        }
    }
}
