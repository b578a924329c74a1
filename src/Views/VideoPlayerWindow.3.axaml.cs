using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using LibVLCSharp.Avalonia;
using Talrovik.Converters;

namespace Talrovik.Views;

public partial class VideoPlayerWindow : Window
{
    /// <summary>
    /// Fallback list: the first installed font that has the media symbols draws the glyphs.
    /// </summary>
    private const string SymbolFontFamily = "Segoe UI Symbol,Arial Unicode MS,Noto Sans";

    private VideoView VideoView;
    private Border SubtitleBorder;
    private Grid TransparentOverlay;
    private Border ShowControlsButton;
    private Border ProgressBarContainer;
    private Border ProgressBarTrack;
    private Border ProgressBarFill;
    private Ellipse ProgressBarThumb;
    private ComboBox DefinitionComboBox;
    private ComboBox AudioTrackComboBox;

    /// <summary>
    /// Builds the whole window in code; the name scope is set after Content so the named controls
    /// resolve by name.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        this.Bind(TitleProperty, new Binding("WindowTitle"));
        Width = 1024;
        Height = 768;
        MinWidth = 640;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new ImmutableSolidColorBrush(0xFF000000);

        Resources.Add("BoolToPlayPauseIconConverter", new BoolToPlayPauseIconConverter());
        Resources.Add("ProgressBarBackground", new ImmutableSolidColorBrush(2164260864u));
        Resources.Add("ProgressBarFillBrush", new ImmutableSolidColorBrush(4278442219u));
        Resources.Add("ProgressBarHoverFillBrush", new ImmutableSolidColorBrush(4278241535u));
        Resources.Add("ProgressBarThumbBrush", new ImmutableSolidColorBrush(uint.MaxValue));
        Resources.Add("ProgressBarThumbHoverBrush", new ImmutableSolidColorBrush(4278241535u));

        Styles.Add(new Style(x => x.OfType<Border>().Class("video-progress-container"))
        {
            Setters =
            {
                new Setter(HeightProperty, 20d),
                new Setter(CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("video-progress-track"))
        {
            Setters =
            {
                new Setter(HeightProperty, 4d),
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x40FFFFFF)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(2)),
                new Setter(VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TransitionsProperty, new Transitions
                {
                    new DoubleTransition { Property = HeightProperty, Duration = TimeSpan.FromMilliseconds(150), Easing = new CubicEaseOut() },
                }),
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("video-progress-container").Class(":pointerover").Descendant().OfType<Border>().Class("video-progress-track"))
        {
            Setters =
            {
                new Setter(HeightProperty, 6d),
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("video-progress-fill"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF00A6FF)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(2)),
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(TransitionsProperty, new Transitions
                {
                    new DoubleTransition { Property = HeightProperty, Duration = TimeSpan.FromMilliseconds(150), Easing = new CubicEaseOut() },
                }),
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("video-progress-container").Class(":pointerover").Descendant().OfType<Border>().Class("video-progress-fill"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF00C8FF)),
            }
        });
        Styles.Add(new Style(x => x.OfType<Ellipse>().Class("video-progress-thumb"))
        {
            Setters =
            {
                new Setter(WidthProperty, 0d),
                new Setter(HeightProperty, 0d),
                new Setter(Shape.FillProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
                new Setter(VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(MarginProperty, new Thickness(-6, 0, 0, 0)),
                new Setter(TransitionsProperty, new Transitions
                {
                    new DoubleTransition { Property = WidthProperty, Duration = TimeSpan.FromMilliseconds(150), Easing = new CubicEaseOut() },
                    new DoubleTransition { Property = HeightProperty, Duration = TimeSpan.FromMilliseconds(150), Easing = new CubicEaseOut() },
                }),
                new Setter(EffectProperty, new DropShadowEffect { BlurRadius = 4, OffsetX = 0, OffsetY = 1, Opacity = 0.5, Color = Color.FromUInt32(0xFF000000) }),
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("video-progress-container").Class(":pointerover").Descendant().OfType<Ellipse>().Class("video-progress-thumb"))
        {
            Setters =
            {
                new Setter(WidthProperty, 14d),
                new Setter(HeightProperty, 14d),
            }
        });
        Styles.Add(new Style(x => x.OfType<Ellipse>().Class("video-progress-thumb").Class("dragging"))
        {
            Setters =
            {
                new Setter(WidthProperty, 16d),
                new Setter(HeightProperty, 16d),
                new Setter(Shape.FillProperty, new ImmutableSolidColorBrush(0xFF00C8FF)),
            }
        });

        // Video area with subtitle, loading, error overlays and the show-controls button
        SubtitleBorder = new Border
        {
            Name = "SubtitleBorder",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 80),
            Padding = new Thickness(12, 6, 12, 6),
            CornerRadius = new CornerRadius(4),
            IsHitTestVisible = false,
            [!IsVisibleProperty] = new Binding("IsSubtitleEnabled"),
            Background = new ImmutableSolidColorBrush(0xB0000000),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("CurrentSubtitleText"),
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                FontSize = 24,
                FontWeight = FontWeight.Bold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 900,
                LineHeight = 32,
            },
        };

        VideoView = new VideoView
        {
            Name = "VideoView",
            Content = SubtitleBorder,
        };

        var loadingOverlay = new Border
        {
            Background = new ImmutableSolidColorBrush(0x80000000),
            [!IsVisibleProperty] = new Binding("IsLoading"),
            IsHitTestVisible = false,
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 10,
                Children =
                {
                    new ProgressBar
                    {
                        IsIndeterminate = true,
                        Width = 200,
                        Height = 4,
                    },
                    new TextBlock
                    {
                        Text = "正在加载视频...",
                        Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                        HorizontalAlignment = HorizontalAlignment.Center,
                    },
                },
            },
        };

        var errorOverlay = new Border
        {
            Background = new ImmutableSolidColorBrush(0x80000000),
            [!IsVisibleProperty] = new Binding("ErrorMessage") { Converter = ObjectConverters.IsNotNull },
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        Text = "⚠\uFE0F",
                        FontSize = 48,
                        Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                        HorizontalAlignment = HorizontalAlignment.Center,
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("ErrorMessage"),
                        Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 400,
                    },
                    new Button
                    {
                        Content = "重试",
                        [!Button.CommandProperty] = new Binding("RetryLoadCommand"),
                        [!IsVisibleProperty] = new Binding("CanRetry"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Padding = new Thickness(20, 8, 20, 8),
                        Margin = new Thickness(0, 10, 0, 0),
                        Background = new ImmutableSolidColorBrush(0xFF2196F3),
                        Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                        FontSize = 14,
                    },
                },
            },
        };

        TransparentOverlay = new Grid
        {
            Name = "TransparentOverlay",
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
        };
        TransparentOverlay.PointerPressed += OnVideoAreaPointerPressed;
        TransparentOverlay.Tapped += OnVideoAreaTapped;
        TransparentOverlay.PointerMoved += OnPointerMoved;

        ShowControlsButton = new Border
        {
            Name = "ShowControlsButton",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 20),
            Background = new ImmutableSolidColorBrush(0x80000000),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(15, 8, 15, 8),
            Cursor = new Cursor(StandardCursorType.Hand),
            [!IsVisibleProperty] = new MultiBinding
            {
                Converter = BoolConverters.And,
                Bindings =
                {
                    new Binding("!ControlsVisible"),
                    new Binding("!IsLoading"),
                },
            },
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                IsHitTestVisible = false,
                Children =
                {
                    new TextBlock
                    {
                        Text = "▲",
                        FontSize = 14,
                        Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                        VerticalAlignment = VerticalAlignment.Center,
                        IsHitTestVisible = false,
                    },
                    new TextBlock
                    {
                        Text = "显示控制面板",
                        FontSize = 13,
                        Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                        VerticalAlignment = VerticalAlignment.Center,
                        IsHitTestVisible = false,
                    },
                },
            },
        };
        ShowControlsButton.PointerPressed += OnShowControlsButtonClick;

        var videoArea = new Grid
        {
            [Grid.RowProperty] = 0,
            [Grid.ColumnProperty] = 0,
            [Grid.ColumnSpanProperty] = 2,
            Background = new ImmutableSolidColorBrush(0xFF000000),
            Children =
            {
                VideoView,
                loadingOverlay,
                errorOverlay,
                TransparentOverlay,
                ShowControlsButton,
            },
        };

        // Episode list panel
        var episodePanel = new Border
        {
            [Grid.RowProperty] = 0,
            [Grid.ColumnProperty] = 1,
            Background = new ImmutableSolidColorBrush(0xDD000000),
            Width = 280,
            [!IsVisibleProperty] = new Binding("IsEpisodeListVisible"),
            Child = new Grid
            {
                Margin = new Thickness(10),
                RowDefinitions = new RowDefinitions("Auto,*"),
                Children =
                {
                    new StackPanel
                    {
                        [Grid.RowProperty] = 0,
                        Margin = new Thickness(0, 0, 0, 10),
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "播放列表",
                                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                                FontSize = 16,
                                FontWeight = FontWeight.Bold,
                                Margin = new Thickness(0, 0, 0, 10),
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("EpisodeList.Count") { StringFormat = "共 {0} 集" },
                                Foreground = new ImmutableSolidColorBrush(0xFFCCCCCC),
                                FontSize = 12,
                            },
                        },
                    },
                    new ScrollViewer
                    {
                        [Grid.RowProperty] = 1,
                        Content = new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("EpisodeList"),
                        },
                    },
                },
            },
        };

        // Progress bar
        ProgressBarTrack = new Border
        {
            Name = "ProgressBarTrack",
            Classes = { "video-progress-track" },
        };
        ProgressBarFill = new Border
        {
            Name = "ProgressBarFill",
            Classes = { "video-progress-track", "video-progress-fill" },
        };
        ProgressBarThumb = new Ellipse
        {
            Name = "ProgressBarThumb",
            Classes = { "video-progress-thumb" },
            HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = false,
        };
        ProgressBarContainer = new Border
        {
            Name = "ProgressBarContainer",
            [Grid.ColumnProperty] = 1,
            Classes = { "video-progress-container" },
            Child = new Grid
            {
                Children =
                {
                    ProgressBarTrack,
                    ProgressBarFill,
                    ProgressBarThumb,
                },
            },
        };
        ProgressBarContainer.PointerPressed += OnProgressBarPointerPressed;
        ProgressBarContainer.PointerMoved += OnProgressBarPointerMoved;
        ProgressBarContainer.PointerReleased += OnProgressBarPointerReleased;
        ProgressBarContainer.PointerEntered += OnProgressBarPointerEntered;
        ProgressBarContainer.PointerExited += OnProgressBarPointerExited;

        var progressRow = new Grid
        {
            [Grid.RowProperty] = 0,
            Margin = new Thickness(0, 0, 0, 10),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Children =
            {
                new TextBlock
                {
                    [Grid.ColumnProperty] = 0,
                    [!TextBlock.TextProperty] = new Binding("CurrentTimeText"),
                    Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0),
                },
                ProgressBarContainer,
                new TextBlock
                {
                    [Grid.ColumnProperty] = 2,
                    [!TextBlock.TextProperty] = new Binding("DurationText"),
                    Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 0, 0),
                },
            },
        };

        // Playback controls
        var playbackSpeedComboBox = new ComboBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("AvailablePlaybackSpeeds"),
            [!ComboBox.SelectedItemProperty] = new Binding("SelectedPlaybackSpeedItem"),
            MinWidth = 100,
            VerticalAlignment = VerticalAlignment.Center,
            [ToolTip.TipProperty] = "播放速度",
        };
        playbackSpeedComboBox.SelectionChanged += OnPlaybackSpeedSelectionChanged;

        DefinitionComboBox = new ComboBox
        {
            Name = "DefinitionComboBox",
            [!ItemsControl.ItemsSourceProperty] = new Binding("AvailableDefinitions"),
            [!ComboBox.SelectedItemProperty] = new Binding("SelectedDefinition") { Mode = BindingMode.TwoWay },
            MinWidth = 120,
            VerticalAlignment = VerticalAlignment.Center,
            [!IsVisibleProperty] = new Binding("AvailableDefinitions.Count"),
            [ToolTip.TipProperty] = "清晰度",
            IsTabStop = false,
            Focusable = false,
        };
        DefinitionComboBox.SelectionChanged += OnDefinitionSelectionChanged;

        AudioTrackComboBox = new ComboBox
        {
            Name = "AudioTrackComboBox",
            [!ItemsControl.ItemsSourceProperty] = new Binding("AvailableAudioTracks"),
            [!ComboBox.SelectedItemProperty] = new Binding("SelectedAudioTrack") { Mode = BindingMode.TwoWay },
            MinWidth = 100,
            VerticalAlignment = VerticalAlignment.Center,
            [!IsVisibleProperty] = new Binding("AvailableAudioTracks.Count"),
            [ToolTip.TipProperty] = "音轨",
            IsTabStop = false,
            Focusable = false,
        };
        AudioTrackComboBox.SelectionChanged += OnAudioTrackSelectionChanged;

        var subtitleComboBox = new ComboBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("AvailableSubtitles"),
            [!ComboBox.SelectedItemProperty] = new Binding("SelectedSubtitle"),
            MinWidth = 120,
            VerticalAlignment = VerticalAlignment.Center,
            [!IsVisibleProperty] = new Binding("AvailableSubtitles.Count"),
            [ToolTip.TipProperty] = "字幕",
        };
        subtitleComboBox.SelectionChanged += OnSubtitleSelectionChanged;

        var buttonRow = new StackPanel
        {
            [Grid.RowProperty] = 1,
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new Button
                {
                    [!Button.CommandProperty] = new Binding("PlayPreviousVideoCommand"),
                    Width = 40,
                    Height = 40,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    [ToolTip.TipProperty] = "上一集",
                    [!IsVisibleProperty] = new Binding("EpisodeList.Count"),
                    Content = new TextBlock
                    {
                        Text = "⏮",
                        FontSize = 18,
                        FontFamily = new FontFamily(SymbolFontFamily),
                    },
                },
                new Button
                {
                    [!Button.CommandProperty] = new Binding("SeekBackwardCommand"),
                    Width = 45,
                    Height = 40,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    [ToolTip.TipProperty] = "后退10秒 (←)",
                    Content = new TextBlock
                    {
                        Text = "-10",
                        FontSize = 14,
                        FontWeight = FontWeight.Bold,
                        Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                    },
                },
                new Button
                {
                    [!Button.CommandProperty] = new Binding("PlayPauseCommand"),
                    Width = 60,
                    Height = 50,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    [ToolTip.TipProperty] = "播放/暂停 (Space)",
                    Content = new Panel
                    {
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "⏸",
                                FontSize = 24,
                                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                                FontFamily = new FontFamily(SymbolFontFamily),
                                [!IsVisibleProperty] = new Binding("IsPlaying"),
                            },
                            new TextBlock
                            {
                                Text = "▶",
                                FontSize = 24,
                                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                                FontFamily = new FontFamily(SymbolFontFamily),
                                [!IsVisibleProperty] = new Binding("!IsPlaying"),
                            },
                        },
                    },
                },
                new Button
                {
                    [!Button.CommandProperty] = new Binding("SeekForwardCommand"),
                    Width = 45,
                    Height = 40,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    [ToolTip.TipProperty] = "快进10秒 (→)",
                    Content = new TextBlock
                    {
                        Text = "+10",
                        FontSize = 14,
                        FontWeight = FontWeight.Bold,
                        Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                    },
                },
                new Button
                {
                    [!Button.CommandProperty] = new Binding("PlayNextVideoCommand"),
                    Width = 40,
                    Height = 40,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    [ToolTip.TipProperty] = "下一集",
                    [!IsVisibleProperty] = new Binding("EpisodeList.Count"),
                    Content = new TextBlock
                    {
                        Text = "⏭",
                        FontSize = 18,
                        FontFamily = new FontFamily(SymbolFontFamily),
                    },
                },
                new Button
                {
                    [!Button.CommandProperty] = new Binding("StopCommand"),
                    Width = 40,
                    Height = 40,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    [ToolTip.TipProperty] = "停止",
                    Content = new TextBlock
                    {
                        Text = "⏹",
                        FontSize = 18,
                        FontFamily = new FontFamily(SymbolFontFamily),
                    },
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 5,
                    Margin = new Thickness(10, 0, 0, 0),
                    Children =
                    {
                        new Button
                        {
                            [!Button.CommandProperty] = new Binding("ToggleMuteCommand"),
                            Width = 40,
                            Height = 40,
                            Content = "🔊",
                            FontSize = 18,
                            [ToolTip.TipProperty] = "静音/取消静音 (M)",
                        },
                        new Slider
                        {
                            Minimum = 0,
                            Maximum = 1,
                            [!Slider.ValueProperty] = new Binding("Volume"),
                            Width = 100,
                            VerticalAlignment = VerticalAlignment.Center,
                            [ToolTip.TipProperty] = "音量 (↑↓)",
                        },
                    },
                },
                playbackSpeedComboBox,
                DefinitionComboBox,
                AudioTrackComboBox,
                subtitleComboBox,
                new Button
                {
                    [!Button.CommandProperty] = new Binding("LoadExternalSubtitleCommand"),
                    Width = 40,
                    Height = 40,
                    Content = "+",
                    FontSize = 20,
                    FontWeight = FontWeight.Bold,
                    [ToolTip.TipProperty] = "添加外挂字幕",
                },
                new Button
                {
                    [!Button.CommandProperty] = new Binding("ToggleSubtitleCommand"),
                    Width = 40,
                    Height = 40,
                    Content = "CC",
                    FontSize = 14,
                    FontWeight = FontWeight.Bold,
                    [ToolTip.TipProperty] = "字幕开关",
                    [!IsVisibleProperty] = new Binding("AvailableSubtitles.Count"),
                },
                new Rectangle
                {
                    Width = 1,
                    Fill = new ImmutableSolidColorBrush(0x00FFFFFF),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                },
                new Button
                {
                    [!Button.CommandProperty] = new Binding("ToggleEpisodeListCommand"),
                    Width = 40,
                    Height = 40,
                    Content = "☰",
                    FontSize = 20,
                    [ToolTip.TipProperty] = "播放列表",
                    [!IsVisibleProperty] = new Binding("EpisodeList.Count"),
                },
                new Button
                {
                    [!Button.CommandProperty] = new Binding("ToggleFullScreenCommand"),
                    Width = 40,
                    Height = 40,
                    Content = "⛶",
                    FontSize = 20,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    [ToolTip.TipProperty] = "全屏/退出全屏 (F/F11)",
                },
            },
        };

        var controlsPanel = new Border
        {
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 0,
            [Grid.ColumnSpanProperty] = 2,
            Background = new ImmutableSolidColorBrush(0xCC000000),
            Padding = new Thickness(15, 10, 15, 10),
            [!IsVisibleProperty] = new Binding("ControlsVisible"),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                Children =
                {
                    progressRow,
                    buttonRow,
                },
            },
        };

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                videoArea,
                episodePanel,
                controlsPanel,
            },
        };

        nameScope.Register("VideoView", VideoView);
        nameScope.Register("SubtitleBorder", SubtitleBorder);
        nameScope.Register("TransparentOverlay", TransparentOverlay);
        nameScope.Register("ShowControlsButton", ShowControlsButton);
        nameScope.Register("ProgressBarContainer", ProgressBarContainer);
        nameScope.Register("ProgressBarTrack", ProgressBarTrack);
        nameScope.Register("ProgressBarFill", ProgressBarFill);
        nameScope.Register("ProgressBarThumb", ProgressBarThumb);
        nameScope.Register("DefinitionComboBox", DefinitionComboBox);
        nameScope.Register("AudioTrackComboBox", AudioTrackComboBox);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}
