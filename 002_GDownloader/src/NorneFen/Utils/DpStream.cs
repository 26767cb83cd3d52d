using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace NorneFen.Utils
{
    /// <summary>
    /// Wraps a file or memory stream and adds readers and writers for numbers, strings and bit
    /// fields. Overloads without an Endian argument use the Endian property, and the others use the
    /// byte order passed in.
    /// </summary>
    public class DpStream : Stream
    {
        private readonly Stream baseStream;
        private Endian streamEndian;
        private readonly string name;

        #region Variables and properties
        /// <summary>
        /// Counts the bits queued in bitArray that have not yet been handed out by ReadBits or
        /// emitted as a byte by WriteBits. Reads and writes share this one queue, so switching
        /// between them needs ResetBits or writePendingBits in between.
        /// </summary>
        public int bitsLeft;
        /// <summary>
        /// Queued bits are kept most significant first, and First is always the next bit to consume
        /// or emit.
        /// </summary>
        private LinkedList<bool> bitArray = new();

        public DpStream(string path, FileMode fileMode, FileAccess fileAccess = FileAccess.ReadWrite, FileShare fileShare = FileShare.ReadWrite)
        {
            // The path is kept only so that Name can return it.
            name = path;

            // If the requested access fails with an IOException, such as a sharing violation, the
            // file is reopened read-only. The stream can then be unwritable even when write access
            // was asked for, so check CanWrite.
            try
            {
                baseStream = File.Open(path, fileMode, fileAccess, fileShare);
            }
            catch (IOException)
            {
                baseStream = File.Open(path, fileMode, FileAccess.Read, FileShare.Read);
            }
        }

        /// <summary>
        /// Only the memory-backed constructors make ToArray usable, and only the path constructor
        /// makes Name usable.
        /// </summary>
        public DpStream() => baseStream = new MemoryStream();

        public DpStream(byte[] buffer) => baseStream = new MemoryStream(buffer);

        /// <summary>
        /// The size sets the initial capacity, not the length, so Length stays 0 until something is
        /// written.
        /// </summary>
        public DpStream(uint size) => baseStream = new MemoryStream((int)size);

        /// <summary>
        /// This wraps a slice of the caller's buffer. A MemoryStream built this way cannot grow, so
        /// writing past count bytes throws NotSupportedException.
        /// </summary>
        public DpStream(byte[] buffer, int index, int count) => baseStream = new MemoryStream(buffer, index, count);

        public override bool CanRead => baseStream.CanRead;

        public override bool CanSeek => baseStream.CanSeek;

        public override bool CanWrite => baseStream.CanWrite;

        /// <summary>
        /// A byte swap happens only for Endian.Big, and any other value keeps the order
        /// BitConverter produces. Big therefore assumes a little-endian host, which is the case on
        /// the usual .NET targets.
        /// </summary>
        public Endian Endian
        {
            get { return streamEndian; }
            set { streamEndian = value; }
        }

        public override void Flush() => baseStream.Flush();

        public override long Length => baseStream.Length;

        /// <summary>
        /// This is only valid for file-backed streams, and memory-backed ones throw.
        /// </summary>
        public string Name
        {
            get
            {
                if (baseStream is FileStream)
                    return name;
                else
                    throw new InvalidOperationException("Stream is not FileStream.");
            }
        }

        public override long Position
        {
            get => baseStream.Position;
            // The setter goes through Seek, so it is bound by the base stream's seek rules.
            set { Seek(value, SeekOrigin.Begin); }
        }

        /// <summary>
        /// The count is clamped so a read never asks past Length. For example, with Length 10,
        /// Position 8 and count 4, only 2 bytes are read. The typed readers below then leave the
        /// unfilled tail of their buffer at zero.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (Position + count > Length)
            {
                count = (int)(Length - Position);
            }

            return baseStream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin) => baseStream.Seek(offset, origin);

        public override void SetLength(long value) => baseStream.SetLength(value);

        public override void Write(byte[] buffer, int offset, int count) => baseStream.Write(buffer, offset, count);


        #region Reader Functions

        /// <summary>
        /// Returns the next bitCount bits, most significant first, and pulls whole bytes only when
        /// the queue runs short. Leftover bits stay queued for the next call. For example, byte
        /// 0xB4 (10110100) with bitCount 3 gives 101 = 5 and leaves 10100 queued.
        /// </summary>
        public int ReadBits(int bitCount)
        {
            int value = 0;

            // The queue is refilled one whole byte at a time until it holds at least bitCount
            // bits.
            while (bitsLeft < bitCount)
            {
                List<bool> list = GetBits((byte)ReadByte());

                for (int i = 0; i < list.Count; i++)
                {
                    bitArray.AddLast(list[i]);
                }

                bitsLeft += 8;
            }

            // i is the weight of the bit being taken, so the first queued bit is worth
            // 2^(bitCount-1).
            for (int i = bitCount - 1; i >= 0; i--)
            {
                bool bit = bitArray.First();
                bitArray.RemoveFirst();

                if (bit)
                {
                    value += (int)Math.Pow(2, i);
                }

                bitsLeft--;
            }

            return value;
        }
        #endregion

        #region Writer Functions

        /// <summary>
        /// Appends the low bitCount bits of value, most significant first, and writes every
        /// completed byte immediately. Fewer than 8 leftover bits stay queued. For example,
        /// WriteBits(5,3) followed by WriteBits(20,5) queues 101 then 10100 and writes one byte
        /// 0xB4.
        /// </summary>
        public void WriteBits(int value, int bitCount)
        {
            BitArray bitArr = GetBits(value);
            // TruncateBits takes the low bits least significant first, and the reverse below
            // restores most-significant-first order. A bitCount above 32 throws
            // IndexOutOfRangeException.
            List<bool> list = TruncateBits(bitArr, bitCount);

            list = list.Reverse<bool>().ToList<bool>();

            // This is counted before the flush loop, which relies on bitsLeft matching the queue
            // length.
            bitsLeft += bitCount;

            for (int i = 0; i < bitCount; i++)
            {
                bitArray.AddLast(list[i]);
            }

            while (bitsLeft >= 8)
            {
                byte b = 0;

                // The first queued bit becomes bit 7 of the output byte, which matches the order
                // ReadBits uses.
                for (int i = 7; i >= 0; i--)
                {
                    bool bit = bitArray.First();
                    bitArray.RemoveFirst();

                    if (bit)
                    {
                        b += (byte)Math.Pow(2, i);
                    }
                }

                WriteByte(b);

                bitsLeft -= 8;
            }
        }

        /// <summary>
        /// Resets the bitMaster and the bit counter, should be used after a pending bits has
        /// been written.
        /// </summary>
        public void ResetBits()
        {
            // Queued bits are dropped here, not written, so call writePendingBits first to keep
            // them.
            bitArray.Clear();
            bitsLeft = 0;
        }

        /// <summary>
        /// Flushes a partial byte padded with zero bits on the right. For example, with 101 queued
        /// the value is 5, shifted left by 5 to give 0xA0. Nothing is written when no bits are
        /// pending.
        /// </summary>
        public void writePendingBits()
        {
            if (bitsLeft == 0)
                return;

            byte value = 0;

            for (int i = bitArray.Count - 1; i >= 0; i--)
            {
                bool bit = bitArray.First();
                bitArray.RemoveFirst();

                if (bit)
                    value += (byte)Math.Pow(2, i);
            }

            // This left-aligns the leftover bits so they occupy the high end of the byte, as they
            // would in a full byte.
            value <<= 8 - bitsLeft;
            WriteByte(value);

            bitArray.Clear();
            bitsLeft = 0;
        }
        #endregion

        #region Private Functions

        /// <summary>
        /// BitArray indexes a byte least significant bit first, so the list is reversed to put the
        /// most significant bit first. For example, 0xB4 gives 1,0,1,1,0,1,0,0.
        /// </summary>
        private List<bool> GetBits(byte b)
        {
            List<bool> bits = new List<bool>(8);
            BitArray array = new BitArray(new byte[] { b });

            for (int i = 0; i < array.Length; i++)
            {
                bits.Add(array[i]);
            }

            bits.Reverse();

            return bits;
        }

        /// <summary>
        /// Reverses the 32 bits in place so that index 0 holds the most significant bit and index
        /// 31 the least significant.
        /// </summary>
        private BitArray GetBits(int b)
        {
            BitArray bits = new BitArray(new int[] { b });

            int length = bits.Length;
            int mid = length / 2;

            for (int i = 0; i < mid; i++)
            {
                bool bit = bits[i];
                bits[i] = bits[length - i - 1];
                bits[length - i - 1] = bit;
            }

            return bits;
        }

        /// <summary>
        /// Walks from the end of the array toward the front. For arrays from GetBits(int) this
        /// yields the low bits, least significant first. It throws when length exceeds the array
        /// length and returns an empty list for length 0.
        /// </summary>
        private List<bool> TruncateBits(BitArray bitArray, int length)
        {
            if (bitArray.Length < length)
                throw new IndexOutOfRangeException();

            List<bool> result = new List<bool>();

            int count = 0;
            int i = bitArray.Length - 1;

            while (count < length)
            {
                result.Add(bitArray[i]);

                count++;
                i--;
            }

            return result;
        }
        #endregion
        #endregion

        #region Database specific functions

        #region User Defined

        /// <summary>
        /// The width follows the running process, not the data: 8 bytes in a 64-bit process and 4
        /// in a 32-bit one. The result is boxed as ulong or uint, so callers must unbox the
        /// matching type.
        /// </summary>
        public object ReadUIntPtr()
        {
            if (IntPtr.Size == 8)
            {
                return ReadUInt64();
            }
            else
            {
                return ReadUInt32();
            }
        }

        /// <summary>
        /// The same width rule applies here, boxed as long or int.
        /// </summary>
        public object ReadIntPtr()
        {
            if (IntPtr.Size == 8)
            {
                return ReadInt64();
            }
            else
            {
                return ReadInt32();
            }
        }
        #endregion

        #region sbyte (Signed 1 Byte)

        /// <summary>
        /// Reads a 1 byte signed integer from the stream
        /// </summary>
        /// <returns>1 byte signed integer (sbyte)</returns>
        public sbyte ReadSbyte() => (sbyte)(byte)ReadByte();

        #endregion

        #region signed short (Signed 2 Byte)

        /// <summary>
        /// Reads a 2 byte signed integer from the stream using baseStream's default endianness
        /// </summary>
        /// <returns>2 byte signed integer (short)</returns>
        public short ReadInt16()
        {
            byte[] buffer = new byte[2];
            Read(buffer, 0, buffer.Length);

            // BitConverter decodes in host order, so the swap below is what turns it into
            // big-endian.
            var returnVal = BitConverter.ToInt16(buffer, 0);

            if (streamEndian == Endian.Big)
            {
                return returnVal.SwapEndian();
            }
            else
            {
                return returnVal;
            }
        }

        /// <summary>
        /// Reads a 2 byte signed integer from the stream and changes endianness
        /// </summary>
        /// <returns>2 byte signed integer (short)</returns>
        public short ReadInt16(Endian endian)
        {
            byte[] buffer = new byte[2];
            Read(buffer, 0, buffer.Length);

            var returnVal = BitConverter.ToInt16(buffer, 0);

            if (endian == Endian.Big)
            {
                return returnVal.SwapEndian();
            }
            else
            {
                return returnVal;
            }
        }

        /// <summary>
        /// Writes a 2 byte signed integer from the stream using baseStream's default endianness
        /// </summary>
        /// <param name="value">Value to write, 2 byte signed integer (short) form</param>
        public void WriteInt16(short value)
        {
            // The value is swapped before GetBytes so the bytes come out in the chosen order. For
            // example, 0x1234 with Big is written as 12 34.
            if (streamEndian == Endian.Big) value = value.SwapEndian();
            byte[] buffer = BitConverter.GetBytes(value);
            WriteBytes(buffer);
        }

        /// <summary>
        /// Writes a 2 byte signed integer from the stream and changes endianness
        /// </summary>
        /// <param name="value">Value to write, 2 byte signed integer (short) form</param>
        public void WriteInt16(short value, Endian endian)
        {
            if (endian == Endian.Big) value = value.SwapEndian();
            byte[] buffer = BitConverter.GetBytes(value);
            WriteBytes(buffer);
        }


        #region unsigned short (UnSigned 2 Byte)
        /// <summary>
        /// Reads a 2 byte unsigned integer from the stream using baseStream's default endianness
        /// </summary>
        /// <returns>2 byte unsigned integer (ushort)</returns>
        public ushort ReadUInt16()
        {
            byte[] buffer = new byte[2];
            Read(buffer, 0, buffer.Length);

            var returnVal = BitConverter.ToUInt16(buffer, 0);

            if (streamEndian == Endian.Big)
            {
                return returnVal.SwapEndian();
            }
            else
            {
                return returnVal;
            }
        }

        /// <summary>
        /// Reads a 2 byte unsigned integer from the stream and changes endianness
        /// </summary>
        /// <returns>2 byte unsigned integer (ushort)</returns>
        public ushort ReadUInt16(Endian endian)
        {
            byte[] buffer = new byte[2];
            Read(buffer, 0, buffer.Length);

            ushort returnVal = BitConverter.ToUInt16(buffer, 0);

            if (endian == Endian.Big)
            {
                return returnVal.SwapEndian();
            }
            else
            {
                return returnVal;
            }
        }

        /// <summary>
        /// Peeks a byte from the buffer.  Unlike Read, Peek does not advance the position of the stream.
        /// </summary>
        /// <returns>A byte.</returns>
        public int PeekByte()
        {
            // Peeks need a seekable base stream, because the position is saved and written back
            // around the read.
            long position = baseStream.Position;
            int returnVal = ReadByte();
            baseStream.Position = position;

            return returnVal;
        }

        /// <summary>
        /// Peeks a 2 byte signed integer from the buffer. Unlike Read, Peek does not advance the position of the stream.
        /// </summary>
        /// <returns>A 2 byte signed integer.</returns>
        public int PeekInt16()
        {
            // The value is returned as int but sign-extended from short, so bytes FF FF peek as
            // -1, not 65535.
            long position = baseStream.Position;

            /// Get data
            byte[] buffer = new byte[2];
            Read(buffer, 0, buffer.Length);

            short returnVal = BitConverter.ToInt16(buffer, 0);

            if (streamEndian == Endian.Big)
            {
                returnVal = returnVal.SwapEndian();
            }
            baseStream.Position = position;

            return returnVal;
        }

        /// <summary>
        /// Peeks a 2 byte unsigned integer from the buffer. Unlike Read, Peek does not advance the position of the stream.
        /// </summary>
        /// <returns>A 2 byte unsigned integer.</returns>
        public ushort PeekUInt16()
        {
            long position = baseStream.Position;

            /// Get data
            byte[] buffer = new byte[2];
            Read(buffer, 0, buffer.Length);

            ushort returnVal = BitConverter.ToUInt16(buffer, 0);

            if (streamEndian == Endian.Big)
            {
                returnVal = returnVal.SwapEndian();
            }
            baseStream.Position = position;

            return returnVal;
        }
        
        /// <summary>
        /// Writes a 2 byte unsigned integer from the stream using baseStream's default endianness
        /// </summary>
        /// <param name="value">Value to write, 2 byte unsigned integer (ushort) form</param>
        public void WriteUInt16(ushort value) => WriteInt16((short)value);

        /// <summary>
        /// Writes a 2 byte unsigned integer from the stream and changes endianness
        /// </summary>
        /// <param name="value">Value to write, 2 byte unsigned integer (ushort) form</param>
        public void WriteUInt16(ushort value, Endian endian) => WriteInt16((short)value, endian);
        #endregion
        #endregion

        #region signed int (Signed 4 Byte)

        /// <summary>
        /// Reads a 4 byte signed integer from the stream using baseStream's default endianness
        /// </summary>
        /// <returns>4 byte signed integer (int) form</returns>
        public int ReadInt32()
        {
            byte[] buffer = new byte[4];
            Read(buffer, 0, buffer.Length);

            int returnVal = BitConverter.ToInt32(buffer, 0);

            if (streamEndian == Endian.Big)
            {
                return returnVal.SwapEndian();
            }
            else
            {
                return returnVal;
            }
        }

        /// <summary>
        /// Reads a 4 byte signed integer from the stream and changes endianness
        /// </summary>
        /// <returns>4 byte signed integer (int) form</returns>
        public int ReadInt32(Endian endian)
        {
            byte[] buffer = new byte[4];
            Read(buffer, 0, buffer.Length);

            int returnVal = BitConverter.ToInt32(buffer, 0);

            if (endian == Endian.Big)
            {
                return returnVal.SwapEndian();
            }
            else
            {
                return returnVal;
            }
        }

        public int PeekInt32()
        {
            long position = baseStream.Position;

            /// Get data
            byte[] buffer = new byte[4];
            Read(buffer, 0, buffer.Length);

            var returnVal = BitConverter.ToInt32(buffer, 0);

            if (streamEndian == Endian.Big)
            {
                returnVal = returnVal.SwapEndian();
            }
            baseStream.Position = position;

            return returnVal;
        }

        /// <summary>
        /// The position is restored before the swap, and the swap does not touch the stream.
        /// </summary>
        public int PeekInt32(Endian endian)
        {
            long position = baseStream.Position;

            /// Get data
            byte[] buffer = new byte[4];
            Read(buffer, 0, buffer.Length);

            var returnVal = BitConverter.ToInt32(buffer, 0);

            baseStream.Position = position;

            if (endian == Endian.Big)
            {
                return returnVal.SwapEndian();
            }
            else
            {
                return returnVal;
            }
        }

        /// <summary>
        /// Peeks a 4 byte unsigned integer from the buffer. Unlike Read, Peek does not advance the position of the stream.
        /// </summary>
        /// <returns>A 4 byte unsigned integer.</returns>
        public uint PeekUInt32()
        {
            long position = baseStream.Position;

            /// Get data
            byte[] buffer = new byte[4];
            Read(buffer, 0, buffer.Length);

            var returnVal = BitConverter.ToUInt32(buffer, 0);

            if (streamEndian == Endian.Big)
            {
                returnVal = returnVal.SwapEndian();
            }
            baseStream.Position = position;

            return returnVal;
        }

        /// <summary>
        /// Peeks a 4 byte unsigned integer from the buffer. Unlike Read, Peek does not advance the position of the stream.
        /// </summary>
        /// <returns>A 4 byte unsigned integer.</returns>
        public uint Peekuint(Endian endian)
        {
            long position = baseStream.Position;

            /// Get data
            byte[] buffer = new byte[4];
            Read(buffer, 0, buffer.Length);

            var returnVal = BitConverter.ToUInt32(buffer, 0);

            baseStream.Position = position;

            if (endian == Endian.Big)
            {
                return returnVal.SwapEndian();
            }

            return returnVal;
        }

        /// <summary>
        /// Peeks a 8 byte signed integer from the buffer. Unlike Read, Peek does not advance the position of the stream.
        /// </summary>
        /// <returns>A 8 byte signed integer.</returns>

        public long PeekInt64()
        {
            long position = baseStream.Position;

            /// Get data
            byte[] buffer = new byte[8];
            Read(buffer, 0, buffer.Length);

            var returnVal = BitConverter.ToInt64(buffer, 0);

            if (streamEndian == Endian.Big)
            {
                returnVal = returnVal.SwapEndian();
            }
            baseStream.Position = position;

            return returnVal;
        }

        /// <summary>
        /// Peeks a 8 byte unsigned integer. Unlike Read, Peek does not advance the position of the stream.
        /// </summary>
        /// <returns>A 8 byte unsigned integer.</returns>
        public ulong PeekUInt64()
        {
            long position = baseStream.Position;

            /// Get data
            byte[] buffer = new byte[8];
            Read(buffer, 0, buffer.Length);
            var returnVal = BitConverter.ToUInt64(buffer, 0);

            if (streamEndian == Endian.Big)
            {
                returnVal = returnVal.SwapEndian();
            }
            baseStream.Position = position;

            return returnVal;
        }

        /// <summary>
        /// Writes a 4 byte signed integer from the stream using baseStream's default endianness
        /// </summary>
        /// <param name="value">Value to write, 4 byte signed integer (int) form</param>
        public void WriteInt32(int value)
        {
            if (streamEndian == Endian.Big)
            {
                value = value.SwapEndian();
            }
            byte[] buffer = BitConverter.GetBytes(value);
            WriteBytes(buffer);
        }

        /// <summary>
        /// Writes a 4 byte signed integer from the stream and changes endianness
        /// </summary>
        /// <param name="value">Value to write, 4 byte signed integer (int) form</param>
        public void WriteInt32(int value, Endian endian)
        {
            if (endian == Endian.Big)
            {
                value = value.SwapEndian();
            }
            byte[] buffer = BitConverter.GetBytes(value);
            WriteBytes(buffer);
        }
        #endregion

        #region unsigned int (Unsigned 4 Byte)

        /// <summary>
        /// Reads a 4 byte unsigned integer from the stream using baseStream's default endianness
        /// </summary>
        /// <returns>4 byte unsigned integer (uint)</returns>
        public uint ReadUInt32()
        {
            byte[] buffer = new byte[4];
            Read(buffer, 0, buffer.Length);

            uint returnVal = BitConverter.ToUInt32(buffer, 0);

            if (streamEndian == Endian.Big)
            {
                return returnVal.SwapEndian();
            }
            else
            {
                return returnVal;
            }
        }

        /// <summary>
        /// Reads a 4 byte unsigned integer from the stream and changes endianness
        /// </summary>
        /// <returns>4 byte unsigned integer (uint)</returns>
        public uint ReadUInt32(Endian endian)
        {
            byte[] buffer = new byte[4];
            Read(buffer, 0, buffer.Length);

            var returnVal = BitConverter.ToUInt32(buffer, 0);

            if (endian == Endian.Big)
            {
                return returnVal.SwapEndian();
            }
            else
            {
                return returnVal;
            }
        }

        /// <summary>
        /// Writes a 4 byte unsigned integer from the stream using baseStream's default endianness
        /// </summary>
        /// <param name="value">Value to write, 4 byte unsigned integer (uint) form</param>
        public void WriteUInt32(uint value) => WriteInt32((int)value);

        /// <summary>
        /// Writes a 4 byte unsigned integer from the stream and changes endianness
        /// </summary>
        /// <param name="value">Value to write, 4 byte unsigned integer (uint) form</param>
        public void WriteUInt32(uint value, Endian endian) => WriteInt32((int)value, endian);
        #endregion

        #region signed long (Signed 8 byte)

        /// <summary>
        /// Reads a 8 byte signed integer from the stream using baseStream's default endianness
        /// </summary>
        /// <returns>8 byte signed integer (long) form</returns>
        public long ReadInt64()
        {
            byte[] buffer = new byte[8];
            Read(buffer, 0, buffer.Length);

            long returnVal = BitConverter.ToInt64(buffer, 0);

            if (streamEndian == Endian.Big)
            {
                return returnVal.SwapEndian();
            }
            else
            {
                return returnVal;
            }
        }

        /// <summary>
        /// Reads a 8 byte signed integer from the stream and changes endianness
        /// </summary>
        /// <returns>8 byte signed integer (long) form</returns>
        public long ReadInt64(Endian endian)
        {
            byte[] buffer = new byte[8];
            Read(buffer, 0, buffer.Length);

            long returnVal = BitConverter.ToInt64(buffer, 0);

            if (endian == Endian.Big)
            {
                return returnVal.SwapEndian();
            }
            else
            {
                return returnVal;
            }
        }

        /// <summary>
        /// Writes a 8 byte signed integer from the stream using baseStream's default endianness
        /// </summary>
        /// <param name="value">Value to write, 8 byte signed integer (long) form</param>
        public void WriteInt64(long value)
        {
            if (streamEndian == Endian.Big)
            {
                value = value.SwapEndian();
            }
            byte[] buffer = BitConverter.GetBytes(value);
            WriteBytes(buffer);
        }

        /// <summary>
        /// Writes a 8 byte signed integer from the stream and changes endianness
        /// </summary>
        /// <param name="value">Value to write, 8 byte signed integer (long) form</param>
        public void WriteInt64(long value, Endian endian)
        {
            if (endian == Endian.Big)
            {
                value = value.SwapEndian();
            }
            byte[] buffer = BitConverter.GetBytes(value);
            WriteBytes(buffer);
        }
        #endregion

        #region unsigned long (unsigned 8 byte)

        /// <summary>
        /// Reads a 8 byte unsigned integer from the stream using baseStream's default endianness
        /// </summary>
        /// <returns>8 byte unsigned integer (ulong)</returns>
        public ulong ReadUInt64()
        {
            byte[] buffer = new byte[8];
            Read(buffer, 0, buffer.Length);

            ulong returnVal = BitConverter.ToUInt64(buffer, 0);

            if (streamEndian == Endian.Big)
            {
                return returnVal.SwapEndian();
            }
            else
            {
                return returnVal;
            }
        }

        /// <summary>
        /// Reads a 8 byte unsigned integer from the stream and changes endianness
        /// </summary>
        /// <returns>8 byte unsigned integer (ulong)</returns>
        public ulong ReadUInt64(Endian endian)
        {
            byte[] buffer = new byte[8];
            Read(buffer, 0, buffer.Length);

            ulong returnVal = BitConverter.ToUInt64(buffer, 0);

            if (endian == Endian.Big)
            {
                return returnVal.SwapEndian();
            }
            else
            {
                return returnVal;
            }
        }

        /// <summary>
        /// Writes a 8 byte unsigned integer from the stream using baseStream's default endianness
        /// </summary>
        /// <param name="value">Value to write, unsigned long (uLong) form</param>
        public void WriteUInt64(ulong value) => WriteInt64((long)value);

        /// <summary>
        /// Writes a 8 byte unsigned integer from the stream and changes endianness
        /// </summary>
        /// <param name="value">Value to write, unsigned long (uLong) form</param>
        public void WriteUInt64(ulong value, Endian endian) => WriteInt64((long)value, endian);
        #endregion

        #region Float (4 bytes)

        /// <summary>
        /// Reads a single precision floating point value (stored in 4 bytes) from the stream using baseStream's default endianness
        /// </summary>
        /// <returns>Single precision floating point value after conversion</returns>
        public float ReadSingle()
        {
            byte[] buffer = new byte[4];
            Read(buffer, 0, buffer.Length);

            float returnVal = BitConverter.ToSingle(buffer, 0);

            if (streamEndian == Endian.Big)
            {
                return returnVal.SwapEndian();
            }
            else
            {
                return returnVal;
            }
        }

        /// <summary>
        /// Reads a single precision floating point value (stored in 4 bytes) from the stream and changes endianness
        /// </summary>
        /// <returns>Single precision floating point value after conversion</returns>
        public float ReadSingle(Endian endian)
        {
            byte[] buffer = new byte[4];
            Read(buffer, 0, buffer.Length);

            float returnVal = BitConverter.ToSingle(buffer, 0);

            if (endian == Endian.Big)
            {
                return returnVal.SwapEndian();
            }
            else
            {
                return returnVal;
            }
        }

        /// <summary>
        /// Writes a single precision floating point value (stored in 4 bytes) from the stream using baseStream's default endianness
        /// </summary>
        /// <param name="value">Value to write, Single precision floating point (float) form</param>
        public void WriteSingle(float value)
        {
            if (streamEndian == Endian.Big)
            {
                value = value.SwapEndian();
            }
            byte[] buffer = BitConverter.GetBytes(value);
            WriteBytes(buffer);
        }

        /// <summary>
        /// Writes a single precision floating point value (stored in 4 bytes) from the stream and changes endianness
        /// </summary>
        /// <param name="value">Value to write, Single precision floating point (float) form</param>
        public void WriteSingle(float value, Endian endian)
        {
            if (endian == Endian.Big)
            {
                value = value.SwapEndian();
            }
            byte[] buffer = BitConverter.GetBytes(value);
            WriteBytes(buffer);
        }
        #endregion

        #region 7 Bit Encoded Int

        /// <summary>
        /// Reads a 4 byte integer from the stream from 7 bit encoding (Only uses the first 7 bits of the byte).  This is the same format that the BinaryReader uses and will obtain identical values.
        /// </summary>
        /// <returns></returns>
        public int Read7BitEncodedInt()
        {
            // Each byte carries 7 value bits, low groups first, and a set high bit means another
            // byte follows. For example, bytes AC 02 give 0x2C | (0x02 << 7) = 300. The end of the
            // stream reads as 0, as ReadBytes leaves it, and ends the value.
            int returnValue = 0;
            byte bitMaxCount = 0;

            byte tempByte;
            do
            {
                tempByte = (byte)Math.Max(ReadByte(), 0);
                returnValue |= (tempByte & 0x7f) << bitMaxCount;
                bitMaxCount += 7;
            }
            while ((tempByte >> 7) != 0);

            return returnValue;
        }

        /// <summary>
        /// Writes a 4 byte integer from the stream from 7 bit encoding (Only uses the first 7 bits of the byte).  This is the same format that the BinaryWriter uses and will obtain identical values.
        /// </summary>
        /// <param name="value"></param>
        public void Write7BitEncodedInt(int value)
        {
            // The value is treated as unsigned, so any negative number takes five bytes; for
            // example, -1 is written as FF FF FF FF 0F. Zero still writes one byte, 00, because of
            // the do-while loop.
            uint tempValue = (uint)value;
            do
            {
                int tempByte = (int)(tempValue & 0x7f);
                tempValue >>= 7;
                if (tempValue > 0)
                {
                    tempByte |= 0x80;
                }
                WriteByte((byte)tempByte);
            }
            while (tempValue != 0);
        }
        #endregion

        #region Strings

        /// <summary>
        /// Navigates backwards in the file to divise the start of the string, and the final search result to
        /// get the name of the string
        /// </summary>
        /// <remarks>This function was used in est conversion to obtain the name of the string id from the body of text that followed it.
        /// It might prove useful if there is an unwanted separator or if the end of the string isn't marked by anything.</remarks>
        public void GoToStringStart()
        {
            // Steps back from just before the current position across bytes matching the pattern.
            // Position ends on the first byte of that run, just after the first non-matching byte
            // found, or at the start of the stream.
            long savePos = Position;

            // Go to the first character before the '\0' char
            if (Position == 0)
                return;
            Position--;

            bool isLetter = true;
            Regex regex = new Regex(@"^[a-zA-Z0-9_/.]*$");

            while (isLetter)
            {
                // Each byte is tested as a single char, so only letters, digits, '_', '/' and '.'
                // continue the walk.
                char value = (char)PeekByte();
                var matchLetter = regex.IsMatch(value.ToString());

                if (matchLetter)
                {
                    savePos = Position;
                    if (Position == 0)
                        break;
                    Position--;
                }
                else
                {
                    isLetter = false;
                    savePos = Position;
                    Position++;
                }
            }
        }

        /// <summary>
        /// Reads a string from the stream without regard to length, checks the length prior to parsing the string
        /// </summary>
        /// <returns>string</returns>
        public string ReadStringFixedLength()
        {
            // Get the length
            int length = ReadInt32();

            // Read string
            return ReadString(length);
        }

        /// <summary>
        /// Returns the bytes up to and including the terminating 0. A 0 byte at the cursor gives a
        /// one-element array, and the end of the stream reads as that 0.
        /// </summary>
        public byte[] ReadStringByte()
        {
            var stringBytes = new List<byte>();

            // Grab bytes until null has been found
            var currentByte = (byte)Math.Max(ReadByte(), 0);
            stringBytes.Add(currentByte);
            while (currentByte != 0)
            {
                currentByte = (byte)Math.Max(ReadByte(), 0);
                stringBytes.Add(currentByte);
            }

            return stringBytes.ToArray();
        }

        /// <summary>
        /// Builds size items in order, each reading its own bytes from this stream. A size of 0
        /// gives an empty list, and a negative size throws from the List constructor.
        /// </summary>
        public List<T> ReadList<T>(int size) where T : IDPDeserialize, new()
        {
            List<T> list = new(size);
            for (int i = 0; i < size; i++)
            {
                T item = new T();
                item.Deserialize(this);
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Reads a string from the stream and parses it based on the parameters given
        /// </summary>
        /// <param name="encoding">Encoding stored in the stream</param>
        /// <param name="length">Length of string in the file.</param>
        /// <remarks>The length will only be used for unicode if multiple strings exist.  Pass in 0 if it is the only string present</remarks>
        /// <returns>string</returns>
        public string ReadString(TextEncoding encoding = TextEncoding.ASCII, int length = 0)
        {
            // Create return string
            string toReturn = "";

            // Read in chars until the length of the buffer has been reached.
            switch (encoding)
            {
                // Only Unicode uses length. ASCII and UTF8 read up to the next 0 byte, and an
                // unlisted encoding value returns an empty string.
                case TextEncoding.Unicode:
                    toReturn = ReadStringUnicode(length);
                    break;
                case TextEncoding.ASCII:
                    toReturn = ReadStringASCII();
                    break;
                case TextEncoding.UTF8:
                    toReturn = ReadStringUTF8();
                    break;
            }
            return toReturn;

        }

        private string ReadStringASCII()
        {
            byte[] stringBytes = ReadStringByte();

            var toReturn = Encoding.ASCII.GetString(stringBytes);

            // This removes the terminator that ReadStringByte keeps.
            toReturn = toReturn.Trim('\0');

            return toReturn;
        }

        private string ReadStringUTF8()
        {
            byte[] stringBytes = ReadStringByte();

            var toReturn = Encoding.UTF8.GetString(stringBytes);

            toReturn = toReturn.Trim('\0');

            return toReturn;
        }

        /// <summary>
        /// Reads 2-byte code units in the stream's byte order until a 0 unit or until length units
        /// have been read. For example, length 3 from position 10 stops at 16. With length 0,
        /// endPosition stays 0, which Position never equals after a read, so only a 0 unit ends the
        /// string.
        /// </summary>
        private string ReadStringUnicode(int length, bool trailingNull = false)
        {
            // Get end position
            long endPosition = length;
            if (length != 0)
            {
                endPosition = Position + (length * 2);
            }

            // Create return string
            string toReturn = "";
            // The unit is read before the test, so a 0 unit is consumed but not appended.
            for (var value = ReadUInt16(); value != 0; value = ReadUInt16())
            {
                toReturn += (char)value;

                if (Position == endPosition)
                    break;
            }

            return toReturn;
        }

        /// <summary>
        /// Reads characters (ASCII encoding) and parses them into a string
        /// </summary>
        /// <param name="length">Length of the string to be read.</param>
        /// <remarks>This function will remove any char added in for string buffers.</remarks>
        /// <returns>string</returns>
        public string ReadString(int length) => Encoding.ASCII.GetString(ReadBytes(length)).Trim('\0');

        /// <summary>
        /// length counts bytes, not chars. trailingNull here trims 0 chars from both ends instead
        /// of expecting a terminator.
        /// </summary>
        public string ReadString(int length, bool trailingNull, System.Text.Encoding encoding)
        {
            // Read in chars until the length of the buffer has been reached.
            if (trailingNull)
            {
                return encoding.GetString(ReadBytes(length)).Trim('\0');
            }
            else
            {
                return encoding.GetString(ReadBytes(length));
            }
        }

        /// <summary>
        /// Writes a string to the stream allowing the encoding to be modified.
        /// </summary>
        /// <param name="value">String to write to the stream</param>
        /// <param name="trailingNull">Adds in a trailing null to the string</param>
        /// <param name="encoding">Encoding type to be used by the stream.</param>
        public void WriteString(string value, bool trailingNull, System.Text.Encoding encoding)
        {
            // No length prefix is written, and the terminator is a single 0 byte even for
            // multi-byte encodings.
            byte[] bytes = encoding.GetBytes(value);
            WriteBytes(bytes);
            if (trailingNull)
            {
                WriteByte(0);
            }
        }

        /// <summary>
        /// Writes a string to the stream
        /// </summary>
        /// <param name="value">String to write to the stream</param>
        /// <param name="trailingNull">Adds in a trailing null to the string</param>
        public void WriteString(string value, bool trailingNull = true)
        {
            // Encoding.ASCII replaces chars outside ASCII with '?'.
            byte[] bytes = Encoding.ASCII.GetBytes(value);
            WriteBytes(bytes);
            if (trailingNull)
            {
                WriteByte(0);
            }
        }

        /// <summary>
        /// Writes a string of fixed length to the stream
        /// </summary>
        /// <param name="value">String to write to the stream</param>
        /// <param name="length">Fixed length</param>
        /// <param name="initValue">Value used to fill up remaining space</param>
        public void WriteString(string value, int length, byte initValue = 0)
        {
            // Always writes the text plus a 0 byte, and length only adds padding, never truncates.
            // For example, "abc" with length 8 gives 61 62 63 00 followed by four initValue bytes,
            // while "abcdefgh" with length 8 gives 9 bytes.
            byte[] bytes = Encoding.ASCII.GetBytes(value);
            WriteBytes(bytes);

            // Place the null at the end
            WriteByte(0);

            // Write empty data for the rest of the buffer
            int remainingLength = length - (bytes.Length + 1);
            if (remainingLength > 0)
            {
                for (int i = 0; i < remainingLength; i++) WriteByte(initValue);
            }
        }
        #endregion

        #region Misc. Stream Functions

        /// <summary>
        ///  Skips ahead or backwards a certain amount of positions
        /// </summary>
        /// <param name="size">Negatives can be used to go back (Avoid 0)</param>
        public void Skip(long size) => Position += size;

        /// <summary>
        /// Go back a certain amount of positions
        /// </summary>
        /// <param name="size"></param>
        public void GoBack(long size) => Position -= size;
        #endregion

        #region Bytes functions
        /// <summary>
        /// Read in a set length of bytes from the stream
        /// </summary>
        /// <param name="length">Length to be read in</param>
        /// <returns>Array of bytes</returns>
        public byte[] ReadBytes(int length)
        {
            // Always returns length bytes, and any part past the end of the stream stays zero
            // because Read clamps.
            byte[] buffer = new byte[length];
            Read(buffer, 0, length);
            return buffer;
        }

        /// <summary>
        /// Read in a set length of bytes from the stream
        /// </summary>
        /// <param name="length">Length to be read in</param>
        /// <returns>Array of bytes</returns>
        public byte[] ReadBytes(uint length) => ReadBytes((int)length);

        /// <summary>
        /// Peeks at a set length of bytes from the stream
        /// </summary>
        /// <param name="length">Length to be peeked</param>
        /// <returns>Array of bytes</returns>
        public byte[] PeekBytes(int length)
        {
            long origPos = Position;
            byte[] retBytes = ReadBytes(length);
            Position = origPos;

            return retBytes;
        }

        /// <summary>
        /// Write bytes to the stream
        /// </summary>
        /// <param name="data">Bytes to be written</param>
        public void WriteBytes(byte[] data) => Write(data, 0, data.Length);

        /// <summary>
        /// Write fixed length bytes to the stream
        /// </summary>
        /// <param name="data">Bytes to be written</param>
        /// <param name="length">Fixed length, if original data is larger than this then an exception is thrown</param>

        public void WriteBytesFixed(byte[] data, int length)
        {
            // Pads with zero bytes up to length and throws when data is longer. For example, 3
            // bytes with length 8 writes 3 data bytes and then 5 zeros.
            if (length < data.Length)
            {
                throw new InvalidOperationException();
            }

            // Write bytes
            WriteBytes(data);

            // Create buffer
            WriteBytes(new byte[length - data.Length]);
        }
        #endregion

        #region Utility

        public byte[] ToArray()
        {
            // MemoryStream.ToArray copies the whole content regardless of Position.
            if (baseStream is MemoryStream)
            {
                return (baseStream as MemoryStream).ToArray();
            }
            else
            {
                throw new InvalidOperationException("Stream is not MemoryStream.");
            }
        }
        #endregion

        #region Writing Stream inside another stream
        /// <summary>
        /// Copies exactly size bytes in chunks of at most buffer bytes. Any read returning fewer
        /// bytes than asked throws EndOfStreamException, so input must fill each chunk in one call.
        /// </summary>
        public void WriteFromStream(Stream input, long size, int buffer)
        {
            var bytesLeft = size;
            byte[] bytes = new byte[buffer];

            while (bytesLeft > 0)
            {
                var read = (int)Math.Min(bytesLeft, bytes.Length);

                if (input.Read(bytes, 0, read) != read)
                    throw new EndOfStreamException();

                Write(bytes, 0, read);
                bytesLeft -= read;
            }
        }

        public void WriteFromStream(Stream input, long size)
        {
            // 0x40000 is 262144 bytes, a 256 KiB chunk size.
            WriteFromStream(input, size, 0x40000);
        }

        /// <summary>
        /// Reads from baseStream directly, not through the clamped Read. The copy is a new memory
        /// DpStream rewound to 0 that does not take over this stream's Endian.
        /// </summary>
        public DpStream ReadToMemoryStream(long size, int buffer)
        {
            var target = new DpStream();

            var bytesLeft = size;
            byte[] bytes = new byte[buffer];

            while (bytesLeft > 0)
            {
                var read = (int)Math.Min(bytesLeft, bytes.Length);

                if (baseStream.Read(bytes, 0, read) != read)
                    throw new EndOfStreamException();

                target.Write(bytes, 0, read);
                bytesLeft -= read;
            }
            target.Seek(0, SeekOrigin.Begin);
            return target;
        }

        public DpStream ReadToMemoryStream(long size)
        {
            // This uses the same 256 KiB chunk as WriteFromStream.
            return ReadToMemoryStream(size, 0x40000);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing this wrapper also closes the wrapped file or memory stream.
            baseStream.Close();
            baseStream.Dispose();
        }
        #endregion
        #endregion

        /// <summary>
        /// Selects how ReadString decodes. Unicode means 2-byte units read in the stream's byte
        /// order.
        /// </summary>
        public enum TextEncoding
        {
            ASCII,
            Unicode,
            UTF8
        }

        /// <summary>
        /// Implemented by the types ReadList builds. Items are read back to back, so Deserialize
        /// must consume exactly its own bytes.
        /// </summary>
        public interface IDPDeserialize
        {
            void Deserialize(DpStream stream);
        }
    }
}
