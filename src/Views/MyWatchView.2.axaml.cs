using Avalonia.Controls;

namespace Talrovik.Views;

public partial class MyWatchView : UserControl
{
}
