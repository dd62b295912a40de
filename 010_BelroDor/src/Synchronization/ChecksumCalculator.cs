/*
 * Computes a lowercase hex MD5 checksum of a file, returning null instead of throwing when the
 * path is empty, the file is missing or reading fails.
 */
using BelroDor.IO;

namespace BelroDor.Synchronization;

public static class ChecksumCalculator
{
    /// <summary>
    /// One MD5 instance is created lazily and shared by every caller, so hashing is serialized by
    /// the lock below.
    /// </summary>
    static readonly Lazy<System.Security.Cryptography.MD5> Md5 = new(System.Security.Cryptography.MD5.Create);

    public static string? GetChecksum(string filePath, IFileSystem fileSystem)
    {
        if (string.IsNullOrEmpty(filePath) || !fileSystem.File.Exists(filePath))
            return null;

        try
        {
            using var stream = fileSystem.File.OpenRead(filePath);
            // The 16-byte digest becomes 32 lowercase hex characters once the dashes from
            // BitConverter are removed.
            lock (Md5)
                return BitConverter.ToString(Md5.Value!.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        catch (Exception)
        {
            return null;
        }
    }
}
