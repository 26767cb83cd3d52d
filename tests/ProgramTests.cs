/*
 * End-to-end tests that run Program.Main with the "manifest", "links" and "install" commands, and
 * drive DPDownloader and ArchiveExtractor directly, against TestServer instances serving a
 * temporary folder. Publish writes a version marker and release files into that folder, then runs
 * the "manifest" command, which leaves ReleaseManifest.json and a Manifest_<version>.bin beside
 * them. Downloader rebuilds, from that published folder, the AppConfig, release, file entry and
 * ResumeMetadataIO that a download needs. The resume and pause tests first save chunk metadata and
 * a partial ".tmp" file, as an interrupted run would leave them, and only then start the
 * downloader.
 */
using System.IO.Compression;
using System.Text;
using GDownloader;
using static GDownloader.DPDownloader;
using static Tests.Archives;

namespace Tests;

public class ProgramTests
{
    /// <summary>
    /// Each call makes a new directory, so no test sees files left by another.
    /// </summary>
    private static string TempDir() => Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Picks count bytes at random from the full range 0 to 255, so block hashes of different files
    /// and blocks differ.
    /// </summary>
    private static byte[] RandomBytes(int count) => Random.Shared.GetItems<byte>(Enumerable.Range(0, 256).Select(i => (byte)i).ToArray(), count);

    /// <summary>
    /// Publishes files as the next release: Base.txt or Update.txt holds the version.
    /// </summary>
    private static async Task Publish(string folder, string marker, string version, params (string Name, byte[] Data)[] files)
    {
        // Both markers are removed first, so only the one for the release being published remains;
        // File.Delete does not throw when the file is absent.
        File.Delete(Path.Combine(folder, "Base.txt"));
        File.Delete(Path.Combine(folder, "Update.txt"));
        File.WriteAllText(Path.Combine(folder, marker), version);
        foreach (var (name, data) in files)
            File.WriteAllBytes(Path.Combine(folder, name), data);
        // The "manifest" command takes full paths and must return 0; the assertions below read
        // ReleaseManifest.json and Manifest_<version>.bin from the same folder.
        Assert.Equal(0, await Program.Main(["manifest", .. files.Select(f => Path.Combine(folder, f.Name))]));
    }

    [Fact]
    public async Task Manifest_PublishesBaseThenCumulative()
    {
        var folder = TempDir();
        // One byte over 16 MiB makes two hash blocks: a full 16 MiB block and a one-byte tail, as
        // the HashList assertion below expects.
        var data = RandomBytes(16 * 1024 * 1024 + 1);

        await Publish(folder, "Base.txt", "1.0", ("Game.bin", data));
        // The trailing newline is written on purpose: LatestVersion is asserted as "1.1", so the
        // version read from Update.txt comes out without it.
        await Publish(folder, "Update.txt", "1.1\n", ("Patch.bin", [1, 2, 3]));

        var releases = await ReleaseManifest.LoadAsync(Path.Combine(folder, "ReleaseManifest.json"));
        Assert.Equal("1.1", releases!.LatestVersion);
        Assert.Equal(
            [(ReleaseManifest.ReleaseType.Base, "1.0", "Manifest_1.0.bin"), (ReleaseManifest.ReleaseType.Cumulative, "1.1", "Manifest_1.1.bin")],
            releases.Releases.Select(r => (r.Type, r.GetVersion(), r.ManifestUrl)));
        var game = DownloadManifestManager.LoadManifest(Path.Combine(folder, "Manifest_1.0.bin"))!.Files.Single();
        Assert.Equal(("Game.bin", data.LongLength), (game.Name, game.Size));
        // Each block hash is taken with the block's own length: 16 MiB for the first and 1 for the
        // tail data[^1..].
        Assert.Equal([Hasher.ComputeXxHash128Lower(data, 16 * 1024 * 1024), Hasher.ComputeXxHash128Lower(data[^1..], 1)], game.HashList);
        var patch = DownloadManifestManager.LoadManifest(Path.Combine(folder, "Manifest_1.1.bin"))!;
        Assert.Equal(5, patch.Schema);
        Assert.Equal("Patch.bin", patch.Files.Single().Name);
    }

    [Fact]
    public async Task Links_WritesManifestThatLoads()
    {
        var folder = TempDir();
        // Each line is path=hash=size; the blank line between them yields no entry, so two files
        // are expected.
        File.WriteAllText(Path.Combine(folder, "links.txt"), "data/a.bin=3735928559=100\n\nother/b.bin=42=7\n");
        var path = Path.Combine(folder, "links.bin");

        Assert.Equal(0, await Program.Main(["links", Path.Combine(folder, "links.txt"), path]));

        var manifest = DownloadManifestManager.LoadManifest(path)!;
        // TotalSize is the sum of the sizes, 100 + 7 = 107, and a manifest built from links has
        // schema 1.
        Assert.Equal((1, 107L), (manifest.Schema, manifest.TotalSize));
        // Only the last path segment is kept as the name, and the hash stays the decimal text as
        // written.
        Assert.Equal([("a.bin", 100L, "3735928559"), ("b.bin", 7L, "42")], manifest.Files.Select(f => (f.Name, f.Size, f.HashList.Single())));
    }

    [Fact]
    public async Task Install_BaseRarThenCumulativeFreeArc_ThenUpToDate()
    {
        var folder = TempDir();
        var data = RandomBytes(300_000);
        // The base RAR carries data.bin and readme "v1.0"; the cumulative FreeArc update replaces
        // the readme and adds new.txt.
        await Publish(folder, "Base.txt", "1.0", ("Game_1.0.rar", Rar(("readme.txt", "v1.0"u8.ToArray()), ("data.bin", data))));
        await Publish(folder, "Update.txt", "1.1", ("Data_1.1.arc", FreeArc(("readme.txt", "v1.1"u8.ToArray()), ("new.txt", "new"u8.ToArray()))), ("Extract.bin.000", ExtractBin()));
        using var server = TestServer.ServeFolder(folder);
        var downloads = TempDir();
        var install = TempDir();

        // Arguments are the host URL, the download folder and the install folder; 0 means success.
        Assert.Equal(0, await Program.Main(["install", server.Url, downloads, install]));

        // data.bin comes only from the base, so it must survive the cumulative update unchanged.
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(install, "data.bin")));
        Assert.Equal("v1.1", File.ReadAllText(Path.Combine(install, "readme.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "new.txt")));
        var state = await InstallManifestManager.LoadAsync(Path.Combine(install, "InstallManifest.json"));
        Assert.Equal("1.1", state!.InstalledVersion);
        Assert.Equal(["1.0", "1.1"], state.UpdateHistory.Select(h => h.Version));

        // Only requests made after this count are checked, so the second install, finding 1.1
        // installed, must not fetch either archive again.
        var before = server.Requests.Count;
        Assert.Equal(0, await Program.Main(["install", server.Url, downloads, install]));
        Assert.DoesNotContain(server.Requests.Skip(before), r => r.Contains("Game_1.0.rar") || r.Contains("Data_1.1.arc"));
    }

    /// <summary>
    /// Joins a downloader for the one file of the published release, as Program joins them.
    /// </summary>
    private static async Task<(DPDownloader Downloader, ResumeMetadataIO MetadataIo)> Downloader(string folder, TestServer server, string downloads)
    {
        var appConfig = new AppConfig { GameDownloadPath = downloads };
        appConfig.HostList.Add(server.Url);
        appConfig.releaseManifest = (await ReleaseManifest.LoadAsync(Path.Combine(folder, "ReleaseManifest.json")))!;
        // Single means this helper works only when exactly one release has been published.
        var release = appConfig.releaseManifest.Releases.Single();
        release.DownloadManifest = DownloadManifestManager.LoadManifest(Path.Combine(folder, release.ManifestUrl))!;
        var entry = release.DownloadManifest.Files.Single();
        // The entry takes its release's ManifestUrl as ManifestName, as the resume metadata test
        // in RuleTests also sets it.
        entry.ManifestName = release.ManifestUrl;
        var metadataIo = new ResumeMetadataIO(appConfig, entry);
        return (new DPDownloader(entry, metadataIo, appConfig), metadataIo);
    }

    [Fact]
    public async Task Download_ResumesFromMetadata_RequestingOnlyTheRest()
    {
        var folder = TempDir();
        var data = RandomBytes(400_000);
        await Publish(folder, "Base.txt", "1.0", ("Game.bin", data));
        using var server = TestServer.ServeFolder(folder);
        var downloads = TempDir();
        var (downloader, metadataIo) = await Downloader(folder, server, downloads);

        // The first chunk is done and the second half done, as a paused run leaves them.
        var meta = await metadataIo.CreateNewAsync(4, false);
        // Chunk ends are inclusive, so End - Start + 1 bytes marks the first chunk as fully
        // downloaded.
        var (first, second) = (meta.Chunks[0], meta.Chunks[1]);
        first.Downloaded = first.End - first.Start + 1;
        first.Status = ChunkStatus.Completed;
        second.Downloaded = 1000;
        second.Status = ChunkStatus.Failed;
        await metadataIo.SaveAtomicAsync(meta);
        // The partial file holds real data up to second.Start + 1000 and zeros after, so any range
        // not fetched again would fail the final comparison.
        var partial = new byte[data.Length];
        Array.Copy(data, partial, second.Start + second.Downloaded);
        File.WriteAllBytes(Path.Combine(downloads, "Game.bin.tmp"), partial);

        await downloader.StartAsync();

        Assert.Equal(data, File.ReadAllBytes(Path.Combine(downloads, "Game.bin")));
        // Expected ranges: the rest of chunk 1 from byte 1000 on, and chunks 2 and 3 whole; chunk
        // 0 is never requested.
        var expected = new[] { (second.Start + 1000, second.End), (meta.Chunks[2].Start, meta.Chunks[2].End), (meta.Chunks[3].Start, meta.Chunks[3].End) }
            .Select(r => $"GET /Game.bin bytes={r.Item1}-{r.Item2}");
        // Chunks run in parallel, so both lists are sorted; only GETs count, since other methods
        // such as HEAD may also be sent.
        Assert.Equal(expected.Order(), server.Requests.Where(r => r.StartsWith("GET")).Order());
    }

    [Fact]
    public async Task Download_FinishesUnderSpeedLimitBelowOneRead_AndPauseIsNoCompletionNorFailure()
    {
        var folder = TempDir();
        var data = RandomBytes(3000);
        await Publish(folder, "Base.txt", "1.0", ("Game.bin", data));
        using var server = TestServer.ServeFolder(folder);
        var (downloader, _) = await Downloader(folder, server, TempDir());
        downloader.ChunkCount = 1;
        // At 1000 bytes a second and 3000 bytes in total, the whole file must still arrive, within
        // the 20 second token below.
        downloader.SpeedLimitBytesPerSec = 1000;
        var completed = 0;
        downloader.DownloadCompleted += () => completed++;

        await downloader.StartAsync(new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);

        Assert.Equal(1, completed);

        // Paused with the first of eight chunks done, as an earlier run left it, and the rest
        // waiting on the server or the semaphore.
        using var slow = new TestServer(ctx =>
        {
            // Every GET waits 2 seconds, so a pause after 500 ms finds the remaining chunks still
            // waiting on the server or the semaphore.
            if (ctx.Request.HttpMethod == "GET")
                Thread.Sleep(2000);
            TestServer.Serve(folder, ctx);
        });
        var downloads = TempDir();
        (downloader, var metadataIo) = await Downloader(folder, slow, downloads);
        var meta = await metadataIo.CreateNewAsync(8, false);
        // Chunk 0 starts at 0, so End + 1 is its full length.
        meta.Chunks[0].Downloaded = meta.Chunks[0].End + 1;
        meta.Chunks[0].Status = ChunkStatus.Completed;
        await metadataIo.SaveAtomicAsync(meta);
        File.WriteAllBytes(Path.Combine(downloads, "Game.bin.tmp"), data);
        // The same counter is reused; it must stay at 1, so a paused run raises no
        // DownloadCompleted.
        downloader.DownloadCompleted += () => completed++;
        var run = downloader.StartAsync();
        await Task.Delay(500);
        await downloader.PauseAsync();
        await run;

        Assert.Equal(1, completed);

        // Paused while all four chunks wait on the server: StartAsync returns with no failure.
        (downloader, _) = await Downloader(folder, slow, TempDir());
        // Passing here means only that StartAsync returns after the pause without throwing.
        downloader.ChunkCount = 4;
        run = downloader.StartAsync();
        await Task.Delay(500);
        await downloader.PauseAsync();
        await run;
    }

    [Fact]
    public async Task Download_BrokenRange_CountsOnlyBlocksThatJoinTheWrittenBytes()
    {
        var folder = TempDir();
        // 100,000 bytes over 16 MiB gives a full 16 MiB validation block and a second block of
        // 100,000 bytes.
        var data = RandomBytes(16 * 1024 * 1024 + 100_000);
        await Publish(folder, "Base.txt", "1.0", ("Game.bin", data));
        var gets = 0;
        // The first range breaks off 50 KB into the second validation block; the recovery of the
        // first block succeeds and that of the second fails once.
        using var server = new TestServer(ctx =>
        {
            // Only GETs are numbered, with Interlocked because each request's handler runs on its
            // own pool task.
            var get = ctx.Request.HttpMethod == "GET" ? Interlocked.Increment(ref gets) : 0;
            if (get == 1)
            {
                // The first GET promises the whole file but sends 16 MiB + 50,000 bytes and
                // aborts, so only the first block is complete.
                ctx.Response.StatusCode = 206;
                ctx.Response.AddHeader("Content-Range", $"bytes 0-{data.Length - 1}/{data.Length}");
                ctx.Response.ContentLength64 = data.Length;
                ctx.Response.OutputStream.Write(data, 0, 16 * 1024 * 1024 + 50_000);
                ctx.Response.Abort();
            }
            else if (get == 3)
                ctx.Response.StatusCode = 503;
            else
                TestServer.Serve(folder, ctx);
        });
        var downloads = TempDir();
        var (downloader, _) = await Downloader(folder, server, downloads);
        downloader.ChunkCount = 1;

        await downloader.StartAsync();

        // The finished file must equal the source, so the broken range and the failed retry left
        // no wrong bytes behind.
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(downloads, "Game.bin")));
    }

    [Fact]
    public async Task Install_Fails_WhenHostLacksFileOrAnswers200ToRanges()
    {
        var folder = TempDir();
        await Publish(folder, "Base.txt", "1.0", ("Game_1.0.rar", Rar(("a.txt", [1]))));
        // Two cases: a host that ignores Range and answers 200 with the whole file, and a host
        // missing the archive.
        foreach (var (server, file) in new[] { (TestServer.ServeFolder(folder, ranges: false), "Game_1.0.rar"), (TestServer.ServeFolder(folder), "gone") })
        {
            using (server)
            {
                // The archive is deleted after publishing, so the manifest still lists a file the
                // host can no longer serve.
                if (file == "gone")
                    File.Delete(Path.Combine(folder, "Game_1.0.rar"));
                var (downloads, install) = (TempDir(), TempDir());

                // Either case makes install return 1, with no downloaded archive and no
                // InstallManifest.json left behind.
                Assert.Equal(1, await Program.Main(["install", server.Url, downloads, install]));

                Assert.False(File.Exists(Path.Combine(downloads, "Game_1.0.rar")));
                Assert.False(File.Exists(Path.Combine(install, "InstallManifest.json")));
            }
        }
    }

    [Fact]
    public async Task Extract_RaisesExtractionFailed_ForEntryOutsideInstallFolderOrNoArcToStart()
    {
        var downloads = TempDir();
        var install = Path.Combine(TempDir(), "game");
        File.WriteAllBytes(Path.Combine(downloads, "evil.rar"), Rar(("../evil.txt", "x"u8.ToArray())));
        // A release with one file entry is enough for the extractor, which reads that file from
        // GameDownloadPath.
        var release = new ReleaseManifest.Release { DownloadManifest = new Manifest { Files = [new FileEntry { Name = "evil.rar" }] } };
        var extractor = new ArchiveExtractor(new AppConfig { GameDownloadPath = downloads, GameInstallPath = install });
        Exception? failure = null;
        var completed = false;
        extractor.ExtractionFailed += ex => failure = ex;
        extractor.ExtractionCompleted += () => completed = true;

        await extractor.ExtractAsync(release, _ => { });

        // The rejected entry surfaces through ExtractionFailed as InvalidDataException, and
        // ExtractionCompleted is not raised.
        Assert.IsType<InvalidDataException>(failure);
        Assert.False(completed);
        Assert.False(File.Exists(Path.Combine(install, "..", "evil.txt")));

        // A FreeArc release whose Extract.bin.000 holds no arc.exe to start.
        File.WriteAllBytes(Path.Combine(downloads, "data.arc"), FreeArc(("a.txt", [1])));
        // Extract.bin.000 is written as a zip holding only readme.txt.
        using (var zip = new ZipArchive(File.Create(Path.Combine(downloads, "Extract.bin.000")), ZipArchiveMode.Create))
            zip.CreateEntry("readme.txt");
        // The same release and extractor are reused, now pointing at the FreeArc archive;
        // completed is still false from the first case.
        release.DownloadManifest.Files[0].Name = "data.arc";
        failure = null;

        await extractor.ExtractAsync(release, _ => { });

        // With nothing to start, the failure reported is a Win32Exception, and completion is still
        // not raised.
        Assert.IsType<System.ComponentModel.Win32Exception>(failure);
        Assert.False(completed);
    }
}
