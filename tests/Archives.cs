/*
 * Produces in-memory byte arrays for the tests. Rar writes fixed leading bytes, a block with a
 * six-byte zero body, one file block per input followed by its raw bytes, and an empty closing
 * block. FreeArc puts a four-byte marker before a PAX tar of the files. ExtractBin zips the
 * arc.exe found in the test output folder.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using GDownloader;

namespace Tests;

/// <summary>
/// Builds the release files the tests publish: a stored RAR 4 archive, a FreeArc archive as the
/// arc.exe stand-in reads it, and Extract.bin.000 holding that stand-in.
/// </summary>
public static class Archives
{
    public static byte[] Rar(params (string Name, byte[] Data)[] files)
    {
        var rar = new MemoryStream();
        rar.Write([0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00]);
        RarBlock(rar, 0x73, 0, new byte[6]);
        foreach (var (name, data) in files)
        {
            var header = new MemoryStream();
            var w = new BinaryWriter(header);
            var nameBytes = Encoding.UTF8.GetBytes(name);
            // Packed and unpacked size, host OS, CRC, time, version, method "store", name length, attributes.
            w.Write(data.Length);
            w.Write(data.Length);
            w.Write((byte)2);
            // Packed and unpacked sizes are both data.Length, since the bytes are stored as they
            // are; the CRC is the full 32-bit value of the data.
            w.Write(Crc32.Compute(data, 0, data.Length));
            w.Write(0x21000000);
            w.Write((byte)20);
            w.Write((byte)0x30);
            w.Write((ushort)nameBytes.Length);
            w.Write(0x20);
            w.Write(nameBytes);
            RarBlock(rar, 0x74, 0x8000, header.ToArray());
            rar.Write(data);
        }
        RarBlock(rar, 0x7B, 0x4000, []);
        return rar.ToArray();
    }

    private static void RarBlock(MemoryStream rar, byte type, ushort flags, byte[] body)
    {
        var head = new MemoryStream();
        var w = new BinaryWriter(head);
        w.Write(type);
        w.Write(flags);
        // The size counts the seven head bytes (2 CRC, 1 type, 2 flags, 2 size) plus the body, so
        // a six-byte body gives 13.
        w.Write((ushort)(7 + body.Length));
        w.Write(body);
        var bytes = head.ToArray();
        // Only the low 16 bits of the CRC-32 over type, flags, size and body are kept, and they
        // are written ahead of those bytes.
        rar.Write(BitConverter.GetBytes((ushort)Crc32.Compute(bytes, 0, bytes.Length)));
        rar.Write(bytes);
    }

    public static byte[] FreeArc(params (string Name, byte[] Data)[] files)
    {
        var arc = new MemoryStream();
        arc.Write("ArC\u0001"u8);
        // The writer leaves arc open, and disposing it writes the tar's closing records, so
        // ToArray must come after the using block.
        using (var tar = new TarWriter(arc, leaveOpen: true))
        {
            foreach (var (name, data) in files)
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(data) });
        }
        return arc.ToArray();
    }

    public static byte[] ExtractBin()
    {
        var zip = new MemoryStream();
        // The zip's central directory is written when the archive is disposed, so the array is
        // taken after the using.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            archive.CreateEntryFromFile(Path.Combine(AppContext.BaseDirectory, "arc.exe"), "arc.exe");
        return zip.ToArray();
    }
}
