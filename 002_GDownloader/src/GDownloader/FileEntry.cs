using NorneFen.Utils;

namespace GDownloader
{
    /// <summary>
    /// One file of a download manifest. Below schema 5 a hash is the decimal text of a CRC-32
    /// (Manifest.HashType.Crc32); from schema 5 on it is the lowercase hex of a 16-byte XxHash128.
    /// </summary>
    public class FileEntry
    {
        public string Name { get; set; } = "";
        public long Size { get; set; }
        public List<string> HashList { get; set; } = new();

        /// <summary>
        /// ManifestUrl of the release the entry came from, set when that manifest is loaded. It
        /// is not part of the binary manifest.
        /// </summary>
        public string ManifestName { get; set; } = "";

        /// <summary>
        /// The read order must match Serialize field for field.
        /// </summary>
        public void Deserialize(DpStream stream, int schema)
        {
            Name = stream.ReadString(DpStream.TextEncoding.UTF8);
            Size = stream.ReadInt64();
            var hashCount = stream.ReadInt32();
            for (var i = 0; i < hashCount; i++)
            {
                HashList.Add(schema < 5
                    ? stream.ReadUInt32().ToString()
                    : Convert.ToHexStringLower(stream.ReadBytes(16)));
            }
        }

        public void Serialize(DpStream stream, int schema)
        {
            stream.WriteString(Name, true, System.Text.Encoding.UTF8);
            stream.WriteInt64(Size);
            stream.WriteInt32(HashList.Count);
            foreach (var hash in HashList)
            {
                if (schema < 5)
                    stream.WriteUInt32(uint.Parse(hash));
                else
                    stream.WriteBytes(Convert.FromHexString(hash));
            }
        }
    }
}
