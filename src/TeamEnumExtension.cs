/*
 * Lets the game's Team enum carry more teams as integers cast to Team. Fixed values 2 to 5 take
 * names from a six-entry table, and Initialize registers their colors with MultiTeamPatches.
 * RegisterDynamicTeam adds further teams at runtime to a static set and name map. Nothing here
 * removes them, so the set only grows. GetAllTeamsIncludingExtended builds the fixed teams plus
 * the dynamic ones into an array that stays cached until a newly added dynamic team clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;

namespace Mod_Name
{
    /// <summary>
    /// Team枚举扩展管理器。
    /// 说明：
    /// 1) 原生 Team 枚举只定义了 Red=0、Blue=1；
    /// 2) 其它队伍（Green、Yellow、Purple、Orange 以及动态注册的队伍）以整数值强制转换为 Team 使用；
    /// 3) 负责注册扩展队伍颜色、提供队伍名称以及管理动态队伍。
    /// </summary>
    internal static class TeamEnumExtension
    {
        // 固定映射：Team.Red = 0, Team.Blue = 1
        public const int TeamGreen = 2;
        public const int TeamYellow = 3;
        public const int TeamPurple = 4;
        public const int TeamOrange = 5;

        /// <summary>自由混战（FFA）占位队伍，见 TeamMenuUI.FFA_PLACEHOLDER_TEAM_ID。</summary>
        public const Team FFA_TEAM = (Team)TeamMenuUI.FFA_PLACEHOLDER_TEAM_ID;

        /// <summary>
        /// 初始化队伍扩展
        /// </summary>
        public static void Initialize()
        {
            Debug.Log("[TeamEnumExtension] 初始化Team枚举扩展...");
            
            // 扫描Team枚举，找到所有可用的值
            var allTeamValues = Enum.GetValues(typeof(Team)).Cast<Team>().ToArray();
            Debug.Log($"[TeamEnumExtension] 当前Team枚举值: {string.Join(", ", allTeamValues)}");

            // 为 Mod 扩展队伍（通过新 UI 添加）注册动态颜色
            MultiTeamPatches.RegisterTeamColor((Team)TeamGreen,   new Color(0.2f, 0.8f, 0.2f, 1f));
            MultiTeamPatches.RegisterTeamColor((Team)TeamYellow,  new Color(1.0f, 0.9f, 0.2f, 1f));
            MultiTeamPatches.RegisterTeamColor((Team)TeamPurple,  new Color(0.6f, 0.2f, 0.8f, 1f));
            MultiTeamPatches.RegisterTeamColor((Team)TeamOrange,  new Color(1.0f, 0.5f, 0.2f, 1f));

            Debug.Log("[TeamEnumExtension] Team枚举扩展初始化完成");
        }

        /// <summary>
        /// 将整数值转换为Team枚举（用于扩展的队伍值）
        /// </summary>
        public static Team IntToTeam(int value)
        {
            // Lookup order is declared enum value, then the name-table range 0 to 5 or a
            // registered dynamic team, then Red; for example 4 returns the Purple value, while 9
            // with no dynamic team 9 logs a warning and returns Red.
            if (Enum.IsDefined(typeof(Team), value))
            {
                return (Team)value;
            }

            // 对于未定义的值，尝试直接转换（可能是自定义扩展的队伍）
            if ((value >= 0 && value < TeamNames.Length) || s_dynamicTeams.Contains((Team)value))
            {
                // Values 2 to 5 are not defined in Team but are still valid, because TeamNames
                // covers 0 to 5; so is any value registered through RegisterDynamicTeam.
                return (Team)value;
            }

            // Any other value becomes Red.
            Debug.LogWarning($"[TeamEnumExtension] 无效的队伍值: {value}，返回Red");
            return Team.Red;
        }

        /// <summary>
        /// 获取队伍名称（支持扩展队伍）
        /// </summary>
        public static string GetTeamName(this Team team)
        {
            // The table is checked first, so a dynamic team whose value lies between 0 and 5 still
            // gets the table name; a value in neither place becomes Team_ plus its number, e.g.
            // Team_9.
            int index = (int)team;
            if (index >= 0 && index < TeamNames.Length)
            {
                return TeamNames[index];
            }

            // 检查动态队伍
            if (s_dynamicTeamNames.ContainsKey(team))
            {
                return s_dynamicTeamNames[team];
            }

            // 对于未定义的队伍，使用默认命名
            return $"Team_{index}";
        }

        /// <summary>
        /// 判断是否为扩展队伍（非Red/Blue）
        /// </summary>
        public static bool IsExtendedTeam(this Team team)
        {
            // Any value other than Red and Blue counts, whether or not it was ever registered.
            return team != Team.Red && team != Team.Blue;
        }

        /// <summary>
        /// 获取所有队伍（包括扩展队伍）
        /// 注意：由于Team是枚举，扩展队伍通过整数值强制转换得到
        /// </summary>
        public static Team[] GetAllTeamsIncludingExtended()
        {
            // 使用缓存避免每帧重复构建队伍列表
            if (s_cachedAllTeams != null)
            {
                return s_cachedAllTeams;
            }

            // Order is Red, Blue, the values 2 to 5, then the dynamic teams in HashSet enumeration
            // order, which need not match registration order.
            var teams = new List<Team>
            {
                Team.Red,
                Team.Blue,
                (Team)TeamGreen,
                (Team)TeamYellow,
                (Team)TeamPurple,
                (Team)TeamOrange
            };

            // 添加动态注册的队伍
            teams.AddRange(s_dynamicTeams);

            // The cached array itself is handed to every caller, so callers should treat it as
            // read-only until the cache is cleared.
            s_cachedAllTeams = teams.ToArray();
            return s_cachedAllTeams;
        }

        /// <summary>
        /// 清除队伍缓存，使下次调用 GetAllTeamsIncludingExtended() 时重新计算
        /// 注意：仅在需要强制刷新时调用，正常情况下缓存会自动工作
        /// </summary>
        public static void ClearCachedTeams()
        {
            s_cachedAllTeams = null;
        }

        /// <summary>
        /// 注册一个新的动态队伍
        /// </summary>
        public static void RegisterDynamicTeam(Team team, string teamName)
        {
            // Re-registering an existing team only replaces its name and keeps the cached list.
            bool isNewTeam = !s_dynamicTeams.Contains(team);
            
            if (isNewTeam)
            {
                s_dynamicTeams.Add(team);
                s_dynamicTeamNames[team] = teamName;
                Debug.Log($"[TeamEnumExtension] 已注册动态队伍: {teamName} (Team: {team})");
            }
            else
            {
                s_dynamicTeamNames[team] = teamName;
                Debug.Log($"[TeamEnumExtension] 已更新动态队伍名称: {teamName} (Team: {team})");
            }

            // 仅当队伍列表真正改变时才清除缓存
            if (isNewTeam)
            {
                ClearCachedTeams();
            }
        }

        /// <summary>
        /// 检查是否是动态队伍
        /// </summary>
        public static bool IsDynamicTeam(Team team)
        {
            return s_dynamicTeams.Contains(team);
        }

        /// <summary>
        /// 获取所有动态队伍
        /// </summary>
        public static Team[] GetDynamicTeams()
        {
            // ToArray returns a new copy each call, so callers may change it without affecting the
            // set.
            return s_dynamicTeams.ToArray();
        }

        // 动态队伍存储
        private static HashSet<Team> s_dynamicTeams = new HashSet<Team>();
        /// <summary>
        /// Every team in the set has a name entry here, since RegisterDynamicTeam writes both
        /// together.
        /// </summary>
        private static Dictionary<Team, string> s_dynamicTeamNames = new Dictionary<Team, string>();
        private static Team[] s_cachedAllTeams = null;

        // 内部队伍名称数组
        private static readonly string[] TeamNames = new string[]
        {
            "Red",      // 0
            "Blue",     // 1
            "Green",    // 2
            "Yellow",   // 3
            "Purple",   // 4
            "Orange"    // 5
        };
    }
}
