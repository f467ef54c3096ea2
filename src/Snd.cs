using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using BepInEx.Configuration;

namespace LanternPeddler;

/// <summary>
/// Clips from the bundle by name, with built-in fallbacks.
/// </summary>
internal static class Snd
{
    internal static AudioClip Get(string name, AudioClip fallback)
    {
        var c = Bundle.Clip(name);
        return c != null ? c : fallback;
    }

    private static AudioClip Pick(string prefix, int count, AudioClip fallback)
        => Get(prefix + Random.Range(0, count), fallback);

    internal static AudioClip Mutter() => Pick("mutter", 6, Art.Mutter(Random.Range(0, 4)));
    internal static AudioClip Greet() => Pick("greet", 2, Art.Chime());
    internal static AudioClip Step() => Pick("step", 4, Art.Knock());
    /// <summary>
    /// May return null when the bundle has no jingle clips.
    /// </summary>
    internal static AudioClip Jingle() => Pick("jingle", 3, null); // null: trade falls back to Mutter

    // Every other opening plays the boop, if the bundle has one; otherwise the bell.
    private static int _openTurn;
    internal static AudioClip ShopOpen()
    {
        // Counts every call; odd calls always get "open", even calls try "open_boop" first.
        _openTurn++;
        var c = _openTurn % 2 == 0 ? Bundle.Clip("open_boop") : null;
        return c != null ? c : Get("open", Art.Chime());
    }
}
