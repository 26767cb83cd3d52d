/*
 * Describes a set of files with a schema number, a generation time, a total size and a hash. It
 * has two forms: JSON, which Clone uses to make a deep copy by round trip, and a binary layout
 * written by Serialize and read by Deserialize. Both binary methods keep the same field order, and
 * each FileEntry is handled with the manifest's schema.
 */
using System.Text.Json;
using NorneFen.Utils;

namespace GDownloader
{
    public class Manifest
    {
		public int Schema { get; set; } = 5;

        public string GeneratedUtc { get; set; } = "";

        public List<FileEntry> Files { get; set; } = new();

        public long TotalSize { get; set; }

        public string ManifestHash { get; set; } = "";

        // ============================
        // EXACT CLONE (deep JSON copy)
        // ============================
        public Manifest Clone()
        {
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            return JsonSerializer.Deserialize<Manifest>(json)!;
        }

        public enum HashType
        {
            Crc32 = 0,
            XxHash128 = 1
        }

        public byte[] Serialize()
        {
            using var ds = new DpStream();

            ds.WriteInt32(Schema);
            ds.WriteString(GeneratedUtc, true);
            ds.WriteInt64(TotalSize);

            ds.WriteInt32(Files.Count);
            foreach (var file in Files)
                file.Serialize(ds, Schema);

            return ds.ToArray();
        }

        public void Deserialize(byte[] data)
        {
            using var ds = new DpStream(data);

            Schema = ds.ReadInt32();
            GeneratedUtc = ds.ReadString(DpStream.TextEncoding.ASCII, 0);

            TotalSize = ds.ReadInt64();
            var fileCount = ds.ReadInt32();

            for (var i = 0; i < fileCount; i++)
            {
                var fileEntry = new FileEntry();
                // Entries are appended to Files, so any entries already present stay in front of
                // them.
                fileEntry.Deserialize(ds, Schema);
                Files.Add(fileEntry);
            }

            // Reads 32 trailing bytes and stores them as 64 uppercase hex characters.
            ManifestHash = Convert.ToHexString(ds.ReadBytes(32));
        }
    }
}
