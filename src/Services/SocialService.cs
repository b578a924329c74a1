/*
 * Wraps a set of remote friend and chat endpoints behind ISocialService, turning each JSON reply
 * into an ApiResponse whose Success, Data and ErrorMessage the caller reads instead of catching
 * exceptions. Most public methods follow one path: validate arguments, build a string dictionary,
 * call _apiService with GET or form POST, check transport success and a body, then read the
 * reply's state field. The chat calls share one cached session id: GetOrRefreshSessionIdAsync
 * fetches it lazily, every send and mark-read call reuses it, and ClearChatSession empties it so
 * the next chat call fetches again. Image sending copies the file to a temp path, uploads it
 * through _uploadService, sends a message that references the upload's pick code, and deletes the
 * temp copy. ParseFriend and ParseChatMessageFromHistory map reply tokens to Friend and
 * ChatMessage with defaults for missing fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Talrovik.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Talrovik.Services
{
    /// <summary>
    /// 社交服务实现
    /// 实现好友管理、消息收发等功能
    /// </summary>
    public class SocialService : ISocialService
    {
        /// <summary>
        /// Carries all HTTP traffic; every remote call in the class goes through GetAsync,
        /// PostAsync or PostFormAsync, and the code relies on each result exposing Success, Data as
        /// a JObject and ErrorMessage.
        /// </summary>
        private readonly IApiService _apiService;
        /// <summary>
        /// Used by SendImageMessageAsync, which must upload the image before the chat message can
        /// reference it by pick code or file id.
        /// </summary>
        private readonly IUploadService _uploadService;
        
        // 会话 ID（用于聊天接口）
        private string _sessionId;

        /// <summary>
        /// Only stores the two collaborators; the session id starts as null and is fetched on the
        /// first chat call that needs it.
        /// </summary>
        public SocialService(IApiService apiService, IUploadService uploadService)
        {
            _apiService = apiService;
            _uploadService = uploadService;
        }

        /// <summary>
        /// Sets the cache to an empty string, which GetOrRefreshSessionIdAsync treats the same as
        /// null through IsNullOrEmpty, so the next send or mark-read call asks the server for a
        /// fresh id.
        /// </summary>
        public void ClearChatSession() => _sessionId = "";

        /// <summary>
        /// 获取或刷新 session_id
        /// </summary>
        private async Task<string> GetOrRefreshSessionIdAsync()
        {
            // 先返回已有的 session_id（如果有的话）
            if (!string.IsNullOrEmpty(_sessionId))
            {
                // Once a non-empty id is cached it is reused by every later chat call until
                // ClearChatSession empties it; nothing in this class inspects a send reply to
                // decide that the id has gone stale.
                return _sessionId;
            }

            // Every failure, whether transport, a missing body or a parse exception, ends in an
            // empty string instead of an exception, so callers still post their request with an
            // empty session_id and the server's reply decides the outcome.
            try
            {
                // 获取 WebSocket 信息（包括 session_id）
                var queryParams = new Dictionary<string, string>
                {
                    { "ct", "im" },
                    { "ac", "get_websocket_host" }
                };

                // The ct and ac query values are fixed; the wanted value sits under
                // data.session_id in the reply.
                var response = await _apiService.GetAsync<JObject>(
                    "https://msg.115.com/",
                    queryParams);

                // The type pattern also rejects a null Data, so a successful call with no body
                // falls through to the empty-string return without touching the cache.
                if (response.Success && response.Data is JObject data)
                {
                    // When the reply has no data object the cache stays as it was (empty), so the
                    // next call tries the request again.
                    var dataObj = data["data"];
                    if (dataObj != null)
                    {
                        // A missing session_id caches an empty string, which still counts as empty
                        // on the next call; for example a reply of {"data":{}} returns "" now and
                        // triggers another fetch next time.
                        _sessionId = dataObj["session_id"]?.Value<string>() ?? "";
                        return _sessionId;
                    }
                }
                return "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// 获取好友列表
        /// </summary>
        public async Task<ApiResponse<List<Friend>>> GetFriendsAsync(int page = 0, int limit = 20, int status = 1)
        {
            // The try covers both the request and the parsing, so any exception, including a
            // conversion error from ParseFriend, becomes a failed response whose message is the
            // fixed prefix plus the exception text.
            try
            {
                // The three numbers are sent as decimal strings without range checks; with the
                // defaults the query is page=0, limit=20, status=1, and page 2 with limit 50 sends
                // page=2 and limit=50.
                var queryParams = new Dictionary<string, string>
                {
                    { "page", page.ToString() },
                    { "limit", limit.ToString() },
                    { "status", status.ToString() }
                };

                var response = await _apiService.GetAsync<JObject>(
                    "https://pmsg.115.com/api/1.0/wechatmini/5.0.5/friend/list",
                    queryParams);

                // Falls back to the fixed message only when the API service supplied no error text
                // of its own.
                if (!response.Success || response.Data == null)
                {
                    return new ApiResponse<List<Friend>>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage ?? "获取好友列表失败"
                    };
                }

                // The list starts empty, so a reply without data or without data.list still
                // returns Success true with zero friends; success here depends only on transport
                // success and a body, and the reply's state field is not read.
                var friends = new List<Friend>();
                var data = response.Data;
                
                // 解析响应数据
                var dataObj = data["data"];
                if (dataObj != null)
                {
                    var listObj = dataObj["list"];
                    // Only a JSON array under data.list is walked; an object, string or null token
                    // there is skipped and yields the same empty list.
                    if (listObj != null && listObj.Type == JTokenType.Array)
                    {
                        foreach (var item in listObj)
                        {
                            // ParseFriend supplies defaults for missing fields, so each array
                            // element produces one Friend; a field whose value cannot be converted
                            // throws and ends the whole call in the catch below.
                            var friend = ParseFriend(item);
                            friends.Add(friend);
                        }
                    }
                }

                return new ApiResponse<List<Friend>>
                {
                    Success = true,
                    Data = friends
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<List<Friend>>
                {
                    Success = false,
                    ErrorMessage = "获取好友列表失败: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 获取好友请求列表
        /// </summary>
        public async Task<ApiResponse<List<FriendRequest>>> GetFriendRequestsAsync()
        {
            try
            {
                // 这里返回模拟数据
                var requests = new List<FriendRequest>
                {
                    new FriendRequest
                    {
                        RequestId = "req_001",
                        UserId = "2001",
                        UserName = "新用户申请",
                        Avatar = "",
                        Message = "您好，我想加您为好友",
                        RequestTime = DateTime.Now.AddHours(-1),
                        Status = FriendRequestStatus.Pending
                    }
                };

                await Task.Delay(300); // 模拟网络延迟

                return new ApiResponse<List<FriendRequest>>
                {
                    Success = true,
                    Data = requests
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<List<FriendRequest>>
                {
                    Success = false,
                    ErrorMessage = "获取好友请求失败: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 发送好友请求
        /// </summary>
        public async Task<ApiResponse<bool>> SendFriendRequestAsync(string userId, string message)
        {
            try
            {
                // A null, empty or whitespace-only id is rejected before any network call.
                if (string.IsNullOrWhiteSpace(userId))
                {
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = "用户ID不能为空"
                    };
                }

                // 使用 API: POST /friend/add_friend_request
                // 请求参数: fid=好友ID, context=消息内容, note_name=备注名
                var parameters = new Dictionary<string, string>
                {
                    { "fid", userId },
                    { "context", message ?? "" },
                    { "note_name", "" }
                };

                // Sent as a form post; a null message becomes an empty context, and note_name is
                // always sent empty.
                var response = await _apiService.PostFormAsync<JObject>(
                    "https://pmsg.115.com/api/1.0/wechatmini/5.0.5/friend/add_friend_request",
                    parameters);

                // Transport failure or a missing body ends here, before the state field is read.
                if (!response.Success || response.Data == null)
                {
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage ?? "发送好友请求失败"
                    };
                }

                // 检查响应中的 state 字段
                var state = response.Data["state"]?.Value<bool>() ?? false;
                // The state field is read as a boolean and a missing one counts as false, so a
                // reply such as {"message":"x"} fails with "x" even though the HTTP call
                // succeeded.
                if (!state)
                {
                    // The server's own message is preferred; the fixed text is used only when the
                    // reply carries none.
                    var errorMessage = response.Data["message"]?.Value<string>() ?? "发送好友请求失败";
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = errorMessage
                    };
                }

                return new ApiResponse<bool>
                {
                    Success = true,
                    Data = true
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = "发送好友请求失败: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 接受好友请求
        /// </summary>
        public async Task<ApiResponse<bool>> AcceptFriendRequestAsync(string requestId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(requestId))
                {
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = "请求ID不能为空"
                    };
                }

                await Task.Delay(500); // 模拟网络延迟

                return new ApiResponse<bool>
                {
                    Success = true,
                    Data = true
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = "接受好友请求失败: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 拒绝好友请求
        /// </summary>
        public async Task<ApiResponse<bool>> RejectFriendRequestAsync(string requestId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(requestId))
                {
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = "请求ID不能为空"
                    };
                }

                await Task.Delay(500); // 模拟网络延迟

                return new ApiResponse<bool>
                {
                    Success = true,
                    Data = true
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = "拒绝好友请求失败: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 删除好友
        /// </summary>
        public async Task<ApiResponse<bool>> RemoveFriendAsync(string userId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(userId))
                {
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = "用户ID不能为空"
                    };
                }

                await Task.Delay(500); // 模拟网络延迟

                return new ApiResponse<bool>
                {
                    Success = true,
                    Data = true
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = "删除好友失败: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 获取好友备注
        /// </summary>
        public async Task<ApiResponse<string>> GetFriendNoteAsync(string fid)
        {
            try
            {
                // A blank friend id is rejected before the lookup request is built.
                if (string.IsNullOrWhiteSpace(fid))
                {
                    return new ApiResponse<string>
                    {
                        Success = false,
                        ErrorMessage = "好友ID不能为空"
                    };
                }

                // The friend id is the only query value.
                var queryParams = new Dictionary<string, string>
                {
                    { "fid", fid }
                };

                // The note is read from the friend info endpoint rather than from a dedicated note
                // endpoint.
                var response = await _apiService.GetAsync<JObject>(
                    "https://pmsg.115.com/api/1.0/wechatmini/5.0.5/friend/get_info",
                    queryParams);

                // Transport failure or an empty body returns a failure; the reply's state field is
                // never consulted in this method.
                if (!response.Success || response.Data == null)
                {
                    return new ApiResponse<string>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage ?? "获取好友备注失败"
                    };
                }

                // The data object and the notes field are both read with null-conditional access,
                // so a missing data, a missing notes or an absent friend all give an empty string
                // with Success true; a friend with no note and a reply without data cannot be told
                // apart from the result.
                var data = response.Data;
                // 从响应数据中获取备注
                var dataObj = data["data"];
                var remark = dataObj?["notes"]?.Value<string>() ?? "";

                return new ApiResponse<string>
                {
                    Success = true,
                    Data = remark
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<string>
                {
                    Success = false,
                    ErrorMessage = "获取好友备注失败: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 更新好友备注
        /// </summary>
        public async Task<ApiResponse<bool>> UpdateFriendRemarkAsync(string userId, string remark)
        {
            // Any exception, including a failed conversion of the state field below, becomes a
            // failed response with the fixed prefix.
            try
            {
                // A blank friend id is rejected before the request is built.
                if (string.IsNullOrWhiteSpace(userId))
                {
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = "用户ID不能为空"
                    };
                }

                // The notes key matches the field GetFriendNoteAsync reads back; a null remark is
                // sent as an empty string, which sends an empty note.
                var parameters = new Dictionary<string, string>
                {
                    { "fid", userId },
                    { "notes", remark ?? "" }
                };

                // Uses PostAsync rather than the PostFormAsync the other write calls use; how the
                // dictionary is encoded on the wire is decided inside IApiService.
                var response = await _apiService.PostAsync<JObject>(
                    "https://pmsg.115.com/api/1.0/wechatmini/5.0.5/friend/edit_info",
                    parameters);

                if (!response.Success || response.Data == null)
                {
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage ?? "更新好友备注失败"
                    };
                }

                // Unlike the other write calls, state is read as an integer and only 1 counts as
                // success; {"state":1} gives Success and Data true with no error, while
                // {"state":0,"error":"x"} gives false with "x", and a missing state becomes 0 and
                // fails with an error text that may be null.
                var state = response.Data["state"]?.Value<int>() ?? 0;
                return new ApiResponse<bool>
                {
                    Success = state == 1,
                    Data = state == 1,
                    ErrorMessage = state != 1 ? response.Data["error"]?.Value<string>() : null
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = "更新好友备注失败: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 发送文件给好友
        /// </summary>
        public async Task<ApiResponse<bool>> SendFileToFriendAsync(SendFileToFriendRequest request)
        {
            try
            {
                // Guards both a null request and a blank friend id with the same message, so the
                // FileIds check below never runs on a null request.
                if (request == null || string.IsNullOrWhiteSpace(request.FriendUserId))
                {
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = "好友ID不能为空"
                    };
                }

                // Any() treats an empty list like a null one; the individual ids are not checked
                // for blanks.
                if (request.FileIds == null || !request.FileIds.Any())
                {
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = "文件列表不能为空"
                    };
                }

                // 通过聊天接口发送文件消息，文件按请求给出的 ID 引用
                var messageBody = new JObject
                {
                    ["b"] = request.Message ?? "",
                    ["file"] = new JArray(request.FileIds.Select(id => new JObject { ["fid"] = id }))
                };

                // The session id is awaited inside the initializer, after the message JSON is
                // built; with FileIds ["a","b"] and a null Message the message value is
                // {"b":"","file":[{"fid":"a"},{"fid":"b"}]}.
                var parameters = new Dictionary<string, string>
                {
                    { "contact_id", request.FriendUserId },
                    { "from", "0" },
                    { "message", messageBody.ToString(Formatting.None) },
                    { "session_id", await GetOrRefreshSessionIdAsync() }
                };

                // Same chat send endpoint as the text, image and file-message methods; only the
                // message JSON differs.
                var response = await _apiService.PostFormAsync<JObject>(
                    "https://pmsg.115.com/api/1.0/wechatmini/5.0.5/chat/send",
                    parameters);

                // Success needs both a successful transport call and a true state, and the
                // null-conditional reads keep state false when Data is null; the error text then
                // takes the reply message first, then the transport error, then the fixed text.
                var state = response.Success && (response.Data?["state"]?.Value<bool>() ?? false);
                return new ApiResponse<bool>
                {
                    Success = state,
                    Data = state,
                    ErrorMessage = state ? null : response.Data?["message"]?.Value<string>() ?? response.ErrorMessage ?? "发送文件失败"
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = "发送文件失败: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 搜索用户
        /// </summary>
        public async Task<ApiResponse<List<Friend>>> SearchUsersAsync(string keyword)
        {
            try
            {
                // A blank keyword is rejected before any request.
                if (string.IsNullOrWhiteSpace(keyword))
                {
                    return new ApiResponse<List<Friend>>
                    {
                        Success = false,
                        ErrorMessage = "搜索关键词不能为空"
                    };
                }

                // The keyword is passed through as typed, without trimming.
                var queryParams = new Dictionary<string, string>
                {
                    { "keyword", keyword }
                };

                // The search endpoint is queried with GET, the same way as the friend list.
                var response = await _apiService.GetAsync<JObject>(
                    "https://pmsg.115.com/api/1.0/wechatmini/5.0.5/friend/search",
                    queryParams);

                // Transport failure or an empty body returns a failure; the reply's state field is
                // not read here either.
                if (!response.Success || response.Data == null)
                {
                    return new ApiResponse<List<Friend>>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage ?? "搜索用户失败"
                    };
                }

                // An empty or missing result still returns Success true with an empty list.
                var users = new List<Friend>();
                var data = response.Data;
                
                // 解析响应数据
                var dataArray = data["data"];
                // Unlike the friend list, search results are expected directly as an array under
                // data, not under data.list; a reply shaped like the friend list would produce
                // zero users here.
                if (dataArray != null && dataArray.Type == JTokenType.Array)
                {
                    foreach (var item in dataArray)
                    {
                        // Search hits reuse the Friend model and the same parser, so fields the
                        // search reply lacks simply take ParseFriend's defaults.
                        var user = ParseFriend(item);
                        users.Add(user);
                    }
                }

                return new ApiResponse<List<Friend>>
                {
                    Success = true,
                    Data = users
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<List<Friend>>
                {
                    Success = false,
                    ErrorMessage = "搜索用户失败: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 解析好友数据
        /// </summary>
        private Friend ParseFriend(JToken item)
        {
            // Missing fields take defaults rather than failing, but a present value that cannot be
            // converted throws to the caller; for {"fid":"42","friend_name":"A"} the result has Id
            // 0, Fid "42", FriendName "A", Gid "0" and both times 0. Gid defaults to "0" while
            // other strings default to empty, and the create and update times stay as raw numbers
            // rather than dates.
            return new Friend
            {
                Id = item["id"]?.Value<int>() ?? 0,
                Uid = item["uid"]?.Value<int>() ?? 0,
                Fid = item["fid"]?.Value<string>() ?? "",
                FriendName = item["friend_name"]?.Value<string>() ?? "",
                Gid = item["gid"]?.Value<string>() ?? "0",
                NoteName = item["note_name"]?.Value<string>() ?? "",
                CanInvite = item["can_invite"]?.Value<int>() ?? 0,
                Status = item["status"]?.Value<int>() ?? 0,
                CreateTime = item["create_time"]?.Value<long>() ?? 0,
                UpdateTime = item["update_time"]?.Value<long>() ?? 0,
                FaceL = item["face_l"]?.Value<string>() ?? "",
                FaceM = item["face_m"]?.Value<string>() ?? "",
                FaceS = item["face_s"]?.Value<string>() ?? "",
                IsVip = item["is_vip"]?.Value<int>() ?? 0
            };
        }

        /// <summary>
        /// 解析好友请求数据
        /// </summary>
        private FriendRequest ParseFriendRequest(JToken item)
        {
            return new FriendRequest
            {
                RequestId = item["request_id"]?.Value<string>() ?? "",
                UserId = item["user_id"]?.Value<string>() ?? "",
                UserName = item["user_name"]?.Value<string>() ?? "",
                Avatar = item["avatar"]?.Value<string>() ?? "",
                Message = item["message"]?.Value<string>() ?? "",
                RequestTime = item["request_time"]?.Value<long>() > 0
                    ? DateTimeOffset.FromUnixTimeSeconds(item["request_time"].Value<long>()).LocalDateTime
                    : DateTime.Now,
                Status = (FriendRequestStatus)(item["status"]?.Value<int>() ?? 0)
            };
        }

        /// <summary>
        /// 获取聊天记录
        /// </summary>
        public async Task<ApiResponse<List<ChatMessage>>> GetChatHistoryAsync(string friendId, int offset = 0, int limit = 50)
        {
            try
            {
                // A blank friend id is rejected before the contacts JSON is built from it.
                if (string.IsNullOrWhiteSpace(friendId))
                {
                    return new ApiResponse<List<ChatMessage>>
                    {
                        Success = false,
                        ErrorMessage = "好友ID不能为空"
                    };
                }

                // contacts 格式: JSON 对象 {好友ID: [0,0]}
                var contactsJson = "{\"" + friendId + "\":[0,0]}";
                // The offset pages back through the history. The limit is passed through unchecked.
                var queryParams = new Dictionary<string, string>
                {
                    { "contacts", contactsJson },
                    { "offset", offset.ToString() },
                    { "limit", limit.ToString() },
                    { "order", "0" },
                    { "include", "1" }
                };

                // The contacts value wraps the friend id as a JSON object key, so friend id 1234
                // sends {"1234":[0,0]}; order and include are sent as fixed values.
                var response = await _apiService.GetAsync<JObject>(
                    "https://pmsg.115.com/api/1.0/wechatmini/5.0.5/chat_history/ls",
                    queryParams);

                // Transport failure or an empty body returns before the state field is read.
                if (!response.Success || response.Data == null)
                {
                    return new ApiResponse<List<ChatMessage>>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage ?? "获取聊天记录失败"
                    };
                }

                var data = response.Data;
                // A missing state counts as false, so only a reply that sets state to true goes on
                // to parsing.
                var state = data["state"]?.Value<bool>() ?? false;
                
                if (!state)
                {
                    // The server's message is preferred over the fixed text.
                    var errorMessage = data["message"]?.Value<string>() ?? "获取聊天记录失败";
                    return new ApiResponse<List<ChatMessage>>
                    {
                        Success = false,
                        ErrorMessage = errorMessage
                    };
                }

                // The list starts empty, so a successful reply with no entry for this friend
                // returns Success true with zero messages.
                var messages = new List<ChatMessage>();
                
                // 解析响应数据
                // 响应格式:
                // {
                //   "state": true,
                //   "data": {
                //     "好友ID": {
                //       "list": [消息, ...]
                //     }
                //   }
                // }
                var dataObj = data["data"];
                if (dataObj != null)
                {
                    // The reply is keyed by the same friend id string that was sent in contacts,
                    // so the lookup must use the exact same text.
                    var friendData = dataObj[friendId];
                    if (friendData != null)
                    {
                        var listArray = friendData["list"];
                        // Only an array under list is walked; any other shape leaves the result
                        // empty.
                        if (listArray != null && listArray.Type == JTokenType.Array)
                        {
                            // 解析每条消息
                            foreach (var item in listArray)
                            {
                                // Entries the parser cannot read come back as null and are
                                // dropped, so the returned count can be lower than the number of
                                // entries in the reply.
                                var message = ParseChatMessageFromHistory(item, friendId);
                                if (message != null)
                                {
                                    messages.Add(message);
                                }
                            }
                        }
                    }
                }

                // Messages keep the order the server listed them in; nothing here sorts them.
                return new ApiResponse<List<ChatMessage>>
                {
                    Success = true,
                    Data = messages
                };
            }
            catch (Exception ex)
            {
                // Exceptions outside the per-message parser, such as a non-object data value, end
                // here with the fixed prefix.
                return new ApiResponse<List<ChatMessage>>
                {
                    Success = false,
                    ErrorMessage = "获取聊天记录失败: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        public async Task<ApiResponse<bool>> SendMessageAsync(string friendId, string content, MessageType messageType = MessageType.Text)
        {
            try
            {
                // A blank friend id is rejected before any network call, including the session
                // lookup.
                if (string.IsNullOrWhiteSpace(friendId))
                {
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = "好友ID不能为空"
                    };
                }

                // Whitespace-only content is rejected too, unlike SendFileToFriendAsync, which
                // accepts an empty text.
                if (string.IsNullOrWhiteSpace(content))
                {
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = "消息内容不能为空"
                    };
                }

                // 构建消息体（文本消息格式）
                var messageBody = new JObject
                {
                    ["b"] = content
                };

                // 获取 session_id
                var sessionId = await GetOrRefreshSessionIdAsync();

                // The same four-field form every chat send in this class uses; the session id may
                // be empty if its fetch failed, and the post is still made.
                var parameters = new Dictionary<string, string>
                {
                    { "contact_id", friendId },
                    { "from", "0" },  // 文本消息 from = 0
                    { "message", messageBody.ToString(Formatting.None) },
                    { "session_id", sessionId }
                };

                // 使用 POST 表单请求
                var response = await _apiService.PostFormAsync<JObject>(
                    "https://pmsg.115.com/api/1.0/wechatmini/5.0.5/chat/send",
                    parameters);
                
                // Transport failure or an empty body ends here before state is checked.
                if (!response.Success || response.Data == null)
                {
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage ?? "发送消息失败"
                    };
                }

                // 检查响应中的 state 字段
                var state = response.Data["state"]?.Value<bool>() ?? false;
                // A missing state counts as false, so only an explicit true is reported as sent.
                if (!state)
                {
                    var errorMessage = response.Data["message"]?.Value<string>() ?? "发送消息失败";
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = errorMessage
                    };
                }

                // Data mirrors Success on the success path.
                return new ApiResponse<bool>
                {
                    Success = true,
                    Data = true
                };
            }
            catch (Exception ex)
            {
                // Exceptions from the session fetch cannot reach here, since
                // GetOrRefreshSessionIdAsync returns an empty string instead of throwing.
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = "发送消息失败: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 发送图片消息
        /// </summary>
        public async Task<ApiResponse<bool>> SendImageMessageAsync(string friendId, string imagePath)
        {
            try
            {
                // The friend id is checked before the file so no disk access happens for a bad
                // call.
                if (string.IsNullOrWhiteSpace(friendId))
                {
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = "好友ID不能为空"
                    };
                }

                // File.Exists is false for a directory path, a missing file or one the process
                // cannot see, and all of these give the same not-found message.
                if (string.IsNullOrWhiteSpace(imagePath) || !System.IO.File.Exists(imagePath))
                {
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = "图片文件不存在"
                    };
                }

                // 1. 获取图片信息（尺寸和哈希值）
                var imageInfo = await Helpers.ImageHelper.GetImageInfoAsync(imagePath);
                
                // 2. 先上传图片文件
                // 创建临时文件名（添加GUID避免冲突）
                var fileInfo = new System.IO.FileInfo(imagePath);
                // The original name is kept both for the temp copy and for the message text.
                var fileName = fileInfo.Name;
                // The N format writes the GUID as 32 hex digits without dashes, so cat.jpg becomes
                // a 32-digit prefix, an underscore and cat.jpg, and two concurrent sends of the
                // same file get different temp paths.
                var tempFileName = $"{Guid.NewGuid():N}_{fileName}";
                // The copy goes to the user's temp directory; only the copy is uploaded, never the
                // original path.
                var tempImagePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), tempFileName);
                
                // This inner try pairs with the finally below so the temp copy is deleted on every
                // exit, including the early failure returns and any exception; the copy overwrites
                // an existing file, and the upload goes to parent id "0" with the remaining upload
                // arguments left null or default.
                try
                {
                    // 复制文件到临时目录（使用唯一文件名）
                    System.IO.File.Copy(imagePath, tempImagePath, true);
                    
                    // 上传图片文件到根目录（parentId = "0"）
                    var uploadResult = await _uploadService.UploadFileAsync(tempImagePath, "0", null, default, null, null);
                    
                    // A failed upload or one with no result data stops the send; the upload's own
                    // error text is kept after the prefix.
                    if (!uploadResult.Success || uploadResult.Data == null)
                    {
                        return new ApiResponse<bool>
                        {
                            Success = false,
                            ErrorMessage = "图片上传失败: " + (uploadResult.ErrorMessage ?? "未知错误")
                        };
                    }
                    
                    // 3. 获取上传后的文件信息（pick_code 或 fileId）
                    var pickCode = uploadResult.Data.PickCode;
                    // The pick code is preferred and the file id is the fallback; only when both
                    // are empty does the send fail, after the upload has already happened.
                    if (string.IsNullOrEmpty(pickCode))
                    {
                        // 如果没有 pick_code，尝试使用 fileId
                        pickCode = uploadResult.Data.FileId;
                        if (string.IsNullOrEmpty(pickCode))
                        {
                            return new ApiResponse<bool>
                            {
                                Success = false,
                                ErrorMessage = "上传成功但未获取到PickCode或FileId"
                            };
                        }
                    }
                    
                    // 4. 构建消息体（图片消息格式）
                    // message: {"b":"[图片] 文件名.jpg","image":[{"id":"pick_code","hash":"sha1","type":"jpg","size":16165,"width":720,"height":446}]}
                    var messageBody = new JObject
                    {
                        ["b"] = "[图片] " + fileName,  // 消息内容（文件名）
                        ["image"] = new JArray
                        {
                            new JObject
                            {
                                // The id is whichever of pick code or file id was chosen above,
                                // while hash, type, size and dimensions come from the helper's
                                // reading of the original file, not the temp copy.
                                ["id"] = pickCode,              // 必须使用上传后的pick_code，不能使用本地路径
                                ["hash"] = imageInfo.Sha1,      // 文件SHA1哈希值
                                ["type"] = imageInfo.FileExtension,  // 文件扩展名
                                ["size"] = imageInfo.FileSize,   // 文件大小（字节）
                                ["width"] = imageInfo.Width,     // 图片宽度
                                ["height"] = imageInfo.Height   // 图片高度
                            }
                        }
                    };

                    // 获取 session_id
                    var sessionId = await GetOrRefreshSessionIdAsync();

                    // Same form as the text send; the session fetch happens only after the upload
                    // has succeeded.
                    var parameters = new Dictionary<string, string>
                    {
                        { "contact_id", friendId },
                        { "from", "0" },
                        { "message", messageBody.ToString(Formatting.None) },
                        { "session_id", sessionId }
                    };

                    // 5. 发送图片消息
                    var response = await _apiService.PostFormAsync<JObject>(
                        "https://pmsg.115.com/api/1.0/wechatmini/5.0.5/chat/send",
                        parameters);

                    // Transport failure or an empty body returns here, and the finally block still
                    // removes the temp copy.
                    if (!response.Success || response.Data == null)
                    {
                        return new ApiResponse<bool>
                        {
                            Success = false,
                            ErrorMessage = response.ErrorMessage ?? "发送图片消息失败"
                        };
                    }

                    // 检查响应中的 state 字段
                    var state = response.Data["state"]?.Value<bool>() ?? false;
                    // A missing state counts as false.
                    if (!state)
                    {
                        var errorMessage = response.Data["message"]?.Value<string>() ?? "发送图片消息失败";
                        return new ApiResponse<bool>
                        {
                            Success = false,
                            ErrorMessage = errorMessage
                        };
                    }

                    // Returning from inside the try still runs the finally before the caller sees
                    // the result.
                    return new ApiResponse<bool>
                    {
                        Success = true,
                        Data = true
                    };
                }
                finally
                {
                    // 清理本地临时文件
                    if (System.IO.File.Exists(tempImagePath))
                    {
                        // A failed delete is swallowed so that a locked or already removed temp
                        // file cannot turn a successful send into a failure.
                        try
                        {
                            System.IO.File.Delete(tempImagePath);
                        }
                        catch
                        {
                            // 忽略删除失败
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions from the image helper, the copy, the upload call or the send;
                // the temp file has already been cleaned up by the inner finally when one was
                // created.
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = "发送图片消息失败: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 发送文件消息（分享文件）
        /// 将网盘中的文件作为聊天消息发送给好友
        /// </summary>
        public async Task<ApiResponse<bool>> SendFileMessageAsync(string friendId, Models.FileNode fileNode)
        {
            try
            {
                // A blank friend id is rejected before the message is built.
                if (string.IsNullOrWhiteSpace(friendId))
                {
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = "好友ID不能为空"
                    };
                }

                // A null file node is rejected because every message field below is read from it.
                if (fileNode == null)
                {
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = "文件信息不能为空"
                    };
                }

                // message 是对象格式，file 字段为数组
                var messageBody = new JObject
                {
                    ["file"] = new JArray
                    {
                        new JObject
                        {
                            // pickcode defaults to empty and pid to "0"; t drops all leading dots,
                            // so ".pdf" gives pdf and "..x" gives x, and only a null extension
                            // becomes file while an empty one stays empty. The size goes out as a
                            // string, folder as 1 or 0, and video is always -1.
                            ["pickcode"] = fileNode.PickCode ?? "",
                            ["pid"] = fileNode.ParentId ?? "0",
                            ["t"] = fileNode.FileExtension?.TrimStart('.') ?? "file",
                            ["n"] = fileNode.FileName,
                            ["s"] = fileNode.FileSize.ToString(),
                            ["folder"] = fileNode.IsDirectory ? 1 : 0,
                            ["sha1"] = fileNode.Sha1 ?? "",
                            ["video"] = -1
                        }
                    }
                };

                // 获取 session_id
                var sessionId = await GetOrRefreshSessionIdAsync();

                // Same form as the other chat sends, including a possibly empty session id.
                var parameters = new Dictionary<string, string>
                {
                    { "contact_id", friendId },
                    { "from", "0" },
                    { "message", messageBody.ToString(Formatting.None) },
                    { "session_id", sessionId }
                };

                // 发送表单请求
                var response = await _apiService.PostFormAsync<JObject>(
                    "https://pmsg.115.com/api/1.0/wechatmini/5.0.5/chat/send",
                    parameters);

                // Transport failure or an empty body returns before any reply field is read.
                if (!response.Success || response.Data == null)
                {
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage ?? "发送文件消息失败"
                    };
                }

                // 先检查 state 字段
                var data = response.Data;
                // A missing state counts as false and sends the method into the per-contact check
                // below.
                var state = data["state"]?.Value<bool>() ?? false;
                
                // A true state is accepted without looking at the per-contact results.
                if (state)
                {
                    // 整体发送成功
                    return new ApiResponse<bool>
                    {
                        Success = true,
                        Data = true
                    };
                }

                // state=false,检查 contacts_map 中的具体发送结果
                if (data["data"] != null && data["data"]["contacts_map"] != null)
                {
                    // When the overall state is false, the reply may still report this friend's
                    // own result under data.contacts_map keyed by the friend id.
                    var contactsMap = data["data"]["contacts_map"] as JObject;
                    var friendResults = contactsMap?[friendId] as JArray;
                    
                    // Only the first entry in the friend's result array is consulted; an empty or
                    // missing array falls through to the format error.
                    if (friendResults != null && friendResults.Count > 0)
                    {
                        var result = friendResults[0] as JObject;
                        // The nullable comparison is false for a missing result or state, so only
                        // an explicit state of 1 counts as delivered.
                        if (result?["state"]?.Value<int>() == 1)
                        {
                            return new ApiResponse<bool>
                            {
                                Success = true,
                                Data = true
                            };
                        }
                        else
                        {
                            // The entry's own message is preferred over the generic text.
                            var errorMessage = result?["message"]?.Value<string>() ?? "发送失败";
                            return new ApiResponse<bool>
                            {
                                Success = false,
                                ErrorMessage = errorMessage
                            };
                        }
                    }
                }

                // Reached when state is false and no per-contact result exists for this friend.
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = "发送文件消息失败：响应格式异常"
                };

            }
            catch (Exception ex)
            {
                // Any exception, including an unexpected shape under data, ends here with the
                // fixed prefix.
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = "发送文件消息失败: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 标记消息为已读
        /// </summary>
        public async Task<ApiResponse<bool>> MarkMessagesAsReadAsync(string friendId, List<string> messageIds)
        {
            try
            {
                // A blank friend id is rejected before the id list is examined.
                if (string.IsNullOrWhiteSpace(friendId))
                {
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = "好友ID不能为空"
                    };
                }

                // A null or empty id list is rejected; individual blank ids inside a non-empty
                // list are not checked.
                if (messageIds == null || messageIds.Count == 0)
                {
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = "消息ID列表不能为空"
                    };
                }

                // Ids are joined with commas exactly as given, so ["m1","m2"] sends m1,m2 and
                // duplicates or spaces pass through unchanged.
                var midStr = string.Join(",", messageIds);
                // 获取 session_id
                var sessionId = await GetOrRefreshSessionIdAsync();
                // Unlike the send calls there is no from or message field, only the contact,
                // session and id list.
                var parameters = new Dictionary<string, string>
                {
                    { "contact_id", friendId },
                    { "session_id", sessionId },
                    { "mid", midStr }
                };

                // Posted as a form like the chat sends.
                var response = await _apiService.PostFormAsync<JObject>(
                    "https://pmsg.115.com/api/1.0/wechatmini/5.0.5/chat/set_read",
                    parameters);

                // Transport failure or an empty body returns here.
                if (!response.Success || response.Data == null)
                {
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = response.ErrorMessage ?? "标记消息为已读失败"
                    };
                }

                // 检查响应中的 state 字段
                var state = response.Data["state"]?.Value<bool>() ?? false;
                // A missing state counts as false.
                if (!state)
                {
                    var errorMessage = response.Data["message"]?.Value<string>() ?? "标记消息为已读失败";
                    return new ApiResponse<bool>
                    {
                        Success = false,
                        ErrorMessage = errorMessage
                    };
                }

                // Success means the server reported state true for the whole batch; no per-message
                // results are read.
                return new ApiResponse<bool>
                {
                    Success = true,
                    Data = true
                };
            }
            catch (Exception ex)
            {
                // The fixed prefix is followed by the exception text.
                return new ApiResponse<bool>
                {
                    Success = false,
                    ErrorMessage = "标记消息为已读失败: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 解析聊天消息数据（旧格式）
        /// </summary>
        private ChatMessage ParseChatMessage(JToken item)
        {
            return new ChatMessage
            {
                MessageId = item["message_id"]?.Value<string>() ?? "",
                SenderId = item["sender_id"]?.Value<string>() ?? "",
                SenderName = item["sender_name"]?.Value<string>() ?? "",
                SenderAvatar = item["sender_avatar"]?.Value<string>() ?? "",
                ReceiverId = item["receiver_id"]?.Value<string>() ?? "",
                ReceiverName = item["receiver_name"]?.Value<string>() ?? "",
                Content = item["content"]?.Value<string>() ?? "",
                Type = (MessageType)(item["message_type"]?.Value<int>() ?? 0),
                Direction = (MessageDirection)(item["direction"]?.Value<int>() ?? 0),
                SendTime = item["send_time"]?.Value<long>() > 0
                    ? DateTimeOffset.FromUnixTimeSeconds(item["send_time"].Value<long>()).LocalDateTime
                    : DateTime.Now,
                IsRead = item["is_read"]?.Value<bool>() ?? false,
                FileId = item["file_id"]?.Value<string>(),
                FileName = item["file_name"]?.Value<string>(),
                FileSize = item["file_size"]?.Value<long>() ?? 0,
                ThumbnailUrl = item["thumbnail_url"]?.Value<string>()
            };
        }

        /// <summary>
        /// 解析聊天消息数据（历史消息格式）
        /// </summary>
        private ChatMessage ParseChatMessageFromHistory(JToken item, string friendId)
        {
            // Any exception while reading one entry, such as a body that is not valid JSON or a
            // non-numeric from_id, makes this return null so the caller skips just that entry.
            try
            {
                // The message id stays a string, while from_id must convert to an integer or the
                // whole entry is dropped.
                var msgId = item["mid"]?.Value<string>();
                var fromId = item["from_id"]?.Value<int>() ?? 0;
                // A missing send_time becomes 0, which later converts to the Unix epoch
                // (1970-01-01 UTC) shown in local time rather than to the current time.
                var sendTime = item["send_time"]?.Value<long>() ?? 0;
                // The body field holds a JSON document as a string and is parsed separately below.
                var bodyJson = item["body"]?.Value<string>();

                // Entries without an id or a body are dropped, so every returned message has both.
                if (string.IsNullOrWhiteSpace(msgId) || string.IsNullOrWhiteSpace(bodyJson))
                {
                    return null;
                }

                // 解析消息body中的内容
                var bodyObj = JObject.Parse(bodyJson);
                // Direction compares the decimal text of from_id with the friend id, so from_id
                // 1234 with friend id "1234" is Received, while a friend id of "01234" would make
                // the same entry Sent.
                var direction = fromId.ToString() == friendId ? MessageDirection.Received : MessageDirection.Sent;
                
                // 解析消息内容和类型
                var content = "";
                // These defaults survive when a body key is found but its value has an unexpected
                // shape, leaving an empty Text message.
                var type = MessageType.Text;
                string fileId = null;
                string fileName = null;
                long fileSize = 0;
                string thumbnailUrl = null;
                
                // The keys are tested in a fixed order, n, image, vo, file, then b, and the first
                // present one decides the type, so a body with both image and b is treated as an
                // image and its b text is ignored.
                if (bodyObj["n"] != null)
                {
                    // 系统提示消息
                    content = bodyObj["n"]?.Value<string>() ?? "";
                    type = MessageType.System;
                }
                else if (bodyObj["image"] != null)
                {
                    // 图片消息
                    JToken imageObj = null;
                    // An image may arrive as a non-empty array, of which only the first element is
                    // read, or as a single object; an empty array leaves imageObj null and the
                    // message empty.
                    if (bodyObj["image"] is JArray imageArray && imageArray.Count > 0)
                    {
                        imageObj = imageArray[0];
                    }
                    else if (bodyObj["image"] is JObject singleImage)
                    {
                        imageObj = singleImage;
                    }
                    
                    if (imageObj != null)
                    {
                        fileId = imageObj["id"]?.Value<string>();
                        fileName = "image." + (imageObj["type"]?.Value<string>() ?? "jpg");
                        fileSize = imageObj["size"]?.Value<long>() ?? 0;
                        
                        // 构建缩略图URL
                        var urlHost = imageObj["url_host"]?.Value<string>();
                        var urlSmall = imageObj["url_small"]?.Value<string>();
                        // The thumbnail address is host plus small path joined without a
                        // separator, so both parts must already fit together.
                        if (!string.IsNullOrEmpty(urlHost) && !string.IsNullOrEmpty(urlSmall))
                        {
                            thumbnailUrl = urlHost + urlSmall;
                        }
                        else
                        {
                            // Without both URL parts the thumbnail falls back to the image id
                            // itself.
                            thumbnailUrl = fileId;
                        }
                        
                        // The content becomes a fixed image placeholder, not the body's text.
                        content = "[图片]";
                        type = MessageType.Image;
                    }
                }
                else if (bodyObj["vo"] != null)
                {
                    // 语音消息
                    content = "[语音]";
                    // Voice entries get a fixed placeholder and are typed as Text.
                    type = MessageType.Text;
                }
                else if (bodyObj["file"] != null)
                {
                    // 文件消息
                    JToken fileObj = null;
                    // Like images, a file may be a non-empty array, read by its first element, or
                    // a single object.
                    if (bodyObj["file"] is JArray fileArray && fileArray.Count > 0)
                    {
                        fileObj = fileArray[0];
                    }
                    else if (bodyObj["file"] is JObject)
                    {
                        // Any other shape leaves fileObj null and the message stays an empty Text
                        // entry.
                        fileObj = bodyObj["file"];
                    }
                    
                    if (fileObj != null)
                    {
                        // 尝试多种字段名
                        fileId = fileObj["pickcode"]?.Value<string>() 
                            ?? fileObj["fid"]?.Value<string>() 
                            ?? fileObj["pic"]?.Value<string>();
                            
                        // The name tries n, then name, then the literal file, so it is never null
                        // here.
                        fileName = fileObj["n"]?.Value<string>() 
                            ?? fileObj["name"]?.Value<string>() 
                            ?? "file";
                            
                        // s is tried before size; SendFileMessageAsync sends s as a string, and a
                        // numeric string such as "16165" converts to 16165.
                        fileSize = fileObj["s"]?.Value<long>() ?? fileObj["size"]?.Value<long>() ?? 0;
                        
                        // Since the name is never null, the file placeholder is used only when n
                        // or name is an empty string.
                        content = string.IsNullOrEmpty(fileName) ? "[文件]" : fileName;
                        type = MessageType.File;
                    }
                }
                else if (bodyObj["b"] != null)
                {
                    // 文本消息
                    content = bodyObj["b"]?.Value<string>() ?? "";
                    // A plain text body takes the b value as is.
                    type = MessageType.Text;
                }
                else
                {
                    // 未知格式，显示为文本
                    content = "[消息]";
                    // Bodies with none of the known keys get a generic placeholder.
                    type = MessageType.Text;
                }

                // Names are fixed labels rather than real names, the receiver id of an incoming
                // message is the literal me, and IsRead is forced to true for every history entry.
                return new ChatMessage
                {
                    MessageId = msgId,
                    SenderId = fromId.ToString(),
                    SenderName = direction == MessageDirection.Received ? "好友" : "我",
                    ReceiverId = direction == MessageDirection.Received ? "me" : friendId,
                    ReceiverName = direction == MessageDirection.Received ? "我" : "好友",
                    Content = content,
                    Type = type,
                    Direction = direction,
                    SendTime = DateTimeOffset.FromUnixTimeSeconds(sendTime).LocalDateTime,
                    IsRead = true, // 历史消息假设已读
                    FileId = fileId,
                    FileName = fileName,
                    FileSize = fileSize,
                    ThumbnailUrl = thumbnailUrl
                };
            }
            catch (Exception)
            {
                // 解析失败返回null
                return null;
            }
        }
    }
}
