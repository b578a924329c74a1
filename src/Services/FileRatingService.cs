/*
 * Keeps per-file ratings from 1 to 5 in an in-memory dictionary keyed by file ID and persists them
 * as one JSON string under a single settings key. The constructor starts the load once, and every
 * public method awaits it before touching the dictionary. Each change reserializes and saves the
 * whole map. A rating of 0 means unrated and is stored as no entry.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq;
using System;
namespace Talrovik.Services
{
    /// <summary>
    /// Service for managing locally stored file ratings.
    /// </summary>
    public class FileRatingService : IFileRatingService
    {
        private readonly ISettingsService _settingsService;
        private const string RatingsKey = "FileRatings";
        /// <summary>
        /// Replaced outright by the loaded map, not merged; empty until loading finishes.
        /// </summary>
        private Dictionary<string, int> _ratings = new Dictionary<string, int>();
        /// <summary>
        /// If loading throws, every await of this task rethrows, so all public methods fail.
        /// </summary>
        private readonly Task _loadTask;
        public FileRatingService(ISettingsService settingsService)
        {
            _settingsService = settingsService;
            // Load ratings on initialization
            _loadTask = LoadRatingsAsync();
        }
        private async Task LoadRatingsAsync()
        {
            var json = await _settingsService.GetSettingAsync<string>(RatingsKey);
            if (!string.IsNullOrEmpty(json))
            {
                _ratings = JsonSerializer.Deserialize<Dictionary<string, int>>(json) ?? new Dictionary<string, int>();
            }
        }
        public async Task<Dictionary<string, int>> GetAllRatingsAsync()
        {
            await _loadTask;
            // A copy is returned, so callers cannot alter the stored ratings.
            return await Task.FromResult(new Dictionary<string, int>(_ratings));
        }
        public async Task SetRatingAsync(string fileId, int rating)
        {
            // Checked before awaiting the load, so a bad value throws even while loading is
            // pending.
            if (rating < 0 || rating > 5)
                throw new ArgumentOutOfRangeException(nameof(rating), "Rating must be between 0 and 5");
            await _loadTask;
            if (rating == 0)
            {
                _ratings.Remove(fileId);
            }
            else
            {
                _ratings[fileId] = rating;
            }
            await SaveAsync();
        }
        public async Task<int> GetRatingAsync(string fileId)
        {
            await _loadTask;
            // A missing ID yields 0, the same value a removed or zero rating reads back as.
            return await Task.FromResult(_ratings.TryGetValue(fileId, out int rating) ? rating : 0);
        }
        public async Task RemoveRatingAsync(string fileId)
        {
            await _loadTask;
            _ratings.Remove(fileId);
            await SaveAsync();
        }
        public async Task<List<string>> GetFilesByRatingAsync(int rating)
        {
            await _loadTask;
            // A query for 0 returns an empty list, because zero ratings are never stored.
            return await Task.FromResult(_ratings.Where(kvp => kvp.Value == rating).Select(kvp => kvp.Key).ToList());
        }
        private async Task SaveAsync()
        {
            var json = JsonSerializer.Serialize(_ratings);
            await _settingsService.SaveSettingAsync(RatingsKey, json);
        }
    }
}
