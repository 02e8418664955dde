/*
 * Harmony handlers that let the local player's crafting and building checks count materials held
 * in containers returned by ContainerAccess.Find. The check postfixes act only when vanilla
 * returned false, so they can turn a refusal into a pass but never the reverse. Consumption is
 * split: the prefix measures each requirement's shortfall against the inventory before vanilla
 * drains it and hands that list through __state to the postfix, which removes the shortfall from
 * containers. Two UI postfixes recolour requirement rows, and every handler first passes through
 * Ready, so a disabled config or a non-local player keeps vanilla behaviour.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimCraftFromContainers
{
    /// <summary>
    /// Harmony 补丁集：
    ///   * Player.HaveRequirementItems(Recipe, discover, …) —— 仅 discover==false
    ///   * Player.HaveRequirements(Piece, mode)            —— 仅 CanBuild、CanAlmostBuild
    ///   * Player.ConsumeResources                         —— 物品栏不足的部分从容器补扣
    ///   * InventoryGui.SetupRequirement                   —— 容器够用时材料数量显示为白色
    ///   * Hud.SetupPieceInfo                              —— 站点只覆盖放置点时点亮站点行
    /// </summary>
    internal static class Patches
    {
        /// <summary>
        /// Stored by Apply so Patch can use it; Patch must not run before Apply.
        /// </summary>
        private static Harmony _harmony;

        /// <summary>
        /// Each target is patched independently, so a missing or failing target only skips that one
        /// patch. Harmony binds handler parameters to the target's parameters by name, and
        /// __instance, __result and __state are its special names, so handler parameter names must
        /// match the game method's.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            _harmony = harmony;

            Patch(Target(typeof(Player), "HaveRequirementItems", System.Array.Empty<System.Type>()),
                null, "HaveRequirementItems_Post", "Player.HaveRequirementItems");

            Patch(Target(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) }),
                null, "HaveRequirementsPiece_Post", "Player.HaveRequirements(Piece, RequirementMode)");

            Patch(Target(typeof(Player), "ConsumeResources", System.Array.Empty<System.Type>()),
                "ConsumeResources_Pre", "ConsumeResources_Post", "Player.ConsumeResources");

            Patch(Target(typeof(InventoryGui), "SetupRequirement", System.Array.Empty<System.Type>()),
                null, "SetupRequirement_Post", "InventoryGui.SetupRequirement");

            Patch(Target(typeof(Hud), "SetupPieceInfo", System.Array.Empty<System.Type>()),
                null, "SetupPieceInfo_Post", "Hud.SetupPieceInfo");
        }

        /// <summary>
        /// An empty argument list means a name-only lookup; otherwise the exact overload with those
        /// parameter types is required.
        /// </summary>
        private static MethodInfo Target(System.Type type, string name, params System.Type[] args) =>
            args.Length == 0
                ? AccessTools.Method(type, name)
                : AccessTools.Method(type, name, args);

        /// <summary>
        /// Handler names are resolved as strings on Patches by reflection, so renaming a handler
        /// without updating its string here leaves that target unpatched or failing, which is only
        /// logged.
        /// </summary>
        private static void Patch(MethodInfo target, string prefixName, string postfixName, string label)
        {
            if (target == null)
            {
                CraftFromContainersPlugin.Log.LogError($"[CraftFromContainers] 找不到目标方法 {label}，已跳过该补丁。");
                return;
            }

            try
            {
                var pre  = prefixName  == null ? null : new HarmonyMethod(AccessTools.Method(typeof(Patches), prefixName));
                var post = postfixName == null ? null : new HarmonyMethod(AccessTools.Method(typeof(Patches), postfixName));
                _harmony.Patch(target, prefix: pre, postfix: post);
                CraftFromContainersPlugin.Log.LogInfo($"[CraftFromContainers] 已挂载补丁 {label}");
            }
            catch (System.Exception e)
            {
                CraftFromContainersPlugin.Log.LogError($"[CraftFromContainers] 挂载 {label} 失败：{e}");
            }
        }

        // ---------------------------------------------------------------- helpers

        /// <summary>
        /// 该需求项是否由容器参与满足。
        /// 没有站点时只计非升级材料；有站点时，仅当需求项的 m_upgraderResource 与站点的
        /// m_upgrader 一致时才计入。
        /// </summary>
        private static bool IsRequiredForStation(CraftingStation station, Piece.Requirement req)
        {
            // At an upgrade station only upgrade resources are counted, at an ordinary station
            // only ordinary ones, and with no station every non-upgrade resource; a requirement
            // without an item is never counted.
            if (req == null || req.m_resItem == null)
                return false;
            if (station == null)
                return !req.m_upgraderResource;
            return station.m_upgrader == req.m_upgraderResource;
        }

        /// <summary>
        /// Whether a station of that name covers the player or, failing that, the build point
        /// (placement ghost) when it differs from the player's position.
        /// </summary>
        private static bool StationInRange(Player player, string stationName)
        {
            // The player's own position is tried first; the build point is tried only when it lies
            // more than 0.01 m away, which excludes the case where GetBuildPoint fell back to the
            // player's position because no ghost is active.
            if (CraftingStation.HaveBuildStationInRange(stationName, player.transform.position) != null)
                return true;
            var aim = ContainerAccess.GetBuildPoint(player);
            if ((aim - player.transform.position).sqrMagnitude > 0.0001f &&
                CraftingStation.HaveBuildStationInRange(stationName, aim) != null)
                return true;
            return false;
        }

        /// <summary>
        /// Limits every handler to the local player so calls on other Player instances stay
        /// vanilla; the config entries must already be bound by the plugin's Awake.
        /// </summary>
        private static bool Ready(Player player) =>
            CraftFromContainersPlugin.Enabled.Value && player != null && player == Player.m_localPlayer;

        // ---------------------------------------------------------------- patches

        // 1. 配方材料检查：原版不满足时，把范围内容器的材料一并计入。
        //    discover 扫描维持原版。
        private static void HaveRequirementItems_Post(Player __instance, Recipe piece, bool discover,
                                                      int qualityLevel, int amount, ref bool __result)
        {
            // A true result is left as it is, and discovery calls keep the vanilla answer.
            if (__result || discover)
                return;
            if (!Ready(__instance))
                return;
            // Skipped because SatisfiedByContainers demands every requirement, which would be
            // wrong for recipes that need only one of them.
            if (piece.m_requireOnlyOneIngredient)
                return; // 只需其中一种材料的配方：保持原版

            var containers = ContainerAccess.Find(__instance);
            if (containers.Count == 0)
                return; // 没有进入半径内的容器；保持原版

            __result = SatisfiedByContainers(__instance, piece, qualityLevel, amount, containers);
            if (__result && CraftFromContainersPlugin.DebugLogging.Value)
                CraftFromContainersPlugin.Log.LogInfo("[CraftFromContainers] 由容器满足配方需求：" + piece.m_item?.m_itemData?.m_shared?.m_name);
        }

        /// <summary>
        /// 配方的每项（按站点过滤后的）需求，玩家物品栏加容器中某一品质的合计是否足够。
        /// </summary>
        private static bool SatisfiedByContainers(Player player, Recipe recipe, int qualityLevel,
                                                  int amount, List<Container> containers)
        {
            var station = player.GetCurrentCraftingStation();

            foreach (var req in recipe.m_resources)
            {
                if (!IsRequiredForStation(station, req))
                    continue;

                // Example: GetAmount(qualityLevel) = 3 with amount = 2 crafts gives need = 6.
                var need = req.GetAmount(qualityLevel) * amount;
                if (need <= 0)
                    continue;

                // Qualities are not pooled: with 4 items of quality 1 and 3 of quality 2 across
                // inventory and containers, MaxByQuality returns 4, so a need of 6 fails even
                // though 7 items exist.
                var resName = req.m_resItem.m_itemData.m_shared.m_name;

                // Best total over single qualities 1..max.
                if (ContainerAccess.MaxByQuality(player, containers, resName, req.m_resItem.m_itemData.m_shared.m_maxQuality) < need)
                    return false;
            }

            // Also true when the station filter or zero amounts skip every requirement.
            return true;
        }

        // 1b. HaveRequirements(Piece, Mode) — CanBuild 与 CanAlmostBuild 两种模式。
        private static void HaveRequirementsPiece_Post(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            // Only a vanilla false is reconsidered; other modes fall through the switch unchanged.
            if (__result) return;
            if (!Ready(__instance)) return;

            // Both handled modes run the same code; the difference between them lives in
            // PieceSatisfiedByContainers.
            switch (mode)
            {
                case Player.RequirementMode.CanBuild:
                {
                    var containers = ContainerAccess.Find(__instance);
                    if (containers.Count == 0)
                        return;
                    __result = PieceSatisfiedByContainers(__instance, piece, mode, containers);
                    return;
                }
                case Player.RequirementMode.CanAlmostBuild:
                {
                    var containers = ContainerAccess.Find(__instance);
                    if (containers.Count == 0)
                        return;
                    __result = PieceSatisfiedByContainers(__instance, piece, mode, containers);
                    return;
                }
            }
        }

        /// <summary>
        /// Repeats the station, DLC and free-build checks before counting materials, so a true
        /// result here does not skip conditions vanilla would apply. Materials are counted with
        /// quality -1, unlike the recipe path which checks one quality at a time.
        /// </summary>
        private static bool PieceSatisfiedByContainers(Player player, Piece piece, Player.RequirementMode mode,
                                                       List<Container> containers)
        {
            if (piece.m_craftingStation != null)
            {
                if (mode == Player.RequirementMode.CanAlmostBuild)
                {
                    // CanAlmostBuild：只要求玩家认识该制作台。
                    if (!KnowsStation(player, piece.m_craftingStation.m_name))
                        return false;
                }
                else
                {
                    // CanBuild：制作台须覆盖玩家或放置点，除非开启了 NoWorkbench。
                    if (!StationInRange(player, piece.m_craftingStation.m_name) &&
                        !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
                        return false;
                }
            }

            // A piece tied to a DLC that is not installed is refused whatever the materials.
            if (piece.m_dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(piece.m_dlc))
                return false;

            // 免费建造时材料不受限制。
            if (ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
                return true;

            foreach (var req in piece.m_resources)
            {
                // Requirements without an item or with no positive amount put no demand on
                // materials.
                if (req.m_resItem == null || req.m_amount <= 0) continue;

                var resName = req.m_resItem.m_itemData.m_shared.m_name;
                if (mode == Player.RequirementMode.CanAlmostBuild)
                {
                    // 每种材料至少有一个即可。
                    if (ContainerAccess.CountCombined(player, containers, resName, -1) <= 0) return false;
                }
                else
                {
                    // Example: a piece needing 10 wood passes with 4 in the inventory and 7 in
                    // containers (11 ≥ 10); CanAlmostBuild above would pass with just 1.
                    if (ContainerAccess.CountCombined(player, containers, resName, -1) < req.m_amount) return false;
                }
            }
            return true;
        }

        // 玩家已认识的制作台（m_knownStations 中含该名字）。
        private static FieldInfo _fKnownStations;
        /// <summary>
        /// The FieldInfo is looked up once and cached; a missing field lets the check pass, while a
        /// null or non-dictionary value makes it fail.
        /// </summary>
        private static bool KnowsStation(Player player, string stationName)
        {
            if (_fKnownStations == null)
                _fKnownStations = AccessTools.Field(typeof(Player), "m_knownStations");
            if (_fKnownStations == null)
                return true; // 字段不存在时放行
            // Cast to the non-generic IDictionary so Contains works whatever the field's generic
            // key and value types are.
            var dict = _fKnownStations.GetValue(player) as IDictionary;
            return dict != null && dict.Contains(stationName);
        }

        // 2. ConsumeResources：预计算物品栏不足的数量（Pre），
        //    原版扣完物品栏后再从容器中补扣（Post）。
        private static void ConsumeResources_Pre(Player __instance, Piece.Requirement[] requirements, int qualityLevel,
                                                 int itemQuality, int multiplier, out List<Pending> __state)
        {
            // Null tells the postfix there is nothing to take; Harmony hands this value to the
            // postfix of the same call.
            __state = null;
            if (!Ready(__instance))
                return;

            var containers = ContainerAccess.Find(__instance);
            if (containers.Count == 0)
                return;

            var station = __instance.GetCurrentCraftingStation();
            var inv = __instance.GetInventory();

            // Shortfall per requirement against the inventory before vanilla consumes it.
            var pending = new List<Pending>();

            foreach (var r in requirements)
            {
                // Same station filter as the check path, so consumption covers exactly the
                // requirements the check counted from containers.
                if (!IsRequiredForStation(station, r))
                    continue; // out of scope -> leave these materials in the real inventory
                var need = r.GetAmount(qualityLevel) * multiplier;
                if (need <= 0)
                    continue;
                var resName = r.m_resItem.m_itemData.m_shared.m_name;
                // Example: need 6 with 4 of itemQuality in the inventory records a shortfall of 2;
                // vanilla then removes what the inventory holds and the postfix takes the
                // remaining 2 from containers.
                var haveInv = inv.CountItems(resName, itemQuality, true);
                var shortfall = need - haveInv; // ConsumeResources itself drains the inventory first
                if (shortfall > 0)
                    pending.Add(new Pending { Name = resName, Quality = itemQuality, Amount = shortfall });
            }

            // __state stays null when the inventory covers everything, so the postfix returns at
            // once.
            if (pending.Count > 0)
                __state = pending;
        }

        private static void ConsumeResources_Post(Player __instance, List<Pending> __state)
        {
            if (__state == null)
                return;
            if (!Ready(__instance))
                return;

            var containers = ContainerAccess.Find(__instance);
            if (containers.Count == 0)
            {
                // No containers in range: nothing to take.
                return;
            }

            foreach (var p in __state)
            {
                // Containers are drained in list order, each giving up to what it holds, until the
                // amount is met or the list ends.
                ContainerAccess.TakeFromContainers(__instance, containers, p.Name, p.Quality, p.Amount);
                if (CraftFromContainersPlugin.DebugLogging.Value)
                    CraftFromContainersPlugin.Log.LogInfo($"[CraftFromContainers] 从容器补扣 {p.Name} x{p.Amount}");
            }
        }

        // 3. 制作 UI：玩家物品栏加容器足够时，把材料数量文字设为白色。
        private static void SetupRequirement_Post(Transform elementRoot, Piece.Requirement req, Player player, bool craft,
                                                  int quality, int craftMultiplier, bool __result)
        {
            // A false result means vanilla did not fill this row, so there is nothing to recolour.
            if (!__result)
                return; // 该行未被设置
            if (!Ready(player))
                return;
            if (req.m_resItem == null)
                return;

            // Example: GetAmount(quality) = 5 with craftMultiplier = 3 gives need = 15.
            var need = req.GetAmount(quality) * craftMultiplier;
            if (need <= 0)
                return;

            var containers = ContainerAccess.Find(player);
            if (containers.Count == 0)
                return;

            var resName = req.m_resItem.m_itemData.m_shared.m_name;
            if (ContainerAccess.CountCombined(player, containers, resName, -1) < need)
                return; // 加上容器仍不够

            // The amount text is found by child name; if the row has no such child or no TMP_Text,
            // the colour is left as vanilla set it.
            var amountTf = elementRoot.Find("res_amount");
            if (amountTf != null)
            {
                var txt = amountTf.GetComponent<TMP_Text>();
                if (txt != null)
                    txt.color = Color.white;
            }
        }

        // 4. 构筑信息：所需制作台不覆盖玩家、但覆盖放置点时，
        //    把制作台那一行（位于材料行之后）点亮为白色，并显示该制作台的范围标记。
        private static void SetupPieceInfo_Post(Hud __instance, Piece piece)
        {
            if (piece == null || piece.m_craftingStation == null)
                return;
            var player = Player.m_localPlayer;
            if (!Ready(player))
                return;
            var stationName = piece.m_craftingStation.m_name;
            // Vanilla already shows the row as satisfied when the station covers the player, so
            // nothing is changed.
            if (CraftingStation.HaveBuildStationInRange(stationName, player.transform.position) != null)
                return;
            var aim = ContainerAccess.GetBuildPoint(player);
            // No active ghost away from the player means there is no separate placement point to
            // test.
            if ((aim - player.transform.position).sqrMagnitude <= 0.0001f)
                return;
            var aimStation = CraftingStation.HaveBuildStationInRange(stationName, aim);
            if (aimStation == null)
                return; // genuinely not in range: honour the vanilla read
            // The station row sits directly after the material rows, at index m_resources.Length;
            // the length check makes sure that slot exists. Example: with 3 resources rows 0 to 2
            // are materials and row 3 is the station.
            var reqs = __instance.m_requirementItems;
            if (reqs == null || reqs.Length <= piece.m_resources.Length)
                return;

            var stationRow = reqs[piece.m_resources.Length];
            if (stationRow == null)
                return;

            var iconTf = stationRow.transform.Find("res_icon");
            if (iconTf != null)
            {
                var img = iconTf.GetComponent<Image>();
                if (img != null)
                    img.color = Color.white;
            }

            var amountTf = stationRow.transform.Find("res_amount");
            if (amountTf != null)
            {
                var txt = amountTf.GetComponent<TMP_Text>();
                if (txt != null)
                {
                    // The amount text is cleared and both icon and text turned white so the
                    // station row reads as satisfied.
                    txt.text = "";
                    txt.color = Color.white;
                }
            }

            // 显示覆盖放置点的那台制作台的范围标记。
            try { aimStation.ShowAreaMarker(); } catch { }
        }
    }
}
