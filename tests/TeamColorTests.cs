/*
 * Exercises multi-team colours through the booted game: teams are added by pressing the team
 * menu's own buttons and units are placed with Harness.ClickAt. The tests then read back unit
 * materials, palette lookups, health-bar colours, coloured win text, team switching, the public
 * usage examples and achievement filtering. TickNewTeam and Remove bracket the placement tests, so
 * each ends with its units gone, the ticked team deleted and the menu closed. All tests share one
 * game, so registered colours and changed settings carry over to the next test unless it puts them
 * back.
 */
using System.Collections.Generic;
using System.Linq;
using Host;
using Landfall.TABC;
using Landfall.TABS;
using Landfall.TABS.WinConditions;
using Mod_Name;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MultiTeam.Tests
{
    // Issue 5: team colours and materials, team switching, the public team API and achievements.
    public class TeamColorTests
    {
        /// <summary>
        /// Expected colour of team 2 when nothing is registered for it, and the colour the usage
        /// example logs.
        /// </summary>
        private static readonly Color Green = new Color(0.2f, 0.8f, 0.2f, 1f);
        private static readonly Color Cyan = new Color(0f, 1f, 1f, 1f);
        /// <summary>
        /// A click at RedZone places a unit that keeps Red's material; a click at NoZone places one
        /// on the team ticked in the menu, as the first test asserts.
        /// </summary>
        private static readonly Vector3 RedZone = new Vector3(-10f, 0f, 0f);
        private static readonly Vector3 NoZone = new Vector3(0f, 0f, 0f);

        public TeamColorTests()
        {
            Game.Boot();
        }

        /// <summary>A player adds a team in the team menu (opened through its button) and ticks it for placement.</summary>
        private static Team TickNewTeam()
        {
            // Closing an open menu first means the button click below always starts from a closed
            // menu.
            if (TeamMenuUI.Instance != null && TeamMenuUI.Instance.IsOpen())
                TeamMenuUI.Instance.Close();
            Game.ButtonContainer.Find("MultiTeamOpenButton").GetComponent<Button>().onClick.Invoke();
            TeamMenuUI menu = TeamMenuUI.Instance;
            menu.transform.Find("AddTeamButton").GetComponent<Button>().onClick.Invoke();
            Object.FindObjectOfType<MaterialReplacerColorPicker>().transform.Find("ConfirmButton").GetComponent<Button>().onClick.Invoke();
            // The new team is taken as the last entry of the custom list once the colour picker is
            // confirmed; its row path uses the team's ToString, which is its number for extended
            // teams.
            Team team = menu.GetAllCustomTeams().Last().team;
            menu.transform.Find($"ScrollView/Viewport/Content/TeamItem_{team}/Toggle").GetComponent<Toggle>().isOn = true;
            return team;
        }

        /// <summary>Takes the units off the field, deletes the ticked team and closes the menu.</summary>
        private static void Remove(params Unit[] units)
        {
            // Units come off before the ticked team is deleted, and the frame step lets Unity
            // finish the deferred destroys so the next test starts without them.
            foreach (Unit unit in units)
                Game.Brush.RemoveUnitInternal(unit, unit.Team);
            TeamMenuUI.Instance.transform.Find("DeleteButton").GetComponent<Button>().onClick.Invoke();
            TeamMenuUI.Instance.Close();
            Frames.Step();
        }

        private static float Hue(Color color)
        {
            // Saturation and value are dropped, so the checks below compare only the tint's hue,
            // to three decimals.
            Color.RGBToHSV(color, out float hue, out _, out _);
            return hue;
        }

        [Fact]
        public void ExtendedTeamsGetHueShiftedCopiesOfTheRedMaterial()
        {
            Unit red = Harness.ClickAt(RedZone);
            Team team = TickNewTeam();
            MultiTeamPatches.RegisterTeamColor(team, Cyan);
            Unit unit = Harness.ClickAt(NoZone);
            Material material = unit.GetComponentInChildren<Renderer>().sharedMaterial;

            Assert.Equal(team, unit.Team);
            // The copy is named UnitRed_ plus the team number and keeps the red material's shader
            // and opaque render type while taking the team colour's hue.
            Assert.Equal($"UnitRed_{(int)team}", material.name);
            Assert.Same(Game.RedUnitMaterial.shader, material.shader);
            Assert.Equal(Hue(Cyan), Hue(material.color), 3);
            Assert.Equal("Opaque", material.GetTag("RenderType", false));
            Assert.Same(Game.RedUnitMaterial, red.GetComponentInChildren<Renderer>().sharedMaterial);
            // Without a registration, team 2 reads Green, an unknown team 77 reads magenta and Red
            // reads its own material colour.
            Assert.Equal(Green, Game.Palette.GetColor((Team)2));
            Assert.Equal(Color.magenta, Game.Palette.GetColor((Team)77));
            Assert.Equal(Game.RedUnitMaterial.color, Game.Palette.GetColor(Team.Red));
            Material palette2 = Game.Palette.GetMaterial((Team)2);
            Assert.Equal("UnitRed_2", palette2.name);
            Assert.Equal(Hue(Green), Hue(palette2.color), 3);
            // A second lookup returns the same instance, so copies are cached per team; Blue keeps
            // its base material.
            Assert.Same(palette2, Game.Palette.GetMaterial((Team)2));
            Assert.Same(Game.BlueUnitMaterial, Game.Palette.GetMaterial(Team.Blue));

            Remove(red, unit);
        }

        [Fact]
        public void GlowAndTransparencyUseTheStandardShaderAndAMissingBaseWarns()
        {
            Color purple = new Color(0.6f, 0.2f, 0.8f, 1f);
            // Alpha 0.5 with glow switches team 4 to the Standard shader in transparent mode, with
            // render queue 3000, _Mode 3 and emission in the team colour.
            MultiTeamPatches.RegisterTeamColor((Team)4, purple, 0.5f, 1f);
            Material glowing = Game.Palette.GetMaterial((Team)4);
            // A palette with neither base material returns null and logs a warning; with only Blue
            // set, the copy is made from Blue and named UnitBlue_4.
            var bare = new TeamColorPaletteData();
            Material none = null;
            string log = Harness.CaptureLog(() => none = bare.GetMaterial((Team)4));
            bare.m_materialBlue = Game.BlueUnitMaterial;
            Material fromBlue = bare.GetMaterial((Team)4);
            // Re-registering team 4 opaque and without glow yields a different material, as the
            // last assertion shows, so team 4 does not stay transparent for later tests.
            MultiTeamPatches.RegisterTeamColor((Team)4, purple, 1f, 0f);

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
            Unit red = Harness.ClickAt(RedZone);
            Team team = TickNewTeam();
            MultiTeamPatches.RegisterTeamColor(team, Cyan);
            Unit unit = Harness.ClickAt(NoZone);
            TABCUnitUI redUI = red.GetComponentInChildren<TABCUnitUI>();

            // The new team's bar takes cyan and Red's keeps redColor; win text opens with a hex
            // colour tag, #00FFFF for cyan.
            Assert.Equal(Cyan, unit.GetComponentInChildren<TABCUnitUI>().m_HealthBar.color);
            Assert.Equal(redUI.redColor, redUI.m_HealthBar.color);
            Assert.StartsWith("<color=#00FFFF>", new TimeLimitWinCondition { OwningTeam = team }.GetWinDescription());

            Remove(red, unit);
        }

        [Fact]
        public void WithoutTheFlipColoursSettingTheBarKeepsItsColourAndUnknownTeamsReadWhite()
        {
            GlobalSettingsHandler.SettingsInstance setting = Game.Settings.GetSettingsInstance("GAMEPLAY_FLIP_COLORS");
            // Removing the flip-colours setting for the placement leaves the bar at blueColor; the
            // setting is put back from its saved key and value before the assertions, so later
            // tests see it.
            Game.Settings.RemoveSetting(setting);
            TickNewTeam();
            Unit unit = Harness.ClickAt(NoZone);
            Game.Settings.AddSetting(setting.key, setting.currentValue);

            TABCUnitUI ui = unit.GetComponentInChildren<TABCUnitUI>();
            Assert.Equal(ui.blueColor, ui.m_HealthBar.color);
            // Team 77 has no colour, so its text is tagged white.
            Assert.StartsWith("<color=#FFFFFF>", new TimeLimitWinCondition { OwningTeam = (Team)77 }.GetWinDescription());

            Remove(unit);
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

            // Red flips to Blue and Blue to Red, while extended team 2 switches to Red even though
            // its other team is Blue.
            Assert.Equal(new[] { Team.Blue, Team.Red, Team.Red }, teams);
            Assert.Equal(Team.Blue, TeamUtlity.GetOtherTeam((Team)2));
            Assert.Equal(Team.Red, TeamUtlity.GetOtherTeam(Team.Blue));

            Object.Destroy(holder.gameObject);
            Frames.Step();
        }

        [Fact]
        public void UsageExamplesAndDynamicTeamsWorkThroughThePublicApi()
        {
            TeamHolder holder = new GameObject("Holder").AddComponent<TeamHolder>();
            // The examples report through the log, which is captured and searched; registering
            // team 90 twice keeps the second name, and unregistered team 91 reads Team_91.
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
                TeamEnumExtension.RegisterDynamicTeam((Team)90, "Ninety");
                TeamEnumExtension.RegisterDynamicTeam((Team)90, "Nonante");
            });

            Assert.Contains("创建队伍: Green", log);
            Assert.Contains($"队伍颜色: {Green}", log);
            Assert.Contains("7 是扩展队伍", log);
            Assert.Contains($"已注册自定义队伍 6 的颜色: {Cyan}", log);
            Assert.Equal(Cyan, MultiTeamPatches.GetTeamColor((Team)6));
            Assert.Contains("当前队伍: Red\n", log);
            Assert.Contains("当前队伍: 2, 下一个队伍: Blue", log);
            Assert.Contains("标准队伍数量: 2", log);
            Assert.Contains("手动定义队伍数量: 6", log);
            Assert.Contains("[TeamEnumExtension] 已更新动态队伍名称: Nonante (Team: 90)", log);
            Assert.Contains((Team)90, TeamEnumExtension.GetAllTeamsIncludingExtended());
            Assert.Equal("Nonante", TeamEnumExtension.GetTeamName((Team)90));
            Assert.Equal("Team_91", TeamEnumExtension.GetTeamName((Team)91));

            Object.Destroy(holder.gameObject);
            Frames.Step();
        }

        [Fact]
        public void MissingAchievementIdsNeverReachSteam()
        {
            List<KeyValuePair<string, int>> progressed = Game.Achievements.Progressed;
            int before = progressed.Count;
            // Progressed records what reaches the achievement call. The first three ids are
            // dropped and the last two pass, so the filter is case-sensitive: clubber_kill_unit
            // gets through where CLUBBER_KILL_UNIT does not.
            foreach (string id in new[] { "CLUBBER_KILL_UNIT", "UNLOCKED_ALL_SECRET", "UNLOCKED_ALL_LEGACY", "WIN_A_BATTLE", "clubber_kill_unit" })
                Game.Achievements.AdvanceAchievementProgress(id, 2);

            Assert.Equal(new[] { "WIN_A_BATTLE", "clubber_kill_unit" }, progressed.Skip(before).Select(p => p.Key));
        }
    }
}
