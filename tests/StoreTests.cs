using System;
using System.Collections.Generic;
using System.IO;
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
    // The RSI store jobs (JOBS 10-12) against a loopback store: Alpha starts; Beta's Warbond SKU is cheaper
    // than its Standard one, Gamma's is not.
    public class StoreTests
    {
        const string Hangar = "https://robertsspaceindustries.com/account/pledges";
        readonly RsiStore shop = new RsiStore();

        public StoreTests()
        {
            shop.Ships.Add(new RsiStore.Ship { Id = 1, Name = "Alpha", Msrp = 5000, Start = true });
            shop.Ships.Add(new RsiStore.Ship { Id = 2, Name = "Beta", Msrp = 10000, Warbond = 9000 });
            shop.Ships.Add(new RsiStore.Ship { Id = 3, Name = "Gamma", Msrp = 15000, Warbond = 15000 });
        }

        static object Field(MainForm form, string name) => typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        static Dictionary<string, object> State(MainForm form) => ((StateStore)Field(form, "store")).State;

        static object Call(MainForm form, string name, params object[] args)
        {
            var task = (Task)typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
            Ui.PumpUntil(() => task.IsCompleted, 8000);
            return ((dynamic)task).Result;
        }

        static Dictionary<string, object> Read(object value) => Ui.Parse(Ui.Serializer.Serialize(value));
        static object Get(object value, string path) => path.Split('.').Aggregate(value, (v, k) => v is System.Collections.IList a ? a[int.Parse(k)] : ((Dictionary<string, object>)v)[k]);
        static IEnumerable<object> Each(object value, string path, string field) => ((System.Collections.IEnumerable)Get(value, path)).Cast<object>().Select(o => Get(o, field));

        // MainForm with its dashboard; with rsi, an RSI window on the hangar, signed in (cookie Rsi-Token).
        static (MainForm, CoreWebView2) Open(bool rsi = false)
        {
            var form = Ui.ShowMainForm();
            var dashboard = Ui.Dashboard();
            Ui.PumpUntil(() => (bool)Field(form, "dashboardReady"), 3000);
            if (!rsi) return (form, dashboard);
            var view = new WebView2();
            var created = CoreWebView2Environment.CreateAsync(null, Path.Combine(Ui.Data, "WebView2RSI"));
            Ui.PumpUntil(() => created.IsCompleted, 2000);
            var ready = view.EnsureCoreWebView2Async(created.Result);
            Ui.PumpUntil(() => ready.IsCompleted, 2000);
            view.CoreWebView2.Navigate(Hangar);
            Ui.PumpUntil(() => view.CoreWebView2.Source == Hangar, 2000);
            PageHook.SetCookie(view.CoreWebView2, Hangar, "Rsi-Token", "page-token");
            typeof(MainForm).GetField("rsi", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, view);
            return (form, dashboard);
        }

        static Dictionary<string, object> Ask(CoreWebView2 dashboard, string method, object payload)
            => Ui.Ask(dashboard, new { id = method, method, payload }, 8000);

        [Fact]
        public void WarbondCheckGivesTheStoreOffersAndWarnsOfUnsoldShips() => Ui.Run(() =>
        {
            using (var site = new RsiSite(shop.Answer))
            {
                var (_, dashboard) = Open(rsi: true);
                var result = Ask(dashboard, "warbondCheck", new[] { new { model = "Beta", price = 10000 }, new { model = "Delta", price = 100 } })["result"];
                Assert.Equal("beta", Get(result, "offers.0.model"));
                Assert.Equal(9000, Get(result, "offers.0.pledgePrice"));
                Assert.Equal(10000, Get(result, "offers.0.previousPledgePrice"));
                Assert.Single(Each(result, "offers", "model"));
                Assert.Equal("unavailable", Get(result, "warnings.0.status"));
                // The check borrows the RSI window's session.
                Assert.All(site.Calls.Where(c => c.Method == "POST"), c => Assert.Equal("page-token", c.Headers["X-Rsi-Token"]));
            }
        });

        [Fact]
        public void MarketPricesGiveEachLinkItsStatus() => Ui.Run(() =>
        {
            using (new RsiSite(shop.Answer))
            {
                var (_, dashboard) = Open();
                var result = Ask(dashboard, "marketPrices", new[] { new { id = "a", from = "Alpha", to = "Beta" }, new { id = "b", from = "Alpha", to = "Gamma" }, new { id = "c", from = "Alpha", to = "Delta" } })["result"];
                Assert.Equal("available", Get(result, "offers.0.status"));
                Assert.Equal(4000, Get(result, "offers.0.upgradePrice"));
                Assert.Equal(5000, Get(result, "offers.0.referencePrice"));
                Assert.Equal("unavailable", Get(result, "offers.1.status"));
                Assert.Equal("unknown", Get(result, "offers.2.status"));
            }
        });

        [Fact]
        public void EuroPricingIsConfirmedOnlyInEuros() => Ui.Run(() =>
        {
            using (new RsiSite(shop.Answer))
            {
                var (_, dashboard) = Open();
                var reply = Ask(dashboard, "euroPricing", null);
                Assert.Equal("EUR", Get(reply, "result.pricing.currencyCode"));
                Assert.Equal(9200, Get(reply, "result.pricing.exchangeRate"));
                shop.Currency = "USD";
                shop.Euro = false;
                Assert.Equal("RSI n’a pas confirmé les tarifs en euros. Le dernier tarif vérifié est conservé.", Ui.Ask(dashboard, new { id = "2", method = "euroPricing" }, 8000)["error"]);
            }
        });

        // The hidden RSI page runs current-offers-reader.js, played here: it posts the parts; a part that
        // fails keeps the saved one with its error.
        [Fact]
        public void CurrentWarbondOffersKeepASavedPartWithItsError() => Ui.Run(() =>
        {
            object shopPart = new { offers = new[] { new { id = "store:w2", price = 9000 } } };
            PageHook.Script = (core, script) =>
            {
                var id = Regex.Match(script, "requestId = (\"\\w+\")");
                if (id.Success) PageHook.PostFromPage(core, "{\"type\":\"tortelin-current-offers\",\"requestId\":" + id.Groups[1].Value + ",\"result\":" + Ui.Serializer.Serialize(new { shop = shopPart, ccu = new { offers = new object[0] }, scope = "EUR" }) + "}");
                return null;
            };
            using (new RsiSite(shop.Answer))
            {
            var (form, dashboard) = Open();
            Assert.Equal(9000, Get(Ask(dashboard, "currentWarbondOffers", null), "result.shop.offers.0.price"));
            shopPart = new { error = "RSI a refusé la lecture des offres (500)." };
            var shopNow = Get(Ask(dashboard, "currentWarbondOffers", null), "result.shop");
            Assert.Equal(9000, Get(shopNow, "offers.0.price"));
            Assert.Equal("RSI a refusé la lecture des offres (500).", Get(shopNow, "error"));
            Assert.Equal("RSI a refusé la lecture des offres (500).", Get(Read(State(form)["currentWarbondOffers"]), "shop.error"));
            }
        });

        // TORTELIN_CURRENT_WARBONDS (Receive calls GetCurrentWarbondOffers): store offers, upgrade offers
        // from the page's template, Warbond offers; a store whose pages never end keeps the saved part.
        [Fact]
        public void CurrentWarbondsGatherStoreUpgradeAndWarbondOffers() => Ui.Run(() =>
        {
            using (new RsiSite(shop.Answer))
            {
                var (form, _) = Open(rsi: true);
                PageHook.Script = (core, script) => script.Contains("__tortelinOfferTemplate") ? Ui.Serializer.Serialize(Ui.Serializer.Serialize(new { session = new { offers = new[] { "Alpha to Beta" } } })) : null;
                var result = Read(Call(form, "GetCurrentWarbondOffers"));
                Assert.Equal(new object[] { "alpha", "beta", "gamma" }, Each(result, "store.offers", "key"));
                Assert.Empty((Dictionary<string, object>)Get(result, "store.ships.data.store.resources.0.nativepricing"));
                Assert.Equal("Alpha to Beta", Get(result, "upgrades.offers.0"));
                Assert.Equal(new object[] { "store:w2", "store:w3" }, Each(result, "warbond.shop.offers", "id"));
                Assert.Equal(new object[] { 10000, -1 }, Each(result, "warbond.shop.offers", "standardPrice"));
                Assert.Equal(new object[] { "ccu:w2", "ccu:w3" }, Each(result, "warbond.ccu.offers", "id"));
                Assert.Equal(new object[] { 5000, -1 }, Each(result, "warbond.ccu.offers", "standardPrice"));

                State(form)["currentWarbondOffers"] = Json.Parse(Json.Encode(new { shop = Get(result, "warbond.shop") }));
                shop.EndlessPages = true;
                result = Read(Call(form, "GetCurrentWarbondOffers"));
                Assert.Equal("store:w2", Get(result, "warbond.shop.offers.0.id"));
                Assert.Equal("La boutique RSI contient trop de pages. La dernière liste est conservée.", Get(result, "warbond.shop.error"));
            }
        });

        [Fact]
        public void ASecondWarbondCheckIsRefusedWhileOneRuns() => Ui.Run(() =>
        {
            var hold = new System.Threading.ManualResetEventSlim();
            using (new RsiSite(call => { if (call.Method == "POST") hold.Wait(5000); return shop.Answer(call); }))
            {
                var (_, dashboard) = Open(rsi: true);
                PageHook.PostFromPage(dashboard, Ui.Serializer.Serialize(new { id = "1", method = "warbondCheck", payload = new[] { new { model = "Beta", price = 10000 } } }));
                Assert.Equal("Une vérification des bons RSI est déjà en cours.", Ask(dashboard, "warbondCheck", new[] { new { model = "Beta", price = 10000 } })["error"]);
                hold.Set();
                Assert.True(Ui.PumpUntil(() => Ui.Replies(dashboard, "1").Any(), 5000));
                Assert.Null(Ui.Replies(dashboard, "1")[0]["error"]);
            }
        });

        [Fact]
        public void AWarbondCheckIsRefusedWithoutLoadedOffers() => Ui.Run(() =>
        {
            using (var site = new RsiSite(shop.Answer))
            {
                var (form, dashboard) = Open(rsi: true);
                State(form)["offers"] = new object[0];
                Assert.Equal("Aucune offre RSI n’est chargée pour le moment.", Ask(dashboard, "warbondCheck", new[] { new { model = "Beta", price = 10000 } })["error"]);
                Assert.DoesNotContain(site.Calls, c => c.Method == "POST");
            }
        });

        [Fact]
        public void OnlyTheTwoStoreEndpointsArePostedTo() => Ui.Run(() =>
        {
            using (var site = new RsiSite(shop.Answer))
            using (var client = new MarketClient())
            {
                var (form, _) = Open();
                var post = (Task)typeof(MainForm).GetMethod("PostStoreEndpoint", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { client, "https://robertsspaceindustries.com/api/store/setCurrency", new { currency = "EUR" } });
                Ui.PumpUntil(() => post.IsCompleted, 2000);
                Assert.Equal("URL marché refusée.", post.Exception.InnerException.Message);
                Assert.DoesNotContain(site.Calls, c => c.Method == "POST");
            }
        });
    }
}
