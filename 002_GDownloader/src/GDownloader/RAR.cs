/*
 * Runs an external extractor on an archive and turns its standard output into progress callbacks.
 * ExtractRarAsync starts the process with output and error redirected, then hands each stdout line
 * to ParseProgress. ParseProgress reports a RarProgress for each per-file line it recognises. On a
 * checksum error line it kills the process and throws, which ends the extraction with an
 * exception.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GDownloader
{
    class RAR
    {
        /// <summary>
        /// Each instance describes one parsed output line. An "OK" line sets FileCompleted to true
        /// and leaves TotalPercent null; a percentage line sets FileCompleted to false and carries
        /// the number.
        /// </summary>
        public sealed class RarProgress
        {
            public string? CurrentFile { get; init; }
            public int? TotalPercent { get; init; }
            public bool FileCompleted { get; init; }
        }

        /// <summary>
        /// The task completes only after stdout reaches end of stream, stderr has been read in full
        /// and the process has exited. A checksum exception thrown by ParseProgress leaves the read
        /// loop and reaches the caller.
        /// </summary>
        public async Task ExtractRarAsync(
            string unrarPath,
            string archivePath,
            string outputDir,
            Action<RarProgress> onProgress)
        {
            var psi = new ProcessStartInfo
            {
                FileName = unrarPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList passes each entry as its own argument, so paths containing spaces need
            // no manual quoting; the output switch and directory are joined into a single entry.
            psi.ArgumentList.Add("x");
            psi.ArgumentList.Add("-bb3");
            psi.ArgumentList.Add("-bso1");
            psi.ArgumentList.Add("-bsp1");
            psi.ArgumentList.Add("-o" + outputDir);
            psi.ArgumentList.Add("-y");
            psi.ArgumentList.Add(archivePath);

            using var proc = new Process
            {
                StartInfo = psi,
                EnableRaisingEvents = true
            };

            proc.Start();
            // Both pipes are drained, or unrar blocks once one of them fills.
            var errors = proc.StandardError.ReadToEndAsync();
            string? line;
            // ReadLineAsync returns null once the process closes stdout, which ends the loop.
            while ((line = await proc.StandardOutput.ReadLineAsync()) is not null)
                ParseProgress(line, onProgress, Logger.Log, proc);
            await errors;
            await proc.WaitForExitAsync();
        }

        private void ParseProgress(string line, Action<RarProgress> report, Action<string> logError, Process unrarProcess)
        {
            if (string.IsNullOrWhiteSpace(line))
                return;

            // The process is stopped before throwing so it does not keep writing files after a
            // corrupt entry.
            if (line.EndsWith(" - checksum error", StringComparison.OrdinalIgnoreCase))
            {
                logError(line);

                // The empty catch swallows a failing Kill, for example when the process exits
                // between the check and the call, so the throw below is still reached.
                try
                {
                    if (!unrarProcess.HasExited)
                        unrarProcess.Kill(entireProcessTree: true);
                }
                catch { }

                throw new InvalidOperationException("RAR checksum error detected.");
            }

            // The prefix test skips most lines before the regex is built and run.
            if (!line.StartsWith("Extracting", StringComparison.OrdinalIgnoreCase) &&
                !line.StartsWith("Creating", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The lazy path with a trailing status means "Extracting  dir/a.bin  42%" yields path
            // "dir/a.bin" and status "42%". A line with no trailing percent or OK does not match
            // and is ignored.
            var regex = new Regex(
                @"^(Extracting|Creating)\s+(?<path>.+?)\s+(?<status>\d+%|OK)$",
                RegexOptions.IgnoreCase);

            var m = regex.Match(line);
            if (!m.Success)
                return;

            var path = m.Groups["path"].Value.Trim();
            var status = m.Groups["status"].Value;

            if (status.Equals("OK", StringComparison.OrdinalIgnoreCase))
            {
                report(new RarProgress
                {
                    CurrentFile = path,
                    FileCompleted = true,
                    TotalPercent = null
                });
            }
            else
            {
                // Dropping the last character strips the '%', so "42%" parses to 42.
                report(new RarProgress
                {
                    CurrentFile = path,
                    FileCompleted = false,
                    TotalPercent = int.Parse(status.AsSpan(0, status.Length - 1))
                });
            }
        }
    }
}
