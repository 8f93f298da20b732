/*
 * Defines the token layout and window sizes shared by the packer and unpacker, plus a tree routine
 * that puts one node in another's exact place.
 */
using ReportPro3;

namespace ReportPro3_Compression
{
    internal static class LzssTreeHelpers
    {
        internal const int BREAK_EVEN = 1;
        internal const int BYTE_READ_MASK = 128;
        internal const int INDEX_BIT_COUNT = 10;
        internal const int LENGTH_BIT_COUNT = 6;
        /// <summary>
        /// 65 bytes of look-ahead cap a match at 65, whose stored length 65 - MATCH_LEN_ADJUST = 63
        /// still fits in LENGTH_BIT_COUNT bits.
        /// </summary>
        internal const int LOOK_AHEAD_SIZE = 65;
        internal const int LOOK_AHEAD_SIZE_LOOP = 64;
        internal const int MATCH_LEN_ADJUST = 2;
        internal const int MAX_LOOK_AHEAD_SIZE = 64;
        internal const int READ_CHAR_MASK = 128;
        internal const int READ_RUN_MASK = 32768;
        /// <summary>
        /// 17 bits = 1 flag bit + INDEX_BIT_COUNT 10 + LENGTH_BIT_COUNT 6; a literal takes 9, the
        /// flag plus 8.
        /// </summary>
        internal const int RUN_BIT_LENGTH = 17;
        internal const int RUN_READ_MASK = 32768;
        internal const int WINDOW_POS_MASK = 1023;
        internal const int WINDOW_SIZE = 1024;
        internal const int WRITE_CHAR_MASK = 256;
        internal const int WRITE_RUN_MASK = 65536;

        /// <summary>
        /// Gives sNewNode the old node's parent link or root slot and both children, pointing the
        /// children back at it, then clears the old node so it sits in no tree.
        /// </summary>
        internal static unsafe void _ReplaceNode(byte* pWindow, void** pRoots, LZSSNode* sOldNode, LZSSNode* sNewNode)
        {
            LZSSNode* pParent = (LZSSNode*)sOldNode->sParent;
            LZSSNode* pChild;
            if (pParent == null)
            {
                pRoots[pWindow[sOldNode->nPos]] = sNewNode;
            }
            else if (pParent->sSmallerChild == sOldNode)
            {
                pParent->sSmallerChild = sNewNode;
            }
            else
            {
                pParent->sLargerChild = sNewNode;
            }

            sNewNode->sParent = sOldNode->sParent;
            sNewNode->sSmallerChild = sOldNode->sSmallerChild;
            sNewNode->sLargerChild = sOldNode->sLargerChild;

            if (sNewNode->sSmallerChild != null)
            {
                pChild = (LZSSNode*)sNewNode->sSmallerChild;
                pChild->sParent = sNewNode;
            }
            if (sNewNode->sLargerChild != null)
            {
                pChild = (LZSSNode*)sNewNode->sLargerChild;
                pChild->sParent = sNewNode;
            }

            sOldNode->sParent = null;
            sOldNode->sSmallerChild = null;
            sOldNode->sLargerChild = null;
        }
    }
}
