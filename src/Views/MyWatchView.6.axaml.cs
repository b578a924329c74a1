using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Talrovik.ViewModels;
using System;
using System.Net.Http;

namespace Talrovik.Views;

public partial class MyWatchView : UserControl
{
    // 全局缓存视频封面图片，避免重复下载
    private static readonly System.Collections.Generic.Dictionary<string, Bitmap> _coverCache = new();

    public MyWatchView()
    {
        InitializeComponent();
    }

    // 视频卡片模板
    private static Control BuildVideoCard()
    {
        var button = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            IsHitTestVisible = true,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // The card's DataContext is a single video item, so the command is looked up on the
        // DataContext of the enclosing UserControl.
        button.Bind(Button.CommandProperty, new Binding("DataContext.PlayVideoCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // An empty binding passes the video item itself as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        // This style sits on the button so its :pointerover state reaches the named descendant.
        // The name must stay equal to the Border's Name "CardBorder".
        var cardHoverStyle = new Style(x => x.OfType<Button>().Class(":pointerover").Descendant().OfType<Border>().Name("CardBorder"));
        cardHoverStyle.Setters.Add(new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 8 24 0 #40000000")));
        // RenderTransform scales without changing layout, so neighbouring cards do not move. At
        // 1.05 the 260x380 card draws at 273x399.
        cardHoverStyle.Setters.Add(new Setter(Visual.RenderTransformProperty, new ScaleTransform(1.05, 1.05)));
        button.Styles.Add(cardHoverStyle);

        // The selector matches by name, so it must stay equal to the overlay's Name "PlayOverlay".
        var overlayHoverStyle = new Style(x => x.OfType<Button>().Class(":pointerover").Descendant().OfType<Border>().Name("PlayOverlay"));
        overlayHoverStyle.Setters.Add(new Setter(Visual.OpacityProperty, 1d));
        button.Styles.Add(overlayHoverStyle);

        // The BoxShadow transition animates between this resting shadow and the hover shadow over
        // 300 ms.
        var cardBorder = new Border
        {
            Name = "CardBorder",
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(0xFF1E1E1E),
            Width = 260,
            Height = 380,
            BoxShadow = BoxShadows.Parse("0 4 12 0 #30000000"),
            ClipToBounds = true,
            Transitions = new Transitions
            {
                new BoxShadowsTransition { Property = Border.BoxShadowProperty, Duration = TimeSpan.FromMilliseconds(300) }
            }
        };
        // The whole card is the button content, so a click anywhere on it plays the video.
        button.Content = cardBorder;

        // The cover row takes 300 of the card's 380, which leaves 80 for the title and date.
        var cardGrid = new Grid { RowDefinitions = new RowDefinitions("300,*") };
        cardBorder.Child = cardGrid;

        // 封面区域
        var coverBorder = new Border
        {
            Background = new SolidColorBrush(0xFF2A2A2A),
            ClipToBounds = true
        };
        Grid.SetRow(coverBorder, 0);
        cardGrid.Children.Add(coverBorder);

        var coverPanel = new Panel();
        coverBorder.Child = coverPanel;

        // The cover stays hidden while CoverUrl is null or empty.
        var coverImage = new Image { Stretch = Stretch.UniformToFill };
        coverImage.Bind(Image.SourceProperty, new Binding("CoverUrl"));
        coverImage.Bind(Visual.IsVisibleProperty, new Binding("CoverUrl") { Converter = StringConverters.IsNotNullOrEmpty });
        coverPanel.Children.Add(coverImage);

        var defaultImage = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://lanmeTro/Assets/Images/videoshelf_default_thumbnail_vertical.png"))),
            Stretch = Stretch.UniformToFill,
            Opacity = 0.5
        };
        defaultImage.Bind(Visual.IsVisibleProperty, new Binding("!CoverUrl") { Converter = StringConverters.IsNotNullOrEmpty });
        coverPanel.Children.Add(defaultImage);

        // The overlay keeps its layout slot at Opacity 0. The hover style raises it to 1, with a
        // 300 ms fade.
        var playOverlay = new Border
        {
            Name = "PlayOverlay",
            Background = new SolidColorBrush(0xCC000000),
            Opacity = 0,
            Transitions = new Transitions
            {
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(300) }
            }
        };
        // It is added after both images, so it draws on top of them.
        coverPanel.Children.Add(playOverlay);

        var playButton = new Border
        {
            Width = 56,
            Height = 56,
            Background = new SolidColorBrush(0xFF0099FF),
            CornerRadius = new CornerRadius(28),
            Child = new TextBlock
            {
                Text = "▶",
                FontSize = 20,
                Foreground = new SolidColorBrush(0xFFFFFFFF),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        playOverlay.Child = playButton;

        // 信息区域
        var infoGrid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        Grid.SetRow(infoGrid, 1);
        cardGrid.Children.Add(infoGrid);

        var infoBackground = new Border
        {
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromUInt32(0xFF1E1E1E), 0),
                    new GradientStop(Color.FromUInt32(0xFF181818), 1)
                }
            }
        };
        Grid.SetRow(infoBackground, 0);
        // The background spans both rows so the gradient fills the whole info area behind the
        // text.
        Grid.SetRowSpan(infoBackground, 2);
        infoGrid.Children.Add(infoBackground);

        var infoPanel = new StackPanel
        {
            Margin = new Thickness(16, 12, 16, 8),
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(infoPanel, 0);
        infoGrid.Children.Add(infoPanel);

        // With LineHeight 20 and MaxLines 2, a long title takes at most 40 px and is cut with an
        // ellipsis.
        var titleText = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.Medium,
            Foreground = new SolidColorBrush(0xFFFFFFFF),
            TextTrimming = TextTrimming.CharacterEllipsis,
            LineHeight = 20,
            MaxLines = 2
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("DisplayTitle"));
        infoPanel.Children.Add(titleText);

        var dateText = new TextBlock
        {
            FontSize = 12,
            Foreground = new SolidColorBrush(0xFF999999)
        };
        dateText.Bind(TextBlock.TextProperty, new Binding("FormattedDate"));
        infoPanel.Children.Add(dateText);

        return button;
    }
}
