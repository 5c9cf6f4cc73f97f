using System;
using System.Threading.Tasks;

namespace TORTELIN
{
    public static class PlayerProfile
    {
        public static bool ValidHandle(string handle) { throw new NotImplementedException(); }
        public static Task<object> Load(string handle) { throw new NotImplementedException(); }
    }

    public static class PosterAssets
    {
        public static Task<object> Load(string assets, string data, string modelId, string view) { throw new NotImplementedException(); }
    }
}
