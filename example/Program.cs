using System;
using BigEditCS;

// ARCHIVE lists the entries; ARCHIVE NAME prints one; ARCHIVE NAME OUT removes one, writes OUT.
using var big = new BigFileCS(args[0]);
if (args.Length == 1)
{
    string[] names = big.GetFileNames();
    for (uint i = 0; i < names.Length; i++)
    {
        Console.WriteLine($"{i} {big.GetEntrySize(i)} {names[i]}");
    }
    Console.WriteLine($"{names.Length} entries, {big.GetSize()} bytes");
}
else if (args.Length == 2)
{
    Console.OpenStandardOutput().Write(big.GetEntryByName(args[1]), 0, (int)big.GetEntrySizeByName(args[1]));
}
else
{
    bool found = big.RemoveEntryByName(args[1]);
    Console.WriteLine($"{args[1]} {(found ? "removed" : "not found")}, written: {big.Write(args[2])}");
}
