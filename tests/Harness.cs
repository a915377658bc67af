using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using Landfall.TABS;
using Landfall.TABS.GameState;
using Mod_Name;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// One engine per process: the tests share the booted game and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MultiTeam.Tests
{
    public static class Harness
    {
        public static GameStateManager States => ServiceLocator.GetService<GameStateManager>();

        /// <summary>Runs the action and returns what it wrote to the log (standard output).</summary>
        public static string CaptureLog(Action action)
        {
            TextWriter original = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return writer.ToString();
        }

        /// <summary>Clicks the button at the path under root.</summary>
        public static void Click(Transform root, string path)
        {
            root.Find(path).GetComponent<Button>().onClick.Invoke();
        }

        /// <summary>A team added through the team menu: Add Team, then Confirm with the picker's colour.</summary>
        public static TeamMenuUI.CustomTeamData AddTeam()
        {
            TeamMenuUI.Instance.Show();
            Click(TeamMenuUI.Instance.transform, "AddTeamButton");
            Click(UnityEngine.Object.FindObjectOfType<MaterialReplacerColorPicker>().transform, "ConfirmButton");
            return TeamMenuUI.Instance.GetAllCustomTeams().Last();
        }

        /// <summary>Hovers the ground at the position and left-clicks; returns the unit the brush placed, if any.</summary>
        public static Unit ClickAt(Vector3 position)
        {
            var before = new HashSet<Unit>(UnityEngine.Object.FindObjectsOfType<Unit>());
            Game.Brush.CursorPosition = position;
            Input.SetMouseButtonDown(0);
            Frames.Step();
            return UnityEngine.Object.FindObjectsOfType<Unit>().FirstOrDefault(u => !before.Contains(u));
        }
    }
}
