/*
 * Routes taps on the page's "view all" links and collection cards to commands on the
 * MyListenViewModel held in DataContext, and builds the card for each collection in code. Every
 * handler checks the DataContext type first, so taps do nothing until a MyListenViewModel is
 * attached. Each card is a borderless Button whose Command is bound, through the nearest
 * UserControl ancestor, to PlayCollectionCommand, with the card's own data as the parameter. The
 * Tapped and PointerPressed handlers reach the same command from code. BuildCollectionCard and
 * XamlClosure_26.Build_8 build matching card trees, BuildItemsPanel lays the cards out in a row,
 * and the hover effects rely on the Border names "CardBorder" and "PlayOverlay".
 */
using Avalonia.Controls;
using Avalonia.Input;
using Talrovik.ViewModels;
using Talrovik.Models;
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using System.Linq;
using Avalonia.Media.Immutable;

namespace Talrovik.Views;

/// <summary>
/// “我听”页面视图：以横排卡片展示合集，DataContext 为 MyListenViewModel。
/// </summary>
public partial class MyListenView : UserControl
{
    public MyListenView()
    {
        // Loads the paired AXAML markup into this control; it must run before anything reads
        // controls declared there.
        InitializeComponent();
    }

    /// <summary>
    /// The four view-all handlers pass null, so these commands receive no item. If DataContext is
    /// not yet a MyListenViewModel, the tap is ignored.
    /// </summary>
    private void OnViewAllRecentListenTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is MyListenViewModel vm)
        {
            vm.ViewAllRecentListenCommand.Execute(null);
        }
    }

    private void OnViewAllCustomListTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is MyListenViewModel vm)
        {
            vm.ViewAllCustomListCommand.Execute(null);
        }
    }

    private void OnViewAllRecentAddTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is MyListenViewModel vm)
        {
            vm.ViewAllRecentAddCommand.Execute(null);
        }
    }

    private void OnViewAllNotListenedTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is MyListenViewModel vm)
        {
            vm.ViewAllNotListenedCommand.Execute(null);
        }
    }

    /// <summary>
    /// The collection comes from the sender Button's DataContext and the command from the page's
    /// DataContext. Any other sender type, or card data that is not a MyListenCollection, is
    /// ignored.
    /// </summary>
    private void OnCollectionItemTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Button button && button.DataContext is MyListenCollection collection)
        {
            if (DataContext is MyListenViewModel vm)
            {
                vm.PlayCollectionCommand.Execute(collection);
            }
        }
    }

    /// <summary>
    /// Same dispatch as the tap handler, but on pointer press. The event is marked handled only
    /// when a view model is present; otherwise the press keeps bubbling to ancestors.
    /// </summary>
    private void OnCollectionItemPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Button button && button.DataContext is MyListenCollection collection)
        {
            if (DataContext is MyListenViewModel vm)
            {
                vm.PlayCollectionCommand.Execute(collection);
                e.Handled = true;
            }
        }
    }

    // 收藏卡片模板
    private static Control BuildCollectionCard(object? item, INameScope nameScope)
    {
        // A transparent background with zero border and zero padding lets the card border fill the
        // Button edge to edge. The hand cursor marks it as clickable.
        var button = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            IsHitTestVisible = true,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // FindAncestor with AncestorType UserControl walks up from the card to the nearest
        // UserControl. The command therefore comes from that control's DataContext (the page view
        // model), not from the card's collection data.
        button.Bind(Button.CommandProperty, new Binding("DataContext.PlayCollectionCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // An empty Binding resolves to the card's DataContext itself, so a click passes the whole
        // collection object to PlayCollectionCommand.
        button.Bind(Button.CommandParameterProperty, new Binding());

        // While the pointer is over this Button, its descendant Border named CardBorder gets a
        // deeper shadow and a 1.05 scale; for example, 260×340 renders as 273×357. Only the shadow
        // has a transition, so the scale applies at once.
        var cardHoverStyle = new Style(x => x.OfType<Button>().Class(":pointerover").Descendant().OfType<Border>().Name("CardBorder"));
        cardHoverStyle.Add(new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 8 24 0 #40000000")));
        cardHoverStyle.Add(new Setter(Visual.RenderTransformProperty, new ScaleTransform(1.05, 1.05)));
        button.Styles.Add(cardHoverStyle);

        // The overlay rests at 0 through a style, not a local value, which would outrank the hover style.
        button.Styles.Add(new Style(x => x.OfType<Border>().Name("PlayOverlay")) { Setters = { new Setter(Visual.OpacityProperty, 0d) } });
        // When hover ends, this style stops applying and opacity falls back to the resting style's
        // 0. The overlay's 300 ms DoubleTransition fades it in both directions.
        var overlayHoverStyle = new Style(x => x.OfType<Button>().Class(":pointerover").Descendant().OfType<Border>().Name("PlayOverlay"));
        overlayHoverStyle.Add(new Setter(Visual.OpacityProperty, 1d));
        button.Styles.Add(overlayHoverStyle);

        // The fixed 260×340 size gives every card the same footprint, and ClipToBounds keeps the
        // cover content inside the card. The BoxShadowsTransition animates between this resting
        // shadow and the hover shadow over 300 ms.
        var cardBorder = new Border
        {
            Name = "CardBorder",
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Color.Parse("#1E1E1E")),
            Width = 260,
            Height = 340,
            ClipToBounds = true,
            BoxShadow = BoxShadows.Parse("0 4 12 0 #30000000"),
            Transitions = new Transitions
            {
                new BoxShadowsTransition { Property = Border.BoxShadowProperty, Duration = TimeSpan.FromMilliseconds(300) }
            }
        };
        // Registers the border in the caller's scope under the same string as its Name, so it can
        // be looked up there. The hover selectors themselves match on Name.
        nameScope.Register("CardBorder", cardBorder);
        button.Content = cardBorder;

        // Row 0 is a fixed 200 px cover, and the * row takes the rest: 340 − 200 = 140 px for the
        // text.
        var cardGrid = new Grid { RowDefinitions = new RowDefinitions("200,*") };
        cardBorder.Child = cardGrid;

        // 封面区域
        var coverBorder = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#2A2A2A")),
            ClipToBounds = true
        };
        Grid.SetRow(coverBorder, 0);
        cardGrid.Children.Add(coverBorder);

        var coverPanel = new Panel();
        coverBorder.Child = coverPanel;

        var coverImage = new Image { Stretch = Stretch.UniformToFill };
        // The cover is loaded through Talrovik.Converters.AsyncImageLoader.SourceProperty, not
        // Image.Source. It is shown only when CoverUrl is non-empty; defaultImage uses the
        // opposite converter, so exactly one of the two images is visible for any CoverUrl.
        coverImage.Bind(Talrovik.Converters.AsyncImageLoader.SourceProperty, new Binding("CoverUrl"));
        coverImage.Bind(Visual.IsVisibleProperty, new Binding("CoverUrl") { Converter = StringConverters.IsNotNullOrEmpty });
        coverPanel.Children.Add(coverImage);

        // A new Bitmap is decoded from the packaged asset each time a card is built, so every card
        // holds its own copy of the placeholder. At 0.5 opacity it appears as a dimmed fallback.
        var defaultImage = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://Talrovik/Assets/Images/videoshelf_default_thumbnail_vertical.png"))),
            Stretch = Stretch.UniformToFill,
            Opacity = 0.5
        };
        defaultImage.Bind(Visual.IsVisibleProperty, new Binding("CoverUrl") { Converter = StringConverters.IsNullOrEmpty });
        coverPanel.Children.Add(defaultImage);

        // Added last to coverPanel, so it draws above both images. Its Opacity is left unset here
        // so the button's styles control it.
        var playOverlay = new Border
        {
            Name = "PlayOverlay",
            Background = new SolidColorBrush(Color.Parse("#CC000000")),
            Transitions = new Transitions
            {
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(300) }
            }
        };
        nameScope.Register("PlayOverlay", playOverlay);
        coverPanel.Children.Add(playOverlay);

        // A 56 px square with CornerRadius 28 (half its width) renders as a circle centred over
        // the cover.
        var playButton = new Border
        {
            Width = 56,
            Height = 56,
            Background = new SolidColorBrush(Color.Parse("#0099FF")),
            CornerRadius = new CornerRadius(28),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        playOverlay.Child = playButton;

        // The 4 px left margin shifts the triangle glyph slightly right within the circle.
        playButton.Child = new TextBlock
        {
            Text = "▶",
            FontSize = 20,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0)
        };

        // 信息区域
        var infoGrid = new Grid();
        Grid.SetRow(infoGrid, 1);
        cardGrid.Children.Add(infoGrid);

        // A full-size Border added first to infoGrid lies behind infoPanel as a background layer
        // for the info area.
        infoGrid.Children.Add(new Border { Background = new SolidColorBrush(Color.Parse("#00000015")) });

        var infoPanel = new StackPanel
        {
            Margin = new Thickness(16, 14, 16, 14),
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Top
        };
        infoGrid.Children.Add(infoPanel);

        // Text wraps to at most 2 lines of 21 px, so the title takes up to 42 px. Longer titles
        // are cut with an ellipsis at a character boundary.
        var titleText = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 2,
            LineHeight = 21,
            TextWrapping = TextWrapping.Wrap
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        infoPanel.Children.Add(titleText);

        var countText = new TextBlock
        {
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#999999"))
        };
        // FormattedFileCount is shown as-is, with no converter or format string on the binding.
        countText.Bind(TextBlock.TextProperty, new Binding("FormattedFileCount"));
        infoPanel.Children.Add(countText);

        return button;
    }

    // 收藏列表布局面板
    private static Panel BuildItemsPanel()
    {
        // Cards sit in one horizontal row, 30 px apart, with no wrapping. A row of n cards is 260n
        // + 30(n−1) px wide; for example, 4 cards need 1130 px. The hover scale is a render
        // transform, so it does not change these widths.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 30
        };
    }

    private partial class XamlClosure_26
    {
        /// <summary>
        /// Builds the same card as BuildCollectionCard but registers no names in any scope. The
        /// hover styles still find CardBorder and PlayOverlay because their selectors match the
        /// Name property.
        /// </summary>
        public static object Build_8(IServiceProvider serviceProvider)
        {
            // ImmutableSolidColorBrush takes a packed ARGB value; a zero alpha byte makes this
            // background transparent, matching Brushes.Transparent in BuildCollectionCard.
            var button = new Button
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0)
            };
            // As in BuildCollectionCard, the command comes from the nearest UserControl's
            // DataContext and the parameter is the card's own data. Setting IsHitTestVisible and
            // Cursor after the bindings gives the same result.
            button.Bind(Button.CommandProperty, new Binding("DataContext.PlayCollectionCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            button.Bind(Button.CommandParameterProperty, new Binding());
            button.IsHitTestVisible = true;
            button.Cursor = new Cursor(StandardCursorType.Hand);

            // One style carries both hover setters for CardBorder: a larger shadow, animated by
            // the border's transition, and an immediate 1.05 scale.
            button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Descendant().OfType<Border>().Name("CardBorder"))
            {
                Setters =
                {
                    new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 8 24 0 #40000000")),
                    new Setter(Visual.RenderTransformProperty, new ScaleTransform(1.05, 1.05))
                }
            });
            // The overlay rests at Opacity 0 through the first style (a local value would outrank
            // the hover style). The second raises it to 1, and the overlay's DoubleTransition turns
            // the change into a 300 ms fade. Both depend on the name "PlayOverlay".
            button.Styles.Add(new Style(x => x.OfType<Border>().Name("PlayOverlay")) { Setters = { new Setter(Visual.OpacityProperty, 0d) } });
            button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Descendant().OfType<Border>().Name("PlayOverlay"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 1.0)
                }
            });

            var cardBorder = new Border
            {
                Name = "CardBorder",
                CornerRadius = new CornerRadius(12),
                Background = new ImmutableSolidColorBrush(0xFF1E1E1Eu),
                Width = 260,
                Height = 340,
                ClipToBounds = true,
                BoxShadow = BoxShadows.Parse("0 4 12 0 #30000000"),
                Transitions = new Transitions
                {
                    new BoxShadowsTransition
                    {
                        Property = Border.BoxShadowProperty,
                        Duration = TimeSpan.FromMilliseconds(300)
                    }
                }
            };
            // No scope registration is made for the border here; the style selectors reach it
            // through its Name.
            button.Content = cardBorder;

            var cardGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("200,*")
            };
            cardBorder.Child = cardGrid;

            // Cover area
            var coverBorder = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF2A2A2Au),
                ClipToBounds = true
            };
            Grid.SetRow(coverBorder, 0);
            cardGrid.Children.Add(coverBorder);

            var coverPanel = new Panel();
            coverBorder.Child = coverPanel;

            // The cover image and the placeholder split on CoverUrl with opposite converters, so a
            // null or empty URL shows the dimmed packaged placeholder instead.
            var coverImage = new Image
            {
                Stretch = Stretch.UniformToFill
            };
            coverImage.Bind(Talrovik.Converters.AsyncImageLoader.SourceProperty, new Binding("CoverUrl"));
            coverImage.Bind(Visual.IsVisibleProperty, new Binding("CoverUrl")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });
            coverPanel.Children.Add(coverImage);

            var placeholderImage = new Image
            {
                Source = new Bitmap(AssetLoader.Open(new Uri("avares://Talrovik/Assets/Images/videoshelf_default_thumbnail_vertical.png"))),
                Stretch = Stretch.UniformToFill,
                Opacity = 0.5
            };
            placeholderImage.Bind(Visual.IsVisibleProperty, new Binding("CoverUrl")
            {
                Converter = StringConverters.IsNullOrEmpty
            });
            coverPanel.Children.Add(placeholderImage);

            // The play circle and its glyph are nested inline as the overlay's Child, with the
            // same layout as playOverlay in BuildCollectionCard. Opacity is again left to the
            // styles.
            var playOverlay = new Border
            {
                Name = "PlayOverlay",
                Background = new ImmutableSolidColorBrush(0xCC000000u),
                Transitions = new Transitions
                {
                    new DoubleTransition
                    {
                        Property = Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(300)
                    }
                },
                Child = new Border
                {
                    Width = 56,
                    Height = 56,
                    Background = new ImmutableSolidColorBrush(0xFF0099FFu),
                    CornerRadius = new CornerRadius(28),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = "▶",
                        FontSize = 20,
                        Foreground = new ImmutableSolidColorBrush(0xFFFFFFFFu),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(4, 0, 0, 0)
                    }
                }
            };
            // Added after both images, so the overlay paints above whichever one is visible.
            coverPanel.Children.Add(playOverlay);

            // Info area
            var infoGrid = new Grid();
            Grid.SetRow(infoGrid, 1);
            cardGrid.Children.Add(infoGrid);

            infoGrid.Children.Add(new Border
            {
                Background = new ImmutableSolidColorBrush(21u)
            });

            var infoPanel = new StackPanel
            {
                Margin = new Thickness(16, 14, 16, 14),
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Top
            };
            infoGrid.Children.Add(infoPanel);

            var titleText = new TextBlock
            {
                FontSize = 15,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFFu),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 2,
                LineHeight = 21,
                TextWrapping = TextWrapping.Wrap
            };
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            infoPanel.Children.Add(titleText);

            // With infoPanel's Spacing of 8, this line sits 8 px below the title's last line.
            var fileCountText = new TextBlock
            {
                FontSize = 12,
                Foreground = new ImmutableSolidColorBrush(0xFF999999u)
            };
            fileCountText.Bind(TextBlock.TextProperty, new Binding("FormattedFileCount"));
            infoPanel.Children.Add(fileCountText);

            // The Button is the root that is returned, so the command bindings and hover styles
            // travel with the card.
            return button;
        }
    }
}
