/*
 * Holds a game's release catalogue read from JSON and plans which releases to download.
 * GetDownloadCandidates starts from the installed version, or from the newest base release via
 * GetLatestFull when nothing is installed. It then chains releases until it reaches LatestVersion,
 * comparing versions with System.Version through Compare. LoadAsync and SaveAsync read and write
 * the catalogue on disk, and the catalogue loaded there is what these static helpers take as
 * input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace GDownloader
{
    public class ReleaseManifest
    {
        public int Schema { get; set; } = 1;
        public string GameId { get; set; } = "";
        public string LatestVersion { get; set; } = "";
        public List<Release> Releases { get; set; } = new();

        /// <summary>
        /// The converter attribute makes the enum read and write as names such as "Hotfix", not as
        /// numbers.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public enum ReleaseType
        {
            Delta,
            Cumulative,
            Hotfix,
            Base,
            Expansion
        }
        public class Release
        {
            public ReleaseType Type { get; set; }
            public string Version { get; set; } = "";
            public string From { get; set; } = "";
            public string To { get; set; } = "";
            public string ManifestUrl { get; set; }
            public long DownloadSize { get; set; }
            public string UpdateId { get; set; } = "";

            /// <summary>
            /// These two properties are left out of the JSON, so after LoadAsync they keep their
            /// defaults.
            /// </summary>
            [JsonIgnore]
            public Manifest DownloadManifest { get; set; }
            [JsonIgnore]
            public bool Installed { get; set; } = false;
            /// <summary>
            /// A base release states its own version in Version; the other types describe a step
            /// and report where they land, To.
            /// </summary>
            public string GetVersion()
            {
                if (Type == ReleaseType.Base)
                {
                    return Version;
                }
                return To;
            }
        }

        /// <summary>
        /// Releases are ordered by System.Version, so "1.10.0" ranks above "1.9.0", unlike plain
        /// string order. Returns null when no base release has a version. A version string that
        /// does not parse throws.
        /// </summary>
        public static ReleaseManifest.Release GetLatestFull(ReleaseManifest info)
        {
            var baseReleases = info.Releases
                .Where(r => r.Type == ReleaseManifest.ReleaseType.Base && !string.IsNullOrEmpty(r.Version))
                .ToList();

            if (!baseReleases.Any())
            {
                return null;
            }

            return baseReleases
                .OrderByDescending(r => new Version(r.Version))
                .First();
        }

        /// <summary>
        /// System.Version throws on empty or malformed strings. A version with fewer parts ranks
        /// lower, so "1.2" compares below "1.2.0".
        /// </summary>
        private static int Compare(string v1, string v2)
        {
            var a = new Version(v1);
            var b = new Version(v2);
            return a.CompareTo(b);
        }
        /// <summary>
        /// Returns releases in install order: the base release first on a fresh install, then each
        /// update. Each step adds one release and moves currentVersion to its To.
        /// </summary>
        public static List<ReleaseManifest.Release> GetDownloadCandidates(ReleaseManifest info, string installedVersion)
        {
            var result = new List<ReleaseManifest.Release>();

            string currentVersion;

            // A blank installed version or "0.0.0" counts as a fresh install.
            if (string.IsNullOrWhiteSpace(installedVersion) || installedVersion == "0.0.0")
            {
                var baseRelease = GetLatestFull(info);
                if (baseRelease == null)
                    return result;
                result.Add(baseRelease);
                currentVersion = baseRelease.Version;
            }
            else
            {
                currentVersion = installedVersion;
            }

            var latestVersion = info.LatestVersion;

            // LatestVersion must parse as a version or Compare throws. Example: installed 1.0.0,
            // latest 1.3.0, with hotfix 1.0.0→1.0.1, delta 1.0.0→1.1.0 and cumulative 1.0.0→1.3.0.
            // Round one picks the hotfix, because hotfixes rank first among releases chaining from
            // 1.0.0. Round two finds nothing chaining from 1.0.1, so the cumulative fallback
            // applies and the loop ends at 1.3.0.
            while (Compare(currentVersion, latestVersion) < 0)
            {
                var candidates = info.Releases
                    .Where(r =>
                        // Cumulative: any cumulative that advances us past our current version is valid
                        (r.Type == ReleaseManifest.ReleaseType.Cumulative
                        && !string.IsNullOrEmpty(r.To)
                        && Compare(currentVersion, r.To) < 0)
                        // Hotfix: only valid if it chains from the current version
                        || (r.Type == ReleaseManifest.ReleaseType.Hotfix && r.From == currentVersion)
                        // Delta: must chain exactly (From == current)
                        || (r.Type == ReleaseManifest.ReleaseType.Delta && r.From == currentVersion)
                    ).ToList();

                // With nothing to apply, the chain built so far is returned, and it may stop short
                // of LatestVersion.
                if (!candidates.Any())
                    break;

                // Among releases that chain from the current version, prefer hotfixes, then the highest To.
                var next = candidates
                    .Where(r => r.From == currentVersion)
                    .OrderBy(r => r.Type == ReleaseManifest.ReleaseType.Hotfix ? 0 : 1)
                    .ThenByDescending(r => r.To != null ? new Version(r.To) : new Version("0.0.0"))
                    .FirstOrDefault();

                // Fallback: the cumulative that reaches furthest
                next ??= candidates
                    .Where(r => r.Type == ReleaseManifest.ReleaseType.Cumulative)
                    .OrderByDescending(r => new Version(r.To))
                    .FirstOrDefault();

                if (next == null)
                    break;

                result.Add(next);
                currentVersion = next.To;
            }

            return result;
        }


        /// <summary>
        /// Returns null when the file is missing. Matching is case-insensitive, so camelCase JSON
        /// keys map onto these PascalCase properties.
        /// </summary>
        public static async Task<ReleaseManifest?> LoadAsync(string path)
        {
            if (!File.Exists(path))
                return null;

            await using var fs = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read
            );

            var options = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
            };

            return await System.Text.Json.JsonSerializer
                .DeserializeAsync<ReleaseManifest>(fs, options);
        }

        /// <summary>
        /// The JSON is written to a sibling ".tmp" file first, so the target is replaced only after
        /// serialization has finished.
        /// </summary>
        public static async Task SaveAsync(string path, ReleaseManifest releaseManifest)
        {
            var options = new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            };

            var tempPath = path + ".tmp";

            await using (var fs = new FileStream(
                tempPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None))
            {
                await System.Text.Json.JsonSerializer
                    .SerializeAsync(fs, releaseManifest, options);
            }

            // The temp stream is closed when its block ends, before this move; moving a file that
            // is still open could fail.
            File.Move(tempPath, path, overwrite: true);
        }

        /// <summary>
        /// Uses exact string equality rather than Compare, so "1.2" does not match "1.2.0". A base
        /// release matches on Version and any other release on To, and the first match in list
        /// order wins.
        /// </summary>
        public static ReleaseManifest.Release? GetLatestRelease(ReleaseManifest info)
        {
            if (string.IsNullOrWhiteSpace(info.LatestVersion))
                return null;

            return info.Releases.FirstOrDefault(r =>
                (r.Type == ReleaseManifest.ReleaseType.Base && r.Version == info.LatestVersion) ||
                (r.Type != ReleaseManifest.ReleaseType.Base && r.To == info.LatestVersion));
        }
    }
}
