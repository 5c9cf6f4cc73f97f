/*
 * Signs out of the embedded RSI browser and checks live RSI store data for cheaper Warbond
 * upgrades on watched chain links. Logout stops the WebView2 page and wipes its profile and
 * cookies before the stored state is marked disconnected. A price check reuses one MarketClient:
 * two token posts, then a catalog query, then one cached target query per source ship.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TORTELIN {
public sealed partial class MainForm:Form {
	/// <summary>
	/// Signs out rather than in. loggingOut stays true until the finally block, and any failure
	/// leaves the status unknown before rethrowing.
	/// </summary>
	async Task EnableRsi(){
		if(initializingRsi)throw new Exception("Attendez l’ouverture de la fenêtre RSI.");
		if(rsi?.CoreWebView2==null)await EnsureRsi(false);
		loggingOut=true;
		if(identityForm!=null)identityForm.Dispose();
		connectionStatus="disconnecting";pending=false;scanning=false;job="";
		timer.Stop();Notify(false);
		try{
			if(rsi?.CoreWebView2!=null){
				var core=rsi.CoreWebView2;rsiForm.Hide();core.Stop();
				var doneBlank=new TaskCompletionSource<bool>();
				EventHandler<CoreWebView2NavigationCompletedEventArgs> blank=(x,y)=>doneBlank.TrySetResult(true);
				core.NavigationCompleted+=blank;
				try{
					// Waiting up to 10 seconds for about:blank to finish ensures the RSI page has
					// stopped before its data is erased. A timeout aborts the logout.
					core.Navigate("about:blank");
					var first=await Task.WhenAny(doneBlank.Task,Task.Delay(10000));
					if(first!=doneBlank.Task||!(await doneBlank.Task))throw new Exception("La fenêtre RSI n’a pas pu être arrêtée. Réessayez la déconnexion.");
				}finally{core.NavigationCompleted-=blank;}
				await core.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.AllProfile);
				core.CookieManager.DeleteAllCookies();
				// If any cookie for Home survives deletion, the form is kept and the user is asked
				// to retry.
				var left=await core.CookieManager.GetCookiesAsync(Home);
				if(left.Count!=0)throw new Exception("La session RSI n’a pas pu être effacée complètement. Réessayez.");
				rsiForm.Dispose();rsiForm=null;rsi=null;
			}
			// Cached Warbond offers are dropped because they came from the signed-out session.
			store.State["rsiLoggedOut"]=true;store.State["currentWarbondOffers"]=null;connectionStatus="disconnected";connectedHandle="";store.Progress("idle","Déconnecté de RSI. Votre inventaire et vos chaînes restent disponibles.",Pages());Notify(true);
		}catch{connectionStatus="unknown";Notify(false);throw;}
		finally{loggingOut=false;}
	}

	/// <summary>
	/// On timeout the upload is cancelled and an error is thrown. Cookies are accepted only after a
	/// reply arrives, and the size limit is checked only after the download.
	/// </summary>
	async Task<string> MarketPost(MarketClient c,string url,object body){
		c.Headers[HttpRequestHeader.ContentType]="application/json";
		var upload=c.UploadStringTaskAsync(url,Json.Encode(body));
		var first=await Task.WhenAny(upload,Task.Delay(30000));
		if(first!=upload){c.CancelAsync();throw new Exception("RSI ne répond pas. La dernière vérification est conservée.");}
		var text=await upload;c.AcceptStoreCookies();
		if(text.Length>5242880)throw new Exception("Réponse RSI trop volumineuse.");
		return text;
	}
	async Task<object> MarketQuery(MarketClient c,string query){
		var dataText=await MarketPost(c,MarketUrl,new{query=query});
		var r=Json.Parse(dataText);
		// Partial data is refused whenever an errors entry exists. The encoded errors travel as
		// the inner exception.
		if(Json.Get(r,"errors")!=null||Json.Get(r,"data")==null)throw new Exception("La boutique RSI n’a pas confirmé les offres. Aucune nouvelle alerte envoyée.",new Exception(Json.Encode(Json.Get(r,"errors"))));
		return Json.Get(r,"data");
	}
	/// <summary>
	/// checkingWarbonds prevents overlapping checks and is cleared in the finally.
	/// </summary>
	async Task<object> ResolveWarbondOffers(object wanted){
		if(checkingWarbonds)throw new Exception("Une vérification Warbond est déjà en cours.");
		var ws=Json.Array(wanted);
		if(ws==null||ws.Length>200)throw new Exception("200 maillons surveillés maximum par vérification.");
		checkingWarbonds=true;
		try{
			ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
			using(var c=new MarketClient()){
				c.Encoding=Encoding.UTF8;c.Headers[HttpRequestHeader.UserAgent]="TORTELIN-Hangar-CCU/0.3.29";
				// The token calls precede every query so that the shared client carries their
				// cookies.
				await MarketPost(c,"https://robertsspaceindustries.com/api/account/v2/setAuthToken",new{});
				await MarketPost(c,"https://robertsspaceindustries.com/api/ship-upgrades/setContextToken",new{});
				var data=await MarketQuery(c,"query { app { pricing { currencyCode exponent taxRate isTaxInclusive } } ships { id name msrp skus { id title price available } } from { ships { id } } }");
				var all=Json.Array(Json.Get(data,"ships"));
				var available=Json.Array(Json.Get(Json.Get(data,"from"),"ships"));
				var pricing=Json.Get(Json.Get(data,"app"),"pricing");
				// The check is aborted unless pricing is USD, exponent 2, not tax-inclusive and
				// with a zero tax rate.
				if(all==null||all.Length==0||available==null||Json.Text(pricing,"currencyCode")!="USD"||Price(pricing,"exponent")!=2||Json.Get(pricing,"isTaxInclusive")==null||(bool)Json.Get(pricing,"isTaxInclusive")||Price(pricing,"taxRate")!=0)throw new Exception("Devise ou catalogue RSI non reconnu : aucun prix n’est confirmé.");
				var availableIds=new HashSet<string>(available.Select(s=>Json.Text(s,"id")));var targets=new Dictionary<string,object[]>();var output=new List<object>();
				foreach(var row in ws){
					var id=Json.Text(row,"id");var from=Json.Text(row,"from");var to=Json.Text(row,"to");
					if(id.Length==0||id.Length>2500||from.Length>200||to.Length>200)throw new Exception("Maillon surveillé invalide.");
					// The first catalog ship whose name gives an equal ModelKey is used.
					var src=all.FirstOrDefault(s=>ModelKey(Json.Text(s,"name"))==ModelKey(from));
					var dst=all.FirstOrDefault(s=>ModelKey(Json.Text(s,"name"))==ModelKey(to));
					if(src==null||dst==null){output.Add(new{id=id,status="unknown"});continue;}
					var fromId=Json.Text(src,"id");var toId=Json.Text(dst,"id");var fromInt=0;
					// fromInt must be a positive integer because it is spliced into the next query
					// text.
					if(!availableIds.Contains(fromId)||!int.TryParse(fromId,out fromInt)||fromInt<=0||Price(dst,"msrp")<=Price(src,"msrp")){output.Add(new{id=id,status="unavailable"});continue;}
					object[] targetSkus;
					// Links with the same source share one cached target query.
					if(!targets.TryGetValue(fromId,out targetSkus)){
						var target=await MarketQuery(c,"query { to(from: "+fromInt.ToString()+") { ships { id skus { id title price upgradePrice available } } } }");
						targetSkus=Json.Array(Json.Get(Json.Get(target,"to"),"ships"));if(targetSkus==null)throw new Exception("Disponibilité RSI indéterminée.");
						targets[fromId]=targetSkus;
					}
					var destination=targetSkus.FirstOrDefault(s=>Json.Text(s,"id")==toId);
					var skus=Json.Array(Json.Get(destination,"skus"))??new object[0];
					var warbond=skus.Where(s=>Json.Text(s,"title").IndexOf("warbond",StringComparison.OrdinalIgnoreCase)>=0&&Json.Get(s,"available") is bool&&(bool)Json.Get(s,"available")&&Price(s,"upgradePrice")>0).OrderBy(s=>Price(s,"upgradePrice")).FirstOrDefault();
					// The reference starts as the msrp difference, and the cheapest available
					// Standard SKU that is not a Warbond overrides it. Example: msrps of 10000 and
					// 15000 give 5000; a Standard SKU at 5500 makes the reference 5500, so a
					// Warbond at 4500 is reported as available.
					var reference=Price(dst,"msrp")-Price(src,"msrp");
					var standardSku=skus.Where(s=>Json.Text(s,"title").IndexOf("warbond",StringComparison.OrdinalIgnoreCase)<0&&Json.Text(s,"title").IndexOf("Standard",StringComparison.OrdinalIgnoreCase)>=0&&Json.Get(s,"available") is bool&&(bool)Json.Get(s,"available")&&Price(s,"upgradePrice")>0).OrderBy(s=>Price(s,"upgradePrice")).FirstOrDefault();
					if(standardSku!=null)reference=Price(standardSku,"upgradePrice");
					// The Warbond must be strictly cheaper than the reference. An equal price
					// counts as unavailable.
					if(warbond==null||reference<=Price(warbond,"upgradePrice")){output.Add(new{id=id,status="unavailable"});continue;}
					output.Add(new{id=id,status="available",complete=true,priceComplete=true,skuId=Json.Text(warbond,"id"),upgradePrice=Price(warbond,"upgradePrice"),referencePrice=reference,currency="USD",tax="HT"});
				}
				// The result and its source share one round-trip timestamp.
				var confirmedAt=DateTime.UtcNow.ToString("o");return new{confirmedAt=confirmedAt,source=new{endpoint=MarketUrl,confirmedAt=confirmedAt,currency="USD",tax="HT",catalog=all},offers=output};
			}
		}finally{checkingWarbonds=false;}
	}
}}
