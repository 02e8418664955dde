using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Harmony's patches and the stand-ins' scene are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimCraftFromContainers.Tests
{
    /// <summary>
    /// Each test's scene on the stand-ins: a local player at the origin with an empty inventory, around the one
    /// plugin that is loaded as the BepInEx loader loads it. Settings a test changes and objects it makes are
    /// undone when it ends.
    /// </summary>
    public abstract class SceneTest : IDisposable
    {
        protected static CraftFromContainersPlugin Plugin;

        private readonly List<GameObject> _objects = new List<GameObject>();
        private readonly List<Action> _restore = new List<Action>();
        protected readonly Player Player;
        protected readonly ItemDrop Wood;

        // Loaded before the first test, whichever it is, and loaded again by the unload test.
        static SceneTest()
        {
            Plugin = Load();
        }

        protected SceneTest()
        {
            // Past the 5 s rescan interval, so each scene is scanned afresh.
            Time.time += 10f;
            ZoneSystem.instance = new ZoneSystem();
            DLCMan.instance = new DLCMan();
            Wood = Item("$item_wood");
            Player = Make("Player", 0f).AddComponent<Player>();
            Player.m_playerID = 1;
            Player.m_localPlayer = Player;
        }

        protected static CraftFromContainersPlugin Load() =>
            new GameObject("BepInEx_Manager").AddComponent<CraftFromContainersPlugin>();

        protected GameObject Make(string name, float x)
        {
            var go = new GameObject(name);
            go.transform.position = new Vector3(x, 0f, 0f);
            _objects.Add(go);
            return go;
        }

        protected ItemDrop Item(string name, int maxQuality = 1)
        {
            var item = Make(name, 0f).AddComponent<ItemDrop>();
            item.m_itemData.m_shared.m_name = name;
            item.m_itemData.m_shared.m_maxQuality = maxQuality;
            return item;
        }

        protected Container Chest(float x, ItemDrop item, int count, int quality = 1)
        {
            var chest = Make("Chest", x).AddComponent<Container>();
            chest.GetInventory().AddItem(item, count, quality);
            return chest;
        }

        protected CraftingStation Station(float x, float range)
        {
            var station = Make("Workbench", x).AddComponent<CraftingStation>();
            station.m_name = "$piece_workbench";
            station.m_rangeBuild = range;
            return station;
        }

        protected Piece Piece(CraftingStation station, params Piece.Requirement[] resources)
        {
            var piece = Make("Piece", 0f).AddComponent<Piece>();
            piece.m_craftingStation = station;
            piece.m_resources = resources;
            return piece;
        }

        protected void Ghost(float x) => Player.SetPlacementGhost(Make("Ghost", x));

        /// <summary>A panel row, with the children the game's panels fill.</summary>
        protected GameObject Row()
        {
            var row = Make("Row", 0f);
            Make("res_icon", 0f).AddComponent<Image>().transform.SetParent(row.transform);
            Make("res_amount", 0f).AddComponent<TMP_Text>().transform.SetParent(row.transform);
            return row;
        }

        protected static TMP_Text Amount(GameObject row) => row.transform.Find("res_amount").GetComponent<TMP_Text>();

        protected static Piece.Requirement Needs(ItemDrop item, int amount) =>
            new Piece.Requirement { m_resItem = item, m_amount = amount };

        protected static Recipe Recipe(params Piece.Requirement[] resources) => new Recipe { m_resources = resources };

        protected static int WoodIn(Inventory inventory) => inventory.CountItems("$item_wood", -1, true);

        // Each player action comes in a new frame, as in the game, since the search is memoised for the frame.
        protected bool CanCraft(Recipe recipe)
        {
            Time.frameCount++;
            return Player.HaveRequirementItems(recipe, false, 1, 1);
        }

        protected bool CanBuild(Piece piece, Player.RequirementMode mode = global::Player.RequirementMode.CanBuild)
        {
            Time.frameCount++;
            return Player.HaveRequirements(piece, mode);
        }

        protected void Consume(params Piece.Requirement[] requirements)
        {
            Time.frameCount++;
            Player.ConsumeResources(requirements, 1, -1, 1);
        }

        /// <summary>Changes a General setting through the plugin's Config, as a configuration manager does.</summary>
        protected void Set<T>(string key, T value)
        {
            var entry = Plugin.Config.Bind("General", key, value, "");
            var old = entry.Value;
            _restore.Add(() => entry.Value = old);
            entry.Value = value;
        }

        public void Dispose()
        {
            foreach (var restore in _restore)
                restore();
            foreach (var go in _objects)
                UnityEngine.Object.Destroy(go);
        }
    }
}
