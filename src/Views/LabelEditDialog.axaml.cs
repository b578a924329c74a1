/*
 * A modal window for creating or editing a label. The constructor loads the XAML layout, binds the
 * fixed colour palette to the combo box and fills the fields from an existing label, if one is
 * given. The OK and Cancel handlers end the dialog by passing a (confirmed, name, colour) tuple to
 * Close, which the caller receives as the dialog's result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System.Collections.Generic;

namespace Talrovik.Views
{
    public partial class LabelEditDialog : Window
    {
        private readonly TextBox _labelNameTextBox;
        private readonly ComboBox _colorComboBox;
        private readonly Models.Label? _editingLabel;
        /// <summary>
        /// The combo box items are these strings themselves, so SelectedItem is the hex colour
        /// returned on OK.
        /// </summary>
        private readonly List<string> _predefinedColors = new List<string>
        {
            "#FF0000", // 红色
            "#FF7F00", // 橙色
            "#FFFF00", // 黄色
            "#00FF00", // 绿色
            "#0000FF", // 蓝色
            "#4B0082", // 靛蓝
            "#9400D3", // 紫色
            "#FF1493", // 深粉
            "#00CED1", // 青色
            "#FF6347", // 番茄色
            "#32CD32", // 青柠绿
            "#FFD700"  // 金色
        };

        /// <summary>
        /// A null label puts the dialog in create mode.
        /// </summary>
        public LabelEditDialog() : this(null)
        {
        }

        public LabelEditDialog(Models.Label? label)
        {
            // This must run before FindControl, because the named controls exist only after the
            // XAML is loaded.
            InitializeComponent();
            
            // 获取控件引用
            _labelNameTextBox = this.FindControl<TextBox>("LabelNameTextBox") 
                ?? throw new System.InvalidOperationException("LabelNameTextBox not found");
            _colorComboBox = this.FindControl<ComboBox>("ColorComboBox") 
                ?? throw new System.InvalidOperationException("ColorComboBox not found");
            
            _editingLabel = label;

            // 设置颜色列表数据源
            _colorComboBox.ItemsSource = _predefinedColors;

            // 如果是编辑模式，填充数据
            if (label != null)
            {
                Title = "编辑标签";
                _labelNameTextBox.Text = label.Name;
                
                // 选择对应的颜色
                var colorIndex = _predefinedColors.IndexOf(label.Color ?? "#FF0000");
                // A null colour maps to "#FF0000", which is index 0. A colour outside the palette,
                // such as "#ABCDEF", gives -1 and also falls back to the first entry.
                _colorComboBox.SelectedIndex = colorIndex >= 0 ? colorIndex : 0;
            }
            else
            {
                Title = "新建标签";
                _colorComboBox.SelectedIndex = 0;
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void OnOkClick(object? sender, RoutedEventArgs e)
        {
            // Trimming first means input of only spaces becomes "" and is rejected, so the dialog
            // stays open with focus in the name box.
            var name = _labelNameTextBox.Text?.Trim();
            
            if (string.IsNullOrWhiteSpace(name))
            {
                // 名称为空，不允许确认
                _labelNameTextBox.Focus();
                return;
            }

            // If nothing is selected, the colour falls back to red.
            var color = _colorComboBox.SelectedItem as string ?? "#FF0000";
            
            Close((true, name, color));
        }

        private void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            // The empty strings only fill out the tuple shape; callers should check the false
            // flag.
            Close((false, string.Empty, string.Empty));
        }
    }
}
