/*
 * Handles requests that the dashboard web view posts to the main window, and implements the
 * heavier ones: stopping a sync, refreshing the ship catalog, loading the player profile with a
 * one-day cache, and managing screenshots. Receive parses each message, routes it by its type
 * field and, for type command, by its command field, and answers through Reply with the message
 * id. Any exception along the way becomes an error reply carrying the exception message, so the
 * dashboard always gets a response for a message that passes the opening checks. Catalog and
 * profile results are written into store.State.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
namespace TORTELIN
{
public sealed partial class MainForm : Form
{
/// <summary>
/// Messages are dropped with no reply unless both the message source and the view's current page
/// pass UrlPolicy.Dashboard and the JSON is at most 30 MiB.
/// </summary>
async void Receive(object sender,CoreWebView2WebMessageReceivedEventArgs e)
{
if(!UrlPolicy.Dashboard(e.Source)||!UrlPolicy.Dashboard(dashboard.CoreWebView2.Source)||e.WebMessageAsJson.Length>30*1024*1024)return;
// Starts empty so that a failure before the id is read still replies, with an empty id.
string id="";
try
{
var message=Json.Parse(e.WebMessageAsJson);id=Json.Text(message,"id");
if(BetaExpiry.IsExpired(DateTime.UtcNow))throw new Exception("Cette version bêta TORTELIN Hangar CCU a expiré le 29 octobre 2026.\nContactez Nightwing42 sur Discord pour obtenir la nouvelle version.\n\nVotre hangar et vos chaînes enregistrées sont conservés sur ce PC.");
string type=Json.Text(message,"type");
if(type=="getState")
 {
  // The reply is built from the encoded store state with warbondMail and connection added on top,
  // rather than from store.State itself.
  var state=Json.Parse(Json.Encode(store.State));
  state["warbondMail"]=PublicMailConfig();
  state["connection"]=new{status=connectionStatus,handle=connectedHandle};Reply(id,state);
 }
else if(type=="saveState")
 {
  // Loading an export is refused while a sync is running or pending, so the merge cannot mix with
  // pages still coming in.
  if(scanning||pending)throw new Exception("Arrête la synchronisation avant de charger un export.");
  store.MergeLocal(Json.Map(Json.Get(message,"values")));Notify(true);Reply(id,new{ok=true});
 }
 else if(type=="playerProfile")Reply(id,await GetPlayerProfile());
 else if(type=="posterImage")Reply(id,await PosterAssets.Load(assets,data,Json.Text(message,"modelId"),Json.Text(message,"view")));
else if(type=="export"){Export(message);Reply(id,new{ok=true});}
 else if(type=="command")
{
// Branches that reply themselves return early; every other branch that does not throw falls
// through to the shared ok reply at the end.
string command=Json.Text(message,"command");
   if(loggingOut)throw new Exception("Attendez la fin de la déconnexion.");
   if(command=="TORTELIN_LOGOUT")await LogoutRsi();
   else if(command=="TORTELIN_LOGIN")await BeginImport(true);
   else if(command=="TORTELIN_EUR_PRICING"){Reply(id,await GetEuroPricing());return;}
   else if(command=="TORTELIN_FEEDBACK_COPY")
   {
    System.Windows.Forms.Clipboard.SetText(FeedbackText(message));
    Reply(id,new{ok=true});
    return;
   }
   else if(command=="TORTELIN_FEEDBACK_EXPORT")
   {
    bool copied=ExportFeedback(FeedbackText(message));
    Reply(id,new{ok=copied,copied=!copied});
    return;
   }
   else if(command=="TORTELIN_CURRENT_WARBONDS"){Reply(id,await GetCurrentWarbondOffers());return;}
else if(command=="TORTELIN_WB_CHECK"){Reply(id,await CheckWarbonds(Json.Get(message,"payload")));return;}
else if(command=="TORTELIN_WB_MAIL_CONFIG"){SaveMailConfig(Json.Get(message,"payload"));Notify(false);}
else if(command=="TORTELIN_WB_EMAIL"){Reply(id,await SendWarbondMail(Json.Text(Json.Get(message,"payload"),"id")));return;}
else if(command=="TORTELIN_JOIN_DISCORD"){Process.Start(new ProcessStartInfo(DiscordInvite){UseShellExecute=true});}
else if(command=="TORTELIN_OPEN_UPGRADES"){Process.Start(new ProcessStartInfo(UpgradeUrl){UseShellExecute=true});}
   else if(command=="TORTELIN_REFRESH_CATALOG")await RefreshCatalog();
   else if(command=="TORTELIN_SHOW_RSI")await EnsureRsi(true);
   else if(command=="TORTELIN_OPEN_HANGAR")await BeginImport(true);
   else if(command=="TORTELIN_START")await BeginImport(true);
   else if(command=="TORTELIN_STOP")await StopImport();
   else throw new Exception("Commande inconnue.");
   Reply(id,new{ok=true});
}
else throw new Exception("Commande inconnue.");
}
catch(Exception ex){Reply(id,null,ex.Message);}
}
async Task StopImport()
{
    // The job id is kept before the fields are cleared because AbortScanner still needs it; state
    // and progress are reset first, so the dashboard sees the cancellation before the abort
    // completes.
    string stoppedJob=job;
    pending=false;scanning=false;job="";timer.Stop();
    store.Progress("cancelled","Synchronisation arrêtée. Le dernier inventaire complet et les pages déjà reçues restent disponibles.",Pages());Notify(true);
    await AbortScanner(stoppedJob);
}
async Task RefreshCatalog()
{
ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
using(var c=new WebClient())
{
c.Encoding=Encoding.UTF8; c.Headers[HttpRequestHeader.UserAgent]="TORTELIN-Hangar-CCU/0.3.48";
var download=c.DownloadStringTaskAsync("https://robertsspaceindustries.com/ship-matrix/index");
// Waits at most 45 seconds; on timeout the download is cancelled and an error is raised.
if(await Task.WhenAny(download,Task.Delay(45000))!=download)
{
 c.CancelAsync();
 throw new Exception("Le catalogue RSI n'a pas répondu dans le délai prévu.");
}
string text=await download;
// The size limit counts characters in the decoded text, not bytes received.
if(text.Length>20*1024*1024)throw new Exception("Catalogue RSI trop volumineux.");
var doc=Json.Parse(text);var rows=Json.Array(Json.Get(doc,"data"));
// Accepts between 1 and 5000 rows; anything else, or a missing data array, is rejected.
if(rows==null||rows.Length==0||rows.Length>5000)throw new Exception("Catalogue RSI non reconnu.");
var models=new System.Collections.Generic.List<object>();
foreach(var item in rows)
{
 // Rows without a name are skipped, so 3 rows with one nameless give 2 models.
 string name=Json.Text(item,"name");if(name.Length==0)continue;
 var media=Json.Array(Json.Get(item,"media"));
 // Image links come only from the first media entry; without media both stay empty strings.
 string small=media!=null&&media.Length>0?Json.Text(Json.Get(media[0],"images"),"store_small"):"";
 string large=media!=null&&media.Length>0?Json.Text(Json.Get(media[0],"images"),"store_slideshow_large"):"";
 models.Add(new{id=Json.Text(item,"id"),name=name,src=small,srcLarge=large,manufacturer=Json.Text(Json.Get(item,"manufacturer"),"name"),manufacturerCode=Json.Text(Json.Get(item,"manufacturer"),"code")});
}
if(models.Count==0)throw new Exception("Le catalogue RSI ne contient aucun modèle reconnu.");
// fetchedAt uses the round-trip "o" format, in UTC.
store.State["catalog"]=Json.Parse(Json.Encode(new{source="https://robertsspaceindustries.com/ship-matrix/index",fetchedAt=DateTime.UtcNow.ToString("o"),ships=models}));Notify(true);
}
}
async Task<object> GetPlayerProfile()
{
// A live connection's handle wins over the account handle saved in the store.
string handle=connectionStatus=="connected"?connectedHandle:Json.Text(Json.Get(store.State,"account"),"handle");
if(!PlayerProfile.ValidHandle(handle))throw new Exception("Compte RSI non identifié.");
var saved=Json.Get(store.State,"playerProfile");
// Handles are compared ignoring case, so a cached profile saved under different casing still
// matches.
bool savedForCurrentHandle=string.Equals(Json.Text(saved,"handle"),handle,
 StringComparison.OrdinalIgnoreCase);
DateTime savedAt;
// The cached profile is reused if it was fetched less than 24 hours ago and not in the future:
// fetched 23 hours ago it is returned, 25 hours ago it is reloaded.
if(savedForCurrentHandle&&DateTime.TryParse(Json.Text(saved,"fetchedAt"),null,
 System.Globalization.DateTimeStyles.RoundtripKind,out savedAt)
 &&savedAt<=DateTime.UtcNow&&DateTime.UtcNow-savedAt.ToUniversalTime()<TimeSpan.FromHours(24))
 return saved;
try
{
var profile=await PlayerProfile.Load(handle);
// While the window is closing the profile is returned but not stored.
if(!closing)
{
 store.State["playerProfile"]=profile;
 store.Save();
}
return profile;
}
catch
{
// If loading fails, a profile saved for the same handle is returned even when older than 24 hours;
// otherwise the error propagates.
if(savedForCurrentHandle)return saved;
throw;
}
}

// The main window is copied from the screen, so the browser views are in the picture. The PNG is
// kept in Data/screenshots under the hash of its bytes and sent to the dashboard as a data URL.
Task<object> CaptureScreenshot()
{
using(var bitmap=new Bitmap(ClientSize.Width,ClientSize.Height))
using(var graphics=Graphics.FromImage(bitmap))
using(var memory=new MemoryStream())
{
 // Copies the client area from its on-screen position.
 graphics.CopyFromScreen(PointToScreen(Point.Empty),Point.Empty,ClientSize);
 bitmap.Save(memory,System.Drawing.Imaging.ImageFormat.Png);
 byte[] png=memory.ToArray();
 Directory.CreateDirectory(Path.Combine(data,"screenshots"));
 File.WriteAllBytes(ScreenshotFile(png),png);
 return Task.FromResult<object>(new{dataUrl="data:image/png;base64,"+Convert.ToBase64String(png)});
}
}
void ViewScreenshot(string dataUrl)
{
var view=new Form{Text="Capture TORTELIN",Width=1100,Height=760};
var picture=new PictureBox{Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom,Image=new Bitmap(new MemoryStream(ScreenshotBytes(dataUrl)))};
view.Controls.Add(picture);
// The image and the form are disposed when the viewer is closed; it is shown owned by the main
// window but not modal.
view.FormClosed+=(s,e)=>{picture.Image.Dispose();view.Dispose();};
view.Show(this);
}
// The file the capture kept for this picture is deleted; the dashboard drops its own copy.
object DeleteScreenshot(string dataUrl)
{
File.Delete(ScreenshotFile(ScreenshotBytes(dataUrl)));
return new{ok=true};
}
string ScreenshotFile(byte[] png)
{
// The name is the uppercase hex SHA-256 of the PNG bytes, so identical captures share one file.
using(var sha=SHA256.Create())return Path.Combine(data,"screenshots",BitConverter.ToString(sha.ComputeHash(png)).Replace("-","")+".png");
}
static byte[] ScreenshotBytes(string dataUrl)
{
// Decodes everything after the first comma; with no comma IndexOf gives -1, so the whole string is
// decoded.
return Convert.FromBase64String(dataUrl.Substring(dataUrl.IndexOf(',')+1));
}
}
}
