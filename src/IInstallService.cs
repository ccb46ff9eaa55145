using System.Threading.Tasks;

namespace BrinoRex.Core
{
    /// <summary>
    /// 跨平台安装服务的抽象接口
    /// </summary>
    public interface IInstallService
    {
        /// <summary>
        /// 检查是否需要安装初始化
        /// </summary>
        Task<bool> CheckInstallNeededAsync();

        /// <summary>
        /// 开始初始化数据与资源
        /// </summary>
        Task StartInstallationAsync(bool agreeDowngrade = false);

        /// <summary>
        /// 获取系统的隐私政策
        /// </summary>
        Task<string> GetPrivacyPolicyAsync();
    }
}
