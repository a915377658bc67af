// Stand-in for the game's battle scene (game mode service, team system, placement screen, curtains), written
// from the plug-in's calls.
using DM;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using TFBGames;
using Unity.Entities;
using UnityEngine;

namespace Host
{
    public static partial class Game
    {
        private static GameModeService GameModeService;
        public static PlacementUI PlacementUI;
        public static CurtainController Curtains;

        public static BaseGameMode GameMode => GameModeService.CurrentGameMode;

        public static TeamSystem TeamSystem => World.Active.GetOrCreateManager<TeamSystem>();

        private static GameState State => ServiceLocator.GetService<GameStateManager>().GameState;

        static partial void BuildGame()
        {
            GameModeService = AddService<GameModeService>();
            AddService<InputService>();
            AddService<FixedTimeStepService>();
            PlacementUI = new GameObject("PlacementUI").AddComponent<PlacementUI>();
            Curtains = new GameObject("Curtains").AddComponent<CurtainController>();
            UseGameMode<SandboxGameMode>();
        }

        /// <summary>Makes a game mode of this kind the current one (the old one goes) with the level's budget; it starts on the next frame.</summary>
        public static T UseGameMode<T>() where T : BaseGameMode
        {
            if (GameModeService.CurrentGameMode != null)
                Object.Destroy(GameModeService.CurrentGameMode.gameObject);
            T mode = new GameObject(typeof(T).Name).AddComponent<T>();
            GameModeService.CurrentGameMode = mode;
            // The level's budget, set by the game as the mode starts.
            mode.BattleBudget.SetBudget(StartingBudget);
            return mode;
        }

        /// <summary>Presses start and runs frames until the battle has begun; false if the game would not start.</summary>
        public static bool StartBattle()
        {
            if (!GameMode.StartBattle())
                return false;
            for (int i = 0; i < 600 && State != GameState.BattleState; i++)
                Frames.Step();
            // The units placed last start on the next frame.
            Frames.Step();
            return State == GameState.BattleState;
        }

        /// <summary>Goes back to placement and runs frames until the layouts stand again.</summary>
        public static void ReturnToPlacement()
        {
            GameMode.EnterPlacementState();
            Frames.Step();
            for (int i = 0; i < 600 && GameMode.EnterPlacementStateSequencer.IsRunning; i++)
                Frames.Step();
        }
    }
}
