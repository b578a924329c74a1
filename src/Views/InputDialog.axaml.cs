using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Talrovik.Views;

/// <summary>
/// 文本输入对话框：确定返回输入内容，取消或关闭返回 null
/// </summary>
public partial class InputDialog : Window
{
    public InputDialog()
    {
        InitializeComponent();
    }

    public InputDialog(string title, string message, string defaultValue) : this()
    {
        Title = title;
        MessageText.Text = message;
        InputTextBox.Text = defaultValue;

        Opened += (_, _) =>
        {
            InputTextBox.Focus();
            InputTextBox.SelectAll();
        };
    }

    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        Close(InputTextBox.Text ?? string.Empty);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }
}
