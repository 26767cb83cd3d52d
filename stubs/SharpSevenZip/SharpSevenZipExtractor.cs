// Stand-in for the SharpSevenZip package, used off Windows where the package's native 7z.dll
// cannot load. It holds only what GDownloader's ArchiveExtractor calls, and hands the reading of
// RAR, 7z, zip and tar archives to the SharpCompress package.
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpSevenZip.EventArguments;

namespace SharpSevenZip
{
    public enum EventSynchronizationStrategy
    {
        AlwaysSynchronous
    }

    public sealed record ArchiveFileInfo(string FileName, ulong Size, bool IsDirectory);

    public sealed class SharpSevenZipExtractor : IDisposable
    {
        private readonly IArchive archive;

        public SharpSevenZipExtractor(string archivePath)
        {
            archive = ArchiveFactory.Open(archivePath);
            ArchiveFileData = archive.Entries
                .Select(e => new ArchiveFileInfo(e.Key ?? "", (ulong)e.Size, e.IsDirectory))
                .ToList();
        }

        /// <summary>
        /// Events are always raised on the extracting thread, whatever the strategy.
        /// </summary>
        public EventSynchronizationStrategy EventSynchronization { get; set; }

        public IReadOnlyList<ArchiveFileInfo> ArchiveFileData { get; }

        /// <summary>
        /// Raised as ExtractFile copies, with the percentage of the current entry done.
        /// </summary>
        public event EventHandler<ProgressEventArgs>? Extracting;

        public void ExtractFile(string fileName, Stream stream)
        {
            var entry = archive.Entries.FirstOrDefault(e => e.Key == fileName)
                ?? throw new ArgumentException($"No entry named {fileName}.", nameof(fileName));
            using var source = entry.OpenEntryStream();
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                stream.Write(buffer, 0, read);
                done += read;
                Extracting?.Invoke(this, new ProgressEventArgs((byte)(entry.Size > 0 ? done * 100 / entry.Size : 100)));
            }
        }

        public void ExtractArchive(string directory)
        {
            archive.WriteToDirectory(directory, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
            if (OperatingSystem.IsWindows())
                return;
            // Windows starts any .exe; elsewhere an unpacked .exe needs the execute bits to run.
            foreach (var entry in archive.Entries.Where(e => !e.IsDirectory && e.Key!.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)))
            {
                var path = Path.Combine(directory, entry.Key!);
                File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            }
        }

        public void Dispose() => archive.Dispose();
    }
}

namespace SharpSevenZip.EventArguments
{
    public sealed class ProgressEventArgs(byte percentDone) : EventArgs
    {
        public byte PercentDone { get; } = percentDone;
    }
}
