/*
 * BepInEx entry point: Awake binds the configuration entries into static fields that the patch
 * code reads directly, then creates a Harmony instance keyed by the plugin id, applies the patches
 * through Patches.Apply and logs how many prefixes and postfixes each checked target carries. The
 * static entries stay null until Awake has run, so nothing that reads them may run earlier.
 * OnDestroy removes only the patches made under this instance's id.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ValheimCraftFromContainers
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class CraftFromContainersPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "SelvaVia.ValheimCraftFromContainers";
        public const string PluginName = "ValheimCraftFromContainers";
        public const string PluginVersion = "1.0.1";

        /// <summary>
        /// Set first in Awake because Patches.Apply and every patch handler log through it.
        /// </summary>
        internal static ManualLogSource Log;

        // --- configuration ---
        internal static ConfigEntry<bool>  Enabled;
        internal static ConfigEntry<float> Range;
        internal static ConfigEntry<bool>  UseStationBuildRange;
        internal static ConfigEntry<bool>  RequireAccess;
        internal static ConfigEntry<bool>  DebugLogging;

        private Harmony _harmony;

        // ------------------------------------------------------------------ lifecycle

        private void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "总开关。关闭后完全恢复原版行为（材料必须带在身上）。");

            Range = Config.Bind("General", "Range", 10f,
                "以玩家为中心、搜索容器的半径（米）。打开制作台时，还会以制作台为中心再搜一遍，所以把箱子放在工作台旁边即可被使用。默认 10 米，与原版工作台建造半径一致。");

            UseStationBuildRange = Config.Bind("General", "UseStationBuildRange", true,
                "使用制作台自身的建造半径（会随台子升级/加装扩展而变大）作为搜索范围。开启后，箱子只要在制作台的建造圈内就能被使用。");

            RequireAccess = Config.Bind("General", "RequireAccess", true,
                "只使用你有权访问的容器。私人箱子（Privacy=Private）仅其建造者可用；多人游戏里可以防止误用别人的私人箱子。");

            DebugLogging = Config.Bind("Diagnostics", "DebugLogging", false,
                "输出补丁细节日志，用于排查问题。正常游玩建议关闭。");

            _harmony = new Harmony(PluginGuid);
            // A throw from Apply is logged instead of escaping, so the diagnostics and load
            // messages below still run; Patch already logs each per-target failure itself.
            try
            {
                Patches.Apply(_harmony);
            }
            catch (System.Exception e)
            {
                Log.LogError("[CraftFromContainers] 挂载补丁失败：" + e);
            }
            // Runs after patching so the counts show what actually attached; Harmony.GetPatchInfo
            // counts patches from every Harmony id, not only this one.
            LogPatchStatus();

            Log.LogInfo($"{PluginName} loaded (v{PluginVersion})");
            Log.LogInfo($"[CraftFromContainers] enabled={Enabled.Value}, range={Range.Value}, " +
                        $"useStationBuildRange={UseStationBuildRange.Value}, requireAccess={RequireAccess.Value}");
        }

        private static void LogPatchStatus()
        {
            CheckPatch(typeof(Player), "HaveRequirementItems");
            // The argument types select the HaveRequirements(Piece, RequirementMode) overload, the
            // same one Patches.Apply targets.
            CheckPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) });
            CheckPatch(typeof(Player), "ConsumeResources");
            CheckPatch(typeof(InventoryGui), "SetupRequirement");
        }

        private static void CheckPatch(System.Type type, string method, System.Type[] args = null)
        {
            // With args null the method is looked up by name alone.
            var target = args == null
                ? AccessTools.Method(type, method)
                : AccessTools.Method(type, method, args);
            if (target == null)
            {
                Log.LogError($"[CraftFromContainers][diag] {type.Name}.{method} 未找到！游戏版本可能不兼容。");
                return;
            }
            var info = Harmony.GetPatchInfo(target);
            var pre  = info?.Prefixes?.Count  ?? 0;
            var post = info?.Postfixes?.Count ?? 0;
            Log.LogInfo($"[CraftFromContainers][diag] {type.Name}.{method}: prefix={pre}, postfix={post}");
        }

        private void OnDestroy()
        {
            // Null-conditional because Awake may have thrown before the Harmony instance was
            // created.
            _harmony?.UnpatchSelf();
        }
    }
}
