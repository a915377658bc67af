/*
 * Extends the game's win-condition propagator to teams beyond the original pair by patching it at
 * runtime through Harmony. ApplyPatches must run first: it caches three private fields by
 * reflection, then hooks the constructor, evaluator injection, the per-team get, add, remove and
 * clear methods, the evaluator serialiser and SerializedEvaluator.ToEvaluator. Every propagator
 * hook first calls EnsureExtendedTeamsHaveEvaluators, which fills the private evaluator dictionary
 * and team list for each known team. The prefixes then answer from that dictionary and skip the
 * original. The original runs only when the dictionary or the team's entry is missing, or, for the
 * evaluator list, is empty. The ToEvaluator prefix lets saved evaluators name their team by number
 * as well as by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.WinConditions;
using Landfall.TABS.GameMode;
using HarmonyLib;
using Unity.Entities;
using UnityEngine;
using Mod_Name;

namespace Mod_Name
{
    /// <summary>
    /// WinConditionPropagator多队伍扩展补丁
    /// 
    /// 此补丁扩展WinConditionPropagator支持任意数量的队伍，
    /// 而不仅仅是原始的Red和Blue两个队伍
    /// </summary>
    internal static class MultiTeamWinConditionPatches
    {
        /// <summary>
        /// Cached by ApplyPatches and read by every hook; the helper below does nothing when this
        /// or the team-list field is null.
        /// </summary>
        private static System.Reflection.FieldInfo s_evaluatorsField;
        private static System.Reflection.FieldInfo s_allTeamsField;
        /// <summary>
        /// Unlike the other two fields, this one may be missing without stopping patching;
        /// game-mode values read through it are then null.
        /// </summary>
        private static System.Reflection.FieldInfo s_currentGameModeField;
        
        /// <summary>
        /// 应用所有WinConditionPropagator补丁
        /// </summary>
        public static void ApplyPatches()
        {
            try
            {
                Debug.Log("[MultiTeamWinConditionPatches] 正在应用 WinConditionPropagator 多队伍扩展补丁...");
                
                Type propagatorType = typeof(WinConditionPropagator);
                
                // 缓存反射字段
                s_evaluatorsField = propagatorType.GetField("m_evaluators", BindingFlags.NonPublic | BindingFlags.Instance);
                s_allTeamsField = propagatorType.GetField("m_allTeams", BindingFlags.NonPublic | BindingFlags.Instance);
                s_currentGameModeField = propagatorType.GetField("m_currentGameMode", BindingFlags.NonPublic | BindingFlags.Instance);
                
                // Without the dictionary and team-list fields no hook could work, so patching
                // stops before a Harmony instance is created; a missing game-mode field is
                // tolerated.
                if (s_evaluatorsField == null || s_allTeamsField == null)
                {
                    Debug.LogError("[MultiTeamWinConditionPatches] 无法找到 WinConditionPropagator 的私有字段");
                    return;
                }
                
                Harmony harmony = new Harmony("Mod_Name.MultiTeamWinCondition");
                
                // 1. 构造函数 Postfix
                ConstructorInfo constructor = propagatorType.GetConstructor(new Type[] { typeof(BaseGameMode) });
                // Each target is looked up by its exact parameter list; when no method matches,
                // that hook is skipped without a log and patching carries on with the rest.
                if (constructor != null)
                {
                    // Patch methods are found by name as private static members, so renaming one
                    // makes this lookup return null.
                    harmony.Patch(constructor, postfix: new HarmonyMethod(
                        typeof(MultiTeamWinConditionPatches).GetMethod("WinConditionPropagator_Constructor_Postfix", BindingFlags.Static | BindingFlags.NonPublic)));
                }

                // 2. InjectWinConditionEvaluators Postfix
                MethodInfo injectMethod = propagatorType.GetMethod("InjectWinConditionEvaluators", new Type[] { typeof(SerializedEvaluator[]) });
                if (injectMethod != null)
                {
                    harmony.Patch(injectMethod, postfix: new HarmonyMethod(
                        typeof(MultiTeamWinConditionPatches).GetMethod("WinConditionPropagator_InjectWinConditionEvaluators_Postfix", BindingFlags.Static | BindingFlags.NonPublic)));
                }

                // 3. GetWinConditionsForTeam Prefix
                MethodInfo getWinConditionsMethod = propagatorType.GetMethod("GetWinConditionsForTeam", new Type[] { typeof(Team) });
                if (getWinConditionsMethod != null)
                {
                    harmony.Patch(getWinConditionsMethod, prefix: new HarmonyMethod(
                        typeof(MultiTeamWinConditionPatches).GetMethod("WinConditionPropagator_GetWinConditionsForTeam_Prefix", BindingFlags.Static | BindingFlags.NonPublic)));
                }

                // 4. AddWinCondition Prefix
                MethodInfo addWinConditionMethod = propagatorType.GetMethod("AddWinCondition", new Type[] { typeof(Team), typeof(WinCondition) });
                if (addWinConditionMethod != null)
                {
                    harmony.Patch(addWinConditionMethod, prefix: new HarmonyMethod(
                        typeof(MultiTeamWinConditionPatches).GetMethod("WinConditionPropagator_AddWinCondition_Prefix", BindingFlags.Static | BindingFlags.NonPublic)));
                }

                // 5. GetWinConditionFromTeam Prefix
                MethodInfo getWinConditionFromTeamMethod = propagatorType.GetMethod("GetWinConditionFromTeam", new Type[] { typeof(Team), typeof(Guid) });
                if (getWinConditionFromTeamMethod != null)
                {
                    harmony.Patch(getWinConditionFromTeamMethod, prefix: new HarmonyMethod(
                        typeof(MultiTeamWinConditionPatches).GetMethod("WinConditionPropagator_GetWinConditionFromTeam_Prefix", BindingFlags.Static | BindingFlags.NonPublic)));
                }

                // 6. GetSerializedWinConditionsForTeam Prefix
                MethodInfo getSerializedMethod = propagatorType.GetMethod("GetSerializedWinConditionsForTeam", new Type[] { typeof(Team) });
                if (getSerializedMethod != null)
                {
                    harmony.Patch(getSerializedMethod, prefix: new HarmonyMethod(
                        typeof(MultiTeamWinConditionPatches).GetMethod("WinConditionPropagator_GetSerializedWinConditionsForTeam_Prefix", BindingFlags.Static | BindingFlags.NonPublic)));
                }

                // 7. GetSerializedWinEvaluators Prefix
                MethodInfo getSerializedEvaluatorsMethod = propagatorType.GetMethod("GetSerializedWinEvaluators");
                if (getSerializedEvaluatorsMethod != null)
                {
                    harmony.Patch(getSerializedEvaluatorsMethod, prefix: new HarmonyMethod(
                        typeof(MultiTeamWinConditionPatches).GetMethod("WinConditionPropagator_GetSerializedWinEvaluators_Prefix", BindingFlags.Static | BindingFlags.NonPublic)));
                }

                // 8. RemoveWinCondition Prefix (原版 API: 按 WinCondition 对象)
                MethodInfo removeWinConditionMethod = propagatorType.GetMethod("RemoveWinCondition", new Type[] { typeof(Team), typeof(WinCondition) });
                // The two RemoveWinCondition overloads are patched separately and told apart by
                // their second parameter type.
                if (removeWinConditionMethod != null)
                {
                    harmony.Patch(removeWinConditionMethod, prefix: new HarmonyMethod(
                        typeof(MultiTeamWinConditionPatches).GetMethod("WinConditionPropagator_RemoveWinCondition_Prefix", BindingFlags.Static | BindingFlags.NonPublic)));
                }

                // 9. RemoveWinCondition Prefix (多队伍补充: 按 Guid)
                MethodInfo removeWinConditionGuidMethod = propagatorType.GetMethod("RemoveWinCondition", new Type[] { typeof(Team), typeof(Guid) });
                if (removeWinConditionGuidMethod != null)
                {
                    harmony.Patch(removeWinConditionGuidMethod, prefix: new HarmonyMethod(
                        typeof(MultiTeamWinConditionPatches).GetMethod("WinConditionPropagator_RemoveWinConditionGuid_Prefix", BindingFlags.Static | BindingFlags.NonPublic)));
                }

                // 10. ClearWinConditionsForTeam Prefix
                MethodInfo clearWinConditionsMethod = propagatorType.GetMethod("ClearWinConditionsForTeam", new Type[] { typeof(Team) });
                if (clearWinConditionsMethod != null)
                {
                    harmony.Patch(clearWinConditionsMethod, prefix: new HarmonyMethod(
                        typeof(MultiTeamWinConditionPatches).GetMethod("WinConditionPropagator_ClearWinConditionsForTeam_Prefix", BindingFlags.Static | BindingFlags.NonPublic)));
                }

                // 11. SerializedEvaluator.ToEvaluator Prefix
                MethodInfo toEvaluatorMethod = typeof(SerializedEvaluator).GetMethod("ToEvaluator", BindingFlags.Public | BindingFlags.Instance);
                // This hook sits on SerializedEvaluator rather than the propagator, so evaluators
                // rebuilt from serialised data can also carry extended teams.
                if (toEvaluatorMethod != null)
                {
                    harmony.Patch(toEvaluatorMethod, prefix: new HarmonyMethod(
                        typeof(MultiTeamWinConditionPatches).GetMethod("SerializedEvaluator_ToEvaluator_Prefix", BindingFlags.Static | BindingFlags.NonPublic)));
                }

                Debug.Log("[MultiTeamWinConditionPatches] WinConditionPropagator 多队伍扩展补丁应用完成！");
            }
            catch (Exception e)
            {
                // An exception stops the remaining patches from being applied but is logged rather
                // than thrown on; hooks installed before it stay active.
                Debug.LogError($"[MultiTeamWinConditionPatches] 应用补丁时发生错误: {e.Message}\n{e.StackTrace}");
            }
        }

        #region 辅助方法

        /// <summary>
        /// 确保扩展队伍的评估器已初始化
        /// </summary>
        private static void EnsureExtendedTeamsHaveEvaluators(WinConditionPropagator instance)
        {
            // Returns quietly when the fields were not cached or cannot be read, so every hook can
            // call it unconditionally.
            if (instance == null || s_evaluatorsField == null || s_allTeamsField == null) 
                return;

            var evaluators = s_evaluatorsField.GetValue(instance) as Dictionary<Team, WinConditionEvaluator>;
            var allTeams = s_allTeamsField.GetValue(instance) as List<Team>;

            if (evaluators == null || allTeams == null) 
                return;

            // Only teams in this list are filled in; a team outside it gets no evaluator here, and
            // its calls fall through to the original methods.
            var allKnownTeams = TeamEnumExtension.GetAllTeamsIncludingExtended();
            bool evaluatorAdded = false;

            foreach (var t in allKnownTeams)
            {
                // ContainsKey makes the loop idempotent: after the first call every known team has
                // an entry, so later calls add nothing and skip the rebinding pass.
                if (!evaluators.ContainsKey(t))
                {
                    // 只创建评估器，不注入胜利条件
                    evaluators[t] = new WinConditionEvaluator(t);
                    // The team list is checked on its own because it may already hold a team that
                    // has no dictionary entry.
                    if (!allTeams.Contains(t))
                    {
                        allTeams.Add(t);
                    }
                    evaluatorAdded = true;
                }
            }

            // 如果有新添加的评估器，需要重新绑定GameMode和TeamSystem
            if (evaluatorAdded)
            {
                // New evaluators start empty, so this pass rebinds the win conditions already held
                // by the others; it changes nothing unless both a TeamSystem and the stored game
                // mode are available.
                var world = World.Active;
                // With no active world the TeamSystem stays null and no condition is rebound;
                // otherwise GetOrCreateManager returns the world's TeamSystem, creating it if
                // needed.
                TeamSystem teamSystem = world?.GetOrCreateManager<TeamSystem>();
                var currentGameMode = s_currentGameModeField?.GetValue(instance) as BaseGameMode;
                
                foreach (var t in allKnownTeams)
                {
                    if (evaluators.TryGetValue(t, out var evaluator))
                    {
                        if (teamSystem != null && currentGameMode != null)
                        {
                            foreach (var wc in evaluator.GetWinConditions())
                            {
                                wc.GameMode = currentGameMode;
                                wc.TeamSystem = teamSystem;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// SerializedEvaluator.ToEvaluator 补丁：支持扩展队伍
        /// </summary>
        private static bool SerializedEvaluator_ToEvaluator_Prefix(
            SerializedEvaluator __instance,
            ref WinConditionEvaluator __result)
        {
            // Both private fields are read through AccessTools on every call rather than cached
            // like the propagator fields.
            string teamStr = (string)AccessTools.Field(typeof(SerializedEvaluator), "m_team").GetValue(__instance);
            List<SerializedWinCondition> winConditions = 
                AccessTools.Field(typeof(SerializedEvaluator), "m_winConditions").GetValue(__instance) as List<SerializedWinCondition>;

            // An empty team string or missing condition list hands the call back to the original
            // ToEvaluator.
            if (string.IsNullOrEmpty(teamStr) || winConditions == null)
                return true;

            Team team;
            // Numbers are tried first, so any integer string becomes a Team whether declared or
            // not: "4" gives (Team)4, "Red" fails int parsing and is matched by name, and a string
            // that is neither goes back to the original.
            if (int.TryParse(teamStr, out int teamInt))
            {
                team = (Team)teamInt;
            }
            else if (!Enum.TryParse(teamStr, out team))
            {
                return true;
            }

            // Conditions are converted in stored order and added one by one; returning false makes
            // this evaluator the result and skips the original method.
            var evaluator = new WinConditionEvaluator(team);
            foreach (var wc in winConditions)
            {
                evaluator.AddWinCondition(wc.ToWinCondition());
            }
            
            __result = evaluator;
            return false;
        }

        #endregion

        #region 补丁方法

        /// <summary>
        /// WinConditionPropagator构造函数 Postfix
        /// </summary>
        private static void WinConditionPropagator_Constructor_Postfix(WinConditionPropagator __instance)
        {
            // Runs after the original constructor, so the private dictionary and list the helper
            // fills already exist.
            EnsureExtendedTeamsHaveEvaluators(__instance);
        }

        /// <summary>
        /// InjectWinConditionEvaluators Postfix
        /// </summary>
        private static void WinConditionPropagator_InjectWinConditionEvaluators_Postfix(WinConditionPropagator __instance)
        {
            // Injection may replace or refill the dictionary, so missing known teams are added
            // again afterwards.
            EnsureExtendedTeamsHaveEvaluators(__instance);

            if (s_evaluatorsField == null || s_allTeamsField == null) return;
            var evaluators = s_evaluatorsField.GetValue(__instance) as Dictionary<Team, WinConditionEvaluator>;
            var allTeams = s_allTeamsField.GetValue(__instance) as List<Team>;

            if (evaluators != null && allTeams != null)
            {
                // Keeps the team list in step with every dictionary key, including teams that came
                // only from injected evaluators and are absent from the known-team list.
                foreach (var t in evaluators.Keys)
                {
                    if (!allTeams.Contains(t))
                    {
                        allTeams.Add(t);
                    }
                }
            }
        }

        /// <summary>
        /// GetWinConditionsForTeam Prefix
        /// </summary>
        private static bool WinConditionPropagator_GetWinConditionsForTeam_Prefix(
            WinConditionPropagator __instance,
            Team team,
            ref WinCondition[] __result)
        {
            // After the ensure step each known team has an entry, so the original runs only for
            // teams outside that list.
            EnsureExtendedTeamsHaveEvaluators(__instance);

            var evaluators = s_evaluatorsField?.GetValue(__instance) as Dictionary<Team, WinConditionEvaluator>;
            if (evaluators != null && evaluators.TryGetValue(team, out var evaluator))
            {
                __result = evaluator.GetWinConditions();
                return false;
            }
            return true;
        }

        /// <summary>
        /// AddWinCondition Prefix
        /// </summary>
        private static bool WinConditionPropagator_AddWinCondition_Prefix(
            WinConditionPropagator __instance,
            Team team,
            WinCondition winCondition)
        {
            EnsureExtendedTeamsHaveEvaluators(__instance);

            var evaluators = s_evaluatorsField?.GetValue(__instance) as Dictionary<Team, WinConditionEvaluator>;
            if (evaluators != null && evaluators.TryGetValue(team, out var evaluator))
            {
                // Only a non-null condition then gets its owning team, game mode and TeamSystem
                // set; the game mode is null if its field was not found.
                evaluator.AddWinCondition(winCondition);
                if (winCondition != null)
                {
                    winCondition.OwningTeam = team;
                    winCondition.GameMode = s_currentGameModeField?.GetValue(__instance) as BaseGameMode;
                    // With no active world this TeamSystem is null; otherwise it comes from the
                    // same GetOrCreateManager call the ensure step uses.
                    winCondition.TeamSystem = World.Active?.GetOrCreateManager<TeamSystem>();
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// GetWinConditionFromTeam Prefix
        /// </summary>
        private static bool WinConditionPropagator_GetWinConditionFromTeam_Prefix(
            WinConditionPropagator __instance,
            Team team,
            Guid guid,
            ref WinCondition __result)
        {
            EnsureExtendedTeamsHaveEvaluators(__instance);

            var evaluators = s_evaluatorsField?.GetValue(__instance) as Dictionary<Team, WinConditionEvaluator>;
            if (evaluators != null && evaluators.TryGetValue(team, out var evaluator))
            {
                // Lookup by guid is left to the team's evaluator, and whatever it returns,
                // including for an unknown guid, becomes the result unchanged.
                __result = evaluator.GetWinCondition(guid);
                return false;
            }
            return true;
        }

        /// <summary>
        /// GetSerializedWinConditionsForTeam Prefix
        /// </summary>
        private static bool WinConditionPropagator_GetSerializedWinConditionsForTeam_Prefix(
            WinConditionPropagator __instance,
            Team team,
            ref SerializedWinCondition[] __result)
        {
            EnsureExtendedTeamsHaveEvaluators(__instance);

            var evaluators = s_evaluatorsField?.GetValue(__instance) as Dictionary<Team, WinConditionEvaluator>;
            if (evaluators != null && evaluators.TryGetValue(team, out var evaluator))
            {
                // Serialised conditions come straight from the team's evaluator; the original runs
                // only when the team has no entry.
                __result = evaluator.GetSerializedWinConditions();
                return false;
            }
            return true;
        }

        /// <summary>
        /// GetSerializedWinEvaluators Prefix
        /// </summary>
        private static bool WinConditionPropagator_GetSerializedWinEvaluators_Prefix(
            WinConditionPropagator __instance,
            ref List<SerializedEvaluator> __result)
        {
            EnsureExtendedTeamsHaveEvaluators(__instance);

            var evaluators = s_evaluatorsField?.GetValue(__instance) as Dictionary<Team, WinConditionEvaluator>;
            // A missing or empty dictionary leaves serialising to the original method.
            if (evaluators == null || evaluators.Count == 0)
                return true;

            // Builds one SerializedEvaluator per non-null evaluator in dictionary order, so
            // extended teams are included; six teams with evaluators give six entries.
            var list = new List<SerializedEvaluator>();
            foreach (var kvp in evaluators)
            {
                if (kvp.Value != null)
                {
                    list.Add(new SerializedEvaluator(kvp.Value));
                }
            }
            
            __result = list;
            return false;
        }

        /// <summary>
        /// RemoveWinCondition Prefix (原版 API: 按 WinCondition 对象)
        /// </summary>
        private static bool WinConditionPropagator_RemoveWinCondition_Prefix(
            WinConditionPropagator __instance,
            Team team,
            WinCondition winCondition)
        {
            EnsureExtendedTeamsHaveEvaluators(__instance);

            var evaluators = s_evaluatorsField?.GetValue(__instance) as Dictionary<Team, WinConditionEvaluator>;
            // Both removal overloads hand the work to the team's evaluator and skip the original;
            // they differ only in whether the object or its guid is passed on.
            if (evaluators != null && evaluators.TryGetValue(team, out var evaluator))
            {
                // 使用原版 WinConditionEvaluator.RemoveWinCondition(WinCondition) 方法
                evaluator.RemoveWinCondition(winCondition);
                return false;
            }
            return true;
        }

        /// <summary>
        /// RemoveWinCondition Prefix (多队伍补充: 按 Guid)
        /// </summary>
        private static bool WinConditionPropagator_RemoveWinConditionGuid_Prefix(
            WinConditionPropagator __instance,
            Team team,
            Guid winConditionGuid)
        {
            EnsureExtendedTeamsHaveEvaluators(__instance);

            var evaluators = s_evaluatorsField?.GetValue(__instance) as Dictionary<Team, WinConditionEvaluator>;
            // Removal by guid relies on the evaluator's guid overload; a team without an entry
            // falls through to the original method.
            if (evaluators != null && evaluators.TryGetValue(team, out var evaluator))
            {
                // 使用按 Guid 移除方法
                evaluator.RemoveWinCondition(winConditionGuid);
                return false;
            }
            return true;
        }

        /// <summary>
        /// ClearWinConditionsForTeam Prefix
        /// </summary>
        private static bool WinConditionPropagator_ClearWinConditionsForTeam_Prefix(
            WinConditionPropagator __instance,
            Team team)
        {
            EnsureExtendedTeamsHaveEvaluators(__instance);

            var evaluators = s_evaluatorsField?.GetValue(__instance) as Dictionary<Team, WinConditionEvaluator>;
            // Clearing empties the evaluator's conditions but keeps its dictionary entry, so the
            // team stays known to every other hook.
            if (evaluators != null && evaluators.TryGetValue(team, out var evaluator))
            {
                evaluator.ClearWinConditions();
                return false;
            }
            return true;
        }

        #endregion
    }
}
