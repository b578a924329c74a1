// Stand-in for the Aliyun.OSS SDK package (request/result types), used by Talrovik's ChunkUploader and UploadService.
using System.Net;

namespace Aliyun.OSS
{
    /// <summary>Extra request headers; x-oss-* ones are also signed.</summary>
    public class ObjectMetadata
    {
        internal Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);

        public void AddHeader(string key, string value) => Headers[key] = value;
    }

    public class StreamTransferProgressArgs : EventArgs
    {
        public StreamTransferProgressArgs(long transferredBytes, long totalBytes)
        {
            TransferredBytes = transferredBytes;
            TotalBytes = totalBytes;
        }

        public long TransferredBytes { get; }
        public long TotalBytes { get; }
    }

    public class PutObjectRequest
    {
        public PutObjectRequest(string bucketName, string key, Stream content)
        {
            BucketName = bucketName;
            Key = key;
            Content = content;
        }

        public string BucketName { get; }
        public string Key { get; }
        public Stream Content { get; }
        public ObjectMetadata? Metadata { get; set; }
        public event EventHandler<StreamTransferProgressArgs>? StreamTransferProgress;

        internal void OnProgress(long transferred, long total)
            => StreamTransferProgress?.Invoke(this, new StreamTransferProgressArgs(transferred, total));
    }

    public class PutObjectResult
    {
        public HttpStatusCode HttpStatusCode { get; internal set; }
    }

    public class InitiateMultipartUploadRequest
    {
        public InitiateMultipartUploadRequest(string bucketName, string key)
        {
            BucketName = bucketName;
            Key = key;
        }

        public string BucketName { get; }
        public string Key { get; }
    }

    public class InitiateMultipartUploadResult
    {
        public string UploadId { get; internal set; } = string.Empty;
    }

    public class UploadPartRequest
    {
        public UploadPartRequest(string bucketName, string key, string uploadId)
        {
            BucketName = bucketName;
            Key = key;
            UploadId = uploadId;
        }

        public string BucketName { get; }
        public string Key { get; }
        public string UploadId { get; }
        /// <summary>Read from its current position.</summary>
        public Stream? InputStream { get; set; }
        /// <summary>Bytes to send; zero or less sends the rest of the stream.</summary>
        public long PartSize { get; set; }
        public int PartNumber { get; set; }
    }

    public class PartETag
    {
        public PartETag(int partNumber, string eTag)
        {
            PartNumber = partNumber;
            ETag = eTag;
        }

        public int PartNumber { get; }
        public string ETag { get; }
    }

    public class UploadPartResult
    {
        public string ETag { get; internal set; } = string.Empty;
        public PartETag PartETag { get; internal set; } = null!;
    }

    public class CompleteMultipartUploadRequest
    {
        public CompleteMultipartUploadRequest(string bucketName, string key, string uploadId)
        {
            BucketName = bucketName;
            Key = key;
            UploadId = uploadId;
        }

        public string BucketName { get; }
        public string Key { get; }
        public string UploadId { get; }
        public IList<PartETag> PartETags { get; } = new List<PartETag>();
        public ObjectMetadata? Metadata { get; set; }
    }

    public class CompleteMultipartUploadResult
    {
        public HttpStatusCode HttpStatusCode { get; internal set; }
    }

    public class AbortMultipartUploadRequest
    {
        public AbortMultipartUploadRequest(string bucketName, string key, string uploadId)
        {
            BucketName = bucketName;
            Key = key;
            UploadId = uploadId;
        }

        public string BucketName { get; }
        public string Key { get; }
        public string UploadId { get; }
    }
}

namespace Aliyun.OSS.Common
{
    public class ClientConfiguration
    {
        /// <summary>Whole-request timeout in milliseconds; zero or less means no timeout.</summary>
        public int ConnectionTimeout { get; set; }

        /// <summary>Extra attempts after a network failure or a 5xx answer.</summary>
        public int MaxErrorRetry { get; set; } = 3;
    }

    /// <summary>An error answer from the storage service (its XML Code and Message).</summary>
    public class OssException : Exception
    {
        public OssException(string errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public string ErrorCode { get; }
    }
}
