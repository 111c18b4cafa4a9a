/*
 * Picks a content type from the extension of a URL or path, lowercased first. Unknown or missing
 * extensions fall back to application/octet-stream.
 */
using System.Collections.Generic;
using System.IO;

namespace NetFluid
{
    internal static class MimeTypes
    {
        static readonly Dictionary<string, string> types = new Dictionary<string, string>
        {
            { ".html", "text/html" },
            { ".css", "text/css" },
            { ".js", "text/javascript" },
            { ".json", "application/json" },
            { ".txt", "text/plain" },
            { ".png", "image/png" },
            { ".jpg", "image/jpeg" },
            { ".gif", "image/gif" },
            { ".svg", "image/svg+xml" },
            { ".ico", "image/x-icon" }
        };

        internal static string GetType(string url)
        {
            string type;
            // For "/css/A.CSS", GetExtension gives ".CSS", which lowers to ".css" and yields
            // "text/css". For "/data.bin", no key matches.
            return types.TryGetValue(Path.GetExtension(url).ToLowerInvariant(), out type) ? type : "application/octet-stream";
        }
    }
}
