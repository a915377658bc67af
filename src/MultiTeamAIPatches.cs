/*
 * Harmony patches on the game's ECS targeting systems that redo target choice when more than two
 * teams exist, so a unit weighs units of every other team. ApplyPatches installs a prefix and
 * postfix on the enemy-target system, postfixes on three friendly-target systems and on the team
 * system's death handler, and a prefix on the closest-unit sorter. For enemies, the prefix
 * snapshots each target's BeingTargetedBy into a shared static dictionary. The postfix then
 * completes the original job, clears old bindings and reassigns targets through the system's
 * command buffer, per attacking team or, above fifty teams, in one pass. Reflection data, the team
 * array and the game-state manager are cached in static fields and filled lazily.
 */
using System;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Jobs;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.GameState;
using System.Reflection;
using System.Linq;
using Team = Landfall.TABS.Team;
using Range = Landfall.TABS.AI.Components.Range;

namespace Mod_Name
{
    /// <summary>
    /// 多队伍AI系统补丁 - 修复多队伍情况下的AI目标选择问题
    /// </summary>
    internal static class MultiTeamAIPatches
    {
        // 缓存反射信息以提高性能
        private static FieldInfo s_barrierField = null;
        /// <summary>
        /// Reflected private fields of the enemy-target system holding its unit filter and target
        /// filter objects; each filter carries a GroupIndex into the system's ComponentGroups
        /// array. They stay null until InitializeReflectionCache runs, and stay null after it if no
        /// member of that name exists.
        /// </summary>
        private static FieldInfo s_filterField = null;
        private static FieldInfo s_targetFilterField = null;
        /// <summary>
        /// Public ComponentGroups property of the enemy-target system; the postfix casts its value
        /// to ComponentGroup[] and indexes it with the two GroupIndex values.
        /// </summary>
        private static PropertyInfo s_componentGroupsProperty = null;
        /// <summary>
        /// GroupIndex is looked up on the declared type of each filter field, not on a live filter
        /// object, so these two are only set when the matching filter field was itself found.
        /// </summary>
        private static FieldInfo s_groupIndexField = null;
        private static FieldInfo s_targetGroupIndexField = null;
        /// <summary>
        /// Set to true once the lookups in InitializeReflectionCache finish without an exception,
        /// even if some of them returned null; the postfix therefore checks the individual fields
        /// as well as this flag.
        /// </summary>
        private static bool s_reflectionCacheInitialized = false;
        /// <summary>
        /// Non-public EntityManager property found on the enemy-target system's base type; the
        /// prefix and postfix read it through reflection and skip every EntityManager-based step
        /// when it is null or its read throws.
        /// </summary>
        private static PropertyInfo s_entityManagerProperty = null;
        
        // 游戏状态相关缓存
        private static GameStateManager s_gameStateManager = null;
        /// <summary>
        /// Starts as the cast of -1 and is overwritten with the manager's current state when
        /// InitializeGameStateManager succeeds, then on each GameStateChanged event.
        /// </summary>
        private static GameState s_currentGameState = (GameState)(-1);
        /// <summary>
        /// Null means the next GetAllTeamsCached call fetches the team array again;
        /// OnGameStateChanged sets it to null on entry into battle so the fetch reflects the teams
        /// of that battle.
        /// </summary>
        private static Team[] s_cachedAllTeams = null;
        /// <summary>
        /// Written only by OnGameStateChanged when a battle starts, holding the length of the
        /// freshly fetched team array.
        /// </summary>
        private static int s_lastBattleTeamCount = 0;
        
        // 前缀补丁中保存的BeingTargetedBy初始值
        private static Dictionary<Entity, BeingTargetedBy> s_initialBeingTargetedByValues = new Dictionary<Entity, BeingTargetedBy>();
        
        // FFA判断：队伍数量超过此阈值时，视为FFA模式（50个队伍对战）
        // 在FFA模式下使用优化逻辑，避免复杂的BeingTargetedBy计算
        private const int FFA_TEAM_COUNT_THRESHOLD = 50;
        
        /// <summary>
        /// 初始化反射缓存 - 提前缓存字段和属性信息
        /// </summary>
        private static void InitializeReflectionCache()
        {
            // Once the flag is set this returns at once, so only an earlier run that threw reaches
            // the lookups again.
            if (s_reflectionCacheInitialized) return;
            
            // A member that is not found makes GetField or GetProperty return null rather than
            // throw, so a missing name still ends with the flag set; only an exception leaves it
            // false for a later retry.
            try
            {
                // All three fields are private instance fields, hence NonPublic | Instance; a
                // renamed field leaves the matching cache entry null.
                s_barrierField = typeof(FindEnemyTargetSystem).GetField("m_barrier", BindingFlags.NonPublic | BindingFlags.Instance);
                s_filterField = typeof(FindEnemyTargetSystem).GetField("m_filter", BindingFlags.NonPublic | BindingFlags.Instance);
                s_targetFilterField = typeof(FindEnemyTargetSystem).GetField("m_targetFilter", BindingFlags.NonPublic | BindingFlags.Instance);
                s_componentGroupsProperty = typeof(FindEnemyTargetSystem).GetProperty("ComponentGroups", BindingFlags.Public | BindingFlags.Instance);
                
                // 获取EntityManager属性
                var baseType = typeof(FindEnemyTargetSystem).BaseType;
                // EntityManager is looked up on the direct base type only; if the property is
                // declared further up the hierarchy this lookup returns null and the EntityManager
                // paths are skipped.
                if (baseType != null)
                {
                    s_entityManagerProperty = baseType.GetProperty("EntityManager", BindingFlags.NonPublic | BindingFlags.Instance);
                }
                
                // 缓存TeamFilterSystemFilter的GroupIndex字段
                if (s_filterField != null)
                {
                    // The filter field's declared type is used, so GroupIndex must be a public
                    // instance field on that type for the cast reads in the postfix to work.
                    s_groupIndexField = s_filterField.FieldType.GetField("GroupIndex", BindingFlags.Public | BindingFlags.Instance);
                }
                if (s_targetFilterField != null)
                {
                    s_targetGroupIndexField = s_targetFilterField.FieldType.GetField("GroupIndex", BindingFlags.Public | BindingFlags.Instance);
                }
                
                // Logged only on the success path; a failure logs the exception message instead
                // and the flag stays false.
                s_reflectionCacheInitialized = true;
                UnityEngine.Debug.Log("[MultiTeamAIPatches] 反射缓存初始化完成");
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[MultiTeamAIPatches] 反射缓存初始化失败: {e.Message}");
            }
        }

        /// <summary>
        /// 初始化游戏状态管理器引用
        /// </summary>
        private static void InitializeGameStateManager()
        {
            // Returns as soon as a manager is held, so the GameStateChanged subscription below is
            // made at most once per process unless the field is cleared elsewhere.
            if (s_gameStateManager != null) return;
            
            try
            {
                // ServiceLocator is looked up by its name in the same assembly as the targeting
                // system; each early return leaves the manager null so the next IsInBattleState or
                // postfix call tries again.
                var serviceLocatorType = typeof(FindEnemyTargetSystem).Assembly.GetType("ServiceLocator");
                if (serviceLocatorType == null) return;
                
                var getServiceMethod = serviceLocatorType.GetMethod("GetService", BindingFlags.Public | BindingFlags.Static);
                if (getServiceMethod == null) return;
                
                var gameStateManagerType = typeof(FindEnemyTargetSystem).Assembly.GetType("Landfall.TABS.GameState.GameStateManager");
                if (gameStateManagerType == null) return;
                
                // Closes the static generic GetService over the manager type, equivalent to
                // GetService<GameStateManager>(), and invokes it with no target and no arguments.
                var genericMethod = getServiceMethod.MakeGenericMethod(gameStateManagerType);
                var service = genericMethod.Invoke(null, null);
                if (service != null)
                {
                    // The as-cast yields null if the service object is not a GameStateManager, in
                    // which case nothing is subscribed and the next call retries.
                    s_gameStateManager = service as GameStateManager;
                    if (s_gameStateManager != null)
                    {
                        // 订阅游戏状态变化事件
                        s_gameStateManager.GameStateChanged += OnGameStateChanged;
                        // Reading the current state right after subscribing means the first event
                        // compares against the real prior state rather than the -1 starting value.
                        s_currentGameState = s_gameStateManager.GameState;
                        UnityEngine.Debug.Log($"[MultiTeamAIPatches] 游戏状态管理器初始化完成，当前状态: {s_currentGameState}");
                    }
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[MultiTeamAIPatches] 初始化游戏状态管理器失败: {e.Message}");
            }
        }

        /// <summary>
        /// 游戏状态变化事件处理
        /// </summary>
        private static void OnGameStateChanged(GameState newState)
        {
            // Exceptions here are logged and swallowed, so a failure to fetch teams cannot
            // propagate out of the game's state-change event; s_currentGameState is then not
            // updated for that event.
            try
            {
                // 当从非战斗状态切换到战斗状态时，清除缓存的队伍列表
                if (s_currentGameState != GameState.BattleState && newState == GameState.BattleState)
                {
                    // Clearing the cache before GetAllTeamsCached forces a fresh fetch, so teams
                    // added or removed between battles are seen from the first frame of combat.
                    s_cachedAllTeams = null;
                    
                    // 立即获取并缓存当前战斗的队伍数量
                    var teams = GetAllTeamsCached();
                    s_lastBattleTeamCount = teams.Length;
                    
                    UnityEngine.Debug.Log($"[MultiTeamAIPatches] 战斗开始 - 队伍数: {teams.Length}");
                }
                
                // Updated after the comparison above; reversing the order would make the
                // previous-state check always see the new state and never detect entry into
                // battle.
                s_currentGameState = newState;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[MultiTeamAIPatches] 游戏状态变化处理失败: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// 获取所有队伍（带缓存）
        /// </summary>
        private static Team[] GetAllTeamsCached()
        {
            // The array is fetched once and reused by every patch that calls this method until
            // OnGameStateChanged nulls it; CheckClosestUnitTargets and the death postfix fetch
            // their own copy instead.
            if (s_cachedAllTeams == null)
            {
                s_cachedAllTeams = TeamEnumExtension.GetAllTeamsIncludingExtended();
            }
            return s_cachedAllTeams;
        }

        /// <summary>
        /// 检查是否在战斗状态
        /// </summary>
        private static bool IsInBattleState()
        {
            // Triggers the lazy manager lookup; when it still fails the method reports not in
            // battle rather than throwing.
            if (s_gameStateManager == null)
            {
                InitializeGameStateManager();
                if (s_gameStateManager == null) return false;
            }
            
            // Relies on s_currentGameState being kept current by OnGameStateChanged after the
            // subscription made during initialisation.
            return s_currentGameState == GameState.BattleState;
        }

        /// <summary>
        /// 应用所有多队伍AI系统补丁
        /// </summary>
        public static void ApplyPatches()
        {
            // Any exception from a single Patch call aborts the remaining patches in order, since
            // all of them share this one try block.
            try
            {
                UnityEngine.Debug.Log("[MultiTeamAIPatches] 正在应用多队伍AI系统补丁...");
                
                // 初始化反射缓存
                InitializeReflectionCache();
                
                // 游戏状态管理器会在需要时延迟初始化（在方法调用时检查）
                
                var harmony = new Harmony("Mod_Name.MultiTeamAI");
                
                // 应用FindEnemyTargetSystem的完整补丁（使用前缀和后缀补丁）
                PatchFindEnemyTargetSystem(harmony);
                
                // 应用FindFriendlyHighestPriceTargetSystem补丁
                PatchFindFriendlyHighestPriceTargetSystem(harmony);
                
                // 应用FindFriendlyTargetSystem补丁
                PatchFindFriendlyTargetSystem(harmony);
                
                // 应用FindNearestFriendTargetSystem补丁
                PatchFindNearestFriendTargetSystem(harmony);
                
                // 应用CheckClosestUnitTargets补丁
                PatchCheckClosestUnitTargets(harmony);
                
                // 补丁TeamSystem的TriggerUnitDeathAction方法
                PatchTeamSystemTriggerUnitDeathAction(harmony);
                
                // Reached only when every patch method returned without throwing; a patch method
                // whose target was not found logs or does nothing and still lets this line run.
                UnityEngine.Debug.Log("[MultiTeamAIPatches] 多队伍AI系统补丁应用完成！");
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[MultiTeamAIPatches] 应用补丁时发生错误: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// 补丁FindEnemyTargetSystem.OnUpdate方法（完整多队伍支持）
        /// </summary>
        private static void PatchFindEnemyTargetSystem(Harmony harmony)
        {
            // OnUpdate is a non-public instance override, so it is looked up with NonPublic |
            // Instance; the prefix and postfix are found by name among this class's private static
            // methods.
            var originalMethod = typeof(FindEnemyTargetSystem).GetMethod("OnUpdate", BindingFlags.NonPublic | BindingFlags.Instance);
            if (originalMethod != null)
            {
                // 使用前缀和后缀补丁：前缀保存初始值，后缀实现完整的多队伍目标选择逻辑
                harmony.Patch(originalMethod, 
                    prefix: new HarmonyMethod(typeof(MultiTeamAIPatches).GetMethod("FindEnemyTargetSystem_OnUpdate_Prefix", BindingFlags.NonPublic | BindingFlags.Static)),
                    postfix: new HarmonyMethod(typeof(MultiTeamAIPatches).GetMethod("FindEnemyTargetSystem_OnUpdate_Postfix", BindingFlags.NonPublic | BindingFlags.Static)));
                UnityEngine.Debug.Log("[MultiTeamAIPatches] FindEnemyTargetSystem补丁已应用（使用前缀和后缀补丁）");
            }
            else
            {
                UnityEngine.Debug.LogWarning("[MultiTeamAIPatches] 无法找到FindEnemyTargetSystem.OnUpdate方法");
            }
        }

        /// <summary>
        /// FindEnemyTargetSystem.OnUpdate前缀补丁（在OnUpdate执行前保存初始值）
        /// 注意：在实体即将死亡的帧中，BeingTargetedBy组件可能已经被销毁，所以这里记录初始值
        /// </summary>
        private static void FindEnemyTargetSystem_OnUpdate_Prefix(FindEnemyTargetSystem __instance)
        {
            // The snapshot dictionary is static and shared with the postfix, so it is cleared
            // first: entities from the previous frame must not supply initial values to this
            // frame's calculation.
            try
            {
                // 清空之前的缓存（每一帧只清空一次）
                s_initialBeingTargetedByValues.Clear();
                
                // 获取EntityManager
                EntityManager entityManager = null;
                // EntityManager is a reference type in this ECS version, so null stands for "not
                // available" and the flag mirrors whether the reflected read succeeded.
                bool hasEntityManager = false;
                
                if (s_entityManagerProperty != null)
                {
                    try
                    {
                        // The reflected getter may throw; the empty catch leaves hasEntityManager
                        // false, which ends the prefix with an empty snapshot.
                        var emValue = s_entityManagerProperty.GetValue(__instance);
                        if (emValue != null)
                        {
                            entityManager = (EntityManager)emValue;
                            hasEntityManager = true;
                        }
                    }
                    catch { }
                }
                
                // Without an EntityManager no snapshot is taken; the postfix then treats every
                // target's initial BeingTargetedBy as 0.
                if (!hasEntityManager) return;
                
                // With no teams there is nothing to filter by, so the dictionary stays empty for
                // this frame.
                var allTeams = GetAllTeamsCached();
                if (allTeams == null || allTeams.Length == 0) return;
                
                // 使用反射获取ComponentGroups属性
                var componentGroupsProperty = typeof(FindEnemyTargetSystem).GetProperty("ComponentGroups", BindingFlags.Public | BindingFlags.Instance);
                // The prefix repeats its reflection lookups each call instead of using the cached
                // fields, so it works even when InitializeReflectionCache has not run.
                if (componentGroupsProperty == null) return;
                var unitGroups = (ComponentGroup[])componentGroupsProperty.GetValue(__instance);
                if (unitGroups == null) return;
                
                // 使用反射获取m_targetFilter字段
                var targetFilterField = typeof(FindEnemyTargetSystem).GetField("m_targetFilter", BindingFlags.NonPublic | BindingFlags.Instance);
                if (targetFilterField == null) return;
                var targetFilter = targetFilterField.GetValue(__instance);
                if (targetFilter == null) return;
                
                // 使用反射获取TeamFilterSystemFilter的GroupIndex字段
                var targetGroupIndexField = targetFilter.GetType().GetField("GroupIndex", BindingFlags.Public | BindingFlags.Instance);
                if (targetGroupIndexField == null) return;
                // GroupIndex selects which ComponentGroup of the system holds target entities; the
                // cast assumes the field is an int.
                var targetGroupIndex = (int)targetGroupIndexField.GetValue(targetFilter);
                
                // Guards against an index outside the ComponentGroups array, e.g. GroupIndex 3
                // with only two groups returns without snapshotting.
                if (targetGroupIndex < 0 || targetGroupIndex >= unitGroups.Length) return;
                var targetGroup = unitGroups[targetGroupIndex];
                if (targetGroup == null) return;
                
                // 判断是否为FFA模式（队伍数量超过阈值）
                bool isFFAMode = allTeams.Length > FFA_TEAM_COUNT_THRESHOLD;
                
                // FFA mode applies when the team array holds more than 50 entries, e.g. 51 teams;
                // at exactly 50 the per-team branch below runs.
                if (isFFAMode)
                {
                    // FFA模式：只获取所有实体，不使用Team过滤器（避免查询所有队伍实体）
                    targetGroup.ResetFilter();
                    // With the filter reset, GetEntityArray returns every entity in the target
                    // group regardless of team, so one pass covers all teams.
                    var allEntities = targetGroup.GetEntityArray();
                    for (int i = 0; i < allEntities.Length; i++)
                    {
                        var entity = allEntities[i];
                        // Guards against overwriting a value already captured for the same entity
                        // in this frame.
                        if (!s_initialBeingTargetedByValues.ContainsKey(entity))
                        {
                            // Defaults to 0 when the entity lacks BeingTargetedBy or the
                            // EntityManager call throws, so every listed entity gets a dictionary
                            // entry.
                            var beingTargetedBy = new BeingTargetedBy { Value = 0f };
                            try
                            {
                                if (entityManager.HasComponent<BeingTargetedBy>(entity))
                                {
                                    beingTargetedBy = entityManager.GetComponentData<BeingTargetedBy>(entity);
                                }
                            }
                            catch { }
                            s_initialBeingTargetedByValues[entity] = beingTargetedBy;
                        }
                    }
                    // 重置过滤器，确保不会影响后续操作
                    targetGroup.ResetFilter();
                }
                else
                {
                    // 小队伍模式：使用队伍过滤器
                    for (int teamIndex = 0; teamIndex < allTeams.Length; teamIndex++)
                    {
                        var team = allTeams[teamIndex];
                        
                        // 立即重置过滤器，获取当前队伍的实体
                        targetGroup.ResetFilter();
                        // Filters the shared Team component by the team enum's integer value so
                        // only that team's entities are returned.
                        targetGroup.SetFilter(new Landfall.TABS.AI.Components.Team { Value = (int)team });
                        var entityArray = targetGroup.GetEntityArray();
                        
                        for (int i = 0; i < entityArray.Length; i++)
                        {
                            var entity = entityArray[i];
                            // In this branch one entity can appear under only one team filter, so
                            // the check mostly matters if the team array lists the same team
                            // twice.
                            if (!s_initialBeingTargetedByValues.ContainsKey(entity))
                            {
                                var beingTargetedBy = new BeingTargetedBy { Value = 0f };
                                try
                                {
                                    if (entityManager.HasComponent<BeingTargetedBy>(entity))
                                    {
                                        beingTargetedBy = entityManager.GetComponentData<BeingTargetedBy>(entity);
                                    }
                                }
                                catch { }
                                // The snapshot is keyed by Entity; the postfix and
                                // ProcessAttackerTeamAgainstAllEnemies look entries up by the same
                                // key and fall back to 0 on a miss.
                                s_initialBeingTargetedByValues[entity] = beingTargetedBy;
                            }
                        }
                        
                        // 重置过滤器，确保下一个循环开始时是干净的状态
                        targetGroup.ResetFilter();
                    }
                }
            }
            catch (Exception e)
            {
                // A failure part way leaves a partial snapshot; entities not yet recorded then
                // count as 0 in the postfix.
                UnityEngine.Debug.LogError($"[MultiTeamAIPatches] FindEnemyTargetSystem前缀补丁执行失败: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// FindEnemyTargetSystem.OnUpdate后缀补丁（在OnUpdate执行后实现完整的多队伍目标选择逻辑）
        /// </summary>
        private static void FindEnemyTargetSystem_OnUpdate_Postfix(FindEnemyTargetSystem __instance, ref JobHandle __result, JobHandle inputDeps)
        {
            // All work is inside one try so an exception ends this frame's reassignment without
            // disturbing the original OnUpdate's returned handle.
            try
            {
                // 确保原始方法完成，这样我们可以在它之后重新运行
                if (!__result.IsCompleted)
                {
                    // Completes the job handle returned by the original OnUpdate before any
                    // component data is read synchronously below; without it, reads could race the
                    // original's still-running jobs.
                    __result.Complete();
                }

                // 获取EntityManager
                EntityManager entityManager = null;
                // Same reflected EntityManager read as the prefix; when unavailable, old targets
                // are unbound but their IsTarget is left as is.
                bool hasEntityManager = false;
                
                // Unlike the prefix, failure here does not stop the postfix; only the
                // EntityManager-dependent steps are skipped.
                if (s_entityManagerProperty != null)
                {
                    try
                    {
                        var emValue = s_entityManagerProperty.GetValue(__instance);
                        if (emValue != null)
                        {
                            entityManager = (EntityManager)emValue;
                            hasEntityManager = true;
                        }
                    }
                    catch { }
                }

                // 延迟初始化游戏状态管理器（在方法调用时检查ServiceLocator是否已初始化）
                if (s_gameStateManager == null)
                {
                    // Called here so the manager is found once the service exists; the result is
                    // not required by the logic below.
                    InitializeGameStateManager();
                    // 如果仍然无法获取，继续执行（不依赖游戏状态判断）
                }

                // 获取所有队伍
                var allTeams = GetAllTeamsCached();
                // With two or fewer teams the original system's assignments are kept untouched.
                if (allTeams == null || allTeams.Length <= 2)
                {
                    return; // 只有2个或更少队伍时，使用原始逻辑
                }

                // 检查反射缓存是否有效
                if (!s_reflectionCacheInitialized || s_barrierField == null || s_filterField == null || s_targetFilterField == null || s_componentGroupsProperty == null || s_groupIndexField == null || s_targetGroupIndexField == null)
                {
                    // Reached when the flag or any cached member is missing; re-initialisation
                    // only does work if the flag is false.
                    UnityEngine.Debug.LogWarning($"[MultiTeamAIPatches] 反射缓存未初始化或缺失，尝试重新初始化");
                    InitializeReflectionCache();
                    
                    // If initialisation still did not complete, the original's assignments stand
                    // for this frame.
                    if (!s_reflectionCacheInitialized) return;
                }

                // 获取组件数据访问器
                var hasTargetTag = __instance.GetComponentDataFromEntity<HasTargetTag>(true);
                // Read-only lookups (the true argument); they reflect component values as they are
                // now, not commands still queued in a buffer.
                var isTargetTag = __instance.GetComponentDataFromEntity<IsTarget>(true);

                // 获取命令缓冲区（使用缓存的反射字段）
                var barrierObj = s_barrierField.GetValue(__instance);
                // m_barrier supplies the command buffer; all writes below are recorded there and
                // applied when that barrier system plays them back.
                if (barrierObj == null) return;
                
                // CreateCommandBuffer is found by name on the barrier's runtime type and invoked
                // with no arguments; the result is cast to EntityCommandBuffer.
                var createCommandBufferMethod = barrierObj.GetType().GetMethod("CreateCommandBuffer");
                if (createCommandBufferMethod == null) return;
                
                // A new buffer is created each frame, so this frame's clears and assignments are
                // played back together and in the order recorded.
                var entityCommandBuffer = (EntityCommandBuffer)createCommandBufferMethod.Invoke(barrierObj, null);

                // 获取组件组（使用缓存的反射字段）
                var componentGroups = (ComponentGroup[])s_componentGroupsProperty.GetValue(__instance);
                // A null array ends the postfix; the buffer already created then simply holds no
                // commands from this method.
                if (componentGroups == null) return;

                // 获取过滤器（使用缓存的反射字段）
                var filterObj = s_filterField.GetValue(__instance);
                var targetFilterObj = s_targetFilterField.GetValue(__instance);
                // Both filters must be present because the unit group and the target group are
                // selected by separate GroupIndex values.
                if (filterObj == null || targetFilterObj == null) return;

                // The unit group holds attackers and the target group holds candidates; both index
                // into the same ComponentGroups array.
                var unitGroupIndex = (int)s_groupIndexField.GetValue(filterObj);
                var targetGroupIndex = (int)s_targetGroupIndexField.GetValue(targetFilterObj);

                // Either index outside the array ends the postfix before any command is recorded.
                if (unitGroupIndex < 0 || unitGroupIndex >= componentGroups.Length ||
                    targetGroupIndex < 0 || targetGroupIndex >= componentGroups.Length)
                    return;

                // The same ComponentGroup objects are used by the system itself, so every filter
                // change made below is reset afterwards.
                var unitGroup = componentGroups[unitGroupIndex];
                var targetGroup = componentGroups[targetGroupIndex];

                if (unitGroup == null || targetGroup == null) return;

                // The original's completed handle is kept and returned unchanged, since all work
                // here is synchronous.
                var finalHandle = __result;

                // 获取BeingTargetedBy的初始值（在原始方法执行前已保存在前缀补丁中）
                // 注意：前缀补丁保存了初始值，这里直接复制用于累加计算
                Dictionary<Entity, BeingTargetedBy> initialBeingTargetedByValues = null;
                // A copy is made so the per-team and FFA paths read a stable snapshot even though
                // the static dictionary is cleared by the next frame's prefix.
                initialBeingTargetedByValues = new Dictionary<Entity, BeingTargetedBy>(s_initialBeingTargetedByValues);

                // 判断是否为FFA模式（队伍数量超过阈值）
                bool isFFAMode = allTeams.Length > FFA_TEAM_COUNT_THRESHOLD;

                // 使用初始值字典来计算目标的BeingTargetedBy（最终目标值 = 初始值 + 累加增量）
                var beingTargetedByIncrements = new Dictionary<Entity, float>();

                // Above 50 teams the per-team loops are replaced by a single pass over all units
                // and targets; that path records its own clears and BeingTargetedBy writes and
                // returns early.
                if (isFFAMode)
                {
                    // FFA模式：使用优化的全局选择器（不按队伍过滤，直接处理所有单位）
                    ProcessAllUnitsFFA(unitGroup, targetGroup, entityCommandBuffer, initialBeingTargetedByValues, hasTargetTag, hasEntityManager, entityManager);
                    
                    // Skips the per-team clearing, selection and BeingTargetedBy merge below,
                    // which the FFA path has already done.
                    __result = finalHandle;
                    return;
                }

                // 小队伍模式：使用原有的按队伍分组逻辑（用于BeingTargetedBy的精确计算）
                // 清除现有目标（在处理开始前）
                for (int teamIndex = 0; teamIndex < allTeams.Length; teamIndex++)
                {
                    // First pass: for every team, each unit that currently has a non-null target
                    // gets its binding cleared.
                    var team = allTeams[teamIndex];

                    // 重置过滤器到当前队伍
                    unitGroup.ResetFilter();
                    // The unit group is filtered one team at a time, so units whose team is not in
                    // the team array are never cleared or reassigned here.
                    unitGroup.SetFilter(new Landfall.TABS.AI.Components.Team { Value = (int)team });
                    
                    var unitEntities = unitGroup.GetEntityArray();

                    // 清除所有实体的现有目标
                    for (int i = 0; i < unitEntities.Length; i++)
                    {
                        var unitEntity = unitEntities[i];
                        // Exists guards entities lacking HasTargetTag, since indexing a missing
                        // component would throw.
                        if (hasTargetTag.Exists(unitEntity))
                        {
                            var hasTarget = hasTargetTag[unitEntity];
                            // Only units bound to a target are cleared; units already at
                            // Entity.Null need no command.
                            if (!hasTarget.Target.Equals(Entity.Null))
                            {
                                // 清除之前的目标绑定
                                entityCommandBuffer.SetComponent(unitEntity, new HasTargetTag { Target = Entity.Null });
                                
                                // 检查目标是否还存在
                                if (hasEntityManager)
                                {
                                    try
                                    {
                                        // The old target may have been destroyed this frame, so
                                        // existence and IsTarget presence are checked before its
                                        // Targetee is reset.
                                        if (entityManager.Exists(hasTarget.Target) &&
                                            entityManager.HasComponent<IsTarget>(hasTarget.Target))
                                        {
                                            // These clear commands are recorded before the
                                            // selection commands from the next pass, so a unit
                                            // that picks the same target again ends with the new
                                            // binding after playback.
                                            entityCommandBuffer.SetComponent(hasTarget.Target, new IsTarget { Targetee = Entity.Null });
                                        }
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    
                    // 重置过滤器为下一个队伍准备
                    unitGroup.ResetFilter();
                }

                // 第二步：按攻击方队伍分组，每个队伍只执行一次目标选择
                for (int attackerTeamIndex = 0; attackerTeamIndex < allTeams.Length; attackerTeamIndex++)
                {
                    // Second pass: each attacking team picks targets once against the combined
                    // list of all other teams.
                    var attackerTeam = allTeams[attackerTeamIndex];
                    // Each call adds one per pick to beingTargetedByIncrements; scoring within a
                    // call uses the snapshot plus that team's own picks, not the picks of teams
                    // processed earlier.
                    ProcessAttackerTeamAgainstAllEnemies(__instance, unitGroup, targetGroup, attackerTeam,
                        allTeams, hasTargetTag, isTargetTag, entityCommandBuffer,
                        initialBeingTargetedByValues, beingTargetedByIncrements, hasEntityManager, entityManager);
                }

                // 计算最终的BeingTargetedBy值（需要遍历所有可能的目标）
                var beingTargetedByUpdates = new Dictionary<Entity, BeingTargetedBy>();
                
                // 遍历所有队伍作为目标队伍
                for (int teamIndex = 0; teamIndex < allTeams.Length; teamIndex++)
                {
                    // Third pass: every target entity of every listed team gets a merged
                    // BeingTargetedBy value.
                    var team = allTeams[teamIndex];
                    
                    targetGroup.ResetFilter();
                    // Filtering per team yields each target once per team, and the dictionary
                    // below stops a second write if an entity appears twice.
                    targetGroup.SetFilter(new Landfall.TABS.AI.Components.Team { Value = (int)team });
                    var targetEntities = targetGroup.GetEntityArray();
                    
                    // 如果当前队伍有实体，才进行处理
                    if (targetEntities.Length > 0)
                    {
                        for (int i = 0; i < targetEntities.Length; i++)
                        {
                            // Example: snapshot 2 and picks of 1 from team A and 2 from team B
                            // give 2 + 3 = 5; an entity missing from both dictionaries gets 0.
                            var targetEntity = targetEntities[i];
                            
                            // 检查是否已经被处理过（避免重复设置）
                            if (beingTargetedByUpdates.ContainsKey(targetEntity)) continue;
                            
                            // Snapshot plus every attacker team's picks of this frame.
                            {
                                // 获取初始值
                                var initialValue = initialBeingTargetedByValues.ContainsKey(targetEntity)
                                    ? initialBeingTargetedByValues[targetEntity]
                                    : new BeingTargetedBy { Value = 0f };
                                
                                // 获取累加增量
                                float increment = beingTargetedByIncrements.ContainsKey(targetEntity) ? beingTargetedByIncrements[targetEntity] : 0f;
                                
                                // 最终值 = 初始值 + 累加增量
                                beingTargetedByUpdates[targetEntity] = new BeingTargetedBy { Value = initialValue.Value + increment };
                            }
                        }
                    }
                    
                    // Leaves the target group unfiltered after the last team, matching its state
                    // before the postfix.
                    targetGroup.ResetFilter();
                }
                
                // 写入所有更新
                foreach (var update in beingTargetedByUpdates)
                {
                    // Recorded after the per-team writes made inside
                    // ProcessAttackerTeamAgainstAllEnemies, so these merged values are the ones
                    // left after playback.
                    entityCommandBuffer.SetComponent(update.Key, update.Value);
                }

                // Reassigns the same handle captured earlier, leaving the returned dependency as
                // the original's.
                __result = finalHandle;
            }
            catch (Exception e)
            {
                // An exception mid-way leaves whatever commands were already recorded in the
                // buffer, and may leave a group filter set.
                UnityEngine.Debug.LogError($"[MultiTeamAIPatches] FindEnemyTargetSystem补丁执行失败: {e.Message}\n{e.StackTrace}");
            }
        }
        
        /// <summary>
        /// 处理所有单位（FFA模式优化 - 不按队伍过滤，一次性处理所有单位）
        /// </summary>
        private static void ProcessAllUnitsFFA(
            ComponentGroup unitGroup,
            ComponentGroup targetGroup,
            EntityCommandBuffer entityCommandBuffer,
            Dictionary<Entity, BeingTargetedBy> initialBeingTargetedBy,
            ComponentDataFromEntity<HasTargetTag> hasTargetTag,
            bool hasEntityManager,
            EntityManager entityManager)
        {
            // Every command goes to the buffer passed in; targetedCounts is the only local state
            // shared across units.
            try
            {
                // 重置过滤器，获取所有实体
                unitGroup.ResetFilter();
                // Both groups are unfiltered so each array spans every team, letting one pass
                // replace the per-team loops.
                targetGroup.ResetFilter();
                
                // The component arrays below come from the same unfiltered groups, so index i
                // refers to the same entity in every array of its group.
                var unitEntities = unitGroup.GetEntityArray();
                var targetEntities = targetGroup.GetEntityArray();
                
                // With no attackers or no candidates nothing is recorded, including no clearing of
                // existing targets.
                if (unitEntities.Length == 0 || targetEntities.Length == 0)
                {
                    unitGroup.ResetFilter();
                    targetGroup.ResetFilter();
                    return;
                }
                
                // 获取队伍信息（直接使用所有实体的数组）
                var unitTeams = unitGroup.GetSharedComponentDataArray<Landfall.TABS.AI.Components.Team>();
                // Range, PredictedPosition and the shared Team value are read per unit; the team
                // is compared below instead of filtering by it.
                var unitRanges = unitGroup.GetComponentDataArray<Landfall.TABS.AI.Components.Range>();
                var unitPositions = unitGroup.GetComponentDataArray<Landfall.TABS.AI.Components.PredictedPosition>();
                
                var targetTeams = targetGroup.GetSharedComponentDataArray<Landfall.TABS.AI.Components.Team>();
                // HipPosition is the position distances are measured to; TargetThickness is read
                // but the score below does not use it.
                var targetPositions = targetGroup.GetComponentDataArray<Landfall.TABS.AI.Components.HipPosition>();
                var targetPriorities = targetGroup.GetComponentDataArray<TargetPriority>();
                var targetThicknesses = targetGroup.GetComponentDataArray<TargetThickness>();
                
                // 清除现有目标（先清除之前的目标绑定）
                for (int i = 0; i < unitEntities.Length; i++)
                {
                    // Same clearing as the per-team path: old bindings are cleared before the new
                    // ones are recorded so playback leaves the new ones.
                    var unitEntity = unitEntities[i];
                    if (hasTargetTag.Exists(unitEntity))
                    {
                        var hasTarget = hasTargetTag[unitEntity];
                        if (!hasTarget.Target.Equals(Entity.Null))
                        {
                            // Clearing is recorded even when the unit will pick the same target
                            // again, which is harmless because the later SetComponent wins.
                            entityCommandBuffer.SetComponent(unitEntity, new HasTargetTag { Target = Entity.Null });
                            
                            if (hasEntityManager)
                            {
                                try
                                {
                                    // Existence is checked through the EntityManager because the
                                    // old target may have been destroyed this frame.
                                    if (entityManager.Exists(hasTarget.Target) &&
                                        entityManager.HasComponent<IsTarget>(hasTarget.Target))
                                    {
                                        entityCommandBuffer.SetComponent(hasTarget.Target, new IsTarget { Targetee = Entity.Null });
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }
                
                // 每个目标的被攻击计数，从初始BeingTargetedBy值开始累加
                var targetedCounts = new float[targetEntities.Length];
                // Each candidate's running count starts from the prefix snapshot, or 0 when the
                // entity was not captured.
                for (int targetIndex = 0; targetIndex < targetEntities.Length; targetIndex++)
                {
                    var targetEntity = targetEntities[targetIndex];
                    // Indexed by position in targetEntities, so counts line up with the component
                    // arrays fetched above.
                    targetedCounts[targetIndex] = initialBeingTargetedBy.ContainsKey(targetEntity)
                        ? initialBeingTargetedBy[targetEntity].Value
                        : 0f;
                }
                
                // 遍历所有单位，为每个单位独立选择目标
                for (int unitIndex = 0; unitIndex < unitEntities.Length; unitIndex++)
                {
                    var unitEntity = unitEntities[unitIndex];
                    // Team values are compared as ints taken from the shared Team component.
                    int unitTeamValue = unitTeams[unitIndex].Value;
                    float unitRange = unitRanges[unitIndex].AttackRange;
                    var unitPosition = unitPositions[unitIndex].Value;
                    
                    // -1 means no candidate of another team was found; the unit then only has
                    // AttackThickness reset.
                    int closestTargetIndex = -1;
                    // float.MinValue makes the first candidate of another team always win the
                    // first comparison.
                    float closestTargetScore = float.MinValue;
                    
                    for (int targetIndex = 0; targetIndex < targetEntities.Length; targetIndex++)
                    {
                        // 跳过与攻击方相同队伍的实体
                        int targetTeamValue = targetTeams[targetIndex].Value;
                        // Skipping same-team entries keeps units from targeting allies, including
                        // themselves when they are in both groups.
                        if (targetTeamValue == unitTeamValue) continue;
                        
                        var targetPosition = targetPositions[targetIndex].Value;
                        float distance = math.length(targetPosition - unitPosition);
                        // Non-positive priorities become 1. Score is -distance/priority minus
                        // count*range*0.05: distance 10, priority 2, count 2, range 5 gives -5 -
                        // 0.5 = -5.5, beating distance 12, priority 2, count 0 at -6.
                        float priority = targetPriorities[targetIndex].Value > 0f ? targetPriorities[targetIndex].Value : 1f;
                        
                        // 评分计算：距离越远分数越低，被攻击次数越多分数越低
                        float score = -distance / priority - (targetedCounts[targetIndex] * unitRange * 0.05f);
                        
                        // 选择分数最高的目标
                        if (score > closestTargetScore)
                        {
                            // Strict greater-than keeps the earliest index on ties, so array order
                            // decides between equal scores.
                            closestTargetScore = score;
                            closestTargetIndex = targetIndex;
                        }
                    }
                    
                    // 重置AttackThickness为0
                    entityCommandBuffer.SetComponent(unitEntity, new AttackThickness { Value = 0f });
                    
                    // 设置目标（如果找到了合适的目标）
                    if (closestTargetIndex >= 0)
                    {
                        // A chosen target is bound both ways: the unit's HasTargetTag and the
                        // target's IsTarget.
                        var closestTarget = targetEntities[closestTargetIndex];
                        entityCommandBuffer.SetComponent(unitEntity, new HasTargetTag { Target = closestTarget });
                        entityCommandBuffer.SetComponent(closestTarget, new IsTarget { Targetee = unitEntity });
                        // Incremented immediately, so later units in the loop see the extra
                        // penalty; two equal targets get split because the second unit sees
                        // range*0.05 more on the first.
                        targetedCounts[closestTargetIndex]++;
                    }
                }
                
                // 写入每个目标的BeingTargetedBy
                for (int targetIndex = 0; targetIndex < targetEntities.Length; targetIndex++)
                {
                    // Writes the final running counts, which include the snapshot value plus every
                    // pick made in this pass.
                    entityCommandBuffer.SetComponent(targetEntities[targetIndex], new BeingTargetedBy { Value = targetedCounts[targetIndex] });
                }
                
                // 重置过滤器
                unitGroup.ResetFilter();
                // Resets both groups so the system's own later queries are not limited by a
                // filter.
                targetGroup.ResetFilter();
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[MultiTeamAIPatches] ProcessAllUnitsFFA 执行失败: {e.Message}\n{e.StackTrace}");
                // 异常时也要重置过滤器
                try
                {
                    // Filters are reset on failure too, so an exception does not leave the shared
                    // groups filtered; reset errors are swallowed.
                    unitGroup.ResetFilter();
                    targetGroup.ResetFilter();
                }
                catch { }
            }
        }
        
        /// <summary>
        /// 处理单个攻击方队伍对所有目标队伍的目标选择
        /// </summary>
        private static void ProcessAttackerTeamAgainstAllEnemies(
            FindEnemyTargetSystem instance,
            ComponentGroup unitGroup,
            ComponentGroup targetGroup,
            Team attackerTeam,
            Team[] allTeams,
            ComponentDataFromEntity<HasTargetTag> hasTargetTag,
            ComponentDataFromEntity<IsTarget> isTargetTag,
            EntityCommandBuffer entityCommandBuffer,
            Dictionary<Entity, BeingTargetedBy> initialBeingTargetedBy,
            Dictionary<Entity, float> beingTargetedByIncrements,
            bool hasEntityManager,
            EntityManager entityManager)
        {
            // Works for one attacking team; the caller loops over all teams and shares
            // beingTargetedByIncrements across calls.
            try
            {
                // Null groups are logged and skipped so the remaining attacker teams still run.
                if (unitGroup == null || targetGroup == null)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamAIPatches] ProcessAttackerTeamAgainstAllEnemies: ComponentGroup为null");
                    return;
                }
                
                // 设置单位组过滤器（攻击方队伍）
                unitGroup.ResetFilter();
                // The attacker team filter stays on the unit group during selection and is reset
                // by the caller's next ResetFilter.
                unitGroup.SetFilter(new Landfall.TABS.AI.Components.Team { Value = (int)attackerTeam });
                
                // Unit entities and the unit component arrays below share one index order because
                // they come from the same filtered group.
                var unitEntities = unitGroup.GetEntityArray();
                // A team with no units records nothing, including no BeingTargetedBy writes for
                // its enemies.
                if (unitEntities.Length == 0) return;
                
                // 获取组件数据
                var unitRanges = unitGroup.GetComponentDataArray<Range>();
                // Unit position is PredictedPosition while targets use HipPosition, so distance
                // runs from a unit's predicted point to the target's hip.
                var unitPositions = unitGroup.GetComponentDataArray<PredictedPosition>();
                
                // 收集所有目标队伍的实体数据
                var allTargetEntities = new List<Entity>();
                // Parallel lists: index i in each list describes the same candidate, built team by
                // team from every team except the attacker's.
                var allTargetPositions = new List<Landfall.TABS.AI.Components.HipPosition>();
                var allTargetPriorities = new List<Landfall.TABS.AI.Components.TargetPriority>();
                var allTargetThicknesses = new List<Landfall.TABS.AI.Components.TargetThickness>();
                var allTargetsBeingTargetedBy = new List<Landfall.TABS.AI.Components.BeingTargetedBy>();
                
                for (int teamIndex = 0; teamIndex < allTeams.Length; teamIndex++)
                {
                    // The attacker's own team is excluded by comparing enum values, so no unit
                    // targets an ally in this path.
                    var team = allTeams[teamIndex];
                    
                    // 跳过攻击方队伍自身
                    if (team == attackerTeam) continue;
                    
                    // 设置目标组过滤器
                    targetGroup.ResetFilter();
                    // Each enemy team is filtered in turn; the arrays read under one filter are
                    // only valid until the next filter change, so they are copied into the lists
                    // straight away.
                    targetGroup.SetFilter(new Landfall.TABS.AI.Components.Team { Value = (int)team });
                    var targetEntities = targetGroup.GetEntityArray();
                    // Teams with no entities in the target group add nothing.
                    if (targetEntities.Length == 0) continue;
                    
                    // 获取目标组件数据
                    var targetPositions = targetGroup.GetComponentDataArray<Landfall.TABS.AI.Components.HipPosition>();
                    var targetPriorities = targetGroup.GetComponentDataArray<Landfall.TABS.AI.Components.TargetPriority>();
                    var targetThicknesses = targetGroup.GetComponentDataArray<Landfall.TABS.AI.Components.TargetThickness>();
                    
                    // 收集这个队伍的实体数据
                    for (int i = 0; i < targetEntities.Length; i++)
                    {
                        // Position, priority, thickness and initial count are appended in the same
                        // iteration to keep all lists aligned.
                        allTargetEntities.Add(targetEntities[i]);
                        allTargetPositions.Add(targetPositions[i]);
                        allTargetPriorities.Add(targetPriorities[i]);
                        allTargetThicknesses.Add(targetThicknesses[i]);
                        // 使用初始值（在原始方法执行前保存的）
                        var initialValue = initialBeingTargetedBy.ContainsKey(targetEntities[i]) 
                            ? initialBeingTargetedBy[targetEntities[i]] 
                            : new BeingTargetedBy { Value = 0f };
                        // Uses the prefix snapshot, not the live component, so every attacker team
                        // starts from the same counts and other teams' picks this frame do not
                        // affect scoring here.
                        allTargetsBeingTargetedBy.Add(initialValue);
                    }
                    
                    // Reset after each team so the next filter starts from a clean state and the
                    // group ends unfiltered.
                    targetGroup.ResetFilter();
                }
                
                // No enemies at all: units keep whatever the clearing pass left, with no
                // AttackThickness write.
                if (allTargetEntities.Count == 0) return;
                
                // 转换为本地NativeArray
                var localTargetsBeingTargetedBy = new NativeArray<BeingTargetedBy>(allTargetEntities.Count, Allocator.TempJob);
                // TempJob NativeArrays hold the per-team running counts; they are disposed at the
                // end of this method.
                for (int i = 0; i < allTargetEntities.Count; i++)
                {
                    localTargetsBeingTargetedBy[i] = allTargetsBeingTargetedBy[i];
                }
                
                // The entity, position, priority and thickness lists are copied into NativeArrays
                // of equal length in the loop below.
                var localTargetEntities = new NativeArray<Entity>(allTargetEntities.Count, Allocator.TempJob);
                var localTargetPositions = new NativeArray<Landfall.TABS.AI.Components.HipPosition>(allTargetPositions.Count, Allocator.TempJob);
                var localTargetPriorities = new NativeArray<Landfall.TABS.AI.Components.TargetPriority>(allTargetPriorities.Count, Allocator.TempJob);
                var localTargetThicknesses = new NativeArray<Landfall.TABS.AI.Components.TargetThickness>(allTargetThicknesses.Count, Allocator.TempJob);
                
                for (int i = 0; i < allTargetEntities.Count; i++)
                {
                    localTargetEntities[i] = allTargetEntities[i];
                    localTargetPositions[i] = allTargetPositions[i];
                    localTargetPriorities[i] = allTargetPriorities[i];
                    localTargetThicknesses[i] = allTargetThicknesses[i];
                }
                
                // 对于每个单位，找到评分最高的目标（距离近、优先级高且被攻击次数少的目标）
                for (int unitIndex = 0; unitIndex < unitEntities.Length; unitIndex++)
                {
                    // Each unit picks independently, but running counts carry over within this
                    // team, spreading picks across candidates.
                    var unitEntity = unitEntities[unitIndex];
                    var unitPosition = unitPositions[unitIndex].Value;
                    var unitRange = unitRanges[unitIndex].AttackRange;
                    
                    // 找到评分最高的目标（直接查找，避免全局排序）
                    Entity bestTarget = Entity.Null;
                    // -1 means no candidate scored; with a non-empty candidate list the first
                    // candidate always beats float.MinValue unless its score is NaN.
                    int bestTargetIndex = -1;
                    float bestTargetScore = float.MinValue;
                    
                    for (int targetIndex = 0; targetIndex < allTargetEntities.Count; targetIndex++)
                    {
                        // Euclidean distance from the unit's predicted position to the target's
                        // hip position.
                        var distance = math.length(localTargetPositions[targetIndex].Value - unitPosition);
                        var targetEntity = localTargetEntities[targetIndex];
                        // Running count for this candidate: snapshot value plus picks already made
                        // by earlier units of this team.
                        var beingTargetedBy = localTargetsBeingTargetedBy[targetIndex].Value;
                        
                        // 优先级值越高，AI越偏向选择该目标
                        var priority = localTargetPriorities[targetIndex].Value;
                        
                        // 计算评分（使用寻找最大值策略）
                        var score = -distance / priority - beingTargetedBy * unitRange * 0.05f;
                        
                        // 寻找评分最高的目标
                        if (score > bestTargetScore)
                        {
                            // Strict greater-than keeps the first candidate on ties, so team order
                            // and then group order decide equal scores.
                            bestTargetScore = score;
                            bestTarget = targetEntity;
                            bestTargetIndex = targetIndex;
                        }
                    }
                    
                    // 设置目标，并累加目标的被攻击计数
                    if (bestTargetIndex >= 0)
                    {
                        // 目标被选中，重置薄度
                        entityCommandBuffer.SetComponent(unitEntity, new AttackThickness { Value = 0 });
                        
                        // 设置目标为选定的最优目标
                        entityCommandBuffer.SetComponent(unitEntity, new HasTargetTag { Target = bestTarget });
                        
                        // 标记目标被当前单位攻击
                        entityCommandBuffer.SetComponent(bestTarget, new IsTarget { Targetee = unitEntity });
                        
                        // The running count is copied out, incremented and written back, since the
                        // struct element of a NativeArray cannot be changed in place.
                        var targetedBy = localTargetsBeingTargetedBy[bestTargetIndex];
                        // This affects scoring for the remaining units of this team only.
                        targetedBy.Value++;
                        localTargetsBeingTargetedBy[bestTargetIndex] = targetedBy;
                        // Adds one pick to the shared increment total that the caller adds onto
                        // the snapshot; three picks of one target across teams give an increment
                        // of 3.
                        beingTargetedByIncrements[bestTarget] = (beingTargetedByIncrements.TryGetValue(bestTarget, out var picks) ? picks : 0f) + 1f;
                    }
                    else
                    {
                        // 如果没有找到合适的目标，至少确保AttackThickness为0
                        entityCommandBuffer.SetComponent(unitEntity, new AttackThickness { Value = 0 });
                    }
                }
                
                // 写入所有目标的BeingTargetedBy值
                for (int i = 0; i < allTargetEntities.Count; i++)
                {
                    // These per-team values are overwritten during playback by the merged values
                    // the caller records after all teams are processed.
                    entityCommandBuffer.SetComponent(allTargetEntities[i], localTargetsBeingTargetedBy[i]);
                }
                
                // 清理
                localTargetsBeingTargetedBy.Dispose();
                // Disposal happens only on the normal path; an exception before this point skips
                // it.
                localTargetEntities.Dispose();
                localTargetPositions.Dispose();
                localTargetPriorities.Dispose();
                localTargetThicknesses.Dispose();
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[MultiTeamAIPatches] ProcessAttackerTeamAgainstAllEnemies执行失败: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// 处理单个队伍对的目标选择（使用初始BeingTargetedBy值）
        /// </summary>
        private static void ProcessTeamPairWithInitialValues(
            FindEnemyTargetSystem instance,
            ComponentGroup unitGroup,
            ComponentGroup targetGroup,
            Team attackerTeam,
            Team targetTeam,
            ComponentDataFromEntity<HasTargetTag> hasTargetTag,
            ComponentDataFromEntity<IsTarget> isTargetTag,
            EntityCommandBuffer entityCommandBuffer,
            Dictionary<Entity, BeingTargetedBy> initialBeingTargetedBy,
            Dictionary<Entity, float> beingTargetedByIncrements,
            bool hasEntityManager,
            EntityManager entityManager)
        {
            // Runs the system's own nested Job over one attacker team and one target team, then
            // turns the change in each target's count into increments.
            try
            {
                if (unitGroup == null || targetGroup == null)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamAIPatches] ProcessTeamPairWithInitialValues: ComponentGroup为null");
                    return;
                }
                
                // 收集单位数据
                unitGroup.ResetFilter();
                // Both groups are filtered before the arrays are read, so unit and target arrays
                // each belong to one team.
                unitGroup.SetFilter(new Landfall.TABS.AI.Components.Team { Value = (int)attackerTeam });
                targetGroup.ResetFilter();
                targetGroup.SetFilter(new Landfall.TABS.AI.Components.Team { Value = (int)targetTeam });
                
                var unitEntities = unitGroup.GetEntityArray();
                var targetEntities = targetGroup.GetEntityArray();
                
                // An empty side returns before any allocation, so nothing needs disposing.
                if (unitEntities.Length == 0 || targetEntities.Length == 0) return;
                
                var unitRanges = unitGroup.GetComponentDataArray<Range>();
                var unitPositions = unitGroup.GetComponentDataArray<PredictedPosition>();
                var targetPositions = targetGroup.GetComponentDataArray<Landfall.TABS.AI.Components.HipPosition>();
                var targetPriorities = targetGroup.GetComponentDataArray<Landfall.TABS.AI.Components.TargetPriority>();
                var targetThicknesses = targetGroup.GetComponentDataArray<Landfall.TABS.AI.Components.TargetThickness>();
                
                // 创建NativeArray - 使用前缀补丁保存的初始BeingTargetedBy值
                var localTargetsBeingTargetedBy = new NativeArray<BeingTargetedBy>(targetEntities.Length, Allocator.TempJob);
                // Each target's count is seeded from the prefix snapshot, or 0 when missing, so
                // the job starts from pre-OnUpdate values.
                for (int i = 0; i < targetEntities.Length; i++)
                {
                    var targetEntity = targetEntities[i];
                    if (initialBeingTargetedBy.ContainsKey(targetEntity))
                    {
                        // 使用前缀补丁保存的初始值（在原始方法执行前采集的）
                        localTargetsBeingTargetedBy[i] = initialBeingTargetedBy[targetEntity];
                    }
                    else
                    {
                        // 如果前缀补丁没有保存，使用默认值
                        localTargetsBeingTargetedBy[i] = new BeingTargetedBy { Value = 0f };
                    }
                }
                
                // 通过反射调用Job类型
                var jobType = typeof(FindEnemyTargetSystem).GetNestedType("Job", BindingFlags.NonPublic);
                // Job is a non-public nested type of the system, found by name; every early return
                // disposes the NativeArray first.
                if (jobType == null)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamAIPatches] ProcessTeamPairWithInitialValues: 无法找到Job类型");
                    localTargetsBeingTargetedBy.Dispose();
                    return;
                }
                
                // 创建Job实例并设置所有字段
                var job = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(jobType);
                // GetUninitializedObject returns a boxed default instance without running a
                // constructor; fields are filled in below.
                if (job == null)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamAIPatches] ProcessTeamPairWithInitialValues: 无法创建Job实例");
                    localTargetsBeingTargetedBy.Dispose();
                    return;
                }
                
                // Fields are set by name on the boxed job, so the box carries the values into Run;
                // names that are not public fields are skipped silently by SetFieldValue.
                SetFieldValue(job, "UnitEntities", unitEntities);
                SetFieldValue(job, "UnitPositions", unitPositions);
                SetFieldValue(job, "UnitRanges", unitRanges);
                SetFieldValue(job, "TargetEntities", targetEntities);
                SetFieldValue(job, "TargetPositions", targetPositions);
                SetFieldValue(job, "TargetPriorities", targetPriorities);
                SetFieldValue(job, "TargetThicknesses", targetThicknesses);
                SetFieldValue(job, "TargetsBeingTargetedBy", localTargetsBeingTargetedBy);
                // The job receives a concurrent view of the same buffer, so its commands land in
                // the buffer the caller plays back.
                SetFieldValue(job, "CommandBuffer", entityCommandBuffer.ToConcurrent());
                SetFieldValue(job, "HasTargetTag", hasTargetTag);
                SetFieldValue(job, "IsTargetTag", isTargetTag);
                
                // 运行Job
                var runMethod = typeof(IJobExtensions).GetMethod("Run", BindingFlags.Static | BindingFlags.Public);
                // Run is found by name on IJobExtensions, closed over the job type and invoked
                // synchronously, so results are ready right after the call.
                if (runMethod == null)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamAIPatches] ProcessTeamPairWithInitialValues: 无法找到Run方法");
                    localTargetsBeingTargetedBy.Dispose();
                    return;
                }
                var genericRun = runMethod.MakeGenericMethod(jobType);
                // The job writes into the same buffer held by localTargetsBeingTargetedBy, because
                // copies of a NativeArray share storage.
                genericRun.Invoke(null, new object[] { job });
                
                // 计算增量（目标被多次选中时累加）
                for (int i = 0; i < targetEntities.Length; i++)
                {
                    // Increment is new count minus initial count: initial 1 and job result 3 gives
                    // 2, added to any earlier increment for that entity.
                    var targetEntity = targetEntities[i];
                    
                    // 获取初始值
                    var initialValue = initialBeingTargetedBy.ContainsKey(targetEntity) 
                        ? initialBeingTargetedBy[targetEntity] 
                        : new BeingTargetedBy { Value = 0f };
                    
                    // 计算增量
                    var increment = localTargetsBeingTargetedBy[i].Value - initialValue.Value;
                    
                    // 累加增量（目标被多次选中时累加）
                    if (increment > 0)
                    {
                        // Only positive increments are stored, so a target whose count did not
                        // rise gets no entry.
                        if (beingTargetedByIncrements.ContainsKey(targetEntity))
                        {
                            beingTargetedByIncrements[targetEntity] += increment;
                        }
                        else
                        {
                            beingTargetedByIncrements[targetEntity] = increment;
                        }
                    }
                }
                
                // 清理
                localTargetsBeingTargetedBy.Dispose();
            }
            catch (Exception e)
            {
                // An exception after allocation skips the Dispose call at the end of the try.
                UnityEngine.Debug.LogError($"[MultiTeamAIPatches] ProcessTeamPairWithInitialValues执行失败: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// 处理单个队伍对的目标选择（原始版本）
        /// </summary>
        private static JobHandle ProcessTeamPair(
            FindEnemyTargetSystem instance,
            ComponentGroup unitGroup,
            ComponentGroup targetGroup,
            Team attackerTeam,
            Team targetTeam,
            ComponentDataFromEntity<HasTargetTag> hasTargetTag,
            ComponentDataFromEntity<IsTarget> isTargetTag,
            EntityCommandBuffer commandBuffer,
            JobHandle inputDeps,
            bool hasEntityManager,
            EntityManager entityManager)
        {
            // Like ProcessTeamPairWithInitialValues, but seeds counts from live component data and
            // writes the job's counts directly instead of returning increments.
            try
            {
                if (unitGroup == null || targetGroup == null)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamAIPatches] ProcessTeamPair: ComponentGroup为null");
                    // Every path returns inputDeps unchanged, since the job is run synchronously
                    // and nothing is scheduled.
                    return inputDeps;
                }
                
                // Reset before SetFilter so the new team filter replaces any earlier one on the
                // shared group.
                unitGroup.ResetFilter();
                unitGroup.SetFilter(new Landfall.TABS.AI.Components.Team { Value = (int)attackerTeam });
                targetGroup.ResetFilter();
                targetGroup.SetFilter(new Landfall.TABS.AI.Components.Team { Value = (int)targetTeam });
                var unitEntities = unitGroup.GetEntityArray();
                var targetEntities = targetGroup.GetEntityArray();
                
                // Either side empty means no job and no writes.
                if (unitEntities.Length == 0 || targetEntities.Length == 0) return inputDeps;
                
                var unitRanges = unitGroup.GetComponentDataArray<Range>();
                var unitPositions = unitGroup.GetComponentDataArray<PredictedPosition>();
                var targetPositions = targetGroup.GetComponentDataArray<Landfall.TABS.AI.Components.HipPosition>();
                var targetPriorities = targetGroup.GetComponentDataArray<Landfall.TABS.AI.Components.TargetPriority>();
                var targetThicknesses = targetGroup.GetComponentDataArray<Landfall.TABS.AI.Components.TargetThickness>();
                
                // 直接创建NativeArray - Job初始化前预采集
                var localTargetsBeingTargetedBy = new NativeArray<BeingTargetedBy>(targetEntities.Length, Allocator.TempJob);
                // Each count is read from the target's current BeingTargetedBy, or 0 when the
                // component is missing or the read throws.
                for (int i = 0; i < targetEntities.Length; i++)
                {
                    var targetEntity = targetEntities[i];
                    // With an EntityManager the value is read per entity; otherwise it comes from
                    // the target group's component array at the same index.
                    if (hasEntityManager)
                    {
                        try
                        {
                            if (entityManager.HasComponent<BeingTargetedBy>(targetEntity))
                            {
                                localTargetsBeingTargetedBy[i] = entityManager.GetComponentData<BeingTargetedBy>(targetEntity);
                            }
                            else
                            {
                                localTargetsBeingTargetedBy[i] = new BeingTargetedBy { Value = 0f };
                            }
                        }
                        catch
                        {
                            localTargetsBeingTargetedBy[i] = new BeingTargetedBy { Value = 0f };
                        }
                    }
                    else
                    {
                        // The array is fetched again on each iteration of this loop; the bounds
                        // check falls back to 0 when the index is past its end.
                        var beingTargetedByArray = targetGroup.GetComponentDataArray<BeingTargetedBy>();
                        if (i < beingTargetedByArray.Length)
                        {
                            localTargetsBeingTargetedBy[i] = beingTargetedByArray[i];
                        }
                        else
                        {
                            localTargetsBeingTargetedBy[i] = new BeingTargetedBy { Value = 0f };
                        }
                    }
                }
                
                // 通过反射调用受保护的Job类型
                var jobType = typeof(FindEnemyTargetSystem).GetNestedType("Job", BindingFlags.NonPublic);
                // Each early return after allocation disposes the NativeArray before returning.
                if (jobType == null)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamAIPatches] ProcessTeamPair: 无法找到Job类型");
                    localTargetsBeingTargetedBy.Dispose();
                    return inputDeps;
                }
                
                // 创建Job实例
                var job = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(jobType);
                // The boxed default instance is filled by name in the following calls.
                if (job == null)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamAIPatches] ProcessTeamPair: 无法创建Job实例");
                    localTargetsBeingTargetedBy.Dispose();
                    return inputDeps;
                }
                
                // 设置字段
                SetFieldValue(job, "UnitEntities", unitEntities);
                // Field names must match the nested job's public fields exactly; a mismatch leaves
                // that field at its default.
                SetFieldValue(job, "UnitPositions", unitPositions);
                SetFieldValue(job, "UnitRanges", unitRanges);
                SetFieldValue(job, "TargetEntities", targetEntities);
                SetFieldValue(job, "TargetPositions", targetPositions);
                SetFieldValue(job, "TargetPriorities", targetPriorities);
                SetFieldValue(job, "TargetThicknesses", targetThicknesses);
                SetFieldValue(job, "TargetsBeingTargetedBy", localTargetsBeingTargetedBy);
                SetFieldValue(job, "CommandBuffer", commandBuffer.ToConcurrent());
                SetFieldValue(job, "HasTargetTag", hasTargetTag);
                SetFieldValue(job, "IsTargetTag", isTargetTag);
                
                // 运行Job（使用Unity.Jobs.IJobExtensions.Run方法）
                var runMethod = typeof(IJobExtensions).GetMethod("Run", BindingFlags.Static | BindingFlags.Public);
                if (runMethod == null)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamAIPatches] ProcessTeamPair: 无法找到Run方法");
                    localTargetsBeingTargetedBy.Dispose();
                    return inputDeps;
                }
                // Runs the job synchronously on the calling thread through the generic Run closed
                // over the nested type.
                var genericRun = runMethod.MakeGenericMethod(jobType);
                genericRun.Invoke(null, new object[] { job });
                
                // 应用目标的BeingTargetedBy更新
                for (int i = 0; i < targetEntities.Length; i++)
                {
                    // The counts after the job run, including picks made by the job, are recorded
                    // for each target.
                    commandBuffer.SetComponent(targetEntities[i], localTargetsBeingTargetedBy[i]);
                }
                
                // 清理
                localTargetsBeingTargetedBy.Dispose();
                
                // Nothing was scheduled, so the incoming dependency is returned as is.
                return inputDeps;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[MultiTeamAIPatches] ProcessTeamPair执行失败: {e.Message}\n{e.StackTrace}");
                return inputDeps;
            }
        }
        
        /// <summary>
        /// 设置对象的字段值
        /// </summary>
        private static void SetFieldValue(object obj, string fieldName, object value)
        {
            // GetField with only a name finds public members, so the job's fields must be public
            // to be set; a missing field is ignored without error.
            var field = obj.GetType().GetField(fieldName);
            if (field != null)
            {
                field.SetValue(obj, value);
            }
        }
        
        /// <summary>
        /// 补丁CheckClosestUnitTargets.GetUnitsAndSort方法
        /// </summary>
        private static void PatchCheckClosestUnitTargets(Harmony harmony)
        {
            // Patches the private GetUnitsAndSort; if it is not found nothing is patched and no
            // message is logged.
            var originalMethod = typeof(CheckClosestUnitTargets).GetMethod("GetUnitsAndSort", BindingFlags.NonPublic | BindingFlags.Instance);
            if (originalMethod != null)
            {
                harmony.Patch(originalMethod, 
                    prefix: new HarmonyMethod(typeof(MultiTeamAIPatches).GetMethod("CheckClosestUnitTargets_GetUnitsAndSort_Prefix", BindingFlags.NonPublic | BindingFlags.Static)));
            }
        }
        
        /// <summary>
        /// CheckClosestUnitTargets.GetUnitsAndSort前缀补丁，确保获取所有敌方单位
        /// </summary>
        private static bool CheckClosestUnitTargets_GetUnitsAndSort_Prefix(CheckClosestUnitTargets __instance, ref List<Unit> __result)
        {
            // Returning true from a Harmony prefix runs the original method, so every failure path
            // falls back to the original sort.
            try
            {
                // 使用反射获取m_teamSystem字段
                var teamSystemField = typeof(CheckClosestUnitTargets).GetField("m_teamSystem", BindingFlags.NonPublic | BindingFlags.Instance);
                // m_teamSystem supplies the per-team unit lists; missing field or null value falls
                // back to the original.
                if (teamSystemField == null) return true;
                // The cast assumes the field holds a TeamSystem; any cast failure is caught below
                // and the original runs.
                var teamSystem = (TeamSystem)teamSystemField.GetValue(__instance);
                if (teamSystem == null) return true;
                
                // 使用反射调用GetTeam方法
                var getTeamMethod = typeof(CheckClosestUnitTargets).GetMethod("GetTeam", BindingFlags.NonPublic | BindingFlags.Instance);
                if (getTeamMethod == null) return true;
                // GetTeam is called on this instance through reflection to find which team to
                // exclude.
                var myTeam = (Team)getTeamMethod.Invoke(__instance, null);
                
                // 收集所有其他队伍的单位
                var allUnits = new List<Unit>();
                // Fetches the team array directly rather than through the cache, so it reflects
                // the current teams on each call.
                var allTeams = TeamEnumExtension.GetAllTeamsIncludingExtended();
                
                foreach (var team in allTeams)
                {
                    // Units of every team except this component's own are gathered, so enemies
                    // from all teams are candidates.
                    if (team != myTeam)
                    {
                        allUnits.AddRange(teamSystem.GetTeamUnits(team));
                    }
                }
                
                // 按距离排序
                Transform transform = __instance.transform;
                // Sorts ascending by distance from this component's transform to each unit's
                // mainRig position, so the nearest enemy is first.
                allUnits.Sort((x, y) => Vector3.Distance(
                    transform.position, 
                    x.data.mainRig.position
                ).CompareTo(Vector3.Distance(
                    transform.position, 
                    y.data.mainRig.position
                )));
                
                // The sorted list becomes the method's return value through the ref __result.
                __result = allUnits;
                // Returning false skips the original method, so only this list is used.
                return false;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[MultiTeamAIPatches] CheckClosestUnitTargets补丁执行失败: {e.Message}\n{e.StackTrace}");
                // On exception the original method runs and its result stands.
                return true;
            }
        }
        
        /// <summary>
        /// 补丁FindFriendlyHighestPriceTargetSystem.OnUpdate方法
        /// </summary>
        private static void PatchFindFriendlyHighestPriceTargetSystem(Harmony harmony)
        {
            // Adds only a postfix, so the original OnUpdate still runs every frame before this
            // code.
            var originalMethod = typeof(FindFriendlyHighestPriceTargetSystem).GetMethod("OnUpdate", BindingFlags.NonPublic | BindingFlags.Instance);
            if (originalMethod != null)
            {
                harmony.Patch(originalMethod, 
                    postfix: new HarmonyMethod(typeof(MultiTeamAIPatches).GetMethod("FindFriendlyHighestPriceTargetSystem_OnUpdate_Postfix", BindingFlags.NonPublic | BindingFlags.Static)));
                UnityEngine.Debug.Log("[MultiTeamAIPatches] FindFriendlyHighestPriceTargetSystem补丁已应用");
            }
        }
        
        /// <summary>
        /// FindFriendlyHighestPriceTargetSystem.OnUpdate后缀补丁
        /// </summary>
        private static void FindFriendlyHighestPriceTargetSystem_OnUpdate_Postfix(FindFriendlyHighestPriceTargetSystem __instance, ref JobHandle __result, JobHandle inputDeps)
        {
            // The original's job handle is completed first so the groups and component data below
            // can be read synchronously.
            try
            {
                // 确保原始方法完成，这样我们可以在它之后重新运行
                if (!__result.IsCompleted)
                {
                    __result.Complete();
                }

                // 获取所有队伍（跳过前2个队伍）
                var allTeams = GetAllTeamsCached();
                // With two or fewer teams the original assignments are left as they are.
                if (allTeams == null || allTeams.Length <= 2)
                {
                    return; // 对于少于3个队伍的游戏，使用原始逻辑
                }

                // 使用反射获取字段
                var filterField = typeof(FindFriendlyHighestPriceTargetSystem).GetField("m_filter", BindingFlags.NonPublic | BindingFlags.Instance);
                var targetFilterField = typeof(FindFriendlyHighestPriceTargetSystem).GetField("m_targetFilter", BindingFlags.NonPublic | BindingFlags.Instance);
                var barrierField = typeof(FindFriendlyHighestPriceTargetSystem).GetField("m_barrier", BindingFlags.NonPublic | BindingFlags.Instance);
                var componentGroupsProperty = typeof(FindFriendlyHighestPriceTargetSystem).GetProperty("ComponentGroups", BindingFlags.Public | BindingFlags.Instance);
                
                // Reflection lookups are repeated on every call rather than cached.
                if (filterField == null || targetFilterField == null || barrierField == null || componentGroupsProperty == null)
                    return;

                var filter = filterField.GetValue(__instance);
                var targetFilter = targetFilterField.GetValue(__instance);
                var barrier = barrierField.GetValue(__instance);
                var componentGroups = (ComponentGroup[])componentGroupsProperty.GetValue(__instance);
                
                if (filter == null || targetFilter == null || barrier == null || componentGroups == null)
                    return;

                // GroupIndex is read from the live filter objects' runtime types.
                var unitGroupIndexField = filter.GetType().GetField("GroupIndex", BindingFlags.Public | BindingFlags.Instance);
                var targetGroupIndexField = targetFilter.GetType().GetField("GroupIndex", BindingFlags.Public | BindingFlags.Instance);
                
                if (unitGroupIndexField == null || targetGroupIndexField == null)
                    return;

                // The two indexes pick the unit group and the target group out of ComponentGroups.
                var unitGroupIndex = (int)unitGroupIndexField.GetValue(filter);
                var targetGroupIndex = (int)targetGroupIndexField.GetValue(targetFilter);
                
                // An out-of-range index returns before any buffer is created.
                if (unitGroupIndex < 0 || unitGroupIndex >= componentGroups.Length ||
                    targetGroupIndex < 0 || targetGroupIndex >= componentGroups.Length)
                    return;

                var unitGroup = componentGroups[unitGroupIndex];
                var targetGroup = componentGroups[targetGroupIndex];
                
                if (unitGroup == null || targetGroup == null) return;

                // 创建命令缓冲区
                var createCommandBufferMethod = barrier.GetType().GetMethod("CreateCommandBuffer");
                if (createCommandBufferMethod == null) return;
                // Commands go into a new buffer from the system's barrier and are applied at its
                // playback.
                var entityCommandBuffer = (EntityCommandBuffer)createCommandBufferMethod.Invoke(barrier, null);

                // 获取HasTargetTag
                var hasTargetTag = __instance.GetComponentDataFromEntity<HasTargetTag>(true);

                // 为每个队伍独立运行（跳过前2个队伍）
                for (int teamIndex = 2; teamIndex < allTeams.Length; teamIndex++)
                {
                    // The loop starts at index 2, so units of the first two teams in the array get
                    // no writes from this postfix.
                    var team = allTeams[teamIndex];
                    ProcessFriendlyHighestPriceTeamPair(__instance, unitGroup, targetGroup, team,
                        hasTargetTag, entityCommandBuffer);
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[MultiTeamAIPatches] FindFriendlyHighestPriceTargetSystem补丁执行失败: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// 处理单个队伍的友方目标选择
        /// </summary>
        private static void ProcessFriendlyHighestPriceTeamPair(
            FindFriendlyHighestPriceTargetSystem instance,
            ComponentGroup unitGroup,
            ComponentGroup targetGroup,
            Team team,
            ComponentDataFromEntity<HasTargetTag> hasTargetTag,
            EntityCommandBuffer commandBuffer)
        {
            // Friendly targeting: units and candidates both come from the same team.
            try
            {
                // 设置过滤器并获取实体
                unitGroup.ResetFilter();
                unitGroup.SetFilter(new Landfall.TABS.AI.Components.Team { Value = (int)team });
                targetGroup.ResetFilter();
                // Both groups use the same team filter; they are not reset at the end, so the last
                // team's filter stays on them after the loop.
                targetGroup.SetFilter(new Landfall.TABS.AI.Components.Team { Value = (int)team });
                
                var unitEntities = unitGroup.GetEntityArray();
                var targetEntities = targetGroup.GetEntityArray();
                
                // Teams with no units or no candidates are skipped without writing anything.
                if (unitEntities.Length == 0 || targetEntities.Length == 0) return;
                
                // 获取组件数据
                var unitPositions = unitGroup.GetComponentDataArray<PredictedPosition>();
                // UnitType is read for units and targets to penalise picking a friend of the same
                // type.
                var unitTypes = unitGroup.GetComponentDataArray<UnitType>();
                var targetPositions = targetGroup.GetComponentDataArray<Landfall.TABS.AI.Components.HipPosition>();
                var targetCosts = targetGroup.GetComponentDataArray<UnitCost>();
                var targetRanges = targetGroup.GetComponentDataArray<Range>();
                var targetTypes = targetGroup.GetComponentDataArray<UnitType>();
                
                // 为每个单位选择最优目标
                for (int unitIndex = 0; unitIndex < unitEntities.Length; unitIndex++)
                {
                    // Unit and component arrays share one index order from the same filtered
                    // group.
                    var unitEntity = unitEntities[unitIndex];
                    var unitPosition = unitPositions[unitIndex];
                    var unitType = unitTypes[unitIndex];
                    
                    // 寻找最优目标（成本最高的，避免同类型）
                    Entity bestTarget = Entity.Null;
                    // float.MinValue makes the first candidate other than the unit itself win the
                    // first comparison.
                    float bestTargetCost = float.MinValue;
                    
                    for (int targetIndex = 0; targetIndex < targetEntities.Length; targetIndex++)
                    {
                        // Candidates are compared by Entity, so a unit present in both groups
                        // never picks itself.
                        var targetEntity = targetEntities[targetIndex];
                        
                        // 跳过自己
                        if (targetEntity.Equals(unitEntity)) continue;
                        
                        // 计算距离
                        var distance = math.length(targetPositions[targetIndex].Value - unitPosition.Value);
                        
                        // 计算目标成本，成本越高分数越高
                        var targetCost = targetCosts[targetIndex].Value;
                        
                        // 惩罚距离较远的目标
                        targetCost -= distance * 2f;
                        
                        // 避免选择同类型的目标
                        if (unitType.Value == targetTypes[targetIndex].Value)
                        {
                            // Score is cost minus 2 per unit of distance: cost 500 at distance 10
                            // scores 480; a same-type target scores 480 - 100000 = -99520, so it
                            // is chosen only when no other-type candidate exists.
                            targetCost -= 100000f;
                        }
                        
                        // Strict greater-than keeps the earliest candidate on ties.
                        if (targetCost > bestTargetCost)
                        {
                            bestTargetCost = targetCost;
                            bestTarget = targetEntity;
                        }
                    }
                    
                    // 设置最优目标
                    if (!bestTarget.Equals(Entity.Null))
                    {
                        // A found target sets AttackThickness to 0 and binds HasTargetTag and
                        // IsTarget both ways.
                        commandBuffer.SetComponent(unitEntity, new AttackThickness { Value = 0f });
                        commandBuffer.SetComponent(unitEntity, new HasTargetTag { Target = bestTarget });
                        commandBuffer.SetComponent(bestTarget, new IsTarget { Targetee = unitEntity });
                    }
                    else
                    {
                        // No candidate other than the unit itself: only AttackThickness is reset,
                        // leaving any existing binding as is.
                        commandBuffer.SetComponent(unitEntity, new AttackThickness { Value = 0f });
                    }
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[MultiTeamAIPatches] ProcessFriendlyHighestPriceTeamPair执行失败: {e.Message}\n{e.StackTrace}");
            }
        }
        
        /// <summary>
        /// 补丁FindFriendlyTargetSystem.OnUpdate方法
        /// </summary>
        private static void PatchFindFriendlyTargetSystem(Harmony harmony)
        {
            // Adds only a postfix; the original OnUpdate still runs first each frame.
            var originalMethod = typeof(FindFriendlyTargetSystem).GetMethod("OnUpdate", BindingFlags.NonPublic | BindingFlags.Instance);
            if (originalMethod != null)
            {
                harmony.Patch(originalMethod, 
                    postfix: new HarmonyMethod(typeof(MultiTeamAIPatches).GetMethod("FindFriendlyTargetSystem_OnUpdate_Postfix", BindingFlags.NonPublic | BindingFlags.Static)));
                UnityEngine.Debug.Log("[MultiTeamAIPatches] FindFriendlyTargetSystem补丁已应用");
            }
        }
        
        /// <summary>
        /// FindFriendlyTargetSystem.OnUpdate后缀补丁
        /// </summary>
        private static void FindFriendlyTargetSystem_OnUpdate_Postfix(FindFriendlyTargetSystem __instance, ref JobHandle __result, JobHandle inputDeps)
        {
            // Completes the original's handle before reading data synchronously.
            try
            {
                // 确保原始方法完成，这样我们可以在它之后重新运行
                if (!__result.IsCompleted)
                {
                    __result.Complete();
                }

                // 获取所有队伍（跳过前2个队伍）
                var allTeams = GetAllTeamsCached();
                // Two or fewer teams leave the original's assignments unchanged.
                if (allTeams == null || allTeams.Length <= 2)
                {
                    return; // 对于少于3个队伍的游戏，使用原始逻辑
                }

                // 使用反射获取字段
                var filterField = typeof(FindFriendlyTargetSystem).GetField("m_filter", BindingFlags.NonPublic | BindingFlags.Instance);
                var targetFilterField = typeof(FindFriendlyTargetSystem).GetField("m_targetFilter", BindingFlags.NonPublic | BindingFlags.Instance);
                var barrierField = typeof(FindFriendlyTargetSystem).GetField("m_barrier", BindingFlags.NonPublic | BindingFlags.Instance);
                var componentGroupsProperty = typeof(FindFriendlyTargetSystem).GetProperty("ComponentGroups", BindingFlags.Public | BindingFlags.Instance);
                
                if (filterField == null || targetFilterField == null || barrierField == null || componentGroupsProperty == null)
                    return;

                var filter = filterField.GetValue(__instance);
                var targetFilter = targetFilterField.GetValue(__instance);
                var barrier = barrierField.GetValue(__instance);
                var componentGroups = (ComponentGroup[])componentGroupsProperty.GetValue(__instance);
                
                if (filter == null || targetFilter == null || barrier == null || componentGroups == null)
                    return;

                var unitGroupIndexField = filter.GetType().GetField("GroupIndex", BindingFlags.Public | BindingFlags.Instance);
                var targetGroupIndexField = targetFilter.GetType().GetField("GroupIndex", BindingFlags.Public | BindingFlags.Instance);
                
                if (unitGroupIndexField == null || targetGroupIndexField == null)
                    return;

                var unitGroupIndex = (int)unitGroupIndexField.GetValue(filter);
                var targetGroupIndex = (int)targetGroupIndexField.GetValue(targetFilter);
                
                if (unitGroupIndex < 0 || unitGroupIndex >= componentGroups.Length ||
                    targetGroupIndex < 0 || targetGroupIndex >= componentGroups.Length)
                    return;

                var unitGroup = componentGroups[unitGroupIndex];
                var targetGroup = componentGroups[targetGroupIndex];
                
                if (unitGroup == null || targetGroup == null) return;

                // 创建命令缓冲区
                var createCommandBufferMethod = barrier.GetType().GetMethod("CreateCommandBuffer");
                if (createCommandBufferMethod == null) return;
                // A new buffer from the system's barrier receives all commands recorded below.
                var entityCommandBuffer = (EntityCommandBuffer)createCommandBufferMethod.Invoke(barrier, null);

                // 获取HasTargetTag
                var hasTargetTag = __instance.GetComponentDataFromEntity<HasTargetTag>(true);

                // 为每个队伍独立运行（跳过前2个队伍）
                for (int teamIndex = 2; teamIndex < allTeams.Length; teamIndex++)
                {
                    // Starts at index 2, so the first two teams in the array get no writes from
                    // this postfix.
                    var team = allTeams[teamIndex];
                    ProcessFriendlyTeamPair(__instance, unitGroup, targetGroup, team,
                        hasTargetTag, entityCommandBuffer);
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[MultiTeamAIPatches] FindFriendlyTargetSystem补丁执行失败: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// 处理单个队伍的友方目标选择（FindFriendlyTargetSystem）
        /// </summary>
        private static void ProcessFriendlyTeamPair(
            FindFriendlyTargetSystem instance,
            ComponentGroup unitGroup,
            ComponentGroup targetGroup,
            Team team,
            ComponentDataFromEntity<HasTargetTag> hasTargetTag,
            EntityCommandBuffer commandBuffer)
        {
            // Friendly targeting by health: units and candidates come from the same team filter.
            try
            {
                // 设置过滤器并获取实体
                unitGroup.ResetFilter();
                unitGroup.SetFilter(new Landfall.TABS.AI.Components.Team { Value = (int)team });
                targetGroup.ResetFilter();
                // Filters are left set after the last team, as this method does not reset them.
                targetGroup.SetFilter(new Landfall.TABS.AI.Components.Team { Value = (int)team });
                
                var unitEntities = unitGroup.GetEntityArray();
                var targetEntities = targetGroup.GetEntityArray();
                
                if (unitEntities.Length == 0 || targetEntities.Length == 0) return;
                
                // 获取组件数据
                var unitPositions = unitGroup.GetComponentDataArray<PredictedPosition>();
                var targetPositions = targetGroup.GetComponentDataArray<Landfall.TABS.AI.Components.HipPosition>();
                // Health supplies MaxHealth and CurrentHealth for the damage weighting below.
                var targetHealths = targetGroup.GetComponentDataArray<Landfall.TABS.AI.Components.Health>();
                var targetRanges = targetGroup.GetComponentDataArray<Range>();
                
                // 为每个单位选择最优目标
                for (int unitIndex = 0; unitIndex < unitEntities.Length; unitIndex++)
                {
                    var unitEntity = unitEntities[unitIndex];
                    var unitPosition = unitPositions[unitIndex];
                    
                    // 寻找最优目标（受伤最多的）
                    Entity bestTarget = Entity.Null;
                    // Despite the name this holds the best weight found so far, starting at
                    // float.MinValue.
                    float bestTargetHealth = float.MinValue;
                    
                    for (int targetIndex = 0; targetIndex < targetEntities.Length; targetIndex++)
                    {
                        var targetEntity = targetEntities[targetIndex];
                        
                        // 跳过自己
                        if (targetEntity.Equals(unitEntity)) continue;
                        
                        // 计算距离
                        var targetPosition = targetPositions[targetIndex].Value;
                        // Health and Range are read per candidate at the same index as its entity.
                        var targetHealth = targetHealths[targetIndex];
                        var targetRange = targetRanges[targetIndex];
                        
                        var distance = math.length(targetPosition - unitPosition.Value);
                        
                        // 计算目标健康值权重，损失血量越多分数越高
                        var healthWeight = targetHealth.MaxHealth;
                        // Weight is MaxHealth plus 3 per missing point, minus 2 per distance unit,
                        // minus attack range: max 100, current 40, distance 5, range 3 gives 100 +
                        // 180 - 10 - 3 = 267.
                        healthWeight += (targetHealth.MaxHealth - targetHealth.CurrentHealth) * 3f;
                        
                        // 惩罚距离较远的目标
                        healthWeight -= distance * 2f;
                        
                        // 惩罚攻击范围较大的目标
                        healthWeight -= targetRange.AttackRange;
                        
                        // Strict greater-than keeps the earliest candidate on ties.
                        if (healthWeight > bestTargetHealth)
                        {
                            bestTargetHealth = healthWeight;
                            bestTarget = targetEntity;
                        }
                    }
                    
                    // 设置最优目标
                    if (!bestTarget.Equals(Entity.Null))
                    {
                        // The found target is bound both ways after AttackThickness is reset.
                        commandBuffer.SetComponent(unitEntity, new AttackThickness { Value = 0f });
                        commandBuffer.SetComponent(unitEntity, new HasTargetTag { Target = bestTarget });
                        commandBuffer.SetComponent(bestTarget, new IsTarget { Targetee = unitEntity });
                    }
                    else
                    {
                        commandBuffer.SetComponent(unitEntity, new AttackThickness { Value = 0f });
                    }
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[MultiTeamAIPatches] ProcessFriendlyTeamPair执行失败: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// 补丁FindNearestFriendTargetSystem.OnUpdate方法
        /// </summary>
        private static void PatchFindNearestFriendTargetSystem(Harmony harmony)
        {
            // Adds only a postfix; the original OnUpdate still runs first.
            var originalMethod = typeof(FindNearestFriendTargetSystem).GetMethod("OnUpdate", BindingFlags.NonPublic | BindingFlags.Instance);
            if (originalMethod != null)
            {
                harmony.Patch(originalMethod, 
                    postfix: new HarmonyMethod(typeof(MultiTeamAIPatches).GetMethod("FindNearestFriendTargetSystem_OnUpdate_Postfix", BindingFlags.NonPublic | BindingFlags.Static)));
                UnityEngine.Debug.Log("[MultiTeamAIPatches] FindNearestFriendTargetSystem补丁已应用");
            }
        }
        
        /// <summary>
        /// FindNearestFriendTargetSystem.OnUpdate后缀补丁
        /// </summary>
        private static void FindNearestFriendTargetSystem_OnUpdate_Postfix(FindNearestFriendTargetSystem __instance, ref JobHandle __result, JobHandle inputDeps)
        {
            // Completes the original's handle before synchronous reads.
            try
            {
                // 确保原始方法完成，这样我们可以在它之后重新运行
                if (!__result.IsCompleted)
                {
                    __result.Complete();
                }

                // 获取所有队伍（跳过前2个队伍）
                var allTeams = GetAllTeamsCached();
                // Two or fewer teams leave the original's assignments as they are.
                if (allTeams == null || allTeams.Length <= 2)
                {
                    return; // 对于少于3个队伍的游戏，使用原始逻辑
                }

                // 使用反射获取字段
                var filterField = typeof(FindNearestFriendTargetSystem).GetField("m_filter", BindingFlags.NonPublic | BindingFlags.Instance);
                var targetFilterField = typeof(FindNearestFriendTargetSystem).GetField("m_targetFilter", BindingFlags.NonPublic | BindingFlags.Instance);
                var barrierField = typeof(FindNearestFriendTargetSystem).GetField("m_barrier", BindingFlags.NonPublic | BindingFlags.Instance);
                var componentGroupsProperty = typeof(FindNearestFriendTargetSystem).GetProperty("ComponentGroups", BindingFlags.Public | BindingFlags.Instance);
                
                if (filterField == null || targetFilterField == null || barrierField == null || componentGroupsProperty == null)
                    return;

                var filter = filterField.GetValue(__instance);
                var targetFilter = targetFilterField.GetValue(__instance);
                var barrier = barrierField.GetValue(__instance);
                var componentGroups = (ComponentGroup[])componentGroupsProperty.GetValue(__instance);
                
                if (filter == null || targetFilter == null || barrier == null || componentGroups == null)
                    return;

                var unitGroupIndexField = filter.GetType().GetField("GroupIndex", BindingFlags.Public | BindingFlags.Instance);
                var targetGroupIndexField = targetFilter.GetType().GetField("GroupIndex", BindingFlags.Public | BindingFlags.Instance);
                
                if (unitGroupIndexField == null || targetGroupIndexField == null)
                    return;

                var unitGroupIndex = (int)unitGroupIndexField.GetValue(filter);
                var targetGroupIndex = (int)targetGroupIndexField.GetValue(targetFilter);
                
                if (unitGroupIndex < 0 || unitGroupIndex >= componentGroups.Length ||
                    targetGroupIndex < 0 || targetGroupIndex >= componentGroups.Length)
                    return;

                var unitGroup = componentGroups[unitGroupIndex];
                var targetGroup = componentGroups[targetGroupIndex];
                
                if (unitGroup == null || targetGroup == null) return;

                // 创建命令缓冲区
                var createCommandBufferMethod = barrier.GetType().GetMethod("CreateCommandBuffer");
                if (createCommandBufferMethod == null) return;
                var entityCommandBuffer = (EntityCommandBuffer)createCommandBufferMethod.Invoke(barrier, null);

                // 获取HasTargetTag
                var hasTargetTag = __instance.GetComponentDataFromEntity<HasTargetTag>(true);

                // 为每个队伍独立运行（跳过前2个队伍）
                for (int teamIndex = 2; teamIndex < allTeams.Length; teamIndex++)
                {
                    // Starts at index 2, so the first two teams in the array get no writes from
                    // this postfix.
                    var team = allTeams[teamIndex];
                    ProcessNearestFriendTeamPair(__instance, unitGroup, targetGroup, team,
                        hasTargetTag, entityCommandBuffer);
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[MultiTeamAIPatches] FindNearestFriendTargetSystem补丁执行失败: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// 处理单个队伍的最近友方目标选择
        /// </summary>
        private static void ProcessNearestFriendTeamPair(
            FindNearestFriendTargetSystem instance,
            ComponentGroup unitGroup,
            ComponentGroup targetGroup,
            Team team,
            ComponentDataFromEntity<HasTargetTag> hasTargetTag,
            EntityCommandBuffer commandBuffer)
        {
            // Nearest-friend targeting within one team, weighted mostly by distance.
            try
            {
                // 设置过滤器并获取实体
                unitGroup.ResetFilter();
                unitGroup.SetFilter(new Landfall.TABS.AI.Components.Team { Value = (int)team });
                targetGroup.ResetFilter();
                targetGroup.SetFilter(new Landfall.TABS.AI.Components.Team { Value = (int)team });
                
                var unitEntities = unitGroup.GetEntityArray();
                var targetEntities = targetGroup.GetEntityArray();
                
                if (unitEntities.Length == 0 || targetEntities.Length == 0) return;
                
                // 获取组件数据
                var unitPositions = unitGroup.GetComponentDataArray<PredictedPosition>();
                var unitTypes = unitGroup.GetComponentDataArray<UnitType>();
                // FindNearestFriendTargeting supplies the PrioritizeMount flag checked per
                // candidate.
                var unitPreferences = unitGroup.GetComponentDataArray<FindNearestFriendTargeting>();
                var targetPositions = targetGroup.GetComponentDataArray<Landfall.TABS.AI.Components.HipPosition>();
                var targetCosts = targetGroup.GetComponentDataArray<UnitCost>();
                var targetRanges = targetGroup.GetComponentDataArray<Range>();
                var targetTypes = targetGroup.GetComponentDataArray<UnitType>();
                
                // 为每个单位选择最优目标
                for (int unitIndex = 0; unitIndex < unitEntities.Length; unitIndex++)
                {
                    var unitEntity = unitEntities[unitIndex];
                    var unitPosition = unitPositions[unitIndex];
                    var unitType = unitTypes[unitIndex];
                    // Read per unit at the same index as the unit entity.
                    var unitPreference = unitPreferences[unitIndex];
                    
                    // 寻找最优目标（距离最近的）
                    Entity bestTarget = Entity.Null;
                    // float.MinValue means the first candidate other than the unit itself is
                    // always taken first.
                    float bestTargetWeight = float.MinValue;
                    
                    for (int targetIndex = 0; targetIndex < targetEntities.Length; targetIndex++)
                    {
                        var targetEntity = targetEntities[targetIndex];
                        
                        // 跳过自己
                        if (targetEntity.Equals(unitEntity)) continue;
                        
                        // 计算距离
                        var targetPosition = targetPositions[targetIndex].Value;
                        // Distance from the unit's predicted position to the candidate's hip
                        // position.
                        var distance = math.length(targetPosition - unitPosition.Value);
                        var targetRange = targetRanges[targetIndex];
                        var targetType = targetTypes[targetIndex];
                        
                        // 计算目标权重，距离越近权重越高
                        var weight = -distance;
                        
                        // 惩罚距离较远的目标
                        weight -= distance * 2f;
                        
                        // 攻击范围较大的目标略微加分
                        weight += targetRange.AttackRange * 0.5f;
                        
                        // 避免选择同类型的目标
                        if (unitType.Value == targetType.Value)
                        {
                            // Weight is -3 times distance plus half the attack range: distance 4,
                            // range 6 gives -12 + 3 = -9; a same-type candidate loses 100000 more.
                            weight -= 100000f;
                        }
                        
                        // 如果启用了优先坐骑，骑手目标的权重降低
                        if (unitPreference.PrioritizeMount == 1 && targetType.IsRider == 1)
                        {
                            // When the unit's flag is 1 and the candidate's IsRider is 1, 20 is
                            // subtracted, so a rider at distance 4 scores like one about 6.7 units
                            // further away.
                            weight -= 20f;
                        }
                        
                        // Strict greater-than keeps the earliest candidate on ties.
                        if (weight > bestTargetWeight)
                        {
                            bestTargetWeight = weight;
                            bestTarget = targetEntity;
                        }
                    }
                    
                    // 设置最优目标
                    if (!bestTarget.Equals(Entity.Null))
                    {
                        // Binds both ways after resetting AttackThickness; with no candidate only
                        // AttackThickness is reset.
                        commandBuffer.SetComponent(unitEntity, new AttackThickness { Value = 0f });
                        commandBuffer.SetComponent(unitEntity, new HasTargetTag { Target = bestTarget });
                        commandBuffer.SetComponent(bestTarget, new IsTarget { Targetee = unitEntity });
                    }
                    else
                    {
                        commandBuffer.SetComponent(unitEntity, new AttackThickness { Value = 0f });
                    }
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[MultiTeamAIPatches] ProcessNearestFriendTeamPair执行失败: {e.Message}\n{e.StackTrace}");
            }
        }
        
        /// <summary>
        /// 补丁TeamSystem的TriggerUnitDeathAction方法，添加多队伍支持
        /// </summary>
        private static void PatchTeamSystemTriggerUnitDeathAction(Harmony harmony)
        {
            // Found as a public method by name; if absent the death postfix is not installed.
            var originalMethod = typeof(TeamSystem).GetMethod("TriggerUnitDeathAction");
            if (originalMethod != null)
            {
                harmony.Patch(originalMethod, 
                    postfix: new HarmonyMethod(typeof(MultiTeamAIPatches).GetMethod("TeamSystem_TriggerUnitDeathAction_Postfix", BindingFlags.NonPublic | BindingFlags.Static)));
            }
        }
        
        /// <summary>
        /// TeamSystem.TriggerUnitDeathAction后缀补丁
        /// 统计仍有胜利条件单位的队伍数量，只剩一个队伍时设置OnlyOneTeamAlive
        /// </summary>
        private static void TeamSystem_TriggerUnitDeathAction_Postfix(TeamSystem __instance)
        {
            // m_winConditionUnits is read after the original method has run, so the counts reflect
            // this death.
            var winConditionUnitsField = typeof(TeamSystem).GetField("m_winConditionUnits", BindingFlags.NonPublic | BindingFlags.Instance);
            if (winConditionUnitsField == null) return;
            
            // The as-cast gives null if the field is not a Dictionary<Team, List<Unit>>, and the
            // postfix then changes nothing.
            var winConditionUnits = winConditionUnitsField.GetValue(__instance) as Dictionary<Team, List<Unit>>;
            if (winConditionUnits == null) return;
            
            // Fetched directly, so teams beyond the cached array are counted as well.
            var allTeams = TeamEnumExtension.GetAllTeamsIncludingExtended();
            int aliveTeamCount = 0;
            foreach (var team in allTeams)
            {
                // A team counts as alive only if it has an entry with at least one unit; teams
                // missing from the dictionary count as out.
                if (winConditionUnits.ContainsKey(team) && winConditionUnits[team].Count > 0)
                {
                    aliveTeamCount++;
                }
            }
            
            // OnlyOneTeamAlive is set through reflection; the set is skipped if the property is
            // not found.
            var onlyOneTeamAliveProperty = typeof(TeamSystem).GetProperty("OnlyOneTeamAlive");
            if (onlyOneTeamAliveProperty != null)
            {
                // True only when exactly one team remains; zero or several alive teams both give
                // false.
                onlyOneTeamAliveProperty.SetValue(__instance, aliveTeamCount == 1, null);
            }
        }
    }
}
