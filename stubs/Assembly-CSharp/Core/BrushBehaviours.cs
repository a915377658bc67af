// Stand-in for the game's brush behaviours, written from the plug-in's calls: what the placement brush
// does with the ground or unit under the cursor.
using UnityEngine;

namespace Landfall.TABS.UnitPlacement
{
    public abstract partial class BrushBehaviourBase
    {
        public UnitPlacementBrush UnitPlacementBrush { get; set; }

        /// <summary>The team whose deployment zone holds the position, or NoTeam outside every zone.</summary>
        public Team GetTeamAreaAtPosition(Vector3 worldPosition, out Quaternion rotation)
        {
            foreach (DeploymentZone zone in UnitPlacementBrush.DeploymentZones)
            {
                if (zone.Contains(worldPosition))
                {
                    rotation = zone.Facing;
                    return zone.Team;
                }
            }
            rotation = Quaternion.identity;
            return NoTeam;
        }

        /// <summary>The value GetTeamAreaAtPosition gives outside the deployment zones.</summary>
        public const Team NoTeam = (Team)(-1);

        /// <summary>The cursor is Normal over the deployment zone of the team being placed, Invalid elsewhere.</summary>
        public void HoveringStaticSceneObjects(GameObject go, Vector3 worldPosition, Vector3 surfaceNormal)
        {
            Team area = GetTeamAreaAtPosition(worldPosition, out _);
            bool placeable = (area == Team.Red || area == Team.Blue) && area == UnitPlacementBrush.GetTeamAtCursorPosition();
            UnitPlacementBrush.Cursor.SetCursorState(placeable ? PlacementCursorState.Normal : PlacementCursorState.Invalid);
        }

        public virtual void PrimaryActionOnGround(Vector3 worldPosition)
        {
        }

        public virtual void PrimaryActionOnObject(GameObject go)
        {
        }
    }

    /// <summary>Places the selected blueprint where the cursor is, for the team at the cursor.</summary>
    public partial class BrushBehaviourUnitPlacer : BrushBehaviourBase
    {
        public override void PrimaryActionOnGround(Vector3 worldPosition)
        {
            if (UnitPlacementBrush.Cursor.State != PlacementCursorState.Normal || UnitPlacementBrush.SelectedBlueprint == null)
                return;
            Team team = UnitPlacementBrush.GetTeamAtCursorPosition();
            GetTeamAreaAtPosition(worldPosition, out Quaternion rotation);
            UnitPlacementBrush.PlaceUnitInternal(UnitPlacementBrush.SelectedBlueprint, team, worldPosition, rotation,
                true, null, true, true, 0);
        }
    }

    /// <summary>Picks a unit for a win condition (the pick itself is issue 6's part, in WinConditions/).</summary>
    public partial class BrushBehaviourReferencePicker : BrushBehaviourBase
    {
        public override void PrimaryActionOnObject(GameObject go)
        {
            PickObject(go);
        }

        partial void PickObject(GameObject go);
    }
}
