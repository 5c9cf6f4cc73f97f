using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;

namespace TORTELIN
{
    public sealed class bn
    {
        public string key;
        public bool rx(object item) { throw new NotImplementedException(); }
    }

    public static class OfferTemplateCapture
    {
        public static Task<string> ReadAsync(WebView2 page) { throw new NotImplementedException(); }
    }

    public static class NodeSnapshot
    {
        public static string RsiText(string value) { throw new NotImplementedException(); }
    }

    public static class UiCollections
    {
        public static string Text(Dictionary<string, object> value, string key) { throw new NotImplementedException(); }
        public static List<object> List(object value) { throw new NotImplementedException(); }
    }

    public static class CloudLoadoutClient
    {
        public static bool SafePledgeOperationUrl(string url) { throw new NotImplementedException(); }
    }
}
