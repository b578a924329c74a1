/*
 * A settings window offers sort, file-filter and view-mode buttons, and it marks the button that
 * matches the view model's current choice with the "selected" style class. The constructor that
 * takes a view model makes it the DataContext, subscribes to its property changes and applies the
 * first highlight pass. After that, any change to the three tracked properties re-runs the pass.
 * The close, confirm and cancel handlers set IsConfirmed before they close the window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.ComponentModel;
using Talrovik.ViewModels;

namespace Talrovik.Views;

public partial class FilterPanelDialog : Window
{
    /// <summary>
    /// With no DataContext the cast yields null, and any member access through it throws.
    /// </summary>
    public FilterPanelDialogViewModel ViewModel => (FilterPanelDialogViewModel)DataContext!;
    
    public FilterPanelDialog()
    {
        InitializeComponent();
    }
    
    public FilterPanelDialog(FilterPanelDialogViewModel viewModel) : this()
    {
        // This must come before UpdateSelectionStates, which reads every value through ViewModel.
        DataContext = viewModel;
        
        // 监听ViewModel的属性变化，实时更新选中状态
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        
        // 初始化按钮选中状态
        UpdateSelectionStates();
    }
    
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes to any other property leave the button styles untouched.
        if (e.PropertyName == nameof(FilterPanelDialogViewModel.SelectedSortOption) ||
            e.PropertyName == nameof(FilterPanelDialogViewModel.SelectedFileFilter) ||
            e.PropertyName == nameof(FilterPanelDialogViewModel.CurrentViewMode))
        {
            UpdateSelectionStates();
        }
    }
    
    /// <summary>
    /// 更新选项按钮的选中状态样式
    /// </summary>
    private void UpdateSelectionStates()
    {
        // 更新排序选项按钮状态
        for (int i = 0; i <= 5; i++)
        {
            // Button i is highlighted when the option's integer value equals i, so a value of 2
            // styles SortBtn2 and clears the others; a missing name is skipped.
            var sortBtn = this.FindControl<Button>($"SortBtn{i}");
            if (sortBtn != null)
            {
                if ((int)ViewModel.SelectedSortOption == i)
                {
                    sortBtn.Classes.Add("selected");
                }
                else
                {
                    sortBtn.Classes.Remove("selected");
                }
            }
        }
        
        // 更新文件筛选按钮状态
        for (int i = 0; i <= 8; i++)
        {
            // This follows the same index-to-value rule as the sort buttons, over FilterBtn0 to
            // FilterBtn8.
            var filterBtn = this.FindControl<Button>($"FilterBtn{i}");
            if (filterBtn != null)
            {
                if ((int)ViewModel.SelectedFileFilter == i)
                {
                    filterBtn.Classes.Add("selected");
                }
                else
                {
                    filterBtn.Classes.Remove("selected");
                }
            }
        }
        
        // 更新视图模式按钮状态
        var listBtn = this.FindControl<Button>("ViewModeList");
        var gridBtn = this.FindControl<Button>("ViewModeGrid");
        
        if (listBtn != null)
        {
            // The list button is selected when the mode's integer value is 0.
            if ((int)ViewModel.CurrentViewMode == 0)
            {
                listBtn.Classes.Add("selected");
            }
            else
            {
                listBtn.Classes.Remove("selected");
            }
        }
        
        if (gridBtn != null)
        {
            if (ViewModel.CurrentViewMode == ViewMode.Grid)
            {
                gridBtn.Classes.Add("selected");
            }
            else
            {
                gridBtn.Classes.Remove("selected");
            }
        }
    }
    
    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        // IsConfirmed is set before Close, so it is final when the window closes.
        ViewModel.IsConfirmed = false;
        Close();
    }
    
    private void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        // 点击"确定"时：确认设置
        ViewModel.IsConfirmed = true;
        Close();
    }
    
    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        // 点击"取消"时：不保存任何更改，保持原有设置不变
        ViewModel.IsConfirmed = false;
        Close();
    }
}
