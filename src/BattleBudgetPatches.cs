/*
 * Harmony patches ensure that extended teams get an entry in BattleBudget's private m_teamBudgets
 * dictionary. A prefix on each team-keyed method (CanAfford, GetBudget, GetMaxBudget,
 * ReturnAmount, SpendAmount, IsInfinite, SetBudget(Team, int) and ResetBudget) calls
 * EnsureTeamExists, then lets the original run. EnsureTeamExists picks a wallet type from the
 * current game mode or from an existing wallet, seeds it with a starting budget and inserts it. A
 * postfix on SetBudget(int) then pushes the same budget, or 0 in campaign and sandbox cases, to
 * every extended team through SetBudget(Team, int), whose own prefix creates any missing wallet
 * first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using Landfall.TABS.Budget;
using Landfall.TABS.Budget.Wallets;
using Landfall.TABS;

namespace Mod_Name
{
    /// <summary>
    /// 战斗预算（BattleBudget）补丁
    /// 解决扩展队伍预算不同步的问题
    /// </summary>
    internal static class BattleBudgetPatches
    {
        /// <summary>
        /// 初始化并应用所有补丁
        /// </summary>
        public static void ApplyPatches()
        {
            // An exception stops the remaining patches; those already applied stay active and the
            // error is logged.
            try
            {
                Debug.Log("[BattleBudgetPatches] 正在应用BattleBudget补丁...");
                // This Harmony id differs from the one in AddTargetableEffectExplosionTeamFix, so
                // each set of patches is registered separately.
                var harmony = new Harmony("Mod_Name.BattleBudget");
                
                // 补丁BattleBudget.SetBudget方法，确保为所有扩展队伍同步预算
                var setBudgetMethod = typeof(BattleBudget).GetMethod("SetBudget", 
                    new Type[] { typeof(int) });
                // If the SetBudget(int) overload is missing, no postfix is added and nothing is
                // logged. The dictionary prefixes are still applied.
                if (setBudgetMethod != null)
                {
                    harmony.Patch(setBudgetMethod,
                        postfix: new HarmonyMethod(typeof(BattleBudgetPatches).GetMethod(nameof(BattleBudget_SetBudget_Postfix), 
                            BindingFlags.Static | BindingFlags.NonPublic)));
                }
                
                // 补丁所有访问Dictionary的方法，确保扩展队伍已初始化
                PatchDictionaryAccessMethods(harmony);
                
                Debug.Log("[BattleBudgetPatches] BattleBudget补丁应用完成！");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[BattleBudgetPatches] 应用补丁时发生错误: {ex.Message}\n{ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// 存储最后检测到的钱包类型，用于后续创建新钱包
        /// </summary>
        private static Type? s_lastWalletType = null;
        
        /// <summary>
        /// 补丁所有访问teamBudgets Dictionary的方法
        /// </summary>
        private static void PatchDictionaryAccessMethods(Harmony harmony)
        {
            // 补丁CanAfford(Team team, int price)
            var canAffordMethod = typeof(BattleBudget).GetMethod("CanAfford",
                new Type[] { typeof(Team), typeof(int) });
            // Each lookup names an exact parameter list. A method the game lacks is silently left
            // unpatched, and its original then runs without a wallet being ensured first.
            if (canAffordMethod != null)
            {
                harmony.Patch(canAffordMethod,
                    prefix: new HarmonyMethod(typeof(BattleBudgetPatches).GetMethod(nameof(BattleBudget_CanAfford_Prefix),
                        BindingFlags.Static | BindingFlags.NonPublic)));
            }
            
            // 补丁GetBudget(Team team)
            var getBudgetMethod = typeof(BattleBudget).GetMethod("GetBudget",
                new Type[] { typeof(Team) });
            if (getBudgetMethod != null)
            {
                harmony.Patch(getBudgetMethod,
                    prefix: new HarmonyMethod(typeof(BattleBudgetPatches).GetMethod(nameof(BattleBudget_GetBudget_Prefix),
                        BindingFlags.Static | BindingFlags.NonPublic)));
            }
            
            // 补丁GetMaxBudget(Team team)
            var getMaxBudgetMethod = typeof(BattleBudget).GetMethod("GetMaxBudget",
                new Type[] { typeof(Team) });
            if (getMaxBudgetMethod != null)
            {
                harmony.Patch(getMaxBudgetMethod,
                    prefix: new HarmonyMethod(typeof(BattleBudgetPatches).GetMethod(nameof(BattleBudget_GetMaxBudget_Prefix),
                        BindingFlags.Static | BindingFlags.NonPublic)));
            }
            
            // 补丁ReturnAmount(Team team, int amount)
            var returnAmountMethod = typeof(BattleBudget).GetMethod("ReturnAmount",
                new Type[] { typeof(Team), typeof(int) });
            if (returnAmountMethod != null)
            {
                harmony.Patch(returnAmountMethod,
                    prefix: new HarmonyMethod(typeof(BattleBudgetPatches).GetMethod(nameof(BattleBudget_ReturnAmount_Prefix),
                        BindingFlags.Static | BindingFlags.NonPublic)));
            }
            
            // 补丁SpendAmount(Team team, int amount)
            var spendAmountMethod = typeof(BattleBudget).GetMethod("SpendAmount",
                new Type[] { typeof(Team), typeof(int) });
            if (spendAmountMethod != null)
            {
                harmony.Patch(spendAmountMethod,
                    prefix: new HarmonyMethod(typeof(BattleBudgetPatches).GetMethod(nameof(BattleBudget_SpendAmount_Prefix),
                        BindingFlags.Static | BindingFlags.NonPublic)));
            }
            
            // 补丁IsInfinite(Team team)
            var isInfiniteMethod = typeof(BattleBudget).GetMethod("IsInfinite",
                new Type[] { typeof(Team) });
            if (isInfiniteMethod != null)
            {
                harmony.Patch(isInfiniteMethod,
                    prefix: new HarmonyMethod(typeof(BattleBudgetPatches).GetMethod(nameof(BattleBudget_IsInfinite_Prefix),
                        BindingFlags.Static | BindingFlags.NonPublic)));
            }
            
            // 补丁SetBudget(Team team, int budget)
            var setBudgetTeamMethod = typeof(BattleBudget).GetMethod("SetBudget",
                new Type[] { typeof(Team), typeof(int) });
            // The SetBudget(int) postfix invokes this same overload through reflection, so its
            // calls pass through this prefix too.
            if (setBudgetTeamMethod != null)
            {
                harmony.Patch(setBudgetTeamMethod,
                    prefix: new HarmonyMethod(typeof(BattleBudgetPatches).GetMethod(nameof(BattleBudget_SetBudgetTeam_Prefix),
                        BindingFlags.Static | BindingFlags.NonPublic)));
            }
            
            // 补丁ResetBudget(Team team)
            var resetBudgetMethod = typeof(BattleBudget).GetMethod("ResetBudget",
                new Type[] { typeof(Team) });
            if (resetBudgetMethod != null)
            {
                harmony.Patch(resetBudgetMethod,
                    prefix: new HarmonyMethod(typeof(BattleBudgetPatches).GetMethod(nameof(BattleBudget_ResetBudget_Prefix),
                        BindingFlags.Static | BindingFlags.NonPublic)));
            }
        }

        /// <summary>
        /// BattleBudget.SetBudget(int budget)的Postfix补丁
        /// 确保为所有扩展队伍同步预算
        /// </summary>
        private static void BattleBudget_SetBudget_Postfix(BattleBudget __instance, int budget)
        {
            // Both flags default to false, so if the checks below throw, every extended team gets
            // the passed budget.
            bool useInfiniteBudget = false;
            bool isSandboxMode = false;
            
            // 检查游戏模式类型
            try
            {
                var gameModeService = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();
                if (gameModeService != null && gameModeService.CurrentGameMode != null)
                {
                    // The mode is detected by comparing the type name string, so a differently
                    // named mode type, including a subclass, does not count as sandbox.
                    isSandboxMode = gameModeService.CurrentGameMode.GetType().Name == "SandboxGameMode";
                }
                
                // 检查预设队伍的钱包类型
                FieldInfo? teamBudgetsField = typeof(BattleBudget).GetField("m_teamBudgets", 
                    BindingFlags.NonPublic | BindingFlags.Instance);
                if (teamBudgetsField != null)
                {
                    object? teamBudgetsObj = teamBudgetsField.GetValue(__instance);
                    // The pattern match fails if the field holds a dictionary of another type,
                    // leaving useInfiniteBudget false.
                    if (teamBudgetsObj is Dictionary<Team, BaseWallet> teamBudgetsDict && teamBudgetsDict.Count > 0)
                    {
                        // 检查第一个钱包的类型
                        foreach (var wallet in teamBudgetsDict.Values)
                        {
                            // The loop does not stop at the first wallet. It breaks on the first
                            // non-null CampaignWallet, or on any non-null wallet in sandbox, so a
                            // single CampaignWallet anywhere is enough.
                            if (wallet != null)
                            {
                                string walletTypeName = wallet.GetType().Name;
                                if (walletTypeName == "CampaignWallet" || isSandboxMode)
                                {
                                    useInfiniteBudget = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[BattleBudgetPatches] 检查钱包类型时出错: {ex.Message}");
            }
            
            // 使用反射获取所有扩展队伍并设置预算
            // 设置前先通过EnsureTeamExists确保扩展队伍的钱包存在
            var allTeams = TeamEnumExtension.GetAllTeamsIncludingExtended();
            
            // Only teams for which IsExtendedTeam is true are touched; the base teams keep what
            // the original SetBudget(int) assigned.
            foreach (var team in allTeams)
            {
                if (team.IsExtendedTeam())
                {
                    // 确保钱包存在（如果不存在，EnsureTeamExists会自动创建）
                    EnsureTeamExists(__instance, team);
                    
                    // 在战役模式或Sandbox模式下，将预算设置为0（无限），保持与预设队伍一致
                    int teamBudget = useInfiniteBudget ? 0 : budget;
                    
                    // The overload is invoked through reflection, so its patched prefix runs and
                    // calls EnsureTeamExists again, which returns at once because the entry now
                    // exists.
                    var setBudgetTeamMethod = typeof(BattleBudget).GetMethod("SetBudget",
                        new Type[] { typeof(Team), typeof(int) });
                    if (setBudgetTeamMethod != null)
                    {
                        // Example: SetBudget(5000) outside sandbox with no CampaignWallet present
                        // gives each extended team 5000; in sandbox each gets 0.
                        setBudgetTeamMethod.Invoke(__instance, new object[] { team, teamBudget });
                        if (useInfiniteBudget)
                        {
                            string gameModeName = isSandboxMode ? "Sandbox模式" : "使用CampaignWallet";
                            Debug.Log($"[BattleBudgetPatches] {gameModeName}：为扩展队伍 {team.GetTeamName()} 设置无限预算（0）");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// BattleBudget.CanAfford(Team team, int price)的Prefix补丁
        /// 使用反射获取扩展队伍，确保teamBudgets字典有该键
        /// </summary>
        private static bool BattleBudget_CanAfford_Prefix(BattleBudget __instance, Team team, int price)
        {
            // Returning true always lets the original CanAfford run. The prefix only adds a
            // missing wallet so the dictionary holds an entry for an extended team, and every
            // prefix below follows the same pattern.
            if (team.IsExtendedTeam())
            {
                EnsureTeamExists(__instance, team);
            }
            return true;
        }
        
        /// <summary>
        /// BattleBudget.GetBudget(Team team)的Prefix补丁
        /// </summary>
        private static bool BattleBudget_GetBudget_Prefix(BattleBudget __instance, Team team)
        {
            // Base teams pass straight through; only an extended team may get a new wallet before
            // GetBudget runs.
            if (team.IsExtendedTeam())
            {
                EnsureTeamExists(__instance, team);
            }
            return true;
        }
        
        /// <summary>
        /// BattleBudget.GetMaxBudget(Team team)的Prefix补丁
        /// </summary>
        private static bool BattleBudget_GetMaxBudget_Prefix(BattleBudget __instance, Team team)
        {
            // Same guard for GetMaxBudget. A wallet created here already has its starting budget
            // set by EnsureTeamExists.
            if (team.IsExtendedTeam())
            {
                EnsureTeamExists(__instance, team);
            }
            return true;
        }
        
        /// <summary>
        /// BattleBudget.ReturnAmount(Team team, int amount)的Prefix补丁
        /// </summary>
        private static bool BattleBudget_ReturnAmount_Prefix(BattleBudget __instance, Team team, int amount)
        {
            // A wallet created here starts at the derived starting budget, and ReturnAmount then
            // runs against it.
            if (team.IsExtendedTeam())
            {
                EnsureTeamExists(__instance, team);
            }
            return true;
        }
        
        /// <summary>
        /// BattleBudget.SpendAmount(Team team, int amount)的Prefix补丁
        /// </summary>
        private static bool BattleBudget_SpendAmount_Prefix(BattleBudget __instance, Team team, int amount)
        {
            // SpendAmount on an untouched extended team runs against the wallet just created with
            // the starting budget.
            if (team.IsExtendedTeam())
            {
                EnsureTeamExists(__instance, team);
            }
            return true;
        }
        
        /// <summary>
        /// BattleBudget.IsInfinite(Team team)的Prefix补丁
        /// </summary>
        private static bool BattleBudget_IsInfinite_Prefix(BattleBudget __instance, Team team)
        {
            // IsInfinite runs only after the wallet exists, so for a new extended team the
            // wallet's type follows the current game mode.
            if (team.IsExtendedTeam())
            {
                EnsureTeamExists(__instance, team);
            }
            return true;
        }
        
        /// <summary>
        /// BattleBudget.SetBudget(Team team, int budget)的Prefix补丁
        /// </summary>
        private static bool BattleBudget_SetBudgetTeam_Prefix(BattleBudget __instance, Team team, int budget)
        {
            // When called from the SetBudget(int) postfix, the entry already exists, so this
            // returns right after the ContainsKey check.
            if (team.IsExtendedTeam())
            {
                EnsureTeamExists(__instance, team);
            }
            return true;
        }
        
        /// <summary>
        /// BattleBudget.ResetBudget(Team team)的Prefix补丁
        /// </summary>
        private static bool BattleBudget_ResetBudget_Prefix(BattleBudget __instance, Team team)
        {
            // ResetBudget also gets a wallet first, so an extended team that was never touched
            // still has an entry when the original runs.
            if (team.IsExtendedTeam())
            {
                EnsureTeamExists(__instance, team);
            }
            return true;
        }
        
        /// <summary>
        /// 确保扩展队伍在BattleBudget的teamBudgets字典中存在
        /// 使用反射直接修改Dictionary，因为我们无法直接扩展Team枚举
        /// </summary>
        private static void EnsureTeamExists(BattleBudget instance, Team team)
        {
            // 直接通过反射检查Dictionary，避免使用可能触发原始方法的公共方法
            FieldInfo? teamBudgetsField = typeof(BattleBudget).GetField("m_teamBudgets", 
                BindingFlags.NonPublic | BindingFlags.Instance);
            
            // The private field is looked up on every call. If it is missing, the method only
            // warns, and the caller's original runs without an entry.
            if (teamBudgetsField == null)
            {
                Debug.LogWarning($"[BattleBudgetPatches] 无法找到 m_teamBudgets 字段");
                return;
            }
            
            object? teamBudgetsObj = teamBudgetsField.GetValue(instance);
            // Both a null value and a dictionary of another type end here with a warning.
            if (teamBudgetsObj is not Dictionary<Team, BaseWallet> teamBudgets)
            {
                Debug.LogWarning($"[BattleBudgetPatches] teamBudgets 字典为 null");
                return;
            }
            
            // 如果已经存在，直接返回
            if (teamBudgets.ContainsKey(team))
            {
                // This early return makes every call after the first for a team a single lookup.
                return;
            }
            
            // 如果字典为空，说明钱包系统还未初始化，无法创建正确类型的钱包
            if (teamBudgets.Count == 0)
            {
                // With no existing wallets there is nothing to infer a type or budget from. The
                // caller's original runs without an entry, and a later call tries again.
                Debug.LogWarning($"[BattleBudgetPatches] 无法为扩展队伍 {team.GetTeamName()} 创建钱包：字典为空，可能尚未初始化");
                return;
            }
            
            // 直接获取游戏模式服务，检查是否为战役模式
            Type? walletType = null;
            try
            {
                // Campaign, sandbox, and local or online multiplayer modes map directly to a
                // wallet type by type name. Any other mode, or a failure here, leaves walletType
                // null for the inference below.
                var gameModeService = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();
                if (gameModeService != null && gameModeService.CurrentGameMode != null)
                {
                    Type gameModeType = gameModeService.CurrentGameMode.GetType();
                    if (gameModeType.Name == "CampaignGameMode")
                    {
                        // 战役模式，使用CampaignWallet
                        walletType = typeof(CampaignWallet);
                    }
                    else if (gameModeType.Name == "SandboxGameMode")
                    {
                        // Sandbox模式，使用SandboxWallet
                        walletType = typeof(SandboxWallet);
                    }
                    else if (gameModeType.Name == "LocalMultiplayerGameMode" || 
                             gameModeType.Name == "OnlineMultiplayerGameMode")
                    {
                        // 多人模式，使用LocalMultiplayerWallet
                        walletType = typeof(LocalMultiplayerWallet);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[BattleBudgetPatches] EnsureTeamExists: 检查游戏模式时出错: {ex.Message}");
            }
            
            // 如果没有确定游戏模式类型，从现有钱包中推断
            if (walletType == null)
            {
                BaseWallet? templateWallet = null;
                
                // The template is the first non-null wallet in the dictionary's enumeration order,
                // and s_lastWalletType is set from it and read again in the same call.
                foreach (var kvp in teamBudgets)
                {
                    if (kvp.Value != null)
                    {
                        templateWallet = kvp.Value;
                        // 记录找到的钱包类型，供后续使用（每次按当前钱包更新，换模式后不沿用旧类型）
                        s_lastWalletType = kvp.Value.GetType();
                        break;
                    }
                }
                
                // If every value is null there is no template, and the method returns without
                // inserting.
                if (templateWallet == null)
                {
                    Debug.LogWarning($"[BattleBudgetPatches] 无法为扩展队伍 {team.GetTeamName()} 创建钱包：找不到模板钱包");
                    return;
                }
                
                // 使用我们保存的钱包类型或从模板钱包获取
                walletType = s_lastWalletType ?? templateWallet.GetType();
                
                // 如果还是null，使用模板钱包的类型
                if (walletType == null)
                {
                    walletType = templateWallet.GetType();
                }
            }
            
            // 创建新钱包实例
            try
            {
                // Activator.CreateInstance needs a public parameterless constructor on the wallet
                // type. If it fails, the exception is caught below and nothing is inserted.
                BaseWallet newWallet = (BaseWallet)Activator.CreateInstance(walletType);
                newWallet.SetTeamOwner(team);
                
                // 检查钱包类型，CampaignWallet使用无限预算（0）
                bool isCampaignWallet = walletType.Name == "CampaignWallet";
                
                // 获取原始预算（从BattleBudget的originalBudget字段或使用模板钱包）
                FieldInfo? originalBudgetField = typeof(BattleBudget).GetField("m_originalBudget",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                // Example: with m_originalBudget 0 and a Red wallet at 3000, the start is 3000.
                // With Red at 0 and Blue at 2000, it is 2000. A CampaignWallet type overrides
                // either case with 0.
                int originalBudget = 0;
                if (originalBudgetField != null)
                {
                    // The unboxing cast throws if the field is not an int; the catch below then
                    // logs the failure and no wallet is inserted.
                    originalBudget = (int)originalBudgetField.GetValue(instance);
                }
                
                // 如果没有originalBudget，尝试从预设队伍获取
                if (originalBudget == 0 && teamBudgets.ContainsKey(Team.Red))
                {
                    originalBudget = teamBudgets[Team.Red].GetBudget();
                }
                if (originalBudget == 0 && teamBudgets.ContainsKey(Team.Blue))
                {
                    originalBudget = teamBudgets[Team.Blue].GetBudget();
                }
                
                // 使用CampaignWallet时，使用无限预算（0）
                if (isCampaignWallet)
                {
                    originalBudget = 0;
                    Debug.Log($"[BattleBudgetPatches] EnsureTeamExists: 使用CampaignWallet：为扩展队伍 {team.GetTeamName()} 设置无限预算（0）");
                }
                
                // 使用BaseWallet的公共方法设置预算
                newWallet.SetBudget(originalBudget);
                
                // 直接添加到Dictionary
                teamBudgets[team] = newWallet;
                
                // The wallet was added to the same dictionary object BattleBudget holds, so the
                // original method called after the prefix sees the new entry.
                Debug.Log($"[BattleBudgetPatches] 自动为扩展队伍 {team.GetTeamName()} 创建了钱包，类型: {walletType.Name}, 预算: {originalBudget}");
            }
            catch (Exception ex)
            {
                // A failed creation leaves the team absent, so the next prefix call for that team
                // tries again.
                Debug.LogError($"[BattleBudgetPatches] 创建钱包失败: {ex.Message}\n{ex.StackTrace}");
            }
        }
    }
}
