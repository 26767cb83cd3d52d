using System.Text;
using GDownloader;
using static GDownloader.DPDownloader;
using static Tests.Archives;

namespace Tests;

public class ProgramTests
{
    private static string TempDir() => Directory.CreateTempSubdirectory().FullName;

    private static byte[] RandomBytes(int count) => Random.Shared.GetItems<byte>(Enumerable.Range(0, 256).Select(i => (byte)i).ToArray(), count);

    /// <summary>
    /// Publishes files as the next release: Base.txt or Update.txt holds the version.
    /// </summary>
    private static async Task Publish(string folder, string marker, string version, params (string Name, byte[] Data)[] files)
    {
        File.Delete(Path.Combine(folder, "Base.txt"));
        File.Delete(Path.Combine(folder, "Update.txt"));
        File.WriteAllText(Path.Combine(folder, marker), version);
        foreach (var (name, data) in files)
            File.WriteAllBytes(Path.Combine(folder, name), data);
        Assert.Equal(0, await Program.Main(["manifest", .. files.Select(f => Path.Combine(folder, f.Name))]));
    }

    [Fact]
    public async Task Manifest_PublishesBaseThenCumulative()
    {
        var folder = TempDir();
        var data = RandomBytes(16 * 1024 * 1024 + 1);

        await Publish(folder, "Base.txt", "1.0", ("Game.bin", data));
        await Publish(folder, "Update.txt", "1.1", ("Patch.bin", [1, 2, 3]));

        var releases = await ReleaseManifest.LoadAsync(Path.Combine(folder, "ReleaseManifest.json"));
        Assert.Equal("1.1", releases!.LatestVersion);
        Assert.Equal(
            [(ReleaseManifest.ReleaseType.Base, "1.0", "Manifest_1.0.bin"), (ReleaseManifest.ReleaseType.Cumulative, "1.1", "Manifest_1.1.bin")],
            releases.Releases.Select(r => (r.Type, r.GetVersion(), r.ManifestUrl)));
        var game = DownloadManifestManager.LoadManifest(Path.Combine(folder, "Manifest_1.0.bin"))!.Files.Single();
        Assert.Equal(("Game.bin", data.LongLength), (game.Name, game.Size));
        Assert.Equal([Hasher.ComputeXxHash128Lower(data, 16 * 1024 * 1024), Hasher.ComputeXxHash128Lower(data[^1..], 1)], game.HashList);
        var patch = DownloadManifestManager.LoadManifest(Path.Combine(folder, "Manifest_1.1.bin"))!;
        Assert.Equal(5, patch.Schema);
        Assert.Equal("Patch.bin", patch.Files.Single().Name);
    }

    [Fact]
    public async Task Links_WritesManifestThatLoads()
    {
        var folder = TempDir();
        File.WriteAllText(Path.Combine(folder, "links.txt"), "data/a.bin=3735928559=100\n\nother/b.bin=42=7\n");
        var path = Path.Combine(folder, "links.bin");

        Assert.Equal(0, await Program.Main(["links", Path.Combine(folder, "links.txt"), path]));

        var manifest = DownloadManifestManager.LoadManifest(path)!;
        Assert.Equal((1, 107L), (manifest.Schema, manifest.TotalSize));
        Assert.Equal([("a.bin", 100L, "3735928559"), ("b.bin", 7L, "42")], manifest.Files.Select(f => (f.Name, f.Size, f.HashList.Single())));
    }

    [Fact]
    public async Task Install_BaseRarThenCumulativeFreeArc_ThenUpToDate()
    {
        var folder = TempDir();
        var data = RandomBytes(300_000);
        await Publish(folder, "Base.txt", "1.0", ("Game_1.0.rar", Rar(("readme.txt", "v1.0"u8.ToArray()), ("data.bin", data))));
        await Publish(folder, "Update.txt", "1.1", ("Data_1.1.arc", FreeArc(("readme.txt", "v1.1"u8.ToArray()), ("new.txt", "new"u8.ToArray()))), ("Extract.bin.000", ExtractBin()));
        using var server = TestServer.ServeFolder(folder);
        var downloads = TempDir();
        var install = TempDir();

        Assert.Equal(0, await Program.Main(["install", server.Url, downloads, install]));

        Assert.Equal(data, File.ReadAllBytes(Path.Combine(install, "data.bin")));
        Assert.Equal("v1.1", File.ReadAllText(Path.Combine(install, "readme.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "new.txt")));
        var state = await InstallManifestManager.LoadAsync(Path.Combine(install, "InstallManifest.json"));
        Assert.Equal("1.1", state!.InstalledVersion);
        Assert.Equal(["1.0", "1.1"], state.UpdateHistory.Select(h => h.Version));

        var before = server.Requests.Count;
        Assert.Equal(0, await Program.Main(["install", server.Url, downloads, install]));
        Assert.DoesNotContain(server.Requests.Skip(before), r => r.Contains("Game_1.0.rar") || r.Contains("Data_1.1.arc"));
    }

    [Fact]
    public async Task Download_ResumesFromMetadata_RequestingOnlyTheRest()
    {
        var folder = TempDir();
        var data = RandomBytes(400_000);
        await Publish(folder, "Base.txt", "1.0", ("Game.bin", data));
        using var server = TestServer.ServeFolder(folder);
        var downloads = TempDir();
        // Joined as Program joins them for one file of the release.
        var appConfig = new AppConfig { GameDownloadPath = downloads };
        appConfig.HostList.Add(server.Url);
        appConfig.releaseManifest = (await ReleaseManifest.LoadAsync(Path.Combine(folder, "ReleaseManifest.json")))!;
        var release = appConfig.releaseManifest.Releases.Single();
        release.DownloadManifest = DownloadManifestManager.LoadManifest(Path.Combine(folder, release.ManifestUrl))!;
        var entry = release.DownloadManifest.Files.Single();
        entry.ManifestName = release.ManifestUrl;
        var metadataIo = new ResumeMetadataIO(appConfig, entry);

        // The first chunk is done and the second half done, as a paused run leaves them.
        var meta = await metadataIo.CreateNewAsync(4, false);
        var (first, second) = (meta.Chunks[0], meta.Chunks[1]);
        first.Downloaded = first.End - first.Start + 1;
        first.Status = ChunkStatus.Completed;
        second.Downloaded = 1000;
        second.Status = ChunkStatus.Failed;
        await metadataIo.SaveAtomicAsync(meta);
        var partial = new byte[data.Length];
        Array.Copy(data, partial, second.Start + second.Downloaded);
        File.WriteAllBytes(Path.Combine(downloads, "Game.bin.tmp"), partial);

        await new DPDownloader(entry, metadataIo, appConfig).StartAsync();

        Assert.Equal(data, File.ReadAllBytes(Path.Combine(downloads, "Game.bin")));
        var expected = new[] { (second.Start + 1000, second.End), (meta.Chunks[2].Start, meta.Chunks[2].End), (meta.Chunks[3].Start, meta.Chunks[3].End) }
            .Select(r => $"GET /Game.bin bytes={r.Item1}-{r.Item2}");
        Assert.Equal(expected.Order(), server.Requests.Where(r => r.StartsWith("GET")).Order());
    }

    [Fact]
    public async Task Install_Fails_WhenHostLacksFileOrAnswers200ToRanges()
    {
        var folder = TempDir();
        await Publish(folder, "Base.txt", "1.0", ("Game_1.0.rar", Rar(("a.txt", [1]))));
        foreach (var (server, file) in new[] { (TestServer.ServeFolder(folder, ranges: false), "Game_1.0.rar"), (TestServer.ServeFolder(folder), "gone") })
        {
            using (server)
            {
                if (file == "gone")
                    File.Delete(Path.Combine(folder, "Game_1.0.rar"));
                var (downloads, install) = (TempDir(), TempDir());

                Assert.Equal(1, await Program.Main(["install", server.Url, downloads, install]));

                Assert.False(File.Exists(Path.Combine(downloads, "Game_1.0.rar")));
                Assert.False(File.Exists(Path.Combine(install, "InstallManifest.json")));
            }
        }
    }

    [Fact]
    public async Task Extract_EntryOutsideInstallFolder_RaisesExtractionFailed()
    {
        var downloads = TempDir();
        var install = Path.Combine(TempDir(), "game");
        File.WriteAllBytes(Path.Combine(downloads, "evil.rar"), Rar(("../evil.txt", "x"u8.ToArray())));
        var release = new ReleaseManifest.Release { DownloadManifest = new Manifest { Files = [new FileEntry { Name = "evil.rar" }] } };
        var extractor = new ArchiveExtractor(new AppConfig { GameDownloadPath = downloads, GameInstallPath = install });
        Exception? failure = null;
        var completed = false;
        extractor.ExtractionFailed += ex => failure = ex;
        extractor.ExtractionCompleted += () => completed = true;

        await extractor.ExtractAsync(release, _ => { });

        Assert.IsType<InvalidDataException>(failure);
        Assert.False(completed);
        Assert.False(File.Exists(Path.Combine(install, "..", "evil.txt")));
    }
}
