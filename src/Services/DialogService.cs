/*
 * Implements IDialogService on Avalonia, showing standard message boxes through MsBox.Avalonia and
 * two custom modal windows. Each method looks up the desktop main window to use as owner. Message
 * boxes fall back to an unowned window when there is none, while the input and folder-picker
 * dialogs return null instead. The injected file service is only passed on to the folder picker's
 * view model.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using MsBox.Avalonia;
using MsBox.Avalonia.Base;
using MsBox.Avalonia.Enums;

namespace Talrovik.Services
{
    public class DialogService : IDialogService
    {
        private readonly IFileService _fileService;

        public DialogService(IFileService fileService)
        {
            _fileService = fileService;
        }

        /// <summary>
        /// Returns null under any application lifetime other than the classic desktop one, and also
        /// while MainWindow is not yet set.
        /// </summary>
        private Window? GetMainWindow()
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                return desktop.MainWindow;
            }
            return null;
        }

        public async Task<DialogResult> ShowMessageAsync(string title, string message, DialogButton button = DialogButton.OK, DialogIcon icon = DialogIcon.Information)
        {
            var parentWindow = GetMainWindow();
            
            // Unknown DialogButton values fall back to a single OK button.
            var buttonEnum = button switch
            {
                DialogButton.OK => ButtonEnum.Ok,
                DialogButton.OKCancel => ButtonEnum.OkCancel,
                DialogButton.YesNo => ButtonEnum.YesNo,
                DialogButton.YesNoCancel => ButtonEnum.YesNoCancel,
                _ => ButtonEnum.Ok
            };

            // Unknown DialogIcon values show no icon.
            var iconEnum = icon switch
            {
                DialogIcon.Information => MsBox.Avalonia.Enums.Icon.Info,
                DialogIcon.Question => MsBox.Avalonia.Enums.Icon.Question,
                DialogIcon.Warning => MsBox.Avalonia.Enums.Icon.Warning,
                DialogIcon.Error => MsBox.Avalonia.Enums.Icon.Error,
                _ => MsBox.Avalonia.Enums.Icon.None
            };

            var box = MessageBoxManager.GetMessageBoxStandard(title, message, buttonEnum, iconEnum, Avalonia.Controls.WindowStartupLocation.CenterScreen);
            
            ButtonResult result;
            // With an owner, the box is modal to the main window; without one, it opens on its
            // own, centred on the screen.
            if (parentWindow != null)
            {
                result = await box.ShowWindowDialogAsync(parentWindow);
            }
            else
            {
                result = await box.ShowAsync();
            }

            // Any result other than Ok, Cancel, Yes or No maps to DialogResult.None.
            return result switch
            {
                ButtonResult.Ok => DialogResult.OK,
                ButtonResult.Cancel => DialogResult.Cancel,
                ButtonResult.Yes => DialogResult.Yes,
                ButtonResult.No => DialogResult.No,
                _ => DialogResult.None
            };
        }

        public async Task<bool> ShowConfirmAsync(string title, string message)
        {
            var result = await ShowMessageAsync(title, message, DialogButton.YesNo, DialogIcon.Question);
            // Only an explicit Yes counts as confirmation; No or any other result gives false.
            return result == DialogResult.Yes;
        }

        public async Task ShowErrorAsync(string title, string message)
        {
            await ShowMessageAsync(title, message, DialogButton.OK, DialogIcon.Error);
        }

        public async Task ShowInfoAsync(string title, string message)
        {
            await ShowMessageAsync(title, message, DialogButton.OK, DialogIcon.Information);
        }

        public async Task ShowWarningAsync(string title, string message)
        {
            await ShowMessageAsync(title, message, DialogButton.OK, DialogIcon.Warning);
        }

        public async Task<string?> ShowInputAsync(string title, string message, string defaultValue = "")
        {
            var parentWindow = GetMainWindow();
            // Without an owner window no dialog is shown, and callers get the same null they would
            // get if the user cancelled.
            if (parentWindow == null)
                return null;

            try
            {
                var dialog = new Talrovik.Views.InputDialog(title, message, defaultValue);
                // Returns the dialog's own close result. Exceptions while creating or showing it
                // are swallowed and also give null.
                return await dialog.ShowDialog<string?>(parentWindow);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<string?> ShowFolderPickerAsync()
        {
            var parentWindow = GetMainWindow();
            if (parentWindow == null)
                return null;

            try
            {
                // A new view model is created for each picker, and each one shares the injected
                // file service.
                var dialog = new Talrovik.Views.FolderPickerWindow
                {
                    DataContext = new Talrovik.ViewModels.FolderPickerViewModel(_fileService)
                };

                return await dialog.ShowDialog<string?>(parentWindow);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
