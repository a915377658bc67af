/*
 * Installs two Harmony prefixes on the private ReferenceRenderer methods CheckUnitReferenceIsValid
 * and SetIcon, which ApplyPatches finds by reflection and caches in static fields. The validity
 * prefix reads the renderer's private win-condition propagator and reference service. It walks the
 * win conditions of every team listed by TeamEnumExtension and answers true when a unit-to-kill
 * reference resolves to the unit being checked. The icon prefix takes over only for units outside
 * Red and Blue, building a WinConTargetUI icon from the renderer's own prefab and preset, colored
 * by MultiTeamPatches.GetTeamColor. Each prefix returns control to the original method when a
 * private field it needs is missing or an exception escapes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.WinConditions;
using Landfall.TABS.UI;
using UnityEngine;

namespace Mod_Name
{
    // 说明：
    // 这是为“扩展队伍需要额外击杀领主/企鹅并覆盖 UI 与胜利条件计算”的补丁。
    // 这个补丁的目的有三点：
    // 1) 在原生的 ReferenceRenderer 验证流程中，把扩展队伍的击杀目标也视为有效；
    // 2) 通过 WinConditionPropagator 取得各队伍的击杀目标，再用 RuntimeReferenceService 解析为单位，以便在 BarrackSpawner 提前注册单位
    //    的场景下也能找到并渲染击杀目标（避免“未执行生成前就被显示图标”的时序问题）；
    // 3) 在 ReferenceRenderer 为非原生队伍生成图标时，直接生成与原版一致的 winCon_targetUI 图标（WinConTargetUIPreset），
    //    而不是回退到绿色/黄色的 result 圆环。
    // 注意：这些补丁只在运行时修改原生队伍相关的小逻辑（不会改动原生类文件本身）。
    internal static class ReferenceRendererPatches
    {
        /// <summary>
        /// Reflection handles for the two patch targets; ApplyPatches sets them and uses them as
        /// the Harmony originals.
        /// </summary>
        private static MethodInfo s_checkUnitReferenceIsValidMethod;
        private static MethodInfo s_setIconMethod;

        public static void ApplyPatches()
        {
            try
            {
                Debug.Log("[ReferenceRendererPatches] 正在应用 ReferenceRenderer 补丁...");

                Type rendererType = typeof(ReferenceRenderer);

                // 反射获取需要补丁的方法
                s_checkUnitReferenceIsValidMethod = rendererType.GetMethod(
                    "CheckUnitReferenceIsValid",
                    BindingFlags.Instance | BindingFlags.NonPublic);

                s_setIconMethod = rendererType.GetMethod(
                    "SetIcon",
                    BindingFlags.Instance | BindingFlags.NonPublic);

                // Both lookups are checked before any patching, so one missing method leaves both
                // unpatched.
                if (s_checkUnitReferenceIsValidMethod == null || s_setIconMethod == null)
                {
                    Debug.LogError("[ReferenceRendererPatches] 无法找到 ReferenceRenderer 的目标方法");
                    return;
                }

                var harmony = new Harmony("Mod_Name.ReferenceRenderer");

                harmony.Patch(
                    original: s_checkUnitReferenceIsValidMethod,
                    prefix: new HarmonyMethod(typeof(ReferenceRendererPatches).GetMethod(
                        nameof(CheckUnitReferenceIsValid_Prefix),
                        BindingFlags.Static | BindingFlags.NonPublic)));

                harmony.Patch(
                    original: s_setIconMethod,
                    prefix: new HarmonyMethod(typeof(ReferenceRendererPatches).GetMethod(
                        nameof(SetIcon_Prefix),
                        BindingFlags.Static | BindingFlags.NonPublic)));

                Debug.Log("[ReferenceRendererPatches] ReferenceRenderer 补丁应用完成！");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[ReferenceRendererPatches] 应用补丁时发生错误: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// CheckUnitReferenceIsValid 的前缀补丁：
        /// 在原生逻辑之上增加对扩展队伍（Team != Red/Blue）的支持：
        /// - 遍历所有队伍（含扩展队伍）的胜利条件，并通过 RuntimeReferenceService 解析击杀目标，判断该单位是否为任意队伍的击杀目标；
        /// - 这样可以保证 BarrackSpawner 在注册阶段就把领主/企鹅标注为击杀目标并渲染 UI（而不是在生成完成后才显示）。
        /// </summary>
        private static bool CheckUnitReferenceIsValid_Prefix(ReferenceRenderer __instance, Unit unit, ref bool __result)
        {
            // Harmony skips the original whenever a prefix returns false, so __result has to be
            // set on every false path; a unit without a runtime reference can never equal a
            // resolved target.
            if (unit == null || unit.RuntimeReference == null)
            {
                __result = false;
                return false; // 阻止原方法执行
            }

            try
            {
                // 获取必要的字段
                var propagator = typeof(ReferenceRenderer)
                    .GetField("m_WindConditionPropagator", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.GetValue(__instance) as WinConditionPropagator;

                var runtimeService = typeof(ReferenceRenderer)
                    .GetField("m_referenceService", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.GetValue(__instance) as RuntimeReferenceService;

                // 如果没有 propagator 或 runtimeService，回退到原方法
                if (propagator == null || runtimeService == null)
                {
                    return true; // 让原方法执行
                }

                // 遍历所有队伍（含扩展队伍）的胜利条件
                foreach (Team team in TeamEnumExtension.GetAllTeamsIncludingExtended())
                {
                    // The try wraps each team separately, so a team whose conditions throw is
                    // logged and skipped while the remaining teams are still checked.
                    try
                    {
                        WinCondition[] conds = propagator.GetWinConditionsForTeam(team);
                        if (conds == null) continue;

                        foreach (WinCondition wc in conds)
                        {
                            // Null conditions and conditions without a unit to kill are passed
                            // over.
                            var reqUnit = wc?.GetUnitToKill();
                            if (reqUnit != null)
                            {
                                // The match compares the resolved Unit instance with the checked
                                // unit, not the reference object itself.
                                Unit target = runtimeService.GetReferenceTarget<Unit>(reqUnit);
                                if (target != null && target == unit)
                                {
                                    __result = true;
                                    return false; // 阻止原方法执行
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"[ReferenceRendererPatches] 检查队伍 {team} 时出错: {ex.Message}");
                    }
                }

                // No team targets this unit; the original is still skipped, so its own checks
                // never run once both fields were found.
                __result = false;
                return false; // 阻止原方法执行，已经完成了所有可能的检查
            }
            catch (Exception ex)
            {
                Debug.LogError($"[ReferenceRendererPatches] CheckUnitReferenceIsValid_Prefix 执行失败: {ex.Message}\n{ex.StackTrace}");
                return true; // 让原方法执行
            }
        }

        /// <summary>
        /// SetIcon 的前缀补丁：
        /// 对于“非原生/扩展队伍（Team != Red/Blue）”的被验证单位，直接用与原版一致的 winCon_targetUI 预设生成图标，
        /// 不再回退到 result 圆环图标（result 图标仅用于“已满足胜负条件的溅射单位”）。
        /// </summary>
        private static bool SetIcon_Prefix(ReferenceRenderer __instance, Unit unit)
        {
            // Null units and Red or Blue units keep the native SetIcon path; any other team value,
            // including dynamic teams, is handled below.
            if (unit == null || !TeamEnumExtension.IsExtendedTeam(unit.Team))
            {
                return true; // 让原方法执行
            }

            try
            {
                // 如果该单位已经拥有原生的胜利条件 UI（WinConTargetUI），直接跳过，避免重复生成
                var existingWinUI = unit.GetComponent<WinConTargetUI>();
                if (existingWinUI != null)
                {
                    return false; // 阻止原方法执行
                }

                // 使用反射获取必要的字段和方法
                var unitIconPrefabField = typeof(ReferenceRenderer).GetField("m_unitIconPrefab",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                var attackPresetField = typeof(ReferenceRenderer).GetField("m_attackPreset",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                var iconInstancesField = typeof(ReferenceRenderer).GetField("m_iconInstances",
                    BindingFlags.Instance | BindingFlags.NonPublic);

                GameObject unitIconPrefab = unitIconPrefabField?.GetValue(__instance) as GameObject;
                WinConTargetUIPreset attackPreset = attackPresetField?.GetValue(__instance) as WinConTargetUIPreset;
                List<GameObject> iconInstances = iconInstancesField?.GetValue(__instance) as List<GameObject>;

                // If any of the three private fields cannot be read, the original method runs
                // instead.
                if (unitIconPrefab == null || attackPreset == null || iconInstances == null)
                {
                    return true; // 让原方法执行
                }

                // 获取队伍颜色
                Color teamColor = MultiTeamPatches.GetTeamColor(unit.Team);

                // 生成一个标准的 winCon_targetUI 图标（粗圆环 + 箭头 + 箭尾 + 脉冲）
                GameObject iconInstance = UnityEngine.Object.Instantiate(unitIconPrefab);
                
                // 使用 WinConTargetUI.Setup 方法（与原版代码一致）
                iconInstance.GetComponent<WinConTargetUI>().Setup(attackPreset, unit, teamColor, teamColor);

                // Parenting with worldPositionStays false keeps the prefab's local offset relative
                // to the unit, and the icon is added to the same list that holds the renderer's
                // own icons.
                iconInstance.transform.SetParent(unit.transform, false);
                iconInstances.Add(iconInstance);

                return false; // 阻止原方法执行
            }
            catch (Exception ex)
            {
                Debug.LogError($"[ReferenceRendererPatches] SetIcon_Prefix 执行失败: {ex.Message}\n{ex.StackTrace}");
                return true; // 让原方法执行
            }
        }
    }
}
