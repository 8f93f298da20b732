/*
 * State shared by packing and unpacking streams: a raw block, its capacity, a byte count, the
 * current byte index and a bit position within that byte.
 */
using System;
using XSharp;

namespace ReportPro3
{
    public class cIOBuffer
    {
        public unsafe byte* pBuffer;
        public uint nBufferSize;
        public uint nBytesUsed;
        public uint nPos;
        /// <summary>
        /// Bits still free or unread in the byte at nPos, counted from its high end; 8 means none
        /// used yet.
        /// </summary>
        public uint nBitPos;

        public unsafe cIOBuffer(params __Usual[] args)
        {
            int nArgs = args != null ? args.Length : 0;
            __Usual uBuffer = nArgs >= 1 ? args[0] : __Usual._NIL;
            __Usual uSize = nArgs >= 2 ? args[1] : __Usual._NIL;
            pBuffer = (byte*)((IntPtr)uBuffer).ToPointer();
            nBufferSize = (uint)uSize;
            nBytesUsed = 0;
            nPos = 0;
            nBitPos = 8;
        }

        public virtual void Close()
        {
        }
    }
}
