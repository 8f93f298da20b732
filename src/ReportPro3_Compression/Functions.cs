using System;
using ReportPro3;

namespace ReportPro3_Compression
{
    /*
        Compression routines based on the LZSS algorithm: a variant of LZ77
        that outputs either single characters or matched strings
        (<position, length>) and uses binary search trees for fast
        string searching.
    */
    public static class Functions
    {
        public const int DEFAULT_BUFFER_SIZE = 16384;
        public static readonly unsafe uint LZSS_NODE_SIZE = (uint)sizeof(LZSSNode);

        /// <summary>
        /// Packs one memory block into another and returns the number of packed bytes. The caller
        /// owns both blocks.
        /// </summary>
        public static unsafe uint LZSSCompressBuffer(void* pSource, uint nSourceSize, void* pCompressBuffer, uint nCompressBufferSize)
        {
            cIOInputBuffer oInFile = new cIOInputBuffer((IntPtr)pSource, nSourceSize);
            cIOOutputBuffer oOutFile = new cIOOutputBuffer((IntPtr)pCompressBuffer, nCompressBufferSize);

            LZSS oComp = new LZSS();

            // Packing starts from the input's nBytesUsed, which the buffer constructor sets to the
            // block's size. That value controls how much is preloaded into the window.
            uint nBytesUsed = oComp.Compress(oInFile, oOutFile);

            oComp.Destroy();
            oInFile.Close();
            oOutFile.Close();
            return nBytesUsed;
        }

        public static uint LZSSCompressFile(string cSourceFile, string cCmpFile)
        {
            cIOInputFile oInFile = new cIOInputFile(cSourceFile);

            cIOOutputFile oOutFile = new cIOOutputFile(cCmpFile);

            // compress the file
            LZSS oComp = new LZSS();

            uint nBytesUsed = oComp.Compress(oInFile, oOutFile);

            oComp.Destroy();
            oInFile.Close();
            oOutFile.Close();
            return nBytesUsed;
        }

        /// <summary>
        /// Unpacks one memory block into another and returns the number of unpacked bytes.
        /// </summary>
        public static unsafe uint LZSSExpandBuffer(void* pCompressedBuffer, uint nCompressedBufferSize, void* pExpandBuffer, uint nExpandBufferSize)
        {
            cIOInputBuffer oInFile = new cIOInputBuffer((IntPtr)pCompressedBuffer, nCompressedBufferSize);
            cIOOutputBuffer oOutFile = new cIOOutputBuffer((IntPtr)pExpandBuffer, nExpandBufferSize);

            LZSS oComp = new LZSS();

            uint nBytesUsed = oComp.Expand(oInFile, oOutFile);

            oComp.Destroy();
            oInFile.Close();
            oOutFile.Close();
            return nBytesUsed;
        }

        public static uint LZSSExpandFile(string cCmpFile, string cSourceFile)
        {
            cIOInputFile oInFile = new cIOInputFile(cCmpFile);
            cIOOutputFile oOutFile = new cIOOutputFile(cSourceFile);

            LZSS oComp = new LZSS();

            uint nBytesUsed = oComp.Expand(oInFile, oOutFile);

            oComp.Destroy();
            oInFile.Close();
            oOutFile.Close();
            return nBytesUsed;
        }

        public static void InitProcs()
        {
        }

        public static void ExitProcs()
        {
        }
    }
}
