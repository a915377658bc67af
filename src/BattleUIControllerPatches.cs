/*
 * Installs Harmony prefixes that make the battle UI's win-condition countdown work for extended
 * teams as well as the standard ones. When the battle state is entered, a prefix gathers
 * TimeLimitWinCondition instances from every team, stores the one with the least time left in the
 * controller's private field, and shows the countdown. Each Update then checks the stored
 * condition's team and clears the countdown once that team has no units. The SetTeamText patch
 * supplies localized text that names an extended team. Private controller fields and methods are
 * reached by reflection through their string names.
 */
using System;
using HarmonyLib;
using Landfall.TABS.UI.BattleUI;
using Landfall.TABS;
using Landfall.TABS.WinConditions;
using UnityEngine;
using TeamEnumExtension = Mod_Name.TeamEnumExtension;

namespace Mod_Name
{
    /// <summary>
    /// BattleUIController 的 Harmony Patch 类
    /// 用于修复扩展队伍英雄获胜条件时的UI显示问题
    /// </summary>
    internal static class BattleUIControllerPatches
    {
        /// <summary>
        /// The prefixes only affect calls made after this runs, so it must run before the battle UI
        /// enters its battle state. The Update and SetTeamText patches are only tried when
        /// OnEnterBattleState is found, so if that method is missing, none of the three is patched.
        /// </summary>
        public static void ApplyPatches()
        {
            try
            {
                Debug.Log("[BattleUIControllerPatches] 正在应用 BattleUIController 补丁...");
                var harmony = new Harmony("Mod_Name.BattleUIController");

                // Patch OnEnterBattleState
                var onEnterBattleMethod = typeof(BattleUIController).GetMethod("OnEnterBattleState",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                if (onEnterBattleMethod != null)
                {
                    // The prefix methods are private static, so the lookup needs NonPublic and
                    // Static to find them.
                    var prefixMethod = typeof(BattleUIControllerPatches).GetMethod(nameof(OnEnterBattleState_Prefix),
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                    harmony.Patch(onEnterBattleMethod, prefix: new HarmonyMethod(prefixMethod));

                    // Patch Update 方法以处理扩展队伍的倒计时
                    var updateMethod = typeof(BattleUIController).GetMethod("Update",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                    // Update may be declared private on the controller, so both Public and
                    // NonPublic are searched. If Update is not found, the SetTeamText patch is
                    // still applied.
                    if (updateMethod != null)
                    {
                        var updatePrefix = typeof(BattleUIControllerPatches).GetMethod(nameof(Update_Prefix),
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                        harmony.Patch(updateMethod, prefix: new HarmonyMethod(updatePrefix));
                    }

                    // Patch WinConditionTimerUI.SetTeamText 方法以处理扩展队伍的显示
                    var setTeamTextMethod = typeof(WinConditionTimerUI).GetMethod("SetTeamText",
                        new Type[] { typeof(Team) });

                    // The lookup matches only the SetTeamText overload that takes exactly one Team
                    // argument.
                    if (setTeamTextMethod != null)
                    {
                        var setTeamTextPrefix = typeof(BattleUIControllerPatches).GetMethod(nameof(SetTeamText_Prefix),
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                        harmony.Patch(setTeamTextMethod, prefix: new HarmonyMethod(setTeamTextPrefix));
                    }

                    Debug.Log("[BattleUIControllerPatches] BattleUIController 补丁应用完成！");
                }
                else
                {
                    Debug.LogWarning("[BattleUIControllerPatches] 未找到 BattleUIController.OnEnterBattleState 方法");
                }
            }
            catch (Exception ex)
            {
                // A failure is logged with its stack trace and not rethrown, so loading continues
                // with whatever patches were already in place.
                Debug.LogError($"[BattleUIControllerPatches] 应用补丁失败: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// OnEnterBattleState 的前缀方法
        /// 替换胜利条件遍历逻辑，收集所有队伍（包括扩展队伍）的 TimeLimitWinCondition
        /// </summary>
        private static bool OnEnterBattleState_Prefix(BattleUIController __instance)
        {
            // Returning true lets the original OnEnterBattleState run. Returning false replaces it
            // entirely.
            try
            {
                var gameModeService = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();
                // With no game mode or propagator there is nothing to scan, so the original method
                // handles the state change.
                if (gameModeService?.CurrentGameMode == null)
                {
                    return true; // 调用原方法
                }

                var winConditionPropagator = gameModeService.CurrentGameMode.WinConditionPropagator;
                if (winConditionPropagator == null)
                {
                    return true; // 调用原方法
                }

                // 遍历所有队伍（包括扩展队伍）收集 TimeLimitWinCondition
                var timeLimitWinConditions = new System.Collections.Generic.List<TimeLimitWinCondition>();

                // Both standard and extended teams are queried, so a time limit owned by an
                // extended team is collected too.
                foreach (var team in TeamEnumExtension.GetAllTeamsIncludingExtended())
                {
                    var conditions = winConditionPropagator.GetWinConditionsForTeam(team);
                    if (conditions != null)
                    {
                        foreach (var condition in conditions)
                        {
                            // The type comparison is exact, so only plain TimeLimitWinCondition
                            // instances count and any subclass is skipped.
                            if (condition != null && condition.GetType() == typeof(TimeLimitWinCondition))
                            {
                                timeLimitWinConditions.Add((TimeLimitWinCondition)condition);
                            }
                        }
                    }
                }

                // 找出剩余时间最少的 TimeLimitWinCondition
                float minSecondsLeft = float.MaxValue;
                // A value of -1 means no condition was found. The strict less-than keeps the first
                // of equal times: with SecondsLeft 30, 12, 12 (in team enumeration order), index 1
                // is chosen.
                int minIndex = -1;

                for (int i = 0; i < timeLimitWinConditions.Count; i++)
                {
                    var condition = timeLimitWinConditions[i];
                    if (condition.SecondsLeft < minSecondsLeft)
                    {
                        minIndex = i;
                        minSecondsLeft = condition.SecondsLeft;
                    }
                }

                // With no time limit on any team, the stored condition is cleared and the original
                // is still skipped, so no countdown appears.
                if (minIndex == -1)
                {
                    // 没有时间限制胜利条件
                    SetTimeLimitWinCondition(__instance, null);
                    // 不调用原方法
                    return false;
                }

                var winner = timeLimitWinConditions[minIndex];

                // 设置时间限制胜利条件
                SetTimeLimitWinCondition(__instance, winner);

                // 显示倒计时UI
                var winConditionTimerUiField = typeof(BattleUIController).GetField("m_winConditionTimerUi",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var codeAnimationField = typeof(BattleUIController).GetField("m_codeAnimation",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                var winConditionTimerUi = winConditionTimerUiField?.GetValue(__instance) as WinConditionTimerUI;
                var codeAnimation = codeAnimationField?.GetValue(__instance);

                // If either private field is missing or null, the chosen condition stays stored
                // but no countdown text or animation is started.
                if (winConditionTimerUi != null && codeAnimation != null)
                {
                    // 检查 FLIP_COLORS 设置
                    var settingsHandler = ServiceLocator.GetService<GlobalSettingsHandler>();
                    var flipColorsSetting = settingsHandler?.GetSettingsInstance("GAMEPLAY_FLIP_COLORS");

                    Team team = winner.OwningTeam;
                    if (flipColorsSetting != null)
                    {
                        // The flip value stays 0 when the setting has no currentValue property or
                        // reading it throws, and then the team is not swapped.
                        int flipValue = 0;
                        try
                        {
                            var intValueProperty = flipColorsSetting.GetType().GetProperty("currentValue");
                            if (intValueProperty != null)
                            {
                                flipValue = (int)intValueProperty.GetValue(flipColorsSetting);
                            }
                        }
                        catch { }

                        // A nonzero flip value swaps Red and Blue so the text follows the flipped
                        // colours. Any other team, including an extended one, passes through
                        // unchanged.
                        if (team == Team.Red)
                        {
                            team = flipValue == 0 ? Team.Red : Team.Blue;
                        }
                        else if (team == Team.Blue)
                        {
                            team = flipValue == 0 ? Team.Blue : Team.Red;
                        }
                    }

                    // 设置团队文本
                    winConditionTimerUi.SetTeamText(team);
                    // 播放动画
                    codeAnimation.GetType().GetMethod("PlayIn")?.Invoke(codeAnimation, null);
                }

                // 不调用原方法
                return false;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[BattleUIControllerPatches] OnEnterBattleState_Prefix 执行失败: {ex.Message}\n{ex.StackTrace}");
                // After an error the original method runs, so the battle UI keeps its unpatched
                // behaviour.
                return true; // 出错时执行原方法
            }
        }

        /// <summary>
        /// 设置时间限制胜利条件
        /// </summary>
        private static void SetTimeLimitWinCondition(BattleUIController instance, TimeLimitWinCondition value)
        {
            // This field is shared with Update_Prefix and the controller's own code. If the field
            // is not found, the null-conditional skips the write without any error.
            var field = typeof(BattleUIController).GetField("m_timeLimitWinCondition",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            field?.SetValue(instance, value);
        }

        /// <summary>
        /// Update 方法的前缀方法
        /// 检查时间限制胜利条件的所属队伍是否还有活着的单位
        /// 如果没有，则清除时间限制胜利条件
        /// </summary>
        private static bool Update_Prefix(BattleUIController __instance)
        {
            // This runs every frame. Once the stored condition has been cleared, later frames stop
            // at the null check and the original Update runs.
            try
            {
                // 获取 m_timeLimitWinCondition 字段
                var timeLimitWinConditionField = typeof(BattleUIController).GetField("m_timeLimitWinCondition",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

                var timeLimitWinCondition = timeLimitWinConditionField?.GetValue(__instance) as TimeLimitWinCondition;

                if (timeLimitWinCondition == null)
                {
                    return true; // 没有时间限制胜利条件，继续执行原方法
                }

                // A null team system gives null units, which is treated the same as an empty team
                // and clears the countdown.
                var teamSystem = timeLimitWinCondition.TeamSystem;

                // 检查时间限制胜利条件所属的队伍
                var owningTeam = timeLimitWinCondition.OwningTeam;

                // 获取该队伍的所有单位
                var unitsForTeam = teamSystem?.GetWinConditionTeamUnits(owningTeam);

                // 如果该队伍有活着的单位，继续正常执行
                if (unitsForTeam != null && unitsForTeam.Count > 0)
                {
                    return true; // 继续执行原方法
                }

                // 队伍没有活着的单位，清除 m_timeLimitWinCondition
                SetTimeLimitWinCondition(__instance, null);

                // 播放关闭倒计时UI的动画
                var codeAnimationField = typeof(BattleUIController).GetField("m_codeAnimation",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // PlayOut is looked up by name and called only if it exists, which hides the
                // countdown.
                var codeAnimation = codeAnimationField?.GetValue(__instance);
                codeAnimation?.GetType().GetMethod("PlayOut")?.Invoke(codeAnimation, null);

                return false; // 不执行原方法的剩余部分
            }
            catch (Exception)
            {
                // Exceptions here are swallowed without logging, and the original Update runs.
                return true; // 出错时继续执行原方法
            }
        }

        /// <summary>
        /// WinConditionTimerUI.SetTeamText 方法的前缀方法
        /// 用于覆盖扩展队伍的显示文本
        /// </summary>
        private static bool SetTeamText_Prefix(WinConditionTimerUI __instance, Team team)
        {
            // 检查是否为扩展队伍
            if (!team.IsExtendedTeam())
            {
                return true; // 不是扩展队伍，继续执行原方法
            }

            // For an extended team, the team name becomes the only format argument and the locale
            // key is set directly, instead of the original method picking the text.
            try
            {
                // 获取 localizedText 组件并修改 Args 和 LocaleID
                var textComponent = __instance.GetComponent<LocalizeText>();
                // LocalizeText must be on the same GameObject as the timer UI. Without it, the
                // original method handles the text.
                if (textComponent == null)
                {
                    return true; // 没有文本组件，继续执行原方法
                }

                // 将扩展队伍名称作为参数
                textComponent.Args = new string[] { team.GetTeamName() };

                // 设置 LocaleID 为 WIN_CON_TEAM_WINS_IN
                textComponent.LocaleID = "WIN_CON_TEAM_WINS_IN";

                // Returning false skips the original, so only the Args and LocaleID set above take
                // effect.
                return false; // 阻止原方法执行
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[BattleUIControllerPatches] SetTeamText_Prefix 执行失败: {ex.Message}");
                return true; // 出错时继续执行原方法
            }
        }
    }
}
