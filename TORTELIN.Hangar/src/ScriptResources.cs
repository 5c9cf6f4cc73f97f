using System;
using System.Collections.Generic;
using System.IO;

namespace TORTELIN
{
    /// <summary>
    /// Holds the page scripts of the assets folder open, readable by others but not writable, while
    /// a script built from them runs in a page; Dispose lets them go.
    /// </summary>
    public sealed class ScriptResources : IDisposable
    {
        private readonly List<FileStream> files = new List<FileStream>();

        public ScriptResources(string assets)
        {
            foreach (string path in Directory.GetFiles(assets, "*.js"))
                files.Add(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
        }

        public void Dispose()
        {
            foreach (FileStream file in files)
                file.Dispose();
            files.Clear();
        }
    }
}
