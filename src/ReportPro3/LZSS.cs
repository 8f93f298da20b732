/*
 * Packs and unpacks byte streams with LZSS over a 1024-byte circular window, as 9-bit literal
 * tokens or 17-bit position-and-length tokens written high bit first. The constructor allocates
 * the window, one tree node per window position and 256 roots keyed by first byte. Compress slides
 * the window one byte at a time, removing the oldest position from its binary search tree and
 * inserting the new one, and that insertion finds the longest match for the next token. Expand
 * rebuilds the same window from tokens alone, so both sides keep byte k at position k mod 1024.
 */
using System;
using ReportPro3_Compression;
using static ReportPro3_Compression.LzssTreeHelpers;

namespace ReportPro3
{
    /// <summary>
    /// Tree node for one window position. LZSS_NODE_SIZE (the size of this struct) is used as the
    /// stride through the node array.
    /// </summary>
    public struct LZSSNode
    {
        public unsafe void* sParent;
        public unsafe void* sSmallerChild;
        public unsafe void* sLargerChild;
        /// <summary>
        /// Window index this node stands for, set once by the constructor; it is also the match
        /// position that goes into run tokens.
        /// </summary>
        public uint nPos;
    }

    /*
        LZSS Class Definition
    */
    public class LZSS
    {
        /// <summary>
        /// Circular byte history; while packing it also holds the look-ahead bytes just past the
        /// current position.
        /// </summary>
        protected unsafe byte* pWindow;
        protected unsafe byte* pNodes;
        /// <summary>
        /// 256 tree roots indexed by a byte value; each tree holds positions whose window byte
        /// equals that value.
        /// </summary>
        protected unsafe void** pRoots;

        public unsafe LZSS()
        {
            pWindow = (byte*)XSharp.RT.Functions.MemAlloc(WINDOW_SIZE).ToPointer();

            if (pWindow == null)
            {
                Destroy();
            }
            XSharp.RT.Functions.MemClear((IntPtr)pWindow, WINDOW_SIZE);

            pNodes = (byte*)XSharp.RT.Functions.MemAlloc(WINDOW_SIZE * Functions.LZSS_NODE_SIZE).ToPointer();

            if (pNodes == null)
            {
                Destroy();
            }
            XSharp.RT.Functions.MemClear((IntPtr)pNodes, WINDOW_SIZE * Functions.LZSS_NODE_SIZE);

            pRoots = (void**)XSharp.RT.Functions.MemAlloc((uint)(sizeof(IntPtr) * 256)).ToPointer();

            if (pRoots == null)
            {
                Destroy();
            }
            XSharp.RT.Functions.MemClear((IntPtr)pRoots, (uint)(sizeof(IntPtr) * 256));

            // Node i gets nPos i, so a node's address and its window position always agree; the
            // cleared pointers leave every node outside any tree at the start.
            LZSSNode* sNode = (LZSSNode*)pNodes;
            uint nCount = 1;
            while (nCount <= WINDOW_SIZE)
            {
                sNode->nPos = nCount - 1;
                sNode = (LZSSNode*)((byte*)sNode + Functions.LZSS_NODE_SIZE);
                nCount++;
            }
        }

        public virtual unsafe uint Compress(cIOInputBuffer oInput, cIOOutputBuffer oOutPut)
        {
            // Preloads up to LOOK_AHEAD_SIZE bytes into window positions 0 onward; this count is
            // the look-ahead length and shrinks only once the input runs dry.
            uint nLookAheadByteCount = Math.Min(oInput.nBytesUsed, LOOK_AHEAD_SIZE);
            XSharp.RT.Functions.MemCopy((IntPtr)pWindow, (IntPtr)oInput.pBuffer, nLookAheadByteCount);

            // skip over the ones that were copied into the window already
            oInput.nPos += nLookAheadByteCount;

            // nMatchLen starts at zero, so the first token is always a literal.
            uint nCurrentPos = 0;
            uint nMatchLen = 0;
            uint nMatchPos = 0;
            uint c, nBits, nBitsPut, nShift, nMask, operand, nOldPos, nMatch, nLook, nLen;
            int nRunLen;
            int nDiff = 0;
            LZSSNode* sOldNode, sNewNode, pParent, pReplacement, pNodeParent, pChild;
            void** pRoot;

            while (nLookAheadByteCount != 0)
            {
                // A match of BREAK_EVEN bytes or fewer is sent as literals: one byte costs 9 bits
                // as a literal against 17 as a run, while two bytes cost 17 as a run against 18.
                // Bit 8 set is the literal flag, giving 9 bits.
                if (nMatchLen <= BREAK_EVEN)
                {
                    c = (uint)WRITE_CHAR_MASK | pWindow[nCurrentPos];
                    nRunLen = 1;
                    nBits = 1 + 8;
                }
                else
                {
                    // A run token is a zero flag bit, the 10-bit window index and the length minus
                    // MATCH_LEN_ADJUST in 6 bits; e.g. a 5-byte match at position 300 gives 300 <<
                    // 6 | 3 = 19203. Lengths never pass the 65-byte look-ahead, so the stored
                    // value tops out at 63.
                    c = nMatchPos << LENGTH_BIT_COUNT;
                    c |= nMatchLen - MATCH_LEN_ADJUST;
                    nRunLen = (int)nMatchLen;
                    nBits = RUN_BIT_LENGTH;
                }

                // Writes the nBits low bits of c, high bits first, filling each output byte from its
                // high end across byte boundaries.
                while (nBits != 0)
                {
                    // nBitPos counts free bits left in the current output byte, 8 meaning empty;
                    // e.g. 9 bits into an empty byte first place their high 8 with a right shift
                    // of 1, then the last bit at the top of the next byte with a left shift of 7.
                    nShift = 32 - nBits;
                    nMask = uint.MaxValue >> (int)nShift;

                    if (nBits < oOutPut.nBitPos)
                    {
                        nBitsPut = nBits;
                        nShift = oOutPut.nBitPos - nBits;
                        operand = (c & nMask) << (int)nShift;
                    }
                    else if (nBits > oOutPut.nBitPos)
                    {
                        nBitsPut = oOutPut.nBitPos;
                        nShift = nBits - oOutPut.nBitPos;
                        operand = (c & nMask) >> (int)nShift;
                    }
                    else
                    {
                        nBitsPut = nBits;
                        operand = c & nMask;
                    }
                    // ORing relies on each output byte being zero before its first bits arrive.
                    oOutPut.pBuffer[oOutPut.nPos] |= (byte)operand;

                    nBits -= nBitsPut;
                    oOutPut.nBitPos -= nBitsPut;
                    // A full byte moves nPos on, and once nPos reaches nBufferSize the block goes
                    // to FlushBuffer, which sets nPos back to 0.
                    if (oOutPut.nBitPos == 0)
                    {
                        oOutPut.nPos++;
                        oOutPut.nBitPos = 8;
                        if (oOutPut.nPos >= oOutPut.nBufferSize)
                        {
                            oOutPut.FlushBuffer();
                        }
                    }
                }

                // Each byte the token covers slides the window by one: the oldest position leaves
                // its tree and takes the next input byte, then the new current position enters its
                // tree.
                while (--nRunLen >= 0)
                {
                    // nOldPos is 65 places ahead of the current position, which is the oldest byte
                    // in the window and the slot the next input byte fills; e.g. current position
                    // 1000 gives 1065 & 1023 = 41.
                    nOldPos = (nCurrentPos + LOOK_AHEAD_SIZE) & WINDOW_POS_MASK;
                    nCurrentPos = (nCurrentPos + 1) & WINDOW_POS_MASK;

                    // first delete node which has the old position
                    sOldNode = (LZSSNode*)(pNodes + Functions.LZSS_NODE_SIZE * nOldPos);

                    // Binary-tree removal: with at most one child, that child takes the node's
                    // place; with two, the in-order predecessor (the largest node under the
                    // smaller child) is unlinked and takes over both subtrees.
                    if (sOldNode->sLargerChild == null)
                    {
                        pReplacement = (LZSSNode*)sOldNode->sSmallerChild;
                    }
                    else if (sOldNode->sSmallerChild == null)
                    {
                        pReplacement = (LZSSNode*)sOldNode->sLargerChild;
                    }
                    else
                    {
                        pReplacement = (LZSSNode*)sOldNode->sSmallerChild;
                        while (pReplacement->sLargerChild != null)
                        {
                            pReplacement = (LZSSNode*)pReplacement->sLargerChild;
                        }

                        pNodeParent = (LZSSNode*)pReplacement->sParent;
                        pChild = (LZSSNode*)pReplacement->sSmallerChild;

                        if (pChild != null)
                        {
                            pChild->sParent = pNodeParent;
                        }

                        if (pNodeParent->sSmallerChild == pReplacement)
                        {
                            pNodeParent->sSmallerChild = pReplacement->sSmallerChild;
                        }
                        else
                        {
                            pNodeParent->sLargerChild = pReplacement->sSmallerChild;
                        }

                        // When the predecessor was the old node's own smaller child, the unlinking
                        // above has already rewritten sOldNode->sSmallerChild to the predecessor's
                        // former smaller child, so this keeps that subtree rather than pointing
                        // the node at itself.
                        pChild = (LZSSNode*)sOldNode->sSmallerChild;
                        pReplacement->sSmallerChild = pChild;

                        if (pChild != null)
                        {
                            pChild->sParent = pReplacement;
                        }

                        pChild = (LZSSNode*)sOldNode->sLargerChild;
                        pReplacement->sLargerChild = pChild;

                        if (pChild != null)
                        {
                            pChild->sParent = pReplacement;
                        }
                    }

                    pNodeParent = (LZSSNode*)sOldNode->sParent;
                    if (pReplacement != null)
                    {
                        pReplacement->sParent = pNodeParent;
                    }

                    // A node with no parent is either a root, whose slot is keyed by its first byte
                    // (read before that byte is overwritten), or in no tree at all: a position never
                    // inserted or one that _ReplaceNode detached. Only a root may change its slot.
                    if (pNodeParent == null)
                    {
                        if (pRoots[pWindow[nOldPos]] == sOldNode)
                        {
                            pRoots[pWindow[nOldPos]] = pReplacement;
                        }
                    }
                    else if (pNodeParent->sSmallerChild == sOldNode)
                    {
                        pNodeParent->sSmallerChild = pReplacement;
                    }
                    else
                    {
                        pNodeParent->sLargerChild = pReplacement;
                    }

                    // If the block is drained and no more can be fetched, no byte enters the
                    // window and the look-ahead shrinks by one; at zero every input byte is coded,
                    // so sliding stops before inserting a position and the outer loop ends.
                    if (oInput.nPos >= oInput.nBytesUsed && !oInput.FetchData())
                    {
                        if (--nLookAheadByteCount == 0)
                        {
                            break;
                        }
                    }
                    else
                    {
                        pWindow[nOldPos] = oInput.pBuffer[oInput.nPos];
                        oInput.nPos++;
                    }

                    // The match is recomputed for the new current position; what this insertion
                    // finds is coded by the next token.
                    nMatchPos = 0;
                    nMatchLen = 0;

                    // now add new node with new position
                    sNewNode = (LZSSNode*)(pNodes + Functions.LZSS_NODE_SIZE * nCurrentPos);

                    sNewNode->sLargerChild = null;

                    sNewNode->sSmallerChild = null;

                    // find a root for this node, equal to this byte
                    pRoot = pRoots + pWindow[nCurrentPos];
                    pParent = (LZSSNode*)*pRoot;

                    if (pParent == null)                // if we didn't find a root for this byte
                    {
                        *pRoot = sNewNode;              // set this node as the root of this byte array
                        sNewNode->sParent = null;       // this node has no parent
                    }
                    else                                // else we found a byte array associated with this byte
                    {
                        nMatch = sNewNode->nPos;        // get the window position of the newly inserted node
                        while (true)
                        {
                            nLook = pParent->nPos;
                            // The first byte already matches because the tree is keyed by it, so
                            // comparing starts at offset 1 and nLen ends as the count of matching
                            // bytes, capped just past the look-ahead length.
                            nLen = 1;
                            while (nLen <= nLookAheadByteCount)  // match loop - for all of the byte 'string'
                            {
                                nDiff = pWindow[(nMatch + nLen) & WINDOW_POS_MASK] - pWindow[(nLook + nLen) & WINDOW_POS_MASK];

                                if (nDiff != 0)
                                {
                                    break;
                                }
                                nLen++;
                            }

                            if (nLen >= nMatchLen)      // save the longest match
                            {
                                nMatchPos = pParent->nPos;
                                nMatchLen = nLen;

                                // A match covering the whole look-ahead means both strings are
                                // equal as far as can be coded, so the new node takes this node's
                                // place and the older position is detached rather than kept as a
                                // duplicate.
                                if (nMatchLen >= nLookAheadByteCount)
                                {
                                    // if we found the maximum allowed look ahead size,
                                    nMatchLen = nLookAheadByteCount;
                                    LzssTreeHelpers._ReplaceNode(pWindow, pRoots, pParent, sNewNode);
                                    break;
                                }
                            }

                            // nDiff keeps the sign of the first differing byte, so the descent
                            // orders positions by the bytes that follow them.
                            if (nDiff > 0)
                            {
                                if (pParent->sLargerChild == null)
                                {
                                    pParent->sLargerChild = sNewNode;
                                    sNewNode->sParent = pParent;
                                    break;
                                }
                                pParent = (LZSSNode*)pParent->sLargerChild;
                            }
                            else
                            {
                                if (pParent->sSmallerChild == null)
                                {
                                    pParent->sSmallerChild = sNewNode;
                                    sNewNode->sParent = pParent;
                                    break;
                                }
                                pParent = (LZSSNode*)pParent->sSmallerChild;
                            }
                        }
                    }
                }
            }

            // The final flush counts a partly filled last byte as a whole byte, so the return
            // value is the packed size in bytes.
            oOutPut.FlushBuffer();

            return oOutPut.nBytesUsed;
        }

        /// <summary>
        /// Frees each block that was allocated and nulls the pointers, so a second call frees
        /// nothing.
        /// </summary>
        public virtual unsafe void Destroy()
        {
            if (pWindow != null)
            {
                XSharp.RT.Functions.MemFree((IntPtr)pWindow);
            }

            if (pNodes != null)
            {
                XSharp.RT.Functions.MemFree((IntPtr)pNodes);
            }

            if (pRoots != null)
            {
                XSharp.RT.Functions.MemFree((IntPtr)pRoots);
            }

            pWindow = null;
            pNodes = null;
            pRoots = null;
        }

        public virtual unsafe uint Expand(cIOInputBuffer oInput, cIOOutputBuffer oOutput)
        {
            // Like the packer, byte k of the output lands at window position k mod 1024, which is
            // what run indices refer to.
            uint nCurrentPos = 0;
            uint nShift, bitmask, nFlag, c, nBits, n, bit, nLength, nIndex, nCount, nPos;
            byte chr;

            while (true)
            {
                // Input running out before a flag bit is the normal end of the stream.
                if (oInput.nPos >= oInput.nBytesUsed && !oInput.FetchData())
                {
                    oOutput.FlushBuffer();
                    return oOutput.nBytesUsed;
                }

                // Reads one flag bit, the highest unread bit of the current byte; 1 means 8
                // literal bits follow, 0 means 16 run bits.
                nShift = oInput.nBitPos - 1;
                bitmask = 1u << (int)nShift;
                nFlag = oInput.pBuffer[oInput.nPos] & bitmask;

                oInput.nBitPos--;
                if (oInput.nBitPos == 0)
                {
                    oInput.nPos++;
                    oInput.nBitPos = 8;
                }

                if (nFlag != 0)
                {
                    nBits = 8;
                }
                else
                {
                    nBits = RUN_BIT_LENGTH - 1;
                }

                c = 0;

                while (nBits != 0)
                {
                    // Running out inside a token also ends decoding; this absorbs the zero padding
                    // of the last byte, which reads as a run flag followed by at most 6 bits,
                    // short of the 16 needed.
                    if (oInput.nPos >= oInput.nBytesUsed && !oInput.FetchData())
                    {
                        oOutput.FlushBuffer();
                        return oOutput.nBytesUsed;
                    }

                    // Mirror of the packer's bit writer; e.g. reading 8 bits with 3 left in the
                    // byte masks the low 3 (0xFF >> 5 = 0x07) and shifts them up by 5, and the
                    // next byte supplies the other 5.
                    nShift = 32 - nBits;
                    bitmask = uint.MaxValue >> (int)nShift;

                    if (nBits > oInput.nBitPos)
                    {
                        n = oInput.nBitPos;
                        nShift = nBits - oInput.nBitPos;
                        bitmask >>= (int)nShift;
                        bit = (bitmask & oInput.pBuffer[oInput.nPos]) << (int)nShift;
                    }
                    else if (nBits < oInput.nBitPos)
                    {
                        n = nBits;
                        nShift = oInput.nBitPos - nBits;
                        bitmask <<= (int)nShift;
                        bit = (bitmask & oInput.pBuffer[oInput.nPos]) >> (int)nShift;
                    }
                    else
                    {
                        n = nBits;
                        bit = bitmask & oInput.pBuffer[oInput.nPos];
                    }

                    c |= bit;
                    nBits -= n;

                    oInput.nBitPos -= n;
                    if (oInput.nBitPos == 0)
                    {
                        oInput.nPos++;
                        oInput.nBitPos = 8;
                    }
                }

                if (nFlag != 0)
                {
                    chr = (byte)c;

                    pWindow[nCurrentPos] = chr;
                    nCurrentPos = (nCurrentPos + 1) & WINDOW_POS_MASK;

                    oOutput.pBuffer[oOutput.nPos] = chr;

                    oOutput.nPos++;
                    if (oOutput.nPos >= oOutput.nBufferSize)
                    {
                        oOutput.FlushBuffer();
                    }
                }
                else
                {
                    // The loop runs nLength + 1 times, undoing the packer's minus 2: stored 3
                    // copies 5 bytes. Copying one byte at a time lets a source range that runs
                    // into freshly written bytes repeat them.
                    nLength = (c & 63) + 1;
                    nIndex = c >> LENGTH_BIT_COUNT;

                    for (nCount = 0; nCount <= nLength; nCount++)
                    {
                        nPos = (nIndex + nCount) & WINDOW_POS_MASK;
                        chr = pWindow[nPos];

                        pWindow[nCurrentPos] = chr;
                        nCurrentPos = (nCurrentPos + 1) & WINDOW_POS_MASK;

                        oOutput.pBuffer[oOutput.nPos] = chr;
                        oOutput.nPos++;
                        if (oOutput.nPos >= oOutput.nBufferSize)
                        {
                            oOutput.FlushBuffer();
                        }
                    }
                }
            }
        }
    }
}
