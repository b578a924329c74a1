/*
 * A view model for one audio collection's detail window: it loads the collection, pages in its
 * audio files and lists its child collections. InitializeAsync stores the id and calls
 * LoadDetailAsync, which resets the paging state and then loads the first file page. Later pages
 * come from the same LoadAudioFilesPageAsync method, which appends to AudioFiles and recomputes
 * the totals. Commands open a file through the file-open service, open a child collection in a new
 * window of this same type, reload everything, or switch the selected tab.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using Talrovik.Models;
using Talrovik.Services;
using System.Collections.Generic;

namespace Talrovik.ViewModels;

/// <summary>
/// 音频合集详情窗口的 ViewModel
/// 职责：处理详情加载、音频文件列表、子合集列表、播放操作和导航
/// </summary>
public partial class AudioCollectionDetailViewModel : ObservableObject
{
    private readonly IMultimediaService _multimediaService;
    private readonly IFileOpenService _fileOpenService;

    // 合集 Id（传入的）
    private int _detailId;

    #region 详情数据属性

    /// <summary>
    /// Set only on a successful detail response and kept as the last loaded value if a later
    /// refresh fails.
    /// </summary>
    [ObservableProperty]
    private ListenDetailData? _detail;

    [ObservableProperty]
    private bool _isLoadingDetail;

    [ObservableProperty]
    private string? _detailError;

    [ObservableProperty]
    private int _audioFilesTotalCount;

    [ObservableProperty]
    private bool _isLoadingAudioFiles;

    [ObservableProperty]
    private string? _audioFilesError;

    [ObservableProperty]
    private int _childCollectionsTotalCount;

    [ObservableProperty]
    private AudioDetailTab _selectedTab;

    /// <summary>
    /// Holds the PlayLong sum of every loaded file, in seconds; changing it also raises a change
    /// for FormattedTotalDuration.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormattedTotalDuration))]
    private int _allAudioFilesDuration;

    public string FormattedTotalDuration
    {
        get
        {
            // For example, 3725 seconds gives "01:02:05", 125 gives "02:05", and 0 gives "00:00".
            var totalSeconds = AllAudioFilesDuration;
            var hours = totalSeconds / 3600;
            var minutes = (totalSeconds % 3600) / 60;
            var seconds = totalSeconds % 60;

            if (hours > 0)
            {
                return $"{hours:D2}:{minutes:D2}:{seconds:D2}";
            }
            else if (minutes > 0 || seconds > 0)
            {
                return $"{minutes:D2}:{seconds:D2}";
            }
            else
            {
                return "00:00";
            }
        }
    }

    #endregion

    #region 音频文件列表属性（懒加载）

    private const int PageSize = 50;
    /// <summary>
    /// Counts how many files the server has returned so far and is sent as the offset of the next
    /// page request.
    /// </summary>
    private int _currentOffset;

    [ObservableProperty]
    private ObservableCollection<AudioFileData> _audioFiles = new();

    /// <summary>
    /// Starts true so the first call to LoadAudioFilesPageAsync is not turned away by its guard.
    /// </summary>
    [ObservableProperty]
    private bool _hasMoreAudioFiles = true;

    [ObservableProperty]
    private bool _isLoadingMore;

    #endregion

    #region 子合集列表属性

    [ObservableProperty]
    private ObservableCollection<AudioChildCollection> _childCollections = new();

    #endregion

    #region 构造函数

    public AudioCollectionDetailViewModel(
        IMultimediaService multimediaService,
        IFileOpenService fileOpenService)
    {
        _multimediaService = multimediaService;
        _fileOpenService = fileOpenService;
    }

    #endregion

    #region 初始化和数据加载

    /// <summary>
    /// 初始化ViewModel，加载详情数据
    /// </summary>
    public async Task InitializeAsync(int detailId)
    {
        _detailId = detailId;
        // LoadDetailAsync reports its own failures through DetailError, and this catch drops
        // anything that still escapes.
        try
        {
            await LoadDetailAsync();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 加载详情数据
    /// </summary>
    private async Task LoadDetailAsync()
    {
        IsLoadingDetail = true;
        DetailError = null;

        try
        {
            var response = await _multimediaService.GetListenDetailAsync(_detailId);

            if (response.State && response.Data != null)
            {
                Detail = response.Data;

                // The paging state is reset before the first page loads, because the page loader
                // returns at once when HasMoreAudioFiles is false.
                _currentOffset = 0;
                HasMoreAudioFiles = true;
                AudioFiles.Clear();
                await LoadAudioFilesPageAsync();

                ChildCollections.Clear();
                // When ChildrenData is null the list is left empty and ChildCollectionsTotalCount
                // keeps its previous value.
                if (Detail.ChildrenData != null)
                {
                    foreach (var child in Detail.ChildrenData)
                    {
                        ChildCollections.Add(child);
                    }
                    ChildCollectionsTotalCount = Detail.ChildrenData.Count;
                }
            }
            else
            {
                // Uses the service's error text, or a generic message when it is null.
                DetailError = response.Error ?? "加载详情失败";
            }
        }
        catch (Exception ex)
        {
            DetailError = $"加载详情失败: {ex.Message}";
        }
        finally
        {
            IsLoadingDetail = false;
        }
    }

    #endregion

    #region 播放和导航命令

    /// <summary>
    /// 播放音频文件命令
    /// </summary>
    [RelayCommand]
    private async Task PlayAudioAsync(AudioFileData? file)
    {
        if (file == null)
            return;

        try
        {

            // Only the file fields the open service reads are copied into the node, and it is
            // marked as a file rather than a directory.
            var fileNode = new FileNode
            {
                FileId = file.FileId,
                FileName = file.FileName,
                PickCode = file.PickCode,
                IsDirectory = false,
                FileSize = file.FileSize
            };

            await _fileOpenService.OpenFileAsync(fileNode);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 打开子合集命令
    /// </summary>
    [RelayCommand]
    private void OpenChildCollection(AudioChildCollection? child)
    {
        if (child == null)
            return;

        try
        {
            // Each child gets a fresh view model from the service container and its own window,
            // which is handed the child's Id to load.
            var viewModel = App.GetService<AudioCollectionDetailViewModel>();
            var window = new Views.AudioCollectionDetailWindow(viewModel, child.Id);
            window.Show();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 刷新数据命令
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Runs the full reload, so the file list starts again from offset 0 and the child list is
        // rebuilt.
        await LoadDetailAsync();
    }

    /// <summary>
    /// 加载音频文件分页
    /// </summary>
    private async Task LoadAudioFilesPageAsync()
    {
        // This guard stops overlapping requests, for example repeated load-more triggers, and
        // stops any request once the last page has arrived.
        if (IsLoadingMore || !HasMoreAudioFiles)
            return;

        IsLoadingMore = true;
        AudioFilesError = null;

        try
        {
            // Requests PageSize files starting at _currentOffset, passing "file_name" as the sort
            // field.
            var response = await _multimediaService.GetListenRelatedFilesAsync(
                _detailId, PageSize, _currentOffset, "file_name", 1);

            if (response.State && response.Data != null)
            {
                var newFiles = response.Data.List;
                foreach (var file in newFiles)
                {
                    AudioFiles.Add(file);
                }
                AudioFilesTotalCount = response.Data.Count;

                // The sum covers only the pages loaded so far, and a file with no PlayLong adds 0.
                AllAudioFilesDuration = AudioFiles.Sum(f => f.PlayLong ?? 0);

                _currentOffset += newFiles.Count;

                // With a total of 120, the loaded count goes 50, 100, 120, and this flag becomes
                // false after the third page.
                HasMoreAudioFiles = AudioFiles.Count < AudioFilesTotalCount;
            }
            else
            {
                AudioFilesError = response.Error ?? "加载文件失败";
            }
        }
        catch (Exception ex)
        {
            AudioFilesError = $"加载文件失败: {ex.Message}";
        }
        finally
        {
            IsLoadingMore = false;
        }
    }

    /// <summary>
    /// 加载更多音频文件命令
    /// </summary>
    [RelayCommand]
    private async Task LoadMoreAudioFilesAsync()
    {
        // Calls the same guarded page loader, so it does nothing while a load is running or after
        // all files have loaded.
        await LoadAudioFilesPageAsync();
    }

    #endregion

    #region 选项卡切换命令

    /// <summary>
    /// 切换到关联文件选项卡
    /// </summary>
    [RelayCommand]
    private void SwitchToRelatedFiles()
    {
        // Changing SelectedTab is what the view reacts to; neither tab command loads any data.
        SelectedTab = AudioDetailTab.RelatedFiles;
    }

    /// <summary>
    /// 切换到子合集选项卡
    /// </summary>
    [RelayCommand]
    private void SwitchToSubCollections()
    {
        SelectedTab = AudioDetailTab.SubCollections;
    }

    #endregion
}
