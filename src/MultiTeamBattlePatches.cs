/*
 * Extends the game's two-sided battle flow (Red against Blue) to any number of extra teams by
 * installing Harmony patches over its start checks, win conditions, victory text, unit placement
 * and an ice-arrow death path. ApplyPatches must run once first: it stores reflection handles that
 * the prefixes and postfixes read later. Every win-condition hook asks GetAliveTeams, which keeps
 * one short-lived result per TeamSystem; the death hooks drop that result so the next check
 * recomputes. Placement hooks let the game place Red and Blue, place the other teams themselves
 * through per-game-mode dictionaries, and fire the end-of-placement work once the counted teams
 * have reported. A must-kill target's death hands its team's root objects to coroutines that tint,
 * dissolve and destroy them, and only then decide the winner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameMode;
using Landfall.TABS.WinConditions;
using Landfall.TABS.GameState;
using TFBGames;
using Photon.Bolt;
using Unity.Entities;

namespace Mod_Name
{
    /// <summary>
    /// 与多队伍系统兼容的多队伍战斗系统补丁
    /// 实现：多方队伍开始战斗、战斗中的规则校验，以及队伍失败后的溶解消失效果（需将 Dissolve.shader 与 Noise 04.png 打包为 mt AssetBundle，嵌入 DLL 或放在插件目录）
    /// </summary>
    internal static class MultiTeamBattlePatches
    {
        /// <summary>队伍数达到或超过此值时，延长缓存更新间隔以减轻卡顿（复杂地图/战役地图）。</summary>
        private const float s_manyTeamsCacheInterval = 0.4f;
        /// <summary>队伍总数超过此值时，优先用场上单位推断存活队伍，避免 GetWinConditionTeamUnits 的 O(队伍数×单位数) 循环。</summary>
        private const int s_manyTeamsThreshold = 35;
        /// <summary>队伍变为 Neutral 后、开始溶解前的播报/过渡时长（秒），过渡结束后再播放 Dissolve 动画。</summary>
        private const float s_transitionToDissolveDuration = 0.4f;
        /// <summary>缓存的 Dissolve Shader。</summary>
        private static Shader s_cachedDissolveShader = null;
        /// <summary>缓存的 Noise 贴图。</summary>
        private static Texture2D s_cachedDissolveTex = null;
        /// <summary>内嵌/文件加载的 AssetBundle（mt 包），内含 Dissolve.shader 和 Noise 04.png。</summary>
        private static AssetBundle s_mtBundle = null;
        
        // 使用缓存机制优化性能，避免频繁调用GetWinConditionTeamUnits
        private class CachedAliveTeams
        {
            /// <summary>
            /// Copy of the alive-team list taken when the entry was computed. GetAliveTeams returns
            /// a new list built from it, so a caller that edits its result never changes the cache.
            /// </summary>
            public List<Team> Teams { get; set; }
            /// <summary>
            /// Time.time at the moment the entry was computed. GetAliveTeams subtracts it from the
            /// current Time.time and compares the age with the entry's interval.
            /// </summary>
            public float LastUpdateTime { get; set; }
            /// <summary>
            /// GetTotalUnitCount at compute time. With the default 0.1 s interval, a different
            /// current count makes GetAliveTeams recompute even when the entry is still young.
            /// </summary>
            public int LastUnitCount { get; set; }
            /// <summary>
            /// Reuse window chosen at compute time: s_manyTeamsCacheInterval (0.4 s) when there are
            /// more than s_manyTeamsThreshold teams, otherwise s_cacheUpdateInterval. At 0.4 s or
            /// more, the entry is reused even after the unit count changes.
            /// </summary>
            public float EffectiveCacheInterval { get; set; }
        }
        
        /// <summary>
        /// One entry per TeamSystem, written only by GetAliveTeams. Entries are removed only by the
        /// two InvalidateAliveTeamsCache overloads; between those calls an entry is reused while it
        /// is younger than its interval.
        /// </summary>
        private static Dictionary<TeamSystem, CachedAliveTeams> s_aliveTeamsCache = new Dictionary<TeamSystem, CachedAliveTeams>();
        /// <summary>
        /// Default reuse window when the team count is at or below s_manyTeamsThreshold.
        /// GetAliveTeams also falls back to it when an entry's EffectiveCacheInterval is zero or
        /// negative.
        /// </summary>
        private static float s_cacheUpdateInterval = 0.1f; // 缓存更新间隔（秒）
        
        // 溶解消失效果（参考 DMEditor_DissolveShader）
        private static readonly int s_dissolveThresholdId = Shader.PropertyToID("_DissolveThreshold");
        /// <summary>
        /// Property IDs used when building and animating the dissolve materials. Both _MainTex and
        /// _BaseMap are read as a source for the base texture, but only _MainTex is written on the
        /// dissolve copy.
        /// </summary>
        private static readonly int s_dissolveTexId = Shader.PropertyToID("_DissolveTex");
        /// <summary>
        /// Its tiling and offset are also copied to the dissolve material when the source material
        /// has this property.
        /// </summary>
        private static readonly int s_mainTexId = Shader.PropertyToID("_MainTex");
        /// <summary>
        /// Read only as a fallback when the source material has no _MainTex texture.
        /// </summary>
        private static readonly int s_baseMapId = Shader.PropertyToID("_BaseMap");
        /// <summary>
        /// Opaque mid gray. TransitionThenDissolveCoroutine fades each tinted material slot's
        /// _TintColor toward this value, and _TintLerp toward 1, before the dissolve shader is
        /// swapped in.
        /// </summary>
        private static readonly Color s_dissolveTransitionColor = new Color(0.28f, 0.28f, 0.28f, 1f);
        
        // 追踪已放置的队伍（用于动态添加的队伍）
        private static Dictionary<BaseGameMode, HashSet<Team>> s_placedTeams = new Dictionary<BaseGameMode, HashSet<Team>>();
        
        // 存储新队伍的layout（在原版判断之前提取）
        private static Dictionary<BaseGameMode, List<Team>> s_pendingNewTeams = new Dictionary<BaseGameMode, List<Team>>();
        /// <summary>
        /// Layouts of the non-Red/Blue teams, keyed by game mode and then by team. The
        /// PlaceLayoutUnits prefix fills it together with s_pendingNewTeams in the mixed
        /// Red/Blue-plus-others case, and the postfix removes both entries together before placing
        /// those teams.
        /// </summary>
        private static Dictionary<BaseGameMode, Dictionary<Team, Landfall.TABS.Workshop.TABSCampaignLevelAsset.TABSLayoutUnit[]>> s_pendingNewTeamLayouts = new Dictionary<BaseGameMode, Dictionary<Team, Landfall.TABS.Workshop.TABSCampaignLevelAsset.TABSLayoutUnit[]>>();
        // 只放置红蓝两队的游戏模式：其 DonePlacingUnits 照常执行
        private static HashSet<BaseGameMode> s_baseTeamsOnly = new HashSet<BaseGameMode>();
        
        // 缓存反射获取的字段和方法
        private static FieldInfo s_matchOverField = null;
        /// <summary>
        /// Handle for TeamSystem.OnlyOneTeamAlive. The death-action postfix writes through it only
        /// when it is non-null and CanWrite is true.
        /// </summary>
        private static PropertyInfo s_onlyOneTeamAliveProperty = null;
        /// <summary>
        /// Private WinCondition helpers used by GetMultiTeamWinDescription so that Red and Blue
        /// text matches the game's own wording. When a handle is null, that method uses a fixed
        /// white color tag, the team color and the team name instead.
        /// </summary>
        private static MethodInfo s_getWhiteColorMethod = null;
        private static MethodInfo s_getColoredTextMethod = null;
        private static MethodInfo s_getTeamTextMethod = null;

        /// <summary>
        /// 应用补丁
        /// </summary>
        public static void ApplyPatches()
        {
            // Every install step shares one try block, so an exception in any step ends the
            // remaining ones while keeping the patches already applied. For example, if
            // PatchBattleEndLogic threw, the announcement, placement and ice-death patches would
            // not be installed. A target method that simply isn't found only logs a warning inside
            // its own step and does not stop the sequence.
            try
            {
                UnityEngine.Debug.Log("[MultiTeamBattlePatches] 正在应用多队伍战斗系统补丁...");
                // 在补丁应用时缓存反射信息，避免每次调用都重新获取
                s_matchOverField = typeof(BaseGameMode).GetField("MatchOver", BindingFlags.Public | BindingFlags.Instance);
                // The handles are looked up before any patch goes live, because the patched
                // methods read these static fields on every call. A null result only disables the
                // feature that uses it; it raises no error.
                s_onlyOneTeamAliveProperty = typeof(TeamSystem).GetProperty("OnlyOneTeamAlive");

                // These are non-public instance methods on the WinCondition base type. A null
                // handle switches GetMultiTeamWinDescription to its built-in text.
                Type winConditionType = typeof(Landfall.TABS.WinConditions.WinCondition);
                s_getWhiteColorMethod = winConditionType.GetMethod("GetWhiteColor", BindingFlags.NonPublic | BindingFlags.Instance);
                s_getColoredTextMethod = winConditionType.GetMethod("GetColoredText", BindingFlags.NonPublic | BindingFlags.Instance);
                s_getTeamTextMethod = winConditionType.GetMethod("GetTeamText", BindingFlags.NonPublic | BindingFlags.Instance);

                // All patches in this class are installed under this one Harmony id.
                var harmony = new Harmony("Mod_Name.MultiTeamBattle");

                // 修补战斗开始逻辑
                PatchBattleStartLogic(harmony);

                // 修补战斗结束逻辑
                PatchBattleEndLogic(harmony);

                // 修补胜利公告（BaseGameMode.OnWinnerDecided 的 winSubText 不应用多队伍颜色）
                PatchVictoryAnnouncement(harmony);
                
                // 修补单位复活逻辑
                PatchUnitRespawnLogic(harmony);

                // 修补冰冻箭等触发的 StandardDeath 导致 Unit 已销毁时 GetGuid 引发的 NullReferenceException
                PatchIceDeathNullRef(harmony);
                
                UnityEngine.Debug.Log("[MultiTeamBattlePatches] 多队伍战斗系统补丁应用完成！");
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] 应用补丁时发生错误: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// 修补战斗开始逻辑 - 支持2..20方队伍同时开始战斗
        /// </summary>
        private static void PatchBattleStartLogic(Harmony harmony)
        {
            // 修补 PlacementUI.CanStartBattle 方法
            var canStartBattleMethod = typeof(PlacementUI).GetMethod("CanStartBattle", BindingFlags.NonPublic | BindingFlags.Instance);
            // Each target is found by name through reflection. If it isn't found, a warning is
            // logged and the game's own check stays in force unchanged.
            if (canStartBattleMethod != null)
            {
                // The prefix can set __result and return false to replace the game's answer, or
                // return true to let the game's own check run.
                harmony.Patch(
                    original: canStartBattleMethod,
                    prefix: new HarmonyMethod(typeof(MultiTeamBattlePatches).GetMethod("PlacementUI_CanStartBattle_Prefix", BindingFlags.Static | BindingFlags.NonPublic))
                );
                UnityEngine.Debug.Log("[MultiTeamBattlePatches] 已补丁 PlacementUI.CanStartBattle");
            }
            else
            {
                UnityEngine.Debug.LogWarning("[MultiTeamBattlePatches] 未找到 PlacementUI.CanStartBattle 方法");
            }
            
            // 修补 BaseGameMode.CanStartGame 方法（增加队伍数量检查）
            var canStartGameMethod = typeof(BaseGameMode).GetMethod("CanStartGame", BindingFlags.NonPublic | BindingFlags.Instance);
            if (canStartGameMethod != null)
            {
                harmony.Patch(
                    original: canStartGameMethod,
                    prefix: new HarmonyMethod(typeof(MultiTeamBattlePatches).GetMethod("BaseGameMode_CanStartGame_Prefix", BindingFlags.Static | BindingFlags.NonPublic))
                );
                
                UnityEngine.Debug.Log("[MultiTeamBattlePatches] 已补丁 BaseGameMode.CanStartGame");
            }
            else
            {
                UnityEngine.Debug.LogWarning("[MultiTeamBattlePatches] 未找到 BaseGameMode.CanStartGame 方法");
            }
            
            // 修补 NetworkBattleController.ServerStartBattle 方法（修复多队伍联机支持）
            var serverStartBattleMethod = typeof(NetworkBattleController).GetMethod("ServerStartBattle", BindingFlags.NonPublic | BindingFlags.Instance);
            if (serverStartBattleMethod != null)
            {
                harmony.Patch(
                    original: serverStartBattleMethod,
                    prefix: new HarmonyMethod(typeof(MultiTeamBattlePatches).GetMethod("NetworkBattleController_ServerStartBattle_Prefix", BindingFlags.Static | BindingFlags.NonPublic))
                );
                UnityEngine.Debug.Log("[MultiTeamBattlePatches] 已补丁 NetworkBattleController.ServerStartBattle");
            }
            else
            {
                UnityEngine.Debug.LogWarning("[MultiTeamBattlePatches] 未找到 NetworkBattleController.ServerStartBattle 方法");
            }
        }
        
        /// <summary>
        /// PlacementUI.CanStartBattle 的 Prefix - 支持2..20方队伍
        /// </summary>
        private static bool PlacementUI_CanStartBattle_Prefix(PlacementUI __instance, bool checkUnits, ref bool __result)
        {
            // Without a unit check the team count doesn't matter, so the game's own method
            // decides.
            if (!checkUnits)
                return true; // 不检查单位时使用原方法
            
            try
            {
                // 获取必要的字段
                Type placementUIType = typeof(PlacementUI);
                // The field handles are looked up on every call, not cached. If either field can't
                // be found or read, the game's own check runs instead.
                FieldInfo gameModeField = placementUIType.GetField("m_currentGameMode", BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo inputServiceField = placementUIType.GetField("m_inputService", BindingFlags.NonPublic | BindingFlags.Instance);
                
                if (gameModeField == null || inputServiceField == null)
                    return true; // 使用原方法
                
                var currentGameMode = gameModeField.GetValue(__instance) as BaseGameMode;
                var inputService = inputServiceField.GetValue(__instance) as InputService;
                
                if (currentGameMode == null || inputService == null)
                    return true; // 使用原方法
                
                // 检查队伍数量和单位（支持2..20方队伍）
                List<Team> teamsWithUnits = GetTeamsWithUnits(currentGameMode.TeamLayouts);
                bool hasEnoughTeams = teamsWithUnits.Count >= 2;
                
                // The button may show only when the camera isn't replaying, no UI screen blocks
                // input, and the enter-placement sequencer is idle.
                bool shouldShowButton = !(inputService.CurrentState == InputService.InputState.CameraReplay ||
                                         UIScreenInputBlocker.BlockInput ||
                                         currentGameMode.EnterPlacementStateSequencer.IsRunning);
                
                // Both conditions must hold. Returning false keeps the game's method from
                // overwriting __result.
                __result = hasEnoughTeams && shouldShowButton;
                return false;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] PlacementUI_CanStartBattle_Prefix 执行失败: {ex.Message}\n{ex.StackTrace}");
                return true; // 出错时使用原方法
            }
        }
        
        /// <summary>
        /// BaseGameMode.CanStartGame 的 Prefix - 支持2..20方队伍
        /// </summary>
        private static bool BaseGameMode_CanStartGame_Prefix(BaseGameMode __instance, ref bool __result)
        {
            try
            {
                // 获取TaskSequencer
                var sequencerField = typeof(BaseGameMode).GetField("m_enterPlacementStateSequencer",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                // The sequencer is read through reflection. A missing field or a null value is
                // treated as "not running", so the start is not blocked by it.
                var sequencer = sequencerField?.GetValue(__instance) as TaskSequencer;

                // 检查是否有队伍正在放置
                if (sequencer != null && sequencer.IsRunning)
                {
                    __result = false;
                    return false;
                }

                // A placement routine still running on the brush blocks the start, even when
                // enough teams have units.
                if (__instance.Brush != null && __instance.Brush.IsRunningPlacementRoutine)
                {
                    __result = false;
                    return false;
                }

                // 检查队伍数量是否足够（支持2..20方队伍）
                List<Team> teamsWithUnits = GetTeamsWithUnits(__instance.TeamLayouts);
                // Uses the same rule as the placement UI: at least two teams with layout units,
                // whether they are base or extended teams. The game's method is always skipped on
                // this path.
                __result = teamsWithUnits.Count >= 2;
                return false; // 跳过原方法
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] BaseGameMode_CanStartGame_Prefix 执行失败: {ex.Message}\n{ex.StackTrace}");
                return true; // 出错时使用原方法
            }
        }
        
        /// <summary>
        /// NetworkBattleController.ServerStartBattle 的 Prefix - 支持2..20方队伍联机
        /// </summary>
        private static bool NetworkBattleController_ServerStartBattle_Prefix(NetworkBattleController __instance)
        {
            try
            {
                // 获取反射字段
                FieldInfo battleStartedField = typeof(NetworkBattleController).GetField("m_battleStarted", 
                    BindingFlags.NonPublic | BindingFlags.Instance);
                
                // A missing field is treated as "not started".
                bool battleStarted = battleStartedField != null && (bool)battleStartedField.GetValue(__instance);
                
                // 如果不是服务器或战斗已开始，跳过原方法
                if (!BoltNetwork.IsServer || battleStarted)
                {
                    // On a client, or once the battle has started, the game's method is skipped
                    // and nothing happens.
                    return false;
                }

                // 检查准备好的队伍数量是否足够（支持2..20方队伍）
                List<Team> readyTeams = GetReadyTeams(__instance);
                // GetReadyTeams reads only the Red and Blue ready flags, so this count reaches 2
                // only when both are ready. Otherwise the game's method is skipped and the battle
                // doesn't start.
                if (readyTeams.Count >= 2)
                {
                    // 允许原方法执行（原方法会处理碰撞、赌注、RPC等）
                    return true;
                }
                
                return false;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] NetworkBattleController_ServerStartBattle_Prefix 执行失败: {ex.Message}\n{ex.StackTrace}");
                return true; // 出错时使用原方法
            }
        }
        /// <summary>
        /// 获取有单位的队伍列表（辅助方法）
        /// </summary>
        private static List<Team> GetTeamsWithUnits(object teamLayouts)
        {
            // Returns an empty list when the layouts object is null, when the method can't be
            // found, or when the outer lookup fails. A failure for a single team is logged and
            // that team is left out.
            List<Team> teamsWithUnits = new List<Team>();
            
            if (teamLayouts == null)
                return teamsWithUnits;
            
            try
            {
                // 使用反射获取TeamLayoutHasUnits方法
                var teamLayoutsType = teamLayouts.GetType();
                // The layouts parameter is typed as object, so the public TeamLayoutHasUnits(Team)
                // overload is resolved on the runtime type and called through Invoke.
                var hasUnitsMethod = teamLayoutsType.GetMethod("TeamLayoutHasUnits", new Type[] { typeof(Team) });
                
                if (hasUnitsMethod == null)
                {
                    UnityEngine.Debug.LogWarning("[MultiTeamBattlePatches] 未找到 TeamLayoutHasUnits 方法");
                    return teamsWithUnits;
                }
                
                // 检查所有队伍（包括基础队伍和扩展队伍）
                var allTeams = TeamEnumExtension.GetAllTeamsIncludingExtended();
                // The result keeps the order given by GetAllTeamsIncludingExtended.
                foreach (var team in allTeams)
                {
                    try
                    {
                        bool hasUnits = (bool)hasUnitsMethod.Invoke(teamLayouts, new object[] { team });
                        if (hasUnits)
                        {
                            teamsWithUnits.Add(team);
                        }
                    }
                    catch (Exception ex)
                    {
                        UnityEngine.Debug.LogWarning($"[MultiTeamBattlePatches] 检查队伍 {team} 时出错: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] GetTeamsWithUnits 执行失败: {ex.Message}\n{ex.StackTrace}");
            }
            
            return teamsWithUnits;
        }
        
        /// <summary>
        /// 获取已准备的队伍列表（辅助方法）
        /// </summary>
        private static List<Team> GetReadyTeams(NetworkBattleController instance)
        {
            // Only the Red and Blue ready flags are read, so the list holds at most two teams. A
            // flag field that can't be found counts as "not ready", and any exception leaves the
            // list as filled so far.
            List<Team> readyTeams = new List<Team>();
            
            try
            {
                // 使用反射获取字段和方法
                Type controllerType = typeof(NetworkBattleController);
                FieldInfo redIsReadyField = controllerType.GetField("m_redIsReady", 
                    BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo blueIsReadyField = controllerType.GetField("m_blueIsReady", 
                    BindingFlags.NonPublic | BindingFlags.Instance);
                
                // 检查红队（基础队伍）
                if (redIsReadyField != null && (bool)redIsReadyField.GetValue(instance))
                {
                    readyTeams.Add(Team.Red);
                }
                
                // 检查蓝队（基础队伍）
                if (blueIsReadyField != null && (bool)blueIsReadyField.GetValue(instance))
                {
                    readyTeams.Add(Team.Blue);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] GetReadyTeams 执行失败: {ex.Message}\n{ex.StackTrace}");
            }
            
            return readyTeams;
        }
        
        /// <summary>
        /// 修补战斗结束逻辑 - 支持多队伍同时存活
        /// </summary>
        private static void PatchBattleEndLogic(Harmony harmony)
        {
            // 修补 LastTeamStandingWinCondition.OnUnitDied 方法
            var lastTeamStandingOnUnitDiedMethod = typeof(Landfall.TABS.WinConditions.LastTeamStandingWinCondition)
                .GetMethod("OnUnitDied");
            
            // LastTeamStanding gets both a prefix and a postfix. Harmony runs the postfix even
            // when the prefix skips the game's method, so the multi-team winner check in the
            // postfix runs on every death.
            if (lastTeamStandingOnUnitDiedMethod != null)
            {
                harmony.Patch(
                    original: lastTeamStandingOnUnitDiedMethod,
                    prefix: new HarmonyMethod(typeof(MultiTeamBattlePatches).GetMethod("LastTeamStandingWinCondition_OnUnitDied_Prefix", BindingFlags.Static | BindingFlags.NonPublic)),
                    postfix: new HarmonyMethod(typeof(MultiTeamBattlePatches).GetMethod("LastTeamStandingWinCondition_OnUnitDied_Postfix", BindingFlags.Static | BindingFlags.NonPublic))
                );
                UnityEngine.Debug.Log("[MultiTeamBattlePatches] 已补丁 LastTeamStandingWinCondition.OnUnitDied");
            }
            else
            {
                UnityEngine.Debug.LogWarning("[MultiTeamBattlePatches] 未找到 LastTeamStandingWinCondition.OnUnitDied 方法");
            }
            
            // 修补 TimeLimitWinCondition.OnUnitDied 方法
            var timeLimitOnUnitDiedMethod = typeof(Landfall.TABS.WinConditions.TimeLimitWinCondition)
                .GetMethod("OnUnitDied");
            
            if (timeLimitOnUnitDiedMethod != null)
            {
                harmony.Patch(
                    original: timeLimitOnUnitDiedMethod,
                    prefix: new HarmonyMethod(typeof(MultiTeamBattlePatches).GetMethod("TimeLimitWinCondition_OnUnitDied_Prefix", BindingFlags.Static | BindingFlags.NonPublic))
                );
                UnityEngine.Debug.Log("[MultiTeamBattlePatches] 已补丁 TimeLimitWinCondition.OnUnitDied");
            }
            else
            {
                UnityEngine.Debug.LogWarning("[MultiTeamBattlePatches] 未找到 TimeLimitWinCondition.OnUnitDied 方法");
            }

            // TimeLimit 的 OnUpdate 在 BaseGameMode.Update 中对每条 TimeLimit 调用 _timer.OnUpdate();
            // 多队伍时每条奖励条件都会减时间，合并后条件数增加会导致对局被过早结束。改为仅在 Prefix 内更新并替代原 OnUpdate。
            var timeLimitOnUpdateMethod = typeof(Landfall.TABS.WinConditions.TimeLimitWinCondition).GetMethod("OnUpdate");
            // If OnUpdate isn't found, nothing is logged and the timers keep the game's own
            // per-condition update.
            if (timeLimitOnUpdateMethod != null)
            {
                harmony.Patch(
                    original: timeLimitOnUpdateMethod,
                    prefix: new HarmonyMethod(typeof(MultiTeamBattlePatches).GetMethod("TimeLimitWinCondition_OnUpdate_Prefix", BindingFlags.Static | BindingFlags.NonPublic))
                );
                UnityEngine.Debug.Log("[MultiTeamBattlePatches] 已补丁 TimeLimitWinCondition.OnUpdate");
            }
            
            // 修补 MustKillUnitWinCondition.OnUnitDied 方法
            var mustKillUnitOnUnitDiedMethod = typeof(Landfall.TABS.WinConditions.MustKillUnitWinCondition)
                .GetMethod("OnUnitDied");
            
            // Only a prefix is used here. It takes over a death only when the dead unit is the
            // must-kill target.
            if (mustKillUnitOnUnitDiedMethod != null)
            {
                harmony.Patch(
                    original: mustKillUnitOnUnitDiedMethod,
                    prefix: new HarmonyMethod(typeof(MultiTeamBattlePatches).GetMethod("MustKillUnitWinCondition_OnUnitDied_Prefix", BindingFlags.Static | BindingFlags.NonPublic))
                );
                UnityEngine.Debug.Log("[MultiTeamBattlePatches] 已补丁 MustKillUnitWinCondition.OnUnitDied");
            }
            
            // 修补 TeamSystem.TriggerUnitDeathAction 方法
            var triggerUnitDeathActionMethod = typeof(Landfall.TABS.AI.Systems.TeamSystem)
                .GetMethod("TriggerUnitDeathAction");

            // The postfix runs after each death action. It drops the alive-team cache and
            // recomputes OnlyOneTeamAlive for the multi-team case.
            if (triggerUnitDeathActionMethod != null)
            {
                harmony.Patch(
                    original: triggerUnitDeathActionMethod,
                    postfix: new HarmonyMethod(typeof(MultiTeamBattlePatches).GetMethod("TeamSystem_TriggerUnitDeathAction_Postfix", BindingFlags.Static | BindingFlags.NonPublic))
                );
                UnityEngine.Debug.Log("[MultiTeamBattlePatches] 已补丁 TeamSystem.TriggerUnitDeathAction");
            }
            else
            {
                UnityEngine.Debug.LogWarning("[MultiTeamBattlePatches] 未找到 TeamSystem.TriggerUnitDeathAction 方法");
            }

            // 修补 LocalMultiplayerGameMode.OnUnitDied 方法
            var localMultiplayerOnUnitDiedMethod = typeof(Landfall.TABS.GameMode.LocalMultiplayerGameMode)
                .GetMethod("OnUnitDied", BindingFlags.Public | BindingFlags.Instance);
            
            // The prefix replaces the split-screen mode's death handling so that a single team's
            // defeat doesn't end the match.
            if (localMultiplayerOnUnitDiedMethod != null)
            {
                harmony.Patch(
                    original: localMultiplayerOnUnitDiedMethod,
                    prefix: new HarmonyMethod(typeof(MultiTeamBattlePatches).GetMethod("LocalMultiplayerGameMode_OnUnitDied_Prefix", BindingFlags.Static | BindingFlags.NonPublic))
                );
                UnityEngine.Debug.Log("[MultiTeamBattlePatches] 已补丁 LocalMultiplayerGameMode.OnUnitDied");
            }
            else
            {
                UnityEngine.Debug.LogWarning("[MultiTeamBattlePatches] 未找到 LocalMultiplayerGameMode.OnUnitDied 方法");
            }
        }
        
        /// <summary>
        /// 修复 Effect_IceArrow.StandardDeath 里 Destroy 后再访问 data.unit 导致的 Unit 销毁后 GetGuid 的 NullReferenceException。
        /// StandardDeath 无参数，只能用 Prefix 在此前把 dead 设为 true 并提前调用 OnUnitDied。
        /// </summary>
        private static void PatchIceDeathNullRef(Harmony harmony)
        {
            // Looks the type up by assembly-qualified name first, then scans the loaded assemblies
            // for one named Assembly-CSharp. If the type isn't found anywhere, this patch is
            // skipped with a warning.
            Type iceArrowType = Type.GetType("Effect_IceArrow, Assembly-CSharp")
                ?? AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "Assembly-CSharp")
                    ?.GetType("Effect_IceArrow");
            if (iceArrowType == null)
            {
                UnityEngine.Debug.LogWarning("[MultiTeamBattlePatches] 未找到 Effect_IceArrow 类型，跳过冰冻击杀 NullRef 修复");
                return;
            }
            // StandardDeath is a non-public instance method with no parameters, so only a prefix
            // can act before its body runs.
            var standardDeathMethod = iceArrowType.GetMethod("StandardDeath", BindingFlags.NonPublic | BindingFlags.Instance);
            if (standardDeathMethod != null)
            {
                harmony.Patch(
                    original: standardDeathMethod,
                    prefix: new HarmonyMethod(typeof(MultiTeamBattlePatches).GetMethod("Effect_IceArrow_StandardDeath_Prefix", BindingFlags.Static | BindingFlags.NonPublic))
                );
                UnityEngine.Debug.Log("[MultiTeamBattlePatches] 已补丁 Effect_IceArrow.StandardDeath（冰冻击杀 NullRef 修复）");
            }
            else
            {
                UnityEngine.Debug.LogWarning("[MultiTeamBattlePatches] 未找到 Effect_IceArrow.StandardDeath 方法");
            }
        }

        /// <summary>
        /// This prefix returns void, so StandardDeath always runs after it. It first sets the
        /// effect data's dead flag to true, then reports the frozen unit to the current game mode's
        /// OnUnitDied, so both happen before StandardDeath's own code. Any failure is logged and
        /// StandardDeath still runs.
        /// </summary>
        private static void Effect_IceArrow_StandardDeath_Prefix(object __instance)
        {
            try
            {
                var dataField = __instance.GetType().GetField("data", BindingFlags.NonPublic | BindingFlags.Instance);
                var data = dataField?.GetValue(__instance);
                if (data == null) return;
                var dataType = data.GetType();
                // dead is read as a non-public field and unit as a public one. If the data field
                // is absent or null, neither the flag nor the death report happens.
                var deadField = dataType.GetField("dead", BindingFlags.NonPublic | BindingFlags.Instance);
                if (deadField != null)
                    deadField.SetValue(data, true);
                var unitField = dataType.GetField("unit", BindingFlags.Public | BindingFlags.Instance);
                var unit = unitField?.GetValue(data) as Unit;
                if (unit != null)
                {
                    // The game mode comes from the GameModeService. If there is no service or no
                    // current mode, only the dead flag is set.
                    var gameModeService = ServiceLocator.GetService<GameModeService>();
                    var gameMode = gameModeService?.CurrentGameMode;
                    if (gameMode != null)
                        gameMode.OnUnitDied(unit);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] Effect_IceArrow_StandardDeath_Prefix 执行失败: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// LastTeamStandingWinCondition.OnUnitDied 的 Prefix - 支持多队伍同时存活
        /// </summary>
        private static bool LastTeamStandingWinCondition_OnUnitDied_Prefix(Landfall.TABS.WinConditions.LastTeamStandingWinCondition __instance, Unit unit)
        {
            // Lets the game's method run only for plain two-team states: no extended team alive
            // and at least one of Red or Blue alive. Examples: Red and Blue alive, or only Red
            // alive, runs it. Red and Green alive skips it. Red, Blue and Green alive skips it. No
            // team alive also skips it, because neither base team is in the list.
            try
            {
                // 检查防护条件
                if (__instance == null || unit == null || __instance.TeamSystem == null)
                {
                    // With a null instance, unit or team system, nothing is decided here. The
                    // postfix still runs and has its own null guard.
                    return false; // 跳过原方法
                }
                
                List<Team> aliveTeams = GetAliveTeams(__instance.TeamSystem);
                
                // 检查是否有扩展队伍存在
                bool hasExtendedTeams = false;
                // An extended team is any team that TeamEnumExtension.IsExtendedTeam reports as
                // one.
                foreach (Team team in aliveTeams)
                {
                    if (TeamEnumExtension.IsExtendedTeam(team))
                    {
                        hasExtendedTeams = true;
                        break;
                    }
                }
                
                // 如果没有扩展队伍，且有2队或更少队伍存活（双方共存），放行
                if (!hasExtendedTeams && aliveTeams.Count <= 2)
                {
                    // 如果有2队存活（双方共存），直接放行
                    bool teamAAlive = aliveTeams.Contains(Team.Red);
                    bool teamBAlive = aliveTeams.Contains(Team.Blue);
                    // With no extended team and at most two alive, these three cases together
                    // reduce to "Red or Blue is alive". An empty list falls through to return
                    // false.
                    if ((teamAAlive && teamBAlive) || 
                        (teamAAlive && !teamBAlive) || 
                        (!teamAAlive && teamBAlive))
                    {
                        return true; // 使用原方法
                    }
                }
                
                // 如果扩展队伍存在，或者有超过2队存活，跳过原方法（不触发原版胜利条件）
                // 避免原版胜利条件在检测到多队伍时触发
                return false;
            }
            catch (Exception ex)
            {
                // On any exception, the game's own LastTeamStanding logic runs as a fallback.
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] LastTeamStandingWinCondition_OnUnitDied_Prefix 执行失败: {ex.Message}\n{ex.StackTrace}");
                return true; // 出错时使用原方法
            }
        }
        
        /// <summary>
        /// LastTeamStandingWinCondition.OnUnitDied 的 Postfix - 多队伍胜利判定
        /// </summary>
        private static void LastTeamStandingWinCondition_OnUnitDied_Postfix(Landfall.TABS.WinConditions.LastTeamStandingWinCondition __instance, Unit unit)
        {
            try
            {
                // Stops when there is nothing to check. The next step also stops once MatchOver is
                // true, so a winner already decided by the game's method or by an earlier hook is
                // not replaced.
                if (__instance == null || __instance.TeamSystem == null)
                    return;

                // 如果对局已结束，直接返回
                if (s_matchOverField != null && (bool)s_matchOverField.GetValue(__instance.GameMode))
                    return;

                // The list may come from the cache, so the dying unit's team can still appear in
                // it. The fast path below checks that team's remaining units directly instead of
                // trusting the list.
                List<Team> aliveTeams = GetAliveTeams(__instance.TeamSystem);

                // 对战模式下尽快胜利：当恰好 2 队存活且刚死的是其中一方，且该方再无可存活单位时，
                // 立即判定另一方胜利。
                if (aliveTeams.Count == 2 && unit != null && aliveTeams.Contains(unit.Team))
                {
                    // Two-team fast path. For example, Red and Green are listed as alive and the
                    // last Red unit dies. GetWinConditionTeamUnits(Red) is empty, so Green wins at
                    // once with the multi-team description. Any exception here is swallowed and
                    // the checks below run instead.
                    try
                    {
                        List<Unit> teamUnits = __instance.TeamSystem.GetWinConditionTeamUnits(unit.Team);

                        // 只有当该队伍没有存活单位时才判定胜负
                        if (teamUnits == null || teamUnits.Count == 0)
                        {
                            // Picks whichever of the two listed teams is not the dead unit's team.
                            Team winningTeam = (aliveTeams[0] == unit.Team) ? aliveTeams[1] : aliveTeams[0];
                            string desc = GetMultiTeamWinDescription(__instance, winningTeam);
                            __instance.GameMode.DecideWinner(winningTeam, desc);
                            return;
                        }
                    }
                    catch
                    {
                    }
                }

                // 检查是否有TimeLimit胜利条件
                bool hasTimeLimit = HasTimeLimitWinCondition(__instance.GameMode);

                // The time-limit checks look only at Red's and Blue's conditions. Each condition
                // matches only when its type is exactly TimeLimitWinCondition, not a subclass.
                if (hasTimeLimit)
                {
                    // 尝试获取TimeLimitWinCondition - 通过检查每个队伍的胜利条件
                    TimeLimitWinCondition timeLimitForTeamA = null;
                    TimeLimitWinCondition timeLimitForTeamB = null;

                    WinCondition[] conditionsForA = __instance.GameMode.WinConditionPropagator.GetWinConditionsForTeam(Team.Red);
                    WinCondition[] conditionsForB = __instance.GameMode.WinConditionPropagator.GetWinConditionsForTeam(Team.Blue);

                    // 查找队伍A的TimeLimit条件
                    Type timeLimitWinConditionType = typeof(Landfall.TABS.WinConditions.TimeLimitWinCondition);
                    foreach (WinCondition condition in conditionsForA)
                    {
                        if (condition != null && condition.GetType() == timeLimitWinConditionType)
                        {
                            timeLimitForTeamA = condition as Landfall.TABS.WinConditions.TimeLimitWinCondition;
                            break;
                        }
                    }

                    // 查找队伍B的TimeLimit条件
                    foreach (WinCondition condition in conditionsForB)
                    {
                        if (condition != null && condition.GetType() == timeLimitWinConditionType)
                        {
                            timeLimitForTeamB = condition as Landfall.TABS.WinConditions.TimeLimitWinCondition;
                            break;
                        }
                    }
                    
                    // 检查是否只有B方没有单位（A方有TimeLimit，B方有Budget）
                    var teamAUnits = __instance.TeamSystem.GetWinConditionTeamUnits(Team.Red);
                    // Counts the units that still count for the win condition, not all units on
                    // the field.
                    var teamBUnits = __instance.TeamSystem.GetWinConditionTeamUnits(Team.Blue);
                    bool teamAHasUnits = teamAUnits != null && teamAUnits.Count > 0;
                    bool teamBHasUnits = teamBUnits != null && teamBUnits.Count > 0;
                    
                    // Two mirrored cases. If Red holds a TimeLimit and has no units while Blue
                    // still has units, Blue wins. The same applies with the teams swapped. The
                    // text comes from GetTimeLimitWinDescription.
                    if (timeLimitForTeamA != null && !teamAHasUnits && teamBHasUnits)
                    {
                        // A方有TimeLimit条件但没有单位，B方有Budget条件且有单位，B方应该胜利
                        string winDescription = GetTimeLimitWinDescription(__instance.GameMode, Team.Blue);
                        __instance.GameMode.DecideWinner(Team.Blue, winDescription);
                        return;
                    }
                    else if (timeLimitForTeamB != null && teamAHasUnits && !teamBHasUnits)
                    {
                        // B方有TimeLimit条件但没有单位，A方有Budget条件且有单位，A方应该胜利
                        string winDescription = GetTimeLimitWinDescription(__instance.GameMode, Team.Red);
                        __instance.GameMode.DecideWinner(Team.Red, winDescription);
                        return;
                    }
                }
                
                // 如果只有2队存活（双方共存），且一方没有单位，让原版LastTeamStanding逻辑处理
                // 但原版逻辑只支持Team.A和Team.B，所以这里需要确保只有双方队伍存活
                if (aliveTeams.Count <= 2)
                {
                    // Hands the plain two-team cases back to the game's logic. If both Red and
                    // Blue are listed, or exactly one of them is listed alone, nothing is decided
                    // here. Red with Green, or a lone extended team, falls through to the code
                    // below.
                    bool teamAAlive = aliveTeams.Contains(Team.Red);
                    bool teamBAlive = aliveTeams.Contains(Team.Blue);
                    // 如果只有双方队伍存活（或只有一方存活），让原版逻辑处理
                    if ((teamAAlive && teamBAlive) || (teamAAlive && !teamBAlive) || (!teamAAlive && teamBAlive))
                    {
                        // 如果两队都存活，说明还没有决出胜负，让原版逻辑继续检查
                        if (aliveTeams.Count == 2 && teamAAlive && teamBAlive)
                        {
                            return; // 两队都存活，让原版逻辑继续检查单位状态
                        }
                        // 如果只有一队存活，让原版逻辑处理（它会检查单位状态）
                        if (aliveTeams.Count == 1 && (teamAAlive || teamBAlive))
                        {
                            return;
                        }
                        // 如果只有一队存活但原版逻辑可能无法处理，继续向下判定
                    }
                }

                // 只有一个队伍存活 - 但需要进一步检查是否真的没有其他单位了
                if (aliveTeams.Count == 1)
                {
                    // Getting here with one team alive means that team is an extended one, since a
                    // lone Red or Blue returned above. With a TimeLimit, the team wins only when
                    // both Red and Blue have no win-condition units left; otherwise nothing is
                    // decided. Without a TimeLimit it wins at once, e.g. Green last standing wins
                    // with GetMultiTeamWinDescription text.
                    if (hasTimeLimit)
                    {
                        // 有TimeLimit时，需要检查是否真的只有一个队伍还有单位
                        var teamAUnits = __instance.TeamSystem.GetWinConditionTeamUnits(Team.Red);
                        var teamBUnits = __instance.TeamSystem.GetWinConditionTeamUnits(Team.Blue);
                        
                        bool teamAHasUnits = teamAUnits != null && teamAUnits.Count > 0;
                        bool teamBHasUnits = teamBUnits != null && teamBUnits.Count > 0;
                        
                        // 如果两个基础队伍都没有单位了，判定唯一存活的队伍获胜
                        if (!teamAHasUnits && !teamBHasUnits)
                        {
                            Team winningTeam = aliveTeams[0];
                            string winningDescription = GetMultiTeamWinDescription(__instance, winningTeam);
                            __instance.GameMode.DecideWinner(winningTeam, winningDescription);
                            return;
                        }
                        // 如果还有一个队伍有单位，让Budget条件处理，或者让原版逻辑继续
                        return;
                    }
                    else
                    {
                        // 没有TimeLimit时，使用标准逻辑
                        Team winningTeam = aliveTeams[0];
                        string winningDescription = GetMultiTeamWinDescription(__instance, winningTeam);
                        __instance.GameMode.DecideWinner(winningTeam, winningDescription);
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] LastTeamStandingWinCondition_OnUnitDied_Postfix 执行失败: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// 兜底方法：只处理TimeLimit逻辑，不修改任何原有逻辑
        /// </summary>
        private static bool TimeLimitWinCondition_OnUnitDied_Prefix(TimeLimitWinCondition __instance, Unit unit)
        {
            // Once MatchOver is true, the game's OnUnitDied is skipped, so a finished match isn't
            // re-decided.
            try
            {
                // 如果对局已结束，直接返回
                if (s_matchOverField != null && (bool)s_matchOverField.GetValue(__instance.GameMode))
                    return false;

                // 获取存活队伍
                List<Team> aliveTeams = GetAliveTeams(__instance.TeamSystem);
                
                // 检查是否有扩展队伍存在
                bool hasExtendedTeams = false;
                // Uses the same extended-team scan and the same two-team rule as the
                // LastTeamStanding prefix. The game's method handles every state with no extended
                // team, at most two alive and Red or Blue among them.
                foreach (Team team in aliveTeams)
                {
                    if (TeamEnumExtension.IsExtendedTeam(team))
                    {
                        hasExtendedTeams = true;
                        break;
                    }
                }
                
                // 如果没有扩展队伍，且有2队或更少队伍存活（双方共存），放行
                if (!hasExtendedTeams && aliveTeams.Count <= 2)
                {
                    bool teamAAlive = aliveTeams.Contains(Team.Red);
                    bool teamBAlive = aliveTeams.Contains(Team.Blue);
                    if ((teamAAlive && teamBAlive) ||
                        (teamAAlive && !teamBAlive) ||
                        (!teamAAlive && teamBAlive))
                    {
                        // 原版逻辑本身已处理这种情况，无需改动
                        return true;
                    }
                }

                // The opposing team is Blue only when Red owns the limit; a Blue owner and an
                // extended owner both map to Red.
                Team owningTeam = __instance.OwningTeam;
                Team opposingTeam = (owningTeam == Team.Red) ? Team.Blue : Team.Red;

                // 检查有限制的队伍是否没有单位
                List<Unit> teamUnits = __instance.TeamSystem.GetWinConditionTeamUnits(owningTeam);
                // The owning team has no units left. The cache is dropped so the death that just
                // happened is counted, and a winner is decided only if exactly one team remains.
                // For example, Red owns the limit and is wiped out, Blue is gone, and Green lives,
                // so Green wins. The game's method is skipped in every case here.
                if (teamUnits == null || teamUnits.Count == 0)
                {
                    // 强制刷新存活队伍列表，确保反映单位死亡后的最新状态
                    InvalidateAliveTeamsCache(__instance.TeamSystem);
                    List<Team> updatedAliveTeams = GetAliveTeams(__instance.TeamSystem);
                    
                    if (updatedAliveTeams.Count == 1)
                    {
                        Team remainingTeam = updatedAliveTeams[0];
                        
                        string winningDescription = GetTimeLimitWinDescription(__instance.GameMode, remainingTeam);
                        __instance.GameMode.DecideWinner(remainingTeam, winningDescription);
                    }

                    return false;
                }

                // 检查无限制的队伍是否没有单位
                List<Unit> opposingTeamUnits = __instance.TeamSystem.GetWinConditionTeamUnits(opposingTeam);
                // The opposing team has no units left. The game's method is skipped if any team
                // other than Red and Blue appeared in the alive list taken before this check;
                // otherwise the game decides as usual.
                if (opposingTeamUnits == null || opposingTeamUnits.Count == 0)
                {
                    // 如果还有基础队伍以外的队伍存活，跳过原版OnUnitDied
                    bool hasOtherTeams = false;
                    foreach (Team team in aliveTeams)
                    {
                        if (team != Team.Red && team != Team.Blue)
                        {
                            hasOtherTeams = true;
                            break;
                        }
                    }
                    if (hasOtherTeams)
                    {
                        return false;
                    }
                    return true; // 使用原版的OnUnitDied
                }

                // 两个队伍都有单位 - 使用原版OnUnitDied
                return true;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] TimeLimitWinCondition_OnUnitDied_Prefix 执行失败: {ex.Message}\n{ex.StackTrace}");
                return true; // 使用原方法
            }
        }


        /// <summary>
        /// TimeLimitWinCondition.OnUpdate 的 Prefix：在此更新计时器并判定时间到后的胜者，并跳过原方法，避免每个 TimeLimit 条件各减一次时间。
        /// </summary>
        private static bool TimeLimitWinCondition_OnUpdate_Prefix(TimeLimitWinCondition __instance)
        {
            // If either field can't be found, the game's OnUpdate runs as usual. Once m_triggered
            // is set, each later call returns false and does nothing.
            try
            {
                var secondsLeftField = typeof(Landfall.TABS.WinConditions.TimeLimitWinCondition).GetField("m_secondsLeft",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                var triggeredField = typeof(Landfall.TABS.WinConditions.TimeLimitWinCondition).GetField("m_triggered",
                    BindingFlags.NonPublic | BindingFlags.Instance);

                if (secondsLeftField == null || triggeredField == null)
                    return true;

                if ((bool)triggeredField.GetValue(__instance))
                    return false;

                // Each instance counts down its own m_secondsLeft by one frame's Time.deltaTime,
                // since the game's OnUpdate is always skipped below. For example, 0.01 s left
                // minus a 0.0167 s frame gives about -0.0067, which triggers the end.
                float seconds = (float)secondsLeftField.GetValue(__instance);
                seconds -= Time.deltaTime;
                secondsLeftField.SetValue(__instance, seconds);

                if (seconds <= 0f)
                {
                    // m_triggered is set before the unit check. If the owning team has no
                    // win-condition units at that moment, this condition never decides a winner
                    // later either.
                    triggeredField.SetValue(__instance, true);

                    var winningTeam = __instance.OwningTeam;
                    List<Unit> unitsToCheck = __instance.TeamSystem.GetWinConditionTeamUnits(winningTeam);
                    
                    // 只有当有限制的队伍有单位存活时才触发胜利判定
                    if (unitsToCheck != null && unitsToCheck.Count > 0)
                    {
                        // The winner's text comes from this condition's own GetWinDescription.
                        __instance.GameMode.DecideWinner(winningTeam, __instance.GetWinDescription());
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] TimeLimitWinCondition_OnUpdate_Prefix 执行失败: {ex.Message}\n{ex.StackTrace}");
                return true;
            }
        }
        
        /// <summary>
        /// MustKillUnitWinCondition.OnUnitDied 的 Prefix - 目标单位被击杀后让其整个队伍溶解消失
        /// </summary>
        private static bool MustKillUnitWinCondition_OnUnitDied_Prefix(MustKillUnitWinCondition __instance, Unit unit)
        {
            // 防御性检查
            if (__instance?.UnitToKill == null) return true; // 使用原方法
            
            // Any missing reference leaves the death to the game's method.
            if (unit == null || __instance.TeamSystem == null || __instance.GameMode == null) 
                return true; // 使用原方法
            
            // The target is identified by comparing the runtime reference Guid with UnitToKill's
            // Guid. Every other death, including deaths on the target's own team, goes to the
            // game's method.
            if (unit.RuntimeReference == null || unit.RuntimeReference.Guid != __instance.UnitToKill.Guid)
                return true; // 使用原方法
            
            try
            {
                // 获取目标队伍
                Team targetTeam = unit.Team;
                // The target's whole team is treated as defeated: first each unit is reported
                // dead, then its scene objects are faded and destroyed.
                var teamSystem = __instance.TeamSystem;
                
                // 第一步：使用原版方法处理所有单位的OnUnitDeath
                var teamUnits = teamSystem.GetTeamUnits(targetTeam);
                // Loops over a copy of the team list, so changes made to that list by the
                // OnUnitDied calls don't disturb the loop. These calls go through the game mode
                // and can trigger other win conditions, which may decide a winner before the
                // dissolve finishes.
                if (teamUnits != null && teamUnits.Count > 0)
                {
                    foreach (Unit teamUnit in teamUnits.ToArray())
                    {
                        if (teamUnit != null && teamUnit.transform != null)
                        {
                            // 调用GameMode的OnUnitDied，这会触发原版death逻辑
                            __instance.GameMode.OnUnitDied(teamUnit);
                        }
                    }
                }
                
                // 第二步：查找并销毁场景中的所有同队伍单位（包括复活出来的）
                // 直接查找场景中所有同队伍的单位，无论teamUnits列表是否已更新
                Unit[] allUnits = UnityEngine.Object.FindObjectsOfType<Unit>();
                // Scans every Unit component in the scene and keeps those on the target team,
                // whether or not they are dead and whether or not the team list still holds them.
                Unit[] unitsToDestroy = allUnits.Where(u => u != null && u.Team == targetTeam).ToArray();
                
                // 收集所有单位的根GameObject
                List<GameObject> rootsToDestroy = new List<GameObject>();
                
                foreach (Unit teamUnit in unitsToDestroy)
                {
                    if (teamUnit == null || teamUnit.transform == null || teamUnit.transform.root == null)
                        continue;
                    
                    // Several Unit components can share one root object. Collecting distinct roots
                    // means each one is faded and destroyed exactly once.
                    GameObject rootObject = teamUnit.transform.root.gameObject;
                    // 避免重复添加同一个根对象
                    if (!rootsToDestroy.Contains(rootObject))
                    {
                        rootsToDestroy.Add(rootObject);
                    }
                }
                
                // 先过渡再播放 Dissolve：先把单位颜色过渡到过渡色，播 s_transitionToDissolveDuration 后再换 Dissolve Shader 播放溶解动画
                var gameModeService = ServiceLocator.GetService<GameModeService>();
                // The coroutine runs on the GameModeService MonoBehaviour and receives the win
                // condition so it can decide the winner after destruction. With no service, or no
                // roots found, the fallback below destroys at once. With zero roots, nothing is
                // destroyed but the win check still runs now.
                if (gameModeService != null && rootsToDestroy.Count > 0)
                {
                    // Destruction and the win check are deferred to the coroutine: a 0.4 s tint
                    // fade, then a 1 s dissolve. Unless the deaths above already decided it, the
                    // winner is decided 1.4 s after the kill.
                    gameModeService.StartCoroutine(TransitionThenDissolveCoroutine(rootsToDestroy, teamSystem, __instance, targetTeam));
                }
                else
                {
                    // 若没有 GameModeService 则直接销毁
                    foreach (GameObject rootObject in rootsToDestroy)
                    {
                        if (rootObject != null)
                            UnityEngine.Object.Destroy(rootObject);
                    }
                    // The cache is dropped before the win check so GetAliveTeams recomputes
                    // instead of returning a list that still includes the target team.
                    InvalidateAliveTeamsCache(teamSystem);
                    CheckMustKillWinAndDecideWinner(__instance, teamSystem, targetTeam);
                }

                // 跳过原方法，避免原方法再次处理
                return false;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] MustKillUnitWinCondition_OnUnitDied_Prefix 执行失败: {ex.Message}\n{ex.StackTrace}");
                return true; // 使用原方法
            }
        }
        
        /// <summary>
        /// 加载 mt AssetBundle（含 Dissolve.shader 与 Noise 04.png），先 DLL 内嵌再插件目录。
        /// </summary>
        private static AssetBundle GetOrLoadMtBundle()
        {
            // The first bundle that loads is kept in s_mtBundle and returned on every later call.
            // A failed search leaves it null, so the next call searches again.
            if (s_mtBundle != null) return s_mtBundle;

            System.Reflection.Assembly assembly = typeof(MultiTeamBattlePatches).Assembly;
            // Embedded resource names are tried in this order. A name with no resource is skipped,
            // and an exception while reading one name is ignored so the next name is tried.
            string[] resourceNames = { "mt", "Mod_Name.mt", "多队伍系统.mt", "mt.bytes" };
            foreach (string resourceName in resourceNames)
            {
                try
                {
                    using (var stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        if (stream == null) continue;
                        // The whole resource stream is read into memory and loaded from those
                        // bytes.
                        byte[] bundleBytes = new byte[stream.Length];
                        stream.Read(bundleBytes, 0, bundleBytes.Length);
                        s_mtBundle = AssetBundle.LoadFromMemory(bundleBytes);
                        if (s_mtBundle != null)
                        {
                            UnityEngine.Debug.Log("[MultiTeamBattlePatches] 已从嵌入式资源加载 mt AssetBundle");
                            return s_mtBundle;
                        }
                    }
                }
                catch { }
            }

            try
            {
                // File fallback: looks next to the mod assembly for "mt", then "mt.bundle", then
                // "mt.unity3d". If none of them loads, or an exception occurs, the method returns
                // null.
                string dir = System.IO.Path.GetDirectoryName(assembly.Location) ?? "";
                string[] bundlePaths = {
                    System.IO.Path.Combine(dir, "mt"),
                    System.IO.Path.Combine(dir, "mt.bundle"),
                    System.IO.Path.Combine(dir, "mt.unity3d")
                };
                foreach (string path in bundlePaths)
                {
                    if (System.IO.File.Exists(path))
                    {
                        s_mtBundle = AssetBundle.LoadFromFile(path);
                        if (s_mtBundle != null)
                        {
                            UnityEngine.Debug.Log("[MultiTeamBattlePatches] 已从文件加载 mt AssetBundle: " + path);
                            return s_mtBundle;
                        }
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// 优先从 mt AssetBundle（嵌入或文件）加载 Dissolve.shader；支持 Dissolve/DMEditor_DissolveShader 名称。
        /// </summary>
        private static Shader LoadDissolveShader()
        {
            // Lookup order: the asset "Dissolve", then "DMEditor_DissolveShader 1", then any
            // bundle asset whose name ends in .shader and contains "Dissolve", then
            // Shader.Find("Dissolve"). A shader that is found is kept for all later calls; a miss
            // is not cached, so each call tries again and logs the warning again.
            if (s_cachedDissolveShader != null) return s_cachedDissolveShader;

            AssetBundle bundle = GetOrLoadMtBundle();
            if (bundle != null)
            {
                s_cachedDissolveShader = bundle.LoadAsset<Shader>("Dissolve");
                if (s_cachedDissolveShader == null)
                    s_cachedDissolveShader = bundle.LoadAsset<Shader>("DMEditor_DissolveShader 1");
                if (s_cachedDissolveShader == null)
                {
                    var names = bundle.GetAllAssetNames();
                    foreach (string name in names)
                    {
                        // Both tests ignore case, so asset paths in any casing still match.
                        if (name.EndsWith(".shader", System.StringComparison.OrdinalIgnoreCase) && name.IndexOf("Dissolve", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            s_cachedDissolveShader = bundle.LoadAsset<Shader>(name);
                            if (s_cachedDissolveShader != null) break;
                        }
                    }
                }
            }

            if (s_cachedDissolveShader == null)
                s_cachedDissolveShader = Shader.Find("Dissolve");
            if (s_cachedDissolveShader == null)
            {
                UnityEngine.Debug.LogWarning("[MultiTeamBattlePatches] 未找到 Dissolve Shader。请将 Shader 与 Noise 纹理打包到 mt AssetBundle，并嵌入 DLL 或放在插件目录。");
            }
            return s_cachedDissolveShader;
        }

        /// <summary>
        /// 从 mt AssetBundle（嵌入或文件）加载 Noise 贴图（支持 Noise 04、Noise04、Noise_04 等）。
        /// </summary>
        private static Texture2D LoadDissolveNoiseTexture()
        {
            // Lookup order: bundle assets "Noise 04", "Noise04", "Noise_04"; then any bundle .png
            // or .jpg whose name contains "Noise"; then the Resources paths below. A texture that
            // is found is kept for later calls; when nothing is found, null is returned and the
            // next call searches again.
            if (s_cachedDissolveTex != null) return s_cachedDissolveTex;

            AssetBundle bundle = GetOrLoadMtBundle();
            if (bundle != null)
            {
                string[] noiseNames = { "Noise 04", "Noise04", "Noise_04" };
                foreach (string name in noiseNames)
                {
                    s_cachedDissolveTex = bundle.LoadAsset<Texture2D>(name);
                    if (s_cachedDissolveTex != null)
                        return s_cachedDissolveTex;
                }
                var names = bundle.GetAllAssetNames();
                foreach (string assetName in names)
                {
                    if (assetName.IndexOf("Noise", System.StringComparison.OrdinalIgnoreCase) >= 0 && (assetName.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase) || assetName.EndsWith(".jpg", System.StringComparison.OrdinalIgnoreCase)))
                    {
                        s_cachedDissolveTex = bundle.LoadAsset<Texture2D>(assetName);
                        if (s_cachedDissolveTex != null) return s_cachedDissolveTex;
                    }
                }
            }

            // 备用：Unity Resources（若用户另行放置了 Resources 文件夹下的贴图）
            string[] resourcePaths = { "mt/Noise 04", "Noise 04", "mt/Noise04" };
            // Resources paths are tried in the listed order; the first texture found is kept and
            // returned.
            foreach (string path in resourcePaths)
            {
                Texture2D tex = Resources.Load<Texture2D>(path);
                if (tex != null)
                {
                    s_cachedDissolveTex = tex;
                    return tex;
                }
            }

            return null;
        }

        /// <summary>
        /// 对单位上所有 Renderer 的材质应用 Dissolve 效果：换为 Dissolve Shader、Base 贴图、Noise 贴图与 Color 参数。
        /// </summary>
        private static void ApplyDissolveMaterialsToUnit(GameObject root, List<(Renderer renderer, int materialIndex, Material material)> dissolveMaterials)
        {
            // Without the shader, nothing is added to dissolveMaterials.
            // TransitionThenDissolveCoroutine then destroys the roots without a dissolve
            // animation.
            Shader dissolveShader = LoadDissolveShader();
            if (dissolveShader == null)
            {
                UnityEngine.Debug.LogWarning("[MultiTeamBattlePatches] 未找到 Dissolve Shader，跳过溶解效果。");
                return;
            }

            Texture2D noiseTex = LoadDissolveNoiseTexture();
            // Includes inactive children, so hidden parts of the unit are converted as well.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            foreach (var renderer in renderers)
            {
                if (renderer == null || renderer.sharedMaterials == null) continue;
                // 跳过 ParticleSystem（如 Spawn VFX），其 renderer 不接受 material.Set 引起 _Color 警告
                if (renderer.GetComponent<ParticleSystem>() != null) continue;
                // renderer.materials returns this renderer's own material instances in a new
                // array. Each slot is replaced by a further copy that uses the dissolve shader, so
                // shared materials on other units are not touched.
                Material[] mats = renderer.materials;
                MaterialPropertyBlock block = null;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material mat = mats[i];
                    if (mat == null) continue;
                    Material newMat = new Material(mat);
                    newMat.shader = dissolveShader;
                    newMat.name = "Dissolve_" + mat.name;

                    // Base 贴图：优先用原 _MainTex，否则用 _BaseMap
                    Texture mainTex = null;
                    // The base texture comes from _MainTex, or else _BaseMap, and is always
                    // written to _MainTex. The color comes from _Color, _BaseColor or _MainColor,
                    // in that order, else white, and is written to _Color, which the dissolve
                    // shader declares.
                    if (mat.HasProperty(s_mainTexId))
                        mainTex = mat.GetTexture(s_mainTexId);
                    if (mainTex == null && mat.HasProperty(s_baseMapId))
                        mainTex = mat.GetTexture(s_baseMapId);
                    if (mainTex != null)
                        newMat.SetTexture(s_mainTexId, mainTex);
                    // Tiling and offset are copied only when the source material has _MainTex. Any
                    // exception from these calls is ignored.
                    if (mat.HasProperty(s_mainTexId))
                    {
                        try
                        {
                            newMat.SetTextureScale(s_mainTexId, mat.GetTextureScale(s_mainTexId));
                            newMat.SetTextureOffset(s_mainTexId, mat.GetTextureOffset(s_mainTexId));
                        }
                        catch { }
                    }

                    // 颜色：Dissolve 内声明了 _Color
                    if (mat.HasProperty("_Color"))
                        newMat.SetColor("_Color", mat.GetColor("_Color"));
                    else if (mat.HasProperty("_BaseColor"))
                        newMat.SetColor("_Color", mat.GetColor("_BaseColor"));
                    else if (mat.HasProperty("_MainColor"))
                        newMat.SetColor("_Color", mat.GetColor("_MainColor"));
                    else
                        newMat.SetColor("_Color", Color.white);

                    // 保留原材质上的 _TintColor/_TintLerp（敌人高亮等）
                    if (block == null) block = new MaterialPropertyBlock();
                    // The tint values live in this slot's property block. They are copied into the
                    // new material, then the block is cleared and set back empty so it no longer
                    // overrides the dissolve material's values.
                    renderer.GetPropertyBlock(block, i);
                    if (mat.HasProperty("_TintColor"))
                        newMat.SetColor("_TintColor", block.GetColor("_TintColor"));
                    if (mat.HasProperty("_TintLerp"))
                        newMat.SetFloat("_TintLerp", block.GetFloat("_TintLerp"));
                    block.Clear();
                    renderer.SetPropertyBlock(block, i);

                    // The noise texture is optional. The threshold starts at 0, the value
                    // DissolveThenDestroyCoroutine raises toward 1.
                    if (noiseTex != null)
                        newMat.SetTexture(s_dissolveTexId, noiseTex);
                    newMat.SetFloat(s_dissolveThresholdId, 0f);
                    mats[i] = newMat;
                    // Each new material is recorded with its renderer and slot so the dissolve
                    // coroutine can animate the threshold on exactly these materials.
                    dissolveMaterials.Add((renderer, i, newMat));
                }
                // Assigning the array back is what applies the new materials, since editing the
                // returned array alone changes nothing on the renderer.
                renderer.materials = mats;
            }
        }

        /// <summary>
        /// 先过渡（将材质色作用到目标过渡色），再播放 Dissolve 动画，最后销毁。
        /// </summary>
        private static IEnumerator TransitionThenDissolveCoroutine(List<GameObject> rootsToDestroy, TeamSystem teamSystem, MustKillUnitWinCondition instance, Team targetTeam)
        {
            // Three stages on the same roots: record the tint start values, fade them over
            // s_transitionToDissolveDuration, then swap in dissolve materials and hand over to
            // DissolveThenDestroyCoroutine. Roots destroyed by something else in the meantime are
            // skipped as null.
            var transitionEntries = new List<(Renderer renderer, int materialIndex, float oldTintLerp, Color oldTintColor)>();
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            
            // 先记录所有 renderer 当前的着色值作为过渡起点
            foreach (GameObject root in rootsToDestroy)
            {
                if (root == null) continue;
                Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
                foreach (var renderer in renderers)
                {
                    if (renderer == null) continue;
                    // 跳过 ParticleSystem（如 Spawn VFX），其 renderer 不接受 material.Set 引起 _Color 警告
                    if (renderer.GetComponent<ParticleSystem>() != null) continue;
                    // sharedMaterials is used only to test for properties, so no material
                    // instances are created during this stage.
                    Material[] mats = renderer.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        Material mat = mats[i];
                        if (mat == null) continue;
                        bool hasTintLerp = mat.HasProperty("_TintLerp");
                        bool hasTintColor = mat.HasProperty("_TintColor");
                        // Only slots whose material has _TintLerp or _TintColor take part in the
                        // fade; the other slots keep their look until the dissolve swap.
                        if (!hasTintLerp && !hasTintColor) continue;

                        // Start values come from the slot's property block. A missing _TintLerp
                        // starts at 0; a missing _TintColor starts from the material's _Color, or
                        // white.
                        renderer.GetPropertyBlock(block, i);
                        float oldTintLerp = hasTintLerp ? block.GetFloat("_TintLerp") : 0f;
                        Color oldTintColor = hasTintColor ? block.GetColor("_TintColor") : (mat.HasProperty("_Color") ? mat.GetColor("_Color") : Color.white);
                        transitionEntries.Add((renderer, i, oldTintLerp, oldTintColor));
                    }
                }
            }

            // 计时过渡：过渡结束后再播放 Dissolve 动画
            float elapsed = 0f;
            // t is the elapsed share of 0.4 s. For example, after 0.2 s t is 0.5, so _TintLerp
            // sits halfway between its start value and 1, and _TintColor halfway between its start
            // color and the gray.
            while (elapsed < s_transitionToDissolveDuration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / s_transitionToDissolveDuration);
                foreach (var entry in transitionEntries)
                {
                    entry.renderer.GetPropertyBlock(block, entry.materialIndex);
                    block.SetFloat("_TintLerp", Mathf.Lerp(entry.oldTintLerp, 1f, t));
                    block.SetColor("_TintColor", Color.Lerp(entry.oldTintColor, s_dissolveTransitionColor, t));
                    entry.renderer.SetPropertyBlock(block, entry.materialIndex);
                }
                // The shared block is cleared once per frame after all entries are written.
                block.Clear();
                yield return null;
            }

            // 过渡结束后替换为 Dissolve 材质，记录每个材质信息
            var dissolveMaterials = new List<(Renderer renderer, int materialIndex, Material material)>();
            // The dissolve materials replace the tinted ones only after the fade, because building
            // them clears the property blocks that carry the tint.
            foreach (GameObject root in rootsToDestroy)
            {
                if (root != null)
                    ApplyDissolveMaterialsToUnit(root, dissolveMaterials);
            }

            // No dissolve materials were made, either because the shader is missing or because
            // there are no usable renderers. The roots are destroyed now and the winner is checked
            // right away.
            if (dissolveMaterials.Count == 0)
            {
                foreach (GameObject root in rootsToDestroy)
                {
                    if (root != null) UnityEngine.Object.Destroy(root);
                }
                InvalidateAliveTeamsCache(teamSystem);
                CheckMustKillWinAndDecideWinner(instance, teamSystem, targetTeam);
                yield break;
            }

            // Yielding the enumerator makes Unity run the dissolve as a nested coroutine and
            // resume here only after it ends. The roots are passed as an array copy.
            yield return DissolveThenDestroyCoroutine(rootsToDestroy.ToArray(), dissolveMaterials, teamSystem, instance, targetTeam);
        }

        /// <summary>
        /// 播放溶解动画（_DissolveThreshold 0→1），结束后销毁根对象并检查胜负。
        /// </summary>
        private static IEnumerator DissolveThenDestroyCoroutine(GameObject[] rootsToDestroy, List<(Renderer renderer, int materialIndex, Material material)> dissolveMaterials, TeamSystem teamSystem, MustKillUnitWinCondition instance, Team targetTeam)
        {
            // The threshold follows the elapsed share of one second. For example, after 0.25 s
            // every recorded material has _DissolveThreshold 0.25; from 1 s on, it is 1 and the
            // loop ends.
            const float duration = 1f;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                foreach (var entry in dissolveMaterials)
                {
                    // A material whose object was destroyed early compares equal to null and is
                    // skipped.
                    if (entry.material != null)
                        entry.material.SetFloat(s_dissolveThresholdId, t);
                }
                yield return null;
            }
            // Destruction, cache invalidation and the win check run in that order after the
            // animation, so the check recomputes the alive teams.
            foreach (GameObject root in rootsToDestroy)
            {
                if (root != null) UnityEngine.Object.Destroy(root);
            }
            InvalidateAliveTeamsCache(teamSystem);
            CheckMustKillWinAndDecideWinner(instance, teamSystem, targetTeam);
        }

        /// <summary>
        /// 销毁完成后检查是否只剩一方存活，有则判定胜方。
        /// </summary>
        private static void CheckMustKillWinAndDecideWinner(MustKillUnitWinCondition instance, TeamSystem teamSystem, Team defeatedTeam)
        {
            // 如果对局已结束，直接返回
            if (s_matchOverField != null && (bool)s_matchOverField.GetValue(instance.GameMode))
                return;
            // A winner is decided only when exactly one team remains. For example, if Red's target
            // dies while Blue and Green still live, no one wins here and the match goes on. With
            // zero teams left, no winner is decided either.
            List<Team> aliveTeams = GetAliveTeams(teamSystem);
            if (aliveTeams.Count == 1)
            {
                Team winningTeam = aliveTeams[0];
                string desc = GetMustKillWinDescription(instance, winningTeam, defeatedTeam);
                instance.GameMode.DecideWinner(winningTeam, desc);
            }
        }

        /// <summary>
        /// 生成 MustKill 胜利时的胜利文案。
        /// </summary>
        private static string GetMustKillWinDescription(MustKillUnitWinCondition instance, Team winningTeam, Team defeatedTeam)
        {
            try
            {
                // Builds the winner's name in its team color, followed by the fixed victory phrase
                // in white. On any exception it falls back to the condition's own
                // GetWinDescription.
                string winningTeamName = TeamEnumExtension.GetTeamName(winningTeam);
                Color winningTeamColor = MultiTeamPatches.GetTeamColor(winningTeam);
                return $"<color=#{ColorUtility.ToHtmlStringRGB(winningTeamColor)}>{winningTeamName}</color> <color=#FFFFFF> 获得胜利</color>";
            }
            catch
            {
                return instance.GetWinDescription();
            }
        }
        
        
        
        /// <summary>
        /// TeamSystem.TriggerUnitDeathAction 的 Postfix - 用于强制刷新缓存状态
        /// </summary>
        private static void TeamSystem_TriggerUnitDeathAction_Postfix(TeamSystem __instance)
        {
            // The cache is dropped first so that the recount includes the death that was just
            // processed.
            try
            {
                // 强制刷新缓存，确保下一次GetAliveTeams调用时会重新计算
                InvalidateAliveTeamsCache(__instance);
                
                // 使用存储的属性信息
                List<Team> aliveTeams = GetAliveTeams(__instance);
                // OnlyOneTeamAlive is set to true only when exactly one team remains. With two or
                // more, or none, it is set to false. The write happens only if the property can be
                // written.
                if (s_onlyOneTeamAliveProperty != null && s_onlyOneTeamAliveProperty.CanWrite)
                {
                    bool shouldBeOnlyOne = aliveTeams.Count == 1;
                    s_onlyOneTeamAliveProperty.SetValue(__instance, shouldBeOnlyOne);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] TeamSystem_TriggerUnitDeathAction_Postfix 执行失败: {ex.Message}\n{ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// LocalMultiplayerGameMode.OnUnitDied 的 Prefix - 支持多队伍同时存活
        /// 当只有一个队伍存活时才关闭分屏
        /// </summary>
        private static bool LocalMultiplayerGameMode_OnUnitDied_Prefix(LocalMultiplayerGameMode __instance, Unit unit)
        {
            // Invokes OnUnitDied as found on BaseGameMode, then decides only whether to end split
            // screen. In the normal path the game's own LocalMultiplayer method is always skipped,
            // so one team's defeat alone doesn't end the session.
            try
            {
                // 使用反射调用基类的OnUnitDied方法
                // BaseGameMode.OnUnitDied 是 public 方法
                var baseOnUnitDiedMethod = typeof(BaseGameMode).GetMethod("OnUnitDied", BindingFlags.Public | BindingFlags.Instance);
                if (baseOnUnitDiedMethod != null)
                {
                    baseOnUnitDiedMethod.Invoke(__instance, new object[] { unit });
                }
                
                // 获取TeamSystem
                var teamSystemField = typeof(LocalMultiplayerGameMode).GetField("m_teamSystem", BindingFlags.NonPublic | BindingFlags.Instance);
                var teamSystem = teamSystemField?.GetValue(__instance) as TeamSystem;
                
                // If the team system can't be read, this returns true and the game's method also
                // runs, after the OnUnitDied call above.
                if (teamSystem == null)
                {
                    // 如果无法获取teamSystem，返回true让原方法处理
                    return true;
                }
                
                // 获取存活队伍数量
                List<Team> aliveTeams = GetAliveTeams(teamSystem);
                
                // 如果只有一个队伍存活，或所有队伍都已死亡，关闭分屏
                if (aliveTeams.Count <= 1)
                {
                    // 使用反射获取并调用splitScreenHandler的EndSplitScreen方法
                    var splitScreenHandlerField = typeof(LocalMultiplayerGameMode).GetField("splitScreenHandler", BindingFlags.NonPublic | BindingFlags.Instance);
                    // Split screen ends when at most one team remains. Each reflection step is
                    // null-checked, so a missing handler or method ends nothing and raises no
                    // error.
                    if (splitScreenHandlerField != null)
                    {
                        var splitScreenHandler = splitScreenHandlerField.GetValue(__instance);
                        if (splitScreenHandler != null)
                        {
                            // SplitScreenHandler 的 EndSplitScreen 方法是 public
                            var endSplitScreenMethod = splitScreenHandler.GetType().GetMethod("EndSplitScreen");
                            if (endSplitScreenMethod != null)
                            {
                                endSplitScreenMethod.Invoke(splitScreenHandler, null);
                            }
                        }
                    }
                }
                
                // 总是返回false，跳过原方法的剩余部分，避免一个队伍死亡导致游戏结束
                return false;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] LocalMultiplayerGameMode_OnUnitDied_Prefix 执行失败: {ex.Message}\n{ex.StackTrace}");
                return true; // 使用原方法
            }
        }
        
        
        /// <summary>
        /// 检查游戏模式是否有TimeLimit胜利条件
        /// </summary>
        private static bool HasTimeLimitWinCondition(BaseGameMode gameMode)
        {
            // Returns true at the first condition whose type is exactly TimeLimitWinCondition on
            // any team, extended teams included. Errors for a single team are ignored, and a
            // failure of the whole scan returns false.
            try
            {
                if (gameMode == null || gameMode.WinConditionPropagator == null)
                    return false;
                
                // 获取支持的队伍列表
                var supportedTeams = TeamEnumExtension.GetAllTeamsIncludingExtended();
                Type timeLimitType = typeof(Landfall.TABS.WinConditions.TimeLimitWinCondition);
                
                // 检查所有支持的队伍（包括扩展队伍）是否有TimeLimit
                foreach (var team in supportedTeams)
                {
                    try
                    {
                        WinCondition[] conditions = gameMode.WinConditionPropagator.GetWinConditionsForTeam(team);
                        if (conditions != null)
                        {
                            foreach (var condition in conditions)
                            {
                                if (condition != null && condition.GetType() == timeLimitType)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    catch { }
                }
                
                return false;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] HasTimeLimitWinCondition 执行失败: {ex.Message}\n{ex.StackTrace}");
                return false;
            }
        }
        
        /// <summary>
        /// 获取TimeLimit胜利描述
        /// </summary>
        private static string GetTimeLimitWinDescription(BaseGameMode gameMode, Team winningTeam)
        {
            // Looks for a TimeLimit on the winner first, then on the opposing team (Blue for Red,
            // Red for any other team). For example: Blue wins and only Red holds a TimeLimit. That
            // condition is found, its OwningTeam is briefly set to Red,
            // GetNoUnitsLeftWinDescription is called, and the owner is restored. Without a
            // TimeLimit or that method, the result is an empty string.
            try
            {
                if (gameMode == null || gameMode.WinConditionPropagator == null)
                    return "";
                
                // 获取胜利队伍的TimeLimit条件
                WinCondition[] conditions = gameMode.WinConditionPropagator.GetWinConditionsForTeam(winningTeam);
                Type timeLimitType = typeof(Landfall.TABS.WinConditions.TimeLimitWinCondition);
                Landfall.TABS.WinConditions.TimeLimitWinCondition timeLimit = null;
                
                foreach (var condition in conditions)
                {
                    if (condition != null && condition.GetType() == timeLimitType)
                    {
                        timeLimit = condition as Landfall.TABS.WinConditions.TimeLimitWinCondition;
                        break;
                    }
                }
                
                // 如果没找到，再查找对方队伍的TimeLimit
                if (timeLimit == null)
                {
                    Team opposingTeam = (winningTeam == Team.Red) ? Team.Blue : Team.Red;
                    WinCondition[] opposingConditions = gameMode.WinConditionPropagator.GetWinConditionsForTeam(opposingTeam);
                    foreach (var condition in opposingConditions)
                    {
                        if (condition != null && condition.GetType() == timeLimitType)
                        {
                            timeLimit = condition as Landfall.TABS.WinConditions.TimeLimitWinCondition;
                            break;
                        }
                    }
                }
                
                // 如果找到TimeLimit，使用它的GetNoUnitsLeftWinDescription方法（因为时间到后，对方队伍应该单位全死了）
                if (timeLimit != null)
                {
                    // 临时修改OwningTeam来获取正确的描述
                    Team originalOwningTeam = timeLimit.OwningTeam;
                    // finally restores the owning team even when the reflective call throws. An
                    // exception after that is caught below and gives an empty string.
                    try
                    {
                        // 将OwningTeam临时设置为胜利队伍的对方
                        Team newOwningTeam = (winningTeam == Team.Red) ? Team.Blue : Team.Red;
                        timeLimit.OwningTeam = newOwningTeam;
                        
                        // 获取原版的胜利描述
                        MethodInfo getNoUnitsLeftMethod = timeLimitType.GetMethod("GetNoUnitsLeftWinDescription", 
                            BindingFlags.NonPublic | BindingFlags.Instance);
                        if (getNoUnitsLeftMethod != null)
                        {
                            return (string)getNoUnitsLeftMethod.Invoke(timeLimit, null);
                        }
                    }
                    finally
                    {
                        // 恢复原始OwningTeam
                        timeLimit.OwningTeam = originalOwningTeam;
                    }
                }
                
                return "";
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] GetTimeLimitWinDescription 执行失败: {ex.Message}\n{ex.StackTrace}");
                return "";
            }
        }
        
        
        /// <summary>
        /// 获取存活队伍列表（使用缓存机制）
        /// </summary>
        private static List<Team> GetAliveTeams(TeamSystem teamSystem)
        {
            // A null team system gives an empty list. On any failure an empty list is returned and
            // no cache entry is written.
            if (teamSystem == null) 
                return new List<Team>();
            
            try
            {
                float currentTime = Time.time;
                // The unit total acts as a change check. At two units or fewer, or -1 when
                // counting failed, both the cache and the many-team scene scan are bypassed, so
                // the closing deaths of a battle always get an exact per-team answer.
                int currentUnitCount = GetTotalUnitCount(teamSystem);
                bool fewUnitsLeft = currentUnitCount <= 2;

                if (!fewUnitsLeft && s_aliveTeamsCache.TryGetValue(teamSystem, out CachedAliveTeams cached))
                {
                    // Example with the default 0.1 s window: computed at 10.00 s with 40 units. At
                    // 10.05 s with 40 units the cached copy is returned; at 10.05 s with 39 units,
                    // or at 10.12 s, the list is recomputed. With the 0.4 s window, a call at
                    // 10.30 s reuses the entry even after the count changes.
                    float cachedInterval = cached.EffectiveCacheInterval > 0f ? cached.EffectiveCacheInterval : s_cacheUpdateInterval;
                    float timeSinceLastUpdate = currentTime - cached.LastUpdateTime;
                    bool unitCountUnchanged = cached.LastUnitCount == currentUnitCount;
                    // 缓存未过期时：单位数不变则用缓存；长间隔时即使单位数变化也用缓存，避免每帧重算。
                    if (timeSinceLastUpdate < cachedInterval && (unitCountUnchanged || cachedInterval >= s_manyTeamsCacheInterval))
                    {
                        return new List<Team>(cached.Teams);
                    }
                }

                List<Team> aliveTeams = new List<Team>();
                
                Team[] allTeams = TeamEnumExtension.GetAllTeamsIncludingExtended();
                // Above s_manyTeamsThreshold teams (36 or more; exactly 35 takes the per-team
                // path) the list is built from one scene scan. A team counts as alive when it owns
                // at least one Unit component not flagged dead. If the scan throws, the per-team
                // path below runs instead.
                if (allTeams != null && allTeams.Length > s_manyTeamsThreshold && !fewUnitsLeft)
                {
                    // 队伍很多（复杂/战役地图）：对每队调 GetWinConditionTeamUnits 开销过大。
                    // 一次搜场上存活单位，只统计不为空的队伍，复杂度 O(单位数)。
                    try
                    {
                        Unit[] allUnits = UnityEngine.Object.FindObjectsOfType<Unit>();
                        var teamsWithUnits = new HashSet<Team>();
                        for (int i = 0; i < allUnits.Length; i++)
                        {
                            if (allUnits[i] != null && !allUnits[i].dead)
                                teamsWithUnits.Add(allUnits[i].Team);
                        }
                        // The list follows the HashSet's enumeration order, so Red and Blue need
                        // not come first on this path.
                        aliveTeams.AddRange(teamsWithUnits);
                        s_aliveTeamsCache[teamSystem] = new CachedAliveTeams
                        {
                            Teams = new List<Team>(aliveTeams),
                            LastUpdateTime = currentTime,
                            LastUnitCount = currentUnitCount,
                            EffectiveCacheInterval = s_manyTeamsCacheInterval
                        };
                        return aliveTeams;
                    }
                    catch { }
                }

                // 先检查基础队伍：A、B
                var baseTeams = new Team[] { Team.Red, Team.Blue };
                // Red and Blue are checked first so they lead the list, followed by the other
                // teams in enumeration order. A team counts as alive only if
                // GetWinConditionTeamUnits returns at least one unit; an exception for Red or Blue
                // leaves that team out.
                var processedTeams = new HashSet<Team>();
                foreach (var team in baseTeams)
                {
                    if (!processedTeams.Contains(team))
                    {
                        processedTeams.Add(team);
                        try
                        {
                            List<Unit> units = teamSystem.GetWinConditionTeamUnits(team);
                            // 用 GetWinConditionTeamUnits 得到仍会触发胜利的存活单位，只有其中有单位才算该队存活
                            if (units != null && units.Count > 0)
                            {
                                aliveTeams.Add(team);
                            }
                        }
                        catch { }
                    }
                }

                // 再检查扩展队伍
                foreach (var team in allTeams)
                {
                    if (!processedTeams.Contains(team))
                    {
                        processedTeams.Add(team);
                        // For extended teams, a null result or an exception from
                        // GetWinConditionTeamUnits falls back to GetTeamUnits, so any unit at all
                        // counts that team as alive.
                        if (team != Team.Red && team != Team.Blue) // 不是基础队伍就是扩展队伍
                        {
                            try
                            {
                                List<Unit> units = teamSystem.GetWinConditionTeamUnits(team);
                                if (units != null && units.Count > 0)
                                {
                                    aliveTeams.Add(team);
                                }
                                else if (units == null)
                                {
                                    List<Unit> allUnits = teamSystem.GetTeamUnits(team);
                                    if (allUnits != null && allUnits.Count > 0)
                                    {
                                        aliveTeams.Add(team);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                try
                                {
                                    List<Unit> allUnits = teamSystem.GetTeamUnits(team);
                                    if (allUnits != null && allUnits.Count > 0)
                                    {
                                        aliveTeams.Add(team);
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }

                // 队伍很多时用长间隔，避免每帧重算导致卡顿
                float effectiveInterval = (allTeams != null && allTeams.Length > s_manyTeamsThreshold) ? s_manyTeamsCacheInterval : s_cacheUpdateInterval;
                // The entry stores the 0.4 s window whenever the team count is above the
                // threshold, including when this per-team path ran because few units were left.
                s_aliveTeamsCache[teamSystem] = new CachedAliveTeams
                {
                    Teams = new List<Team>(aliveTeams),
                    LastUpdateTime = currentTime,
                    LastUnitCount = currentUnitCount,
                    EffectiveCacheInterval = effectiveInterval
                };

                return aliveTeams;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] GetAliveTeams 执行失败: {ex.Message}\n{ex.StackTrace}");
                return new List<Team>();
            }
        }

        /// <summary>
        /// 变更指纹：仅用于缓存失效。用 GetWinConditionTeamUnits 的总数。
        /// 出错时返回-1。
        /// </summary>
        private static int GetTotalUnitCount(TeamSystem teamSystem)
        {
            // Sums GetWinConditionTeamUnits over Red, Blue and then every other team. For example,
            // Red 3, Blue 0 and Green 2 gives 5. A failure for a single team adds nothing; -1 is
            // returned only when the team enumeration itself fails.
            try
            {
                int sum = 0;
                // 先统计基础队伍 A、B，再统计扩展队伍
                var allTeams = TeamEnumExtension.GetAllTeamsIncludingExtended();
                foreach (var team in new Team[] { Team.Red, Team.Blue })
                {
                    try
                    {
                        var u = teamSystem.GetWinConditionTeamUnits(team);
                        if (u != null) sum += u.Count;
                    }
                    catch { }
                }
                foreach (Team team in allTeams)
                {
                    if (team != Team.Red && team != Team.Blue)
                    {
                        try
                        {
                            var units = teamSystem.GetWinConditionTeamUnits(team);
                            if (units != null) sum += units.Count;
                        }
                        catch { }
                    }
                }

                return sum;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// 清除队伍系统的缓存
        /// </summary>
        private static void InvalidateAliveTeamsCache(TeamSystem teamSystem)
        {
            // Removing a team system that has no entry is a no-op, as is passing null.
            if (teamSystem != null && s_aliveTeamsCache.ContainsKey(teamSystem))
            {
                s_aliveTeamsCache.Remove(teamSystem);
            }
        }
        
        /// <summary>
        /// 清除所有队伍系统的缓存（用于游戏重建队伍系统等场景）
        /// </summary>
        public static void InvalidateAliveTeamsCache()
        {
            // Drops every entry, so each team system recomputes on its next GetAliveTeams call.
            s_aliveTeamsCache.Clear();
        }
        
        /// <summary>
        /// 修补胜利公告 - 为扩展队伍显示正确的文本
        /// </summary>
        private static void PatchVictoryAnnouncement(Harmony harmony)
        {
            // 修补 LastTeamStandingWinCondition.GetWinDescription 方法
            var getWinDescriptionMethod = typeof(Landfall.TABS.WinConditions.LastTeamStandingWinCondition)
                .GetMethod("GetWinDescription");
            
            // A prefix replaces the description for extended teams only; Red and Blue keep the
            // game's text.
            if (getWinDescriptionMethod != null)
            {
                harmony.Patch(
                    original: getWinDescriptionMethod,
                    prefix: new HarmonyMethod(typeof(MultiTeamBattlePatches).GetMethod("LastTeamStandingWinCondition_GetWinDescription_Prefix", BindingFlags.Static | BindingFlags.NonPublic))
                );
                UnityEngine.Debug.Log("[MultiTeamBattlePatches] 已补丁 LastTeamStandingWinCondition.GetWinDescription");
            }
            else
            {
                UnityEngine.Debug.LogWarning("[MultiTeamBattlePatches] 未找到 LastTeamStandingWinCondition.GetWinDescription 方法");
            }

            // 修补 BaseGameMode.OnWinnerDecided：为扩展队伍显示胜利播报
            var onWinnerDecidedMethod = typeof(Landfall.TABS.GameMode.BaseGameMode)
                .GetMethod("OnWinnerDecided", BindingFlags.Public | BindingFlags.Instance);
            // A postfix raises the curtain announcement for extended winners after the game's own
            // handling.
            if (onWinnerDecidedMethod != null)
            {
                harmony.Patch(
                    original: onWinnerDecidedMethod,
                    postfix: new HarmonyMethod(typeof(MultiTeamBattlePatches).GetMethod("BaseGameMode_OnWinnerDecided_Postfix", BindingFlags.Static | BindingFlags.NonPublic))
                );
                UnityEngine.Debug.Log("[MultiTeamBattlePatches] 已补丁 BaseGameMode.OnWinnerDecided");
            }
            else
            {
                UnityEngine.Debug.LogWarning("[MultiTeamBattlePatches] 未找到 BaseGameMode.OnWinnerDecided 方法");
            }
        }
        
        /// <summary>
        /// LastTeamStandingWinCondition.GetWinDescription 的 Prefix - 为扩展队伍生成正确的胜利文本
        /// </summary>
        private static bool LastTeamStandingWinCondition_GetWinDescription_Prefix(Landfall.TABS.WinConditions.LastTeamStandingWinCondition __instance, ref string __result)
        {
            try
            {
                // 获取胜利队伍（使用WinCondition基类的OwningTeam属性）
                Team winningTeam = __instance.OwningTeam;
                
                // The winner is this condition's OwningTeam, so the replacement applies only when
                // that team is an extended one.
                if (TeamEnumExtension.IsExtendedTeam(winningTeam))
                {
                    __result = GetMultiTeamWinDescription(__instance, winningTeam);
                    
                    return false; // 使用我们的实现
                }

                // 基础队伍，使用原方法
                return true;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] LastTeamStandingWinCondition_GetWinDescription_Prefix 执行失败: {ex.Message}\n{ex.StackTrace}");
                return true; // 出错时使用原方法
            }
        }

        /// <summary>
        /// 生成多队伍胜利描述文本 - 与原版LastTeamStandingWinCondition.GetWinDescription逻辑一致
        /// </summary>
        private static string GetMultiTeamWinDescription(Landfall.TABS.WinConditions.LastTeamStandingWinCondition instance, Team winningTeam)
        {
            try
            {
                // The result is the team color tag, the team text, a closing tag, then the white
                // tag with the fixed victory phrase. For extended teams, the color is the hex of
                // MultiTeamPatches.GetTeamColor and the text is GetTeamName. On any failure, a
                // simpler string built from the same color and name is returned.
                string teamName = TeamEnumExtension.GetTeamName(winningTeam);
                
                // 白色部分
                string whiteColor = "";
                if (s_getWhiteColorMethod != null)
                {
                    whiteColor = (string)s_getWhiteColorMethod.Invoke(instance, null);
                }
                else
                {
                    whiteColor = "<color=#FFFFFF>";
                }
                
                // 队伍颜色
                string teamColor = "";
                // Extended teams always use the dynamic team color. Red and Blue use the game's
                // GetColoredText when it was found, otherwise the same dynamic color.
                if (TeamEnumExtension.IsExtendedTeam(winningTeam))
                {
                    // 扩展队伍使用动态队伍颜色
                    Color teamColorValue = MultiTeamPatches.GetTeamColor(winningTeam);
                    teamColor = $"<color=#{ColorUtility.ToHtmlStringRGB(teamColorValue)}>";
                }
                else if (s_getColoredTextMethod != null)
                {
                    // 基础队伍使用原方法
                    teamColor = (string)s_getColoredTextMethod.Invoke(instance, new object[] { winningTeam });
                }
                else
                {
                    Color teamColorValue = MultiTeamPatches.GetTeamColor(winningTeam);
                    teamColor = $"<color=#{ColorUtility.ToHtmlStringRGB(teamColorValue)}>";
                }
                
                // 队伍文本
                string teamTextResult = teamName;
                // Red and Blue use the game's GetTeamText when available; extended teams keep
                // their GetTeamName name.
                if (s_getTeamTextMethod != null && !TeamEnumExtension.IsExtendedTeam(winningTeam))
                {
                    teamTextResult = (string)s_getTeamTextMethod.Invoke(instance, new object[] { winningTeam });
                }
                
                // 构建最终结果：teamColor + teamTextResult + "</color>" + whiteColor + " 获得胜利</color>"
                return teamColor + teamTextResult + "</color>" + whiteColor + " 获得胜利</color>";
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] GetMultiTeamWinDescription 执行失败: {ex.Message}\n{ex.StackTrace}");
                // 出错时返回基础描述
                string teamName = TeamEnumExtension.GetTeamName(winningTeam);
                Color teamColor = MultiTeamPatches.GetTeamColor(winningTeam);
                return $"<color=#{ColorUtility.ToHtmlStringRGB(teamColor)}>{teamName}<color=#FFFFFF> 获得胜利</color>";
            }
        }
        
        /// <summary>
        /// BaseGameMode.OnWinnerDecided 的 Postfix - 为扩展队伍显示正确的播报
        /// </summary>
        private static void BaseGameMode_OnWinnerDecided_Postfix(Landfall.TABS.GameMode.BaseGameMode __instance, Team winningTeam, string winSubText)
        {
            // Runs after the game's OnWinnerDecided and acts only for extended winners. It shows
            // the curtain with a header key chosen by game mode and the same sub text.
            try
            {
                // 只处理扩展队伍（基础队伍已经能正确显示）
                if (!TeamEnumExtension.IsExtendedTeam(winningTeam))
                    return;

                // 如果 CurtainController 为空，跳过（某些情况下可能为空，如重启场景）
                if (__instance.CurtainController == null)
                {
                    UnityEngine.Debug.LogWarning("[MultiTeamBattlePatches] CurtainController 为空，无法显示播报");
                    return;
                }

                // 获取当前游戏模式类型
                Type gameModeType = __instance.GetType();
                
                // 根据游戏模式获取胜利头部文本
                string victoryHeaderText = GetVictoryHeaderText(__instance, gameModeType, winningTeam);
                
                // 调用播报方法
                __instance.CurtainController.PeekCurtains(victoryHeaderText, winSubText);
                
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] BaseGameMode_OnWinnerDecided_Postfix 执行失败: {ex.Message}\n{ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// 获取胜利头部文本 - 根据游戏模式返回对应的文本
        /// </summary>
        private static string GetVictoryHeaderText(Landfall.TABS.GameMode.BaseGameMode gameMode, Type gameModeType, Team winningTeam)
        {
            try
            {
                // The game-mode type is compared exactly, so a subclass of these modes gets the
                // default header. In campaign, only a Red win shows the victory key; any other
                // winner shows the defeat key.
                if (gameModeType == typeof(Landfall.TABS.GameMode.CampaignGameMode))
                {
                    // CampaignGameMode：
                    // - 如果 winningTeam == Team.Red（玩家队伍）-> "LABEL_VICTORY_TITLE"
                    // - 其他队伍（Team.Blue 或扩展队伍）-> "LABEL_DEFEAT_TITLE"
                    
                    if (winningTeam == Team.Red)
                    {
                        // 如果胜利的是玩家队伍（Team.Red），显示胜利
                        return "LABEL_VICTORY_TITLE";
                    }
                    else
                    {
                        // 如果胜利的是敌人队伍（Team.B或扩展队伍），显示失败
                        return "LABEL_DEFEAT_TITLE";
                    }
                }
                else if (gameModeType == typeof(Landfall.TABS.GameMode.SandboxGameMode) || 
                         gameModeType == typeof(Landfall.TABS.GameMode.LocalMultiplayerGameMode))
                {
                    // SandboxGameMode / LocalMultiplayerGameMode: 
                    // 结合 m_flipColorsSetting 获取颜色翻转设置并正确反转显示
                    
                    // 获取 m_flipColorsSetting
                    var flipColorsSetting = false;
                    try
                    {
                        // The flip setting is read through reflection as an int currentValue,
                        // where 1 means flipped. Any failure counts as not flipped. For example,
                        // with flip on and Red winning, the header is the Blue victory key.
                        FieldInfo flipSettingField = gameModeType.GetField("m_flipColorsSetting", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (flipSettingField != null && gameMode != null)
                        {
                            var setting = flipSettingField.GetValue(gameMode);
                            if (setting != null)
                            {
                                // OptionsOption<T> 有 currentValue 属性
                                var currentValueProperty = setting.GetType().GetProperty("currentValue");
                                if (currentValueProperty != null)
                                {
                                    // Yes = 1
                                    int currentValue = (int)currentValueProperty.GetValue(setting);
                                    flipColorsSetting = (currentValue == 1);
                                }
                            }
                        }
                    }
                    catch 
                    {
                        // 忽略错误，使用默认值 false
                    }
                    
                    if (winningTeam == Team.Red)
                    {
                        // 未翻转时 Team.Red 胜利显示红方文本，翻转时显示蓝方文本
                        return flipColorsSetting ? "LABEL_BLUE_VICTORY" : "LABEL_RED_VICTORY";
                    }
                    else if (winningTeam == Team.Blue)
                    {
                        // 未翻转时 Team.Blue 胜利显示蓝方文本，翻转时显示红方文本
                        return flipColorsSetting ? "LABEL_RED_VICTORY" : "LABEL_BLUE_VICTORY";
                    }
                    else // 扩展队伍 Team.C 及以上
                    {
                        // 扩展队伍保持默认中立文本
                        return "LABEL_VICTORY_TITLE";
                    }
                }
                else
                {
                    // 未知游戏模式，使用默认文本
                    return "LABEL_VICTORY_TITLE";
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] GetVictoryHeaderText 执行失败: {ex.Message}\n{ex.StackTrace}");
                return "LABEL_VICTORY_TITLE"; // 失败时使用默认文本
            }
        }
        
        /// <summary>
        /// 修补单位复活逻辑 - 支持多队伍放置和动态添加队伍
        /// </summary>
        private static void PatchUnitRespawnLogic(Harmony harmony)
        {
            // 优先patch PlaceLayoutUnits方法 - 核心的多队伍放置和动态添加逻辑
            var placeLayoutUnitsMethod = typeof(BaseGameMode).GetMethod("PlaceLayoutUnits", BindingFlags.NonPublic | BindingFlags.Instance);
            
            // PlaceLayoutUnits gets a prefix that chooses how teams are placed and a postfix that
            // adds the extra teams after the game's own placement. DonePlacingUnits gets a prefix
            // that lets the game's method run only for Red/Blue-only placements.
            if (placeLayoutUnitsMethod != null)
            {
                harmony.Patch(
                    original: placeLayoutUnitsMethod,
                    prefix: new HarmonyMethod(typeof(MultiTeamBattlePatches).GetMethod("BaseGameMode_PlaceLayoutUnits_Prefix", BindingFlags.Static | BindingFlags.NonPublic)),
                    postfix: new HarmonyMethod(typeof(MultiTeamBattlePatches).GetMethod("BaseGameMode_PlaceLayoutUnits_Postfix", BindingFlags.Static | BindingFlags.NonPublic))
                );
                UnityEngine.Debug.Log("[MultiTeamBattlePatches] 已补丁 BaseGameMode.PlaceLayoutUnits");
            }
            else
            {
                UnityEngine.Debug.LogWarning("[MultiTeamBattlePatches] 未找到 BaseGameMode.PlaceLayoutUnits 方法");
            }
            
            // 次要patch DonePlacingUnits方法 - 放置完成的处理交由 OnTeamPlaced
            var donePlacingUnitsMethod = typeof(BaseGameMode).GetMethod("DonePlacingUnits", BindingFlags.NonPublic | BindingFlags.Instance);
            
            if (donePlacingUnitsMethod != null)
            {
                harmony.Patch(
                    original: donePlacingUnitsMethod,
                    prefix: new HarmonyMethod(typeof(MultiTeamBattlePatches).GetMethod("BaseGameMode_DonePlacingUnits_Prefix", BindingFlags.Static | BindingFlags.NonPublic))
                );
                UnityEngine.Debug.Log("[MultiTeamBattlePatches] 已补丁 BaseGameMode.DonePlacingUnits");
            }
            else
            {
                UnityEngine.Debug.LogWarning("[MultiTeamBattlePatches] 未找到 BaseGameMode.DonePlacingUnits 方法");
            }
        }

        /// <summary>
        /// BaseGameMode.PlaceLayoutUnits 的 Prefix - 支持多队伍和动态添加队伍
        /// </summary>
        private static bool BaseGameMode_PlaceLayoutUnits_Prefix(BaseGameMode __instance, ref System.Collections.IEnumerator __result)
        {
            try
            {
                // Chooses one of four paths based on which teams have layout units. Red/Blue only
                // runs the game's method. A mix stashes the other teams for the postfix and runs
                // the game's method. Others only are placed here. No teams at all returns an empty
                // coroutine.
                Type instanceType = typeof(BaseGameMode);
                PropertyInfo teamLayoutsProperty = instanceType.GetProperty("TeamLayouts", BindingFlags.Public | BindingFlags.Instance);
                PropertyInfo brushProperty = instanceType.GetProperty("Brush", BindingFlags.Public | BindingFlags.Instance);
                FieldInfo fixedTimeStepServiceField = instanceType.GetField("m_fixedTimeStepService", BindingFlags.NonPublic | BindingFlags.Instance);
                MethodInfo resetMatchVariablesMethod = instanceType.GetMethod("ResetMatchVariables", BindingFlags.NonPublic | BindingFlags.Instance);
                
                // Until the layouts and the brush are both available, the game's method handles
                // placement.
                if (teamLayoutsProperty == null || brushProperty == null)
                {
                    return true; // 使用原方法
                }
                
                Landfall.TABS.UnitPlacement.TeamLayouts teamLayouts = teamLayoutsProperty.GetValue(__instance) as Landfall.TABS.UnitPlacement.TeamLayouts;
                Landfall.TABS.UnitPlacement.UnitPlacementBrush brush = brushProperty.GetValue(__instance) as Landfall.TABS.UnitPlacement.UnitPlacementBrush;

                if (teamLayouts == null || brush == null)
                {
                    return true; // 使用原方法
                }
                
                // 重置战斗变量
                if (resetMatchVariablesMethod != null)
                {
                    // These setup steps run on every path that gets this far, including those that
                    // return true and then run the game's method.
                    resetMatchVariablesMethod.Invoke(__instance, null);
                }
                
                // 重置战斗预算
                if (__instance.BattleBudget != null)
                {
                    __instance.BattleBudget.ResetBudgetAll();
                }
                
                // 设置固定时间步长
                var fixedTimeStepService = fixedTimeStepServiceField?.GetValue(__instance) as TFBGames.FixedTimeStepService;
                if (fixedTimeStepService != null)
                {
                    // Caps Time.maximumDeltaTime by the fixed-step setting; Halved uses twice the
                    // value used for Default and any other setting.
                    switch (fixedTimeStepService.CurrentFixedTimeStep)
                    {
                        case TFBGames.FixedTimeStepService.FixedTimeStep.Default:
                            Time.maximumDeltaTime = 0.016666668f;
                            break;
                        case TFBGames.FixedTimeStepService.FixedTimeStep.Halved:
                            Time.maximumDeltaTime = 0.033333335f;
                            break;
                        default:
                            Time.maximumDeltaTime = 0.016666668f;
                            break;
                    }
                }
                
                // 进入放置状态
                MethodInfo onEnterPlacementStateMethod = brush.GetType().GetMethod("OnEnterPlacementState");
                // The brush enters placement state, found by method name, before any layout is
                // placed.
                if (onEnterPlacementStateMethod != null)
                {
                    onEnterPlacementStateMethod.Invoke(brush, null);
                }
                
                // 获取所有有单位的队伍
                List<Team> teamsWithUnits = GetAllTeamsWithUnits(teamLayouts);
                
                // 分离出基础队伍（Team.Red, Team.Blue）和新添加的队伍
                List<Team> baseTeams = new List<Team>();
                List<Team> newTeams = new List<Team>();
                
                // Red and Blue go to the base group; every other team with layout units goes to
                // the new group.
                foreach (var team in teamsWithUnits)
                {
                    // Red and Blue go to the base group.
                    if (team == Team.Red || team == Team.Blue)
                    {
                        baseTeams.Add(team);
                    }
                    else
                    {
                        newTeams.Add(team);
                    }
                }
                
                // 如果只有基础队伍（Team.Red, Team.Blue），使用原方法
                if (baseTeams.Count > 0 && newTeams.Count == 0)
                {
                    // The flag lets the DonePlacingUnits prefix run the game's method. Every other
                    // path removes the flag, so that method is skipped and OnTeamPlaced does the
                    // end-of-placement work.
                    s_baseTeamsOnly.Add(__instance);
                    return true; // 使用原方法
                }
                s_baseTeamsOnly.Remove(__instance);
                
                // 如果有新队伍，需要特殊处理
                if (newTeams.Count > 0)
                {
                    // 如果也有基础队伍，需要等原版完成后添加新队伍
                    if (baseTeams.Count > 0)
                    {
                        // 先保存新队伍的layout（在PlaceLayoutUnits会再次清除它们之前）
                        Dictionary<Team, Landfall.TABS.Workshop.TABSCampaignLevelAsset.TABSLayoutUnit[]> newTeamLayoutsTemp = new Dictionary<Team, Landfall.TABS.Workshop.TABSCampaignLevelAsset.TABSLayoutUnit[]>();
                        // Copies each extra team's layout and clears it from TeamLayouts so the
                        // game's method sees only Red and Blue. An extra team with an empty layout
                        // stays in the pending team list but gets no stored layout.
                        foreach (Team team in newTeams)
                        {
                            List<Landfall.TABS.Workshop.TABSCampaignLevelAsset.TABSLayoutUnit> teamLayout = teamLayouts.GetTeamLayout(team);
                            if (teamLayout != null && teamLayout.Count > 0)
                            {
                                newTeamLayoutsTemp[team] = teamLayout.ToArray();
                                teamLayouts.ClearTeamLayout(team, true);
                            }
                        }
                        
                        // 存储新队伍，在Postfix中处理
                        s_pendingNewTeams[__instance] = new List<Team>(newTeams);
                        s_pendingNewTeamLayouts[__instance] = newTeamLayoutsTemp;
                        
                        // 使用原方法，原方法会放置基础队伍并清除所有layout
                        return true;
                    }
                    else
                    {
                        // 只有新队伍，需要手动处理
                        // 先提取所有队伍的layout
                        Dictionary<Team, Landfall.TABS.Workshop.TABSCampaignLevelAsset.TABSLayoutUnit[]> teamLayoutsDict = new Dictionary<Team, Landfall.TABS.Workshop.TABSCampaignLevelAsset.TABSLayoutUnit[]>();
                        // Extra teams only: their layouts are copied and cleared, every unit on
                        // the field is removed through the active world's TeamSystem, and
                        // PlaceAllTeamLayouts becomes the returned coroutine.
                        foreach (Team team in newTeams)
                        {
                            List<Landfall.TABS.Workshop.TABSCampaignLevelAsset.TABSLayoutUnit> teamLayout = teamLayouts.GetTeamLayout(team);
                            teamLayoutsDict[team] = teamLayout.ToArray();
                            teamLayouts.ClearTeamLayout(team, true);
                        }
                        
                        // 清除场上所有单位
                        TeamSystem teamSystem = World.Active.GetExistingManager<TeamSystem>();
                        teamSystem.RemoveAll();
                        
                        // 初始化放置计数器
                        if (!s_placedTeams.ContainsKey(__instance))
                        {
                            s_placedTeams[__instance] = new HashSet<Team>();
                        }
                        s_placedTeams[__instance].Clear();
                        
                        // 逐个放置所有队伍
                        __result = PlaceAllTeamLayouts(__instance, brush, teamLayoutsDict, newTeams);
                        return false; // 完全跳过原方法
                    }
                }
                
                // 没有任何有单位的队伍：返回空协程并跳过原方法
                UnityEngine.Debug.LogWarning($"[MultiTeamBattlePatches] 没有找到有单位的队伍");
                // With no team to place, the caller still gets a valid coroutine, one that ends
                // after a single frame.
                __result = EmptyCoroutine();
                return false;
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] BaseGameMode_PlaceLayoutUnits_Prefix 执行失败: {ex.Message}\n{ex.StackTrace}");
                return true; // 出错时使用原方法
            }
        }
        
        /// <summary>
        /// 放置所有队伍的layout（包括动态添加的队伍）
        /// </summary>
        private static System.Collections.IEnumerator PlaceAllTeamLayouts(BaseGameMode gameMode, Landfall.TABS.UnitPlacement.UnitPlacementBrush brush, 
            Dictionary<Team, Landfall.TABS.Workshop.TABSCampaignLevelAsset.TABSLayoutUnit[]> teamLayoutsDict, List<Team> teams)
        {
            // Needs the PlaceLayout(layout array, Team, Action) overload on the brush. Without it,
            // an error is logged and the coroutine ends without placing anything.
            MethodInfo placeLayoutMethod = brush.GetType().GetMethod("PlaceLayout", new Type[] { typeof(Landfall.TABS.Workshop.TABSCampaignLevelAsset.TABSLayoutUnit[]), typeof(Team), typeof(Action) });
            
            if (placeLayoutMethod == null)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] 未找到 PlaceLayout 方法");
                yield break;
            }
            
            // 初始化放置计数器
            if (!s_placedTeams.ContainsKey(gameMode))
            {
                s_placedTeams[gameMode] = new HashSet<Team>();
            }
            s_placedTeams[gameMode].Clear();
            
            // 先启动所有队伍的放置协程
            List<Coroutine> placementCoroutines = new List<Coroutine>();
            // All placements start before any is awaited, so they run at the same time. Completion
            // is counted by OnTeamPlaced against teams.Count. For example, with Green, Yellow and
            // Purple, the done-callback fires after the third distinct team reports.
            foreach (Team team in teams)
            {
                if (!teamLayoutsDict.ContainsKey(team) || teamLayoutsDict[team].Length == 0)
                    continue;
                
                Team currentTeam = team;
                Action onComplete = () => OnTeamPlaced(gameMode, currentTeam, teams.Count);
                
                Coroutine coroutine = placeLayoutMethod.Invoke(brush, new object[] { teamLayoutsDict[team], team, onComplete }) as Coroutine;
                if (coroutine != null)
                {
                    placementCoroutines.Add(coroutine);
                }
            }
            
            // 等待所有放置协程完成
            foreach (Coroutine coroutine in placementCoroutines)
            {
                // Waits for the placements in start order. Since they all run together, the total
                // wait is set by the slowest one.
                if (coroutine != null)
                {
                    yield return coroutine;
                }
            }
            
            // 等待回调完成
            yield return null;
        }
        
        /// <summary>
        /// 先放置基础队伍，然后放置新队伍（支持任意数量的新队伍）
        /// </summary>
        private static System.Collections.IEnumerator PlaceRedBlueThenNewTeams(BaseGameMode gameMode, Landfall.TABS.UnitPlacement.UnitPlacementBrush brush,
            MethodInfo placeLayoutMethod, Landfall.TABS.Workshop.TABSCampaignLevelAsset.TABSLayoutUnit[] redLayout, Landfall.TABS.Workshop.TABSCampaignLevelAsset.TABSLayoutUnit[] blueLayout,
            Landfall.TABS.UnitPlacement.TeamLayouts teamLayouts, List<Team> newTeams)
        {
            // 初始化放置计数器
            if (!s_placedTeams.ContainsKey(gameMode))
            {
                // Red and Blue placement start together and are both awaited, then each extra team
                // is placed one at a time. totalTeams counts the extra teams plus Red and Blue
                // when their layouts are non-empty. For example, Red, Blue, Green and Yellow give
                // 4.
                s_placedTeams[gameMode] = new HashSet<Team>();
            }
            s_placedTeams[gameMode].Clear();
            
            Coroutine redPlacementCoroutine = null;
            Coroutine bluePlacementCoroutine = null;
            
            int totalTeams = newTeams.Count + (redLayout != null && redLayout.Length > 0 ? 1 : 0) + 
                           (blueLayout != null && blueLayout.Length > 0 ? 1 : 0);
            
            // 启动基础队伍放置
            if (redLayout != null && redLayout.Length > 0)
            {
                Action onComplete = () => OnTeamPlaced(gameMode, Team.Red, totalTeams);
                redPlacementCoroutine = placeLayoutMethod.Invoke(brush, new object[] { redLayout, Team.Red, onComplete }) as Coroutine;
            }
            
            if (blueLayout != null && blueLayout.Length > 0)
            {
                Action onComplete = () => OnTeamPlaced(gameMode, Team.Blue, totalTeams);
                bluePlacementCoroutine = placeLayoutMethod.Invoke(brush, new object[] { blueLayout, Team.Blue, onComplete }) as Coroutine;
            }
            
            // 等待基础队伍放置完成
            if (redPlacementCoroutine != null)
            {
                yield return redPlacementCoroutine;
            }
            
            if (bluePlacementCoroutine != null)
            {
                yield return bluePlacementCoroutine;
            }
            
            // 然后添加新队伍（包括所有动态添加的队伍）
            if (newTeams.Count > 0)
            {
                // 提取新队伍的layout
                Dictionary<Team, Landfall.TABS.Workshop.TABSCampaignLevelAsset.TABSLayoutUnit[]> teamLayoutsDict = new Dictionary<Team, Landfall.TABS.Workshop.TABSCampaignLevelAsset.TABSLayoutUnit[]>();
                // The extra teams' layouts are read from TeamLayouts only at this point, after Red
                // and Blue are placed, and are cleared as they are read.
                foreach (Team team in newTeams)
                {
                    List<Landfall.TABS.Workshop.TABSCampaignLevelAsset.TABSLayoutUnit> teamLayout = teamLayouts.GetTeamLayout(team);
                    teamLayoutsDict[team] = teamLayout.ToArray();
                    teamLayouts.ClearTeamLayout(team, true);
                }
                
                // 逐个放置所有新队伍
                foreach (Team team in newTeams)
                {
                    if (!teamLayoutsDict.ContainsKey(team) || teamLayoutsDict[team].Length == 0)
                        continue;
                    
                    Team currentTeam = team; // 避免闭包问题
                    Action onComplete = () => OnTeamPlaced(gameMode, currentTeam, totalTeams);
                    
                    Coroutine newTeamPlacementCoroutine = placeLayoutMethod.Invoke(brush, new object[] { teamLayoutsDict[team], team, onComplete }) as Coroutine;
                    if (newTeamPlacementCoroutine != null)
                    {
                        yield return newTeamPlacementCoroutine;
                    }
                }
            }
            
            // 添加最终的延迟，确保所有单位完全放置后再启用地图按钮
            yield return null;
        }
        
        /// <summary>
        /// 队伍放置完成回调
        /// </summary>
        private static void OnTeamPlaced(BaseGameMode gameMode, Team team, int totalTeams)
        {
            // Tracks which teams have reported, per game mode. A second report from the same team
            // is ignored with a warning. When the number of distinct teams reaches totalTeams, the
            // done-callback is invoked, the map buttons are enabled, and the set is cleared for
            // the next placement.
            if (!s_placedTeams.ContainsKey(gameMode))
            {
                s_placedTeams[gameMode] = new HashSet<Team>();
            }
            
            if (s_placedTeams[gameMode].Contains(team))
            {
                UnityEngine.Debug.LogWarning($"[MultiTeamBattlePatches] 队伍 {team} 的放置回调被重复调用");
                return; // 忽略重复调用
            }
            
            s_placedTeams[gameMode].Add(team);
            
            // 所有队伍都放置完成
            if (s_placedTeams[gameMode].Count >= totalTeams)
            {
                
                // 调用 OnDonePlacingUnitsCallback
                Type instanceType = typeof(BaseGameMode);
                // The callback is read through its public property. A null callback is skipped.
                PropertyInfo callbackProperty = instanceType.GetProperty("OnDonePlacingUnitsCallback", BindingFlags.Public | BindingFlags.Instance);
                if (callbackProperty != null)
                {
                    Landfall.TABS.GameMode.BaseGameMode.OnDonePlacingAllUnitsDelegate callback = 
                        callbackProperty.GetValue(gameMode) as Landfall.TABS.GameMode.BaseGameMode.OnDonePlacingAllUnitsDelegate;
                    callback?.Invoke();
                }
                
                // 调用 MapSelector.SetMapButtonsClickable(true)
                FieldInfo mapSelectorField = instanceType.GetField("m_mapSelector", BindingFlags.NonPublic | BindingFlags.Instance);
                // The map selector and its SetMapButtonsClickable method are found by reflection.
                // Any missing piece leaves the buttons as they are.
                if (mapSelectorField != null)
                {
                    object mapSelector = mapSelectorField.GetValue(gameMode);
                    if (mapSelector != null)
                    {
                        MethodInfo setMapButtonsClickableMethod = mapSelector.GetType().GetMethod("SetMapButtonsClickable");
                        if (setMapButtonsClickableMethod != null)
                        {
                            setMapButtonsClickableMethod.Invoke(mapSelector, new object[] { true });
                        }
                    }
                }
                
                // 清理状态
                s_placedTeams[gameMode].Clear();
            }
        }
        
        /// <summary>
        /// BaseGameMode.PlaceLayoutUnits的Postfix - 处理新添加的队伍
        /// </summary>
        private static void BaseGameMode_PlaceLayoutUnits_Postfix(BaseGameMode __instance, ref System.Collections.IEnumerator __result)
        {
            // Runs after the prefix on every path but acts only in the mixed case, where the
            // prefix stored pending teams. The pending entries are removed before the brush
            // lookup, so a failure below cannot leave them for the next placement. The returned
            // enumerator is then replaced by a wrapper.
            try
            {
                // 检查是否有pending的新队伍需要处理
                if (!s_pendingNewTeams.ContainsKey(__instance) || s_pendingNewTeams[__instance].Count == 0)
                {
                    return; // 没有新队伍，直接返回
                }
                
                List<Team> newTeams = s_pendingNewTeams[__instance];
                // Both dictionaries are filled together by the prefix, so a pending team list
                // implies a stored layout entry.
                Dictionary<Team, Landfall.TABS.Workshop.TABSCampaignLevelAsset.TABSLayoutUnit[]> newTeamLayouts = s_pendingNewTeamLayouts[__instance];
                
                // 清除pending状态
                s_pendingNewTeams.Remove(__instance);
                s_pendingNewTeamLayouts.Remove(__instance);
                
                // 获取Brush
                Type instanceType = typeof(BaseGameMode);
                PropertyInfo brushProperty = instanceType.GetProperty("Brush", BindingFlags.Public | BindingFlags.Instance);
                if (brushProperty == null)
                {
                    UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] 无法获取Brush，跳过新队伍的处理");
                    return;
                }
                
                Landfall.TABS.UnitPlacement.UnitPlacementBrush brush = brushProperty.GetValue(__instance) as Landfall.TABS.UnitPlacement.UnitPlacementBrush;
                if (brush == null)
                {
                    UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] 无法获取Brush，跳过新队伍的处理");
                    return;
                }
                
                // Uses the same PlaceLayout overload as the other placement routines. Without it,
                // the game's coroutine is left unwrapped and the extra teams are not placed.
                MethodInfo placeLayoutMethod = brush.GetType().GetMethod("PlaceLayout", new Type[] { typeof(Landfall.TABS.Workshop.TABSCampaignLevelAsset.TABSLayoutUnit[]), typeof(Team), typeof(Action) });
                if (placeLayoutMethod == null)
                {
                    UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] 未找到 PlaceLayout 方法，跳过新队伍的处理");
                    return;
                }
                
                // 包装原协程，在完成后继续处理新队伍
                __result = WaitForOriginalThenPlaceNewTeams(__instance, brush, placeLayoutMethod, __result, newTeams, newTeamLayouts);
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] BaseGameMode_PlaceLayoutUnits_Postfix 执行失败: {ex.Message}\n{ex.StackTrace}");
                // 清除pending状态，避免泄漏
                if (s_pendingNewTeams.ContainsKey(__instance))
                {
                    s_pendingNewTeams.Remove(__instance);
                }
                if (s_pendingNewTeamLayouts.ContainsKey(__instance))
                {
                    s_pendingNewTeamLayouts.Remove(__instance);
                }
            }
        }
        
        /// <summary>
        /// 等待原方法完成，然后处理新队伍
        /// </summary>
        private static System.Collections.IEnumerator WaitForOriginalThenPlaceNewTeams(BaseGameMode gameMode, Landfall.TABS.UnitPlacement.UnitPlacementBrush brush,
            MethodInfo placeLayoutMethod, System.Collections.IEnumerator originalCoroutine,
            List<Team> newTeams, Dictionary<Team, Landfall.TABS.Workshop.TABSCampaignLevelAsset.TABSLayoutUnit[]> newTeamLayouts)
        {
            // 等待原方法完成（放置基础队伍）
            if (originalCoroutine != null)
            {
                // Steps through the game's enumerator by hand and yields each of its Current
                // values, so Unity still waits on whatever the game's placement yields. The extra
                // teams start only after it finishes.
                while (originalCoroutine.MoveNext())
                {
                    yield return originalCoroutine.Current;
                }
            }
            
            // 初始化放置计数器（需要包括新队伍）
            if (!s_placedTeams.ContainsKey(gameMode))
            {
                s_placedTeams[gameMode] = new HashSet<Team>();
            }
            
            // 计算新队伍的总数（用于等待所有新队伍放置完成）
            int totalNewTeams = newTeams.Count;
            // The set is cleared after the game's placement, so only the extra teams count toward
            // totalNewTeams.
            s_placedTeams[gameMode].Clear();
            
            // 放置新添加的队伍
            foreach (Team team in newTeams)
            {
                if (!newTeamLayouts.ContainsKey(team) || newTeamLayouts[team].Length == 0)
                    continue;
                
                Team currentTeam = team; // 避免闭包问题
                // Each extra team is placed and awaited in turn. For example, with Green and
                // Yellow, totalNewTeams is 2 and OnTeamPlaced fires the done-callback when Yellow
                // reports.
                Action onComplete = () => OnTeamPlaced(gameMode, currentTeam, totalNewTeams);
                
                Coroutine placementCoroutine = placeLayoutMethod.Invoke(brush, new object[] { newTeamLayouts[team], team, onComplete }) as Coroutine;
                if (placementCoroutine != null)
                {
                    yield return placementCoroutine;
                }
            }
            
            // 等待回调完成
            yield return null;
        }
        
        /// <summary>
        /// BaseGameMode.DonePlacingUnits 的 Prefix - 只放置红蓝两队时执行原方法，否则跳过，放置完成的处理由 OnTeamPlaced 负责
        /// </summary>
        private static bool BaseGameMode_DonePlacingUnits_Prefix(BaseGameMode __instance, Team team)
        {
            // Runs only when Red and Blue alone are placed; otherwise OnTeamPlaced takes over the end-of-placement work.
            return s_baseTeamsOnly.Contains(__instance);
        }


        /// <summary>
        /// 获取有单位的队伍列表（包括动态枚举的队伍）
        /// </summary>
        private static List<Team> GetAllTeamsWithUnits(Landfall.TABS.UnitPlacement.TeamLayouts teamLayouts)
        {
            // A typed counterpart of GetTeamsWithUnits that calls TeamLayoutHasUnits directly. The
            // order follows GetAllTeamsIncludingExtended, and a team whose check throws is left
            // out.
            List<Team> teamsWithUnits = new List<Team>();
            
            if (teamLayouts == null)
                return teamsWithUnits;
            
            try
            {
                // 获取所有支持的队伍（包括扩展队伍）
                var allTeams = TeamEnumExtension.GetAllTeamsIncludingExtended();
                
                foreach (var team in allTeams)
                {
                    try
                    {
                        if (teamLayouts.TeamLayoutHasUnits(team))
                        {
                            teamsWithUnits.Add(team);
                        }
                    }
                    catch (Exception)
                    {
                        // 如果TeamLayoutHasUnits不支持该队伍，忽略错误继续
                        continue;
                    }
                }
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamBattlePatches] GetAllTeamsWithUnits 执行失败: {ex.Message}\n{ex.StackTrace}");
            }
            
            return teamsWithUnits;
        }
        
        /// <summary>
        /// 空协程
        /// </summary>
        private static System.Collections.IEnumerator EmptyCoroutine()
        {
            // Yields once, so the caller gets an enumerator that finishes after a single frame.
            yield return null;
        }
    }
}
