using System;

namespace TORTELIN
{
    public sealed class ScriptResources : IDisposable
    {
        public ScriptResources(string assets) { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
