/*
 * Returns the stream's bytes as Base64. A MemoryStream is read through ToArray, which returns its
 * whole content whatever its Position. Any other stream is first copied into a new MemoryStream
 * from its current position onward.
 */
using System;
using System.IO;

namespace BelroDor.Utils
{
    internal static class StreamExtensions
    {
        public static string ConvertToBase64(this Stream stream)
        {
            var memoryStream = stream as MemoryStream;
            if (memoryStream == null)
            {
                memoryStream = new MemoryStream();
                stream.CopyTo(memoryStream);
            }
            return Convert.ToBase64String(memoryStream.ToArray());
        }
    }
}
