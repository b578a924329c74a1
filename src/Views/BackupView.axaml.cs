/*
 * Each time the control joins the visual tree with a BackupViewModel as DataContext, it hands that
 * model the hosting window, then awaits its initialization.
 */
using Avalonia.Controls;
using Talrovik.ViewModels;

namespace Talrovik.Views;

public partial class BackupView : UserControl
{
    public BackupView()
    {
        InitializeComponent();
        this.AttachedToVisualTree += async (s, e) =>
        {
            if (this.DataContext is BackupViewModel vm)
            {
                var topLevel = TopLevel.GetTopLevel(this) as Window;
                // Setup is skipped when the top level isn't a Window.
                if (topLevel != null)
                {
                    vm.SetOwner(topLevel);
                    await vm.InitializeAsync();
                }
            }
        };
    }
}
