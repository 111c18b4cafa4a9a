/*
 * Builds a temporary file tree, starts the real Main on a background thread with three folder
 * mappings, and sends HTTP requests through one shared HttpClient. The static fields run Start
 * once, before any test, so every test shares one server and one tree. Changes one test makes on
 * disk, such as rewriting cdn/x.js, stay visible to the others.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace NetFluid.Tests
{
    // Runs the program's own Main on a loopback port and asks it over HTTP.
    public class ServeTests
    {
        static readonly string root = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Static fields initialise in text order, so root exists before Start uses it.
        /// </summary>
        static readonly HttpClient client = Start();

        static HttpClient Start()
        {
            Directory.CreateDirectory(Path.Combine(root, "pub", "css"));
            Directory.CreateDirectory(Path.Combine(root, "cdn"));
            File.WriteAllText(Path.Combine(root, "pub", "css", "a.css"), "a{}");
            File.WriteAllText(Path.Combine(root, "pub", "data.bin"), "bin");
            File.WriteAllText(Path.Combine(root, "cdn", "x.js"), "cdn");
            // secret.txt lies outside every mapped folder and is the target of the climbing test.
            File.WriteAllText(Path.Combine(root, "secret.txt"), "secret");

            // Binding port 0 lets the OS choose a free port, which is released and then used in
            // the listener prefix.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var prefix = "http://localhost:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();

            // The prefix comes first, then triples of uri, path and immutable flag, matching
            // Main's loop from index 1 in steps of 3. root/new does not exist yet.
            var args = new[] { prefix, "/static", root + "/pub", "false", "/cdn", root + "/cdn", "true", "/new", root + "/new", "false" };
            new Thread(() => Program.Main(args)) { IsBackground = true }.Start();

            var http = new HttpClient { BaseAddress = new Uri(prefix) };
            // Polls up to 100 times, 100 ms apart (about 10 s). Any HTTP answer, even a 404, ends
            // the wait, while a refused connection surfaces from Wait as an AggregateException.
            for (var i = 0; i < 100; i++)
            {
                try { http.GetAsync("/").Wait(); break; }
                catch (AggregateException) { Thread.Sleep(100); }
            }
            return http;
        }

        static HttpResponseMessage Get(string url, string ifModifiedSince = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The header is added only when given, so a plain Get sends an unconditional request.
            if (ifModifiedSince != null) request.Headers.Add("If-Modified-Since", ifModifiedSince);
            return client.Send(request);
        }

        [Fact]
        public async Task DiskFolderServesFilesPastItsUriWithTheirContentType()
        {
            var css = Get("/static/css/a.css");
            Assert.Equal(HttpStatusCode.OK, css.StatusCode);
            Assert.Equal("a{}", await css.Content.ReadAsStringAsync());
            Assert.Equal("text/css", css.Content.Headers.ContentType.MediaType);
            Assert.Equal("application/octet-stream", Get("/static/data.bin").Content.Headers.ContentType.MediaType);
            Assert.Equal(HttpStatusCode.NotFound, Get("/static/css/none.css").StatusCode);
            // A link whose file is gone passes File.Exists: it is 404, and no empty file is made.
            File.CreateSymbolicLink(Path.Combine(root, "pub", "gone.css"), Path.Combine(root, "gone.css"));
            Assert.Equal(HttpStatusCode.NotFound, Get("/static/gone.css").StatusCode);
            Assert.False(File.Exists(Path.Combine(root, "gone.css")));

            // A client that leaves in the middle of a file does not stop the server.
            File.WriteAllBytes(Path.Combine(root, "pub", "big.bin"), new byte[64 << 20]);
            // A raw socket lets the test read 1000 bytes of the 64 MiB body (64 << 20) and then
            // drop the connection.
            using (var tcp = new TcpClient("localhost", client.BaseAddress.Port))
            {
                tcp.GetStream().Write(Encoding.ASCII.GetBytes("GET /static/big.bin HTTP/1.1\r\nHost: localhost\r\n\r\n"));
                tcp.GetStream().ReadExactly(new byte[1000]);
            }
            // This normal request still succeeding shows that Main's catch kept the accept loop
            // running.
            Assert.Equal(HttpStatusCode.OK, Get("/static/css/a.css").StatusCode);
        }

        [Fact]
        public async Task ImmutableFolderServesFromMemoryAndAnswers304()
        {
            // The file changes on disk before the request, yet the old text "cdn" is expected.
            File.WriteAllText(Path.Combine(root, "cdn", "x.js"), "changed");
            var js = Get("/cdn/x.js");
            Assert.Equal("cdn", await js.Content.ReadAsStringAsync());
            // 29030400 seconds is 336 days, or 48 weeks.
            Assert.Equal("max-age=29030400", js.Headers.CacheControl.ToString());
            Assert.Equal("Accept-Encoding", js.Headers.Vary.ToString());
            Assert.NotNull(js.Content.Headers.LastModified);
            // The current time in RFC 1123 ("r") form is no earlier than the file's time, so a 304
            // is expected.
            Assert.Equal(HttpStatusCode.NotModified, Get("/cdn/x.js", DateTime.UtcNow.ToString("r")).StatusCode);
        }

        [Fact]
        public void UrlOutsideOrClimbingOutOfFoldersIs404()
        {
            Assert.Equal(HttpStatusCode.NotFound, Get("/other/a.css").StatusCode);
            // %2f is an encoded slash, so this path would resolve to root/secret.txt if it were
            // decoded and combined.
            Assert.Equal(HttpStatusCode.NotFound, Get("/static/..%2fsecret.txt").StatusCode);
        }

        [Fact]
        public void AddFolderCreatesAMissingFolder()
        {
            // Start has already run Main, whose AddFolder call for /new is expected to create the
            // folder.
            Assert.True(Directory.Exists(Path.Combine(root, "new")));
        }
    }
}
