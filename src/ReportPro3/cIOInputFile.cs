/*
 * Feeds a file through a DEFAULT_BUFFER_SIZE block, refilling it whenever the packer or unpacker
 * drains the current one; Close releases the handle and the block.
 */
using System;
using ReportPro3_Compression;

namespace ReportPro3
{
    /*
        cIOInputFile Class Definition
    */
    public partial class cIOInputFile : cIOInputBuffer
    {
        protected unsafe void* hFile;

        /// <summary>
        /// Reads the first block at once, since packing preloads its window from the buffer.
        /// </summary>
        public unsafe cIOInputFile(string cFile) : base(XSharp.RT.Functions.MemAlloc(Functions.DEFAULT_BUFFER_SIZE), Functions.DEFAULT_BUFFER_SIZE)
        {
            hFile = XSharp.Core.Functions.FOpen(cFile).ToPointer();
            FetchData();
        }

        public override unsafe void Close()
        {
            if (hFile != null)
            {
                XSharp.Core.Functions.FClose((IntPtr)hFile);
            }
            if (pBuffer != null)
            {
                XSharp.RT.Functions.MemFree((IntPtr)pBuffer);
            }
            hFile = null;
            pBuffer = null;
            base.Close();
        }

        public override unsafe bool FetchData()
        {
            // FRead3 reports the bytes read into the block; zero means end of file and tells
            // callers no more input exists. Reading restarts at the block's first bit.
            nBytesUsed = XSharp.RT.Functions.FRead3((IntPtr)hFile, (IntPtr)pBuffer, nBufferSize);
            nPos = 0;
            nBitPos = 8;
            return nBytesUsed != 0;
        }
    }
}
