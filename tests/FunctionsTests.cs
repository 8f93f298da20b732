/*
 * Tests the packer through its buffer and file entry points against each other, against a fixed
 * bit pattern, and against truncated input. Pack and Unpack wrap the pointer API over pinned
 * arrays and trim each result to the count returned. Words supplies repeatable text, so every run
 * packs the same bytes. One test subclasses LZSS to read its node memory directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using ReportPro3;
using ReportPro3_Compression;
using Xunit;

public class FunctionsTests
{
    private static unsafe byte[] Pack(byte[] aSource)
    {
        // One extra byte per eight covers every byte going out as a 9-bit literal: 9 bytes need 81
        // bits, which is 11 bytes, and 9 + 1 + 1 = 11.
        byte[] aPacked = new byte[aSource.Length + aSource.Length / 8 + 1];
        fixed (byte* pSource = aSource, pPacked = aPacked)
        {
            uint nSize = Functions.LZSSCompressBuffer(pSource, (uint)aSource.Length, pPacked, (uint)aPacked.Length);
            return aPacked[..(int)nSize];
        }
    }

    private static unsafe byte[] Unpack(byte[] aPacked, int nMaxSize)
    {
        // nMaxSize caps the output; only the returned count of bytes is kept.
        byte[] aExpanded = new byte[nMaxSize];
        fixed (byte* pPacked = aPacked, pExpanded = aExpanded)
        {
            uint nSize = Functions.LZSSExpandBuffer(pPacked, (uint)aPacked.Length, pExpanded, (uint)aExpanded.Length);
            return aExpanded[..(int)nSize];
        }
    }

    private static byte[] Words(int nSize)
    {
        // The fixed seed gives the same text on every run, so the file and buffer results can be
        // compared byte for byte.
        Random oRandom = new Random(7);
        string[] aWords = { "window ", "packed ", "tree ", "node ", "literal ", "match\n" };
        StringBuilder sb = new StringBuilder();
        while (sb.Length < nSize)
        {
            // About half the steps add a repeated word, which gives matches; the other half add
            // one random printable character, which breaks them up.
            sb.Append(oRandom.Next(2) == 0 ? aWords[oRandom.Next(aWords.Length)] : (char)oRandom.Next(32, 127));
        }
        // The last word can overshoot nSize, so the string is cut to exactly nSize characters.
        return Encoding.ASCII.GetBytes(sb.ToString(0, nSize));
    }

    [Fact]
    public void FilePackedAndUnpackedGivesBackItsBytesAcrossSeveralBuffers()
    {
        string cDir = Directory.CreateTempSubdirectory().FullName;
        byte[] aSource = Words(100000);
        File.WriteAllBytes(Path.Combine(cDir, "in"), aSource);

        uint nPacked = Functions.LZSSCompressFile(Path.Combine(cDir, "in"), Path.Combine(cDir, "packed"));
        uint nExpanded = Functions.LZSSExpandFile(Path.Combine(cDir, "packed"), Path.Combine(cDir, "out"));

        byte[] aPacked = File.ReadAllBytes(Path.Combine(cDir, "packed"));
        Assert.Equal((uint)aPacked.Length, nPacked);
        // A packed size above DEFAULT_BUFFER_SIZE means the file path filled and flushed more than
        // one buffer.
        Assert.True(nPacked > Functions.DEFAULT_BUFFER_SIZE);
        Assert.Equal((uint)aSource.Length, nExpanded);
        Assert.Equal(aSource, File.ReadAllBytes(Path.Combine(cDir, "out")));
        // The file and buffer paths must write identical streams.
        Assert.Equal(aPacked, Pack(aSource));
        Directory.Delete(cDir, true);
    }

    [Fact]
    public void BlockPacksToTheFormatsBitsAndUnpacks()
    {
        byte[] aSource = Encoding.ASCII.GetBytes("abcabcabc");

        // Literals 1+'a', 1+'b', 1+'c', 1+'a' (position 0 is never searched), then 0, index 1 and
        // length 5-2 for "bcabc", which overlaps the bytes it repeats: 53 bits.
        byte[] aPacked = Pack(aSource);

        Assert.Equal(new byte[] { 0xB0, 0xD8, 0xAC, 0x76, 0x10, 0x02, 0x18 }, aPacked);
        Assert.Equal(aSource, Unpack(aPacked, aSource.Length));
    }

    [Fact]
    public void RepeatedLinePastTheWindowStillPacksSmall()
    {
        byte[] aLine = Encoding.ASCII.GetBytes("A line that repeats, the same text again and again, long enough to matter here.\n");
        byte[] aSource = Enumerable.Repeat(aLine, 50).SelectMany(a => a).ToArray();

        byte[] aPacked = Pack(aSource);

        Assert.True(aPacked.Length < aSource.Length / 10, $"{aSource.Length} bytes packed to {aPacked.Length}");
        Assert.Equal(aSource, Unpack(aPacked, aSource.Length));
    }

    private class TreeProbe : LZSS
    {
        public unsafe bool AnyNodeHasASmallerChild()
        {
            // Reads the first 1024 node slots, stepping LZSS_NODE_SIZE bytes each time, through
            // the inherited pNodes pointer.
            for (uint i = 0; i < 1024; i++)
            {
                if (((LZSSNode*)(pNodes + Functions.LZSS_NODE_SIZE * i))->sSmallerChild != null)
                {
                    return true;
                }
            }
            return false;
        }
    }

    [Fact]
    public unsafe void SearchTreesBranchBothWays()
    {
        // Strings that sort below a node go to its smaller side; were every one sent to the larger
        // side, each tree would be a chain that every insertion walks in full.
        byte[] aSource = Words(3000);
        // Twice the input size, so output room never limits the packer.
        byte[] aPacked = new byte[aSource.Length * 2];
        TreeProbe oComp = new TreeProbe();
        fixed (byte* pSource = aSource, pPacked = aPacked)
        {
            oComp.Compress(new cIOInputBuffer((IntPtr)pSource, (uint)aSource.Length), new cIOOutputBuffer((IntPtr)pPacked, (uint)aPacked.Length));
        }

        Assert.True(oComp.AnyNodeHasASmallerChild());
        // Destroy comes after the probe, because the probe reads node memory.
        oComp.Destroy();
    }

    [Fact]
    public void StreamCutShortUnpacksWhatItCan()
    {
        byte[] aSource = Words(3000);
        byte[] aPacked = Pack(aSource);

        // Half the stream should still give some bytes but not all, and those bytes must be a
        // prefix of the source.
        byte[] aExpanded = Unpack(aPacked[..(aPacked.Length / 2)], aSource.Length);

        Assert.InRange(aExpanded.Length, 1, aSource.Length - 1);
        Assert.Equal(aSource[..aExpanded.Length], aExpanded);
    }

    [Fact]
    public void InitHookIsTheModuleInitializer()
    {
        // Looks up RunInitProcs on the assembly's Module type by name, then checks that it carries
        // ModuleInitializerAttribute.
        Assert.True(typeof(Functions).Assembly.GetType("Module").GetMethod("RunInitProcs").IsDefined(typeof(ModuleInitializerAttribute), false));
    }
}
