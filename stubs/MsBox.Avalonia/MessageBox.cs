// Stand-in for the MsBox.Avalonia package, used by Talrovik's DialogService, NotesViewModel and several windows: a plain code-built message box.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MsBox.Avalonia.Base;
using MsBox.Avalonia.Enums;

namespace MsBox.Avalonia.Enums
{
    public enum ButtonEnum { Ok, OkCancel, YesNo, YesNoCancel }

    public enum ButtonResult { Ok, Cancel, Yes, No, None }

    public enum Icon { None, Info, Question, Warning, Error }
}

namespace MsBox.Avalonia.Base
{
    public interface IMsBox<T>
    {
        /// <summary>Shows the box as a free-standing window; completes when it closes.</summary>
        Task<T> ShowAsync();

        /// <summary>Shows the box modal to <paramref name="owner"/>; completes when it closes.</summary>
        Task<T> ShowWindowDialogAsync(Window owner);
    }
}

namespace MsBox.Avalonia
{
    public static class MessageBoxManager
    {
        public static IMsBox<ButtonResult> GetMessageBoxStandard(string title, string text,
            ButtonEnum @enum = ButtonEnum.Ok, Icon icon = Icon.None,
            WindowStartupLocation windowStartupLocation = WindowStartupLocation.CenterScreen)
            => new StandardMessageBox(title, text, @enum, icon, windowStartupLocation);
    }

    internal sealed class StandardMessageBox : IMsBox<ButtonResult>
    {
        private readonly string _title;
        private readonly string _text;
        private readonly ButtonEnum _buttons;
        private readonly Icon _icon;
        private readonly WindowStartupLocation _startupLocation;

        public StandardMessageBox(string title, string text, ButtonEnum buttons, Icon icon, WindowStartupLocation startupLocation)
        {
            _title = title;
            _text = text;
            _buttons = buttons;
            _icon = icon;
            _startupLocation = startupLocation;
        }

        public Task<ButtonResult> ShowAsync()
        {
            var (window, result) = BuildWindow();
            var tcs = new TaskCompletionSource<ButtonResult>();
            window.Closed += (_, _) => tcs.TrySetResult(result());
            window.Show();
            return tcs.Task;
        }

        public async Task<ButtonResult> ShowWindowDialogAsync(Window owner)
        {
            // Callers may pass a null main window; the box is then shown on its own.
            if (owner == null)
                return await ShowAsync();
            var (window, result) = BuildWindow();
            await window.ShowDialog(owner);
            return result();
        }

        /// <summary>Builds the window; the returned function gives the pressed button (None when closed otherwise).</summary>
        private (Window window, Func<ButtonResult> result) BuildWindow()
        {
            var pressed = ButtonResult.None;
            var window = new Window
            {
                Title = _title ?? string.Empty,
                SizeToContent = SizeToContent.WidthAndHeight,
                MinWidth = 320,
                MaxWidth = 640,
                CanResize = false,
                ShowInTaskbar = false,
                WindowStartupLocation = _startupLocation
            };

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 8,
                Margin = new Thickness(0, 16, 0, 0)
            };
            var kinds = _buttons switch
            {
                ButtonEnum.OkCancel => new[] { ButtonResult.Ok, ButtonResult.Cancel },
                ButtonEnum.YesNo => new[] { ButtonResult.Yes, ButtonResult.No },
                ButtonEnum.YesNoCancel => new[] { ButtonResult.Yes, ButtonResult.No, ButtonResult.Cancel },
                _ => new[] { ButtonResult.Ok }
            };
            foreach (var kind in kinds)
            {
                var button = new Button
                {
                    Content = kind switch
                    {
                        ButtonResult.Ok => "确定",
                        ButtonResult.Cancel => "取消",
                        ButtonResult.Yes => "是",
                        _ => "否"
                    },
                    MinWidth = 80,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    IsDefault = kind == kinds[0],
                    // Escape picks Cancel when there is one, else No, else the only button.
                    IsCancel = kind == (kinds.Contains(ButtonResult.Cancel) ? ButtonResult.Cancel
                        : kinds.Contains(ButtonResult.No) ? ButtonResult.No : kinds[0])
                };
                button.Click += (_, _) =>
                {
                    pressed = kind;
                    window.Close();
                };
                buttonPanel.Children.Add(button);
            }

            var body = new DockPanel { Margin = new Thickness(20) };
            DockPanel.SetDock(buttonPanel, Dock.Bottom);
            body.Children.Add(buttonPanel);

            var glyph = _icon switch
            {
                Icon.Info => ("i", Colors.SteelBlue),
                Icon.Question => ("?", Colors.SteelBlue),
                Icon.Warning => ("!", Colors.DarkOrange),
                Icon.Error => ("×", Colors.Crimson),
                _ => ((string?)null, Colors.Transparent)
            };
            if (glyph.Item1 != null)
            {
                var iconBlock = new Border
                {
                    Width = 32,
                    Height = 32,
                    CornerRadius = new CornerRadius(16),
                    Background = new SolidColorBrush(glyph.Item2),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 0, 12, 0),
                    Child = new TextBlock
                    {
                        Text = glyph.Item1,
                        Foreground = Brushes.White,
                        FontWeight = FontWeight.Bold,
                        FontSize = 18,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                DockPanel.SetDock(iconBlock, Dock.Left);
                body.Children.Add(iconBlock);
            }

            body.Children.Add(new SelectableTextBlock
            {
                Text = _text ?? string.Empty,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            });

            window.Content = body;
            return (window, () => pressed);
        }
    }
}
