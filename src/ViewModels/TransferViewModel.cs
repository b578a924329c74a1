/*
 * Mirrors the transfer service's tasks into three observable lists for the UI. AllTasks holds one
 * view model per TaskId, and DownloadTasks and UploadTasks hold those same instances filtered by
 * transfer type, so one Update call shows in both lists that hold it. Service events are posted to
 * the Avalonia UI thread before any list is touched. The first load is queued from the constructor
 * and reads active tasks, then history. The clear commands tell the service first and then drop
 * the matching view models from all three lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using Talrovik.Models;
using Talrovik.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace Talrovik.ViewModels
{
    public partial class TransferViewModel : ObservableObject
    {
        private readonly ITransferService _transferService;

        [ObservableProperty]
        private ObservableCollection<TransferTaskViewModel> _allTasks = new();

        [ObservableProperty]
        private ObservableCollection<TransferTaskViewModel> _downloadTasks = new();

        [ObservableProperty]
        private ObservableCollection<TransferTaskViewModel> _uploadTasks = new();

        [ObservableProperty]
        private int _selectedTabIndex;

        public TransferViewModel(ITransferService transferService)
        {
            _transferService = transferService;
            _transferService.TaskAdded += OnTaskAdded;
            _transferService.TaskUpdated += OnTaskUpdated;
            _transferService.TaskCompleted += OnTaskCompleted;
            _transferService.TaskRemoved += OnTaskRemoved;

            // The load is posted rather than called inline, so the constructor returns with empty
            // lists; a TaskAdded event handled before it is merged by TaskId when the load reaches
            // the same task.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                LoadTasks();
            });
        }

        private void OnTaskRemoved(object? sender, string taskId)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                RemoveTaskFromUI(taskId);
            });
        }

        public void ReloadTasks()
        {
            // Called off the UI thread, it re-posts itself and returns, so the clearing and
            // reloading always run on the UI thread; clearing first keeps the reload from leaving
            // stale entries beside fresh ones.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.InvokeAsync(ReloadTasks);
                return;
            }

            AllTasks.Clear();
            DownloadTasks.Clear();
            UploadTasks.Clear();
            LoadTasks();
        }

        private void LoadTasks()
        {
            // Load active tasks first
            var activeTasks = _transferService.GetAllTasks();

            int activeCount = 0;
            foreach (var task in activeTasks)
            {
                activeCount++;
                AddTaskToCollection(task);
            }

            // Load history
            var history = _transferService.GetHistory();
            int historyCount = 0;
            int addedCount = 0;
            int skippedCount = 0;

            foreach (var task in history)
            {
                historyCount++;
                // Only add if not already in active list (just in case)
                if (!AllTasks.Any(t => t.TaskId == task.TaskId))
                {
                    AddTaskToCollection(task);
                    addedCount++;
                }
                else
                {
                    skippedCount++;
                    System.Diagnostics.Debug.WriteLine($"[TransferVM] Skipped history task {task.TaskId} ({task.FileName}) - already exists");
                }
            }
        }

        private void OnTaskAdded(object? sender, TransferTask task)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                AddTaskToCollection(task);
            });
        }

        private void OnTaskUpdated(object? sender, TransferTask task)
        {
             Dispatcher.UIThread.InvokeAsync(() =>
            {
                UpdateTaskInCollection(task);
            });
        }

        private void OnTaskCompleted(object? sender, TransferTask task)
        {
             Dispatcher.UIThread.InvokeAsync(() =>
            {
                UpdateTaskInCollection(task);
            });
        }

        private void AddTaskToCollection(TransferTask task)
        {
            // Checked here as well because the load and the event handlers reach this method; an
            // off-thread call is re-queued instead of touching the bound lists.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.InvokeAsync(() => AddTaskToCollection(task));
                return;
            }

            // Check if task exists
            var existing = AllTasks.FirstOrDefault(t => t.TaskId == task.TaskId);
            if (existing != null)
            {
                existing.Update(task);
                System.Diagnostics.Debug.WriteLine($"[TransferVM] Updated existing task {task.TaskId} ({task.FileName})");
            }
            else
            {
                var vm = new TransferTaskViewModel(task, _transferService);
                AllTasks.Add(vm);
                
                // Download and FolderDownload go to DownloadTasks, Upload and FolderUpload to
                // UploadTasks; a task of any other type appears only in AllTasks.
                if (task.Type == TransferType.Download || task.Type == TransferType.FolderDownload)
                {
                    DownloadTasks.Add(vm);
                }
                else if (task.Type == TransferType.Upload || task.Type == TransferType.FolderUpload)
                {
                    UploadTasks.Add(vm);
                }
                
                System.Diagnostics.Debug.WriteLine($"[TransferVM] Added new task {task.TaskId} ({task.FileName}) to collections");
            }
        }

        /// <summary>
        /// Only refreshes tasks already shown: an update or completion event for an unknown TaskId
        /// is dropped, not added. It has no thread check of its own, so callers must already be on
        /// the UI thread.
        /// </summary>
        private void UpdateTaskInCollection(TransferTask task)
        {
             var existing = AllTasks.FirstOrDefault(t => t.TaskId == task.TaskId);
             if (existing != null)
             {
                 existing.Update(task);
                 System.Diagnostics.Debug.WriteLine($"[TransferVM] Updated task {task.TaskId} ({task.FileName}) status: {task.Status}");
             }
        }

        [RelayCommand]
        private void ClearCompleted()
        {
            // Only Completed counts here; Failed and Cancelled tasks stay. With nothing completed,
            // the service is not called and the loop does nothing.
            var completed = AllTasks.Where(t => t.Status == TransferStatus.Completed).ToList();
            
            var taskIdsToRemove = completed.Select(t => t.TaskId).ToList();
            
            if (taskIdsToRemove.Count > 0)
            {
                _transferService.RemoveCompletedTasks(taskIdsToRemove);
            }
            
            // Each view model is removed from both type lists; Remove on a list that lacks it just
            // returns false.
            foreach (var task in completed)
            {
                AllTasks.Remove(task);
                DownloadTasks.Remove(task);
                UploadTasks.Remove(task);
            }
        }

        [RelayCommand]
        private void ClearAllFinished()
        {
            var completedTasks = AllTasks.Where(t => t.Status == TransferStatus.Completed || 
                                                      t.Status == TransferStatus.Failed || 
                                                      t.Status == TransferStatus.Cancelled).ToList();
            
            if (completedTasks.Count == 0)
                return;
            
            // The service clears finished tasks by its own rules rather than by these ids, while
            // the UI drops only the Completed, Failed or Cancelled snapshot taken above; if the UI
            // shows none, the early return means the service is not asked.
            _transferService.RemoveAllFinishedTasks();
            
            foreach (var task in completedTasks)
            {
                AllTasks.Remove(task);
                DownloadTasks.Remove(task);
                UploadTasks.Remove(task);
            }
        }
        
        /// <summary>
        /// Changes only the UI lists, not the service, and does nothing for an unknown id; the
        /// removal event reaches it through the UI thread, so other callers must be on that thread
        /// too.
        /// </summary>
        public void RemoveTaskFromUI(string taskId)
        {
            var task = AllTasks.FirstOrDefault(t => t.TaskId == taskId);
            if (task != null)
            {
                AllTasks.Remove(task);
                DownloadTasks.Remove(task);
                UploadTasks.Remove(task);
            }
        }
    }
}
