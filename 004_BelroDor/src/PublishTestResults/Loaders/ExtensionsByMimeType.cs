/*
 * Maps MIME types to file extensions and builds numbered attachment names for unnamed embeddings.
 * The table lookup ignores case.
 */
using System;
using System.Collections.Generic;

namespace BelroDor.PublishTestResults.Loaders
{
    public static class ExtensionsByMimeType
    {
        private static readonly Dictionary<string, string> Instance = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
        {
            {"image/png", ".png"},
            {"image/svg+xml", ".svg"},
            {"image/tiff", ".tiff"},
            {"image/bmp", ".bmp"},
            {"image/gif", ".gif"},
            {"image/vnd.microsoft.icon", ".ico"},
            {"image/jpeg", ".jpg"},
            {"image/webp", ".webp"},
            {"video/x-msvideo", ".avi"},
            {"video/mpeg", ".mpeg"},
            {"video/ogg", ".ogg"},
            {"video/mp2t", ".ts"},
            {"video/webm", ".webm"},
            {"video/3gpp", ".3gp"},
            {"video/3gpp2", ".3g2"},
            {"video/mp4", ".mp4"}
        };

        public static bool IsText(string mimeType)
        {
            return mimeType?.StartsWith("text/", StringComparison.InvariantCultureIgnoreCase) == true;
        }

        public static bool IsJson(string mimeType)
        {
            return mimeType?.EndsWith("/json", StringComparison.InvariantCultureIgnoreCase) == true;
        }

        public static bool IsXml(string mimeType)
        {
            return mimeType?.EndsWith("/xml", StringComparison.InvariantCultureIgnoreCase) == true;
        }

        public static bool TryGetExtension(string mimeType, out string extension, bool includeText = true)
        {
            if (string.IsNullOrEmpty(mimeType))
            {
                extension = null;
                return false;
            }

            // The table is checked first; when includeText is true, the JSON, XML and text suffix
            // rules follow in that order. So "application/json" gives ".json", "text/xml" gives
            // ".xml" rather than ".txt", and "text/csv" gives ".txt".
            if (Instance.TryGetValue(mimeType, out extension))
            {
                return true;
            }

            if (!includeText)
            {
                return false;
            }

            if (IsJson(mimeType))
            {
                extension = ".json";
                return true;
            }

            if (IsXml(mimeType))
            {
                extension = ".xml";
                return true;
            }

            if (IsText(mimeType))
            {
                extension = ".txt";
                return true;
            }

            return false;
        }

        public static string GetFileNameFromMimeType(string mimeType, ref int attachmentCounter)
        {
            // Unknown types get no extension, e.g. "application/zip" gives "application1" with the
            // counter at 0.
            if (!TryGetExtension(mimeType, out string extension))
            {
                extension = "";
            }

            // The part before the first '/' is lowercased as the prefix, and a null MIME type
            // falls back to "file".
            string mimeTypePrefix = mimeType?.Split('/')[0].ToLowerInvariant() ?? "file";

            // The counter is increased before use, so numbering starts at 1 and the caller sees
            // the new value.
            return $"{mimeTypePrefix}{++attachmentCounter}{extension}";
        }
    }
}
