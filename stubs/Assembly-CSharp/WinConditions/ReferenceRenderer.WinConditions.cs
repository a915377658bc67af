// Stand-in for the game's ReferenceRenderer behaviour (icons over the units win conditions name), written from
// the plug-in's calls: the game's own version knows Red's and Blue's conditions only.
using Landfall.TABS.GameMode;
using Landfall.TABS.WinConditions;
using UnityEngine;

namespace Landfall.TABS.UI
{
    public partial class ReferenceRenderer
    {
        /// <summary>The icon prefab is an inactive child carrying a WinConTargetUI.</summary>
        private void Awake()
        {
            m_unitIconPrefab = GetComponentInChildren<WinConTargetUI>(true)?.gameObject;
            m_attackPreset = new WinConTargetUIPreset();
        }

        private void Start()
        {
            m_referenceService = ServiceLocator.GetService<RuntimeReferenceService>();
        }

        /// <summary>Follows the current game mode's conditions.</summary>
        private void Update()
        {
            m_WindConditionPropagator = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.WinConditionPropagator;
        }

        /// <summary>A condition names a unit: it gets an icon if it is a valid target.</summary>
        public void AddIconedUnit(ReferenceRequest<Unit> request)
        {
            Unit unit = m_referenceService.GetReferenceTarget(request);
            if (unit != null && CheckUnitReferenceIsValid(unit))
                SetIcon(unit);
        }

        /// <summary>A condition no longer names the unit: its icons go.</summary>
        public void RemoveIconedUnit(ReferenceRequest<Unit> request)
        {
            if (request == null)
                return;
            m_iconInstances.RemoveAll(icon => icon == null);
            foreach (GameObject icon in m_iconInstances.ToArray())
            {
                Unit unit = icon.GetComponent<WinConTargetUI>().Unit;
                if (unit != null && unit.RuntimeReference != null && unit.RuntimeReference.Guid == request.Guid)
                {
                    m_iconInstances.Remove(icon);
                    Destroy(icon);
                }
            }
        }

        /// <summary>True when a condition of Red or Blue names the unit.</summary>
        private bool CheckUnitReferenceIsValid(Unit unit)
        {
            foreach (Team team in new[] { Team.Red, Team.Blue })
            {
                foreach (WinCondition condition in m_WindConditionPropagator.GetWinConditionsForTeam(team))
                {
                    if (m_referenceService.GetReferenceTarget(condition.GetUnitToKill()) == unit)
                        return true;
                }
            }
            return false;
        }

        /// <summary>An icon over the unit in its team's colour.</summary>
        private void SetIcon(Unit unit)
        {
            GameObject icon = Instantiate(m_unitIconPrefab);
            Color color = unit.Team == Team.Red ? Color.red : Color.blue;
            icon.GetComponent<WinConTargetUI>().Setup(m_attackPreset, unit, color, color);
            icon.transform.SetParent(unit.transform, false);
            m_iconInstances.Add(icon);
        }
    }
}
