/*
 * Sends packed or unpacked bytes to a newly created file through a DEFAULT_BUFFER_SIZE block,
 * writing the block out whenever it fills and once more on Close.
 */
using System;
using ReportPro3_Compression;

namespace ReportPro3
{
    /*
        cIOOutputFile Class Definition
    */
    public partial class cIOOutputFile : cIOOutputBuffer
    {
        protected unsafe void* hFile;

        public unsafe cIOOutputFile(string cFile) : base(XSharp.RT.Functions.MemAlloc(Functions.DEFAULT_BUFFER_SIZE), Functions.DEFAULT_BUFFER_SIZE)
        {
            hFile = XSharp.Core.Functions.FCreate(cFile).ToPointer();
        }

        public override unsafe void Close()
        {
            if (hFile != null)
            {
                // Writes out whatever is still pending, including a partly filled last byte,
                // before the handle closes.
                FlushBuffer();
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

        public override unsafe bool FlushBuffer()
        {
            // A partly filled last byte is written as a whole byte; nBytesUsed totals what FWrite3
            // reports as written.
            if (nBitPos < 8)
            {
                nBytesUsed += XSharp.RT.Functions.FWrite3((IntPtr)hFile, (IntPtr)pBuffer, nPos + 1);
            }
            else if (nPos != 0)
            {
                nBytesUsed += XSharp.RT.Functions.FWrite3((IntPtr)hFile, (IntPtr)pBuffer, nPos);
            }
            // Clearing is needed because the packer ORs bits into bytes it expects to be zero.
            XSharp.RT.Functions.MemClear((IntPtr)pBuffer, nBufferSize);
            nPos = 0;
            nBitPos = 8;
            return true;
        }
    }
}
