/*
 * Builds and reads binary manifests for release downloads. CreateManifest uses Base.txt or
 * Update.txt beside the input files to pick a Base or Cumulative release with a strictly higher
 * version, and it records that release in ReleaseManifest.json. It then hashes every file in 16 MB
 * chunks with xxHash and writes a manifest file. CreateManifestFromLinks builds the same format
 * from a text list of name, hash and size lines. Every manifest is stored as the serialized bytes
 * followed by their 32-byte SHA-256, and LoadManifest checks that trailer before deserializing.
 */
using System.Buffers;
using System.IO;
using System.IO.Hashing;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace GDownloader;

public class DownloadManifestManager
{
    /// <summary>
    /// Hash the file by xxHash3. 
    /// Hash Size -> 16 Bytes
    /// </summary>
    /// <exception cref="Exception"></exception>
    /// <exception cref="FileNotFoundException"></exception>
    /// <exception cref="InvalidOperationException"></exception>
    public async Task CreateManifest(List<string> files)
    {
        // An empty list returns before any file is read or written.
        if (files.Count == 0)
        {
            return;
        }

        long dlSize = 0;
        foreach (var file in files)
        {
            dlSize += new FileInfo(file).Length;
        }

        // All output paths come from the folder of the first file, so ReleaseManifest.json, the
        // txt files and the manifest are all expected there.
        var releaseManifestPath = Path.Combine(Path.GetDirectoryName(files[0]), "ReleaseManifest.json");
        var baseTxtPath = Path.Combine(Path.GetDirectoryName(files[0]), "Base.txt");
        var updTxtPath = Path.Combine(Path.GetDirectoryName(files[0]), "Update.txt");
        if (File.Exists(baseTxtPath) && File.Exists(updTxtPath))
        {
            throw new Exception("Only one txt. Base or Update.");
        }

        ReleaseManifest.Release? currentRelease = null;
        var manifestName = "Manifest_XXX.bin";

        // A missing or unreadable ReleaseManifest.json is replaced by a new one, but only the Base
        // branch accepts that case.
        var rm = await ReleaseManifest.LoadAsync(releaseManifestPath);
        var releaseManifest = rm ?? new ReleaseManifest();
        if (File.Exists(baseTxtPath))
        {
            var version = (await File.ReadAllTextAsync(baseTxtPath)).Trim();
            if (!string.IsNullOrEmpty(releaseManifest.LatestVersion))
            {
                // The new version must be strictly higher: with LatestVersion "1.2.0", a txt of
                // "1.2" or "1.1.9" throws, while "1.3" passes. A malformed version string makes
                // the Version constructor throw.
                if (new Version(releaseManifest.LatestVersion) >= new Version(version))
                {
                    throw new InvalidOperationException("Versions can not be same.");
                }
            }


            releaseManifest.LatestVersion = version;
            manifestName = manifestName.Replace("XXX", version);
            var newRelease = new ReleaseManifest.Release()
            {
                Type = ReleaseManifest.ReleaseType.Base,
                Version = version,
                DownloadSize = dlSize,
                ManifestUrl = manifestName
            };

            releaseManifest.Releases.Add(newRelease);

            currentRelease = newRelease;
        }
        else if (File.Exists(updTxtPath))
        {
            // An update needs an existing release history, so a missing ReleaseManifest.json is an
            // error here.
            if (rm == null)
            {
                throw new InvalidOperationException("ReleaseManifest should exist.");
            }

            var version = (await File.ReadAllTextAsync(updTxtPath)).Trim();
            if (!string.IsNullOrEmpty(releaseManifest.LatestVersion))
            {
                if (new Version(releaseManifest.LatestVersion) >= new Version(version))
                {
                    throw new InvalidOperationException("Versions can not be same.");
                }
            }


            releaseManifest.LatestVersion = version;

            manifestName = manifestName.Replace("XXX", version);
            var newRelease = new ReleaseManifest.Release()
            {
                Type = ReleaseManifest.ReleaseType.Cumulative,
                To = version,
                DownloadSize = dlSize,
                ManifestUrl = manifestName
            };

            releaseManifest.Releases.Add(newRelease);

            currentRelease = newRelease;
        }

        if (releaseManifest is null) return;

        // If neither txt file exists, no release is chosen and the method returns without writing
        // or moving anything.
        if (currentRelease is null) return;

        // The release list is saved before any file is hashed, so an exception in the hashing loop
        // still leaves the new release recorded.
        await ReleaseManifest.SaveAsync(releaseManifestPath, releaseManifest);
        string? manifestPath;
        if (currentRelease.Type == ReleaseManifest.ReleaseType.Base)
        {
            manifestPath = Path.Combine(Path.GetDirectoryName(files[0]), manifestName);
        }
        else
        {
            manifestPath = Path.Combine(Path.GetDirectoryName(files[0]), manifestName);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(manifestPath));

        if (File.Exists(manifestPath))
        {
            File.Delete(manifestPath);
        }


        var manifest = new Manifest()
        {
            GeneratedUtc = DateTime.UtcNow.ToString("O"),
        };

        foreach (var file in files)
        {
            if (!File.Exists(file))
                throw new FileNotFoundException("Input file not found", file);


            // Each file is hashed in 16 MB chunks with up to four threads, and its name is stored
            // without a directory.
            var data = await HashFileAsync(file, 1024 * 1024 * 16, 4);
            data.Name = Path.GetFileName(file);
            manifest.Files.Add(data);
        }

        // Entries are sorted by name, so the serialized bytes do not depend on the order of the
        // input list.
        manifest.Files = manifest.Files.OrderBy(e => e.Name).ToList();

        var fileTotalSize = manifest.Files.Sum(e => e.Size);
        manifest.TotalSize = (long)fileTotalSize;

        var metadata = manifest.Serialize();


        // Metadata SHA256
        var metaSha256 = Hasher.ComputeSHA256(metadata);


        await using var manifestStream = new FileStream(manifestPath, FileMode.Create);


        // Write a file
        manifestStream.Write(metadata);
        // The 32-byte SHA-256 of the serialized bytes is appended as a trailer; LoadManifest
        // recomputes it from everything before the last 32 bytes.
        manifestStream.Write(metaSha256);

        manifest.ManifestHash = Hasher.ComputeSHA256HexString(metaSha256);

        // Input files are moved into the manifest's folder only after the manifest has been
        // written.
        foreach (var file in files)
        {
            var movePath = Path.Combine(Path.GetDirectoryName(manifestPath), Path.GetFileName(file));
            File.Move(file, movePath);
        }

        Console.WriteLine("Hash file written to: " + manifestPath);
    }


    /// <summary>
    /// Each non-empty line has the form name=hash=size. A line with fewer than three parts, or a
    /// size that is not a number, throws.
    /// </summary>
    public static Manifest CreateManifestFromLinks(string linkPath, string manifestPath)
    {
        var manifest = new Manifest()
        {
            GeneratedUtc = DateTime.UtcNow.ToString("O"),
            Schema = 1
        };

        long totalSize = 0;
        var txtLines = File.ReadAllLines(linkPath);
        foreach (var line in txtLines)
        {
            if (string.IsNullOrEmpty(line)) continue;

            var parts = line.Split('=');

            var fileEntry = new FileEntry();
            var name = parts[0];

            var index = name.IndexOf('/');
            // Everything up to and including the first '/' is dropped: "dl/Game.part1" becomes
            // "Game.part1". A name without '/' gives IndexOf of -1 and is kept whole.
            name = name.Substring(index + 1, name.Length - (index + 1));
            fileEntry.Name = name;

            var size = long.Parse(parts[2]);
            fileEntry.Size = size;
            totalSize += size;

            var hash = parts[1];
            // Each entry gets exactly one hash here, unlike CreateManifest, which stores one hash
            // per chunk.
            fileEntry.HashList.Add(hash);
            manifest.Files.Add(fileEntry);
        }

        manifest.TotalSize = (long)totalSize;

        var metadata = manifest.Serialize();


        // Metadata SHA256
        var metaSha256 = Hasher.ComputeSHA256(metadata);


        // Gen a new manifest buffer + data.
        using var manifestStream = new FileStream(manifestPath, FileMode.Create);

        // Write a file
        manifestStream.Write(metadata);
        manifestStream.Write(metaSha256);

        manifest.ManifestHash = Hasher.ComputeSHA256HexString(metaSha256);

        return manifest;
    }

    /// <summary>
    /// Returns null when the file is missing or when its SHA-256 trailer does not match the rest. A
    /// file shorter than 32 bytes makes the range slicing throw.
    /// </summary>
    public static Manifest LoadManifest(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var buffer = File.ReadAllBytes(path);

        var deserializedMainHash
            = Convert.ToHexString(Hasher.ComputeSHA256(buffer[0..^32].ToArray()));
        var readMainHash = Convert.ToHexString(buffer[^32..].ToArray());
        if (deserializedMainHash != readMainHash)
        {
            Logger.Log($"Manifest verification failed.");
            return null;
        }

        var manifest = new Manifest();
        // Deserialize receives the whole buffer, including the 32-byte trailer.
        manifest.Deserialize(buffer);

        return manifest;
    }

    /// <summary>
    /// Hash File By xxHash3
    /// </summary>
    private async Task<FileEntry> HashFileAsync(string filePath, int chunkSize = 1024 * 1024 * 16, int maxThreads = 2)
    {
        var fileSize = new FileInfo(filePath).Length;
        // This is ceiling division: a 40 MB file with 16 MB chunks gives 3 chunks, the last one 8
        // MB. An empty file gives 0 chunks and an empty HashList.
        var totalChunks = (fileSize + chunkSize - 1) / chunkSize;

        var fileEntry = new FileEntry();
        fileEntry.Size = fileSize;

        Console.WriteLine($"File: {filePath}");
        Console.WriteLine($"Size: {fileSize:N0} bytes");
        Console.WriteLine($"Chunks: {totalChunks}");
        Console.WriteLine($"Max Threads: {maxThreads}");
        Console.WriteLine("Hashing...");


        var hashes = new System.Collections.Concurrent.ConcurrentDictionary<long, string>();

        var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, chunkSize,
            FileOptions.SequentialScan);
        try
        {
            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, maxThreads) };

            Parallel.For(0, totalChunks, parallelOptions, chunkIndex =>
            {
                var offset = chunkIndex * chunkSize;
                var bytesRead = (int)Math.Min(chunkSize, fileSize - offset);

                // Rented arrays can be larger than requested, so only bytesRead bytes are hashed.
                var buffer = ArrayPool<byte>.Shared.Rent(bytesRead);
                try
                {
                    // All workers share one stream, so the seek and the read must happen together
                    // under the lock. Hashing runs outside it in parallel.
                    lock (fs)
                    {
                        fs.Position = offset;
                        fs.Read(buffer, 0, bytesRead);
                    }

                    var hash = Hasher.ComputeXxHash128Lower(buffer, bytesRead);
                    hashes[chunkIndex] = hash;
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                }
            });


            // Hashes finish in any order, so they are read back by chunk index to keep HashList in
            // file order.
            for (var i = 0; i < totalChunks; i++)
            {
                fileEntry.HashList.Add(hashes[i]);
            }

            return fileEntry;
        }
        finally
        {
            await fs.DisposeAsync();
        }
    }
}
