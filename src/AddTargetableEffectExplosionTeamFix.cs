/*
 * Harmony patches make explosions spawned by targetable effects take the caster side's TeamHolder,
 * instead of whichever holder a parent search reaches first. ApplyPatches installs three patches
 * in turn: a prefix that replaces AddTargetableEffect.DoEffect(Transform, Transform), a prefix on
 * Explosion.Explode and a postfix on Explosion.Start. The DoEffect prefix creates the effect on
 * the target and attaches a TeamHolder built from the caster's unit and holder. It then writes
 * that holder, and for automatic explosions its team, into each child Explosion through
 * reflection. When Explode runs, its prefix calls Start, which also runs the Start postfix, then
 * fills any still-empty teamHolder, team and ownUnit fields before the original explodes.
 */
using System;
using System.Reflection;
using UnityEngine;
using Landfall.TABS;
using HarmonyLib;

namespace Mod_Name
{
    /// <summary>
    /// Explosion 子实体队伍判断修复补丁
    /// 
    /// 问题：Explosion.Start() 实现时使用 GetComponentInParent<TeamHolder>()，可能找到属于敌方单位的TeamHolder，
    /// 导致Explosion误判为敌方，从而触发错误的投射物发射逻辑。
    /// 
    /// 修复：在Explosion创建时手动设置TeamHolder和team字段，在Explosion.Start()执行后补全缺失的TeamHolder。
    /// 
    /// 逻辑：
    /// 1. 在AddTargetableEffect.DoEffect() Prefix中，确保从正确的实例获取root信息
    /// 2. 在Explosion.Explode() Prefix中，确保Explosion使用正确的TeamHolder和team
    /// 3. 在Explosion.Start() Postfix中，如果TeamHolder为空，从父级查找并补全
    /// </summary>
    internal static class AddTargetableEffectExplosionTeamFix
    {
        /// <summary>
        /// 初始化并应用所有补丁
        /// </summary>
        public static void ApplyPatches()
        {
            // An exception from any lookup or Patch call stops the patches that follow it. Patches
            // already installed stay active, and the error is only logged.
            try
            {
                Debug.Log("[AddTargetableEffectExplosionTeamFix] 正在应用 AddTargetableEffect Explosion 队伍判断修复补丁...");
                
                // This Harmony id differs from the one in BattleBudgetPatches, so the two sets of
                // patches are registered separately.
                var harmony = new Harmony("Mod_Name.AddTargetableEffectExplosionTeamFix");
                
                // 补丁 AddTargetableEffect.DoEffect(Transform startPoint, Transform target)
                PatchAddTargetableEffectDoEffect(harmony);
                
                // 补丁 Explosion.Explode()
                PatchExplosionExplode(harmony);
                
                // 补丁 Explosion.Start() - 在执行后补全teamHolder字段
                PatchExplosionStart(harmony);
                
                Debug.Log("[AddTargetableEffectExplosionTeamFix] AddTargetableEffect Explosion 队伍判断修复补丁应用完成！");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AddTargetableEffectExplosionTeamFix] 应用补丁时发生错误: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// 补丁 AddTargetableEffect.DoEffect(Transform startPoint, Transform target) - Prefix
        /// 确保从正确的target实例获取root信息
        /// </summary>
        private static void PatchAddTargetableEffectDoEffect(Harmony harmony)
        {
            // The lookup names the exact (Transform, Transform) overload. If the game lacks it,
            // GetMethod returns null and only a warning is logged, leaving DoEffect unpatched.
            MethodInfo? method = typeof(AddTargetableEffect).GetMethod("DoEffect",
                new Type[] { typeof(Transform), typeof(Transform) });
            if (method != null)
            {
                // The prefix is found as a private static method. Harmony injects its parameters
                // by name, so __instance, startPoint and target must keep matching the original's
                // parameter names.
                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(AddTargetableEffectExplosionTeamFix).GetMethod(
                        nameof(AddTargetableEffect_DoEffect_Prefix), 
                        BindingFlags.Static | BindingFlags.NonPublic)));
                Debug.Log("[AddTargetableEffectExplosionTeamFix] 已补丁 AddTargetableEffect.DoEffect(Transform, Transform)");
            }
            else
            {
                Debug.LogWarning("[AddTargetableEffectExplosionTeamFix] 未找到 AddTargetableEffect.DoEffect(Transform, Transform) 方法");
            }
        }

        /// <summary>
        /// AddTargetableEffect.DoEffect Prefix - 实现DoEffect逻辑并修正TeamHolder创建
        /// </summary>
        private static bool AddTargetableEffect_DoEffect_Prefix(AddTargetableEffect __instance, Transform startPoint, Transform target)
        {
            // Returning false skips the original DoEffect, so this method has to reproduce its
            // whole effect. Returning true hands the call back to the original unchanged.
            try
            {
                // 从target（目标单位）实例获取root
                DataHandler? dataHandler = target.transform.root.GetComponentInChildren<DataHandler>();
                // The extra !dataHandler test uses Unity's overloaded bool, which is false for a
                // destroyed component that is not yet C# null.
                if (dataHandler == null || dataHandler.Dead || !dataHandler)
                {
                    return true; // 允许原始方法执行以处理DataHandler为null的情况
                }

                // 检查目标是否已有EffectPrefab
                UnitEffectBase? existingEffect = UnitEffectBase.AddEffectToTarget(target.gameObject, __instance.EffectPrefab);
                // A non-null result means the effect is pinged and returned early, so no second
                // instance is created and the original does not run.
                if (existingEffect != null)
                {
                    existingEffect.Ping();
                    return false; // 跳过原始方法
                }

                // 获取Unit和TeamHolder组件 - 从__instance自己的root获取（原始逻辑）
                FieldInfo? unitField = typeof(AddTargetableEffect).GetField("unit", BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo? teamHolderField = typeof(AddTargetableEffect).GetField("rootTeamHolder", BindingFlags.NonPublic | BindingFlags.Instance);
                Landfall.TABS.Unit? unit = unitField?.GetValue(__instance) as Landfall.TABS.Unit;
                TeamHolder? teamHolder = teamHolderField?.GetValue(__instance) as TeamHolder;

                // 如果字段未初始化，通过GetTeamRelevantComponents获取（原始逻辑）
                if (unit == null || teamHolder == null)
                {
                    // The search starts at the caster's own root, not the target's, so the new
                    // effect is tied to the side that cast it.
                    TeamHolder.GetTeamRelevantComponents(__instance.transform.root, ref unit, ref teamHolder);
                }

                // 创建特效实例（原始逻辑：使用UnitEffectBase目录）
                UnitEffectBase effectInstance = UnityEngine.Object.Instantiate<UnitEffectBase>(__instance.EffectPrefab, target.transform.root);
                effectInstance.transform.position = target.transform.root.position;
                // The multiplier is copied before DoEffect runs so the effect uses this
                // AddTargetableEffect's scaling.
                effectInstance.damageMultiplier = __instance.damageMultiplier;

                // 添加或获取TeamHolder（原始逻辑：传入__instance自己的root的Unit和TeamHolder）
                TeamHolder effectTeamHolder = TeamHolder.AddTeamHolder(effectInstance.gameObject, unit, teamHolder);

                // 修正Explosion子组件的TeamHolder和team字段
                foreach (Explosion explosion in effectInstance.GetComponentsInChildren<Explosion>())
                {
                    // GetComponentsInChildren also returns an Explosion on the effect's own
                    // GameObject, and by default skips inactive children.
                    if (explosion != null)
                    {
                        // 设置TeamHolder字段
                        FieldInfo? explosionTeamHolderField = typeof(Explosion).GetField("teamHolder", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (explosionTeamHolderField != null && effectTeamHolder != null)
                        {
                            explosionTeamHolderField.SetValue(explosion, effectTeamHolder);
                        }

                        // 如果automatic为true，设置Team字段
                        if (explosion.automatic && effectTeamHolder != null)
                        {
                            // Reached only for automatic explosions. Others get just the holder,
                            // and the Explode prefix later copies team from that holder.
                            FieldInfo? teamField = typeof(Explosion).GetField("team", BindingFlags.NonPublic | BindingFlags.Instance);
                            if (teamField != null)
                            {
                                teamField.SetValue(explosion, effectTeamHolder.team);
                            }
                        }
                    }
                }

                // DoEffect runs only after every child Explosion has its holder set, so anything
                // it starts already carries the caster-side holder.
                effectInstance.DoEffect();
                return false; // 跳过原始方法
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AddTargetableEffectExplosionTeamFix] AddTargetableEffect_DoEffect_Prefix 执行失败: {ex.Message}\n{ex.StackTrace}");
                // On any exception the original DoEffect runs as a fallback.
                return true; // 出错时允许原始方法执行
            }
        }

        /// <summary>
        /// 补丁 Explosion.Explode() - Prefix
        /// </summary>
        private static void PatchExplosionExplode(Harmony harmony)
        {
            // Only a public instance method named Explode is matched. If several overloads share
            // that name, GetMethod throws AmbiguousMatchException, which ApplyPatches catches.
            MethodInfo? method = typeof(Explosion).GetMethod("Explode",
                BindingFlags.Public | BindingFlags.Instance);
            if (method != null)
            {
                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(AddTargetableEffectExplosionTeamFix).GetMethod(
                        nameof(Explosion_Explode_Prefix), 
                        BindingFlags.Static | BindingFlags.NonPublic)));
                Debug.Log("[AddTargetableEffectExplosionTeamFix] 已补丁 Explosion.Explode()");
            }
            else
            {
                Debug.LogWarning("[AddTargetableEffectExplosionTeamFix] 未找到 Explosion.Explode() 方法");
            }
        }

        /// <summary>
        /// Explosion.Explode Prefix - 确保OwnUnit正确设置
        /// </summary>
        private static bool Explosion_Explode_Prefix(Explosion __instance)
        {
            try
            {
                // 先调用Start()确保基础设置完成
                __instance.Start();
                
                // Start has just run through the patched method, so its postfix has already tried
                // to fill teamHolder. The three private fields are then read by name; any field
                // not found stays null and is skipped when writing back.
                FieldInfo? teamField = typeof(Explosion).GetField("team", BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo? teamHolderField = typeof(Explosion).GetField("teamHolder", BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo? ownUnitField = typeof(Explosion).GetField("ownUnit", BindingFlags.NonPublic | BindingFlags.Instance);
                
                // A missing field or failed cast leaves teamHolder null, which triggers the parent
                // searches below.
                TeamHolder? teamHolder = teamHolderField?.GetValue(__instance) as TeamHolder;
                // Team.Red is used only when the team field cannot be found by reflection.
                Team team = (Team)(teamField?.GetValue(__instance) ?? Team.Red);
                Landfall.TABS.Unit? ownUnit = ownUnitField?.GetValue(__instance) as Landfall.TABS.Unit;
                
                // GetComponentInParent checks this GameObject first, then each ancestor in turn.
                if (teamHolder == null)
                {
                    teamHolder = __instance.GetComponentInParent<TeamHolder>();
                }
                
                if (teamHolder == null)
                {
                    Transform? parent = __instance.transform.parent;
                    // The manual walk starts at the direct parent and stops at the first Transform
                    // carrying a TeamHolder, or after the root.
                    while (parent != null && teamHolder == null)
                    {
                        teamHolder = parent.GetComponent<TeamHolder>();
                        if (teamHolder == null)
                        {
                            parent = parent.parent;
                        }
                    }
                }
                
                // A holder found by any route decides the team. ownUnit becomes the nearest Unit
                // at or above the holder's spawner when there is a spawner; otherwise the value
                // read from the field is kept.
                if (teamHolder != null)
                {
                    team = teamHolder.team;
                    
                    if (teamHolder.spawner != null)
                    {
                        ownUnit = teamHolder.spawner.GetComponentInParent<Landfall.TABS.Unit>();
                    }
                    
                    // The holder is written back even when it came from the field, so a holder
                    // found by search persists for later Explode calls.
                    if (teamHolderField != null)
                    {
                        teamHolderField.SetValue(__instance, teamHolder);
                    }
                    
                    if (teamField != null)
                    {
                        teamField.SetValue(__instance, team);
                    }
                    
                    // ownUnit is written only when non-null, so a spawner with no Unit above it
                    // never clears an existing value.
                    if (ownUnitField != null && ownUnit != null)
                    {
                        ownUnitField.SetValue(__instance, ownUnit);
                    }
                }
                else
                {
                    // With no holder at all, the team falls back to the Unit on the hierarchy
                    // root. If the root has no Unit, nothing is written and the original runs with
                    // the fields as they were.
                    Landfall.TABS.Unit? rootUnit = __instance.transform.root.GetComponent<Landfall.TABS.Unit>();
                    if (rootUnit != null)
                    {
                        var rootTeamHolder = rootUnit.GetComponent<TeamHolder>();
                        // Example: a root Unit whose own TeamHolder names that same root
                        // GameObject as spawner counts as its own owner, and its Team is used
                        // directly.
                        if (rootTeamHolder != null && rootTeamHolder.spawner == rootUnit.gameObject)
                        {
                            team = rootUnit.Team;
                            ownUnit = rootUnit;
                        }
                        else
                        {
                            // Only the first TeamHolder returned from the root downward is
                            // checked. If it has no spawner, or its spawner has no Unit above it,
                            // the root Unit decides instead.
                            var unitTeamHolder = __instance.transform.root.GetComponentInChildren<TeamHolder>();
                            if (unitTeamHolder != null && unitTeamHolder.spawner != null)
                            {
                                Landfall.TABS.Unit? spawnerUnit = unitTeamHolder.spawner.GetComponentInParent<Landfall.TABS.Unit>();
                                if (spawnerUnit != null)
                                {
                                    team = spawnerUnit.Team;
                                    ownUnit = spawnerUnit;
                                }
                                else
                                {
                                    team = rootUnit.Team;
                                    ownUnit = rootUnit;
                                }
                            }
                            else
                            {
                                team = rootUnit.Team;
                                ownUnit = rootUnit;
                            }
                        }
                        
                        // In this branch teamHolder stays null, so only team and ownUnit are
                        // written.
                        if (teamField != null)
                        {
                            teamField.SetValue(__instance, team);
                        }
                        
                        if (ownUnitField != null && ownUnit != null)
                        {
                            ownUnitField.SetValue(__instance, ownUnit);
                        }
                    }
                }
                
                // The prefix never blocks Explode; it only adjusts fields before the original
                // runs.
                return true; // 允许原始方法执行
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AddTargetableEffectExplosionTeamFix] Explosion_Explode_Prefix 执行失败: {ex.Message}\n{ex.StackTrace}");
                return true; // 出错时允许原始方法执行
            }
        }

        /// <summary>
        /// 补丁 Explosion.Start() - Postfix
        /// </summary>
        private static void PatchExplosionStart(Harmony harmony)
        {
            // Start must be public for this lookup. The Explode prefix also calls it directly,
            // which runs this postfix as well.
            MethodInfo? method = typeof(Explosion).GetMethod("Start",
                BindingFlags.Public | BindingFlags.Instance);
            if (method != null)
            {
                harmony.Patch(method,
                    postfix: new HarmonyMethod(typeof(AddTargetableEffectExplosionTeamFix).GetMethod(
                        nameof(Explosion_Start_Postfix), 
                        BindingFlags.Static | BindingFlags.NonPublic)));
                Debug.Log("[AddTargetableEffectExplosionTeamFix] 已补丁 Explosion.Start()");
            }
            else
            {
                Debug.LogWarning("[AddTargetableEffectExplosionTeamFix] 未找到 Explosion.Start() 方法");
            }
        }

        /// <summary>
        /// Explosion.Start Postfix - 在Start()执行后，如果teamHolder为空，从父级查找并补全
        /// </summary>
        private static void Explosion_Start_Postfix(Explosion __instance)
        {
            // Runs after the original Start, so it fills only a holder that is still null. A value
            // set by the DoEffect prefix or by Start itself is kept.
            try
            {
                FieldInfo? teamHolderField = typeof(Explosion).GetField("teamHolder", BindingFlags.NonPublic | BindingFlags.Instance);
                
                TeamHolder? teamHolder = teamHolderField?.GetValue(__instance) as TeamHolder;
                
                if (teamHolder == null)
                {
                    // 如果teamHolder为null，尝试从父级获取
                    teamHolder = __instance.GetComponentInParent<TeamHolder>();
                    if (teamHolder == null)
                    {
                        // The manual walk repeats the search from the direct parent upward and
                        // ends at the first TeamHolder or at the root.
                        Transform? parent = __instance.transform.parent;
                        while (parent != null && teamHolder == null)
                        {
                            teamHolder = parent.GetComponent<TeamHolder>();
                            if (teamHolder == null)
                            {
                                parent = parent.parent;
                            }
                        }
                    }
                    
                    // If no holder is found anywhere, the field stays null and the Explode prefix
                    // falls back to the root Unit.
                    if (teamHolderField != null && teamHolder != null)
                    {
                        teamHolderField.SetValue(__instance, teamHolder);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is only warned about, without a stack trace, and Start's own result
                // stands.
                Debug.LogWarning($"[AddTargetableEffectExplosionTeamFix] Explosion_Start_Postfix 执行失败: {ex.Message}");
            }
        }
    }
}
