using System;
using System.IO;
using System.Linq;
using LanternPeddler;
using StandIn;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static Fresh;
using Object = UnityEngine.Object;

/// <summary>The Angel: the daily roll, the approach, the six blessings, the held player, hits and stuns,
/// revival, hoarding, the Saint die, doors and its network messages.</summary>
public class AngelTests
{
    /// <summary>Lands, walks inside alone and summons the Angel, with only this blessing in its odds.</summary>
    static Angel Summon(int blessing, params string[] cfg)
    {
        // The caller's lines come first, then a blessings section with one chance line per outcome
        // name, in OutcomeNames order: the chosen index gets 100 and all others get 0. With
        // blessing 2, the third name is set to 100. A caller that opens the same section therefore
        // has it appear twice.
        var g = Start(cfg.Append("[The Angel Blessings]").Concat(Angel.OutcomeNames.Select((n, i) => n + " Chance = " + (i == blessing ? 100 : 0))).ToArray());
        g.Land();
        // Stepping 2 m past the inside entrance puts the host inside the facility and away from
        // the others, so the host is the lone player the Angel seeks.
        g.Go(Game.InsideEntrance + Vector3.forward * 2f);
        g.Chat("/angel");
        // This assumes the chat command spawned exactly one Angel, or that the first one is the
        // one wanted.
        return Angel.All[0];
    }

    /// <summary>As Summon, holding a Large axle, until the Angel has the player in its grip.</summary>
    static Angel Grabbed(int blessing, params string[] cfg)
    {
        var a = Summon(blessing, cfg);
        // The host must carry an item, because several blessings are checked by what happens to
        // that axle in slot 0.
        Give("Large axle");
        Assert.True(Until(() => a.State == Angel.StChannel));
        return a;
    }

    static GrabbableObject Give(string item)
    {
        // The first catalogue entry whose name matches exactly is spawned at the host's feet. A
        // name not in the list makes First throw.
        var go = Object.Instantiate(StartOfRound.Instance.allItemsList.itemsList.First(i => i.itemName == item).spawnPrefab, Game.Current.Me.transform.position, Quaternion.identity);
        go.GetComponent<NetworkObject>().Spawn();
        var g = go.GetComponent<GrabbableObject>();
        // Value 99 marks items the tests handed out, so Abundance copies can be found by this
        // value.
        g.SetScrapValue(99);
        Assert.True(Game.Current.Me.Grab(g));
        return g;
    }

    static bool Until(Func<bool> done, float seconds = 40f)
    {
        // Time advances in 0.1 s slices and the condition is checked before each one. With the
        // default of 40 s, that is at most 400 slices. The last done() call reports the state
        // after the final slice, so a change in the last step still counts.
        for (float t = 0f; t < seconds && !done(); t += .1f) Game.Current.Run(.1f);
        return done();
    }

    static void Interact()
    {
        IngamePlayerSettings.Instance.playerInput.actions.FindAction("Interact").Press();
        // One fixed step is run so the press is actually handled before the caller checks
        // anything.
        Game.Current.Run(Time.Step);
    }

    static byte[] Msg(Action<BinaryWriter> body)
    {
        var ms = new MemoryStream();
        body(new BinaryWriter(ms));
        // The body is prefixed with its length as a 4-byte int. Writing one ulong gives an 8-byte
        // body, so the prefix is 8 and the message is 12 bytes long.
        return BitConverter.GetBytes((int)ms.Length).Concat(ms.ToArray()).ToArray();
    }

    [Fact]
    public void The_daily_roll_brings_it_into_the_facility_away_from_the_players() => Run(() =>
    {
        // Setting the earliest and latest arrival to the same value makes the roll land at exactly
        // 5 s, so one 6 s run is sure to pass it.
        var g = Start("[The Angel]", "Spawn Chance = 100", "Earliest Arrival Seconds = 5", "Latest Arrival Seconds = 5");
        g.Land();
        g.Go(Game.InsideEntrance + Vector3.forward * 2f);
        Assert.True(Logged("An angel will descend in 5 s."));
        g.Run(6f);
        Assert.True(Vector3.Distance(Assert.Single(Angel.All).transform.position, g.Me.transform.position) >= 20f);
    });

    [Fact]
    public void Disabled_it_never_comes() => Run(() =>
    {
        // Even a 100% chance with a 1 s arrival must yield nothing within 2 s once the feature is
        // off.
        var g = Start("[The Angel]", "Enabled = false", "Spawn Chance = 100", "Earliest Arrival Seconds = 1", "Latest Arrival Seconds = 1");
        g.Land();
        g.Run(2f);
        Assert.Empty(Angel.All);
    });

    [Fact]
    public void It_finds_a_lone_player_opens_its_arms_and_the_blessing_lands_after_the_channel() => Run(() =>
    {
        var a = Summon(Angel.OSalvation, "[The Angel]", "Grab Channel Seconds = 1");
        Assert.True(Until(() => a.State == Angel.StChannel));
        Assert.True(Tipped("???: It opens its arms to you."));
        // With a 1 s channel, 0.9 s is still short of it; the extra 0.2 s brings the total to 1.1
        // s and past it.
        Game.Current.Run(.9f);
        Assert.False(Logged("receives"));
        Game.Current.Run(.2f);
        Assert.True(Logged("Angel: Host receives Salvation."));
    });

    [Fact]
    public void A_player_with_a_teammate_near_is_left_alone_and_once_alone_it_heads_straight_for_them() => Run(() =>
    {
        // Hoarding is switched off so that only the lone-player rule decides whether the Angel
        // moves toward the host.
        var a = Summon(Angel.OSalvation, "[The Angel Hoarding]", "Enabled = false");
        var g = Game.Current;
        // A teammate 10 m away counts as near. The Angel must stay drifting for all 20 s and later
        // wander more than 20 m off.
        g.Players[1].transform.position = g.Me.transform.position + Vector3.right * 10f;
        Assert.False(Until(() => a.State != Angel.StDrift, 20f));
        Assert.True(Until(() => Vector3.Distance(a.transform.position, g.Me.transform.position) > 20f, 60f));
        // Once the teammate is sent to the ship the host is alone, and the approach must start
        // within 1 s.
        g.Players[1].transform.position = StartOfRound.Instance.middleOfShipNode.position;
        Assert.True(Until(() => a.State == Angel.StApproach, 1f));
        float d = Vector3.Distance(a.transform.position, g.Me.transform.position);
        g.Run(1f);
        // The Angel must close more than 2 m within one second, which shows it is heading straight
        // for the host.
        Assert.True(d - Vector3.Distance(a.transform.position, g.Me.transform.position) > 2f);
    });

    [Fact]
    public void Salvation_sends_the_player_to_the_ship_and_leaves_their_things_where_it_grabbed_them() => Run(() =>
    {
        var a = Grabbed(Angel.OSalvation);
        var me = Game.Current.Me;
        var at = me.transform.position;
        var axle = me.ItemSlots[0];
        Assert.True(Until(() => a.State == Angel.StBow));
        Assert.True(me.isInHangarShipRoom);
        // The axle must stay within 1 m of where the grab happened, unheld and still counted
        // inside the factory.
        Assert.True(!axle.isHeld && Vector3.Distance(axle.transform.position, at) < 1f && axle.isInFactory);
    });

    [Fact]
    public void Favor_sends_the_player_to_the_ship_with_everything() => Run(() =>
    {
        var a = Grabbed(Angel.OFavor);
        Assert.True(Until(() => a.State == Angel.StBow));
        Assert.True(Game.Current.Me.isInHangarShipRoom);
        // Unlike Salvation, the axle is still held after the move to the ship.
        Assert.True(Game.Current.Me.ItemSlots[0].isHeld);
    });

    [Fact]
    public void Procession_drags_the_player_round_and_interact_breaks_free_only_while_the_grip_is_loose() => Run(() =>
    {
        // The grip loosens every 4 s. The Interact press that follows comes before the first
        // loosening and must not free the host.
        var a = Grabbed(Angel.OProcession, "[The Angel Blessings]", "Procession Grip Loosens Every Seconds = 4");
        var me = Game.Current.Me;
        var at = me.transform.position;
        Assert.True(Until(() => a.State == Angel.StProcession));
        Interact();
        Assert.True(Until(() => a.Loose));
        // Elapsed is at least 4 and the state is still Procession, which proves the early press
        // did nothing.
        Assert.True(a.Elapsed >= 4f && a.State == Angel.StProcession);
        Assert.Contains(GUI.LastFrame, d => d.Text == "Its grip loosens - [E] to break free");
        Interact();
        Assert.True(Logged("Angel: its charge slipped free."));
        // One more step lets the release re-enable movement before it is checked.
        Game.Current.Run(Time.Step);
        Assert.False(me.disableMoveInput);
        // A distance of more than 3 m from the grab spot shows the host was dragged before
        // breaking free.
        Assert.True(Vector3.Distance(me.transform.position, at) > 3f);
    });

    [Fact]
    public void Abundance_copies_each_eligible_scrap_once_at_its_value_but_no_weapon_body_or_excluded_name() => Run(() =>
    {
        // The exclusion is written as "gold BAR" while the item is "Gold bar", so the name match
        // is expected to ignore case. The shotgun is a weapon and the body is not eligible, so
        // only the axle may be copied.
        var a = Grabbed(Angel.OAbundance, "[The Angel Blessings]", "Abundance Never Copies = gold BAR");
        var axle = Game.Current.Me.ItemSlots[0];
        Give("Shotgun"); Give("Gold bar"); Give("Body");
        Assert.True(Until(() => a.State == Angel.StBow));
        // Given items stay held and copies drop loose, so exactly one unheld item worth 99 must
        // exist, and it must be the axle's copy.
        var copy = Assert.Single(Object.FindObjectsOfType<GrabbableObject>(), x => !x.isHeld && x.scrapValue == 99);
        Assert.Equal("Large axle", copy.itemProperties.itemName);
        Assert.True(Logged("shook 1 copied scrap item(s) out of Host."));
        // Neither the copy nor the original may be copied again, so each item is copied only once.
        Assert.False(Angel.Eligible(copy) || Angel.Eligible(axle));
    });

    [Fact]
    public void Abundance_copies_weapons_when_allowed() => Run(() =>
    {
        var a = Grabbed(Angel.OAbundance, "[The Angel Blessings]", "Abundance Copies Weapons = true");
        var gun = Give("Shotgun");
        Assert.True(Until(() => a.State == Angel.StBow));
        // With weapons allowed, a second shotgun worth 99 must exist besides the one handed over.
        Assert.Contains(Object.FindObjectsOfType<ShotgunItem>(), x => x != gun && x.scrapValue == 99);
    });

    [Fact]
    public void Failed_ascension_drops_the_player_at_its_feet_with_their_items_scattered() => Run(() =>
    {
        var a = Grabbed(Angel.OFailed);
        var me = Game.Current.Me;
        var axle = me.ItemSlots[0];
        Assert.True(Until(() => a.State == Angel.StStare));
        // The host stays inside with every slot empty, and the dropped axle lies within 2 m of
        // them.
        Assert.True(me.isInsideFactory && me.ItemSlots.All(s => s == null) && !axle.isHeld);
        Assert.True(Vector3.Distance(axle.transform.position, me.transform.position) < 2f);
        Assert.True(Vector3.Distance(a.transform.position, me.transform.position) < 2f);
    });

    [Fact]
    public void Transfiguration_swaps_the_player_with_a_teammate_and_both_keep_their_items() => Run(() =>
    {
        var a = Grabbed(Angel.OTransfig);
        var me = Game.Current.Me;
        Assert.True(Until(() => a.State == Angel.StBow));
        Assert.True(Tipped("You are somewhere else. Someone else is where you were."));
        // The position check is an exact vector equality between a teammate and the host after the
        // swap.
        Assert.Contains(Game.Current.Players.Skip(1), p => p.transform.position == me.transform.position);
        Assert.True(me.isInHangarShipRoom && me.ItemSlots[0].isHeld);
    });

    [Fact]
    public void Transfiguration_with_nobody_to_swap_with_just_lets_go() => Run(() =>
    {
        var a = Grabbed(Angel.OTransfig);
        // With every teammate dead there is no one to swap with, so the host must stay in the
        // factory and get no swap tip.
        foreach (var p in Game.Current.Players.Skip(1)) p.KillPlayer(Vector3.zero);
        Assert.True(Until(() => a.State == Angel.StBow));
        Assert.True(Game.Current.Me.isInsideFactory);
        Assert.False(Tipped("You are somewhere else."));
    });

    [Fact]
    public void The_held_player_cannot_move_or_use_items_then_is_immune_while_it_recovers() => Run(() =>
    {
        // The 30 s immunity is far longer than the 5 s recovery, so once the Angel is back to
        // drifting it still may not approach.
        var a = Grabbed(Angel.OFailed, "[The Angel]", "Immunity Seconds = 30", "Recovery Seconds = 5");
        var g = Game.Current;
        var at = g.Me.transform.position;
        g.Me.ActivateItem_performed(default);
        Assert.False(g.Me.ItemSlots[0].isBeingUsed);
        // The host tries to walk 5 m while held, and after a step must have moved less than 0.1 m.
        g.Go(at + Vector3.forward * 5f);
        g.Run(Time.Step);
        Assert.True(Vector3.Distance(g.Me.transform.position, at) < .1f);
        Assert.True(Until(() => a.State == Angel.StRecover));
        Assert.True(Until(() => a.State == Angel.StDrift, 5.1f));
        // Eighteen seconds after recovery still falls inside the 30 s immunity, so no approach may
        // start.
        Assert.False(Until(() => a.State == Angel.StApproach, 18f));
    });

    [Fact]
    public void A_blow_or_a_stun_grenade_near_it_frees_the_held_player() => Run(() =>
    {
        // Immunity is set to 0 so that the Angel can grab the host again right after the hit.
        var a = Grabbed(Angel.OSalvation, "[The Angel]", "Immunity Seconds = 0");
        Assert.True(Game.Current.Hit("Angel"));
        Assert.True(Logged("Angel: hit by Host - it lets go."));
        Game.Current.Run(Time.Step);
        Assert.False(Game.Current.Me.disableMoveInput);
        Assert.True(Until(() => a.State == Angel.StChannel));
        // A stun grenade 12 m from the Angel must leave the channel running; the one at 3 m must
        // break it.
        StunGrenadeItem.StunExplosion(a.transform.position + Vector3.forward * 12f, true, 1f, 7.5f);
        Assert.Equal(Angel.StChannel, a.State);
        StunGrenadeItem.StunExplosion(a.transform.position + Vector3.forward * 3f, true, 1f, 7.5f);
        Assert.True(Logged("Angel: stunned - it lets go."));
        // No blessing may be logged, because the stun cut the channel short.
        Assert.False(Logged("receives"));
    });

    [Fact]
    public void A_crewmate_dying_inside_is_called_back_to_life_and_carried_off() => Run(() =>
    {
        // A 100% roll makes the host's death certain to be answered. The 5 s carry bounds the wait
        // for Bow below.
        var a = Summon(Angel.OSalvation, "[The Angel Resurrection]", "Chance Per Death Percent = 100", "Carry Seconds = 5");
        var me = Game.Current.Me;
        me.KillPlayer(Vector3.zero);
        Assert.True(Until(() => a.State == Angel.StCarry));
        Assert.True(Tipped("Resurrection: You were dead. It brought you back."));
        // The host is revived directly: alive, with no body left, held in place and at full
        // health, and no "revive step" line appears in the log.
        Assert.True(!me.isPlayerDead && me.deadBody == null && me.disableMoveInput && me.health == 100 && !Logged("revive step"));
        Assert.True(Until(() => a.State == Angel.StBow, 5.1f));
        Assert.True(Logged("Angel: it sets Host down, gently."));
    });

    [Fact]
    public void No_revival_for_a_refused_roll_or_a_body_outside_the_facility()
    {
        Run(() =>
        {
            Summon(Angel.OSalvation, "[The Angel Resurrection]", "Chance Per Death Percent = 0");
            Game.Current.Me.KillPlayer(Vector3.zero);
            Game.Current.Run(2f);
            // A 0% roll must log the refusal and leave the host dead.
            Assert.True(Logged("Angel: it does not come for Host."));
            Assert.True(Game.Current.Me.isPlayerDead);
        });
        Run(() =>
        {
            var a = Summon(Angel.OSalvation, "[The Angel Resurrection]", "Chance Per Death Percent = 100");
            // Only the host walked inside in Summon, so Players[1] dies outside the facility and
            // must stay dead even at 100%.
            Game.Current.Players[1].KillPlayer(Vector3.zero);
            Game.Current.Run(2f);
            Assert.True(Game.Current.Players[1].isPlayerDead);
            Assert.NotEqual(Angel.StSummon, a.State);
        });
    }

    [Fact]
    public void It_carries_loose_scrap_to_a_pile_by_the_main_entrance_and_grows_bolder()
    {
        Run(() =>
        {
            var a = Summon(Angel.OSalvation, "[The Angel Hoarding]", "Seconds Between Trips = 5");
            // The host leaves for the ship so no lone player inside draws the Angel, which frees
            // it to make hoarding trips.
            Game.Current.Go(StartOfRound.Instance.middleOfShipNode.position);
            Assert.True(Until(() => a.Aggro == 1, 90f));
            Assert.True(Logged("Angel: hoarded a piece of scrap by the main entrance (1 so far)."));
            // The hoard must be a loose item, not held by the enemy, within 2.5 m of the inside
            // entrance.
            Assert.Contains(Object.FindObjectsOfType<GrabbableObject>(), x => !x.isHeldByEnemy && Vector3.Distance(x.transform.position, Game.InsideEntrance) < 2.5f);
            Assert.True(a.AggroK > 0f);
            // Each hoarded item must also be announced to the clients with an LP_AngelItem
            // message.
            Assert.Contains(NetworkManager.Singleton.CustomMessagingManager.Outbox, m => m.Name == "LP_AngelItem");
        });
        Run(() =>
        {
            var a = Summon(Angel.OSalvation, "[The Angel Hoarding]", "Seconds Between Trips = 5", "Hoarding Makes It Bolder = false");
            Game.Current.Go(StartOfRound.Instance.middleOfShipNode.position);
            Assert.True(Until(() => a.Aggro == 1, 90f));
            // With boldness off, a completed trip still counts in Aggro but AggroK must stay at 0.
            Assert.Equal(0f, a.AggroK);
        });
    }

    [Fact]
    public void A_saint_die_is_left_at_the_blessed_players_feet_only_when_one_exists()
    {
        Run(() =>
        {
            var a = Grabbed(Angel.OFavor, "[The Angel Blessings]", "Saint Die Chance = 100");
            Assert.True(Until(() => a.State == Angel.StBow));
            // No catalogue entry is named Saint die yet, so even a 100% chance only logs that none
            // exists.
            Assert.True(Logged("Angel: no Saint die in this game"));
        });
        Run(() =>
        {
            var a = Grabbed(Angel.OFavor, "[The Angel Blessings]", "Saint Die Chance = 100");
            // Renaming the toy robot's catalogue entry makes a Saint die exist for this run only.
            StartOfRound.Instance.allItemsList.itemsList.First(i => i.itemName == "Toy robot").itemName = "Saint die";
            Assert.True(Until(() => a.State == Angel.StBow));
            Assert.True(Logged("Angel: left Host a Saint die."));
            Assert.Contains(Object.FindObjectsOfType<GrabbableObject>(), x => x.itemProperties.itemName == "Saint die" && Vector3.Distance(x.transform.position, Game.Current.Me.transform.position) < 1.5f);
        });
    }

    [Fact]
    public void It_opens_closed_unlocked_doors_in_its_way() => Run(() =>
    {
        var a = Summon(Angel.OSalvation);
        Assert.True(Until(() => a.State == Angel.StApproach));
        var doors = Object.FindObjectsOfType<DoorLock>();
        // Every door is moved to the midpoint between the Angel and the host so it lies on the
        // Angel's path.
        foreach (var d in doors) d.transform.position = Vector3.Lerp(a.transform.position, Game.Current.Me.transform.position, .5f);
        Assert.True(Until(() => a.State == Angel.StChannel));
        // Single requires exactly one unlocked and one locked door. Only the unlocked one may end
        // up open.
        Assert.True(doors.Single(d => !d.isLocked).isDoorOpened);
        Assert.False(doors.Single(d => d.isLocked).isDoorOpened);
    });

    [Fact]
    public void Its_state_and_effects_reach_the_clients_and_a_clients_hit_acts_as_the_hosts() => Run(() =>
    {
        var a = Grabbed(Angel.OSalvation);
        var sent = NetworkManager.Singleton.CustomMessagingManager.Outbox;
        // The test expects the channel state at byte 12 of the last state message sent to client
        // 3, so this check depends on the message layout.
        Assert.Equal(Angel.StChannel, sent.Last(m => m.Name == "LP_Angel" && m.To == 3).Bytes[12]);
        Assert.Contains(sent, m => m.Name == "LP_AngelFx" && m.To == 1);
        // The body is just the Angel's 8-byte id, so 12 bytes are sent. A hit reported by client 1
        // must release the host as a host hit would.
        Assert.True(Game.Current.FromClient(1, "LP_AngelHit", Msg(w => w.Write(a.NetworkObjectId))));
        Assert.True(Logged("Angel: hit by a crewmate - it lets go."));
    });

    [Fact]
    public void A_clients_break_free_is_taken_only_from_the_held_players_own_client() => Run(() =>
    {
        var a = Summon(Angel.OProcession, "[The Angel Blessings]", "Procession Grip Loosens Every Seconds = 3");
        var g = Game.Current;
        // Players[1] is moved onto the host, and the host then goes to the ship, so the teammate
        // becomes the lone target (index 1).
        g.Players[1].transform.position = g.Me.transform.position;
        g.Go(StartOfRound.Instance.middleOfShipNode.position);
        Assert.True(Until(() => a.Loose));
        Assert.Equal(1, a.Target);
        // The message holds the id followed by the int 1, so the body is 12 bytes and the whole
        // message 16.
        var free = Msg(w => { w.Write(a.NetworkObjectId); w.Write(1); });
        // The same message from client 2 must be ignored, since that client does not hold the
        // grabbed player.
        g.FromClient(2, "LP_AngelFree", free);
        Assert.Equal(Angel.StProcession, a.State);
        g.FromClient(1, "LP_AngelFree", free);
        Assert.True(Logged("Angel: its charge slipped free."));
    });
}
