// Stand-in for the game's battle UI countdown (BattleUIController, WinConditionTimerUI and its show/hide
// animation), written from the plug-in's calls: the game's own version looks at Red and Blue only.
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.WinConditions;
using UnityEngine;

namespace Landfall.TABS.UI.BattleUI
{
    public partial class BattleUIController : MonoBehaviour
    {
        private WinConditionTimerUI m_winConditionTimerUi;
        private CodeAnimation m_codeAnimation;
        private TimeLimitWinCondition m_timeLimitWinCondition;

        private void Awake()
        {
            m_winConditionTimerUi = GetComponentInChildren<WinConditionTimerUI>(true);
            m_codeAnimation = GetComponentInChildren<CodeAnimation>(true);
        }

        private void Start()
        {
            ServiceLocator.GetService<GameStateManager>().GameStateChanged += OnGameStateChanged;
        }

        private void OnGameStateChanged(Landfall.TABS.GameState.GameState state)
        {
            if (state == Landfall.TABS.GameState.GameState.BattleState)
                OnEnterBattleState();
        }

        /// <summary>Shows the countdown of Red's or Blue's time limit, whichever has less time left.</summary>
        public void OnEnterBattleState()
        {
            m_timeLimitWinCondition = null;
            WinConditionPropagator propagator = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.WinConditionPropagator;
            if (propagator == null)
                return;
            foreach (Team team in new[] { Team.Red, Team.Blue })
            {
                foreach (WinCondition condition in propagator.GetWinConditionsForTeam(team))
                {
                    if (condition is TimeLimitWinCondition timeLimit
                        && (m_timeLimitWinCondition == null || timeLimit.SecondsLeft < m_timeLimitWinCondition.SecondsLeft))
                        m_timeLimitWinCondition = timeLimit;
                }
            }
            if (m_timeLimitWinCondition == null)
                return;
            m_winConditionTimerUi.SetTeamText(m_timeLimitWinCondition.OwningTeam);
            m_codeAnimation.PlayIn();
        }

        private void Update()
        {
            if (m_timeLimitWinCondition != null)
                m_winConditionTimerUi.SetTime(m_timeLimitWinCondition.SecondsLeft);
        }
    }

    public partial class WinConditionTimerUI : MonoBehaviour
    {
        /// <summary>The seconds the timer shows.</summary>
        public float SecondsShown { get; private set; }

        public void SetTeamText(Team team)
        {
            var text = GetComponent<LocalizeText>();
            text.LocaleID = team == Team.Red ? "WIN_CON_RED_WINS_IN" : "WIN_CON_BLUE_WINS_IN";
            text.Args = null;
        }

        public void SetTime(float seconds)
        {
            SecondsShown = seconds;
        }
    }

    /// <summary>Shows (PlayIn) and hides (PlayOut) the countdown.</summary>
    public partial class CodeAnimation : MonoBehaviour
    {
        public void PlayIn()
        {
            gameObject.SetActive(true);
        }

        public void PlayOut()
        {
            gameObject.SetActive(false);
        }
    }
}
