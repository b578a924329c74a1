#pragma warning disable CS0105
using Talrovik.Converters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Converters;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Net.Http;
using Talrovik.Services;
using Talrovik.Models;
using Avalonia.Media;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Input.TextInput;
using System.Windows;
using Avalonia.Media.TextFormatting;
using System.Text.Json.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace Talrovik.Views;

public partial class RecycleBinView : UserControl
{
    /// <summary>
    /// Takes no arguments, so the view can be created directly from markup.
    /// </summary>
    public RecycleBinView()
    {
        // Loads the paired markup and builds its controls, so any code that reads child controls
        // must run after this call.
        InitializeComponent();
    }
}
