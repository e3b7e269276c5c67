using System;
using System.IO;
using System.Runtime.InteropServices;
using static System.Buffers.Binary.BinaryPrimitives;

namespace BigEditCS
{
    // Native memory holds it and all it owns, so the wrapper keeps it by pointer; at most 232 bytes.
    internal unsafe struct BigFile
    {
        public sbyte* m_fileName;
        public uint m_magic;
        public uint m_numEntries;
        public sbyte** m_names;
        public sbyte** m_data;
        public uint* m_sizes;
    }

    internal static unsafe class Module1
    {
        // The magic's 4 bytes read little-endian, as they are written back.
        private static readonly uint s_bigf = ReadUInt32LittleEndian("BIGF"u8);

        public static void* @new(uint size)
        {
            return (void*)Marshal.AllocHGlobal((int)size);
        }

        public static void delete(void* memory)
        {
            Marshal.FreeHGlobal((IntPtr)memory);
        }

        public static BigFile* BigFile_Construct(BigFile* big)
        {
            *big = default;
            big->m_magic = s_bigf;
            return big;
        }

        public static BigFile* BigFile_Construct(BigFile* big, sbyte* fileName)
        {
            BigFile_Construct(big);
            big->m_fileName = Copy(Name(fileName));
            string path = Marshal.PtrToStringAnsi((IntPtr)fileName);
            byte[] bytes = File.Exists(path) ? File.ReadAllBytes(path) : Array.Empty<byte>();
            uint magic = bytes.Length >= 16 ? ReadUInt32LittleEndian(bytes) : 0;
            if (magic != s_bigf && magic != ReadUInt32LittleEndian("BIG4"u8))
            {
                return big;
            }
            big->m_magic = magic;
            uint count = big->m_numEntries = ReadUInt32BigEndian(bytes.AsSpan(8));
            big->m_names = (sbyte**)@new(count * (uint)sizeof(sbyte*));
            big->m_data = (sbyte**)@new(count * (uint)sizeof(sbyte*));
            big->m_sizes = (uint*)@new(count * sizeof(uint));
            int pos = 16;
            for (uint i = 0; i < count; i++)
            {
                big->m_sizes[i] = ReadUInt32BigEndian(bytes.AsSpan(pos + 4));
                big->m_data[i] = Copy(bytes.AsSpan(ReadInt32BigEndian(bytes.AsSpan(pos)), (int)big->m_sizes[i]));
                ReadOnlySpan<byte> name = bytes.AsSpan(pos + 8);
                name = name.Slice(0, name.IndexOf((byte)0));
                big->m_names[i] = Copy(name);
                pos += 9 + name.Length;
            }
            return big;
        }

        public static void BigFile_Destruct(BigFile* big)
        {
            for (uint i = 0; i < big->m_numEntries; i++)
            {
                delete(big->m_names[i]);
                delete(big->m_data[i]);
            }
            delete(big->m_names);
            delete(big->m_data);
            delete(big->m_sizes);
            delete(big->m_fileName);
        }

        public static uint BigFile_GetNumEntries(BigFile* big)
        {
            return big->m_numEntries;
        }

        public static uint BigFile_GetSize(BigFile* big)
        {
            // 16-byte header; per entry 8 bytes, the name and its NUL, and the data.
            uint size = 16;
            for (uint i = 0; i < big->m_numEntries; i++)
            {
                size += 9 + (uint)Name(big->m_names[i]).Length + big->m_sizes[i];
            }
            return size;
        }

        public static sbyte** BigFile_GetFileNames(BigFile* big)
        {
            return big->m_names;
        }

        public static sbyte* BigFile_GetEntry(BigFile* big, uint index)
        {
            return index < big->m_numEntries ? big->m_data[index] : null;
        }

        public static uint BigFile_GetEntrySize(BigFile* big, uint index)
        {
            return index < big->m_numEntries ? big->m_sizes[index] : 0;
        }

        public static sbyte* BigFile_GetEntryByName(BigFile* big, sbyte* name)
        {
            return BigFile_GetEntry(big, BigFile_GetEntryIndex(big, name));
        }

        public static uint BigFile_GetEntrySizeByName(BigFile* big, sbyte* name)
        {
            return BigFile_GetEntrySize(big, BigFile_GetEntryIndex(big, name));
        }

        public static uint BigFile_GetEntryIndex(BigFile* big, sbyte* name)
        {
            for (uint i = 0; i < big->m_numEntries; i++)
            {
                if (Name(name).SequenceEqual(Name(big->m_names[i])))
                {
                    return i;
                }
            }
            return 0xFFFFFFFF;
        }

        public static bool BigFile_RemoveEntry(BigFile* big, uint index)
        {
            if (index >= big->m_numEntries)
            {
                return false;
            }
            delete(big->m_names[index]);
            delete(big->m_data[index]);
            for (uint i = index + 1; i < big->m_numEntries; i++)
            {
                big->m_names[i - 1] = big->m_names[i];
                big->m_data[i - 1] = big->m_data[i];
                big->m_sizes[i - 1] = big->m_sizes[i];
            }
            big->m_numEntries--;
            return true;
        }

        public static bool BigFile_RemoveEntryByName(BigFile* big, sbyte* name)
        {
            return BigFile_RemoveEntry(big, BigFile_GetEntryIndex(big, name));
        }

        public static bool BigFile_Write(BigFile* big)
        {
            return big->m_fileName != null && BigFile_Write(big, big->m_fileName);
        }

        public static bool BigFile_Write(BigFile* big, sbyte* fileName)
        {
            uint size = BigFile_GetSize(big);
            uint offset = size;
            for (uint i = 0; i < big->m_numEntries; i++)
            {
                offset -= big->m_sizes[i];
            }
            // The entries are all in memory, so the file they were read from can be overwritten.
            try
            {
                using BinaryWriter writer = new BinaryWriter(File.Create(Marshal.PtrToStringAnsi((IntPtr)fileName)));
                writer.Write(big->m_magic);
                writer.Write(size);
                writer.Write(ReverseEndianness(big->m_numEntries));
                writer.Write(ReverseEndianness(offset));
                for (uint i = 0; i < big->m_numEntries; i++)
                {
                    writer.Write(ReverseEndianness(offset));
                    writer.Write(ReverseEndianness(big->m_sizes[i]));
                    writer.Write(Name(big->m_names[i]));
                    writer.Write((byte)0);
                    offset += big->m_sizes[i];
                }
                for (uint i = 0; i < big->m_numEntries; i++)
                {
                    writer.Write(new ReadOnlySpan<byte>(big->m_data[i], (int)big->m_sizes[i]));
                }
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static ReadOnlySpan<byte> Name(sbyte* name)
        {
            return MemoryMarshal.CreateReadOnlySpanFromNullTerminated((byte*)name);
        }

        // One spare zero byte ends a name, and keeps a zero-length entry's pointer valid.
        private static sbyte* Copy(ReadOnlySpan<byte> source)
        {
            sbyte* copy = (sbyte*)@new((uint)source.Length + 1);
            source.CopyTo(new Span<byte>(copy, source.Length));
            copy[source.Length] = 0;
            return copy;
        }
    }
}
