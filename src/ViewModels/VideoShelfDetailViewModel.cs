/*
 * Loads one video shelf entry's details and its related files through the multimedia service, and
 * exposes them as bindable properties for a detail page. InitializeAsync stores the entry id that
 * both loaders read and runs them in parallel; Refresh runs them again, and a change of SortOption
 * reloads only the file list. Each loader clears its own error, sets its own busy flag, and turns
 * failures into error text instead of throwing. The file load also works out the video count and
 * total duration that feed FormattedTotalDuration. Playing a file wraps it in a FileNode and
 * passes it to the file open service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;
using System.Collections.ObjectModel;

namespace Talrovik.ViewModels;

/// <summary>
/// Detail page view model.
/// Provides both Overview (file info, tags, genres) and Files (list of associated video files) tabs.
/// </summary>
public partial class VideoShelfDetailViewModel : ObservableObject
{
    private readonly IMultimediaService _multimediaService;
    private readonly IFileOpenService _fileOpenService;
    /// <summary>
    /// Set only by InitializeAsync, so a load started before that asks for id 0.
    /// </summary>
    private int _detailId;

    // === Sort options ===

    public VideoShelfSortOption[] SortOptions => Enum.GetValues<VideoShelfSortOption>();

    /// <summary>
    /// Changing this starts a file reload through the PropertyChanged handler in the constructor.
    /// </summary>
    [ObservableProperty] private VideoShelfSortOption _sortOption;

    // === Overview (tabs inside Detail) ===

    [ObservableProperty] private VideoShelfItem? _detail;
    [ObservableProperty] private bool _isLoadingDetail;
    [ObservableProperty] private string? _detailError;
    [ObservableProperty] private int _relatedFilesTotalCount;
    [ObservableProperty] private bool _isLoadingRelatedFiles;
    [ObservableProperty] private string? _relatedFilesError;
    [ObservableProperty] private int _videoFileCount;
    /// <summary>
    /// Also raises a change for FormattedTotalDuration, since that text is computed from this
    /// value.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FormattedTotalDuration))] private int _allRelatedFilesDuration;

    [ObservableProperty] private VideoShelfDetailTab _selectedTab;
    [ObservableProperty] private VideoShelfViewMode _viewMode;

    // === Files view ===

    [ObservableProperty] private ObservableCollection<VideoShelfRelatedFile> _relatedFiles = new();

    public VideoShelfDetailViewModel(
        IMultimediaService multimediaService,
        IFileOpenService fileOpenService)
    {
        _multimediaService = multimediaService;
        _fileOpenService = fileOpenService;

        // Reload files when sort option changes
        PropertyChanged += (_, e) =>
        {
            // The task is discarded, but LoadRelatedFilesAsync catches its own exceptions and
            // reports them through RelatedFilesError.
            if (e.PropertyName == nameof(SortOption))
                _ = LoadRelatedFilesAsync();
        };
    }

    /// <summary>
    /// Initialize and load data.
    /// </summary>
    public async Task InitializeAsync(int detailId)
    {
        _detailId = detailId;

        try
        {
            // Load overview and files in parallel
            await Task.WhenAll(LoadDetailAsync(), LoadRelatedFilesAsync());
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Load overview data.
    /// </summary>
    private async Task LoadDetailAsync()
    {
        IsLoadingDetail = true;
        DetailError = null;

        try
        {
            var response = await _multimediaService.GetVideoShelfDetailAsync(_detailId);
            // Success needs both State and non-null Data; otherwise the service's Error is shown,
            // or a fallback message if that is null.
            if (response.State && response.Data != null)
            {
                Detail = response.Data;
            }
            else
            {
                DetailError = response.Error ?? "加载详情失败";
            }
        }
        catch (Exception ex)
        {
            DetailError = $"加载详情失败: {ex.Message}";
        }
        finally
        {
            // Runs on success and failure alike, so the loading flag never stays set.
            IsLoadingDetail = false;
        }
    }

    /// <summary>
    /// Load associated file list (uses current sort option).
    /// </summary>
    private async Task LoadRelatedFilesAsync()
    {
        IsLoadingRelatedFiles = true;
        RelatedFilesError = null;

        try
        {
            // Maps the chosen sort option to the order and sort arguments the API expects.
            var (order, sort) = SortOption.GetApiParameters();
            // Asks for at most 50 files from offset 0, while RelatedFilesTotalCount takes the
            // server's full count, so it can be larger than the number of files shown.
            var response = await _multimediaService.GetVideoShelfRelatedFilesAsync(
                _detailId, 50, 0, order, sort);
            if (response.State && response.Data?.List != null)
            {
                // Refills the existing collection in place, so bindings to RelatedFiles stay
                // attached.
                RelatedFiles.Clear();
                foreach (var file in response.Data.List)
                {
                    RelatedFiles.Add(file);
                }
                RelatedFilesTotalCount = response.Data.Count;

                // Compute video file count and total duration
                var videoFiles = RelatedFiles.Where(f => f.Iv == 1).ToList();
                VideoFileCount = videoFiles.Count;
                // A file with no PlayLong adds 0 seconds.
                AllRelatedFilesDuration = videoFiles.Sum(f => f.PlayLong ?? 0);

            }
            else
            {
                RelatedFilesError = response.Error ?? "加载关联文件失败";
            }
        }
        catch (Exception ex)
        {
            RelatedFilesError = $"加载关联文件失败: {ex.Message}";
        }
        finally
        {
            IsLoadingRelatedFiles = false;
        }
    }

    /// <summary>
    /// Formatted total duration text (e.g. "01:23:45" or "15:30").
    /// </summary>
    public string FormattedTotalDuration
    {
        get
        {
            var total = AllRelatedFilesDuration;
            // Splits the seconds: 5025 gives 1 hour, 23 minutes, 45 seconds, shown as "01:23:45";
            // 930 has no hours and shows as "15:30"; 0 shows as "00:00".
            var hours = total / 3600;
            var minutes = (total % 3600) / 60;
            var seconds = total % 60;
            return hours > 0 ? $"{hours:D2}:{minutes:D2}:{seconds:D2}" : (minutes > 0 || seconds > 0 ? $"{minutes:D2}:{seconds:D2}" : "00:00");
        }
    }

    /// <summary>
    /// Play a file.
    /// </summary>
    [RelayCommand]
    private async Task PlayFileAsync(VideoShelfRelatedFile? file)
    {
        // Calls with no file are ignored.
        if (file == null) return;

        try
        {
            // Uses the shelf entry id as ParentId, and a FileSize that does not parse as a number
            // becomes 0.
            var fileNode = new FileNode
            {
                FileId = file.FileId,
                FileName = file.FileName,
                PickCode = file.PickCode,
                ParentId = _detailId.ToString(),
                IsDirectory = false,
                FileSize = long.TryParse(file.FileSize, out var size) ? size : 0
            };

            await _fileOpenService.OpenFileAsync(fileNode);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Refresh all data.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Unlike InitializeAsync this has no catch, and it relies on each loader handling its own
        // errors.
        await Task.WhenAll(LoadDetailAsync(), LoadRelatedFilesAsync());
    }

    /// <summary>
    /// Switch to list view.
    /// </summary>
    [RelayCommand]
    private void SwitchToListView()
    {
        ViewMode = VideoShelfViewMode.List;
    }

    /// <summary>
    /// Switch to grid view.
    /// </summary>
    [RelayCommand]
    private void SwitchToGridView()
    {
        ViewMode = VideoShelfViewMode.Grid;
    }
}
