/*
 * Holds the editable fields of one certificate for a detail screen, and uses the credentials
 * service to refresh, save or delete it. InitializeAsync must run first: it sets Certificate,
 * copies its text fields into bound properties, collects image URLs from its Fields, then fetches
 * the server detail. Edits live only in the bound properties until PerformSaveAsync sends them,
 * and CancelEdit resets them from Certificate. Save and delete return a success flag and a message
 * to the caller instead of reporting it themselves, and each sets IsLoading for the length of the
 * call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

public partial class CertificateDetailViewModel : ObservableObject
{
    private readonly ICredentialsService _credentialsService;

    [ObservableProperty]
    private CertificateItem _certificate;

    [ObservableProperty]
    private string _cardName = string.Empty;

    [ObservableProperty]
    private string _showName = string.Empty;

    [ObservableProperty]
    private string _number = string.Empty;

    [ObservableProperty]
    private string _typeName = string.Empty;

    [ObservableProperty]
    private string _remarks = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private List<string> _imageUrls = new();

    /// <summary>证照已保存到服务器</summary>
    public event EventHandler? Saved;

    public CertificateDetailViewModel(ICredentialsService credentialsService, IDialogService? dialogService = null)
    {
        _credentialsService = credentialsService;
    }

    public async Task InitializeAsync(CertificateItem certificate)
    {
        Certificate = certificate;
        CardName = certificate.CardName ?? "未命名证件";
        ShowName = certificate.ShowName ?? "";
        Number = certificate.Number ?? "";
        TypeName = certificate.TypeName ?? "";
        Remarks = "";

        ExtractImageUrls(certificate);
        await LoadFullDetailsAsync();
    }

    private void ExtractImageUrls(CertificateItem certificate)
    {
        var urls = new List<string>();

        if (certificate.Fields != null)
        {
            foreach (var field in certificate.Fields)
            {
                // A field counts as an image when its key contains one of four substrings or ends
                // with "url", and the match is case-sensitive.
                if (field.Key.Contains("pic") || field.Key.Contains("image") || field.Key.Contains("photo") || field.Key.Contains("img") || field.Key.EndsWith("url"))
                {
                    // Values that are not strings become null through the as cast, so they are
                    // skipped like blank ones.
                    var value = field.Value as string;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        // Values that do not start with "http" are treated as paths and get a
                        // fixed host prepended, so "/a.jpg" becomes that host followed by
                        // "/a.jpg".
                        var fullUrl = value.StartsWith("http") ? value : $"https://credentials.soldato.com{value}";
                        urls.Add(fullUrl);
                    }
                }
            }
        }

        ImageUrls = urls;
    }

    [RelayCommand]
    private async Task LoadFullDetailsAsync()
    {
        // Returns early when InitializeAsync has not yet set a certificate.
        if (Certificate == null) return;

        try
        {
            IsLoading = true;
            var response = await _credentialsService.GetCertificateDetailAsync(Certificate.Id);

            // The response is applied only when State is 1 and it has data. Each null server field
            // keeps the current value, so a partial response overwrites only the fields it
            // carries.
            if (response?.State == 1 && response.Data != null)
            {
                CardName = response.Data.CardName ?? CardName;
                ShowName = response.Data.ShowName ?? ShowName;
                Number = response.Data.Number ?? Number;
                TypeName = response.Data.TypeName ?? TypeName;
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

    public async Task<(bool Success, string Message)> PerformSaveAsync()
    {
        if (Certificate == null)
        {
            return (false, "证照数据为空");
        }

        try
        {
            IsLoading = true;
            // Sends the bound values, which may hold user edits. TypeName is not sent.
            var success = await _credentialsService.UpdateCertificateAsync(
                Certificate.Id, CardName, ShowName, Number, Remarks);

            if (success)
            {
                IsEditing = false;
                // Saved fires only after a successful update, once editing mode is already off.
                Saved?.Invoke(this, EventArgs.Empty);
                return (true, "证照已保存");
            }

            return (false, "无法保存证照，请稍后重试");
        }
        catch (Exception exception)
        {
            return (false, $"保存失败: {exception.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void ToggleEdit()
    {
        IsEditing = !IsEditing;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        if (Certificate != null)
        {
            // Restores from the original Certificate, not from values fetched by
            // LoadFullDetailsAsync, so refreshed details are replaced as well. TypeName and
            // ImageUrls are left unchanged.
            CardName = Certificate.CardName ?? "未命名证件";
            ShowName = Certificate.ShowName ?? "";
            Number = Certificate.Number ?? "";
            Remarks = "";
        }
    }

    public async Task<(bool Success, string Message)> PerformDeleteAsync()
    {
        if (Certificate == null)
        {
            return (false, "证照数据为空");
        }

        try
        {
            IsLoading = true;
            var success = await _credentialsService.DeleteCertificateAsync(Certificate.Id);

            // On success Certificate stays set and no event is raised, so only the returned tuple
            // reports the deletion.
            if (success)
            {
                return (true, "证照已删除");
            }

            return (false, "无法删除证照，请稍后重试");
        }
        catch (Exception exception)
        {
            return (false, $"删除失败: {exception.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }
}
