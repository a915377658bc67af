/*
 * Tests the team menu by pressing its buttons as a user would, with Harness.Click and the Teams
 * button in the game's button container. Rows are found by the path
 * ScrollView/Viewport/Content/TeamItem_<team>, and each row's toggle selects its team. Colours are
 * set through pointer events on the picker's hue bar and colour square; Pointer turns a 0..1
 * position on a rect into the event's position. Each test that adds teams deletes them and closes
 * the menu at its end, so the next test starts from the same menu.
 */
using System.Linq;
using Host;
using Landfall.TABS;
using Mod_Name;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace MultiTeam.Tests
{
    /// <summary>The team menu (issue 3): opening, adding teams with the colour picker, selecting, deleting,
    /// free-for-all, stats and clearing, and the two languages.</summary>
    public class MenuTests
    {
        public MenuTests()
        {
            Game.Boot();
        }

        private static TeamMenuUI Menu => TeamMenuUI.Instance;

        /// <summary>
        /// The button the plug-in adds to the game's button container; its label is checked in the
        /// language test.
        /// </summary>
        private static Button TeamsButton => Game.ButtonContainer.Find("MultiTeamOpenButton").GetComponent<Button>();

        /// <summary>
        /// Looked up on each use; it finds the picker that Add Team shows.
        /// </summary>
        private static MaterialReplacerColorPicker Picker => Object.FindObjectOfType<MaterialReplacerColorPicker>();

        private static string Label(Transform root, string path)
        {
            return root.Find(path).GetComponent<TextMeshProUGUI>().text;
        }

        private static Transform Row(Team team)
        {
            // Returns null once the team's row has been destroyed, which the delete test relies
            // on.
            return Menu.transform.Find($"ScrollView/Viewport/Content/TeamItem_{team}");
        }

        private static Toggle RowToggle(Team team)
        {
            return Row(team).Find("Toggle").GetComponent<Toggle>();
        }

        /// <summary>Opens the menu with the Teams button unless it is open.</summary>
        private static void Open()
        {
            // The Teams button toggles the menu, so pressing it while the menu is open would close
            // it.
            if (!Menu.IsOpen())
                TeamsButton.onClick.Invoke();
        }

        /// <summary>The screen point at (nx, ny) of the rect, 0..1 from its lower-left corner.</summary>
        private static PointerEventData Pointer(Transform target, float nx, float ny)
        {
            RectTransform rt = (RectTransform)target;
            // With a null camera, origin is the local point of screen (0, 0), and subtracting it
            // maps a local point to screen space. For a rect from (-50, -50) to (50, 50) whose
            // origin is (-400, -300), nx = ny = 0.5 gives (0 + 400, 0 + 300) = (400, 300).
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, Vector2.zero, null, out Vector2 origin);
            Rect r = rt.rect;
            Vector2 point = new Vector2(r.xMin + nx * r.width - origin.x, r.yMin + ny * r.height - origin.y);
            return new PointerEventData(EventSystem.current) { position = point };
        }

        /// <summary>Add Team, then Confirm with whatever the picker holds.</summary>
        private static TeamMenuUI.CustomTeamData AddTeam()
        {
            // Confirming an untouched picker gives white, so teams added here are white.
            Harness.Click(Menu.transform, "AddTeamButton");
            Harness.Click(Picker.transform, "ConfirmButton");
            return Menu.GetAllCustomTeams().Last();
        }

        private static void DeleteTeam(Team team)
        {
            RowToggle(team).isOn = true;
            Harness.Click(Menu.transform, "DeleteButton");
            // The frame step lets the row object be destroyed, so Row(team) returns null
            // afterwards.
            Frames.Step();
        }

        private static void AssertColor(Color expected, Color actual)
        {
            // Compares only RGB to three places; alpha is checked separately where it matters.
            Assert.Equal(expected.r, actual.r, 3);
            Assert.Equal(expected.g, actual.g, 3);
            Assert.Equal(expected.b, actual.b, 3);
        }

        [Fact]
        public void TeamsButtonOpensAndClosesTheMenuOnlyInPlacement()
        {
            TeamsButton.onClick.Invoke();
            Assert.True(Menu.IsOpen());
            // The menu must be parented under ConsoleGameUI.
            Assert.Equal("ConsoleGameUI", Menu.transform.parent.name);
            TeamsButton.onClick.Invoke();
            Assert.False(Menu.IsOpen());

            // In the battle state the button must neither open the menu nor stay silent: it logs a
            // warning and the menu stays closed.
            Harness.States.EnterBattleState();
            string log = Harness.CaptureLog(() => TeamsButton.onClick.Invoke());
            Harness.States.EnterPlacementState();

            Assert.False(Menu.IsOpen());
            Assert.Contains("[Warning] [TeamMenuUI] 只能在放置阶段打开队伍菜单", log);
        }

        [Fact]
        public void ColorPickerAddsTeamsAndCancelAddsNothing()
        {
            Open();
            Harness.Click(Menu.transform, "AddTeamButton");
            MaterialReplacerColorPicker picker = Picker;
            Assert.NotNull(picker.transform.Find("ConfirmButton"));
            // Each slider must have a laid-out height above zero; the slider's name is the failure
            // message.
            foreach (string slider in new[] { "SmoothnessSlider", "AlphaSlider", "EmissionSlider" })
                Assert.True(((RectTransform)picker.transform.Find(slider)).rect.height > 0f, slider);

            // Hue 1/3 (green) on the bar, then a press and a drag on the square to saturation 1, brightness 0.5.
            EventTrigger hue = picker.transform.Find("HueSlider").GetComponent<EventTrigger>();
            hue.OnPointerDown(Pointer(hue.transform, 0.5f, 2f / 3f));
            EventTrigger square = picker.transform.Find("ColorSquare").GetComponent<EventTrigger>();
            square.OnPointerDown(Pointer(square.transform, 0.2f, 0.2f));
            // The colour comes from where the drag ends, at x 1 and y 0.5. Saturation 1 and
            // brightness 0.5 at hue 1/3 give (0, 0.5, 0), which is checked below.
            square.OnDrag(Pointer(square.transform, 1f, 0.5f));
            picker.transform.Find("AlphaSlider").GetComponent<Slider>().value = 0.5f;
            picker.transform.Find("EmissionSlider").GetComponent<Slider>().value = 1.5f;
            // The labels show slider values as percentages: 0.5 shows as 50% and 1.5 as 150%.
            Assert.Equal("Opacity: 50%", Label(picker.transform, "AlphaSliderLabel"));
            Assert.Equal("Emission: 150%", Label(picker.transform, "EmissionSliderLabel"));
            Harness.Click(picker.transform, "ConfirmButton");

            TeamMenuUI.CustomTeamData first = Menu.GetAllCustomTeams().Last();
            int id = (int)first.team;
            // The name is "Team " followed by the ID minus 5, so ID 7 becomes "Team 2".
            Assert.Equal($"Team {id - 5}", first.name);
            // IntToTeam must map the number back to the same team.
            Assert.Equal(first.team, TeamEnumExtension.IntToTeam(id));
            AssertColor(new Color(0f, 0.5f, 0f), MultiTeamPatches.GetTeamColor(first.team));
            Assert.Equal(0.5f, MultiTeamPatches.GetTeamAlpha(first.team), 3);
            Assert.Equal(1.5f, MultiTeamPatches.GetTeamEmission(first.team), 3);
            Transform row = Row(first.team);
            foreach (string child in new[] { "ColorDisplay", "Name", "Stats", "ClearButton", "WinConButton", "Toggle" })
                Assert.NotNull(row.Find(child));
            Assert.Equal(first.name, Label(row, "Name"));
            // The row's colour swatch carries the team's alpha.
            Assert.Equal(0.5f, row.Find("ColorDisplay").GetComponent<Image>().color.a, 3);
            // Confirm hides the picker.
            Assert.False(picker.gameObject.activeSelf);

            // Only the square touched (hue 0 from the white SetColor shows): red, with the sliders back at 1 and 0.
            // A drag after the mouse button is released moves nothing.
            Harness.Click(Menu.transform, "AddTeamButton");
            // Pressing the top-right corner at hue 0 gives saturation 1 and brightness 1, which is
            // pure red.
            square.OnPointerDown(Pointer(square.transform, 1f, 1f));
            // Releasing the button and stepping a frame ends the press. The drag to (0, 0), which
            // would give black, must then change nothing.
            Input.SetMouseButtonUp(0);
            Frames.Step();
            square.OnDrag(Pointer(square.transform, 0f, 0f));
            Harness.Click(picker.transform, "ConfirmButton");
            TeamMenuUI.CustomTeamData second = Menu.GetAllCustomTeams().Last();
            // IDs are consecutive, so the second team is the first ID plus 1, named "Team"
            // followed by that ID minus 5.
            Assert.Equal((Team)(id + 1), second.team);
            Assert.Equal($"Team {id - 4}", second.name);
            AssertColor(new Color(1f, 0f, 0f), MultiTeamPatches.GetTeamColor(second.team));
            // Untouched, the alpha and emission sliders give 1 and 0.
            Assert.Equal(1f, MultiTeamPatches.GetTeamAlpha(second.team), 3);
            Assert.Equal(0f, MultiTeamPatches.GetTeamEmission(second.team), 3);

            // Untouched, the picker gives the white it shows, not the previous team's colour.
            TeamMenuUI.CustomTeamData third = AddTeam();
            AssertColor(Color.white, MultiTeamPatches.GetTeamColor(third.team));

            // The picker's close button, then Escape, cancel.
            int count = Menu.GetAllCustomTeams().Count;
            Harness.Click(Menu.transform, "AddTeamButton");
            Harness.Click(picker.transform, "CloseButton");
            Assert.False(picker.gameObject.activeSelf);
            Harness.Click(Menu.transform, "AddTeamButton");
            // Escape is read on the next frame, so that step runs inside CaptureLog.
            Input.SetKeyDown(KeyCode.Escape);
            string log = Harness.CaptureLog(() => Frames.Step());
            Assert.Contains("[TeamMenuUI] 用户取消了颜色选择", log);
            Assert.False(picker.gameObject.activeSelf);
            Assert.Equal(count, Menu.GetAllCustomTeams().Count);

            DeleteTeam(first.team);
            DeleteTeam(second.team);
            DeleteTeam(third.team);
            Harness.Click(Menu.transform, "CloseButton");
        }

        [Fact]
        public void TickingARowSelectsItsTeamAlone()
        {
            Open();
            Team a = AddTeam().team, b = AddTeam().team;

            RowToggle(a).isOn = true;
            Assert.Equal(a, Menu.GetSelectedTeamForPlacement());
            // Ticking b unticks a, so at most one team is selected at a time. Unticking b leaves
            // none selected.
            RowToggle(b).isOn = true;
            Assert.False(RowToggle(a).isOn);
            Assert.Equal(b, Menu.GetSelectedTeamForPlacement());
            RowToggle(b).isOn = false;
            Assert.False(Menu.HasSelectedTeam());

            DeleteTeam(a);
            DeleteTeam(b);
            Harness.Click(Menu.transform, "CloseButton");
        }

        [Fact]
        public void DeleteRemovesTheTickedTeamAndItsIdIsNotReused()
        {
            Open();
            Team team = AddTeam().team;

            // With nothing ticked, Delete only warns and the row stays.
            string log = Harness.CaptureLog(() => Harness.Click(Menu.transform, "DeleteButton"));
            Assert.Contains("[Warning] [TeamMenuUI] 没有选中的队伍，无法删除", log);
            Assert.NotNull(Row(team));

            DeleteTeam(team);
            Assert.Null(Row(team));
            Assert.DoesNotContain(Menu.GetAllCustomTeams(), t => t.team == team);
            Assert.False(Menu.HasSelectedTeam());

            // The new team takes the next ID even though the deleted one is free again.
            Team next = AddTeam().team;
            Assert.Equal((Team)((int)team + 1), next);
            DeleteTeam(next);
            Harness.Click(Menu.transform, "CloseButton");
        }

        [Fact]
        public void FreeForAllButtonTogglesTheModeAndDropsTheSelection()
        {
            Open();
            Team team = AddTeam().team;
            RowToggle(team).isOn = true;

            // Turning free-for-all on clears the ticked team and adds [ON] to the button label;
            // turning it off removes the mark.
            Harness.Click(Menu.transform, "FreeForAllButton");
            Assert.True(Menu.GetFreeForAllMode());
            Assert.False(Menu.HasSelectedTeam());
            Assert.Equal("Free-for-All [ON]", Label(Menu.transform, "FreeForAllButton/Text"));

            Harness.Click(Menu.transform, "FreeForAllButton");
            Assert.False(Menu.GetFreeForAllMode());
            Assert.Equal("Free-for-All", Label(Menu.transform, "FreeForAllButton/Text"));

            DeleteTeam(team);
            Harness.Click(Menu.transform, "CloseButton");
        }

        /// <summary>Hovers the Red zone and left-clicks; returns the unit placed.</summary>
        private static Unit PlaceInRedZone(UnitBlueprint blueprint)
        {
            // Notes the existing units and places one with a left click at (-10, 0, 0), then
            // resets the brush to Farmer. It returns the single new unit; Single fails if zero or
            // several units were placed.
            var before = Object.FindObjectsOfType<Unit>();
            Game.Brush.SelectedBlueprint = blueprint;
            Game.Brush.CursorPosition = new Vector3(-10f, 0f, 0f);
            Input.SetMouseButtonDown(0);
            Frames.Step();
            Game.Brush.SelectedBlueprint = Game.Farmer;
            return Object.FindObjectsOfType<Unit>().Single(u => !before.Contains(u));
        }

        [Fact]
        public void RowsShowStatsAndClearButtonsRemoveUnits()
        {
            Open();
            Team team = AddTeam().team;
            RowToggle(team).isOn = true;
            // With the team ticked, both units go to it even though they are placed in the Red
            // zone.
            Unit farmer = PlaceInRedZone(Game.Farmer), archer = PlaceInRedZone(Game.Archer);
            Frames.Step(30);
            // The row counts the team's two units, whose costs add up to 210.
            Assert.Equal("Units: 2 / Total: 210", Label(Row(team), "Stats"));

            // The row's Clear removes the team's units. Unity's == makes destroyed units compare
            // equal to null.
            Harness.Click(Row(team), "ClearButton");
            Frames.Step();
            Assert.Equal("Units: 0 / Total: 0", Label(Row(team), "Stats"));
            Assert.True(farmer == null && archer == null);

            // Clear All Units only warns outside placement, and removes every unit in it.
            RowToggle(team).isOn = false;
            // With nothing ticked, this unit goes to Red by its zone.
            Unit red = PlaceInRedZone(Game.Farmer);
            Harness.States.EnterBattleState();
            // Pressed in the battle state, Clear All Units only warns and the Red unit survives.
            // Back in placement, it removes the unit and empties Red's layout.
            string log = Harness.CaptureLog(() => Harness.Click(Menu.transform, "ClearAllUnitsButton"));
            Harness.States.EnterPlacementState();
            Frames.Step();
            Assert.Contains("[Warning] [TeamMenuUI] 一键清空仅在放置阶段可用", log);
            Assert.True(red != null);
            Harness.Click(Menu.transform, "ClearAllUnitsButton");
            Frames.Step();
            Assert.True(red == null);
            Assert.Empty(Game.GameMode.TeamLayouts.GetTeamLayout(Team.Red));

            DeleteTeam(team);
            Harness.Click(Menu.transform, "CloseButton");
        }

        [Fact]
        public void LanguageSwitchesEveryLabel()
        {
            Open();
            // The finally block restores English even when an assertion fails, so later tests read
            // English labels.
            try
            {
                Localizer.SetLanguage(Localizer.Language.SimplifiedChinese);
                Assert.Equal("队伍菜单", Label(Menu.transform, "Title"));
                Assert.Equal("关闭", Label(Menu.transform, "CloseButton/Text"));
                Assert.Equal("队伍", TeamsButton.GetComponentInChildren<TextMeshProUGUI>().text);
                Harness.Click(Menu.transform, "AddTeamButton");
                Assert.Equal("确认", Label(Picker.transform, "ConfirmButton/Text"));
                Assert.Equal("不透明度: 100%", Label(Picker.transform, "AlphaSliderLabel"));
                // The picker is closed while the language is still Chinese, before English is
                // restored in the finally block.
                Harness.Click(Picker.transform, "CloseButton");
            }
            finally
            {
                Localizer.SetLanguage(Localizer.Language.English);
            }
            Assert.Equal("Team Menu", Label(Menu.transform, "Title"));
            Assert.Equal("Teams", TeamsButton.GetComponentInChildren<TextMeshProUGUI>().text);
            Harness.Click(Menu.transform, "CloseButton");
        }
    }
}
