/*
 * Builds in code the converters, panel templates and data templates for the main window's type
 * legend and breadcrumb bar. Each factory returns a new instance on every call. The data templates
 * build fresh controls for each item and bind by name to the item's TypeColor, TypeName,
 * SizeFormat or FolderName. Brushes come from resource lookups, so they follow resource changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Talrovik.Converters;

namespace Talrovik.Views;

public partial class MainWindow : Window
{
    private static UrlToImageConverter CreateUrlToImageConverter() => new UrlToImageConverter();

    private static BoolToThicknessConverter CreateSelectionThicknessConverter() =>
        new BoolToThicknessConverter { TrueValue = 4d, FalseValue = 1d };

    /// <summary>
    /// Legend entries flow horizontally and wrap to a new row when the width runs out.
    /// </summary>
    private static ITemplate<Panel?> CreateTypeLegendItemsPanel() =>
        new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// Both template arguments are ignored, so every binding resolves against the DataContext the
    /// items control gives each generated item.
    /// </summary>
    private static IDataTemplate CreateTypeLegendItemTemplate() => new FuncDataTemplate<object>((_, _) =>
    {
        var dot = new Ellipse { Width = 8, Height = 8 };
        dot.Bind(Shape.FillProperty, new Binding("TypeColor"));

        var typeName = new TextBlock { FontSize = 11 };
        typeName.Bind(TextBlock.TextProperty, new Binding("TypeName"));
        // The resource observable pushes a new brush whenever the resource changes, such as on a
        // theme switch.
        typeName.Bind(TextBlock.ForegroundProperty, typeName.GetResourceObservable("TextSecondaryBrush"));

        var size = new TextBlock { FontSize = 11 };
        size.Bind(TextBlock.TextProperty, new Binding("SizeFormat"));
        size.Bind(TextBlock.ForegroundProperty, size.GetResourceObservable("TextTertiaryBrush"));

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 0, 12, 0),
            Children = { dot, typeName, size }
        };
    });

    private static ITemplate<Panel?> CreateBreadcrumbItemsPanel() =>
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });

    private static IDataTemplate CreateBreadcrumbItemTemplate() => new FuncDataTemplate<object>((_, _) =>
    {
        var button = new Button
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 4, 6, 4),
            FontSize = 14
        };
        button.Bind(ContentControl.ContentProperty, new Binding("FolderName"));
        // The button's own DataContext is the breadcrumb item, so the command is looked up on the
        // enclosing Window's DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.NavigateToBreadcrumbCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        // An empty-path binding passes the whole breadcrumb item as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(TemplatedControlForeground, button.GetResourceObservable("TextPrimaryBrush"));

        // Every item, including the last one, gets its own separator.
        var separator = new TextBlock
        {
            Text = "›",
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 14,
            Margin = new Thickness(4, 0, 4, 0)
        };
        separator.Bind(TextBlock.ForegroundProperty, separator.GetResourceObservable("TextTertiaryBrush"));

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { button, separator }
        };
    });

    /// <summary>
    /// Button inherits this property from TemplatedControl.
    /// </summary>
    private static AvaloniaProperty TemplatedControlForeground =>
        Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
}
