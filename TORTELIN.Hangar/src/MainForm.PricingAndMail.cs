/*
 * Checks live euro pricing on the RSI store, sends a Warbond upgrade alert by SMTP and posts store
 * queries, all as part of the main form. GetEuroPricing opens a session with MarketClient,
 * switches the store to EUR and reads the pricing block. SendWarbondMail checks a pending alert
 * against the stored preferences, plans and a fresh offer lookup, and only then sends the mail,
 * calling GetEuroPricing to format the amounts. The sendingWarbond field allows one alert mail at
 * a time. SendMail sends a separate mail from the configured address to that same address.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Drawing.Imaging;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Timers;

namespace TORTELIN {
    public sealed partial class MainForm : Form {
        async Task<object> GetEuroPricing() {
            // The |= adds TLS 1.2 to the enabled protocols and keeps any that are already set.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (var c = new MarketClient()) {
                c.Encoding = Encoding.UTF8;
                c.Headers[HttpRequestHeader.UserAgent] = "TORTELIN-Hangar-CCU/0.3.29";
                c.Headers[HttpRequestHeader.Referer] = UpgradeUrl;
                // The page response is discarded. This request runs before UseSessionHeader and
                // the three posts, which go in that order before the pricing query.
                await c.DownloadStringTaskAsync(UpgradeUrl);
                c.UseSessionHeader();
                await MarketPost(c, "https://robertsspaceindustries.com/api/store/setCurrency", new { currencyCode = "EUR" });
                await MarketPost(c, "https://robertsspaceindustries.com/api/account/v2/setAuthToken", new { });
                await MarketPost(c, "https://robertsspaceindustries.com/api/ship-upgrades/setContextToken", new { });
                object r = await MarketQuery(c, "query { app { pricing { currencyCode exchangeRate exponent taxRate isTaxInclusive } } }");
                var pricing = Json.Get(Json.Get(r, "app"), "pricing");
                // Each field must be in range or the whole result is rejected. The currency must
                // be EUR and the exponent exactly 2. The exchange rate must be above 0 and at most
                // 100000, and the tax rate between 0 and 10000. isTaxInclusive must be a real
                // boolean, so a missing value fails.
                if (Json.Text(pricing, "currencyCode") != "EUR" || Price(pricing, "exponent") != 2
                    || Price(pricing, "exchangeRate") <= 0 || Price(pricing, "exchangeRate") > 100000 || Price(pricing, "taxRate") < 0 || Price(pricing, "taxRate") > 10000 || !(Json.Get(pricing, "isTaxInclusive") is bool))
                    throw new Exception("RSI n’a pas confirmé les tarifs en euros. Le dernier tarif vérifié est conservé.");
                // Only exchangeRate is taken from the response. The other pricing fields and the
                // metadata are fixed values plus the current UTC time.
                return new {
                    sourceUrl = MarketUrl,
                    verifiedAt = DateTime.UtcNow.ToString("o"),
                    country = "FR",
                    storeSchema = "2026-09-28",
                    pricing = new {
                        currencyCode = "EUR",
                        exchangeRate = Price(pricing, "exchangeRate"),
                        exponent = 2,
                        taxRate = 2000,
                        isTaxInclusive = true
                    }
                };
            }
        }
        async Task<object> SendWarbondMail(string id) {
            // There is no await between this check and setting the flag below, so the flag is set
            // before the method first yields.
            if (sendingWarbond) throw new Exception("Un envoi est en cours.");
            var prefs = Json.Get(store.State, "warbondPrefs");
            var config = MailConfig();
            // emailEnabled must be a real true boolean. A missing or non-boolean value counts as
            // not configured.
            if (!(Json.Get(prefs, "emailEnabled") is bool) || !(bool)Json.Get(prefs, "emailEnabled") || !MailReady(config)) return new { sent = false, reason = "not-configured" };
            string target = Json.Text(prefs, "email");
            var destination = new MailAddress(target);
            if (destination.Address != target) throw new Exception("Adresse destinataire invalide.");
            var item = (Json.Array(Json.Get(Json.Get(store.State, "warbondAlerts"), "items")) ?? new object[0]).FirstOrDefault(x => Json.Text(x, "id") == id);
            // Only alerts whose emailStatus is "pending" go on. A missing id and a handled alert
            // give the same reason.
            if (item == null || Json.Text(item, "emailStatus") != "pending") return new { sent = false, reason = "already-handled" };
            var chain = (Json.Array(Json.Get(store.State, "plans")) ?? new object[0]).FirstOrDefault(x => Json.Text(x, "id") == Json.Text(item, "planId"));
            if (!(Json.Get(chain, "watchWarbonds") is bool) || !(bool)Json.Get(chain, "watchWarbonds")) return new { sent = false, reason = "not-watched" };
            var steps = Json.Array(Json.Get(chain, "steps")) ?? new object[0];
            // The alert is still needed if some step has missing set to true and its first from
            // and to names match the alert's from and to under ModelKey. For example, a step from
            // X to Y matches an alert for x to y only if ModelKey maps both spellings to the same
            // key.
            bool stillNeeded = steps.Any(u => Json.Get(u, "missing") is bool && (bool)Json.Get(u, "missing") && ModelKey(Json.Text((Json.Array(Json.Get(u, "from")) ?? new object[0]).FirstOrDefault(), "name")) == ModelKey(Json.Text(item, "from")) && ModelKey(Json.Text((Json.Array(Json.Get(u, "to")) ?? new object[0]).FirstOrDefault(), "name")) == ModelKey(Json.Text(item, "to")));
            if (!stillNeeded) return new { sent = false, reason = "no-longer-needed" };
            sendingWarbond = true;
            try {
            // From here on, the finally block clears the flag on every return or throw, including
            // the early offer-changed and settings-changed returns.
            var recheck = await ResolveWarbondOffers(new object[] { new { id = Json.Text(item, "wishId"), from = Json.Text(item, "from"), to = Json.Text(item, "to") } });
            var check = (Json.Array(Json.Get(Json.Parse(Json.Encode(recheck)), "offers")) ?? new object[0]).FirstOrDefault();
            // A price rise cancels the mail. For example, an alert stored at 2000 with a rechecked
            // upgradePrice of 2500 returns offer-changed, while 2000 or less goes on.
            if (Json.Text(check, "status") != "available" || Price(check, "upgradePrice") > Price(item, "price")) return new { sent = false, reason = "offer-changed" };
            var checkedPricing = Json.Parse(Json.Encode(await GetEuroPricing()));
            var livePrefs = Json.Get(store.State, "warbondPrefs");
            // Preferences are read again because the offer check and the pricing fetch await. A
            // mail that was turned off or an address that changed in the meantime stops the send.
            if (!(Json.Get(livePrefs, "emailEnabled") is bool) || !(bool)Json.Get(livePrefs, "emailEnabled") || Json.Text(livePrefs, "email") != target) return new { sent = false, reason = "settings-changed" };
            var alert = Json.Map(item);
            // Status moves from sending to sent or failed, and Notify(true) is called after each
            // change.
            alert["emailStatus"] = "sending";
            Notify(true);
            try {
                using (var client = new SmtpClient(Json.Text(config, "host"), Price(config, "port"))) {
                    client.EnableSsl = true;
                    client.UseDefaultCredentials = false;
                    if (Json.Text(config, "user").Length > 0) {
                        // The stored password is Base64 DPAPI data bound to the current Windows
                        // user. It is decrypted only when a user name is set.
                        string password = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Json.Text(config, "passwordProtected")), null, DataProtectionScope.CurrentUser));
                        client.Credentials = new NetworkCredential(Json.Text(config, "user"), password);
                    }
                    string route = Json.Text(item, "from") + " → " + Json.Text(item, "to");
                    using (var message = new MailMessage(Json.Text(config, "from"), target)) {
                        message.Subject = "TORTELIN · Ton CCU Warbond est disponible : " + route;
                        message.SubjectEncoding = Encoding.UTF8;
                        message.BodyEncoding = Encoding.UTF8;
                        message.Body = "Le CCU Warbond attendu est en vente sur RSI.\n\n" + route + "\nProjet : " + Json.Text(item, "planName") + " · objectif " + Json.Text(item, "target") + "\nPrix : " + EuroMoney(Price(check, "upgradePrice"), checkedPricing) + "\nÉconomie par rapport au même CCU standard : " + EuroMoney(Price(check, "referencePrice") - Price(check, "upgradePrice"), checkedPricing) + "\nVérifié le " + DateTime.UtcNow.ToString("u") + "\n\nVoir l’offre : " + MarketUrl + "\n\nRetrouve le projet dans TORTELIN > Chaînes CCU.\n" + "Pour désactiver les mails : Alertes Warbond > Recevoir les alertes par e-mail.\n";
                        string appLink = "tortelin-hangar://chain/" + Uri.EscapeDataString(Json.Text(item, "planId"));
                        // The plain text is kept before the body is replaced. It is HTML-encoded
                        // with its newlines turned into line breaks, so the HTML body shows the
                        // same text.
                        string plainBody = message.Body;
                        message.IsBodyHtml = true;
                        message.Body = "<html><body style='font:18px Arial;line-height:1.5'><h2>Ton CCU Warbond est disponible</h2><p>" + System.Net.WebUtility.HtmlEncode(plainBody).Replace("\n", "<br>") + "</p><p><a href='" + MarketUrl + "'>Voir l’offre sur RSI</a></p><p><a href='" + System.Net.WebUtility.HtmlEncode(appLink) + "'>Voir ma chaîne dans TORTELIN</a></p></body></html>";
                        await client.SendMailAsync(message);
                    }
                }
                alert["emailStatus"] = "sent";
                alert["emailSentAt"] = DateTime.UtcNow.ToString("o");
                Notify(true);
                return new { sent = true };
            } catch {
                alert["emailStatus"] = "failed";
                Notify(true);
                throw new Exception("L’envoi du mail a échoué. La notification reste dans l’application. Vérifie le serveur d’envoi.");
            }
            } finally { sendingWarbond = false; }
        }
        /// <summary>
        /// Posts the query and variables to CurrentStoreUrl. Any errors entry or a missing data
        /// object throws, and otherwise data.store is returned.
        /// </summary>
        async Task<object> GetMarketStore(MarketClient client, string query, object variables) {
            string responseText = await MarketPost(client, CurrentStoreUrl, new { query = query, variables = variables });
            var response = Json.Parse(responseText);
            if (Json.Get(response, "errors") != null || Json.Get(response, "data") == null) throw new Exception("RSI n’a pas confirmé la liste des offres.");
            return Json.Get(Json.Get(response, "data"), "store");
        }
    

        /// <summary>
        /// Unlike SendWarbondMail, it does not track state or catch errors. SMTP and decryption
        /// failures reach the caller.
        /// </summary>
        async Task SendMail(object config, string fromName, string subject, string body, bool html) {
            // The config is read once as a dictionary. It carries no password, so the protected one
            // is read from the stored config. The mail goes to the sender address itself.
            var settings = Json.Parse(Json.Encode(config));
            using (var client = new SmtpClient(Json.Text(settings, "host"), Price(settings, "port"))) {
                client.EnableSsl = true;
                client.UseDefaultCredentials = false;
                if (Json.Text(settings, "user").Length > 0) {
                    string password = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Json.Text(MailConfig(), "passwordProtected")), null, DataProtectionScope.CurrentUser));
                    client.Credentials = new NetworkCredential(Json.Text(settings, "user"), password);
                }
                // The sender shows fromName as its display name. The recipient is the bare
                // configured address.
                using (var message = new MailMessage(new MailAddress(Json.Text(settings, "from"), fromName), new MailAddress(Json.Text(settings, "from")))) {
                    message.Subject = subject;
                    message.SubjectEncoding = Encoding.UTF8;
                    message.BodyEncoding = Encoding.UTF8;
                    message.Body = body;
                    message.IsBodyHtml = html;
                    await client.SendMailAsync(message);
                }
            }
        }
}
}
