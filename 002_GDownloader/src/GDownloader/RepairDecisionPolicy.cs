using static GDownloader.DPDownloader;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GDownloader
{
    /// <summary>
    /// What RepairDecisionPolicy.Decide advises for a file.
    /// </summary>
    enum RepairDecision
    {
        NoAction,
        RecoverBlocks,
        RedownloadFile,
        Abort
    }

    /// <summary>
    /// Decides how to repair a file based on validation results.
    /// </summary>
    class RepairDecisionPolicy
    {
        /// <summary>
        /// Invalid byte fraction at or above which the file is redownloaded instead of recovered.
        /// </summary>
        public double RedownloadThresholdPercent { get; init; } = 0.4;

        /// <summary>
        /// At or above this invalid byte fraction, skip straight to redownload.
        /// </summary>
        public double HardRedownloadPercent { get; init; } = 0.5;

        /// <summary>
        /// A run of consecutive invalid blocks at or above this length means a contiguous damaged region.
        /// Just redownload.
        /// </summary>
        public int MaxConsecutiveInvalidBlocks { get; init; } = 8;

        /// <summary>
        /// If at least this many invalid blocks appear in the first <see cref="FirstNBlocksWindow"/> blocks,
        /// redownload.
        /// </summary>
        public int MaxInvalidBlocksInFirstN { get; init; } = 6;

        /// <summary>
        /// Window size used for the <see cref="MaxInvalidBlocksInFirstN"/> check.
        /// </summary>
        public int FirstNBlocksWindow { get; init; } = 8;

        /// <summary>
        /// Hard cap on invalid block count, regardless of percentage.
        /// </summary>
        public int AbsoluteInvalidBlockCutoff { get; init; } = 20;

        /// <summary>
        /// If a file has already had this many failed recovery attempts, escalate straight to redownload
        /// rather than looping on recovery.
        /// </summary>
        public int MaxRecoveryFailuresBeforeRedownload { get; init; } = 2;

        /// <summary>
        /// Abort on null or empty blocks or a non-positive size, NoAction when every block is
        /// valid. Otherwise any single check below forces a redownload. With the defaults, 450,000
        /// invalid bytes in a 1,000,000-byte file gives 0.45, at or above 0.4, so the file is
        /// redownloaded.
        /// </summary>
        public RepairDecision Decide(
            IReadOnlyList<ValidationBlock> blocks,
            long fileSizeBytes,
            int recoveryFailuresForThisFile = 0)
        {
            if (blocks == null || blocks.Count == 0 || fileSizeBytes <= 0)
                return RepairDecision.Abort;

            long invalidBytes = 0;
            int invalidCount = 0;

            for (int i = 0; i < blocks.Count; i++)
            {
                if (!blocks[i].IsValid)
                {
                    invalidCount++;
                    invalidBytes += blocks[i].Length;
                }
            }

            if (invalidCount == 0)
                return RepairDecision.NoAction;

            // A fraction from 0 to 1, compared against the "Percent" thresholds, which use the
            // same scale.
            double invalidPercent = (double)invalidBytes / fileSizeBytes;

            int maxConsecutiveInvalid = GetMaxConsecutiveInvalid(blocks);
            int invalidInFirstN = CountInvalidInPrefix(blocks, FirstNBlocksWindow);

            // --- Early-exit: we've already failed recovery on this file before ---
            if (recoveryFailuresForThisFile >= MaxRecoveryFailuresBeforeRedownload)
                return RepairDecision.RedownloadFile;

            // --- Early-exit: hard percentage ceiling ---
            if (invalidPercent >= HardRedownloadPercent)
                return RepairDecision.RedownloadFile;

            // --- Early-exit: percentage at or above the redownload threshold ---
            if (invalidPercent >= RedownloadThresholdPercent)
                return RepairDecision.RedownloadFile;

            // --- Early-exit: too many blocks broken regardless of percentage ---
            if (invalidCount >= AbsoluteInvalidBlockCutoff)
                return RepairDecision.RedownloadFile;

            // --- Early-exit: a contiguous damaged run is too long to fix reliably ---
            if (maxConsecutiveInvalid >= MaxConsecutiveInvalidBlocks)
                return RepairDecision.RedownloadFile;

            // --- Early-exit: first N blocks heavily damaged ---
            if (invalidInFirstN >= MaxInvalidBlocksInFirstN)
                return RepairDecision.RedownloadFile;

            // Default: damage is limited enough to recover blocks
            return RepairDecision.RecoverBlocks;
        }

        /// <summary>
        /// Longest run of adjacent invalid blocks. Valid, invalid, invalid, valid, invalid gives 2.
        /// </summary>
        private static int GetMaxConsecutiveInvalid(IReadOnlyList<ValidationBlock> blocks)
        {
            int max = 0, current = 0;
            for (int i = 0; i < blocks.Count; i++)
            {
                if (!blocks[i].IsValid)
                {
                    current++;
                    if (current > max) max = current;
                }
                else
                {
                    current = 0;
                }
            }
            return max;
        }

        private static int CountInvalidInPrefix(IReadOnlyList<ValidationBlock> blocks, int prefixCount)
        {
            // Caps the window at the block count. With the defaults, a file of fewer than 6 blocks
            // can never trip the prefix check.
            int limit = Math.Min(prefixCount, blocks.Count);
            int count = 0;
            for (int i = 0; i < limit; i++)
                if (!blocks[i].IsValid) count++;
            return count;
        }
    }
}
