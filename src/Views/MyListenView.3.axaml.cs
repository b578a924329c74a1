using Avalonia.Controls;

namespace Talrovik.Views;

/// <summary>
/// “我听”页面视图：以横排卡片展示合集，DataContext 为 MyListenViewModel。
/// </summary>
public partial class MyListenView : UserControl
{
}
