/*
 * Declares positional record types for study statistics, colored progress segments, book details
 * and a named group of book ids, with no behavior of their own.
 */
using System;
using System.Collections.Generic;

namespace BrinoRex.Core
{
    public record StudyStat(
        int Count,
        double CountProgress,
        int TotalSeconds,
        double SecondsProgress);

    public record KbookProgress(
        string Color,
        double Percent);

    /// <summary>
    /// Only the first five values are required; the rest take defaults, such as a null
    /// LastStudyTime and an empty Kbiid.
    /// </summary>
    public record KbookInfoModel(
        string Id,
        string Title,
        string ActionLabel,
        string ActionIcon,
        List<KbookProgress> Segments,
        DateTime? LastStudyTime = null,
        string Kbiid = "",
        string? Author = null,
        bool IsSet = false,
        string? Intro = null,
        string? Text = null,
        int Type = 0,
        string? TextLang = null,
        int ItemCount = 0,
        int RefItemCount = 0,
        bool IsEditable = false,
        bool IsFav = false);

    /// <summary>
    /// Record equality compares the Bkids list instance, not its items.
    /// </summary>
    public record SxKataModel(
        string Id,
        string Name,
        string IconPath,
        List<string> Bkids);
}
