/*
 * Tests where placed units go when a team is ticked in the team menu or free-for-all is on. It
 * clicks at three fixed points through Harness.ClickAt. RedZone and BlueZone lie in the two
 * built-in placement zones and NoZone in neither, so a click there places nothing unless something
 * overrides the zones. Each test removes its units and undoes its menu changes at the end.
 */
using System.Linq;
using Host;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using Mod_Name;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MultiTeam.Tests
{
    // Issue 4: placing units for the team ticked in the team menu, and free-for-all placement.
    public class PlacementTests
    {
        private static readonly Vector3 RedZone = new Vector3(-10f, 0f, 0f);
        private static readonly Vector3 BlueZone = new Vector3(10f, 0f, 0f);
        private static readonly Vector3 NoZone = new Vector3(0f, 0f, 0f);

        public PlacementTests()
        {
            Game.Boot();
        }

        private static void Click(string buttonName)
        {
            // Presses the first active button with that name in the scene, so the name must pick
            // out the intended button.
            Object.FindObjectsOfType<Button>().First(b => b.name == buttonName).onClick.Invoke();
        }

        /// <summary>Opens the team menu through the plug-in's "Teams" button.</summary>
        private static TeamMenuUI OpenMenu()
        {
            // The Teams button toggles the menu, so an open menu is closed first to make the press
            // below always open it.
            if (TeamMenuUI.Instance != null && TeamMenuUI.Instance.IsOpen())
                TeamMenuUI.Instance.Close();
            Game.ButtonContainer.Find("MultiTeamOpenButton").GetComponent<Button>().onClick.Invoke();
            return TeamMenuUI.Instance;
        }

        private static void Remove(params Unit[] units)
        {
            // Null entries, from clicks that placed nothing, are skipped.
            foreach (Unit unit in units.Where(u => u != null))
                Game.Brush.RemoveUnitInternal(unit, unit.Team);
            Frames.Step();
        }

        [Fact]
        public void TickedTeamPlacesEverywhereAndZonesDecideOtherwise()
        {
            TeamMenuUI menu = OpenMenu();
            Click("AddTeamButton");
            Click("ConfirmButton");
            Team team = menu.GetAllCustomTeams().Last().team;
            // The toggle is found by its parent row's name, TeamItem_<team>.
            Toggle tick = Object.FindObjectsOfType<Toggle>().First(t => t.transform.parent.name == $"TeamItem_{team}");
            tick.isOn = true;

            Unit outside = Harness.ClickAt(NoZone);
            Unit inBlue = Harness.ClickAt(BlueZone);

            Assert.Equal(team, outside.Team);
            Assert.Equal(team, inBlue.Team);
            Assert.Equal(PlacementCursorState.Normal, Game.Brush.Cursor.State);
            // Both the cursor and a zone query at RedZone report the ticked team, which overrides
            // the zones.
            Assert.Equal(team, Game.Brush.GetTeamAtCursorPosition());
            Assert.Equal(team, Game.Brush.BrushBehaviour.GetTeamAreaAtPosition(RedZone, out _));
            Assert.Equal(2, Game.GameMode.TeamLayouts.GetTeamLayout(team).Count);

            tick.isOn = false;
            // Unticked, the zones decide: the Blue zone gives Blue, and NoZone places nothing and
            // leaves the cursor invalid.
            Unit blue = Harness.ClickAt(BlueZone);
            Unit none = Harness.ClickAt(NoZone);

            Assert.Equal(Team.Blue, blue.Team);
            Assert.Null(none);
            Assert.Equal(PlacementCursorState.Invalid, Game.Brush.Cursor.State);

            Remove(outside, inBlue, blue);
            // Ticking the row again lets Delete remove this team.
            tick.isOn = true;
            Click("DeleteButton");
            menu.Close();
        }

        [Fact]
        public void FreeForAllGivesEachUnitItsOwnTeam()
        {
            TeamMenuUI menu = OpenMenu();
            Click("FreeForAllButton");
            Game.Brush.CursorPosition = RedZone;

            // In free-for-all, every position reports FFA_TEAM.
            Assert.Equal(TeamEnumExtension.FFA_TEAM, Game.Brush.GetTeamAtCursorPosition());
            Assert.Equal(TeamEnumExtension.FFA_TEAM, Game.Brush.BrushBehaviour.GetTeamAreaAtPosition(BlueZone, out _));

            Unit first = Harness.ClickAt(RedZone);
            Unit second = Harness.ClickAt(BlueZone);
            Unit outside = Harness.ClickAt(NoZone);

            // Each free-for-all unit gets a new team numbered from 1000 upward, one more per
            // placement. The team is named FFA_<team>, listed among the dynamic teams and given a
            // non-white colour.
            Assert.True((int)first.Team >= 1000);
            Assert.Equal((int)first.Team + 1, (int)second.Team);
            Assert.Equal($"FFA_{first.Team}", TeamEnumExtension.GetTeamName(first.Team));
            Assert.Contains(second.Team, TeamEnumExtension.GetDynamicTeams());
            Assert.NotEqual(Color.white, MultiTeamPatches.GetTeamColor(second.Team));
            Assert.Null(outside);

            Remove(first, second);
            // The second press turns free-for-all off again.
            Click("FreeForAllButton");
            menu.Close();
        }
    }
}
