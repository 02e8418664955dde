/*
 * Runs one craft from start to finish: it builds a small world with 4 wood in the player's
 * inventory, a workbench 3 m away and a chest 5 m away holding 10 wood. It then loads the plugin
 * and checks a 6-wood recipe. If that check passes, it crafts the recipe, unloads the plugin and
 * checks again. Before each player action it advances Time.frameCount, so that action runs in a
 * frame of its own, as in the game. Counts prints both wood totals after each step.
 */
using System;
using UnityEngine;
using ValheimCraftFromContainers;

namespace Example
{
    /// <summary>
    /// The example host: sets up a running world on the stand-ins, loads the plugin as the BepInEx loader does,
    /// then crafts as the game does on the player's actions.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            // Fresh instances hold no global keys and no DLC, so neither NoWorkbench nor
            // NoBuildCost changes the checks.
            ZoneSystem.instance = new ZoneSystem();
            DLCMan.instance = new DLCMan();

            var wood = new GameObject("Wood").AddComponent<ItemDrop>();
            wood.m_itemData.m_shared.m_name = "$item_wood";

            var player = new GameObject("Player").AddComponent<Player>();
            player.m_playerID = 1;
            Player.m_localPlayer = player;
            player.GetInventory().AddItem(wood, 4, 1);

            var workbench = new GameObject("Workbench").AddComponent<CraftingStation>();
            workbench.m_name = "$piece_workbench";
            workbench.transform.position = new Vector3(3f, 0f, 0f);
            player.m_currentStation = workbench;

            var chest = new GameObject("Chest").AddComponent<Container>();
            chest.transform.position = new Vector3(5f, 0f, 0f);
            chest.GetInventory().AddItem(wood, 10, 1);

            var recipe = new Recipe { m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 6 } } };
            // The player's own 4 wood fall short of 6, so the game's own check alone says no; a
            // yes below must come from the chest.
            Console.WriteLine("Recipe needs 6 wood; " + Counts(player, chest));

            // Adding the component sends Awake, which is where the load happens: JobTests finds
            // the patches and the default settings in place right after this call.
            var plugin = new GameObject("BepInEx_Manager").AddComponent<CraftFromContainersPlugin>();

            Time.frameCount++;
            var canCraft = player.HaveRequirementItems(recipe, false, 1, 1);
            Console.WriteLine($"can craft: {canCraft}");
            if (canCraft)
            {
                Time.frameCount++;
                // JobTests shows the inventory is drained first and chests after it. Here that
                // takes 4 from the player and 2 from the chest, leaving 0 and 8.
                player.ConsumeResources(recipe.m_resources, 1, -1, 1);
                Console.WriteLine("Crafted; " + Counts(player, chest));
            }

            // OnDestroy reaches the plugin here. UnloadGivesTheGameAnswers shows that the game's
            // plain answers come back after it.
            UnityEngine.Object.Destroy(plugin);
            Time.frameCount++;
            Console.WriteLine("Plugin unloaded; " + Counts(player, chest));
            // With the plugin gone, the player's 0 wood are measured against 6, so this prints
            // false even though the chest still holds 8.
            Console.WriteLine($"can craft: {player.HaveRequirementItems(recipe, false, 1, 1)}");
        }

        private static string Counts(Player player, Container chest) =>
            $"player has {player.GetInventory().CountItems("$item_wood", -1, true)}, " +
            $"chest has {chest.GetInventory().CountItems("$item_wood", -1, true)}";
    }
}
