/*
 * Holds the shared settings and state of a download run: site and game identifiers, install and
 * download paths, discovered hosts, a URL map, the release and install manifests, and a rolling
 * speed median. A single static HttpClient serves the whole process. GetManifest and GetRelease
 * look up a file entry's release in releaseManifest. That manifest must be assigned before either
 * method is called, or they throw.
 */
using NorneFen.Utils;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace GDownloader
{
    public class AppConfig
    {
        public static bool DEBUG = false;

        // File extension of the resume metadata
        public string resumeMetaExt { get; set; }

        // Hosts discovered
        public List<string> HostList { get; set; }

        public string WebsiteAddress { get; set; }
        public string GameID { get; set; }
        public long GameSize { get; set; }
        public string DownloadRootID { get; set; }
        public string GameInstallPath { get; set; }
        public string GameDownloadPath { get; set; }

        // Manifest Items
        public Dictionary<string, string> UrlList { get; set; }
        public ReleaseManifest releaseManifest { get; set; }
        public string installManifestPath { get; set; }
        public InstallManifest installManifest { get; set; }

        // Global counters
        public RollingMedian SpeedMedian { get; set; } = new RollingMedian(15);

        // HttpClient: keep ONE for the entire process lifetime.
        public static readonly HttpClient _http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            Proxy = null,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10)
        })
        {
            // Applies to each request sent through the shared client. Redirects are not followed,
            // so 3xx responses reach the caller as they are, and pooled connections are replaced
            // after ten minutes.
            Timeout = TimeSpan.FromSeconds(60)
        };

        /// <summary>
        /// Only the host list, URL map and metadata extension get values here. The manifests stay
        /// null until they are assigned.
        /// </summary>
        public AppConfig()
        {
            HostList = new List<string>();
            resumeMetaExt = ".meta";
            UrlList = new Dictionary<string, string>();
        }

        public Manifest GetManifest(FileEntry fileEntry)
        {
            if (releaseManifest == null)
            {
                throw new InvalidOperationException("GetManifest()->Release Manifest should not be null.");
            }

            // The entry name is lowercased and its backslashes become forward slashes. The first
            // release whose lowercased URL begins with it wins: "Data\Pak.json" becomes
            // "data/pak.json" and matches "DATA/pak.json?v=2".
            var manifestUrl = fileEntry.ManifestName.ToLower().Replace(@"\", "/");
            foreach (var release in releaseManifest.Releases)
            {
                if (release.ManifestUrl.ToLower().StartsWith(manifestUrl))
                {
                    return release.DownloadManifest;
                }
            }

            return null;
        }

        public ReleaseManifest.Release GetRelease(FileEntry fileEntry)
        {
            if (releaseManifest == null)
            {
                throw new InvalidOperationException("GetRelease()->Release Manifest should not be null.");
            }

            foreach (var release in releaseManifest.Releases)
            {
                // This check needs a whole-string match that ignores case, with no slash
                // conversion. It returns null when no release matches.
                if (release.ManifestUrl.ToLower() == fileEntry.ManifestName.ToLower())
                {
                    return release;
                }
            }

            return null;
        }
    }
}
