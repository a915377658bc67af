// Stand-in for the game's unit health-bar UI, written from the plug-in's calls: Init colours the bar
// with the unit's team (Red or Blue).
using Landfall.TABS;
using UnityEngine;
using UnityEngine.UI;

namespace Landfall.TABC
{
    public partial class TABCUnitUI : MonoBehaviour
    {
        public Image m_HealthBar;

        public Color redColor = new Color(0.9f, 0.3f, 0.3f, 1f);

        public Color blueColor = new Color(0.3f, 0.5f, 0.9f, 1f);

        public void Init(Unit unit)
        {
            m_HealthBar.color = unit.Team == Team.Red ? redColor : blueColor;
        }
    }
}
