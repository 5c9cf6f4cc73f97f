/*
 * Drives MainForm's store features end to end, each test inside Ui.Run on the UI thread. Open
 * shows the form, waits for its dashboard page and can install a signed-in RSI view; every request
 * the form sends goes to the listener, which answers through the answer delegate, by default the
 * RsiStore built in the constructor. Tests either message the dashboard (Ask) or reach private
 * MainForm members by reflection (Call, Field, State). They read results with Get and Each, which
 * turn any result into parsed JSON and walk dotted paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.StandIn;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace TORTELIN.Tests
{
    // The store jobs on an RsiStore: Alpha (a start), Beta (Warbond cheaper than Standard), Gamma (not).
    public class StoreTests
    {
        /// <summary>
        /// Open waits until the RSI view's Source equals this exact text, and the tests set and
        /// read the session cookie for it.
        /// </summary>
        const string Hangar = "https://robertsspaceindustries.com/account/pledges";
        readonly RsiStore shop = new RsiStore();
        /// <summary>
        /// Open routes RsiSite.Handle through a lambda that reads this field on every request, so a
        /// test may replace it before Open (as the concurrent-check test does) and the new delegate
        /// still answers.
        /// </summary>
        Func<RsiRequest, RsiReply> answer;
        /// <summary>
        /// One owned Beta paid at 10000, its Standard price; the store sells Beta's Warbond at
        /// 9000, so a check on this payload finds a cheaper offer.
        /// </summary>
        readonly object[] beta = { new { model = "Beta", price = 10000 } };
        MainForm form;

        public StoreTests()
        {
            // Store for every test: Alpha (id 1, 5000, start ship, no Warbond), Beta (id 2,
            // Standard 10000, Warbond 9000), Gamma (id 3, Standard and Warbond both 15000).
            // Upgrades from Alpha cost the SKU price minus 5000, so Beta's Warbond upgrade is
            // 4000.
            shop.Ships.Add((1, "Alpha", 5000, 0, true));
            shop.Ships.Add((2, "Beta", 10000, 9000, false));
            shop.Ships.Add((3, "Gamma", 15000, 15000, false));
            answer = shop.Answer;
        }

        /// <summary>
        /// GetField gives null for an unknown name, so a renamed field shows up as a
        /// NullReferenceException in the caller.
        /// </summary>
        FieldInfo Field(string name) => typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// The form's live state: reading it shows what MainForm saved, and writing a key seeds
        /// data that MainForm reads next, as the tests do for catalog, offers and lastLoadout.
        /// </summary>
        Dictionary<string, object> State => ((StateStore)Field("store").GetValue(form)).State;
        /// <summary>
        /// Pumps messages for up to 8 s so continuations posted to the UI thread can run, then
        /// reads Result, which blocks if the task is still running and wraps a fault in
        /// AggregateException.
        /// </summary>
        static T Wait<T>(Task<T> task) { Ui.PumpUntil(() => task.IsCompleted, 8000); return task.Result; }
        /// <summary>
        /// The cast requires the private method to return Task&lt;object&gt; exactly.
        /// </summary>
        object Call(string name, params object[] args) => Wait((Task<object>)typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args));
        /// <summary>
        /// A round trip through the serializer turns anonymous objects, dictionaries and lists into
        /// parsed dictionaries and lists; each path segment is then a list index or a key. Example:
        /// offers.0.model reads result[offers][0][model]. The value must serialize to a JSON
        /// object, and whole numbers come back as int, which the int assertions rely on.
        /// </summary>
        static object Get(object value, string path) => path.Split('.').Aggregate(Ui.Parse(Ui.Serializer.Serialize(value)) as object, (v, k) => v is IList a ? a[int.Parse(k)] : ((Dictionary<string, object>)v)[k]);
        static IEnumerable<object> Each(object value, string path, string field) => ((IList)Get(value, path)).Cast<object>().Select(o => Get(o, field));

        // MainForm and its dashboard; with rsi, an RSI window signed in on the hangar (cookie Rsi-Token).
        CoreWebView2 Open(bool rsi = false)
        {
            // Set before the form starts so its startup requests, such as the catalog download,
            // are answered as well.
            RsiSite.Handle = r => answer(r);
            form = Ui.ShowMainForm();
            var dashboard = Ui.Dashboard();
            // Goes on after 3 s even if the private dashboardReady flag is still false.
            Ui.PumpUntil(() => (bool)Field("dashboardReady").GetValue(form), 3000);
            if (!rsi) return dashboard;
            var view = new WebView2();
            // ContinueWith turns the initialisation Task into a Task<bool> that Wait accepts, and
            // it completes even if initialisation faulted.
            Wait(view.EnsureCoreWebView2Async(null).ContinueWith(t => true));
            view.CoreWebView2.Navigate(Hangar);
            Ui.PumpUntil(() => view.CoreWebView2.Source == Hangar, 2000);
            // The cookie value that the warbond test expects back as the X-Rsi-Token header of
            // every POST.
            PageHook.SetCookie(view.CoreWebView2, Hangar, "Rsi-Token", "page-token");
            // Putting the view in the private rsi field makes MainForm use it as its signed-in RSI
            // window.
            Field("rsi").SetValue(form, view);
            return dashboard;
        }

        /// <summary>
        /// Copies under the lock because the listener callback adds to Requests on its own thread.
        /// </summary>
        static List<RsiRequest> Posts() { lock (RsiSite.Requests) return RsiSite.Requests.Where(r => r.Method == "POST").ToList(); }
        /// <summary>
        /// The message id is the method name, so replies are matched by method; a repeated Ask only
        /// sees replies posted after it starts.
        /// </summary>
        static Dictionary<string, object> Ask(CoreWebView2 dashboard, string method, object payload = null) => Ui.Ask(dashboard, new { id = method, method, payload }, 8000);

        [Fact]
        public void WarbondCheckGivesTheOffersAndWarnsOfUnsoldShips() => Ui.Run(() =>
        {
            // Delta is not in the store, so only Beta is offered (Warbond 9000 against the 10000
            // paid), and Delta comes back as a warning with status unavailable.
            var result = Ask(Open(true), "warbondCheck", new[] { beta[0], new { model = "Delta", price = 100 } })["result"];
            Assert.Equal(new object[] { "beta" }, Each(result, "offers", "model"));
            Assert.Equal(9000, Get(result, "offers.0.pledgePrice"));
            Assert.Equal(10000, Get(result, "offers.0.previousPledgePrice"));
            Assert.Equal(new object[] { "unavailable" }, Each(result, "warnings", "status"));
            // The check uses the RSI window's session.
            Assert.All(Posts(), c => Assert.Equal("page-token", c.Headers["X-Rsi-Token"]));
        });

        [Fact]
        public void MarketPricesGiveEachLinkItsStatus() => Ui.Run(() =>
        {
            // From Alpha (floor 5000): Beta's Warbond upgrade 9000 − 5000 = 4000 beats its
            // Standard upgrade 5000, so the link is available with reference 5000; both Gamma
            // upgrades cost 10000, so it is unavailable; Delta is absent from the store, so
            // unknown.
            var result = Ask(Open(), "marketPrices", new[] { new { id = "a", from = "Alpha", to = "Beta" }, new { id = "b", from = "Alpha", to = "Gamma" }, new { id = "c", from = "Alpha", to = "Delta" } })["result"];
            Assert.Equal(new object[] { "available", "unavailable", "unknown" }, Each(result, "offers", "status"));
            Assert.Equal(4000, Get(result, "offers.0.upgradePrice"));
            Assert.Equal(5000, Get(result, "offers.0.referencePrice"));
        });

        [Fact]
        public void EuroPricingIsConfirmedOnlyInEuros() => Ui.Run(() =>
        {
            var dashboard = Open();
            // With Euro on, setCurrency to EUR switches the store to EUR, and its pricing carries
            // the fixed exchange rate 9200.
            Assert.Equal(9200, Get(Ask(dashboard, "euroPricing"), "result.pricing.exchangeRate"));
            // The next setCurrency sets the store's currency back to USD, so pricing answers USD
            // and the app refuses it.
            shop.Euro = false;
            Assert.StartsWith("RSI n’a pas confirmé les tarifs en euros.", (string)Ask(dashboard, "euroPricing")["error"]);
        });

        // The hidden RSI page (current-offers-reader.js, played) posts the parts; a failed part keeps the saved one.
        [Fact]
        public void CurrentWarbondOffersKeepASavedPartWithItsError() => Ui.Run(() =>
        {
            // The hook reads this variable each time a script runs, so reassigning it changes the
            // next page answer.
            object part = new { offers = new[] { new { id = "store:w2" } } };
            PageHook.Script = (core, script) =>
            {
                // Group 1 keeps the quotes, so the id is already a JSON string and is pasted as
                // is; a script without a requestId gets no post.
                var id = Regex.Match(script, "requestId = (\"\\w+\")").Groups[1].Value;
                if (id.Length > 0) PageHook.PostFromPage(core, "{\"type\":\"tortelin-current-offers\",\"requestId\":" + id + ",\"result\":" + Ui.Serializer.Serialize(new { shop = part, ccu = new { }, scope = "EUR" }) + "}");
                return null;
            };
            var dashboard = Open();
            Assert.Equal("store:w2", Get(Ask(dashboard, "currentWarbondOffers"), "result.shop.offers.0.id"));
            // A failing shop part: the reply still carries the offers saved by the first call, and
            // the saved state records the error beside them.
            part = new { error = "refus" };
            Assert.Equal("store:w2", Get(Ask(dashboard, "currentWarbondOffers"), "result.shop.offers.0.id"));
            Assert.Equal("refus", Get(State["currentWarbondOffers"], "shop.error"));
        });

        // TORTELIN_CURRENT_WARBONDS (Receive calls GetCurrentWarbondOffers): store, upgrade (the session of the
        // answer core.js kept in the page) and Warbond offers, a CCU with its ship's catalog picture; a store
        // whose pages never end gives the saved Warbond part with the error, a page without template a session miss.
        [Fact]
        public void CurrentWarbondsGatherStoreUpgradeAndWarbondOffers() => Ui.Run(() =>
        {
            Open(true);
            // Waits until the startup catalog exists, then replaces it with one that pictures only
            // Beta; Gamma, absent from it, gets an empty image below.
            Ui.PumpUntil(() => State.ContainsKey("catalog"), 3000);
            State["catalog"] = Json.Parse("{\"ships\":[{\"name\":\"Beta\",\"srcLarge\":\"https://robertsspaceindustries.com/media/beta.jpg\"}]}");
            // Scripts naming the offer template get back JSON text whose value is a string that
            // itself holds JSON, so it is decoded twice before session.offers gives x; other
            // scripts get null.
            PageHook.Script = (core, script) => script.Contains("__tortelinOfferTemplate") ? Ui.Serializer.Serialize(Ui.Serializer.Serialize(new { session = new { offers = "x" } })) : null;
            var result = Call("GetCurrentWarbondOffers");
            // The store keys are the lowercased ship names that the buyItem answer gives as slugs.
            Assert.Equal(new object[] { "alpha", "beta", "gamma" }, Each(result, "store.offers", "key"));
            Assert.Equal("x", Get(result, "upgrades.offers"));
            Assert.Equal(new object[] { "store:w2", "store:w3" }, Each(result, "warbond.shop.offers", "id"));
            // Beta's Warbond carries its Standard price 10000 and Gamma's gets -1; below, the CCU
            // from Alpha to Beta is 10000 − 5000 = 5000.
            Assert.Equal(new object[] { 10000, -1 }, Each(result, "warbond.shop.offers", "standardPrice"));
            Assert.Equal(new object[] { "ccu:w2", "ccu:w3" }, Each(result, "warbond.ccu.offers", "id"));
            Assert.Equal(new object[] { 5000, -1 }, Each(result, "warbond.ccu.offers", "standardPrice"));
            Assert.Equal(new object[] { "https://robertsspaceindustries.com/media/beta.jpg", "" }, Each(result, "warbond.ccu.offers", "image"));
            // Saves this Warbond part so the failing call below has a saved part to fall back on.
            State["currentWarbondOffers"] = Get(result, "warbond");
            // Every search page now holds 100 items, so paging never reaches a short page and the
            // app stops with its too-many-pages error.
            shop.EndlessPages = true;
            // With no hook, no script returns a template, which the app reports as a session miss.
            PageHook.Script = null;
            result = Call("GetCurrentWarbondOffers");
            Assert.Equal("store:w2", Get(result, "warbond.shop.offers.0.id"));
            Assert.StartsWith("La boutique RSI contient trop de pages.", (string)Get(result, "warbond.shop.error"));
            Assert.Equal("session", Get(result, "upgrades.error"));
            Assert.Equal("TORTELIN_SESSION_MISS:TEMPLATE", Get(result, "upgrades.evidence"));
        });

        // One RSI session: signed in in the RSI window, its cookie reaches the site from the hidden current-offers
        // page's request (played: a fetch with the page's cookies), and the identity window's view holds it.
        [Fact]
        public void HiddenRsiPagesShareTheRsiWindowsSession() => Ui.Run(() =>
        {
            Open();
            var ensure = (Task)typeof(MainForm).GetMethod("EnsureRsi", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { false });
            Assert.True(Ui.PumpUntil(() => ensure.IsCompleted, 5000));
            var rsi = ((WebView2)Field("rsi").GetValue(form)).CoreWebView2;
            PageHook.SetCookie(rsi, Hangar, "Rsi-Token", "signed-in");
            PageHook.Script = (core, script) =>
            {
                var id = Regex.Match(script, "requestId = (\"\\w+\")").Groups[1].Value;
                // For a current-offers request, the hook reads the cookies of the view that runs
                // the script, sends them with a request that the prefix routing delivers to the
                // listener, then answers with an empty shop and CCU.
                if (id.Length > 0) core.CookieManager.GetCookiesAsync(Hangar).ContinueWith(t =>
                {
                    var request = System.Net.WebRequest.Create("https://robertsspaceindustries.com/graphql");
                    request.Headers["Cookie"] = string.Join("; ", t.Result.Select(c => c.Name + "=" + c.Value));
                    request.GetResponse().Close();
                    PageHook.PostFromPage(core, "{\"type\":\"tortelin-current-offers\",\"requestId\":" + id + ",\"result\":{\"shop\":{},\"ccu\":{}}}");
                });
                // Status probes: the RSI window reports unknown and any other view reports
                // connected.
                return core == rsi ? "{\"status\":\"unknown\"}" : "{\"status\":\"connected\",\"handle\":\"Pilot\"}";
            };
            Call("FetchCurrentWarbondOffers");
            // The listener sees this cookie only if the hidden page's cookie store holds the one
            // set on the RSI window.
            lock (RsiSite.Requests) Assert.Contains(RsiSite.Requests, r => r.Path == "/graphql" && r.Headers["Cookie"] == "Rsi-Token=signed-in");
            int views = PageHook.Created.Count;
            rsi.Navigate(Hangar);
            // Navigating the RSI window leads to a new view; Single requires that view to hold
            // exactly one cookie for the hangar, with the value signed-in.
            Assert.True(Ui.PumpUntil(() => PageHook.Created.Count > views, 5000));
            Assert.Equal("signed-in", Wait(PageHook.Created.Last().CookieManager.GetCookiesAsync(Hangar)).Single().Value);
        });

        // CheckWarbondProgram: the page's answer (type, codever, programs, program) and the saved source's
        // hash give the mail's fields; a page without the program is an error.
        [Fact]
        public void WarbondProgramIsCheckedAgainstTheSavedSource() => Ui.Run(() =>
        {
            Open(true);
            string page = "{\"type\":\"tortelin-warbond-v1\",\"codever\":1,\"programs\":[{\"id\":\"7\"}],\"program\":{\"id\":\"7\",\"delivery\":null,\"deliveryerrors\":null}}";
            var program = Json.Map(Json.Get(Json.Parse(page), "program"));
            // The two delivery fields are removed and put back as null before encoding, and the
            // hash covers exactly this encoded text.
            program.Remove("delivery"); program.Remove("deliveryerrors"); program["delivery"] = null; program["deliveryerrors"] = null;
            // SHA-256 of the UTF-8 text as 64 lowercase hex digits; the check compares the page's
            // program against this saved snapshot hash.
            string hash = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(Json.Encode(program)))).Replace("-", "").ToLowerInvariant();
            State["lastLoadout"] = Json.Parse("{\"warbondSource\":{\"snapshotHash\":\"" + hash + "\"}}");
            State["pledgeOperations"] = new object[0];
            State["profile"] = Json.Parse("{\"email\":\"pilot@example.com\"}");
            PageHook.Script = (core, script) => script.Contains("tortelin-warbond-v1") ? page : null;
            Assert.Equal("pilot@example.com", Get(Call("CheckWarbondProgram", "7"), "email"));
            // Every script now answers JSON null, so the page gives no program and the check
            // returns the warbond-source error.
            PageHook.Script = (core, script) => "null";
            Assert.Equal("warbond-source", Get(Call("CheckWarbondProgram", "7"), "error"));
        });

        [Fact]
        public void ASecondWarbondCheckIsRefusedWhileOneRuns() => Ui.Run(() =>
        {
            var hold = new System.Threading.ManualResetEventSlim();
            // POSTs wait on the listener thread until hold is set or 5 s pass, which keeps the
            // first check running; GETs are answered at once.
            answer = c => { if (c.Method == "POST") hold.Wait(5000); return shop.Answer(c); };
            var dashboard = Open(true);
            // Posted with id 1 without waiting for a reply, so the first check is still running
            // when the second Ask arrives.
            PageHook.PostFromPage(dashboard, Ui.Serializer.Serialize(new { id = "1", method = "warbondCheck", payload = beta }));
            Assert.Equal("Une vérification des bons RSI est déjà en cours.", Ask(dashboard, "warbondCheck", beta)["error"]);
            hold.Set();
            Assert.True(Ui.PumpUntil(() => Ui.Replies(dashboard, "1").Any(r => r["result"] != null), 5000));
        });

        [Fact]
        public void AWarbondCheckIsRefusedWithoutLoadedOffers() => Ui.Run(() =>
        {
            var dashboard = Open(true);
            // Empty loaded offers stop the check before it sends any POST, which the Posts
            // assertion confirms.
            State["offers"] = new object[0];
            Assert.Equal("Aucune offre RSI n’est chargée pour le moment.", Ask(dashboard, "warbondCheck", beta)["error"]);
            Assert.Empty(Posts());
        });

        [Fact]
        public void OnlyTheTwoStoreEndpointsArePostedTo() => Ui.Run(() =>
        {
            Open();
            var post = typeof(MainForm).GetMethod("PostStoreEndpoint", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { new MarketClient(), "https://robertsspaceindustries.com/api/store/setCurrency", new { } });
            // The setCurrency URL is refused before any request is sent; Wait's Result surfaces
            // the refusal as the inner exception of an AggregateException.
            var error = Assert.Throws<AggregateException>(() => Wait((Task<string>)post));
            Assert.Equal("URL marché refusée.", error.InnerException.Message);
            Assert.Empty(Posts());
        });
    }
}
