// Stand-in for the game's unit effects and explosions, written from the plug-in's calls: DataHandler,
// UnitEffectBase, AddTargetableEffect and Explosion (an explosion hurts units that are not of its team).
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>A unit's body data: its main rig and health.</summary>
    public partial class DataHandler : MonoBehaviour
    {
        public Transform mainRig;

        public float health = 100f;

        /// <summary>Whether the unit this data belongs to has died.</summary>
        public bool Dead => dead;

        private void Awake()
        {
            if (mainRig == null)
                mainRig = transform;
        }
    }

    /// <summary>An effect put on a unit; doing it sets off the explosions under it.</summary>
    public partial class UnitEffectBase : MonoBehaviour
    {
        public float damageMultiplier = 1f;

        /// <summary>The effect of the same kind as prefab already on target's unit, or null when there is none.</summary>
        public static UnitEffectBase AddEffectToTarget(GameObject target, UnitEffectBase prefab)
        {
            foreach (UnitEffectBase effect in target.transform.root.GetComponentsInChildren<UnitEffectBase>())
            {
                if (effect.GetType() == prefab.GetType())
                    return effect;
            }
            return null;
        }

        public virtual void DoEffect()
        {
            foreach (Explosion explosion in GetComponentsInChildren<Explosion>())
                explosion.Explode();
        }

        /// <summary>The effect is hit again: it goes off once more.</summary>
        public virtual void Ping()
        {
            DoEffect();
        }
    }

    /// <summary>Puts its effect on a target unit, owned by this component's unit.</summary>
    public partial class AddTargetableEffect : MonoBehaviour
    {
        public UnitEffectBase EffectPrefab;

        public float damageMultiplier = 1f;

        private Unit unit;

        private TeamHolder rootTeamHolder;

        /// <summary>The game's version: the effect is spawned on the target's root with the owner's TeamHolder.</summary>
        public void DoEffect(Transform startPoint, Transform target)
        {
            UnitEffectBase existing = UnitEffectBase.AddEffectToTarget(target.gameObject, EffectPrefab);
            if (existing != null)
            {
                existing.Ping();
                return;
            }
            if (unit == null || rootTeamHolder == null)
                TeamHolder.GetTeamRelevantComponents(transform.root, ref unit, ref rootTeamHolder);
            UnitEffectBase effect = Instantiate(EffectPrefab, target.root);
            effect.transform.position = target.root.position;
            effect.damageMultiplier = damageMultiplier;
            TeamHolder.AddTeamHolder(effect.gameObject, unit, rootTeamHolder);
            effect.DoEffect();
        }
    }

    /// <summary>Hurts every unit within its radius that is not of its team (and not its own unit).</summary>
    public partial class Explosion : MonoBehaviour
    {
        public bool automatic;

        public float radius = 5f;

        public float damage = 50f;

        private TeamHolder teamHolder;

        private Team team;

        private Unit ownUnit;

        /// <summary>The explosion takes the TeamHolder above it and its team.</summary>
        public void Start()
        {
            if (teamHolder == null)
                teamHolder = GetComponentInParent<TeamHolder>();
            if (teamHolder != null)
                team = teamHolder.team;
        }

        public void Explode()
        {
            foreach (Unit unit in FindObjectsOfType<Unit>())
            {
                DataHandler data = unit.data;
                if (unit.Team == team || unit == ownUnit || data == null)
                    continue;
                if (Vector3.Distance(data.mainRig.position, transform.position) <= radius)
                    data.health -= damage;
            }
        }
    }
}
