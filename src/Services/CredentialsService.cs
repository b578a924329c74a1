/*
 * Wraps three remote JSON APIs (a password vault, a certificate store and a diary service) behind
 * typed async methods. Each method builds an endpoint URL from one of the fixed base addresses,
 * sends a GET or a form POST through the injected API service, and turns the reply into a model, a
 * bool or a diary id. Every call catches all exceptions and returns null, false or 0, so callers
 * get the same result for a network failure as for a refusal from the server. The class keeps no
 * state between calls apart from the API service reference.
 */
using Talrovik.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Talrovik.Services
{
    public class CredentialsService : ICredentialsService
    {
        /// <summary>
        /// Carries every HTTP request; each reply comes back as a wrapper whose Success flag and
        /// Data payload are checked before any field is read.
        /// </summary>
        private readonly IApiService _apiService;

        /// <summary>
        /// Every endpoint URL in the class is one of these three bases plus a path segment such as
        /// "/list_items" or "/diary/edit".
        /// </summary>
        private static string GetPasswordBaseUrl() => "https://password.115.com/api/1.0/ios/1.0/vault";
        private static string GetCertificateBaseUrl() => "https://credentials.115.com/api/1.0/ios/1.0/credentials";
        private static string GetDiaryBaseUrl() => "https://life.115.com/api/1.0/ios/1.0";

        public CredentialsService(IApiService apiService)
        {
            _apiService = apiService;
        }

        #region 账号密码保险库

        /// <summary>
        /// Builds a paged list query sorted by update time; for page=2, limit=50, starred=true the
        /// query becomes "list_items?page=2&amp;limit=50&amp;order=updated_at&amp;starred=1".
        /// </summary>
        public async Task<CredentialListResponse?> GetPasswordListAsync(int page = 1, int limit = 100, bool? starred = null)
        {
            try
            {
                var url = $"{GetPasswordBaseUrl()}/list_items?page={page}&limit={limit}&order=updated_at";
                if (starred.HasValue)
                {
                    // Leaving starred null sends no filter, so the list holds both starred and
                    // unstarred items; false sends 0 and true sends 1.
                    url += $"&starred={(starred.Value ? 1 : 0)}";
                }
                var response = await _apiService.GetAsync<CredentialListResponse>(url);
                
                // A failed transport call and an empty payload both give null, the same as the
                // exception path below.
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
        /// 获取密码详情（使用 get_item 接口）
        /// </summary>
        public async Task<CredentialDetailResponse?> GetPasswordDetailAsync(string itemId)
        {
            try
            {
                // This detail call names its query key item_id, while GetPasswordItemAsync sends
                // the same id under the key id.
                var detailUrl = $"{GetPasswordBaseUrl()}/get_item?item_id={itemId}";
                var response = await _apiService.GetAsync<CredentialDetailResponse>(detailUrl);
                return response.Success ? response.Data : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 获取单个密码项完整字段（使用 get_item 接口）
        /// API: https://password.115.com/api/1.0/ios/1.0/vault/get_item?id={id}
        /// 请求方法: GET
        /// 返回示例: {"state":true,"code":0,"message":"","data":{"type":1,"tags":[],"category":null,"account":"xxx","title":"xxx","is_deleted":0,"updated_at":"xxx","created_at":"xxx","password":"xxx","notes":"xxx","id":xxx,"extend":"{...}","starred":1,"item_uuid":"xxx","control":[]}}
        /// </summary>
        public async Task<CredentialItem?> GetPasswordItemAsync(string itemId)
        {
            try
            {
                var url = $"{GetPasswordBaseUrl()}/get_item?id={itemId}";
                // The reply is read as a raw JObject so the method can check the envelope's state
                // itself and then map only the inner "data" object.
                var response = await _apiService.GetAsync<Newtonsoft.Json.Linq.JObject>(url);
                if (!response.Success || response.Data == null)
                {
                    return null;
                }

                var json = response.Data;
                // state is read as an integer and must equal 1; any other value, or a missing
                // "data", gives null even when the HTTP call succeeded.
                if (json["state"]?.Value<int>() == 1 && json["data"] != null)
                {
                    return json["data"]?.ToObject<CredentialItem>();
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<bool> CreatePasswordAsync(string title, string username, string password, string notes)
        {
            try
            {
                await Task.CompletedTask;
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> UpdatePasswordAsync(string itemId, string title, string username, string password, string notes)
        {
            try
            {
                await Task.CompletedTask;
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region 证件管理

        /// <summary>
        /// 获取证件管理详情（使用 get_info 接口）
        /// 示例：https://credentials.115.com/api/1.0/ios/1.0/credentials/get_info?id={id}
        /// </summary>
        public async Task<CertificateDetailResponse?> GetCertificateDetailAsync(int id)
        {
            try
            {
                var url = $"{GetCertificateBaseUrl()}/get_info?id={id}";
                var response = await _apiService.GetAsync<CertificateDetailResponse>(url);
                
                return response.Success ? response.Data : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<bool> UpdateCertificateAsync(int id, string cardName, string showName, string number, string remarks)
        {
            try
            {
                // Edits a certificate in place, keyed by id; the four fixed fields are always
                // sent, even when they are empty strings.
                var url = $"{GetCertificateBaseUrl()}/edit";
                var formData = new Dictionary<string, string>
                {
                    { "id", id.ToString() },
                    { "card_name", cardName },
                    { "show_name", showName },
                    { "number", number }
                };
                
                // A null or empty remarks value leaves the key out of the form entirely rather
                // than sending an empty value.
                if (!string.IsNullOrEmpty(remarks))
                {
                    formData.Add("remarks", remarks);
                }

                var response = await _apiService.PostFormAsync<Newtonsoft.Json.Linq.JObject>(url, formData);
                if (!response.Success || response.Data == null)
                {
                    return false;
                }

                var json = response.Data;
                // Success for the vault and certificate endpoints means the reply's state converts
                // to the integer 1; a missing state gives false.
                return json["state"]?.Value<int>() == 1;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// 更新日记
        /// </summary>
        public async Task<bool> UpdateDiaryAsync(int diaryId, string subject, string content, string[] tags, long userTime)
        {
            try
            {
                // The subject is not sent as a separate field: it is folded into the HTML content
                // as its first paragraph by GenerateHtmlContentWithSubject.
                var url = $"{GetDiaryBaseUrl()}/diary/edit";
                
                // 使用HTML格式生成富文本内容：标题作为第一段，内容每段作为一个段落
                var htmlContent = GenerateHtmlContentWithSubject(subject, content);
                
                // A list of pairs is used instead of a dictionary because every tag is posted
                // under the same key "form[tags][]", which a dictionary would reject as a
                // duplicate.
                var formData = new List<KeyValuePair<string, string>>
                {
                    new("form[diary_id]", diaryId.ToString()),
                    new("form[content]", htmlContent),
                    new("form[user_time]", userTime.ToString())
                };
                
                // 标签（数组格式）- 使用元组列表以支持相同键多次出现
                if (tags != null && tags.Length > 0)
                {
                    foreach (var tag in tags)
                    {
                        // Tags that are null, empty or whitespace are dropped, and the rest are
                        // trimmed, so ["a", " ", " b "] posts "a" and "b".
                        if (!string.IsNullOrWhiteSpace(tag))
                        {
                            formData.Add(new KeyValuePair<string, string>("form[tags][]", tag.Trim()));
                        }
                    }
                }

                var response = await _apiService.PostFormAsync<Newtonsoft.Json.Linq.JObject>(url, formData);
                if (!response.Success || response.Data == null)
                {
                    return false;
                }

                var json = response.Data;
                // The diary endpoints are checked for a boolean state of true, unlike the vault
                // and certificate calls, which compare state with the integer 1.
                return json["state"]?.Value<bool>() == true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion
        #region 密码删除和收藏

        /// <summary>
        /// 删除密码项
        /// API地址：https://password.115.com/api/1.0/ios/1.0/vault/delete_item
        /// 请求方法：POST (application/x-www-form-urlencoded)
        /// 参数：
        ///   - id: 密码项ID
        /// 返回格式：{"state":true,"code":0,"message":"","data":null}
        /// </summary>
        /// <param name="itemId">密码项ID</param>
        /// <returns>是否删除成功</returns>
        public async Task<bool> DeletePasswordAsync(string itemId)
        {
            try
            {
                var url = $"{GetPasswordBaseUrl()}/delete_item";
                
                // The item is removed by id alone; no other fields are sent.
                var formData = new Dictionary<string, string>
                {
                    { "id", itemId }
                };

                var response = await _apiService.PostFormAsync<Newtonsoft.Json.Linq.JObject>(url, formData);
                if (!response.Success || response.Data == null)
                {
                    return false;
                }

                var json = response.Data;
                return json["state"]?.Value<int>() == 1;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 切换密码项收藏状态
        /// API地址：https://password.115.com/api/1.0/ios/1.0/vault/update_metadata
        /// 请求方法：POST (application/x-www-form-urlencoded)
        /// 参数：
        ///   - id: 密码项ID
        ///   - starred: 是否被收藏（true/false）
        /// 返回格式：{"state":true,"code":0,"message":"","data":null}
        /// </summary>
        /// <param name="itemId">密码项ID</param>
        /// <param name="starred">是否收藏</param>
        /// <returns>是否更新成功</returns>
        public async Task<bool> ToggleStarAsync(string itemId, bool starred)
        {
            try
            {
                var url = $"{GetPasswordBaseUrl()}/update_metadata";
                
                // The star flag is posted as the text "true" or "false", while the list filter in
                // GetPasswordListAsync sends 1 or 0.
                var formData = new Dictionary<string, string>
                {
                    { "id", itemId },
                    { "starred", starred ? "true" : "false" }
                };

                var response = await _apiService.PostFormAsync<Newtonsoft.Json.Linq.JObject>(url, formData);
                if (!response.Success || response.Data == null)
                {
                    return false;
                }

                var json = response.Data;
                return json["state"]?.Value<int>() == 1;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region 证件管理扩展方法

        /// <summary>
        /// 获取证件管理列表
        /// API地址：https://credentials.115.com/api/1.0/ios/1.0/credentials/ls
        /// 请求方法：GET
        /// 返回格式：{"type_list":[],"theme_list":[],"list_num":1,"info_list":[{"id":...,"user_id":...,"type":154,"use_count":0,"sort":0,"fields":"[{\"key\":\"00001\",\"data\":\"...\"},{\"key\":\"00002\",\"data\":\"...\"},...]"}]}
        /// </summary>
        public async Task<CertificateListResponse?> GetCertificateListAsync()
        {
            try
            {
                // Takes no paging arguments: one GET returns the whole certificate list, and each
                // item's fields arrive as a JSON string for the caller to parse.
                var url = $"{GetCertificateBaseUrl()}/ls";
                var response = await _apiService.GetAsync<CertificateListResponse>(url);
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
        /// 添加证件
        /// API地址：https://credentials.115.com/api/1.0/ios/1.0/credentials/add
        /// 请求方法：POST (application/x-www-form-urlencoded)
        /// 参数：
        ///   - type: 证件类型ID（如154=身份证）
        ///   - fields: 字段JSON数组字符串（如 [{"key":"00001","data":"身份证号"},...]）
        /// 返回格式：{"state":true,"code":0,"message":"","data":{"info":{"id":123,"user_id":123,"type":154,"use_count":0,"sort":0,"fields":"..."}}}
        /// </summary>
        public async Task<bool> AddCertificateAsync(int type, string fields)
        {
            try
            {
                var url = $"{GetCertificateBaseUrl()}/add";
                // fields is passed through as given; the caller must build the JSON array string
                // of key/data pairs, as no encoding or checking happens here.
                var formData = new Dictionary<string, string>
                {
                    { "type", type.ToString() },
                    { "fields", fields }
                };

                var response = await _apiService.PostFormAsync<Newtonsoft.Json.Linq.JObject>(url, formData);
                if (!response.Success || response.Data == null)
                {
                    return false;
                }

                var json = response.Data;
                return json["state"]?.Value<int>() == 1;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 删除证件
        /// API地址：https://credentials.115.com/api/1.0/ios/1.0/credentials/delete
        /// 请求方法：POST (application/x-www-form-urlencoded)
        /// 参数：
        ///   - id: 证件ID
        /// 返回格式：{"state":true,"code":0,"message":"","data":null}
        /// </summary>
        public async Task<bool> DeleteCertificateAsync(int id)
        {
            try
            {
                var url = $"{GetCertificateBaseUrl()}/delete";
                var formData = new Dictionary<string, string>
                {
                    { "id", id.ToString() }
                };

                var response = await _apiService.PostFormAsync<Newtonsoft.Json.Linq.JObject>(url, formData);
                if (!response.Success || response.Data == null)
                {
                    return false;
                }

                var json = response.Data;
                return json["state"]?.Value<int>() == 1;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region 日记管理扩展方法

        /// <summary>
        /// 获取日记列表
        /// API地址：https://life.115.com/api/1.0/ios/1.0/life/glist
        /// 请求方法：GET
        /// 参数：
        ///   - start: 起始位置（从0开始）
        ///   - limit: 每页数量
        ///   - type: 类型（5=日记）
        ///   - only_public: 是否只看公开（0=否，1=是）
        ///   - msg_note: 是否显示消息便签（1=显示）
        ///   - option: 选项（0）
        /// 返回格式：{"state":true,"code":0,"message":"","data":{"key":...,"today_income":0,"today_expend":0,"diary_list":[...]}}
        /// </summary>
        public async Task<DiaryListResponse?> GetDiaryListAsync(int start = 0, int limit = 30)
        {
            try
            {
                // start is a record offset, not a page number: with limit=30, start=0 asks for the
                // first 30 diaries and start=30 for the next 30. The other query values are fixed
                // for every call.
                var url = $"{GetDiaryBaseUrl()}/life/glist?start={start}&limit={limit}&type=5&only_public=0&msg_note=1&option=0";
                var response = await _apiService.GetAsync<DiaryListResponse>(url);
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
        /// 添加日记
        /// API地址：https://life.115.com/api/1.0/ios/1.0/diary/add
        /// 请求方法：POST (application/x-www-form-urlencoded)
        /// 参数：
        ///   - form[content]: 日记内容（HTML格式）
        ///   - form[user_time]: 发布时间戳（秒）
        ///   - form[weather]: 天气
        ///   - form[mood]: 心情（可选）
        ///   - form[tags][]: 标签数组（可选）
        /// 返回格式：{"state":true,"code":0,"message":"","data":{"diary_id":"123456"}}
        /// </summary>
        public async Task<int> AddDiaryAsync(string content, long userTime, int weather = 0, string mood = null, string[] tags = null)
        {
            try
            {
                var url = $"{GetDiaryBaseUrl()}/diary/add";
                // Unlike UpdateDiaryAsync, this form is a dictionary, and the content is sent
                // exactly as given, with no HTML wrapping.
                var formData = new Dictionary<string, string>
                {
                    { "form[content]", content },
                    { "form[user_time]", userTime.ToString() },
                    { "form[weather]", weather.ToString() }
                };
                
                // A null or empty mood is left out of the form; weather is always sent and
                // defaults to 0.
                if (!string.IsNullOrEmpty(mood))
                {
                    formData.Add("form[mood]", mood);
                }
                
                if (tags != null && tags.Length > 0)
                {
                    // Each tag gets an indexed key, so ["a","b"] posts form[tags][0]=a and
                    // form[tags][1]=b; tags are not trimmed or filtered here, unlike in
                    // UpdateDiaryAsync.
                    for (int i = 0; i < tags.Length; i++)
                    {
                        formData.Add($"form[tags][{i}]", tags[i]);
                    }
                }

                var response = await _apiService.PostFormAsync<Newtonsoft.Json.Linq.JObject>(url, formData);
                if (!response.Success || response.Data == null)
                {
                    // 0 is the failure value for this method, so callers treat any non-zero return
                    // as the new diary's id.
                    return 0;
                }

                var json = response.Data;
                if (json["state"]?.Value<bool>() == true)
                {
                    if (json["data"]?["diary_id"] != null)
                    {
                        // Value<int> converts the id whether it arrives as a number or as a
                        // numeric string, so "123456" becomes 123456.
                        return json["data"]["diary_id"].Value<int>();
                    }
                }
                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// 删除日记
        /// API地址：https://life.115.com/api/1.0/ios/1.0/diary/delete
        /// 请求方法：POST (application/x-www-form-urlencoded)
        /// 参数：
        ///   - diary_id: 日记ID
        /// 返回格式：{"state":true,"code":0,"message":"","data":true}
        /// </summary>
        public async Task<bool> DeleteDiaryAsync(int diaryId)
        {
            try
            {
                var url = $"{GetDiaryBaseUrl()}/diary/delete";
                // The delete call posts a plain diary_id key, not the form[...] keys used by add
                // and edit.
                var formData = new Dictionary<string, string>
                {
                    { "diary_id", diaryId.ToString() }
                };

                var response = await _apiService.PostFormAsync<Newtonsoft.Json.Linq.JObject>(url, formData);
                if (!response.Success || response.Data == null)
                {
                    return false;
                }

                var json = response.Data;
                return json["state"]?.Value<bool>() == true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 生成HTML格式的富文本内容（包含标题）
        /// 标题作为第一段，内容每段作为一个段落
        /// </summary>
        private static string GenerateHtmlContentWithSubject(string subject, string content)
        {
            // Builds paragraph HTML: subject " Hi " with content "a\nb\n\nc" gives
            // "<p>Hi</p>\n<p>a<br>b</p>\n<p>c</p>".
            var htmlContent = string.Empty;
            
            // 添加标题（如果有）
            if (!string.IsNullOrEmpty(subject))
            {
                var encodedSubject = System.Net.WebUtility.HtmlEncode(subject.Trim());
                htmlContent = $"<p>{encodedSubject}</p>\n";
            }
            
            // 添加内容
            if (!string.IsNullOrEmpty(content?.Trim()))
            {
                // A blank line, in either LF or CRLF form, separates paragraphs; extra blank lines
                // can leave empty pieces, which become empty <p></p> elements.
                var paragraphs = content.Trim().Split(new[] { "\n\n", "\r\n\r\n" }, StringSplitOptions.None);
                foreach (var paragraph in paragraphs)
                {
                    var encoded = System.Net.WebUtility.HtmlEncode(paragraph.Trim());
                    // The text is HTML-encoded before the <br> tags are inserted, so the inserted
                    // tags survive while any markup in the user's text is escaped.
                    encoded = encoded.Replace("\r\n", "<br>").Replace("\n", "<br>");
                    htmlContent += $"<p>{encoded}</p>\n";
                }
            }
            
            // Strips the newline after the last paragraph; when subject and content are both empty
            // the result is an empty string.
            return htmlContent.TrimEnd('\n');
        }
        
        #endregion
    }
}
