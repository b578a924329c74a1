using System.Threading.Tasks;
using System.Collections.Generic;
using Talrovik.Models;
using Avalonia.Media.Imaging;

namespace Talrovik.Services
{
    /// <summary>
    /// 笔记服务接口
    /// </summary>
    public interface INotesService
    {
        /// <summary>
        /// 获取笔记列表
        /// </summary>
        /// <param name="type">笔记类型: 1=全部笔记, 2=私密笔记(已知类型），7=笔记记录（含日记）</param>
        /// <param name="start">开始位置</param>
        /// <param name="limit">数量限制</param>
        Task<NoteListResponse> GetNotesListAsync(int type = 7, int start = 0, int limit = 30);
        
        /// <summary>
        /// 搜索笔记
        /// </summary>
        Task<NoteListResponse> SearchNotesAsync(string keyword, int start = 0, int limit = 30);
        
        /// <summary>
        /// 按分类筛选笔记
        /// </summary>
        Task<NoteListResponse> GetNotesByCategoryAsync(int categoryId, int start = 0, int limit = 30);
        
        /// <summary>
        /// 获取笔记详情
        /// </summary>
        Task<(NoteItem? item, string? errorMessage)> GetNoteDetailAsync(long noteId, string author = null);

        /// <summary>
        /// 获取日记详情
        /// </summary>
        Task<DiaryDetailResponse?> GetDiaryDetailAsync(int diaryId);

        /// <summary>
        /// 新建笔记
        /// </summary>
        /// <param name="title">标题</param>
        /// <param name="content">正文内容(TipTap JSON)</param>
        /// <param name="categoryId">笔记分类ID，默认-15（顶级笔记）</param>
        Task<bool> CreateNoteAsync(string title, string content, int categoryId = -15);
        
        /// <summary>
        /// 编辑笔记
        /// </summary>
        Task<bool> UpdateNoteAsync(long noteId, string title, string content);

        /// <summary>
        /// 编辑日记
        /// </summary>
        Task<bool> UpdateDiaryAsync(int diaryId, string subject, string content, string[] tags, long userTime);

        /// <summary>
        /// Takes the whole HTML body instead of a separate subject, unlike UpdateDiaryAsync above.
        /// Both identify the diary by an int, while notes use a long id.
        /// </summary>
        Task<bool> UpdateDiaryContentAsync(int diaryId, string fullHtmlContent, string[] tags, long userTime);

        /// <summary>
        /// 删除笔记
        /// </summary>
        Task<bool> DeleteNoteAsync(long noteId);
        
        /// <summary>
        /// 获取笔记分类列表（本地计算）
        /// </summary>
        Task<List<NoteCategory>> GetCategoriesAsync();
    }
}
