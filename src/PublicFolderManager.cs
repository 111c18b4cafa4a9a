/*
 * Maps URL prefixes to directories on disk and serves the files under them. AddFolder records each
 * mapping, and for immutable folders it reads every file into a shared in-memory dictionary keyed
 * by URL. Serve first looks the request URL up in that dictionary and writes the cached bytes
 * asynchronously; otherwise it tries the folders in order and streams the matching file from disk.
 * The folder array and the cache are static, so they are shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NetFluid.Caching
{
    internal class PublicFolderManager
    {
        struct Folder
        {
            public string Uri;
            public string Path;
            public bool Immutable;
        }
        /// <summary>
        /// AddFolder replaces this whole array rather than changing it, keeping it sorted by Uri
        /// length, shortest first.
        /// </summary>
        static Folder[] folders = new Folder[0];

        /// <summary>
        /// Filled only by AddFolder; when a URL is already present, the first bytes read are kept.
        /// </summary>
        static readonly Dictionary<string, byte[]> immutableCache = new Dictionary<string, byte[]>();

        internal static void AddFolder(string uri, string path, bool immutable)
        {
            // Serve checks resolved paths against this stored absolute path, so the two must use
            // the same form.
            path = System.IO.Path.GetFullPath(path);

            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }

            // The trailing separator is trimmed so that Serve appends exactly one, e.g. "/www/"
            // becomes "/www".
            if (path.EndsWith(System.IO.Path.DirectorySeparatorChar))
            {
                path = path.Substring(0, path.Length - 1);
            }

            // OrderBy is stable, so folders whose Uris have the same length keep the order in
            // which they were added.
            folders = folders.Concat(new[]
            {
                new Folder
                {
                    Uri = uri,
                    Path = path,
                    Immutable = immutable
                }
            }).OrderBy(x => x.Uri.Length).ToArray();

            if (!immutable) return;
            
            // With uri "/static" and the file css/a.css, the key becomes "/static/css/a.css".
            var baseuri = uri.EndsWith('/') ? uri : uri + "/";

            foreach (var item in Directory.GetFiles(path, "*.*", SearchOption.AllDirectories))
            {
                var fileuri = item.Substring(path.Length).Replace(Path.DirectorySeparatorChar, '/');
                // Cutting off the folder path leaves the separator that followed it, which has
                // become a leading '/'.
                if (fileuri[0] == '/') fileuri = fileuri.Substring(1);

                var curi = baseuri + fileuri;

                // Files are read only here, so later changes on disk are not seen through the
                // cache.
                if (!immutableCache.ContainsKey(curi))
                    immutableCache.Add(curi, File.ReadAllBytes(item));
            }
        }
        internal static bool IsPublic(string uri)
        {
            return folders.Any(item => uri.StartsWith(item.Uri));
        }
        internal static bool Serve(Context c)
        {
            byte[] cached;
            if (immutableCache.TryGetValue(c.Request.Url, out cached))
            {
                if (DateTime.TryParse(c.Request.Headers["If-Modified-Since"], out var ifModifiedSince))
                {
                    c.Response.StatusCode = StatusCode.NotModified;
                    c.Close();
                }
                else
                {
                    c.Response.ContentType = MimeTypes.GetType(c.Request.Url);
                    c.Response.Headers["Cache-Control"] = "max-age=29030400";
                    c.Response.Headers["Last-Modified"] = DateTime.MinValue.ToString("r");
                    c.Response.Headers["Vary"] = "Accept-Encoding";
                    c.SendHeaders();

                    // The write is asynchronous, so the context is closed only in the callback,
                    // once the write has ended, whether or not all bytes went out.
                    c.OutputStream.BeginWrite(cached, 0, cached.Length, x =>
                    {
                        try
                        {
                            try { c.OutputStream.EndWrite(x); }
                            finally { c.Close(); }
                        }
                        catch (Exception)
                        {
                            //Internet went off, memory deallocated etc..
                        }
                    }, null);
                }
                // This returns true before the asynchronous write has finished.
                return true;
            }

            // Shorter prefixes are tried first, and the first folder that holds the file serves
            // it.
            foreach (var folder in folders)
            {
                if (c.Request.Url.StartsWith(folder.Uri))
                {
                    // The part of the request URL past the folder's Uri is appended to the folder
                    // path, as in AddFolder's immutable branch.
                    var path = System.IO.Path.GetFullPath(folder.Path + System.IO.Path.DirectorySeparatorChar + c.Request.Url.Substring(folder.Uri.Length).Replace('/', System.IO.Path.DirectorySeparatorChar));

                    // A path that resolves outside the folder makes Serve return false without
                    // trying the remaining folders.
                    if (!path.StartsWith(folder.Path + System.IO.Path.DirectorySeparatorChar)) return false;

                    if (System.IO.File.Exists(path))
                    {
                        // The file is opened before the headers are sent, so one that is gone by now
                        // is answered as missing.
                        FileStream fs;
                        // FileShare.ReadWrite lets the file be read while another process has it
                        // open for writing; an IOException moves on to the next folder.
                        try { fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); }
                        catch (IOException) { continue; }

                        c.Response.ContentType = MimeTypes.GetType(c.Request.Url);
                        c.SendHeaders();

                        using (fs)
                        {
                            // The whole file is copied synchronously before the context is closed.
                            fs.CopyTo(c.OutputStream);
                        }
                        c.Close();
                        return true;
                    }
                }
            }
            // Reached when no folder prefix matched or no file was found, so the caller can handle
            // the request.
            return false;
        }
    }
}
