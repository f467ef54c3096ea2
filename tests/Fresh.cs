using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using BepInEx.Logging;
using LanternPeddler;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs a test body in a fresh load of the host and the plug-in, so each test starts as a new
/// process would: no statics and no patches left from another test. The body must capture nothing.</summary>
static class Fresh
{
    public static void Run(Action body)
    {
        var alc = new Context();
        var m = alc.LoadFromAssemblyPath(typeof(Fresh).Assembly.Location).ManifestModule.ResolveMethod(body.Method.MetadataToken);
        var output = Console.Out;
        if (Environment.GetEnvironmentVariable("LP_SHOW") == null) Console.SetOut(TextWriter.Null);
        try { m.Invoke(m.IsStatic ? null : Activator.CreateInstance(m.DeclaringType!, true), null); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException!).Throw(); }
        finally { Console.SetOut(output); }
    }

    private sealed class Context : AssemblyLoadContext
    {
        protected override Assembly Load(AssemblyName n)
        {
            // Harmony and its helpers stay shared: the patches they hold are on the other loads' methods.
            return n.Name is "StandIn" or "LanternPeddler" or "Tests" ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, n.Name + ".dll")) : null;
        }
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
