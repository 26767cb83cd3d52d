/*
 * Unit tests for the manifest loader's rejection of a changed byte, the layout and save-load round
 * trip of resume metadata, parallel CRC32 on a file over 8 GiB, the RollingMedian window, DpStream
 * byte order and end-of-stream reads, and the choice of release download candidates.
 */
using System.Text.Json;
using GDownloader;
using NorneFen.Utils;
using static GDownloader.ReleaseManifest;

namespace Tests;

public class RuleTests
{
    [Fact]
    public void LoadManifest_RejectsOneChangedByte()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "m.bin");
        File.WriteAllText(path + ".txt", "a/x.bin=1=2\n");
        DownloadManifestManager.CreateManifestFromLinks(path + ".txt", path);
        Assert.NotNull(DownloadManifestManager.LoadManifest(path));

        var bytes = File.ReadAllBytes(path);
        // Flipping one bit of byte 10 must make LoadManifest return null rather than a manifest
        // with changed content.
        bytes[10] ^= 1;
        File.WriteAllBytes(path, bytes);

        Assert.Null(DownloadManifestManager.LoadManifest(path));
    }

    [Fact]
    public async Task ResumeMetadata_CoversFileExactly_AndLoadsBackAsSaved()
    {
        // 40 MiB + 5 splits into validation blocks of 16 MiB, 16 MiB and 8 MiB + 5, one for each
        // of the three hashes in HashList.
        const long size = 40L * 1024 * 1024 + 5;
        var entry = new FileEntry { Name = "big.bin", Size = size, HashList = ["00112233445566778899aabbccddeeff", "0123456789abcdef0123456789abcdef", "ffeeddccbbaa99887766554433221100"], ManifestName = "Manifest_1.0.bin" };
        var appConfig = new AppConfig
        {
            GameDownloadPath = Directory.CreateTempSubdirectory().FullName,
            releaseManifest = new ReleaseManifest { Releases = [new Release { ManifestUrl = "Manifest_1.0.bin", DownloadManifest = new Manifest { Schema = 5, Files = [entry] } }] }
        };
        var io = new ResumeMetadataIO(appConfig, entry);
        // Before any save there is no metadata to load.
        Assert.Null(await io.TryLoadAsync());

        var meta = await io.CreateNewAsync(8, false);

        Assert.Equal(0, meta.Chunks[0].Start);
        Assert.Equal(size - 1, meta.Chunks[^1].End);
        // Each chunk starts right after the previous one ends, so the chunks leave no gap and no
        // overlap.
        Assert.All(meta.Chunks.Zip(meta.Chunks.Skip(1)), pair => Assert.Equal(pair.First.End + 1, pair.Second.Start));
        Assert.Equal([(0L, 16 << 20), (16L << 20, 16 << 20), (32L << 20, (8 << 20) + 5)], meta.ValidationBlocks.Select(b => (b.Offset, b.Length)));
        // A value is changed before saving, so the round trip is checked on state that differs
        // from a fresh layout.
        meta.Chunks[3].Downloaded = 77;
        await io.SaveAtomicAsync(meta);
        var loaded = await io.TryLoadAsync();
        // Saved and loaded metadata are compared by their JSON text, ignoring letter case.
        Assert.Equal(JsonSerializer.Serialize(meta).ToLowerInvariant(), JsonSerializer.Serialize(loaded).ToLowerInvariant());
    }

    [Fact]
    public void Crc32_ComputeParallel_MatchesWholeFileCrc_WithRangesPastFourGigabytes()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "zeros.bin");
        // The file is 8 GiB + 3 bytes, so ranges start past the 4 GiB mark; SetLength fills it
        // with zeros.
        const long size = (8L << 30) + 3;
        using (var file = File.Create(path))
            file.SetLength(size);
        var expected = new System.IO.Hashing.Crc32();
        var zeros = new byte[1 << 20];
        for (var left = size; left > 0; left -= zeros.Length)
            expected.Append(zeros.AsSpan(0, (int)Math.Min(left, zeros.Length)));
        try
        {
            Assert.Equal(expected.GetCurrentHashAsUInt32(), Crc32.ComputeParallel(path, 2));
        }
        finally
        {
            // The 8 GiB file is removed even when the assertion fails.
            File.Delete(path);
        }
    }

    [Fact]
    public void RollingMedian_KeepsOnlyItsWindow()
    {
        var median = new RollingMedian(3);
        foreach (var value in new[] { 1000.0, 1, 5, 3 })
            median.Add(value);
        // With a window of 3, 1000 has dropped out: 1, 5, 3 gives 3, whereas keeping 1000 would
        // give 4.
        Assert.Equal(3, median.Median);

        median = new RollingMedian(4);
        foreach (var value in new[] { 4.0, 1, 3, 2 })
            median.Add(value);
        // With an even count, the two middle values are averaged: 1, 2, 3, 4 gives (2 + 3) / 2 =
        // 2.5.
        Assert.Equal(2.5, median.Median);
    }

    [Fact]
    public void DpStream_ReadsBackInBigAndLittleOrder_AndStopsAtTheEnd()
    {
        using var stream = new DpStream();
        stream.WriteInt32(0x01020304, Endian.Big);
        stream.WriteInt64(-2, Endian.Big);
        stream.WriteInt32(0x01020304);
        stream.WriteUInt16(0xABCD, Endian.Big);

        Assert.Equal(new byte[] { 1, 2, 3, 4 }, stream.ToArray()[..4]);
        // The unmarked WriteInt32 lands at offset 4 + 8 = 12 as 4, 3, 2, 1, so the default write
        // order is little-endian.
        Assert.Equal(new byte[] { 4, 3, 2, 1 }, stream.ToArray()[12..16]);
        stream.Position = 0;
        Assert.Equal(0x01020304, stream.ReadInt32(Endian.Big));
        Assert.Equal(-2, stream.ReadInt64(Endian.Big));
        Assert.Equal(0x01020304, stream.ReadInt32(Endian.Little));
        // Setting Endian changes the order used by reads that name none.
        stream.Endian = Endian.Big;
        Assert.Equal(0xABCD, stream.ReadUInt16());

        // The end of the stream ends a string or a 7-bit integer as a 0 byte would.
        Assert.Equal("ab", new DpStream("ab"u8.ToArray()).ReadString(DpStream.TextEncoding.UTF8));
        // 0xAC has its continuation bit set, but the stream ends, so only the low seven bits,
        // 0x2C, are returned.
        Assert.Equal(0x2C, new DpStream([0xAC]).Read7BitEncodedInt());
    }

    [Fact]
    public void DownloadCandidates_PreferHotfixAndStopWhereTheChainEnds()
    {
        // A base 1.0, a cumulative from 1.0 to 1.2 and a hotfix from 1.0 to 1.0.1.
        var info = new ReleaseManifest
        {
            LatestVersion = "1.2",
            Releases =
            [
                new Release { Type = ReleaseType.Base, Version = "1.0" },
                new Release { Type = ReleaseType.Cumulative, From = "1.0", To = "1.2" },
                new Release { Type = ReleaseType.Hotfix, From = "1.0", To = "1.0.1" }
            ]
        };
        // From no installed version, the chain is the base, then the hotfix, then the cumulative.
        Assert.Equal(["1.0", "1.0.1", "1.2"], GetDownloadCandidates(info, "").Select(r => r.GetVersion()));

        info.LatestVersion = "1.5";
        info.Releases.RemoveAt(1);
        // Without the cumulative, nothing reaches 1.5, so from 1.0 the list stops at the hotfix.
        Assert.Equal(["1.0.1"], GetDownloadCandidates(info, "1.0").Select(r => r.GetVersion()));
    }
}
