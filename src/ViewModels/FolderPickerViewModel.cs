using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

/// <summary>
/// 文件夹选择器 ViewModel
/// </summary>
public partial class FolderPickerViewModel : ObservableObject
{
    private readonly IFileService _fileService;

    [ObservableProperty]
    private ObservableCollection<FileNode> _folders = new();

    [ObservableProperty]
    private FileNode? _selectedFolder;

    [ObservableProperty]
    private string _currentFolderId = "0";

    [ObservableProperty]
    private string _currentPath = "根目录";

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private ObservableCollection<BreadcrumbItem> _breadcrumbs = new();

    public FolderPickerViewModel(IFileService fileService)
    {
        _fileService = fileService;
        Breadcrumbs.Add(new BreadcrumbItem("0", "根目录"));
    }

    public async Task InitializeAsync()
    {
        await LoadFoldersAsync();
    }

    private async Task LoadFoldersAsync()
    {
        IsLoading = true;
        // A selection belongs to the folder it was made in, so it is dropped whenever another
        // folder is listed.
        SelectedFolder = null;

        try
        {
            // Only the first 115 entries are requested, as in the cloud file picker; files are
            // dropped and only folders are listed.
            var response = await _fileService.GetFileListAsync(CurrentFolderId, 0, 115, "user_utime", false);
            Folders.Clear();
            if (response.Success && response.Data != null)
            {
                foreach (var folder in response.Data.Files
                    .Where(f => f.IsDirectory)
                    .OrderBy(f => f.FileName))
                {
                    Folders.Add(folder);
                }
            }
        }
        catch (Exception)
        {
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

        CurrentFolderId = folder.FileId;
        Breadcrumbs.Add(new BreadcrumbItem(folder.FileId, folder.FileName));
        UpdateCurrentPath();
        await LoadFoldersAsync();
    }

    [RelayCommand]
    private async Task GoBack()
    {
        // The root crumb added in the constructor is never removed, so Last() always has an
        // element.
        if (Breadcrumbs.Count <= 1)
            return;

        Breadcrumbs.RemoveAt(Breadcrumbs.Count - 1);
        CurrentFolderId = Breadcrumbs.Last().FolderId;
        UpdateCurrentPath();
        await LoadFoldersAsync();
    }

    private void UpdateCurrentPath()
    {
        CurrentPath = string.Join(" > ", Breadcrumbs.Select(b => b.FolderName));
    }
}
