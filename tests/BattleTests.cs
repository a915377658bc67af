/*
 * Tests battles among more than two teams in the sandbox. Teams are added through the team menu,
 * and each team gets a layout of Farmers. Game.StartBattle places the units, units die through
 * TeamSystem.TriggerUnitDeathAction, and the tests read MatchOver and the curtain text. Dispose
 * returns to sandbox placement and clears the layouts. It resets BoltNetwork.IsServer, then
 * deletes every custom team by ticking its row toggle and clicking DeleteButton, one frame per
 * team.
 */
using System;
using System.Linq;
using Host;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.WinConditions;
using Landfall.TABS.Workshop;
using Mod_Name;
using Photon.Bolt;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MultiTeam.Tests
{
    /// <summary>A battle of many teams (issue 7): start checks, placement, deaths, the winner and its announcement.</summary>
    public class BattleTests : IDisposable
    {
        public BattleTests()
        {
            Game.Boot();
        }

        /// <summary>Back to a sandbox in placement with no layouts, units or extra teams.</summary>
        public void Dispose()
        {
            // The mode is switched only when a test changed it, and the frame lets the new mode
            // set itself up.
            if (Game.GameMode.GetType() != typeof(SandboxGameMode))
            {
                Game.UseGameMode<SandboxGameMode>();
                Frames.Step();
            }
            Game.GameMode.TeamLayouts.ClearAllTeamLayouts();
            Game.ReturnToPlacement();
            // This static flag is set by the network test, so it is reset here and later tests run
            // as a non-server.
            BoltNetwork.IsServer = false;
            // The loop walks a copy, so deleting teams inside it never changes the sequence being
            // enumerated.
            foreach (TeamMenuUI.CustomTeamData team in TeamMenuUI.Instance.GetAllCustomTeams().ToList())
            {
                TeamMenuUI.Instance.Show();
                // Ticking the row's toggle selects that team for the DeleteButton click that
                // follows.
                TeamMenuUI.Instance.transform.Find($"ScrollView/Viewport/Content/TeamItem_{team.team}/Toggle").GetComponent<Toggle>().isOn = true;
                Harness.Click(TeamMenuUI.Instance.transform, "DeleteButton");
                Frames.Step();
            }
            TeamMenuUI.Instance.Close();
        }

        /// <summary>A team added through the team menu ("Team N").</summary>
        private static Team AddTeam()
        {
            // The menu is closed again after the team is added, so each test starts placing with
            // it shut.
            Team team = Harness.AddTeam().team;
            TeamMenuUI.Instance.Close();
            return team;
        }

        /// <summary>Gives each team a layout of that many of the start's Farmers.</summary>
        private static void Layout(params (Team team, int count)[] teams)
        {
            foreach ((Team team, int count) in teams)
            {
                // Each team's units stand in a column at x = team value × 10, spaced 2 apart on z,
                // so a count of 2 gives z = 0 and 2. A new Guid per unit gives each one its own
                // RuntimeReference.
                Game.GameMode.TeamLayouts.SetTeamLayout(team, Enumerable.Range(0, count).Select(i => new TABSCampaignLevelAsset.TABSLayoutUnit
                {
                    m_unitBlueprint = Game.Farmer,
                    m_position = new Vector3((int)team * 10f, 0f, i * 2f),
                    RuntimeReference = new RuntimeReference(Guid.NewGuid())
                }).ToArray());
            }
        }

        private static Unit[] UnitsOf(Team team)
        {
            // Only living units count, from the whole scene.
            return UnityEngine.Object.FindObjectsOfType<Unit>().Where(u => u.Team == team && !u.dead).ToArray();
        }

        private static void Kill(Team team)
        {
            foreach (Unit unit in UnitsOf(team))
                Game.TeamSystem.TriggerUnitDeathAction(unit);
        }

        private static string WinText(Team team)
        {
            // This is a regex. {{6}} becomes {6}, so any six-digit hex colour is accepted. The
            // name shown is the team value minus 5, so team 6 reads "Team 1", followed by a fixed
            // white suffix.
            return $"^<color=#[0-9A-F]{{6}}>Team {(int)team - 5}</color><color=#FFFFFF> 获得胜利</color>$";
        }

        [Fact]
        public void StartChecksNeedTwoTeamsOfAnyKind()
        {
            Team green = AddTeam();
            Layout((Team.Red, 1));
            Frames.Step();
            // Only Red has units; a team added without a layout does not count, so both the button
            // and StartBattle refuse.
            Assert.False(Game.PlacementUI.StartButtonInteractable);
            Assert.False(Game.StartBattle());

            // Once the added team has one unit, a built-in team and an added team together are
            // enough to start.
            Layout((green, 1));
            Frames.Step();
            Assert.True(Game.PlacementUI.StartButtonInteractable);
            Assert.True(Game.StartBattle());
        }

        [Fact]
        public void BattleStartPlacesEveryTeamsLayout()
        {
            Team green = AddTeam();
            Layout((Team.Red, 2), (Team.Blue, 1), (green, 1));
            // The callback counts placement reports, and one report is expected for all three
            // teams together. It is set back to null so later tests don't count into it.
            int done = 0;
            Game.GameMode.OnDonePlacingUnitsCallback = () => done++;

            Assert.True(Game.StartBattle());

            Assert.Equal(new[] { 2, 1, 1 }, new[] { Team.Red, Team.Blue, green }.Select(t => UnitsOf(t).Length));
            Assert.Equal(1, done);
            // Placing the units leaves the layout itself unchanged.
            Assert.Equal(1, Game.GameMode.TeamLayouts.GetTeamLayout(green).Count);
            Game.GameMode.OnDonePlacingUnitsCallback = null;
        }

        [Fact]
        public void RedAndBlueAloneStillReportPlacementDone()
        {
            // The callback must still fire once when only the built-in teams have layouts.
            Layout((Team.Red, 1), (Team.Blue, 1));
            int done = 0;
            Game.GameMode.OnDonePlacingUnitsCallback = () => done++;

            Assert.True(Game.StartBattle());

            Game.GameMode.OnDonePlacingUnitsCallback = null;
            Assert.Equal(1, done);
        }

        [Fact]
        public void LastTeamStandingAmongThreeTeamsIsAnnounced()
        {
            Team green = AddTeam();
            Layout((Team.Red, 1), (Team.Blue, 1), (green, 1));
            Assert.True(Game.StartBattle());

            // Blue and the added team remain, so the match goes on.
            Kill(Team.Red);
            Assert.False(Game.GameMode.MatchOver);
            Assert.False(Game.TeamSystem.OnlyOneTeamAlive);

            // Only the added team is left, so the match ends at once with the generic victory
            // header and its name in the subtext.
            Kill(Team.Blue);
            Assert.True(Game.GameMode.MatchOver);
            Assert.True(Game.TeamSystem.OnlyOneTeamAlive);
            Assert.Equal("LABEL_VICTORY_TITLE", Game.Curtains.Header);
            Assert.Matches(WinText(green), Game.Curtains.SubText);
        }

        [Fact]
        public void TimeLimitCountsDownAndLastTeamStandingWins()
        {
            Team green = AddTeam(), yellow = AddTeam();
            Layout((Team.Red, 1), (green, 1), (yellow, 1));
            // Red wins if it survives one second. The finally block removes the condition so later
            // tests don't inherit it.
            var limit = new TimeLimitWinCondition { SecondsToSurvive = 1f };
            Game.GameMode.WinConditionPropagator.AddWinCondition(Team.Red, limit);
            try
            {
                Assert.True(Game.StartBattle());
                // At 0.5 s the match is still open, and at 1.1 s in total Red has survived the
                // limit and wins.
                Frames.RunSeconds(0.5f);
                Assert.False(Game.GameMode.MatchOver);
                Frames.RunSeconds(0.6f);
                Assert.True(Game.GameMode.MatchOver);
                Assert.Equal("LABEL_RED_VICTORY", Game.Curtains.Header);

                Game.ReturnToPlacement();
                Assert.True(Game.StartBattle());
                // With Red dead, the time limit gives no win even after 1.2 s. The match ends only
                // when killing Green leaves Yellow alone.
                Kill(Team.Red);
                Frames.RunSeconds(1.2f);
                Assert.False(Game.GameMode.MatchOver);
                Kill(green);
                Assert.True(Game.GameMode.MatchOver);
                Assert.Matches(WinText(yellow), Game.Curtains.SubText);
            }
            finally
            {
                Game.GameMode.WinConditionPropagator.RemoveWinCondition(Team.Red, limit);
            }
        }

        [Fact]
        public void DefeatedTargetsTeamTurnsGreyDissolvesAndGoes()
        {
            Layout((Team.Red, 2), (Team.Blue, 1));
            // The first Red layout unit is the one Blue must kill to win.
            Guid target = Game.GameMode.TeamLayouts.GetTeamLayout(Team.Red)[0].RuntimeReference.Guid;
            var mustKill = new MustKillUnitWinCondition { UnitToKill = new ReferenceRequest<Unit>(target.ToString()) };
            Game.GameMode.WinConditionPropagator.AddWinCondition(Team.Blue, mustKill);
            try
            {
                Assert.True(Game.StartBattle());
                Unit[] red = UnitsOf(Team.Red);
                // This renderer belongs to the other Red unit, which is still alive but whose team
                // has lost.
                Renderer body = red.First(u => u.RuntimeReference.Guid != target).GetComponentInChildren<Renderer>();

                Game.TeamSystem.TriggerUnitDeathAction(red.First(u => u.RuntimeReference.Guid == target));
                // The deaths decide the winner at once; the dissolve's end decides nothing more.
                Assert.True(Game.GameMode.MatchOver);
                // The subtext is kept so it can later be shown unchanged by the dissolve.
                string decided = Game.Curtains.SubText;
                Frames.Step(6);
                float TintLerp(Renderer renderer)
                {
                    var block = new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(block, 0);
                    return block.GetFloat("_TintLerp");
                }
                // After six frames the surviving Red unit is partway tinted, while the winning
                // Blue unit has no tint.
                Assert.InRange(TintLerp(body), 0.1f, 0.9f);
                Assert.Equal(0f, TintLerp(UnitsOf(Team.Blue).Single().GetComponentInChildren<Renderer>()));

                // After 0.4 s more the material has been swapped to the Dissolve shader with its
                // texture set.
                Frames.RunSeconds(0.4f);
                Assert.Equal("Dissolve", body.sharedMaterials[0].shader.name);
                Assert.NotNull(body.sharedMaterials[0].GetTexture("_DissolveTex"));

                // After 1.2 s more every Red unit is destroyed; Unity's == reports destroyed
                // objects as null.
                Frames.RunSeconds(1.2f);
                Assert.All(red, u => Assert.True(u == null));
                Assert.Equal("LABEL_BLUE_VICTORY", Game.Curtains.Header);
                Assert.Equal(decided, Game.Curtains.SubText);
            }
            finally
            {
                Game.GameMode.WinConditionPropagator.RemoveWinCondition(Team.Blue, mustKill);
            }
        }

        [Fact]
        public void SplitScreenIceArrowAndNetworkStartFollowTheTeams()
        {
            Team green = AddTeam();
            var mode = Game.UseGameMode<LocalMultiplayerGameMode>();
            Frames.Step();
            Layout((Team.Red, 1), (Team.Blue, 2), (green, 1));
            Assert.True(Game.StartBattle());

            Kill(Team.Red);
            // Blue and the added team still play, so the split screen stays on.
            Assert.True(mode.SplitScreenHandler.IsSplitScreen);

            Unit blue = UnitsOf(Team.Blue).First();
            DataHandler data = blue.data;
            // The ice arrow destroys the unit's GameObject, which Unity's == then reports as null,
            // yet the unit and its data still read as dead. Blue had two units, so one remains for
            // the win condition.
            blue.gameObject.AddComponent<Effect_IceArrow>().DoEffect();
            Assert.True(blue == null);
            Assert.True(data.Dead && blue.dead);
            Assert.Single(Game.TeamSystem.GetWinConditionTeamUnits(Team.Blue));

            // The added team alone is left, so the split screen ends.
            Kill(Team.Blue);
            Assert.False(mode.SplitScreenHandler.IsSplitScreen);

            var network = new GameObject("Network").AddComponent<NetworkBattleController>();
            // As a non-server, both teams reporting ready do not start the battle.
            network.OnTeamReady(Team.Red, true);
            network.OnTeamReady(Team.Blue, true);
            Assert.False(network.BattleStarted);
            // As the server, the battle starts only once both teams are ready at the same time.
            BoltNetwork.IsServer = true;
            network.OnTeamReady(Team.Blue, false);
            network.OnTeamReady(Team.Red, true);
            Assert.False(network.BattleStarted);
            network.OnTeamReady(Team.Blue, true);
            // The controller is destroyed so it does not outlive the test.
            Assert.True(network.BattleStarted);
            UnityEngine.Object.Destroy(network.gameObject);
        }
    }
}
