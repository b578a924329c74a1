/*
 * Loads the window markup and, when an API service can be resolved, binds a social view model
 * built on it.
 */
using Avalonia.Controls;
using Talrovik.ViewModels;
using Talrovik.Services;

namespace Talrovik.Views;

public partial class SocialWindow : Window
{
    public SocialWindow()
    {
        InitializeComponent();
        
        // Set DataContext
        var apiService = App.GetService<IApiService>();
        // Without a service, DataContext stays unset, so bindings in the markup have no source.
        if (apiService != null)
        {
            DataContext = new SocialViewModel(apiService);
        }
    }

    private void InitializeComponent()
    {
        Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
}
