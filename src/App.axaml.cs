using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Microsoft.Extensions.DependencyInjection;
using Talrovik.Services;
using Talrovik.Services.Platform;
using Talrovik.ViewModels;
using Talrovik.Views;

namespace Talrovik;

public partial class App : Application
{
    private static IServiceProvider? _services;

    /// <summary>
    /// The service registry: every service, view model and window that the program asks for.
    /// </summary>
    public static IServiceProvider Services => _services ??= BuildServices();

    public static T? GetService<T>() where T : class => Services.GetService<T>();

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override async void OnFrameworkInitializationCompleted()
    {
        PlatformCapabilities.Initialize();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            ChangeTheme(await GetService<ISettingsService>()!.GetSettingAsync<string>("Theme") ?? "Light");
            _ = GetService<AutoBackupScheduler>()!.StartAsync();
            desktop.Exit += (_, _) => GetService<ITransferService>()?.SaveAllTasksForShutdown();

            if (await GetService<IAuthService>()!.IsLoggedInAsync())
            {
                desktop.MainWindow = GetService<MainWindow>();
            }
            else
            {
                desktop.MainWindow = GetService<LoginWindow>();
            }
            desktop.MainWindow?.Show();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Applies "Light", "Dark" or "Auto" (follow the system) as the settings store it.
    /// </summary>
    public static void ChangeTheme(string themeMode)
    {
        if (Current == null)
        {
            return;
        }

        Current.RequestedThemeVariant = themeMode switch
        {
            "Light" => ThemeVariant.Light,
            "Dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };
    }

    private static IServiceProvider BuildServices()
    {
        var services = new ServiceCollection();

        services.AddSingleton<IAppConfigService, AppConfigService>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<ICacheService, CacheService>();
        services.AddSingleton<IApiService, ApiService>();
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<IFileService, FileService>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<IFileOpenService, FileOpenService>();
        services.AddSingleton<ICredentialsService, CredentialsService>();
        services.AddSingleton<IBackupService, BackupService>();
        services.AddSingleton<AutoBackupScheduler>();
        services.AddSingleton<IFamilyShareService, FamilyShareService>();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            services.AddSingleton<IAudioPlaybackService, NAudioPlaybackService>();
        }
        else
        {
            services.AddSingleton<IAudioPlaybackService, CrossPlatformAudioService>();
        }
        services.AddSingleton<IDownloadService, DownloadService>();
        services.AddSingleton<ICloudExtractService, CloudExtractService>();
        services.AddSingleton<IFeedbackService, FeedbackService>();
        services.AddSingleton<IFileNoteService, FileNoteService>();
        services.AddSingleton<IFileRatingService, FileRatingService>();
        services.AddSingleton<ICaptchaServerService, CaptchaServerService>();
        services.AddSingleton<IHiddenModeService, HiddenModeService>();
        services.AddSingleton<IIconService, IconService>();
        services.AddSingleton<IKeyboardShortcutService, KeyboardShortcutService>();
        services.AddSingleton<ILabelService, LabelService>();
        services.AddSingleton<ILocalDownloadService, LocalDownloadService>();
        services.AddSingleton<IMultimediaService, MultimediaService>();
        services.AddSingleton<INotesService, NotesService>();
        services.AddSingleton<IOfflineService, OfflineService>();
        services.AddSingleton<IPerformanceMonitorService, PerformanceMonitorService>();
        services.AddSingleton<IPinnedFilesService, PinnedFilesService>();
        services.AddSingleton<IRecentOperationService, RecentOperationService>();
        services.AddSingleton<IRecycleBinService, RecycleBinService>();
        services.AddSingleton<ISearchService, SearchService>();
        services.AddSingleton<ISecurityKeyService, SecurityKeyService>();
        services.AddSingleton<IShareService, ShareService>();
        services.AddSingleton<ISocialService, SocialService>();
        services.AddSingleton<ISystemPlayerService, SystemPlayerService>();
        services.AddSingleton<ITransferService, TransferService>();
        services.AddSingleton<IUploadService, UploadService>();
        services.AddSingleton<VideoProxyService>();
        services.AddSingleton<IVideoProxyService>(provider => provider.GetRequiredService<VideoProxyService>());
        services.AddSingleton<IClipboardMonitorService, ClipboardMonitorService>();
        services.AddSingleton<ITrayIconService, TrayIconService>();
        services.AddSingleton<IPowerManagementService, PowerManagementService>();
        services.AddSingleton<IGlobalHotkeyService, GlobalHotkeyService>();
        services.AddSingleton<ITaskbarService, TaskbarService>();
        services.AddSingleton<IFileAssociationService, FileAssociationService>();

        services.AddTransient<MainViewModel>();
        services.AddTransient<LoginViewModel>();
        services.AddTransient<OfflineDownloadViewModel>();
        services.AddTransient<RecentOperationViewModel>();
        services.AddTransient<RecentUploadViewModel>();
        services.AddTransient<RecentReceiveViewModel>();
        services.AddTransient<StarredFilesViewModel>();
        services.AddTransient<LabelManagerViewModel>();
        services.AddTransient<LabelFilesViewModel>();
        services.AddTransient<LabelFilterViewModel>();
        services.AddTransient<LocalDownloadViewModel>();
        services.AddTransient<ShareListViewModel>();
        services.AddTransient<FamilyShareViewModel>();
        services.AddTransient<RecycleBinViewModel>();
        services.AddTransient<SocialViewModel>();
        services.AddTransient<ChatViewModel>();
        services.AddTransient<FriendsViewModel>();
        services.AddTransient<LifeViewModel>();
        services.AddTransient<HelpViewModel>();
        services.AddTransient<TransferViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<SearchViewModel>();
        services.AddTransient<MyListenViewModel>();
        services.AddTransient<MyWatchViewModel>();
        services.AddTransient<BackupViewModel>();
        services.AddTransient<CredentialsViewModel>();
        services.AddTransient<NotesViewModel>();
        services.AddTransient<SecurityKeyInputDialogViewModel>();
        services.AddTransient<AudioCollectionDetailViewModel>();
        services.AddTransient<VideoShelfDetailViewModel>();
        services.AddTransient<NoteEditorDialogViewModel>();
        services.AddTransient<NoteDetailDialogViewModel>();
        services.AddTransient<PasswordDetailViewModel>();
        services.AddTransient<DocumentViewerViewModel>();
        services.AddTransient<DiaryEditorDialogViewModel>();
        services.AddTransient<DiaryDetailViewModel>();
        services.AddTransient<DecompressDialogViewModel>();
        services.AddTransient<CertificateDetailViewModel>();

        services.AddTransient<MainWindow>();
        services.AddTransient<LoginWindow>();
        services.AddTransient<DocumentViewerWindow>();
        services.AddTransient<TransferWindow>();

        return services.BuildServiceProvider();
    }
}
