using System.Collections.Generic;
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
            Object.FindObjectsOfType<Button>().First(b => b.name == buttonName).onClick.Invoke();
        }

        /// <summary>Opens the team menu through the plug-in's "Teams" button.</summary>
        private static TeamMenuUI OpenMenu()
        {
            if (TeamMenuUI.Instance != null && TeamMenuUI.Instance.IsOpen())
                TeamMenuUI.Instance.Close();
            Game.ButtonContainer.Find("MultiTeamOpenButton").GetComponent<Button>().onClick.Invoke();
            return TeamMenuUI.Instance;
        }

        /// <summary>Hovers the ground at the position and left-clicks; returns the unit placed, if any.</summary>
        private static Unit ClickAt(Vector3 position)
        {
            var before = new HashSet<Unit>(Object.FindObjectsOfType<Unit>());
            Game.Brush.CursorPosition = position;
            Input.SetMouseButtonDown(0);
            Frames.Step();
            return Object.FindObjectsOfType<Unit>().FirstOrDefault(u => !before.Contains(u));
        }

        private static void Remove(params Unit[] units)
        {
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
            Toggle tick = Object.FindObjectsOfType<Toggle>().First(t => t.transform.parent.name == $"TeamItem_{team}");
            tick.isOn = true;

            Unit outside = ClickAt(NoZone);
            Unit inBlue = ClickAt(BlueZone);

            Assert.Equal(team, outside.Team);
            Assert.Equal(team, inBlue.Team);
            Assert.Equal(PlacementCursorState.Normal, Game.Brush.Cursor.State);
            Assert.Equal(team, Game.Brush.GetTeamAtCursorPosition());
            Assert.Equal(team, Game.Brush.BrushBehaviour.GetTeamAreaAtPosition(RedZone, out _));
            Assert.Equal(2, Game.GameMode.TeamLayouts.GetTeamLayout(team).Count);

            tick.isOn = false;
            Unit blue = ClickAt(BlueZone);
            Unit none = ClickAt(NoZone);

            Assert.Equal(Team.Blue, blue.Team);
            Assert.Null(none);
            Assert.Equal(PlacementCursorState.Invalid, Game.Brush.Cursor.State);

            Remove(outside, inBlue, blue);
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

            Assert.Equal(TeamEnumExtension.FFA_TEAM, Game.Brush.GetTeamAtCursorPosition());
            Assert.Equal(TeamEnumExtension.FFA_TEAM, Game.Brush.BrushBehaviour.GetTeamAreaAtPosition(BlueZone, out _));

            Unit first = ClickAt(RedZone);
            Unit second = ClickAt(BlueZone);
            Unit outside = ClickAt(NoZone);

            Assert.True((int)first.Team >= 1000);
            Assert.Equal((int)first.Team + 1, (int)second.Team);
            Assert.Equal($"FFA_{first.Team}", TeamEnumExtension.GetTeamName(first.Team));
            Assert.Contains(second.Team, TeamEnumExtension.GetDynamicTeams());
            Assert.NotEqual(Color.white, MultiTeamPatches.GetTeamColor(second.Team));
            Assert.Null(outside);

            Remove(first, second);
            Click("FreeForAllButton");
            menu.Close();
        }
    }
}
