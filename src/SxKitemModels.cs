using System.Collections.Generic;

namespace BrinoRex.Core
{
    /// <summary>
    /// Kbiid 选项
    /// </summary>
    public record SxKbiidOption(int Kbiid, string Name);

    /// <summary>
    /// 词卡列表分页查询结果
    /// </summary>
    public record SxKitemListResult(
        string Bkid,
        string BookTitle,
        int TotalCount,
        List<SxKbiidOption> AvailableKbiids,
        List<SxKitemModel> Items,
        string? Error = null
    );

    /// <summary>
    /// 单张词卡详情结果
    /// </summary>
    public record SxKitemDetailResult(
        string Bkid,
        string BookTitle,
        SxKitemModel Item,
        string? Error = null
    );
}
