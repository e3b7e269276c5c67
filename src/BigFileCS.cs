/*
 * Wraps one native BigFile object in a managed class that can be disposed. Each constructor
 * allocates native memory and constructs the object in it. The query and edit methods pass the
 * stored m_big pointer, plus any names converted to ANSI strings, to the matching Module1
 * functions. Entry data and file names are copied out of native memory into managed arrays and
 * strings. Dispose runs the native destructor, frees the memory and sets m_big to null, so any
 * later call passes a null pointer to the native side.
 */
using System;
using System.Runtime.InteropServices;

namespace BigEditCS
{
    public class BigFileCS : IDisposable
    {
        /// <summary>
        /// Owning pointer to the native object. It is null if allocation returned null or after
        /// ReleaseNative has run.
        /// </summary>
        private unsafe BigFile* m_big;

        public unsafe BigFileCS(string filename)
        {
            sbyte* nativeName = (sbyte*)Marshal.StringToHGlobalAnsi(filename);
            BigFile* native = (BigFile*)Module1.@new(232u);
            // This flag stays false only if BigFile_Construct throws. In that case the finally
            // block frees the raw allocation and the exception still propagates; on success, m_big
            // takes ownership.
            bool constructed = false;
            BigFile* big;
            try
            {
                if (native != null)
                {
                    big = Module1.BigFile_Construct(native, nativeName);
                }
                else
                {
                    // A failed allocation leaves m_big null instead of throwing.
                    big = null;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Module1.delete(native);
                }
            }
            this.m_big = big;
        }

        /// <summary>
        /// Uses the same allocate-then-construct sequence as the file-name constructor, but calls
        /// the native constructor that takes no name.
        /// </summary>
        public unsafe BigFileCS()
        {
            BigFile* native = (BigFile*)Module1.@new(232u);
            bool constructed = false;
            BigFile* big;
            try
            {
                if (native != null)
                {
                    big = Module1.BigFile_Construct(native);
                }
                else
                {
                    big = null;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Module1.delete(native);
                }
            }
            this.m_big = big;
        }

        /// <summary>
        /// Destructs the object before freeing it, in the reverse order of construction. Clearing
        /// m_big makes a second call do nothing.
        /// </summary>
        private unsafe void ReleaseNative()
        {
            BigFile* big = this.m_big;
            if (big != null)
            {
                Module1.BigFile_Destruct(big);
                Module1.delete(big);
                this.m_big = null;
            }
        }

        public unsafe uint GetSize()
        {
            return Module1.BigFile_GetSize(this.m_big);
        }

        public unsafe uint GetNumEntries()
        {
            return Module1.BigFile_GetNumEntries(this.m_big);
        }

        public unsafe byte[] GetEntry(uint entryid)
        {
            sbyte* data = Module1.BigFile_GetEntry(this.m_big, entryid);
            uint size = Module1.BigFile_GetEntrySize(this.m_big, entryid);
            // The array is two bytes longer than the entry, and only size bytes are copied into
            // it. For example, a 10-byte entry gives a 12-byte array whose last two bytes are
            // zero.
            byte[] array = new byte[size + 2];
            Marshal.Copy((IntPtr)data, array, 0, (int)size);
            return array;
        }

        public unsafe byte[] GetEntryByName(string entryname)
        {
            sbyte* nativeName = (sbyte*)Marshal.StringToHGlobalAnsi(entryname);
            sbyte* data = Module1.BigFile_GetEntryByName(this.m_big, nativeName);
            uint size = Module1.BigFile_GetEntrySizeByName(this.m_big, nativeName);
            // The native name is freed only after both the data lookup and the size lookup have
            // used it.
            Marshal.FreeHGlobal((IntPtr)nativeName);
            byte[] array = new byte[size + 2];
            Marshal.Copy((IntPtr)data, array, 0, (int)size);
            return array;
        }

        public unsafe uint GetEntrySize(uint entryid)
        {
            return Module1.BigFile_GetEntrySize(this.m_big, entryid);
        }

        public unsafe uint GetEntrySizeByName(string entryname)
        {
            sbyte* nativeName = (sbyte*)Marshal.StringToHGlobalAnsi(entryname);
            return Module1.BigFile_GetEntrySizeByName(this.m_big, nativeName);
        }

        public unsafe string[] GetFileNames()
        {
            uint count = Module1.BigFile_GetNumEntries(this.m_big);
            string[] array = new string[(int)count];
            sbyte** pFileNames = Module1.BigFile_GetFileNames(this.m_big);
            // Reads exactly GetNumEntries pointers from the native name array. Each one is read as
            // a null-terminated 8-bit string into a new managed string.
            for (int i = 0; (uint)i < count; i++)
            {
                array[i] = new string(pFileNames[i]);
            }
            return array;
        }

        public unsafe uint GetEntryIndex(string entryname)
        {
            sbyte* nativeName = (sbyte*)Marshal.StringToHGlobalAnsi(entryname);
            return Module1.BigFile_GetEntryIndex(this.m_big, nativeName);
        }

        /// <summary>
        /// The bool is marshalled as a single byte.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool RemoveEntry(uint entryid)
        {
            return Module1.BigFile_RemoveEntry(this.m_big, entryid);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool RemoveEntryByName(string entryname)
        {
            sbyte* nativeName = (sbyte*)Marshal.StringToHGlobalAnsi(entryname);
            return Module1.BigFile_RemoveEntryByName(this.m_big, nativeName);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Write(string filename)
        {
            sbyte* nativeName = (sbyte*)Marshal.StringToHGlobalAnsi(filename);
            return Module1.BigFile_Write(this.m_big, nativeName);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Write()
        {
            return Module1.BigFile_Write(this.m_big);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Only the disposing path releases the native object; a call with false does nothing.
            if (disposing)
            {
                this.ReleaseNative();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            // The native object is already released at this point, so the runtime is told to skip
            // finalization of this instance.
            GC.SuppressFinalize(this);
        }
    }
}
