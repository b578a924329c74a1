/*
 * Persists one JSON file per download task, named after the task id, in a per-user data directory
 * unless another directory is passed in. SaveAsync stamps the time and writes; LoadAsync reads the
 * record back or yields null; Delete and CleanupExpired remove files. The validation methods
 * decide whether a loaded record still matches the target. One lock serialises file access within
 * an instance, and I/O and parse errors are swallowed rather than thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Talrovik.Core.Transfer.Download
{
    /// <summary>
    /// 下载断点数据持久化存储
    /// 使用JSON文件存储断点信息，参考 Qt/Downloads/resume_store.cpp
    /// </summary>
    public class DownloadResumeDataStore
    {
        private readonly string _dataDirectory;
        /// <summary>
        /// Guards reads, writes and deletes so two calls on the same instance never touch a file at
        /// once; it does not coordinate separate instances.
        /// </summary>
        private readonly object _lock = new object();

        public DownloadResumeDataStore(string? dataDirectory = null)
        {
            // CreateDirectory raises no error when the folder already exists, so repeated
            // construction works.
            _dataDirectory = dataDirectory ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "lanmeTro",
                "DownloadResumeData");
            
            // 确保目录存在
            Directory.CreateDirectory(_dataDirectory);
        }

        /// <summary>
        /// 保存断点数据
        /// </summary>
        public async Task SaveAsync(DownloadResumeData resumeData)
        {
            try
            {
                var filePath = GetResumeDataPath(resumeData.TaskId);
                // The timestamp is set on the passed object itself, so the caller's instance sees
                // the new time too.
                resumeData.LastUpdateTime = DateTime.Now;
                
                var json = JsonSerializer.Serialize(resumeData, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                
                lock (_lock)
                {
                    File.WriteAllText(filePath, json);
                }
                // Serialisation and the write are synchronous; this await only gives the method
                // its Task shape.
                await Task.CompletedTask;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 加载断点数据
        /// </summary>
        public async Task<DownloadResumeData?> LoadAsync(string taskId)
        {
            try
            {
                var filePath = GetResumeDataPath(taskId);
                if (!File.Exists(filePath))
                {
                    return null;
                }
                
                string json;
                lock (_lock)
                {
                    json = File.ReadAllText(filePath);
                }
                
                // A file containing JSON null yields null here, while malformed JSON throws and
                // lands in the catch.
                var resumeData = JsonSerializer.Deserialize<DownloadResumeData>(json);
                return await Task.FromResult(resumeData);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 删除断点数据
        /// </summary>
        public void Delete(string taskId)
        {
            try
            {
                var filePath = GetResumeDataPath(taskId);
                lock (_lock)
                {
                    // The existence check sits inside the lock, so no other save or delete on this
                    // instance can run between the check and the delete.
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 清理过期的断点数据（超过指定天数）
        /// </summary>
        public void CleanupExpired(int daysToKeep = 7)
        {
            try
            {
                // Example: with daysToKeep 7, a file last written eight days ago is deleted and
                // one written six days ago is kept; the file's modification time is used, not
                // LastUpdateTime.
                var cutoffTime = DateTime.Now.AddDays(-daysToKeep);
                var files = Directory.GetFiles(_dataDirectory, "*.json");
                
                foreach (var file in files)
                {
                    // Each file has its own try, so one locked or vanished file does not stop the
                    // rest.
                    try
                    {
                        var fileInfo = new FileInfo(file);
                        if (fileInfo.LastWriteTime < cutoffTime)
                        {
                            lock (_lock)
                            {
                                File.Delete(file);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 验证断点数据是否有效（宽松验证：只检查本地文件状态）
        /// </summary>
        public bool ValidateResumeDataBasic(DownloadResumeData resumeData, string localPath, long fileSize)
        {
            // 检查本地路径是否匹配
            if (resumeData.LocalPath != localPath)
            {
                return false;
            }
            
            // 检查文件大小是否匹配
            if (resumeData.FileSize != fileSize)
            {
                return false;
            }
            
            // 检查临时文件是否存在（如果没有临时文件，说明断点数据已经失效）
            if (resumeData.Chunks != null && resumeData.Chunks.Count > 0)
            {
                // Only the first chunk's directory is checked; individual temp files may still be
                // missing.
                var firstChunk = resumeData.Chunks[0];
                var tempDir = Path.GetDirectoryName(firstChunk.TempFilePath);
                if (string.IsNullOrEmpty(tempDir) || !Directory.Exists(tempDir))
                {
                    return false;
                }
            }
            
            return true;
        }
        
        /// <summary>
        /// 验证断点数据是否有效（参考Qt实现）
        /// </summary>
        [Obsolete("Use ValidateResumeDataBasic instead, as download URL will be refreshed")]
        public bool ValidateResumeData(DownloadResumeData resumeData, string localPath, long fileSize)
        {
            if (!ValidateResumeDataBasic(resumeData, localPath, fileSize))
            {
                return false;
            }
            
            // 检查URL是否过期（参考Qt实现中的LastUpdateTime检查）
            if ((DateTime.Now - resumeData.LastUpdateTime).TotalHours > 1.0)
            {
                return false;
            }
            
            return true;
        }

        private string GetResumeDataPath(string taskId)
        {
            return Path.Combine(_dataDirectory, $"{taskId}.json");
        }

        /// <summary>
        /// 获取当前存储的断点数量统计
        /// </summary>
        public (int totalCount, long totalSizeBytes) GetStats()
        {
            try
            {
                var files = Directory.GetFiles(_dataDirectory, "*.json");
                // Sums the sizes of the JSON records themselves, not the downloaded data.
                var totalSize = files.Sum(f => new FileInfo(f).Length);
                return (files.Length, totalSize);
            }
            catch (Exception)
            {
                // Errors such as a missing directory report zero records and zero bytes.
                return (0, 0);
            }
        }
    }
}
