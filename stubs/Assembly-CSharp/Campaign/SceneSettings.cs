// Stand-in for the game's level scene settings (SceneSettings, TABSSceneSettings), written from the plug-in's calls.
using System;
using Landfall.TABS.GameMode;
using Landfall.TABS.WinConditions;
using UnityEngine;

namespace Landfall.TABS.Workshop
{
    // The saved scene settings of a level: the team line and the win conditions.
    [Serializable]
    public partial class TABSSceneSettings
    {
        private Vector3 m_teamLineCenter;
        private float m_teamLineRotation;
        private float m_teamLineRadius;
        private int m_teamLineType;
        private bool m_teamSwap;
        private SerializedEvaluator[] m_winEvaluators;

        public TABSSceneSettings(Vector3 teamLineCenter, float teamLineRotation, float teamLineRadius, int teamLineType, bool teamSwap, SerializedEvaluator[] evaluators)
        {
            m_teamLineCenter = teamLineCenter;
            m_teamLineRotation = teamLineRotation;
            m_teamLineRadius = teamLineRadius;
            m_teamLineType = teamLineType;
            m_teamSwap = teamSwap;
            m_winEvaluators = evaluators;
        }

        public float TeamLineRotation => m_teamLineRotation;

        public float TeamLineRadius => m_teamLineRadius;

        public int TeamLineType => m_teamLineType;

        public bool TeamSwap => m_teamSwap;

        public SerializedEvaluator[] WinEvaluators => m_winEvaluators;

        public Vector3 GetTeamLineCenter()
        {
            return m_teamLineCenter;
        }
    }

    // The scene's live settings; SerializedSettings is their saved form.
    public partial class SceneSettings : MonoBehaviour
    {
        public static SceneSettings Instance { get; private set; }

        public Vector3 TeamLineCenter;
        public float TeamLineRotation;
        public float TeamLineRadius = 20f;
        public int TeamLineType;
        public bool TeamSwap;

        public static TABSSceneSettings SerializedSettings
        {
            get
            {
                if (Instance == null)
                {
                    return null;
                }
                return new TABSSceneSettings(Instance.TeamLineCenter, Instance.TeamLineRotation, Instance.TeamLineRadius,
                    Instance.TeamLineType, Instance.TeamSwap, CurrentWinEvaluators());
            }
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        // Takes over the team line of saved settings.
        public void Apply(TABSSceneSettings settings)
        {
            TeamLineCenter = settings.GetTeamLineCenter();
            TeamLineRotation = settings.TeamLineRotation;
            TeamLineRadius = settings.TeamLineRadius;
            TeamLineType = settings.TeamLineType;
            TeamSwap = settings.TeamSwap;
        }

        // The current game mode's win conditions in their saved form.
        private static SerializedEvaluator[] CurrentWinEvaluators()
        {
            WinConditionPropagator propagator = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.WinConditionPropagator;
            return propagator == null ? new SerializedEvaluator[0] : propagator.GetSerializedWinEvaluators().ToArray();
        }
    }
}
