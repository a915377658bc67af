// Stand-in for the game's online battle start, Photon Bolt's network state and the fixed time step setting,
// written from the plug-in's calls.
using Photon.Bolt;
using UnityEngine;

namespace Photon.Bolt
{
    public static partial class BoltNetwork
    {
        public static bool IsServer { get; set; }
    }
}

namespace Landfall.TABS
{
    public partial class NetworkBattleController : MonoBehaviour
    {
        private bool m_battleStarted;

        private bool m_redIsReady;

        private bool m_blueIsReady;

        public bool BattleStarted => m_battleStarted;

        /// <summary>A side says it is ready (or no longer); the server then tries to start the battle.</summary>
        public void OnTeamReady(Team team, bool ready)
        {
            if (team == Team.Red)
                m_redIsReady = ready;
            else if (team == Team.Blue)
                m_blueIsReady = ready;
            ServerStartBattle();
        }

        /// <summary>The game's two-team start: on the server, once, when Red and Blue are both ready.</summary>
        private void ServerStartBattle()
        {
            if (!BoltNetwork.IsServer || m_battleStarted || !m_redIsReady || !m_blueIsReady)
                return;
            m_battleStarted = true;
        }
    }
}

namespace TFBGames
{
    /// <summary>The physics step setting.</summary>
    public partial class FixedTimeStepService : MonoBehaviour
    {
        public enum FixedTimeStep
        {
            Default,
            Halved
        }

        public FixedTimeStep CurrentFixedTimeStep { get; set; }
    }
}
