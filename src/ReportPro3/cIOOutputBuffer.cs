namespace ReportPro3
{
    /*
        cIOOutputBuffer Class Definition
    */
    public partial class cIOOutputBuffer : cIOBuffer
    {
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
