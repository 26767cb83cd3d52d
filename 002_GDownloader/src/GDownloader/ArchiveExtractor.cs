/*
 * Extracts a downloaded release into the install folder by reading the first four bytes of the
 * first manifest file and choosing one of two paths. One path unpacks entries one at a time
 * through SharpSevenZipExtractor. The other runs an external arc.exe process and scrapes its
 * progress from the console window title. Both paths push ExtractionProgress values through the
 * caller's report callback. ExtractAsync sends one final 100% report and raises
 * ExtractionCompleted only when the chosen path returns true. The speed median and the report
 * timestamp are instance fields, so they carry over between calls on the same object.
 */
using System.Diagnostics;
using NorneFen.Utils;
using SharpSevenZip;
using SharpSevenZip.EventArguments;
using File = System.IO.File;

namespace GDownloader;

/// <summary>
/// Unpacks the first file of a release's download manifest into the install folder, picking the
/// extractor from the file's first four bytes. ExtractionCompleted fires only on success, and
/// ExtractionFailed on a failure of the RAR path or an exception in the FreeArc path.
/// </summary>
internal class ArchiveExtractor
{
    public event Action<Exception>? ExtractionFailed;
    public event Action? ExtractionCompleted;

    // Extraction speed median.
    private readonly RollingMedian _speedMedian = new(10);

    // Rate limit timer.
    private long _lastReportTicks;

    /// <summary>
    /// Supplies GameDownloadPath, GameInstallPath and GameSize, which are read at each use rather
    /// than copied into locals up front.
    /// </summary>
    private AppConfig appConfig;

    public ArchiveExtractor(AppConfig appConfig)
    {
        this.appConfig = appConfig;
    }


    /// <summary>
    /// Requires release.DownloadManifest.Files to hold at least one entry, because only index 0 is
    /// used. Any magic value other than the two checked leaves result false, so the method returns
    /// with no final report and raises neither event.
    /// </summary>
    public async Task ExtractAsync(
        ReleaseManifest.Release release,
        Action<ExtractionProgress> report
    )
    {
        var archivePath = Path.Combine(
            appConfig.GameDownloadPath,
            release.DownloadManifest.Files[0].Name
        );

        // The install folder exists before either extractor runs; the FreeArc path creates it
        // again, which is harmless.
        Directory.CreateDirectory(appConfig.GameInstallPath);


        // Check magic to determine an archive type (RAR or FreeArc).
        int magic;
        // The stream is disposed right after the four-byte read, so its handle is released before
        // an extractor opens the same archive.
        using (var stream = new DpStream(archivePath, FileMode.Open,
                   FileAccess.ReadWrite, FileShare.ReadWrite))
        {
            magic = stream.ReadInt32();
        }

        var result = false;
        // FreeArc Arc File.
        if (magic == 21197377)
        {
            result = await ExtractFreeArc(release, report);
        } // RAR archive.
        else if (magic == 561144146)
        {
            result = await Extract7z(release, report);
        }

        if (result)
        {
            // The final report uses the configured GameSize for both byte counts, not the
            // archive's own totals, so every successful run ends at exactly 100% of that figure.
            report(new ExtractionProgress
            {
                ProcessedBytes = appConfig.GameSize,
                TotalBytes = appConfig.GameSize,
                Percent = 100,
                Speed = 0,
                Eta = TimeSpan.Zero
            });
            
            // ExtractionCompleted fires only after this two-second pause that follows the final
            // report.
            await Task.Delay(2000);
            ExtractionCompleted?.Invoke();
        }
    }

    /// <summary>
    /// Writes each non-directory entry to a temporary file and then moves it into place, reporting
    /// progress from the library's Extracting events. It returns false at the first entry that
    /// fails or resolves outside the install root, and it raises ExtractionFailed in both cases.
    /// </summary>
    private async Task<bool> Extract7z(ReleaseManifest.Release release,
        Action<ExtractionProgress> report)
    {
        using var extractor = new SharpSevenZipExtractor(Path.Combine(
            appConfig.GameDownloadPath,
            release.DownloadManifest.Files[0].Name));
        // With synchronous events, the Extracting handler runs during each ExtractFile call, so it
        // sees the currentFileSize set for that entry.
        extractor.EventSynchronization = EventSynchronizationStrategy.AlwaysSynchronous;

        // Get file list
        var fileList = extractor.ArchiveFileData
            .Where(f => !f.IsDirectory)
            .ToList();

        // Get total size
        var totalBytes = fileList.Sum(info => (long)info.Size);
        // The handler below captures these locals. sessionBytes grows by one entry's size after
        // each move, and currentFileSize holds the size of the entry being written.
        long resumedBytes = 0, sessionBytes = 0, currentFileSize = 0;

        // An empty install path falls back to the current directory, which Path.GetFullPath turns
        // into an absolute path.
        var installRoot = Path.GetFullPath(
            string.IsNullOrEmpty(appConfig.GameInstallPath) ? "." : appConfig.GameInstallPath);
        // The trailing separator makes the prefix test match whole folder names only: with root
        // "C:\Game\", "C:\GameX\a.dat" fails while "C:\Game\a.dat" passes.
        if (!Path.EndsInDirectorySeparator(installRoot))
            installRoot += Path.DirectorySeparatorChar;
        // Windows paths are case-insensitive, so the containment check ignores case there and is
        // exact elsewhere.
        var pathComparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        // The stopwatch covers only this call, so the speed reflects bytes written in this session
        // rather than resumedBytes.
        var sw = Stopwatch.StartNew();

        extractor.Extracting += (_, e) =>
        {
            var now = Stopwatch.GetTimestamp();
            var last = Interlocked.Read(ref _lastReportTicks);

            // This limits reports to one per second. For example, if Frequency were 10,000,000 and
            // last were 50,000,000, an event at 55,000,000 is dropped. The field starts at 0, so
            // the first event normally passes.
            if (now - last < Stopwatch.Frequency) return;
            // If two events pass the time test at once, only the one whose compare-exchange swaps
            // the timestamp goes on to report.
            if (Interlocked.CompareExchange(ref _lastReportTicks, now, last) != last) return;

            var fileFrac = e.PercentDone / 100.0;

            // Example: with resumedBytes 0, sessionBytes 400, a 200-byte current entry at 50%, and
            // totalBytes 1000, processed is 500 and overallPercent is 50.
            var processed = resumedBytes + sessionBytes +
                            (long)(currentFileSize * fileFrac);

            // An archive whose entries total zero bytes is reported as 100% rather than dividing
            // by zero.
            var overallPercent = totalBytes > 0
                ? processed * 100.0 / totalBytes
                : 100.0;

            // Speed Calculating
            var elapsedSec = sw.Elapsed.TotalSeconds;
            // A zero elapsed time would make the speed infinite, so such events are skipped.
            if (elapsedSec <= 0) return;

            var sessionSpeed =
                (sessionBytes + (long)(currentFileSize * fileFrac)) / elapsedSec;

            _speedMedian.Add(sessionSpeed);
            var speed = _speedMedian.Median;
            // No report is sent until the median speed is positive, which also keeps the ETA
            // division finite.
            if (speed <= 0) return;

            var remaining = totalBytes - processed;
            // Example: 500 bytes remaining at a median of 100 bytes per second gives an ETA of 5
            // seconds.
            var eta = TimeSpan.FromSeconds(remaining / speed);

            report(new ExtractionProgress
            {
                ProcessedBytes = processed,
                TotalBytes = totalBytes,
                Percent = overallPercent,
                Speed = speed,
                Eta = eta
            });
        };

        // Each file extraction
        foreach (var info in fileList)
        {
            // Destination path
            var finalPath = Path.GetFullPath(Path.Combine(installRoot, info.FileName));
            // An entry name such as "..\x.dll" resolves above installRoot and fails this test,
            // which stops extraction before anything is written for it.
            if (!finalPath.StartsWith(installRoot, pathComparison))
            {
                ExtractionFailed?.Invoke(new InvalidDataException(
                    $"Archive entry is outside the install folder: {info.FileName}"));
                return false;
            }

            // The entry is written beside its final path with a ".tmp" suffix, so a half-written
            // file never sits at the real name.
            var tempPath = finalPath + ".tmp";

            // If exist already - delete
            if (File.Exists(finalPath)) File.Delete(finalPath);

            var dir = Path.GetDirectoryName(finalPath);
            // Entries in nested folders need their parent directories created before the temp file
            // can be opened.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            bool ok;
            try
            {
                // currentFileSize is set before ExtractFile so that progress events raised during
                // the write scale by this entry's size.
                currentFileSize = (long)info.Size;

                using var tmpOut = new FileStream(tempPath, FileMode.Create,
                    FileAccess.Write, FileShare.Read);

                extractor.ExtractFile(info.FileName, tmpOut);
                ok = true;
            }
            catch (Exception ex)
            {
                // delete a corrupted temp file
                try
                {
                    // Cleanup errors are swallowed so that the original extraction exception is
                    // the one passed to ExtractionFailed.
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
                catch
                {
                }

                // Entries already moved into place stay on disk; only the remaining entries are
                // skipped.
                ExtractionFailed?.Invoke(ex);
                return false;
            }


            if (ok)
            {
                // sessionBytes grows only after the move succeeds, so a completed entry counts in
                // full and the one in progress counts by its percentage.
                File.Move(tempPath, finalPath, true);
                sessionBytes += currentFileSize;
            }
            else
            {
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
        }

        return true;
    }

    /// <summary>
    /// Runs arc.exe from the download folder and counts the run as successful only if its output
    /// contains "All OK". Every failure returns false, and an exception also raises ExtractionFailed.
    /// </summary>
    private async Task<bool> ExtractFreeArc(ReleaseManifest.Release release,
        Action<ExtractionProgress> report)
    {
        // The stdout reader task sets this flag, and it is read only after all reader tasks have
        // finished.
        var success = false;
        try
        {
            var archivePath = Path.Combine(
                appConfig.GameDownloadPath,
                release.DownloadManifest.Files[0].Name
            );

            Directory.CreateDirectory(appConfig.GameInstallPath);

            // Extract.bin.000 must sit in the same folder as the archive. If it is missing, the
            // method only logs and returns false, without raising ExtractionFailed.
            var extractPath = Path.Combine(Path.GetDirectoryName(archivePath), "Extract.bin.000");
            if (!File.Exists(extractPath))
            {
                Logger.Log("Installer : Could not find file -> Extract.bin.000");
                return false;
            }

            try
            {
                using (var tmpExtractor = new SharpSevenZipExtractor(extractPath))
                {
                    // Its contents go into the download folder, which is also where arc.exe is
                    // started from below.
                    tmpExtractor.ExtractArchive(appConfig.GameDownloadPath);
                }
            }
            catch (Exception ex)
            {
                // An error here is only logged and the method returns false, so ExtractionFailed
                // is not raised on this path.
                Logger.Log($"Installer : Error extracting -> Extract.bin.000\r\n ex->{ex}");
                return false;
            }


            var scriptContent = $"arc.exe x \"{archivePath}\" -dp\"{appConfig.GameInstallPath}\"";
            var scriptPath =
                Path.Combine(appConfig.GameDownloadPath, "unpack.bat");
            File.WriteAllText(scriptPath, scriptContent);

            var arcPath = Path.Combine(appConfig.GameDownloadPath, "arc.exe");

            // Output is redirected so the reader tasks can detect "All OK", while progress comes
            // from the window title instead.
            var startInfo = new ProcessStartInfo
            {
                FileName = arcPath,
                Arguments = $"x \"{archivePath}\" -dp\"{appConfig.GameInstallPath}\" -o+",
                WorkingDirectory = appConfig.GameDownloadPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = false // HIDING THE WINDOW BREAKS COMMUNICATION WITH PROCESS. KEEP IT THIS WAY.
            };

            using (var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true })
            {
                process.Start();

                var totalBytes = appConfig.GameSize;
                long bytesExtracted = 0;

                // Cancelling this token after the process exits ends the title-polling loop.
                var cts = new CancellationTokenSource();
                try
                {
                    // Any stdout line containing "All OK" marks the run as successful. Every
                    // non-empty line is echoed to this process's console.
                    var outputTask = Task.Run(async () =>
                    {
                        while (!process.StandardOutput.EndOfStream)
                        {
                            var line = await process.StandardOutput.ReadLineAsync();
                            if (!string.IsNullOrEmpty(line))
                            {
                                if (line.Contains("All OK"))
                                {
                                    success = true;
                                }

                                await Console.Out.WriteLineAsync(line);
                            }
                        }
                    });

                    // The stderr lines are echoed to standard output and do not affect success.
                    var errorTask = Task.Run(async () =>
                    {
                        while (!process.StandardError.EndOfStream)
                        {
                            var line = await process.StandardError.ReadLineAsync();
                            await Console.Out.WriteLineAsync(line);
                        }
                    });

                    // Polls the title of this process's console window and turns each title
                    // containing "Extracting" into a progress report.
                    var monitorTask = Task.Run(async () =>
                    {
                        try
                        {
                            var titleBuffer = new char[512];

                            while (!cts.IsCancellationRequested)
                            {
                                var hWnd = OperatingSystem.IsWindows() ? GetConsoleWindow() : IntPtr.Zero;
                                // The loop ends when this process has no console window, as off
                                // Windows, where kernel32 is not there to ask.
                                if (hWnd == IntPtr.Zero)
                                {
                                    break;
                                }

                                GetWindowText(hWnd, titleBuffer, 512);
                                var title = new string(titleBuffer);

                                title = title.Replace("Select", "").Trim();

                                if (title.Contains("Extracting"))
                                {
                                    // The text before the first '|' is split on spaces, and at
                                    // least three tokens are needed. For example, tokens "45%",
                                    // "00:02:10" and "..." give percent 45, an ETA of 2 minutes 10
                                    // seconds, and bytesExtracted of 45% of GameSize.
                                    var info = title.Split('|')[0].Split(' ');
                                    if (info.Length > 2)
                                    {
                                        Console.WriteLine(info[0]);
                                        var p = info[0].Replace("%", "").Trim();
                                        var credSpeed = info[1];
                                        // A token that fails double.Parse or TimeSpan.Parse throws
                                        // into the catch below. That ends polling for the rest of
                                        // the run but does not stop the extraction.
                                        var percent = double.Parse(p);
                                        bytesExtracted = (long)(totalBytes * (percent / 100.0));
                                        var eta = TimeSpan.Parse(credSpeed);

                                        report(new ExtractionProgress()
                                        {
                                            ProcessedBytes = bytesExtracted,
                                            TotalBytes = totalBytes,
                                            Percent = percent,
                                            Speed = 0,
                                            Eta = eta
                                        });
                                    }

                                    // The one-second pause applies only after a title that
                                    // contains "Extracting".
                                    await Task.Delay(1000);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                        }
                    });
                    await process.WaitForExitAsync();


                    await cts.CancelAsync();
                    // Waiting on all three tasks after cancelling ensures that every stdout line
                    // has been read before success is returned.
                    await Task.WhenAll(outputTask, errorTask, monitorTask);

                    return success;
                }
                finally
                {
                    cts.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from file writes, process start or the awaits raises ExtractionFailed
            // and returns false.
            ExtractionFailed?.Invoke(ex);
            return false;
        }
        
    }

    /// <summary>
    /// These Windows API imports are used only by the title-polling loop, which checks for Windows
    /// before calling them.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern IntPtr GetConsoleWindow();

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto,
        SetLastError = true)]
    private static extern int GetWindowText(IntPtr hWnd, char[] lpString, int nMaxCount);
}
