using System;

namespace ReportPro3
{
    /*
        cIOInputBuffer Class Definition
    */
    public partial class cIOInputBuffer : cIOBuffer
    {
        /// <summary>
        /// The whole block counts as data to read.
        /// </summary>
        public cIOInputBuffer(IntPtr pData, uint nSize) : base(pData, nSize)
        {
            nBytesUsed = nSize;
        }

        /// <summary>
        /// A plain memory buffer has nothing more to read, so once its bytes are used up the input
        /// ends.
        /// </summary>
        public virtual bool FetchData()
        {
            return false;
        }
    }
}
