/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Talrovik.Views;

public partial class CloudDownloadView : UserControl
{
    public CloudDownloadView()
    {
        InitializeComponent();
    }
}
