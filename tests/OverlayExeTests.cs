/*
 * Shared helpers for launching the built overlay under mono, making unique temp folders, waiting
 * for exit and reading its JSON files into dictionaries; the live tests reuse them. Two tests
 * check exit codes and which files appear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

// Runs the built overlay with mono, as a user starts it.
public class OverlayExeTests {
    internal static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TriggerPulseOverlay.exe");
    internal static string TempDir(){ string dir = Path.Combine(Path.GetTempPath(), "overlay-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }
    internal static Process Start(string exe, params string[] args){
        // Wraps the exe and each argument in double quotes so paths with spaces stay whole.
        var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""))) { UseShellExecute = false };
        return Process.Start(info);
    }
    /// <summary>
    /// ExitCode is read only after WaitForExit succeeds within 60 seconds; a timeout fails the
    /// test.
    /// </summary>
    internal static int Run(params string[] args){ using(var p = Start(Exe, args)){ Assert.True(p.WaitForExit(60000), "overlay did not end"); return p.ExitCode; } }
    internal static Dictionary<string, object> Json(string path){ return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path)); }

    [Fact]
    public void SelfTestPassesAndWritesItsReportBesideTheStateFile(){
        string dir = TempDir();
        Assert.Equal(0, Run("--self-test", "--state", Path.Combine(dir, "runtime-state.json")));
        Assert.Equal("self_test_pass", Json(Path.Combine(dir, "overlay-self-test.json"))["phase"]);
    }

    [Fact]
    public void CommandLineMistakesExitWithOneAndWriteNoDiagnostics(){
        string dir = TempDir(), state = Path.Combine(dir, "runtime-state.json");
        Assert.Equal(1, Run("--state", state, "--colour=red"));
        // The diagnostics path equals the state file, which OverlayRules.DiagnosticPathAllowed
        // refuses.
        Assert.Equal(1, Run("--self-test", "--state", state, "--diagnostics=" + state));
        // An empty folder proves neither rejected run wrote a report or state file.
        Assert.Empty(Directory.GetFileSystemEntries(dir));
    }
}
