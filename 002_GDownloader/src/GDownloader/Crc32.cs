/*
 * Computes the reflected CRC-32 that uses polynomial 0xEDB88320, either over a byte range or over
 * a whole file split into parallel slices. Compute runs the table-driven byte loop and can
 * continue from an earlier CRC. ComputeParallel gives each slice its own stream and CRC, then
 * merges the results left to right with Combine. Combine uses GF(2) matrix squaring and needs only
 * the second slice's length.
 */
using System.Buffers;
using System.IO;
using System.Threading.Tasks;

namespace GDownloader;

public static class Crc32
{
    /// <summary>
    /// This is the bit-reversed form of the CRC-32 polynomial, so the table and the byte loop both
    /// shift right.
    /// </summary>
    private const uint POLY = 0xedb88320;
    private const int BLOCK_SIZE = 1024 * 1024 * 8; // 8MB per chunk

    private static readonly uint[] Table = GenerateTable();

    private static uint[] GenerateTable()
    {
        var temp = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var crc = i;
            for (var j = 0; j < 8; j++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ POLY : crc >> 1;
            temp[i] = crc;
        }

        return temp;
    }

    // compute CRC for a given data.
    public static uint Compute(byte[] data, int offset, int count)
    {
        return Compute(0, data, offset, count);
    }

    // compute CRC for a given data appended to an existing CRC.
    public static uint Compute(uint currentCrc, byte[] data, int offset, int count)
    {
        // Inverting on entry and on exit lets the result be chained: Compute(Compute(0, a), b)
        // equals the CRC of a followed by b. Passing 0 starts from the standard all-ones register.
        var crc = ~currentCrc;
        var cnt = offset + count;
        for (var i = offset; i < cnt; i++)
            crc = (crc >> 8) ^ Table[(crc ^ data[i]) & 0xFF];

        return ~crc;
    }

    public static uint ComputeParallel(string path, int threadCount)
    {
        var fileInfo = new FileInfo(path);
        var fileSize = fileInfo.Length;
        // threadCount must be at least 1, because 0 throws DivideByZeroException. Example: a
        // 10-byte file with 3 threads gives slices [0,3), [3,6) and [6,10), with the remainder
        // going to the last slice.
        var chunkSize = fileSize / threadCount;
        var remainder = fileSize % threadCount;

        var crcParts = new uint[threadCount];
        var lenParts = new long[threadCount];

        Parallel.For(0, threadCount, i =>
        {
            var start = i * chunkSize;
            var end = i == threadCount - 1 ? start + chunkSize + remainder : start + chunkSize;
            var length = end - start;
            lenParts[i] = length;

            // When the file is smaller than threadCount, the leading slices are empty and get CRC
            // 0 and length 0. Combine with length 0 leaves crc1 unchanged, so these slices drop
            // out of the result.
            if (length <= 0)
            {
                crcParts[i] = 0;
                return;
            }

            // Each worker opens its own stream, so seeks and reads never share a file position.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BLOCK_SIZE,
                       FileOptions.SequentialScan))
            {
                fs.Seek(start, SeekOrigin.Begin);
                var currentCrc = 0u;

                var chunkBuffer = new byte[BLOCK_SIZE];
                var remaining = length;

                while (remaining > 0)
                {
                    var toRead = (int)Math.Min(BLOCK_SIZE, remaining);
                    var read = fs.Read(chunkBuffer, 0, toRead);
                    if (read <= 0) break;

                    currentCrc = Compute(currentCrc, chunkBuffer, 0, read);
                    remaining -= read;
                }

                crcParts[i] = currentCrc;
            }
        });

        // combine all the partial CRC together.
        var finalCrc = crcParts[0];
        // The merge must go in slice order, because Combine shifts the running CRC forward by the
        // next slice's length.
        for (var i = 1; i < threadCount; i++)
        {
            finalCrc = Combine(finalCrc, crcParts[i], lenParts[i]);
        }

        return finalCrc;
    }

    /// <summary>
    /// Multiplies a 32x32 bit matrix, stored one column per word, by vec by XOR-ing the columns
    /// whose bits are set in vec.
    /// </summary>
    private static uint gf2_matrix_times(uint[] matrix, uint vec)
    {
        uint sum = 0;
        var i = 0;
        while (vec != 0)
        {
            if ((vec & 1) == 1) sum ^= matrix[i];
            vec >>= 1;
            i++;
        }

        return sum;
    }

    private static void gf2_matrix_square(uint[] square, uint[] mat)
    {
        for (var i = 0; i < 32; i++)
        {
            square[i] = gf2_matrix_times(mat, mat[i]);
        }
    }

    /// <summary>
    /// Advances crc1 as if crc2Length zero bytes followed it, then XORs in crc2. The result is the
    /// CRC of the first block followed by the second.
    /// </summary>
    private static uint Combine(uint crc1, uint crc2, long crc2Length)
    {
        var even = new uint[32];
        var odd = new uint[32];

        // odd starts as the operator for one zero bit. The two squarings below turn it into the
        // operators for two bits and then four bits.
        odd[0] = POLY;
        var row = 1U;
        for (var i = 1; i < 32; i++)
        {
            odd[i] = row;
            row <<= 1;
        }

        gf2_matrix_square(even, odd);
        gf2_matrix_square(odd, even);

        var len = (ulong)crc2Length;

        // The first squaring in the loop gives the one-byte operator, and each later squaring
        // doubles the distance. Each set bit of the length applies the matching power.
        do
        {
            gf2_matrix_square(even, odd);
            if ((len & 1) == 1) crc1 = gf2_matrix_times(even, crc1);
            len >>= 1;
            if (len == 0) break;

            gf2_matrix_square(odd, even);
            if ((len & 1) == 1)
                crc1 = gf2_matrix_times(odd, crc1);
            len >>= 1;
        } while (len != 0);

        crc1 ^= crc2;
        return crc1;
    }
}
