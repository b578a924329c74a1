/*
 * Builds the family-share page entirely in code and connects it to the `FamilyShareViewModel`
 * found on the `MainViewModel` DataContext. Almost every control gets its value through string
 * binding paths rooted at that DataContext, such as "FamilyShareViewModel.RefreshCommand". Row
 * templates bind relative to each item instead. When the DataContext changes, the view drops its
 * handlers from the old view model and subscribes to two events on the new one. Those events open
 * a management window and a shared-folder browser window. Double-tapping a grid row runs the
 * open-folder command, and failures are reported through the notification service instead of being
 * rethrown.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Threading;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.ViewModels;
using System;
using Avalonia;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using Talrovik.Converters;

namespace Talrovik.Views;

/// <summary>
/// FamilyShareView.xaml 的交互逻辑
/// </summary>
public partial class FamilyShareView : UserControl
{
    /// <summary>
    /// Remembers which `MainViewModel` currently has this view's handlers attached, so they can be
    /// removed from that same instance when the DataContext changes.
    /// </summary>
    private MainViewModel? _subscribedViewModel;

    public FamilyShareView()
    {
        // Builds the whole visual tree before the DataContext handler is hooked up, so every
        // binding already exists when a view model arrives.
        this.InitializeComponent();
        
        // 订阅数据绑定时的事件
        this.DataContextChanged += OnDataContextChanged;
    }
    
    /// <summary>
    /// Resubscribes to the view-model events on each DataContext change.
    /// </summary>
    private void OnDataContextChanged(object sender, EventArgs e)
    {
        // Detaching from the previous view model comes first. Without it, a replaced view model
        // would keep calling into this view, and setting the same one again would register
        // duplicate handlers that open two windows per request.
        if (_subscribedViewModel != null)
        {
            _subscribedViewModel.FamilyShareViewModel.ManagementWindowRequested -= OnManagementWindowRequested;
            _subscribedViewModel.FamilyShareViewModel.SharedFolderBrowserRequested -= OnSharedFolderBrowserRequested;
            _subscribedViewModel = null;
        }

        // A DataContext that is null or not a `MainViewModel` leaves the view with no
        // subscriptions at all.
        if (DataContext is MainViewModel mainViewModel)
        {
            // 订阅FamilyShareViewModel的事件
            mainViewModel.FamilyShareViewModel.ManagementWindowRequested += OnManagementWindowRequested;
            mainViewModel.FamilyShareViewModel.SharedFolderBrowserRequested += OnSharedFolderBrowserRequested;
            _subscribedViewModel = mainViewModel;
        }
    }
    
    /// <summary>
    /// Opens a new, non-modal management window for the requested share item each time the event
    /// fires, so repeated requests produce separate windows.
    /// </summary>
    private async void OnManagementWindowRequested(object? sender, Talrovik.Models.FamilyShareItem shareItem)
    {
        var managementWindow = new FamilyShareManagementWindow(shareItem);
        managementWindow.Show();
    }

    /// <summary>
    /// 处理打开共享文件夹浏览器请求
    /// </summary>
    private async void OnSharedFolderBrowserRequested(object? sender, (string folderUrl, string accessCode, string password, Models.FamilyShareType shareType) args)
    {
        // Resolves the required services from the application container and passes them, together
        // with the URL, access code, password and share type from the event tuple, into a new
        // browser view model.
        try
        {
            var appFamilyShareService = App.GetService<IFamilyShareService>();
            var appFileOpenService = App.GetService<IFileOpenService>();
            var appDialogService = App.GetService<IDialogService>();
            var appFileService = App.GetService<IFileService>();
            #pragma warning disable CS0618
            var viewModel = new Talrovik.ViewModels.SharedFolderBrowserViewModel(
                args.folderUrl!,
                args.accessCode!,
                args.password!,
                args.shareType,
                appFamilyShareService,
                appFileOpenService,
                appDialogService,
                appFileService,
                App.GetService<ITransferService>(),
                App.GetService<ISettingsService>()
            );
            #pragma warning restore CS0618

            // 创建并显示浏览器窗口
            var browserWindow = new SharedFolderBrowserWindow
            {
                DataContext = viewModel
            };
            
            // 初始化浏览器
            await viewModel.InitializeAsync();
            
            // 显示窗口
            browserWindow.Show();
        }
        catch (Exception ex)
        {
            // 通过通知服务反馈错误
            var notificationService = App.GetService<INotificationService>();
            // Any exception is caught here, including one thrown by `InitializeAsync`. In that
            // case the window is never shown, and the message is shown through the notification
            // service if one resolves.
            notificationService?.ShowError($"打开共享文件浏览器失败: {ex.Message}", 3);
        }
    }

    /// <summary>
    /// 查找父窗口实例
    /// </summary>
    private T? FindParent<T>(Control? control = null) where T : class
    {
        // The search starts at the given control, or at this view when none is passed, and begins
        // with that control's parent rather than the control itself.
        control = control ?? this;
        var parent = control.Parent;

        // Returns the nearest ancestor that is a `T`. It returns null if the parent chain ends
        // without a match.
        while (parent != null)
        {
            if (parent is T parentInstance)
            {
                return parentInstance;
            }
            // Moves up one level. A parent that is not a `Control` ends the walk, because the cast
            // then yields null.
            parent = (parent as Control)?.Parent;

            if (parent is null && (control.Parent is not null))
            {
                break;
            }
        }

        return null;
    }

    /// <summary>
    /// 处理共享项双击事件
    /// </summary>
    private async void OnShareItemDoubleClick(object? sender, TappedEventArgs e)
    {
        // Double-tap handler attached to the share `DataGrid`. It opens the tapped share through
        // the view model's async open-folder command.
        try
        {
            // Without a `MainViewModel` there is no command to run, so the tap is ignored.
            if (DataContext is not Talrovik.ViewModels.MainViewModel mainViewModel)
            {
                return;
            }

            // 获取DataGrid
            if (sender is DataGrid dataGrid && dataGrid.SelectedItem is Talrovik.Models.FamilyShareItem selectedItem)
            {
                // The grid's own `SelectedItem` is preferred. Errors from the command are reported
                // here so that a failed open does not escape the async void handler.
                try
                {
                    await mainViewModel.FamilyShareViewModel.OpenShareFolderCommand.ExecuteAsync(selectedItem);
                }
                catch (Exception ex)
                {
                    // 通过通知服务反馈错误
                    var notificationService = App.GetService<INotificationService>();
                    notificationService?.ShowError($"打开家庭文件夹失败: {ex.Message}", 3);
                }
                // Returning here keeps the fallback below from running the command a second time
                // for the same tap.
                return;
            }

            // 备用方案：直接从 ViewModel 的选中项获取
            var selectedShareItem = mainViewModel.FamilyShareViewModel.SelectedShareItem;
            // Fallback used when the sender is not a `DataGrid` or the grid has no
            // `FamilyShareItem` selected. It reads the selection the grid binds into the view
            // model, and does nothing when that selection is also null.
            if (selectedShareItem != null)
            {
                try
                {
                    await mainViewModel.FamilyShareViewModel.OpenShareFolderCommand.ExecuteAsync(selectedShareItem);
                }
                catch (Exception ex)
                {
                    // 通过通知服务反馈错误
                    var notificationService = App.GetService<INotificationService>();
                    notificationService?.ShowError($"打开家庭文件夹失败: {ex.Message}", 3);
                }
            }
        }
        catch (Exception ex)
        {
            var innerException = ex.InnerException?.Message;
            // 通过通知服务反馈错误
            var notificationService = App.GetService<INotificationService>();
            // The outer catch reports anything thrown outside the two inner blocks, using the same
            // message prefix.
            notificationService?.ShowError($"打开家庭文件夹失败: {ex.Message}", 3);
        }
    }

    /// <summary>
    /// Shared immutable brushes, created once and reused by the static side-panel and list-style
    /// builders.
    /// </summary>
    private static readonly IBrush TransparentBrush = new ImmutableSolidColorBrush(0x00FFFFFF);
    private static readonly IBrush OverlayBrush = new ImmutableSolidColorBrush(0xCC000000);

    /// <summary>
    /// The root grid has four rows: toolbar, filter bar, statistics bar and the star-sized content
    /// area. The three side panels are added last, so each overlay is drawn above everything added
    /// before it.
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
            new FuncDataTemplate<FamilyShareMember>((member, _) => BuildMemberItem())));
        root.Children.Add(CreateSidePanel(
            "邀请链接管理",
            "FamilyShareViewModel.ShowInvitePanel",
            "FamilyShareViewModel.CloseInvitePanelCommand",
            "创建邀请链接",
            "FamilyShareViewModel.CreateInviteCommand",
            "FamilyShareViewModel.Invites",
            new FuncDataTemplate<FamilyShareInvite>((invite, _) => BuildInviteCodeItem())));
        root.Children.Add(CreateSidePanel(
            "活动日志",
            "FamilyShareViewModel.ShowActivityPanel",
            "FamilyShareViewModel.CloseActivityPanelCommand",
            null,
            null,
            "FamilyShareViewModel.Activities",
            new FuncDataTemplate<FamilyShareActivity>((activity, _) => BuildShareItem())));

        Content = root;
    }

    /// <summary>
    /// Toolbar for row 0. Actions sit in the star column on the left, and paging controls sit in
    /// the auto-sized column on the right.
    /// </summary>
    private Control CreateToolbar()
    {
        var border = CreateBorder("SystemControlBackgroundChromeMediumLowBrush", new Thickness(0, 0, 0, 1), new Thickness(16, 12));
        Grid.SetRow(border, 0);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(actions, 0);
        actions.Children.Add(new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://Talrovik/Assets/Images/Storage/FamilyShareList.png"))),
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });

        var refreshButton = new Button { Content = "刷新", Padding = new Thickness(16, 8) };
        BindTo(refreshButton, Button.CommandProperty, "FamilyShareViewModel.RefreshCommand");
        actions.Children.Add(refreshButton);

        // Management button. Its command receives the currently selected share as its parameter.
        var manageButton = new Button { Content = "成员管理", Padding = new Thickness(16, 8) };
        BindTo(manageButton, Button.CommandProperty, "FamilyShareViewModel.OpenManagementWindowCommand");
        BindTo(manageButton, Button.CommandParameterProperty, "FamilyShareViewModel.SelectedShareItem");
        // The double negation turns the selected item into a boolean, so the button is enabled
        // only while a share is selected.
        BindTo(manageButton, InputElement.IsEnabledProperty, "!!FamilyShareViewModel.SelectedShareItem");
        actions.Children.Add(manageButton);
        grid.Children.Add(actions);

        // The paging strip is hidden while `TotalPages` is null.
        var paging = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        Grid.SetColumn(paging, 1);
        BindTo(paging, Visual.IsVisibleProperty, "FamilyShareViewModel.TotalPages", ObjectConverters.IsNotNull);

        var previousButton = new Button { Content = "◀", Padding = new Thickness(8, 2), FontSize = 10 };
        BindTo(previousButton, Button.CommandProperty, "FamilyShareViewModel.PreviousPageCommand");
        // Previous page is enabled whenever `CurrentPage` has a value, whatever that value is.
        BindTo(previousButton, InputElement.IsEnabledProperty, "FamilyShareViewModel.CurrentPage", ObjectConverters.IsNotNull);
        paging.Children.Add(previousButton);

        var currentPage = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        // The string format wraps the page number, so a `CurrentPage` of 3 displays as "第 3 页".
        BindTo(currentPage, TextBlock.TextProperty, "FamilyShareViewModel.CurrentPage", stringFormat: "第 {0} 页");
        paging.Children.Add(currentPage);

        paging.Children.Add(new TextBlock { Text = "/", VerticalAlignment = VerticalAlignment.Center, FontSize = 12 });

        var totalPages = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        BindTo(totalPages, TextBlock.TextProperty, "FamilyShareViewModel.TotalPages", stringFormat: "{0} 页");
        paging.Children.Add(totalPages);

        // Next page binds only its command, so any enabling comes from the command's own
        // can-execute state.
        var nextButton = new Button { Content = "▶", Padding = new Thickness(8, 2), FontSize = 10 };
        BindTo(nextButton, Button.CommandProperty, "FamilyShareViewModel.NextPageCommand");
        paging.Children.Add(nextButton);
        grid.Children.Add(paging);

        border.Child = grid;
        return border;
    }

    /// <summary>
    /// Filter bar for row 1 with three tab-like radio buttons.
    /// </summary>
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
    /// Each radio button reflects a boolean flag from the view model and runs the matching filter
    /// command when clicked.
    /// </summary>
    private static RadioButton CreateFilterButton(string text, string checkedPath, string commandPath)
    {
        // All three buttons share the group "ShareFilter", so checking one unchecks the others.
        var radioButton = new RadioButton { Content = text, GroupName = "ShareFilter" };
        BindTo(radioButton, ToggleButton.IsCheckedProperty, checkedPath);
        BindTo(radioButton, Button.CommandProperty, commandPath);
        return radioButton;
    }

    /// <summary>
    /// Statistics bar for row 2, split into five equal columns.
    /// </summary>
    private Control CreateStatisticsBar()
    {
        var border = CreateBorder("SystemControlBackgroundAltHighBrush", new Thickness(0, 0, 0, 1), new Thickness(16, 12));
        Grid.SetRow(border, 2);
        // The bar is hidden while `Statistics` is null, so every nested `Statistics.*` path is
        // only on screen once that object exists.
        BindTo(border, Visual.IsVisibleProperty, "!!FamilyShareViewModel.Statistics");

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*") };

        // Space usage is shown as preformatted text. The other four columns compose a count and a
        // unit through `CreateCountStatistic`.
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

    /// <summary>
    /// Creates a column cell with its caption label already added. Callers append the value block
    /// after it.
    /// </summary>
    private static StackPanel CreateStatisticPanel(int column, string label)
    {
        var panel = new StackPanel { Spacing = 4 };
        Grid.SetColumn(panel, column);
        panel.Children.Add(CreateLabel(label));
        return panel;
    }

    /// <summary>
    /// Composes the value from three inlines: the bound count, a space run and the unit run. A
    /// `MemberCount` of 4 with unit " 人" therefore reads "4", then a space, then " 人".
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

    /// <summary>
    /// Content area for row 3. The share list fills the star column and the detail panel takes a
    /// fixed 280-pixel column.
    /// </summary>
    private Control CreateContentArea()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,280") };
        Grid.SetRow(grid, 3);

        // The grid, empty message, loading indicator and count footer all sit in the same cell.
        // Their visibility bindings decide which ones appear together.
        var listArea = new Grid();
        Grid.SetColumn(listArea, 0);
        listArea.Children.Add(CreateShareGrid());

        var emptyPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 16
        };
        // The empty panel is hidden while loading. The text inside it is what actually depends on
        // the item count.
        BindTo(emptyPanel, Visual.IsVisibleProperty, "!FamilyShareViewModel.IsLoading");
        var emptyText = new TextBlock { Text = "暂无共享", FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center };
        BindResource(emptyText, TextBlock.ForegroundProperty, "SystemControlForegroundBaseMediumBrush");
        // Negating the count shows "暂无共享" only when `ShareItems.Count` converts to false, that is
        // when the count is 0.
        BindTo(emptyText, Visual.IsVisibleProperty, "!FamilyShareViewModel.ShareItems.Count");
        emptyPanel.Children.Add(emptyText);
        listArea.Children.Add(emptyPanel);

        var loadingPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 16
        };
        // The loading panel uses the opposite condition to the grid and the empty panel, so a load
        // replaces the list with the indeterminate progress bar.
        BindTo(loadingPanel, Visual.IsVisibleProperty, "FamilyShareViewModel.IsLoading");
        loadingPanel.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 200, Height = 4 });
        var loadingText = new TextBlock { Text = "加载中...", FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center };
        BindResource(loadingText, TextBlock.ForegroundProperty, "SystemControlForegroundBaseMediumBrush");
        loadingPanel.Children.Add(loadingText);
        listArea.Children.Add(loadingPanel);

        // Footer aligned to the bottom of the list cell.
        var countBorder = CreateBorder("SystemControlBackgroundChromeMediumLowBrush", new Thickness(0, 1, 0, 0), new Thickness(16, 8));
        countBorder.VerticalAlignment = VerticalAlignment.Bottom;
        countBorder.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The footer is hidden when `TotalCount` is null or 0.
        BindTo(countBorder, Visual.IsVisibleProperty, "!!FamilyShareViewModel.TotalCount");
        var countText = new TextBlock { FontSize = 12 };
        BindResource(countText, TextBlock.ForegroundProperty, "SystemControlForegroundBaseMediumBrush");
        // The footer text is built from fixed runs, spacing runs and a bound `TotalCount` run,
        // giving "共", the count, then "个共享".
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
    /// Read-only, single-selection grid of share items, with sorting disabled.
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
        // Rows come from `ShareItems`. The grid and the view model share one selection through
        // `SelectedShareItem`, which the toolbar, context menu and double-tap fallback all read.
        BindTo(dataGrid, DataGrid.ItemsSourceProperty, "FamilyShareViewModel.ShareItems");
        BindTo(dataGrid, DataGrid.SelectedItemProperty, "FamilyShareViewModel.SelectedShareItem");
        BindTo(dataGrid, Visual.IsVisibleProperty, "!FamilyShareViewModel.IsLoading");
        // Double-tap is the only event wired in code. Everything else on the grid is handled
        // through bindings and commands.
        dataGrid.DoubleTapped += OnShareItemDoubleClick;

        // The file-name column uses a template that combines the icon and the name. The remaining
        // columns are plain text bound to properties of each row item.
        dataGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "文件名",
            Width = new DataGridLength(2, DataGridLengthUnitType.Star),
            MinWidth = 200,
            CellTemplate = new FuncDataTemplate<FamilyShareItem>((item, _) => BuildFileItem())
        });
        dataGrid.Columns.Add(CreateTextColumn("创建者", "ShareUserName", 120, 100));
        dataGrid.Columns.Add(CreateTextColumn("文件数", "FileCountText", 100));
        dataGrid.Columns.Add(CreateTextColumn("大小", "FormattedSize", 120));
        dataGrid.Columns.Add(CreateTextColumn("加入时间", "FormattedJoinTime", 180));

        // Every context-menu entry except refresh receives the selected share as its command
        // parameter.
        var contextMenu = new ContextMenu();
        contextMenu.Items.Add(CreateMenuItem("打开", "FamilyShareViewModel.OpenShareFolderCommand", true));
        contextMenu.Items.Add(CreateMenuItem("成员管理", "FamilyShareViewModel.OpenManagementWindowCommand", true));
        contextMenu.Items.Add(CreateMenuItem("复制到我的文件", "FamilyShareViewModel.CopyToMyFilesCommand", true));
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(CreateMenuItem("取消共享", "FamilyShareViewModel.CancelShareCommand", true));
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(CreateMenuItem("刷新", "FamilyShareViewModel.RefreshCommand", false));
        dataGrid.ContextMenu = contextMenu;

        return dataGrid;
    }

    /// <summary>
    /// Creates a fixed-width text column whose binding path is resolved against each row's item.
    /// `minWidth` defaults to 0 when not given.
    /// </summary>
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
    /// Binds a menu item's command. When `passSelectedItem` is true, it also passes the view
    /// model's selected share as the parameter.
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

    /// <summary>
    /// Detail panel in the right column of the content area. It is visible only while
    /// `ShareInfoDetail` is non-null.
    /// </summary>
    private Control CreateDetailPanel()
    {
        var border = CreateBorder("SystemControlBackgroundAltHighBrush", new Thickness(1, 0, 0, 0), new Thickness(16));
        Grid.SetColumn(border, 1);
        BindTo(border, Visual.IsVisibleProperty, "!!FamilyShareViewModel.ShareInfoDetail");

        var panel = new StackPanel { Spacing = 16 };
        panel.Children.Add(new TextBlock { Text = "共享详情", FontSize = 16, FontWeight = FontWeight.SemiBold });

        var fileName = new TextBlock { FontSize = 14, FontWeight = FontWeight.Medium, TextWrapping = TextWrapping.Wrap };
        BindTo(fileName, TextBlock.TextProperty, "FamilyShareViewModel.ShareInfoDetail.FileName");
        panel.Children.Add(CreateDetailField("共享名称", fileName));

        // Identifiers are shown in the Consolas font so long IDs are easier to read, and they wrap
        // within the narrow column.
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
        // The bar's maximum is 100, so `UsagePercentage` is read on a 0–100 scale. A value of 42
        // fills 42% of the bar.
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

        // The scroll viewer lets the field list scroll when it is taller than the available
        // height.
        border.Child = new ScrollViewer { Content = panel };
        return border;
    }

    /// <summary>
    /// Stacks a caption label above an already-bound value control.
    /// </summary>
    private static Control CreateDetailField(string label, Control value)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(CreateLabel(label));
        panel.Children.Add(value);
        return panel;
    }

    /// <summary>
    /// Builds a right-docked side panel inside a full-page overlay. Its visibility, close command,
    /// optional action button and list source all come from the given binding paths.
    /// </summary>
    private static Control CreateSidePanel(string title, string visiblePath, string closeCommandPath, string actionText, string actionCommandPath, string itemsPath, IDataTemplate itemTemplate)
    {
        // The overlay spans all four root rows, so while it is visible it covers the toolbar,
        // filters, statistics and content together.
        var overlay = new Border { Background = OverlayBrush };
        Grid.SetRow(overlay, 0);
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

        // With an action button the list sits in row 2 of three rows. Without one, which is the
        // activity-log case where `actionText` is null, the list sits in row 1 of two.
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
        // The close button is only bound to a command, so closing depends on that command clearing
        // the panel's visibility flag.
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

        // `actionCommandPath` is used only when `actionText` is non-null.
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
        // Uses the row count to put the list in the last row: 3 rows give row 2, and 2 rows give
        // row 1.
        Grid.SetRow(listBox, grid.RowDefinitions.Count - 1);
        BindTo(listBox, ItemsControl.ItemsSourceProperty, itemsPath);
        // The item template's own border then provides the only visual separation between rows.
        ApplyTransparentItemStyles(listBox);
        grid.Children.Add(listBox);

        panel.Child = grid;
        overlay.Child = panel;
        return overlay;
    }

    /// <summary>
    /// Removes list-item padding and background and keeps the content presenter transparent in the
    /// selected and pointer-over states, so selecting or hovering never tints a row.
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
        // The selector reaches the `ContentPresenter` inside the item template. That presenter is
        // the element painted in these states, so setting the item's own background alone would
        // not stop the highlight.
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
    /// Every border built here uses the same border brush. Only the background resource key and the
    /// thicknesses vary.
    /// </summary>
    private static Border CreateBorder(string backgroundKey, Thickness borderThickness, Thickness padding)
    {
        var border = new Border { BorderThickness = borderThickness, Padding = padding };
        // Dynamic resource bindings re-resolve the brush if the resource changes, for example on a
        // theme switch.
        BindResource(border, Border.BackgroundProperty, backgroundKey);
        BindResource(border, Border.BorderBrushProperty, "SystemControlForegroundBaseLowBrush");
        return border;
    }

    /// <summary>
    /// Caption text in the medium foreground brush, used above statistics and detail values.
    /// </summary>
    private static TextBlock CreateLabel(string text)
    {
        var label = new TextBlock { Text = text, FontSize = 12 };
        BindResource(label, TextBlock.ForegroundProperty, "SystemControlForegroundBaseMediumBrush");
        return label;
    }

    /// <summary>
    /// Creates a run whose text is bound, so a value can sit among fixed inlines in one text block.
    /// </summary>
    private static Run CreateBoundRun(string path)
    {
        var run = new Run();
        BindTo(run, Run.TextProperty, path);
        return run;
    }

    /// <summary>
    /// Binds against the target's DataContext. A null converter or format means the value is passed
    /// through unchanged.
    /// </summary>
    private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path, IValueConverter converter = null, string stringFormat = null)
    {
        target.Bind(property, new Binding(path) { Converter = converter, StringFormat = stringFormat });
    }

    /// <summary>
    /// Attaches a resource by key that the target resolves from its own position in the tree.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        target.Bind(property, new DynamicResourceExtension(key));
    }

    /// <summary>
    /// Row template for the member list. It binds to the member item's properties for display and
    /// reaches back to the view model for commands.
    /// </summary>
    private Control BuildMemberItem()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 16, 16, 16)
        };
        border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("SystemControlForegroundBaseLowBrush"));

        // Four columns: an empty leading column, member info, the permission button and the remove
        // button.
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
        // `IsOnline` drives the colour through the "BoolToColorConverter" resource, looked up from
        // this view when the row is built. If the lookup yields no `IValueConverter`, the binding
        // has no converter.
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
        // The row's DataContext is the member itself, so the command has to be found on the
        // enclosing `ListBox`, whose DataContext is the page's `MainViewModel`.
        switchPermissionButton.Bind(Button.CommandProperty, CreateListBoxCommandBinding("UpdateMemberPermissionCommand"));
        // An empty binding passes the row's own member object as the command parameter.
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
    /// Produces a block reading the label, a space run, then the bound value, all in the medium
    /// foreground brush.
    /// </summary>
    private static TextBlock CreateLabeledValue(string label, string valuePath)
    {
        var textBlock = new TextBlock { FontSize = 12 };
        textBlock.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"));

        textBlock.Inlines!.Add(new Run(label));
        textBlock.Inlines.Add(" ");

        var valueRun = new Run();
        valueRun.Bind(Run.TextProperty, new Binding(valuePath));
        textBlock.Inlines.Add(valueRun);

        return textBlock;
    }

    /// <summary>
    /// Creates a binding that walks up to the nearest `ListBox` and reads the named command from
    /// `DataContext.FamilyShareViewModel`. All three list templates use it for their row buttons.
    /// </summary>
    private static Binding CreateListBoxCommandBinding(string commandName) =>
        new Binding("DataContext.FamilyShareViewModel." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ListBox)
            }
        };

    // 邀请码列表项
    private Control BuildInviteCodeItem()
    {
        // Row template for the invite list. Its header shows the code, status and revoke button,
        // followed by the invite URL and a details line.
        var border = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 16, 16, 16)
        };
        border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("SystemControlForegroundBaseLowBrush"));

        var panel = new StackPanel { Spacing = 8 };
        border.Child = panel;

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
        // The status colour comes from the same converter resource as the member online status,
        // driven by `IsValid`.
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
        revokeButton.Bind(Button.CommandParameterProperty, new Binding());
        // Revoke is enabled only while the invite's `IsValid` is true.
        revokeButton.Bind(IsEnabledProperty, new Binding("IsValid"));
        headerGrid.Children.Add(revokeButton);

        // The URL wraps because it can be longer than the 500-pixel panel.
        var urlText = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        urlText.Bind(TextBlock.TextProperty, new Binding("InviteUrl"));
        urlText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"));
        panel.Children.Add(urlText);

        // The details line has three equal columns: expiry, use count and a right-aligned copy
        // button.
        var detailGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*") };
        panel.Children.Add(detailGrid);

        var expireText = new TextBlock { FontSize = 12 };
        Grid.SetColumn(expireText, 0);
        expireText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"));
        expireText.Inlines!.Add(new Run("过期时间: "));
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

    /// <summary>
    /// Row template used for the activity log. It stacks the description, an optional file name and
    /// a relative time in three auto-sized rows.
    /// </summary>
    private static Control BuildShareItem()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 12, 16, 12)
        };
        border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("SystemControlForegroundBaseLowBrush"));

        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
        };
        border.Child = grid;

        var descriptionText = new TextBlock
        {
            FontSize = 14
        };
        Grid.SetRow(descriptionText, 0);
        descriptionText.Bind(TextBlock.TextProperty, new Binding("FullDescription"));
        grid.Children.Add(descriptionText);

        var fileNameText = new TextBlock
        {
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0)
        };
        Grid.SetRow(fileNameText, 1);
        fileNameText.Bind(TextBlock.TextProperty, new Binding("FileName"));
        fileNameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"));
        // The double negation shows the file-name line only when `FileName` converts to true, so
        // an entry with a null file name collapses to two lines.
        fileNameText.Bind(Visual.IsVisibleProperty, new Binding("!!FileName"));
        grid.Children.Add(fileNameText);

        var timeText = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(0, 4, 0, 0)
        };
        Grid.SetRow(timeText, 2);
        timeText.Bind(TextBlock.TextProperty, new Binding("RelativeTimeText"));
        timeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"));
        grid.Children.Add(timeText);

        return border;
    }

    /// <summary>
    /// Cell template for the file-name column: an icon followed by the name.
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
        // The "." path gives the converter the whole row item rather than a single property, so it
        // can pick the icon from any of the item's data.
        icon.Bind(Image.SourceProperty, new Binding(".") { Converter = FileTypeIconConverter.Instance });
        icon.Width = 20d;
        icon.Height = 20d;
        icon.VerticalAlignment = VerticalAlignment.Center;

        var name = new TextBlock();
        panel.Children.Add(name);
        name.Bind(TextBlock.TextProperty, new Binding("FileName"));
        name.VerticalAlignment = VerticalAlignment.Center;
        // Long names are trimmed with an ellipsis to fit the column, and the tooltip shows the
        // full name.
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.Bind(ToolTip.TipProperty, new Binding("FileName"));

        return panel;
    }
}
