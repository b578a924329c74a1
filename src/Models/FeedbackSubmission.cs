using System;

namespace Talrovik.Models
{
    /// <summary>
    /// 反馈类型，顺序与反馈窗口下拉框一致（按 SelectedIndex 转换）
    /// </summary>
    public enum FeedbackType
    {
        BugReport,      // 错误报告
        FeatureRequest, // 功能建议
        General,        // 一般反馈
        Question        // 问题咨询
    }

    /// <summary>
    /// 意见反馈（保存在本地反馈日志）
    /// </summary>
    public class FeedbackSubmission
    {
        public FeedbackType Type { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string SystemInfo { get; set; } = string.Empty;
        public DateTime SubmittedAt { get; set; }
    }
}
