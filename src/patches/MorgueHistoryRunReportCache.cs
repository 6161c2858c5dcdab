using System.Collections.Generic;
using RoR2;

namespace ROR_O.patches;

// Run reports already loaded from history files, so a history view that opens the same entry
// again does not read and decode its file again. The morgue patches clear it whenever the files
// change.
internal static class MorgueHistoryRunReportCache
{
    private static readonly Dictionary<MorgueManager.HistoryFileInfo, RunReport> Reports = new();

    internal static bool TryGet(MorgueManager.HistoryFileInfo fileInfo, out RunReport report) =>
        Reports.TryGetValue(fileInfo, out report);

    internal static void Store(MorgueManager.HistoryFileInfo fileInfo, RunReport report) => Reports[fileInfo] = report;

    internal static void Clear() => Reports.Clear();
}
