using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using BepInEx.Logging;
using LanternPeddler;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs a test body in a process of its own, so each test starts as the game does: no statics
/// and no patches left from another test. The body must capture nothing.</summary>
static class Fresh
{
    public static void Run(Action body)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { typeof(Fresh).Assembly.Location, "--fresh", body.Method.MetadataToken.ToString() }) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (Environment.GetEnvironmentVariable("LP_SHOW") != null) Console.WriteLine(output.Result);
        if (p.ExitCode != 0) throw new Xunit.Sdk.XunitException(error);
    }

    /// <summary>The child's entry: runs the one test body named by its metadata token.</summary>
    public static int Main(string[] args)
    {
        if (args.Length < 2 || args[0] != "--fresh") return 2;
        var m = typeof(Fresh).Assembly.ManifestModule.ResolveMethod(int.Parse(args[1]))!;
        try { m.Invoke(m.IsStatic ? null : Activator.CreateInstance(m.DeclaringType!, true), null); return 0; }
        catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); return 1; }
    }

    /// <summary>Boots the game with the plug-in (its config in a new folder, with these lines written
    /// first as a player's edit), opens a lobby and runs a frame.</summary>
    public static Game Start(params string[] config)
    {
        var dir = Directory.CreateTempSubdirectory("lp").FullName;
        if (config.Length > 0) File.WriteAllLines(Path.Combine(dir, Plugin.Guid + ".cfg"), config);
        UnityEngine.Random.InitState(7);
        var g = Game.Boot(dir, typeof(Plugin).Assembly);
        g.StartLobby();
        g.Run(Time.Step);
        return g;
    }

    public static bool Logged(string text) => ManualLogSource.Lines.Any(l => l.Contains(text));
    public static bool Tipped(string text) => HUDManager.Instance.Tips.Any(t => (t.header + ": " + t.body).Contains(text));
}
