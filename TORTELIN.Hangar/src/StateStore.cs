using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TORTELIN
{
    /// <summary>
    /// The saved state: one JSON file in the Data folder, loaded at start.
    /// </summary>
    public sealed class StateStore
    {
        private readonly string folder;
        private readonly string path;

        public StateStore(string folder)
        {
            this.folder = folder;
            path = Path.Combine(folder, "state.json");
            State = File.Exists(path) ? Json.Parse(File.ReadAllText(path)) : new Dictionary<string, object>();
        }

        public Dictionary<string, object> State { get; private set; }

        /// <summary>
        /// True once a complete snapshot has been saved: its pledges, ships and upgrades are kept at
        /// the top of the state, beside the plans, as the export format has them.
        /// </summary>
        public bool HasInventory { get { return Json.Array(Json.Get(State, "pledges")) != null; } }

        /// <summary>
        /// A full import was asked for (forceImport, set by the dashboard), even when the same
        /// account already has an inventory.
        /// </summary>
        public bool Forced { get { return Json.Get(State, "forceImport") is bool && (bool)Json.Get(State, "forceImport"); } }

        public bool CatalogAccepted { get { return Json.Get(State, "catalog") != null; } }

        public void Progress(string phase, string message, int pages)
        {
            State["progress"] = new Dictionary<string, object> { { "phase", phase }, { "message", message }, { "pages", pages } };
        }

        public void Save()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, Json.Encode(State));
        }

        public void SetProbe(bool loggedIn, bool hangarReady)
        {
            State["probe"] = new Dictionary<string, object> { { "loggedIn", loggedIn }, { "hangarReady", hangarReady } };
        }

        /// <summary>
        /// Only a complete snapshot replaces the saved inventory. A partial one is kept apart as
        /// the pages received so far.
        /// </summary>
        public void ApplySnapshot(object snapshot, bool complete)
        {
            Json.ValidateSnapshot(snapshot);
            if (complete)
            {
                foreach (var pair in Json.Map(snapshot)) State[pair.Key] = pair.Value;
                State.Remove("partialInventory");
            }
            else State["partialInventory"] = snapshot;
        }

        /// <summary>
        /// The catalog is refreshed when it is missing, has no readable fetch time or is older
        /// than 24 hours.
        /// </summary>
        public bool ShouldRefreshCatalog(DateTime utcNow)
        {
            DateTime fetched;
            return !DateTime.TryParse(Json.Text(Json.Get(State, "catalog"), "fetchedAt"), out fetched) ||
                (utcNow - fetched.ToUniversalTime()).TotalHours >= 24;
        }

        /// <summary>
        /// A catalog with no named model in its ships (the list its readers read) is refused and the
        /// saved one is kept. Every caller passes a null source.
        /// </summary>
        public bool AdoptGoodCatalog(object catalog, string source)
        {
            var models = Json.Array(Json.Get(catalog, "ships"));
            if (models == null || !models.Any(model => Json.Text(model, "name").Length > 0))
                return false;
            State["catalog"] = catalog;
            return true;
        }

        /// <summary>
        /// The values are checked together with the saved state they join: as a snapshot once it
        /// has one, before that its plans and kept ships. Nothing is merged when the check fails.
        /// </summary>
        public void MergeLocal(Dictionary<string, object> values)
        {
            var merged = new Dictionary<string, object>(State);
            foreach (var pair in values) merged[pair.Key] = pair.Value;
            if (Json.Get(merged, "schema") != null) Json.ValidateSnapshot(merged);
            else
            {
                if (Json.Get(merged, "plans") != null) Json.ValidatePlans(Json.Get(merged, "plans"));
                Json.ValidateKeptShips(Json.Get(merged, "keptShips"), Json.Get(merged, "plans"));
            }
            State = merged;
        }

        public void DeleteProfile()
        {
            State.Remove("profile");
            Save();
        }

        public object ImportSnapshot()
        {
            string file = PickFile("Inventaire TORTELIN (*.json)|*.json");
            return file == null ? null : ImportSnapshotFile(file);
        }

        public object ImportCatalog()
        {
            string file = PickFile("Catalogue TORTELIN (*.json)|*.json");
            return file == null ? null : ImportCatalogFile(file);
        }

        public static Dictionary<string, object> Clone(Dictionary<string, object> value)
        {
            return Json.Parse(Json.Encode(value));
        }

        private static string PickFile(string filter)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = filter;
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
            }
        }

        /// <summary>
        /// A file that fails the snapshot check changes nothing.
        /// </summary>
        private object ImportSnapshotFile(string file)
        {
            ApplySnapshot(Json.Parse(File.ReadAllText(file)), true);
            Save();
            return State;
        }

        private object ImportCatalogFile(string file)
        {
            if (!AdoptGoodCatalog(Json.Parse(File.ReadAllText(file)), null))
                throw new Exception("Catalogue non reconnu : aucun modèle nommé.");
            Save();
            return State;
        }
    }
}
