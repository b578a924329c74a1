using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Talrovik.Views
{
    // This converter turns a file category (int) into a unicode icon character.
    public class FileCategoryIconConverter
    {
        public static FileCategoryIconConverter Instance { get; } = new FileCategoryIconConverter();

        public string Convert(int fileCategory)
        {
            // Only category 0 counts as a folder, and every other value shows the file icon.
            return fileCategory switch
            {
                0 => "📁", // Folder
                _ => "📄"  // File
            };
        }
    }

    // This class is used to convert a long (number of bytes) value into a human-readable string using the largest fitting unit (B, KB, MB, GB or TB).
    public class FileSizeConverter : IValueConverter
    {
        public static FileSizeConverter Instance { get; } = new FileSizeConverter();

        public string Convert(long bytes)
        {
            string[] Suffix = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < Suffix.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            // Values are divided by 1024 per step. For example, 1536 gives "1.5 KB". Above the
            // last unit the loop stops, so 2048 TB stays "2048 TB". Negative counts skip the loop
            // and print in B. "0.##" keeps at most two decimals, using the current culture's
            // separator.
            return $"{len:0.##} {Suffix[order]}";
        }

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is long bytes ? Convert(bytes) : null;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException("FileSizeConverter is a one-way converter.");
        }
    }

    public class CollectionConverters
    {
        public static CollectionContainsConverter Contains { get; } = new CollectionContainsConverter();
    }

    public class CollectionContainsConverter : IValueConverter
    {
        public bool Convert(object? collection, object? item)
        {
            // A null item or a non-enumerable collection gives false.
            if (collection is IEnumerable enumerable && item is not null)
            {
                foreach (var element in enumerable)
                {
                    if (Equals(element, item))
                        return true;
                }
            }
            return false;
        }

        // The parameter is the item to look for.
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return Convert(value, parameter);
        }

        // CheckBox.IsChecked binds two-way by default; the checkbox's command does the toggling,
        // so nothing is written back to the collection.
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return BindingOperations.DoNothing;
        }
    }
}
