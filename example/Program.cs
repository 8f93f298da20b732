// Packs INPUT into PACKED and unpacks it into OUTPUT, then does the same in memory, and prints the
// count that each call returns.
using System;
using System.IO;
using ReportPro3_Compression;

unsafe
{
    byte[] aSource = File.ReadAllBytes(args[0]);
    byte[] aPacked = new byte[aSource.Length + aSource.Length / 8 + 1];
    byte[] aExpanded = new byte[aSource.Length];

    Console.WriteLine($"LZSSCompressFile: {Functions.LZSSCompressFile(args[0], args[1])}");
    Console.WriteLine($"LZSSExpandFile: {Functions.LZSSExpandFile(args[1], args[2])}");
    fixed (byte* pSource = aSource, pPacked = aPacked, pExpanded = aExpanded)
    {
        uint nPacked = Functions.LZSSCompressBuffer(pSource, (uint)aSource.Length, pPacked, (uint)aPacked.Length);
        Console.WriteLine($"LZSSCompressBuffer: {nPacked}");
        Console.WriteLine($"LZSSExpandBuffer: {Functions.LZSSExpandBuffer(pPacked, nPacked, pExpanded, (uint)aExpanded.Length)}");
    }
}
