/*
 * Harmony patches make a few TABS targeting effects collect units from every team except their own
 * while those effects run. A Harmony prefix and finalizer wrap each patched method or coroutine
 * step. The prefix pushes the running object onto a per-thread stack, and the finalizer pops it. A
 * postfix on TeamSystem.GetTeamUnits reads the top of that stack, works out that object's team by
 * reflection and swaps in the combined units of the other teams. The emperor effect's type may
 * appear only after startup, so it can be patched later by a retrying coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using UnityEngine;

namespace Mod_Name
{
    // Makes effects that look up opposing units treat every other side as enemies.
    //
    // While one of the patched effect methods or coroutines is running, the
    // object being processed is kept on a scope stack. TeamSystem.GetTeamUnits()
    // then resolves the caller's own side from that object and returns the units
    // of all other teams. Calls outside such a scope keep the vanilla lookup.
    internal static class UnitComponentTeamFix
    {
        /// <summary>
        /// Each thread gets its own stack, and it stays null until the first BeginScope on that
        /// thread creates it, because a ThreadStatic field is not initialised per thread.
        /// </summary>
        [ThreadStatic]
        private static Stack<object> s_scopes;
        /// <summary>
        /// Set while other teams are being gathered, so that the fallback's own GetTeamUnits calls
        /// pass through the postfix untouched.
        /// </summary>
        [ThreadStatic]
        private static bool s_collecting;
        /// <summary>
        /// Not thread-static: once any attempt patches the emperor effect, later calls from
        /// ApplyPatches or the retry coroutine stop at once.
        /// </summary>
        private static bool s_emperorPatched;

        public static void ApplyPatches(MonoBehaviour host)
        {
            var harmony = new Harmony("Mod_Name.UnitComponentTeamFix");

            MethodInfo getTeamUnits = typeof(TeamSystem).GetMethod(
                nameof(TeamSystem.GetTeamUnits),
                BindingFlags.Public | BindingFlags.Instance);
            // If the method is not found, scopes are still pushed and popped, but nothing reads
            // them and targeting stays vanilla.
            if (getTeamUnits != null)
            {
                harmony.Patch(getTeamUnits, postfix: new HarmonyMethod(
                    typeof(UnitComponentTeamFix), nameof(GetTeamUnitsPostfix)));
            }

            // DoPoof is an iterator, so its body runs in a nested class's MoveNext; patching that
            // covers every resumed step, not just the call that creates the enumerator.
            PatchIterator(harmony, typeof(AssassinPoofEffect), nameof(AssassinPoofEffect.DoPoof));
            PatchMethod(harmony, typeof(DarkPHands).GetMethod(
                "GetClosestOtherUnit", BindingFlags.Instance | BindingFlags.NonPublic));
            PatchMethod(harmony, typeof(CheckClosestUnitTargets).GetMethod(
                "GetUnitsAndSort", BindingFlags.Instance | BindingFlags.NonPublic));

            // EmperorPoofEffect may not be loaded yet. Retry for a bounded period
            // so a late load can still be patched.
            if (!PatchEmperor(harmony) && host != null)
                host.StartCoroutine(RetryEmperor());
        }

        /// <summary>
        /// Tries up to 30 times, one real-time second apart, so the game's time scale does not
        /// stretch the wait. It stops at the first success and afterwards gives up without logging.
        /// </summary>
        private static IEnumerator RetryEmperor()
        {
            var harmony = new Harmony("Mod_Name.UnitComponentTeamFix");
            for (int attempt = 0; attempt < 30; attempt++)
            {
                yield return new WaitForSecondsRealtime(1f);
                if (PatchEmperor(harmony)) yield break;
            }
        }

        private static bool PatchEmperor(Harmony harmony)
        {
            if (s_emperorPatched) return true;
            Type emperor = FindType("EmperorPoofEffect");
            if (emperor == null) return false;
            PatchIterator(harmony, emperor, "DoPoof");
            s_emperorPatched = true;
            return true;
        }

        private static void PatchIterator(Harmony harmony, Type type, string methodName)
        {
            if (type == null) return;
            // Matching is by substring, so every nested type whose name contains the method name
            // has its MoveNext patched.
            foreach (Type nested in type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (nested.Name.IndexOf(methodName, StringComparison.Ordinal) >= 0)
                {
                    MethodInfo next = nested.GetMethod(
                        "MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    PatchMethod(harmony, next);
                }
            }
        }

        private static void PatchMethod(Harmony harmony, MethodInfo method)
        {
            if (method == null) return;
            // Each call pushes in the prefix and pops in the finalizer, so the stack stays
            // balanced even when the patched method throws.
            harmony.Patch(
                method,
                prefix: new HarmonyMethod(typeof(UnitComponentTeamFix), nameof(BeginScope)),
                finalizer: new HarmonyMethod(typeof(UnitComponentTeamFix), nameof(EndScope)));
        }

        private static void BeginScope(object __instance)
        {
            if (__instance == null) return;
            if (s_scopes == null) s_scopes = new Stack<object>();
            s_scopes.Push(__instance);
        }

        /// <summary>
        /// Returning the incoming exception makes Harmony rethrow it unchanged; the finalizer only
        /// pops the stack and does not swallow errors.
        /// </summary>
        private static Exception EndScope(Exception __exception)
        {
            if (s_scopes != null && s_scopes.Count > 0) s_scopes.Pop();
            return __exception;
        }

        private static void GetTeamUnitsPostfix(TeamSystem __instance, ref List<Unit> __result)
        {
            // Only the innermost scope counts: when patched calls nest, the most recently entered
            // owner decides the team.
            if (s_collecting || s_scopes == null || s_scopes.Count == 0) return;
            Team? ownTeam = ResolveOwnTeam(s_scopes.Peek());
            if (!ownTeam.HasValue) return;   // no overwrite: vanilla opposition lookup

            s_collecting = true;
            try
            {
                // Guard against re-entry while the other teams are collected.
                __result = CollectOtherTeamUnits(__instance, ownTeam.Value);
            }
            finally
            {
                s_collecting = false;
            }
        }

        /// <summary>
        /// With the private dictionary, lists are concatenated for every key except ownTeam, and
        /// null lists are skipped. For example, if own is Team0 with 3 units and Team1 has 2, the
        /// result holds those 2. The result is always a new list.
        /// </summary>
        private static List<Unit> CollectOtherTeamUnits(TeamSystem teamSystem, Team ownTeam)
        {
            var result = new List<Unit>();
            FieldInfo field = typeof(TeamSystem).GetField(
                "m_teamUnits", BindingFlags.Instance | BindingFlags.NonPublic);
            var teamUnits = field?.GetValue(teamSystem) as Dictionary<Team, List<Unit>>;
            if (teamUnits != null)
            {
                foreach (var pair in teamUnits)
                {
                    if (pair.Key != ownTeam && pair.Value != null) result.AddRange(pair.Value);
                }
                return result;
            }

            // Public fallback when the private dictionary is not available.
            foreach (Team team in TeamEnumExtension.GetAllTeamsIncludingExtended())
            {
                if (team == ownTeam) continue;
                // This goes through the patched GetTeamUnits, but s_collecting is true here, so
                // the postfix returns early and each call yields that team's plain list.
                List<Unit> units = teamSystem.GetTeamUnits(team);
                if (units != null) result.AddRange(units);
            }
            return result;
        }

        /// <summary>
        /// Checks in order: the effect's own Team-typed team field when useUnitTeam is false, then
        /// a non-null Unit in a field named unit or Unit, then a Unit on the component or its
        /// parents. Otherwise it returns null, which leaves the vanilla result.
        /// </summary>
        private static Team? ResolveOwnTeam(object owner)
        {
            owner = Unwrap(owner);
            if (owner == null) return null;

            Type type = owner.GetType();
            // With the useUnitTeam marker off, the effect's own team field decides; with it on,
            // the unit's team below does.
            if (type.GetField("useUnitTeam", BindingFlags.Instance |
                BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(owner) is false)
            {
                FieldInfo teamField = type.GetField("team", BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic);
                if (teamField != null && teamField.FieldType == typeof(Team))
                    return (Team)teamField.GetValue(owner);
            }

            foreach (string name in new[] { "unit", "Unit" })
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null || !typeof(Unit).IsAssignableFrom(field.FieldType)) continue;
                // A field that exists but holds null falls through to the next name and then to
                // the component search.
                if (field.GetValue(owner) is Unit unit) return unit.Team;
            }

            if (owner is Component component)
            {
                Unit unit = component.GetComponentInParent<Unit>();
                if (unit != null) return unit.Team;
            }
            return null;
        }

        /// <summary>
        /// A coroutine's MoveNext instance keeps its owning object in a field named
        /// &lt;&gt;4__this, and that object replaces it here so the effect's fields are read. If
        /// that field holds null, the team lookup ends with null.
        /// </summary>
        private static object Unwrap(object owner)
        {
            if (owner == null) return null;
            FieldInfo closure = owner.GetType().GetField("<>4__this",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return closure != null ? closure.GetValue(owner) : owner;
        }

        /// <summary>
        /// Matches on the simple name only, ignoring namespace. The first match in GetAssemblies
        /// order wins.
        /// </summary>
        private static Type FindType(string typeName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly assembly in assemblies)
            {
                Type found = null;
                try
                {
                    foreach (Type type in assembly.GetTypes())
                    {
                        if (type != null && type.Name == typeName) { found = type; break; }
                    }
                }
                catch (ReflectionTypeLoadException e)
                {
                    // Search the types that did load; types that failed are skipped.
                    if (e.Types == null) continue;
                    foreach (Type type in e.Types)
                    {
                        if (type != null && type.Name == typeName) { found = type; break; }
                    }
                }
                catch { continue; }
                if (found != null) return found;
            }
            return null;
        }
    }
}
