/*
 * Drives the Peddler through a simulated game in which each fact starts fresh from config lines,
 * lands, and then steps time, presses keys, clicks GUI rectangles or feeds network messages. Each
 * fact then asserts on his position, his hand, his offers, tips and outgoing messages. The helpers
 * above the facts share Game.Current and GUI.LastFrame. Open, Give and Click read the rectangles
 * of the frame drawn last, so each helper runs one Time.Step after acting, which redraws the menu
 * for the next helper. Meet is the usual setup, with one summoned Peddler and the host holding
 * gems.
 */
using System;
using System.IO;
using System.Linq;
using LanternPeddler;
using StandIn;
using UnityEngine;
using Xunit;
using static Fresh;
using Object = UnityEngine.Object;

/// <summary>The Peddler: roaming, the trade menu, every trade, hits, death, ghosts, fights, his return, and his clients.</summary>
public class PeddlerTests
{
    // Lands, summons him in front of the host (in the ship) and puts n gems in the host's pockets.
    static Peddler Meet(int gems, params string[] config)
    {
        // A zero spawn chance keeps landing from placing a Peddler, so the chat summon below is
        // the only one and the Single() at the end finds it.
        var g = Start(new[] { "[Peddler]", "Spawn Chance = 0" }.Concat(config).ToArray());
        g.Land();
        g.Chat("/peddler");
        for (int i = 0; i < gems; i++) Peddler.SpawnItem(Plugin.GemItem, g.Me.transform.position, false);
        // One step lets the spawned gems exist before they are searched for.
        g.Run(Time.Step);
        // Only gems within 1 unit of the host are grabbed, so scrap gems elsewhere on the moon
        // stay where they are.
        foreach (var gem in Object.FindObjectsOfType<GreenGem>().Where(x => Vector3.Distance(x.transform.position, g.Me.transform.position) < 1f)) g.Me.Grab(gem);
        return Peddler.All.Single();
    }

    /// <summary>
    /// The step after the key press draws the menu, so GUI.LastFrame then holds its labels and
    /// buttons.
    /// </summary>
    static void Open(Peddler p) { Game.Current.Go(p.transform.position); Game.Current.Press("e"); Game.Current.Run(Time.Step); }

    // A spot on the menu, from a label's corner.
    static Vector2 At(string label, float dx, float dy)
    {
        // Last() takes the most recently drawn match, and the offsets are measured from that
        // rectangle's top-left corner.
        var r = GUI.LastFrame.Last(d => d.Text == label).Rect;
        return new Vector2(r.x + dx, r.y + dy);
    }

    /// <summary>
    /// Pocket slots sit 87 units apart from x offset 40, so slot 1 is dragged from offset 127 to a
    /// fixed point inside His Hand.
    /// </summary>
    static void Give(int slot) { Game.Current.Drag(At("Your Pockets", 40f + 87f * slot, 74f), At("His Hand", 170f, 130f)); Game.Current.Run(Time.Step); }

    /// <summary>
    /// The index counts only elements of kind button, in draw order.
    /// </summary>
    static void Click(int button) { Game.Current.Click(GUI.LastFrame.Where(d => d.Kind == "button").ElementAt(button).Rect.center); Game.Current.Run(Time.Step); }

    static bool Shows(string text) => GUI.LastFrame.Any(d => d.Text == text);

    /// <summary>
    /// Held items are skipped, so gems still in a player's pockets near him never count, only
    /// dropped ones.
    /// </summary>
    static int Near<T>(Vector3 at, float range) where T : Component => Object.FindObjectsOfType<T>().Count(x => x is not GrabbableObject { isHeld: true } && Vector3.Distance(x.transform.position, at) < range);

    /// <summary>
    /// Builds a client payload as a 4-byte length prefix followed by what body writes. Writing an
    /// int, an int and a ulong gives 16 bytes, sent as 20. The host must accept it, or the assert
    /// fails.
    /// </summary>
    static void From(ulong client, string msg, Action<BinaryWriter> body)
    {
        var ms = new MemoryStream();
        // Disposing the writer flushes into the stream, and ToArray still works on the closed
        // MemoryStream.
        using (var w = new BinaryWriter(ms)) body(w);
        var data = ms.ToArray();
        Assert.True(Game.Current.FromClient(client, msg, BitConverter.GetBytes(data.Length).Concat(data).ToArray()));
    }

    /// <summary>
    /// Counts are cumulative over the whole fact, so callers compare totals or take a before value.
    /// </summary>
    static int Sent(string msg, ulong to) => Game.Current.Net.CustomMessagingManager.Outbox.Count(m => m.Name == msg && m.To == to);

    [Fact]
    public void He_roams_between_nodes_and_stops_to_face_a_player_in_reach() => Run(() =>
    {
        // A chance of 100 lets landing place him on its own, with no summon.
        var g = Start("[Peddler]", "Spawn Chance = 100");
        g.Land();
        var p = Peddler.All.Single();
        var from = p.transform.position;
        g.Run(15f);
        Assert.True(Vector3.Distance(from, p.transform.position) > 5f);
        // Standing 2 units to his right makes him turn before the facing check can pass.
        g.Go(p.transform.position + p.transform.right * 2f);
        g.Run(2f);
        var still = p.transform.position;
        // After 2 s he must have stopped, drifting under 0.05 during the next second.
        g.Run(1f);
        Assert.True(Vector3.Distance(still, p.transform.position) < .05f);
        // Height is zeroed so that facing is judged on the ground plane, and a dot above .9 means
        // within about 25 degrees.
        var to = g.Me.transform.position - p.transform.position; to.y = 0f;
        Assert.True(Vector3.Dot(p.transform.forward, to.normalized) > .9f);
    });

    [Fact]
    public void Without_the_bundle_he_greets_a_player_with_the_built_in_sound_and_his_steps_alternate() => Run(() =>
    {
        var g = Start("[Peddler]", "Spawn Chance = 100");
        g.Land();
        var p = Peddler.All.Single();
        var audio = p.GetComponent<AudioSource>();
        var pitches = new System.Collections.Generic.HashSet<float>();
        // Over 600 steps the pitch is recorded each time the newest sound is the knock, and
        // alternating steps leave exactly two pitches.
        for (int i = 0; i < 600; i++)
        {
            int n = audio.Played.Count;
            g.Run(Time.Step);
            if (audio.Played.Count > n && audio.Played[^1] == Art.Knock()) pitches.Add(audio.pitch);
        }
        Assert.Equal(2, pitches.Count);
        // No chime before anyone is in reach, so the chime heard later comes from the greeting.
        Assert.DoesNotContain(Art.Chime(), audio.Played);
        g.Go(p.transform.position + p.transform.forward * 2f);
        g.Run(1f);
        Assert.Contains(Art.Chime(), audio.Played);
    });

    [Fact]
    public void E_opens_the_menu_that_blocks_the_players_inputs_until_a_key_closes_it() => Run(() =>
    {
        var p = Meet(1);
        var g = Game.Current;
        Open(p);
        Assert.Same(p, TradeMenu.Current);
        Assert.True(Shows("Peddler's Wares"));
        // While the menu is open, discard is ignored and the gem stays in slot 0.
        g.Me.Discard_performed(default);
        Assert.NotNull(g.Me.ItemSlots[0]);
        Peddler.SpawnItem(Plugin.GemItem, g.Me.transform.position + g.Me.transform.forward, false);
        g.Run(Time.Step);
        // The nearest unheld gem is the one just spawned in front of the host.
        var gem = Object.FindObjectsOfType<GreenGem>().Where(x => !x.isHeld).MinBy(x => Vector3.Distance(x.transform.position, g.Me.transform.position));
        Assert.False(g.Grab(gem));
        g.Press("esc");
        Assert.Same(p, TradeMenu.Current);   // the press that opened it is too fresh to close it
        // After .3 s any key, here tab, closes the menu.
        g.Run(.3f);
        g.Press("tab");
        Assert.Null(TradeMenu.Current);
        Assert.False(g.Me.disableMoveInput);
        Assert.True(g.Grab(gem));
        // The gem just grabbed into slot 1 can be dropped again, so discard works once the menu is
        // gone.
        g.Me.Discard_performed(default);
        Assert.Null(g.Me.ItemSlots[1]);
    });

    [Fact]
    public void The_menu_closes_on_each_way_out_and_hands_back_his_hand_and_refuses_the_dead_and_a_second_trade() => Run(() =>
    {
        var p = Meet(1);
        var g = Game.Current;
        Open(p);
        Give(0);
        // Waiting lets the next e press count as a closing press.
        g.Run(.3f);
        Assert.Equal(1, p.Hand(0)[0]);
        g.Press("e");
        Assert.Null(TradeMenu.Current);
        // Closing hands his hand back, and the gem lands near him rather than in the pockets.
        Assert.Equal(0, p.Hand(0)[0]);
        Assert.Equal(1, Near<GreenGem>(p.transform.position, 2f));
        Open(p);
        // Moving 5 units away closes the menu on the next step.
        g.Me.TeleportPlayer(p.transform.position + Vector3.right * 5f);
        g.Run(Time.Step);
        Assert.Null(TradeMenu.Current);
        g.Chat("/peddler");
        var other = Peddler.All.Single(x => x != p);
        Open(p);
        // Interacting with a second Peddler while a menu is open does not switch to him.
        other.GetComponentInChildren<InteractTrigger>().Interact(g.Me.transform);
        Assert.Same(p, TradeMenu.Current);
        p.Flee(p.transform.position);
        g.Run(Time.Step);
        Assert.Null(TradeMenu.Current);
        Open(other);
        // Death closes the menu, and the dead player cannot open another.
        g.Me.KillPlayer(Vector3.zero);
        g.Run(Time.Step);
        Assert.Null(TradeMenu.Current);
        other.GetComponentInChildren<InteractTrigger>().Interact(g.Me.transform);
        Assert.Null(TradeMenu.Current);
    });

    [Fact]
    public void A_gem_dragged_to_his_hand_leaves_the_pockets_and_take_back_returns_it() => Run(() =>
    {
        var p = Meet(2);
        var g = Game.Current;
        Open(p);
        // Slot 1 is given, leaving the gem in slot 0 and one gem in the wallet.
        Give(1);
        Assert.Equal(new[] { 1, 0 }, p.Hand(0));
        Assert.Equal(1, Wallet.Gems(g.Me));
        Assert.True(Shows("1 gem"));
        // Take back is the last button drawn.
        Click(GUI.LastFrame.Count(d => d.Kind == "button") - 1);
        Assert.Equal(new[] { 0, 0 }, p.Hand(0));
        // The returned gem is dropped by him, not put back into a pocket.
        Assert.Equal(1, Near<GreenGem>(p.transform.position, 2f));
        Assert.True(Shows("\"Changed your mind?\""));
    });

    [Fact]
    public void His_offers_are_the_specials_then_the_store_items_by_price_with_fresh_wares_last_and_the_same_for_a_roll() => Run(() =>
    {
        var p = Meet(0);
        var offers = p.Offers;
        // With the default config he has four specials, two plain items and Fresh Wares last.
        Assert.Equal(4, offers.Count(o => o.Kind != Special.None && o.Kind != Special.Refresh));
        Assert.Equal(2, offers.Count(o => o.Kind == Special.None));
        Assert.Equal(Special.Refresh, offers[^1].Kind);
        // The first six offers are in ascending price order.
        Assert.Equal(offers.Take(6).Select(o => o.Price).OrderBy(x => x), offers.Take(6).Select(o => o.Price));
        // The list depends only on his network id and the roll number, so roll 0 matches and roll
        // 1 differs.
        Assert.Equal(offers.Select(o => o.Name), Specials.Pick(p.NetworkObjectId, 0).Select(o => o.Name));
        Assert.NotEqual(offers.Select(o => o.Name), Specials.Pick(p.NetworkObjectId, 1).Select(o => o.Name));
    });

    [Fact]
    public void Prices_come_from_the_config_and_a_price_of_zero_switches_a_trade_off() => Run(() =>
    {
        // The cap of 30 is above the number of specials, and two specials priced 0 are left out
        // entirely.
        var p = Meet(0, "[Peddler]", "Special Trades Per Peddler = 30", "Plain Items Per Peddler = 0",
                     "[Special Trades]", "Peddlers Lantern Price = 0", "Gem Seed Price = 7", "Fresh Wares Price = 0");
        Assert.Equal(Specials.Defs.Length - 2, p.Offers.Count);
        Assert.DoesNotContain(p.Offers, o => o.Kind == Special.Lantern || o.Kind == Special.Refresh);
        Assert.Equal(7, p.Offers.Single(o => o.Kind == Special.Seed).Price);
    });

    [Fact]
    public void Buying_in_the_menu_pays_from_his_hand_and_refuses_when_short_or_sold_out() => Run(() =>
    {
        var p = Meet(2, "[Peddler]", "Special Trades Per Peddler = 0", "Plain Items Per Peddler = 1", "Offer List = Flashlight:1");
        var g = Game.Current;
        Open(p);
        // With an empty hand the buy is refused with a prompt for the gem still owed.
        Click(0);
        Assert.True(Shows("\"Put 1 more in my hand.\""));
        Give(0);
        Click(0);
        Assert.True(Shows("\"A fair trade.\""));
        // Stock drops by one per sale, and the gem paid leaves his hand.
        Assert.Equal(1, p.Offers[0].Stock);
        Assert.Equal(0, p.Hand(0)[0]);
        Assert.Equal(1, Object.FindObjectsOfType<FlashlightItem>().Count(f => Vector3.Distance(f.transform.position, p.transform.position) < 2f));
        Give(1);
        Click(0);
        // The second sale takes the last one, so the button now reads Sold out and a further click
        // is refused.
        Assert.True(Shows("Sold out"));
        Click(0);
        Assert.True(Shows("\"All gone, friend.\""));
        // Both flashlights sold exist in the world.
        Assert.Equal(2, Object.FindObjectsOfType<FlashlightItem>().Length);
    });

    [Fact]
    public void A_trade_that_cannot_happen_keeps_the_gems_in_his_hand_and_the_stock() => Run(() =>
    {
        var p = Meet(0, "[Peddler]", "Special Trades Per Peddler = 30", "Plain Items Per Peddler = 0");
        int i = p.Offers.FindIndex(o => o.Kind == Special.Polish);
        // Fills his hand to the Polish price over the network, without using the menu.
        for (int n = 0; n < p.Offers[i].Price; n++) Net.SendGive(p, false);
        // The host carries no scrap, so Polish cannot happen, and index 99 matches no offer.
        Net.SendBuy(p, i);
        Net.SendBuy(p, 99);
        Assert.True(Tipped("Nothing to polish."));
        // The refused trades keep the gems in his hand and leave the stock untouched.
        Assert.Equal(p.Offers[i].Price, p.Hand(0)[0]);
        Assert.Equal(2, p.Offers[i].Stock);
    });

    [Fact]
    public void Every_kind_of_trade_does_what_it_says() => Run(() =>
    {
        var p = Meet(0, "[Peddler]", "Special Trades Per Peddler = 30", "Plain Items Per Peddler = 1", "Offer List = Shovel:1");
        var g = Game.Current;
        // The host carries the first non-gem scrap so that Polish has something to work on.
        var scrap = Object.FindObjectsOfType<GrabbableObject>().First(x => x.itemProperties.isScrap && x is not GreenGem);
        g.Go(scrap.transform.position);
        g.Me.Grab(scrap);
        g.Go(Vector3.zero);
        int value = scrap.scrapValue;
        // Power is switched off so that the trades can be seen to restore it.
        RoundManager.Instance.SwitchPower(false);
        var tod = TimeOfDay.Instance;
        float time = tod.globalTime, deadline = tod.timeUntilDeadline;
        // A copy is taken because the last offer, Fresh Wares, re-rolls p.Offers, and every
        // earlier index still points into the unchanged list.
        var offers = p.Offers.ToList();
        foreach (var o in offers)
        {
            for (int n = 0; n < o.Price; n++) Net.SendGive(p, false);
            Net.SendBuy(p, offers.IndexOf(o));
            g.Run(Time.Step);
            // Each sale spends exactly its price, leaving the hand empty.
            Assert.Equal(new[] { 0, 0 }, p.Hand(0));
            if (o.Item != null) Assert.Contains(Object.FindObjectsOfType<GrabbableObject>(), x => x.itemProperties == o.Item && Vector3.Distance(x.transform.position, p.transform.position) < 2f);
        }
        Assert.Equal(1, p.Roll);
        Assert.True(Tipped("The Peddler repacks his things..."));
        Assert.Equal(60 + 120, g.Terminal.groupCredits);
        Assert.False(Object.FindObjectOfType<Turret>().turretActive || Object.FindObjectOfType<Landmine>().mineActivated || Object.FindObjectOfType<SpikeRoofTrap>().trapActive);
        Assert.All(Object.FindObjectsOfType<DoorLock>(), d => Assert.False(d.isLocked));
        Assert.True(Object.FindObjectOfType<TerminalAccessibleObject>().isDoorOpen);
        // Polish raises the value by a quarter, rounded up, so 30 becomes 38.
        Assert.Equal(Mathf.CeilToInt(value * 1.25f), scrap.scrapValue);
        // The clock must be at least 50 earlier, and the deadline exactly 60 later.
        Assert.True(tod.globalTime < time - 50f && tod.timeUntilDeadline == deadline + 60f);
        Assert.True(Tipped("Crack!") && (Tipped("Green side up!") || Tipped("Grey side up.")));
        Assert.True(Tipped("pieces of scrap left inside"));
        Assert.True(Tipped("...and pulls out a"));
        Assert.Equal(4, g.Terminal.orderedItemsFromTerminal.Count);
        // Two hoarding bugs end up within 8 units of the inside entrance.
        Assert.Equal(2, Near<HoarderBugAI>(Game.InsideEntrance, 8f));
        Assert.True(RoundManager.Instance.PoweredOn);
    });

    [Fact]
    public void A_players_blow_hurts_him_empties_his_hand_and_sends_him_running() => Run(() =>
    {
        var p = Meet(0);
        var g = Game.Current;
        // One gem in his hand before the blow.
        Net.SendGive(p, false);
        var at = p.transform.position;
        g.Hit("Peddler");
        // The blow empties his hand onto the ground beside him.
        Assert.Equal(new[] { 0, 0 }, p.Hand(0));
        Assert.Equal(1, Near<GreenGem>(at, 2f));
        g.Run(2f);
        Assert.True(Vector3.Distance(at, p.transform.position) > 4f);
    });

    [Fact]
    public void At_zero_health_he_falls_with_his_remains_and_helm_beside_him_and_the_torch_away_from_him() => Run(() =>
    {
        var p = Meet(0, "[Combat]", "Peddler Health = 50");
        var g = Game.Current;
        g.Hit("Peddler");
        // Taken between the blows, since no time passes and he has not moved yet.
        var at = p.transform.position;
        // With 50 health the first hit leaves him alive and this second one kills him.
        g.Hit("Peddler");
        g.Run(Time.Step);
        Assert.Empty(Peddler.All);
        Assert.True(Tipped("The Peddler has fallen!"));
        Assert.Equal(1, Near<PeddlerRemains>(at, 2f));
        Assert.Equal(1, Near<DarkLantern>(at, 2f));
        // The torch lands more than 15 units away from where he fell.
        Assert.True(Vector3.Distance(Object.FindObjectOfType<KindlingTorch>().transform.position, at) > 15f);
    });

    [Fact]
    public void With_every_spot_near_him_the_torch_still_falls_at_a_spot_not_at_his_feet() => Run(() =>
    {
        var p = Meet(0, "[Combat]", "Peddler Health = 25");
        var g = Game.Current;
        // All scrap spawn points are removed, and the step lets the deferred Destroy finish.
        foreach (var s in Object.FindObjectsOfType<RandomScrapSpawn>()) Object.Destroy(s.gameObject);
        g.Run(Time.Step);
        // Four new points sit 5 to 8 units east of him, as the only spots available.
        for (int i = 0; i < 4; i++)
            new GameObject("RandomScrapSpawn").AddComponent<RandomScrapSpawn>().transform.position = p.transform.position + new Vector3(5f + i, 0f, 0f);
        var at = p.transform.position;
        g.Hit("Peddler");
        // With 25 health one hit kills, and the torch must land at one of those points, not at his
        // feet.
        Assert.True(Vector3.Distance(Object.FindObjectOfType<KindlingTorch>().transform.position, at) > 4f);
    });

    [Fact]
    public void A_ghost_on_the_moon_makes_him_leave_with_a_note_that_can_be_read() => Run(() =>
    {
        var p = Meet(0);
        var g = Game.Current;
        // A ghost appears, and within a second he announces leaving and drops a note.
        g.Spawn("Girl");
        g.Run(1f);
        Assert.True(Tipped("The Peddler packed up and left!"));
        var note = Object.FindObjectOfType<PeddlerNote>();
        // He is gone within 6 s.
        g.Run(6f);
        Assert.Empty(Peddler.All);
        g.Go(note.transform.position);
        g.Me.Grab(note);
        int tips = HUDManager.Instance.Tips.Count;
        // Using the held note adds a tip.
        g.Me.ActivateItem_performed(default);
        Assert.True(HUDManager.Instance.Tips.Count > tips);
    });

    [Fact]
    public void Off_the_navmesh_a_fright_despawns_him_quickly_and_without_scared_of_ghosts_he_stays() => Run(() =>
    {
        var p = Meet(0, "[Peddler]", "Scared Of Ghosts = false");
        var g = Game.Current;
        g.Spawn("Girl");
        // With Scared Of Ghosts off he is still there after 3 s.
        g.Run(3f);
        Assert.Single(Peddler.All);
        // The setting is read live, so changing it mid-round takes effect.
        Plugin.ScaredOfGhosts.Value = true;
        // Lifting him 30 units takes him off the navmesh, and he despawns within 2.5 s, sooner
        // than the 6 s walk-off.
        p.transform.position += Vector3.up * 30f;
        g.Run(2.5f);
        Assert.Empty(Peddler.All);
    });

    [Fact]
    public void A_hostile_creature_hunts_and_bites_him_and_he_swings_back() => Run(() =>
    {
        Meet(0, "[Combat]", "Peddler Health = 40");
        var g = Game.Current;
        var crawler = g.Spawn("Crawler");
        g.Run(6f);
        // Within 6 s the creature has taken damage from him and he has died of its bites.
        Assert.True(crawler.enemyHP < 3);
        Assert.True(Tipped("The Peddler has fallen!"));
    });

    [Fact]
    public void Passive_creatures_and_fights_switched_off_leave_him_be() => Run(() =>
    {
        // At 1 health any bite would kill him, so surviving shows he was left alone.
        Meet(0, "[Combat]", "Peddler Health = 1");
        var g = Game.Current;
        g.Spawn("Hoarding bug");
        g.Spawn("Manticoil");
        g.Run(4f);
        Assert.Single(Peddler.All);
        // Turning fights off live stops even a hostile creature from attacking.
        Plugin.Fights.Value = false;
        g.Spawn("Crawler");
        g.Run(4f);
        Assert.Single(Peddler.All);
    });

    [Fact]
    public void The_helm_lit_from_the_torch_and_used_beside_his_remains_in_the_ship_brings_him_back() => Run(() =>
    {
        var p = Meet(0, "[Combat]", "Peddler Health = 25");
        var g = Game.Current;
        g.Hit("Peddler");
        var helm = Object.FindObjectOfType<DarkLantern>();
        var body = Object.FindObjectOfType<PeddlerRemains>();
        var torch = Object.FindObjectOfType<KindlingTorch>();
        g.Go(helm.transform.position);
        g.Me.Grab(helm);
        // Unlit, the helm cannot revive him.
        g.Me.ActivateItem_performed(default);
        Assert.True(Tipped("It won't catch."));
        g.Go(torch.transform.position);
        g.Me.Grab(torch);
        // The helm is in slot 0 and the torch in slot 1, and using the helm consumes the torch to
        // light it.
        g.Me.SwitchToItemSlot(0);
        g.Me.ActivateItem_performed(default);
        Assert.True(helm.Lit);
        Assert.Null(g.Me.ItemSlots[1]);
        // The lighting is sent once to each of clients 1 to 3.
        Assert.Equal(3, Sent("LP_Helm", 1) + Sent("LP_Helm", 2) + Sent("LP_Helm", 3));
        // Far from the remains it asks where he is.
        g.Go(new Vector3(4f, 0f, -2f));
        g.Me.ActivateItem_performed(default);
        Assert.True(Tipped("Where is he?"));
        g.Go(body.transform.position);
        // Beside the remains where he fell it still refuses.
        g.Me.ActivateItem_performed(default);
        Assert.True(Tipped("Not here."));
        g.Me.Grab(body);
        g.Me.Discard_performed(default);
        g.Me.SwitchToItemSlot(0);
        // In orbit it refuses again.
        g.EndDay();
        g.Me.ActivateItem_performed(default);
        Assert.True(Tipped("Not up here."));
        g.Land();
        g.Go(body.transform.position);
        g.Me.ActivateItem_performed(default);
        // After landing, use beside the remains brings him back within 5 s and uses up the helm.
        g.Run(5f);
        Assert.True(Assert.Single(Peddler.All).Revived);
        Assert.True(Tipped("The Peddler rises from the embers!"));
        Assert.Null(g.Me.ItemSlots[0]);
    });

    [Fact]
    public void A_clients_requests_reach_the_hosts_handlers_and_the_hosts_updates_are_addressed_to_the_clients() => Run(() =>
    {
        var p = Meet(0, "[Peddler]", "Special Trades Per Peddler = 0", "Plain Items Per Peddler = 1", "Offer List = Flashlight:1");
        var g = Game.Current;
        // Players[1] is client 1, and the gems spawned at her feet are picked up by distance.
        var ada = g.Players[1];
        Peddler.SpawnItem(Plugin.GemItem, ada.transform.position, false);
        Peddler.SpawnItem(Plugin.GemItem, ada.transform.position, false);
        g.Run(Time.Step);
        var gem = Object.FindObjectsOfType<GreenGem>().Where(x => Vector3.Distance(x.transform.position, ada.transform.position) < 1f).ToArray();
        ada.Grab(gem[0]);
        ulong id = p.NetworkObjectId, gemId = gem[0].NetworkObjectId;
        // Naming a gem she does not hold changes nothing.
        From(1, "LP_Take", w => { w.Write(1); w.Write(0); w.Write(gem[1].NetworkObjectId); });
        Assert.True(gem[1].IsSpawned && ada.ItemSlots[0] == gem[0]);
        // Naming the gem she holds empties her slot and despawns it.
        From(1, "LP_Take", w => { w.Write(1); w.Write(0); w.Write(gemId); });
        Assert.Null(ada.ItemSlots[0]);
        Assert.False(gem[0].IsSpawned);
        From(1, "LP_Give", w => { w.Write(id); w.Write(false); });
        // Her hand is Hand(1), separate from the host's Hand(0).
        Assert.Equal(new[] { 1, 0 }, p.Hand(1));
        // Each client gets exactly one hand update.
        Assert.Equal(new[] { 1, 1, 1 }, new ulong[] { 1, 2, 3 }.Select(c => Sent("LP_Hand", c)));
        From(1, "LP_Back", w => w.Write(id));
        Assert.Equal(new[] { 0, 0 }, p.Hand(1));
        From(1, "LP_Give", w => { w.Write(id); w.Write(false); });
        // Offer 0 is the flashlight, so the sale spends the gem and lowers its stock, and the
        // change goes out to other clients too.
        From(1, "LP_Buy", w => { w.Write(id); w.Write(0); });
        Assert.Equal(new[] { 0, 0 }, p.Hand(1));
        Assert.Equal(1, p.Offers[0].Stock);
        Assert.Equal(1, Sent("LP_Stock", 2));
        int tips = Sent("LP_Tip", 3);
        From(1, "LP_Give", w => { w.Write(id); w.Write(false); });
        // With no specials, index 1 is Fresh Wares, so his roll advances with a roll message, one
        // tip and effects.
        From(1, "LP_Buy", w => { w.Write(id); w.Write(1); });
        Assert.Equal(1, p.Roll);
        Assert.True(Sent("LP_Roll", 3) == 1 && Sent("LP_Tip", 3) == tips + 1 && Sent("LP_Fx", 3) > 0);
        int before = Sent("LP_Stock", 1);
        // A sync sends one stock message per offer and one more roll message, to the requester
        // only.
        From(1, "LP_Sync", w => w.Write(id));
        Assert.Equal(p.Offers.Count, Sent("LP_Stock", 1) - before);
        Assert.Equal(2, Sent("LP_Roll", 1));
        Assert.Equal(1, Sent("LP_Roll", 2));
    });
}
