/*
 * Shows a status badge over the client area of the foreground window, driven by a 100 ms WinForms
 * timer. Each tick polls the stop event and finds or re-checks the owner process. It then reloads
 * the game-name list from a JSON file at most once per second, reads the JSON state file, and
 * decides whether the foreground window may carry the badge. When it may, a bitmap is rendered for
 * the current DPI, cached by state text and DPI, and placed with the overlay window. Every outcome
 * is written to a diagnostics file, with identical reports throttled. Cleanup is guarded by the
 * disposed flag, so Finish, ApplicationExit and Dispose can all reach it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

internal sealed class StatusOverlayContext : ApplicationContext {
    private readonly OverlayWindow window = new OverlayWindow();
    private readonly Timer timer = new Timer();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// expectedOwner and configPath sit in the same directory as the state file; the owner must run
    /// from exactly that executable path.
    /// </summary>
    private readonly string statePath, expectedOwner, diagnostics, configPath;
    private readonly DateTime launched = DateTime.UtcNow;
    private readonly EventWaitHandle stop;
    private readonly int requestedPid;
    /// <summary>
    /// Zero means no owner has been chosen yet; once set, SelectOwner only re-validates this pid
    /// against ownerCreation.
    /// </summary>
    private int ownerPid;
    private long ownerCreation;
    private IntPtr ownerWindow;
    /// <summary>
    /// Case-insensitive set of executable basenames from the config file; it is emptied whenever
    /// the file is missing or invalid.
    /// </summary>
    private HashSet<string> configured = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private Rectangle lastBounds;
    private IntPtr lastMonitor;
    /// <summary>
    /// MinValue makes the first throttled check in Config and OwnerResponsive run at once.
    /// </summary>
    private DateTime lastConfig = DateTime.MinValue, lastConfigWrite = DateTime.MinValue, lastOwnerWindow = DateTime.MinValue;
    /// <summary>
    /// An empty lastStateKey forces the next visible tick to call Present instead of only
    /// repositioning.
    /// </summary>
    private string configError = "", lastStateKey = "", lastDiagnostic = "", lastError = "";
    private uint dpi = 96;
    private Image logo;
    private Bitmap raster;
    private string rasterKey = "";
    private DateTime lastDiagnosticWrite = DateTime.MinValue;
    private bool logoLoaded, disposed;

    internal StatusOverlayContext(string state,int owner,string diagnostic,EventWaitHandle stopEvent){
        statePath=state; requestedPid=owner; diagnostics=diagnostic; stop=stopEvent;
        string dir=Path.GetDirectoryName(statePath); expectedOwner=Path.Combine(dir,"TriggerPulse.exe"); configPath=Path.Combine(dir,"overlay-games.json");
        string logoPath=Path.Combine(dir,"assets","calrafen-labs-official-logo-transparent-4k.png");
        // The logo is copied into a new Bitmap and the loaded image disposed, so the PNG file is
        // not kept open; a failure only records lastError and leaves logoLoaded false.
        try { if(File.Exists(logoPath)) { using(Image raw=Image.FromFile(logoPath)) logo=new Bitmap(raw); logoLoaded=true; } }
        catch (Exception ex){ lastError="Logo: "+ex.Message; }
        // Reading Handle creates the native window now, so SetWindowPos and DpiAt can use it
        // before it is ever shown.
        IntPtr keepWindowHandle=window.Handle;
        timer.Interval=100; timer.Tick+=Tick; timer.Start();
        Application.ApplicationExit+=OnApplicationExit;
    }
    private void OnApplicationExit(object sender,EventArgs e){ Cleanup(); }

    private bool SelectOwner(){
        // After selection the pid is accepted only while OwnerMatches agrees with the recorded
        // path and creation time.
        if(ownerPid!=0) return OwnerAlive();
        // An explicit pid is never replaced by a search: it is accepted only if its image path
        // equals expectedOwner, otherwise this returns false.
        if(requestedPid>0){
            string p; long c; if(!OverlayNative.ProcessInfo(requestedPid,out p,out c)||!SamePath(p,expectedOwner)) return false;
            ownerPid=requestedPid; ownerCreation=c; return true;
        }
        Process[] candidates=Process.GetProcessesByName("TriggerPulse"); int pid=0; long creation=0; bool visible=false;
        foreach(Process p in candidates) using(p){
            try {
                string path; long c; if(!OverlayNative.ProcessInfo(p.Id,out path,out c)||!SamePath(path,expectedOwner)) continue;
                bool hasWindow=p.MainWindowHandle!=IntPtr.Zero;
                // Ranking: the first match is taken, a process with a main window beats one
                // without, and at equal visibility the later creation time wins. Example: A (no
                // window, c=10), B (window, c=5), C (window, c=8) picks A, then B, then C.
                if(pid==0 || (hasWindow && !visible) || (hasWindow==visible && c>creation)){ pid=p.Id; creation=c; visible=hasWindow; }
            } catch(InvalidOperationException) { }
        }
        // A match without a main window is not adopted, so the tick keeps waiting until the
        // 30-second limit.
        if(pid!=0 && visible){ ownerPid=pid; ownerCreation=creation; return true; }
        return false;
    }
    private bool OwnerAlive(){ string path; long c; return OverlayNative.ProcessInfo(ownerPid,out path,out c) && OverlayRules.OwnerMatches(path,c,expectedOwner,ownerCreation); }
    /// <summary>
    /// Both paths are made absolute and lose trailing backslashes before an ordinal
    /// case-insensitive compare.
    /// </summary>
    internal static bool SamePath(string a,string b){return string.Equals(Path.GetFullPath(a).TrimEnd('\\'),Path.GetFullPath(b).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase);}
    private bool OwnerResponsive(){
        // The owner's main window handle is refreshed at most once per second; if the process is
        // gone or has exited, it becomes Zero.
        if((DateTime.UtcNow-lastOwnerWindow).TotalSeconds>=1){ lastOwnerWindow=DateTime.UtcNow; try{ using(Process p=Process.GetProcessById(ownerPid)) ownerWindow=p.MainWindowHandle; } catch(ArgumentException){ ownerWindow=IntPtr.Zero; } catch(InvalidOperationException){ ownerWindow=IntPtr.Zero; } }
        // A Zero handle counts as responsive, so only a window the system reports as hung turns
        // the badge off.
        return ownerWindow==IntPtr.Zero || !OverlayNative.IsHungAppWindow(ownerWindow);
    }
    private OverlayState State() {
        if(!OwnerResponsive()) return OverlayState.Off("owner_ui_unresponsive");
        try {
            if (!File.Exists(statePath)) return OverlayState.Off("state_file_missing");
            // A state file last written before the current owner's creation time is ignored, so
            // output from an earlier owner instance is not shown.
            if(!OverlayRules.CurrentGeneration(File.GetLastWriteTimeUtc(statePath).ToFileTimeUtc(),ownerCreation)) return OverlayState.Off("state_from_previous_owner_generation");
            using (FileStream stream = new FileStream(statePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
                // The size cap is checked before anything is read; the file is shared for write
                // and delete so the owner can keep replacing it.
                if (stream.Length > 65536) return OverlayState.Off("state_file_too_large");
                Dictionary<string, object> value = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                if (value == null) return OverlayState.Off("state_file_invalid");
                return OverlayState.Parse(value);
            }
        } catch (Exception ex) { return OverlayState.Off("state_read_failed: " + ex.GetType().Name); }
    }
    private void Config() {
        if ((DateTime.UtcNow - lastConfig).TotalSeconds < 1) return;
        lastConfig = DateTime.UtcNow;
        try {
            DateTime written = File.Exists(configPath) ? File.GetLastWriteTimeUtc(configPath) : DateTime.MinValue;
            // An unchanged write time keeps the current set. A file that disappears gives
            // MinValue, which differs from a real time and so clears the set.
            if (written == lastConfigWrite) return;
            lastConfigWrite = written; configured.Clear(); configError = "";
            // A missing file leaves an empty set and no error.
            if (written == DateTime.MinValue) return;
            Dictionary<string, object> value;
            using (FileStream stream = new FileStream(configPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite|FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream)) {
                if (stream.Length > 65536) throw new InvalidDataException("Config exceeds64KB");
                value = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            }
            // A null document or one without process_names also leaves an empty set without an
            // error.
            object raw; if (value == null || !value.TryGetValue("process_names", out raw)) return;
            // A string is itself IEnumerable, so it is rejected explicitly.
            IEnumerable entries = raw as IEnumerable; if (entries == null || raw is string) throw new InvalidDataException("process_names must be an array");
            int count = 0;
            foreach (object item in entries) {
                string name = item as string;
                // A single bad entry rejects the whole list: more than 200 items, an empty or
                // non-string item, more than 260 characters, any directory part (for example
                // "dir\game.exe"), or no .exe suffix.
                if (++count > 200 || string.IsNullOrEmpty(name) || name.Length > 260 || name != Path.GetFileName(name) || !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Use executable basenames ending in .exe");
                configured.Add(name);
            }
        } catch (Exception ex) { configured.Clear(); configError = ex.Message; }
    }
    private Bitmap Render(OverlayState state,uint resolution) {
        return RenderBadge(state, resolution, logoLoaded ? logo : null);
    }
    internal static float UniformContentScale {
        // 447/117 is about 3.82 and 277/72 about 3.85, so the minimum is 447/117. The 117x72
        // content box then spans the full 447-pixel width and about 275 of the 277 rows.
        get { return Math.Min(447f / 117f, 277f / 72f); }
    }
    /// <summary>
    /// Returns the bounds of the actual glyph outlines at the given origin, which are tighter than
    /// the advance box MeasureString reports.
    /// </summary>
    private static RectangleF GlyphInk(string text,Font font,StringFormat format,PointF origin){
        using(GraphicsPath glyphs=new GraphicsPath()) {
            glyphs.AddString(text,font.FontFamily,(int)font.Style,font.Size,origin,format);
            return glyphs.GetBounds();
        }
    }
    internal static BadgeLayout LayoutFor(OverlayState state,uint resolution,bool hasLogo){
        // Example at 144 DPI: scale 1.5, f about 5.73, canvas ceil(670.5) x ceil(415.5) = 671 x
        // 416 pixels.
        float scale=resolution/96f;
        float f=UniformContentScale*scale;
        BadgeLayout layout=new BadgeLayout{Canvas=new Size((int)Math.Ceiling(447*scale),(int)Math.Ceiling(277*scale)),Scale=f};
        layout.StatusFont=21*f; layout.ProfileFont=13.5f*f; layout.Raise=6.5f*f;
        // Centres the 72*f content band vertically; horizontally it starts at 0.
        float y=(layout.Canvas.Height-72*f)/2;
        layout.Content=new RectangleF(0,y,117*f,72*f); layout.Logo=new RectangleF(0,y+4*f,64*f,64*f);
        using(Font statusFont=new Font("Segoe UI",layout.StatusFont,FontStyle.Bold,GraphicsUnit.Pixel)) using(Font profileFont=new Font("Segoe UI",layout.ProfileFont,FontStyle.Bold,GraphicsUnit.Pixel))
        using(Bitmap measure=new Bitmap(1,1,PixelFormat.Format32bppPArgb)) using(Graphics graphics=Graphics.FromImage(measure)) using(StringFormat format=(StringFormat)StringFormat.GenericTypographic.Clone()) {
            // Text starts at 62*f after a 64*f logo, or near the left edge without one; its
            // measured width places the profile number directly after it.
            float x=hasLogo?62*f:2*f, width=graphics.MeasureString(state.Display,statusFont,1000,format).Width;
            float textTop=y+(72*f-statusFont.GetHeight(graphics))/2+f;
            layout.StatusOrigin=new PointF(x,textTop);
            // The profile number follows the status text and is lifted by Raise, like a
            // superscript.
            layout.ProfileOrigin=new PointF(x+width,textTop-layout.Raise);
            layout.StatusInk=GlyphInk(state.Display,statusFont,format,layout.StatusOrigin);
            if(state.On) layout.ProfileInk=GlyphInk(state.Profile.ToString(),profileFont,format,layout.ProfileOrigin);
        }
        return layout;
    }
    internal static Bitmap RenderBadge(OverlayState state,uint resolution,Image logoImage){
        BadgeLayout layout=LayoutFor(state,resolution,logoImage!=null); float scale=layout.Scale;
        using(Font statusFont=new Font("Segoe UI",layout.StatusFont,FontStyle.Bold,GraphicsUnit.Pixel)) using(Font profileFont=new Font("Segoe UI",layout.ProfileFont,FontStyle.Bold,GraphicsUnit.Pixel))
        using(StringFormat format=(StringFormat)StringFormat.GenericTypographic.Clone()){
            // Premultiplied ARGB on a transparent background, so only the logo and text carry
            // alpha.
            Bitmap result=new Bitmap(layout.Canvas.Width,layout.Canvas.Height,PixelFormat.Format32bppPArgb);
            using(Graphics graphics=Graphics.FromImage(result)){
                graphics.Clear(Color.Transparent);
                graphics.CompositingMode=CompositingMode.SourceOver;
                graphics.SmoothingMode=SmoothingMode.AntiAlias;
                graphics.PixelOffsetMode=PixelOffsetMode.HighQuality;
                graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;
                graphics.TextRenderingHint=TextRenderingHint.AntiAliasGridFit;
                if(logoImage!=null) graphics.DrawImage(logoImage,layout.Logo);
                // On and off states use different colours; the off colour is slightly translucent.
                DrawText(graphics,state.Display,statusFont,layout.StatusOrigin,format,state.On?Color.FromArgb(255,205,247,222):Color.FromArgb(240,220,226,233),scale);
                if(state.On) DrawText(graphics,state.Profile.ToString(),profileFont,layout.ProfileOrigin,format,Color.FromArgb(255,205,247,222),scale);
            }
            return result;
        }
    }
    private static void DrawText(Graphics graphics,string value,Font font,PointF at,StringFormat format,Color color,float scale){
        using(GraphicsPath path=new GraphicsPath())
        using(Pen pen=new Pen(Color.FromArgb(115,0,0,0),Math.Max(1,1.4f*scale)))
        using(SolidBrush fill=new SolidBrush(color)){
            path.AddString(value,font.FontFamily,(int)font.Style,font.Size,at,format);
            // The outline is drawn first and the fill over it, so the fill covers the inner half
            // of the stroke.
            graphics.DrawPath(pen,path); graphics.FillPath(fill,path);
        }
    }
    /// <summary>
    /// Text longer than the 512-character buffer is truncated.
    /// </summary>
    private static string WindowText(IntPtr h,bool title){ StringBuilder b=new StringBuilder(512); if(title) OverlayNative.GetWindowText(h,b,b.Capacity); else OverlayNative.GetClassName(h,b,b.Capacity); return b.ToString(); }
    private void Tick(object sender, EventArgs e) {
        if (disposed) return;
        try {
            // WaitOne(0) polls the stop event without blocking the UI thread.
            if (stop.WaitOne(0)) { Finish("stopped_by_user"); return; }
            // An owner that was chosen and no longer validates ends with owner_exited. No owner
            // within 30 s of launch ends with owner_not_found. Otherwise the tick only reports
            // waiting.
            if(!SelectOwner()){ window.Hide(); if(ownerPid!=0 || (DateTime.UtcNow-launched).TotalSeconds>=30){ Finish(ownerPid==0?"owner_not_found":"owner_exited"); return; } Diagnostic("waiting_for_owner",null,IntPtr.Zero,"","",Rectangle.Empty,null); return; }
            Config();
            OverlayState state = State(); IntPtr foreground=OverlayNative.GetForegroundWindow(); uint pid=0;
            if (foreground!=IntPtr.Zero) OverlayNative.GetWindowThreadProcessId(foreground,out pid);
            // With no foreground window pid stays 0; processKnown then depends on how ProcessInfo
            // treats pid 0.
            string exe=""; long foregroundCreation; bool processKnown=OverlayNative.ProcessInfo((int)pid,out exe,out foregroundCreation); string cls=foreground==IntPtr.Zero?"":WindowText(foreground,false);
            OverlayNative.Rect raw; Rectangle client=Rectangle.Empty;
            // Both client corners are mapped to screen coordinates; if either mapping fails,
            // client stays empty.
            if(foreground!=IntPtr.Zero && OverlayNative.GetClientRect(foreground,out raw)){
                OverlayNative.Point a=new OverlayNative.Point{X=raw.Left,Y=raw.Top}, b=new OverlayNative.Point{X=raw.Right,Y=raw.Bottom};
                if(OverlayNative.ClientToScreen(foreground,ref a) && OverlayNative.ClientToScreen(foreground,ref b)) client=Rectangle.FromLTRB(a.X,a.Y,b.X,b.Y);
            }
            int cloaked=0;
            // A nonzero attribute value is passed to Eligible as cloaked; if dwmapi is absent,
            // cloaked stays 0.
            try { if(foreground!=IntPtr.Zero) OverlayNative.DwmGetWindowAttribute(foreground,14,out cloaked,4); } catch(DllNotFoundException){ }
            // Foreground windows of this process or of the owner count as own UI.
            bool ownUi=(int)pid==Process.GetCurrentProcess().Id || (int)pid==ownerPid;
            bool gameContext=processKnown && OverlayRules.RecognizedGame(exe,cls,configured);
            bool eligible=OverlayRules.Eligible(foreground!=IntPtr.Zero,foreground!=IntPtr.Zero && OverlayNative.IsWindowVisible(foreground),foreground!=IntPtr.Zero && OverlayNative.IsIconic(foreground),cloaked!=0,ownUi,gameContext,client);
            // Hiding clears lastStateKey so a later return to the game re-presents the bitmap.
            if (!eligible) { window.Hide(); lastStateKey=""; Diagnostic("hidden_not_foreground_game",state,foreground,exe,cls,client,null); return; }
            // The monitor is chosen from a point just inside the client's top-right corner.
            OverlayNative.Point topRight=new OverlayNative.Point{X=client.Right-1,Y=client.Top+1};
            IntPtr monitor=OverlayNative.MonitorFromPoint(topRight,OverlayNative.MONITOR_DEFAULTTONEAREST);
            // On a monitor change the hidden window is first moved onto that monitor, keeping its
            // z-order and not activating it, so the DPI is read with the window already there.
            if(monitor!=lastMonitor){
                Rectangle probe=OverlayRules.DpiProbe(client);
                window.Hide();
                OverlayNative.SetWindowPos(window.Handle,IntPtr.Zero,probe.X,probe.Y,probe.Width,probe.Height,OverlayNative.SWP_NOZORDER|OverlayNative.SWP_NOACTIVATE);
                dpi=OverlayNative.DpiAt(window.Handle,monitor); lastMonitor=monitor; lastStateKey="";
            }
            // DPI is re-read every tick, because it can change without a monitor change; a change
            // invalidates the raster key.
            uint actualDpi=OverlayNative.DpiAt(window.Handle,monitor);
            if(actualDpi!=dpi) { dpi=actualDpi; lastStateKey=""; }
            string key=OverlayRules.RasterKey(state.DiagnosticText,dpi);
            // The bitmap is rebuilt only when the state text or DPI changes; the old one is
            // disposed first.
            if(raster==null||rasterKey!=key) { if(raster!=null) raster.Dispose(); raster=Render(state,dpi); rasterKey=key; }
            // The foreground is checked again after rendering, so the badge is not shown over a
            // window that changed meanwhile.
            uint afterPid; OverlayNative.GetWindowThreadProcessId(foreground,out afterPid);
            if(OverlayNative.GetForegroundWindow()!=foreground || afterPid!=pid || OverlayNative.IsIconic(foreground)){ window.Hide(); lastStateKey=""; Diagnostic("hidden_foreground_changed",state,foreground,exe,cls,client,null); return; }
            if(!OverlayRules.Fits(client,raster.Size,dpi)){ window.Hide(); lastStateKey=""; Diagnostic("hidden_client_too_small",state,foreground,exe,cls,client,null); return; }
            Rectangle bounds=OverlayRules.Position(client,raster.Size,dpi);
            // A full Present happens when the content, position or visibility changed; otherwise
            // the window is only re-asserted as topmost in place.
            if(key!=lastStateKey || bounds!=lastBounds || !window.Visible) { window.Present(raster,bounds); lastStateKey=key; lastBounds=bounds; }
            else OverlayNative.SetWindowPos(window.Handle,OverlayNative.Topmost,bounds.X,bounds.Y,bounds.Width,bounds.Height,OverlayNative.SWP_NOACTIVATE|OverlayNative.SWP_SHOWWINDOW);
            Diagnostic("visible",state,foreground,exe,cls,client,bounds);
        } catch (Exception ex) { window.Hide(); lastStateKey=""; lastError=ex.GetType().Name+": "+ex.Message; Diagnostic("hidden_error",OverlayState.Off("overlay_error"),IntPtr.Zero,"","",Rectangle.Empty,null); }
    }
    private void Diagnostic(string phase,OverlayState state,IntPtr target,string exe,string cls,Rectangle client,Rectangle? bounds){
        Dictionary<string,object> value=new Dictionary<string,object>{
            {"phase",phase},{"visible",window.Visible},{"text",state==null?"":state.DiagnosticText},{"rapid_on",state!=null&&state.On},{"profile",state==null?0:state.Profile},{"state_reason",state==null?"":state.Reason},
            {"owner_pid",ownerPid},{"owner_creation_filetime",ownerCreation},{"owner_path",expectedOwner},{"owner_window",ownerWindow.ToInt64()},
            {"overlay_pid",Process.GetCurrentProcess().Id},{"overlay_window",window.IsHandleCreated?window.Handle.ToInt64():0L},
            {"target_window",target.ToInt64()},{"target_exe",exe},{"target_class",cls},{"client_rect",RectJson(client)},{"overlay_rect",bounds.HasValue?RectJson(bounds.Value):null},
            {"dpi",dpi},{"source_constant_alpha",OverlayWindow.ConstantAlpha},{"alpha_percent",60},{"extended_styles",OverlayWindow.ExtendedStyles},
            {"click_through",true},{"nonactivating",true},{"logo_loaded",logoLoaded},{"state_file",statePath},{"badge_width_dip",447},{"badge_height_dip",277},{"uniform_content_scale",UniformContentScale},
            {"status_font_px_at_96dpi",21*UniformContentScale},{"profile_font_px_at_96dpi",13.5f*UniformContentScale},{"profile_raise_dip",6.5f*UniformContentScale},
            {"full_png_source",true},{"foreground_window_after_update",OverlayNative.GetForegroundWindow().ToInt64()},
            {"config_error",configError},{"error",lastError}};
        string comparable=json.Serialize(value);
        // An identical payload is rewritten at most once per second. The utc stamp is added after
        // the comparison, so it cannot defeat this check.
        if(comparable==lastDiagnostic && (DateTime.UtcNow-lastDiagnosticWrite).TotalSeconds<1) return;
        lastDiagnostic=comparable; lastDiagnosticWrite=DateTime.UtcNow; value["utc"]=DateTime.UtcNow.ToString("o");
        // Write failures from IO or access errors are ignored; the next report tries again.
        try { WriteAtomic(diagnostics,json.Serialize(value)); } catch(IOException){ } catch(UnauthorizedAccessException){ }
    }
    internal static object RectJson(Rectangle r){return new Dictionary<string,object>{{"x",r.X},{"y",r.Y},{"width",r.Width},{"height",r.Height}};}
    /// <summary>
    /// Writes to a temp file named with this process id, then replaces or moves it over the target,
    /// so readers see either the old file or the complete new one.
    /// </summary>
    internal static void WriteAtomic(string path,string payload){ string full=Path.GetFullPath(path),dir=Path.GetDirectoryName(full); Directory.CreateDirectory(dir); string temp=path+"."+Process.GetCurrentProcess().Id+".tmp"; File.WriteAllText(temp,payload,Encoding.UTF8); if(File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path); }
    /// <summary>
    /// The diagnostic is written before Cleanup because it reads the window, which Cleanup
    /// disposes; ExitThread then ends the message loop.
    /// </summary>
    private void Finish(string reason) { window.Hide(); Diagnostic(reason,null,IntPtr.Zero,"","",Rectangle.Empty,null); Cleanup(); ExitThread(); }
    private void Cleanup() {
        // Idempotent: the first caller wins and later calls from Finish, ApplicationExit or
        // Dispose do nothing.
        if (disposed) return; disposed = true;
        timer.Stop(); timer.Dispose(); window.Hide(); window.Dispose();
        if (logo != null) { logo.Dispose(); logo = null; } if(raster!=null){ raster.Dispose(); raster=null; }
        // Detaching the static ApplicationExit handler lets this instance be collected.
        Application.ApplicationExit -= OnApplicationExit;
    }
    protected override void Dispose(bool disposing){ if(disposing)Cleanup(); base.Dispose(disposing); }
    /// <summary>
    /// Result of LayoutFor, in device pixels for the requested DPI; Scale is the combined content
    /// and DPI factor.
    /// </summary>
    internal sealed class BadgeLayout {
        internal Size Canvas;
        internal float Scale, StatusFont, ProfileFont, Raise;
        internal RectangleF Content, Logo, StatusInk, ProfileInk;
        internal PointF StatusOrigin, ProfileOrigin;
    }
}
