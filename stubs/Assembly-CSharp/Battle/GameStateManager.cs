// Stand-in for the game's GameStateManager service, written from the plug-in's calls: placement or battle,
// with an event on each change.
using System;
using UnityEngine;

namespace Landfall.TABS.GameState
{
    public enum GameState
    {
        PlacementState,
        BattleState
    }

    public partial class GameStateManager : MonoBehaviour
    {
        public event Action<GameState> GameStateChanged;

        public GameState GameState { get; private set; } = GameState.PlacementState;

        public void EnterPlacementState()
        {
            SetState(GameState.PlacementState);
        }

        public void EnterBattleState()
        {
            SetState(GameState.BattleState);
        }

        private void SetState(GameState state)
        {
            GameState = state;
            GameStateChanged?.Invoke(state);
        }
    }
}
