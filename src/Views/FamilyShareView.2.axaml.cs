using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Talrovik.Models;

namespace Talrovik.Views
{
    public partial class FamilyShareView : UserControl
    {
        /// <summary>
        /// Fully transparent white rather than a null brush, so the element still takes pointer
        /// input while drawing nothing.
        /// </summary>
        private static readonly IBrush TransparentBrush = new ImmutableSolidColorBrush(0x00FFFFFF);
        /// <summary>
        /// Alpha 0xCC is 204 of 255, about 80% opaque black, so the content behind an open side
        /// panel is dimmed but still faintly visible.
        /// </summary>
        private static readonly IBrush OverlayBrush = new ImmutableSolidColorBrush(0xCC000000);

        /// <summary>
        /// Children are added in visual order. The three side panels come last so their overlays
        /// draw above the toolbar, filter bar, statistics and content that share the same rows.
        /// </summary>
        private void InitializeComponent()
        {
            var root = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*")
            };

            root.Children.Add(CreateToolbar());
            root.Children.Add(CreateFilterBar());
            root.Children.Add(CreateStatisticsBar());
            root.Children.Add(CreateContentArea());
            root.Children.Add(CreateSidePanel(
                "成员管理",
                "FamilyShareViewModel.ShowMemberPanel",
                "FamilyShareViewModel.CloseMemberPanelCommand",
                "添加成员",
                "FamilyShareViewModel.AddMemberCommand",
                "FamilyShareViewModel.Members",
                new FuncDataTemplate<FamilyShareMember>((member, _) => CreateMemberItem())));
            root.Children.Add(CreateSidePanel(
                "邀请链接管理",
                "FamilyShareViewModel.ShowInvitePanel",
                "FamilyShareViewModel.CloseInvitePanelCommand",
                "创建邀请链接",
                "FamilyShareViewModel.CreateInviteCommand",
                "FamilyShareViewModel.Invites",
                new FuncDataTemplate<FamilyShareInvite>((invite, _) => CreateInviteItem())));
            root.Children.Add(CreateSidePanel(
                "活动日志",
                "FamilyShareViewModel.ShowActivityPanel",
                "FamilyShareViewModel.CloseActivityPanelCommand",
                null,
                null,
                "FamilyShareViewModel.Activities",
                new FuncDataTemplate<FamilyShareActivity>((activity, _) => CreateActivityItem())));

            Content = root;
        }

        /// <summary>
        /// Row 0 of the root grid. Page navigation sits in the right-hand Auto column, so it keeps
        /// its natural width while the action buttons take the rest.
        /// </summary>
        private Control CreateToolbar()
        {
            // Only the bottom edge gets a border, which works as a separator line between the
            // stacked bars.
            var border = CreateBorder("SystemControlBackgroundChromeMediumLowBrush", new Thickness(0, 0, 0, 1), new Thickness(16, 12));
            Grid.SetRow(border, 0);

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            Grid.SetColumn(actions, 0);
            actions.Children.Add(new Image
            {
                Source = new Bitmap(AssetLoader.Open(new Uri("avares://115Life/Assets/Images/Storage/FamilyShareList.png"))),
                Width = 20,
                Height = 20,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });

            var refreshButton = new Button { Content = "刷新", Padding = new Thickness(16, 8) };
            BindTo(refreshButton, Button.CommandProperty, "FamilyShareViewModel.RefreshCommand");
            actions.Children.Add(refreshButton);

            var manageButton = new Button { Content = "成员管理", Padding = new Thickness(16, 8) };
            BindTo(manageButton, Button.CommandProperty, "FamilyShareViewModel.OpenManagementWindowCommand");
            BindTo(manageButton, Button.CommandParameterProperty, "FamilyShareViewModel.SelectedShareItem");
            // The double negation turns the selected item into a boolean: no selection (null)
            // disables the button, and any selected item enables it.
            BindTo(manageButton, InputElement.IsEnabledProperty, "!!FamilyShareViewModel.SelectedShareItem");
            actions.Children.Add(manageButton);
            grid.Children.Add(actions);

            var paging = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            Grid.SetColumn(paging, 1);
            // The paging controls show whenever TotalPages has a value, including a single page.
            // They hide only while it is null.
            BindTo(paging, Visual.IsVisibleProperty, "FamilyShareViewModel.TotalPages", ObjectConverters.IsNotNull);

            var previousButton = new Button { Content = "◀", Padding = new Thickness(8, 2), FontSize = 10 };
            BindTo(previousButton, Button.CommandProperty, "FamilyShareViewModel.PreviousPageCommand");
            // Previous is enabled whenever CurrentPage is non-null, so on page 1 it stays enabled
            // and the view model command decides what happens.
            BindTo(previousButton, InputElement.IsEnabledProperty, "FamilyShareViewModel.CurrentPage", ObjectConverters.IsNotNull);
            paging.Children.Add(previousButton);

            var currentPage = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
            // The format wraps the page number in its label, so a CurrentPage of 3 shows as "第 3
            // 页".
            BindTo(currentPage, TextBlock.TextProperty, "FamilyShareViewModel.CurrentPage", stringFormat: "第 {0} 页");
            paging.Children.Add(currentPage);

            paging.Children.Add(new TextBlock { Text = "/", VerticalAlignment = VerticalAlignment.Center, FontSize = 12 });

            var totalPages = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
            BindTo(totalPages, TextBlock.TextProperty, "FamilyShareViewModel.TotalPages", stringFormat: "{0} 页");
            paging.Children.Add(totalPages);

            var nextButton = new Button { Content = "▶", Padding = new Thickness(8, 2), FontSize = 10 };
            BindTo(nextButton, Button.CommandProperty, "FamilyShareViewModel.NextPageCommand");
            paging.Children.Add(nextButton);
            grid.Children.Add(paging);

            border.Child = grid;
            return border;
        }

        private Control CreateFilterBar()
        {
            var border = CreateBorder("SystemControlBackgroundChromeMediumLowBrush", new Thickness(0, 0, 0, 1), new Thickness(16, 8));
            Grid.SetRow(border, 1);

            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
            panel.Children.Add(CreateFilterButton("全部共享", "FamilyShareViewModel.IsAllTabSelected", "FamilyShareViewModel.ShowAllCommand"));
            panel.Children.Add(CreateFilterButton("他人共享", "FamilyShareViewModel.IsOthersTabSelected", "FamilyShareViewModel.ShowOthersShareCommand"));
            panel.Children.Add(CreateFilterButton("我共享的", "FamilyShareViewModel.IsMineTabSelected", "FamilyShareViewModel.ShowMyShareCommand"));

            border.Child = panel;
            return border;
        }

        /// <summary>
        /// Every filter button shares the "ShareFilter" group, so checking one unchecks the other
        /// two. Which tab is checked also follows the view model flags bound here.
        /// </summary>
        private static RadioButton CreateFilterButton(string text, string checkedPath, string commandPath)
        {
            var radioButton = new RadioButton { Content = text, GroupName = "ShareFilter" };
            BindTo(radioButton, ToggleButton.IsCheckedProperty, checkedPath);
            BindTo(radioButton, Button.CommandProperty, commandPath);
            return radioButton;
        }

        private Control CreateStatisticsBar()
        {
            var border = CreateBorder("SystemControlBackgroundAltHighBrush", new Thickness(0, 0, 0, 1), new Thickness(16, 12));
            Grid.SetRow(border, 2);
            // The statistics bar is hidden until Statistics is non-null, so none of its
            // Statistics.* bindings show before data arrives.
            BindTo(border, Visual.IsVisibleProperty, "!!FamilyShareViewModel.Statistics");

            // Five equal star columns: space usage in column 0, then the four counters in columns
            // 1 to 4 as passed to CreateCountStatistic.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*") };

            var spaceUsage = CreateStatisticPanel(0, "空间使用");
            var spaceUsageValue = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold };
            BindTo(spaceUsageValue, TextBlock.TextProperty, "FamilyShareViewModel.Statistics.SpaceUsageText");
            spaceUsage.Children.Add(spaceUsageValue);
            grid.Children.Add(spaceUsage);

            grid.Children.Add(CreateCountStatistic(1, "成员数量", "FamilyShareViewModel.Statistics.MemberCount", " 人"));
            grid.Children.Add(CreateCountStatistic(2, "文件总数", "FamilyShareViewModel.Statistics.TotalFileCount", " 个"));
            grid.Children.Add(CreateCountStatistic(3, "今日上传", "FamilyShareViewModel.Statistics.TodayUploadCount", " 个"));
            grid.Children.Add(CreateCountStatistic(4, "今日下载", "FamilyShareViewModel.Statistics.TodayDownloadCount", " 个"));

            border.Child = grid;
            return border;
        }

        private static StackPanel CreateStatisticPanel(int column, string label)
        {
            var panel = new StackPanel { Spacing = 4 };
            Grid.SetColumn(panel, column);
            panel.Children.Add(CreateLabel(label));
            return panel;
        }

        /// <summary>
        /// The value is built from inlines so the bound number and the unit stay separate runs. A
        /// MemberCount of 5 with unit " 人" renders as "5  人", because the unit text carries its own
        /// leading space.
        /// </summary>
        private static Control CreateCountStatistic(int column, string label, string path, string unit)
        {
            var panel = CreateStatisticPanel(column, label);
            var value = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold };
            value.Inlines.Add(CreateBoundRun(path));
            value.Inlines.Add(" ");
            value.Inlines.Add(new Run(unit));
            panel.Children.Add(value);
            return panel;
        }

        private Control CreateContentArea()
        {
            // The list takes the remaining width and the detail panel gets a fixed 280 pixels.
            // That column keeps its width even while the detail border is hidden.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,280") };
            Grid.SetRow(grid, 3);

            var listArea = new Grid();
            Grid.SetColumn(listArea, 0);
            listArea.Children.Add(CreateShareGrid());

            var emptyPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 16
            };
            // The empty message lives in the same cell as the grid and the loading panel. It is
            // shown only when not loading, and the text itself only when the item count negates to
            // true, which happens at a count of zero.
            BindTo(emptyPanel, Visual.IsVisibleProperty, "!FamilyShareViewModel.IsLoading");
            var emptyText = new TextBlock { Text = "暂无共享", FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center };
            BindResource(emptyText, TextBlock.ForegroundProperty, "SystemControlForegroundBaseMediumBrush");
            BindTo(emptyText, Visual.IsVisibleProperty, "!FamilyShareViewModel.ShareItems.Count");
            emptyPanel.Children.Add(emptyText);
            listArea.Children.Add(emptyPanel);

            var loadingPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 16
            };
            BindTo(loadingPanel, Visual.IsVisibleProperty, "FamilyShareViewModel.IsLoading");
            loadingPanel.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 200, Height = 4 });
            var loadingText = new TextBlock { Text = "加载中...", FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center };
            BindResource(loadingText, TextBlock.ForegroundProperty, "SystemControlForegroundBaseMediumBrush");
            loadingPanel.Children.Add(loadingText);
            listArea.Children.Add(loadingPanel);

            // The count strip shares the list cell and is pinned to the bottom, so it draws over
            // the last grid rows instead of taking its own row.
            var countBorder = CreateBorder("SystemControlBackgroundChromeMediumLowBrush", new Thickness(0, 1, 0, 0), new Thickness(16, 8));
            countBorder.VerticalAlignment = VerticalAlignment.Bottom;
            countBorder.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Hidden while TotalCount is null or zero, so the strip does not show "0" beside an
            // empty list.
            BindTo(countBorder, Visual.IsVisibleProperty, "!!FamilyShareViewModel.TotalCount");
            var countText = new TextBlock { FontSize = 12 };
            BindResource(countText, TextBlock.ForegroundProperty, "SystemControlForegroundBaseMediumBrush");
            countText.Inlines.Add(new Run("共 "));
            countText.Inlines.Add(" ");
            countText.Inlines.Add(CreateBoundRun("FamilyShareViewModel.TotalCount"));
            countText.Inlines.Add(" ");
            countText.Inlines.Add(new Run(" 个共享"));
            countBorder.Child = countText;
            listArea.Children.Add(countBorder);

            grid.Children.Add(listArea);
            grid.Children.Add(CreateDetailPanel());
            return grid;
        }

        /// <summary>
        /// The grid is single-select and read-only. Its SelectedItem feeds SelectedShareItem, which
        /// the toolbar button and the context menu pass to their commands as the parameter.
        /// </summary>
        private DataGrid CreateShareGrid()
        {
            var dataGrid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserReorderColumns = true,
                CanUserResizeColumns = true,
                CanUserSortColumns = false,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                BorderThickness = new Thickness(0),
                SelectionMode = DataGridSelectionMode.Single
            };
            BindTo(dataGrid, DataGrid.ItemsSourceProperty, "FamilyShareViewModel.ShareItems");
            BindTo(dataGrid, DataGrid.SelectedItemProperty, "FamilyShareViewModel.SelectedShareItem");
            BindTo(dataGrid, Visual.IsVisibleProperty, "!FamilyShareViewModel.IsLoading");
            dataGrid.DoubleTapped += OnShareItemDoubleClick;

            dataGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "文件名",
                Width = new DataGridLength(2, DataGridLengthUnitType.Star),
                MinWidth = 200,
                CellTemplate = new FuncDataTemplate<FamilyShareItem>((item, _) => CreateShareItemCell())
            });
            dataGrid.Columns.Add(CreateTextColumn("创建者", "ShareUserName", 120, 100));
            dataGrid.Columns.Add(CreateTextColumn("文件数", "FileCountText", 100));
            dataGrid.Columns.Add(CreateTextColumn("大小", "FormattedSize", 120));
            dataGrid.Columns.Add(CreateTextColumn("加入时间", "FormattedJoinTime", 180));

            var contextMenu = new ContextMenu();
            contextMenu.Items.Add(CreateMenuItem("打开", "FamilyShareViewModel.OpenShareFolderCommand", true));
            contextMenu.Items.Add(CreateMenuItem("成员管理", "FamilyShareViewModel.OpenManagementWindowCommand", true));
            contextMenu.Items.Add(CreateMenuItem("复制到我的文件", "FamilyShareViewModel.CopyToMyFilesCommand", true));
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMenuItem("取消共享", "FamilyShareViewModel.CancelShareCommand", true));
            contextMenu.Items.Add(new Separator());
            // Refresh acts on the whole list, so it is the only menu entry that gets no selected
            // item.
            contextMenu.Items.Add(CreateMenuItem("刷新", "FamilyShareViewModel.RefreshCommand", false));
            dataGrid.ContextMenu = contextMenu;

            return dataGrid;
        }

        private static DataGridTextColumn CreateTextColumn(string header, string path, double width, double minWidth = 0)
        {
            return new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(path),
                Width = new DataGridLength(width),
                MinWidth = minWidth
            };
        }

        /// <summary>
        /// With passSelectedItem the command receives the current SelectedShareItem, which is null
        /// when no row is selected.
        /// </summary>
        private static MenuItem CreateMenuItem(string header, string commandPath, bool passSelectedItem)
        {
            var menuItem = new MenuItem { Header = header };
            BindTo(menuItem, MenuItem.CommandProperty, commandPath);
            if (passSelectedItem)
            {
                BindTo(menuItem, MenuItem.CommandParameterProperty, "FamilyShareViewModel.SelectedShareItem");
            }
            return menuItem;
        }

        private Control CreateDetailPanel()
        {
            var border = CreateBorder("SystemControlBackgroundAltHighBrush", new Thickness(1, 0, 0, 0), new Thickness(16));
            Grid.SetColumn(border, 1);
            // The detail panel shows only while ShareInfoDetail is non-null, which keeps the empty
            // fields out of view.
            BindTo(border, Visual.IsVisibleProperty, "!!FamilyShareViewModel.ShareInfoDetail");

            var panel = new StackPanel { Spacing = 16 };
            panel.Children.Add(new TextBlock { Text = "共享详情", FontSize = 16, FontWeight = FontWeight.SemiBold });

            var fileName = new TextBlock { FontSize = 14, FontWeight = FontWeight.Medium, TextWrapping = TextWrapping.Wrap };
            BindTo(fileName, TextBlock.TextProperty, "FamilyShareViewModel.ShareInfoDetail.FileName");
            panel.Children.Add(CreateDetailField("共享名称", fileName));

            var shareId = new TextBlock { FontSize = 13, FontFamily = new FontFamily("Consolas"), TextWrapping = TextWrapping.Wrap };
            BindTo(shareId, TextBlock.TextProperty, "FamilyShareViewModel.ShareInfoDetail.ShareID");
            panel.Children.Add(CreateDetailField("共享ID", shareId));

            var createTime = new TextBlock { FontSize = 13 };
            BindTo(createTime, TextBlock.TextProperty, "FamilyShareViewModel.ShareInfoDetail.FormattedCreateTime");
            panel.Children.Add(CreateDetailField("创建时间", createTime));

            var fileCount = new TextBlock { FontSize = 13 };
            fileCount.Inlines.Add(CreateBoundRun("FamilyShareViewModel.ShareInfoDetail.FileCountText"));
            panel.Children.Add(CreateDetailField("文件统计", fileCount));

            var usagePanel = new StackPanel { Spacing = 8 };
            var usageHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            usageHeader.Children.Add(CreateLabel("使用率"));
            var usageText = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
            Grid.SetColumn(usageText, 1);
            BindTo(usageText, TextBlock.TextProperty, "FamilyShareViewModel.ShareInfoDetail.FormattedUsagePercentage");
            usageHeader.Children.Add(usageText);
            usagePanel.Children.Add(usageHeader);
            // Maximum is 100, so UsagePercentage maps straight to fill: a value of 37.5 fills
            // 37.5% of the bar. Values above 100 are clamped by the range control.
            var usageBar = new ProgressBar { Maximum = 100, Height = 8 };
            BindTo(usageBar, RangeBase.ValueProperty, "FamilyShareViewModel.ShareInfoDetail.UsagePercentage");
            usagePanel.Children.Add(usageBar);
            panel.Children.Add(usagePanel);

            var shareUid = new TextBlock { FontSize = 13, FontFamily = new FontFamily("Consolas") };
            BindTo(shareUid, TextBlock.TextProperty, "FamilyShareViewModel.ShareInfoDetail.ShareUID");
            panel.Children.Add(CreateDetailField("共享者UID", shareUid));

            var folderId = new TextBlock { FontSize = 13, FontFamily = new FontFamily("Consolas"), TextWrapping = TextWrapping.Wrap };
            BindTo(folderId, TextBlock.TextProperty, "FamilyShareViewModel.ShareInfoDetail.ShareFID");
            panel.Children.Add(CreateDetailField("文件夹ID", folderId));

            border.Child = new ScrollViewer { Content = panel };
            return border;
        }

        private static Control CreateDetailField(string label, Control value)
        {
            var panel = new StackPanel { Spacing = 4 };
            panel.Children.Add(CreateLabel(label));
            panel.Children.Add(value);
            return panel;
        }

        /// <summary>
        /// Builds a full-height dimmed overlay with a 500-pixel panel docked to the right. When
        /// actionText is null the action bar row is left out and the grid has two rows instead of
        /// three.
        /// </summary>
        private static Control CreateSidePanel(string title, string visiblePath, string closeCommandPath, string actionText, string actionCommandPath, string itemsPath, IDataTemplate itemTemplate)
        {
            var overlay = new Border { Background = OverlayBrush };
            Grid.SetRow(overlay, 0);
            // Spanning all four root rows makes the overlay cover the whole view, so clicks do not
            // reach the toolbar or list behind it.
            Grid.SetRowSpan(overlay, 4);
            BindTo(overlay, Visual.IsVisibleProperty, visiblePath);

            var panel = new Border
            {
                Width = 500,
                HorizontalAlignment = HorizontalAlignment.Right,
                BorderThickness = new Thickness(1, 0, 0, 0)
            };
            BindResource(panel, Border.BackgroundProperty, "SystemControlBackgroundAltHighBrush");
            BindResource(panel, Border.BorderBrushProperty, "SystemControlForegroundBaseLowBrush");

            var grid = new Grid { RowDefinitions = new RowDefinitions(actionText != null ? "Auto,Auto,*" : "Auto,*") };

            var header = CreateBorder("SystemControlBackgroundChromeMediumLowBrush", new Thickness(0, 0, 0, 1), new Thickness(16, 12));
            Grid.SetRow(header, 0);
            var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            headerGrid.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            var closeButton = new Button
            {
                Content = "✕",
                Padding = new Thickness(12, 8),
                Background = TransparentBrush,
                BorderThickness = new Thickness(0)
            };
            Grid.SetColumn(closeButton, 1);
            BindTo(closeButton, Button.CommandProperty, closeCommandPath);
            headerGrid.Children.Add(closeButton);
            header.Child = headerGrid;
            grid.Children.Add(header);

            if (actionText != null)
            {
                var actionBar = CreateBorder("SystemControlBackgroundChromeMediumLowBrush", new Thickness(0, 0, 0, 1), new Thickness(16, 8));
                Grid.SetRow(actionBar, 1);
                var actionButton = new Button { Content = actionText, Padding = new Thickness(16, 8) };
                BindTo(actionButton, Button.CommandProperty, actionCommandPath);
                actionBar.Child = actionButton;
                grid.Children.Add(actionBar);
            }

            var listBox = new ListBox
            {
                SelectionMode = SelectionMode.Single,
                Background = TransparentBrush,
                BorderThickness = new Thickness(0),
                ItemTemplate = itemTemplate
            };
            // The list always goes in the last row: row 2 when there is an action bar, row 1 when
            // there is not.
            Grid.SetRow(listBox, grid.RowDefinitions.Count - 1);
            BindTo(listBox, ItemsControl.ItemsSourceProperty, itemsPath);
            ApplyTransparentItemStyles(listBox);
            grid.Children.Add(listBox);

            panel.Child = grid;
            overlay.Child = panel;
            return overlay;
        }

        /// <summary>
        /// These styles clear the ListBox's selection and hover backgrounds, so items drawn by the
        /// member, invite and activity templates keep their own look. The :selected and
        /// :pointerover rules target the template's ContentPresenter because the theme paints those
        /// states there.
        /// </summary>
        private static void ApplyTransparentItemStyles(ListBox listBox)
        {
            listBox.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(TemplatedControl.BackgroundProperty, TransparentBrush)
                }
            });
            listBox.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, TransparentBrush) }
            });
            listBox.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, TransparentBrush) }
            });
        }

        /// <summary>
        /// Every bar and header shares the same border brush key, so one theme resource change
        /// restyles all separators.
        /// </summary>
        private static Border CreateBorder(string backgroundKey, Thickness borderThickness, Thickness padding)
        {
            var border = new Border { BorderThickness = borderThickness, Padding = padding };
            BindResource(border, Border.BackgroundProperty, backgroundKey);
            BindResource(border, Border.BorderBrushProperty, "SystemControlForegroundBaseLowBrush");
            return border;
        }

        private static TextBlock CreateLabel(string text)
        {
            var label = new TextBlock { Text = text, FontSize = 12 };
            BindResource(label, TextBlock.ForegroundProperty, "SystemControlForegroundBaseMediumBrush");
            return label;
        }

        private static Run CreateBoundRun(string path)
        {
            var run = new Run();
            BindTo(run, Run.TextProperty, path);
            return run;
        }

        /// <summary>
        /// Paths resolve against this control's DataContext, so that context must expose a
        /// FamilyShareViewModel property. A null converter or format leaves the binding unchanged.
        /// </summary>
        private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path, IValueConverter converter = null, string stringFormat = null)
        {
            target.Bind(property, new Binding(path) { Converter = converter, StringFormat = stringFormat });
        }

        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            // Dynamic resources are looked up again when the theme or resource dictionaries
            // change, so colours follow a light/dark switch without the view being rebuilt.
            target.Bind(property, new DynamicResourceExtension(key));
        }
    }
}
