/*
 * Holds a user's profile, storage figures, VIP level and cookie as observable properties, so views
 * bound to them update when a value changes. The three VIP display properties are computed from
 * VipLevel each time they are read and have no backing fields. The attributes on the VipLevel
 * field raise change notifications for IsVip and the three display properties whenever VipLevel is
 * set, which is how a bound badge refreshes.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrovik.Models;

/// <summary>
/// 用户信息模型
/// </summary>
public partial class UserInfo : ObservableObject
{
    [ObservableProperty]
    private string _userId = string.Empty;

    [ObservableProperty]
    private string _userName = string.Empty;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _mobile = string.Empty;

    [ObservableProperty]
    private string _avatar = string.Empty;

    [ObservableProperty]
    private long _totalSpace;

    [ObservableProperty]
    private long _usedSpace;

    [ObservableProperty]
    private long _availableSpace;

    /// <summary>
    /// A VipLevel that no switch arm lists falls to the default arm. A positive value gets a
    /// generic label and color, and zero or a negative value gets the ordinary label and an empty
    /// badge text. For example, 5 gives "VIP用户", "#FFF3E2" and "VIP", while -1 gives "普通用户",
    /// "#E5EEF7" and "".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVip))]
    [NotifyPropertyChangedFor(nameof(VipTypeName))]
    [NotifyPropertyChangedFor(nameof(VipBadgeColor))]
    [NotifyPropertyChangedFor(nameof(VipBadgeText))]
    private int _vipLevel;

    [ObservableProperty]
    private DateTime _vipExpireTime;

    [ObservableProperty]
    private string _cookie = string.Empty;
    
    /// <summary>
    /// 是否是VIP用户
    /// </summary>
    public bool IsVip => VipLevel > 0;

    /// <summary>
    /// VIP类型名称
    /// </summary>
    public string VipTypeName => VipLevel switch
    {
        0 => "原石会员",
        1 => "月费VIP",
        11 => "体验VIP",
        12 => "尝鲜VIP",
        1023 => "年费VIP",
        10231 => "高级VIP",
        10235 => "特级VIP",
        10239 => "超级VIP",
        1048575 => "长期VIP",
        _ => VipLevel > 0 ? "VIP用户" : "普通用户"
    };

    /// <summary>
    /// VIP徽章颜色(#RRGGBB格式)
    /// </summary>
    public string VipBadgeColor => VipLevel switch
    {
        0 => "#E5EEF7", // 原石会员 - 灰蓝色
        1 => "#EDF6FF", // 月费VIP - 蓝色
        11 or 12 => "#FFECDF", // 体验VIP/尝鲜VIP - 橙色
        1023 => "#FF9500", // 年费VIP - 金色(iOS橙)
        10231 => "#AF52DE", // 高级VIP - 紫色
        10235 => "#FF2D55", // 特级VIP - 红色
        10239 => "#FAEBFF", // 超级VIP - 粉紫
        1048575 => "#FDECD2", // 长期VIP - 金橙色
        _ => VipLevel > 0 ? "#FFF3E2" : "#E5EEF7"
    };

    /// <summary>
    /// VIP徽章文字
    /// </summary>
    public string VipBadgeText => VipLevel switch
    {
        0 => "", // 原石会员
        1 => "月费VIP",
        11 => "体验VIP",
        12 => "尝鲜VIP",
        1023 => "年费VIP",
        10231 => "高级VIP",
        10235 => "特级VIP",
        10239 => "超级VIP",
        1048575 => "长期VIP",
        _ => VipLevel > 0 ? "VIP" : ""
    };
}
