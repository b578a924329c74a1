namespace Talrovik.Views;

using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Converters;

public partial class FamilyShareView : UserControl
{
    /// <summary>
    /// Builds the visual for one file entry; its bindings have no source of their own and resolve
    /// against the item the list sets as DataContext.
    /// </summary>
    private static Control BuildFileItem()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8d
        };

        var icon = new Image();
        panel.Children.Add(icon);
        // The "." path hands the whole file entry to the converter, so the icon can depend on any
        // of its fields.
        icon.Bind(Image.SourceProperty, new Binding(".") { Converter = FileTypeIconConverter.Instance });
        icon.Width = 20d;
        icon.Height = 20d;
        icon.VerticalAlignment = VerticalAlignment.Center;

        var name = new TextBlock();
        panel.Children.Add(name);
        name.Bind(TextBlock.TextProperty, new Binding("FileName"));
        name.VerticalAlignment = VerticalAlignment.Center;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        // Same path as the text, so the full name stays readable when trimmed.
        name.Bind(ToolTip.TipProperty, new Binding("FileName"));

        return panel;
    }
}
