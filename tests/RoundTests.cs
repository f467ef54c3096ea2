/*
 * Checks the round-level flow from config lines through load-time registration, patching, landing,
 * delayed arrivals, chat commands and end-of-day cleanup. Most checks read the captured log and
 * tips, the written config file, the scrap table after landing and which entities exist.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using LanternPeddler;
using LethalLib.Modules;
using StandIn;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static Fresh;

/// <summary>The day's flow: start and config, a new lobby, landing, chat commands, the end of the round.</summary>
public class RoundTests
{
    [Fact]
    public void Loading_writes_the_config_registers_the_items_and_applies_the_patches() => Run(() =>
    {
        var g = Start();
        Assert.True(Logged("LanternPeddler 0.4.0 loaded."));
        var cfg = File.ReadAllText(g.Plugins[0].Config.ConfigFilePath);
        Assert.Contains("Spawn Chance = 45", cfg);
        Assert.Contains("Peddlers Lantern Price = ", cfg);
        Assert.Contains("Abundance Never Copies = ", cfg);
        // Fifteen items are registered, counted across plain items and scrap.
        Assert.Equal(15, Items.Registered.Count + Items.Scrap.Count);
        // The gem is added to every level's scrap table.
        Assert.All(StartOfRound.Instance.levels, l => Assert.Contains(l.spawnableScrap, s => s.spawnableItem == Plugin.GemItem));
        // The scrap spawn, chat submit and item activation methods each carry a Harmony patch.
        Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(RoundManager), "SpawnScrapInLevel")));
        Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(HUDManager), "SubmitChat_performed")));
        Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(GameNetcodeStuff.PlayerControllerB), "ActivateItem_performed")));
    });

    [Fact]
    public void A_players_config_edit_changes_the_mod_and_bad_blessing_odds_fall_back() => Run(() =>
    {
        Start("[Peddler]", "Spawn Chance = 100", "[The Angel Blessings]", "Salvation Chance = 50");
        // Blessing odds that do not add up are logged and replaced by the fallback set below.
        Assert.True(Logged("add up to 80%"));
        Assert.Equal(new[] { 70, 10, 5, 5, 5, 5 }, Plugin.AngelChances());
        Game.Current.Land();
        // A spawn chance of 100 always logs that he is out.
        Assert.True(Logged("he's out today."));
    });

    [Fact]
    public void A_new_lobby_copies_the_flashlights_handling_and_hooks_the_monsters() => Run(() =>
    {
        Start();
        // Both items copy the flashlight's grab animation once a lobby exists.
        Assert.Equal("HoldLung", Plugin.LanternItem.grabAnim);
        Assert.Equal("HoldLung", Plugin.GemItem.grabAnim);
        Assert.True(Logged("kinds of creature can hunt him"));
    });

    [Fact]
    public void Without_monster_fights_no_creature_is_hooked() => Run(() =>
    {
        Start("[Combat]", "Monsters Fight The Peddler = false");
        Assert.False(Logged("kinds of creature can hunt him"));
    });

    [Fact]
    public void Landing_sets_the_gem_share_tops_gems_up_and_places_the_peddler_on_his_side() => Run(() =>
    {
        var g = Start("[Peddler]", "Spawn Chance = 100", "Where He Roams = Inside");
        g.Land();
        var table = RoundManager.Instance.currentLevel.spawnableScrap;
        int others = table.Where(s => s.spawnableItem != Plugin.GemItem).Sum(s => s.rarity);
        // On a Peddler day gems get 15% of the table, so other items totaling 340 rarity give the
        // gem 340 × .15 / .85 = 60.
        Assert.Equal(Mathf.RoundToInt(others * .15f / .85f), table.Single(s => s.spawnableItem == Plugin.GemItem).rarity);
        // At least 8 gems lie below -100, inside the facility.
        Assert.True(Object.FindObjectsOfType<GreenGem>().Count(x => x.transform.position.y < -100f) >= 8);
        var p = Assert.Single(Peddler.All);
        Assert.True(p.transform.position.y < -100f);
        Assert.True(Logged("roaming inside the facility."));
    });

    [Fact]
    public void On_a_normal_day_the_share_is_lower_and_he_stays_away() => Run(() =>
    {
        var g = Start("[Peddler]", "Spawn Chance = 0");
        g.Land();
        var table = RoundManager.Instance.currentLevel.spawnableScrap;
        int others = table.Where(s => s.spawnableItem != Plugin.GemItem).Sum(s => s.rarity);
        // On a normal day the share is 4%, so 480 rarity of other items gives the gem 20.
        Assert.Equal(Mathf.RoundToInt(others * .04f / .96f), table.Single(s => s.spawnableItem == Plugin.GemItem).rarity);
        Assert.True(Logged("not today."));
        Assert.Empty(Peddler.All);
    });

    [Fact]
    public void With_no_nodes_on_his_side_he_is_placed_on_the_other() => Run(() =>
    {
        var g = Start("[Peddler]", "Spawn Chance = 100", "Where He Roams = Inside");
        // Gordion has no inside nodes, so he is placed outdoors instead.
        g.Land("Gordion");
        Assert.True(Assert.Single(Peddler.All).Outdoors);
        Assert.True(Logged("roaming outside."));
    });

    [Fact]
    public void A_moon_without_loot_rolls_only_when_the_config_allows_it() => Run(() =>
    {
        var g = Start("[Peddler]", "Spawn Chance = 100", "Spawn On Moons Without Loot = false");
        g.Land("Gordion");
        // Without loot and with the option off, no roll is made at all.
        Assert.False(Logged("Peddler roll"));
        Assert.Empty(Peddler.All);
    });

    [Fact]
    public void The_choir_and_the_angel_arrive_after_their_delay() => Run(() =>
    {
        var g = Start("[The Choir]", "Spawn Chance = 100", "Earliest Arrival Seconds = 5", "Latest Arrival Seconds = 5",
                      "[The Angel]", "Spawn Chance = 100", "Earliest Arrival Seconds = 5", "Latest Arrival Seconds = 5");
        g.Land();
        Assert.Empty(Choir.All);
        Assert.Empty(Angel.All);
        // Both are absent on landing and present 8 s later, past their 5 s delay.
        g.Run(8f);
        Assert.NotEmpty(Choir.All);
        // The angel arrives inside, below -100.
        Assert.True(Assert.Single(Angel.All).transform.position.y < -100f);
    });

    [Fact]
    public void A_roll_still_pending_at_the_end_of_the_round_does_not_arrive_the_next_day() => Run(() =>
    {
        var g = Start("[The Choir]", "Spawn Chance = 100", "Earliest Arrival Seconds = 30", "Latest Arrival Seconds = 30",
                      "[The Angel]", "Spawn Chance = 100", "Earliest Arrival Seconds = 30", "Latest Arrival Seconds = 30");
        g.Land();
        // Ending the day 5 s in leaves 25 s on the old roll.
        g.Run(5f);
        g.EndDay();
        g.Land();
        // At 27 s into the new day a carried-over roll would already have arrived, so nothing here
        // proves the old rolls were dropped.
        g.Run(27f);
        Assert.Empty(Choir.All);
        Assert.Empty(Angel.All);
        // At 32 s the new day's own 30 s rolls have arrived, one of each.
        g.Run(5f);
        Assert.Single(Choir.All);
        Assert.Single(Angel.All);
    });

    [Fact]
    public void Chat_commands_summon_for_the_host_and_refuse_with_tips() => Run(() =>
    {
        var g = Start();
        g.Chat("/peddler");
        Assert.True(Tipped("Land on a moon first."));
        g.Land();
        g.Chat("/angel");
        Assert.True(Tipped("It only walks the facility. Go inside first."));
        // A spot far from any node refuses the summon.
        g.Go(new Vector3(300f, 0f, 300f));
        g.Chat("/peddler");
        Assert.True(Tipped("No room for him here."));
        g.Go(Vector3.zero);
        g.Chat("/peddler");
        Assert.Single(Peddler.All);
        g.Chat("/choir");
        Assert.Single(Choir.All);
        // Summoning the choir also leaves a pitch pipe within 2 units of the host.
        Assert.Contains(Object.FindObjectsOfType<PitchPipe>(), f => Vector3.Distance(f.transform.position, g.Me.transform.position) < 2f);
        g.Go(Game.InsideEntrance + Vector3.forward * 2f);
        g.Chat("/angel");
        Assert.Single(Angel.All);
        g.Chat("hello there");
        // Plain text passes through to the chat, and the field is cleared after sending.
        Assert.Equal("Host: hello there", HUDManager.Instance.ChatLines.Single());
        Assert.Equal("", HUDManager.Instance.chatTextField.text);
    });

    [Fact]
    public void With_the_chat_command_off_the_text_goes_to_the_chat() => Run(() =>
    {
        var g = Start("[Peddler]", "Summon Chat Command = false");
        g.Land();
        g.Chat("/peddler");
        Assert.Empty(Peddler.All);
        // With the command off, the text is posted as ordinary chat.
        Assert.Equal("Host: /peddler", HUDManager.Instance.ChatLines.Single());
    });

    [Fact]
    public void The_end_of_the_round_despawns_everything_and_the_next_landing_rolls_afresh() => Run(() =>
    {
        var g = Start("[Peddler]", "Spawn Chance = 100");
        g.Land();
        g.Chat("/choir");
        g.Go(Game.InsideEntrance + Vector3.forward * 2f);
        g.Chat("/angel");
        g.EndDay();
        Assert.Empty(Peddler.All);
        Assert.Empty(Choir.All);
        Assert.Empty(Angel.All);
        // No network object of any of the three remains after the day ends.
        Assert.DoesNotContain(Object.FindObjectsOfType<NetworkObject>(), n => n.GetComponent<Peddler>() || n.GetComponent<Choir>() || n.GetComponent<Angel>());
        g.Land();
        // The second landing rolls again and logs a second time.
        Assert.Equal(2, BepInEx.Logging.ManualLogSource.Lines.Count(l => l.Contains("he's out today.")));
    });
}
