/*
 * Persists upload resume state as one indented JSON file per task id in a data folder, and copies
 * saved state back into a task. Save, load, delete, cleanup and listing all swallow exceptions, so
 * a failure shows only as a missing or null result or as nothing happening.
 * RestoreTaskFromResumeData checks nothing beyond bucket and object, so ValidateResumeData is
 * where saved state is compared against the current task and the file on disk. It then rebuilds
 * the chunk list using a fixed 10 MB part size. File reads, writes and deletes share one lock per
 * instance, and the async methods run synchronously and return tasks that are already completed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Talrovik.Core.Transfer.Upload
{
    /// <summary>
    /// 上传续传数据存储
    /// </summary>
    public class UploadResumeDataStore
    {
        private readonly string _dataDirectory;
        /// <summary>
        /// Serializes file access only within this instance; two instances pointed at the same
        /// folder do not share it.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="dataDirectory">数据目录路径，为null时使用默认路径</param>
        public UploadResumeDataStore(string? dataDirectory = null)
        {
            // A null argument selects a fixed subfolder under the user's roaming application data.
            // The folder is created here, so the constructor throws if that is not possible.
            _dataDirectory = dataDirectory ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "115Life",
                "UploadResumeData");

            // 确保目录存在
            Directory.CreateDirectory(_dataDirectory);
        }

        /// <summary>
        /// 保存续传数据
        /// </summary>
        public async Task SaveAsync(UploadResumeData resumeData)
        {
            try
            {
                // The file name is the task id, so saving again for the same id overwrites the
                // earlier state. The caller's LastUpdateTime is set to now before serializing, so
                // it changes even if the write then fails.
                string filePath = GetResumeDataPath(resumeData.TaskId);

                // 更新时间戳
                resumeData.LastUpdateTime = DateTime.Now;

                // 序列化为JSON
                string json = JsonSerializer.Serialize(resumeData, new JsonSerializerOptions
                {
                    WriteIndented = true // 格式化输出便于调试
                });

                // 写入文件（加锁保证线程安全）
                lock (_lock)
                {
                    // Only the write itself is locked; serialization happens outside the lock.
                    File.WriteAllText(filePath, json);
                }

                // Any exception above, including I/O errors, is caught below and dropped, so the
                // caller gets no sign that the save failed.
                await Task.CompletedTask;
            }
            catch (Exception)
            {
                // 异常：保存去续传数据失败
            }
        }

        /// <summary>
        /// 加载续传数据
        /// </summary>
        public async Task<UploadResumeData?> LoadAsync(string taskId)
        {
            try
            {
                string filePath = GetResumeDataPath(taskId);

                // A missing file returns null, just like a read or parse error below or a file
                // holding the JSON literal null.
                if (!File.Exists(filePath))
                {
                    return null;
                }

                // 读取文件
                string json;
                lock (_lock)
                {
                    json = File.ReadAllText(filePath);
                }

                // 反序列化
                var resumeData = JsonSerializer.Deserialize<UploadResumeData>(json);

                return await Task.FromResult(resumeData);
            }
            catch (Exception)
            {
                // 异常：加载续传数据失败
                return null;
            }
        }

        /// <summary>
        /// 删除续传数据
        /// </summary>
        public void Delete(string taskId)
        {
            // Deleting an id that has no file does nothing, and errors are dropped.
            try
            {
                string filePath = GetResumeDataPath(taskId);

                lock (_lock)
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
            }
            catch (Exception)
            {
                // 异常：删除续传数据失败
            }
        }

        /// <summary>
        /// 清理过期的续传数据（超过7天）
        /// </summary>
        public void CleanupExpired(int daysToKeep = 7)
        {
            try
            {
                // With the default 7, any file last written more than seven days before now is
                // removed. With 0, anything older than now is removed, and a negative value moves
                // the cutoff into the future so that every file matches. The check uses the file's
                // write time, not the stored LastUpdateTime, though each save refreshes both.
                DateTime expiryDate = DateTime.Now.AddDays(-daysToKeep);
                // Every .json file in the folder is a candidate, including files this store did
                // not write.
                string[] files = Directory.GetFiles(_dataDirectory, "*.json");

                int deletedCount = 0;
                foreach (string file in files)
                {
                    // A file that cannot be inspected or deleted is skipped, and the rest are
                    // still processed.
                    try
                    {
                        FileInfo fileInfo = new(file);
                        if (fileInfo.LastWriteTime < expiryDate)
                        {
                            lock (_lock)
                            {
                                File.Delete(file);
                            }
                            deletedCount++;
                        }
                    }
                    catch (Exception)
                    {
                        // 异常：异常处理
                    }
                }
            }
            catch (Exception)
            {
                // 异常：清理过期续传数据失败
            }
        }

        /// <summary>
        /// 获取所有续传数据
        /// </summary>
        public async Task<List<UploadResumeData>> GetAllAsync()
        {
            List<UploadResumeData> resumeDataList = new();

            try
            {
                string[] files = Directory.GetFiles(_dataDirectory, "*.json");

                foreach (string file in files)
                {
                    try
                    {
                        string json;
                        lock (_lock)
                        {
                            json = File.ReadAllText(file);
                        }

                        var resumeData = JsonSerializer.Deserialize<UploadResumeData>(json);
                        // Files that fail to read or parse, and files holding null, are left out,
                        // so the list can be shorter than the count from GetStats.
                        if (resumeData != null)
                        {
                            resumeDataList.Add(resumeData);
                        }
                    }
                    catch (Exception)
                    {
                        // 异常：异常处理
                    }
                }
            }
            catch (Exception)
            {
                // 异常：获取所有续传数据失败
            }

            return await Task.FromResult(resumeDataList);
        }

        /// <summary>
        /// 验证续传数据的有效性
        /// </summary>
        public bool ValidateResumeData(UploadTask task, UploadResumeData resumeData)
        {
            // 1. 检查文件SHA1是否匹配
            if (string.IsNullOrEmpty(resumeData.FileSHA1) || string.IsNullOrEmpty(task.FileSHA1))
            {
                // Both sides must have a hash; without one, the data is rejected before anything
                // else is compared.
                return false;
            }

            // 2. 检查文件路径是否匹配
            if (resumeData.TaskId != task.TaskId ||
                resumeData.LocalPath != task.LocalPath ||
                resumeData.FileSHA1 != task.FileSHA1 ||
                resumeData.FileSize != task.FileSize)
            {
                // Id, path, hash and size must match exactly, using ordinal string comparison, so
                // a path that differs only in letter case fails.
                return false;
            }

            // 3. 检查源文件是否存在
            if (!File.Exists(resumeData.LocalPath))
            {
                // The source file must still exist at the saved path.
                return false;
            }

            // 4. 检查源文件大小是否匹配
            FileInfo fileInfo = new(resumeData.LocalPath);
            // Only the length is compared against the saved size; the content is not hashed again.
            if (fileInfo.Length != resumeData.FileSize)
            {
                return false;
            }

            // 5. 检查OSS凭证是否有效
            if (resumeData.OSSCredentials == null)
            {
                // The credentials are checked only for presence, not for expiry.
                return false;
            }

            // 6. 检查OSS分片上传是否存在（只有大文件需要）
            if (fileInfo.Length >= 1024 * 1024 * 100) // 大于等于100MB
            {
                // The threshold is 104,857,600 bytes. A 50 MB file passes without an upload id,
                // but a 200 MB file needs one. UploadResumeData.IsValid, by contrast, requires an
                // upload id at any size.
                if (string.IsNullOrEmpty(resumeData.OSSUploadId))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 从续传数据恢复任务状态
        /// </summary>
        public void RestoreTaskFromResumeData(UploadTask task, UploadResumeData resumeData)
        {
            // 检查OSS凭证是否匹配，匹配才能恢复
            // ⚠️ 修复：检查 Object 和 Bucket 而不是整个对象，因为会话绑定等操作可能会更新部分字段
            if (task.OSSCredentials != null && resumeData.OSSCredentials != null)
            {
                // This comparison runs only when both sides have credentials; if either is null,
                // the restore goes ahead.
                if (task.OSSCredentials.Object != resumeData.OSSCredentials.Object ||
                    task.OSSCredentials.Bucket != resumeData.OSSCredentials.Bucket)
                {
                    // On a mismatch the task is left untouched and nothing signals it. Otherwise
                    // the upload id and byte count are copied over, and the chunk list is rebuilt
                    // only when at least one ETag was saved, so a saved UploadedChunks list with
                    // no ETags leaves the task's chunks as they were.
                    return;
                }
            }

            // 恢复OSSUploadId
            task.OSSUploadId = resumeData.OSSUploadId;

            // 恢复已上传字节数
            task.UploadedBytes = resumeData.UploadedBytes;

            // 恢复分片信息
            if (resumeData.ChunkETags.Count > 0)
            {
                // 重新创建分片列表，设置正确的分片状态
                task.Chunks = CreateChunksFromResumeData(task.FileSize, resumeData);
            }
        }

        /// <summary>
        /// 从续传数据创建分片列表
        /// </summary>
        private List<ChunkInfo> CreateChunksFromResumeData(long fileSize, UploadResumeData resumeData)
        {
            List<ChunkInfo> chunks = new();

            // 10MB分片大小
            long chunkSize = (long)10 * 1024 * 1024;
            // Example: 26,214,400 bytes divided by 10,485,760 gives 2.5, which rounds up to 3
            // parts. A size of 0 yields no parts and an empty list.
            int totalChunks = (int)Math.Ceiling((double)fileSize / chunkSize);

            for (int i = 0; i < totalChunks; i++)
            {
                int partNumber = i + 1;
                // Example, continued: part 3 starts at 20,971,520 and gets min(10,485,760,
                // 5,242,880) = 5,242,880 bytes. The multiplication is done in long because
                // chunkSize is long.
                long startOffset = i * chunkSize;
                long currentChunkSize = Math.Min(chunkSize, fileSize - startOffset);

                // The uploaded flag comes from UploadedChunks and the ETag from ChunkETags (null
                // if absent). The two are read independently, so a part can be marked uploaded
                // without an ETag.
                ChunkInfo chunk = new()
                {
                    PartNumber = partNumber,
                    StartOffset = startOffset,
                    Size = currentChunkSize,
                    IsUploaded = resumeData.UploadedChunks.Contains(partNumber),
                    ETag = resumeData.ChunkETags.GetValueOrDefault(partNumber)
                };

                chunks.Add(chunk);
            }

            return chunks;
        }

        /// <summary>
        /// 获取续传数据文件路径
        /// </summary>
        private string GetResumeDataPath(string taskId)
        {
            // The task id is used as the file name without any change.
            return Path.Combine(_dataDirectory, $"{taskId}.json");
        }

        /// <summary>
        /// 获取续传数据统计
        /// </summary>
        public (int TotalCount, long TotalSize) GetStats()
        {
            try
            {
                // Counts every .json file in the folder and adds up their sizes on disk.
                string[] files = Directory.GetFiles(_dataDirectory, "*.json");
                long totalSize = 0;

                foreach (string file in files)
                {
                    FileInfo fileInfo = new(file);
                    totalSize += fileInfo.Length;
                }

                return (files.Length, totalSize);
            }
            catch (Exception)
            {
                // Any error, such as a missing folder, reports zero files and zero bytes.
                return (0, 0);
            }
        }
    }
}
