/*
 * Pure decisions for the overlay, with no state beyond fixed tables: whether a process is still
 * the expected owner, whether a state file belongs to that owner's run, whether a window may show
 * the badge, whether an exe counts as a game, which paths diagnostics may overwrite, and the
 * badge's DPI-scaled margin and top-right position. Eligible needs RecognizedGame's answer, and
 * Fits should be checked before Position is used.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

internal static class OverlayRules {
    /// <summary>
    /// Compared by file name and case-insensitively, and only after the configured list, so listing
    /// a browser there makes it a game.
    /// </summary>
    private static readonly string[] NonGames = {"chrome.exe","msedge.exe","firefox.exe","opera.exe","brave.exe","iexplore.exe","chatgpt.exe","discord.exe","slack.exe","teams.exe","telegram.exe","explorer.exe","dwm.exe","python.exe","pythonw.exe","java.exe","javaw.exe","code.exe","devenv.exe","cmd.exe","powershell.exe"};
    /// <summary>
    /// Compared with lowercased folder names, so entries must stay lowercase.
    /// </summary>
    private static readonly string[] UtilityFolders = {"tools","redist","_commonredist","commonredist","directx","vcredist","installer","installers","support"};
    /// <summary>
    /// Each root is a run of adjacent lowercase folders; steamapps must be directly followed by
    /// common.
    /// </summary>
    private static readonly string[][] Libraries = {new[]{"steamapps","common"},new[]{"epic games"},new[]{"gog games"},new[]{"xboxgames"},new[]{"riot games"}};
    // Installers, uninstallers and crash reporters stay hidden even when they are listed as games.
    private static readonly Regex Utility = new Regex(@"^(setup|install|unins|dxsetup)|crash(handler|report|pad)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Both must agree: a new process with the same path but another creation time does not match.
    /// </summary>
    internal static bool OwnerMatches(string path,long creation,string expected,long expectedCreation){ return creation==expectedCreation && StatusOverlayContext.SamePath(path,expected); }
    /// <summary>
    /// A state file written at the owner's creation time or later counts; an equal time is current.
    /// </summary>
    internal static bool CurrentGeneration(long stateWrite,long ownerCreation){ return stateWrite>=ownerCreation; }
    internal static bool Eligible(bool foreground,bool visible,bool minimized,bool cloaked,bool ownUi,bool game,Rectangle client){ return foreground && visible && !minimized && !cloaked && !ownUi && game && client.Width>0 && client.Height>0; }
    internal static bool RecognizedGame(string exe,string windowClass,HashSet<string> configured){
        // Paths are split on both separators, so Windows paths work on any system.
        string[] parts=exe.Split(new[]{'\\','/'},StringSplitOptions.RemoveEmptyEntries); if(parts.Length==0) return false;
        string name=parts[parts.Length-1];
        if(Utility.IsMatch(name)) return false;
        // Case sensitivity here comes from the comparer the caller gave the set.
        if(configured.Contains(name)) return true;
        if(NonGames.Contains(name,StringComparer.OrdinalIgnoreCase)) return false;
        // Example: C:\Lib\steamapps\common\Foo\bin\foo.exe gives folders c:, lib, steamapps,
        // common, foo, bin; the root matches at 2 with foo and bin after it, neither a utility
        // folder, so true. With redist in place of bin it is false, and an exe directly in common
        // is false because the loop needs a folder after the root.
        string[] folders=parts.Take(parts.Length-1).Select(p=>p.ToLowerInvariant()).ToArray();
        // The window class alone never makes a game: the exe must sit in a game's own folder
        // below a library root, and not in a utility folder there.
        foreach(string[] root in Libraries) for(int i=0;i+root.Length<folders.Length;i++)
            if(folders.Skip(i).Take(root.Length).SequenceEqual(root)) return !folders.Skip(i+root.Length).Any(f=>UtilityFolders.Contains(f));
        // Reached when no library root with a game folder below it appears in the path.
        return false;
    }
    internal static bool DiagnosticPathAllowed(string diagnostic,string stateFile,string exe){
        string dir=Path.GetDirectoryName(stateFile);
        // Every input sits beside the state file except the exe, so one directory holds all of
        // them.
        string[] inputs={stateFile,exe,Path.Combine(dir,"settings.json"),Path.Combine(dir,"overlay-games.json"),Path.Combine(dir,"TriggerPulse.exe"),Path.Combine(dir,"assets","calrafen-labs-official-logo-transparent-4k.png")};
        // Diagnostics may not target any input; passing the state file itself is refused, which
        // the exe test relies on.
        return !inputs.Any(input=>StatusOverlayContext.SamePath(diagnostic,input));
    }
    /// <summary>
    /// Right is exclusive, so Right-1 is the last column: {0,0,800,600} gives (799,0,1,1).
    /// </summary>
    internal static Rectangle DpiProbe(Rectangle target){ return new Rectangle(target.Right-1,target.Top,1,1); }
    /// <summary>
    /// Text and DPI together key the raster, e.g. "ON@96", so a change in either needs a new one.
    /// </summary>
    internal static string RasterKey(string text,uint dpi){ return text+"@"+dpi; }
    /// <summary>
    /// 10 pixels at 96 DPI, scaled: 144 gives 15; 120 gives 12.5, which Math.Round's default
    /// to-even rounding makes 12.
    /// </summary>
    private static int Margin(uint dpi){ return Math.Max(1,(int)Math.Round(10.0*dpi/96.0)); }
    /// <summary>
    /// The margin is a long so width plus twice the margin is summed without int overflow; at 96
    /// DPI a 447-wide badge needs a client at least 467 wide.
    /// </summary>
    internal static bool Fits(Rectangle client,Size size,uint dpi){ long m=Margin(dpi); return size.Width+2*m<=client.Width && size.Height+2*m<=client.Height; }
    /// <summary>
    /// Top-right corner inset by the margin on both sides it touches.
    /// </summary>
    internal static Rectangle Position(Rectangle client,Size size,uint dpi){ int m=Margin(dpi); return new Rectangle(client.Right-m-size.Width,client.Top+m,size.Width,size.Height); }
}
