using System;
using System.IO;
using System.Linq;
using System.Reflection;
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
using LayoutUnit = Landfall.TABS.Workshop.TABSCampaignLevelAsset.TABSLayoutUnit;

namespace MultiTeam.Tests
{
    /// <summary>Custom levels keep their extra teams (issue 10): save, overwrite, load, play and edit.</summary>
    public class CampaignTests : IDisposable
    {
        private static readonly Color TeamColour = new Color(0.1f, 0.6f, 0.9f);
        private const float TeamAlpha = 0.5f;
        private const float TeamEmission = 1.5f;

        private TeamMenuUI.CustomTeamData m_team;

        public CampaignTests()
        {
            Game.Boot();
        }

        public void Dispose()
        {
            CampaignPlayerDataHolder.SetCurrentLevel(null);
            if (!(Game.GameMode is SandboxGameMode))
            {
                Game.UseGameMode<SandboxGameMode>();
                Frames.Step();
            }
            foreach (Team team in new[] { Team.Red, Team.Blue })
                Game.GameMode.TeamLayouts.ClearTeamLayout(team, true);
            if (m_team != null)
            {
                Game.GameMode.TeamLayouts.ClearTeamLayout(m_team.team, true);
                Game.GameMode.WinConditionPropagator.ClearWinConditionsForTeam(m_team.team);
                DropMenuRow(m_team.team);
            }
            if (Directory.Exists(CustomContentFilePaths.FilePathLayout))
                Directory.Delete(CustomContentFilePaths.FilePathLayout, true);
            Frames.Step();
        }

        private static TeamMenuUI Menu => TeamMenuUI.Instance;

        private static UnitBlueprint Blueprint => Game.Archer;

        /// <summary>Calls a static method of the plug-in's internal team registry.</summary>
        private static object Mod(string type, string method, params object[] args)
        {
            return typeof(TeamMenuUI).Assembly.GetType("Mod_Name." + type)
                .GetMethods(BindingFlags.Public | BindingFlags.Static)
                .First(m => m.Name == method && m.GetParameters().Length == args.Length)
                .Invoke(null, args);
        }

        /// <summary>A team added through the team menu: Add Team, the colour in the picker, Confirm.</summary>
        private TeamMenuUI.CustomTeamData AddTeam()
        {
            Menu.Show();
            Menu.transform.Find("AddTeamButton").GetComponent<Button>().onClick.Invoke();
            MaterialReplacerColorPicker picker = UnityEngine.Object.FindObjectOfType<MaterialReplacerColorPicker>();
            picker.SetColor(TeamColour, TeamAlpha, TeamEmission);
            picker.transform.Find("ConfirmButton").GetComponent<Button>().onClick.Invoke();
            Menu.Close();
            m_team = Menu.GetAllCustomTeams().Last();
            return m_team;
        }

        private static void DropMenuRow(Team team)
        {
            if (!Menu.GetAllCustomTeams().Any(t => t.team == team))
                return;
            Menu.Show();
            Menu.transform.Find($"ScrollView/Viewport/Content/TeamItem_{team}/Toggle").GetComponent<Toggle>().isOn = true;
            Menu.transform.Find("DeleteButton").GetComponent<Button>().onClick.Invoke();
            Menu.Close();
            // The row object goes at the end of the frame.
            Frames.Step();
        }

        private static LayoutUnit NewUnit(float x)
        {
            return new LayoutUnit
            {
                m_unitBlueprint = Blueprint,
                m_position = new Vector3(x, 0f, 5f),
                Rotation = 90f,
                RuntimeReference = new RuntimeReference(Guid.NewGuid())
            };
        }

        /// <summary>Red, Blue and a menu team with a unit each, a time limit for the menu team; saved as a new level.</summary>
        private TABSCampaignLevelAsset SaveThreeTeams(out LayoutUnit teamUnit)
        {
            Team team = AddTeam().team;
            teamUnit = NewUnit(3f);
            Game.GameMode.TeamLayouts.SetTeamLayout(Team.Red, new[] { NewUnit(1f) });
            Game.GameMode.TeamLayouts.SetTeamLayout(Team.Blue, new[] { NewUnit(2f) });
            Game.GameMode.TeamLayouts.SetTeamLayout(team, new[] { teamUnit });
            Game.GameMode.WinConditionPropagator.AddWinCondition(team, new TimeLimitWinCondition { SecondsToSurvive = 42f });
            return CampaignHandler.SaveLayout("Three teams", new SaveCampaignSettings(), false, default(DatabaseID), null, null);
        }

        private static CampaignLevel ReadFile(string path)
        {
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

        private static void AssertSavedUnit(LayoutUnit expected, LayoutUnit actual)
        {
            Assert.Same(Blueprint, actual.m_unitBlueprint);
            Assert.Equal(expected.m_position.x, actual.m_position.x);
            Assert.Equal(expected.Rotation, actual.Rotation);
            Assert.Equal(expected.RuntimeReference.Guid, actual.RuntimeReference.Guid);
        }

        [Fact]
        public void StartInstallsTheEightCampaignPatches()
        {
            MethodBase[] targets =
            {
                typeof(CampaignHandler).GetMethod("CreateCampaignLevelAsset"), typeof(CampaignHandler).GetMethod("SaveLayout"),
                typeof(CampaignHandler).GetMethod("OverwriteLayout"), typeof(CampaignHandler).GetMethod("LoadLevel"),
                typeof(CampaignHandler).GetMethod("ApplySceneData"), typeof(TABSCampaignLevelAsset).GetMethod("SerializeCampaignLevel"),
                typeof(TABSCampaignLevelAsset).GetMethod("DeserializeCampaignLevel"), typeof(CampaignGameMode).GetMethod("OnEnterPlacementState")
            };
            foreach (MethodBase target in targets)
                Assert.Contains(HarmonyLib.Harmony.GetPatchInfo(target).Owners, o => o == "Mod_Name.MultiTeamCampaignSerialization");
        }

        [Fact]
        public void SaveWritesEveryTeamAndTheWinConditionsIntoTheLevelFile()
        {
            TABSCampaignLevelAsset asset = SaveThreeTeams(out LayoutUnit teamUnit);

            string iconPath = ReadFile(asset.FilePath).IconPath;
            string head = $"<MULTITEAM_DATA>{asset.IconPath}</MULTITEAM_ICON_PATH>";
            Assert.StartsWith(head, iconPath);
            Assert.EndsWith("</MULTITEAM_WINCOND></MULTITEAM_DATA>", iconPath);
            int winCond = iconPath.IndexOf("<MULTITEAM_WINCOND>B64:", StringComparison.Ordinal);
            JArray teams = (JArray)JObject.Parse(iconPath.Substring(head.Length, winCond - head.Length))["ExtendedTeamUnitsArray"];
            Assert.Equal(new[] { 0, 1, (int)m_team.team }, teams.Select(t => (int)t["TeamID"]).OrderBy(i => i));
            JToken saved = teams.Single(t => (int)t["TeamID"] == (int)m_team.team);
            Assert.Equal(m_team.name, (string)saved["TeamName"]);
            Assert.Equal(TeamColour.r, (float)saved["ColorR"], 2);
            Assert.Equal(TeamColour.g, (float)saved["ColorG"], 2);
            Assert.Equal(TeamColour.b, (float)saved["ColorB"], 2);
            Assert.Equal(TeamAlpha, (float)saved["Alpha"], 2);
            Assert.Equal(TeamEmission, (float)saved["Emission"], 2);
            JToken unit = saved["Units"].Single();
            Assert.Equal(Blueprint.Entity.GUID.m_ID, (int)unit["UnitBlueprintID"]);
            Assert.Equal(3f, (float)unit["PositionX"]);
            Assert.Equal(teamUnit.RuntimeReference.Guid.ToString(), (string)unit["RuntimeRefGuid"]);
        }

        [Fact]
        public void OverwriteAlsoWritesTheSidecarFile()
        {
            TABSCampaignLevelAsset asset = Load(SaveThreeTeams(out _).FilePath);

            bool? done = null;
            string log = Harness.CaptureLog(() => CampaignHandler.OverwriteLayout(asset, ok => done = ok));

            Assert.True(done);
            Assert.True(File.Exists(asset.FilePath + ".multiteam"));
            Assert.Contains("已保存扩展数据到: " + asset.FilePath + ".multiteam", log);
        }

        [Fact]
        public void LoadRestoresTheIconPathTeamMenuRowAndWinConditions()
        {
            TABSCampaignLevelAsset saved = SaveThreeTeams(out _);
            Team team = m_team.team;
            // Another session's state: the team renamed, recoloured and out of the menu.
            Mod("MultiTeamPatches", "RegisterTeamColor", team, Color.black, 1f, 0f);
            Mod("TeamEnumExtension", "RegisterDynamicTeam", team, "Renamed");
            DropMenuRow(team);

            TABSCampaignLevelAsset asset = null;
            string log = Harness.CaptureLog(() => asset = Load(saved.FilePath));

            Assert.Equal(saved.IconPath, asset.IconPath);
            Assert.Equal(saved.Entity.GUID, asset.Entity.GUID);
            Assert.Equal(m_team.name, (string)Mod("TeamEnumExtension", "GetTeamName", team));
            Color colour = (Color)Mod("MultiTeamPatches", "GetTeamColor", team);
            Assert.Equal(TeamColour.b, colour.b, 2);
            Assert.Equal(TeamAlpha, (float)Mod("MultiTeamPatches", "GetTeamAlpha", team), 2);
            Assert.Equal(TeamEmission, (float)Mod("MultiTeamPatches", "GetTeamEmission", team), 2);
            Assert.Contains(Menu.GetAllCustomTeams(), t => t.team == team && t.name == m_team.name);
            WinConditionEvaluator evaluator = asset.SceneSettings.WinEvaluators.Select(e => e.ToEvaluator()).Single(e => e.Team == team);
            Assert.Equal(42f, ((TimeLimitWinCondition)evaluator.GetWinConditions().Single()).SecondsToSurvive);
            Assert.Contains("[MultiTeamCampaignSerialization] 已从扩展数据恢复", log);
        }

        [Fact]
        public void PlayAndEditPutTheSavedTeamUnitsIntoTheLayouts()
        {
            TABSCampaignLevelAsset saved = SaveThreeTeams(out LayoutUnit teamUnit);
            Team team = m_team.team;
            TABSCampaignLevelAsset asset = Load(saved.FilePath);
            CampaignGameMode mode = Game.UseGameMode<CampaignGameMode>();
            Frames.Step();

            CampaignHandler.LoadLevel(asset, true);
            AssertSavedUnit(teamUnit, mode.TeamLayouts.GetTeamLayout(team).Single());
            Assert.Single(mode.TeamLayouts.GetTeamLayout(Team.Red));

            foreach (bool campaign in new[] { true, false })
            {
                mode.TeamLayouts.ClearTeamLayout(team, false);
                CampaignHandler.ApplySceneData(asset, campaign);
                AssertSavedUnit(teamUnit, mode.TeamLayouts.GetTeamLayout(team).Single());
            }

            mode.OnEnterPlacementState();
            AssertSavedUnit(teamUnit, mode.TeamLayouts.GetTeamLayout(team).Single());
            Assert.Single(mode.TeamLayouts.GetTeamLayout(Team.Blue));
        }

        [Fact]
        public void LoadingALevelOfRedAloneLeavesRedListedOnceAndTheBattleUnstartable()
        {
            Game.GameMode.TeamLayouts.SetTeamLayout(Team.Red, new[] { NewUnit(1f) });
            TABSCampaignLevelAsset asset = Load(CampaignHandler.SaveLayout("Red alone", new SaveCampaignSettings(), false, default(DatabaseID), null, null).FilePath);
            CampaignHandler.LoadLevel(asset, false);

            Team[] teams = (Team[])Mod("TeamEnumExtension", "GetAllTeamsIncludingExtended");
            Assert.Single(teams, t => t == Team.Red);
            Assert.Single(teams, t => t == Team.Blue);
            Assert.False(Game.GameMode.StartBattle());
        }

        [Fact]
        public void LevelWithoutTheBlockLoadsAsItWasSaved()
        {
            // No team has units, so the plug-in adds nothing to the file.
            CampaignLevel level = null;
            TABSCampaignLevelAsset asset = null;
            string log = Harness.CaptureLog(() =>
            {
                TABSCampaignLevelAsset saved = CampaignHandler.SaveLayout("Empty", new SaveCampaignSettings(), false, default(DatabaseID), null, null);
                level = ReadFile(saved.FilePath);
                asset = Load(saved.FilePath);
            });

            Assert.DoesNotContain("<MULTITEAM_DATA>", level.IconPath);
            Assert.Equal(level.IconPath, asset.IconPath);
            Assert.Equal(level.Guid, asset.Entity.GUID);
            Assert.DoesNotContain("[Error]", log);
        }

        [Fact]
        public void LevelFileWithoutTheBlockTakesTheTeamsFromTheSidecar()
        {
            TABSCampaignLevelAsset saved = SaveThreeTeams(out _);
            Team team = m_team.team;
            CampaignHandler.OverwriteLayout(Load(saved.FilePath), null);
            // The level file as a game without the plug-in writes it: the plain icon path.
            JObject file = JObject.Parse(File.ReadAllText(saved.FilePath));
            file["IconPath"] = saved.IconPath;
            File.WriteAllText(saved.FilePath, file.ToString());
            Mod("TeamEnumExtension", "RegisterDynamicTeam", team, "Renamed");
            DropMenuRow(team);

            TABSCampaignLevelAsset asset = Load(saved.FilePath);

            Assert.Equal(saved.IconPath, asset.IconPath);
            Assert.Equal(m_team.name, (string)Mod("TeamEnumExtension", "GetTeamName", team));
            Assert.Contains(Menu.GetAllCustomTeams(), t => t.team == team);
        }

        [Fact]
        public void PlayReadsTheTeamsFromTheFileWhenAnotherLevelDroppedThem()
        {
            TABSCampaignLevelAsset saved = SaveThreeTeams(out LayoutUnit teamUnit);
            Team team = m_team.team;
            TABSCampaignLevelAsset asset = Load(saved.FilePath);
            foreach (Team side in new[] { Team.Red, Team.Blue, team })
                Game.GameMode.TeamLayouts.ClearTeamLayout(side, false);
            TABSCampaignLevelAsset other = Load(CampaignHandler.SaveLayout("Other", new SaveCampaignSettings(), false, default(DatabaseID), null, null).FilePath);
            CampaignGameMode mode = Game.UseGameMode<CampaignGameMode>();
            Frames.Step();

            CampaignHandler.ApplySceneData(other, true);
            Assert.Empty(mode.TeamLayouts.GetTeamLayout(team));
            CampaignHandler.ApplySceneData(asset, true);

            AssertSavedUnit(teamUnit, mode.TeamLayouts.GetTeamLayout(team).Single());
        }
    }
}
