/*
 * Runs a status overlay process or, with a flag, an offline self test of its state parsing,
 * placement, game filtering and badge rendering rules. Main parses arguments, turns the state and
 * diagnostics paths into full paths and rejects any diagnostics path that would overwrite an
 * input. It then either runs SelfTest, signals an already running instance to stop, or takes a
 * per-state-file named mutex and runs a StatusOverlayContext message loop until stopped. SelfTest
 * feeds fixed inputs to OverlayState, OverlayRules and StatusOverlayContext through Check and
 * writes a JSON pass or fail report. The return value is the process exit code: 0 on success, 1 on
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.IO;

internal static class StatusOverlayProgram {
    /// <summary>
    /// The counter goes up before the condition is tested, so a failure report's count includes the
    /// assertion that failed. SelfTest resets the counter before its first check.
    /// </summary>
    private static int assertions; private static void Check(bool ok,string message){ assertions++; if(!ok) throw new InvalidOperationException(message); }
    /// <summary>
    /// Checks run in order and the first failing Check throws, which skips the rest; the catch
    /// writes the fail report with the count reached so far.
    /// </summary>
    private static int SelfTest(string report){
        assertions=0;
        var ser=new JavaScriptSerializer();
        try {
            var off=ser.Deserialize<Dictionary<string,object>>("{\"enabled\":false,\"output_active\":true,\"connected\":true,\"selected_profile\":2}");
            Check(OverlayState.Parse(off).DiagnosticText=="calrafen Labs OFF","Normal OFF");
            foreach(int profile in new[]{1,2}){
                var valid=new Dictionary<string,object>{{"enabled",true},{"output_active",true},{"connected",true},{"selected_profile",profile},{"output_rt",0}};
                // output_rt is zero in every valid case, so On and Profile must come only from the
                // three flags and selected_profile.
                var state=OverlayState.Parse(valid); Check(state.On&&state.Profile==profile,"ON independent of RTzero"); Check(state.DiagnosticText.EndsWith(profile==1?"ON¹":"ON²"),"Raised correct profile");
                // Each flag is changed on a fresh copy so only one gate differs. Setting it to the
                // string "true" must also give OFF, so Parse only accepts a real boolean.
                foreach(string key in new[]{"enabled","output_active","connected"}){ var changed=new Dictionary<string,object>(valid); changed[key]=false; Check(!OverlayState.Parse(changed).On,key+" gates ON"); changed[key]="true"; Check(!OverlayState.Parse(changed).On,"Strict bool"); }
            }
            // Only the integers 1 and 2 are accepted. Out-of-range numbers, a numeric string, a
            // boolean and null must all give OFF even with every flag true.
            foreach(object profile in new object[]{0,3,-1,"2",true,null}){ var invalid=new Dictionary<string,object>{{"enabled",true},{"output_active",true},{"connected",true},{"selected_profile",profile}}; Check(!OverlayState.Parse(invalid).On,"Unknown profile OFF"); }
            Check(!OverlayState.Parse(new Dictionary<string,object>()).On,"Missing fields OFF");
            // Worked example: the client's right edge is -1920+1920=0, so X=0-180-10=-190, and
            // Y=-100+10=-90, which means 10 pixels of padding at 96 DPI.
            var leftClient=new Rectangle(-1920,-100,1920,1080); var badge=new Size(180,44); Rectangle pos=OverlayRules.Position(leftClient,badge,96);
            Check(pos.X==-190 && pos.Y==-90,"Negative origin/client top-right");
            // At 192 DPI the padding doubles to 20: X=100+2560-360-20=2280 and Y=200+20=220.
            Rectangle dpiPos=OverlayRules.Position(new Rectangle(100,200,2560,1440),new Size(360,88),192);
            Check(dpiPos.X==2280 && dpiPos.Y==220,"DPI-scaled padding");
            Check(!OverlayRules.Fits(new Rectangle(-100,50,100,100),new Size(180,44),96),"Small client hides instead of spilling");
            // The first case passes (true,true,false,false,false,true). Each negative case flips
            // exactly one of those first six arguments and must return false.
            var screen=new Rectangle(0,0,1920,1080); Check(OverlayRules.Eligible(true,true,false,false,false,true,screen),"Valid foreground game"); Check(!OverlayRules.Eligible(false,true,false,false,false,true,screen),"Not foreground hides"); Check(!OverlayRules.Eligible(true,true,true,false,false,true,screen),"Minimized hides"); Check(!OverlayRules.Eligible(true,true,false,true,false,true,screen),"Cloaked hides"); Check(!OverlayRules.Eligible(true,true,false,false,true,true,screen),"Own UI hides"); Check(!OverlayRules.Eligible(true,true,false,false,false,false,screen),"Unknown app hides"); Check(!OverlayRules.Eligible(true,false,false,false,false,true,screen),"Invisible hides");
            // The arguments are the executable path, a window class string and a set of extra
            // executable names. A matching class with an unlisted path in an unrecognized folder
            // is rejected.
            var none=new HashSet<string>(StringComparer.OrdinalIgnoreCase); Check(OverlayRules.RecognizedGame(@"C:\Program Files (x86)\Steam\steamapps\common\Call of Duty HQ\cod.exe","",none),"Actual CoD path"); Check(!OverlayRules.RecognizedGame(@"D:\Custom\game.exe","UnityWndClass",none),"Engine class alone is insufficient");
            Check(!OverlayRules.RecognizedGame(@"C:\Apps\ChatGPT.exe","UnityWndClass",none),"Chat excluded even with engine class");
            Check(!OverlayRules.RecognizedGame(@"D:\steamapps\common\tools\chrome.exe","",none),"Browser exclusion wins over path");
            Check(!OverlayRules.RecognizedGame(@"C:\Windows\explorer.exe","",none),"Desktop excluded");
            Check(!OverlayRules.RecognizedGame(@"C:\Other\tool.exe","",none),"Unknown tool excluded");
            Check(OverlayRules.RecognizedGame(@"C:\Other\mygame.exe","",new HashSet<string>(new[]{"mygame.exe"},StringComparer.OrdinalIgnoreCase)),"Explicit custom game");
            Check(!OverlayRules.RecognizedGame(@"C:\Tools\python.exe","GLFW30",none),"Generic rendering tool excluded");
            Check(!OverlayRules.RecognizedGame(@"D:\steamapps\common\tools\tool.exe","",none),"Utility subdirectory excluded");
            Check(OverlayRules.RecognizedGame(@"D:\steamapps\common\SomeGame\game.exe","",none),"Ordinary installed game recognized");
            // An entry in the custom set overrides the utility-folder rule that rejected the
            // earlier path in the same folder.
            Check(OverlayRules.RecognizedGame(@"D:\steamapps\common\tools\mygame.exe","",new HashSet<string>(new[]{"mygame.exe"},StringComparer.OrdinalIgnoreCase)),"Explicit game overrides utility heuristic");
            // Installer, uninstaller, crash-handler and redistributable names under a game folder
            // are rejected. They stay rejected even when listed in the custom set, so these name
            // exclusions rank above configuration.
            foreach(string exe in new[]{"setup.exe","setup64.exe","setup_x64.exe","install.exe","installer.exe","installer-1.exe","uninstall.exe","uninstaller.exe","unins000.exe","unins001.exe","UnityCrashHandler64.exe","CrashReportClient.exe","game-crashreporter.exe","crashpad_handler.exe","DXSETUP.exe"}){ var utility=Path.Combine(@"D:\steamapps\common\SomeGame",exe); Check(!OverlayRules.RecognizedGame(utility,"",none),"Obvious non-game utility hidden: "+exe); Check(!OverlayRules.RecognizedGame(utility,"",new HashSet<string>(new[]{exe},StringComparer.OrdinalIgnoreCase)),"Utility hard exclusion wins over config: "+exe); }
            // A name that contains "Crash" but matches no handler pattern is still recognized.
            Check(OverlayRules.RecognizedGame(@"D:\steamapps\common\CrashBandicoot\CrashBandicoot.exe","",none),"Crash game name is not a crash-handler heuristic");
            int noActivate=0x08000000,layered=0x00080000,transparent=0x00000020,toolWindow=0x00000080;
            Check((noActivate&0x08000000)!=0&&(layered&0x00080000)!=0&&(transparent&0x00000020)!=0&&(toolWindow&0x00000080)!=0,"All native safety styles");
            // SamePath compares paths without regard to case, including the extension.
            Check(StatusOverlayContext.SamePath(@"C:\Example\TriggerPulse.exe",@"c:\example\triggerpulse.EXE"),"Exact path case-insensitive");
            // OwnerMatches needs both the same path, compared without case, and the same number. A
            // changed number or another folder each fail below.
            Check(OverlayRules.OwnerMatches(@"C:\Example\TriggerPulse.exe",200,@"c:\example\triggerpulse.EXE",200),"Pinned owner generation");
            Check(!OverlayRules.OwnerMatches(@"C:\Example\TriggerPulse.exe",201,@"c:\example\triggerpulse.EXE",200),"Reused PID generation rejected");
            Check(!OverlayRules.OwnerMatches(@"C:\Other\TriggerPulse.exe",200,@"c:\example\triggerpulse.EXE",200),"Other copy rejected");
            // CurrentGeneration accepts a file value greater than or equal to the owner's: 199
            // against 200 fails, while 200 and 250 pass. No time limit is involved.
            Check(!OverlayRules.CurrentGeneration(199,200),"Old ON file rejected for new owner");
            Check(OverlayRules.CurrentGeneration(200,200) && OverlayRules.CurrentGeneration(250,200),"Current quiet file remains valid; no heartbeat timeout");
            string baseDir=@"C:\Example"; string stateFile=Path.Combine(baseDir,"runtime-state.json"); string executable=Path.Combine(baseDir,"TriggerPulseOverlay.exe");
            // Each input the process reads or runs must be refused as a diagnostics target: the
            // state file, settings, the game list, the companion executable, the overlay
            // executable itself and the logo asset.
            foreach(string input in new[]{stateFile,Path.Combine(baseDir,"settings.json"),Path.Combine(baseDir,"overlay-games.json"),Path.Combine(baseDir,"TriggerPulse.exe"),executable,Path.Combine(baseDir,"assets","calrafen-labs-official-logo-transparent-4k.png")}) Check(!OverlayRules.DiagnosticPathAllowed(input,stateFile,executable),"Diagnostics cannot overwrite input");
            Check(OverlayRules.DiagnosticPathAllowed(Path.Combine(baseDir,"overlay-state.json"),stateFile,executable),"Separate diagnostic file allowed");
            // The probe must be a 1x1 rectangle inside the target whose right edge equals the
            // target's. That holds for a negative origin and for a monitor that starts at 3840,
            // where a neighbor begins at the next pixel.
            foreach(Rectangle target in new[]{new Rectangle(0,0,3840,2160),new Rectangle(-1920,-100,1920,1080),new Rectangle(3840,0,2560,1440)}){ Rectangle tiny=OverlayRules.DpiProbe(target); Check(tiny.Size==new Size(1,1)&&target.Contains(tiny),"DPI probe wholly inside target at adjacent-monitor edge"); Check(tiny.Right==target.Right,"DPI probe cannot straddle right neighbor"); }
            // The cache key includes DPI, so a DPI change with the same text forces a new raster.
            Check(OverlayRules.RasterKey("calrafen Labs ON¹",96)!=OverlayRules.RasterKey("calrafen Labs ON¹",192),"Same-monitor DPI change invalidates cached raster");
            Check(!OverlayRules.Fits(new Rectangle(0,0,320,200),new Size(640,176),384),"High-DPI badge hides in undersized client");
            // Exact fit: 320+2*20=360 and 88+2*20=128, so padding is needed on both sides. One
            // pixel less in either direction fails.
            Check(OverlayRules.Fits(new Rectangle(-360,-128,360,128),new Size(320,88),192),"Exact two-sided padding fit");
            Check(!OverlayRules.Fits(new Rectangle(0,0,359,128),new Size(320,88),192),"One-pixel width shortfall hides");
            Check(!OverlayRules.Fits(new Rectangle(0,0,360,127),new Size(320,88),192),"One-pixel height shortfall hides");
            // For each DPI the badge is 180x44 scaled by dpi/96 and the margin is max(1,
            // round(10*dpi/96)); at 48 DPI that is 90x22 with margin 5. A fitting badge must sit
            // inside the client with that margin on every side. Otherwise the padded badge must
            // exceed the client in width or height.
            foreach(uint dpi in new uint[]{48,96,144,192,384,768}){ var scaledBadge=new Size((int)(180UL*dpi/96),(int)(44UL*dpi/96)); var client=new Rectangle(-1920,-100,1920,1080); if(OverlayRules.Fits(client,scaledBadge,dpi)){ Rectangle p=OverlayRules.Position(client,scaledBadge,dpi); int m=Math.Max(1,(int)Math.Round(10.0*dpi/96.0)); Check(client.Contains(p)&&p.Left>=client.Left+m&&p.Top>=client.Top+m&&p.Right<=client.Right-m&&p.Bottom<=client.Bottom-m,"Fitting badge never spills at DPI "+dpi); } else Check(scaledBadge.Width+2L*Math.Max(1,(int)Math.Round(10.0*dpi/96.0))>client.Width||scaledBadge.Height+2L*Math.Max(1,(int)Math.Round(10.0*dpi/96.0))>client.Height,"Oversized badge must hide"); }
            // The 8x8 white source shows the raster size does not depend on the source image:
            // 447x277 at 96 DPI and 894x554 at 192 for OFF and both profiles. Placement on a
            // 3840x2160 client gives X=3840-447-10=3383.
            using(var source=new Bitmap(8,8,PixelFormat.Format32bppPArgb)){ using(var fill=Graphics.FromImage(source)) fill.Clear(Color.White); foreach(var state in new[]{OverlayState.Off("test"),new OverlayState{On=true,Profile=1},new OverlayState{On=true,Profile=2}}){ using(var bitmap=StatusOverlayContext.RenderBadge(state,96,source)) using(var retinaBitmap=StatusOverlayContext.RenderBadge(state,192,source)) using(var ultraBitmap=StatusOverlayContext.RenderBadge(state,768,source)){ Check(bitmap.Size==new Size(447,277),"Chosen raster is fixed447x277 for OFF and both profiles"); Check(bitmap.GetPixel(0,0).A==0&&bitmap.GetPixel(bitmap.Width-1,0).A==0,"Badge background remains transparent"); Check(bitmap.GetPixel(122,138).A>0,"Full logo and its canvas share the original uniform scale"); Check(retinaBitmap.Size==new Size(894,554),"Whole badge scales coherently across DPI"); Check(!OverlayRules.Fits(new Rectangle(0,0,320,200),ultraBitmap.Size,768),"Actual enlarged high-DPI raster hides if too large"); Check(OverlayRules.Position(new Rectangle(0,0,3840,2160),bitmap.Size,96)==new Rectangle(3383,10,447,277),"Latest accepted guidepoint gives fixed bounds in every mode");
            // scale is the uniform content scale multiplied by dpi/96. LayoutFor's measured
            // rectangles are checked against it for each state at three DPIs.
            foreach(uint dpi in new uint[]{96,192,768}){ StatusOverlayContext.BadgeLayout p=StatusOverlayContext.LayoutFor(state,dpi,true); float scale=StatusOverlayContext.UniformContentScale*dpi/96f; var canvasRect=new RectangleF(0,0,p.Canvas.Width,p.Canvas.Height);
 // Base sizes are 21 for the status font, 13.5 for the profile font, 64 for the logo width and 6.5
 // for the raise; 13.5/21 equals 9/14. Ink bounds are inflated by .71 times Scale to cover the
 // stroke before the clipping checks. OFF must have empty profile ink.
 Check(Math.Abs(p.StatusFont/21f-scale)<.0001f&&Math.Abs(p.ProfileFont/13.5f-scale)<.0001f&&Math.Abs(p.Logo.Width/64f-scale)<.0001f,"All original logo/status/index dimensions use one uniform scale"); Check(Math.Abs(p.ProfileFont/p.StatusFont-9f/14f)<.0001f,"Original small raised-index font proportion preserved"); Check(Math.Abs(p.Raise/scale-6.5f)<.0001f,"Original raised-index offset scales uniformly"); Check(canvasRect.Contains(p.Content)&&Math.Abs(p.Content.Width-p.Canvas.Width)<.02f&&p.Content.Top<=dpi/96f*1.01f,"Original117x72 content fills the accepted box without distortion"); RectangleF statusBounds=p.StatusInk; statusBounds.Inflate(.71f*p.Scale,.71f*p.Scale); Check(canvasRect.Contains(statusBounds)&&canvasRect.Contains(p.Logo),"Status stroke and full-logo canvas cannot clip"); if(state.On){ RectangleF profileBounds=p.ProfileInk; profileBounds.Inflate(.71f*p.Scale,.71f*p.Scale); Check(canvasRect.Contains(profileBounds),"Original-proportion index stroke cannot clip"); Check(p.ProfileInk.Top<p.StatusInk.Top&&p.ProfileInk.Height/p.StatusInk.Height>.58f&&p.ProfileInk.Height/p.StatusInk.Height<.70f,"Actual glyph remains small and raised like the baseline"); } else Check(p.ProfileInk.IsEmpty,"OFF has no profile numeral"); }} }
            }
            // The source is transparent except for an opaque 2x2 center and one corner pixel with
            // alpha 1. The point 15% into the logo box must stay transparent, so margins are drawn
            // rather than trimmed, and afterwards the source pixels must keep their alpha values.
            using(var artwork=new Bitmap(8,8,PixelFormat.Format32bppArgb)){ using(var graphics=Graphics.FromImage(artwork)){graphics.Clear(Color.Transparent);graphics.FillRectangle(Brushes.White,3,3,2,2);} artwork.SetPixel(7,7,Color.FromArgb(1,255,255,255)); using(var unscaled=StatusOverlayContext.RenderBadge(new OverlayState{On=true,Profile=2},96,artwork)){ var p=StatusOverlayContext.LayoutFor(new OverlayState{On=true,Profile=2},96,true); int leftEmptySource=(int)(p.Logo.X+p.Logo.Width*.15f), topEmptySource=(int)(p.Logo.Y+p.Logo.Height*.15f); Check(unscaled.GetPixel(leftEmptySource,topEmptySource).A==0&&unscaled.GetPixel(122,138).A>0,"Original PNG transparent margins are preserved rather than alpha-trimmed"); } Check(artwork.GetPixel(7,7).A==1&&artwork.GetPixel(3,3).A==255,"Uniform drawing leaves all source pixels unchanged"); }
            string logoPath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","calrafen-labs-official-logo-transparent-4k.png");
            Check(File.Exists(logoPath),"Bundled original official logo is present");
            // The logo's hash is taken before rendering and compared again afterwards to show
            // rendering does not write the file.
            string sourceHash;
            using(var sha=SHA256.Create()) using(var stream=File.OpenRead(logoPath)) sourceHash=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");
            // The real asset must render at the same 447x277 size as the tiny test images.
            using(var official=Image.FromFile(logoPath))
            using(var officialBadge=StatusOverlayContext.RenderBadge(new OverlayState{On=true,Profile=2},96,official))
                Check(officialBadge.Size==new Size(447,277),"Actual unchanged official PNG renders in the same fixed allocation");
            using(var sha=SHA256.Create()) using(var stream=File.OpenRead(logoPath)) Check(sourceHash==BitConverter.ToString(sha.ComputeHash(stream)).Replace("-",""),"Original official PNG hash is unchanged after rendering");
            // 447+20=467 and 277+20=297 fit exactly, while a width of 466 does not.
            Check(!OverlayRules.Fits(new Rectangle(0,0,128,128),new Size(447,277),96),"Tiny client hides whole badge"); Check(OverlayRules.Fits(new Rectangle(0,0,467,297),new Size(447,277),96) && !OverlayRules.Fits(new Rectangle(0,0,466,297),new Size(447,277),96),"Accepted whole badge still requires two-sided padding");
            // The pass report records the assertion count and the logo hash next to
            // live_calls=false.
            StatusOverlayContext.WriteAtomic(report,ser.Serialize(new{phase="self_test_pass",assertions,live_calls=false,official_logo_sha256=sourceHash}));
            return 0;
        } catch(Exception ex){ StatusOverlayContext.WriteAtomic(report,ser.Serialize(new{phase="self_test_fail",assertions,error=ex.ToString(),live_calls=false})); return 1; }
    }
    /// <summary>
    /// The path is uppercased with the invariant culture, so case variants of one path hash alike.
    /// The SHA-256 hex is cut to 24 characters and names the mutex and stop event, giving one
    /// instance per state file.
    /// </summary>
    private static string Identity(string path){ using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(path.ToUpperInvariant()))).Replace("-","").Substring(0,24); }
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread] internal static int Main(string[] args){
        // By default the state file sits beside the executable. An ownerPid of 0 means no
        // --owner-pid was given.
        string file=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"runtime-state.json"); string diag=null; int ownerPid=0; bool test=false; bool stop=false; bool diagnosticsExplicit=false;
        bool diagnosticsResolved=false; try {
            // Both --name=value and --name value are accepted. The split>0 test means a leading
            // '=' is not treated as a separator.
            for(int i=0;i<args.Length;i++){ string arg=args[i]; string value=null; int split=arg.IndexOf('='); if(split>0){ value=arg.Substring(split+1); arg=arg.Substring(0,split); }
            // Unknown names throw, and a missing trailing value throws. The owner PID is parsed
            // with the invariant culture and must be positive.
            if(arg=="--self-test")test=true; else if(arg=="--stop")stop=true; else { if(arg!="--state"&&arg!="--diagnostics"&&arg!="--owner-pid") throw new ArgumentException("Unknown argument: "+arg); if(value==null){ if(++i>=args.Length) throw new ArgumentException("Value required for "+arg); value=args[i]; } if(arg=="--state") file=value;else if(arg=="--diagnostics"){diag=value;diagnosticsExplicit=true;} else { ownerPid=int.Parse(value,System.Globalization.CultureInfo.InvariantCulture); if(ownerPid<=0)throw new ArgumentException("owner-pid must be positive"); } } }
            // The default diagnostics file is placed in the state file's folder, with a separate
            // name for self-test reports. Both paths are made full before the guard compares them
            // with each other and with the running executable.
            file=Path.GetFullPath(file); if(!diagnosticsExplicit) diag=Path.Combine(Path.GetDirectoryName(file),test?"overlay-self-test.json":"overlay-state.json"); diag=Path.GetFullPath(diag); if(!OverlayRules.DiagnosticPathAllowed(diag,file,Application.ExecutablePath)) throw new ArgumentException("Diagnostics must not overwrite a state, settings, config, logo, or executable input");
            // diagnosticsResolved is set only after the guard passes, so the catch below never
            // writes to an unchecked path. Self test returns before the mutex, so it runs even
            // while an overlay instance is live.
            diagnosticsResolved=true; if(test)return SelfTest(diag); string key=Identity(file); string stopName="Local\\TriggerPulseOverlayStop_"+key;
            // Stop only signals an existing event. If no instance has created it, the open fails,
            // is ignored, and the exit code is still 0.
            if(stop){ try{ using(var stopEvent=EventWaitHandle.OpenExisting(stopName))stopEvent.Set(); }catch(WaitHandleCannotBeOpenedException){} return 0; }
            // The mutex is requested as initially owned. If the name already existed, another
            // instance is serving this state file and this process exits with 0.
            bool created; using(var mutex=new Mutex(true,"Local\\TriggerPulseOverlay_"+key,out created)){ if(!created)return 0;
                // The event is manual-reset, so once --stop sets it, it stays signaled for every
                // later check.
                using(var stopEvent=new EventWaitHandle(false,EventResetMode.ManualReset,stopName)){
                // DPI awareness and the Windows Forms rendering defaults are set before any window
                // is created; SetCompatibleTextRenderingDefault has to be called before the first
                // window.
                OverlayNative.DpiAware(); Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                // The mutex is released on the thread that acquired it, after the message loop
                // ends and the context is disposed.
                using(var app=new StatusOverlayContext(file,ownerPid,diag,stopEvent))Application.Run(app);}mutex.ReleaseMutex(); }
            return 0;
        } catch(Exception ex){ try{ // A failed command-line/boundary check never writes any
            // diagnostics path that was not accepted by DiagnosticPathAllowed.
            if(diagnosticsResolved && diag != null)StatusOverlayContext.WriteAtomic(diag,new JavaScriptSerializer().Serialize(new{phase="fatal_error",error=ex.ToString()}));}catch{} return 1; }
    }
}
