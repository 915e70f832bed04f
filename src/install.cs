/*
 * Supplies the launcher's two-language text, installs game releases from an update server, and
 * builds the launcher window from controls it is handed. Language lookups index a two-entry array,
 * and the chosen code is kept in language.txt, written to a temporary file and then swapped in. An
 * update holds an exclusive lock on update.lock, compares current.json with the server's
 * latest.json, and downloads the package named by its hash into a staging folder. It then checks
 * the SHA-256, extracts the package, moves it into players/<new id> and swaps current.json last.
 * LauncherLanguage.Explain turns installer exceptions into message keys, and LauncherLayout only
 * arranges and styles controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

static class LauncherLanguage
{
    static readonly Dictionary<LauncherText,string[]> Copy = new Dictionary<LauncherText,string[]> {
        { LauncherText.Title, new[]{"Bit City Launcher","Bit City-Spielstarter"} },
        { LauncherText.Language, new[]{"Language","Sprache"} }, { LauncherText.Play, new[]{"Play","Spielen"} },
        { LauncherText.Check, new[]{"Check for updates","Nach Updates suchen"} },
        { LauncherText.Installed, new[]{"Installed version {0}","Installierte Version {0}"} },
        { LauncherText.NotInstalled, new[]{"Game not installed","Spiel nicht installiert"} },
        { LauncherText.Checking, new[]{"Checking for updates…","Suche nach Updates …"} },
        { LauncherText.Downloading, new[]{"Downloading Bit City {0}…","Bit City {0} wird heruntergeladen …"} },
        { LauncherText.Installing, new[]{"Verifying and installing Bit City {0}…","Bit City {0} wird geprüft und installiert …"} },
        { LauncherText.Current, new[]{"Bit City is up to date.","Bit City ist auf dem neuesten Stand."} },
        { LauncherText.UpdateUnavailable, new[]{"You can still play the installed version.","Du kannst die installierte Version weiterhin spielen."} },
        { LauncherText.InstallFailed, new[]{"Bit City could not be installed.","Bit City konnte nicht installiert werden."} },
        { LauncherText.AlreadyRunning, new[]{"Bit City is already running. Close it before starting a new session.","Bit City läuft bereits. Beende das Spiel, bevor du eine neue Sitzung startest."} },
        { LauncherText.StartFailed, new[]{"Bit City could not start. Try running the launcher again.","Bit City konnte nicht gestartet werden. Starte den Spielstarter erneut."} },
        { LauncherText.SaveLanguageFailed, new[]{"The language preference could not be saved.","Die Spracheinstellung konnte nicht gespeichert werden."} },
        { LauncherText.NetworkProblem, new[]{"The update server is unavailable.","Der Update-Server ist derzeit nicht erreichbar."} },
        { LauncherText.InvalidDownload, new[]{"The update files could not be verified.","Die Update-Dateien konnten nicht geprüft werden."} },
        { LauncherText.StorageProblem, new[]{"Check that the launcher can write to its installation folder.","Prüfe, ob der Spielstarter Schreibzugriff auf den Installationsordner hat."} },
        { LauncherText.FileProblem, new[]{"Check available disk space and try again.","Prüfe den freien Speicherplatz und versuche es erneut."} }
    };
    /// <summary>
    /// Index 1 holds the German copy, and every other code, null included, gets English. With a
    /// value the text goes through string.Format, so "{0}" in Installed becomes the version; with
    /// null the raw text comes back.
    /// </summary>
    internal static string Text(string language, LauncherText key, string value = null)
    { string text=Copy[key][language=="de"?1:0]; return value==null?text:string.Format(text,value); }
    internal static string Read(string root, CultureInfo systemLanguage) {
        try { FileInfo file=new FileInfo(Path.Combine(root,"language.txt"));
              // Only a file of exactly two bytes is read, so "en" or "de" with a trailing line
              // break ("de\r\n" is four bytes) falls through to the system language, as do
              // unreadable files.
              if(file.Exists && file.Length==2){ string saved=File.ReadAllText(file.FullName); if(saved=="en"||saved=="de") return saved; }
        } catch(IOException) { } catch(UnauthorizedAccessException) { }
        // For the system fallback, a culture whose two-letter name is "de" (for example de-AT)
        // gives German, and every other culture gives English.
        return systemLanguage.TwoLetterISOLanguageName=="de"?"de":"en";
    }
    internal static bool Remember(string root,string language) {
        // Rejects any code but the two supported ones before touching the disk, so Read can never
        // find a third value written here.
        if(language!="en"&&language!="de") return false; string preference=Path.Combine(root,"language.txt");
        // The temporary name adds a GUID in "N" form (32 hex digits) beside the target, so two
        // writers never share a temporary file.
        string next=preference+"."+Guid.NewGuid().ToString("N");
        try { Directory.CreateDirectory(root); File.WriteAllText(next,language,Encoding.ASCII);
              // File.Replace needs an existing destination and File.Move needs an absent one,
              // hence the branch.
              if(File.Exists(preference))File.Replace(next,preference,null); else File.Move(next,preference); return true;
        } catch(IOException) { return false; } catch(UnauthorizedAccessException) { return false; }
        finally { try{File.Delete(next);}catch(IOException){}catch(UnauthorizedAccessException){} }
    }
    /// <summary>
    /// Maps a failure to the hint shown to the player. WebException is tested first, the format and
    /// argument families become InvalidDownload, and anything else, IOException included, becomes
    /// FileProblem.
    /// </summary>
    internal static LauncherText Explain(Exception error) {
        if(error is WebException) return LauncherText.NetworkProblem;
        if(error is InvalidDataException || error is InvalidOperationException || error is ArgumentException) return LauncherText.InvalidDownload;
        if(error is UnauthorizedAccessException) return LauncherText.StorageProblem;
        return LauncherText.FileProblem;
    }
}

/// <summary>
/// Installs and tracks game builds under root; fetch takes a path relative to the server and
/// returns an open response that the caller disposes.
/// </summary>
internal sealed class GameInstaller
{
    private readonly string root; private readonly Func<string,WebResponse> fetch;
    internal GameInstaller(string root,Func<string,WebResponse> fetch) { this.root=root; this.fetch=fetch; }
    /// <summary>
    /// Paths resolve against server by Uri rules: a base ending in a slash keeps its last segment,
    /// while without the slash the request path replaces that segment.
    /// </summary>
    internal GameInstaller(Uri server,string root) : this(root,path=>OpenHttp(new Uri(server,path))) { }
    /// <summary>
    /// Each installation lives in root/players/&lt;Id&gt;/ with the executable inside.
    /// </summary>
    internal string GamePath(Installation installation) { return Path.Combine(root,"players",installation.Id,ReleasePackage.Executable); }
    /// <summary>
    /// Returns null when current.json is missing, larger than ReleasePackage.MaxJson, malformed or
    /// fails ReleasePackage.Verify. Any exception outside IsUpdateError is rethrown.
    /// </summary>
    internal Installation ReadInstalled() {
        try {
            if(!File.Exists(CurrentPath) || new FileInfo(CurrentPath).Length>ReleasePackage.MaxJson) return null;
            Installation installed=ReleasePackage.Parse<Installation>(File.ReadAllText(CurrentPath));
            // Id must parse as a GUID in "N" form, so it is exactly 32 hex digits and stays a
            // single folder name when GamePath combines it.
            Guid id; if(installed==null || !Guid.TryParseExact(installed.Id,"N",out id) || !ReleasePackage.IsVersion(installed.Version) || !ReleasePackage.IsHash(installed.Hash)) return null;
            ReleasePackage.Verify(Path.GetDirectoryName(GamePath(installed))); return installed;
        } catch(Exception error){ if(!IsUpdateError(error)) throw; return null; }
    }
    /// <summary>
    /// Order: lock, read the installed record, fetch latest.json, return early if nothing changed,
    /// otherwise download, verify, extract, move the folder, and switch current.json last. Progress
    /// is invoked on the calling thread.
    /// </summary>
    internal Installation Update(Action<UpdateProgress> progress) {
        Directory.CreateDirectory(root);
        // FileShare.None makes a second concurrent Update fail with IOException while this handle
        // is open, and the lock covers the whole run.
        using(var guard=File.Open(Path.Combine(root,"update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)) {
            Installation installed=ReadInstalled(); Release release=FetchRelease();
            // Both hash and version must match to skip; the same version with a different hash is
            // installed again.
            if(installed!=null && release.sha256==installed.Hash && release.version==installed.Version) return installed;
            string staging=Path.Combine(root,"staging");
            // Clears staging left by an interrupted run so extraction starts from an empty folder.
            if(Directory.Exists(staging)) Directory.Delete(staging,true);
            Directory.CreateDirectory(staging);
            // The finally below removes staging on success and failure alike; folders already
            // moved into players are outside it.
            try {
                string archive=Path.Combine(staging,"player.zip");
                string next=Directory.CreateDirectory(Path.Combine(staging,"player")).FullName;
                progress(new UpdateProgress(UpdatePhase.Downloading,release.version,0));
                // The package is fetched by its SHA-256, so the URL names the exact archive that
                // the hash check below expects.
                using(WebResponse response=fetch("packages/"+release.sha256+".zip"))
                using(Stream input=response.GetResponseStream()) using(FileStream output=File.Create(archive)) {
                    int lastPercent=0;
                    ReleasePackage.Copy(input,output,release.bytes,delegate(long received){
                        // Multiplying in long avoids overflow. For example, with bytes 2,000,000
                        // and received 500,000 the result is 50,000,000/2,000,000 = 25.
                        int percent=(int)(received*100L/release.bytes);
                        // Reports only when the whole percent rises, so there are at most 100
                        // download reports after the initial 0.
                        if(percent>lastPercent){lastPercent=percent;progress(new UpdateProgress(UpdatePhase.Downloading,release.version,percent));}
                    });
                }
                // Percent -1 marks a phase with no measurable progress.
                progress(new UpdateProgress(UpdatePhase.Installing,release.version,-1));
                // The comparison ignores case, so upper- or lowercase hex from the server both
                // match. A mismatch throws InvalidDataException, which Explain maps to
                // InvalidDownload.
                if(!ReleasePackage.Hash(archive).Equals(release.sha256,StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The downloaded archive failed its SHA-256 check.");
                ReleasePackage.Extract(archive,next);
                // A fresh GUID gives every install its own folder, so the running or previous
                // build's folder is never overwritten.
                var next_installation=new Installation{Version=release.version,Hash=release.sha256,Id=Guid.NewGuid().ToString("N")};
                Directory.CreateDirectory(Path.Combine(root,"players"));
                // The extracted tree moves as a whole into players before current.json changes, so
                // the record never points at a half-filled folder.
                Directory.Move(next,Path.GetDirectoryName(GamePath(next_installation)));
                string temp=Path.Combine(staging,"current.json");
                File.WriteAllText(temp,new JavaScriptSerializer().Serialize(next_installation),Encoding.UTF8);
                // The record is written in staging and then swapped in; a failure before this line
                // leaves the previous current.json, and thus the previous build, in effect.
                if(File.Exists(CurrentPath)) File.Replace(temp,CurrentPath,null); else File.Move(temp,CurrentPath);
                return next_installation;
            } finally { try{Directory.Delete(staging,true);}catch(IOException){}catch(UnauthorizedAccessException){} }
        }
    }
    private string CurrentPath { get { return Path.Combine(root,"current.json"); } }
    /// <summary>
    /// Reads at most MaxJson+1 characters, so a longer body is cut off there before Release.Read
    /// sees it.
    /// </summary>
    private Release FetchRelease() { using(WebResponse response=fetch("latest.json")) using(StreamReader reader=new StreamReader(response.GetResponseStream(),Encoding.UTF8)) { char[] text=new char[ReleasePackage.MaxJson+1]; int length=reader.ReadBlock(text,0,text.Length); return Release.Read(new string(text,0,length)); } }
    /// <summary>
    /// Redirects are not followed, and a non-200 response that is returned instead of thrown
    /// becomes IOException. Timeout bounds GetResponse at 15 s, and ReadWriteTimeout bounds each
    /// stream read at 30 s.
    /// </summary>
    private static HttpWebResponse OpenHttp(Uri uri) { var request=(HttpWebRequest)WebRequest.Create(uri); request.AllowAutoRedirect=false; request.Timeout=15000; request.ReadWriteTimeout=30000; request.Headers[HttpRequestHeader.CacheControl]="no-cache"; var response=(HttpWebResponse)request.GetResponse(); if(response.StatusCode!=HttpStatusCode.OK){response.Dispose();throw new IOException("The update server did not return the requested file.");} return response; }
    /// <summary>
    /// The failures treated as recoverable update problems; ReadInstalled turns these into null and
    /// lets every other exception propagate.
    /// </summary>
    internal static bool IsUpdateError(Exception error) { return error is IOException || error is InvalidDataException || error is WebException || error is UnauthorizedAccessException || error is InvalidOperationException || error is ArgumentException; }
    /// <summary>
    /// The record stored in current.json; its public settable properties are what
    /// JavaScriptSerializer writes.
    /// </summary>
    internal sealed class Installation { public string Version{get;set;} public string Hash{get;set;} public string Id{get;set;} }
    internal sealed class UpdateProgress { internal readonly UpdatePhase Phase; internal readonly string Version; internal readonly int Percent; internal UpdateProgress(UpdatePhase phase,string version,int percent){Phase=phase;Version=version;Percent=percent;} }
    internal enum UpdatePhase { Downloading, Installing }
}

static class LauncherLayout
{
    internal static readonly Color Background=Color.FromArgb(23,45,40), Ink=Color.FromArgb(248,240,219), Muted=Color.FromArgb(180,202,185);
    static readonly Color Panel=Color.FromArgb(29,53,45), ControlColor=Color.FromArgb(46,73,61), Line=Color.FromArgb(75,104,89), Gold=Color.FromArgb(239,192,128), Mint=Color.FromArgb(197,220,160);
    internal const string SplashResource = "BitCity.SettlementSplash.png";
    /// <summary>
    /// Three rows: a 63-pixel header, artwork filling the remaining height, and a 152-pixel footer.
    /// </summary>
    internal static Control Build(Label language,Button english,Button german,Label version,Label status,ProgressBar progress,Button check,Button play)
    { var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3}; root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute,63)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,152));
      root.Controls.Add(Header(language,english,german),0,0); root.Controls.Add(Artwork(),0,1); root.Controls.Add(Footer(version,status,progress,check,play),0,2); return root; }
    static Control Header(Label language,Button english,Button german) { var header=new TableLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,Padding=new Padding(22,9,20,9),ColumnCount=2,RowCount=1,BackColor=Panel};
      header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      var brand=Label("Brand",Gold); brand.Text="BIT CITY"; brand.Font=new Font("Segoe UI Semibold",23F);
      language.AutoSize=true; language.Dock=DockStyle.None; language.Anchor=AnchorStyles.Left; language.Margin=new Padding(0,0,9,0);
      var choices=new FlowLayoutPanel{AutoSize=true,WrapContents=false,Anchor=AnchorStyles.Right,Margin=Padding.Empty}; choices.Controls.AddRange(new Control[]{language,english,german});
      header.Controls.Add(brand,0,0); header.Controls.Add(choices,1,0); return header; }
    /// <summary>
    /// Copying into a new Bitmap lets the resource stream close, since GDI+ images loaded from a
    /// stream need that stream for their lifetime. The copy is freed when the PictureBox is
    /// disposed.
    /// </summary>
    static Control Artwork() { using(var image=Assembly.GetExecutingAssembly().GetManifestResourceStream(SplashResource)) using(var loaded=Image.FromStream(image)) { var artwork=new Bitmap(loaded); BlendArtworkEdges(artwork);
      var box=new PictureBox{Name="Splash",Dock=DockStyle.Fill,Margin=new Padding(14,10,14,10),SizeMode=PictureBoxSizeMode.Zoom,Image=artwork,TabStop=false}; box.Disposed+=delegate{artwork.Dispose();}; return box; } }
    /// <summary>
    /// Edge bands are 3.7% of the width and 4.7% of the height; a 1600×900 image gives 59 and 42
    /// pixels after truncation.
    /// </summary>
    static void BlendArtworkEdges(Bitmap artwork) { int edgeWidth=(int)(artwork.Width*0.037), edgeHeight=(int)(artwork.Height*0.047);
      using(Graphics graphics=Graphics.FromImage(artwork)) { FadeEdge(graphics,new Rectangle(0,0,edgeWidth,artwork.Height),LinearGradientMode.Horizontal,true); FadeEdge(graphics,new Rectangle(artwork.Width-edgeWidth,0,edgeWidth,artwork.Height),LinearGradientMode.Horizontal,false); FadeEdge(graphics,new Rectangle(0,0,artwork.Width,edgeHeight),LinearGradientMode.Vertical,true); FadeEdge(graphics,new Rectangle(0,artwork.Height-edgeHeight,artwork.Width,edgeHeight),LinearGradientMode.Vertical,false); } }
    /// <summary>
    /// With start true the gradient runs from opaque background at the outer edge to transparent
    /// inward, so the picture fades into the window colour; with false it is reversed for the far
    /// edge.
    /// </summary>
    static void FadeEdge(Graphics graphics,Rectangle bounds,LinearGradientMode direction,bool start) { Color clear=Color.FromArgb(0,Background);
      // The blend eases in and out: coverage reaches half at the band's middle and changes slowest
      // near both ends.
      using(var brush=new LinearGradientBrush(bounds,start?Background:clear,start?clear:Background,direction)) { brush.Blend=new Blend{Factors=new[]{0f,.15625f,.5f,.84375f,1f},Positions=new[]{0f,.25f,.5f,.75f,1f}}; graphics.FillRectangle(brush,bounds); } }
    static Control Footer(Label version,Label status,ProgressBar progress,Button check,Button play)
    { var footer=new TableLayoutPanel{Dock=DockStyle.Fill,BackColor=Panel,Margin=Padding.Empty,Padding=new Padding(24,9,24,11),ColumnCount=1,RowCount=4};
      // Footer rows: 24 pixels for the version, the remainder for status, 7 for the progress bar
      // and 48 for the buttons.
      footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); footer.RowStyles.Add(new RowStyle(SizeType.Absolute,24)); footer.RowStyles.Add(new RowStyle(SizeType.Percent,100)); footer.RowStyles.Add(new RowStyle(SizeType.Absolute,7)); footer.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
      status.TextAlign=ContentAlignment.TopLeft; footer.Controls.Add(version,0,0); footer.Controls.Add(status,0,1); footer.Controls.Add(progress,0,2);
      var actions=new TableLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,ColumnCount=2,RowCount=1}; actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      check.Anchor=AnchorStyles.Bottom|AnchorStyles.Left;
      play.Anchor=AnchorStyles.Bottom|AnchorStyles.Right; play.BackColor=Mint; play.ForeColor=Background; play.FlatAppearance.BorderColor=Mint; play.FlatAppearance.MouseOverBackColor=Color.FromArgb(218,232,192); play.FlatAppearance.MouseDownBackColor=Color.FromArgb(179,204,139); play.Font=new Font("Segoe UI Semibold",11F);
      actions.Controls.Add(check,0,0); actions.Controls.Add(play,1,0); footer.Controls.Add(actions,0,3); return footer; }
    internal static Label Label(string name,Color color) { return new Label{Name=name,Dock=DockStyle.Fill,Margin=Padding.Empty,ForeColor=color,TextAlign=ContentAlignment.MiddleLeft}; }
    internal static Button Button(string name,int width) { var button=new Button{Name=name,Size=new Size(width,35),Margin=new Padding(0,0,4,0),BackColor=ControlColor,ForeColor=Ink,FlatStyle=FlatStyle.Flat,UseVisualStyleBackColor=false}; button.FlatAppearance.BorderColor=Line; button.FlatAppearance.MouseOverBackColor=Color.FromArgb(58,87,73); button.FlatAppearance.MouseDownBackColor=Panel; return button; }
    /// <summary>
    /// The selected button gets gold text and border on the panel colour. Its accessible
    /// description is written in that button's own language, chosen by whether its Name is
    /// "Deutsch".
    /// </summary>
    internal static void SelectLanguage(Button button,bool selected) { button.ForeColor=selected?Gold:Ink; button.BackColor=selected?Panel:ControlColor; button.FlatAppearance.BorderColor=selected?Gold:Line; button.AccessibleDescription=selected?(button.Name=="Deutsch"?"Ausgewählt":"Selected"):""; }
}
