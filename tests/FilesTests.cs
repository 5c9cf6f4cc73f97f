/*
 * Checks the catalog, player profile, poster pictures, exports, feedback and screenshots, through
 * MainForm's private async methods and the dashboard's message methods. The checks cover what the
 * form keeps in its state, what lands in Ui.Data and Ui.Home, and which requests reached RsiSite.
 * Call runs a private method by reflection and waits for its task, and State reads the live
 * dictionary from the form's private store field. Methods that open a save dialog need Answer
 * armed first, since its timer fills in the dialog only once it appears. RsiSite.Handle is swapped
 * inside tests to serve chosen pages or failures.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace TORTELIN.Tests
{
    // Catalog, player profile, posters, exports, feedback and screenshots (JOBS 7, 8, 9).
    public class FilesTests
    {
        static object Call(MainForm form, string name, params object[] args)
        {
            // Only non-public instance methods are found, and the method must return a Task, or
            // the cast fails.
            var task = (Task)typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
            // The task runs on the form's thread, so messages are pumped until it completes, for
            // at most 5000 ms.
            Ui.PumpUntil(() => task.IsCompleted, 5000);
            // GetResult rethrows the task's own exception rather than an AggregateException, so
            // tests can assert on its message.
            task.GetAwaiter().GetResult();
            // A result comes back only when the task is exactly Task<object>. Any other task type,
            // such as Task<Dictionary<...>>, gives null, since Task<T> is a class and not
            // covariant.
            return (task as Task<object>)?.Result;
        }

        /// <summary>
        /// This reads the private field named store, so renaming that field breaks every test that
        /// uses State.
        /// </summary>
        static Dictionary<string, object> State(MainForm form)
            => ((StateStore)typeof(MainForm).GetField("store", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).State;

        /// <summary>
        /// Gives null both when the error value is null and when it is not a string. A reply with
        /// no "error" key makes the indexer throw.
        /// </summary>
        static string Error(Dictionary<string, object> reply) => reply["error"] as string;

        /// <summary>
        /// Depth-first: each child is yielded before its own descendants, so nested controls of a
        /// dialog are found too.
        /// </summary>
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        // The test answers Mono's save dialog itself: the file name box, then Save.
        static void Answer(string path)
        {
            // Polling every 150 ms is needed because the dialog opens only once the export request
            // runs, after Answer returns.
            var timer = new Timer { Interval = 150 };
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "DialogForm");
                if (dialog == null) return;
                // The timer is disposed on the first dialog found, so each Answer fills in one
                // dialog only. Each export needs its own Answer.
                timer.Dispose();
                // The file name box is found as the combo box whose text starts with TORTELIN-,
                // which is the name the app offers.
                All(dialog).OfType<ComboBox>().First(c => c.Text.StartsWith("TORTELIN-")).Text = path;
                All(dialog).OfType<Button>().First(b => b.Text == "Save").PerformClick();
            };
            timer.Start();
        }

        static string Png(int width, int height)
        {
            // One bit per pixel keeps large test images small. For example, 8000 x 4001 takes
            // about 4,001,000 bytes of pixel data.
            using (var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format1bppIndexed))
            using (var memory = new MemoryStream())
            {
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                return Convert.ToBase64String(memory.ToArray());
            }
        }

        // At start MainForm downloads the ship matrix into catalog.ships (read by the offers code);
        // TORTELIN_REFRESH_CATALOG runs RefreshCatalog: a matrix with no named model is refused.
        [Fact]
        public void CatalogIsWrittenAsShipsAndNeedsANamedModel() => Ui.Run(() =>
        {
            var form = Ui.ShowMainForm();
            // The catalog arrives from the start-up download, so the test waits up to 5000 ms for
            // the key to appear.
            Assert.True(Ui.PumpUntil(() => State(form).ContainsKey("catalog"), 5000));
            var ships = Json.Array(Json.Get(State(form)["catalog"], "ships"));
            Assert.Equal(new[] { "Aurora MR", "Cutlass Black" }, ships.Select(x => Json.Text(x, "name")));
            Assert.EndsWith("aurora-large.jpg", Json.Text(ships[0], "srcLarge"));
            // From here, every request gets a matrix whose only model has an empty name.
            RsiSite.Handle = r => new RsiReply("{\"data\":[{\"id\":\"3\",\"name\":\"\"}]}");
            var ex = Assert.ThrowsAny<Exception>(() => Call(form, "RefreshCatalog"));
            Assert.Contains("aucun modèle", ex.Message);
            // The refused refresh leaves the earlier two-ship catalog in place.
            Assert.Equal(2, Json.Array(Json.Get(State(form)["catalog"], "ships")).Length);
            // Without a catalog, the RSI page's one is read only once the RSI window exists.
            State(form).Remove("catalog");
            // This passes only if the call completes without an exception before the RSI window
            // exists.
            Call(form, "RefreshCatalogFromPage");
        });

        // playerProfile: the citizen page of the account's handle; then the 24-hour cache; a stale
        // profile is returned when the fetch fails.
        [Fact]
        public void PlayerProfileIsFetchedCachedAndKeptWhenRsiFails() => Ui.Run(() =>
        {
            var form = Ui.ShowMainForm();
            Ui.Dashboard();
            // The account's handle decides which citizen page is requested.
            State(form)["account"] = new Dictionary<string, object> { ["handle"] = "Pilot_1" };
            // Only the citizen page for Pilot_1 is served here, and every other path falls back to
            // RsiSite.Default. The first value entry gives the moniker, and the thumb image gives
            // the avatar.
            RsiSite.Handle = r => r.Path == "/citizens/Pilot_1" ? new RsiReply("<div class=\"thumb\"><img src=\"/media/p.jpg\" /></div><div class=\"info\"><p class=\"entry\"><strong class=\"value\">Ace</strong></p><p class=\"entry\"><span class=\"label\">Handle name</span>\n<strong class=\"value\">Pilot_1</strong></p>") { ContentType = "text/html" } : RsiSite.Default(r);
            var profile = Call(form, "GetPlayerProfile");
            Assert.Equal("Ace", Json.Text(profile, "moniker"));
            // The relative image path /media/p.jpg comes back as an absolute URL on the RSI site.
            Assert.Equal("https://robertsspaceindustries.com/media/p.jpg", Json.Text(profile, "avatar"));
            // The second call returns the same object and makes no new request, which shows the
            // cache is used.
            Assert.Same(profile, Call(form, "GetPlayerProfile"));
            Assert.Single(RsiSite.Requests, r => r.Path.StartsWith("/citizens/"));
            // Setting fetchedAt two days back makes the profile older than 24 hours, so the next
            // call fetches again.
            Json.Map(profile)["fetchedAt"] = DateTime.UtcNow.AddDays(-2).ToString("o");
            // With every request now answered 500, the stale cached profile must still be
            // returned. The count of 2 proves a fetch was tried.
            RsiSite.Handle = r => new RsiReply("", 500);
            Assert.Same(profile, Call(form, "GetPlayerProfile"));
            Assert.Equal(2, RsiSite.Requests.Count(r => r.Path.StartsWith("/citizens/")));
        });

        // posterImage: the catalog model's picture, downloaded once and then read from Data.
        [Fact]
        public void PosterPictureIsKeptInData() => Ui.Run(() =>
        {
            // Only the large picture's path is answered, so a request for the small src would get
            // no picture.
            RsiSite.Handle = r => r.Path == "/media/a-large.png" ? new RsiReply("PICTURE") : null;
            // The catalog is saved to Data before Load runs, since Load reads it from there and
            // not from a form.
            var saved = new StateStore(Ui.Data);
            saved.State["catalog"] = Json.Parse("{\"ships\":[{\"id\":\"1\",\"src\":\"/media/a.jpg\",\"srcLarge\":\"/media/a-large.png\"}]}");
            saved.Save();
            for (int i = 0; i < 2; i++)
            {
                // The same model and size are loaded twice. The single request checked afterwards
                // shows the second load was served from Data.
                var task = PosterAssets.Load("assets", Ui.Data, "1", "large");
                Ui.PumpUntil(() => task.IsCompleted, 5000);
                // The result is encoded and parsed again so dataUrl can be read as JSON text.
                Assert.Equal("data:image/png;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("PICTURE")), Json.Text(Ui.Parse(Json.Encode(task.Result)), "dataUrl"));
            }
            Assert.Single(RsiSite.Requests);
        });

        // exportSnapshot / exportPng: checked first (no dialog), then written where the dialog says.
        [Fact]
        public void ExportsAreCheckedThenWrittenWhereTheUserChooses() => Ui.Run(() =>
        {
            Ui.ShowMainForm();
            var dashboard = Ui.Dashboard();
            // Each call gets a fresh id from the method name and a Guid, so replies to earlier
            // calls cannot be taken for this one.
            Func<string, object, Dictionary<string, object>> ask = (method, payload) => Ui.Ask(dashboard, new { id = method + Guid.NewGuid(), method, payload }, 8000);
            // These three refusals come before any Answer is armed, so they return without any
            // save dialog.
            Assert.Equal("Format d'inventaire non reconnu.", Error(ask("exportSnapshot", new { format = "json", content = "{\"schema\":\"other\"}" })));
            Assert.Equal("Image PNG invalide.", Error(ask("exportPng", new { format = "png", content = Convert.ToBase64String(new byte[40]) })));
            // A valid but 8000 x 4001 PNG is refused for size, while the 30 x 20 one below is
            // accepted.
            Assert.Equal("Poster trop grand.", Error(ask("exportPng", new { format = "png", content = Png(8000, 4001) })));
            string json = Path.Combine(Ui.Home, "inventory.json"), png = Path.Combine(Ui.Home, "poster.png");
            string snapshot = "{\"schema\":\"tortelin.hangar\",\"schemaVersion\":1,\"pledges\":[],\"ships\":[],\"upgrades\":[]}";
            // Answer is armed before each valid export, because its dialog appears while Ask is
            // waiting.
            Answer(json);
            Assert.Null(Error(ask("exportSnapshot", new { format = "json", content = snapshot })));
            Assert.Equal(snapshot, File.ReadAllText(json));
            Answer(png);
            Assert.Null(Error(ask("exportPng", new { format = "png", content = Png(30, 20), dpi = 300 })));
            // The PNG is written with its pixel size unchanged, even with a dpi given.
            using (var image = Image.FromFile(png)) Assert.Equal(new Size(30, 20), image.Size);
        });

        // exportFeedback: a .txt with BOM where the user chooses; blank or over-long feedback is refused.
        [Fact]
        public void FeedbackIsSavedWithBomAndRefusedBlankOrTooLong() => Ui.Run(() =>
        {
            Ui.ShowMainForm();
            var dashboard = Ui.Dashboard();
            Func<string, Dictionary<string, object>> ask = content => Ui.Ask(dashboard, new { id = Guid.NewGuid().ToString(), method = "exportFeedback", payload = new { content } }, 8000);
            // Whitespace-only text and 64001 characters both get the same refusal.
            Assert.Equal("Retour de test invalide ou trop long.", Error(ask(" \n ")));
            Assert.Equal("Retour de test invalide ou trop long.", Error(ask(new string('x', 64001))));
            string file = Path.Combine(Ui.Home, "retour.txt");
            Answer(file);
            Assert.Equal(true, Json.Get(ask("Bonjour é")["result"], "ok"));
            // The file must start with the three UTF-8 BOM bytes. ReadAllText then skips the BOM,
            // so the text compares equal with no marker.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(file).Take(3));
            Assert.Equal("Bonjour é", File.ReadAllText(file));
        });

        // captureScreenshot keeps the PNG in Data and answers a data URL; viewScreenshot shows it;
        // deleteScreenshot deletes the kept file.
        [Fact]
        public void ScreenshotIsCapturedShownAndDeleted() => Ui.Run(() =>
        {
            // xvfb-run's screen is 640x480: the window is kept on it.
            Ui.ShowMainForm().Bounds = new Rectangle(0, 0, 400, 300);
            var dashboard = Ui.Dashboard();
            // The capture goes through the dashboard message, and its result holds the data URL.
            string dataUrl = Json.Text(Ui.Ask(dashboard, new { id = "c", method = "captureScreenshot" })["result"], "dataUrl");
            Assert.StartsWith("data:image/png;base64,iVBORw0KGgo", dataUrl);
            // Exactly one file must be kept in the screenshots folder.
            Assert.Single(Directory.GetFiles(Path.Combine(Ui.Data, "screenshots")));
            // View and delete name the screenshot by the same data URL that capture returned.
            Assert.Null(Error(Ui.Ask(dashboard, new { id = "v", method = "viewScreenshot", payload = new { source = new { dataUrl } } })));
            // The view must open a window titled "Capture TORTELIN" whose only PictureBox has an
            // image loaded.
            Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.Text == "Capture TORTELIN" && All(f).OfType<PictureBox>().Single().Image != null);
            Assert.Null(Error(Ui.Ask(dashboard, new { id = "d", method = "deleteScreenshot", payload = new { source = new { dataUrl } } })));
            // After deleteScreenshot, the folder must be empty, so the kept file itself was
            // removed.
            Assert.Empty(Directory.GetFiles(Path.Combine(Ui.Data, "screenshots")));
        });
    }
}
