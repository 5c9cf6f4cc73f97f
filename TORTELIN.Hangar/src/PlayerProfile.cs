using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TORTELIN
{
    /// <summary>
    /// The public citizen page of an RSI handle, read from the RSI site.
    /// </summary>
    public static class PlayerProfile
    {
        /// <summary>
        /// An RSI handle is 3 to 60 letters, digits, dashes or underscores, so it can be put in the
        /// citizen page URL as it is.
        /// </summary>
        public static bool ValidHandle(string handle)
        {
            return handle != null && Regex.IsMatch(handle, "^[A-Za-z0-9_-]{3,60}$");
        }

        /// <summary>
        /// The profile is returned as a map, so GetPlayerProfile can read its handle and fetchedAt
        /// back from the state before it has been saved and reloaded.
        /// </summary>
        public static async Task<object> Load(string handle)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.UserAgent] = "TORTELIN-Hangar-CCU/0.3.48";
                string url = "https://robertsspaceindustries.com/citizens/" + handle;
                string page = await client.DownloadStringTaskAsync(url);
                // The page must name the same handle, ignoring case; RSI gives its own spelling.
                string found = Value(page, "Handle name");
                if (!string.Equals(found, handle, StringComparison.OrdinalIgnoreCase)) throw new Exception("Profil RSI introuvable.");
                Match avatar = Regex.Match(page, "<div class=\"thumb\">\\s*<img src=\"([^\"]+)\"");
                return new Dictionary<string, object>
                {
                    ["handle"] = found,
                    ["moniker"] = WebUtility.HtmlDecode(Regex.Match(page, "<div class=\"info\">\\s*<p class=\"entry\">\\s*<strong class=\"value\">([^<]*)</strong>").Groups[1].Value.Trim()),
                    ["avatar"] = avatar.Success ? new Uri(new Uri(url), WebUtility.HtmlDecode(avatar.Groups[1].Value)).AbsoluteUri : "",
                    ["enlisted"] = Value(page, "Enlisted"),
                    ["record"] = Value(page, "UEE Citizen Record"),
                    ["url"] = url,
                    ["fetchedAt"] = DateTime.UtcNow.ToString("o")
                };
            }
        }

        static string Value(string page, string label)
        {
            Match match = Regex.Match(page, "<span class=\"label\">" + Regex.Escape(label) + "</span>\\s*<strong class=\"value\">([^<]*)</strong>");
            return WebUtility.HtmlDecode(match.Groups[1].Value.Trim());
        }
    }

    /// <summary>
    /// The picture of a catalog model for the poster. It is downloaded once from RSI and then read
    /// from the Data folder.
    /// </summary>
    public static class PosterAssets
    {
        /// <summary>
        /// The view "large" gives the model's srcLarge picture, any other its src picture, from the
        /// catalog saved in the Data folder. The picture is returned as a data URL the dashboard can show.
        /// </summary>
        public static async Task<object> Load(string assets, string data, string modelId, string view)
        {
            object catalog = Json.Get(new StateStore(data).State, "catalog");
            object model = (Json.Array(Json.Get(catalog, "ships")) ?? new object[0]).FirstOrDefault(x => Json.Text(x, "id") == modelId);
            string src = Json.Text(model, view == "large" ? "srcLarge" : "src");
            if (src.Length == 0) throw new Exception("Image du vaisseau introuvable.");
            // Ship matrix pictures are given as paths on the RSI site.
            Uri url = new Uri(new Uri("https://robertsspaceindustries.com/"), src);
            string file;
            using (var sha = SHA256.Create())
                file = Path.Combine(data, "posters", BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(url.AbsoluteUri))).Replace("-", "") + Path.GetExtension(url.AbsolutePath));
            if (!File.Exists(file))
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.UserAgent] = "TORTELIN-Hangar-CCU/0.3.48";
                    byte[] picture = await client.DownloadDataTaskAsync(url);
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllBytes(file, picture);
                }
            }
            string type = file.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : file.EndsWith(".webp", StringComparison.OrdinalIgnoreCase) ? "image/webp" : "image/jpeg";
            return new { dataUrl = "data:" + type + ";base64," + Convert.ToBase64String(File.ReadAllBytes(file)) };
        }
    }
}
