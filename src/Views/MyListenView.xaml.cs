using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Talrovik.Views;

public partial class MyListenView : UserControl
{
    /// <summary>
    /// Markup sets its own design-time view model; the runtime DataContext is supplied by the host.
    /// </summary>
    public MyListenView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
