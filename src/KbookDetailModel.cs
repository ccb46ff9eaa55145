/*
 * Positional records carry the data for one book's detail view: review counters, labelled counts
 * with percent and color, plan progress and child books.
 */
using System.Collections.Generic;

namespace BrinoRex.Core
{
    public record ReviewSummaryData(int AllCount, int RecentCount, int TodayNewCount, int TakenCount, int DifficultCount, int WeekNewCount, int MonthNewCount, int WorkingCount, int AlmostCount, int DoneCount);

    public record KrankStat(string Label, int Count, double Percent, string Color);

    /// <summary>
    /// SubKbooks may be left out and then stays null, so readers must check for null. Record
    /// equality compares these lists by reference, not by content.
    /// </summary>
    public record KbookDetailModel(
        KbookInfoModel Info,
        ReviewSummaryData ReviewStats,
        int PlanCount,
        int PlanDoneCount,
        List<KrankStat> DetailStats,
        int SubKbookCount,
        int TotalItemCount,
        string CategoryName,
        List<KbookInfoModel> SubKbooks = null);
}
