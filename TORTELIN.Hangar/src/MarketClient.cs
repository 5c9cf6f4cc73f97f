using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;

namespace TORTELIN
{
    /// <summary>
    /// WebClient for the RSI store calls. It keeps the store's cookies between its requests and
    /// sends the RSI session token (cookie Rsi-Token) as the X-Rsi-Token header. Built on an RSI
    /// page, it borrows that page's cookies for the endpoint.
    /// </summary>
    public sealed class MarketClient : WebClient
    {
        private const string StoreGraphUrl = "https://robertsspaceindustries.com/graphql";
        private static readonly Uri Store = new Uri("https://robertsspaceindustries.com/");
        private readonly CookieContainer cookies = new CookieContainer();
        private readonly WebView2 page;
        private readonly string endpoint;
        private readonly CancellationToken cancel;
        private string authorization;

        public MarketClient() { }

        /// <summary>
        /// The store GraphQL calls made with this client carry no account session, so the data
        /// folder is not read.
        /// </summary>
        public MarketClient(string dataFolder) { }

        public MarketClient(WebView2 page, string endpoint, CancellationToken cancel)
        {
            this.page = page;
            this.endpoint = endpoint;
            this.cancel = cancel;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            string jar = cookies.GetCookieHeader(address);
            if (jar.Length > 0) request.Headers[HttpRequestHeader.Cookie] = jar;
            return request;
        }

        public Task<MarketResponse> PostJsonAsync(string url, string json)
        {
            return PostAsync(url, json, null);
        }

        /// <summary>
        /// The post is started with the given authorization; arrange receives the list of its
        /// tasks and returns the list the caller awaits (its last task gives the answer).
        /// </summary>
        public List<Task<MarketResponse>> PreparePostJsonAsync(string url, string json, string authorization, Func<List<Task<MarketResponse>>, List<Task<MarketResponse>>> arrange)
        {
            return arrange(new List<Task<MarketResponse>> { PostAsync(url, json, authorization) });
        }

        /// <summary>
        /// A non-empty value becomes the authorization of the next posts. The current one is
        /// returned: the page's session token or the last one RSI gave, null while there is none.
        /// </summary>
        public string AddAuthorization(string value)
        {
            if (!string.IsNullOrEmpty(value)) authorization = value;
            return authorization;
        }

        /// <summary>
        /// Posts {query, variables} to the store GraphQL endpoint. A refused status is given in the
        /// answer, not thrown.
        /// </summary>
        public async Task<HttpResponseMessage> PostGraphAsync(string query, object variables)
        {
            MarketResponse answer = await SendAsync(StoreGraphUrl, Json.Encode(new { query = query, variables = variables }), null);
            return new HttpResponseMessage((HttpStatusCode)answer.Status) { Content = new StringContent(answer.Text, Encoding.UTF8, "application/json") };
        }

        /// <summary>
        /// Keeps the cookies set by the last WebClient answer, so the next requests send them.
        /// </summary>
        public void AcceptStoreCookies()
        {
            string set = ResponseHeaders == null ? null : ResponseHeaders[HttpResponseHeader.SetCookie];
            if (!string.IsNullOrEmpty(set)) cookies.SetCookies(Store, set);
        }

        /// <summary>
        /// After a page load: its cookies are kept and its session token is sent as X-Rsi-Token.
        /// </summary>
        public void UseSessionHeader()
        {
            AcceptStoreCookies();
            Cookie token = cookies.GetCookies(Store)["Rsi-Token"];
            if (token != null) Headers["X-Rsi-Token"] = token.Value;
        }

        public static object HttpError(HttpResponseMessage response, object body)
        {
            return new Dictionary<string, object> { { "error", "http" }, { "status", (int)response.StatusCode } };
        }

        /// <summary>
        /// Keeps only the fields named by the spec, e.g. {"ok";"data":{"store":{"id";"price":{}}}}:
        /// a quoted name keeps that field as it is; a name followed by :{...} keeps the field read
        /// through the inner spec. A list is read item by item; a value that is not an object is
        /// kept as it is.
        /// </summary>
        public static object SelectFields(Dictionary<string, object> value, string fields)
        {
            int at = 0;
            return Select(value, ParseFields(fields, ref at));
        }

        private static Dictionary<string, object> ParseFields(string text, ref int at)
        {
            Dictionary<string, object> spec = new Dictionary<string, object>();
            Expect(text, ref at, '{');
            while (text[at] != '}')
            {
                Expect(text, ref at, '"');
                int end = text.IndexOf('"', at);
                string name = text.Substring(at, end - at);
                at = end + 1;
                spec[name] = null;
                if (text[at] == ':')
                {
                    at++;
                    spec[name] = ParseFields(text, ref at);
                }
                if (text[at] == ';') at++;
            }
            at++;
            return spec;
        }

        private static void Expect(string text, ref int at, char c)
        {
            if (text[at] != c) throw new FormatException("Liste de champs invalide.");
            at++;
        }

        private static object Select(object value, Dictionary<string, object> spec)
        {
            if (value is Dictionary<string, object> map)
            {
                Dictionary<string, object> kept = new Dictionary<string, object>();
                foreach (KeyValuePair<string, object> field in spec)
                    if (map.ContainsKey(field.Key))
                        kept[field.Key] = field.Value == null ? map[field.Key] : Select(map[field.Key], (Dictionary<string, object>)field.Value);
                return kept;
            }
            if (value is IEnumerable list && !(value is string))
                return list.Cast<object>().Select(item => Select(item, spec)).ToArray();
            return value;
        }

        private async Task<MarketResponse> PostAsync(string url, string json, string token)
        {
            return Checked(await SendAsync(url, json, token));
        }

        private static MarketResponse Checked(MarketResponse answer)
        {
            if (answer.Status == 401) throw new MarketAuthorizationExpiredException("L’autorisation RSI a expiré.");
            return answer;
        }

        /// <summary>
        /// One POST of JSON through WebRequest (so each call has its own request and several can
        /// run at once). A token given by RSI in X-Rsi-Token becomes the client's authorization.
        /// </summary>
        private async Task<MarketResponse> SendAsync(string url, string json, string token)
        {
            if (page != null)
            {
                foreach (var cookie in await page.CoreWebView2.CookieManager.GetCookiesAsync(endpoint))
                    cookies.Add(Store, new Cookie(cookie.Name, cookie.Value));
                Cookie session = cookies.GetCookies(Store)["Rsi-Token"];
                if (authorization == null && session != null)
                    authorization = session.Value;
            }
            byte[] body = Encoding.UTF8.GetBytes(json);
            WebRequest request = GetWebRequest(new Uri(url));
            request.Method = "POST";
            request.ContentType = "application/json";
            // Set here, as GetWebRequest may carry the length of the client's last upload.
            request.ContentLength = body.Length;
            if ((token ?? authorization) != null) request.Headers["X-Rsi-Token"] = token ?? authorization;
            using (cancel.Register(request.Abort))
            {
                using (Stream stream = await request.GetRequestStreamAsync())
                    await stream.WriteAsync(body, 0, body.Length);
                HttpWebResponse response;
                try { response = (HttpWebResponse)await request.GetResponseAsync(); }
                catch (WebException ex) when (ex.Response is HttpWebResponse) { response = (HttpWebResponse)ex.Response; }
                using (response)
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    MarketResponse answer = new MarketResponse { Status = (int)response.StatusCode, Text = await reader.ReadToEndAsync(), ManagedAuthorization = response.Headers["X-Rsi-Token"] };
                    if (answer.ManagedAuthorization != null) authorization = answer.ManagedAuthorization;
                    return answer;
                }
            }
        }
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
        /// <summary>
        /// On a fault the handler gets the exception; if it does not throw, the task gives the
        /// default value.
        /// </summary>
        public static async Task<T> Catch<T>(this Task<T> task, Action<Exception> handler)
        {
            try { return await task; }
            catch (Exception ex) { handler(ex); return default(T); }
        }
    }
}
