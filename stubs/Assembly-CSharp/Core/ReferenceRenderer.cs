// Stand-in for the game's win-condition target markers (ReferenceRenderer, WinConTargetUI and its preset),
// written from the plug-in's calls. The renderer's methods are in WinConditions/ (issue 6's part).
using System.Collections.Generic;
using Landfall.TABS.WinConditions;
using UnityEngine;

namespace Landfall.TABS.UI
{
    /// <summary>Marks the units that win conditions name with an icon.</summary>
    public partial class ReferenceRenderer : MonoBehaviour
    {
        private WinConditionPropagator m_WindConditionPropagator;

        private RuntimeReferenceService m_referenceService;

        private GameObject m_unitIconPrefab;

        private WinConTargetUIPreset m_attackPreset;

        private List<GameObject> m_iconInstances = new List<GameObject>();
    }

    /// <summary>The look of a target icon.</summary>
    public partial class WinConTargetUIPreset
    {
    }

    /// <summary>A target icon over a unit.</summary>
    public partial class WinConTargetUI : MonoBehaviour
    {
        public WinConTargetUIPreset Preset;

        public Unit Unit;

        public Color PrimaryColor;

        public Color SecondaryColor;

        public void Setup(WinConTargetUIPreset preset, Unit unit, Color primaryColor, Color secondaryColor)
        {
            Preset = preset;
            Unit = unit;
            PrimaryColor = primaryColor;
            SecondaryColor = secondaryColor;
        }
    }
}
