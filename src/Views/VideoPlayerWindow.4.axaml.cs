using Avalonia.Controls;

namespace Talrovik.Views;

/// <summary>
/// 115 视频播放器窗口（基于 LibVLCSharp）
/// </summary>
public partial class VideoPlayerWindow : Window
{
}
