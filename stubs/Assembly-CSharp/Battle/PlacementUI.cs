// Stand-in for the game's placement screen, the input state it reads, the map buttons and the winner's
// curtains, written from the plug-in's calls.
using Landfall.TABS.GameMode;
using UnityEngine;

namespace Landfall.TABS
{
    public partial class PlacementUI : MonoBehaviour
    {
        private BaseGameMode m_currentGameMode;

        private InputService m_inputService;

        /// <summary>Whether the start button can be pressed, refreshed each frame.</summary>
        public bool StartButtonInteractable { get; private set; }

        private void Update()
        {
            m_currentGameMode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
            m_inputService = ServiceLocator.GetService<InputService>();
            StartButtonInteractable = m_currentGameMode != null && CanStartBattle(true);
        }

        /// <summary>With checkUnits, Red and Blue both need units; input must not be blocked.</summary>
        private bool CanStartBattle(bool checkUnits)
        {
            bool blocked = m_inputService.CurrentState == InputService.InputState.CameraReplay || UIScreenInputBlocker.BlockInput
                || m_currentGameMode.EnterPlacementStateSequencer.IsRunning;
            if (!checkUnits)
                return !blocked;
            return !blocked && m_currentGameMode.TeamLayouts.TeamLayoutHasUnits(Team.Red) && m_currentGameMode.TeamLayouts.TeamLayoutHasUnits(Team.Blue);
        }
    }

    public partial class InputService : MonoBehaviour
    {
        public enum InputState
        {
            Default,
            CameraReplay
        }

        public InputState CurrentState { get; set; }
    }

    public static partial class UIScreenInputBlocker
    {
        public static bool BlockInput { get; set; }
    }

    /// <summary>A sequence of steps the game runs over frames (entering placement).</summary>
    public partial class TaskSequencer
    {
        public bool IsRunning { get; set; }
    }

    /// <summary>The map buttons of the placement screen.</summary>
    public partial class MapSelector
    {
        public bool MapButtonsClickable { get; private set; }

        public void SetMapButtonsClickable(bool clickable)
        {
            MapButtonsClickable = clickable;
        }
    }
}

namespace DM
{
    /// <summary>The curtains that announce the winner.</summary>
    public partial class CurtainController : MonoBehaviour
    {
        public string Header { get; private set; }

        public string SubText { get; private set; }

        public void PeekCurtains(string header, string subText)
        {
            Header = header;
            SubText = subText;
        }
    }
}
