using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;

namespace TORTELIN
{
    /// <summary>
    /// Finds the store item whose offer path is key (the standard edition of a Warbond offer).
    /// </summary>
    public sealed class StandardEditionMatch
    {
        public string key;
        public bool Matches(object item)
        {
            Uri url;
            return key.Length > 0 && Uri.TryCreate(new Uri("https://robertsspaceindustries.com"), Json.Text(item, "url"), out url) && string.Equals(url.AbsolutePath, key, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class OfferTemplateCapture
    {
        /// <summary>
        /// The offer template the RSI page holds in window.__tortelinOfferTemplate, as JSON text,
        /// or null when the page has none.
        /// </summary>
        public static async Task<string> ReadAsync(WebView2 page)
        {
            string raw = await page.ExecuteScriptAsync("(function(){var t=window.__tortelinOfferTemplate;return t?JSON.stringify(t):null})()");
            return raw == "null" ? null : Json.Codec.Deserialize<string>(raw);
        }
    }

    public static class NodeSnapshot
    {
        /// <summary>
        /// Store text as shown: HTML entities decoded, outer spaces removed; null gives "".
        /// </summary>
        public static string RsiText(string value)
        {
            return WebUtility.HtmlDecode(value ?? "").Trim();
        }
    }

    public static class UiCollections
    {
        /// <summary>
        /// The field when it is a string, otherwise "".
        /// </summary>
        public static string Text(Dictionary<string, object> value, string key)
        {
            return Json.Get(value, key) as string ?? "";
        }

        /// <summary>
        /// The items of a JSON list; anything else gives an empty list.
        /// </summary>
        public static List<object> List(object value)
        {
            return value is IEnumerable<object> items ? items.ToList() : new List<object>();
        }
    }

    public static class CloudLoadoutClient
    {
        public static bool SafePledgeOperationUrl(string url)
        {
            return UrlPolicy.RSI(url);
        }
    }
}
