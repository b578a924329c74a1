/*
 * Avalonia user control whose constructor builds its layout from the paired XAML.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace Talrovik.Views;

public partial class FriendsView : UserControl
{
    public FriendsView()
    {
        InitializeComponent();
    }
}
