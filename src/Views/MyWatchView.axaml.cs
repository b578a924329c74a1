/*
 * The view does two jobs: it forwards taps on four "view all" areas to the matching commands of a
 * MyWatchViewModel held in DataContext, and it builds video cards in code. Each card is a
 * borderless, transparent button. Its command binds to PlayVideoCommand on the DataContext of the
 * nearest ancestor UserControl, and its parameter is the card's own data item, so clicking a card
 * asks the view model to play that item. The card is a fixed 260 by 380 panel: a 300-pixel cover
 * row shows the image loaded from CoverUrl, or a dimmed default thumbnail when CoverUrl is null or
 * empty, and an 80-pixel row below holds the title and date. Styles attached to each button react
 * to hover: they deepen the shadow, scale the card and fade in a play overlay. Two builders
 * produce the same tree, one as a single nested object initializer and one step by step.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Talrovik.ViewModels;
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using System.Collections.Specialized;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using LibVLCSharp.Shared;
using LibVLCSharp.Avalonia;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Talrovik.Services;

namespace Talrovik.Views;

public partial class MyWatchView : UserControl
{
    /// <summary>
    /// The DataContext is cast with "as", so when it is null or not a MyWatchViewModel the tap does
    /// nothing. Execute is called directly with a null parameter, and CanExecute is not consulted
    /// here.
    /// </summary>
    private void OnViewAllRecentWatchTapped(object? sender, TappedEventArgs e)
    {
        var vm = DataContext as MyWatchViewModel;
        vm?.ViewAllRecentWatchCommand.Execute(null);
    }

    /// <summary>
    /// Same pattern as the recent-watch handler, routed to the collections command.
    /// </summary>
    private void OnViewAllCollectionsTapped(object? sender, TappedEventArgs e)
    {
        var vm = DataContext as MyWatchViewModel;
        vm?.ViewAllCollectionsCommand.Execute(null);
    }

    /// <summary>
    /// Same pattern, routed to the recently-added command.
    /// </summary>
    private void OnViewAllRecentAddTapped(object? sender, TappedEventArgs e)
    {
        var vm = DataContext as MyWatchViewModel;
        vm?.ViewAllRecentAddCommand.Execute(null);
    }

    /// <summary>
    /// Same pattern, routed to the not-watched command.
    /// </summary>
    private void OnViewAllNotWatchedTapped(object? sender, TappedEventArgs e)
    {
        var vm = DataContext as MyWatchViewModel;
        vm?.ViewAllNotWatchedCommand.Execute(null);
    }

    private static partial class CardTemplates
    {
        /// <summary>
        /// Lays cards out in a horizontal row with 24 pixels between them. With 260-pixel cards,
        /// each card starts 284 pixels after the previous one, so the third card begins at x = 568.
        /// </summary>
        public static Control BuildItemsPanel()
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 24
            };
        }

        /// <summary>
        /// Builds the card tree in one expression. The indexer form "[!Property] = binding"
        /// attaches a binding inside the initializer, which is equivalent to the Bind calls used by
        /// the step-by-step builder below.
        /// </summary>
        public static Control BuildVideoCard()
        {
            // The card's own DataContext is the item, so the command is looked up on the hosting
            // UserControl's DataContext. The empty Binding() passes the item itself as the command
            // parameter.
            return new Button
            {
                Background = new ImmutableSolidColorBrush(Color.Parse("#00FFFFFF")),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                [!Button.CommandProperty] = new Binding("DataContext.PlayVideoCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
                },
                [!Button.CommandParameterProperty] = new Binding(),
                IsHitTestVisible = true,
                Cursor = new Cursor(StandardCursorType.Hand),
                Styles =
                {
                    new Style(x => x.OfType<Button>().Class(":pointerover").Descendant().OfType<Border>().Name("CardBorder"))
                    {
                        // On hover, the shadow grows from a 12-pixel blur at alpha 0x30 to a
                        // 24-pixel blur at alpha 0x40, and the card scales by 1.05, from 260x380
                        // to about 273x399. Because this is a RenderTransform, layout is
                        // unaffected and neighbouring cards do not move. Only BoxShadow has a
                        // transition, so the scale change is not animated.
                        Setters =
                        {
                            new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 8 24 0 #40000000")),
                            new Setter(Visual.RenderTransformProperty, new ScaleTransform
                            {
                                ScaleX = 1.05,
                                ScaleY = 1.05
                            })
                        }
                    },
                    // The overlay rests at 0 through a style, not a local value, which would outrank the hover style.
                    new Style(x => x.OfType<Border>().Name("PlayOverlay")) { Setters = { new Setter(Visual.OpacityProperty, 0d) } },
                    new Style(x => x.OfType<Button>().Class(":pointerover").Descendant().OfType<Border>().Name("PlayOverlay"))
                    {
                        Setters =
                        {
                            new Setter(Visual.OpacityProperty, 1.0)
                        }
                    }
                },
                Content = new Border
                {
                    Name = "CardBorder",
                    CornerRadius = new CornerRadius(12),
                    Background = new ImmutableSolidColorBrush(Color.Parse("#FF1E1E1E")),
                    Width = 260,
                    Height = 380,
                    BoxShadow = BoxShadows.Parse("0 4 12 0 #30000000"),
                    ClipToBounds = true,
                    Transitions = new Transitions
                    {
                        new BoxShadowsTransition { Property = Border.BoxShadowProperty, Duration = TimeSpan.FromMilliseconds(300) }
                    },
                    Child = new Grid
                    {
                        RowDefinitions =
                        {
                            new RowDefinition(300, GridUnitType.Pixel),
                            new RowDefinition(1, GridUnitType.Star)
                        },
                        Children =
                        {
                            new Border
                            {
                                // The cover takes the first 300 pixels of the card's 380-pixel
                                // height, which leaves 80 pixels for the info row.
                                [Grid.RowProperty] = 0,
                                Background = new ImmutableSolidColorBrush(Color.Parse("#FF2A2A2A")),
                                ClipToBounds = true,
                                Child = new Panel
                                {
                                    Children =
                                    {
                                        new Image
                                        {
                                            // CoverUrl feeds the attached SourceProperty of
                                            // AsyncImageLoader. This image and the default one
                                            // below use complementary converters, so exactly one
                                            // of them is visible at a time.
                                            [!Talrovik.Converters.AsyncImageLoader.SourceProperty] = new Binding("CoverUrl"),
                                            Stretch = Stretch.UniformToFill,
                                            [!Visual.IsVisibleProperty] = new Binding("CoverUrl") { Converter = StringConverters.IsNotNullOrEmpty }
                                        },
                                        new Image
                                        {
                                            Source = new Bitmap(AssetLoader.Open(new Uri("avares://Talrovik/Assets/Images/videoshelf_default_thumbnail_vertical.png"))),
                                            Stretch = Stretch.UniformToFill,
                                            Opacity = 0.5,
                                            [!Visual.IsVisibleProperty] = new Binding("CoverUrl") { Converter = StringConverters.IsNullOrEmpty }
                                        },
                                        new Border
                                        {
                                            Name = "PlayOverlay",
                                            Background = new ImmutableSolidColorBrush(Color.Parse("#CC000000")),
                                            Transitions = new Transitions
                                            {
                                                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(300) }
                                            },
                                            Child = new Border
                                            {
                                                Width = 56,
                                                Height = 56,
                                                Background = new ImmutableSolidColorBrush(Color.Parse("#FF0099FF")),
                                                CornerRadius = new CornerRadius(28),
                                                Child = new TextBlock
                                                {
                                                    Text = "▶",
                                                    FontSize = 20,
                                                    Foreground = new ImmutableSolidColorBrush(Color.Parse("#FFFFFFFF")),
                                                    HorizontalAlignment = HorizontalAlignment.Center,
                                                    VerticalAlignment = VerticalAlignment.Center
                                                }
                                            }
                                        }
                                    }
                                }
                            },
                            new Grid
                            {
                                [Grid.RowProperty] = 1,
                                RowDefinitions =
                                {
                                    new RowDefinition(1, GridUnitType.Star),
                                    new RowDefinition(0, GridUnitType.Auto)
                                },
                                Children =
                                {
                                    new Border
                                    {
                                        // Spanning both rows puts the gradient behind the whole
                                        // info area, while the text sits only in the star-sized
                                        // first row.
                                        [Grid.RowProperty] = 0,
                                        [Grid.RowSpanProperty] = 2,
                                        Background = new LinearGradientBrush
                                        {
                                            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                                            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                                            GradientStops =
                                            {
                                                new GradientStop { Color = Color.Parse("#FF1E1E1E"), Offset = 0 },
                                                new GradientStop { Color = Color.Parse("#FF181818"), Offset = 1 }
                                            }
                                        }
                                    },
                                    new StackPanel
                                    {
                                        [Grid.RowProperty] = 0,
                                        Margin = new Thickness(16, 12, 16, 8),
                                        Spacing = 6,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                // The title is capped at two lines of 20 pixels, so
                                                // 40 pixels, and trimmed with an ellipsis. With
                                                // margins of 12 and 8 and a spacing of 6, the
                                                // 80-pixel info row leaves 80 - 20 - 40 - 6 = 14
                                                // pixels for the date line.
                                                [!TextBlock.TextProperty] = new Binding("DisplayTitle"),
                                                FontSize = 15,
                                                FontWeight = FontWeight.Medium,
                                                Foreground = new ImmutableSolidColorBrush(Color.Parse("#FFFFFFFF")),
                                                TextTrimming = TextTrimming.CharacterEllipsis,
                                                LineHeight = 20,
                                                MaxLines = 2
                                            },
                                            new TextBlock
                                            {
                                                [!TextBlock.TextProperty] = new Binding("FormattedDate"),
                                                FontSize = 12,
                                                Foreground = new ImmutableSolidColorBrush(Color.Parse("#FF999999"))
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Uses the same settings as BuildItemsPanel. Each call returns a new panel instance,
        /// because a control can have only one parent.
        /// </summary>
        public static Control BuildSecondItemsPanel()
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 24
            };
        }
    }

    /// <summary>
    /// InitializeComponent loads this control's markup and must run before any named element from
    /// it is used.
    /// </summary>
    public MyWatchView()
    {
        InitializeComponent();
    }

    // 全局缓存视频封面图片，避免重复下载
    private static readonly System.Collections.Generic.Dictionary<string, Bitmap> _coverCache = new();

    // 视频卡片模板
    private static Control BuildVideoCard()
    {
        // Builds the same card as the initializer version, one object at a time. Numeric colours
        // here are ARGB with alpha first, so 0xFF1E1E1E matches "#FF1E1E1E".
        var button = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            IsHitTestVisible = true,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // If the card is not inside a UserControl whose DataContext exposes PlayVideoCommand, the
        // binding does not resolve, Command stays unset, and a click runs no command.
        button.Bind(Button.CommandProperty, new Binding("DataContext.PlayVideoCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // A path-less binding yields the DataContext itself, so the command receives the clicked
        // item.
        button.Bind(Button.CommandParameterProperty, new Binding());

        // The selector matches the Border by its Name, so it depends on cardBorder keeping Name
        // "CardBorder". Renaming either side silently disables the hover shadow and scale.
        var cardHoverStyle = new Style(x => x.OfType<Button>().Class(":pointerover").Descendant().OfType<Border>().Name("CardBorder"));
        cardHoverStyle.Setters.Add(new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 8 24 0 #40000000")));
        cardHoverStyle.Setters.Add(new Setter(Visual.RenderTransformProperty, new ScaleTransform(1.05, 1.05)));
        button.Styles.Add(cardHoverStyle);

        // The selector matches by name, so it must stay equal to the overlay's Name "PlayOverlay".
        // The overlay rests at 0 through a style, not a local value, which would outrank the hover style.
        button.Styles.Add(new Style(x => x.OfType<Border>().Name("PlayOverlay")) { Setters = { new Setter(Visual.OpacityProperty, 0d) } });
        // When the pointer enters, this raises the overlay to 1, and the DoubleTransition on the
        // overlay animates the change over 300 ms. When the pointer leaves, the resting style
        // returns it to 0 with the same fade.
        var overlayHoverStyle = new Style(x => x.OfType<Button>().Class(":pointerover").Descendant().OfType<Border>().Name("PlayOverlay"));
        overlayHoverStyle.Setters.Add(new Setter(Visual.OpacityProperty, 1d));
        button.Styles.Add(overlayHoverStyle);

        // The explicit Width and Height fix every card at 260x380, whatever the title length or
        // image size.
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
        button.Content = cardBorder;

        // "300,*" gives the cover a fixed 300 pixels and the info row the remaining 80 pixels of
        // the 380-pixel card.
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

        // UniformToFill scales the image to cover the whole 260x300 area and crops the excess,
        // which coverBorder's ClipToBounds hides. For example, a 1920x1080 image is scaled to 300
        // pixels high, about 533 wide, and its sides are cut to 260.
        var coverImage = new Image { Stretch = Stretch.UniformToFill };
        coverImage.Bind(Talrovik.Converters.AsyncImageLoader.SourceProperty, new Binding("CoverUrl"));
        coverImage.Bind(Visual.IsVisibleProperty, new Binding("CoverUrl") { Converter = StringConverters.IsNotNullOrEmpty });
        coverPanel.Children.Add(coverImage);

        // The default bitmap is opened from the application's assets and decoded on every call, so
        // each card holds its own copy. It is drawn at half opacity.
        var defaultImage = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://Talrovik/Assets/Images/videoshelf_default_thumbnail_vertical.png"))),
            Stretch = Stretch.UniformToFill,
            Opacity = 0.5
        };
        // Visible only when CoverUrl is null or empty, the exact inverse of coverImage's
        // visibility.
        defaultImage.Bind(Visual.IsVisibleProperty, new Binding("CoverUrl") { Converter = StringConverters.IsNullOrEmpty });
        coverPanel.Children.Add(defaultImage);

        // A Panel draws its children in the order they were added, so this overlay, added last,
        // covers both images. Alpha 0xCC is 204 of 255, which darkens the cover by about 80
        // percent.
        var playOverlay = new Border
        {
            Name = "PlayOverlay",
            Background = new SolidColorBrush(0xCC000000),
            Transitions = new Transitions
            {
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(300) }
            }
        };
        coverPanel.Children.Add(playOverlay);

        // A corner radius of 28, half of the 56-pixel size, turns the square into a circle around
        // the play glyph.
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
        // The play button is the overlay's child, so it fades in and out together with the
        // overlay.
        playOverlay.Child = playButton;

        // 信息区域
        var infoGrid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        // The info area takes the card grid's second row, the 80 pixels below the cover.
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
        // Row 0 with a span of 2 stretches the gradient over both info rows, behind the text.
        Grid.SetRow(infoBackground, 0);
        Grid.SetRowSpan(infoBackground, 2);
        infoGrid.Children.Add(infoBackground);

        // Centred vertically within the star row, so a short one-line title leaves equal space
        // above and below the text block.
        var infoPanel = new StackPanel
        {
            Margin = new Thickness(16, 12, 16, 8),
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(infoPanel, 0);
        infoGrid.Children.Add(infoPanel);

        var titleText = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.Medium,
            Foreground = new SolidColorBrush(0xFFFFFFFF),
            TextTrimming = TextTrimming.CharacterEllipsis,
            LineHeight = 20,
            MaxLines = 2
        };
        // DisplayTitle is read from the card's item, which is the same DataContext that the
        // command parameter passes along.
        titleText.Bind(TextBlock.TextProperty, new Binding("DisplayTitle"));
        infoPanel.Children.Add(titleText);

        var dateText = new TextBlock
        {
            FontSize = 12,
            Foreground = new SolidColorBrush(0xFF999999)
        };
        // FormattedDate is shown as it arrives, in smaller grey text under the title.
        dateText.Bind(TextBlock.TextProperty, new Binding("FormattedDate"));
        infoPanel.Children.Add(dateText);

        // The button is the root of the tree. Each call builds a fresh, unparented card, so the
        // method can be called once per item.
        return button;
    }
}
