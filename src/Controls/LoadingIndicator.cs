/*
 * Spins a dot defined in XAML while IsLoading is true. Class handlers set up in the static
 * constructor route IsLoading changes to starting or stopping a DispatcherTimer, and Size changes
 * to resizing the control, its grid and its canvas. Each tick advances a shared angle and writes
 * it to the dot's RotateTransform.
 */
using System;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using Avalonia;

namespace Talrovik.Controls;

public partial class LoadingIndicator : UserControl
{
    public static readonly StyledProperty<bool> IsLoadingProperty =
        AvaloniaProperty.Register<LoadingIndicator, bool>(nameof(IsLoading), false);

    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<LoadingIndicator, double>(nameof(Size), 40.0);

    private DispatcherTimer? _rotationTimer;
    /// <summary>
    /// Angle in degrees, kept in [0, 360). StopRotation does not reset it, so a restart resumes
    /// from the last angle.
    /// </summary>
    private double _currentAngle;
    private const int RotationSpeed = 360; // 度/秒

    public bool IsLoading
    {
        get => GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }

    public double Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    static LoadingIndicator()
    {
        // These are class handlers registered once for the type, and they call the methods of the
        // indicator whose property changed.
        IsLoadingProperty.Changed.AddClassHandler<LoadingIndicator>((s, e) => s.OnIsLoadingChanged());
        SizeProperty.Changed.AddClassHandler<LoadingIndicator>((s, e) => s.OnSizeChanged());
    }

    public LoadingIndicator()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnIsLoadingChanged()
    {
        if (IsLoading)
        {
            StartRotation();
        }
        else
        {
            StopRotation();
        }
    }

    private void OnSizeChanged()
    {
        Width = Size;
        Height = Size;

        // 根容器也要更新尺寸
        var rootGrid = this.FindControl<Avalonia.Controls.Shapes.Ellipse>("LoadingCircle")?.Parent as Grid;
        if (rootGrid != null)
        {
            rootGrid.Width = Size;
            rootGrid.Height = Size;
        }

        var rotatingCanvas = this.FindControl<Canvas>("RotatingCanvas");
        if (rotatingCanvas != null)
        {
            rotatingCanvas.Width = Size;
            rotatingCanvas.Height = Size;

            // 更新小圆点位置
            var dot = rotatingCanvas.Children[0] as Avalonia.Controls.Shapes.Ellipse;
            if (dot != null)
            {
                // Left is half the size minus 5, so Size 40 puts the dot's left edge at 15.
                Canvas.SetLeft(dot, Size / 2 - 5);
                Canvas.SetTop(dot, 5); // 固定5像素边距
            }
        }
    }

    private void StartRotation()
    {
        // An existing timer means rotation is already running. Returning here avoids a second
        // timer that would advance the angle twice per interval.
        if (_rotationTimer != null)
            return;

        _rotationTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16) // 60 FPS
        };

        _rotationTimer.Tick += (_, _) =>
        {
            // Each tick adds 360 × 16 / 1000 = 5.76 degrees, about one turn per second at the
            // nominal interval. Subtracting 360 keeps the remainder: for example, 357.12 + 5.76 =
            // 362.88 becomes 2.88.
            _currentAngle += RotationSpeed * 16 / 1000.0;
            if (_currentAngle >= 360)
            {
                _currentAngle -= 360;
            }
            UpdateRotation();
        };

        _rotationTimer.Start();
    }

    private void StopRotation()
    {
        if (_rotationTimer != null)
        {
            _rotationTimer.Stop();
            // Clearing the field lets the next StartRotation pass its null guard and build a fresh
            // timer.
            _rotationTimer = null;
        }
    }

    private void UpdateRotation()
    {
        var rotatingCanvas = this.FindControl<Canvas>("RotatingCanvas");
        if (rotatingCanvas?.Children[0] is Avalonia.Controls.Shapes.Ellipse dot)
        {
            var transform = dot.RenderTransform as RotateTransform;
            // The angle is applied only if the dot's RenderTransform is a RotateTransform set
            // elsewhere; otherwise the tick changes nothing visible.
            if (transform != null)
            {
                transform.Angle = _currentAngle;
            }
        }
    }
}
