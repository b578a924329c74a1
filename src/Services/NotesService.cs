/*
 * Wraps the remote note, category and diary endpoints behind INotesService, building each URL or
 * form, sending it through IApiService and turning the reply into a model, a bool or null. Replies
 * either deserialize into typed responses or are read as a JObject whose state field
 * ParseStateValue interprets in boolean, numeric or string form. Every public method catches
 * exceptions and reports them as null, false or an error message instead of throwing. IAuthService
 * supplies the current user id where an author is needed, and UpdateNoteAsync calls
 * GetNoteDetailAsync first to learn the note's category before posting the edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Talrovik.Helpers;
using Talrovik.Models;

namespace Talrovik.Services
{
    /// <summary>
    /// 记事/随记服务
    /// </summary>
    public class NotesService : INotesService
    {
        /// <summary>
        /// Sends every request; each method checks Success and Data on the reply before using it.
        /// </summary>
        private readonly IApiService _apiService;
        /// <summary>
        /// Used only to look up the current user id for author parameters.
        /// </summary>
        private readonly IAuthService _authService;

        // 记事API基础路径
        private const string LifeBaseUrl = "https://life.115.com/api/1.0/ios/1.0/life";
        private const string NoteBaseUrl = "https://note.115.com/api/2.0/api.php";
        private static string HomeBaseUrl => $"https://home.115.com/api/1.0/{PlatformHelper.GetClientType()}/1.0";

        public NotesService(IApiService apiService, IAuthService authService)
        {
            _apiService = apiService;
            _authService = authService;
        }

        /// <summary>
        /// 获取记事列表
        /// </summary>
        public async Task<NoteListResponse?> GetNotesListAsync(int type = 7, int start = 0, int limit = 30)
        {
            // Null covers a failed call, an unsuccessful or empty reply and an exception alike.
            try
            {
                // 类型7是记事列表
                var url = $"{LifeBaseUrl}/glist?start={start}&limit={limit}&type={type}&only_public=0&msg_note=1&option=0";
                
                var response = await _apiService.GetAsync<NoteListResponse>(url);
                
                if (!response.Success || response.Data == null)
                {
                    return null;
                }
                
                return response.Data;
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// 搜索记事
        /// </summary>
        public async Task<NoteListResponse?> SearchNotesAsync(string keyword, int start = 0, int limit = 30)
        {
            try
            {
                // 使用note.115.com的搜索接口
                var url = $"{NoteBaseUrl}?ac=search&q={Uri.EscapeDataString(keyword)}&start={start}&msg_note=1";
                
                // The keyword is URL-escaped, so "a b&c" is sent as a%20b%26c. The flat reply is
                // converted by ToNoteListResponse, giving callers the same type as
                // GetNotesListAsync.
                var response = await _apiService.GetAsync<NoteFlatListResponse>(url);
                
                if (!response.Success || response.Data == null)
                {
                    return null;
                }
                
                // 转换为统一格式
                return response.Data.ToNoteListResponse();
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// 按分类过滤记事
        /// </summary>
        public async Task<NoteListResponse?> GetNotesByCategoryAsync(int categoryId, int start = 0, int limit = 30)
        {
            try
            {
                // cid参数为0表示获取所有分类
                var url = $"{NoteBaseUrl}?ac=note_list&cid={categoryId}&start={start}&limit={limit}&only_public=0&msg_note=1";
                
                // Same flat reply shape and conversion as SearchNotesAsync; category id, start and
                // limit go straight into the query string.
                var response = await _apiService.GetAsync<NoteFlatListResponse>(url);
                
                if (!response.Success || response.Data == null)
                {
                    return null;
                }
                
                return response.Data.ToNoteListResponse();
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// 获取记事详情
        /// </summary>
        public async Task<(NoteItem? item, string? errorMessage)> GetNoteDetailAsync(long noteId, string? author = null)
        {
            try
            {
                // 未指定作者时使用当前用户ID
                if (string.IsNullOrEmpty(author) || author == "0")
                {
                    // An empty, null or "0" author is replaced by the current user id; if the
                    // lookup yields no data, "0" is sent.
                    var userIdResponse = await _authService.GetUserIdAsync();
                    author = userIdResponse?.Data ?? "0";
                }
                
                var url = $"{NoteBaseUrl}?ac=note_detail&author={author}&nid={noteId}&is_html=1&copy=1&has_picknews=1&app_ver=1.1";
                
                var response = await _apiService.GetAsync<JObject>(url);
                
                if (!response.Success || response.Data == null)
                {
                    return (null, "网络请求失败");
                }
                
                var data = response.Data;
                
                // 检查API返回状态
                var state = ParseStateValue(data["state"]);
                var message = data["message"]?.Value<string>();
                
                // Three outcomes. A parsed NoteInfo gives (item, null). A false state or a missing
                // data field gives (null, message), using the server's message or a default. A
                // true state whose data converts to null, such as a JSON null, falls through to
                // the parse-failure message below.
                if (state && data["data"] != null)
                {
                    // 解析记事详情数据结构
                    var noteInfo = data["data"]?.ToObject<NoteInfo>();
                    
                    if (noteInfo != null)
                    {
                        // 创建NoteItem并填充NoteInfo
                        var noteItem = new NoteItem
                        {
                            Id = noteId,
                            Info = noteInfo
                        };
                        return (noteItem, null);
                    }
                }
                else
                {
                    // 如果state为false，返回错误消息
                    return (null, message ?? "加载记事详情失败");
                }
                
                return (null, "解析记事数据失败");
            }
            catch (Exception ex)
            {
                // Exceptions, including a failed user-id lookup, become an error message with the
                // exception text.
                return (null, $"加载记事详情时发生错误: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 创建记事
        /// </summary>
        public async Task<bool> CreateNoteAsync(string title, string content, int categoryId = -15)
        {
            try
            {
                // Unlike UpdateNoteAsync, the html, pick-news and category flags travel in the
                // form body here; only the action and app version are in the query.
                var url = $"{NoteBaseUrl}?ac=note_edit&app_ver=1.1";
                
                // 构建请求数据（参数名为content，不是content_info）
                var formData = new Dictionary<string, string>
                {
                    { "content", content },
                    { "is_collect", "0" },
                    { "is_html", "1" },
                    { "has_pick_news", "1" },
                    { "cid", categoryId.ToString() }
                };
                
                // 如果有标题，添加到参数中
                if (!string.IsNullOrEmpty(title))
                {
                    // With no title the key is left out of the form rather than sent empty.
                    formData["title"] = title;
                }
                
                // The result is true only when the call succeeds and the reply's state parses as
                // true.
                var response = await _apiService.PostFormAsync<JObject>(url, formData);
                
                if (!response.Success || response.Data == null)
                {
                    return false;
                }
                
                // 使用辅助方法解析state字段（可能是字符串"true"/"false"或布尔值）
                return ParseStateValue(response.Data["state"]);
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// 更新记事
        /// </summary>
        public async Task<bool> UpdateNoteAsync(long noteId, string title, string content)
        {
            try
            {
                // 先获取原记事的cid
                var (detail, _) = await GetNoteDetailAsync(noteId);
                // The note's current category is read first and sent back with the edit. If the
                // lookup fails, "0" is sent and the lookup's error message is discarded.
                var cid = detail?.Info?.Cid ?? "0";
                
                // 关键：URL中包含所有关键参数（is_html, has_pick_news, cid）
                // 参考接口定义：https://note.115.com/api/2.0/api.php?ac=note_edit&is_html=1&has_pick_news=1&cid={{cid}}&app_ver=1.1
                var url = $"{NoteBaseUrl}?ac=note_edit&is_html=1&has_pick_news=1&cid={cid}&app_ver=1.1";
                
                // 构建请求数据（POST参数纯发主体）
                var formData = new Dictionary<string, string>
                {
                    { "nid", noteId.ToString() },
                    { "content", content },
                    { "is_collect", "0" }
                };
                
                // 如果有标题，添加到参数中
                if (!string.IsNullOrEmpty(title))
                {
                    formData["title"] = title;
                }
                
                var response = await _apiService.PostFormAsync<JObject>(url, formData);
                
                if (!response.Success || response.Data == null)
                {
                    return false;
                }
                
                // 使用辅助方法解析state字段（可能是字符串"true"/"false"或布尔值）
                return ParseStateValue(response.Data["state"]);
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// 获取旧日记详情
        /// </summary>
        public async Task<DiaryDetailResponse?> GetDiaryDetailAsync(int diaryId)
        {
            try
            {
                // 使用ios客户端类型（与Avalonia和Web端一致）
                var url = $"https://life.115.com/api/1.0/ios/1.0/diary/detail?diary_id={diaryId}";
                
                // A failed call, empty data or an exception all give null.
                var response = await _apiService.GetAsync<DiaryDetailResponse>(url);
                
                if (!response.Success || response.Data == null)
                {
                    return null;
                }
                
                return response.Data;
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// 更新旧日记
        /// </summary>
        public async Task<bool> UpdateDiaryAsync(int diaryId, string subject, string content, string[]? tags, long userTime)
        {
            // Expects plain text: subject and content are HTML-encoded and wrapped into paragraphs
            // by GenerateHtmlContentWithSubject before posting, and userTime is sent unchanged as
            // a number string.
            try
            {
                // 使用ios客户端URL（与Avalonia和Web端一致）
                var url = "https://life.115.com/api/1.0/ios/1.0/diary/edit";
                
                // 将content和subject转换为HTML格式
                var htmlContent = GenerateHtmlContentWithSubject(subject, content);
                
                // 构建表单数据（包含diary_id）
                var formData = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("form[diary_id]", diaryId.ToString()),
                    new KeyValuePair<string, string>("form[content]", htmlContent),
                    new KeyValuePair<string, string>("form[user_time]", userTime.ToString())
                };
                
                // 添加标签数组
                if (tags != null && tags.Length > 0)
                {
                    // A list of pairs is used instead of a dictionary because each tag repeats the
                    // key form[tags][]. Tags are trimmed, blank ones are skipped and duplicates
                    // are sent as given: [" a ", "", "b"] posts a and b.
                    foreach (var tag in tags)
                    {
                        if (!string.IsNullOrWhiteSpace(tag))
                        {
                            formData.Add(new KeyValuePair<string, string>("form[tags][]", tag.Trim()));
                        }
                    }
                }
                
                var response = await _apiService.PostFormAsync<JObject>(url, formData);
                
                if (!response.Success || response.Data == null)
                {
                    return false;
                }
                
                // 使用辅助方法解析state字段（可能是字符串"true"/"false"或布尔值）
                return ParseStateValue(response.Data["state"]);
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// 更新旧日记内容（使用已经生成的HTML内容）
        /// </summary>
        public async Task<bool> UpdateDiaryContentAsync(int diaryId, string fullHtmlContent, string[]? tags, long userTime)
        {
            try
            {
                // Same request as UpdateDiaryAsync, except fullHtmlContent is posted verbatim,
                // without encoding or paragraph wrapping, so it must already be finished HTML.
                var url = "https://life.115.com/api/1.0/ios/1.0/diary/edit";
                
                // 构建表单数据（包含diary_id和已生成的HTML内容）
                var formData = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("form[diary_id]", diaryId.ToString()),
                    new KeyValuePair<string, string>("form[content]", fullHtmlContent),
                    new KeyValuePair<string, string>("form[user_time]", userTime.ToString())
                };
                
                // 添加标签数组
                if (tags != null && tags.Length > 0)
                {
                    // Same trim-and-skip rule as UpdateDiaryAsync.
                    foreach (var tag in tags)
                    {
                        if (!string.IsNullOrWhiteSpace(tag))
                        {
                            formData.Add(new KeyValuePair<string, string>("form[tags][]", tag.Trim()));
                        }
                    }
                }
                
                var response = await _apiService.PostFormAsync<JObject>(url, formData);
                
                if (!response.Success || response.Data == null)
                {
                    return false;
                }
                
                // 使用辅助方法解析state字段（可能是字符串"true"/"false"或布尔值）
                return ParseStateValue(response.Data["state"]);
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// 删除记事
        /// </summary>
        public async Task<bool> DeleteNoteAsync(long noteId)
        {
            try
            {
                // 获取当前用户ID（从认证服务）
                var userIdResponse = await _authService.GetUserIdAsync();
                // The author is always the current user, or "0" when the lookup returns no data;
                // the note id and flags go in the form body.
                var userId = userIdResponse?.Data ?? "0";
                
                // 使用POST方法，参数在请求体中（与原项目一致）
                var url = "https://note.115.com/api/2.0/api.php?ac=note_delete&app_ver=1.1";
                
                var formData = new Dictionary<string, string>
                {
                    { "nid", noteId.ToString() },
                    { "author", userId },
                    { "has_pick_news", "1" }
                };
                
                var response = await _apiService.PostFormAsync<JObject>(url, formData);
                
                if (!response.Success || response.Data == null)
                {
                    return false;
                }
                
                // 使用辅助方法解析state字段（可能是字符串"true"/"false"或布尔值）
                return ParseStateValue(response.Data["state"]);
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// 获取记事分类列表
        /// </summary>
        public async Task<List<NoteCategory>?> GetCategoriesAsync()
        {
            try
            {
                // 使用原项目相同的URL
                var url = "https://note.115.com/api/2.0/api.php?ac=get_category&is_all=1&has_msg=1";
                
                var response = await _apiService.GetAsync<JObject>(url);
                
                if (!response.Success || response.Data == null)
                {
                    return null;
                }
                
                var result = response.Data;
                
                // 检查API返回状态
                if (ParseStateValue(result["state"]) && result["data"] != null)
                {
                    // A JSON null data field converts to a null list, the same result as a false
                    // state.
                    var categories = result["data"]?.ToObject<List<NoteCategory>>();
                    return categories;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// 将主题和内容组合为HTML格式（旧日记规范）
        /// - 主题自动包裹为 <p> 标签放在HTML最前面
        /// - 每段用 <p> 包裹，段内换行转为 <br>
        /// </summary>
        private static string GenerateHtmlContentWithSubject(string? subject, string? content)
        {
            // Builds one paragraph element per block. For subject "Trip" and content "a\nb\n\nc",
            // the result is three paragraphs: Trip, then a and b separated by a br, then c. They
            // are joined by single newlines, and the final newline is removed.
            var htmlParts = new System.Text.StringBuilder();
            
            // 1. 添加主题（如果有）- 主题自动包裹为 <p>
            if (!string.IsNullOrEmpty(subject))
            {
                // A whitespace-only subject passes the emptiness check and yields an empty
                // paragraph.
                var escapedSubject = WebUtility.HtmlEncode(subject.Trim());
                htmlParts.Append($"<p>{escapedSubject}</p>\n");
            }
            
            // 2. 添加内容（如果有）- 每段用 <p> 包裹，按空行分段
            if (!string.IsNullOrEmpty(content?.Trim()))
            {
                // Splits on a blank line in LF or CRLF form. With StringSplitOptions.None, four
                // newlines in a row leave an empty block that becomes an empty paragraph; three
                // leave a leading newline that the trim removes.
                var paragraphs = content.Trim().Split(new[] { "\n\n", "\r\n\r\n" }, StringSplitOptions.None);
                foreach (var paragraph in paragraphs)
                {
                    // Encoding comes before the newline replacement, so the inserted br markers
                    // stay markup while characters such as an angle bracket in the text are
                    // escaped. CRLF is replaced before LF so no stray carriage return is left.
                    var trimmedParagraph = paragraph.Trim();
                    
                    // 将段落内的换行符转换为<br>标签（保持段落格式）
                    var htmlParagraph = WebUtility.HtmlEncode(trimmedParagraph)
                        .Replace("\r\n", "<br>")
                        .Replace("\n", "<br>");
                    
                    htmlParts.Append($"<p>{htmlParagraph}</p>\n");
                }
            }
            
            // Empty subject and content give an empty string.
            return htmlParts.ToString().TrimEnd('\n');
        }
        
        /// <summary>
        /// 解析API返回的state字段（可能是布尔值或字符串）
        /// </summary>
        private static bool ParseStateValue(JToken? token)
        {
            // Missing tokens count as false.
            if (token == null) return false;
            
            // For example, true, 1 and 2.5 give true, while false, 0 and 0.0 give false. Strings
            // count only as exactly "true" or "1", so "True" and "yes" give false. JSON null,
            // objects and arrays give false.
            switch (token.Type)
            {
                case JTokenType.Boolean:
                    return token.Value<bool>();
                case JTokenType.Integer:
                    return token.Value<int>() != 0;
                case JTokenType.Float:
                    return token.Value<double>() != 0;
                case JTokenType.String:
                    var str = token.Value<string>();
                    return str == "true" || str == "1";
                default:
                    return false;
            }
        }
    }
}
