/*
 * Severity levels for install log entries, with fixed values 0 to 3.
 */
namespace BrinoRex.Core
{
    /// <summary>
    /// 安装日志类型
    /// </summary>
    public enum SxInstallLogType
    {
        Info = 0,
        Success = 1,
        Warning = 2,
        Error = 3
    }
}
