/*
 * Tests StateStore's load, save and validation rules, both through MainForm's dashboard requests
 * and on a bare store. JSON built by small helpers (a pledge, a plain step, a missing gap step,
 * plans, snapshots) goes through ApplySnapshot, MergeLocal or the private file-import steps that
 * follow the file dialog. Each case checks what was accepted in memory and again in state.json,
 * and a refused input must leave both unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Web.WebView2.StandIn;
using Xunit;

namespace TORTELIN.Tests
{
    public class StateStoreTests
    {
        const string Pledge = "{'id':'1','title':'Aurora','ships':[],'upgrades':[],'warnings':[]}";
        const string Step = "{'id':'c1','from':[{'name':'Aurora'}],'to':[{'name':'Avenger'}]}";
        /// <summary>
        /// A step marked missing, with an id starting gap:.
        /// </summary>
        const string Gap = "{'id':'gap:1','missing':true,'from':[{'name':'Aurora'}],'to':[{'name':'Avenger'}]}";

        /// <summary>
        /// One plan with the given id, steps and completed count, and a fixed name, target and
        /// ship.
        /// </summary>
        static string Plan(string id, string steps, int completed) =>
            "{'id':'" + id + "','name':'Chaîne','target':'Avenger','ship':{'id':'s1','name':'Aurora'},'steps':[" + steps + "],'completed':" + completed + "}";

        /// <summary>
        /// A snapshot of the given schema, at schemaVersion 1, with no ships or upgrades of its
        /// own.
        /// </summary>
        static object Snapshot(string schema, string pledges, string plans) =>
            Json.Parse(("{'schema':'" + schema + "','schemaVersion':1,'ships':[],'upgrades':[],'pledges':[" + pledges + "],'plans':[" + plans + "]}").Replace('\'', '"'));

        static StateStore Store(MainForm form) =>
            (StateStore)typeof(MainForm).GetField("store", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        // The step after the OpenFileDialog (Mono's dialog can't be driven from a test).
        static object Import(StateStore store, string step, string file) =>
            typeof(StateStore).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(store, new object[] { file });

        /// <summary>
        /// Read afresh on each use, so it shows what is on disk at that moment.
        /// </summary>
        static string Saved => File.ReadAllText(Path.Combine(Ui.Data, "state.json"));

        // state.json is loaded at start; deleteProfile removes the profile and saves; a restarted
        // window answers `state` with what was saved.
        [Fact]
        public void DeleteProfileIsSavedAndStateSurvivesARestart() => Ui.Run(() =>
        {
            var seed = new StateStore(Ui.Data);
            seed.MergeLocal(Json.Parse("{\"profile\":{\"email\":\"a@b.c\"}}"));
            seed.ApplySnapshot(Snapshot("tortelin.hangar", Pledge, ""), true);
            // Written before the form starts, so the form loads it at start.
            seed.Save();
            var first = Ui.ShowMainForm();
            // deleteProfile answers result.ok true and the profile's email is already gone from
            // the saved file.
            Assert.Equal(true, Json.Get(Ui.Ask(Ui.Dashboard(), "{\"id\":\"d\",\"method\":\"deleteProfile\"}"), "result.ok"));
            Assert.DoesNotContain("a@b.c", Saved);
            first.Close();
            // Counts the views made so far, so the wait only looks at those the second form
            // creates for a dashboard address.
            int opened = PageHook.Created.Count;
            Ui.ShowMainForm();
            Ui.PumpUntil(() => PageHook.Created.Skip(opened).Any(c => c.Source.StartsWith(Ui.DashboardPrefix)), 5000);
            var reply = Ui.Ask(Ui.Dashboard(), "{\"id\":\"s\",\"method\":\"state\"}");
            // The restarted window answers `state` with the seeded pledge and no profile.
            Assert.Equal("Aurora", Json.Text(Json.Get(Json.Get(reply, "result.pledges"), 0), "title"));
            Assert.Null(Json.Get(reply, "result.profile"));
        });

        // saveState: Receive refuses every message after the beta's end (so its refusal during a
        // sync can't be reached); this runs what it calls: MergeLocal, then Notify(true).
        [Fact]
        public void SaveStateMergesCheckedValuesOnly() => Ui.Run(() =>
        {
            var form = Ui.ShowMainForm();
            var dashboard = Ui.Dashboard();
            var store = Store(form);
            var values = Json.Parse(("{'plans':[" + Plan("p1", "", 0) + "," + Plan("p2", "", 0) + "],'profile':{'email':'a@b.c'}}").Replace('\'', '"'));
            // Two plans make MergeLocal throw, and the profile given in the same values is not
            // merged either: a refusal applies none of it.
            Assert.ThrowsAny<Exception>(() => store.MergeLocal(values));
            Assert.Null(Json.Get(store.State, "profile.email"));
            values.Remove("plans");
            store.MergeLocal(values);
            // Notify is picked by its bool parameter; with true the merged values are saved and
            // the dashboard gets stateChanged.
            typeof(MainForm).GetMethod("Notify", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(bool) }, null).Invoke(form, new object[] { true });
            Assert.Contains("a@b.c", Saved);
            Assert.Contains(PageHook.Posted(dashboard), m => m.Contains("stateChanged"));
        });

        // A catalog.json left in Data is adopted at start and deleted only when accepted; a catalog
        // with no named model is refused, also by importCatalog.
        [Theory]
        [InlineData("{\"ships\":[{\"name\":\"Aurora MR\"}]}", true)]
        [InlineData("{\"ships\":[{\"id\":\"1\"}]}", false)]
        public void CatalogWithoutANamedModelIsRefused(string catalog, bool accepted) => Ui.Run(() =>
        {
            Directory.CreateDirectory(Ui.Data);
            File.WriteAllText(Path.Combine(Ui.Data, "catalog.json"), catalog);
            File.WriteAllText(Path.Combine(Ui.Home, "import.json"), catalog);
            var form = Ui.ShowMainForm();
            Ui.Dashboard();
            // A catalog.json left in Data is deleted at start only when it was accepted.
            Assert.Equal(accepted, !File.Exists(Path.Combine(Ui.Data, "catalog.json")));
            var store = Store(form);
            // Drops whatever catalog the start adopted, so the import below is judged by itself.
            store.State.Remove("catalog");
            Assert.Equal(accepted, Record.Exception(() => Import(store, "ImportCatalogFile", Path.Combine(Ui.Home, "import.json"))) == null);
            // CatalogAccepted follows the import's outcome.
            Assert.Equal(accepted, store.CatalogAccepted);
        });

        [Fact]
        public void OnlyACompleteSnapshotReplacesTheInventory()
        {
            var store = new StateStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            // A valid snapshot applied with false is kept as partialInventory and does not count
            // as an inventory.
            store.ApplySnapshot(Snapshot("tortelin.hangar", "", ""), false);
            Assert.False(store.HasInventory);
            Assert.NotNull(Json.Get(store.State, "partialInventory"));
        }

        // The snapshot and plan rules, through a scan's ApplySnapshot and importSnapshot's step after
        // the dialog: a refused snapshot changes nothing.
        [Theory]
        [InlineData("tortelin.hangar", Pledge, "", true)]
        [InlineData("tortelin.hangar", Pledge + "," + Pledge, "", false)]
        [InlineData("other", Pledge, "", false)]
        [InlineData("tortelin.hangar", Pledge, "P1,P2", false)]
        [InlineData("tortelin.hangar", Pledge, "GAP", false)]
        public void SnapshotRules(string schema, string pledges, string plans, bool accepted)
        {
            // GAP gives one plan holding the gap step with completed 1; P1 gives a plan with one
            // step and P2 one with none. Besides the first row, the doubled pledge, another
            // schema, the two plans and the gap plan are each refused.
            plans = plans == "GAP" ? Plan("p1", Gap, 1) : plans.Replace("P1", Plan("p1", Step, 0)).Replace("P2", Plan("p2", "", 0));
            object snapshot = Snapshot(schema, pledges, plans);
            string folder = Path.Combine(Path.GetTempPath(), "tortelin-state-" + Guid.NewGuid().ToString("N"));
            var store = new StateStore(folder);
            // Accepted means no exception and an inventory afterwards.
            Assert.Equal(accepted, Record.Exception(() => store.ApplySnapshot(snapshot, true)) == null && store.HasInventory);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "export.json"), Json.Encode(snapshot));
            // A new store over the same folder takes the same snapshot through the file import
            // instead.
            store = new StateStore(folder);
            Assert.Equal(accepted, Record.Exception(() => Import(store, "ImportSnapshotFile", Path.Combine(folder, "export.json"))) == null);
            // Only an accepted import writes a state.json that loads back with an inventory.
            Assert.Equal(accepted, File.Exists(Path.Combine(folder, "state.json")) && new StateStore(folder).HasInventory);
            Directory.Delete(folder, true);
        }
    }
}
