// Stand-in for the game's custom-level setup (level folder, file service, content databases, scene settings), written from the plug-in's calls.
using System;
using System.IO;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace Host
{
    public static partial class Game
    {
        static partial void BuildCampaign()
        {
            // Levels go to a folder of this run's own, removed when the process ends.
            string folder = Path.Combine(Path.GetTempPath(), "multiteam-levels-" + Environment.ProcessId);
            CustomContentFilePaths.FilePathLayout = folder;
            AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            };
            AddService<FileIOWrapper>();
            // The scene's settings (team line, win conditions) that level saves read.
            new GameObject("SceneSettings").AddComponent<SceneSettings>();
            // The game's own units are the blueprints of the placement scene.
            ContentDatabase.Instance().LandfallContentDatabase.AddUnitBlueprint(Farmer);
            ContentDatabase.Instance().LandfallContentDatabase.AddUnitBlueprint(Archer);
        }
    }
}
