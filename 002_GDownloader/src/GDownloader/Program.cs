/*
 * Dispatches on the first argument: "manifest" hands absolute paths to
 * DownloadManifestManager.CreateManifest, "links" builds a manifest from a links list, "install"
 * runs the update path, and anything else logs the usage with exit code 1. Install fetches
 * ReleaseManifest.json from the given host, loads the local install manifest or starts an empty
 * one, and asks ReleaseManifest which releases lie past the installed version. For each of them in
 * turn it fetches and checks the download manifest, downloads every file with DPDownloader,
 * extracts with ArchiveExtractor, then records the version and saves the install manifest before
 * moving on. A failed step ends the run with exit code 1.
 */
namespace GDownloader
{
    /// <summary>
    /// Publishes a release's manifests, writes a manifest from a links list, or downloads and
    /// installs the releases that a host offers beyond the installed version.
    /// </summary>
    public static class Program
    {
        private const string Usage =
            "Usage: GDownloader manifest <file>... | links <links.txt> <manifest.bin> | install <host-url> <download-dir> <install-dir>";

        public static async Task<int> Main(string[] args)
        {
            // Registered before any command runs, so Logger.Shutdown also runs when a command
            // returns early or throws.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Logger.Shutdown();
            try
            {
                // With no arguments FirstOrDefault gives null, which falls through to the usage
                // case.
                switch (args.FirstOrDefault())
                {
                    // The when guards fix the argument counts: manifest needs at least one file,
                    // links exactly two paths, install exactly three values; a known command with
                    // the wrong count also prints the usage.
                    case "manifest" when args.Length > 1:
                        await new DownloadManifestManager().CreateManifest(args.Skip(1).Select(Path.GetFullPath).ToList());
                        return 0;
                    case "links" when args.Length == 3:
                        DownloadManifestManager.CreateManifestFromLinks(args[1], args[2]);
                        return 0;
                    case "install" when args.Length == 4:
                        return await InstallAsync(args[1], Path.GetFullPath(args[2]), Path.GetFullPath(args[3]));
                    default:
                        Logger.Log(Usage);
                        return 1;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error: {ex.Message}");
                return 1;
            }
        }

        private static async Task<int> InstallAsync(string host, string downloadPath, string installPath)
        {
            var appConfig = new AppConfig
            {
                GameDownloadPath = downloadPath,
                GameInstallPath = installPath,
                installManifestPath = Path.Combine(installPath, "InstallManifest.json")
            };
            // The one host from the command line is the only entry in HostList, so every
            // SearchHostsAsync call asks just that host.
            appConfig.HostList.Add(host);
            Directory.CreateDirectory(downloadPath);
            Directory.CreateDirectory(installPath);

            // ReleaseManifest.json is written into the download folder before it is parsed.
            appConfig.releaseManifest = (await ReleaseManifest.LoadAsync(await FetchAsync(appConfig, "ReleaseManifest.json")))!;
            // When LoadAsync yields null a new InstallManifest is used, so a first install starts
            // from its default InstalledVersion.
            appConfig.installManifest = await InstallManifestManager.LoadAsync(appConfig.installManifestPath) ?? new InstallManifest();

            var releases = ReleaseManifest.GetDownloadCandidates(appConfig.releaseManifest, appConfig.installManifest.InstalledVersion);
            if (releases.Count == 0)
            {
                Logger.Log($"Install is up to date ({appConfig.installManifest.InstalledVersion}).");
                return 0;
            }

            // Ctrl+C pauses the running download, which saves its resume metadata. With no
            // download running, it ends the program as usual.
            DPDownloader? downloader = null;
            Task? pause = null;
            Console.CancelKeyPress += (_, e) =>
            {
                // Cancelling the default termination only while a downloader is set keeps the
                // process alive long enough to pause.
                e.Cancel = downloader is not null;
                // The ??= keeps the first pause task, so repeated presses call PauseAsync only
                // once; with no downloader it stays null.
                pause ??= downloader?.PauseAsync();
            };

            foreach (var release in releases)
            {
                // A null from LoadManifest becomes an exception, which Main turns into exit code
                // 1.
                var manifest = DownloadManifestManager.LoadManifest(await FetchAsync(appConfig, release.ManifestUrl))
                    ?? throw new InvalidDataException($"{release.ManifestUrl} failed verification.");
                // ManifestName and DownloadManifest are set before any ResumeMetadataIO is created
                // for these entries; its constructor reads the schema through
                // appConfig.GetManifest(entry).
                manifest.Files.ForEach(f => f.ManifestName = release.ManifestUrl);
                release.DownloadManifest = manifest;
                // GameSize is overwritten for each release, so it holds only the current release's
                // total.
                appConfig.GameSize = manifest.TotalSize;

                foreach (var entry in manifest.Files)
                {
                    // Files download one at a time in manifest order; the field is set so the
                    // Ctrl+C handler can reach the running downloader.
                    downloader = new DPDownloader(entry, new ResumeMetadataIO(appConfig, entry), appConfig);
                    downloader.ProgressChanged += p =>
                        Logger.Log($"{entry.Name}: {p.ProgressPercentage:0.0}% {p.SpeedMB} ETA {p.TimeRemaining}");
                    downloader.DownloadFailed += ex => Logger.Log($"{entry.Name}: download failed: {ex.Message}");
                    try
                    {
                        // Exceptions are swallowed here; whether the file arrived is judged by the
                        // File.Exists check below.
                        await downloader.StartAsync();
                    }
                    catch
                    {
                        // DownloadFailed has already told the user.
                    }
                    // Cleared before the checks, so a Ctrl+C from here on ends the process instead
                    // of pausing a finished download.
                    downloader = null;

                    if (pause is not null)
                    {
                        // Awaiting the pause lets the resume metadata be written before the
                        // program exits.
                        await pause;
                        Logger.Log("Paused. Run the same install command to resume.");
                        return 1;
                    }
                    // The downloaded file must sit at the download folder plus entry name; its
                    // absence means the download failed.
                    if (!File.Exists(Path.Combine(downloadPath, entry.Name)))
                    {
                        Logger.Log($"{entry.Name} could not be downloaded.");
                        return 1;
                    }
                }

                var extracted = false;
                var extractor = new ArchiveExtractor(appConfig);
                // Success is taken only from the ExtractionCompleted event, not from ExtractAsync
                // returning.
                extractor.ExtractionCompleted += () => extracted = true;
                extractor.ExtractionFailed += ex => Logger.Log($"Extraction failed: {ex.Message}");
                await extractor.ExtractAsync(release, p => Logger.Log($"Extracting: {p.Percent:0.0}% ETA {p.Eta:hh\\:mm\\:ss}"));
                if (!extracted)
                {
                    Logger.Log($"{release.ManifestUrl} could not be extracted.");
                    return 1;
                }

                // The install manifest is saved after each release, so if a later release fails,
                // the next run starts from the last installed version.
                appConfig.installManifest.InstalledVersion = release.GetVersion();
                appConfig.installManifest.UpdateHistory.Add(new UpdateHistoryEntry { Date = DateTime.UtcNow, Version = release.GetVersion() });
                appConfig.installManifest.InstallState = InstallState.Installed;
                await InstallManifestManager.SaveAsync(appConfig.installManifestPath, appConfig.installManifest);
                Logger.Log($"Installed {release.GetVersion()}.");
            }
            return 0;
        }

        /// <summary>
        /// Downloads a small file from the first host that has it into the download folder.
        /// </summary>
        private static async Task<string> FetchAsync(AppConfig appConfig, string name)
        {
            // SearchHostsAsync probes with HEAD; when no host answers, the FileNotFoundException
            // reaches Main.
            var url = await Helpers.SearchHostsAsync(appConfig.HostList, name)
                ?? throw new FileNotFoundException($"No host has {name}.");
            // ResponseContentRead buffers the whole body in memory, which is why this is used only
            // for small files.
            using var resp = await Helpers.SendWithRedirectAsync(u => new HttpRequestMessage(HttpMethod.Get, u), url, HttpCompletionOption.ResponseContentRead);
            resp.EnsureSuccessStatusCode();
            // Any file of the same name in the download folder is overwritten.
            var path = Path.Combine(appConfig.GameDownloadPath, name);
            await File.WriteAllBytesAsync(path, await resp.Content.ReadAsByteArrayAsync());
            return path;
        }
    }
}
