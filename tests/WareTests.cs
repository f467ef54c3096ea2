/*
 * Drives a simulated game through every ware the plugin sells and checks the world state each one
 * leaves behind. Each test starts a game, sometimes with config lines passed to Start, and often
 * lands on a moon. It then spawns and holds a ware through Hold and fires an input handler such as
 * ActivateItem_performed. Finally it advances time by Time.Step or by whole seconds and asserts on
 * positions, values, tips or remaining objects.
 */
using System.Linq;
using LanternPeddler;
using StandIn;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using static Fresh;

/// <summary>The wares and the Green Gem: each item doing its job in the player's hand.</summary>
public class WareTests
{
    /// <summary>The plug-in spawns the ware at the player's feet, as a purchase does, and the player picks it up.</summary>
    static T Hold<T>(Game g, Item it) where T : GrabbableObject
    {
        // Passing the player's isInsideFactory flag spawns the ware in the same area the player
        // stands in, just as a purchase would.
        Peddler.SpawnItem(it, g.Me.transform.position, g.Me.isInsideFactory);
        g.Run(Time.Step);
        // Takes the nearest unheld T, so earlier copies of the same ware are skipped, whether
        // already carried or dropped elsewhere. First throws if no unheld T exists.
        var w = Object.FindObjectsOfType<T>().Where(x => !x.isHeld).OrderBy(x => Vector3.Distance(x.transform.position, g.Me.transform.position)).First();
        g.Me.Grab(w);
        g.Run(Time.Step);
        return w;
    }

    /// <summary>
    /// Both vectors are flattened onto the horizontal plane before measuring, so only heading
    /// counts and the needle's height relative to the target does not. The result is in degrees
    /// from 0 to 180.
    /// </summary>
    static float Angle(Transform needle, Vector3 to) => Vector3.Angle(Vector3.ProjectOnPlane(needle.forward, Vector3.up), Vector3.ProjectOnPlane(to - needle.position, Vector3.up));

    [Fact]
    public void Every_ware_builds_its_model_and_icon_and_sits_and_swings_in_the_hand() => Run(() =>
    {
        var g = Start();
        // There are eleven wares here, and the count asserted after the loop must match this
        // list's length.
        foreach (var it in new[] { Plugin.LanternItem, Plugin.BellItem, Plugin.RiftItem, Plugin.DowserItem, Plugin.HourglassItem, Plugin.StewItem,
                                   Plugin.SeedItem, Plugin.FlaskItem, Plugin.CompassItem, Plugin.NoteItem, Plugin.PipeItem })
        {
            Peddler.SpawnItem(it, Vector3.forward * 3f, false);
            // The icon texture is checked right after spawning, before any game time has passed.
            Assert.True(it.itemIcon.texture.width > 0);
        }
        g.Run(Time.Step);
        // Every spawned ware must have a main renderer on layer 6.
        Assert.Equal(11, Object.FindObjectsOfType<WareItem>().Count(w => w.mainObjectRenderer != null && w.mainObjectRenderer.gameObject.layer == 6));
        var bell = Hold<StillnessBell>(g, Plugin.BellItem);
        Assert.True(Vector3.Distance(bell.transform.position, g.Me.localItemHolder.position) < .3f);
        var hang = Hold<PeddlerLantern>(g, Plugin.LanternItem).transform.Find("Hang");
        // The lantern's Hang child must sit within a hundredth of a unit of the hand and hang
        // upright.
        Assert.True(Vector3.Distance(hang.position, g.Me.localItemHolder.position) < .01f);
        Assert.True(Vector3.Angle(Vector3.up, hang.up) < 1f);
        // A one-unit step sideways must tilt Hang more than 5 degrees, which shows the lantern
        // swinging.
        g.Go(g.Me.transform.position + Vector3.right);
        g.Run(Time.Step);
        Assert.True(Vector3.Angle(Vector3.up, hang.up) > 5f);
    });

    [Fact]
    public void Green_gems_are_worth_20_to_45_times_the_moons_multiplier_and_count_in_the_pockets() => Run(() =>
    {
        var g = Start();
        g.Land();
        float k = RoundManager.Instance.scrapValueMultiplier;
        var gems = Object.FindObjectsOfType<GreenGem>();
        // The bounds are truncated to int, so with k = 1.5 a gem must be worth 30 to 67.
        Assert.All(gems, x => Assert.InRange(x.scrapValue, (int)(20 * k), (int)(45 * k)));
        // Only two gems are picked up, which is the count the peddler's line must report.
        foreach (var gem in gems.Take(2)) { g.Go(gem.transform.position); g.Me.Grab(gem); }
        g.Chat("/peddler");
        g.Me.Interact_performed(default);
        g.Run(Time.Step);
        Assert.Contains(GUI.LastFrame, d => d.Text == "You carry 2 gems");
    });

    [Fact]
    public void The_lantern_is_lit_in_the_hand_and_dark_in_the_pocket() => Run(() =>
    {
        var g = Start();
        var light = Hold<PeddlerLantern>(g, Plugin.LanternItem).GetComponentInChildren<Light>();
        Assert.True(light.enabled);
        // The lantern was held first, so it sits in slot 0. Holding the bell pockets the lantern,
        // and switching back to slot 0 relights it.
        Hold<StillnessBell>(g, Plugin.BellItem);
        Assert.False(light.enabled);
        g.Me.SwitchToItemSlot(0);
        g.Run(Time.Step);
        Assert.True(light.enabled);
    });

    [Fact]
    public void The_bell_rings_once_and_stuns_only_stunnable_creatures_within_its_radius() => Run(() =>
    {
        var g = Start("[Special Trades]", "Stillness Bell Radius = 8", "Stillness Bell Freeze Seconds = 4");
        g.Land();
        g.Go(new Vector3(20f, 0f, 20f));
        var near = g.Spawn("Crawler");
        var ghost = g.Spawn("Girl");
        // The Crawler stays at the spawn point inside the 8-unit radius. The Girl also stays there
        // but must not be stunned, and the Manticoil is moved 10 units out of range.
        var far = g.Spawn("Manticoil");
        far.transform.position += Vector3.right * 10f;
        Hold<StillnessBell>(g, Plugin.BellItem);
        g.Me.ActivateItem_performed(default);
        g.Run(Time.Step);
        // The timer may have dropped by one step's worth below the configured 4 seconds.
        Assert.InRange(near.stunNormalizedTimer, 3.9f, 4f);
        Assert.Equal(0f, ghost.stunNormalizedTimer);
        Assert.Equal(0f, far.stunNormalizedTimer);
        // Exactly one noise is made, and afterwards the bell is gone from both the hand and the
        // scene.
        Assert.Single(RoundManager.Instance.Noises);
        Assert.All(g.Me.ItemSlots, Assert.Null);
        Assert.Empty(Object.FindObjectsOfType<StillnessBell>());
    });

    [Fact]
    public void The_rift_charm_takes_you_and_what_you_carry_behind_the_nearest_living_teammate() => Run(() =>
    {
        var g = Start();
        g.Land();
        g.Go(Game.InsideEntrance + Vector3.forward * 2f);
        // Teammate 1 is dead, so the charm must skip them and pick living teammate 2.
        g.Players[1].transform.position = new Vector3(5f, -200f, -40f);
        g.Players[1].KillPlayer(Vector3.zero);
        g.Players[2].transform.position = new Vector3(10f, -200f, 10f);
        var lantern = Hold<PeddlerLantern>(g, Plugin.LanternItem);
        Hold<RiftCharm>(g, Plugin.RiftItem);
        g.Me.ActivateItem_performed(default);
        g.Run(Time.Step);
        // The expected spot is 0.8 units on the -z side of teammate 2.
        Assert.True(Vector3.Distance(g.Me.transform.position, new Vector3(10f, -200f, 9.2f)) < .01f);
        // The lantern carried in another slot must arrive with the player.
        Assert.True(Vector3.Distance(lantern.transform.position, g.Me.transform.position) < 2f);
        Assert.Empty(Object.FindObjectsOfType<RiftCharm>());
    });

    [Fact]
    public void Q_on_the_rift_charm_goes_to_the_ship_but_not_from_orbit_and_not_from_aboard() => Run(() =>
    {
        var g = Start();
        var charm = Hold<RiftCharm>(g, Plugin.RiftItem);
        // This happens before Land, while in orbit, so Q must leave the player where they stand.
        g.Go(new Vector3(2f, 0f, 30f));
        g.Me.ItemSecondaryUse_performed(default);
        g.Run(Time.Step);
        Assert.True(g.Me.transform.position.z > 29f);
        g.Go(Vector3.zero);
        g.Land();
        g.Go(new Vector3(2f, 0f, 30f));
        var scrap = Hold<GrabbableObject>(g, Plugin.GemItem);
        // Slot 0 holds the charm, which was picked up before the gem.
        g.Me.SwitchToItemSlot(0);
        g.Me.ItemSecondaryUse_performed(default);
        g.Run(Time.Step);
        // The gem carried in the pocket must arrive in the ship room and the elevator together
        // with the player.
        Assert.True(g.Me.isInHangarShipRoom && scrap.isInShipRoom && scrap.isInElevator);
        // Unity's overloaded equality makes the destroyed charm compare equal to null.
        Assert.True(charm == null);
        var kept = Hold<RiftCharm>(g, Plugin.RiftItem);
        // The player is already aboard, so this charm must stay in the hand.
        g.Me.ItemSecondaryUse_performed(default);
        g.Run(Time.Step);
        Assert.True(kept.isHeld);
    });

    [Fact]
    public void The_dowser_is_silent_with_no_scrap_in_range_and_beeps_faster_and_glows_brighter_nearer() => Run(() =>
    {
        var g = Start("[Special Trades]", "Loot Dowser Range = 150");
        g.Land();
        var dowser = Hold<LootDowser>(g, Plugin.DowserItem);
        // The list is kept by reference, so later reads of Count include every beep played since.
        var beeps = dowser.GetComponent<AudioSource>().Played;
        var glow = dowser.GetComponentInChildren<HDAdditionalLightData>();
        // At the ship's position no scrap lies within the 150-unit range, so three seconds pass
        // without a beep.
        g.Run(3f);
        Assert.Empty(beeps);
        g.Go(new Vector3(0f, -80f, 0f));
        g.Run(3f);
        int far = beeps.Count;
        float dim = glow.intensity;
        Assert.InRange(far, 1, 4);
        var scrap = Object.FindObjectsOfType<GrabbableObject>().First(x => x.itemProperties.isScrap);
        // Standing one unit from a piece of scrap must add more than 20 beeps in three seconds and
        // more than double the glow.
        g.Go(scrap.transform.position + Vector3.back);
        g.Run(3f);
        Assert.True(beeps.Count - far > 20);
        Assert.True(glow.intensity > dim * 2f);
    });

    [Fact]
    public void The_hourglass_gilds_scrap_picked_up_in_its_window_once_per_piece_per_day() => Run(() =>
    {
        var g = Start("[Special Trades]", "Gilded Hourglass Seconds = 5", "Gilded Hourglass Bonus Percent = 50");
        g.Land();
        g.Go(Game.InsideEntrance);
        Hold<GildedHourglass>(g, Plugin.HourglassItem);
        // Activation opens the 5-second window, and scrap[0] is grabbed at once inside it.
        g.Me.ActivateItem_performed(default);
        var scrap = Object.FindObjectsOfType<GrabbableObject>().Where(x => x.itemProperties.isScrap).ToArray();
        int v = scrap[0].scrapValue, w = scrap[1].scrapValue;
        g.Me.Grab(scrap[0]);
        g.Run(Time.Step);
        // The bonus rounds up, so with v = 33 the value becomes CeilToInt(49.5) = 50.
        Assert.Equal(Mathf.CeilToInt(v * 1.5f), scrap[0].scrapValue);
        Assert.True(Tipped("Gilded!: " + scrap[0].itemProperties.itemName + " is now worth " + scrap[0].scrapValue));
        g.Me.Discard_performed(default);
        // Dropping and regrabbing the same piece on the same day must not gild it a second time.
        g.Me.Grab(scrap[0]);
        Assert.Equal(Mathf.CeilToInt(v * 1.5f), scrap[0].scrapValue);
        // Seven seconds run past the 5-second window, so scrap[1] keeps its old value.
        g.Run(7f);
        g.Me.Grab(scrap[1]);
        Assert.Equal(w, scrap[1].scrapValue);
    });

    [Fact]
    public void The_stew_heals_to_full_and_stops_the_bleeding() => Run(() =>
    {
        var g = Start();
        g.Me.DamagePlayer(90);
        // The player is left at 10 health and critically injured before the stew is eaten.
        g.Me.MakeCriticallyInjured(true);
        Hold<PeddlerStew>(g, Plugin.StewItem);
        g.Me.ActivateItem_performed(default);
        g.Run(Time.Step);
        Assert.Equal(100, g.Me.health);
        Assert.False(g.Me.bleedingHeavily || g.Me.criticallyInjured);
        Assert.All(g.Me.ItemSlots, Assert.Null);
    });

    [Fact]
    public void A_seed_planted_outdoors_grows_into_three_gems_and_one_inside_does_not() => Run(() =>
    {
        var g = Start("[Special Trades]", "Gem Seed Grow Seconds = 10");
        g.Land();
        g.Go(Game.InsideEntrance);
        Hold<GemSeed>(g, Plugin.SeedItem);
        // This first seed is dropped at the inside entrance and must never grow.
        g.Me.Discard_performed(default);
        g.Go(new Vector3(20f, 0f, 20f));
        Hold<GemSeed>(g, Plugin.SeedItem);
        g.Me.Discard_performed(default);
        // At 9 seconds, short of the configured 10, both seeds must still be there.
        g.Run(9f);
        Assert.Equal(2, Object.FindObjectsOfType<GemSeed>().Length);
        g.Run(2f);
        // Counting only gems above y = -100 keeps out any gems lying at the inside level.
        Assert.Equal(3, Object.FindObjectsOfType<GreenGem>().Count(x => x.transform.position.y > -100f));
        Assert.True(Assert.Single(Object.FindObjectsOfType<GemSeed>()).isInFactory);
    });

    [Fact]
    public void The_flask_keeps_you_from_tiring_for_its_time_and_the_round_end_clears_it() => Run(() =>
    {
        var g = Start("[Special Trades]", "Warmth Flask Seconds = 5");
        g.Land();
        Hold<WarmthFlask>(g, Plugin.FlaskItem);
        g.Me.ActivateItem_performed(default);
        g.Me.sprintMeter = 0f;
        g.Me.isExhausted = true;
        g.Run(Time.Step);
        // One step after drinking, the drained meter must be refilled and exhaustion cleared.
        Assert.True(g.Me.sprintMeter == 1f && !g.Me.isExhausted);
        // Once the 5 seconds are spent, a zeroed meter must stay at zero.
        g.Run(5f);
        g.Me.sprintMeter = 0f;
        g.Run(Time.Step);
        Assert.Equal(0f, g.Me.sprintMeter);
        Hold<WarmthFlask>(g, Plugin.FlaskItem);
        g.Me.ActivateItem_performed(default);
        // Ending the day must cancel the second flask's effect right away, even though its 5
        // seconds are not over.
        g.EndDay();
        g.Me.sprintMeter = 0f;
        g.Run(Time.Step);
        Assert.Equal(0f, g.Me.sprintMeter);
    });

    [Fact]
    public void The_compass_points_at_the_main_entrance_inside_and_at_the_ship_outside() => Run(() =>
    {
        var g = Start();
        g.Land();
        var needle = Hold<WayfinderCompass>(g, Plugin.CompassItem).transform.Find("Model/NeedlePivot");
        g.Go(new Vector3(20f, -200f, 0f));
        // The needle gets 2 seconds to turn before its heading is checked to within 5 degrees.
        g.Run(2f);
        Assert.True(Angle(needle, Game.InsideEntrance) < 5f);
        g.Go(new Vector3(20f, 0f, 20f));
        g.Run(2f);
        // Outside, the target is the origin, where the ship sits.
        Assert.True(Angle(needle, Vector3.zero) < 5f);
    });

    [Fact]
    public void The_note_is_read_with_a_left_click_and_kept() => Run(() =>
    {
        var g = Start();
        var note = Hold<PeddlerNote>(g, Plugin.NoteItem);
        g.Me.ActivateItem_performed(default);
        Assert.True(Tipped("A hastily scrawled note: Sorry friends"));
        // Reading the note must leave it in the hand.
        Assert.True(note.isHeld);
    });

    [Fact]
    public void The_flute_plays_tells_the_tunes_left_and_is_gone_after_its_breaths() => Run(() =>
    {
        var g = Start("[The Choir]", "Pitch Pipe Breaths = 2");
        g.Land();
        Hold<PitchPipe>(g, Plugin.PipeItem);
        g.Me.ActivateItem_performed(default);
        // The second press comes at once, yet the test expects only one tune spent and one noise.
        g.Me.ActivateItem_performed(default);
        Assert.True(Tipped("1 tune left in it."));
        Assert.Single(RoundManager.Instance.Noises);
        // Four seconds pass before the next press counts as the last breath. Four more seconds
        // must pass before the pipe is gone.
        g.Run(4f);
        g.Me.ActivateItem_performed(default);
        Assert.True(Tipped("That was its last tune."));
        g.Run(4f);
        Assert.Empty(Object.FindObjectsOfType<PitchPipe>());
    });
}
