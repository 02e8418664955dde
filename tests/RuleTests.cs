/*
 * Pins down the rules beneath the plugin's jobs. These include the calls left with the game's
 * answer, quality matching, upgrade materials, and the build modes along with the world keys and
 * DLC. They also fix the range, including its boundary, its floor and its widening to a station,
 * along with access to private chests and the timing of rescans and destroyed chests. Each test
 * places chests along the x axis from the player at the origin, using the default range of 10
 * unless it changes a setting.
 */
using Xunit;

namespace ValheimCraftFromContainers.Tests
{
    /// <summary>The rules the jobs rest on: what the checks count, and which containers the search finds.</summary>
    public class RuleTests : SceneTest
    {
        [Fact]
        public void DiscoverScansAndOneIngredientRecipesKeepTheGameAnswer()
        {
            Chest(2f, Wood, 5);
            var recipe = Recipe(Needs(Wood, 5));
            // With discover set to true the game's answer stands, and the player's own 0 wood are
            // measured against 5.
            Assert.False(Player.HaveRequirementItems(recipe, true, 1, 1));
            recipe.m_requireOnlyOneIngredient = true;
            Assert.False(CanCraft(recipe));
        }

        [Fact]
        public void CraftingCheckDoesNotPoolQualities()
        {
            var bronze = Item("$item_bronze", 2);
            Player.GetInventory().AddItem(bronze, 3, 1);
            Chest(2f, bronze, 2, 2);
            // Pooled, 3 bronze of quality 1 and 2 of quality 2 would make 5. The false result
            // shows that qualities are kept apart.
            Assert.False(CanCraft(Recipe(Needs(bronze, 5))));
        }

        [Fact]
        public void UpgradeMaterialsCountOnlyAtAnUpgradingStation()
        {
            Chest(-5f, Wood, 2);
            var upgrade = Item("$item_upgrade");
            // At 32 m, this chest is out of the player's reach at the origin.
            Chest(32f, upgrade, 1);
            var recipe = Recipe(Needs(Wood, 2), new Piece.Requirement { m_resItem = upgrade, m_amount = 1, m_upgraderResource = true });
            // Away from stations, only the wood near the player is needed.
            Assert.True(CanCraft(recipe));
            // At the upgrading station, out of reach of the wood, only the upgrade material is.
            Player.transform.position = new UnityEngine.Vector3(30f, 0f, 0f);
            Player.m_currentStation = Station(30f, 20f);
            Player.m_currentStation.m_upgrader = true;
            // Standing at 30, the player reaches the upgrade chest 2 m away but not the wood 35 m
            // away, so true shows the wood requirement is skipped here.
            Assert.True(CanCraft(recipe));
        }

        [Fact]
        public void CanAlmostBuildNeedsTheStationKnownAndOneOfEach()
        {
            var stone = Item("$item_stone");
            Chest(2f, Wood, 1);
            Chest(3f, stone, 1);
            // Each material appears once in a chest, against a need of 5. The station at 50 is
            // known only after the player learns it.
            var piece = Piece(Station(50f, 10f), Needs(Wood, 5), Needs(stone, 5));
            Assert.False(CanBuild(piece, Player.RequirementMode.CanAlmostBuild));
            Player.AddKnownStation("$piece_workbench");
            Assert.True(CanBuild(piece, Player.RequirementMode.CanAlmostBuild));
        }

        [Fact]
        public void CanBuildNeedsAStationInRangeUnlessNoWorkbench()
        {
            Chest(2f, Wood, 5);
            var piece = Piece(Station(50f, 10f), Needs(Wood, 5));
            // The station at 50 with a range of 10 does not reach the player at 0.
            Assert.False(CanBuild(piece));
            ZoneSystem.instance.m_globalKeys.Add(GlobalKeys.NoWorkbench);
            Assert.True(CanBuild(piece));
        }

        [Fact]
        public void PieceOfAMissingDlcIsRefused()
        {
            Chest(2f, Wood, 5);
            var piece = Piece(null, Needs(Wood, 5));
            piece.m_dlc = "dlc";
            // The piece has no station, so only the DLC decides here.
            Assert.False(CanBuild(piece));
            DLCMan.instance.m_installedDLC.Add("dlc");
            Assert.True(CanBuild(piece));
        }

        [Fact]
        public void FreeBuildKeyLetsAPieceThroughWithNoMaterials()
        {
            // The chest offers stone but no wood, so the need for 5 wood is unmet until the
            // free-build key is set.
            Chest(2f, Item("$item_stone"), 1);
            var piece = Piece(null, Needs(Wood, 5));
            Assert.False(CanBuild(piece));
            ZoneSystem.instance.m_globalKeys.Add(piece.FreeBuildKey());
            Assert.True(CanBuild(piece));
        }

        [Fact]
        public void PlayerRangeIncludesItsBoundary()
        {
            Chest(10f, Wood, 1);
            Chest(10.1f, Wood, 1);
            // The chest at exactly 10 m counts and the one at 10.1 m does not, so 1 wood is found
            // but 2 are not.
            Assert.True(CanCraft(Recipe(Needs(Wood, 1))));
            Assert.False(CanCraft(Recipe(Needs(Wood, 2))));
        }

        [Fact]
        public void RangeHasAHalfMetreFloor()
        {
            // A range of 0 is raised to 0.5, which reaches the chest at 0.5 m.
            Set("Range", 0f);
            Chest(0.5f, Wood, 1);
            Assert.True(CanCraft(Recipe(Needs(Wood, 1))));
        }

        [Fact]
        public void StationBuildRangeWidensTheSearchOnlyWhenOn()
        {
            // The station's range runs from 10 to 50 and covers the chest at 45, which lies beyond
            // the player's 10 m.
            Player.m_currentStation = Station(30f, 20f);
            Chest(45f, Wood, 1);
            var recipe = Recipe(Needs(Wood, 1));
            Assert.True(CanCraft(recipe));
            Set("UseStationBuildRange", false);
            Assert.False(CanCraft(recipe));
        }

        [Fact]
        public void AnotherPlayersPrivateChestNeedsRequireAccessOff()
        {
            var chest = Chest(2f, Wood, 1);
            chest.m_privacy = Container.PrivacySetting.Private;
            // The chest's creator is player 2, while the local player is 1.
            chest.gameObject.AddComponent<Piece>().SetCreator(2);
            var recipe = Recipe(Needs(Wood, 1));
            Assert.False(CanCraft(recipe));
            Set("RequireAccess", false);
            Assert.True(CanCraft(recipe));
        }

        [Fact]
        public void ChestBuiltAfterAScanIsSeenAtTheNextScan()
        {
            var recipe = Recipe(Needs(Wood, 1));
            // This check scans and finds no chests; the next one, at the same Time.time, reuses
            // that scan and misses the new chest.
            Assert.False(CanCraft(recipe));
            Chest(2f, Wood, 1);
            Assert.False(CanCraft(recipe));
            // Moving Time.time on by 5 s lets the next check scan again.
            UnityEngine.Time.time += 5f;
            Assert.True(CanCraft(recipe));
        }

        [Fact]
        public void DestroyedChestIsNotUsed()
        {
            var chest = Chest(2f, Wood, 1);
            var recipe = Recipe(Needs(Wood, 1));
            // This check runs within the same rescan interval as the next one, so the false result
            // below shows that a destroyed chest is dropped before a rescan is due.
            Assert.True(CanCraft(recipe));
            UnityEngine.Object.Destroy(chest.gameObject);
            Assert.False(CanCraft(recipe));
        }
    }
}
