/*
 * Declares the performance monitor contract. Callers report renders, path changes, navigation
 * begin and end, and named event counts. They can read back the current path, last render time,
 * last navigation, snapshots, an exported package string, recent janks and recent navigations.
 */
using System;
using System.Collections.Generic;

namespace BrinoRex.Core.Services.Diagnostics
{
    public interface IPerfMonitorService
    {
        void NotifyRender();

        void SetCurrentPath(string path);

        /// <summary>
        /// BeginNavigation and EndNavigation both take the path, so a caller passes the same path
        /// to each call of a pair.
        /// </summary>
        void BeginNavigation(string path);

        void EndNavigation(string path);

        void IncrementEvent(string name);

        string CurrentPath { get; }

        DateTime LastRenderUtc { get; }

        NavEvent LastNavigation { get; }

        PerfSnapshot GetSnapshot();

        string ExportPackage();

        IReadOnlyList<JankEvent> GetRecentJanks();

        IReadOnlyList<NavEvent> GetRecentNavEvents();
    }
}
