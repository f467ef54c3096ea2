// The start: boots the stand-in host, loads the plug-in from its assembly as the mod loader would,
// opens a lobby, then reads one command a line from standard input and prints what the player sees.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine;

// Seeds Unity's random generator, boots the host with the config folder and the plug-in assembly
// found beside the executable, opens a lobby and runs one step of time. It then reads standard
// input a line at a time. Each non-blank line is echoed, split into a lowercased verb, its
// remaining words and the raw remainder, and handed to Commands.Do. The loop ends at end of input
// or when Do returns false, and any exception a command throws is printed while the loop goes on.
var dir = AppContext.BaseDirectory;
// The seed is taken only when --seed is the first argument, so "--seed 42" gives 42 and anything
// else falls back to the tick count; a non-numeric value after --seed throws before the host
// boots.
var seed = args.Length > 1 && args[0] == "--seed" ? int.Parse(args[1]) : Environment.TickCount;
UnityEngine.Random.InitState(seed);
var game = Game.Boot(Path.Combine(dir, "config"), Assembly.LoadFrom(Path.Combine(dir, "LanternPeddler.dll")));
game.StartLobby();
game.Run(Time.Step);
Console.WriteLine("Type a command (look, land, go, chat, wait, ... quit).");

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    // The remainder keeps its inner spacing, so "chat hi   there" gives rest "hi   there" while
    // the words are just hi and there.
    var rest = line.Trim().Substring(words[0].Length).Trim();
    Console.WriteLine("> " + line.Trim());
    try
    {
        if (!Commands.Do(game, words[0].ToLowerInvariant(), words.Skip(1).ToArray(), rest)) break;
    }
    catch (Exception e) { Console.WriteLine("That didn't work: " + e.Message); }
}

static class Commands
{
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns false only for quit. Commands that break fall through to one Time.Step at the end,
    /// while those that return early skip it; wait and land run their own time instead.
    /// </summary>
    public static bool Do(Game game, string cmd, string[] a, string rest)
    {
        var me = game.Me;
        switch (cmd)
        {
            case "quit": return false;
            case "look": Console.WriteLine(game.Look()); return true;
            // A missing number throws here, and the caller prints it as "That didn't work".
            case "wait": game.Run(F(a[0])); return true;
            case "land": game.Land(a.Length > 0 ? rest : null); game.Run(Time.Step); return true;
            case "endday": game.EndDay(); return true;
            case "chat": game.Chat(rest); return true;
            case "go":
                // Exactly three words are read as coordinates; anything else is looked up by name,
                // so "go 1 2" searches for "1 2".
                Vector3? to = a.Length == 3 ? new Vector3(F(a[0]), F(a[1]), F(a[2])) : game.Find(rest);
                if (to == null) { Console.WriteLine("Nothing called " + rest + " here."); return true; }
                game.Go(to.Value);
                Console.WriteLine("You are " + Game.Where(me.transform.position) + ".");
                break;
            case "grab":
                var g = UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
                    .Where(x => !x.isHeld && x.itemProperties.itemName.IndexOf(rest, StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(x => Vector3.Distance(x.transform.position, me.transform.position)).FirstOrDefault();
                // Only the nearest name match, a case-insensitive substring, is checked against
                // reach, which is GrabDistance plus one, so 4 units with the default of 3.
                if (g == null || Vector3.Distance(g.transform.position, me.transform.position) > GameNetcodeStuff.PlayerControllerB.GrabDistance + 1f)
                    Console.WriteLine("No " + rest + " within reach.");
                else Console.WriteLine(game.Grab(g) ? "You pick up the " + g.itemProperties.itemName + "." : "You can't pick that up.");
                break;
            case "slot":   // the switch input, a slot at a time, until it reaches the one asked for
                // The 1-based slot becomes the 0-based n, and at most four switches are made, so a
                // blocked player or an out-of-range slot (slot 9 gives n = 8) leaves after four
                // steps; a free player then lands back on the starting slot.
                for (int i = 0, n = int.Parse(a[0]) - 1; i < 4 && me.currentItemSlot != n; i++) me.SwitchItem_performed(default);
                break;
            case "use": me.ActivateItem_performed(default); break;
            case "q": me.ItemSecondaryUse_performed(default); break;
            case "e": me.ItemTertiaryUse_performed(default); break;
            case "drop": me.Discard_performed(default); break;
            case "interact": game.Press("e"); break;
            case "key":
                if (a.Length == 0 || a[0].ToLowerInvariant() is not ("e" or "esc" or "tab")) { Console.WriteLine("Keys: e, esc, tab."); return true; }
                game.Press(a[0].ToLowerInvariant());
                break;
            case "screen":
                string last = null;
                foreach (var d in GUI.LastFrame.Where(d => !string.IsNullOrEmpty(d.Text) || d.Kind == "button"))
                {
                    if (d.Kind == "label" && d.Text == last) continue;   // a label's drop shadow
                    Console.WriteLine($"  {d.Kind} [{d.Rect.x:0},{d.Rect.y:0} {d.Rect.width:0}x{d.Rect.height:0}] {d.Text}");
                    last = d.Kind == "label" ? d.Text : null;
                }
                if (GUI.LastFrame.Count == 0) Console.WriteLine("  (nothing on screen)");
                return true;
            case "click": game.Click(new Vector2(F(a[0]), F(a[1]))); break;
            case "drag": game.Drag(new Vector2(F(a[0]), F(a[1])), new Vector2(F(a[2]), F(a[3]))); break;
            case "hit": Console.WriteLine(game.Hit(rest) ? "You swing your shovel at the " + rest + "." : "Nothing called " + rest + " to hit here."); break;
            case "spawn": Console.WriteLine(game.Spawn(rest) is { } e ? "A " + e.enemyType.enemyName + " appears." : "No creature called " + rest + "."); break;
            case "die": game.Players[int.Parse(a[0])].KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown); break;
            default: Console.WriteLine("Unknown command: " + cmd); return true;
        }
        game.Run(Time.Step);
        return true;
    }
}
