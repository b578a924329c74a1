/*
 * Code-behind for a panel whose DataContext is expected to be a FileNode. Its click handlers act
 * on that file: the note and rating handlers open modal dialogs over the window that hosts the
 * panel. Each handler does nothing when the DataContext is not a FileNode.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Talrovik.Models;
using System;

namespace Talrovik.Views
{
    /// <summary>
    /// 文件详情面板
    /// </summary>
    public partial class FileDetailPanel : UserControl
    {
        public FileDetailPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This is an async void event handler. Awaiting ShowDialog means it resumes only after the
        /// note dialog closes.
        /// </summary>
        private async void OnEditRemarksClick(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not Talrovik.Models.FileNode file)
                return;
            
            var dialog = new FileNoteDialog(file);
            
            // When the panel's top level is not a Window, the dialog is created but never shown.
            if (TopLevel.GetTopLevel(this) is Window window)
            {
                await dialog.ShowDialog(window);
            }
        }

        private async void OnAddLabelClick(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not Talrovik.Models.FileNode file)
                return;
            
            var topLevel = TopLevel.GetTopLevel(this);
            var dialogService = App.GetService<Talrovik.Services.IDialogService>();
            
            // Nothing is shown when no dialog service is returned.
            if (dialogService != null)
            {
                await dialogService.ShowInfoAsync("提示", "添加标签功能待实现");
            }
        }

        private async void OnRateFileClick(object? sender, RoutedEventArgs e)
        {
            // Any exception from building or showing the rating dialog is caught and dropped here,
            // so it does not escape this async void handler.
            try
            {
                var file = this.DataContext as FileNode;
                if (file != null)
                {
                    var dialog = new Talrovik.Views.RateFileDialog(file);
                    if (TopLevel.GetTopLevel(this) is Window window)
                    {
                        await dialog.ShowDialog<bool>(window);
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }
    }
}
