/*
 * Maps a navigation module value to the name of the view to show, as a plain string. Each listed
 * module has its own view name. Any unlisted enum value or non-module input, null included, falls
 * back to the all-files view, so the result is never null.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Talrovik.ViewModels;

namespace Talrovik.Converters
{
    /// <summary>
    /// 将导航模块枚举转换为对应的View名称
    /// </summary>
    public class ModuleToViewConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is NavigationModule module)
            {
                // The discard arm catches enum values outside the named members, such as integers
                // cast to the enum type.
                return module switch
                {
                    NavigationModule.AllFiles => "AllFilesView",
                    NavigationModule.CloudDownload => "CloudDownloadView",
                    NavigationModule.RecentOperation => "RecentOperationView",
                    NavigationModule.StarredFiles => "StarredFilesView",
                    NavigationModule.Labels => "LabelsView",
                    NavigationModule.LocalDownload => "LocalDownloadView",
                    NavigationModule.ShareList => "ShareListView",
                    NavigationModule.FamilyShare => "FamilyShareView",
                    NavigationModule.RecycleBin => "RecycleBinView",
                    _ => "AllFilesView",
                };
            }

            return "AllFilesView";
        }

        /// <summary>
        /// Turning a view name back into a module is not supported, and any call throws.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException("ModuleToViewConverter is a one-way converter.");
        }
    }
}
