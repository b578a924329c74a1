using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

/// <summary>
/// The friends and chat page: the friend list (or the users a search finds) by chat filter on the
/// left, and the chat with the selected friend on the right. The chat part is a
/// ChatDetailViewModel for the selected friend.
/// </summary>
public partial class FriendsViewModel : ObservableObject
{
    private readonly ISocialService _socialService;
    private readonly INotificationService _notificationService;
    private readonly IDialogService _dialogService;
    private readonly ChatDetailViewModel _chat;

    /// <summary>
    /// What the last load returned, before the chat filter.
    /// </summary>
    private List<Friend> _loadedFriends = new();

    private ChatFilterType _chatFilter = ChatFilterType.All;

    /// <summary>
    /// Replaced as a whole on every load or filter switch.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Friend> _friends = new();

    [ObservableProperty]
    private Friend? _selectedFriend;

    /// <summary>
    /// Empty shows the friend list; any other text shows the users the service finds for it.
    /// </summary>
    [ObservableProperty]
    private string _searchKeyword = string.Empty;

    [ObservableProperty]
    private bool _isEmojiPickerVisible;

    public FriendsViewModel(ISocialService socialService, INotificationService notificationService, IDialogService dialogService)
    {
        _socialService = socialService;
        _notificationService = notificationService;
        _dialogService = dialogService;
        _chat = new ChatDetailViewModel(socialService, notificationService);
        _chat.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(ChatDetailViewModel.Messages) or nameof(ChatDetailViewModel.NewMessageText))
            {
                OnPropertyChanged(e.PropertyName);
            }
        };
    }

    public bool IsAllTabSelected => _chatFilter == ChatFilterType.All;
    public bool IsMentionedMeTabSelected => _chatFilter == ChatFilterType.MentionedMe;
    public bool IsPrivateChatTabSelected => _chatFilter == ChatFilterType.PrivateChat;
    public bool IsGroupChatTabSelected => _chatFilter == ChatFilterType.GroupChat;
    public bool IsHometownTabSelected => _chatFilter == ChatFilterType.Hometown;

    public ObservableCollection<ChatMessage> Messages => _chat.Messages;

    public string NewMessageText
    {
        get => _chat.NewMessageText;
        set => _chat.NewMessageText = value;
    }

    /// <summary>
    /// Sends the typed text to the selected friend; empty text is refused.
    /// </summary>
    public IAsyncRelayCommand SendMessageCommand => _chat.SendMessageCommand;

    public string[] CommonEmojis { get; } =
    {
        "😀", "😂", "😊", "😍", "😘", "😎", "🤔", "😅", "😭", "😡", "😱", "😴",
        "👍", "👎", "👏", "🙏", "💪", "👌", "❤️", "💔", "🎉", "🌹", "☕", "🔥"
    };

    /// <summary>
    /// Loads the friend list, or the search results while a keyword is typed. Opening the chat
    /// module calls this.
    /// </summary>
    public async Task InitializeAsync()
    {
        var keyword = SearchKeyword;
        try
        {
            var response = string.IsNullOrWhiteSpace(keyword)
                ? await _socialService.GetFriendsAsync()
                : await _socialService.SearchUsersAsync(keyword.Trim());
            // A newer keyword has its own load on the way.
            if (keyword != SearchKeyword)
            {
                return;
            }

            if (response.Success && response.Data != null)
            {
                _loadedFriends = response.Data;
                ApplyChatFilter();
            }
            else
            {
                _notificationService.ShowError(response.ErrorMessage ?? "加载好友列表失败", 3);
            }
        }
        catch (Exception ex)
        {
            _notificationService.ShowError($"加载好友列表时发生错误: {ex.Message}", 3);
        }
    }

    partial void OnSearchKeywordChanged(string value)
    {
        _ = InitializeAsync();
    }

    partial void OnSelectedFriendChanged(Friend? value)
    {
        if (value != null)
        {
            _ = _chat.InitializeAsync(value);
        }
        else
        {
            _chat.Friend = null;
            _chat.Messages.Clear();
        }
    }

    [RelayCommand]
    private void SwitchChatFilter(ChatFilterType filter)
    {
        _chatFilter = filter;
        OnPropertyChanged(nameof(IsAllTabSelected));
        OnPropertyChanged(nameof(IsMentionedMeTabSelected));
        OnPropertyChanged(nameof(IsPrivateChatTabSelected));
        OnPropertyChanged(nameof(IsGroupChatTabSelected));
        OnPropertyChanged(nameof(IsHometownTabSelected));
        ApplyChatFilter();
    }

    /// <summary>
    /// Every chat with a friend is a private chat: a friend item carries no mentions, group or
    /// hometown chats, so those tabs list nobody.
    /// </summary>
    private void ApplyChatFilter()
    {
        Friends = new ObservableCollection<Friend>(_chatFilter is ChatFilterType.All or ChatFilterType.PrivateChat
            ? _loadedFriends
            : Enumerable.Empty<Friend>());
    }

    /// <summary>
    /// Asks a user the search found to be friends, with the typed message; asking a user who has
    /// asked me accepts their request.
    /// </summary>
    [RelayCommand]
    private async Task SendFriendRequestAsync(Friend? user)
    {
        var message = user == null ? null : await _dialogService.ShowInputAsync("添加好友", $"发给 {user.DisplayName} 的验证消息", "您好，我想加您为好友");
        if (message == null)
        {
            return;
        }

        var response = await _socialService.SendFriendRequestAsync(user!.Fid, message);
        if (!response.Success)
        {
            _notificationService.ShowError(response.ErrorMessage ?? "发送好友请求失败", 3);
            return;
        }
        _notificationService.ShowSuccess("好友请求已发送", 3);
        await InitializeAsync();
    }

    /// <summary>
    /// Changes a friend's note name, which the list shows instead of the user name.
    /// </summary>
    [RelayCommand]
    private async Task EditFriendRemarkAsync(Friend? friend)
    {
        var remark = friend == null ? null : await _dialogService.ShowInputAsync("修改备注", $"{friend.FriendName} 的备注", friend.NoteName);
        if (remark == null)
        {
            return;
        }

        var response = await _socialService.UpdateFriendRemarkAsync(friend!.Fid, remark.Trim());
        if (!response.Success)
        {
            _notificationService.ShowError(response.ErrorMessage ?? "修改备注失败", 3);
            return;
        }
        await InitializeAsync();
    }

    /// <summary>
    /// Opens the chat with a friend in a window of its own.
    /// </summary>
    [RelayCommand]
    private void OpenChatWindow(Friend? friend)
    {
        if (friend == null)
        {
            return;
        }

        var window = new Views.ChatDetailWindow { DataContext = new ChatDetailViewModel(_socialService, _notificationService) };
        window.Show();
        window.Initialize(friend);
    }

    [RelayCommand]
    private void ToggleEmojiPicker()
    {
        IsEmojiPickerVisible = !IsEmojiPickerVisible;
    }

    [RelayCommand]
    private void InsertEmoji(string emoji)
    {
        NewMessageText += emoji;
    }

    /// <summary>
    /// Sends a file from the cloud drive (picked in the cloud file picker) to the selected friend.
    /// </summary>
    [RelayCommand]
    private async Task SendFileAsync()
    {
        if (GetMainWindow() is { } window)
        {
            await _chat.SendFileAsync(window);
        }
    }

    /// <summary>
    /// Sends a local image to the selected friend.
    /// </summary>
    [RelayCommand]
    private async Task SendImageAsync()
    {
        if (SelectedFriend == null || GetMainWindow() is not { } window)
        {
            return;
        }

        var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "选择图片",
            FileTypeFilter = new[] { FilePickerFileTypes.ImageAll }
        });
        if (files.Count > 0)
        {
            await _chat.SendImageAsync(window, files[0].TryGetLocalPath() ?? "");
        }
    }

    private static Avalonia.Controls.Window? GetMainWindow()
    {
        return (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
    }
}
