/*
 * Lets the user edit one share's settings in a dialog. The constructor copies the share item's
 * values into bindable properties. The Save command checks them, sends them through the share
 * service and, only after a successful update, writes them back onto the same item and closes the
 * owner window with true. The duration is held as an index into a fixed table of 1, 3, 7, 15 and
 * 30 days, and the load and save paths use the same table. Cancel closes with false and leaves the
 * item untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

/// <summary>
/// 分享设置对话框 ViewModel
/// 用于修改分享设置（自动续期、提取码、访问时长等）
/// </summary>
public partial class ShareSettingsDialogViewModel : ObservableObject
{
    private readonly IShareService _shareService;
    /// <summary>
    /// Window to close when the dialog finishes; when it is null, Save and Cancel only set
    /// DialogResult.
    /// </summary>
    private readonly Window? _owner;

    /// <summary>
    /// 分享项
    /// </summary>
    [ObservableProperty]
    private ShareItem _shareItem;

    /// <summary>
    /// 是否确定操作
    /// </summary>
    public bool DialogResult { get; private set; }

    /// <summary>
    /// 提取码输入框内容
    /// </summary>
    [ObservableProperty]
    private string _receiveCode = string.Empty;

    /// <summary>
    /// 有效期天数选择
    /// 1天, 3天, 7天, 15天, 30天
    /// </summary>
    [ObservableProperty]
    private int _selectedDurationIndex = 2; // 默认7天

    /// <summary>
    /// 是否自动续期
    /// </summary>
    [ObservableProperty]
    private bool _autoRenewal;

    /// <summary>
    /// 接收人数限制
    /// </summary>
    [ObservableProperty]
    private int _receiveUserLimit = 10;
    
    /// <summary>
    /// 是否有接收人数限制
    /// </summary>
    [ObservableProperty]
    private bool _hasReceiveLimit;
    
    /// <summary>
    /// 访问者 UID 列表（逗号分隔，为空则允许所有人访问）
    /// </summary>
    [ObservableProperty]
    private string _accessUserIds = string.Empty;

    /// <summary>
    /// 跳过登录下载开关状态
    /// </summary>
    [ObservableProperty]
    private bool _skipLogin;

    /// <summary>
    /// 构造函数
    /// </summary>
    public ShareSettingsDialogViewModel(IShareService shareService, ShareItem shareItem, Window? owner = null)
    {
        _shareService = shareService;
        _shareItem = shareItem;
        _owner = owner;
        
        // 初始化提取码输入框内容
        InitializeFromShareItem();
    }

    /// <summary>
    /// 从分享项初始化界面
    /// </summary>
    private void InitializeFromShareItem()
    {
        ReceiveCode = ShareItem.ReceiveCode;
        AutoRenewal = ShareItem.AutoRenewal;
        SkipLogin = ShareItem.SkipLoginDown;

        // 根据现有有效期天数选中对应的下拉索引（1天, 3天, 7天, 15天, 30天）
        var durations = new[] { 1, 3, 7, 15, 30 };
        // Array.IndexOf returns -1 for a duration that is not in the table, such as 10 days, and
        // that case falls back to index 2 (7 days).
        var idx = Array.IndexOf(durations, ShareItem.ShareDuration);
        SelectedDurationIndex = idx >= 0 ? idx : 2; // 默认7天
        
        // 初始化接收人数限制
        HasReceiveLimit = ShareItem.ReceiveUserLimit > 0;
        // When the stored limit is 0 or below, ReceiveUserLimit keeps its default of 10, so
        // switching the limit on starts from that value.
        if (HasReceiveLimit)
        {
            ReceiveUserLimit = ShareItem.ReceiveUserLimit;
        }
        
        // 初始化访问者 UID 列表
        if (ShareItem.AccessUserList != null && ShareItem.AccessUserList.Count > 0)
        {
            // IDs are joined with a comma and a space; the save path splits on commas and trims,
            // so the round trip gives back the same IDs.
            AccessUserIds = string.Join(", ", ShareItem.AccessUserList);
        }
    }

    /// <summary>
    /// 确定命令
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            // 验证提取码格式（4位口令，支持字母和数字）
            if (string.IsNullOrWhiteSpace(ReceiveCode) || ReceiveCode.Length != 4)
            {
                // Returning here leaves the dialog open and DialogResult false.
                return;
            }

            int[] durations = new[] { 1, 3, 7, 15, 30 };
            // Index 4 maps to 30 days.
            var shareDuration = durations[SelectedDurationIndex];

            // 解析访问者 UID 列表
            List<string>? accessUserList = null;
            // A blank box sends null rather than an empty list.
            if (!string.IsNullOrWhiteSpace(AccessUserIds))
            {
                // Example: "a, ,b," splits into "a", " " and "b"; trimming turns " " into an empty
                // string, the filter drops it, and the list is [a, b].
                accessUserList = AccessUserIds
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(id => id.Trim())
                    .Where(id => !string.IsNullOrEmpty(id))
                    .ToList();
            }

            // 调用分享服务更新分享
            var result = await _shareService.UpdateShareAsync(
                shareCode: ShareItem.ShareCode,
                receiveCode: ReceiveCode,
                shareDuration: shareDuration,
                autoRenewal: AutoRenewal,
                accessUserIds: accessUserList,
                receiveUserLimit: HasReceiveLimit ? ReceiveUserLimit : 0);

            if (!result.Success)
            {
                // After a failed update nothing local changes and the dialog stays open.
                return;
            }

            // 如果 SkipLogin 状态有变化，单独调用设置跳过登录下载API
            if (SkipLogin != ShareItem.SkipLoginDown)
            {
                // Skip-login is set through its own call, made only after the main update
                // succeeded and only when the toggle differs from the stored value.
                var skipResult = await _shareService.SetSkipLoginDownloadAsync(ShareItem.ShareCode, SkipLogin);
            }

            // 同步更新本地数据
            ShareItem.ReceiveCode = ReceiveCode;
            // These fields are written only after the service accepted the update, so the caller's
            // item matches what was saved.
            ShareItem.ShareDuration = shareDuration;
            ShareItem.AutoRenewal = AutoRenewal;
            // The receive limit is sent as 0 when the limit is off, and kept the same way here.
            ShareItem.ReceiveUserLimit = HasReceiveLimit ? ReceiveUserLimit : 0;
            // Null from a blank box is stored as an empty list.
            ShareItem.AccessUserList = accessUserList ?? new List<string>();
            ShareItem.SkipLoginDown = SkipLogin;

            // 设置对话框结果为确定并关闭
            DialogResult = true;
            // Close passes true as the dialog's return value to the code that awaits the window.
            _owner?.Close(DialogResult);
        }
        catch (Exception)
        {
            // 设置分享出错
        }
    }

    /// <summary>
    /// 取消命令
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        // Cancel writes nothing back to the share item.
        DialogResult = false;
        _owner?.Close(DialogResult);
    }
}
