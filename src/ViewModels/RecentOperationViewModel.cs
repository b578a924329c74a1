/*
 * Fetches one page of operation records at a time from IRecentOperationService and turns it into
 * date groups, each split into hourly groups with a per-hour summary, for the view to bind to.
 * LoadOperationsAsync is the single fetch path: paging, type filtering and refresh set CurrentPage
 * or SelectedOperationType and then call it. It stores the page in _allRecords before calling
 * ApplyFilters. Date and keyword filters act only on that stored page, so changing them rebuilds
 * OperationGroups without a new request. IsLoading blocks overlapping fetches and, together with
 * CurrentPage, decides whether the page commands can run.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.ViewModels;
using Talrovik.Models;
using Talrovik.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.ObjectModel;

namespace Talrovik.ViewModels
{
    public partial class RecentOperationViewModel : ObservableObject
    {
        private readonly IRecentOperationService _recentOperationService;

        /// <summary>
        /// Cleared and refilled in place by ApplyFilters and emptied when a load fails, so the
        /// bound view gets clear-and-add changes on the same collection instance.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<OperationRecordGroup> _operationGroups = new();

        /// <summary>
        /// Sent to the service as the type filter; changing it raises the Is...Selected flags
        /// through OnSelectedOperationTypeChanged but does not fetch by itself.
        /// </summary>
        [ObservableProperty]
        private OperationType _selectedOperationType = OperationType.All;

        [ObservableProperty]
        private DateFilterType _selectedDateFilter = DateFilterType.All;

        /// <summary>
        /// Applied only when Search, ClearSearch, FilterByDate or a load runs ApplyFilters, so
        /// changing the text alone does not refilter.
        /// </summary>
        [ObservableProperty]
        private string _searchKeyword = string.Empty;

        /// <summary>
        /// Both this flag and CurrentPage feed CanGoNext and CanGoPrevious, so the attributes
        /// re-query the page commands whenever either one changes.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand))]
        [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
        private bool _isLoading = false;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand))]
        [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
        private int _currentPage = 1;

        private const int PageSize = 30;

        /// <summary>
        /// Taken from the server response and set to false after history is cleared; the page
        /// commands decide from TotalPages instead.
        /// </summary>
        [ObservableProperty]
        private bool _hasMore = true;

        [ObservableProperty]
        private int _totalCount = 0;

        /// <summary>
        /// Holds only the current page as last returned by the service; the date and keyword
        /// filters read from it.
        /// </summary>
        private List<OperationRecord> _allRecords = new();

        /// <summary>
        /// Server-reported total across all pages, kept apart so ApplyFilters can restore
        /// TotalCount from it.
        /// </summary>
        private int _serverTotalCount = 0;

        public RecentOperationViewModel(IRecentOperationService recentOperationService)
        {
            _recentOperationService = recentOperationService;
        }

        /// <summary>
        /// Rounds up and never goes below 1, so an empty result still shows one page; a TotalCount
        /// of 60 gives 2 pages, and 61 gives 3.
        /// </summary>
        public int TotalPages => TotalCount > 0 ? (int)Math.Ceiling(TotalCount / (double)PageSize) : 1;

        public async Task InitializeAsync()
        {
            await LoadOperationsAsync();
        }

        [RelayCommand]
        private async Task LoadOperationsAsync()
        {
            // Returning early keeps a second call from running while a fetch is still in progress.
            if (IsLoading) return;

            IsLoading = true;

            try
            {
                // Converts the one-based page to a zero-based offset, so page 3 gives (3 - 1) * 30
                // = 60.
                var offset = (CurrentPage - 1) * PageSize;
                var response = await _recentOperationService.GetOperationListAsync(offset, PageSize, SelectedOperationType);
                if (response.Success && response.Data != null)
                {
                    _allRecords = response.Data.Records;
                    _serverTotalCount = response.Data.TotalCount;
                    // Must run after both fields are set, because it reads _allRecords and copies
                    // _serverTotalCount into TotalCount.
                    ApplyFilters();
                    
                    // ApplyFilters writes the server total to TotalCount, so the page count comes
                    // from it. With 95 records and PageSize 30, TotalPages is 4.
                    HasMore = response.Data.HasMore;
                    // TotalPages is computed, so it needs its own change notice; the commands are
                    // re-queried because a TotalCount change is not linked to them by an
                    // attribute.
                    OnPropertyChanged(nameof(TotalPages));
                    PreviousPageCommand.NotifyCanExecuteChanged();
                    NextPageCommand.NotifyCanExecuteChanged();
                }
                else
                {
                    // On a failed response the groups are emptied, but TotalCount and HasMore keep
                    // their previous values.
                    OperationGroups.Clear();
                    _allRecords.Clear();
                }
            }
            catch (Exception)
            {
                OperationGroups.Clear();
                _allRecords.Clear();
            }
            finally
            {
                // Runs even after an exception, so later loads are not blocked.
                IsLoading = false;
            }
        }

        [RelayCommand(CanExecute = nameof(CanGoNext))]
        private async Task NextPageAsync()
        {
            // Checked again so a call that arrives while already on the last page does nothing.
            if (CurrentPage < TotalPages)
            {
                CurrentPage++;
                await LoadOperationsAsync();
            }
        }

        /// <summary>
        /// Both checks return false during a load, which disables paging until the fetch finishes.
        /// </summary>
        private bool CanGoNext() => CurrentPage < TotalPages && !IsLoading;

        [RelayCommand(CanExecute = nameof(CanGoPrevious))]
        private async Task PreviousPageAsync()
        {
            if (CurrentPage > 1)
            {
                CurrentPage--;
                await LoadOperationsAsync();
            }
        }

        private bool CanGoPrevious() => CurrentPage > 1 && !IsLoading;

        [RelayCommand]
        private async Task FilterByTypeAsync(OperationType operationType)
        {
            // Resets to page 1 so the new type is fetched from its first record.
            SelectedOperationType = operationType;
            CurrentPage = 1;
            await LoadOperationsAsync();
        }

        [RelayCommand]
        private async Task ClearHistoryAsync()
        {
            try
            {
                // Only a successful response empties the view; a failed response or an exception
                // leaves the list unchanged, and _allRecords still holds the old page either way.
                var response = await _recentOperationService.ClearOperationHistoryAsync();
                if (response.Success)
                {
                    OperationGroups.Clear();
                    TotalCount = 0;
                    HasMore = false;
                }
            }
            catch (Exception)
            {
            }
        }

        [RelayCommand]
        private async Task RefreshAsync()
        {
            // Performs the same reload as a type change but keeps the current type, date filter
            // and keyword.
            CurrentPage = 1;
            await LoadOperationsAsync();
        }

        [RelayCommand]
        private async Task ShowAllAsync()
        {
            // The five Show commands are fixed-argument forms of FilterByTypeAsync for bindings
            // that pass no parameter.
            await FilterByTypeAsync(OperationType.All);
        }

        [RelayCommand]
        private async Task ShowImagesAsync()
        {
            await FilterByTypeAsync(OperationType.Image);
        }

        [RelayCommand]
        private async Task ShowVideosAsync()
        {
            await FilterByTypeAsync(OperationType.Video);
        }

        [RelayCommand]
        private async Task ShowAudiosAsync()
        {
            await FilterByTypeAsync(OperationType.Audio);
        }

        [RelayCommand]
        private async Task ShowDocumentsAsync()
        {
            await FilterByTypeAsync(OperationType.Document);
        }

        public bool IsAllSelected => SelectedOperationType == OperationType.All;
        public bool IsImageSelected => SelectedOperationType == OperationType.Image;
        public bool IsVideoSelected => SelectedOperationType == OperationType.Video;
        public bool IsAudioSelected => SelectedOperationType == OperationType.Audio;
        public bool IsDocumentSelected => SelectedOperationType == OperationType.Document;

        /// <summary>
        /// Generated hook called from the property setter; the flags are computed, so without these
        /// notices the bound selection states would not update.
        /// </summary>
        partial void OnSelectedOperationTypeChanged(OperationType value)
        {
            OnPropertyChanged(nameof(IsAllSelected));
            OnPropertyChanged(nameof(IsImageSelected));
            OnPropertyChanged(nameof(IsVideoSelected));
            OnPropertyChanged(nameof(IsAudioSelected));
            OnPropertyChanged(nameof(IsDocumentSelected));
        }

        [RelayCommand]
        private async Task OpenRecordAsync(OperationRecord record)
        {
        }

        [RelayCommand]
        private async Task NavigateToFileAsync(OperationRecord record)
        {
        }

        [RelayCommand]
        private void FilterByDate(DateFilterType filterType)
        {
            // Filters only the page already held; no request is made.
            SelectedDateFilter = filterType;
            ApplyFilters();
        }

        [RelayCommand]
        private void Search()
        {
            ApplyFilters();
        }

        [RelayCommand]
        private void ClearSearch()
        {
            SearchKeyword = string.Empty;
            ApplyFilters();
        }

        private void ApplyFilters()
        {
            var filteredRecords = _allRecords.AsEnumerable();

            // Now is read once so every record is compared to the same instant. Today compares
            // calendar dates, while the 7- and 30-day cases compare full times, so at 15:00
            // Last7Days keeps records from 15:00 seven days earlier onward.
            var now = DateTime.Now;
            filteredRecords = SelectedDateFilter switch
            {
                DateFilterType.Today => filteredRecords.Where(r => r.CreateTime.Date == now.Date),
                DateFilterType.Last7Days => filteredRecords.Where(r => r.CreateTime >= now.AddDays(-7)),
                DateFilterType.Last30Days => filteredRecords.Where(r => r.CreateTime >= now.AddDays(-30)),
                _ => filteredRecords
            };

            if (!string.IsNullOrWhiteSpace(SearchKeyword))
            {
                // Matches the file name or parent name without regard to case by lowercasing both
                // sides with the current culture; a null ParentName counts as no match.
                var keyword = SearchKeyword.ToLower();
                filteredRecords = filteredRecords.Where(r =>
                    r.FileName.ToLower().Contains(keyword) ||
                    (r.ParentName?.ToLower().Contains(keyword) ?? false));
            }

            // Materialised once for grouping.
            var groupedRecords = GroupRecordsByDate(filteredRecords.ToList());
            OperationGroups.Clear();
            foreach (var group in groupedRecords)
            {
                OperationGroups.Add(group);
            }

            // Keeps the server total, so a local filter does not change the pager's page count.
            TotalCount = _serverTotalCount;
        }

        /// <summary>
        /// Groups records by calendar day, newest first, then within each day by hour, newest
        /// first; a record at 14:47 goes into the hour group keyed 14:00, whose TimeString is
        /// 14:00.
        /// </summary>
        private List<OperationRecordGroup> GroupRecordsByDate(List<OperationRecord> records)
        {
            var groups = new List<OperationRecordGroup>();

            var dateGroups = records
                .GroupBy(r => r.CreateTime.Date)
                .OrderByDescending(g => g.Key);

            foreach (var dateGroup in dateGroups)
            {
                var group = new OperationRecordGroup
                {
                    Date = dateGroup.Key,
                    DateTitle = FormatDateTitle(dateGroup.Key)
                };

                var timeGroups = dateGroup
                    .GroupBy(r => new DateTime(r.CreateTime.Year, r.CreateTime.Month, r.CreateTime.Day, r.CreateTime.Hour, 0, 0))
                    .OrderByDescending(g => g.Key);

                foreach (var timeGroup in timeGroups)
                {
                    // Platform is set to the same fixed label for every hour group.
                    var operationTimeGroup = new OperationTimeGroup
                    {
                        TimeString = timeGroup.Key.ToString("HH:mm"),
                        Platform = "Windows客户端",
                        Records = timeGroup.ToList()
                    };

                    // Counts each type for the summary; records of any other type are not counted,
                    // so a group holding only such records gets an empty summary.
                    var videoCount = operationTimeGroup.Records.Count(r => r.OperationType == OperationType.Video);
                    var audioCount = operationTimeGroup.Records.Count(r => r.OperationType == OperationType.Audio);
                    var imageCount = operationTimeGroup.Records.Count(r => r.OperationType == OperationType.Image);
                    var documentCount = operationTimeGroup.Records.Count(r => r.OperationType == OperationType.Document);

                    var summaryParts = new List<string>();
                    // Parts follow a fixed order of video, audio, image and document, and zero
                    // counts are left out; two videos and one image give two parts joined by the
                    // separator.
                    if (videoCount > 0) summaryParts.Add($"播放了{videoCount}个视频");
                    if (audioCount > 0) summaryParts.Add($"播放了{audioCount}个音频");
                    if (imageCount > 0) summaryParts.Add($"查看了{imageCount}张图片");
                    if (documentCount > 0) summaryParts.Add($"浏览了{documentCount}个文档");

                    operationTimeGroup.SummaryDescription = string.Join("，", summaryParts);
                    group.TimeGroups.Add(operationTimeGroup);
                }

                groups.Add(group);
            }

            return groups;
        }

        /// <summary>
        /// Compares against the local date to return a fixed label for today or yesterday, and
        /// otherwise the date in yyyy-MM-dd form.
        /// </summary>
        private string FormatDateTitle(DateTime date)
        {
            var today = DateTime.Today;
            var yesterday = today.AddDays(-1);

            if (date.Date == today)
                return "今天";
            else if (date.Date == yesterday)
                return "昨天";
            else
                return date.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Date counterparts of the type flags, refreshed by OnSelectedDateFilterChanged.
        /// </summary>
        public bool IsTodaySelected => SelectedDateFilter == DateFilterType.Today;
        public bool IsLast7DaysSelected => SelectedDateFilter == DateFilterType.Last7Days;
        public bool IsLast30DaysSelected => SelectedDateFilter == DateFilterType.Last30Days;
        public bool IsAllDatesSelected => SelectedDateFilter == DateFilterType.All;

        partial void OnSelectedDateFilterChanged(DateFilterType value)
        {
            OnPropertyChanged(nameof(IsTodaySelected));
            OnPropertyChanged(nameof(IsLast7DaysSelected));
            OnPropertyChanged(nameof(IsLast30DaysSelected));
            OnPropertyChanged(nameof(IsAllDatesSelected));
        }
    }
}
