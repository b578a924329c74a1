/*
 * Backs a one-to-one chat screen. Once InitializeAsync sets the friend, LoadChatHistoryAsync pulls
 * a batch of history from ISocialService, shows it oldest first and marks received unread messages
 * as read. Text, file and image sends each call the service first, and only on success append a
 * locally built ChatMessage to Messages, so the list shows what was accepted without reloading.
 * IsLoading and IsSending are set around each call and reset in finally blocks. Failures are
 * reported through INotificationService instead of being thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text.Json;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;
using Talrovik.Views;

namespace Talrovik.ViewModels
{
    /// <summary>
    /// 聊天详情ViewModel
    /// </summary>
    public partial class ChatDetailViewModel : ObservableObject
    {
        /// <summary>
        /// Supplies history, read-marking and every send; each response exposes Success, Data and
        /// ErrorMessage, which the methods check before touching Messages.
        /// </summary>
        private readonly ISocialService _socialService;
        private readonly INotificationService _notificationService;

        /// <summary>
        /// Null until InitializeAsync runs, and every command returns early while it is null;
        /// changes also raise ChatTitle and FriendAvatar.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ChatTitle))]
        [NotifyPropertyChangedFor(nameof(FriendAvatar))]
        private Friend? _friend;

        /// <summary>
        /// The dependent properties are raised when the collection is replaced and when items are
        /// added or removed.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasMessages))]
        [NotifyPropertyChangedFor(nameof(IsEmpty))]
        private ObservableCollection<ChatMessage> _messages = new();

        [ObservableProperty]
        private string _newMessageText = string.Empty;

        /// <summary>
        /// Also raises IsEmpty. Messages is cleared only while IsLoading is still true, so the
        /// empty state is not shown in the middle of a reload.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsEmpty))]
        private bool _isLoading;

        /// <summary>
        /// Set around each send. For files it is set only after a file is chosen, and the finally
        /// block resets it on every exit path.
        /// </summary>
        [ObservableProperty]
        private bool _isSending;

        /// <summary>
        /// Only ever reset to 0 after a successful history load; nothing in this class increments
        /// it.
        /// </summary>
        [ObservableProperty]
        private int _unreadCount;

        public ChatDetailViewModel(ISocialService socialService, INotificationService notificationService)
        {
            _socialService = socialService;
            _notificationService = notificationService;
            // Add and Clear don't reassign the Messages property, so this CollectionChanged
            // handler is what raises HasMessages and IsEmpty for item changes on this collection
            // instance.
            Messages.CollectionChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(HasMessages));
                OnPropertyChanged(nameof(IsEmpty));
            };
        }

        /// <summary>
        /// 初始化聊天
        /// </summary>
        public async Task InitializeAsync(Friend friend)
        {
            // Friend must be set first, because LoadChatHistoryAsync returns immediately when
            // Friend is null.
            Friend = friend;
            await LoadChatHistoryAsync();
        }

        /// <summary>
        /// 加载聊天记录
        /// </summary>
        [RelayCommand]
        private async Task LoadChatHistoryAsync()
        {
            if (Friend == null)
            {
                return;
            }

            IsLoading = true;

            try
            {
                // Fetches history with the fixed arguments 0 and 50, and the result replaces the
                // list instead of being appended to it.
                var response = await _socialService.GetChatHistoryAsync(Friend.Fid, 0, 50);
                if (response.Success && response.Data != null)
                {
                    // Clear runs only after a successful response, so a failed refresh keeps the
                    // messages already on screen.
                    Messages.Clear();
                    // Sorted by SendTime ascending so the oldest message is added first, whatever
                    // order the service returns.
                    foreach (var message in response.Data.OrderBy(m => m.SendTime))
                    {
                        Messages.Add(message);
                    }

                    // 标记未读消息为已读
                    var unreadMessageIds = response.Data
                        .Where(m => !m.IsRead && m.Direction == MessageDirection.Received)
                        .Select(m => m.MessageId)
                        .ToList();

                    // Skips the service call when nothing is unread. For example, three received
                    // messages with IsRead false give three ids sent in one call; sent messages
                    // are never included.
                    if (unreadMessageIds.Any())
                    {
                        // If this call throws, control jumps to the catch and shows the load error
                        // even though Messages is already filled, and UnreadCount is not reset.
                        await _socialService.MarkMessagesAsReadAsync(Friend.Fid, unreadMessageIds);
                    }

                    UnreadCount = 0;
                }
                else
                {
                    // A null ErrorMessage falls back to a fixed text.
                    _notificationService.ShowError(response.ErrorMessage ?? "加载聊天记录失败", 3);
                }
            }
            catch (Exception ex)
            {
                _notificationService.ShowError($"加载聊天记录时发生错误: {ex.Message}", 3);
            }
            finally
            {
                // Runs on success, failure and exception alike, so the loading state can't stay
                // set.
                IsLoading = false;
            }
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        [RelayCommand]
        private async Task SendMessageAsync()
        {
            if (Friend == null)
            {
                return;
            }

            // Whitespace-only text is rejected with a warning before IsSending changes.
            if (string.IsNullOrWhiteSpace(NewMessageText))
            {
                _notificationService.ShowWarning("请输入消息内容", 3);
                return;
            }

            IsSending = true;

            try
            {
                // NewMessageText is read again after this await when the message is built, so the
                // appended Content is whatever the property holds at that moment.
                var response = await _socialService.SendMessageAsync(
                    Friend.Fid,
                    NewMessageText,
                    MessageType.Text
                );

                if (response.Success)
                {
                    // Built locally, so it can differ from what a later reload returns: the id is
                    // a fresh Guid, the sender is the fixed "me", and SendTime is the local clock.
                    var message = new ChatMessage
                    {
                        MessageId = Guid.NewGuid().ToString(),
                        SenderId = "me",
                        SenderName = "我",
                        ReceiverId = Friend.Fid,
                        ReceiverName = Friend.DisplayName,
                        Content = NewMessageText,
                        Type = MessageType.Text,
                        Direction = MessageDirection.Sent,
                        SendTime = DateTime.Now,
                        IsRead = false
                    };

                    Messages.Add(message);
                    // Input is cleared only on success, so a failed send leaves the text in place
                    // for another try.
                    NewMessageText = string.Empty;
                }
                else
                {
                    _notificationService.ShowError(response.ErrorMessage ?? "发送消息失败", 3);
                }
            }
            catch (Exception ex)
            {
                _notificationService.ShowError($"发送消息时发生错误: {ex.Message}", 3);
            }
            finally
            {
                IsSending = false;
            }
        }

        /// <summary>
        /// 刷新聊天记录
        /// </summary>
        [RelayCommand]
        private async Task RefreshAsync()
        {
            await LoadChatHistoryAsync();
        }

        /// <summary>
        /// 发送文件
        /// </summary>
        public async Task SendFileAsync(Avalonia.Controls.Window ownerWindow)
        {
            if (Friend == null)
            {
                return;
            }

            try
            {
                // A null or empty result returns without any notification; because this return is
                // inside try, the finally block still runs.
                var files = await CloudFilePickerDialog.ShowDialogAsync(ownerWindow, false);

                if (files == null || !files.Any())
                {
                    return;
                }

                // Only the first selected file is sent.
                var selectedFile = files.First();
                IsSending = true;

                var response = await _socialService.SendFileMessageAsync(Friend.Fid, selectedFile);
                if (response.Success)
                {
                    // FileId comes from the picked file's PickCode, and Content holds the file
                    // name for display.
                    var message = new ChatMessage
                    {
                        MessageId = Guid.NewGuid().ToString(),
                        SenderId = "me",
                        SenderName = "我",
                        ReceiverId = Friend.Fid,
                        ReceiverName = Friend.DisplayName,
                        Content = selectedFile.FileName,
                        Type = MessageType.File,
                        Direction = MessageDirection.Sent,
                        SendTime = DateTime.Now,
                        IsRead = false,
                        FileId = selectedFile.PickCode,
                        FileName = selectedFile.FileName,
                        FileSize = selectedFile.FileSize
                    };

                    Messages.Add(message);
                    _notificationService.ShowSuccess("文件发送成功", 3);
                }
                else
                {
                    _notificationService.ShowError(response.ErrorMessage ?? "发送文件失败", 3);
                }
            }
            catch (Exception ex)
            {
                _notificationService.ShowError($"发送文件时发生错误: {ex.Message}", 3);
            }
            finally
            {
                IsSending = false;
            }
        }

        /// <summary>
        /// 发送图片
        /// </summary>
        public async Task SendImageAsync(Avalonia.Controls.Window ownerWindow, string imagePath)
        {
            if (Friend == null)
            {
                return;
            }

            // The image path comes from the caller and not from a picker; a blank path is rejected
            // with a warning before IsSending is set.
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                _notificationService.ShowWarning("请选择图片", 3);
                return;
            }

            IsSending = true;

            try
            {
                var response = await _socialService.SendImageMessageAsync(Friend.Fid, imagePath);
                if (response.Success)
                {
                    // Path.GetFileName drops the directories, e.g. photos/cat.png gives cat.png
                    // for the Content text.
                    var fileName = Path.GetFileName(imagePath);
                    // ThumbnailUrl holds the local path that was sent.
                    var message = new ChatMessage
                    {
                        MessageId = Guid.NewGuid().ToString(),
                        SenderId = "me",
                        SenderName = "我",
                        ReceiverId = Friend.Fid,
                        ReceiverName = Friend.DisplayName,
                        Content = $"[图片] {fileName}",
                        Type = MessageType.Image,
                        Direction = MessageDirection.Sent,
                        SendTime = DateTime.Now,
                        IsRead = false,
                        ThumbnailUrl = imagePath
                    };

                    Messages.Add(message);
                    _notificationService.ShowSuccess("图片发送成功", 3);
                }
                else
                {
                    _notificationService.ShowError(response.ErrorMessage ?? "发送图片失败", 3);
                }
            }
            catch (Exception ex)
            {
                _notificationService.ShowError($"发送图片时发生错误: {ex.Message}", 3);
            }
            finally
            {
                IsSending = false;
            }
        }

        /// <summary>
        /// 查看好友资料
        /// </summary>
        [RelayCommand]
        private void ViewFriendProfile()
        {
            if (Friend == null)
            {
                return;
            }

            _notificationService.ShowInfo($"查看 {Friend.DisplayName} 的详细资料", 3);
        }

        /// <summary>
        /// 清空聊天记录
        /// </summary>
        [RelayCommand]
        private async Task ClearHistoryAsync()
        {
            if (Friend == null)
            {
                return;
            }

            // Only the local collection is cleared and the service is not called, so a refresh
            // brings the history back.
            Messages.Clear();
            _notificationService.ShowSuccess("聊天记录已清空", 3);
            // Awaits an already completed task, so the method finishes synchronously.
            await Task.CompletedTask;
        }

        /// <summary>
        /// 聊天标题
        /// </summary>
        public string ChatTitle => Friend != null ? $"与 {Friend.DisplayName} 的聊天" : "聊天";

        /// <summary>
        /// 好友头像
        /// </summary>
        public string FriendAvatar => Friend?.Avatar ?? "";

        /// <summary>
        /// 是否有消息
        /// </summary>
        public bool HasMessages => Messages.Count > 0;

        /// <summary>
        /// 是否为空
        /// </summary>
        public bool IsEmpty => Messages.Count == 0 && !IsLoading;
    }
}
