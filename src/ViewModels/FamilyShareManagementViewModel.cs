/*
 * Backs a window that manages one family share's members, activity feed and invite link. It gets
 * data from the share service and sends every message, confirmation and input prompt through the
 * dialog service. After construction, InitializeAsync loads members and activities at the same
 * time. Commands then refresh those lists, edit a member's permissions, remove a member, or create
 * an invite link together with its QR image. Every service call is keyed by ShareItem.ShareID.
 * Service failures while loading, removing or creating invites are shown in a dialog instead of
 * being thrown, and Close only raises CloseRequested.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using QRCoder;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

/// <summary>
/// 家庭共享管理窗口 ViewModel
/// </summary>
public partial class FamilyShareManagementViewModel : ObservableObject
{
    /// <summary>
    /// Source of all member, activity, permission and invite data for the share.
    /// </summary>
    private readonly IFamilyShareService _familyShareService;
    /// <summary>
    /// Carries every piece of user feedback and input in this class: messages, yes/no confirmations
    /// and the permission text prompt.
    /// </summary>
    private readonly IDialogService _dialogService;

    /// <summary>
    /// The share being managed; its ShareID is passed to every service call.
    /// </summary>
    [ObservableProperty]
    private FamilyShareItem _shareItem;

    /// <summary>
    /// Kept as the same instance; LoadMembersAsync clears and refills it in place, so bindings to
    /// it stay attached.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<FamilyShareMember> _members = new();

    [ObservableProperty]
    private ObservableCollection<FamilyShareActivity> _activities = new();

    /// <summary>
    /// Set only by a successful CreateInviteLinkAsync, so it is null until a link is created in
    /// this instance.
    /// </summary>
    [ObservableProperty]
    private string? _currentInviteCode;

    [ObservableProperty]
    private string? _currentInviteUrl;

    /// <summary>
    /// The QR code of CurrentInviteUrl, made with it in CreateInviteLinkAsync.
    /// </summary>
    [ObservableProperty]
    private Bitmap? _inviteQrCode;

    /// <summary>
    /// Set around service calls by the load, remove and invite methods, and cleared in their
    /// finally blocks.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// True once a non-empty invite code is held; as a computed property it raises no change notice
    /// by itself, so CreateInviteLinkAsync raises one by hand.
    /// </summary>
    public bool CurrentInviteLink => !string.IsNullOrEmpty(CurrentInviteCode);

    // 事件
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Only stores its arguments; Members and Activities stay empty until InitializeAsync is
    /// awaited.
    /// </summary>
    public FamilyShareManagementViewModel(
        FamilyShareItem shareItem,
        IFamilyShareService familyShareService,
        IDialogService dialogService)
    {
        _shareItem = shareItem;
        _familyShareService = familyShareService;
        _dialogService = dialogService;
    }

    public async Task InitializeAsync()
    {
        // The three loads run concurrently and this waits for all of them; each load reports its
        // own failure in a dialog.
        await Task.WhenAll(
            LoadMembersAsync(),
            LoadActivitiesAsync(),
            TryLoadExistingInviteLinkAsync()  // 使用静默版本
        );
    }

    private async Task TryLoadExistingInviteLinkAsync()
    {
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task RefreshMembersAsync()
    {
        await LoadMembersAsync();
    }

    [RelayCommand]
    private async Task RefreshActivitiesAsync()
    {
        await LoadActivitiesAsync();
    }

    [RelayCommand]
    private async Task AddMemberAsync()
    {
        await _dialogService.ShowMessageAsync(
            "添加成员",
            "此功能需要通过邀请链接实现,请生成邀请链接后分享给其他用户",
            DialogButton.OK,
            DialogIcon.Information);
    }

    /// <summary>
    /// Does nothing for a null member, and the service is called only if the prompt returns a
    /// non-null string.
    /// </summary>
    [RelayCommand]
    private async Task EditPermissionAsync(FamilyShareMember? member)
    {
        if (member == null)
            return;

        // The permissions are typed as their flag values, comma-separated, starting from the
        // member's current ones; the service checks them.
        var message = $"编辑成员 {member.UserName} 的权限:\n\n" +
                     $"当前权限: {member.PermissionText}\n\n" +
                     $"请输入权限值，用逗号分隔:\n" +
                     $"预览 (1)  上传 (2)  下载 (4)  复制 (8)";

        // The prompt starts with the member's current values joined by commas, for example 1,4
        // when UserPrivi holds 1 and 4.
        var input = await _dialogService.ShowInputAsync("编辑权限", message, string.Join(",", member.UserPrivi));
        if (input == null)
            return;

        // Splits on ASCII commas, full-width commas and spaces, dropping empty pieces; a piece
        // that isn't an integer becomes 0, so "1，x 4" is sent as [1, 0, 4].
        var permissions = input.Split(new[] { ',', '，', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => int.TryParse(p, out var value) ? value : 0).ToList();
        var response = await _familyShareService.UpdateMemberPermissionsAsync(ShareItem.ShareID, member.UserId, permissions);
        // On success the member list is reloaded to show the new permissions; on failure it is
        // left unchanged and the error is shown.
        if (response.Success)
        {
            await LoadMembersAsync();
        }
        else
        {
            await _dialogService.ShowMessageAsync(
                "错误",
                response.ErrorMessage ?? "修改权限失败",
                DialogButton.OK,
                DialogIcon.Information);
        }
    }

    [RelayCommand]
    private async Task RemoveMemberAsync(FamilyShareMember? member)
    {
        if (member == null)
            return;

        // The creator is refused before any confirmation is shown, so the service is never asked
        // to remove them.
        if (member.IsCreator)
        {
            await _dialogService.ShowMessageAsync(
                "错误",
                "不能移除创建者",
                DialogButton.OK,
                DialogIcon.Information);
            return;
        }

        // The first confirm lets the user back out of the removal. The second answer is used only
        // as the delete-files flag: answering no removes the member and only keeps their files.
        var confirmRemove = await _dialogService.ShowConfirmAsync(
            "移除成员",
            $"确定要移除成员 {member.UserName} 吗?");
        if (!confirmRemove)
            return;

        var delFile = await _dialogService.ShowConfirmAsync(
            "移除成员",
            "是否同时删除该成员上传的文件?");

        try
        {
            // IsLoading is set only after both dialogs are answered, around the service call and
            // the reload that follows it.
            IsLoading = true;
            var response = await _familyShareService.RemoveMemberAsync(ShareItem.ShareID, member.UserId, delFile);

            if (response.Success)
            {
                await _dialogService.ShowMessageAsync(
                    "成功",
                    "成员已移除",
                    DialogButton.OK,
                    DialogIcon.Information);
                // Reloads only after the success message is dismissed; LoadMembersAsync sets and
                // clears IsLoading again on its own.
                await LoadMembersAsync();
            }
            else
            {
                await _dialogService.ShowMessageAsync(
                    "错误",
                    response.ErrorMessage ?? "移除成员失败",
                    DialogButton.OK,
                    DialogIcon.Information);
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowMessageAsync(
                "错误",
                $"移除成员时发生错误: {ex.Message}",
                DialogButton.OK,
                DialogIcon.Information);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task CreateInviteLinkAsync()
    {
        try
        {
            IsLoading = true;
            var response = await _familyShareService.CreateInviteLinkAsync(ShareItem.ShareID);

            // A success without Data counts as a failure, so the code, URL and QR image keep their
            // previous values.
            if (response.Success && response.Data != null)
            {
                CurrentInviteCode = response.Data.InviteCode;
                CurrentInviteUrl = response.Data.InviteUrl;
                // Encodes the URL with error-correction level Q, renders it as PNG bytes at 10
                // pixels per module, and decodes those bytes into an Avalonia bitmap for the view.
                using (var qrGenerator = new QRCodeGenerator())
                using (var qrCodeData = qrGenerator.CreateQrCode(CurrentInviteUrl, QRCodeGenerator.ECCLevel.Q))
                using (var stream = new System.IO.MemoryStream(new PngByteQRCode(qrCodeData).GetGraphic(10)))
                {
                    InviteQrCode = new Bitmap(stream);
                }

                // Tells bindings that CurrentInviteLink may have changed now that
                // CurrentInviteCode is set.
                OnPropertyChanged(nameof(CurrentInviteLink));

                await _dialogService.ShowMessageAsync(
                    "成功",
                    "邀请链接已生成",
                    DialogButton.OK,
                    DialogIcon.Information);
            }
            else
            {
                await _dialogService.ShowMessageAsync(
                    "错误",
                    response.ErrorMessage ?? "生成邀请链接失败",
                    DialogButton.OK,
                    DialogIcon.Information);
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowMessageAsync(
                "错误",
                $"生成邀请链接时发生错误: {ex.Message}",
                DialogButton.OK,
                DialogIcon.Information);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task CopyInviteCodeAsync()
    {
        // Returns silently when no invite has been created yet in this instance.
        if (string.IsNullOrEmpty(CurrentInviteCode))
            return;

        try
        {
            // 显示邀请码让用户手动复制
            await _dialogService.ShowMessageAsync(
                "邀请码",
                $"邀请码: {CurrentInviteCode}\n\n请手动复制此邀请码",
                DialogButton.OK,
                DialogIcon.Information);
        }
        catch (Exception ex)
        {
            await _dialogService.ShowMessageAsync(
                "错误",
                $"显示邀请码失败: {ex.Message}",
                DialogButton.OK,
                DialogIcon.Information);
        }
    }

    [RelayCommand]
    private async Task CopyInviteLinkAsync()
    {
        // Returns silently until CreateInviteLinkAsync has stored a URL.
        if (string.IsNullOrEmpty(CurrentInviteUrl))
            return;

        try
        {
            // 显示邀请链接让用户手动复制
            await _dialogService.ShowMessageAsync(
                "邀请链接",
                $"邀请链接: {CurrentInviteUrl}\n\n请手动复制此链接",
                DialogButton.OK,
                DialogIcon.Information);
        }
        catch (Exception ex)
        {
            await _dialogService.ShowMessageAsync(
                "错误",
                $"显示邀请链接失败: {ex.Message}",
                DialogButton.OK,
                DialogIcon.Information);
        }
    }

    [RelayCommand]
    private void Close()
    {
        // Leaves closing to the subscribers; with no subscriber nothing happens.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Shared by InitializeAsync, RefreshMembersAsync, EditPermissionAsync and RemoveMemberAsync.
    /// </summary>
    private async Task LoadMembersAsync()
    {
        try
        {
            IsLoading = true;
            var response = await _familyShareService.GetMembersAsync(ShareItem.ShareID);

            // The list is replaced only on a successful response with data; on failure or
            // exception the current members stay shown.
            if (response.Success && response.Data != null)
            {
                Members.Clear();
                foreach (var member in response.Data)
                {
                    Members.Add(member);
                }
            }
            else
            {
                await _dialogService.ShowMessageAsync(
                    "错误",
                    response.ErrorMessage ?? "获取成员列表失败",
                    DialogButton.OK,
                    DialogIcon.Information);
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowMessageAsync(
                "错误",
                $"获取成员列表时发生错误: {ex.Message}",
                DialogButton.OK,
                DialogIcon.Information);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadActivitiesAsync()
    {
        try
        {
            IsLoading = true;
            // Passes the fixed arguments 0 and 50 on every load and refresh.
            var response = await _familyShareService.GetActivitiesAsync(ShareItem.ShareID, 0, 50);

            // Like the member load, this clears and refills the same collection only on success,
            // so a failed refresh keeps the earlier activities.
            if (response.Success && response.Data != null)
            {
                Activities.Clear();
                foreach (var activity in response.Data)
                {
                    Activities.Add(activity);
                }
            }
            else
            {
                await _dialogService.ShowMessageAsync(
                    "错误",
                    response.ErrorMessage ?? "获取共享动态失败",
                    DialogButton.OK,
                    DialogIcon.Information);
            }
        }
        catch (Exception ex)
        {
            await _dialogService.ShowMessageAsync(
                "错误",
                $"获取共享动态时发生错误: {ex.Message}",
                DialogButton.OK,
                DialogIcon.Information);
        }
        finally
        {
            IsLoading = false;
        }
    }
}
