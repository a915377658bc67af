/*
 * Skips TFBGames.SteamTabsAchievements.AdvanceAchievementProgress(string, int) for a fixed set of
 * achievement ids and lets every other id reach the original method. ApplyPatches finds the type
 * by name at runtime and the public instance overload by its exact parameter types. When either is
 * absent, or an exception occurs, it logs a warning and returns without patching.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Mod_Name
{
    /// <summary>
    /// 屏蔽 Steam 成就系统抛出的大量报错（TFBGames.SteamTabsAchievements.AdvanceAchievementProgress）。
    /// 问题：使用未在 Steamworks 注册的成就 ID（如 CLUBBER_KILL_UNIT、UNLOCKED_ALL_SECRET）时，
    /// Steamworks 的 GetAchievement 会返回 null，而代码会 NRE，导致刷屏。
    /// 通过前缀跳过不存在的成就 ID，从源头避免调用。
    /// </summary>
    internal static class SteamAchievementPatches
    {
        // 已知不存在于当前 Steamworks 定义中的成就 ID（会导致 NRE 刷屏），一律跳过
        private static readonly HashSet<string> s_knownMissingAchievementIds = new HashSet<string>(StringComparer.Ordinal)
        {
            "CLUBBER_KILL_UNIT",
            "UNLOCKED_ALL_SECRET",
            "UNLOCKED_ALL_LEGACY",
        };

        /// <summary>
        /// 为 TFBGames.SteamTabsAchievements.AdvanceAchievementProgress 应用前缀补丁。
        /// </summary>
        public static void ApplyPatches()
        {
            try
            {
                Type steamTabsType = HarmonyLib.AccessTools.TypeByName("TFBGames.SteamTabsAchievements");
                if (steamTabsType == null)
                {
                    Debug.LogWarning("[SteamAchievementPatches] 未找到 TFBGames.SteamTabsAchievements，跳过成就补丁");
                    return;
                }

                // Explicit parameter types select only the (string, int) overload; Harmony binds
                // prefix arguments by name, so the original's parameters must be named id and
                // progressAmount.
                var method = steamTabsType.GetMethod("AdvanceAchievementProgress", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string), typeof(int) }, null);
                if (method == null)
                {
                    Debug.LogWarning("[SteamAchievementPatches] 未找到 AdvanceAchievementProgress 方法");
                    return;
                }

                var harmony = new Harmony("Mod_Name.SteamAchievement");
                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(SteamAchievementPatches).GetMethod(nameof(AdvanceAchievementProgress_Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
                Debug.Log("[SteamAchievementPatches] 已补丁 AdvanceAchievementProgress（屏蔽不存在的成就报错）");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[SteamAchievementPatches] 应用补丁时出错（可忽略）: " + ex.Message);
            }
        }

        /// <summary>
        /// AdvanceAchievementProgress 的 Prefix：对已知不存在的成就 ID 直接 return false，避免进入会 NRE 的 SteamUserStats 调用。
        /// </summary>
        static bool AdvanceAchievementProgress_Prefix(string id, int progressAmount)
        {
            // Null or empty ids go straight to the original method without a set lookup.
            if (string.IsNullOrEmpty(id))
                return true;
            if (s_knownMissingAchievementIds.Contains(id))
                return false; // 已知不存在，跳过原方法
            return true;
        }
    }
}
