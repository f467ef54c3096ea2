/*
 * Holds the catalogue of effect trades, builds the Peddler's offer list and carries out a bought
 * offer. Pick draws a seeded set of specials and store items from Defs, the Plugin config and the
 * store pool. Run later switches on each offer's Kind to spawn an item, change world state or send
 * a tip, and returns true when the trade went through. Several false paths tell the buyer their
 * gems stay with him. Private game fields are reached through two reflection handles looked up
 * once and skipped when missing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Collections;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace LanternPeddler
{
    // Trades that are effects (or a whole place), not objects in your hand.
    static class Specials
    {
        /// <summary>
        /// Pick and Run never read Price here; the offered price comes from Plugin.SpecialPrice.
        /// Stock and Icon are copied into each Offer.
        /// </summary>
        internal struct Def { public Special Kind; public string Name; public string Desc; public int Price; public int Stock; public string[] Icon; }

        /// <summary>
        /// Order here does not matter for what is shown, since Pick draws at random and then sorts.
        /// The Refresh entry is handled apart from the rest and always added last.
        /// </summary>
        internal static readonly Def[] Defs = new[]
        {
            new Def{ Kind=Special.Lantern,  Name="Peddler's Lantern",Desc="A lantern that really lights the dark - in your hand or set on the floor.",  Price=3, Stock=2, Icon=Icons.Lantern },
            new Def{ Kind=Special.Bell,     Name="Stillness Bell",   Desc="Ring it once (LMB): every creature close by freezes for a few seconds.",   Price=3, Stock=2, Icon=Icons.Bell },
            new Def{ Kind=Special.Rift,     Name="Rift Charm",       Desc="Pulls you and everything you carry to your nearest friend (LMB) or the ship (Q).",Price=5,Stock=1,Icon=Icons.Rift },
            new Def{ Kind=Special.Dowser,   Name="Loot Dowser",      Desc="Beeps and glows faster the closer you are to scrap.",                      Price=4, Stock=1, Icon=Icons.Dowser },
            new Def{ Kind=Special.Hourglass,Name="Gilded Hourglass", Desc="Turn it over: for 60 seconds, scrap you pick up is worth 30% more.",          Price=4, Stock=1, Icon=Icons.Hourglass },
            new Def{ Kind=Special.Stew,     Name="Peddler's Stew",   Desc="A warm bowl. Restores all your health and stamina.",                       Price=2, Stock=2, Icon=Icons.Stew },
            new Def{ Kind=Special.Seed,     Name="Gem Seed",         Desc="Set it on the ground outside. Come back in 90 seconds to 3 gems.",         Price=2, Stock=2, Icon=Icons.Seed },
            new Def{ Kind=Special.Mystery,  Name="Mystery Bundle",   Desc="Something from the Company catalogue. He won't say what.",   Price=2, Stock=3, Icon=Icons.Mystery },
            new Def{ Kind=Special.CarePackage,Name="Company Care Package",Desc="He rings the Company. A drop pod lands outside with 4 random store items.",Price=6,Stock=1,Icon=Icons.Crate },
            new Def{ Kind=Special.Couriers, Name="Hoarder Couriers", Desc="Two hoarding bugs that stash scrap by the main entrance. Don't touch their pile while they watch.", Price=4, Stock=1, Icon=Icons.Bug },
            new Def{ Kind=Special.Rekindle, Name="Rekindle",         Desc="He whispers to the wiring. The facility's power comes back on.",             Price=2, Stock=1, Icon=Icons.Bulb },
            new Def{ Kind=Special.LuckyToss,Name="Lucky Toss",       Desc="Flip a gem with him. Green side up: 3 gems back. Otherwise he keeps it.",Price=1, Stock=3, Icon=Icons.Lucky },
            new Def{ Kind=Special.Rumor,    Name="Scrap Rumor",      Desc="He tells everyone how much scrap is left inside, and where the best piece is.",Price=1,Stock=2,Icon=Icons.Scroll },
            new Def{ Kind=Special.Flask,    Name="Warmth Flask",     Desc="One swig (LMB) and you won't tire for a while.",             Price=2, Stock=2, Icon=Icons.Flask },
            new Def{ Kind=Special.Compass,  Name="Wayfinder Compass",Desc="Its ember needle points to the main entrance when you're inside, and to the ship outside.",Price=2,Stock=1,Icon=Icons.Compass },
            new Def{ Kind=Special.CreditPouch,Name="Credit Pouch",   Desc="He swaps your gems for Company credits, straight into the crew's account.",Price=2,Stock=2,Icon=Icons.Pouch },
            new Def{ Kind=Special.Hush,     Name="Quiet Hour",       Desc="He hums a lullaby to the machines. Turrets, mines and spike traps go still for the rest of the day.",Price=5,Stock=1,Icon=Icons.Moon },
            new Def{ Kind=Special.Unlock,   Name="Skeleton Whisper", Desc="Every locked door and secure door in the facility swings open.",Price=3,Stock=1,Icon=Icons.Key },
            new Def{ Kind=Special.Polish,   Name="Scrap Polish",     Desc="He buffs every piece of scrap in your pockets: +25% value.",Price=2,Stock=2,Icon=Icons.Sparkle },
            new Def{ Kind=Special.BorrowedHour,Name="Borrowed Hour",Desc="He turns the clock back one hour. The ship waits a little longer.",Price=6,Stock=1,Icon=Icons.Clock },
            new Def{ Kind=Special.Geode,    Name="Gem Geode",        Desc="Crack it open together. Anywhere from 0 to 5 gems inside.",Price=2,Stock=3,Icon=Icons.Geode },
            new Def{ Kind=Special.Refresh,  Name="Fresh Wares",      Desc="He repacks and shows you a new set of trades.",             Price=1, Stock=99,Icon=Icons.Refresh },
        };

        /// <summary>
        /// Resolved once through reflection; null if the field cannot be found, and BorrowedHour
        /// then skips setting it.
        /// </summary>
        static readonly FieldInfo NextTimeSync = AccessTools.Field(typeof(TimeOfDay), "nextTimeSync");
        /// <summary>
        /// Same pattern for the hoarding bug's private nest flag; SetNest tests it for null before
        /// writing.
        /// </summary>
        static readonly FieldInfo ChoseNest = AccessTools.Field(typeof(HoarderBugAI), "choseNestPosition");

        /// <summary>
        /// Maps only the nine kinds that are held wares to their Plugin item; every other kind,
        /// including None and the events, gives null. A ware whose Plugin item is null is treated
        /// as unavailable by Pick.
        /// </summary>
        internal static Item WareItem(Special k)
        {
            switch (k)
            {
                case Special.Lantern: return Plugin.LanternItem;   case Special.Bell: return Plugin.BellItem;
                case Special.Rift: return Plugin.RiftItem;         case Special.Dowser: return Plugin.DowserItem;
                case Special.Hourglass: return Plugin.HourglassItem;case Special.Stew: return Plugin.StewItem;
                case Special.Seed: return Plugin.SeedItem;         case Special.Flask: return Plugin.FlaskItem;
                case Special.Compass: return Plugin.CompassItem;   default: return null;
            }
        }

        // Which specials today, plus how many / which store items. Deterministic per crew+day,
        // except Fresh Wares which reshuffles.
        internal static System.Collections.Generic.List<Offer> Pick(ulong netId, int roll)
        {
            // The crew id is multiplied by 2654435761 and masked to 31 bits so the int cast is
            // never negative. It is then XORed with the day's map seed and with roll*7919. With
            // roll 0 the last term is 0, so the first list of a day depends only on crew and map
            // seed; each reroll changes the seed.
            int seed = (int)((netId * 2654435761UL) & 0x7fffffff)
                     ^ (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0)
                     ^ (roll * 7919);
            // A private System.Random keeps this draw repeatable and separate from
            // UnityEngine.Random, which Run uses for its outcomes.
            var rng = new System.Random(seed);
            var list = new System.Collections.Generic.List<Offer>();

            var specials = new System.Collections.Generic.List<Def>();
            // A special qualifies only if it is not Refresh, its configured price is above zero,
            // and it is either a ware with a loaded item or an event kind.
            foreach (var d in Defs)
                if (d.Kind != Special.Refresh && Plugin.SpecialPrice(d.Kind) > 0 &&
                    (WareItem(d.Kind) != null || IsEvent(d.Kind))) specials.Add(d);
            // Clamped to the eligible count: a setting of 5 with 3 eligible specials shows 3, and
            // a negative setting shows none.
            int n = Mathf.Clamp(Plugin.SpecialsShown.Value, 0, specials.Count);
            while (list.Count < n && specials.Count > 0)
            {
                // Drawing and removing the chosen entry means no special appears twice in one
                // list.
                int i = rng.Next(specials.Count);
                var d = specials[i]; specials.RemoveAt(i);
                // Event offers get a null Item here, which is why Run switches on Kind and only
                // reads Item for wares and store items.
                list.Add(new Offer { Kind = d.Kind, Item = WareItem(d.Kind), Name = d.Name, Desc = d.Desc,
                                     Price = Plugin.SpecialPrice(d.Kind), Stock = d.Stock,
                                     Icon = Icons.Tex(d.Kind.ToString(), d.Icon) });
            }

            // A few ordinary store items from his pack, then everything sorted by price.
            var pool = new System.Collections.Generic.List<Plugin.ItemOffer>(Plugin.Pool());
            // Store items are capped at 6 whatever the config says, and the loop also stops early
            // if the pool runs out.
            int m = Mathf.Clamp(Plugin.ItemsShown.Value, 0, 6);
            for (int i = 0; i < m && pool.Count > 0; i++)
            {
                int idx = rng.Next(pool.Count);
                var o = pool[idx]; pool.RemoveAt(idx);
                // Store items carry Kind None, a fixed stock of 2 and the game's own itemIcon
                // instead of a generated texture.
                list.Add(new Offer { Kind = Special.None, Item = o.Item, Name = o.Item.itemName,
                    Desc = "From his pack. Works like the one from the store.", Price = o.Price, Stock = 2,
                    ItemIcon = o.Item.itemIcon });
            }
            // Cheapest first. List.Sort is not stable, so offers with equal prices may come out in
            // any order.
            list.Sort((a, b) => a.Price.CompareTo(b.Price));

            // Refresh is appended after the sort so it always sits at the end of the list,
            // whatever its price; a price of 0 or less leaves it out entirely.
            int rp = Plugin.SpecialPrice(Special.Refresh);
            if (rp > 0)
                foreach (var d in Defs)
                    if (d.Kind == Special.Refresh)
                        list.Add(new Offer { Kind = d.Kind, Name = d.Name, Desc = d.Desc, Price = rp,
                                             Stock = d.Stock, Icon = Icons.Tex(d.Kind.ToString(), d.Icon) });
            return list;
        }

        /// <summary>
        /// Kinds that need no Plugin ware item to be offered. Refresh is listed too, but Pick drops
        /// it before this test.
        /// </summary>
        static bool IsEvent(Special k)
        {
            return k == Special.Mystery || k == Special.CarePackage || k == Special.Couriers
                || k == Special.Rekindle || k == Special.LuckyToss || k == Special.Rumor
                || k == Special.CreditPouch || k == Special.Hush || k == Special.Unlock
                || k == Special.Polish || k == Special.BorrowedHour || k == Special.Geode
                || k == Special.Refresh;
        }

        /// <summary>
        /// Carries out one bought offer. front is where spawned items appear, buyer is read only by
        /// Polish, and p is used for Reroll, the Rumor distance and as the coroutine host for
        /// couriers. Any kind not matched falls through to false.
        /// </summary>
        internal static bool Run(Peddler p, Offer o, Vector3 front, PlayerControllerB buyer)
        {
            switch (o.Kind)
            {
                case Special.Refresh:
                    // Reroll is called before the tip, and the trade always counts as done.
                    p.Reroll(); Net.SendTip("The Peddler repacks his things...", "\"How about these, then?\"");
                    return true;

                case Special.CreditPouch:
                {
                    Terminal term = UnityEngine.Object.FindObjectOfType<Terminal>();
                    if (term == null) return false;
                    // At least 1 credit is paid even when the configured amount is 0 or negative.
                    int c = Mathf.Max(1, Plugin.PouchCredits.Value);
                    term.groupCredits += c;
                    // The new total is written locally first and then sent through the RPC
                    // together with the current dropship count.
                    term.SyncGroupCreditsServerRpc(term.groupCredits, term.numberOfItemsInDropship);
                    Net.SendTip("Credit Pouch", "+" + c + " credits for the crew. Now " + term.groupCredits + ".");
                    return true;
                }

                case Special.Hush:
                {
                    // n counts every device switched off across all three kinds. Each call sits in
                    // its own try so one failing device does not stop the rest; mines that already
                    // exploded are skipped.
                    int n = 0;
                    foreach (var t in UnityEngine.Object.FindObjectsOfType<Turret>())
                    { try { t.ToggleTurretEnabled(false); n++; } catch { } }
                    foreach (var mine in UnityEngine.Object.FindObjectsOfType<Landmine>())
                    { try { if (!mine.hasExploded) { mine.ToggleMine(false); n++; } } catch { } }
                    foreach (var sp in UnityEngine.Object.FindObjectsOfType<SpikeRoofTrap>())
                    { try { sp.ToggleSpikesEnabled(false); n++; } catch { } }
                    Net.SendTip("A quiet hour...", n == 0 ? "There was nothing here to hush. He hums anyway."
                                                          : n + " turrets, mines and traps have gone still for the rest of the day.");
                    return true;
                }

                case Special.Unlock:
                {
                    int n = 0;
                    // Only doors still locked are unlocked and counted. Every big door found is
                    // sent an open request and counted whatever its current state, so the "already
                    // open" text shows only when neither kind yields a count.
                    foreach (var d in UnityEngine.Object.FindObjectsOfType<DoorLock>())
                    { try { if (d.isLocked) { d.UnlockDoorSyncWithServer(); n++; } } catch { } }
                    foreach (var b in UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>())
                    { try { if (b.isBigDoor) { b.SetDoorOpenServerRpc(true); n++; } } catch { } }
                    Net.SendTip("A skeleton whisper.", n == 0 ? "Every door here was already open."
                                                              : n + " doors click open somewhere in the facility.");
                    return true;
                }

                case Special.Polish:
                {
                    // Polish needs a buyer because only that player's slots are touched.
                    if (buyer == null) return false;
                    // Polish the buyer's carried scrap only - the trade is theirs.
                    var refs = new List<NetworkObjectReference>(); var vals = new List<int>();
                    foreach (var g in buyer.ItemSlots)
                    {
                        // Empty slots, non-scrap items and scrap worth 0 or less are skipped.
                        if (g == null || g.itemProperties == null || !g.itemProperties.isScrap || g.scrapValue <= 0) continue;
                        // Rounds up, so 10 becomes 13 (12.5 rounded up) and 1 becomes 2; every
                        // polished piece gains at least 1.
                        int nv = Mathf.CeilToInt(g.scrapValue * 1.25f);
                        g.SetScrapValue(nv);
                        refs.Add(g.NetworkObject); vals.Add(nv);
                    }
                    // No eligible scrap means no trade, and the tip goes only to the buyer.
                    if (refs.Count == 0) { Net.SendTipTo(buyer, "Nothing to polish.", "\"Bring me some scrap first.\" Your gems stay in his hand."); return false; }
                    // The new values were already set locally; a failing sync is swallowed and the
                    // trade still succeeds.
                    try { RoundManager.Instance.SyncScrapValuesClientRpc(refs.ToArray(), vals.ToArray()); } catch { }
                    Net.SendTipTo(buyer, "Polished!", refs.Count + " pieces of your scrap are worth 25% more.");
                    return true;
                }

                case Special.BorrowedHour:
                {
                    var tod = TimeOfDay.Instance;
                    if (tod == null || tod.currentLevel == null) return false;
                    // One hour of globalTime is lengthOfHours divided by the moon's speed
                    // multiplier, with the multiplier floored at 0.1 to avoid dividing by zero.
                    // With lengthOfHours 100 and a multiplier of 2, one hour is 50.
                    float hour = tod.lengthOfHours / Mathf.Max(0.1f, tod.currentLevel.DaySpeedMultiplier);
                    // The rewind cannot go past the start of the day. If 1 or less could be given
                    // back, for example right after landing, the trade fails.
                    float back = Mathf.Min(hour, tod.globalTime);
                    if (back <= 1f) return false;
                    // The clock and the deadline move by the same amount.
                    tod.globalTime -= back;
                    tod.timeUntilDeadline += back;
                    // Sets the private nextTimeSync to 0 when the reflection lookup succeeded.
                    if (NextTimeSync != null) NextTimeSync.SetValue(tod, 0f);
                    // timeUntilDeadline is truncated to int for the RPC; a failing call is
                    // swallowed after the local time has already moved.
                    try { tod.SyncTimeClientRpc(tod.globalTime, (int)tod.timeUntilDeadline); } catch { }
                    Net.SendTip("Borrowed Hour", "The sun slides back. You have an extra hour today.");
                    return true;
                }

                case Special.Geode:
                {
                    // The integer Random.Range excludes its upper bound, so n is 0 to 5 inclusive.
                    int n = Random.Range(0, 6);
                    // Each gem is jittered within 0.15 units of front so they do not spawn on one
                    // point.
                    for (int i = 0; i < n; i++) Peddler.SpawnItem(Plugin.GemItem, front + Random.insideUnitSphere * 0.15f);
                    Net.SendTip("Crack!", n == 0 ? "Hollow. The Peddler shrugs." : n == 1 ? "One gem inside." : n + " gems tumble out.");
                    return true;
                }

                // Store items and held wares both spawn the Item Pick stored in the offer.
                case Special.None:
                case Special.Lantern: case Special.Bell: case Special.Rift: case Special.Dowser:
                case Special.Hourglass: case Special.Stew: case Special.Seed: case Special.Flask: case Special.Compass:
                    Peddler.SpawnItem(o.Item, front);
                    return true;

                case Special.Rumor:
                {
                    // Scrap still in the facility: count and total it up.
                    int n = 0, total = 0; GrabbableObject best = null;
                    // Counts only loose scrap inside the facility: anything held, in the ship room
                    // or in the elevator is ignored.
                    foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
                    {
                        if (g == null || g.isHeld || g.isInShipRoom || g.isInElevator || !g.isInFactory) continue;
                        if (g.itemProperties == null || !g.itemProperties.isScrap || g.scrapValue <= 0) continue;
                        n++; total += g.scrapValue;
                        // Strict greater-than keeps the first piece found among equal values.
                        if (best == null || g.scrapValue > best.scrapValue) best = g;
                    }
                    // An empty facility still counts as a completed trade.
                    if (n == 0) { Net.SendTip("The Peddler shrugs.", "\"Nothing left in here worth carrying.\""); return true; }
                    // Distance is measured from the Peddler, not the buyer, and rounded to whole
                    // metres.
                    string tail = best != null ? " Best piece: " + best.itemProperties.itemName + " (" + best.scrapValue + "), " + Mathf.RoundToInt(Vector3.Distance(best.transform.position, p.transform.position)) + " m from here." : "";
                    Net.SendTip("The Peddler leans in...", n + " pieces of scrap left inside, worth about " + total + "." + tail);
                    return true;
                }

                case Special.Mystery:
                {
                    // Store returns only non-null items with a spawn prefab; an empty result fails
                    // the trade.
                    var store = Store();
                    if (store.Length == 0) return false;
                    // Uses the unseeded Unity random, so the item differs from purchase to
                    // purchase.
                    Item item = store[Random.Range(0, store.Length)];
                    Peddler.SpawnItem(item, front);
                    Net.SendTip("The Peddler rummages in his pack...", "...and pulls out a " + item.itemName + ".");
                    return true;
                }

                case Special.CarePackage:
                {
                    // A normal Company drop pod delivery of random store items.
                    Terminal term = UnityEngine.Object.FindObjectOfType<Terminal>();
                    ItemDropship ship = UnityEngine.Object.FindObjectOfType<ItemDropship>();
                    var store = term != null ? term.buyableItemsList : null;
                    // Any missing piece fails the trade before anything is ordered.
                    if (term == null || ship == null || store == null || store.Length == 0)
                    { Net.SendTip("No drop pods reach this moon.", "Your gems stay in his hand."); return false; }
                    var names = new List<string>();
                    // Four draws with replacement, so duplicates are possible. Null entries are
                    // skipped, so fewer than four may be ordered. The stored value is the index
                    // into buyableItemsList.
                    for (int i = 0; i < 4; i++)
                    {
                        int pick = Random.Range(0, store.Length);
                        Item item = store[pick];
                        if (item == null) continue;
                        term.orderedItemsFromTerminal.Add(pick);
                        names.Add(item.itemName);
                    }
                    // Grows by the number actually ordered, which can be less than 4.
                    term.numberOfItemsInDropship += names.Count;
                    Net.SendTip("A Company drop pod is on its way!", string.Join(", ", names.ToArray()));
                    return true;
                }

                case Special.Couriers:
                    // SpawnCouriers sends its own tips and decides success.
                    return SpawnCouriers(p);

                case Special.Rekindle:
                    // Without a RoundManager the power cannot be switched and the trade fails.
                    if (RoundManager.Instance == null) return false;
                    RoundManager.Instance.SwitchPower(true);
                    Net.SendTip("The lights flicker back to life.", "The Peddler pats the wall, pleased.");
                    return true;

                case Special.LuckyToss:
                    // Random.value lies in [0, 1], so the buyer wins 45% of tosses.
                    if (Random.value < 0.45f)
                    {
                        for (int i = 0; i < 3; i++) Peddler.SpawnItem(Plugin.GemItem, front + Random.insideUnitSphere * 0.15f);
                        Net.SendTip("Green side up!", "The Peddler grumbles and pays out 3 gems.");
                    }
                    else Net.SendTip("Grey side up.", "The Peddler pockets the gem with a happy chime.");
                    // Both outcomes count as a completed trade.
                    return true;
            }
            // Reached only by kinds with no case above.
            return false;
        }

        /// <summary>
        /// Builds a fresh array on each call from the terminal's store list; with no terminal or
        /// list the array is empty.
        /// </summary>
        static Item[] Store()
        {
            Terminal t = UnityEngine.Object.FindObjectOfType<Terminal>();
            var l = new System.Collections.Generic.List<Item>();
            if (t != null && t.buyableItemsList != null)
                foreach (var i in t.buyableItemsList) if (i != null && i.spawnPrefab != null) l.Add(i);
            return l.ToArray();
        }

        // Two hoarding bugs spawned near the main entrance, told to nest right there.
        static bool SpawnCouriers(Peddler p)
        {
            // Hires up to two hoarding bugs around the main entrance. Fails with a tip if the
            // enemy type is not found in any level.
            RoundManager rm = RoundManager.Instance;
            EnemyType bug = FindEnemy("Hoarding bug");
            if (rm == null || bug == null) { Net.SendTip("No hoarding bugs answer.", "Your gems stay in his hand."); return false; }
            // The nest position is the main entrance point; both bugs are later given this same
            // point as their nest.
            Vector3 nest = RoundManager.FindMainEntrancePosition(true, false);
            int spawned = 0;
            // Exactly two attempts with no retries, so 0, 1 or 2 bugs may spawn.
            for (int tries = 0; tries < 2; tries++)
            {
                // A random point within 6 units of the entrance is snapped to the nearest NavMesh
                // position within 5 units. The attempt is skipped if none is found.
                Vector3 pos = nest + Random.insideUnitSphere * 6f;
                if (!NavMesh.SamplePosition(pos, out NavMeshHit hit, 5f, NavMesh.AllAreas)) continue;
                NetworkObjectReference r = rm.SpawnEnemyGameObject(hit.position, Random.Range(0f, 360f), -1, bug);
                // An attempt whose spawned object cannot be resolved is skipped and not counted.
                if (!r.TryGet(out NetworkObject no)) continue;
                var hb = no.GetComponent<HoarderBugAI>();
                // The nest is set right away and again later by a coroutine run on the Peddler.
                if (hb != null) { SetNest(hb, nest); p.StartCoroutine(NestLater(hb, nest)); }
                spawned++;
            }
            // Only a total failure returns false; the success tip always speaks of two bugs.
            if (spawned == 0) return false;
            Net.SendTip("Hoarder couriers hired.", "Two hoarding bugs appear by the main entrance and start stashing scrap there.");
            return true;
        }

        /// <summary>
        /// Writes the public nest position and, when the reflection lookup succeeded, sets the
        /// private chose-nest flag to true.
        /// </summary>
        static void SetNest(HoarderBugAI hb, Vector3 nest)
        {
            if (hb == null) return;
            hb.nestPosition = nest;
            if (ChoseNest != null) ChoseNest.SetValue(hb, true);
        }

        /// <summary>
        /// Sets the same nest again 0.5 s and then 2.5 s after spawning. SetNest's null check
        /// covers a bug destroyed in between, since Unity compares destroyed objects equal to null.
        /// </summary>
        static IEnumerator NestLater(HoarderBugAI hb, Vector3 nest)
        {
            yield return new WaitForSeconds(0.5f);
            SetNest(hb, nest);
            yield return new WaitForSeconds(2f);
            SetNest(hb, nest);
        }

        /// <summary>
        /// Searches every level's enemy list in order and returns the first type whose name matches
        /// case-insensitively, or null if none matches or the round is not set up.
        /// </summary>
        static EnemyType FindEnemy(string name)
        {
            StartOfRound s = StartOfRound.Instance;
            if (s == null || s.levels == null) return null;
            foreach (var lvl in s.levels)
            {
                if (lvl == null || lvl.Enemies == null) continue;
                foreach (var e in lvl.Enemies)
                    if (e != null && e.enemyType != null && string.Equals(e.enemyType.enemyName, name, StringComparison.OrdinalIgnoreCase))
                        return e.enemyType;
            }
            return null;
        }
    }
}
