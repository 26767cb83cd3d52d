/*
 * Immutable snapshot of extraction progress, set once through init-only properties: percent done,
 * byte counts, approximate speed and an optional ETA.
 */
using System;

namespace GDownloader
{
    public sealed class ExtractionProgress
    {
        public double Percent { get; init; }       // 0–100
        public long TotalBytes { get; init; }
        public long ProcessedBytes { get; init; }
        public double Speed { get; init; }         // bytes/sec (approx)
        public TimeSpan? Eta { get; init; }        // null if unknown
    }
}
