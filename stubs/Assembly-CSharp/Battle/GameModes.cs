// Stand-in for the game's game modes (BaseGameMode and its kinds) and the GameModeService, written from the
// plug-in's calls: the game's own two-team (Red/Blue) version of starting a battle, placing the layouts,
// units dying and the winner.
using System.Collections;
using System.Collections.Generic;
using DM;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.Budget;
using Landfall.TABS.Budget.Wallets;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.WinConditions;
using Landfall.TABS.Workshop;
using TFBGames;
using Unity.Entities;
using UnityEngine;

namespace Landfall.TABS.GameMode
{
    public partial class BaseGameMode : MonoBehaviour
    {
        public delegate void OnDonePlacingAllUnitsDelegate();

        public bool MatchOver;

        private TaskSequencer m_enterPlacementStateSequencer = new TaskSequencer();

        private FixedTimeStepService m_fixedTimeStepService;

        private MapSelector m_mapSelector = new MapSelector();

        private readonly HashSet<Team> m_placedTeams = new HashSet<Team>();

        public TeamLayouts TeamLayouts { get; } = new TeamLayouts();

        public UnitPlacementBrush Brush { get; private set; }

        public TaskSequencer EnterPlacementStateSequencer => m_enterPlacementStateSequencer;

        public BattleBudget BattleBudget { get; private set; }

        public WinConditionPropagator WinConditionPropagator { get; private set; }

        public CurtainController CurtainController { get; private set; }

        public OnDonePlacingAllUnitsDelegate OnDonePlacingUnitsCallback { get; set; }

        protected virtual void Awake()
        {
            BattleBudget = new BattleBudget(NewWallet(), NewWallet());
        }

        protected virtual void Start()
        {
            m_fixedTimeStepService = ServiceLocator.GetService<FixedTimeStepService>();
            WinConditionPropagator = new WinConditionPropagator(this);
            Brush = FindObjectOfType<UnitPlacementBrush>();
            CurtainController = FindObjectOfType<CurtainController>();
        }

        /// <summary>The kind of wallet each team gets in this mode.</summary>
        protected virtual BaseWallet NewWallet()
        {
            return new SandboxWallet();
        }

        private void Update()
        {
            GameStateManager gameStateManager = ServiceLocator.GetService<GameStateManager>();
            if (!MatchOver && gameStateManager != null && gameStateManager.GameState == GameState.GameState.BattleState)
                WinConditionPropagator?.OnUpdate();
        }

        /// <summary>The start button: when the game can start, the layouts are placed and the battle begins.</summary>
        public bool StartBattle()
        {
            if (!CanStartGame())
                return false;
            StartCoroutine(EnterBattleSequence());
            return true;
        }

        /// <summary>Back to placement: the battle's units go and the layouts are placed again.</summary>
        public void EnterPlacementState()
        {
            StartCoroutine(EnterPlacementSequence());
        }

        private IEnumerator EnterBattleSequence()
        {
            yield return StartCoroutine(PlaceLayoutUnits());
            WinConditionPropagator?.OnBattleStart();
            ServiceLocator.GetService<GameStateManager>()?.EnterBattleState();
        }

        private IEnumerator EnterPlacementSequence()
        {
            m_enterPlacementStateSequencer.IsRunning = true;
            World.Active?.GetExistingManager<TeamSystem>()?.RemoveAll();
            ServiceLocator.GetService<GameStateManager>()?.EnterPlacementState();
            OnPlacementStateEntered();
            yield return StartCoroutine(PlaceLayoutUnits());
            m_enterPlacementStateSequencer.IsRunning = false;
        }

        /// <summary>What a mode does of its own when placement begins.</summary>
        protected virtual void OnPlacementStateEntered()
        {
        }

        /// <summary>Red and Blue both need units, and no placement may be running.</summary>
        private bool CanStartGame()
        {
            if (m_enterPlacementStateSequencer.IsRunning || (Brush != null && Brush.IsRunningPlacementRoutine))
                return false;
            return TeamLayouts.TeamLayoutHasUnits(Team.Red) && TeamLayouts.TeamLayoutHasUnits(Team.Blue);
        }

        private void ResetMatchVariables()
        {
            MatchOver = false;
            m_placedTeams.Clear();
        }

        /// <summary>Places Red's and Blue's layouts anew through the brush, side by side.</summary>
        private IEnumerator PlaceLayoutUnits()
        {
            ResetMatchVariables();
            TABSCampaignLevelAsset.TABSLayoutUnit[] redLayout = TeamLayouts.GetTeamLayout(Team.Red).ToArray();
            TABSCampaignLevelAsset.TABSLayoutUnit[] blueLayout = TeamLayouts.GetTeamLayout(Team.Blue).ToArray();
            TeamLayouts.ClearTeamLayout(Team.Red, true);
            TeamLayouts.ClearTeamLayout(Team.Blue, true);
            Coroutine redPlacement = Brush.PlaceLayout(redLayout, Team.Red, () => DonePlacingUnits(Team.Red));
            Coroutine bluePlacement = Brush.PlaceLayout(blueLayout, Team.Blue, () => DonePlacingUnits(Team.Blue));
            yield return redPlacement;
            yield return bluePlacement;
        }

        /// <summary>Once Red and Blue are both placed, the mode is told and the map buttons come back.</summary>
        private void DonePlacingUnits(Team team)
        {
            m_placedTeams.Add(team);
            if (m_placedTeams.Count < 2)
                return;
            OnDonePlacingUnitsCallback?.Invoke();
            m_mapSelector.SetMapButtonsClickable(true);
        }

        /// <summary>The TeamSystem tells the mode of a death through this, so each kind gets its own OnUnitDied.</summary>
        internal virtual void ReportUnitDeath(Unit unit)
        {
            OnUnitDied(unit);
        }

        /// <summary>A unit died: it leaves the team lists and the win conditions are told.</summary>
        public void OnUnitDied(Unit unit)
        {
            unit.dead = true;
            if (unit.data != null)
                unit.data.dead = true;
            World.Active?.GetExistingManager<TeamSystem>()?.RemoveUnit(unit);
            WinConditionPropagator?.OnUnitDied(unit);
        }

        public void DecideWinner(Team winningTeam, string winSubText)
        {
            MatchOver = true;
            OnWinnerDecided(winningTeam, winSubText);
        }

        /// <summary>The announcement, for Red and Blue.</summary>
        public void OnWinnerDecided(Team winningTeam, string winSubText)
        {
            if (winningTeam != Team.Red && winningTeam != Team.Blue)
                return;
            CurtainController?.PeekCurtains(winningTeam == Team.Red ? "LABEL_RED_VICTORY" : "LABEL_BLUE_VICTORY", winSubText);
        }
    }

    public partial class CampaignGameMode : BaseGameMode
    {
        protected override BaseWallet NewWallet()
        {
            return new CampaignWallet();
        }

        protected override void OnPlacementStateEntered()
        {
            OnEnterPlacementState();
        }
    }

    public partial class SandboxGameMode : BaseGameMode
    {
        private GlobalSettingsHandler.SettingsInstance m_flipColorsSetting;

        protected override void Start()
        {
            base.Start();
            m_flipColorsSetting = ServiceLocator.GetService<GlobalSettingsHandler>()?.GetSettingsInstance("GAMEPLAY_FLIP_COLORS");
        }
    }

    public partial class LocalMultiplayerGameMode : BaseGameMode
    {
        private GlobalSettingsHandler.SettingsInstance m_flipColorsSetting;

        private TeamSystem m_teamSystem;

        private SplitScreenHandler splitScreenHandler = new SplitScreenHandler();

        public SplitScreenHandler SplitScreenHandler => splitScreenHandler;

        protected override BaseWallet NewWallet()
        {
            return new LocalMultiplayerWallet();
        }

        protected override void Start()
        {
            base.Start();
            m_teamSystem = World.Active?.GetOrCreateManager<TeamSystem>();
            m_flipColorsSetting = ServiceLocator.GetService<GlobalSettingsHandler>()?.GetSettingsInstance("GAMEPLAY_FLIP_COLORS");
        }

        internal override void ReportUnitDeath(Unit unit)
        {
            OnUnitDied(unit);
        }

        /// <summary>A death ends split screen once Red or Blue has no units left.</summary>
        public new void OnUnitDied(Unit unit)
        {
            base.OnUnitDied(unit);
            if (m_teamSystem.GetWinConditionTeamUnits(Team.Red).Count == 0 || m_teamSystem.GetWinConditionTeamUnits(Team.Blue).Count == 0)
                splitScreenHandler.EndSplitScreen();
        }
    }

    /// <summary>Split screen of the local multiplayer mode: on until ended.</summary>
    public partial class SplitScreenHandler
    {
        public bool IsSplitScreen { get; private set; } = true;

        public void EndSplitScreen()
        {
            IsSplitScreen = false;
        }
    }

    public partial class GameModeService : MonoBehaviour
    {
        public BaseGameMode CurrentGameMode { get; set; }
    }
}
