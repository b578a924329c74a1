/*
 * Resolves an icon image from either a raw URI string or a model object carrying a FileTypeIcon
 * string, then builds a bitmap from it. Loading first goes through the Avalonia asset loader. If
 * that throws, the avares prefix is mapped to a file under the application base directory. Nothing
 * is cached, so each conversion creates a new bitmap.
 */
using System;
using System.Globalization;
using System.IO;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Talrovik.Models;

namespace Talrovik.Converters
{
    /// <summary>
    /// 将文件类型字符串或FileNode对象转换为图标Bitmap
    /// </summary>
    public class FileTypeIconConverter : IValueConverter
    {
        public static readonly FileTypeIconConverter Instance = new();

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            string? iconPath = null;

            // 支持直接传入文件类型字符串
            if (value is string iconType)
            {
                iconPath = iconType;
            }
            // 支持传入FileNode对象
            else if (value is FileNode fileNode)
            {
                iconPath = fileNode.FileTypeIcon;
            }
            // 支持传入ShareItem对象
            else if (value is ShareItem shareItem)
            {
                iconPath = shareItem.FileTypeIcon;
            }
            // 支持传入RecycleBinItem对象
            else if (value is RecycleBinItem recycleItem)
            {
                iconPath = recycleItem.FileTypeIcon;
            }
            // 支持传入FamilyShareItem对象
            else if (value is FamilyShareItem instanceFamilyShareItem)
            {
                iconPath = instanceFamilyShareItem.FileTypeIcon;
            }
            // 支持传入DownloadedFileViewModel对象
            else if (value != null && value.GetType().Name == "DownloadedFileViewModel")
            {
                // The type is matched by name and the property is read through reflection, so a
                // missing property or a non-string value leaves iconPath null.
                var fileTypeIconProperty = value.GetType().GetProperty("FileTypeIcon");
                if (fileTypeIconProperty != null)
                {
                    iconPath = fileTypeIconProperty.GetValue(value) as string;
                }
            }
            else
            {
                // Unsupported value types, null included, give no image.
                return null;
            }

            // A null or empty path from any source gives no image instead of reaching the loaders.
            if (string.IsNullOrEmpty(iconPath))
                return null;

            // A string that is not an absolute URI makes the Uri constructor throw, which also
            // leads to the file-system fallback below.
            try
            {
                // 使用Avalonia的asset资源加载方式 - forward slashes (correct format)
                var uri = new Uri($"{iconPath}");
                using var stream = AssetLoader.Open(uri);
                return new Bitmap(stream);
            }
            catch (Exception)
            {
                // 尝试备用方案：直接文件系统加载
                try
                {
                    var basePath = AppDomain.CurrentDomain.BaseDirectory;
                    var relativePath = iconPath.Replace("avares://Talrovik/", "").Replace("/", Path.DirectorySeparatorChar.ToString());
                    var fullPath = Path.Combine(basePath, relativePath);
                    
                    if (File.Exists(fullPath))
                    {
                        return new Bitmap(fullPath);
                    }
                }
                catch (Exception)
                {
                    // Silently fail - icon will show nothing
                }
                
                // Reached when the asset load failed and the fallback file is missing or also
                // fails.
                return null;
            }
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException("FileTypeIconConverter is a one-way converter.");
        }
    }
}
