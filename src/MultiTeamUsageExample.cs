/*
 * Demonstrates how team values outside the enum's declared members are made by casting integers
 * from TeamEnumExtension to Team, and how those values are passed to the name, colour, validity
 * and colour-registration helpers. Each example is a static method that mostly just logs its
 * results to the Unity console. Examples share no state and need no particular call order; only
 * the fifth writes anything, to the holder it is given.
 */
using System;
using System.Linq;
using Landfall.TABS;
using Unity.Entities;
using UnityEngine;
using Mod_Name;

namespace Mod_Name
{
    /// <summary>
    /// 多队伍支持使用示例
    /// 
    /// 本文件展示了如何在代码中使用多队伍功能
    /// </summary>
    public static class MultiTeamUsageExample
    {
        /// <summary>
        /// 示例1: 创建一个使用扩展队伍的单位
        /// </summary>
        public static void Example1_CreateUnitWithExtendedTeam()
        {
            // 使用扩展队伍 (值2)
            int greenTeamValue = TeamEnumExtension.TeamGreen;
            
            // 方式1: 直接转换
            Team greenTeam = (Team)greenTeamValue;
            
            // 方式2: 使用扩展方法获取名称
            string teamName = greenTeam.GetTeamName();
            // The cast value is passed straight to the extension; C# lets any int sit in an enum
            // variable, so nothing is checked at the cast.
            Debug.Log($"创建队伍: {teamName}");
            
            // 方式3: 使用补丁方法获取颜色
            Color teamColor = MultiTeamPatches.GetTeamColor(greenTeam);
            Debug.Log($"队伍颜色: {teamColor}");
        }

        /// <summary>
        /// 示例2: 在游戏代码中切换队伍
        /// </summary>
        public static void Example2_SwitchBetweenTeams()
        {
            // 获取所有可用队伍
            Team[] allTeams = TeamEnumExtension.GetAllTeamsIncludingExtended();
            
            foreach (var team in allTeams)
            {
                string teamName = team.GetTeamName();
                Color color = MultiTeamPatches.GetTeamColor(team);
                Debug.Log($"队伍: {teamName}, 颜色: {color}");
            }
        }

        /// <summary>
        /// 示例3: 检查队伍是否是扩展队伍
        /// </summary>
        public static void Example3_CheckTeamType(Team team)
        {
            // IsExtendedTeam picks one of the two messages below; the IsValidTeam check after the
            // if/else is separate, so one team can log both kinds of line.
            if (team.IsExtendedTeam())
            {
                Debug.Log($"{team} 是扩展队伍");
            }
            else
            {
                Debug.Log($"{team} 是原始队伍（Red或Blue）");
            }
            
            // 或者使用补丁方法
            if (MultiTeamPatches.IsValidTeam(team))
            {
                Debug.Log($"{team} 是有效队伍");
            }
        }

        /// <summary>
        /// 示例4: 在自定义MOD中注册新队伍颜色
        /// </summary>
        public static void Example4_RegisterCustomTeamColor()
        {
            // 假设你的MOD添加了数值为 6 的新队伍
            int customTeamValue = 6;
            
            // 注册自定义颜色（可选）
            Color customColor = new Color(0f, 1f, 1f, 1f); // 青色
            // The int 6 is cast straight to Team, and the RGBA colour (0, 1, 1, 1) is full green
            // plus full blue, which is cyan.
            MultiTeamPatches.RegisterTeamColor((Team)customTeamValue, customColor);
            
            Debug.Log($"已注册自定义队伍 {customTeamValue} 的颜色: {customColor}");
        }
        
        /// <summary>
        /// 示例5: 在TeamHolder中使用扩展队伍
        /// </summary>
        public static void Example5_UseExtendedTeamInTeamHolder(TeamHolder teamHolder)
        {
            // A null holder ends the example before the field write and the SwitchTeam call.
            if (teamHolder == null) return;
            
            // 设置队伍为扩展队伍 (值2)
            teamHolder.team = (Team)TeamEnumExtension.TeamGreen;
            
            // SwitchTeam runs after the field is set, so it sees the extended value; the log then
            // shows whatever team is stored once it returns.
            teamHolder.SwitchTeam();
            
            Debug.Log($"当前队伍: {teamHolder.team}");
        }

        /// <summary>
        /// 示例6: TeamUtlity.GetOtherTeam的多队伍支持
        /// </summary>
        public static void Example6_GetOtherTeam()
        {
            Team currentTeam = Team.Red;
            // Red is a declared member, which makes this the baseline call; the second call below
            // passes a cast value to the same method.
            Team otherTeam = TeamUtlity.GetOtherTeam(currentTeam);
            Debug.Log($"当前队伍: {currentTeam}, 其他队伍: {otherTeam}");
            
            // 使用扩展队伍时
            Team greenTeam = (Team)TeamEnumExtension.TeamGreen;
            Team nextTeam = TeamUtlity.GetOtherTeam(greenTeam);
            Debug.Log($"当前队伍: {greenTeam}, 下一个队伍: {nextTeam}");
        }

        /// <summary>
        /// 示例7: 在Budget系统中使用扩展队伍
        /// </summary>
        public static void Example7_UseExtendedTeamInBudget()
        {
            Team extendedTeam = (Team)TeamEnumExtension.TeamGreen;
            
            Debug.Log($"使用扩展队伍进行预算操作: {extendedTeam}");
        }
        
        /// <summary>
        /// 示例8: 完整的多队伍循环演示
        /// </summary>
        public static void Example8_IterateAllTeams()
        {
            // 获取所有队伍（包括扩展）
            Team[] allTeams = TeamEnumExtension.GetAllTeamsIncludingExtended();
            
            foreach (var team in allTeams)
            {
                string teamName = team.GetTeamName();
                Color color = MultiTeamPatches.GetTeamColor(team);
                
                // Both the helper's name and the enum's own formatting are logged; for a value
                // with no declared member, enum ToString prints the number instead of a name.
                Debug.Log($"队伍: {teamName} ({team}), 颜色: {color}");
            }
            
            // 原始的标准枚举值
            Team[] standardTeams = System.Enum.GetValues(typeof(Team))
                .Cast<Team>()
                .ToArray();
            
            // Enum.GetValues returns only declared members, so cast values such as TeamGreen are
            // not counted here.
            Debug.Log($"标准队伍数量: {standardTeams.Length}");
            
            // 手动定义包含扩展队伍的数组
            Team[] manualTeams = new Team[] { 
                Team.Red, Team.Blue, 
                (Team)TeamEnumExtension.TeamGreen, (Team)TeamEnumExtension.TeamYellow, (Team)TeamEnumExtension.TeamPurple, (Team)TeamEnumExtension.TeamOrange 
            };
            
            // The manual array has six entries: the two declared teams plus four cast extension
            // values.
            Debug.Log($"手动定义队伍数量: {manualTeams.Length}");
        }
    }
}
