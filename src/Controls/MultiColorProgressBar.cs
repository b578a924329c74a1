/*
 * Draws a horizontal bar of coloured segments, one per TypeSummaryItem in ItemsSource, over a
 * light grey rounded background. The constructor watches ItemsSource and moves its
 * CollectionChanged subscription to whichever collection is current. Adding or removing items
 * therefore redraws the bar, just as replacing the source does. Render reads the items once into a
 * list, paints the background, then lays segments left to right by each item's Percent.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Talrovik.ViewModels;

namespace Talrovik.Controls;

/// <summary>
/// 多色进度条控件，按比例显示不同颜色的片段
/// </summary>
public class MultiColorProgressBar : Control
{
    public static readonly StyledProperty<IEnumerable?> ItemsSourceProperty =
        AvaloniaProperty.Register<MultiColorProgressBar, IEnumerable?>(nameof(ItemsSource));

    public static readonly StyledProperty<double> CornerRadiusValueProperty =
        AvaloniaProperty.Register<MultiColorProgressBar, double>(nameof(CornerRadiusValue), 4.0);

    private INotifyCollectionChanged? _currentCollection;

    public IEnumerable? ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public double CornerRadiusValue
    {
        get => GetValue(CornerRadiusValueProperty);
        set => SetValue(CornerRadiusValueProperty, value);
    }

    public MultiColorProgressBar()
    {
        MinWidth = 100;
        MinHeight = 8;

        // 监听 ItemsSource 变化
        this.GetObservable(ItemsSourceProperty).Subscribe(new System.Action<IEnumerable?>(newSource =>
        {
            // 取消之前的绑定
            if (_currentCollection != null)
            {
                // Detaching from the previous collection keeps a replaced source's later changes
                // from triggering redraws here.
                _currentCollection.CollectionChanged -= OnCollectionChanged;
            }

            // 订阅新的集合
            if (newSource is INotifyCollectionChanged collection)
            {
                _currentCollection = collection;
                _currentCollection.CollectionChanged += OnCollectionChanged;
            }
            else
            {
                _currentCollection = null;
            }

            InvalidateVisual();
        }));
    }

    /// <summary>
    /// 处理集合变化
    /// </summary>
    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        InvalidateVisual();
    }

    static MultiColorProgressBar()
    {
        // ItemsSource 变化时重新渲染
        AffectsRender<MultiColorProgressBar>(ItemsSourceProperty, CornerRadiusValueProperty);
        // ItemsSource 变化时影响布局
        AffectsMeasure<MultiColorProgressBar>(ItemsSourceProperty);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        if (ItemsSource == null)
            return;

        // 转换为列表避免多次枚举问题
        var items = ItemsSource.Cast<TypeSummaryItem>().ToList();
        if (items.Count == 0)
            return;

        var bounds = Bounds;
        var width = bounds.Width;
        var height = bounds.Height;

        var radius = CornerRadiusValue;

        // 先绘制底色（灰色背景）
        var bgColor = Color.Parse("#F0F0F0");
        var bgBrush = new SolidColorBrush(bgColor);
        var bgRect = new RectangleGeometry(new Rect(0, 0, width, height), radius, radius);
        context.DrawGeometry(bgBrush, null, bgRect);

        // 如果总占比为0，不绘制颜色色块
        var totalPercent = items.Sum(item => item.Percent);
        if (totalPercent <= 0)
            return;

        // 绘制颜色片段
        double currentX = 0;
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // Percent is a fraction of the full width, not of the total. For example, width 200
            // with Percents 0.5 and 0.3 gives a segment of 100 at x 0 and one of 60 at x 100,
            // leaving 40 of background visible.
            var segmentWidth = width * item.Percent;
            // Zero or negative shares draw nothing and leave currentX unchanged.
            if (segmentWidth <= 0)
                continue;

            // TypeColor must be a string Color.Parse accepts, such as #RRGGBB; otherwise Render
            // throws.
            var color = Color.Parse(item.TypeColor);
            var brush = new SolidColorBrush(color);

            // First and last are decided by list position, not by drawn segments. If the first
            // item has a zero share, the first visible segment gets 0 for leftRadius.
            var isFirst = i == 0;
            var isLast = i == items.Count - 1;

            var leftRadius = isFirst ? radius : 0;
            var rightRadius = isLast ? radius : 0;

            var rect = new RectangleGeometry(new Rect(currentX, 0, segmentWidth, height), leftRadius, rightRadius);
            context.DrawGeometry(brush, null, rect);

            currentX += segmentWidth;
        }
    }
}
