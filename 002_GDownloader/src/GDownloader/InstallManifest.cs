/*
 * Keeps a game's installed state, version and update history as a JSON file.
 * InstallManifestManager reads it back, giving null when no file exists. It writes the file
 * indented through a sibling .tmp file, and that file replaces the target only once serialization
 * has finished, so an interrupted save leaves the previous manifest in place.
 */
using System.Text.Json;

namespace GDownloader
{
    public class InstallManifest
    {
        public int Schema { get; set; } = 1;

        public string? GameId { get; set; }

        public string InstalledVersion { get; set; } = "0.0.0";

        public InstallState InstallState { get; set; }

        public List<UpdateHistoryEntry> UpdateHistory { get; set; } =
            new();
    }

    public enum InstallState
    {
        Installed
    }

    public class UpdateHistoryEntry
    {
        public DateTime Date { get; set; }
        public string? Version { get; set; }
    }

    internal class InstallManifestManager
    {
        public static async Task<InstallManifest?> LoadAsync(string path)
        {
            // A missing file yields null instead of an exception.
            if (!File.Exists(path))
                return null;

            await using var fs =
                new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

            return await JsonSerializer
                .DeserializeAsync<InstallManifest>(fs);
        }

        public static async Task SaveAsync(string path, InstallManifest manifest)
        {
            var options = new JsonSerializerOptions
            {
                WriteIndented = true
            };

            // For example, install.json is first written as install.json.tmp.
            var tempPath = path + ".tmp";

            await using (var fs =
                new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(fs, manifest, options);
            }

            // Overwrite lets the move replace an existing manifest.
            File.Move(tempPath, path, overwrite: true);
        }
    }
}
