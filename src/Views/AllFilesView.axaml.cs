/*
 * Code-behind for a file list view that loads its XAML, builds the name column's cells in code,
 * and handles drag, drop and taps. On a left press over a row, the tunnelling pointer handlers
 * remember that row's FileNode. Once the pointer moves more than 10 units, they start a Move drag
 * that carries the node under a private format. The drag handlers accept either that format (only
 * over a folder row) or external files. OnDrop then passes the result to
 * MainViewModel.MoveFilesToFolderAsync or HandleFileDropAsync. Tap handlers find the row's
 * FileNode by walking up the control tree and run OpenFileCommand.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using System.Collections.Generic;
using System.Linq;
using Talrovik.Models;
using Talrovik.ViewModels;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Talrovik.Converters;

namespace Talrovik.Views;

public partial class AllFilesView : UserControl
{
    /// <summary>
    /// Overlay named "DragOverlay", shown while external files are dragged over the view and hidden
    /// on leave or drop.
    /// </summary>
    private Border? _dragOverlay;
    /// <summary>
    /// Net count of DragEnter minus DragLeave. With Bubble routing, enter and leave events raised
    /// on nested controls also arrive here, so the overlay hides only when the count returns to
    /// zero.
    /// </summary>
    private int _dragEnterCount = 0;
    private Avalonia.Controls.DataGrid? _fileDataGrid;

    public AllFilesView()
    {
        InitializeComponent();
        SetupDragDrop();
        SetupInternalDrag();
    }

    /// <summary>
    /// Loads the XAML, then sets the overlay to black at alpha 128 of 255 (about half transparent).
    /// It registers the converters before replacing the cell template of the first column, and only
    /// when that column is a DataGridTemplateColumn.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);

        // 初始化拖拽覆盖层背景
        _dragOverlay = this.FindControl<Border>("DragOverlay");
        if (_dragOverlay != null)
        {
            _dragOverlay.Background = new Avalonia.Media.SolidColorBrush(
                Avalonia.Media.Color.FromArgb(128, 0, 0, 0));
        }

        _fileDataGrid = this.FindControl<Avalonia.Controls.DataGrid>("FileDataGrid");
        AddConverterResources();
        if (_fileDataGrid?.Columns[0] is DataGridTemplateColumn nameColumn)
        {
            nameColumn.CellTemplate = CreateFileEntryTemplate();
        }
    }

    private void SetupDragDrop()
    {
        // 使用 AddHandler 以嵌套方式接收子控件的拖放事件冒泡
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragEnterEvent, OnDragEnter, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragLeaveEvent, OnDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    // 内部拖拽相关字段
    private Avalonia.Point _dragStartPoint;
    /// <summary>
    /// True while DoDragDrop is running, so OnPointerMoved does not start a second drag.
    /// </summary>
    private bool _isDragging;
    /// <summary>
    /// Row node captured on press; non-null marks a drag candidate, and release, drag end or an
    /// exception clears it.
    /// </summary>
    private Talrovik.Models.FileNode? _draggedFile;

    // 内部拖拽格式
    private const string InternalDragFormat = "115Life.FileNode";

    /// <summary>
    /// 设置内部拖拽
    /// </summary>
    private void SetupInternalDrag()
    {
        // 添加指针事件处理
        AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel);
        // Tunnel routing lets this view see pointer events before child controls such as the
        // DataGrid can handle them.
        AddHandler(InputElement.PointerMovedEvent, OnPointerMoved, RoutingStrategies.Tunnel);
        AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// 鼠标按下 - 准备拖拽
    /// </summary>
    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            // 只处理左键
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;

            // 获取点击的控件
            var control = e.Source as Control;
            if (control == null) return;

            // 查找被点击的文件节点
            var fileNode = FindFileNodeFromControl(control);
            // A press outside any row leaves the fields as they were; OnPointerReleased clears
            // them after every press.
            if (fileNode != null)
            {
                _dragStartPoint = e.GetPosition(this);
                _draggedFile = fileNode;
                _isDragging = false;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 鼠标移动 - 检测拖拽
    /// </summary>
    private async void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        try
        {
            if (_draggedFile == null || _isDragging)
                return;

            var currentPosition = e.GetPosition(this);
            // Both points are relative to this view, so diff is the movement since the press. For
            // example, a press at (100,50) and a move to (108,61) gives (8,11), and Y exceeds 10
            // so the drag starts; (5,5) would not.
            var diff = currentPosition - _dragStartPoint;

            // 检查是否移动足够距离开始拖拽
            if (Math.Abs(diff.X) > 10 || Math.Abs(diff.Y) > 10)
            {
                // Set before the await so PointerMoved events during the drag return early.
                _isDragging = true;

                // 创建拖拽数据
                var dataObject = new DataObject();
                // The FileNode object itself travels under the private format, and OnDrop reads it
                // back with Get.
                dataObject.Set(InternalDragFormat, _draggedFile);

                // 执行拖拽
                await DragDrop.DoDragDrop(e, dataObject, DragDropEffects.Move);

                // DoDragDrop has finished, whether by drop or cancel, so the next press starts
                // fresh.
                _draggedFile = null;
                _isDragging = false;
            }
        }
        catch (Exception)
        {
            _draggedFile = null;
            _isDragging = false;
        }
    }

    /// <summary>
    /// 鼠标释放
    /// </summary>
    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _draggedFile = null;
        _isDragging = false;
    }

    /// <summary>
    /// 从控件查找文件节点
    /// </summary>
    private Talrovik.Models.FileNode? FindFileNodeFromControl(Control? control)
    {
        // Climbs the Parent chain and returns the first DataContext that is a FileNode. It stops
        // with null at a DataGrid, so the grid and its ancestors are never used, or at the root
        // when nothing matches.
        while (control != null)
        {
            if (control is DataGrid)
                break;
            
            if (control.DataContext is Talrovik.Models.FileNode fileNode)
            {
                return fileNode;
            }
            control = control.Parent as Control;
        }
        return null;
    }

    /// <summary>
    /// 根据拖放位置查找目标文件夹
    /// </summary>
    private Talrovik.Models.FileNode? FindTargetFolderAtPosition(DragEventArgs e)
    {
        // Hit-tests the drag point in view coordinates and resolves the row under it. Only a
        // directory node is returned; files, empty space and exceptions give null.
        try
        {
            // 获取放置位置
            var dropPoint = e.GetPosition(this);
            
            // 使用命中测试找到该位置下的控件
            var hitControl = this.InputHitTest(dropPoint) as Control;
            
            if (hitControl != null)
            {
                var fileNode = FindFileNodeFromControl(hitControl);
                if (fileNode != null && fileNode.IsDirectory)
                {
                    return fileNode;
                }
            }
        }
        catch (Exception)
        {
            
        }
        return null;
    }

    // ========== 拖拽外部文件支持 ==========

    private void OnDragEnter(object? sender, DragEventArgs e)
    {
        try
        {
            // Counted for every kind of data so that OnDragLeave stays balanced.
            _dragEnterCount++;

            // Files take precedence when the data carries both formats; only external files show
            // the overlay.
            if (e.Data.Contains(DataFormats.Files))
            {
                if (_dragOverlay != null)
                    _dragOverlay.IsVisible = true;

                e.DragEffects = DragDropEffects.Copy;
            }
            // 支持内部拖拽格式
            else if (e.Data.Contains(InternalDragFormat))
            {
                e.DragEffects = DragDropEffects.Move;
            }
            else
            {
                e.DragEffects = DragDropEffects.None;
            }
        }
        catch (Exception)
        {
        }
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        try
        {
            // 检查是否是内部拖拽（文件或文件夹）
            if (e.Data.Contains(InternalDragFormat))
            {
                // 查找放置位置下是否有文件夹
                var targetFolder = FindTargetFolderAtPosition(e);
                // Move is offered only over a folder row; elsewhere None shows that a drop is not
                // allowed there.
                if (targetFolder != null)
                {
                    e.DragEffects = DragDropEffects.Move;
                }
                else
                {
                    e.DragEffects = DragDropEffects.None;
                }
                e.Handled = true;
            }
            else if (e.Data.Contains(DataFormats.Files))
            {
                e.DragEffects = DragDropEffects.Copy;
                e.Handled = true;
            }
            else
            {
                // Unknown data is left unhandled so other handlers may still see it.
                e.DragEffects = DragDropEffects.None;
            }
        }
        catch (Exception)
        {
        }
    }

    private void OnDragLeave(object? sender, DragEventArgs e)
    {
        try
        {
            _dragEnterCount--;

            // Clamps at zero so an unmatched leave cannot drive the count negative.
            if (_dragEnterCount <= 0)
            {
                _dragEnterCount = 0;

                if (_dragOverlay != null)
                    _dragOverlay.IsVisible = false;
            }
        }
        catch (Exception)
        {
        }
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        try
        {
            // A drop ends the drag without a matching DragLeave, so the counter and overlay are
            // reset here.
            _dragEnterCount = 0;

            if (_dragOverlay != null)
                _dragOverlay.IsVisible = false;

            // Without a MainViewModel context the drop is ignored, though the overlay is already
            // hidden.
            var mainVm = this.DataContext as MainViewModel;
            if (mainVm == null)
                return;

            // 检查是否是内部拖拽（移动文件或文件夹）
            if (e.Data.Contains(InternalDragFormat))
            {
                // An internal drop moves a single node into the folder under the pointer,
                // identified by its FileId. A drop that is not over a folder does nothing but is
                // still marked handled, and the return skips the external-file path.
                var fileNode = e.Data.Get(InternalDragFormat) as Talrovik.Models.FileNode;
                if (fileNode != null)
                {
                    // 使用统一的拖放位置检测方法
                    var targetFolder = FindTargetFolderAtPosition(e);
                    
                    if (targetFolder != null)
                    {
                        await mainVm.MoveFilesToFolderAsync(new List<Talrovik.Models.FileNode> { fileNode }, targetFolder.FileId);
                    }
                }
                e.Handled = true;
                return;
            }

            // 外部文件拖拽
            if (e.Data.Contains(DataFormats.Files))
            {
                var files = e.Data.GetFiles();

                if (files != null && files.Any())
                {
                    // Converts each dropped storage item to a local file-system path through
                    // Uri.LocalPath.
                    var paths = files.Select(f => f.Path.LocalPath).ToList();
                    await mainVm.HandleFileDropAsync(paths);
                }
            }

            e.Handled = true;
        }
        catch (Exception)
        {
            // Any failure still clears the counter and overlay so the view is not left covered.
            _dragEnterCount = 0;
            if (_dragOverlay != null)
                _dragOverlay.IsVisible = false;
        }
    }

    // ========== 双击事件处理 ==========

    private void OnDataGridTapped(object? sender, TappedEventArgs e)
    {
        var mainVm = this.DataContext as MainViewModel;
        var dataGrid = sender as DataGrid;
        
        if (dataGrid == null)
            return;

        // 如果点击的是复选框，则不打开文件
        var sourceControl = e.Source;
        // A tap on a checkbox only toggles selection, so it is marked handled and opens nothing.
        if (sourceControl is CheckBox)
        {
            e.Handled = true;
            return;
        }
        var sourceCtrl = sourceControl as Control;
        // Also catches taps that land on a part inside a CheckBox.
        if (sourceCtrl != null && FindParent<CheckBox>(sourceCtrl) != null)
        {
            e.Handled = true;
            return;
        }

        var selectedFile = dataGrid.SelectedItem as Talrovik.Models.FileNode;

        // 如果 SelectedItem 为 null，尝试从 e.Source 获取
        Talrovik.Models.FileNode? targetFile = null;

        // SelectedItem may still point at an earlier row when the tap lands elsewhere, so it is
        // used only when it is the tapped row.
        if (selectedFile != null && ReferenceEquals(FindFileNodeFromControl(e.Source as Control), selectedFile))
        {
            targetFile = selectedFile;
        }
        else
        {
            // 点击空白处，尝试从 DataGrid 的子元素查找
            var source = e.Source as Control;
            if (source != null)
            {
                var current = source;
                // Same upward walk as FindFileNodeFromControl; a tap on empty space finds no node
                // and opens nothing.
                while (current != null && current is not DataGrid)
                {
                    if (current.DataContext is Talrovik.Models.FileNode file)
                    {
                        targetFile = file;
                        break;
                    }
                    current = current.Parent as Control;
                }
            }
        }

        // A single tap on a row opens it through the view model's command.
        if (targetFile != null && mainVm != null)
        {
            mainVm.OpenFileCommand.Execute(targetFile);
            e.Handled = true;
        }
    }

    /// <summary>
    /// 网格视图中双击打开文件（点复选框只切换选择）
    /// </summary>
    private void OnGridTapped(object? sender, TappedEventArgs e)
    {
        var source = e.Source as Control;
        // DataContext flows down from the item, so the tapped element's own DataContext is the
        // node; taps inside a checkbox are excluded.
        if (FindParent<CheckBox>(source) == null && source?.DataContext is Talrovik.Models.FileNode file
            && DataContext is MainViewModel mainVm)
        {
            mainVm.OpenFileCommand.Execute(file);
            e.Handled = true;
        }
    }

    /// <summary>
    /// 查找父控件
    /// </summary>
    private static T? FindParent<T>(Control? control) where T : Control
    {
        // Recursive search that includes the control itself and returns null once the Parent chain
        // ends.
        if (control == null)
            return null;
        
        if (control is T typed)
            return typed;
        
        return FindParent<T>(control.Parent as Control);
    }

    /// <summary>
    /// The tapped row only decides whether anything opens. The file opened is the view model's
    /// SelectedFile, or otherwise the grid's SelectedItem.
    /// </summary>
    private void OnDataGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        var mainVm = this.DataContext as MainViewModel;
        var dataGrid = sender as DataGrid;

        // A double tap on empty grid space opens nothing, even with a row selected.
        if (FindFileNodeFromControl(e.Source as Control) == null)
            return;

        // 优先使用 SelectedFile
        if (mainVm?.SelectedFile != null)
        {
            mainVm.OpenFileCommand.Execute(mainVm.SelectedFile);
            e.Handled = true;
            return;
        }

        // 如果 SelectedFile 为 null，尝试从 SelectedItem 获取
        var selectedFile = dataGrid?.SelectedItem as Talrovik.Models.FileNode;
        if (selectedFile != null)
        {
            mainVm?.OpenFileCommand.Execute(selectedFile);
            e.Handled = true;
        }
    }

    private const string StarImageUri = "avares://Talrovik/Assets/Images/Storage/Star.png";

    private void AddConverterResources()
    {
        // Registered under the keys that CreateFileEntry later finds with FindResource.
        Resources["FileTypeIconConverter"] = new FileTypeIconConverter();
        Resources["StarRatingConverter"] = new StarRatingConverter();
    }

    private IDataTemplate CreateFileEntryTemplate()
    {
        // Ignores its arguments and builds a fresh control for each cell; the bindings resolve
        // against that cell's DataContext.
        return new FuncDataTemplate<object>((_, _) => CreateFileEntry());
    }

    private Control CreateFileEntry()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8d
        };

        var checkBox = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0d, 0d, 4d, 0d)
        };
        // A two-way binding writes checkbox changes back to the row's IsSelected.
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        panel.Children.Add(checkBox);

        var icon = new Image
        {
            Width = 20d,
            Height = 20d,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Binds the whole item ("."), not one property, so the converter can pick an icon from the
        // node.
        icon.Bind(Image.SourceProperty, new Binding(".")
        {
            Converter = this.FindResource("FileTypeIconConverter") as IValueConverter
        });
        panel.Children.Add(icon);

        var name = new TextBlock
        {
            FontSize = 14d,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Long names are cut with an ellipsis instead of widening the column.
        name.Bind(TextBlock.TextProperty, new Binding("FileName"));
        panel.Children.Add(name);

        // Each cell loads its own Bitmap from the asset; the star is visible only when IsStarred
        // is true.
        var star = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri(StarImageUri))),
            Width = 16d,
            Height = 16d,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4d, 0d, 0d, 0d)
        };
        star.Bind(Visual.IsVisibleProperty, new Binding("IsStarred"));
        panel.Children.Add(star);

        return panel;
    }
}
