using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Talrovik.Views;

public partial class FamilyShareView : UserControl
{
    /// <summary>
    /// Builds one row: column 0 is unused (Auto, empty), column 1 holds the details, and columns 2
    /// and 3 hold the buttons.
    /// </summary>
    private Control BuildMemberItem()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 16, 16, 16)
        };
        // DynamicResourceExtension rather than a fixed brush keeps the divider in step with theme
        // changes at runtime.
        border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("SystemControlForegroundBaseLowBrush"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto")
        };
        border.Child = grid;

        var info = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(12, 0, 0, 0)
        };
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var userName = new TextBlock { FontWeight = FontWeight.SemiBold };
        userName.Bind(TextBlock.TextProperty, new Binding("UserName"));
        info.Children.Add(userName);

        var email = new TextBlock { FontSize = 12 };
        email.Bind(TextBlock.TextProperty, new Binding("Email"));
        email.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"));
        info.Children.Add(email);

        var stats = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12
        };
        info.Children.Add(stats);

        stats.Children.Add(CreateLabeledValue("权限: ", "PermissionText"));
        stats.Children.Add(CreateLabeledValue("上传: ", "UploadCount"));
        stats.Children.Add(CreateLabeledValue("下载: ", "DownloadCount"));

        var onlineStatus = new TextBlock { FontSize = 12 };
        onlineStatus.Bind(TextBlock.TextProperty, new Binding("OnlineStatusText"));
        // The brush follows the IsOnline flag through BoolToColorConverter. If that resource is
        // not found, the converter is null and the raw bool reaches ForegroundProperty, so the
        // colour does not apply.
        onlineStatus.Bind(TextBlock.ForegroundProperty, new Binding("IsOnline")
        {
            Converter = this.FindResource("BoolToColorConverter") as IValueConverter
        });
        stats.Children.Add(onlineStatus);

        var switchPermissionButton = new Button
        {
            Content = "切换权限",
            Margin = new Thickness(8, 0, 8, 0),
            Padding = new Thickness(12, 6, 12, 6)
        };
        Grid.SetColumn(switchPermissionButton, 2);
        switchPermissionButton.Bind(Button.CommandProperty, CreateListBoxCommandBinding("UpdateMemberPermissionCommand"));
        // An empty Binding passes the row's member object as the command parameter, so the command
        // knows which member to act on.
        switchPermissionButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(switchPermissionButton);

        var removeButton = new Button
        {
            Content = "移除",
            Padding = new Thickness(12, 6, 12, 6)
        };
        Grid.SetColumn(removeButton, 3);
        removeButton.Bind(Button.CommandProperty, CreateListBoxCommandBinding("RemoveMemberCommand"));
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(removeButton);

        return border;
    }

    /// <summary>
    /// Label and value sit in one TextBlock, so they wrap and are styled together.
    /// </summary>
    private static TextBlock CreateLabeledValue(string label, string valuePath)
    {
        var textBlock = new TextBlock { FontSize = 12 };
        textBlock.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"));

        textBlock.Inlines!.Add(new Run(label));
        // The label strings already end in a space, so this adds a second one before the value.
        textBlock.Inlines.Add(" ");

        var valueRun = new Run();
        valueRun.Bind(Run.TextProperty, new Binding(valuePath));
        textBlock.Inlines.Add(valueRun);

        return textBlock;
    }

    /// <summary>
    /// Button commands bind through the ancestor ListBox's DataContext, because each row's own
    /// DataContext is the member item, which has no commands. The path needs a FamilyShareViewModel
    /// property on that DataContext; if the ListBox is missing or the path fails, the button gets
    /// no command.
    /// </summary>
    private static Binding CreateListBoxCommandBinding(string commandName) =>
        new Binding("DataContext.FamilyShareViewModel." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ListBox)
            }
        };
}
