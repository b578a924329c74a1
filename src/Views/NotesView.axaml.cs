/*
 * Code-behind for a user control whose content is loaded from its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Talrovik.Views;

public partial class NotesView : UserControl
{
    public NotesView()
    {
        // The control has no content until the XAML has been loaded here.
        InitializeComponent();
    }
    
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
