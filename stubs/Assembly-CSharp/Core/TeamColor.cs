// Stand-in for the game's team colouring (TeamColor component, TeamColorPaletteData), written from the
// plug-in's calls: the game's own two-team choice of Red or Blue colour and material.
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>Colours a unit's renderers with its team's material.</summary>
    public partial class TeamColor : MonoBehaviour
    {
        public Material redMaterial;

        public Material blueMaterial;

        /// <summary>Called when the unit's team is set.</summary>
        public void SetTeam(Team team)
        {
            UpdateTeamColors((int)team);
        }

        private void UpdateTeamColors(int team)
        {
            Material material = GetTeamMaterial((Team)team);
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
                renderer.sharedMaterial = material;
        }

        private Material GetTeamMaterial(Team team)
        {
            return team == Team.Red ? redMaterial : blueMaterial;
        }
    }

    /// <summary>A colour theme: the Red and Blue materials of one palette entry.</summary>
    public partial class TeamColorPaletteData
    {
        public int ColorIndex;

        public Material m_materialRed;

        public Material m_materialBlue;

        public Color GetColor(Team team)
        {
            return GetMaterial(team).color;
        }

        public Material GetMaterial(Team team)
        {
            return team == Team.Red ? m_materialRed : m_materialBlue;
        }
    }
}
