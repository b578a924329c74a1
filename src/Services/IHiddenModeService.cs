using System.Collections.Generic;
using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services
{
    /// <summary>
    /// 隐藏模式服务接口
    /// </summary>
    public interface IHiddenModeService
    {
        /// <summary>
        /// 检查隐藏模式是否已启用（已设置密码）
        /// </summary>
        Task<bool> IsEnabledAsync();
        
        /// <summary>
        /// 设置密码并启用隐藏模式
        /// </summary>
        Task<bool> SetupPasswordAsync(string password);
        
        /// <summary>
        /// 验证密码
        /// </summary>
        Task<bool> VerifyPasswordAsync(string password);
        
        /// <summary>
        /// 更改密码
        /// </summary>
        Task<bool> ChangePasswordAsync(string oldPassword, string newPassword);
        
        /// <summary>
        /// 隐藏文件或文件夹
        /// </summary>
        Task HideFileAsync(string fileId, string fileName, bool isDirectory);

        /// <summary>
        /// 取消隐藏文件
        /// </summary>
        Task UnhideFileAsync(string fileId);
        
        /// <summary>
        /// 获取所有隐藏的项目
        /// </summary>
        Task<List<HiddenItem>> GetHiddenItemsAsync();
        
        /// <summary>
        /// 检查文件是否已隐藏
        /// </summary>
        Task<bool> IsFileHiddenAsync(string fileId);
        
        /// <summary>
        /// 检查是否处于解锁状态
        /// </summary>
        Task<bool> IsUnlockedAsync();
        
        /// <summary>
        /// 解锁（需要先验证密码）
        /// </summary>
        Task UnlockAsync();
        
        /// <summary>
        /// 锁定
        /// </summary>
        Task LockAsync();
    }
}
