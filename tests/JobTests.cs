/*
 * Checks each thing the plugin does by calling the game's patched methods the way the game calls
 * them, on a scene that SceneTest sets up for each test. The checks cover crafting and building,
 * consuming materials, both panels' rows, and the plain game answers when the plugin is turned off
 * or unloaded. Each test uses the player at the origin, and chests and stations placed along the x
 * axis, so every distance in these tests is a difference of x values.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimCraftFromContainers.Tests
{
    /// <summary>One test a job of the plugin, through the game's own methods as the game calls them.</summary>
    public class JobTests : SceneTest
    {
        [Fact]
        public void LoadPatchesEveryTargetAndBindsDefaults()
        {
            // HaveRequirements is looked up with its argument types so that the lookup picks the
            // (Piece, RequirementMode) overload.
            var targets = new[]
            {
                AccessTools.Method(typeof(Player), "HaveRequirementItems"),
                AccessTools.Method(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) }),
                AccessTools.Method(typeof(Player), "ConsumeResources"),
                AccessTools.Method(typeof(InventoryGui), "SetupRequirement"),
                AccessTools.Method(typeof(Hud), "SetupPieceInfo"),
            };
            foreach (var target in targets)
                Assert.Contains(Harmony.GetPatchInfo(target).Postfixes, p => p.owner == CraftFromContainersPlugin.PluginGuid);
            // targets[2] is ConsumeResources, which also carries a prefix as well as a postfix.
            Assert.Contains(Harmony.GetPatchInfo(targets[2]).Prefixes, p => p.owner == CraftFromContainersPlugin.PluginGuid);

            // Bind returns the entry that is already bound, so each value here is the plugin's
            // default and the default passed in is ignored; for example, Enabled comes back true
            // although false is passed.
            Assert.True(Plugin.Config.Bind("General", "Enabled", false, "").Value);
            Assert.Equal(10f, Plugin.Config.Bind("General", "Range", 0f, "").Value);
            Assert.True(Plugin.Config.Bind("General", "UseStationBuildRange", false, "").Value);
            Assert.True(Plugin.Config.Bind("General", "RequireAccess", false, "").Value);
            Assert.False(Plugin.Config.Bind("Diagnostics", "DebugLogging", true, "").Value);
        }

        [Fact]
        public void CraftingCheckCountsChestInRange()
        {
            Player.GetInventory().AddItem(Wood, 2, 1);
            Chest(5f, Wood, 3);
            // The player's 2 wood and the chest's 3 wood meet the need of 5 only together.
            Assert.True(CanCraft(Recipe(Needs(Wood, 5))));
        }

        [Fact]
        public void BuildingCheckUsesStationCoveringOnlyTheGhost()
        {
            Chest(35f, Wood, 5);
            // The station at 30 m reaches from 20 to 40. That range covers the ghost at 25 and the
            // chest at 35, but not the player at 0, who is 35 m from the chest and well beyond the
            // 10 m player range.
            var piece = Piece(Station(30f, 10f), Needs(Wood, 5));
            Ghost(25f);
            Assert.True(CanBuild(piece));
        }

        [Fact]
        public void ConsumingTakesInventoryFirstThenChestsInOrder()
        {
            Player.GetInventory().AddItem(Wood, 4, 1);
            // The stone chest is the nearest, but it holds no wood, so its view stays unowned.
            var stones = Chest(1f, Item("$item_stone"), 5);
            var first = Chest(2f, Wood, 3);
            var second = Chest(3f, Wood, 10);
            var views = new[] { stones, first, second }.Select(c => c.gameObject.AddComponent<ZNetView>()).ToArray();

            // The 10 wood come from the player's 4, then 3 from the chest at 2 m, then 3 from the
            // chest at 3 m, which leaves it 7. The chests taken from claim ownership.
            Consume(Needs(Wood, 10));

            Assert.Equal(0, WoodIn(Player.GetInventory()));
            Assert.Equal(0, WoodIn(first.GetInventory()));
            Assert.Equal(7, WoodIn(second.GetInventory()));
            Assert.Equal(new[] { false, true, true }, views.Select(v => v.IsOwner()));
        }

        [Fact]
        public void CraftingPanelRowTurnsWhiteWhenChestFillsIt()
        {
            Chest(2f, Wood, 5);
            var row = Row();
            Time.frameCount++;
            Assert.True(InventoryGui.SetupRequirement(row.transform, Needs(Wood, 5), Player, true, 1, 1));
            // The player holds no wood, so white can only come from the chest's 5.
            Assert.Equal(Color.white, Amount(row).color);
        }

        [Fact]
        public void BuildPanelLightsStationRowWhenStationCoversOnlyTheGhost()
        {
            var station = Station(30f, 10f);
            var piece = Piece(station, Needs(Wood, 1));
            Ghost(25f);
            // Row 1 is the station row, because SetupPieceInfo puts the station's row right after
            // the piece's one material row.
            var hud = new Hud { m_requirementItems = new[] { Row(), Row() } };
            Amount(hud.m_requirementItems[1]).text = "1"; // left from an earlier piece

            Time.frameCount++;
            hud.SetupPieceInfo(piece);

            // Measured from the player at 0, the station at 30 with a range of 10 is out of reach
            // and the row would be grey; white shows the ghost's position is used.
            Assert.Equal(Color.white, hud.m_requirementItems[1].transform.Find("res_icon").GetComponent<Image>().color);
            Assert.Equal("", Amount(hud.m_requirementItems[1]).text);
            Assert.True(station.m_areaMarkerShown);
        }

        [Fact]
        public void EnabledOffGivesTheGameAnswers()
        {
            var chest = Chest(2f, Wood, 5);
            // Set puts the old value back when the test is disposed.
            Set("Enabled", false);
            Assert.False(CanCraft(Recipe(Needs(Wood, 5))));
            Consume(Needs(Wood, 5));
            Assert.Equal(5, WoodIn(chest.GetInventory()));
        }

        [Fact]
        public void UnloadGivesTheGameAnswers()
        {
            var chest = Chest(2f, Wood, 5);
            UnityEngine.Object.Destroy(Plugin);
            try
            {
                Assert.False(CanCraft(Recipe(Needs(Wood, 5))));
                Consume(Needs(Wood, 5));
                Assert.Equal(5, WoodIn(chest.GetInventory()));
            }
            finally
            {
                // Plugin is static and shared by the tests that run later, so the plugin is loaded
                // again even when an assert fails.
                Plugin = Load();
            }
        }
    }
}
