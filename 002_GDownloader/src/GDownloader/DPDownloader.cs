/*
 * Downloads one file over HTTP into a preallocated ".tmp" file by splitting it into byte ranges
 * that are fetched in parallel with Range requests, then renames the temp file once every chunk
 * reports Completed. StartAsync loads or creates resume metadata through ResumeMetadataIO,
 * resolves a reachable host URL, and starts one task per chunk behind a semaphore; each task runs
 * DownloadChunkWithRetryAsync, which streams bytes through DownloadRangeAsync into a shared file
 * handle at absolute offsets. Alongside the chunk tasks, one background loop saves the metadata on
 * a timer and another turns byte counts into smoothed speed, ETA and ProgressChanged events. The
 * chunk list and its fields are shared state guarded by _metaLock, while the speed-limit window is
 * guarded by _throttleLock. A second StartAsync on the same instance is refused while _cts is set,
 * and PauseAsync cancels a running one.
 */
using NorneFen.Utils;
using Microsoft.Win32.SafeHandles;
using SharpSevenZip;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GDownloader
{
    /// <summary>
    /// A non-null _cts marks a run in progress, and StartAsync clears it in its finally block, so
    /// the same instance can be started again after a run returns or throws.
    /// </summary>
    public class DPDownloader
    {
        /// <summary>
        /// Represents the download state of a single file chunk.
        /// </summary>
        public class ChunkState
        {
            /// <summary>
            /// Start and End are inclusive byte offsets, so a chunk's length is End - Start + 1.
            /// Downloaded counts bytes written in order from Start, and a retry resumes at Start +
            /// Downloaded: Start 0, End 99, Downloaded 40 asks for bytes 40-99.
            /// </summary>
            public long Start { get; set; }
            public long End { get; set; }
            public long Downloaded { get; set; }
            public int AttemptCount { get; set; }
            public ChunkStatus Status { get; set; }

            /// <summary>
            /// Reads the fields in exactly the order Serialize writes them (three Int64 then two
            /// Int32, 32 bytes per chunk), so the two methods must change together.
            /// </summary>
            public void Deserialize(DpStream stream)
            {
                Start = stream.ReadInt64();
                End = stream.ReadInt64();
                Downloaded = stream.ReadInt64();
                AttemptCount = stream.ReadInt32();
                Status = (ChunkStatus)stream.ReadInt32();
            }

            public void Serialize(DpStream stream)
            {
                stream.WriteInt64(Start);
                stream.WriteInt64(End);
                stream.WriteInt64(Downloaded);
                stream.WriteInt32(AttemptCount);
                stream.WriteInt32((int)Status);
            }
        }

        /// <summary>
        /// One hashed region of the file: Offset and Length give the byte range, Hash the expected
        /// checksum text, and IsValid whether the data on disk matched it.
        /// RecoverInvalidBlocksAsync refetches blocks whose IsValid is false, and the chunk retry
        /// path refetches blocks that overlap a failed chunk.
        /// </summary>
        public class ValidationBlock
        {
            public string Hash { get; set; } = "";
            public bool IsValid { get; set; }
            public long Offset { get; set; }
            public int Length { get; set; }

            public void Deserialize(DpStream stream, int manifestVersion)
            {
                // Deserialize Hash: 16-byte hex string for version >= 5, else uint decimal
                if (manifestVersion < 5)
                    Hash = stream.ReadUInt32().ToString();
                else
                    Hash = Convert.ToHexString(stream.ReadBytes(16));
                // Only a stored value of exactly 1 reads back as valid; Serialize writes 1 or 0.
                IsValid = stream.ReadInt32() == 1;
                Offset = stream.ReadInt64();
                Length = stream.ReadInt32();
            }

            public void Serialize(DpStream stream, int manifestVersion)
            {
                // Serialize Hash: decimal string as uint for version < 5, else hex string as bytes
                if (manifestVersion < 5)
                {
                    // For manifests below version 5, Hash must hold decimal uint text or
                    // uint.Parse throws.
                    stream.WriteUInt32(uint.Parse(Hash));
                }
                else
                {
                    // Hash must decode to exactly 16 bytes, because Deserialize reads back a fixed
                    // 16 and a different size would shift every later field.
                    stream.WriteBytes(Convert.FromHexString(Hash));
                }
               
                stream.WriteInt32(IsValid ? 1 : 0);
                stream.WriteInt64(Offset);
                stream.WriteInt32(Length);
            }
        }

        // Represents metadata for resuming an interrupted download.
        public class ResumeMetadata
        {
            public string Url { get; set; } = "";
            public string FileName { get; set; } = "";
            public long FileSize { get; set; }
            /// <summary>
            /// StartAsync and the chunk workers go by Chunks.Count, not by ChunkCount.
            /// </summary>
            public List<ChunkState> Chunks { get; set; } = new();
            public int ChunkCount { get; set; }
            /// <summary>
            /// The retry path uses these blocks only when the list is non-empty and
            /// ValidationChunkSize is above zero.
            /// </summary>
            public List<ValidationBlock> ValidationBlocks { get; set; } = new();
            public long ValidationChunkSize { get; set; }
        }

        /// <summary>
        /// Set by PrepareOrLoadMetadataAsync. The chunk tasks change chunk fields under _metaLock
        /// while the saver and reporter loops read them.
        /// </summary>
        public ResumeMetadata? _resumeMeta;
        private readonly ResumeMetadataIO resumeMetaIO;
        private readonly FileEntry fileEntry;
        private AppConfig appConfig;
        /// <summary>
        /// The resolved host URL that StartAsync picks; both range downloaders send their requests
        /// to it.
        /// </summary>
        public string? _url;
        /// <summary>
        /// Final file path. Bytes go to _filePath + ".tmp" until every chunk is Completed.
        /// </summary>
        private readonly string _filePath;
        private readonly object _metaLock = new();
        /// <summary>
        /// A single handle shared by all chunk tasks. They write through its SafeFileHandle with
        /// RandomAccess at absolute offsets, so no shared Position is involved. StartAsync closes
        /// it.
        /// </summary>
        private FileStream _sharedStream;
        /// <summary>
        /// Linked to the caller's token. PauseAsync cancels it, which stops the chunk tasks and
        /// both background loops together.
        /// </summary>
        private CancellationTokenSource _cts;

        // Number of parallel download chunks
        public int ChunkCount { get; set; } = 8;
        // Size of the buffer used when reading/writing file chunks
        public int BufferSize { get; set; } = 64 * 1024;
        // Maximum number of chunks that can download in parallel
        public int MaxParallelChunks { get; set; } = 4;
        // Interval (in ms) for reporting progress updates via event
        public int ProgressReportIntervalMs { get; set; } = 2000;
        // Interval (in ms) for saving resume metadata to disk
        public int MetadataSaveIntervalMs { get; set; } = 3000;
        // Maximum retries per chunk
        public int MaxRetries { get; set; } = 5;
        // Maximum retries per recovery of a validation block
        public int MaxRecoverRetries { get; set; } = 3;
        // Base delay (in ms) between retry attempts
        public int RetryDelayMs { get; set; } = 10000;
        // Maximum allowed download speed in bytes/sec. Null = unlimited.
        public long? SpeedLimitBytesPerSec { get; set; }
        // Raised when chunks download begins
        public event Action? DownloadStarted;
        // Raised when progress info updates
        public event Action<ProgressInfo>? ProgressChanged;
        // Raised when all chunks finish successfully
        public event Action? DownloadCompleted;
        // Raised when an error occurs
        public event Action<Exception>? DownloadFailed;
        private readonly Stopwatch _speedStopwatch = new();

        // Real-time speed tracking
        private RollingMedian _speedMedian;
        /// <summary>
        /// Bytes admitted by ThrottleAsync in the current throttle window. It resets to 0 together
        /// with _throttleStopwatch.
        /// </summary>
        private long _bytesThisInterval = 0;
        /// <summary>
        /// Writers add to this with Interlocked and the reporter swaps it back to 0 on each tick,
        /// so each byte counts toward exactly one tick's speed.
        /// </summary>
        private long _bytesSinceLastReport = 0;
        private readonly object _throttleLock = new();
        private Stopwatch _throttleStopwatch = Stopwatch.StartNew();

        // Exponential moving average for smooth ETA
        private double _emaSpeed = 0;
        /// <summary>
        /// Measures the real time between reporter ticks instead of assuming exactly
        /// ProgressReportIntervalMs passed.
        /// </summary>
        private Stopwatch _reportStopwatch = Stopwatch.StartNew();

        /// <summary>
        /// Consecutive reporter ticks that saw no bytes. It delays the speed decay by one tick.
        /// </summary>
        private int _zeroSpeedTicks = 0;

        public DPDownloader(FileEntry fileEntry, ResumeMetadataIO metadataIo, AppConfig appConfig)
        {
            this.fileEntry = fileEntry;
            this.resumeMetaIO = metadataIo;
            this.appConfig = appConfig;
            // The target path is fixed at construction, so later changes to GameDownloadPath do
            // not move this download.
            _filePath = Path.Combine(appConfig.GameDownloadPath, fileEntry.Name);
            _speedMedian = appConfig.SpeedMedian;
        }
        public async Task StartAsync(CancellationToken? cancellationToken = null)
        {
            if (_cts is not null)
                throw new InvalidOperationException("Downloader already running.");

            // Cancelling either the caller's token or _cts stops the chunk tasks and both
            // background loops.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken ?? CancellationToken.None);
            try
            {
                Exception? downloadException = null;
                try
                {
                    // 1. Prepare or Load Metadata
                    await PrepareOrLoadMetadataAsync(_cts.Token).ConfigureAwait(false);

                    // Validate metadata
                    if (_resumeMeta is null)
                    {
                        Logger.Log("Downloader : Failed to create metadata.");
                        throw new InvalidOperationException("Downloader : Failed to create metadata.");
                    }

                    // If its completed, stop here
                    if (_resumeMeta.Chunks.All(c => c.Status == ChunkStatus.Completed))
                    {
                        // Metadata that already shows every chunk Completed skips host lookup and
                        // network work entirely and reports 100% at once.
                        ProgressChanged?.Invoke(new ProgressInfo
                        {
                            TotalBytes = _resumeMeta.FileSize,
                            ReceivedBytes = _resumeMeta.FileSize,
                            ProgressPercentage = 100.0d,
                            IsInstant = true
                        });
                        // If the .tmp file exists but the final file doesn't, rename it
                        if (!File.Exists(_filePath) && File.Exists(_filePath + ".tmp")) File.Move(_filePath + ".tmp", _filePath);
                        Logger.Log("Downloader : Skipping File : " + fileEntry.Name + ". Download Is Complete.");
                        return;
                    }
                    // 2. Find accessible URL
                    _url = await Helpers.SearchHostsAsync(appConfig.HostList, _resumeMeta.Url);
                    // Host lookup failure is raised as OperationCanceledException. The outer catch
                    // swallows that type, so the run ends quietly, with no DownloadFailed event
                    // and no exception reaching the caller.
                    if (string.IsNullOrEmpty(_url))
                    {
                        Logger.Log("Downloader : Could Not Reslove Host Address.");
                        throw new OperationCanceledException("Could Not Reslove Host Address");
                    }

                    // Reset failed chunks to pending (lock to avoid concurrent enumeration with background saver)
                    lock (_metaLock)
                    {
                        // Failed chunks from an earlier run go back to Pending so they are tried
                        // again. Chunks whose Downloaded already covers their range return at once
                        // from DownloadChunkWithRetryAsync.
                        foreach (var chunk in _resumeMeta.Chunks)
                        {
                            if (chunk.Status == ChunkStatus.Failed)
                                chunk.Status = ChunkStatus.Pending;
                        }
                    }

                    // 3. Start download
                    DownloadStarted?.Invoke();

                    _speedStopwatch.Restart();

                    // Start background tasks for saving metadata and reporting progress
                    Task saverTask = PeriodicMetadataSaver(_cts.Token);
                    Task reporterTask = PeriodicReporter(_cts.Token);

                    // Concurrency is Math.Min(ChunkCount, MaxParallelChunks), e.g. 8 and 4 give 4
                    // downloads at a time. A task is still created for every chunk, and the rest
                    // wait on the semaphore.
                    var sem = new SemaphoreSlim(Math.Min(ChunkCount, MaxParallelChunks));
                    var tasks = new List<Task>(_resumeMeta.Chunks.Count);

                    // FileMode.Open needs the temp file to exist already;
                    // PrepareOrLoadMetadataAsync creates it on a fresh start. A buffer size of 0
                    // turns off FileStream buffering, since writes go through RandomAccess anyway.
                    _sharedStream = new FileStream(_filePath + ".tmp", FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 0, FileOptions.Asynchronous | FileOptions.RandomAccess);

                    for (int i = 0; i < _resumeMeta.Chunks.Count; i++)
                    {
                        // Copies the loop variable so that each closure keeps its own chunk index.
                        int idx = i;
                        tasks.Add(Task.Run(async () =>
                        {
                            // If cancellation comes before a task gets a slot, WaitAsync throws
                            // and that chunk keeps whatever status it had.
                            await sem.WaitAsync(_cts.Token).ConfigureAwait(false);
                            try
                            {
                                await DownloadChunkWithRetryAsync(idx, _cts.Token).ConfigureAwait(false);
                            }
                            finally
                            {
                                sem.Release();
                            }
                        }, _cts.Token));
                    }
                    // Task exceptions are dropped here because the outcome is read from the chunk
                    // statuses below.
                    try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { }

                    // 4. Determine outcome
                    bool allCompleted;
                    bool allFailed;
                    lock (_metaLock)
                    {
                        // Empty Chunks would count as both all-completed and all-failed. A mix of
                        // statuses, as after PauseAsync or when some chunks failed for good, takes
                        // neither branch and falls through to the save below without completing.
                        allCompleted = _resumeMeta.Chunks.All(c => c.Status == ChunkStatus.Completed);
                        allFailed = _resumeMeta.Chunks.All(c => c.Status == ChunkStatus.Failed);
                    }

                    if (allCompleted)
                    {
                        try
                        {
                            // Final progress report
                            ProgressChanged?.Invoke(new ProgressInfo
                            {
                                TotalBytes = _resumeMeta.FileSize,
                                ReceivedBytes = _resumeMeta.FileSize,
                                BytesPerSecond = 0,
                                ProgressPercentage = 100.0d,
                                ActiveChunks = 0,
                                TimeRemaining = "00:00:00"
                            });

                            if (_sharedStream is not null)
                            {
                                // The handle is flushed and closed before the rename, and set to
                                // null so the finally block does not dispose it a second time.
                                await _sharedStream.FlushAsync();
                                await _sharedStream.DisposeAsync();
                                _sharedStream = null;
                            }
                            // Rename .tmp file back to original file name
                            
                            if (File.Exists(_filePath + ".tmp")) File.Move(_filePath + ".tmp", _filePath);
                        }
                        catch (Exception ex) { Console.WriteLine(ex); allCompleted = false; }
                    }

                    // Chunks cancelled by PauseAsync or the caller's token are Failed too; that is
                    // a pause, not a failure.
                    if (allFailed && !_cts.IsCancellationRequested)
                    {
                        // Saves metadata, stops the saver and reporter, and waits for them before
                        // throwing. The throw reaches the catch below, which raises
                        // DownloadFailed, saves again and rethrows to the caller.
                        await resumeMetaIO.SaveAtomicAsync(_resumeMeta).ConfigureAwait(false);
                        _cts.Cancel();
                        try { await Task.WhenAll(saverTask, reporterTask).ConfigureAwait(false); } catch { }
                        throw new InvalidOperationException("All chunks failed after retries; download aborted.");
                    }

                    // Completed, paused and mixed outcomes all save metadata and stop the
                    // background loops here. DownloadCompleted fires only if the rename step did
                    // not clear allCompleted.
                    await resumeMetaIO.SaveAtomicAsync(_resumeMeta).ConfigureAwait(false);
                    _cts.Cancel();
                    try { await Task.WhenAll(saverTask, reporterTask).ConfigureAwait(false); } catch { }

                    _speedStopwatch.Stop();
                    if (allCompleted)
                        DownloadCompleted?.Invoke();
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    downloadException = ex;
                }

                if (downloadException is not null)
                {
                    // DownloadFailed is raised before a best-effort save. ExceptionDispatchInfo
                    // then rethrows with the original stack trace intact.
                    DownloadFailed?.Invoke(downloadException);
                    try { await resumeMetaIO.SaveAtomicAsync(_resumeMeta!).ConfigureAwait(false); } catch { }
                    ExceptionDispatchInfo.Capture(downloadException).Throw();
                }
            }
            finally
            {
                // _sharedStream is already disposed in success path
                if (_sharedStream is not null)
                {
                    // Reached on the failure, pause and cancel paths, where the success branch did
                    // not close the stream.
                    await _sharedStream.DisposeAsync();
                    _sharedStream = null;
                }
                _cts?.Dispose();
                _cts = null;
            }
        }
        /// <summary>
        /// Cancels all chunk downloads and saves final metadata.
        /// </summary>
        public async Task PauseAsync()
        {
            // Does nothing when no run is in progress.
            if (_cts is null)
                return;

            // StartAsync carries on from its WhenAll with its own save and cleanup once the chunk
            // tasks see this cancellation.
            _cts.Cancel();

            // Give time to stop chunk tasks
            await Task.Delay(100).ConfigureAwait(false);

            // The 100 ms wait is a fixed delay rather than an await on the chunk tasks, so this
            // save can happen while chunks are still finishing.
            await resumeMetaIO.SaveAtomicAsync(_resumeMeta!).ConfigureAwait(false);
        }

        // Returns the total downloaded bytes across all chunks. IMPORTANT: Iterating _resumeMeta.Chunks while a background task saves metadata can
        // throw or produce inconsistent results. Guard reads with the same lock used elsewhere.
        public long GetTotalDownloaded()
        {
            lock (_metaLock)
            {
                if (_resumeMeta is null) return 0;
                // Sums Downloaded across chunks, e.g. chunks holding 100, 250 and 0 bytes give
                // 350.
                return _resumeMeta.Chunks.Sum(c => c.Downloaded);
            }
        }
        /// <summary>
        /// Load or create resume metadata for this download.
        /// </summary>
        private async Task PrepareOrLoadMetadataAsync(CancellationToken ct)
        {
            // Try to load the metadata file, if it exists
            var _resumeMeta = await resumeMetaIO.TryLoadAsync().ConfigureAwait(false);
            
            // The local variable shadows the field, so the field is assigned explicitly after each
            // create or load.
            this._resumeMeta = _resumeMeta;

            // Loaded metadata is used as it stands, without checking the temp file on disk against
            // it.
            if (this._resumeMeta is not null) return;

            if (File.Exists(_filePath))
            {
                // A final file that already has the expected size gets new metadata from
                // CreateNewAsync(1, true) instead of being downloaded again. A final file of any
                // other size is deleted.
                if (new FileInfo(_filePath).Length == this.fileEntry.Size)
                {
                    _resumeMeta = await resumeMetaIO.CreateNewAsync(1, true).ConfigureAwait(false);
                    this._resumeMeta = _resumeMeta;
                    await resumeMetaIO.SaveAtomicAsync(this._resumeMeta).ConfigureAwait(false);
                    return;
                }
                // If file exists but the size mismatch, delete it and start the download
                File.Delete(_filePath);
            }
            // Create new .tmp file and ready it for download
            await using (var newFile = new FileStream(_filePath + ".tmp", FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite, 4096, FileOptions.RandomAccess))
            {
                // Preallocating the full size lets each chunk write at its own offset.
                // OpenOrCreate keeps an existing temp file, and SetLength then resizes it to the
                // entry's size.
                newFile.SetLength(this.fileEntry.Size);
            }
            // Create new metadata
            _resumeMeta = await resumeMetaIO.CreateNewAsync(ChunkCount, false).ConfigureAwait(false);
            this._resumeMeta = _resumeMeta;
            await resumeMetaIO.SaveAtomicAsync(this._resumeMeta).ConfigureAwait(false);
        }

        /// <summary>
        /// Retries one chunk on network errors up to MaxRetries times, with backoff in between.
        /// Other errors leave the chunk Failed and return without throwing, while cancellation
        /// marks it Failed and rethrows.
        /// </summary>
        private async Task DownloadChunkWithRetryAsync(int idx, CancellationToken ct)
        {
            ChunkState? chunk;
            lock (_metaLock)
            {
                if (_resumeMeta == null) throw new InvalidOperationException("Metadata not initialized.");
                // The chunk reference is taken once, and later iterations read its fields
                // directly.
                chunk = _resumeMeta.Chunks[idx];
            }

            int retries = 0;
            while (true)
            {
                try
                {
                    // Example: Start 100 and End 199 make a 100-byte chunk, so Downloaded of 100
                    // or more counts as complete.
                    if (chunk.Downloaded >= (chunk.End - chunk.Start + 1))
                    {
                        // Already completed
                        lock (_metaLock) chunk.Status = ChunkStatus.Completed;
                        return;
                    }

                    lock (_metaLock)
                    {
                        chunk.Status = ChunkStatus.Downloading;
                        // AttemptCount is kept in the saved metadata and drives the backoff delay,
                        // so a chunk that was retried in earlier runs starts with longer waits.
                        chunk.AttemptCount++;
                    }

                    // Example: Start 100, End 199, Downloaded 40 give currentPos 140 and length
                    // 60, which requests bytes 140-199.
                    long currentPos = chunk.Start + chunk.Downloaded;
                    long length = chunk.End - currentPos + 1;

                    await DownloadRangeAsync(_sharedStream.SafeFileHandle, currentPos, length, idx, null, ct).ConfigureAwait(false);

                    // Re-validate completion under lock
                    lock (_metaLock)
                    {
                        var remaining = (chunk.End - chunk.Start + 1) - chunk.Downloaded;
                        // A normal return from DownloadRangeAsync usually means the range is full.
                        // If bytes are still missing, the chunk ends Failed with no retry in this
                        // run.
                        chunk.Status = (remaining > 0) ? ChunkStatus.Failed : ChunkStatus.Completed;
                    }
                    return; // success or terminal failure
                }
                catch (OperationCanceledException)
                {
                    // Marked Failed so the next run resets it to Pending. Rethrowing lets the task
                    // end as cancelled.
                    lock(_metaLock) chunk.Status = ChunkStatus.Failed;
                    throw;
                }
                catch (Exception ex)
                {
                    // Failed is set first so the chunk stays Failed if no retry follows. The retry
                    // test post-increments retries, so MaxRetries 5 allows the first try plus up
                    // to 5 retries in this run.
                    lock(_metaLock) chunk.Status = ChunkStatus.Failed;

                    // If a network issue, try again, at most MaxRetries times. If a real problem
                    // like disk space issue, abort the download
                    if (IsNetworkError(ex) && retries++ < MaxRetries)
                    {
                        // Corruption case: try regenerating only this chunk if we have validation blocks covering it
                        if (_resumeMeta is not null && (_resumeMeta.ValidationBlocks?.Count ?? 0) > 0 && _resumeMeta.ValidationChunkSize > 0)
                        {
                            // Each validation block that overlaps the chunk is fetched whole and
                            // written at its own offset, including any part that falls outside the
                            // chunk. Example: chunk 1000-1999 overlaps a block at 1800 with length
                            // 400, which covers 1800-2199.
                            long chunkStart, chunkEnd;
                            lock (_metaLock)
                            {
                                chunkStart = chunk.Start;
                                chunkEnd = chunk.End;
                            }

                            // Iterate validation blocks that overlap this chunk
                            var blocks = _resumeMeta.ValidationBlocks
                                                    .Where(b => b.Offset <= chunkEnd && (b.Offset + b.Length - 1) >= chunkStart)
                                                    .OrderBy(b => b.Offset)
                                                    .ToList();

                            foreach (var vb in blocks)
                            {                                
                                try
                                {
                                    // Download exact block into buffer
                                    int blen = vb.Length;
                                    // A fresh array sized to the block is allocated for every
                                    // block.
                                    var buf = new byte[blen];
                                    await DownloadRangeToBufferAsync(vb.Offset, blen, buf, null, ct).ConfigureAwait(false);
                                    // The whole block is written, so bytes that belong to a
                                    // neighbouring chunk are overwritten with the same range from
                                    // the server.
                                    await RandomAccess.WriteAsync(_sharedStream.SafeFileHandle, buf.AsMemory(0, blen), vb.Offset, ct).ConfigureAwait(false);
                                    await _sharedStream.FlushAsync();

                                    // Update chunk.Downloaded precisely: compute amount of this block that lies within chunk range
                                    long blockEnd = vb.Offset + vb.Length - 1;
                                    long overlapStart = Math.Max(vb.Offset, chunkStart);
                                    long overlapEnd = Math.Min(blockEnd, chunkEnd);
                                    // Example: block 1800-2199 and chunk 1000-1999 give
                                    // overlapStart 1800, overlapEnd 1999 and overlap 200.
                                    long overlap = overlapEnd >= overlapStart ? (overlapEnd - overlapStart + 1) : 0;

                                    // Example for chunk 1000-1999: with Downloaded 850 (bytes up
                                    // to 1849 written), a block at 1800 joins them and Downloaded
                                    // becomes 1000. With Downloaded 500 it does not join, and
                                    // Downloaded stays 500.
                                    if (overlap > 0)
                                    {
                                        lock (_metaLock)
                                        {
                                            // Downloaded counts the written bytes from the chunk
                                            // start, so a block extends it only where it joins them.
                                            if (vb.Offset <= chunk.Start + chunk.Downloaded)
                                                chunk.Downloaded = Math.Max(chunk.Downloaded, overlapEnd - chunk.Start + 1);
                                        }
                                        // The overlap counts toward speed even when Downloaded is
                                        // not extended.
                                        Interlocked.Add(ref _bytesSinceLastReport, overlap);
                                    }
                                }
                                catch
                                {
                                    // If block download fails, continue to next block. The chunk remains Failed until all needed pieces are available.
                                    continue;
                                }
                            }

                            // Recompute validity for this chunk after attempts
                            lock (_metaLock)
                            {
                                var remaining = (chunk.End - chunk.Start + 1) - chunk.Downloaded;
                                chunk.Status = (remaining > 0) ? ChunkStatus.Failed : ChunkStatus.Completed;
                            }
                            // A chunk that is now complete ends here. Otherwise it falls through
                            // to backoff and another ranged attempt.
                            if (chunk.Status == ChunkStatus.Completed) return;
                        }

                        // Exponential backoff before next try
                        var delay = GetBackoffDelay(chunk.AttemptCount);
                        // Example: AttemptCount 3 gives min(30000, 1000 * 2^3) = 8000 ms, and the
                        // wait is a random value from 0 to 7999 ms.
                        ct.ThrowIfCancellationRequested();

                        // Waits until a connectivity check passes, polling every 3 s, then sleeps
                        // the jittered delay. On cancellation, the Delay call throws.
                        await WaitForInternetAsync(ct);
                        await Task.Delay(delay, ct).ConfigureAwait(false);

                        // The next pass recomputes the start from Downloaded, so bytes already
                        // written are not fetched again.
                        lock (_metaLock) chunk.Status = ChunkStatus.Pending;
                        continue;
                    }
                    // Permanent failure: do NOT rethrow
                    return;
                }
            }
        }


        /// <summary>
        /// Streams the inclusive range start..start+length-1 into the file at the matching offsets.
        /// When chunkIdx is given, it raises that chunk's Downloaded after each write.
        /// </summary>
        private async Task DownloadRangeAsync(SafeFileHandle destinationHandle, long start, long length, int? chunkIdx, Action<long>? progress = null, CancellationToken ct = default)
        {
            if (_resumeMeta is null)
                throw new InvalidOperationException("Metadata not initialized.");

            if (length <= 0) return;

            // The end is inclusive, as HTTP Range expects: start 140 with length 60 gives 140-199.
            var end = start + length - 1;
            var pool = ArrayPool<byte>.Shared;
            // The rented array can be larger than BufferSize, and reads go by buffer.Length, so a
            // write can exceed BufferSize.
            var buffer = pool.Rent(BufferSize);

            try
            {
                // ResponseHeadersRead returns once headers arrive, so the body is read as a stream
                // and never held whole in memory.
                using var resp = await Helpers
                    .SendWithRedirectAsync(u =>
                        new HttpRequestMessage(HttpMethod.Get, u)
                        {
                            Headers = { Range = new RangeHeaderValue(start, end) }
                        },
                        this._url, HttpCompletionOption.ResponseHeadersRead, ct);

                // Expect 206 Partial Content
                if (resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
                    throw new IOException(
                        $"Expected 206 Partial Content, got {(int)resp.StatusCode} {resp.ReasonPhrase}");

                // Validate Content-Range
                var cr = resp.Content.Headers.ContentRange;
                // The server must return exactly the requested range, otherwise bytes would land
                // at the wrong offsets. These IOExceptions count as network errors, so the caller
                // retries them.
                if (cr is null || !cr.HasRange)
                    throw new IOException("Missing or invalid Content-Range header.");

                if (cr.From != start || cr.To != end)
                    throw new IOException($"Content-Range mismatch. Expected {start}-{end}, got {cr.From}-{cr.To}");

                // Validate expected content length if provided
                if (resp.Content.Headers.ContentLength is long expectedLen && expectedLen != length)
                    throw new IOException($"Content-Length mismatch. Expected {length}, got {expectedLen}");

                // Stream body into destination
                await using var netStream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);

                // A linked source gives each read its own timeout. CancelAfter restarts the 15 s
                // timer, so only a read stalled for 15 s fails.
                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var readTimeoutPerAttempt = TimeSpan.FromSeconds(15);

                // Bytes left to read in this range
                long remainingBytes = length;

                while (remainingBytes > 0)
                {
                    ct.ThrowIfCancellationRequested();

                    // Fills up to one buffer before writing. For example, with a 65536-byte buffer
                    // and 100000 bytes left, it writes 65536 then 34464.
                    int toReadTotal = (int)Math.Min(buffer.Length, remainingBytes);
                    int readTotal = 0;

                    while (readTotal < toReadTotal)
                    {
                        readCts.CancelAfter(readTimeoutPerAttempt);
                        try
                        {
                            int read = await netStream.ReadAsync(buffer.AsMemory(readTotal, toReadTotal - readTotal), readCts.Token).ConfigureAwait(false);
                            // A stream that ends before the range is full is treated as an
                            // IOException.
                            if (read == 0)
                                throw new IOException($"Unexpected EOF when downloading range {start}-{end} (got {readTotal} of {toReadTotal - readTotal}, remaining {remainingBytes}).");
                            readTotal += read;
                            // Reset the per-read timeout after successful read
                            readCts.CancelAfter(readTimeoutPerAttempt);
                        }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                        {
                            // The when filter tells a timeout apart from caller cancellation and
                            // turns it into a retryable IOException.
                            throw new IOException($"Read timed out, network might be disconnected.");
                        }
                    }

                    // Write the read bytes into destination file at specified file offset
                    await ThrottleAsync(readTotal, ct).ConfigureAwait(false);

                    // ThrottleAsync has already admitted these bytes before this write.
                    await RandomAccess.WriteAsync(
                        destinationHandle,
                        buffer.AsMemory(0, readTotal),
                        start,
                        ct).ConfigureAwait(false);

                    // start now serves as the next write offset, not the original range start.
                    start += readTotal;

                    // Update chunk progress
                    if (chunkIdx != null)
                    {
                        // Downloaded rises only after the write completes and is capped at the
                        // chunk length, so saved metadata never claims unwritten bytes.
                        lock (_metaLock)
                        {
                            var ch = _resumeMeta.Chunks[chunkIdx.Value];
                            long chunkLen = ch.End - ch.Start + 1;
                            ch.Downloaded = Math.Min(ch.Downloaded + readTotal, chunkLen);
                        }
                    }

                    Interlocked.Add(ref _bytesSinceLastReport, readTotal);
                    progress?.Invoke(readTotal);

                    remainingBytes -= readTotal;
                }
            }
            finally
            {
                pool.Return(buffer);
            }
        }

        /// <summary>
        /// Reads an exact inclusive range into the caller's buffer, which must hold at least length
        /// bytes. Unlike DownloadRangeAsync, it has no per-read timeout, only the token, and it
        /// returns length on success.
        /// </summary>
        private async Task<int> DownloadRangeToBufferAsync(long start, int length, byte[] buffer, Action<long>? progress = null, CancellationToken ct = default)
        {
            if (length <= 0) return 0;
            long end = start + length - 1;

            using var resp = await Helpers.SendWithRedirectAsync(
                u => new HttpRequestMessage(HttpMethod.Get, u) { Headers = { Range = new RangeHeaderValue(start, end) } },
                _url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

            if (resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
                throw new IOException($"Expected 206 Partial Content, got {(int)resp.StatusCode} {resp.ReasonPhrase}");

            var cr = resp.Content.Headers.ContentRange;
            if (cr is null || !cr.HasRange) throw new IOException("Missing or invalid Content-Range header.");
            if (cr.From != start || cr.To != end) throw new IOException($"Content-Range mismatch. Expected {start}-{end}, got {cr.From}-{cr.To}");

            if (resp.Content.Headers.ContentLength is long expectedLen && expectedLen != length)
                throw new IOException($"Content-Length mismatch. Expected {length}, got {expectedLen}");

            await using var netStream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            int readTotal = 0;
            // Keeps reading until the full length has arrived, because one ReadAsync can return
            // fewer bytes than asked.
            while (readTotal < length)
            {
                ct.ThrowIfCancellationRequested();
                int r = await netStream.ReadAsync(buffer.AsMemory(readTotal, length - readTotal), ct).ConfigureAwait(false);
                if (r == 0) throw new IOException($"Unexpected EOF in range {start}-{end}. Read {readTotal} of {length} bytes.");
                readTotal += r;
                progress?.Invoke(r);
            }
            return readTotal;
        }

        /// <summary>
        /// Enforces one limit shared by all chunk tasks, using a window of admitted bytes against
        /// elapsed time. Example at 1,000,000 B/s: a window holding 40000 bytes after 0.05 s cannot
        /// take 65536 more (105536 &gt; 50000) and waits 15 ms. At 0.11 s it resets, because 40000
        /// &lt;= 110000, and the buffer is admitted.
        /// </summary>
        private async Task ThrottleAsync(int bytes, CancellationToken ct)
        {
            // A null, zero or negative limit means no throttling.
            if (SpeedLimitBytesPerSec is null || SpeedLimitBytesPerSec <= 0)
                return;

            double limit = SpeedLimitBytesPerSec.Value;

            while (true)
            {
                ct.ThrowIfCancellationRequested();

                double elapsedSec;
                long bytesNow;

                lock (_throttleLock)
                {
                    bytesNow = _bytesThisInterval;
                    elapsedSec = _throttleStopwatch.Elapsed.TotalSeconds;

                    // Reset the window every ~100ms, once the bytes sent in it fit the limit
                    if (elapsedSec > 0.1 && bytesNow <= limit * elapsedSec)
                    {
                        _bytesThisInterval = 0;
                        _throttleStopwatch.Restart();

                        // After reset, bytes = what we want to send!
                        bytesNow = 0;
                    }
                }

                // A new window takes one buffer of any size; after that, the bytes sent in the
                // window must stay within the limit for the time it has run.
                if (bytesNow == 0 || (bytesNow + bytes) <= limit * elapsedSec)
                {
                    lock (_throttleLock)
                    {
                        _bytesThisInterval += bytes;
                    }
                    break;
                }

                // Too fast → wait a small amount
                await Task.Delay(15, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Attempt recovery of all invalid validation blocks using contiguous-run optimization.
        /// </summary>
        public async Task RecoverInvalidBlocksAsync(Action<long>? progress, CancellationToken ct = default)
        {
            // Writes go through _sharedStream, which is only open while StartAsync is running.
            if (_resumeMeta is null) return;

            const int maxRecoverAttempts = 3;

            ValidationBlock[]? invalidBlocks;
            lock (_metaLock)
            {
                // Takes a snapshot of the invalid blocks under the lock, in offset order, and
                // refetches each one on its own.
                invalidBlocks = _resumeMeta.ValidationBlocks
                                    .Where(b => !b.IsValid)
                                    .OrderBy(b => b.Offset)
                                    .ToArray();
            }

            if (invalidBlocks is null || invalidBlocks.Length == 0) return;

            var pool = ArrayPool<byte>.Shared;
            var buffer = pool.Rent(BufferSize);

            try
            {
                foreach (var block in invalidBlocks)
                {
                    int blen = block.Length;
                    // A block longer than the rented buffer is skipped, and so is one with zero or
                    // negative length.
                    if (blen <= 0 || blen > buffer.Length)
                        continue; // skip weird entries

                    int attempt = 0;
                    while (attempt < maxRecoverAttempts)
                    {
                        ct.ThrowIfCancellationRequested();
                        attempt++;

                        try
                        {
                            int read = await DownloadRangeToBufferAsync(block.Offset, blen, buffer, progress, ct).ConfigureAwait(false);
                            if (read != blen)
                                throw new IOException($"Recovery read size mismatch. Expected {blen}, got {read}.");
                            
                            // Both the computed hash and the stored one are parsed as decimal
                            // uint, the form ValidationBlock keeps for manifests below version 5.
                            uint got = UInt32.Parse(Helpers.XXComputeHash(buffer, blen));

                            // A hash mismatch uses up an attempt and retries at once, with no
                            // delay.
                            if (got != uint.Parse(block.Hash)) continue;
                            lock (_metaLock)
                            {
                                // The block is marked valid before the write. If the write throws,
                                // the catch logs it and the next attempt fetches the block again.
                                block.IsValid = true;
                            }
                            await RandomAccess.WriteAsync(_sharedStream.SafeFileHandle, buffer.AsMemory(0, read), block.Offset, ct);
                            await _sharedStream.FlushAsync();
                            // successful recovery for this block
                            break;
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            // Log and maybe wait before trying the next attempt
                            Logger.Log($"Recovery attempt {attempt} failed at {block.Offset} (len {blen}): {ex.Message}");
                            // Waits grow with the attempt number, 1 s then 2 s, with no wait after
                            // the last attempt.
                            if (attempt < maxRecoverAttempts)
                                await Task.Delay(1000 * attempt, ct);
                        }
                    }
                }
            }
            finally
            {
                pool.Return(buffer);
            }
        }
        /// <summary>
        /// Background task that periodically saves the resume .meta file.
        /// </summary>
        private async Task PeriodicMetadataSaver(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(MetadataSaveIntervalMs, ct).ConfigureAwait(false);
                    // Save errors are ignored, so the next tick tries again. Cancellation ends the
                    // loop.
                    await resumeMetaIO.SaveAtomicAsync(_resumeMeta!).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break; // Download canceled
                }
                catch
                {
                    // Ignore save errors in background
                }
            }
        }

        /// <summary>
        /// Background task that:
        /// - Computes instantaneous download speed
        /// - Smooths it using EMA
        /// - Computes ETA using smoothed speed
        /// - Broadcasts stable progress updates
        /// </summary>
        private async Task PeriodicReporter(CancellationToken ct)
        {
            // Restarting here means the first tick's speed covers only the time since the reporter
            // started.
            _reportStopwatch.Restart();

            while (!ct.IsCancellationRequested)
            {
                // Cancellation makes Delay throw, which ends the task. StartAsync awaits it inside
                // a try/catch.
                await Task.Delay(ProgressReportIntervalMs, ct).ConfigureAwait(false);

                long nowTotal = GetTotalDownloaded();

                // Get bytes since last tick
                long bytesNow = Interlocked.Exchange(ref _bytesSinceLastReport, 0);
                if (bytesNow < 0) bytesNow = 0;

                // Example: 4,000,000 bytes over 2.0 s give 2,000,000 B/s. The 0.001 floor keeps
                // the divisor above zero.
                double seconds = Math.Max(0.001, _reportStopwatch.Elapsed.TotalSeconds);
                double instantSpeed = bytesNow / seconds;

                _reportStopwatch.Restart();

                // ---------------------------------------------
                //   REALISTIC EMA SPEED BEHAVIOR
                // ---------------------------------------------
                if (instantSpeed > 0)
                {
                    _zeroSpeedTicks = 0;

                    // The first non-zero sample seeds the average. After that, previous 2,000,000
                    // and instant 1,000,000 give 1,700,000.
                    if (_emaSpeed == 0)
                        _emaSpeed = instantSpeed;
                    else
                        _emaSpeed = (_emaSpeed * 0.7) + (instantSpeed * 0.3);
                }
                else
                {
                    // Only decay after TWO consecutive 0-byte intervals
                    _zeroSpeedTicks++;
                    // The first zero tick keeps the speed. Each later one halves it, e.g.
                    // 1,700,000 to 850,000, and anything under 1024 B/s becomes 0.
                    if (_zeroSpeedTicks > 1)
                    {
                        _emaSpeed *= 0.5;
                        if (_emaSpeed < 1024)
                            _emaSpeed = 0;
                    }
                }

                // The raw per-tick speed, zeros included, goes to the shared SpeedMedian.
                appConfig.SpeedMedian.Add(instantSpeed);

                if (_resumeMeta != null)
                {
                    long remainingBytes = _resumeMeta.FileSize - nowTotal;
                    // Math.Max keeps a zero FileSize from dividing by zero.
                    double progressPct = 100.0 * nowTotal / Math.Max(1, _resumeMeta.FileSize);

                    int activeChunks;
                    // Pending chunks count as active together with Downloading ones.
                    activeChunks = _resumeMeta.Chunks
                        .Count(c => c.Status is ChunkStatus.Downloading or ChunkStatus.Pending);

                    string eta = ComputeEta(remainingBytes, _emaSpeed, progressPct);

                    var info = new ProgressInfo
                    {
                        TotalBytes = _resumeMeta.FileSize,
                        ReceivedBytes = nowTotal,
                        BytesPerSecond = _emaSpeed,
                        ProgressPercentage = progressPct,
                        ActiveChunks = activeChunks,
                        TimeRemaining = eta
                    };

                    ProgressChanged?.Invoke(info);
                }
            }
        }

        private string ComputeEta(long remainingBytes, double speedBps, double progress)
        {
            // Zero speed gives the placeholder because no finite estimate exists.
            if (speedBps <= 0)
                return "--:--:--";

            // When near completion or remaining is small, show a conservative max
            if (progress >= 97.0 || remainingBytes < 3 * 1024 * 1024)
            {
                // Near the end, the estimate is capped at 10 s: 2 MiB at 1 MiB/s shows 00:00:02,
                // and slower speeds show 00:00:10.
                var simpleSeconds = Math.Min(10, remainingBytes / speedBps);
                return TimeSpan.FromSeconds(simpleSeconds).ToString(@"hh\:mm\:ss");
            }

            var eta = TimeSpan.FromSeconds(remainingBytes / speedBps);
            // Hours come from TotalHours, so anything past a day keeps counting up instead of
            // wrapping. For example, 10 GiB at 1 MiB/s is 10240 s, shown as 02:50:40.
            long hours = (long)eta.TotalHours;
            return $"{hours:D2}:{eta.Minutes:D2}:{eta.Seconds:D2}";
        }
        /// <summary>
        /// Returns true if the exception represents a genuine network failure
        /// that is worth retrying.
        /// </summary>
        private static bool IsNetworkError(Exception ex)
        {
            // User cancellation — NEVER retry
            if (ex is OperationCanceledException)
                return false;

            // Socket-level issues
            if (ex is IOException)
                return true;

            // Network read failure
            if (ex is HttpRequestException)
                return true;

            // SocketException is already covered by IOException in most cases,
            // but keep explicit check in case it's not wrapped.
            if (ex is SocketException)
                return true;

            // Deep wrapper inspection for nested exceptions
            Exception? inner = ex.InnerException;
            // Walks the whole InnerException chain, so a network error wrapped several levels deep
            // still counts as retryable.
            while (inner is not null)
            {
                if (inner is IOException || inner is SocketException || inner is HttpRequestException)
                    return true;

                inner = inner.InnerException;
            }

            return false;
        }
        private static async Task WaitForInternetAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                if (await Helpers.HasInternetAsync(timeoutMs: 5000, ct))
                    return; // internet restored

                await Task.Delay(3000, ct); // check every 3 sec
            }
        }
        /// <summary>
        /// Full jitter, so the delay can be 0. Attempt 1 gives 0-1999 ms, and attempt 5 and above
        /// hit the 30000 ms cap.
        /// </summary>
        private static TimeSpan GetBackoffDelay(int attempt, int baseDelayMs = 1000, int maxDelayMs = 30000)
        {
            // Exponential growth: base * 2^attempt
            double exp = Math.Min(maxDelayMs, baseDelayMs * Math.Pow(2, attempt));
            // Full random jitter between 0 and exp
            int jitterMs = Random.Shared.Next(0, (int)exp);
            return TimeSpan.FromMilliseconds(jitterMs);
        }
        /// <summary>
        /// Serialize stores these as their Int32 values (Pending 0 through Failed 3), so reordering
        /// them changes how saved metadata reads back.
        /// </summary>
        public enum ChunkStatus
        {
            Pending,
            Downloading,
            Completed,
            Failed
        }
        // Represents information about the current download progress.
        public class ProgressInfo
        {
            public long TotalBytes { get; init; }
            public long ReceivedBytes { get; init; }
            public double BytesPerSecond { get; init; }
            /// <summary>
            /// Example: 1,572,864 B/s shows as "1.50 MB/s".
            /// </summary>
            public string SpeedMB => $"{BytesPerSecond / 1024.0 / 1024.0:0.00} MB/s";
            public double ProgressPercentage { get; init; }
            public string TimeRemaining { get; init; } = "--:--:--";
            public int ActiveChunks { get; init; }
            /// <summary>
            /// Only StartAsync's already-complete path sets this to true.
            /// </summary>
            public bool IsInstant { get; init; } = false;
        }
    }
}
