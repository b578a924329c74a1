/*
 * Drives a folder-browsing dialog over a remote file store. It tracks the current folder, a
 * breadcrumb trail from the root, the listed entries and the picked files. Each navigation command
 * first updates the folder fields and the trail, then calls LoadFilesAsync to fetch that folder
 * and refill Files. Selection accepts only non-directory entries and either toggles them in a set
 * or replaces a single pick, depending on AllowMultipleSelection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

public partial class CloudFilePickerDialogViewModel : ObservableObject
{
    private readonly IFileService _fileService;

    [ObservableProperty]
    private ObservableCollection<FileNode> _files = new();

    [ObservableProperty]
    private ObservableCollection<FileNode> _selectedFiles = new();

    [ObservableProperty]
    private FileNode? _selectedFile;

    [ObservableProperty]
    private string _currentFolderId = "0";

    [ObservableProperty]
    private string _currentFolderName = "全部文件";

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _allowMultipleSelection;

    [ObservableProperty]
    private ObservableCollection<BreadcrumbItem> _breadcrumbs = new();

    public CloudFilePickerDialogViewModel(IFileService fileService)
    {
        _fileService = fileService;
        // The root crumb is seeded here and is never removed, because GoBack stops at one entry
        // and NavigateToBreadcrumb only trims entries after the chosen one.
        Breadcrumbs.Add(new BreadcrumbItem("0", "全部文件"));
    }

    public async Task LoadFilesAsync()
    {
        IsLoading = true;
        ErrorMessage = string.Empty;

        try
        {
            var response = await _fileService.GetFileListAsync(CurrentFolderId, 0, 115, "user_utime", false);
            // Files is cleared only on a successful response; on failure or an exception the
            // previous entries stay listed next to ErrorMessage.
            if (response.Success && response.Data != null)
            {
                Files.Clear();
                // Sorting by !IsDirectory puts false first, so folders come before files, each
                // group ordered by name.
                foreach (var file in response.Data.Files
                    .OrderBy(f => !f.IsDirectory)
                    .ThenBy(f => f.FileName))
                {
                    Files.Add(file);
                }
            }
            else
            {
                ErrorMessage = response.ErrorMessage ?? "加载文件列表失败";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"加载文件列表失败: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task OpenFolder(FileNode? folder)
    {
        if (folder == null || !folder.IsDirectory)
            return;

        CurrentFolderId = folder.CategoryId;
        CurrentFolderName = folder.FileName;
        Breadcrumbs.Add(new BreadcrumbItem(folder.CategoryId, folder.FileName));
        await LoadFilesAsync();
    }

    [RelayCommand]
    private async Task NavigateToBreadcrumb(BreadcrumbItem? breadcrumb)
    {
        if (breadcrumb == null)
            return;

        CurrentFolderId = breadcrumb.FolderId;
        CurrentFolderName = breadcrumb.FolderName;

        // If the crumb is not found, the trail is left as it is, but the folder fields above have
        // already switched and the load still runs.
        var index = Breadcrumbs.IndexOf(breadcrumb);
        if (index >= 0)
        {
            // Trims from the end down to index + 1: choosing A in [root, A, B] leaves [root, A].
            for (int i = Breadcrumbs.Count - 1; i > index; i--)
            {
                Breadcrumbs.RemoveAt(i);
            }
        }

        await LoadFilesAsync();
    }

    [RelayCommand]
    private async Task GoBack()
    {
        if (Breadcrumbs.Count <= 1)
            return;

        // With [root, A, B], B is dropped and A becomes the folder to load.
        Breadcrumbs.RemoveAt(Breadcrumbs.Count - 1);
        var lastBreadcrumb = Breadcrumbs.Last();
        CurrentFolderId = lastBreadcrumb.FolderId;
        CurrentFolderName = lastBreadcrumb.FolderName;
        await LoadFilesAsync();
    }

    [RelayCommand]
    private void ToggleFileSelection(FileNode? file)
    {
        if (file == null || file.IsDirectory)
            return;

        if (AllowMultipleSelection)
        {
            if (SelectedFiles.Contains(file))
            {
                SelectedFiles.Remove(file);
            }
            else
            {
                SelectedFiles.Add(file);
            }
        }
        else
        {
            // In single mode the pick replaces any previous one, and SelectedFile is updated only
            // in this branch.
            SelectedFiles.Clear();
            SelectedFiles.Add(file);
            SelectedFile = file;
        }
    }

    [RelayCommand]
    private async Task Refresh()
    {
        await LoadFilesAsync();
    }

    public bool IsFileSelected(FileNode file)
    {
        return SelectedFiles.Contains(file);
    }
}
