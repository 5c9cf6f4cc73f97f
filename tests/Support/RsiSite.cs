// Test helper: plays the RSI site. WebRequest.RegisterPrefix routes every https://robertsspaceindustries.com/
// request of this process to a loopback HttpListener whose answers the test computes (Handle).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace TORTELIN.Tests
{
    public sealed class RsiRequest
    {
        public string Method, Path, Body;
        public WebHeaderCollection Headers;
    }

    public sealed class RsiReply
    {
        public int Status = 200;
        public string Body = "";
        public string ContentType = "application/json";
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
        public RsiReply(string body, int status = 200) { Body = body; Status = status; }
    }

    public static class RsiSite
    {
        // Two ships with pictures: what RefreshCatalog downloads at every MainForm start.
        public const string ShipMatrix = "{\"data\":[{\"id\":\"1\",\"name\":\"Aurora MR\",\"manufacturer\":{\"name\":\"Roberts Space Industries\",\"code\":\"RSI\"},\"media\":[{\"images\":{\"store_small\":\"https://robertsspaceindustries.com/media/aurora-small.jpg\",\"store_slideshow_large\":\"https://robertsspaceindustries.com/media/aurora-large.jpg\"}}]},{\"id\":\"2\",\"name\":\"Cutlass Black\",\"manufacturer\":{\"name\":\"Drake Interplanetary\",\"code\":\"DRAK\"},\"media\":[]}]}";

        // The test's answer to a request; null gives 404. Ui.Run resets it to Default before each test.
        public static Func<RsiRequest, RsiReply> Handle = Default;
        public static readonly List<RsiRequest> Requests = new List<RsiRequest>();
        static readonly HttpListener listener = new HttpListener();
        static readonly string root;

        public static RsiReply Default(RsiRequest r) => r.Path.StartsWith("/ship-matrix/index") ? new RsiReply(ShipMatrix) : null;

        public static void Reset() { Handle = Default; lock (Requests) Requests.Clear(); }

        static RsiSite()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            root = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(root + "/");
            listener.Start();
            listener.BeginGetContext(Serve, null);
            WebRequest.RegisterPrefix("https://robertsspaceindustries.com/", new Creator());
        }

        // Touching the class starts the listener and the routing.
        public static void Start() { }

        sealed class Creator : IWebRequestCreate
        {
            public WebRequest Create(Uri uri) => WebRequest.CreateHttp(root + uri.PathAndQuery);
        }

        static void Serve(IAsyncResult ar)
        {
            HttpListenerContext context;
            try { context = listener.EndGetContext(ar); } catch { return; }
            listener.BeginGetContext(Serve, null);
            var request = new RsiRequest { Method = context.Request.HttpMethod, Path = context.Request.Url.PathAndQuery, Headers = new WebHeaderCollection() };
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) request.Body = reader.ReadToEnd();
            foreach (string key in context.Request.Headers.AllKeys) request.Headers[key] = context.Request.Headers[key];
            lock (Requests) Requests.Add(request);
            RsiReply reply;
            try { reply = Handle(request) ?? new RsiReply("", 404); }
            catch (Exception ex) { reply = new RsiReply(ex.Message, 500); }
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.ContentType;
            foreach (var header in reply.Headers) context.Response.Headers[header.Key] = header.Value;
            byte[] bytes = Encoding.UTF8.GetBytes(reply.Body);
            try { context.Response.OutputStream.Write(bytes, 0, bytes.Length); context.Response.Close(); } catch { }
        }
    }
}
