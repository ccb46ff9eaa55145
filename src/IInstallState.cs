/*
 * Read-only install status for UI binding: flags, an error message and log entries, plus a Changed
 * event telling listeners to re-read them.
 */
using System;
using System.Collections.Generic;

namespace BrinoRex.Core
{
    /// <summary>
    /// 用于 UI 绑定的应用安装状态
    /// </summary>
    public interface IInstallState
    {
        bool IsInstallNeeded { get; }
        bool IsDowngrade { get; }
        bool IsInstalling { get; }
        bool IsCompleted { get; }
        string ErrorMessage { get; }
        IReadOnlyList<SxInstallLog> Logs { get; }

        event Action Changed;
    }
}
