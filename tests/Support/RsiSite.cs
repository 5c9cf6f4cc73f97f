// Test helper: plays the RSI site. WebRequest.RegisterPrefix routes every https://robertsspaceindustries.com/
// request of this process to a loopback HttpListener whose answers the test computes (Handle).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace TORTELIN.Tests
{
    /// <summary>
    /// One request as the listener received it, with its headers copied into a new collection.
    /// </summary>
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
        /// <summary>
        /// Status defaults to 200 and ContentType to JSON; Serve turns a null reply into a 404 with
        /// an empty body.
        /// </summary>
        public RsiReply(string body, int status = 200) { Body = body; Status = status; }
    }

    public static class RsiSite
    {
        // Two ships with pictures: what RefreshCatalog downloads at every MainForm start.
        public const string ShipMatrix = "{\"data\":[{\"id\":\"1\",\"name\":\"Aurora MR\",\"manufacturer\":{\"name\":\"Roberts Space Industries\",\"code\":\"RSI\"},\"media\":[{\"images\":{\"store_small\":\"https://robertsspaceindustries.com/media/aurora-small.jpg\",\"store_slideshow_large\":\"https://robertsspaceindustries.com/media/aurora-large.jpg\"}}]},{\"id\":\"2\",\"name\":\"Cutlass Black\",\"manufacturer\":{\"name\":\"Drake Interplanetary\",\"code\":\"DRAK\"},\"media\":[]}]}";

        // The test's answer to a request; null gives 404. Ui.Run resets it to Default before each test.
        public static Func<RsiRequest, RsiReply> Handle = Default;
        /// <summary>
        /// Serve adds to this list from listener callback threads, so every reader takes the same
        /// lock.
        /// </summary>
        public static readonly List<RsiRequest> Requests = new List<RsiRequest>();
        static readonly HttpListener listener = new HttpListener();
        static readonly string root;

        /// <summary>
        /// StartsWith lets a query string follow the ship matrix path; any other path gives null,
        /// and Serve answers it with 404.
        /// </summary>
        public static RsiReply Default(RsiRequest r) => r.Path.StartsWith("/ship-matrix/index") ? new RsiReply(ShipMatrix) : null;

        /// <summary>
        /// Restores the default handler and drops the recorded requests, so each test starts with
        /// an empty log.
        /// </summary>
        public static void Reset() { Handle = Default; lock (Requests) Requests.Clear(); }

        static RsiSite()
        {
            // Binding to port 0 lets the system pick a free port; the probe is closed at once so
            // the HttpListener can take that port.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            root = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(root + "/");
            listener.Start();
            // Starts the accept chain; each Serve call re-arms it.
            listener.BeginGetContext(Serve, null);
            // From here, any WebRequest.Create for the site's https prefix builds a plain HTTP
            // request to the loopback listener instead.
            WebRequest.RegisterPrefix("https://robertsspaceindustries.com/", new Creator());
        }

        // Touching the class starts the listener and the routing.
        public static void Start() { }

        sealed class Creator : IWebRequestCreate
        {
            /// <summary>
            /// Keeps only the path and query: a request for the site's /graphql?x=1 goes to root +
            /// /graphql?x=1, so scheme and host are dropped.
            /// </summary>
            public WebRequest Create(Uri uri) => WebRequest.CreateHttp(root + uri.PathAndQuery);
        }

        static void Serve(IAsyncResult ar)
        {
            HttpListenerContext context;
            // EndGetContext throws once the listener is stopped; returning then ends the accept
            // chain.
            try { context = listener.EndGetContext(ar); } catch { return; }
            // Re-armed before handling, so the next request is accepted while a slow handler, such
            // as the held POST, still runs.
            listener.BeginGetContext(Serve, null);
            var request = new RsiRequest { Method = context.Request.HttpMethod, Path = context.Request.Url.PathAndQuery, Headers = new WebHeaderCollection() };
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) request.Body = reader.ReadToEnd();
            foreach (string key in context.Request.Headers.AllKeys) request.Headers[key] = context.Request.Headers[key];
            // Recorded before Handle runs, so the request is logged even when the handler throws.
            lock (Requests) Requests.Add(request);
            RsiReply reply;
            // A handler exception becomes a 500 reply whose body is the exception message; a
            // non-JSON POST body, for example, fails this way in RsiStore.
            try { reply = Handle(request) ?? new RsiReply("", 404); }
            catch (Exception ex) { reply = new RsiReply(ex.Message, 500); }
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.ContentType;
            foreach (var header in reply.Headers) context.Response.Headers[header.Key] = header.Value;
            byte[] bytes = Encoding.UTF8.GetBytes(reply.Body);
            // Write and close failures are ignored, for example when the client has already gone.
            try { context.Response.OutputStream.Write(bytes, 0, bytes.Length); context.Response.Close(); } catch { }
        }
    }

    // A store computed from its ships (id, name, msrp, warbond, start): each sells a Standard SKU at msrp and,
    // if warbond > 0, a Warbond SKU at that price; an upgrade costs the SKU price minus the source's msrp;
    // start ships can be upgraded from. Prices are in USD until the app asks for EUR and Euro holds.
    // EndlessPages: the store search never gives a short page. Use: RsiSite.Handle = store.Answer.
    public sealed class RsiStore
    {
        public readonly List<(int id, string name, int msrp, int warbond, bool start)> Ships = new List<(int, string, int, int, bool)>();
        /// <summary>
        /// Euro decides whether a setCurrency to EUR is honoured; EndlessPages makes every search
        /// page full.
        /// </summary>
        public bool Euro = true, EndlessPages;
        /// <summary>
        /// Current currency, set only by setCurrency posts and kept across requests until the next
        /// one.
        /// </summary>
        bool euro;

        public RsiReply Answer(RsiRequest request)
        {
            // GETs get the ship matrix on its path and an empty HTML page on any other path.
            if (request.Method == "GET") return RsiSite.Default(request) ?? new RsiReply("<html></html>");
            var j = Ui.Parse(request.Body);
            string q = j.TryGetValue("query", out object v) ? (string)v : "";
            var vars = j.TryGetValue("variables", out v) ? v as Dictionary<string, object> : null;
            // As GraphQL does, a query that declares $name as required is refused without it.
            if (Regex.IsMatch(q, @"\$name:\s*String!") && vars?.ContainsKey("name") != true) return new RsiReply("{\"errors\":[{\"message\":\"$name missing\"}]}");
            // Takes currency or currencyCode from the body. Example: with Euro true and currency
            // EUR, euro becomes true; with Euro false, it becomes false whatever the body says.
            if (request.Path == "/api/store/setCurrency") euro = Euro && (j.TryGetValue("currency", out v) || j.TryGetValue("currencyCode", out v)) && "EUR".Equals(v);
            // Other API paths, and setCurrency after the currency is set, answer an empty object.
            if (request.Path.StartsWith("/api/")) return new RsiReply("{}");
            // Only currencyCode changes between answers; the exchange rate stays 9200 whichever
            // currency is set.
            var pricing = new { currencyCode = euro ? "EUR" : "USD", exponent = 2, exchangeRate = 9200, taxRate = 0, isTaxInclusive = false, taxInclusive = true };
            var from = Regex.Match(q, @"to\(from: (\d+)\)");
            object data;
            if (q.Contains("AvailabilityQuery"))
                data = new { store = new { context = new { pricing }, products = new[] { new { id = "wb", skus = new[] { new { id = "wb-sku", available = true } } } } } };
            else if (q.Contains("eqp_"))
                data = Regex.Matches(q, "(s\\d+): eqp[^\"]*\"([^\"]*)\"").Cast<Match>().ToDictionary(m => m.Groups[1].Value,
                    m => Ships.Where(s => s.name.ToLowerInvariant() == m.Groups[2].Value).Select(s => new { id = "" + s.id, price = Skus(s).Min(k => k.amount) }));
            else if (from.Success)
            {
                // First throws for an unknown source id, which Serve turns into a 500. Only dearer
                // ships are listed: from Alpha, Beta s2 5000 and w2 4000, Gamma s3 and w3 10000
                // each, and Alpha itself is left out.
                int floor = Ships.First(s => "" + s.id == from.Groups[1].Value).msrp;
                data = new { to = new { ships = Ships.Where(s => s.msrp > floor).Select(s => new { id = "" + s.id, skus = Skus(s).Select(k => new { k.id, k.title, available = true, upgradePrice = k.amount - floor }) }) } };
            }
            else if (request.Path.StartsWith("/pledge-store/"))
                data = new { app = new { pricing }, ships = Ships.Select(s => new { id = "" + s.id, s.name, s.msrp }), from = new { ships = Ships.Where(s => s.start).Select(s => new { id = "" + s.id }) } };
            else if (q.Contains("gemdeliveryprogram")) data = new { store = new { gemdeliveryprogram = new { disableclaim = true } } };
            else if (q.Contains("buyItem"))
                data = new { store = new { resources = Ships.Where(s => "SHIP".Equals(vars["name"])).Select(s => new { slug = s.name.ToLowerInvariant(), nativename = s.name, type = "goods", nativepricing = new { price = s.msrp } }) } };
            else if (q.Contains("browseFilter")) data = new { store = new { extras = new { resources = new[] { new { id = "ships" } } }, packages = new { } } };
            else
            {
                // Pages are 1-based: page 1 skips 0 items, page 2 skips 100.
                int page = (int)((Dictionary<string, object>)vars["query"])["page"];
                // Endless mode gives 100 items on every page, ids from page × 100. Otherwise the
                // SKUs are flattened in ship order (s1, s2, w2, s3, w3), so page 1 has 5 items and
                // page 2 none; Warbond SKUs get -Warbond added to their path.
                var items = EndlessPages ? Enumerable.Range(page * 100, 100).Select(i => (id: "x" + i, title: "", path: "x", amount: 1))
                    : Ships.SelectMany(s => Skus(s).Select(k => (k.id, k.title, path: "ships/" + s.name + (k.id[0] == 'w' ? "-Warbond" : ""), k.amount))).Skip(page * 100 - 100).Take(100);
                // isWarbond is true when the SKU id starts with w.
                data = new { store = new { context = new { pricing }, search = new { resources = items.Select(i => new { i.id, i.title, url = "/pledge/" + i.path, isWarbond = i.id[0] == 'w', stock = new { available = true }, price = new { i.amount } }) } } };
            }
            return new RsiReply(Ui.Serializer.Serialize(new { data }));
        }

        static IEnumerable<(string id, string title, int amount)> Skus((int id, string name, int msrp, int warbond, bool start) s)
        {
            // The Standard SKU is always yielded; the Warbond SKU only when its price is above 0.
            // Example: Alpha gives s1 at 5000 only, Beta gives s2 at 10000 and w2 at 9000.
            yield return ("s" + s.id, s.name + " Standard", s.msrp);
            if (s.warbond > 0) yield return ("w" + s.id, s.name + " Warbond", s.warbond);
        }
    }
}
