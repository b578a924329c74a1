/*
 * Avalonia settings window that, on opening, passes itself to its SettingsViewModel data context
 * and then awaits that view model's initialization.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Talrovik.ViewModels;

namespace Talrovik.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
    }

    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // A null or non-SettingsViewModel DataContext skips both calls; the owner window is always
        // set before initialization starts.
        if (DataContext is SettingsViewModel vm)
        {
            vm.SetOwnerWindow(this);
            await vm.InitializeAsync();
        }
    }
}
