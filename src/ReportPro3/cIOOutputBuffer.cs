using System;

namespace ReportPro3
{
    /*
        cIOOutputBuffer Class Definition
    */
    public partial class cIOOutputBuffer : cIOBuffer
    {
        /// <summary>
        /// The block is cleared, since the packer ORs bits into it.
        /// </summary>
        public cIOOutputBuffer(IntPtr pData, uint nSize) : base(pData, nSize)
        {
            XSharp.RT.Functions.MemClear(pData, nSize);
        }

        /// <summary>
        /// Counts bytes as written without moving them. A partly filled byte (bit position below 8)
        /// still counts as one whole byte.
        /// </summary>
        public virtual bool FlushBuffer()
        {
            if (nBitPos < 8)
            {
                nBytesUsed += nPos + 1;
            }
            else
            {
                nBytesUsed += nPos;
            }
            nPos = 0;
            nBitPos = 8;
            return true;
        }
    }
}
