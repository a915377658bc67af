// Stand-in for the game's unit placement brush and its cursor, written from the plug-in's calls: each
// frame of the placement phase the current brush behaviour hovers what is under the cursor, and a left
// click runs its primary action. Red and Blue deployment zones decide where each team places.
using System;
using System.Collections.Generic;
using Landfall.TABC;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.WinConditions;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace Landfall.TABS.UnitPlacement
{
    public enum PlacementCursorState
    {
        Normal,
        Invalid
    }

    /// <summary>The cursor under the mouse while placing: it shows whether a click would place.</summary>
    public partial class PlacementCursor
    {
        public PlacementCursorState State { get; private set; } = PlacementCursorState.Normal;

        public void SetCursorState(PlacementCursorState state)
        {
            State = state;
        }
    }

    /// <summary>A team's deployment zone: the ground between Min and Max (x and z), units facing Facing.</summary>
    public partial class DeploymentZone
    {
        public Team Team;

        public Vector3 Min;

        public Vector3 Max;

        public Quaternion Facing = Quaternion.identity;

        public bool Contains(Vector3 position)
        {
            return position.x >= Min.x && position.x <= Max.x && position.z >= Min.z && position.z <= Max.z;
        }
    }

    public partial class UnitPlacementBrush : MonoBehaviour
    {
        public readonly List<DeploymentZone> DeploymentZones = new List<DeploymentZone>();

        /// <summary>The blueprint a click places.</summary>
        public UnitBlueprint SelectedBlueprint;

        /// <summary>What the mouse is over (the stand-in has no raycasts: the scene sets these).</summary>
        public Vector3 CursorPosition;

        public GameObject HoveredObject;

        public GameObject HoveredUnit;

        /// <summary>How many units a player may place per team.</summary>
        public int UserPlacementMaxUnits = 100;

        private bool m_shouldUpdate;

        public PlacementCursor Cursor { get; } = new PlacementCursor();

        public BrushBehaviourBase BrushBehaviour { get; private set; }

        public void ShouldUpdate(bool shouldUpdate)
        {
            m_shouldUpdate = shouldUpdate;
        }

        public T InitializeBrushWithType<T>() where T : BrushBehaviourBase
        {
            return (T)InitializeBrushWithType(typeof(T));
        }

        public BrushBehaviourBase InitializeBrushWithType(Type type)
        {
            BrushBehaviour = (BrushBehaviourBase)Activator.CreateInstance(type);
            BrushBehaviour.UnitPlacementBrush = this;
            return BrushBehaviour;
        }

        private void Awake()
        {
            if (BrushBehaviour == null)
                InitializeBrushWithType<BrushBehaviourUnitPlacer>();
        }

        private void Update()
        {
            GameStateManager gameState = ServiceLocator.GetService<GameStateManager>();
            if (gameState == null || gameState.GameState != GameState.GameState.PlacementState)
                return;
            if (HoveredUnit == null && HoveredObject != null)
                BrushBehaviour.HoveringStaticSceneObjects(HoveredObject, CursorPosition, Vector3.up);
            if (Input.GetMouseButtonDown(0))
            {
                if (HoveredUnit != null)
                    BrushBehaviour.PrimaryActionOnObject(HoveredUnit);
                else if (HoveredObject != null)
                    BrushBehaviour.PrimaryActionOnGround(CursorPosition);
            }
        }

        /// <summary>The team whose deployment zone is under the cursor.</summary>
        public Team GetTeamAtCursorPosition()
        {
            return BrushBehaviour.GetTeamAreaAtPosition(CursorPosition, out _);
        }

        /// <summary>
        /// Spawns a unit of the blueprint for the team. With costsBudget nothing is placed unless the team
        /// can afford it, and the cost is spent; with checkUserPlacementMaxUnits nothing is placed once the
        /// team's layout is full; with addToLayout the unit joins the team's layout.
        /// </summary>
        public Unit PlaceUnitInternal(UnitBlueprint blueprint, Team team, Vector3 position, Quaternion rotation,
            bool addToLayout, RuntimeReference runtimeReference, bool costsBudget, bool checkUserPlacementMaxUnits,
            int martianInstanceId)
        {
            BaseGameMode gameMode = ServiceLocator.GetService<GameModeService>().CurrentGameMode;
            List<TABSCampaignLevelAsset.TABSLayoutUnit> layout = gameMode.TeamLayouts.GetTeamLayout(team);
            if (checkUserPlacementMaxUnits && layout.Count >= UserPlacementMaxUnits)
                return null;
            int cost = (int)blueprint.GetUnitCost(true);
            if (costsBudget)
            {
                if (!gameMode.BattleBudget.CanAfford(team, cost))
                    return null;
                gameMode.BattleBudget.SpendAmount(team, cost);
            }

            GameObject go = Instantiate(blueprint.UnitBase);
            go.name = blueprint.Entity.Name;
            go.transform.position = position;
            go.transform.rotation = rotation;
            Unit unit = go.GetComponent<Unit>();
            unit.Team = team;
            unit.unitBlueprint = blueprint;
            unit.RuntimeReference = runtimeReference;
            foreach (TeamColor teamColor in go.GetComponentsInChildren<TeamColor>(true))
                teamColor.SetTeam(team);
            go.SetActive(true);
            foreach (TABCUnitUI unitUI in go.GetComponentsInChildren<TABCUnitUI>(true))
                unitUI.Init(unit);

            if (addToLayout)
            {
                layout.Add(new TABSCampaignLevelAsset.TABSLayoutUnit
                {
                    m_unitBlueprint = blueprint,
                    m_position = position,
                    // Placement rotations turn about y only: the layout keeps that angle in degrees.
                    Rotation = (float)(2.0 * Math.Atan2(rotation.y, rotation.w) * 180.0 / Math.PI),
                    RuntimeReference = unit.RuntimeReference
                });
            }
            return unit;
        }

        /// <summary>Takes a placed unit off the field and out of its team's layout.</summary>
        public void RemoveUnitInternal(Unit unit, Team team)
        {
            List<TABSCampaignLevelAsset.TABSLayoutUnit> layout = ServiceLocator.GetService<GameModeService>().CurrentGameMode.TeamLayouts.GetTeamLayout(team);
            layout.RemoveAll(u => u.RuntimeReference != null && u.RuntimeReference == unit.RuntimeReference);
            Destroy(unit.gameObject);
        }
    }
}
