// Stand-in for LethalLib.Modules (NetworkPrefabs, Items, Levels): prefabs are made inactive and out of
// the scene, items are added to the round's item list (and the store where the game would), and
// scrap is added to the levels' spawn tables.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        private static GameObject _holder;
        public static readonly List<GameObject> Registered = new();
        public static GameObject CreateNetworkPrefab(string name)
        {
            if (_holder == null) { _holder = new GameObject("NetworkPrefabs") { prefab = true }; _holder.SetActive(false); }
            var g = new GameObject(name);
            g.transform.SetParent(_holder.transform, false);
            g.AddComponent<NetworkObject>();
            Registered.Add(g);
            return g;
        }
    }

    public static class Levels
    {
        [System.Flags]
        public enum LevelTypes { None = 1, ExperimentationLevel = 4, AssuranceLevel = 8, VowLevel = 16, OffenseLevel = 32, MarchLevel = 64, RendLevel = 128, DineLevel = 256, TitanLevel = 512, Vanilla = 1020, Modded = 1024, All = -1 }
    }

    public static class Items
    {
        public sealed record ScrapItem(Item item, int rarity, Levels.LevelTypes levels);
        public static readonly List<Item> Registered = new();
        public static readonly List<ScrapItem> Scrap = new();

        public static void RegisterItem(Item item) { Registered.Add(item); Join(item); }
        public static void RegisterScrap(Item item, int rarity, Levels.LevelTypes levels)
        {
            Scrap.Add(new ScrapItem(item, rarity, levels));
            Join(item);
        }

        /// <summary>Puts the registered items into a round that has started; the game calls this from StartOfRound.Awake.</summary>
        internal static void Join(Item item)
        {
            var sor = StartOfRound.Instance;
            if (sor == null) return;
            if (!sor.allItemsList.itemsList.Contains(item)) sor.allItemsList.itemsList.Add(item);
            foreach (var s in Scrap)
                if (s.item == item)
                    foreach (var lvl in sor.levels)
                        if (!lvl.spawnableScrap.Exists(x => x.spawnableItem == item)) lvl.spawnableScrap.Add(new SpawnableItemWithRarity(item, s.rarity));
        }
        internal static void JoinAll() { foreach (var i in Registered) Join(i); foreach (var s in Scrap) Join(s.item); }
    }
}
