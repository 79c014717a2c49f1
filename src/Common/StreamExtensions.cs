/*
 * Copies a stream into another in 4096-byte chunks, from their current positions, until Read
 * returns zero; neither stream is flushed or closed.
 */
using System.IO;

namespace Cyneno.SideloaderMint.Common;

internal static class StreamExtensions
{
    public static void CopyTo(this Stream from, Stream to)
    {
        var bytes = new byte[4096];
        int n;

        while ((n = from.Read(bytes, 0, bytes.Length)) > 0)
        {
            to.Write(bytes, 0, n);
        }
    }
}
