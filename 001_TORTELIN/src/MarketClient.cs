using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;

namespace TORTELIN
{
    /// <summary>
    /// WebClient for the RSI store calls.
    /// </summary>
    public sealed class MarketClient : WebClient
    {
        public MarketClient() { }
        public MarketClient(string dataFolder) { throw new NotImplementedException(); }
        public MarketClient(WebView2 page, string endpoint, CancellationToken cancel) { throw new NotImplementedException(); }
        public Task<MarketResponse> PostJsonAsync(string url, string json) { throw new NotImplementedException(); }
        public List<Task<MarketResponse>> PreparePostJsonAsync(string url, string json, string authorization, Func<List<Task<MarketResponse>>, List<Task<MarketResponse>>> arrange) { throw new NotImplementedException(); }
        public string AddAuthorization(string value) { throw new NotImplementedException(); }
        public Task<HttpResponseMessage> PostGraphAsync(string query, object variables) { throw new NotImplementedException(); }
        public void AcceptStoreCookies() { throw new NotImplementedException(); }
        public void UseSessionHeader() { throw new NotImplementedException(); }
        public static object HttpError(HttpResponseMessage response, object body) { throw new NotImplementedException(); }
        public static object SelectFields(Dictionary<string, object> value, string fields) { throw new NotImplementedException(); }
    }

    public sealed class MarketResponse
    {
        public int Status { get; set; }
        public string Text { get; set; }
        public string ManagedAuthorization { get; set; }
    }

    public sealed class MarketAuthorizationExpiredException : Exception
    {
        public MarketAuthorizationExpiredException(string message) : base(message) { }
    }

    public static class TaskExtensions
    {
        public static Task<T> Catch<T>(this Task<T> task, Action<Exception> handler) { throw new NotImplementedException(); }
    }
}
