/*
 * Checks that custom levels keep teams beyond Red and Blue through save, overwrite, load, play and
 * edit, driving the game through the Host harness. Most tests start with SaveThreeTeams, which
 * adds a team through the team menu, gives Red, Blue and that team one archer each plus a time
 * limit, and saves the level. Load then reads the file back the way the game does. The m_team
 * field carries the added team to Dispose, which runs after every test. Dispose resets the level,
 * game mode and layouts, removes the team's win conditions and menu row, and deletes the layout
 * folder so no level file outlives a test.
 */
using System;
using System.IO;
using System.Linq;
using Host;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.WinConditions;
using Landfall.TABS.Workshop;
using Mod_Name;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Landfall.TABS.UnitPlacement;
using LayoutUnit = Landfall.TABS.Workshop.TABSCampaignLevelAsset.TABSLayoutUnit;

namespace MultiTeam.Tests
{
    /// <summary>Custom levels keep their extra teams (issue 10): save, overwrite, load, play and edit.</summary>
    public class CampaignTests : IDisposable
    {
        /// <summary>
        /// The colour, alpha and emission the picker is set to in AddTeam; the save and load tests
        /// compare the file and the restored team against these values.
        /// </summary>
        private static readonly Color TeamColour = new Color(0.1f, 0.6f, 0.9f);
        private const float TeamAlpha = 0.5f;
        private const float TeamEmission = 1.5f;

        /// <summary>
        /// Set by AddTeam to the newest menu team. While it is null, Dispose skips the
        /// win-condition and menu-row cleanup.
        /// </summary>
        private TeamMenuUI.CustomTeamData m_team;

        public CampaignTests()
        {
            // xUnit makes a new instance per test, so the game is booted before every test.
            Game.Boot();
        }

        /// <summary>Back to a sandbox in placement with no layouts, no level being played, no level files.</summary>
        public void Dispose()
        {
            // Clears the level being played so the next test does not start inside it.
            CampaignPlayerDataHolder.SetCurrentLevel(null);
            // Tests that switched to CampaignGameMode get the sandbox back, with one frame step
            // after the switch, as the tests do after every UseGameMode.
            if (!(Game.GameMode is SandboxGameMode))
            {
                Game.UseGameMode<SandboxGameMode>();
                Frames.Step();
            }
            // Layouts are cleared before returning to placement, so no saved unit is laid out
            // again.
            Layouts.ClearAllTeamLayouts();
            Game.ReturnToPlacement();
            if (m_team != null)
            {
                // Removes the time limit SaveThreeTeams added, then the team's row, so the next
                // test starts without this team.
                Game.GameMode.WinConditionPropagator.ClearWinConditionsForTeam(m_team.team);
                DropMenuRow(m_team.team);
            }
            // Deleting the whole folder removes every level file and .multiteam file the test
            // wrote.
            if (Directory.Exists(CustomContentFilePaths.FilePathLayout))
                Directory.Delete(CustomContentFilePaths.FilePathLayout, true);
        }

        private static TeamMenuUI Menu => TeamMenuUI.Instance;

        private static TeamLayouts Layouts => Game.GameMode.TeamLayouts;

        /// <summary>A team added through the team menu: Add Team, the colour in the picker, Confirm.</summary>
        private Team AddTeam()
        {
            Menu.Show();
            Menu.transform.Find("AddTeamButton").GetComponent<Button>().onClick.Invoke();
            MaterialReplacerColorPicker picker = UnityEngine.Object.FindObjectOfType<MaterialReplacerColorPicker>();
            picker.SetColor(TeamColour, TeamAlpha, TeamEmission);
            picker.transform.Find("ConfirmButton").GetComponent<Button>().onClick.Invoke();
            Menu.Close();
            // Kept in m_team so Dispose can remove the team afterwards.
            m_team = Menu.GetAllCustomTeams().Last();
            return m_team.team;
        }

        private static void DropMenuRow(Team team)
        {
            // A team without a row is skipped, so ForgetTeam and then Dispose can both call this
            // for the same team.
            if (!Menu.GetAllCustomTeams().Any(t => t.team == team))
                return;
            Menu.Show();
            // Ticking the row's toggle selects the team that Delete then removes.
            Menu.transform.Find($"ScrollView/Viewport/Content/TeamItem_{team}/Toggle").GetComponent<Toggle>().isOn = true;
            Menu.transform.Find("DeleteButton").GetComponent<Button>().onClick.Invoke();
            Menu.Close();
            // The row object goes at the end of the frame.
            Frames.Step();
        }

        private static LayoutUnit NewUnit(float x)
        {
            // One archer at (x, 0, 5) facing 90 degrees with a fresh GUID. Tests tell units apart
            // by x and by that GUID.
            return new LayoutUnit
            {
                m_unitBlueprint = Game.Archer,
                m_position = new Vector3(x, 0f, 5f),
                Rotation = 90f,
                RuntimeReference = new RuntimeReference(Guid.NewGuid())
            };
        }

        private static TABSCampaignLevelAsset Save(string name)
        {
            // done stays null unless the callback runs during SaveLayout. Assert.True on a null
            // bool? fails, so the assertion catches both a failed save and a callback that never
            // came.
            bool? done = null;
            TABSCampaignLevelAsset asset = CampaignHandler.SaveLayout(name, new SaveCampaignSettings(), false, default(DatabaseID), null, ok => done = ok);
            Assert.True(done);
            return asset;
        }

        /// <summary>Red, Blue and a menu team with a unit each, a time limit for the menu team; saved as a new level.</summary>
        private TABSCampaignLevelAsset SaveThreeTeams(out LayoutUnit teamUnit)
        {
            Team team = AddTeam();
            teamUnit = NewUnit(3f);
            Layouts.SetTeamLayout(Team.Red, new[] { NewUnit(1f) });
            Layouts.SetTeamLayout(Team.Blue, new[] { NewUnit(2f) });
            Layouts.SetTeamLayout(team, new[] { teamUnit });
            // The 42-second limit is what the load test later finds in the level's win evaluators.
            Game.GameMode.WinConditionPropagator.AddWinCondition(team, new TimeLimitWinCondition { SecondsToSurvive = 42f });
            return Save("Three teams");
        }

        private static CampaignLevel ReadFile(string path)
        {
            // Stays null unless GetLoadedLayoutFromDisk calls back before returning.
            CampaignLevel level = null;
            CampaignHandler.GetLoadedLayoutFromDisk(path, l => level = l);
            return level;
        }

        /// <summary>Reads a level file back as the game does: from disk, then into an asset.</summary>
        private static TABSCampaignLevelAsset Load(string path)
        {
            ContentDatabase content = ContentDatabase.Instance();
            return TABSCampaignLevelAsset.DeserializeCampaignLevel(ReadFile(path), path, content.LandfallContentDatabase, content.UserContentDatabase);
        }

        /// <summary>The team's name, colour and menu row as another session left them: renamed, black, gone.</summary>
        private static void ForgetTeam(Team team)
        {
            // Black with alpha 1 and emission 0, the name "Renamed", and no row. Any test that
            // passes after this shows that loading restored all three from the file.
            MultiTeamPatches.RegisterTeamColor(team, Color.black, 1f, 0f);
            TeamEnumExtension.RegisterDynamicTeam(team, "Renamed");
            DropMenuRow(team);
        }

        private static void AssertSavedUnit(LayoutUnit expected, Team team)
        {
            // Single fails unless the team has exactly one unit, so a load that lays the unit out
            // twice also fails.
            LayoutUnit actual = Layouts.GetTeamLayout(team).Single();
            Assert.Same(Game.Archer, actual.m_unitBlueprint);
            // Only x is compared for position, because NewUnit varies nothing else.
            Assert.Equal(expected.m_position.x, actual.m_position.x);
            Assert.Equal(expected.RuntimeReference.Guid, actual.RuntimeReference.Guid);
        }

        [Fact]
        public void SaveWritesEveryTeamAndTheWinConditionsIntoTheLevelFile()
        {
            TABSCampaignLevelAsset asset = SaveThreeTeams(out LayoutUnit teamUnit);

            // The plug-in keeps its data inside the IconPath string. The real icon path sits
            // between <MULTITEAM_DATA> and </MULTITEAM_ICON_PATH>, followed by JSON, then the
            // <MULTITEAM_WINCOND>B64: section, with </MULTITEAM_DATA> closing it.
            string iconPath = ReadFile(asset.FilePath).IconPath;
            string head = $"<MULTITEAM_DATA>{asset.IconPath}</MULTITEAM_ICON_PATH>";
            Assert.StartsWith(head, iconPath);
            int winCond = iconPath.IndexOf("<MULTITEAM_WINCOND>B64:", StringComparison.Ordinal);
            Assert.EndsWith("</MULTITEAM_WINCOND></MULTITEAM_DATA>", iconPath);
            // The JSON is the text between the head and the win-condition tag. For example, with a
            // head of 40 characters and winCond at 500, it is Substring(40, 460).
            JArray teams = (JArray)JObject.Parse(iconPath.Substring(head.Length, winCond - head.Length))["ExtendedTeamUnitsArray"];
            // The sorted team IDs must be exactly 0, 1 and the added team's ID, with no others.
            Assert.Equal(new[] { 0, 1, (int)m_team.team }, teams.Select(t => (int)t["TeamID"]).OrderBy(i => i));
            JToken saved = teams.Single(t => (int)t["TeamID"] == (int)m_team.team);
            Assert.Equal(m_team.name, (string)saved["TeamName"]);
            // Each stored value is rounded to two places before comparing, so a stored 0.6000001
            // still matches the expected 0.6.
            Assert.Equal(new[] { TeamColour.r, TeamColour.g, TeamColour.b, TeamAlpha, TeamEmission },
                new[] { "ColorR", "ColorG", "ColorB", "Alpha", "Emission" }.Select(key => (float)Math.Round((float)saved[key], 2)));
            JToken unit = saved["Units"].Single();
            // A unit is stored by its blueprint's database ID, its x position and its runtime GUID
            // as a string.
            Assert.Equal(Game.Archer.Entity.GUID.m_ID, (int)unit["UnitBlueprintID"]);
            Assert.Equal(3f, (float)unit["PositionX"]);
            Assert.Equal(teamUnit.RuntimeReference.Guid.ToString(), (string)unit["RuntimeRefGuid"]);
        }

        [Fact]
        public void OverwriteAlsoWritesTheSidecarFile()
        {
            // Loading the saved file gives the asset, with its FilePath, that the overwrite below
            // works on.
            TABSCampaignLevelAsset asset = Load(SaveThreeTeams(out _).FilePath);

            bool? done = null;
            // CaptureLog collects everything logged during the overwrite, so the sidecar message
            // can be checked.
            string log = Harness.CaptureLog(() => CampaignHandler.OverwriteLayout(asset, ok => done = ok));

            Assert.True(done);
            // The overwrite must also write a file whose path is the level's path with .multiteam
            // appended.
            Assert.True(File.Exists(asset.FilePath + ".multiteam"));
            // The logged message must name that same sidecar path.
            Assert.Contains("已保存扩展数据到: " + asset.FilePath + ".multiteam", log);
        }

        [Fact]
        public void EditingAgainAfterAnOverwriteLaysOutTheSavedEdit()
        {
            TABSCampaignLevelAsset asset = Load(SaveThreeTeams(out _).FilePath);
            Team team = m_team.team;
            // Loads and applies the level, then places a second archer for the team at x 4.
            CampaignHandler.LoadLevel(asset, false);
            CampaignHandler.ApplySceneData(asset, false);
            Game.Brush.PlaceUnitInternal(Game.Archer, team, new Vector3(4f, 0f, 5f), Quaternion.identity, true, null, false, false, 0);

            // Overwrites, clears the board and loads again. Two units in the team's layout means
            // the overwrite kept the placed unit alongside the saved one.
            CampaignHandler.OverwriteLayout(asset, null);
            Layouts.ClearAllTeamLayouts();
            CampaignHandler.LoadLevel(asset, false);
            CampaignHandler.ApplySceneData(asset, false);

            Assert.Equal(2, Layouts.GetTeamLayout(team).Count);
        }

        [Fact]
        public void LoadRestoresTheIconPathTeamAndWinConditions()
        {
            TABSCampaignLevelAsset saved = SaveThreeTeams(out _);
            Team team = m_team.team;
            // After ForgetTeam the team is renamed, black and without a row, so each assertion
            // below checks something that loading restored.
            ForgetTeam(team);

            TABSCampaignLevelAsset asset = null;
            string log = Harness.CaptureLog(() => asset = Load(saved.FilePath));

            // Parsing the block must log no error.
            Assert.DoesNotContain("[Error]", log);
            // The loaded asset's IconPath must come back as the plain icon path, with the plug-in
            // block removed.
            Assert.Equal(saved.IconPath, asset.IconPath);
            Assert.Equal(m_team.name, team.GetTeamName());
            // Only blue is checked for colour, to two places. It is 0.9 in TeamColour and 0 in the
            // black that ForgetTeam set, so it tells the two apart.
            Assert.Equal(TeamColour.b, MultiTeamPatches.GetTeamColor(team).b, 2);
            Assert.Equal(TeamAlpha, MultiTeamPatches.GetTeamAlpha(team), 2);
            Assert.Equal(TeamEmission, MultiTeamPatches.GetTeamEmission(team), 2);
            Assert.Contains(Menu.GetAllCustomTeams(), t => t.team == team && t.name == m_team.name);
            // The time limit must reappear in the scene settings, in the one evaluator for this
            // team, as its only condition.
            WinConditionEvaluator evaluator = asset.SceneSettings.WinEvaluators.Select(e => e.ToEvaluator()).Single(e => e.Team == team);
            Assert.Equal(42f, ((TimeLimitWinCondition)evaluator.GetWinConditions().Single()).SecondsToSurvive);
        }

        [Fact]
        public void PlayAndEditPutTheSavedTeamUnitsIntoTheBattle()
        {
            TABSCampaignLevelAsset saved = SaveThreeTeams(out LayoutUnit teamUnit);
            Team team = m_team.team;
            TABSCampaignLevelAsset asset = Load(saved.FilePath);
            // Switches to campaign mode, as playing a level does.
            Game.UseGameMode<CampaignGameMode>();
            Frames.Step();

            // LoadLevel with true must lay out the team's saved unit.
            CampaignHandler.LoadLevel(asset, true);
            AssertSavedUnit(teamUnit, team);
            // ApplySceneData runs once for play (true) and once for edit (false). The team's
            // layout is emptied before each run, so the unit must come from the asset each time.
            foreach (bool campaign in new[] { true, false })
            {
                Layouts.ClearTeamLayout(team, false);
                CampaignHandler.ApplySceneData(asset, campaign);
                AssertSavedUnit(teamUnit, team);
            }
            // With the layout emptied again, returning to placement must still bring the saved
            // unit back.
            Layouts.ClearTeamLayout(team, false);
            Game.ReturnToPlacement();
            AssertSavedUnit(teamUnit, team);

            // The battle must start, and the team must have exactly one unit in it.
            Assert.True(Game.StartBattle());
            Assert.Single(Game.TeamSystem.GetTeamUnits(team));
        }

        [Fact]
        public void LoadingALevelOfRedAloneLeavesRedListedOnceAndTheBattleUnstartable()
        {
            Layouts.SetTeamLayout(Team.Red, new[] { NewUnit(1f) });
            // A level with units for Red only is saved, read back and loaded.
            CampaignHandler.LoadLevel(Load(Save("Red alone").FilePath), false);

            Team[] teams = TeamEnumExtension.GetAllTeamsIncludingExtended();
            // The extended team list must hold Red once and Blue once, with nothing from the file
            // duplicating them, and StartBattle must refuse.
            Assert.Single(teams, t => t == Team.Red);
            Assert.Single(teams, t => t == Team.Blue);
            Assert.False(Game.StartBattle());
        }

        [Fact]
        public void LevelFilesWithoutTheBlockLoadFromThemselvesOrTheSidecar()
        {
            // No team has units, so the plug-in adds nothing to the file.
            TABSCampaignLevelAsset empty = Save("Empty");
            // When no team has units, the IconPath is the same in the file and in the loaded
            // asset, and loading logs no error.
            TABSCampaignLevelAsset asset = null;
            string log = Harness.CaptureLog(() => asset = Load(empty.FilePath));
            Assert.Equal(empty.IconPath, ReadFile(empty.FilePath).IconPath);
            Assert.Equal(empty.IconPath, asset.IconPath);
            Assert.DoesNotContain("[Error]", log);

            TABSCampaignLevelAsset saved = SaveThreeTeams(out _);
            Team team = m_team.team;
            // The overwrite writes the .multiteam sidecar beside the level.
            CampaignHandler.OverwriteLayout(Load(saved.FilePath), null);
            // The level file as a game without the plug-in writes it: the plain icon path.
            JObject file = JObject.Parse(File.ReadAllText(saved.FilePath));
            // With the block gone from the level file, only the sidecar still holds the team's
            // data.
            file["IconPath"] = saved.IconPath;
            File.WriteAllText(saved.FilePath, file.ToString());
            ForgetTeam(team);

            // Loading must now restore the team's name and menu row from the sidecar.
            asset = Load(saved.FilePath);

            Assert.Equal(saved.IconPath, asset.IconPath);
            Assert.Equal(m_team.name, team.GetTeamName());
            Assert.Contains(Menu.GetAllCustomTeams(), t => t.team == team);
        }

        [Fact]
        public void PlayReadsTheTeamsFromTheFileWhenAnotherLevelDroppedThem()
        {
            // The first level keeps the team's unit. The layouts are then cleared and "Other" is
            // saved with no units at all.
            TABSCampaignLevelAsset saved = SaveThreeTeams(out LayoutUnit teamUnit);
            Team team = m_team.team;
            TABSCampaignLevelAsset asset = Load(saved.FilePath);
            Layouts.ClearAllTeamLayouts();
            TABSCampaignLevelAsset other = Load(Save("Other").FilePath);
            Game.UseGameMode<CampaignGameMode>();
            Frames.Step();

            // Applying "Other" first must leave the team empty.
            CampaignHandler.ApplySceneData(other, true);
            Assert.Empty(Layouts.GetTeamLayout(team));
            // Applying the first level afterwards must lay the unit out again from that level's
            // own data.
            CampaignHandler.ApplySceneData(asset, true);

            AssertSavedUnit(teamUnit, team);
        }
    }
}
