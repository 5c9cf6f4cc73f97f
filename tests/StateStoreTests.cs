using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace TORTELIN.Tests
{
    public class StateStoreTests
    {
        const string Pledge = "{'id':'1','title':'Aurora','ships':[],'upgrades':[],'warnings':[]}";
        const string Step = "{'id':'c1','from':[{'name':'Aurora'}],'to':[{'name':'Avenger'}]}";
        const string Gap = "{'id':'gap:1','missing':true,'from':[{'name':'Aurora'}],'to':[{'name':'Avenger'}]}";

        static string Plan(string id, string steps, int completed) =>
            "{'id':'" + id + "','name':'Chaîne','target':'Avenger','ship':{'id':'s1','name':'Aurora'},'steps':[" + steps + "],'completed':" + completed + "}";

        static object Snapshot(string schema, string pledges, string plans) =>
            Json.Parse(("{'schema':'" + schema + "','schemaVersion':1,'ships':[],'upgrades':[],'pledges':[" + pledges + "],'plans':[" + plans + "]}").Replace('\'', '"'));

        static string Folder() => Path.Combine(Path.GetTempPath(), "tortelin-state-" + Guid.NewGuid().ToString("N"));

        static object Call(StateStore store, string name, params object[] args) =>
            typeof(StateStore).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(store, args);

        [Fact]
        public void StateSurvivesARestartAndDottedKeysReadIt()
        {
            string folder = Folder();
            var store = new StateStore(folder);
            store.Progress("complete", "ok", 3);
            store.ApplySnapshot(Snapshot("tortelin.hangar", Pledge, Plan("p1", Step, 1)), true);
            store.Save();
            var reloaded = new StateStore(folder);
            Assert.True(reloaded.HasInventory);
            Assert.Equal("complete", Json.Get(reloaded.State, "progress.phase"));
            Assert.Equal("Aurora", Json.Text(Json.Get(Json.Get(reloaded.State, "inventory.pledges"), 0), "title"));
        }

        [Fact]
        public void OnlyACompleteSnapshotReplacesTheInventory()
        {
            var store = new StateStore(Folder());
            store.ApplySnapshot(Snapshot("tortelin.hangar", "", ""), false);
            Assert.False(store.HasInventory);
            Assert.NotNull(Json.Get(store.State, "partialInventory"));
        }

        // The snapshot and plan rules, through ApplySnapshot and the import step after the dialog
        // (Mono's OpenFileDialog can't be driven): a refused snapshot changes nothing.
        [Theory]
        [InlineData("tortelin.hangar", Pledge, "", true)]
        [InlineData("tortelin.hangar", Pledge + "," + Pledge, "", false)]
        [InlineData("other", Pledge, "", false)]
        [InlineData("tortelin.hangar", Pledge, "P1,P2", false)]
        [InlineData("tortelin.hangar", Pledge, "GAP", false)]
        public void SnapshotRules(string schema, string pledges, string plans, bool accepted)
        {
            plans = plans == "GAP" ? Plan("p1", Gap, 1) : plans.Replace("P1", Plan("p1", Step, 0)).Replace("P2", Plan("p2", "", 0));
            object snapshot = Snapshot(schema, pledges, plans);
            var store = new StateStore(Folder());
            var error = Record.Exception(() => store.ApplySnapshot(snapshot, true));
            Assert.Equal(accepted, error == null && store.HasInventory);
            string folder = Folder();
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "export.json");
            File.WriteAllText(file, Json.Encode(snapshot));
            store = new StateStore(folder);
            error = Record.Exception(() => Call(store, "ImportSnapshotFile", file));
            Assert.Equal(accepted, error == null);
            Assert.Equal(accepted, File.Exists(Path.Combine(folder, "state.json")) && new StateStore(folder).HasInventory);
        }

        [Theory]
        [InlineData("{\"models\":[{\"name\":\"Aurora MR\"}]}", true)]
        [InlineData("{\"models\":[{\"id\":\"1\"}]}", false)]
        public void CatalogWithoutANamedModelIsRefused(string catalog, bool adopted)
        {
            var store = new StateStore(Folder());
            Assert.Equal(adopted, store.AdoptGoodCatalog(Json.Parse(catalog), null));
            Assert.Equal(adopted, store.CatalogAccepted);
        }

        [Fact]
        public void MergeLocalRefusesAShipReservedTwiceAndKeepsTheState()
        {
            var store = new StateStore(Folder());
            var values = Json.Parse(("{'plans':[" + Plan("p1", "", 0) + "," + Plan("p2", "", 0) + "],'profile':{'email':'a@b.c'}}").Replace('\'', '"'));
            Assert.ThrowsAny<Exception>(() => store.MergeLocal(values));
            Assert.Null(Json.Get(store.State, "profile.email"));
            values.Remove("plans");
            store.MergeLocal(values);
            Assert.Equal("a@b.c", Json.Get(store.State, "profile.email"));
        }
    }
}
