/*
 * Runs the overlay end to end: a start script launched with RUN_DIR and OVERLAY_BIN prints process
 * ids, then the test changes the runtime state, window focus and configured game list in turn,
 * waiting each time for overlay-state.json to report the expected phase. Focus is moved with
 * xdotool, and process exit is checked through /proc, so the test needs Linux with an X display.
 * Killing the owner must end the overlay too.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Runs the overlay live through stubs/start.sh, as the README's start command does, on the X
// display that the test command provides.
public class LiveOverlayTests {
    /// <summary>
    /// Walks up from the test binary's folder until one holds a stubs folder.
    /// </summary>
    private static string Root(){ string dir = AppDomain.CurrentDomain.BaseDirectory; while(!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir); return dir; }
    private static string Sh(string file, string args, string runDir = null){
        var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
        // The environment variables are set only for the start script, which is the only caller
        // that passes a run folder.
        if(runDir != null){ info.EnvironmentVariables["RUN_DIR"] = runDir; info.EnvironmentVariables["OVERLAY_BIN"] = AppDomain.CurrentDomain.BaseDirectory; }
        // All output is read before WaitForExit so a full pipe cannot stall the child; a non-zero
        // exit fails the test.
        using(var p = Process.Start(info)){ string output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); Assert.Equal(0, p.ExitCode); return output; }
    }
    /// <summary>
    /// The name is an anchored regex, so callers escape the dot; --sync waits until such a window
    /// exists, and head picks the first.
    /// </summary>
    private static void Focus(string title){ Sh("bash", "-c \"xdotool windowfocus $(xdotool search --sync --name '^" + title + "$' | head -n 1)\""); }
    private static Dictionary<string, object> Until(string dir, Func<Dictionary<string, object>, bool> done){
        Dictionary<string, object> last = null;
        // Polls every 100 ms for up to 30 seconds; an IOException on a read just waits for the
        // next poll.
        for(var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 30; Thread.Sleep(100)){
            try { last = OverlayExeTests.Json(Path.Combine(dir, "overlay-state.json")); if(done(last)) return last; } catch(IOException){ }
        }
        throw new Xunit.Sdk.XunitException("diagnostics never reached the wanted state; last: " + (last == null ? "none" : string.Join(", ", last)));
    }
    private static int Rect(Dictionary<string, object> value, string rect, string field){ return (int)((Dictionary<string, object>)value[rect])[field]; }

    [Fact]
    public void BadgeFollowsStateFocusAndGameListAndEndsWithTheOwner(){
        string dir = OverlayExeTests.TempDir(), output = Sh("bash", "\"" + Path.Combine(Root(), "stubs", "start.sh") + "\"", dir);
        var pids = new Dictionary<string, int>();
        // Parses the text after the last owner= as space-separated key=value pairs, e.g. owner=123
        // overlay=456.
        foreach(string pair in output.Substring(output.LastIndexOf("owner=")).Split(' ')) pids[pair.Split('=')[0]] = int.Parse(pair.Split('=')[1]);
        Process other = null;
        try {
            var shown = Until(dir, d => (string)d["phase"] == "visible");
            Assert.EndsWith("ON²", (string)shown["text"]);
            Assert.Equal(96, (int)shown["dpi"]);
            // Badge 447 by 277 at 96 DPI, inset 10 from the client's top-right corner, matching
            // OverlayRules.Position.
            Assert.Equal(new[]{ Rect(shown, "client_rect", "x") + Rect(shown, "client_rect", "width") - 10 - 447, Rect(shown, "client_rect", "y") + 10, 447, 277 },
                new[]{ Rect(shown, "overlay_rect", "x"), Rect(shown, "overlay_rect", "y"), Rect(shown, "overlay_rect", "width"), Rect(shown, "overlay_rect", "height") });
            File.WriteAllText(Path.Combine(dir, "runtime-state.json"), "{\"enabled\":true,\"output_active\":false,\"connected\":true,\"selected_profile\":2}");
            Until(dir, d => (string)d["phase"] == "visible" && ((string)d["text"]).EndsWith("OFF"));
            // Focus moves to a window that is not a recognized game, so the badge must hide.
            Focus("TriggerPulse\\.exe");
            Until(dir, d => (string)d["phase"] == "hidden_not_foreground_game");
            // The copy sits outside any library folder, so RecognizedGame rejects it until
            // overlay-games.json lists it.
            Directory.CreateDirectory(Path.Combine(dir, "other")); File.Copy(Path.Combine(dir, "TriggerPulse.exe"), Path.Combine(dir, "other", "mygame.exe"));
            other = OverlayExeTests.Start(Path.Combine(dir, "other", "mygame.exe"));
            Focus("mygame\\.exe");
            Until(dir, d => ((string)d["target_exe"]).EndsWith("mygame.exe") && (string)d["phase"] == "hidden_not_foreground_game");
            File.WriteAllText(Path.Combine(dir, "overlay-games.json"), "{\"process_names\":[\"mygame.exe\"]}");
            Until(dir, d => ((string)d["target_exe"]).EndsWith("mygame.exe") && (string)d["phase"] == "visible");
            Process.GetProcessById(pids["owner"]).Kill();
            Until(dir, d => (string)d["phase"] == "owner_exited");
            // Allows up to 10 seconds for the overlay to exit on its own after its owner dies.
            for(var clock = Stopwatch.StartNew(); Directory.Exists("/proc/" + pids["overlay"]) && clock.Elapsed.TotalSeconds < 10; ) Thread.Sleep(100);
            Assert.False(Directory.Exists("/proc/" + pids["overlay"]), "overlay still runs after its owner ended");
        } finally {
            // A process already gone throws ArgumentException or InvalidOperationException, which
            // cleanup ignores.
            foreach(int pid in pids.Values) try { Process.GetProcessById(pid).Kill(); } catch(ArgumentException){ } catch(InvalidOperationException){ }
            if(other != null && !other.HasExited) other.Kill();
        }
    }
}
