/*
 * Loads the label list for a filter selector, puts a synthetic "全部" entry in front, and reports
 * choices through the LabelSelected event. LoadLabelsAsync fills Labels and picks a default.
 * SelectLabel and ClearFilter change SelectedLabel. Each of the three raises the event only in the
 * cases noted below.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;

namespace Talrovik.ViewModels;

/// <summary>
/// 标签筛选选择 ViewModel
/// </summary>
public partial class LabelFilterViewModel : ObservableObject
{
    private readonly ILabelService _labelService;

    [ObservableProperty]
    private ObservableCollection<Label> _labels = new();

    [ObservableProperty]
    private Label? _selectedLabel;

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// 当标签被选中时触发
    /// </summary>
    public event EventHandler<Label?>? LabelSelected;

    public LabelFilterViewModel(ILabelService labelService)
    {
        _labelService = labelService;
    }

    /// <summary>
    /// 初始化标签列表
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadLabelsAsync();
    }

    [RelayCommand]
    private async Task LoadLabelsAsync()
    {
        IsLoading = true;

        try
        {
            // The arguments are fixed, so every reload asks the service for the same range.
            var response = await _labelService.GetLabelListAsync(null, 0, 100);

            if (response.Success && response.Data != null)
            {
                // The list is cleared only after a successful response, so a failure or exception
                // leaves the old list in place.
                Labels.Clear();
                
                // 添加"全部"选项
                Labels.Add(new Label
                {
                    Id = string.Empty,
                    Name = "全部",
                    Color = "#999999",
                    Count = 0,
                    Sort = -1
                });

                // Service labels follow the synthetic entry in the order they were returned, so
                // index 0 is always "全部", which has an empty Id.
                foreach (var label in response.Data)
                {
                    Labels.Add(label);
                }

                // 默认选中第一个标签(非全部)
                if (Labels.Count > 1)
                {
                    // Index 1 is the first label from the service, and it is both selected and
                    // announced to subscribers.
                    SelectedLabel = Labels[1];
                    LabelSelected?.Invoke(this, SelectedLabel);
                }
                else if (Labels.Count > 0)
                {
                    // With no service labels only "全部" exists, so it is selected but no event is
                    // raised.
                    SelectedLabel = Labels[0];
                }
            }
        }
        catch (Exception)
        {
            // 静默处理异常
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void SelectLabel(Label? label)
    {
        // Choosing the label that is already selected, compared by reference, raises nothing.
        if (label == null || label == SelectedLabel)
            return;

        SelectedLabel = label;
        LabelSelected?.Invoke(this, label);
    }

    [RelayCommand]
    private void ClearFilter()
    {
        if (Labels.Count > 0)
        {
            SelectedLabel = Labels[0]; // 选中"全部"
            // The event carries null rather than the "全部" entry, so handlers see a cleared filter
            // as no label at all.
            LabelSelected?.Invoke(this, null);
        }
    }
}
