/*
 * Builds a fixed, in-memory catalogue of help topics grouped into categories and exposes it for
 * binding, along with a search over that catalogue. The constructor fills Categories once and
 * selects the first topic. Typing into SearchKeyword runs PerformSearch through the generated
 * change hook. PerformSearch rebuilds SearchResults from every topic whose title, content or
 * keywords contain the keyword, ignoring case. Picking a topic through SelectTopic makes it the
 * selected topic and clears the keyword, which in turn leaves search mode and empties the results.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Models;
using Talrovik.Services;

namespace Talrovik.ViewModels;

/// <summary>
/// 帮助中心 ViewModel
/// </summary>
public partial class HelpViewModel : ObservableObject
{
    /// <summary>
    /// Filled once by LoadHelpContent in the constructor; the shown code never adds to it or
    /// removes from it afterwards.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<HelpCategory> _categories = new();

    /// <summary>
    /// Set to the first topic of the first category at load, then replaced by SelectTopic.
    /// </summary>
    [ObservableProperty]
    private HelpTopic? _selectedTopic;

    /// <summary>
    /// Assigning a new value runs OnSearchKeywordChanged, so the search updates on every edit
    /// without an explicit command.
    /// </summary>
    [ObservableProperty]
    private string _searchKeyword = "";

    /// <summary>
    /// True only while SearchKeyword holds non-whitespace text; PerformSearch, SelectTopic and
    /// OnSearchKeywordChanged all keep it in step with the keyword.
    /// </summary>
    [ObservableProperty]
    private bool _isSearchMode;

    [ObservableProperty]
    private int _selectedTabIndex;

    /// <summary>
    /// Holds the same HelpTopic instances that sit in Categories, so selecting a result selects the
    /// catalogue entry itself.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<HelpTopic> _searchResults = new();

    /// <summary>
    /// 帮助窗口“关于”页的内容
    /// </summary>
    public AboutViewModel About { get; } = new();

    public HelpViewModel()
    {
        // Content is loaded synchronously here, so Categories and SelectedTopic are already
        // populated when the view binds.
        LoadHelpContent();
    }

    /// <summary>
    /// Each topic's Category string repeats its category's Name; search and selection do not read
    /// that string, so the two are only kept equal by hand.
    /// </summary>
    private void LoadHelpContent()
    {
        // 快速入门
        var quickStart = new HelpCategory { Name = "快速入门" };
        quickStart.Topics.Add(new HelpTopic
        {
            Id = "login",
            Title = "如何登录",
            Category = "快速入门",
            Content = "1. 启动应用后，如果未登录会自动显示二维码\n2. 使用115手机APP扫描二维码\n3. 在手机上确认登录\n4. 登录成功后自动进入主界面",
            Keywords = new List<string> { "登录", "二维码", "扫码", "手机" }
        });

        quickStart.Topics.Add(new HelpTopic
        {
            Id = "upload",
            Title = "如何上传文件",
            Category = "快速入门",
            Content = "方法1：拖拽上传\n- 直接将文件或文件夹拖拽到文件列表区域\n\n方法2：点击上传按钮\n- 点击工具栏上的\"上传文件\"按钮\n- 选择要上传的文件或文件夹",
            Keywords = new List<string> { "上传", "拖拽", "文件", "文件夹" }
        });

        quickStart.Topics.Add(new HelpTopic
        {
            Id = "download",
            Title = "如何下载文件",
            Category = "快速入门",
            Content = "1. 在文件列表中右键点击文件\n2. 选择\"下载\"\n3. 文件会下载到设置的默认下载目录\n\n提示：可以在设置中更改下载目录",
            Keywords = new List<string> { "下载", "保存", "右键菜单" }
        });

        // 文件管理
        var fileManagement = new HelpCategory { Name = "文件管理" };
        fileManagement.Topics.Add(new HelpTopic
        {
            Id = "search",
            Title = "搜索文件",
            Category = "文件管理",
            Content = "1. 在顶部搜索框输入关键词\n2. 按Enter键或点击搜索按钮\n3. 搜索结果会显示在文件列表中\n\n提示：支持搜索文件名、扩展名",
            Keywords = new List<string> { "搜索", "查找", "关键词" }
        });

        fileManagement.Topics.Add(new HelpTopic
        {
            Id = "sort-filter",
            Title = "排序和筛选",
            Category = "文件管理",
            Content = "排序：\n- 名称（升序/降序）\n- 大小（升序/降序）\n- 日期（升序/降序）\n- 类型（升序/降序）\n\n筛选：\n- 全部文件\n- 仅文件夹\n- 仅文件\n- 图片/视频/音频/文档/压缩包",
            Keywords = new List<string> { "排序", "筛选", "过滤", "分类" }
        });

        fileManagement.Topics.Add(new HelpTopic
        {
            Id = "pin",
            Title = "置顶文件",
            Category = "文件管理",
            Content = "1. 右键点击文件\n2. 选择\"置顶/取消置顶\"\n3. 置顶的文件会显示在列表顶部\n4. 置顶文件始终优先显示",
            Keywords = new List<string> { "置顶", "固定", "优先" }
        });

        fileManagement.Topics.Add(new HelpTopic
        {
            Id = "rating",
            Title = "文件评分",
            Category = "文件管理",
            Content = "1. 右键点击文件\n2. 选择\"评分\"\n3. 在弹出窗口中点击星星设置评分（1-5星）\n4. 点击\"保存\"\n\n提示：可以按评分筛选文件",
            Keywords = new List<string> { "评分", "星级", "评价" }
        });

        // 高级功能
        var advanced = new HelpCategory { Name = "高级功能" };
        advanced.Topics.Add(new HelpTopic
        {
            Id = "share",
            Title = "分享文件",
            Category = "高级功能",
            Content = "1. 右键点击文件\n2. 选择\"分享\"\n3. 设置分享选项：\n   - 提取码（4位）\n   - 分享时长\n   - 接收人数限制\n4. 点击\"创建分享\"\n5. 复制分享链接和提取码发送给他人",
            Keywords = new List<string> { "分享", "链接", "提取码" }
        });

        advanced.Topics.Add(new HelpTopic
        {
            Id = "notes",
            Title = "文件备注",
            Category = "高级功能",
            Content = "1. 右键点击文件\n2. 选择\"查看/编辑备注\"\n3. 在弹出窗口中输入备注（最多500字）\n4. 点击\"保存\"\n\n提示：有备注的文件会显示特殊标记",
            Keywords = new List<string> { "备注", "笔记", "说明" }
        });

        advanced.Topics.Add(new HelpTopic
        {
            Id = "extract",
            Title = "云端解压",
            Category = "高级功能",
            Content = "1. 右键点击压缩文件（ZIP/RAR/7Z）\n2. 选择\"云端解压\"\n3. 如需密码，输入密码\n4. 点击\"解压\"\n5. 等待解压完成",
            Keywords = new List<string> { "解压", "压缩", "ZIP", "RAR" }
        });

        advanced.Topics.Add(new HelpTopic
        {
            Id = "labels",
            Title = "文件标签",
            Category = "高级功能",
            Content = "1. 点击左侧\"文件标签\"进入标签管理\n2. 点击\"新建标签\"创建标签\n3. 为文件添加标签：右键文件 → 管理标签\n4. 点击标签可查看该标签下的所有文件\n\n提示：一个文件可以有多个标签",
            Keywords = new List<string> { "标签", "分类", "管理" }
        });

        // 多媒体功能
        var media = new HelpCategory { Name = "多媒体" };
        media.Topics.Add(new HelpTopic
        {
            Id = "image-viewer",
            Title = "图片查看器",
            Category = "多媒体",
            Content = "功能：\n- 缩放（放大/缩小/适应窗口）\n- 旋转（左转/右转）\n- 幻灯片播放\n- 上一张/下一张\n\n提示：双击图片文件或右键选择\"预览图片\"",
            Keywords = new List<string> { "图片", "预览", "查看", "幻灯片" }
        });

        media.Topics.Add(new HelpTopic
        {
            Id = "video-player",
            Title = "视频播放器",
            Category = "多媒体",
            Content = "功能：\n- 播放/暂停/快进/快退\n- 调节播放速度（0.5x - 2.0x）\n- 切换清晰度\n- 加载字幕\n- 连续播放下一集\n\n提示：双击视频文件打开播放器",
            Keywords = new List<string> { "视频", "播放", "字幕", "速度" }
        });

        media.Topics.Add(new HelpTopic
        {
            Id = "audio-player",
            Title = "音频播放器",
            Category = "多媒体",
            Content = "功能：\n- 播放/暂停/上一首/下一首\n- 播放列表管理\n- 循环模式（单曲/列表/随机）\n- 查看最近在听\n\n提示：双击音频文件打开播放器",
            Keywords = new List<string> { "音频", "音乐", "播放", "循环" }
        });

        // 传输管理
        var transfer = new HelpCategory { Name = "传输管理" };
        transfer.Topics.Add(new HelpTopic
        {
            Id = "upload-management",
            Title = "上传管理",
            Category = "传输管理",
            Content = "传输列表显示在主窗口右侧：\n- 查看上传进度和速度\n- 暂停/继续上传任务\n- 取消上传任务\n- 查看上传历史\n\n提示：可以同时上传多个文件",
            Keywords = new List<string> { "上传", "进度", "管理" }
        });

        transfer.Topics.Add(new HelpTopic
        {
            Id = "download-management",
            Title = "下载管理",
            Category = "传输管理",
            Content = "传输列表显示在主窗口右侧：\n- 查看下载进度和速度\n- 暂停/继续下载任务\n- 取消下载任务\n- 支持断点续传\n\n提示：下载失败会自动重试",
            Keywords = new List<string> { "下载", "进度", "断点续传" }
        });

        // The order of these calls is the order in which categories are shown and searched, and so
        // also the order of entries in SearchResults.
        Categories.Add(quickStart);
        Categories.Add(fileManagement);
        Categories.Add(advanced);
        Categories.Add(media);
        Categories.Add(transfer);

        // 默认选中第一个主题
        if (Categories.Count > 0 && Categories[0].Topics.Count > 0)
        {
            // The guard keeps this safe if the first category is ever left empty; in that case
            // nothing is preselected.
            SelectedTopic = Categories[0].Topics[0];
        }
    }

    [RelayCommand]
    private void PerformSearch()
    {
        // Cleared before anything else, so a blank keyword leaves an empty list and repeated
        // searches never accumulate duplicates.
        SearchResults.Clear();
        IsSearchMode = !string.IsNullOrWhiteSpace(SearchKeyword);

        if (!IsSearchMode)
            return;

        // Both sides are lowered, so matching ignores case: "Zip" becomes "zip" and matches the
        // "ZIP" keyword of the extract topic.
        var keyword = SearchKeyword.ToLower();

        foreach (var category in Categories)
        {
            foreach (var topic in category.Topics)
            {
                // The || short-circuits, so a topic that matches in several places is added only
                // once. The extract topic, for example, matches "zip" in both Content and Keywords
                // but appears a single time.
                if (topic.Title.ToLower().Contains(keyword) ||
                    topic.Content.ToLower().Contains(keyword) ||
                    topic.Keywords.Any(k => k.ToLower().Contains(keyword)))
                {
                    SearchResults.Add(topic);
                }
            }
        }
    }

    /// <summary>
    /// Clearing SearchKeyword below runs OnSearchKeywordChanged with an empty value, which also
    /// empties SearchResults.
    /// </summary>
    [RelayCommand]
    private void SelectTopic(HelpTopic topic)
    {
        SelectedTopic = topic;
        IsSearchMode = false;
        SearchKeyword = "";
    }

    /// <summary>
    /// Generated hook that runs only when the value actually changes. A blank value leaves search
    /// mode without scanning; any other value re-runs the full search on each change.
    /// </summary>
    partial void OnSearchKeywordChanged(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            IsSearchMode = false;
            SearchResults.Clear();
        }
        else
        {
            PerformSearch();
        }
    }
}
