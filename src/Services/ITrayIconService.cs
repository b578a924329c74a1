using System.Threading.Tasks;

namespace Talrovik.Services
{
    /// <summary>
    /// 托盘图标服务接口
    /// </summary>
    public interface ITrayIconService
    {
        /// <summary>
        /// 初始化托盘图标
        /// </summary>
        void Initialize();

        /// <summary>
        /// 显示主窗口
        /// </summary>
        void ShowMainWindow();

        /// <summary>
        /// 隐藏主窗口到托盘
        /// </summary>
        void HideMainWindow();

        /// <summary>
        /// 处理拖放的文件
        /// </summary>
        /// <param name="filePaths">文件路径数组</param>
        Task HandleDroppedFilesAsync(string[] filePaths);

        /// <summary>
        /// 更新托盘提示文本
        /// </summary>
        void UpdateTooltip(string text);

        /// <summary>
        /// 清理资源
        /// </summary>
        void Dispose();
    }
}
