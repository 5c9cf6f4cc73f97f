/*
 * Fetches store offers, upgrade sessions and warbond programs for the dashboard, and handles the
 * form's timers and WebView2 events. Store data comes from GraphQL posts through MarketClient, and
 * StoreAnswer reduces each one to either {ok,data} or an error object. Callers check for an
 * "error" key and pass that object back unchanged. The warbond check runs a script in the rsi view
 * and compares a hash of the page's program with a snapshot kept in store.State. The event
 * handlers cancel navigation that UrlPolicy rejects, deny permissions and downloads, and end a
 * running import with FinishError when the RSI page leaves its expected address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace TORTELIN {
public sealed partial class MainForm : Form {
 /// <summary>
 /// The injected script polls every 250 ms for the program. It looks first in
 /// window.__TORTELINWarbondPrograms for a matching id, then in the Nuxt state for the first active
 /// program with an active "ships" delivery option that has free slots. The ids "42" and 42 match
 /// through the String(Number(...)) comparison. After 4 s the finish timer resolves with whatever
 /// page() gives, or an empty object, which the script turns into null. The script blanks delivery
 /// and deliveryerrors before returning.
 /// </summary>
 async Task<object> CheckWarbondProgram(string id){
  var r=await rsi.ExecuteScriptAsync("(()=>{const wanted="+Json.Encode(id)+";const sameProgram=item=>item&&(item.id===wanted||String(item.id)===String(Number(wanted)));function page(){const programs=window.__TORTELINWarbondPrograms;if(programs){const program=programs.find(sameProgram);if(program)return{programs,program}};const state=window.__NUXT__&&window.__NUXT__.state;const message=state&&state.mails&&state.mails.message;if(!message)return null;const program=(message.programs||[]).find(item=>item.status==='active'&&item.gemdeliveryoptions&&item.gemdeliveryoptions.some(option=>option.status==='active'&&option.componenttype==='ships'&&option.availableslots>0));return program?{programs:message.programs||[],program}:null}function wait(){return new Promise(resolve=>{let done=false;const finish=()=>{if(!done){done=true;resolve(page()||{})}};setTimeout(finish,4000);function step(){const value=page();if(value)return resolve(value);if(done)return;if(performance.now()>14000)return finish();setTimeout(step,250)}step()})}return wait().then(page=>{if(!(page&&page.program))return null;page.program.delivery=null;page.program.deliveryerrors=null;return{type:'tortelin-warbond-v1',codever:1,programs:page.programs,program:page.program}})})()");
  // A page without the program answers null, which is a warbond-source error as well.
  if(r=="null")return new{error="warbond-source"};
  var value=(Dictionary<string,object>)Json.ParseLoose(r);
  // The script has set delivery and deliveryerrors to null, so those fields are taken from the
  // saved warbondSource. That way the hash compares the page's program against the saved delivery
  // state.
  var expected=StateStore.Clone((Dictionary<string,object>)Json.Get(store.State,"lastLoadout.warbondSource"));
  var snapshot=Json.Map(value["program"]);
  foreach(var x in new[]{"delivery","deliveryerrors"})snapshot.Remove(x);
  snapshot["delivery"]=expected.ContainsKey("delivery")?expected["delivery"]:null;
  snapshot["deliveryerrors"]=expected.ContainsKey("deliveryerrors")?expected["deliveryerrors"]:null;
  // Lowercase hex SHA-256 of the UTF-8 JSON encoding, 64 characters long, with the separator
  // dashes removed.
  string hash(object v){using(var s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes(Json.Encode(v)))).Replace("-","").ToLowerInvariant();}
  // The result must carry exactly type, codever, programs and program, the version tag and codever
  // 1, and the program with the saved delivery fields put back must hash to the stored
  // snapshotHash. Any difference is reported as a warbond-source error.
  if(value.Count!=4||!((string)value["type"]).Equals("tortelin-warbond-v1")||(int)value["codever"]!=1||!hash(snapshot).Equals(expected["snapshotHash"]))return new{error="warbond-source"};
  // The programs list must contain an entry whose id string equals id. Without one, the source
  // fails.
  var refreshed=new List<object>();bool matched=false;
  foreach(var o in Json.ListDict(value["programs"])) if((string)o["id"]==id){matched=true;refreshed.Add(value["program"]);} else refreshed.Add(o);
  if(!matched)return new{error="warbond-source"};
  // apply is true only when profile.applyUrl is a string that
  // CloudLoadoutClient.SafePledgeOperationUrl accepts.
  return new{email=Json.Get(store.State,"profile.email"),apply=Json.Get(store.State,"profile.applyUrl") is string apply && CloudLoadoutClient.SafePledgeOperationUrl(apply),fleet=UiCollections.List(store.State["pledgeOperations"])};
 }
 /// <summary>
 /// True only when the value at key is the boolean true. A missing value, null or the string "true"
 /// all give false.
 /// </summary>
 static bool Flag(object value,string key)=>Json.Get(value,key) is bool && (bool)Json.Get(value,key);
 static string OfficialMedia(string value){return Uri.TryCreate(value,UriKind.Absolute,out var u) && u.Scheme=="https" && u.IsDefaultPort && u.UserInfo.Length==0 && (u.Host=="robertsspaceindustries.com" || u.Host.EndsWith(".robertsspaceindustries.com",StringComparison.OrdinalIgnoreCase)) ? value : "";}
 static string OfficialOffer(string value){return Uri.TryCreate(new Uri("https://robertsspaceindustries.com"),value,out var u) && UrlPolicy.RSI(u.AbsoluteUri) && u.AbsolutePath.StartsWith("/pledge/",StringComparison.OrdinalIgnoreCase) ? u.AbsoluteUri : "";}
 // The answer is given as a dictionary, the shape its callers read (is Dictionary, Json.Get).
 async Task<object> StoreQuery(MarketClient client,string query,object variables)=>Json.Map(await StoreAnswer(client,query,variables));
 /// <summary>
 /// The checks run in a fixed order. An HTTP failure goes through HttpError first, then data
 /// holding "store" counts as success, then an "errors" member gives a response error, and a
 /// non-empty code string gives an http error. In that last case 429 and 403 are kept, any other
 /// status with code STORE_NOT_READY becomes 503, and everything else becomes 502. For example, a
 /// 200 reply with code STORE_NOT_READY reports 503.
 /// </summary>
 async Task<object> StoreAnswer(MarketClient client,string query,object variables){
  var response=await client.PostGraphAsync(query,variables);
  var body=Json.Parse(await response.Content.ReadAsStringAsync());
  var data=Json.Get(body,"data");
  if(!response.IsSuccessStatusCode)return MarketClient.HttpError(response,body);
  if(data is Dictionary<string,object> d && d.ContainsKey("store"))return new{ok=true,data};
  if(Json.Get(body,"errors") is object && Json.Get(body,"errors")!=null)return new{error="response"};
  if(Json.Get(body,"code") is string code && code.Length>0)return new{error="http",status=(response.StatusCode==(System.Net.HttpStatusCode)429)?429:(response.StatusCode==System.Net.HttpStatusCode.Forbidden)?403:(code=="STORE_NOT_READY")?503:502};
  return new{error="response"};
 }
 /// <summary>
 /// Runs the same query twice, once searching "SHIP" and once "CCU", with a page size of 1200. If
 /// the ship query fails, its error is returned and CCU is never queried.
 /// </summary>
 async Task<object> CurrentStoreOffers(){
  string search="query buyItem($name:String!,$pagesize:Int){store(browse:true,page:1,pagesize:$pagesize,search:$name,state:\"available\"){resources{available availableInventory lowInventory slug название:name medias{productThumbMediumAndSmall}aurorasilc nativepricing{thumbnail{srcset_src}}msrp:medias{promoimage}bulkbuy bulkbuymax bulkbuymin:aurorabulk{price product{name div1 slug}}flyable flairquery flair:transform{type}nativename type:subtype excludefrombundle excludeFrominsurance medias{productThumbMediumAndSmallSource}production_status}}}";
  object ship,ccu;
  using(var client=new MarketClient(data)){
   ship=await StoreQuery(client,search,new{name="SHIP",pagesize=1200});
   if(ship is Dictionary<string,object> shipFailure && shipFailure.ContainsKey("error"))return shipFailure;
   ccu=await StoreQuery(client,search,new{name="CCU",pagesize=1200});
   if(ccu is Dictionary<string,object> ccuFailure && ccuFailure.ContainsKey("error"))return ccuFailure;
   }
  var resources=new List<object>();
  // Appends the resources array found at data.store.resources. A response without that path adds
  // nothing.
  void add(object response){var r=(Json.Get(Json.Get(Json.Get(response,"data"),"store"),"resources") as object[]); if(r!=null)foreach(var x in r) resources.Add(x);}
  add(ship);add(ccu);
  var offers=new List<Dictionary<string,object>>();
  foreach(Dictionary<string,object> resource in resources){
   string nativeTitle=NodeSnapshot.RsiText(UiCollections.Text(resource,"nativename")),nativeType=NodeSnapshot.RsiText(UiCollections.Text(resource,"type"));
   // Skips items whose type is set to something other than "goods" (case-insensitive). Items with
   // an empty type are kept.
   if(nativeType.Length>0 && !nativeType.Equals("goods",StringComparison.OrdinalIgnoreCase))continue;
   // The price arrives as a JSON number and is cut toward zero to an int. A missing price gives 0,
   // so the item is dropped below.
   int price=(int)Convert.ToDouble(Json.Get(Json.Get(resource,"nativepricing"),"price"));
   // The offer key is the slug when it is a string, otherwise the text of the name alias.
   string key=Json.Get(resource,"slug")is string s?s:UiCollections.Text(resource,"название");
   // An offer is kept only with a positive price and a non-empty key.
   if(price>0 && key.Length>0)offers.Add(new Dictionary<string,object>{{"key",key},{"title",nativeTitle},{"price",price}});
  }
  var result=new Dictionary<string,object>{{"ok",true},{"offers",offers}};
  // ships and ccus hold copies trimmed by SelectFields to the listed field pattern. The ccus
  // pattern has no nativename entry.
  if(ship!=null)result["ships"]=MarketClient.SelectFields((Dictionary<string,object>)ship,"{\"ok\";\"data\":{\"store\":{\"resources\":{\"available\";\"availableInventory\";\"lowInventory\";\"slug\";\"название\":{};\"medias\":{\"productThumbMediumAndSmall\";\"productThumbMediumAndSmallSource\"};\"aurorasilc\";\"nativepricing\":{\"thumbnail\":{\"srcset_src\"}};\"msrp\":{\"promoimage\"};\"bulkbuy\";\"bulkbuymax\";\"bulkbuymin\":{\"price\":{};\"product\":{\"название\":{};\"div1\";\"slug\"}};\"flyable\";\"flairquery\";\"flair\":{\"transform\":{\"type\"}};\"nativename\";\"type\";\"excludefrombundle\";\"excludeFrominsurance\";\"production_status\"}}}}");
  if(ccu!=null)result["ccus"]=MarketClient.SelectFields((Dictionary<string,object>)ccu,"{\"ok\";\"data\":{\"store\":{\"resources\":{\"available\";\"availableInventory\";\"lowInventory\";\"slug\";\"название\":{};\"medias\":{\"productThumbMediumAndSmall\";\"productThumbMediumAndSmallSource\"};\"aurorasilc\";\"nativepricing\":{\"thumbnail\":{\"srcset_src\"}};\"msrp\":{\"promoimage\"};\"bulkbuy\";\"bulkbuymax\";\"bulkbuymin\":{\"price\":{};\"product\":{\"название\":{};\"div1\";\"slug\"}};\"flyable\";\"flairquery\";\"flair\":{\"transform\":{\"type\"}};\"type\";\"excludefrombundle\";\"excludeFrominsurance\";\"production_status\"}}}}");
  return result;
 }
 /// <summary>
 /// Any exception becomes an api error. A null session means no current upgrades, which is reported
 /// as ok with current=false.
 /// </summary>
 [System.Diagnostics.CodeAnalysis.SuppressMessage("Design","CA1031")] async Task<object> CurrentUpgradeOffers(){try{
  var session=Json.Map(await CurrentSection(() => ReadOfferTemplateSession(),"currentUpgrades"));
  if(session is Dictionary<string,object> sessionFailure && sessionFailure.ContainsKey("error"))return sessionFailure;
  if(session==null)return new{ok=true,current=false};
  // The session's entries are copied after ok, so a session key named "ok" would replace it.
  var result=new Dictionary<string,object>{{"ok",true}};foreach(var p in session)result[p.Key]=p.Value; return result;
 }catch{return new{error="api"};}}
 /// <summary>
 /// Calls CreateRequestContexts first, then makes up to three fetch attempts with a 250 ms pause
 /// between them, at most two pauses. Any result without the miss marker is returned at once,
 /// errors included. An exception from fetch returns an api error without further attempts.
 /// </summary>
 [System.Diagnostics.CodeAnalysis.SuppressMessage("Design","CA1031")] async Task<object> CurrentSection(Func<Task<object>> fetch,string key){
  const string sessionMiss="TORTELIN_SESSION_MISS";
  await CreateRequestContexts();
  object value=null;
  for(int retry=0;retry<3;retry++){
   try{value=await fetch();}catch{return new{error="api"};}
   if(!(value is Dictionary<string,object> failure && failure.ContainsKey(sessionMiss)))return value;
   if(retry<2)await Task.Delay(250);
  }
  string diagnostic="";
  if(value is Dictionary<string,object> detail && detail.ContainsKey("diag"))diagnostic=":"+detail["diag"];
  // After the last miss, the diag value of the final result, if there is one, is appended after a
  // colon, for example "TORTELIN_SESSION_MISS:PARSE".
  return new{error="session",current=false,evidence=sessionMiss+diagnostic};
 }
 /// <summary>
 /// Probes gemdeliveryprogram with a fixed id. If disableclaim is not true, the answer is ok with
 /// an empty programs list.
 /// </summary>
 async Task<object> GetCurrentWarbondOffers(){
  BringShopToFront();
  string sessionQuery=@"query getWarbond($params:StoreIdAwareComponentFilter!){store(page:1,pagesize:10){gemdeliveryprogram(params:$params){disableclaim resource{названье:name}}}}";
  object sessionProbe;
  using(var client=new MarketClient(data))sessionProbe=await StoreQuery(client,sessionQuery,new{@params=new{id="DXjUbkmrKL7L"}});
  if(sessionProbe is Dictionary<string,object> probeFailure && probeFailure.ContainsKey("error"))return probeFailure;
  if(!Flag(Json.Get(Json.Get(Json.Get(sessionProbe,"data"),"store"),"gemdeliveryprogram"),"disableclaim"))return new{ok=true,programs=new object[0]};
  // All three fetches are started before any is awaited, so their waits overlap.
  var offers=CurrentStoreOffers();
  var upgrades=CurrentUpgradeOffers();
  var warbond=CurrentWarbondOffers();
  return new{ok=true,store=await offers,upgrades=await upgrades,warbond=await warbond};
 }
 /// <summary>
 /// A null read gives a miss marked TEMPLATE. The session is taken from root.session or, when the
 /// root is a non-empty list, from its first element's session. If neither exists, the result is a
 /// miss marked PARSE. Both markers drive the retries in CurrentSection.
 /// </summary>
 [System.Diagnostics.CodeAnalysis.SuppressMessage("Design","CA1031")] async Task<object> ReadOfferTemplateSession(){
  string raw=await OfferTemplateCapture.ReadAsync(rsi);
  if(raw==null)return new Dictionary<string,object>{{"TORTELIN_SESSION_MISS",true},{"diag","TEMPLATE"}};
  var root=Json.ParseLoose(raw);
  var session=Json.Get(root,"session") as Dictionary<string,object> ?? Json.Get((root as List<object>)?.Count>0?((List<object>)root)[0]:null,"session") as Dictionary<string,object>;
  if(session==null)return new Dictionary<string,object>{{"TORTELIN_SESSION_MISS",true},{"diag","PARSE"}};
  return session;
 }
 void OnBetaExpiryTick(object s,EventArgs e){
  // The timer is stopped before Close, so it cannot tick again while the message box is showing.
  if(BetaExpiry.IsExpired(DateTime.UtcNow)){
   betaExpiryTimer.Stop();
   Close();
   MessageBox.Show("Cette version bêta TORTELIN Hangar CCU a expiré le 29 octobre 2026.\nContactez StarWarden sur Discord pour obtenir la nouvelle version.\n\nVotre hangar et vos chaînes enregistrées sont conservés sur ce PC.","Bêta TORTELIN terminée");
  }
 }
 void OnDeepLinkTick(object s,EventArgs e){
  // Reads the chain id from open-chain.txt in the data folder. The file is only handled when the
  // dashboard is ready and showing a dashboard URL. Otherwise it stays in place for a later tick.
  try{string p=System.IO.Path.Combine(data,"open-chain.txt");
   if(!dashboardReady || !File.Exists(p) || dashboard.CoreWebView2==null || !UrlPolicy.Dashboard(dashboard.CoreWebView2.Source))return;
   // Content over 1000 characters is deleted without being posted.
   string id=File.ReadAllText(p);if(id.Length>1000){File.Delete(p);return;}
   // The file is deleted only after the openChain message is posted, then the window is restored
   // and brought forward. Exceptions are swallowed so later ticks still run.
   dashboard.CoreWebView2.PostWebMessageAsJson(Json.Encode(new{type="openChain",id}));File.Delete(p);
   if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;
   Show();
   Activate();
  }catch{}
 }
 async void OnMainFormShown(object s,EventArgs e){
  try{await InitializeDashboard();}catch(Exception ex){MessageBox.Show(this,"Impossible d'ouvrir l'interface : "+ex.Message,Text);}
 }
 /// <summary>
 /// Each tick checks the import timeout. While an import is pending, it probes the account and then
 /// tries to start.
 /// </summary>
 async void OnSessionTick(object s,EventArgs e){
  CheckImportTimeout();
  if(pending){await ProbeAccount();await TryStart();}
 }
 /// <summary>
 /// closing is set first so OnRsiFormClosing lets the RSI form close and OnNavigationStarting
 /// cancels further navigation. An interrupted import records an error progress and saves it, and a
 /// failed save is ignored.
 /// </summary>
 void OnMainFormClosing(object s,FormClosingEventArgs e){closing=true;betaExpiryTimer.Stop();deepLinkTimer.Stop();timer.Stop();if(pending||scanning){store.Progress("error","L'application a été fermée pendant l'import. Le dernier inventaire complet est conservé.",Pages());try{store.Save();}catch{}}sessionTimer.Stop();if(identityForm!=null)identityForm.Dispose();if(rsiForm!=null)rsiForm.Dispose();}
 static void OnDashboardNavigationStarting(object s,CoreWebView2NavigationStartingEventArgs e){if(!UrlPolicy.Local(e.Uri))e.Cancel=true;}
 static void OnDashboardPermissionRequested(object s,CoreWebView2PermissionRequestedEventArgs e){e.State=CoreWebView2PermissionState.Deny;}
 /// <summary>
 /// dashboardReady follows whether the last navigation succeeded. OnDeepLinkTick checks it before
 /// posting.
 /// </summary>
 void OnDashboardNavigationCompleted(object s,CoreWebView2NavigationCompletedEventArgs e)=>dashboardReady=e.IsSuccess;
 [System.Diagnostics.CodeAnalysis.SuppressMessage("Design","CA1031")] async void OnProbeAccount(object s,EventArgs e){
  await ProbeAccount();
 }
 void OnBackToApp(object s,EventArgs e){rsiForm.Hide();Activate();}
 /// <summary>
 /// Unless the app is closing, the RSI form is hidden rather than closed, so its view stays
 /// available.
 /// </summary>
 void OnRsiFormClosing(object s,FormClosingEventArgs e){if(!closing){e.Cancel=true;rsiForm.Hide();Activate();}}
 static void OnRsiPermissionRequested(object s,CoreWebView2PermissionRequestedEventArgs e){e.State=CoreWebView2PermissionState.Deny;}
 static void OnRsiDownloadStarting(object s,CoreWebView2DownloadStartingEventArgs e){e.Cancel=true;}
 /// <summary>
 /// During logout, about:blank is allowed. Any other non-RSI address is cancelled. An allowed RSI
 /// navigation during a scan ends that scan with an error.
 /// </summary>
 void OnRsiNavigationStarting(object s,CoreWebView2NavigationStartingEventArgs e){if(loggingOut && e.Uri=="about:blank")return;if(!UrlPolicy.RSI(e.Uri))e.Cancel=true;else if(scanning)FinishError("La page RSI a changé pendant la lecture. Relance la synchronisation.");}
 [System.Diagnostics.CodeAnalysis.SuppressMessage("Design","CA1031")] async void OnRsiNavigationCompleted(object s,CoreWebView2NavigationCompletedEventArgs e){
  // Logout finishes only once the view reaches about:blank. The idle message then depends on
  // whether an accountStamp is still stored.
  if(loggingOut){
   if(rsi.Source.AbsoluteUri!="about:blank")return;
   try{await CloseActiveSession();}catch{}
   loggingOut=false;
   if(identityForm!=null && !identityForm.IsDisposed)identityForm.Close();
   rsiForm.Hide();
   store.Progress("idle", Json.Get(store.State,"profile.accountStamp") is string?"Déconnexion effectuée. Les données affichées restent sur ce PC.":"Connecte-toi pour importer ton hangar RSI.", 0);
   Notify();
   return;
  }
  // While the phase is "starting" on the connect page, the account is probed. If there is no
  // stamp, the scan is disarmed and the user is asked to log in.
  if(Json.Get(store.State,"progress.phase").ToString()=="starting" && rsi.Source.AbsoluteUri.StartsWith("https://robertsspaceindustries.com/connect?",StringComparison.OrdinalIgnoreCase)){
   await ProbeAccount();
   if(string.IsNullOrEmpty(Json.Get(store.State,"profile.accountStamp") as string)){
    scanning=false;hangarArmed=false;
    store.Progress("starting","Connecte-toi d'abord à RSI. Après la connexion, la lecture des vaisseaux démarrera seule.",0);
    Notify();
    return;
   }
  }
  if(!pending && !scanning)return;
  // While pending, the page must be UrlPolicy.InstalledSource, and while scanning it must be
  // about:blank. Any other address ends the import with an error.
  if((scanning?"about:blank":UrlPolicy.InstalledSource)!=rsi.Source.AbsoluteUri)FinishError("Navigation RSI inattendue. Aucune donnée incomplète n’a été enregistrée.");
 }
 void OnRsiProcessFailed(object s,CoreWebView2ProcessFailedEventArgs e){if(pending||scanning)FinishError("La fenêtre RSI s'est arrêtée. Ferme puis relance l'application.");}
 /// <summary>
 /// All navigation is blocked during logout or closing.
 /// </summary>
 void OnNavigationStarting(object s,CoreWebView2NavigationStartingEventArgs e){if(loggingOut||closing||!UrlPolicy.RSI(e.Uri))e.Cancel=true;}
 /// <summary>
 /// Marking the request handled keeps any new window from opening.
 /// </summary>
 static void OnNewWindowRequested(object s,CoreWebView2NewWindowRequestedEventArgs e)=>e.Handled=true;
 static void OnPermissionRequested(object s,CoreWebView2PermissionRequestedEventArgs e)=>e.State=CoreWebView2PermissionState.Deny;
 static void OnDownloadStarting(object s,CoreWebView2DownloadStartingEventArgs e)=>e.Cancel=true;
}}
