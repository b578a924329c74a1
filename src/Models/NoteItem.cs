using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Talrovik.Models
{
    /// <summary>
    /// 记事记录项
    /// </summary>
    public class NoteItem
    {
        /// <summary>
        /// 用户ID
        /// </summary>
        [JsonProperty("user_id")]
        public long UserId { get; set; }

        /// <summary>
        /// 类型
        /// </summary>
        [JsonProperty("type")]
        public int Type { get; set; }

        /// <summary>
        /// 关联ID
        /// </summary>
        [JsonProperty("relation_id")]
        public long RelationId { get; set; }

        /// <summary>
        /// 是否公开
        /// </summary>
        [JsonProperty("is_public")]
        public int IsPublic { get; set; }

        /// <summary>
        /// 是否首页显示
        /// </summary>
        [JsonProperty("is_home")]
        public int IsHome { get; set; }

        /// <summary>
        /// 置顶时间
        /// </summary>
        [JsonProperty("top_time")]
        public long TopTime { get; set; }

        /// <summary>
        /// 记事ID
        /// </summary>
        [JsonProperty("id")]
        public long Id { get; set; }

        /// <summary>
        /// 记事信息
        /// </summary>
        [JsonProperty("info")]
        public NoteInfo? Info { get; set; }
    }

    /// <summary>
    /// 记事详细信息
    /// </summary>
    public class NoteInfo
    {
        /// <summary>
        /// 记事ID
        /// </summary>
        [JsonProperty("nid")]
        public string? Nid { get; set; }

        /// <summary>
        /// 用户ID
        /// </summary>
        [JsonProperty("uid")]
        public string? Uid { get; set; }

        /// <summary>
        /// 标题
        /// </summary>
        [JsonProperty("title")]
        public string? Title { get; set; }

        /// <summary>
        /// 内容
        /// </summary>
        [JsonProperty("content")]
        public string? Content { get; set; }

        /// <summary>
        /// 原文（如果被编辑过）
        /// </summary>
        [JsonProperty("original_content")]
        public string? OriginalContent { get; set; }

        /// <summary>
        /// 标签
        /// </summary>
        [JsonProperty("mark")]
        public string? Mark { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        [JsonProperty("create_time")]
        public string? CreateTime { get; set; }

        /// <summary>
        /// 更新时间
        /// </summary>
        [JsonProperty("update_time")]
        public string? UpdateTime { get; set; }

        /// <summary>
        /// 归档月份
        /// </summary>
        [JsonProperty("archive_month")]
        public string? ArchiveMonth { get; set; }

        /// <summary>
        /// 归档日期
        /// </summary>
        [JsonProperty("archive_day")]
        public string? ArchiveDay { get; set; }

        /// <summary>
        /// 分类ID
        /// </summary>
        [JsonProperty("cid")]
        public string? Cid { get; set; }

        /// <summary>
        /// 记事类型
        /// </summary>
        [JsonProperty("type")]
        public string? Type { get; set; }

        /// <summary>
        /// 来源
        /// </summary>
        [JsonProperty("from")]
        public string? From { get; set; }

        /// <summary>
        /// 提醒时间
        /// </summary>
        [JsonProperty("crond")]
        public string? Crond { get; set; }

        /// <summary>
        /// 附件
        /// </summary>
        [JsonProperty("attachment")]
        public object? Attachment { get; set; }

        /// <summary>
        /// 状态
        /// </summary>
        [JsonProperty("state")]
        public string? State { get; set; }

        /// <summary>
        /// 扩展字段1
        /// </summary>
        [JsonProperty("ext1")]
        public string? Ext1 { get; set; }

        /// <summary>
        /// 排序时间
        /// </summary>
        [JsonProperty("order_time")]
        public string? OrderTime { get; set; }

        /// <summary>
        /// 标签列表
        /// </summary>
        [JsonProperty("tags")]
        public List<NoteTag>? Tags { get; set; }

        /// <summary>
        /// 是否HTML内容
        /// </summary>
        [JsonProperty("is_html")]
        public string? IsHtml { get; set; }

        /// <summary>
        /// 是否消息
        /// </summary>
        [JsonProperty("is_msg")]
        public string? IsMsg { get; set; }

        /// <summary>
        /// 是否公开
        /// </summary>
        [JsonProperty("is_public")]
        public string? IsPublic { get; set; }

        /// <summary>
        /// 是否首页显示
        /// </summary>
        [JsonProperty("is_home")]
        public string? IsHome { get; set; }

        /// <summary>
        /// 是否屏蔽
        /// </summary>
        [JsonProperty("is_shield")]
        public string? IsShield { get; set; }

        /// <summary>
        /// 语音
        /// </summary>
        [JsonProperty("voices")]
        public string? Voices { get; set; }

        /// <summary>
        /// 访问时间
        /// </summary>
        [JsonProperty("access_time")]
        public string? AccessTime { get; set; }

        /// <summary>
        /// 记事摘要
        /// </summary>
        [JsonProperty("abstract")]
        public string? Abstract { get; set; }

        /// <summary>
        /// 分类
        /// </summary>
        [JsonProperty("cate")]
        public string? Cate { get; set; }

        /// <summary>
        /// 分类名称
        /// </summary>
        [JsonProperty("cname")]
        public string? CategoryName { get; set; }

        /// <summary>
        /// 分享链接
        /// </summary>
        [JsonProperty("share_url")]
        public string? ShareUrl { get; set; }

        /// <summary>
        /// 链接
        /// </summary>
        [JsonProperty("url")]
        public string? Url { get; set; }

        /// <summary>
        /// 图片列表
        /// </summary>
        [JsonProperty("pics")]
        public List<NotePicture>? Pics { get; set; }

        /// <summary>
        /// 检查状态
        /// </summary>
        [JsonProperty("check_status")]
        public int CheckStatus { get; set; }

        /// <summary>
        /// 是否管理员
        /// </summary>
        [JsonProperty("is_manager")]
        public int IsManager { get; set; }

        /// <summary>
        /// 是否被禁止
        /// </summary>
        [JsonProperty("is_forbid")]
        public int IsForbid { get; set; }

        /// <summary>
        /// 附件信息
        /// </summary>
        [JsonProperty("attaches")]
        public NoteAttachments? Attaches { get; set; }

        /// <summary>
        /// 作者信息
        /// </summary>
        [JsonProperty("author_info")]
        public NoteAuthorInfo? AuthorInfo { get; set; }

        /// <summary>
        /// GUID
        /// </summary>
        [JsonProperty("guid")]
        public string? Guid { get; set; }

        /// <summary>
        /// 来源URL（转发记事）
        /// </summary>
        [JsonProperty("from_url")]
        public string? FromUrl { get; set; }

        /// <summary>
        /// 收藏状态
        /// </summary>
        [JsonProperty("is_collect")]
        public string? IsCollect { get; set; }

        /// <summary>
        /// 来源地址
        /// </summary>
        [JsonProperty("from_host")]
        public string? FromHost { get; set; }

        /// <summary>
        /// 来源ID
        /// </summary>
        [JsonProperty("from_tid")]
        public string? FromTid { get; set; }

        /// <summary>
        /// 用户key
        /// </summary>
        [JsonProperty("ukey")]
        public string? Ukey { get; set; }
    }
}
