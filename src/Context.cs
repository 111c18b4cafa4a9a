/*
 * Wraps one HttpListener request so handlers read its path and headers and set a status and
 * content type on plain fields. Those two fields reach the real response only when SendHeaders
 * runs, and Close runs it first, so a status set before Close still applies. Headers, by contrast,
 * is the listener's own collection, so entries added to it go straight out.
 */
using System.Collections.Specialized;
using System.IO;
using System.Net;

namespace NetFluid
{
    // One request of .NET's HttpListener, with its path as Url and the response to build.
    internal class Context
    {
        internal class ContextRequest
        {
            public string Url;
            public NameValueCollection Headers;
        }

        internal class ContextResponse
        {
            /// <summary>
            /// Defaults to OK, so a handler sets a status only for other outcomes.
            /// </summary>
            public StatusCode StatusCode = StatusCode.OK;
            public string ContentType;
            public WebHeaderCollection Headers;
        }

        readonly HttpListenerResponse response;
        bool headersSent;

        public readonly ContextRequest Request;
        public readonly ContextResponse Response;

        public Context(HttpListenerContext context)
        {
            response = context.Response;
            // LocalPath drops the query string, so a request for "/a?x=1" gives Url "/a".
            Request = new ContextRequest { Url = context.Request.Url.LocalPath, Headers = context.Request.Headers };
            Response = new ContextResponse { Headers = response.Headers };
        }

        public Stream OutputStream
        {
            get { return response.OutputStream; }
        }

        public void SendHeaders()
        {
            // The flag makes repeat calls do nothing, so Close after an explicit SendHeaders does
            // not set the status and content type again.
            if (headersSent) return;
            headersSent = true;
            response.StatusCode = (int)Response.StatusCode;
            response.ContentType = Response.ContentType;
        }

        public void Close()
        {
            SendHeaders();
            response.Close();
        }
    }
}
