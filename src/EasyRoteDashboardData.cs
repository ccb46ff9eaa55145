/*
 * Immutable record holding four StudyStat values: today, week, month and year.
 */
namespace BrinoRex.Core;

public record EasyRoteDashboardData(
    StudyStat Today,
    StudyStat Week,
    StudyStat Month,
    StudyStat Year);
