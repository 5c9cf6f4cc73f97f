/*
 * Tests MainForm's warbond mail settings and alert mails against a local SMTP sink, calling
 * private methods by reflection and the dashboard's saveMail, getMail, testMail and warbondSend.
 * The State text and Store's replies set up one pending alert whose price equals the store's
 * Warbond price; each AlertMail case edits one field of State so that exactly one guard answers.
 * Single-quoted JSON is turned into double quotes before parsing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace TORTELIN.Tests
{
    public class MailTests
    {
        // A watched chain missing Aurora MR → Cutlass Black; its alert, pending at 25.00.
        const string State = "{'warbondPrefs':{'emailEnabled':true,'email':'you@example.com'},'warbondAlerts':{'items':[{'id':'a1','emailStatus':'pending','planId':'p1','wishId':'w1','from':'Aurora MR','to':'Cutlass Black','price':2500}]},"
            + "'plans':[{'id':'p1','watchWarbonds':true,'steps':[{'missing':true,'from':[{'name':'Aurora MR'}],'to':[{'name':'Cutlass Black'}]}]}]}";

        // The upgrade store: Aurora MR → Cutlass Black at 25.00 Warbond, 80.00 Standard; 1 $ = 0.92 €.
        static RsiReply Store(RsiRequest r) =>
            r.Method == "GET" ? RsiSite.Default(r) ?? new RsiReply("<html></html>")
            : r.Path.StartsWith("/api/") ? new RsiReply("{}")
            : new RsiReply((r.Body.Contains("exchangeRate") ? "{'data':{'app':{'pricing':{'currencyCode':'EUR','exponent':2,'exchangeRate':9200,'taxRate':2000,'isTaxInclusive':true}}}}"
                : r.Body.Contains("to(from: 1)") ? "{'data':{'to':{'ships':[{'id':'2','skus':[{'id':'w','title':'Warbond','available':true,'upgradePrice':2500},{'id':'s','title':'Standard','available':true,'upgradePrice':8000}]}]}}}"
                : "{'data':{'app':{'pricing':{'currencyCode':'USD','exponent':2,'taxRate':0,'isTaxInclusive':false}},'ships':[{'id':'1','name':'Aurora MR','msrp':2000},{'id':'2','name':'Cutlass Black','msrp':10000}],'from':{'ships':[{'id':'1'}]}}}").Replace('\'', '"'));

        /// <summary>
        /// Unwraps TargetInvocationException so assertions see the method's own exception.
        /// </summary>
        static object Call(MainForm form, string name, params object[] args)
        {
            try { return typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        /// <summary>
        /// Round-trips the values through JSON so the config reaches the form as parsed JSON, the
        /// shape a dashboard payload has.
        /// </summary>
        static object Mail(string host, int port, string from, string user = "", string password = "") => Json.Parse(Json.Encode(new { host, port, from, user, password }));

        [Fact]
        public void SavedSettingsComeBackWithoutThePassword() => Ui.Run(() =>
        {
            Ui.ShowMainForm();
            var page = Ui.Dashboard();
            Directory.CreateDirectory(Ui.Data);
            Ui.Ask(page, new { id = "1", method = "saveMail", payload = new { config = Mail("smtp.example.com", 587, "me@example.com", "me", "secret") } });
            var got = (Dictionary<string, object>)Ui.Ask(page, new { id = "2", method = "getMail" })["result"];
            // getMail gives back host, port, from and user, with ready and passwordProtected in
            // place of the password; the joined text also fixes the order of the keys.
            Assert.Equal("host=smtp.example.com port=587 from=me@example.com user=me ready=True passwordProtected=True", string.Join(" ", got.Select(p => p.Key + "=" + p.Value)));
        });

        [Theory]
        [InlineData("bad host", 587, "me@example.com")]
        [InlineData("smtp.example.com", 0, "me@example.com")]
        [InlineData("smtp.example.com", 587, "Me <me@example.com>")]
        public void BadSettingsAreRefused(string host, int port, string from) => Ui.Run(() =>
        {
            // Each row breaks one rule: a host with a space, port 0, or a from holding a display
            // name; the save must throw.
            Assert.ThrowsAny<System.Exception>(() => Call(Ui.ShowMainForm(), "SaveMailConfig", Mail(host, port, from)));
            // A refused save writes no settings file.
            Assert.False(File.Exists(Path.Combine(Ui.Data, "warbond-mail.json")));
        });

        [Fact]
        public void TestMailGoesOutOverStartTlsWithTheStoredPassword() => Ui.Run(() =>
        {
            using (var sink = new SmtpSink())
            {
                var form = Ui.ShowMainForm();
                Directory.CreateDirectory(Ui.Data);
                Call(form, "SaveMailConfig", Mail("127.0.0.1", sink.Port, "me@example.com", "me", "secret"));
                Assert.Null(Ui.Ask(Ui.Dashboard(), new { id = "1", method = "testMail" }, 8000)["error"]);
                // The sink received exactly one mail, with the configured sender in its From
                // header.
                Assert.Contains("From: \"iFCAP\" <me@example.com>", sink.Mails.Single());
                // The login the sink saw carries the stored user and password.
                Assert.Equal("me:secret", sink.Login);
            }
        });

        // warbondSend re-checks the offer with RSI, mails the alert once and marks it sent; each guard
        // answers its reason; a failed send marks the alert failed.
        [Theory]
        [InlineData("", "", "sent")]
        [InlineData("'emailEnabled':true", "'emailEnabled':false", "not-configured")]
        [InlineData("'emailStatus':'pending'", "'emailStatus':'sent'", "already-handled")]
        [InlineData("'watchWarbonds':true", "'watchWarbonds':false", "not-watched")]
        [InlineData("'missing':true", "'missing':false", "no-longer-needed")]
        [InlineData("'price':2500", "'price':2400", "offer-changed")]
        [InlineData("", "", "failed")]
        public void AlertMail(string change, string into, string answer) => Ui.Run(() =>
        {
            using (var sink = new SmtpSink())
            {
                RsiSite.Handle = Store;
                var form = Ui.ShowMainForm();
                var state = ((StateStore)typeof(MainForm).GetField("store", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).State;
                Directory.CreateDirectory(Ui.Data);
                // Copies each top-level key of the edited State into the live state, replacing
                // what was there; e.g. the row turning 'pending' into 'sent' must answer
                // already-handled.
                foreach (var entry in Json.Parse((change.Length > 0 ? State.Replace(change, into) : State).Replace('\'', '"'))) state[entry.Key] = entry.Value;
                // Settings without user or password, pointed at the sink.
                Call(form, "SaveMailConfig", Mail("127.0.0.1", sink.Port, "me@example.com"));
                // With the sink disposed before the send, the mail cannot be delivered and the
                // alert must end marked failed.
                if (answer == "failed") sink.Dispose();
                var reply = Ui.Ask(Ui.Dashboard(), new { id = "1", method = "warbondSend", payload = new { id = "a1" } }, 8000);
                string status = Json.Text(Json.Array(Json.Get(state["warbondAlerts"], "items"))[0], "emailStatus");
                string reason = Json.Text(reply["result"], "reason");
                // A guard answers in result.reason; with no reason the alert's emailStatus is
                // compared instead, which is how sent and failed are read.
                Assert.Equal(answer, reason.Length > 0 ? reason : status);
                // Only the sent case leaves a mail in the sink.
                Assert.Equal(answer == "sent" ? 1 : 0, sink.Mails.Count);
            }
        });
    }
}
