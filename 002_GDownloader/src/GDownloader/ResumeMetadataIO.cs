using NorneFen.Utils;
using static GDownloader.DPDownloader;

namespace GDownloader
{
    /// <summary>
    /// Keeps one file's ResumeMetadata in the download folder, at the file's name plus
    /// AppConfig.resumeMetaExt, in binary through DpStream.
    /// </summary>
    public class ResumeMetadataIO
    {
        // CreateManifest hashes files in pieces of this size from schema 5 on.
        private const int HashPieceSize = 1024 * 1024 * 16;

        private readonly string path;
        private readonly FileEntry fileEntry;
        private readonly int schema;
        // The periodic saver and PauseAsync may save at the same time.
        private readonly SemaphoreSlim saveLock = new(1, 1);

        public ResumeMetadataIO(AppConfig appConfig, FileEntry fileEntry)
        {
            path = Path.Combine(appConfig.GameDownloadPath, fileEntry.Name) + appConfig.resumeMetaExt;
            this.fileEntry = fileEntry;
            schema = appConfig.GetManifest(fileEntry).Schema;
        }

        public async Task<ResumeMetadata?> TryLoadAsync()
        {
            if (!File.Exists(path))
                return null;

            using var stream = new DpStream(await File.ReadAllBytesAsync(path));
            var storedSchema = stream.ReadInt32();
            var meta = new ResumeMetadata
            {
                Url = stream.ReadString(DpStream.TextEncoding.UTF8),
                FileName = stream.ReadString(DpStream.TextEncoding.UTF8),
                FileSize = stream.ReadInt64(),
                ChunkCount = stream.ReadInt32(),
                ValidationChunkSize = stream.ReadInt64()
            };
            for (int i = stream.ReadInt32(); i > 0; i--)
            {
                var chunk = new ChunkState();
                chunk.Deserialize(stream);
                meta.Chunks.Add(chunk);
            }
            for (int i = stream.ReadInt32(); i > 0; i--)
            {
                var block = new ValidationBlock();
                block.Deserialize(stream, storedSchema);
                meta.ValidationBlocks.Add(block);
            }
            return meta;
        }

        /// <summary>
        /// Splits [0, Size - 1] into chunkCount inclusive ranges, the remainder going to the last,
        /// and makes one validation block per hash of the entry.
        /// </summary>
        public Task<ResumeMetadata> CreateNewAsync(int chunkCount, bool completed)
        {
            var size = fileEntry.Size;
            var meta = new ResumeMetadata
            {
                Url = fileEntry.Name,
                FileName = fileEntry.Name,
                FileSize = size,
                ChunkCount = chunkCount
            };

            var chunkSize = size / chunkCount;
            for (var i = 0; i < chunkCount; i++)
            {
                var chunk = new ChunkState
                {
                    Start = i * chunkSize,
                    End = i == chunkCount - 1 ? size - 1 : (i + 1) * chunkSize - 1,
                    Status = completed ? ChunkStatus.Completed : ChunkStatus.Pending
                };
                chunk.Downloaded = completed ? chunk.End - chunk.Start + 1 : 0;
                meta.Chunks.Add(chunk);
            }

            // One hash covers the whole file below schema 5.
            meta.ValidationChunkSize = schema >= 5 ? HashPieceSize : size;
            for (var i = 0; i < fileEntry.HashList.Count; i++)
            {
                var offset = i * meta.ValidationChunkSize;
                meta.ValidationBlocks.Add(new ValidationBlock
                {
                    Hash = fileEntry.HashList[i],
                    IsValid = completed,
                    Offset = offset,
                    Length = (int)Math.Min(meta.ValidationChunkSize, size - offset)
                });
            }

            return Task.FromResult(meta);
        }

        /// <summary>
        /// Writes a side file and moves it over the old one, so a crash mid-write leaves the
        /// previous metadata intact.
        /// </summary>
        public async Task SaveAtomicAsync(ResumeMetadata meta)
        {
            await saveLock.WaitAsync().ConfigureAwait(false);
            try
            {
                using var stream = new DpStream();
                stream.WriteInt32(schema);
                stream.WriteString(meta.Url, true, System.Text.Encoding.UTF8);
                stream.WriteString(meta.FileName, true, System.Text.Encoding.UTF8);
                stream.WriteInt64(meta.FileSize);
                stream.WriteInt32(meta.ChunkCount);
                stream.WriteInt64(meta.ValidationChunkSize);
                stream.WriteInt32(meta.Chunks.Count);
                foreach (var chunk in meta.Chunks)
                    chunk.Serialize(stream);
                stream.WriteInt32(meta.ValidationBlocks.Count);
                foreach (var block in meta.ValidationBlocks)
                    block.Serialize(stream, schema);

                var tempPath = path + ".tmp";
                await File.WriteAllBytesAsync(tempPath, stream.ToArray()).ConfigureAwait(false);
                File.Move(tempPath, path, overwrite: true);
            }
            finally
            {
                saveLock.Release();
            }
        }
    }
}
