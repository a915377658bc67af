/*
 * Drives per-team win conditions both directly through the game mode's propagator and through the
 * team menu's win-condition panel. It then checks the listed rows, picking a target on the field,
 * kill-target icons, the battle countdown, and saving and restoring. Small helpers carry the
 * steps: Row finds a team's menu row, ClickLabel presses a button by its text, ListRows reads the
 * condition list after a frame, and Place and Layout put farmers on the field or into team
 * layouts. Dispose runs after each test and undoes conditions, layouts, battle state and extra
 * teams, since all tests share one game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UI;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.WinConditions;
using Landfall.TABS.Workshop;
using Mod_Name;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MultiTeam.Tests
{
    /// <summary>Win conditions for every team (issue 6): the propagator, the menu's editor, picking a target,
    /// kill-target icons, the battle countdown and saving.</summary>
    public class WinConditionTests : IDisposable
    {
        public WinConditionTests()
        {
            Game.Boot();
        }

        /// <summary>Back to placement with no conditions, layouts, units or extra teams.</summary>
        public void Dispose()
        {
            // A frame is stepped first so the test's last actions settle; conditions for Red, Blue
            // and each custom team are cleared before the layouts are emptied and the game goes
            // back to placement.
            Frames.Step();
            foreach (Team team in new[] { Team.Red, Team.Blue }.Concat(Menu.GetAllCustomTeams().Select(t => t.team)))
                Propagator.ClearWinConditionsForTeam(team);
            Game.GameMode.TeamLayouts.ClearAllTeamLayouts();
            Game.ReturnToPlacement();
            Menu.Show();
            foreach (TeamMenuUI.CustomTeamData team in Menu.GetAllCustomTeams())
            {
                // Each custom team is removed by ticking its row and pressing Delete, with a frame
                // between deletes so the list rebuilds before the next row is looked up.
                Row(team.team).Find("Toggle").GetComponent<Toggle>().isOn = true;
                Harness.Click(Menu.transform, "DeleteButton");
                Frames.Step();
            }
            Menu.Close();
        }

        private static TeamMenuUI Menu => TeamMenuUI.Instance;

        private static WinConditionPropagator Propagator => Game.GameMode.WinConditionPropagator;

        private static Transform WinConPanel => Menu.transform.Find("WinConPanel");

        private static Transform Row(Team team)
        {
            // Rows are named TeamItem_ plus the team's ToString, which is the number for an
            // extended team, for example TeamItem_3.
            return Menu.transform.Find($"ScrollView/Viewport/Content/TeamItem_{team}");
        }

        /// <summary>Clicks the button under root whose label reads text.</summary>
        private static void ClickLabel(Transform root, string text)
        {
            // Inactive buttons are searched too; First throws when no label matches, which fails
            // the test.
            root.GetComponentsInChildren<Button>(true)
                .First(b => b.GetComponentInChildren<TextMeshProUGUI>(true).text == text).onClick.Invoke();
        }

        /// <summary>The rows of the win-condition list, once the old ones are gone.</summary>
        private static string[] ListRows()
        {
            // The frame step lets Unity destroy rows from the previous rebuild, which would
            // otherwise still be listed.
            Frames.Step();
            Transform content = WinConPanel.Find("ConditionViewport/ConditionContent");
            return content.Cast<Transform>().Select(row => row.GetComponentInChildren<TextMeshProUGUI>(true).text).ToArray();
        }

        private static Unit Place(Team team, float x)
        {
            // The farmer goes to (x, 0, 0) with no rotation, and the placement is given one frame
            // before the unit is returned.
            Unit unit = Game.Brush.PlaceUnitInternal(Game.Farmer, team, new Vector3(x, 0f, 0f), Quaternion.identity,
                false, null, false, false, 0);
            Frames.Step();
            return unit;
        }

        [Fact]
        public void EachTeamKeepsItsOwnWinConditions()
        {
            Team team = Harness.AddTeam().team;
            var red = new TimeLimitWinCondition { SecondsToSurvive = 60 };
            var mine = new TimeLimitWinCondition { SecondsToSurvive = 90 };

            // Red and the new team keep separate lists. Adding sets the owning team, game mode and
            // team system, and removal by object, by Guid or by clearing empties only the new
            // team's list, leaving Red's.
            Propagator.AddWinCondition(Team.Red, red);
            Propagator.AddWinCondition(team, mine);

            Assert.Equal(new WinCondition[] { mine }, Propagator.GetWinConditionsForTeam(team));
            Assert.Equal(new WinCondition[] { red }, Propagator.GetWinConditionsForTeam(Team.Red));
            Assert.Equal(team, mine.OwningTeam);
            Assert.Same(Game.GameMode, mine.GameMode);
            Assert.Same(Game.TeamSystem, mine.TeamSystem);
            Assert.Same(mine, Propagator.GetWinConditionFromTeam(team, mine.Guid));
            Propagator.RemoveWinCondition(team, mine);
            Assert.Empty(Propagator.GetWinConditionsForTeam(team));
            Propagator.AddWinCondition(team, mine);
            Propagator.RemoveWinCondition(team, mine.Guid);
            Assert.Empty(Propagator.GetWinConditionsForTeam(team));
            Propagator.AddWinCondition(team, mine);
            Propagator.ClearWinConditionsForTeam(team);
            Assert.Empty(Propagator.GetWinConditionsForTeam(team));
            Assert.Equal(new WinCondition[] { red }, Propagator.GetWinConditionsForTeam(Team.Red));
        }

        [Fact]
        public void SurviveTimeConditionIsAddedListedAndDeletedInTheMenu()
        {
            Team team = Harness.AddTeam().team;
            Harness.Click(Row(team), "WinConButton");
            Assert.True(WinConPanel.gameObject.activeSelf);
            Assert.Equal(new[] { "No win conditions" }, ListRows());

            ClickLabel(WinConPanel, "Add: Survive Time");
            Transform timePanel = Menu.transform.Find("TimeInputPanel");
            Slider slider = timePanel.GetComponentInChildren<Slider>(true);
            TMP_InputField field = timePanel.GetComponentInChildren<TMP_InputField>(true);
            // The panel opens with a 5 to 999 slider at 300; the typed 1200 is kept although it
            // exceeds the slider maximum, so valid text in the field wins over the slider.
            Assert.Equal((5f, 999f, 300f, "300"), (slider.minValue, slider.maxValue, slider.value, field.text));
            field.text = "1200";
            ClickLabel(timePanel, "Confirm");
            // Two frames pass before reading, giving the confirm and the list rebuild time to run.
            Frames.Step(2);

            var condition = Assert.IsType<TimeLimitWinCondition>(Assert.Single(Propagator.GetWinConditionsForTeam(team)));
            Assert.Equal(1200f, condition.SecondsToSurvive);
            Assert.Equal(new[] { "WIN_CONDITION_TIME_LIMIT (1200s)" }, ListRows());

            ClickLabel(WinConPanel, "Delete");
            Assert.Empty(Propagator.GetWinConditionsForTeam(team));
            Assert.Equal(new[] { "No win conditions" }, ListRows());

            ClickLabel(WinConPanel, "Add: Survive Time");
            slider.value = 450f;
            // Text that does not parse as a number falls back to the slider value, giving 450s.
            field.text = "soon";
            ClickLabel(timePanel, "Confirm");
            Frames.Step(2);
            Assert.Equal(new[] { "WIN_CONDITION_TIME_LIMIT (450s)" }, ListRows());
        }

        [Fact]
        public void DefeatUnitConditionIsPickedOnTheField()
        {
            Team team = Harness.AddTeam().team;
            Unit target = Place(Team.Blue, 10f);
            Harness.Click(Row(team), "WinConButton");

            // Adding Defeat Unit swaps the brush to the reference picker, hides the panel and
            // shows a prompt; a left click with the target hovered picks it on the next frame.
            ClickLabel(WinConPanel, "Add: Defeat Unit");
            var picker = Assert.IsType<BrushBehaviourReferencePicker>(Game.Brush.BrushBehaviour);
            Assert.False(WinConPanel.gameObject.activeSelf);
            Assert.True(Menu.transform.Find("UnitPickPrompt").gameObject.activeSelf);
            Game.Brush.HoveredUnit = target.gameObject;
            Input.SetMouseButtonDown(0);
            Frames.Step();
            Game.Brush.HoveredUnit = null;

            // The pick becomes a must-kill condition on the unit's runtime Guid; the picker is
            // cleared, the placer brush restored and the prompt hidden.
            var condition = Assert.IsType<MustKillUnitWinCondition>(Assert.Single(Propagator.GetWinConditionsForTeam(team)));
            Assert.Equal(target.RuntimeReference.Guid, condition.UnitToKill.Guid);
            Assert.Null(picker.PickedReference);
            Assert.IsType<BrushBehaviourUnitPlacer>(Game.Brush.BrushBehaviour);
            Assert.False(Menu.transform.Find("UnitPickPrompt").gameObject.activeSelf);
            Assert.Equal(new[] { "WIN_CONDITION_MUST_KILL_UNIT: Farmer" }, ListRows());

            ClickLabel(WinConPanel, "Add: Defeat Unit");
            // Escape cancels a pick and reopens the panel; entering battle and returning to
            // placement also puts the placer back.
            Input.SetKeyDown(KeyCode.Escape);
            Frames.Step();
            Assert.IsType<BrushBehaviourUnitPlacer>(Game.Brush.BrushBehaviour);
            Assert.True(WinConPanel.gameObject.activeSelf);

            ClickLabel(WinConPanel, "Add: Defeat Unit");
            Harness.States.EnterBattleState();
            Frames.Step();
            Harness.States.EnterPlacementState();
            Assert.IsType<BrushBehaviourUnitPlacer>(Game.Brush.BrushBehaviour);

            // Closing the menu while picking cancels the pick too.
            Menu.Show();
            ClickLabel(WinConPanel, "Add: Defeat Unit");
            Harness.Click(Menu.transform, "CloseButton");
            Frames.Step();
            Assert.IsType<BrushBehaviourUnitPlacer>(Game.Brush.BrushBehaviour);
            // The pick callback is left null as well.
            Assert.Null(UnitPickModePatches.OnUnitPicked);
        }

        [Fact]
        public void KillTargetOfAnExtendedTeamGetsOneIconInItsColour()
        {
            Team hunter = Harness.AddTeam().team;
            Team team = Harness.AddTeam().team;
            Unit target = Place(team, 0f);
            Unit bystander = Place(team, 2f);
            Harness.Click(Row(hunter), "WinConButton");
            // The hunter team targets a unit of another extended team; the icon uses that team's
            // colour for both colours, and only the target gets one.
            ClickLabel(WinConPanel, "Add: Defeat Unit");
            Game.Brush.HoveredUnit = target.gameObject;
            Input.SetMouseButtonDown(0);
            Frames.Step();
            Game.Brush.HoveredUnit = null;

            var icon = Assert.Single(target.GetComponentsInChildren<WinConTargetUI>(true));
            Color color = MultiTeamPatches.GetTeamColor(team);
            Assert.Equal((color, color), (icon.PrimaryColor, icon.SecondaryColor));
            Assert.Same(target, icon.Unit);

            // A unit that no condition names gets no icon.
            Game.ReferenceRenderer.AddIconedUnit(new ReferenceRequest<Unit>(bystander.RuntimeReference.Guid.ToString()));
            Assert.Empty(bystander.GetComponentsInChildren<WinConTargetUI>(true));
        }

        [Fact]
        public void CountdownShowsTheTeamWithLeastTimeAndStopsWhenItHasNoUnits()
        {
            TeamMenuUI.CustomTeamData data = Harness.AddTeam();
            Menu.Close();
            // Red and the new team get one farmer each. The new team's 120 seconds beat Red's 300,
            // so after one frame the timer names the new team and reads between 119 and 120.
            Layout(Team.Red, data.team);
            Propagator.AddWinCondition(Team.Red, new TimeLimitWinCondition { SecondsToSurvive = 300 });
            var shortest = new TimeLimitWinCondition { SecondsToSurvive = 120 };
            Propagator.AddWinCondition(data.team, shortest);

            // The timer stays hidden until the battle starts.
            Assert.False(Game.TimerUI.gameObject.activeSelf);
            Assert.True(Game.StartBattle());
            Frames.Step();

            var text = Game.TimerUI.GetComponent<LocalizeText>();
            Assert.Equal("WIN_CON_TEAM_WINS_IN", text.LocaleID);
            Assert.Equal(new[] { data.name }, text.Args);
            Assert.True(Game.TimerUI.gameObject.activeSelf);
            Assert.InRange(Game.TimerUI.SecondsShown, 119f, 120f);

            // Killing every unit of the counting team hides the timer after one frame.
            foreach (Unit unit in UnityEngine.Object.FindObjectsOfType<Unit>().Where(u => u.Team == data.team))
                Game.TeamSystem.TriggerUnitDeathAction(unit);
            Frames.Step();
            Assert.False(Game.TimerUI.gameObject.activeSelf);
        }

        [Fact]
        public void CountdownTieGoesToRedAndFlippedColoursShowBlue()
        {
            Layout(Team.Red, Team.Blue);
            Propagator.AddWinCondition(Team.Blue, new TimeLimitWinCondition { SecondsToSurvive = 60 });
            Propagator.AddWinCondition(Team.Red, new TimeLimitWinCondition { SecondsToSurvive = 60 });
            // Both teams need 60 seconds, and the tie goes to Red. Flip colours is on only while
            // the battle starts; the finally resets it even if the start fails, yet the locale key
            // already chosen stays.
            Game.Settings.GetSettingsInstance("GAMEPLAY_FLIP_COLORS").currentValue = 1;
            try
            {
                Assert.True(Game.StartBattle());
            }
            finally
            {
                Game.Settings.GetSettingsInstance("GAMEPLAY_FLIP_COLORS").currentValue = 0;
            }

            // Red's countdown, shown in Blue's colours.
            Assert.Equal("WIN_CON_BLUE_WINS_IN", Game.TimerUI.GetComponent<LocalizeText>().LocaleID);
        }

        /// <summary>Gives each team a layout of one farmer.</summary>
        private static void Layout(params Team[] teams)
        {
            foreach (Team team in teams)
            {
                // Each call replaces the team's layout with one farmer at x equal to the team
                // number times 10, for example team 3 at x 30.
                Game.GameMode.TeamLayouts.SetTeamLayout(team, new[]
                {
                    new TABSCampaignLevelAsset.TABSLayoutUnit { m_unitBlueprint = Game.Farmer, m_position = new Vector3((int)team * 10f, 0f, 0f) }
                });
            }
        }

        [Fact]
        public void WinConditionsOfEveryTeamAreSavedAndRestored()
        {
            Team team = Harness.AddTeam().team;
            Propagator.AddWinCondition(team, new TimeLimitWinCondition { SecondsToSurvive = 45 });

            // The level file keeps what the game saves; the next level's propagator gets it back.
            string file = JsonConvert.SerializeObject(Propagator.GetSerializedWinEvaluators());
            // Every team among Red, Blue, 2 to 5 and the new one must appear in the saved m_team
            // fields, Red and Blue by name and the rest by number; extra teams are allowed.
            Assert.Subset(JArray.Parse(file).Select(e => (string)e["m_team"]).ToHashSet(),
                new HashSet<string> { "Red", "Blue", "2", "3", "4", "5", ((int)team).ToString() });
            // The sandbox mode brings the propagator that the saved evaluators are injected into,
            // as the next level's would be.
            Game.UseGameMode<SandboxGameMode>();
            Frames.Step();
            Propagator.InjectWinConditionEvaluators(JsonConvert.DeserializeObject<SerializedEvaluator[]>(file));

            var restored = Assert.IsType<TimeLimitWinCondition>(Assert.Single(Propagator.GetWinConditionsForTeam(team)));
            Assert.Equal(45f, restored.SecondsToSurvive);
        }
    }
}
