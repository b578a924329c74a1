using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;

namespace Talrovik.Helpers
{
    /// <summary>
    /// 图片辅助类
    /// </summary>
    public static class ImageHelper
    {
        /// <summary>
        /// 读取本地图片的尺寸、大小、扩展名和SHA1（大写十六进制），用于图片消息
        /// </summary>
        public static Task<LocalImageInfo> GetImageInfoAsync(string imagePath)
        {
            return Task.Run(() =>
            {
                string sha1;
                using (var stream = File.OpenRead(imagePath))
                {
                    sha1 = Convert.ToHexString(SHA1.HashData(stream));
                }

                using var bitmap = new Bitmap(imagePath);
                return new LocalImageInfo
                {
                    Sha1 = sha1,
                    FileExtension = Path.GetExtension(imagePath).TrimStart('.').ToLowerInvariant(),
                    FileSize = new FileInfo(imagePath).Length,
                    Width = bitmap.PixelSize.Width,
                    Height = bitmap.PixelSize.Height
                };
            });
        }
    }

    /// <summary>
    /// 本地图片信息
    /// </summary>
    public class LocalImageInfo
    {
        public string Sha1 { get; set; } = string.Empty;

        /// <summary>
        /// 不带点的小写扩展名，如 jpg
        /// </summary>
        public string FileExtension { get; set; } = string.Empty;

        public long FileSize { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }
    }
}
