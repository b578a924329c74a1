using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Talrovik.Models
{
    /// <summary>
    /// 记事列表响应
    /// </summary>
    public class NoteListResponse
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        [JsonProperty("state")]
        public bool State { get; set; }

        /// <summary>
        /// 状态码
        /// </summary>
        [JsonProperty("code")]
        public int Code { get; set; }

        /// <summary>
        /// 错误消息
        /// </summary>
        [JsonProperty("message")]
        public string? Message { get; set; }

        /// <summary>
        /// 数据
        /// </summary>
        [JsonProperty("data")]
        public NoteListData? Data { get; set; }
    }

    /// <summary>
    /// 记事列表数据
    /// </summary>
    public class NoteListData
    {
        /// <summary>
        /// 记事列表
        /// </summary>
        [JsonProperty("list")]
        public List<NoteItem>? List { get; set; }

        /// <summary>
        /// 总数
        /// </summary>
        [JsonProperty("count")]
        public int Count { get; set; }

        /// <summary>
        /// 是否管理员
        /// </summary>
        [JsonProperty("is_manager")]
        public int IsManager { get; set; }
    }

    /// <summary>
    /// 记事分类
    /// </summary>
    public class NoteCategory
    {
        /// <summary>
        /// 分类ID（返回字符串）
        /// </summary>
        [JsonProperty("cid")]
        public string Cid { get; set; }

        /// <summary>
        /// 分类ID（转换为int）
        /// </summary>
        public int Id => string.IsNullOrEmpty(Cid) ? -1 : (int.TryParse(Cid, out int id) ? id : -1);

        /// <summary>
        /// 分类名称
        /// </summary>
        [JsonProperty("cname")]
        public string? Name { get; set; }

        /// <summary>
        /// 记事数量
        /// </summary>
        [JsonProperty("total")]
        public int Count { get; set; }

        /// <summary>
        /// 分类颜色
        /// </summary>
        [JsonProperty("color")]
        public string? Color { get; set; }
    }

    /// <summary>
    /// 记事标签
    /// </summary>
    public class NoteTag
    {
        /// <summary>
        /// 标签名称
        /// </summary>
        [JsonProperty("name")]
        public string? Name { get; set; }

        /// <summary>
        /// 标签颜色
        /// </summary>
        [JsonProperty("color")]
        public string? Color { get; set; }
    }

    /// <summary>
    /// 记事图片
    /// </summary>
    public class NotePicture
    {
        /// <summary>
        /// 图片链接
        /// </summary>
        [JsonProperty("src")]
        public string? Src { get; set; }

        /// <summary>
        /// 图片类型
        /// </summary>
        [JsonProperty("type")]
        public string? Type { get; set; }

        /// <summary>
        /// 视频时长（如果是视频）
        /// </summary>
        [JsonProperty("video_duration")]
        public double VideoDuration { get; set; }
    }

    /// <summary>
    /// 记事附件信息
    /// </summary>
    public class NoteAttachments
    {
        /// <summary>
        /// 附件数量
        /// </summary>
        [JsonProperty("count")]
        public int Count { get; set; }

        /// <summary>
        /// 总大小
        /// </summary>
        [JsonProperty("filesize")]
        public string? FileSize { get; set; }

        /// <summary>
        /// 附件列表
        /// </summary>
        [JsonProperty("list")]
        public List<NoteAttachment>? List { get; set; }
    }

    /// <summary>
    /// 记事附件详情
    /// </summary>
    public class NoteAttachment
    {
        /// <summary>
        /// 附件ID
        /// </summary>
        [JsonProperty("id")]
        public string? Id { get; set; }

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
        /// 文件ID
        /// </summary>
        [JsonProperty("fileid")]
        public string? FileId { get; set; }

        /// <summary>
        /// 文件名
        /// </summary>
        [JsonProperty("filename")]
        public string? FileName { get; set; }

        /// <summary>
        /// 文件大小
        /// </summary>
        [JsonProperty("filesize")]
        public string? FileSize { get; set; }

        /// <summary>
        /// 提取码
        /// </summary>
        [JsonProperty("pickcode")]
        public string? Pickcode { get; set; }

        /// <summary>
        /// SHA1值
        /// </summary>
        [JsonProperty("sha1")]
        public string? Sha1 { get; set; }

        /// <summary>
        /// 下载次数
        /// </summary>
        [JsonProperty("down_num")]
        public string? DownNum { get; set; }

        /// <summary>
        /// 文件顺序
        /// </summary>
        [JsonProperty("fileorder")]
        public string? FileOrder { get; set; }

        /// <summary>
        /// 文件状态
        /// </summary>
        [JsonProperty("filestate")]
        public string? FileState { get; set; }

        /// <summary>
        /// 访问时间
        /// </summary>
        [JsonProperty("atime")]
        public string? Atime { get; set; }

        /// <summary>
        /// 状态
        /// </summary>
        [JsonProperty("state")]
        public string? State { get; set; }

        /// <summary>
        /// 缩略图
        /// </summary>
        [JsonProperty("thumb")]
        public string? Thumb { get; set; }
    }

    /// <summary>
    /// 记事作者信息
    /// </summary>
    public class NoteAuthorInfo
    {
        /// <summary>
        /// 用户名
        /// </summary>
        [JsonProperty("user_name")]
        public string? UserName { get; set; }

        /// <summary>
        /// 用户头像
        /// </summary>
        [JsonProperty("face_l")]
        public string? Avatar { get; set; }
    }

    /// <summary>
    /// 记事列表响应（数组格式）
    /// </summary>
    public class NoteFlatListResponse
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        [JsonProperty("state")]
        public bool State { get; set; }

        /// <summary>
        /// 消息
        /// </summary>
        [JsonProperty("message")]
        public string? Message { get; set; }

        /// <summary>
        /// 数据
        /// </summary>
        [JsonProperty("data")]
        public NoteFlatListData? Data { get; set; }

        /// <summary>
        /// 转换为NoteListResponse格式
        /// </summary>
        public NoteListResponse ToNoteListResponse()
        {
            // Maps the flat-array shape onto the nested NoteListResponse so callers handle one
            // format; Code is left at 0 and IsForbid is dropped because the target types have no
            // place or value for them.
            return new NoteListResponse
            {
                State = State,
                Message = Message,
                Data = Data != null ? new NoteListData
                {
                    List = Data.List?.Select(item => item.ToNoteItem()).ToList(),
                    Count = Data.Count,
                    IsManager = Data.IsManager
                } : null
            };
        }
    }

    /// <summary>
    /// 记事列表数据（数组格式）
    /// </summary>
    public class NoteFlatListData
    {
        /// <summary>
        /// 记事列表
        /// </summary>
        [JsonProperty("list")]
        public List<NoteFlatItem>? List { get; set; }

        /// <summary>
        /// 总数
        /// </summary>
        [JsonProperty("count")]
        public int Count { get; set; }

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
    }

    /// <summary>
    /// 记事列表项（扁平结构）
    /// </summary>
    public class NoteFlatItem
    {
        /// <summary>
        /// 记事ID
        /// </summary>
        [JsonProperty("nid")]
        public string? Nid { get; set; }

        /// <summary>
        /// 分类ID
        /// </summary>
        [JsonProperty("cid")]
        public string? Cid { get; set; }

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
        /// 摘要
        /// </summary>
        [JsonProperty("abstract")]
        public string? Abstract { get; set; }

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
        /// 排序时间
        /// </summary>
        [JsonProperty("order_time")]
        public string? OrderTime { get; set; }

        /// <summary>
        /// 状态
        /// </summary>
        [JsonProperty("state")]
        public string? State { get; set; }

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
        /// 标签列表
        /// </summary>
        [JsonProperty("tags")]
        public List<NoteTag>? Tags { get; set; }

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
        /// 分类名称
        /// </summary>
        [JsonProperty("cname")]
        public string? CategoryName { get; set; }

        /// <summary>
        /// 链接
        /// </summary>
        [JsonProperty("url")]
        public string? Url { get; set; }

        /// <summary>
        /// 分享链接
        /// </summary>
        [JsonProperty("share_url")]
        public string? ShareUrl { get; set; }

        /// <summary>
        /// 转换为NoteItem格式
        /// </summary>
        public NoteItem ToNoteItem()
        {
            // Non-numeric or missing ids and flags become 0 instead of failing, so an Id of 0 can
            // mean an unparsable Nid.
            return new NoteItem
            {
                Id = long.TryParse(Nid, out long id) ? id : 0,
                UserId = long.TryParse(Uid, out long userId) ? userId : 0,
                Type = IsMsg == "2" ? 2 : 0, // 根据是否消息设置类型
                IsPublic = int.TryParse(IsPublic, out int isPublic) ? isPublic : 0,
                IsHome = int.TryParse(IsHome, out int isHome) ? isHome : 0,
                Info = new NoteInfo
                {
                    Nid = Nid,
                    Uid = Uid,
                    Cid = Cid,
                    Title = Title,
                    Content = Content,
                    Abstract = Abstract,
                    CreateTime = CreateTime,
                    UpdateTime = UpdateTime,
                    OrderTime = OrderTime,
                    State = State,
                    IsMsg = IsMsg,
                    IsPublic = IsPublic,
                    IsHome = IsHome,
                    IsShield = IsShield,
                    Tags = Tags,
                    Pics = Pics,
                    CheckStatus = CheckStatus,
                    CategoryName = CategoryName,
                    Url = Url,
                    ShareUrl = ShareUrl
                }
            };
        }
    }
}
