/*
 * Tests that every team gets a budget. The wallet dictionary is read from BattleBudget's private
 * m_teamBudgets field. When a game mode is chosen, teams 2 to 5 get that mode's wallet type. A
 * team added in the menu gets no wallet until its first placement, then the mode's wallet. Dispose
 * returns to the sandbox with no layouts and deletes the custom teams through the menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using Landfall.TABS;
using Landfall.TABS.Budget;
using Landfall.TABS.Budget.Wallets;
using Landfall.TABS.GameMode;
using Mod_Name;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MultiTeam.Tests
{
    /// <summary>Budgets for every team (issue 9): the global budget and wallets made on first use.</summary>
    public class BudgetTests : IDisposable
    {
        public BudgetTests()
        {
            Game.Boot();
        }

        /// <summary>Back to the start's sandbox and budget, with no layouts, units or extra teams.</summary>
        public void Dispose()
        {
            Frames.Step();
            if (Game.GameMode.GetType() != typeof(SandboxGameMode))
            {
                Game.UseGameMode<SandboxGameMode>();
                Frames.Step();
            }
            Game.GameMode.TeamLayouts.ClearAllTeamLayouts();
            Game.ReturnToPlacement();
            TeamMenuUI menu = TeamMenuUI.Instance;
            menu.Show();
            foreach (TeamMenuUI.CustomTeamData team in menu.GetAllCustomTeams())
            {
                menu.transform.Find($"ScrollView/Viewport/Content/TeamItem_{team.team}/Toggle").GetComponent<Toggle>().isOn = true;
                Harness.Click(menu.transform, "DeleteButton");
                Frames.Step();
            }
            menu.Close();
        }

        private static Dictionary<Team, BaseWallet> Wallets(BattleBudget budget)
        {
            // The field name must match BattleBudget's private dictionary, or GetField gives null.
            return (Dictionary<Team, BaseWallet>)typeof(BattleBudget)
                .GetField("m_teamBudgets", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(budget);
        }

        /// <summary>
        /// These teams receive wallets as soon as a mode is set, with no menu step.
        /// </summary>
        private static readonly Team[] FixedExtendedTeams = { (Team)2, (Team)3, (Team)4, (Team)5 };

        [Fact]
        public void GlobalBudgetReachesEveryTeamWithTheModesWallet()
        {
            BaseGameMode multiplayer = Game.UseGameMode<LocalMultiplayerGameMode>();
            foreach (Team team in FixedExtendedTeams)
            {
                Assert.IsType<LocalMultiplayerWallet>(Wallets(multiplayer.BattleBudget)[team]);
                // In local multiplayer, each of these teams starts with the same budget as the
                // start's teams.
                Assert.Equal(Game.StartingBudget, multiplayer.BattleBudget.GetBudget(team));
            }

            BaseGameMode campaign = null;
            string log = Harness.CaptureLog(() => campaign = Game.UseGameMode<CampaignGameMode>());
            // In a campaign the extended teams get infinite CampaignWallets, logged per team, and
            // the log line names the one called Green.
            Assert.Contains("[BattleBudgetPatches] 使用CampaignWallet：为扩展队伍 Green 设置无限预算（0）", log);
            foreach (Team team in FixedExtendedTeams)
            {
                Assert.IsType<CampaignWallet>(Wallets(campaign.BattleBudget)[team]);
                Assert.True(campaign.BattleBudget.IsInfinite(team));
            }
            // Red still has a finite budget in the campaign.
            Assert.Equal(Game.StartingBudget, campaign.BattleBudget.GetBudget(Team.Red));

            BaseGameMode sandbox = null;
            log = Harness.CaptureLog(() => sandbox = Game.UseGameMode<SandboxGameMode>());
            // The sandbox logs team 5 under the name Orange and gives it an infinite
            // SandboxWallet.
            Assert.Contains("[BattleBudgetPatches] Sandbox模式：为扩展队伍 Orange 设置无限预算（0）", log);
            Assert.IsType<SandboxWallet>(Wallets(sandbox.BattleBudget)[(Team)5]);
            Assert.True(sandbox.BattleBudget.IsInfinite((Team)5));
        }

        [Fact]
        public void TeamAddedInTheMenuGetsAWalletOnFirstUseAndPlacesWhileItCanAfford()
        {
            Game.UseGameMode<SandboxGameMode>();
            Frames.Step();
            TeamMenuUI.CustomTeamData data = Harness.AddTeam();
            BattleBudget budget = Game.GameMode.BattleBudget;
            // The wallet does not exist until the team first spends.
            Assert.False(Wallets(budget).ContainsKey(data.team));

            List<Unit> placed = null;
            string log = Harness.CaptureLog(() => placed = PlaceArchers(data.team, 8));
            Assert.Contains($"[BattleBudgetPatches] 自动为扩展队伍 {data.name} 创建了钱包，类型: SandboxWallet, 预算: {Game.StartingBudget}", log);
            // Archers cost 140, and seven fit in the budget (980) while an eighth (1120) does not.
            // PlaceUnitInternal therefore returns null for the eighth, and the budget left is
            // StartingBudget − 980.
            Assert.Equal(7, placed.Count(u => u != null));
            Assert.Null(placed[7]);
            Assert.Equal(Game.StartingBudget - 7 * 140, budget.GetBudget(data.team));
        }

        [Fact]
        public void TeamAddedInACampaignGetsAnUnlimitedCampaignWallet()
        {
            Game.UseGameMode<CampaignGameMode>();
            Frames.Step();
            TeamMenuUI.CustomTeamData data = Harness.AddTeam();

            // The CampaignWallet is unlimited, so all eight placements succeed.
            Assert.All(PlaceArchers(data.team, 8), Assert.NotNull);
            Assert.IsType<CampaignWallet>(Wallets(Game.GameMode.BattleBudget)[data.team]);
            Assert.True(Game.GameMode.BattleBudget.IsInfinite(data.team));
        }

        /// <summary>Places archers (140 each) for the team as the brush does, paying from its budget.</summary>
        private static List<Unit> PlaceArchers(Team team, int count)
        {
            var placed = new List<Unit>();
            for (int i = 0; i < count; i++)
                placed.Add(Game.Brush.PlaceUnitInternal(Game.Archer, team, new Vector3(i, 0f, 0f), Quaternion.identity, true, null, true, false, 0));
            return placed;
        }
    }
}
