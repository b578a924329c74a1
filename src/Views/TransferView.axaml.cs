/*
 * Avalonia user control whose constructor only loads its paired markup layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Talrovik.ViewModels;

namespace Talrovik.Views;

public partial class TransferView : UserControl
{
    public TransferView()
    {
        InitializeComponent();
    }
}
