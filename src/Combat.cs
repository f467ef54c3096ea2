using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LanternPeddler;

/// <summary>
/// Things that hunt the Peddler, and how he is hurt.
///
/// The hunting is one Harmony postfix on every override of EnemyAI.DoAIInterval: a
/// creature set on a Peddler has its search stopped and is steered toward him each
/// interval, as long as he is alive, not leaving, and fights are enabled.
/// </summary>
internal static class Combat
{
    private static readonly Dictionary<EnemyAI, Peddler> Hunters = new Dictionary<EnemyAI, Peddler>();
    private static bool _patched;

    // Creatures that are never counted as hostile to him.
    private static readonly HashSet<string> Passive = new HashSet<string>
    {
        "DocileLocustBeesAI",  // Roaming locusts
        "DoublewingAI",        // Manticoil
        "FlowerSnakeEnemy",    // Tulip Snake
        "RedLocustBees",       // Circuit Bees
        "ButlerBeesEnemyAI",   // Mask Hornets
        "ButlerEnemyAI",       // Butler
        "PufferAI",            // Spore Lizard
        "DressGirlAI",         // Ghost Girl
        "CentipedeAI",         // Snare Flea
        "HoarderBugAI",        // Hoarding Bug
        "LassoManAI",          // Lasso Man
        "HerobrineAI",         // Herobrine
        "GiantKiwiAI",         // Giant Sapsucker
    };

    // These kill him with one bite.
    private static readonly HashSet<string> Deadly = new HashSet<string>
    {
        "ForestGiantAI",       // Forest Keeper
        "RadMechAI",           // Old Bird
        "SandWormAI",          // Earth Leviathan
        "JesterAI",            // Jester
        "CaveDwellerAI",       // Maneater
    };

    /// <summary>Can this thing hurt him at all.</summary>
    internal static bool Hostile(EnemyAI e)
    {
        if (e == null || e.isEnemyDead || e.enemyType == null || !e.gameObject.activeInHierarchy) return false;
        string type = e.GetType().Name;
        if (Passive.Contains(type)) return false;
        if (e.enemyType.isDaytimeEnemy) return false;
        // Herobrine is also excluded by display name, for cases where its AI type name differs.
        if ((e.enemyType.enemyName ?? string.Empty).IndexOf("herobrine", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        // Jester state 2 is assumed to be the cranked, hunting state.
        if (type == "JesterAI" && e.currentBehaviourStateIndex != 2) return false; // only the cranking one is hostile
        return true;
    }

    /// <summary>How close enough to the Peddler to hurt him: each creature's own reach.</summary>
    internal static float Reach(EnemyAI e)
    {
        string type = e.GetType().Name;
        if (type == "ForestGiantAI" || type == "RadMechAI") return 4.0f;
        if (type == "SandWormAI") return 6.0f;
        if (type == "MouthDogAI") return 2.4f;
        return 1.9f;
    }

    /// <summary>Damage for one bite, scaled by how dangerous the thing is.</summary>
    internal static int Bite(EnemyAI e)
    {
        if (Deadly.Contains(e.GetType().Name)) return 9999;
        float power = e.enemyType != null ? e.enemyType.PowerLevel : 1f;
        // For example, power 2 gives 12 + 28 = 40, and the result always stays within 10–70.
        // Deadly kinds return 9999 instead.
        return Mathf.Clamp(Mathf.RoundToInt(12f + power * 14f), 10, 70);
    }

    /// <summary>Set this creature on a Peddler.</summary>
    internal static void Hunt(EnemyAI e, Peddler p) { Hunters[e] = p; }

    internal static void Unhunt(EnemyAI e, Peddler p)
    {
        // The entry is removed only if this Peddler still owns it, so it does not undo a newer
        // Hunt aimed at another Peddler.
        if (e != null && Hunters.TryGetValue(e, out Peddler who) && who == p) Hunters.Remove(e);
    }

    internal static void Forget(Peddler p)
    {
        List<EnemyAI> gone = new List<EnemyAI>();
        // Destroyed Unity objects compare equal to null, so stale entries are swept here too. They
        // are removed after the loop so the dictionary is not changed while it is being
        // enumerated.
        foreach (var kv in Hunters) if (kv.Value == p || kv.Value == null || kv.Key == null) gone.Add(kv.Key);
        foreach (EnemyAI e in gone) Hunters.Remove(e);
    }

    internal static void Clear() { Hunters.Clear(); }

    /// <summary>Patch DoAIInterval once for every subclass that overrides it.</summary>
    internal static void EnsurePatched()
    {
        if (_patched) return;
        _patched = true;
        Harmony h = new Harmony("pelmetix.lanternpeddler.combat");
        // This runs last, so it overrides whatever targeting the creature's own AI just chose.
        HarmonyMethod after = new HarmonyMethod(typeof(Combat), nameof(AfterAI)) { priority = Priority.Last };
        int found = 0;
        foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types; }
            catch { continue; }
            if (types == null) continue;
            foreach (Type t in types)
            {
                if (t == null || (t != typeof(EnemyAI) && !t.IsSubclassOf(typeof(EnemyAI)))) continue;
                MethodInfo m;
                try
                {
                    // DeclaredOnly patches each override once, and inherited bodies are not
                    // patched again through subclasses.
                    m = t.GetMethod("DoAIInterval", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                catch { continue; }
                if (m == null || m.IsAbstract) continue;
                try { h.Patch(m, postfix: after); found++; }
                catch (Exception ex) { Plugin.Log.LogDebug($"Could not hook {t.Name}: {ex.Message}"); }
            }
        }
        Plugin.Log.LogInfo($"Peddler combat: {found} kinds of creature can hunt him.");
    }

    private static void AfterAI(EnemyAI __instance)
    {
        try
        {
            if (__instance == null || !Hunters.TryGetValue(__instance, out Peddler me)) return;
            if (me == null || me.Dead || me.Leaving || !Plugin.Fights.Value) { Hunters.Remove(__instance); return; }
            // Only the owner moves the creature, so other clients leave the networked navigation
            // alone.
            if (!__instance.IsOwner || __instance.isEnemyDead || __instance.stunNormalizedTimer > 0) return;
            if (__instance.currentSearch != null && __instance.currentSearch.inProgress) __instance.StopSearch(__instance.currentSearch, false);
            __instance.movingTowardsTargetPlayer = false;
            __instance.moveTowardsDestination = true;
            __instance.SetDestinationToPosition(me.transform.position);
            // The agent is also set directly when it is on the navmesh, so the path changes this
            // interval.
            if (__instance.agent != null && __instance.agent.enabled && __instance.agent.isOnNavMesh) __instance.agent.SetDestination(me.transform.position);
        }
        catch { }
    }
}
