/*
 * Gathers current Warbond offers from the RSI site, priced in euros, and turns them into offer
 * objects that compare each Warbond price with a standard price. Each of the two fetchers opens
 * its own MarketClient and first loads a page. It then calls UseSessionHeader and posts the EUR
 * currency before it queries. One fetcher walks ship-upgrade targets from the cheapest permitted
 * start ship, and the other pages through the pledge store search. LoadBuyOffers wraps either
 * fetcher and, on any exception, returns a copy of the last saved result for its key with the
 * error message added.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
 using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TORTELIN
{
public sealed partial class MainForm : Form
{
/// <summary>
/// Builds CCU offers: only Warbond SKUs become options, and each is compared with the cheapest
/// available Standard SKU for the same target ship.
/// </summary>
private async Task<object> BuyCurrentEligibility()
{
MarketClient client = new MarketClient();
try
{
client.Encoding = Encoding.UTF8;
client.Headers[HttpRequestHeader.UserAgent] = "TORTELIN-Hangar-CCU/0.3.35";
client.Headers[HttpRequestHeader.Referer] = UpgradeUrl;
// The order is kept on purpose: the page request comes first, then UseSessionHeader, then the
// currency, auth-token and context-token posts, and only then the queries.
await client.DownloadStringTaskAsync(UpgradeUrl);
client.UseSessionHeader();
await MarketPost(client, "https://robertsspaceindustries.com/api/store/setCurrency", new { currency = "EUR" });
await MarketPost(client, "https://robertsspaceindustries.com/api/account/v2/setAuthToken", new { });
await MarketPost(client, "https://robertsspaceindustries.com/api/ship-upgrades/setContextToken", new { });
object data = await MarketQuery(client, "query { app { pricing { currencyCode exponent isTaxInclusive } } ships { id name msrp } from { ships { id } } }");
object pricing = Json.Get(Json.Get(data, "app"), "pricing");
object[] ships = Json.Array(Json.Get(data, "ships"));
object[] starts = Json.Array(Json.Get(Json.Get(data, "from"), "ships"));
// Fails unless RSI reports EUR with exponent 2, meaning amounts carry two decimal places, and a
// boolean tax flag, so every price below can be read as a whole number of cents.
if (ships == null || starts == null || Json.Text(pricing, "currencyCode") != "EUR" || Price(pricing, "exponent") != 2 || !(Json.Get(pricing, "isTaxInclusive") is bool)) throw new Exception("RSI n’a pas confirmé les CCU en euros.");
HashSet<string> permitted = new HashSet<string>(starts.Select(x => Json.Text(x, "id")));
// Picks the cheapest permitted start ship with a positive msrp; for example, permitted ships
// priced 5500 and 4000 give the one at 4000.
object start = ships.Where(x => permitted.Contains(Json.Text(x, "id")) && Price(x, "msrp") > 0).OrderBy(x => Price(x, "msrp")).FirstOrDefault();
// The id is spliced into the next query text, so only a positive integer is allowed through.
if (start == null || !int.TryParse(Json.Text(start, "id"), out int sourceId) || sourceId <= 0) throw new Exception("Aucun départ de CCU confirmé par RSI.");
data = await MarketQuery(client, "query { to(from: " + sourceId + ") { ships { id skus { id title upgradePrice available } } } }");
object[] targets = Json.Array(Json.Get(Json.Get(data, "to"), "ships"));
if (targets == null) throw new Exception("RSI n’a pas confirmé les destinations des CCU.");
// The saved catalog is used only to find artwork; when it is absent, art stays null.
object[] catalog = Json.Array(Json.Get(Json.Get(store.State, "catalog"), "ships")) ?? new object[0];
List<object> options = new List<object>();
foreach (object target in targets)
{
// Targets with no matching entry in the ship list are skipped, because their name would be
// unknown.
object source = ships.FirstOrDefault(x => Json.Text(x, "id") == Json.Text(target, "id"));
if (source == null) continue;
object[] skus = Json.Array(Json.Get(target, "skus")) ?? new object[0];
var upgrades = skus.Where(x => Flag(x, "available") && Price(x, "upgradePrice") > 0);
// Cheapest available SKU whose title contains "Standard" but not "Warbond"; it can be null when no
// such SKU exists.
object standard = upgrades.Where(x => Json.Text(x, "title").IndexOf("Standard", StringComparison.OrdinalIgnoreCase) >= 0 && Json.Text(x, "title").IndexOf("Warbond", StringComparison.OrdinalIgnoreCase) < 0).OrderBy(x => Price(x, "upgradePrice")).FirstOrDefault();
string name = Json.Text(source, "name");
object art = catalog.FirstOrDefault(x => ModelKey(Json.Text(x, "name")) == ModelKey(name));
foreach (object upgrade in upgrades.Where(x => Json.Text(x, "title").IndexOf("Warbond", StringComparison.OrdinalIgnoreCase) >= 0))
{
int price = Price(upgrade, "upgradePrice");
// Example: a Warbond at 2500 with a standard at 3000 keeps 3000, while a standard at 2500 or below
// gives -1.
int standardPrice = Price(standard, "upgradePrice");
// The "ccu:" prefix keeps these ids apart from the "store:" ids built in BuyWarbondStore.
options.Add(new { id = "ccu:" + Json.Text(upgrade, "id"), name = name, title = Json.Text(upgrade, "title"), category = "CCU", from = Json.Text(start, "name"), image = OfficialMedia(Json.Text(art, "srcLarge")), price = price, standardPrice = standardPrice > price ? standardPrice : -1, basis = "Écart avec le même CCU standard", currency = "EUR", tax = Flag(pricing, "isTaxInclusive") ? "TTC" : "HT", url = UpgradeUrl });
}
}
return new { updated = DateTime.UtcNow.ToString("o"), offers = options, source = MarketUrl };
}
finally{
// Runs on both success and failure, so the client is released even when a check throws.
if(client != null) client.Dispose();}
}

/// <summary>
/// Builds store offers from every available Warbond item found under the pledge add-on and package
/// browse filters.
/// </summary>
private async Task<object> BuyWarbondStore()
{
MarketClient client = new MarketClient();
        try
{
client.Encoding = Encoding.UTF8;
client.Headers[HttpRequestHeader.UserAgent] = "TORTELIN-Hangar-CCU/0.3.35";
client.Headers[HttpRequestHeader.Referer] = "https://robertsspaceindustries.com/en/store/pledge/browse/extras/standalone-ships";
await client.DownloadStringTaskAsync(client.Headers[HttpRequestHeader.Referer]);
client.UseSessionHeader();
await MarketPost(client, "https://robertsspaceindustries.com/api/store/setCurrency", new { currency = "EUR" });
object rulesData = await StoreQuery(client, "query { store(name: \"pledge\", browse: true) { extras: browseFilter(type: \"pledge_addons\") { resources { id } } packages: browseFilter(type: \"pledge_package_list\") { resources { id } } } }", new { });
object rules = Json.Get(Json.Get(rulesData, "data"), "store");
// Joins both filter lists, drops empty ids and removes duplicates; an empty result aborts before
// any search.
string[] permitted = (Json.Array(Json.Get(Json.Get(rules, "extras"), "resources")) ?? new object[0]).Concat(Json.Array(Json.Get(Json.Get(rules, "packages"), "resources")) ?? new object[0]).Select(p => Json.Text(p, "id")).Where(p => p.Length > 0).Distinct().ToArray();
if (permitted.Length == 0) throw new Exception("Les catégories de la boutique RSI sont indisponibles.");
List<object> warbonds = new List<object>();
HashSet<string> seen = new HashSet<string>();
object currency = null;
bool complete = false;
const string search = "query TORTELINCurrentOffers($query: SearchQuery) { store(name: \"pledge\", browse: true) { context { pricing { currencyCode exponent taxInclusive } } search(query: $query) { resources { __typename id name title url type media { thumbnail { slideshow storeSmall } } price { amount discounted taxDescription discountDescription } stock { available } ... on TySku { isWarbond isPackage isVip } } } } }";
// Reads at most 40 pages of 100; with 250 items, pages 1 and 2 are full and page 3 holds 50, which
// ends the loop.
for (int page = 1; page <= 40; page++)
{
    object data = Json.Get(Json.Get(await StoreQuery(client, search, new { query = new { facets = new { ids = permitted }, perPage = 100, page = page } }), "data"), "store");
    object priceInfo = Json.Get(Json.Get(data, "context"), "pricing");
    if (Json.Text(priceInfo, "currencyCode") != "EUR" || Price(priceInfo, "exponent") != 2 || !(Json.Get(priceInfo, "taxInclusive") is bool)) throw new Exception("RSI n’a pas confirmé les prix en euros.");
    // Every page must report pricing that encodes identically to the first page's, so prices from
    // different pages are never mixed.
    if (currency != null && Json.Encode(currency) != Json.Encode(priceInfo)) throw new Exception("La tarification RSI a changé pendant la lecture. Réessaie.");
    currency = priceInfo;
    object[] items = Json.Array(Json.Get(Json.Get(data, "search"), "resources"));
    if (items == null) throw new Exception("La liste RSI est incomplète.");
    int added = 0;
    foreach (object item in items) if (seen.Add(Json.Text(item, "id"))) { warbonds.Add(item); added++; }
    if (items.Length < 100 ) { complete = true; break; }
    // A full page with no new id means the pages repeat, so the loop stops with an error instead
    // of running on.
    if (added == 0) throw new Exception("La pagination RSI n’a pas pu être terminée.");
}
if (!complete) throw new Exception("La boutique RSI contient trop de pages. La dernière liste est conservée.");
List<object> options = new List<object>();
foreach (object warbond in warbonds.Where(x => Flag(x, "isWarbond") && Flag(Json.Get(x, "stock"), "available")))
{
    object price = Json.Get(warbond, "price");
    int amount = Price(price, "amount");
    int sale = Price(price, "discounted");
    // A negative discounted value is treated as no sale, and the list amount is used instead.
    int current = sale >= 0 ? sale : amount;
    string landing = OfficialOffer(Json.Text(warbond, "url"));
    if (current < 0 || landing.Length == 0) continue;
    // Example: amount 10000 and discounted 8500 give a standard of 10000, with the basis "Remise
    // RSI".
    int standardAmount = sale >= 0 && amount > sale ? amount : -1;
    string basis = standardAmount > 0 ? "Remise RSI" : "";
    if (standardAmount < 0)
    {
        StandardEditionMatch match = new StandardEditionMatch();
        string path = new Uri(landing).AbsolutePath;
        // The 8 characters removed are "-Warbond", so a path such as "/a/Ship-Warbond" yields the
        // key "/a/Ship"; other paths get an empty key.
        match.key = path.EndsWith("-Warbond", StringComparison.OrdinalIgnoreCase) ? path.Substring(0, path.Length - 8) : "";
        // The search covers every fetched item, not only the Warbond ones, because the standard
        // edition is a separate item.
        object standard = warbonds.FirstOrDefault(match.Matches);
        if (standard != null)
        {
            object standardPrice = Json.Get(standard, "price");
            standardAmount = Price(standardPrice, "discounted") >= 0 ? Price(standardPrice, "discounted") : Price(standardPrice, "amount");
            // A standard edition is kept only when it costs more than the Warbond price; otherwise
            // the value falls back to -1.
            if (standardAmount > current) basis = "Écart avec l’édition standard"; else standardAmount = -1;
        }
    }
    object image = Json.Get(Json.Get(warbond, "media"), "thumbnail");
    object[] tax = Json.Array(Json.Get(price, "taxDescription")) ?? new object[0];
    // Gear and add-on paths take precedence; otherwise the isPackage flag decides between packs
    // and ships.
    string category = landing.IndexOf("/Gear/", StringComparison.OrdinalIgnoreCase) >= 0 || landing.IndexOf("/Add-Ons/", StringComparison.OrdinalIgnoreCase) >= 0 ? "Équipement" : Flag(warbond, "isPackage") ? "Packs" : "Vaisseaux";
    // The tax label comes from the pricing of the last page read, which matches every other page
    // because of the check above.
    options.Add(new { id = "store:" + Json.Text(warbond, "id"), name = Json.Text(warbond, "title"), category = category, image = OfficialMedia(Json.Text(image, "slideshow")), price = current, standardPrice = standardAmount, basis = basis, currency = "EUR", tax = Flag(currency, "taxInclusive") ? "TTC" : "HT", taxDetail = string.Join(" · ", tax.Select(x => Convert.ToString(x))), url = landing });
}
return new { updated = DateTime.UtcNow.ToString("o"), offers = options, source = CurrentStoreUrl };
}
        finally { if (client != null) client.Dispose(); }
}

/// <summary>
/// The key selects which saved offer set under currentWarbondOffers is returned when fetch throws.
/// </summary>
private async Task<object> LoadBuyOffers(string key, Func<Task<object>> fetch)
{
try { return await fetch(); }
catch(Exception error)
{
object saved = Json.Get(Json.Get(store.State, "currentWarbondOffers"), key);
// Encoding and then parsing makes a copy, so adding the error leaves the saved state untouched;
// with nothing saved, only the error is returned.
Dictionary<string,object> stale = saved == null ? new Dictionary<string,object>() : Json.Parse(Json.Encode(saved));
stale["error"] = error.Message;
return stale;
}
}
}
}
