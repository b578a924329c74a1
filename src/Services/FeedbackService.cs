using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Talrovik.Models;
namespace Talrovik.Services
{
    /// <summary>
    /// Service for handling user feedback submissions.
    /// Stores submitted feedback in a local feedback log.
    /// </summary>
    public class FeedbackService : IFeedbackService
    {
        private readonly IApiService _apiService;
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Initializes a new instance of the <see cref="FeedbackService"/> class.
        /// </summary>
        /// <param name="apiService">API service for network requests.</param>
        /// <param name="settingsService">Settings service for storing the feedback log.</param>
        public FeedbackService(IApiService apiService, ISettingsService settingsService)
        {
            _apiService = apiService;
            _settingsService = settingsService;
        }
        /// <summary>
        /// Asynchronously records feedback in the locally stored feedback log.
        /// </summary>
        /// <param name="feedback">The feedback submission object.</param>
        /// <returns>A task that represents the asynchronous operation. The task result is true if submission was successful, otherwise false.</returns>
        public async Task<bool> SubmitFeedbackAsync(FeedbackSubmission feedback)
        {
            try
            {
                // A missing or null log starts a fresh list, so the first submission creates the
                // log with one entry.
                List<FeedbackSubmission> feedbackLog = await _settingsService.GetSettingAsync<List<FeedbackSubmission>>("FeedbackLog") ?? new List<FeedbackSubmission>();
                // The timestamp is stamped here; the system details are the caller's, empty when
                // the user chose not to include them.
                feedback.SubmittedAt = DateTime.Now;
                feedbackLog.Add(feedback);
                // The whole log is rewritten on every submission, so it grows by one entry each
                // time and is never trimmed here.
                await _settingsService.SaveSettingAsync("FeedbackLog", feedbackLog);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Retrieves detailed system information including OS, hardware, and application version for debugging purposes.
        /// </summary>
        /// <returns>A string containing formatted system information.</returns>
        public string GetSystemInfo()
        {
            // The builder is declared outside the try so lines gathered before a failure are still
            // returned along with the error line.
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.AppendLine($"OS: {RuntimeInformation.OSDescription}");
                sb.AppendLine($"Architecture: {RuntimeInformation.OSArchitecture}");
                sb.AppendLine($"Framework: {RuntimeInformation.FrameworkDescription}");
                sb.AppendLine($"Process Architecture: {RuntimeInformation.ProcessArchitecture}");
                sb.AppendLine($"Machine Name: {Environment.MachineName}");
                sb.AppendLine($"User Name: {Environment.UserName}");
                sb.AppendLine($"CLR Version: {Environment.Version}");
                sb.AppendLine($"Processor Count: {Environment.ProcessorCount}");
                // GetName().Version can be null when the assembly carries no version, in which
                // case the line ends after the label.
                Version appVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                sb.AppendLine($"App Version: {appVersion}");
            }
            catch (Exception ex)
            {
                // Errors are written into the returned text instead of thrown, so this method
                // always returns a string.
                sb.AppendLine($"Error gathering system info: {ex.Message}");
            }
            return sb.ToString();
        }
    }
}
