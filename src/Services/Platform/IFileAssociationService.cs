using System.Collections.Generic;
using System.Threading.Tasks;

namespace Talrovik.Services.Platform
{
    /// <summary>
    /// 文件关联服务接口
    /// </summary>
    public interface IFileAssociationService
    {
        /// <summary>
        /// 注册文件类型关联
        /// </summary>
        /// <param name="fileExtensions">文件扩展名列表（如 .cloud115）</param>
        /// <param name="appName">应用程序名称</param>
        /// <param name="appDescription">应用程序描述</param>
        /// <returns>是否注册成功</returns>
        Task<bool> RegisterFileAssociationsAsync(List<string> fileExtensions, string appName = "115生活", string appDescription = "115云存储客户端");

        /// <summary>
        /// 取消注册文件类型关联
        /// </summary>
        /// <param name="fileExtensions">文件扩展名列表</param>
        /// <returns>是否取消成功</returns>
        Task<bool> UnregisterFileAssociationsAsync(List<string> fileExtensions);

        /// <summary>
        /// 检查文件类型是否已注册
        /// </summary>
        /// <param name="fileExtension">文件扩展名</param>
        /// <returns>是否已注册</returns>
        Task<bool> IsRegisteredAsync(string fileExtension);

        /// <summary>
        /// 获取已支持的文件类型
        /// </summary>
        /// <returns>文件类型列表</returns>
        List<string> GetSupportedFileTypes();

        /// <summary>
        /// 注册右键菜单"压缩并上传"
        /// </summary>
        Task<bool> RegisterContextMenuAsync();

        /// <summary>
        /// 取消注册右键菜单
        /// </summary>
        Task<bool> UnregisterContextMenuAsync();

        /// <summary>
        /// 检查右键菜单是否已注册
        /// </summary>
        Task<bool> IsContextMenuRegisteredAsync();
    }
}
