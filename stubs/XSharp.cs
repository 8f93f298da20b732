// Stand-in for the X# runtime, which no package registry here serves. It holds only the members
// that the library calls: the __Usual value its buffer constructor takes, and the runtime's
// file and memory functions, done for real with System.IO streams and unmanaged memory.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace XSharp
{
    /// <summary>
    /// A value of any type; here it holds a pointer or a count, and NIL reads back as zero.
    /// </summary>
    public readonly struct __Usual
    {
        private readonly long _value;

        private __Usual(long value)
        {
            _value = value;
        }

        public static readonly __Usual _NIL = default;

        public static implicit operator __Usual(IntPtr value) => new __Usual((long)value);

        public static implicit operator __Usual(uint value) => new __Usual(value);

        public static explicit operator IntPtr(__Usual value) => (IntPtr)value._value;

        public static explicit operator uint(__Usual value) => (uint)value._value;
    }
}

namespace XSharp.Core
{
    /// <summary>
    /// File handles are GC handles of open streams.
    /// </summary>
    public static class Functions
    {
        public static IntPtr FOpen(string cFile) => GCHandle.ToIntPtr(GCHandle.Alloc(File.OpenRead(cFile)));

        public static IntPtr FCreate(string cFile) => GCHandle.ToIntPtr(GCHandle.Alloc(File.Create(cFile)));

        public static void FClose(IntPtr hFile)
        {
            GCHandle hStream = GCHandle.FromIntPtr(hFile);
            ((Stream)hStream.Target).Dispose();
            hStream.Free();
        }
    }
}

namespace XSharp.RT
{
    public static unsafe class Functions
    {
        public static IntPtr MemAlloc(uint nSize) => (IntPtr)NativeMemory.Alloc(nSize);

        public static void MemFree(IntPtr pMemory) => NativeMemory.Free((void*)pMemory);

        public static void MemClear(IntPtr pMemory, uint nSize) => NativeMemory.Clear((void*)pMemory, nSize);

        public static void MemCopy(IntPtr pDest, IntPtr pSource, uint nSize) => NativeMemory.Copy((void*)pSource, (void*)pDest, nSize);

        /// <summary>
        /// Reads up to nCount bytes, fewer only at the end of the file, and returns how many were read.
        /// </summary>
        public static uint FRead3(IntPtr hFile, IntPtr pBuffer, uint nCount)
        {
            Stream oStream = (Stream)GCHandle.FromIntPtr(hFile).Target;
            return (uint)oStream.ReadAtLeast(new Span<byte>((void*)pBuffer, (int)nCount), (int)nCount, false);
        }

        public static uint FWrite3(IntPtr hFile, IntPtr pBuffer, uint nCount)
        {
            ((Stream)GCHandle.FromIntPtr(hFile).Target).Write(new ReadOnlySpan<byte>((void*)pBuffer, (int)nCount));
            return nCount;
        }
    }
}
