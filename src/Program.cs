using System;
using System.Net;
using NetFluid.Caching;

namespace NetFluid
{
    // dotnet run --project src -- <prefix> [<uri> <path> <immutable>]...
    public static class Program
    {
        public static void Main(string[] args)
        {
            for (var i = 1; i + 2 < args.Length; i += 3)
                PublicFolderManager.AddFolder(args[i], args[i + 1], bool.Parse(args[i + 2]));

            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Listening on " + args[0]);

            while (true)
            {
                var c = new Context(listener.GetContext());
                try
                {
                    if (PublicFolderManager.IsPublic(c.Request.Url) && PublicFolderManager.Serve(c)) continue;
                    c.Response.StatusCode = StatusCode.NotFound;
                    c.Close();
                }
                catch (HttpListenerException)
                {
                    // The client went away while its answer was written; the next one is served.
                    c.Close();
                }
            }
        }
    }
}
