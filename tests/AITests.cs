/*
 * Tests that the AI picks enemies and friends across every team. Each test registers any extra
 * teams before entering battle, because the AI reads the team list only when a battle starts. It
 * then spawns units on one line far from the rest of the scene, steps frames, and reads the units'
 * ECS components to see whom each one targets and how many attackers each one has. Dispose
 * destroys the spawned objects and removes only the teams this test registered. If it removed any,
 * it restarts a battle so the AI drops them, then returns to placement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Host;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.GameState;
using Mod_Name;
using Unity.Entities;
using UnityEngine;
using Xunit;
using Team = Landfall.TABS.Team;

namespace MultiTeam.Tests
{
    /// <summary>The AI picks enemies and friends across every team; effects keep their owner's team (issue 8).</summary>
    public class AITests : IDisposable
    {
        /// <summary>
        /// Team value 6 is registered as a dynamic team only in the tests that pass it to
        /// StartBattleWith.
        /// </summary>
        private static readonly Team Six = (Team)6;

        /// <summary>
        /// Every spawned unit's GameObject goes here so that Dispose can destroy it.
        /// </summary>
        private readonly List<GameObject> m_objects = new List<GameObject>();
        /// <summary>
        /// Only the teams this test registered, so Dispose undoes only its own registrations.
        /// </summary>
        private readonly List<Team> m_registered = new List<Team>();

        public AITests()
        {
            Game.Boot();
        }

        public void Dispose()
        {
            foreach (GameObject go in m_objects)
                UnityEngine.Object.Destroy(go);
            // The team list changes only when teams were registered, so only then is a battle
            // restarted.
            if (m_registered.Count > 0)
            {
                foreach (Team team in m_registered)
                {
                    // The teams are removed through the private static fields, and the field names
                    // must match those in TeamEnumExtension.
                    Registered<HashSet<Team>>("s_dynamicTeams").Remove(team);
                    Registered<Dictionary<Team, string>>("s_dynamicTeamNames").Remove(team);
                }
                // This is called after the removals, so no cached team list is read before they
                // take effect.
                TeamEnumExtension.ClearCachedTeams();
                // The AI reads the team list anew when a battle starts.
                if (Harness.States.GameState == GameState.BattleState)
                    Harness.States.EnterPlacementState();
                Harness.States.EnterBattleState();
            }
            if (Harness.States.GameState != GameState.PlacementState)
                Harness.States.EnterPlacementState();
            // Unity destroys objects at the end of a frame, so two frames let the destruction and
            // the state change settle before the next test.
            Frames.Step(2);
        }

        private static EntityManager Entities => Game.EntityManager;

        private static T Registered<T>(string field)
        {
            return (T)typeof(TeamEnumExtension).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>Registers the teams as the team menu does, then starts a battle, in which the AI reads the team list anew.</summary>
        private void StartBattleWith(params Team[] teams)
        {
            // Teams that are already dynamic are skipped, so Dispose never removes a registration
            // this test did not make.
            foreach (Team team in teams.Where(t => !TeamEnumExtension.IsDynamicTeam(t)))
            {
                TeamEnumExtension.RegisterDynamicTeam(team, $"Team {(int)team}");
                m_registered.Add(team);
            }
            Harness.States.EnterBattleState();
        }

        /// <summary>A Farmer (or a unit of the blueprint) of the team at x, far from the rest of the scene, placed as the brush places it.</summary>
        private Unit Spawn(Team team, float x, UnitBlueprint blueprint = null)
        {
            // Units share z = 1000 and differ only in x. For example, x = 3 places the unit at
            // (1003, 0, 1000), so the distances between units are just the differences in x.
            Unit unit = Game.Brush.PlaceUnitInternal(blueprint ?? Game.Farmer, team, new Vector3(1000f + x, 0f, 1000f), Quaternion.identity,
                false, null, false, false, 0);
            m_objects.Add(unit.gameObject);
            return unit;
        }

        private static T Get<T>(Unit unit) where T : struct, IComponentData
        {
            return Entities.GetComponentData<T>(Game.UnitEntities.GetEntity(unit));
        }

        private static void Retarget<T>(Unit unit, T targeting) where T : struct, IComponentData
        {
            Entity entity = Game.UnitEntities.GetEntity(unit);
            // Removing FindEnemyTargeting leaves the given friendly targeting component as the
            // only one that picks a target for the unit.
            Entities.RemoveComponent<FindEnemyTargeting>(entity);
            Entities.AddComponentData(entity, targeting);
        }

        private static Unit TargetOf(Unit unit, IEnumerable<Unit> units)
        {
            Entity target = Get<HasTargetTag>(unit).Target;
            // This gives null when the target entity is none of the given units.
            return units.SingleOrDefault(u => Game.UnitEntities.GetEntity(u) == target);
        }

        [Fact]
        public void EnemyTargetingSpansEveryTeamAndCountsAttackers()
        {
            StartBattleWith(Six);
            Unit red = Spawn(Team.Red, 0f), six = Spawn(Six, 3f), blue = Spawn(Team.Blue, 10f);
            var units = new[] { red, six, blue };

            // Enough frames for a count that carried over from frame to frame to show.
            Frames.Step(10);

            // Red is at 0, Six at 3 and Blue at 10. Red's nearest enemy is Six (3 away), Blue's is
            // Six (7 away, against 10 to Red), and Six's is Red (3, against 7).
            Assert.Same(six, TargetOf(red, units));
            Assert.Same(six, TargetOf(blue, units));
            Assert.Same(red, TargetOf(six, units));
            Assert.Contains(Get<IsTarget>(six).Targetee, new[] { red, blue }.Select(Game.UnitEntities.GetEntity));
            Assert.Equal(Game.UnitEntities.GetEntity(six), Get<IsTarget>(red).Targetee);
            // Red is targeted by Six (1), Six by both Red and Blue (2), and Blue by no one (0).
            Assert.Equal(new[] { 1f, 2f, 0f }, units.Select(u => Get<BeingTargetedBy>(u).Value));
        }

        [Fact]
        public void FreeForAllAbove50TeamsTargetsOtherTeamsAndMarksTargets()
        {
            // Forty-five dynamic teams with values 1000 to 1044 are added on top of the built-in
            // ones.
            Team[] ffa = Enumerable.Range(1000, 45).Select(i => (Team)i).ToArray();
            StartBattleWith(ffa);
            Unit a = Spawn(ffa[0], 0f), b = Spawn(ffa[1], 2f), c = Spawn(ffa[2], 5f);
            var units = new[] { a, b, c };

            Frames.Step(10);

            // A is at 0, B at 2 and C at 5. A and B pick each other (2 apart), and C picks B (3,
            // against 5 to A), so the counts are A 1, B 2 and C 0.
            Assert.Same(b, TargetOf(a, units));
            Assert.Same(a, TargetOf(b, units));
            Assert.Same(b, TargetOf(c, units));
            Assert.Equal(Game.UnitEntities.GetEntity(b), Get<IsTarget>(a).Targetee);
            Assert.Contains(Get<IsTarget>(b).Targetee, new[] { a, c }.Select(Game.UnitEntities.GetEntity));
            Assert.Equal(new[] { 1f, 2f, 0f }, units.Select(u => Get<BeingTargetedBy>(u).Value));
        }

        [Fact]
        public void ExtendedTeamsGetFriendlyTargetsByEachSystemsScore()
        {
            StartBattleWith(Six);
            // All five units are on team Six. Rich is the only Archer and stands farthest away, at
            // x = 20.
            Unit pricey = Spawn(Six, 0f), healer = Spawn(Six, 1f), nearest = Spawn(Six, 2.6f), rich = Spawn(Six, 20f, Game.Archer), near = Spawn(Six, 3f);
            var units = new[] { pricey, healer, nearest, rich, near };
            Retarget(pricey, new FindFriendlyHighestPriceTargeting());
            Retarget(healer, new FindFriendlyTargeting());
            Retarget(nearest, new FindNearestFriendTargeting());
            Frames.Step();
            // Health is lowered after a first frame with the new components. Rich is then the only
            // wounded friend when the healer's targeting runs.
            rich.data.health = 10f;

            Frames.Step();

            // Pricey picks Rich even though it is farthest, because the test expects price rather
            // than distance to decide.
            Assert.Same(rich, TargetOf(pricey, units));
            Assert.Same(rich, TargetOf(healer, units));
            // Nearest is at 2.6, so Near at 3 (0.4 away) beats Healer at 1 (1.6 away).
            Assert.Same(near, TargetOf(nearest, units));
            Assert.Equal(Game.UnitEntities.GetEntity(nearest), Get<IsTarget>(near).Targetee);
        }

        [Fact]
        public void ClosestUnitTargetsListsEveryOtherTeamNearestFirst()
        {
            // Teams 2 and 3 are built-in extended teams, so no registration is needed.
            StartBattleWith();
            Unit red = Spawn(Team.Red, 0f), blue = Spawn(Team.Blue, 10f), green = Spawn((Team)2, 3f), yellow = Spawn((Team)3, 6f);
            var check = red.gameObject.AddComponent<CheckClosestUnitTargets>();

            string log = Harness.CaptureLog(() => Frames.Step(2));

            Assert.DoesNotContain("CheckClosestUnitTargets补丁执行失败", log);
            // Only the other teams' units are kept, ordered by their distance from Red at 0: Green
            // at 3, Yellow at 6, Blue at 10.
            Assert.Equal(new[] { green, yellow, blue }, check.closestUnits.Where(new[] { blue, green, yellow }.Contains));
        }

        [Fact]
        public void BattleStartRefreshesTheAITeamList()
        {
            string log = Harness.CaptureLog(() => Harness.States.EnterBattleState());

            int count = TeamEnumExtension.GetAllTeamsIncludingExtended().Length;
            // The patch logs the team count at battle start, and that count must match the
            // extended team list.
            Assert.Contains($"[MultiTeamAIPatches] 战斗开始 - 队伍数: {count}", log);
        }

        [Fact]
        public void TargetableEffectExplodesWithItsOwnersTeam()
        {
            StartBattleWith();
            // The owner stands 20 units away from the blast. The target (Red) is at 0, the ally on
            // Six at 1 and Blue at 2.
            Unit owner = Spawn(Six, -20f), target = Spawn(Team.Red, 0f), ally = Spawn(Six, 1f), blue = Spawn(Team.Blue, 2f);
            var effect = owner.gameObject.AddComponent<AddTargetableEffect>();
            effect.EffectPrefab = Game.ExplosionEffectPrefab;
            Frames.Step();

            effect.DoEffect(owner.transform, target.transform);

            Explosion explosion = target.GetComponentInChildren<Explosion>();
            // Explosion keeps its team, owner and team holder in private fields, so they are read
            // by reflection.
            object Field(string name) => typeof(Explosion).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(explosion);
            Assert.Equal(Six, Field("team"));
            Assert.Same(owner, Field("ownUnit"));
            Assert.Equal(Six, ((TeamHolder)Field("teamHolder")).team);
            // The blast halves the health of the two enemies from 100 to 50 and spares the ally on
            // the owner's team.
            Assert.Equal(new[] { 50f, 100f, 50f }, new[] { target, ally, blue }.Select(u => u.data.health));
        }

        [Fact]
        public void EffectLookupsTreatEveryOtherTeamAsEnemy()
        {
            StartBattleWith();
            Unit red = Spawn(Team.Red, 0f), blue = Spawn(Team.Blue, 10f), green = Spawn((Team)2, 3f);
            // The hands and the assassin effect are parented under Red, so they act for Red.
            // Green, 3 away, is Red's nearest other team, ahead of Blue at 10.
            var hands = new GameObject("Hands").AddComponent<DarkPHands>();
            hands.transform.SetParent(red.transform, false);
            var assassin = new GameObject("Assassin").AddComponent<AssassinPoofEffect>();
            assassin.transform.SetParent(red.transform, false);
            // The emperor's unit is on team 2 at −5. Green is its own team, and Red at 0 (5 away)
            // is nearer than Blue (15 away).
            var emperorUnit = Spawn((Team)2, -5f);
            var emperor = emperorUnit.gameObject.AddComponent<EmperorPoofEffect>();
            Frames.Step(2);

            assassin.DoEffect();
            emperor.DoEffect();
            Frames.Step(2);

            Assert.Same(green, hands.target);
            Assert.Same(green, assassin.target);
            Assert.Same(red, emperor.target);
        }

        [Fact]
        public void ClosestUnitTargetsFallsBackToTheGameAndStillSeesEveryOtherTeam()
        {
            StartBattleWith();
            Unit red = Spawn(Team.Red, 0f), blue = Spawn(Team.Blue, 10f), green = Spawn((Team)2, 3f);
            // Without a main rig, Green makes the patch fail and log its failure message, so the
            // game's own lookup runs instead.
            green.data.mainRig = null;
            var check = red.gameObject.AddComponent<CheckClosestUnitTargets>();
            string log = Harness.CaptureLog(() => Frames.Step(2));

            Assert.Contains("[MultiTeamAIPatches] CheckClosestUnitTargets补丁执行失败", log);
            // Even through the game's own lookup, Green (3 away) comes before Blue (10 away).
            Assert.Equal(new[] { green, blue }, check.closestUnits.Where(new[] { blue, green }.Contains));
        }
    }
}
