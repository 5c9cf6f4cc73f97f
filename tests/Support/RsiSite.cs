// Loopback stand-in for the RSI site. new RsiSite(answer) listens on 127.0.0.1 (random port); while it
// lives, every WebRequest to https://robertsspaceindustries.com/ (WebClient, HttpWebRequest) goes to it
// through WebRequest.RegisterPrefix. answer(call) gives the reply: an RsiSite.Reply, a string (sent as is)
// or any object (sent as JSON), status 200. Calls lists what the app sent. RsiStore is a store whose
// answers follow from its ships.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TORTELIN.Tests
{
    public sealed class RsiSite : IDisposable
    {
        public sealed class Call { public string Method, Path, Body; public NameValueCollection Headers; public Dictionary<string, object> Json; }
        public sealed class Reply { public int Status = 200; public object Body; public string Cookie; }

        static RsiSite current;
        readonly HttpListener listener = new HttpListener();
        readonly Func<Call, object> answer;
        readonly Uri root;
        public readonly List<Call> Calls = new List<Call>();

        static RsiSite() => WebRequest.RegisterPrefix("https://robertsspaceindustries.com/", new Route());

        public RsiSite(Func<Call, object> answer)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            root = new Uri("http://127.0.0.1:" + port + "/");
            this.answer = answer;
            listener.Prefixes.Add(root.AbsoluteUri);
            listener.Start();
            current = this;
            Task.Run(Loop);
        }

        async Task Loop()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                var _ = Task.Run(() => Serve(context));
            }
        }

        void Serve(HttpListenerContext context)
        {
            var call = new Call { Method = context.Request.HttpMethod, Path = context.Request.Url.PathAndQuery, Headers = context.Request.Headers };
            call.Body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            try { call.Json = Ui.Parse(call.Body); } catch { }
            lock (Calls) Calls.Add(call);
            object result;
            try { result = answer(call); } catch (Exception ex) { result = new Reply { Status = 500, Body = ex.Message }; }
            var reply = result as Reply ?? new Reply { Body = result };
            byte[] bytes = Encoding.UTF8.GetBytes(reply.Body as string ?? Ui.Serializer.Serialize(reply.Body));
            context.Response.StatusCode = reply.Status;
            if (reply.Cookie != null) context.Response.Headers.Add("Set-Cookie", reply.Cookie);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            if (current == this) current = null;
            listener.Close();
        }

        sealed class Route : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                var request = WebRequest.Create(new Uri(current?.root ?? new Uri("http://127.0.0.1:9/"), uri.PathAndQuery));
                request.Proxy = null;
                return request;
            }
        }
    }

    // A store with these ships. Each ship sells a Standard SKU at its Msrp and, when Warbond > 0, a Warbond
    // SKU at that price; an upgrade costs the SKU price minus the source's Msrp. Ships flagged Start can be
    // upgraded from. The store answers in USD until the app asks for EUR (Euro: whether it accepts).
    public sealed class RsiStore
    {
        public sealed class Ship { public int Id, Msrp, Warbond; public string Name; public bool Start; }
        public readonly List<Ship> Ships = new List<Ship>();
        public string Currency = "USD";
        public bool Euro = true, EndlessPages;

        public object Answer(RsiSite.Call call)
        {
            string query = Convert.ToString(call.Json?["query"] ?? "");
            if (call.Method == "GET" && call.Path.StartsWith("/ship-matrix"))
                return new { data = Ships.Select(s => new { id = s.Id.ToString(), name = s.Name }) };
            if (call.Method == "GET") return new RsiSite.Reply { Body = "<html></html>", Cookie = "Rsi-Token=site-token; Path=/" };
            if (call.Path.StartsWith("/api/store/setCurrency"))
            {
                if (Euro && (call.Json.ContainsKey("currency") ? call.Json["currency"] : call.Json["currencyCode"]) as string == "EUR") Currency = "EUR";
                return new { success = 1 };
            }
            if (call.Path.StartsWith("/api/")) return new { success = 1 };
            var pricing = new { currency = Currency, currencyCode = Currency, exponent = 2, exchangeRate = Currency == "EUR" ? 9200 : 10000, taxRate = 0, isTaxInclusive = false, taxInclusive = false };
            if (query.Contains("StoreUxcatalogAvailabilityQuery"))
                return new { data = new { store = new { context = new { pricing }, products = new[] { new { id = "wb", title = "Warbond", skus = new[] { new { id = "wb-sku", title = "Warbond", available = true } } } } } } };
            if (query.Contains("eqp_shopProductEquivalents"))
                return new { data = Regex.Matches(query, "(s\\d+): eqp_shopProductEquivalents[^\"]*\"([^\"]*)\"").Cast<Match>().ToDictionary(m => m.Groups[1].Value,
                    m => Ships.Where(s => s.Name.ToLowerInvariant() == m.Groups[2].Value).Select(s => new { id = s.Id.ToString(), name = s.Name, price = s.Warbond > 0 ? Math.Min(s.Warbond, s.Msrp) : s.Msrp }).ToArray()) };
            var from = Regex.Match(query, "to\\(from: (\\d+)\\)");
            if (from.Success)
            {
                var source = Ships.First(s => s.Id.ToString() == from.Groups[1].Value);
                return new { data = new { to = new { ships = Ships.Where(s => s.Msrp > source.Msrp).Select(s => new { id = s.Id.ToString(), skus = Skus(s).Select(k => new { k.id, k.title, k.available, price = k.amount, upgradePrice = k.amount - source.Msrp }) }) } } };
            }
            if (call.Path.StartsWith("/pledge-store/"))
                return new { data = new { app = new { pricing }, ships = Ships.Select(s => new { id = s.Id.ToString(), name = s.Name, msrp = s.Msrp }), from = new { ships = Ships.Where(s => s.Start).Select(s => new { id = s.Id.ToString() }) } } };
            if (query.Contains("gemdeliveryprogram")) return new { data = new { store = new { gemdeliveryprogram = new { disableclaim = true } } } };
            if (query.Contains("buyItem"))
                return new { data = new { store = new { resources = Convert.ToString(((Dictionary<string, object>)call.Json["variables"])["name"]) != "SHIP" ? new object[0] : Ships.Select(s => (object)new { slug = s.Name.ToLowerInvariant(), nativename = s.Name, type = "goods", nativepricing = new { price = s.Msrp } }).ToArray() } } };
            if (query.Contains("browseFilter")) return new { data = new { store = new { extras = new { resources = new[] { new { id = "ships" } } }, packages = new { resources = new object[0] } } } };
            int page = (int)((Dictionary<string, object>)((Dictionary<string, object>)call.Json["variables"])["query"])["page"];
            var items = EndlessPages ? Enumerable.Range(page * 100, 100).Select(i => (object)new { id = "x" + i, title = "x", url = "/pledge/x" + i, stock = new { available = true }, price = new { amount = 100 } })
                : Ships.SelectMany(s => Skus(s).Select(k => (object)new { id = k.id, title = k.title, url = "/pledge/ships/" + s.Name + (k.warbond ? "-Warbond" : ""), isWarbond = k.warbond, stock = new { k.available }, price = new { k.amount } })).Skip(page * 100 - 100).Take(100);
            return new { data = new { store = new { context = new { pricing = new { currencyCode = Currency, exponent = 2, taxInclusive = true } }, search = new { resources = items.ToArray() } } } };
        }

        static IEnumerable<(string id, string title, bool available, int amount, bool warbond)> Skus(Ship s)
        {
            yield return ("s" + s.Id, s.Name + " Standard", true, s.Msrp, false);
            if (s.Warbond > 0) yield return ("w" + s.Id, s.Name + " Warbond", true, s.Warbond, true);
        }
    }
}
