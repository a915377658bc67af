using System.Collections.Generic;
using System.Linq;
using Host;
using Landfall.TABC;
using Landfall.TABS;
using Landfall.TABS.WinConditions;
using Mod_Name;
using UnityEngine;
using Xunit;

namespace MultiTeam.Tests
{
    // Issue 5: team colours and materials, team switching, the public team API and achievements.
    public class TeamColorTests
    {
        private static readonly Color Green = new Color(0.2f, 0.8f, 0.2f, 1f);

        public TeamColorTests()
        {
            Game.Boot();
        }

        /// <summary>Calls a static method of the plug-in's internal classes (Mod_Name.{type}).</summary>
        private static object Plugin(string type, string method, params object[] args)
        {
            return typeof(MultiTeamUsageExample).Assembly.GetType("Mod_Name." + type).GetMethods()
                .First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(null, args);
        }

        /// <summary>Spawns a unit the way the game places a layout unit.</summary>
        private static Unit Spawn(Team team)
        {
            return Game.Brush.PlaceUnitInternal(Game.Farmer, team, new Vector3(0f, 0f, 40f), Quaternion.identity, false, null, false, false, 0);
        }

        private static void Destroy(params Object[] objects)
        {
            foreach (Object o in objects)
                Object.Destroy(o is Component c ? c.gameObject : o);
            Frames.Step();
        }

        private static float Hue(Color color)
        {
            Color.RGBToHSV(color, out float hue, out _, out _);
            return hue;
        }

        [Fact]
        public void ExtendedTeamsGetHueShiftedCopiesOfTheRedMaterial()
        {
            Color cyan = new Color(0f, 1f, 1f, 1f);
            Plugin("MultiTeamPatches", "RegisterTeamColor", (Team)6, cyan);
            Unit unit = Spawn((Team)6);
            Unit red = Spawn(Team.Red);
            Material material = unit.GetComponentInChildren<Renderer>().sharedMaterial;

            Assert.Equal("UnitRed_6", material.name);
            Assert.Same(Game.RedUnitMaterial.shader, material.shader);
            Assert.Equal(Hue(cyan), Hue(material.color), 3);
            Assert.Equal("Opaque", material.GetTag("RenderType", false));
            Assert.Same(Game.RedUnitMaterial, red.GetComponentInChildren<Renderer>().sharedMaterial);
            Assert.Equal(Green, Game.Palette.GetColor((Team)2));
            Assert.Equal(Color.magenta, Game.Palette.GetColor((Team)77));
            Assert.Equal(Game.RedUnitMaterial.color, Game.Palette.GetColor(Team.Red));
            Material palette2 = Game.Palette.GetMaterial((Team)2);
            Assert.Equal("UnitRed_2", palette2.name);
            Assert.Equal(Hue(Green), Hue(palette2.color), 3);
            Assert.Same(palette2, Game.Palette.GetMaterial((Team)2));
            Assert.Same(Game.BlueUnitMaterial, Game.Palette.GetMaterial(Team.Blue));

            Destroy(unit, red);
        }

        [Fact]
        public void GlowAndTransparencyUseTheStandardShaderAndAMissingBaseWarns()
        {
            Color purple = new Color(0.6f, 0.2f, 0.8f, 1f);
            Plugin("MultiTeamPatches", "RegisterTeamColor", (Team)4, purple, 0.5f, 1f);
            Material glowing = Game.Palette.GetMaterial((Team)4);
            var bare = new TeamColorPaletteData();
            Material none = null;
            string log = Harness.CaptureLog(() => none = bare.GetMaterial((Team)4));
            bare.m_materialBlue = Game.BlueUnitMaterial;
            Material fromBlue = bare.GetMaterial((Team)4);
            Plugin("MultiTeamPatches", "RegisterTeamColor", (Team)4, purple, 1f, 0f);

            Assert.Same(Shader.Find("Standard"), glowing.shader);
            Assert.Equal(0.5f, glowing.color.a);
            Assert.True(glowing.IsKeywordEnabled("_EMISSION"));
            Assert.Equal(purple, glowing.GetColor("_EmissionColor"));
            Assert.Equal(3000, glowing.renderQueue);
            Assert.Equal(3f, glowing.GetFloat("_Mode"));
            Assert.Equal("Transparent", glowing.GetTag("RenderType", false));
            Assert.Null(none);
            Assert.Contains("[Warning] [MultiTeamPatches] TeamColorPaletteData没有Red或Blue材质", log);
            Assert.Equal("UnitBlue_4", fromBlue.name);
            Assert.NotSame(glowing, Game.Palette.GetMaterial((Team)4));
        }

        [Fact]
        public void HealthBarAndColouredTextTakeTheTeamColour()
        {
            Unit green = Spawn((Team)2);
            Unit red = Spawn(Team.Red);
            var condition = new TimeLimitWinCondition { OwningTeam = (Team)2 };

            Assert.Equal(Green, green.GetComponentInChildren<TABCUnitUI>().m_HealthBar.color);
            Assert.Equal(red.GetComponentInChildren<TABCUnitUI>().redColor, red.GetComponentInChildren<TABCUnitUI>().m_HealthBar.color);
            Assert.StartsWith("<color=#33CC33>", condition.GetWinDescription());

            Destroy(green, red);
        }

        [Fact]
        public void WithoutTheFlipColoursSettingTheBarKeepsItsColourAndUnknownTeamsReadWhite()
        {
            GlobalSettingsHandler.SettingsInstance setting = Game.Settings.GetSettingsInstance("GAMEPLAY_FLIP_COLORS");
            Game.Settings.RemoveSetting(setting);
            Unit unit = Spawn((Team)2);
            Game.Settings.AddSetting(setting.key, setting.currentValue);
            var condition = new TimeLimitWinCondition { OwningTeam = (Team)77 };

            TABCUnitUI ui = unit.GetComponentInChildren<TABCUnitUI>();
            Assert.Equal(ui.blueColor, ui.m_HealthBar.color);
            Assert.StartsWith("<color=#FFFFFF>", condition.GetWinDescription());

            Destroy(unit);
        }

        [Fact]
        public void SwitchTeamAndGetOtherTeamStepThroughTheDeclaredTeams()
        {
            TeamHolder holder = new GameObject("Holder").AddComponent<TeamHolder>();
            var teams = new List<Team>();
            holder.team = Team.Red;
            holder.SwitchTeam();
            teams.Add(holder.team);
            holder.SwitchTeam();
            teams.Add(holder.team);
            holder.team = (Team)2;
            holder.SwitchTeam();
            teams.Add(holder.team);

            Assert.Equal(new[] { Team.Blue, Team.Red, Team.Red }, teams);
            Assert.Equal(Team.Blue, TeamUtlity.GetOtherTeam((Team)2));
            Assert.Equal(Team.Red, TeamUtlity.GetOtherTeam(Team.Blue));

            Destroy(holder);
        }

        [Fact]
        public void UsageExamplesAndDynamicTeamsWorkThroughThePublicApi()
        {
            TeamHolder holder = new GameObject("Holder").AddComponent<TeamHolder>();
            string log = Harness.CaptureLog(() =>
            {
                MultiTeamUsageExample.Example1_CreateUnitWithExtendedTeam();
                MultiTeamUsageExample.Example2_SwitchBetweenTeams();
                MultiTeamUsageExample.Example3_CheckTeamType((Team)7);
                MultiTeamUsageExample.Example4_RegisterCustomTeamColor();
                MultiTeamUsageExample.Example5_UseExtendedTeamInTeamHolder(holder);
                MultiTeamUsageExample.Example6_GetOtherTeam();
                MultiTeamUsageExample.Example7_UseExtendedTeamInBudget();
                MultiTeamUsageExample.Example8_IterateAllTeams();
                Plugin("TeamEnumExtension", "RegisterDynamicTeam", (Team)90, "Ninety");
                Plugin("TeamEnumExtension", "RegisterDynamicTeam", (Team)90, "Nonante");
            });

            Assert.Contains("创建队伍: Green", log);
            Assert.Contains($"队伍颜色: {Green}", log);
            Assert.Contains("7 是扩展队伍", log);
            Assert.Contains($"已注册自定义队伍 6 的颜色: {new Color(0f, 1f, 1f, 1f)}", log);
            Assert.Equal(new Color(0f, 1f, 1f, 1f), Plugin("MultiTeamPatches", "GetTeamColor", (Team)6));
            Assert.Contains("当前队伍: Red\n", log);
            Assert.Contains("当前队伍: 2, 下一个队伍: Blue", log);
            Assert.Contains("标准队伍数量: 2", log);
            Assert.Contains("手动定义队伍数量: 6", log);
            Assert.Contains("[TeamEnumExtension] 已更新动态队伍名称: Nonante (Team: 90)", log);
            Assert.Contains((Team)90, (Team[])Plugin("TeamEnumExtension", "GetAllTeamsIncludingExtended"));
            Assert.Equal("Nonante", Plugin("TeamEnumExtension", "GetTeamName", (Team)90));
            Assert.Equal("Team_91", Plugin("TeamEnumExtension", "GetTeamName", (Team)91));

            Destroy(holder);
        }

        [Fact]
        public void MissingAchievementIdsNeverReachSteam()
        {
            List<KeyValuePair<string, int>> progressed = Game.Achievements.Progressed;
            int before = progressed.Count;
            foreach (string id in new[] { "CLUBBER_KILL_UNIT", "UNLOCKED_ALL_SECRET", "UNLOCKED_ALL_LEGACY", "WIN_A_BATTLE", "clubber_kill_unit" })
                Game.Achievements.AdvanceAchievementProgress(id, 2);

            Assert.Equal(new[] { "WIN_A_BATTLE", "clubber_kill_unit" }, progressed.Skip(before).Select(p => p.Key));
        }
    }
}
