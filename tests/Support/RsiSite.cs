// Loopback RSI site: while a RsiSite lives, WebRequests to https://robertsspaceindustries.com/ go to its
// listener on 127.0.0.1 (WebRequest.RegisterPrefix). answer(call) gives the body: a string as is, any other
// object as JSON; status 200, or 500 when answer throws. Calls lists what the app sent.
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
        public sealed class Call { public string Method, Path; public NameValueCollection Headers; public Dictionary<string, object> Json; }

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
            root = new Uri("http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/");
            probe.Stop();
            this.answer = answer;
            listener.Prefixes.Add(root.AbsoluteUri);
            listener.Start();
            current = this;
            Task.Run(async () => { while (true) { var c = await listener.GetContextAsync(); var _ = Task.Run(() => Serve(c)); } });
        }

        void Serve(HttpListenerContext context)
        {
            var call = new Call { Method = context.Request.HttpMethod, Path = context.Request.Url.AbsolutePath, Headers = context.Request.Headers };
            try { call.Json = Ui.Parse(new StreamReader(context.Request.InputStream).ReadToEnd()); } catch { }
            lock (Calls) Calls.Add(call);
            object body;
            try { body = answer(call); } catch (Exception ex) { body = ex.Message; context.Response.StatusCode = 500; }
            byte[] bytes = Encoding.UTF8.GetBytes(body as string ?? Ui.Serializer.Serialize(body));
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            current = null;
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

    // A store computed from its ships (id, name, msrp, warbond, start): each sells a Standard SKU at msrp and,
    // if warbond > 0, a Warbond SKU at that price; an upgrade costs the SKU price minus the source's msrp;
    // start ships can be upgraded from. Prices are in USD until the app asks for EUR and Euro holds.
    // EndlessPages: the store search never gives a short page.
    public sealed class RsiStore
    {
        public readonly List<(int id, string name, int msrp, int warbond, bool start)> Ships = new List<(int, string, int, int, bool)>();
        public bool Euro = true, EndlessPages;
        bool euro;

        public object Answer(RsiSite.Call call)
        {
            var j = call.Json ?? new Dictionary<string, object>();
            string q = j.TryGetValue("query", out object v) ? (string)v : "";
            var vars = j.TryGetValue("variables", out v) ? v as Dictionary<string, object> : null;
            if (call.Path == "/ship-matrix/index") return new { data = Ships.Select(s => new { id = "" + s.id, s.name }) };
            if (call.Method == "GET") return "<html></html>";
            if (call.Path == "/api/store/setCurrency") euro = Euro && (j.TryGetValue("currency", out v) || j.TryGetValue("currencyCode", out v)) && "EUR".Equals(v);
            if (call.Path.StartsWith("/api/")) return new { success = 1 };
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
                int floor = Ships.First(s => "" + s.id == from.Groups[1].Value).msrp;
                data = new { to = new { ships = Ships.Where(s => s.msrp > floor).Select(s => new { id = "" + s.id, skus = Skus(s).Select(k => new { k.id, k.title, available = true, upgradePrice = k.amount - floor }) }) } };
            }
            else if (call.Path.StartsWith("/pledge-store/"))
                data = new { app = new { pricing }, ships = Ships.Select(s => new { id = "" + s.id, s.name, s.msrp }), from = new { ships = Ships.Where(s => s.start).Select(s => new { id = "" + s.id }) } };
            else if (q.Contains("gemdeliveryprogram")) data = new { store = new { gemdeliveryprogram = new { disableclaim = true } } };
            else if (q.Contains("buyItem"))
                data = new { store = new { resources = Ships.Where(s => "SHIP".Equals(vars["name"])).Select(s => new { slug = s.name.ToLowerInvariant(), nativename = s.name, type = "goods", nativepricing = new { price = s.msrp } }) } };
            else if (q.Contains("browseFilter")) data = new { store = new { extras = new { resources = new[] { new { id = "ships" } } }, packages = new { } } };
            else
            {
                int page = (int)((Dictionary<string, object>)vars["query"])["page"];
                var items = EndlessPages ? Enumerable.Range(page * 100, 100).Select(i => (id: "x" + i, title: "", path: "x", amount: 1))
                    : Ships.SelectMany(s => Skus(s).Select(k => (k.id, k.title, path: "ships/" + s.name + (k.id[0] == 'w' ? "-Warbond" : ""), k.amount))).Skip(page * 100 - 100).Take(100);
                data = new { store = new { context = new { pricing }, search = new { resources = items.Select(i => new { i.id, i.title, url = "/pledge/" + i.path, isWarbond = i.id[0] == 'w', stock = new { available = true }, price = new { i.amount } }) } } };
            }
            return new { data };
        }

        static IEnumerable<(string id, string title, int amount)> Skus((int id, string name, int msrp, int warbond, bool start) s)
        {
            yield return ("s" + s.id, s.name + " Standard", s.msrp);
            if (s.warbond > 0) yield return ("w" + s.id, s.name + " Warbond", s.warbond);
        }
    }
}
