/*
 * Install log message whose Type defaults to Info when it is omitted.
 */
namespace BrinoRex.Core;

public record SxInstallLog(string Message, SxInstallLogType Type = SxInstallLogType.Info);
