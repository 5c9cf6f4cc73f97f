using System;
using System.Collections.Generic;

namespace TORTELIN
{
    /// <summary>
    /// The saved state: one JSON file in the Data folder, loaded at start.
    /// </summary>
    public sealed class StateStore
    {
        public StateStore(string folder) { State = new Dictionary<string, object>(); }
        public Dictionary<string, object> State { get; private set; }
        public bool HasInventory { get { throw new NotImplementedException(); } }
        public bool Forced { get { throw new NotImplementedException(); } }
        public bool CatalogAccepted { get { throw new NotImplementedException(); } }
        public void Progress(string phase, string message, int pages) { throw new NotImplementedException(); }
        public void Save() { throw new NotImplementedException(); }
        public void SetProbe(bool loggedIn, bool hangarReady) { throw new NotImplementedException(); }
        public void ApplySnapshot(object snapshot, bool complete) { throw new NotImplementedException(); }
        public bool ShouldRefreshCatalog(DateTime utcNow) { throw new NotImplementedException(); }
        public bool AdoptGoodCatalog(object catalog, string source) { throw new NotImplementedException(); }
        public void MergeLocal(Dictionary<string, object> values) { throw new NotImplementedException(); }
        public void DeleteProfile() { throw new NotImplementedException(); }
        public object ImportSnapshot() { throw new NotImplementedException(); }
        public object ImportCatalog() { throw new NotImplementedException(); }
        public static object Clone(Dictionary<string, object> value) { throw new NotImplementedException(); }
    }
}
