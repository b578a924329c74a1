using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Talrovik.Views;

public partial class FamilyShareView : UserControl
{
    // 邀请码列表项
    private Control BuildInviteCodeItem()
    {
        // A bottom-only border draws one divider between stacked entries.
        var border = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 16, 16, 16)
        };
        // A dynamic resource lets the divider brush follow theme changes, and the same holds for
        // the muted text brushes below.
        border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("SystemControlForegroundBaseLowBrush"));

        var panel = new StackPanel { Spacing = 8 };
        border.Child = panel;

        // The first column takes the leftover width, so the status and revoke button stay
        // right-aligned whatever the code's length.
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        panel.Children.Add(headerGrid);

        var codeText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 14
        };
        codeText.Bind(TextBlock.TextProperty, new Binding("InviteCode"));
        headerGrid.Children.Add(codeText);

        var statusText = new TextBlock { Margin = new Thickness(0, 0, 8, 0) };
        Grid.SetColumn(statusText, 1);
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        statusText.Bind(TextBlock.ForegroundProperty, new Binding("IsValid")
        {
            Converter = this.FindResource("BoolToColorConverter") as IValueConverter
        });
        headerGrid.Children.Add(statusText);

        var revokeButton = new Button
        {
            Content = "撤销",
            Padding = new Thickness(12, 6, 12, 6)
        };
        Grid.SetColumn(revokeButton, 2);
        revokeButton.Bind(Button.CommandProperty, CreateListBoxCommandBinding("RevokeInviteCommand"));
        // An empty binding passes the item's own DataContext, so the command receives the
        // invitation being acted on.
        revokeButton.Bind(Button.CommandParameterProperty, new Binding());
        // A revoked or expired invitation disables this button, while the copy button stays
        // enabled for every entry.
        revokeButton.Bind(IsEnabledProperty, new Binding("IsValid"));
        headerGrid.Children.Add(revokeButton);

        var urlText = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        urlText.Bind(TextBlock.TextProperty, new Binding("InviteUrl"));
        urlText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"));
        panel.Children.Add(urlText);

        var detailGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*") };
        panel.Children.Add(detailGrid);

        var expireText = new TextBlock { FontSize = 12 };
        Grid.SetColumn(expireText, 0);
        expireText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"));
        expireText.Inlines!.Add(new Run("过期时间: "));
        // This extra space comes on top of the one inside the label run, so the value sits two
        // spaces after the colon.
        expireText.Inlines.Add(" ");
        var expireRun = new Run();
        expireRun.Bind(Run.TextProperty, new Binding("FormattedExpireTime"));
        expireText.Inlines.Add(expireRun);
        detailGrid.Children.Add(expireText);

        var useCountText = new TextBlock { FontSize = 12 };
        Grid.SetColumn(useCountText, 1);
        useCountText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"));
        useCountText.Inlines!.Add(new Run("使用次数: "));
        useCountText.Inlines.Add(" ");
        var useCountRun = new Run();
        useCountRun.Bind(Run.TextProperty, new Binding("UseCountText"));
        useCountText.Inlines.Add(useCountRun);
        detailGrid.Children.Add(useCountText);

        var copyButton = new Button
        {
            Content = "复制链接",
            Padding = new Thickness(12, 6, 12, 6),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(copyButton, 2);
        copyButton.Bind(Button.CommandProperty, CreateListBoxCommandBinding("CopyInviteLinkCommand"));
        copyButton.Bind(Button.CommandParameterProperty, new Binding());
        detailGrid.Children.Add(copyButton);

        return border;
    }

    private static Binding CreateListBoxCommandBinding(string commandName)
    {
        // Item controls carry the invitation as their DataContext, so commands are reached by
        // climbing to the enclosing ListBox and reading its DataContext's FamilyShareViewModel. An
        // item built outside a ListBox leaves the command unbound and the button does nothing.
        return new Binding($"DataContext.FamilyShareViewModel.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ListBox)
            }
        };
    }
}
