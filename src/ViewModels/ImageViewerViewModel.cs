/*
 * Backs an image viewer. It loads a bitmap from a URL, a local path or a FileNode, and keeps zoom,
 * rotation, a list of images to step through, and a timed slideshow that wraps around. For a
 * FileNode, the file service supplies a preview URL and a full-size URL. The preview is shown
 * first, then a background task swaps in the full-size bitmap if the same node is still current.
 * CurrentImage, CurrentFileNode, CurrentImageIndex and ImageFiles are the shared state that
 * loading, navigation, the title text and key handling all read. SetImageList must run before
 * navigation or the slideshow have anything to step through.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

/// <summary>
/// 图片查看器视图模型
/// </summary>
public partial class ImageViewerViewModel : ObservableObject, IDisposable
{
    private readonly IApiService _apiService;
    private readonly IFileService _fileService;
    /// <summary>
    /// Created by each slideshow start; StopSlideshow cancels, disposes and nulls it, so it is null
    /// whenever no slideshow was started or the last one was stopped.
    /// </summary>
    private CancellationTokenSource? _slideshowCancellationToken;

    [ObservableProperty]
    private Bitmap? _currentImage;

    [ObservableProperty]
    private Bitmap? _thumbnailImage;  // 缩略图（快速显示）

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isLoadingFullImage;  // 是否正在加载原图

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string _windowTitle = "图片查看器";

    [ObservableProperty]
    private double _zoomLevel = 1.0;

    [ObservableProperty]
    private double _rotation;

    [ObservableProperty]
    private FileNode? _currentFileNode;

    [ObservableProperty]
    private ObservableCollection<FileNode> _imageFiles = new();

    [ObservableProperty]
    private int _currentImageIndex;

    [ObservableProperty]
    private bool _isSlideshowPlaying;

    [ObservableProperty]
    private int _slideshowInterval = 3; // 秒

    [ObservableProperty]
    private string _fileInfo = "";

    /// <summary>
    /// CalculateAndApplyFitZoom reads this viewport size, so a fit computed before the real size is
    /// assigned uses these defaults of 800 by 600.
    /// </summary>
    [ObservableProperty]
    private double _viewportWidth = 800;  // 可视区域宽度

    [ObservableProperty]
    private double _viewportHeight = 600;  // 可视区域高度

    /// <summary>
    /// These computed properties have no backing fields and raise no change events of their own;
    /// SetImageList and LoadCurrentIndexImageAsync raise the navigation ones by hand. With 5 files
    /// and index 0, NavigationInfo is "1 / 5"; with 0 or 1 files it is empty.
    /// </summary>
    public bool HasMultipleImages => ImageFiles.Count > 1;
    public bool CanNavigatePrevious => HasMultipleImages && CurrentImageIndex > 0;
    public bool CanNavigateNext => HasMultipleImages && CurrentImageIndex < ImageFiles.Count - 1;
    public string NavigationInfo => HasMultipleImages ? $"{CurrentImageIndex + 1} / {ImageFiles.Count}" : "";

    private const double MinZoom = 0.1;
    private const double MaxZoom = 10.0;
    /// <summary>
    /// Each zoom step multiplies or divides by 1.25, so 1.0 becomes 1.25 and then 1.5625, and
    /// SetZoomLevel clamps every result to the range 0.1 to 10.
    /// </summary>
    private const double ZoomStep = 1.25;

    public ImageViewerViewModel(IApiService apiService, IFileService fileService)
    {
        _apiService = apiService;
        _fileService = fileService;
    }

    /// <summary>
    /// 从URL加载图片
    /// </summary>
    public async Task LoadImageFromUrlAsync(string url)
    {
        // A null or empty URL only records the error and clears the image; IsLoading is never set.
        if (string.IsNullOrEmpty(url))
        {
            ShowError("图片URL为空");
            return;
        }

        IsLoading = true;
        ErrorMessage = null;

        try
        {
            // The whole response is read into memory before decoding. A network error, a
            // non-success status or undecodable bytes all end in ShowError, which also nulls
            // CurrentImage.
            using var httpClient = new HttpClient();
            var bytes = await httpClient.GetByteArrayAsync(url);
            using var stream = new MemoryStream(bytes);
            CurrentImage = new Bitmap(stream);
            // The title comes from CurrentFileNode, which this method does not set, so it names
            // whichever node was set last.
            UpdateWindowTitle();
        }
        catch (Exception ex)
        {
            ShowError($"加载图片失败: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 从本地路径加载图片
    /// </summary>
    public async Task LoadImageFromPathAsync(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            ShowError("文件不存在");
            return;
        }

        IsLoading = true;
        ErrorMessage = null;

        try
        {
            // Decoding runs on the thread pool so a large file does not stall the UI, and the
            // property is assigned after the await.
            CurrentImage = await Task.Run(() => new Bitmap(path));
            UpdateWindowTitle();
        }
        catch (Exception ex)
        {
            ShowError($"加载图片失败: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 从FileNode加载图片
    /// </summary>
    public async Task LoadFileNodeAsync(FileNode fileNode)
    {
        if (fileNode == null)
        {
            ShowError("文件节点为空");
            return;
        }

        // CurrentFileNode is set before any await, so the background full-size task below can tell
        // whether the user has moved to another node in the meantime.
        CurrentFileNode = fileNode;
        IsLoading = true;
        ErrorMessage = null;

        // 清除旧图片，避免显示上一张图直到新图加载完成
        CurrentImage = null;

        try
        {
            // 获取图片信息（包含多尺寸URL）
            var response = await _fileService.GetImageUrlAsync(fileNode.PickCode, 0);
            // On this early return the finally block still clears IsLoading.
            if (!response.Success || response.Data?.Data == null)
            {
                ShowError(response.ErrorMessage ?? "无法获取图片地址");
                return;
            }

            var imageData = response.Data.Data;

            // 优先使用缩略图快速显示
            var thumbnailUrl = imageData.Url;
            if (!string.IsNullOrEmpty(thumbnailUrl))
            {
                // The nested call clears IsLoading in its own finally, so IsLoading is already
                // false once the preview is decoded. A failed preview records an error, but the
                // full-size fetch below still runs.
                await LoadImageFromUrlAsync(thumbnailUrl);
                // Fit is computed from the preview's pixel size; it is computed again when the
                // larger full-size bitmap replaces the preview.
                CalculateAndApplyFitZoom();
            }

            // 后台下载原图
            var originUrl = imageData.OriginUrl;
            // The full-size image is fetched only when its URL differs from the preview URL. If
            // the preview URL is empty, CurrentImage stays null until this background load
            // finishes.
            if (!string.IsNullOrEmpty(originUrl) && originUrl != thumbnailUrl)
            {
                IsLoadingFullImage = true;
                // Started without being awaited: the download and decode run on the thread pool,
                // and only the property updates are sent back to the UI thread.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        using var httpClient = new HttpClient();
                        var bytes = await httpClient.GetByteArrayAsync(originUrl);
                        using var stream = new MemoryStream(bytes);
                        var fullImage = new Bitmap(stream);

                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // This is a reference comparison. If navigation has replaced
                            // CurrentFileNode, the late full-size bitmap is dropped instead of
                            // overwriting the newer image.
                            if (CurrentFileNode == fileNode)
                            {
                                CurrentImage = fullImage;
                                CalculateAndApplyFitZoom();
                            }
                        });
                    }
                    catch (Exception)
                    {
                        // 原图加载失败不影响显示，保持缩略图
                    }
                    finally
                    {
                        // Runs on success, failure and discard alike, so the full-image indicator
                        // cannot stay on.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            IsLoadingFullImage = false;
                        });
                    }
                });
            }

            // Runs as soon as the background task has started, without waiting for the full-size
            // image.
            UpdateWindowTitle();
        }
        catch (Exception ex)
        {
            ShowError($"加载图片失败: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 设置图片列表（用于幻灯片播放）
    /// </summary>
    public void SetImageList(System.Collections.Generic.IEnumerable<FileNode> imageFiles, FileNode currentFile)
    {
        // The existing collection is refilled rather than replaced, so views bound to it receive
        // collection-change notifications.
        ImageFiles.Clear();
        foreach (var file in imageFiles)
        {
            ImageFiles.Add(file);
        }

        // If currentFile is not in the list, IndexOf returns -1 and the index falls back to 0. No
        // image is loaded here.
        CurrentImageIndex = ImageFiles.IndexOf(currentFile);
        if (CurrentImageIndex < 0) CurrentImageIndex = 0;

        // The derived navigation properties have no backing fields, so listeners (and the
        // previous/next buttons) are told explicitly after the list and index change.
        OnPropertyChanged(nameof(HasMultipleImages));
        OnPropertyChanged(nameof(CanNavigatePrevious));
        OnPropertyChanged(nameof(CanNavigateNext));
        ShowPreviousImageCommand.NotifyCanExecuteChanged();
        ShowNextImageCommand.NotifyCanExecuteChanged();
    }

    #region 缩放命令

    [RelayCommand]
    private void ZoomIn()
    {
        SetZoomLevel(ZoomLevel * ZoomStep);
    }

    [RelayCommand]
    private void ZoomOut()
    {
        SetZoomLevel(ZoomLevel / ZoomStep);
    }

    [RelayCommand]
    private void ZoomToActualSize()
    {
        SetZoomLevel(1.0);
    }

    [RelayCommand]
    private void ZoomToFit()
    {
        CalculateAndApplyFitZoom();
    }

    /// <summary>
    /// 计算并应用进入时的自适应缩放（只缩小不放大）
    /// </summary>
    public void CalculateAndApplyFitZoom()
    {
        // With no image or a non-positive viewport, zoom resets to actual size.
        if (CurrentImage == null || ViewportWidth <= 0 || ViewportHeight <= 0)
        {
            SetZoomLevel(1.0);
            return;
        }

        var imageWidth = CurrentImage.PixelSize.Width;
        var imageHeight = CurrentImage.PixelSize.Height;

        if (imageWidth <= 0 || imageHeight <= 0)
        {
            SetZoomLevel(1.0);
            return;
        }

        // 预留少量边距（10px 每侧）
        var margin = 20.0;
        var availableWidth = ViewportWidth - margin;
        var availableHeight = ViewportHeight - margin;

        // 计算适应比例
        var scaleX = availableWidth / imageWidth;
        var scaleY = availableHeight / imageHeight;
        var fitZoom = Math.Min(scaleX, scaleY);

        // 只缩小不放大：如果最大比例大于1，则使用1（原始大小）
        fitZoom = Math.Min(fitZoom, 1.0);

        SetZoomLevel(fitZoom);
    }

    private void SetZoomLevel(double zoom)
    {
        ZoomLevel = Math.Clamp(zoom, MinZoom, MaxZoom);
    }

    #endregion

    #region 导航命令

    [RelayCommand(CanExecute = nameof(CanNavigatePrevious))]
    private async Task ShowPreviousImageAsync()
    {
        // The guard is repeated because HandleKeyDownAsync calls this method directly and so skips
        // the command's CanExecute.
        if (!CanNavigatePrevious) return;

        CurrentImageIndex--;
        await LoadCurrentIndexImageAsync();
    }

    [RelayCommand(CanExecute = nameof(CanNavigateNext))]
    private async Task ShowNextImageAsync()
    {
        if (!CanNavigateNext) return;

        CurrentImageIndex++;
        await LoadCurrentIndexImageAsync();
    }

    private async Task LoadCurrentIndexImageAsync()
    {
        // Protects against an index that no longer fits the list, for example after it was
        // refilled.
        if (CurrentImageIndex < 0 || CurrentImageIndex >= ImageFiles.Count) return;

        var fileNode = ImageFiles[CurrentImageIndex];
        await LoadFileNodeAsync(fileNode);

        // Index changes do not raise these derived properties, so they (and the previous/next
        // buttons) are refreshed here after each load.
        OnPropertyChanged(nameof(CanNavigatePrevious));
        OnPropertyChanged(nameof(CanNavigateNext));
        ShowPreviousImageCommand.NotifyCanExecuteChanged();
        ShowNextImageCommand.NotifyCanExecuteChanged();
    }

    #endregion

    #region 旋转命令

    [RelayCommand]
    private void RotateLeft()
    {
        // C# remainder keeps the sign of the dividend, so 0 - 90 gives -90, and adding 360 yields
        // 270; the range stays 0 to 270.
        Rotation = (Rotation - 90) % 360;
        if (Rotation < 0) Rotation += 360;
    }

    [RelayCommand]
    private void RotateRight()
    {
        // From 270 this gives 360 % 360 = 0.
        Rotation = (Rotation + 90) % 360;
    }

    #endregion

    #region 幻灯片放映命令

    // Concurrent runs allowed: the command that started the slideshow is still running when the
    // same button stops it.
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ToggleSlideshowAsync()
    {
        // While a slideshow is running, the command that started it is still awaiting, so a second
        // run of this same command takes the stop branch.
        if (IsSlideshowPlaying)
        {
            StopSlideshow();
        }
        else
        {
            await StartSlideshowAsync();
        }
    }

    private async Task StartSlideshowAsync()
    {
        // With fewer than two images nothing starts and IsSlideshowPlaying stays false.
        if (ImageFiles.Count <= 1) return;

        IsSlideshowPlaying = true;
        _slideshowCancellationToken = new CancellationTokenSource();

        try
        {
            while (IsSlideshowPlaying && !_slideshowCancellationToken.Token.IsCancellationRequested)
            {
                // SlideshowInterval is read on every pass, so a change applies to the next wait; 3
                // seconds becomes a 3000 ms delay. Cancelling the token makes the pending delay
                // throw TaskCanceledException, which the catch below absorbs.
                await Task.Delay(SlideshowInterval * 1000, _slideshowCancellationToken.Token);

                if (_slideshowCancellationToken.Token.IsCancellationRequested) break;

                // 切换到下一张
                var nextIndex = CurrentImageIndex + 1;
                // With 3 images, index 2 wraps to 0.
                if (nextIndex >= ImageFiles.Count) nextIndex = 0; // 循环播放

                CurrentImageIndex = nextIndex;
                await LoadCurrentIndexImageAsync();
            }
        }
        catch (TaskCanceledException)
        {
            // 正常取消
        }
        finally
        {
            // Clears the flag however the loop ends, including an exception other than
            // cancellation.
            IsSlideshowPlaying = false;
        }
    }

    private void StopSlideshow()
    {
        // The flag is cleared before cancelling, so a loop that is busy loading an image exits on
        // its next check even without a pending delay.
        IsSlideshowPlaying = false;
        _slideshowCancellationToken?.Cancel();
        _slideshowCancellationToken?.Dispose();
        _slideshowCancellationToken = null;
    }

    #endregion

    #region 键盘处理

    /// <summary>
    /// Takes a key name as a string; any name not matched below is ignored. A Space that starts the
    /// slideshow keeps this call awaiting until the slideshow ends.
    /// </summary>
    public async Task HandleKeyDownAsync(string key)
    {
        switch (key)
        {
            case "Left":
                if (CanNavigatePrevious)
                    await ShowPreviousImageAsync();
                break;
            case "Right":
                if (CanNavigateNext)
                    await ShowNextImageAsync();
                break;
            case "Add":
            case "OemPlus":
                ZoomIn();
                break;
            case "Subtract":
            case "OemMinus":
                ZoomOut();
                break;
            case "NumPad0":
            case "D0":
                ZoomToActualSize();
                break;
            case "Space":
                await ToggleSlideshowAsync();
                break;
        }
    }

    #endregion

    #region 辅助方法

    private void ShowError(string message)
    {
        // The image is cleared so that a stale picture is not shown next to the error.
        ErrorMessage = message;
        CurrentImage = null;
    }

    private void UpdateWindowTitle()
    {
        if (CurrentFileNode != null)
        {
            if (HasMultipleImages)
            {
                // For example, "cat.jpg (2/5)" when the second of five images is current.
                WindowTitle = $"{CurrentFileNode.FileName} ({CurrentImageIndex + 1}/{ImageFiles.Count})";
            }
            else
            {
                WindowTitle = CurrentFileNode.FileName;
            }
        }
        else
        {
            WindowTitle = "图片查看器";
        }

        UpdateFileInfo();
    }

    private void UpdateFileInfo()
    {
        if (CurrentFileNode != null)
        {
            var sizeInfo = "未知";
            // Dimensions come from the FileNode metadata, not the decoded bitmap; if either is
            // zero or negative, the text reads "未知".
            if (CurrentFileNode.Width > 0 && CurrentFileNode.Height > 0)
            {
                sizeInfo = $"{CurrentFileNode.Width} x {CurrentFileNode.Height}";
            }
            FileInfo = $"{CurrentFileNode.FileName} | {CurrentFileNode.FormattedSize} | {sizeInfo}";
        }
        else
        {
            FileInfo = "";
        }
    }

    public void Dispose()
    {
        // StopSlideshow cancels and releases any slideshow token source and leaves the field null.
        StopSlideshow();
        _slideshowCancellationToken?.Dispose();
    }

    #endregion
}
