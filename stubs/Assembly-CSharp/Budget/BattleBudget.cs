// Stand-in for the game's battle budget (one wallet per team), written from the plug-in's calls.
using System.Collections.Generic;
using Landfall.TABS.Budget.Wallets;

namespace Landfall.TABS.Budget
{
    public partial class BattleBudget
    {
        private Dictionary<Team, BaseWallet> m_teamBudgets = new Dictionary<Team, BaseWallet>();

        private int m_originalBudget;

        /// <summary>The game gives Red and Blue a wallet of the mode's kind.</summary>
        public BattleBudget(BaseWallet redWallet, BaseWallet blueWallet)
        {
            redWallet.SetTeamOwner(Team.Red);
            blueWallet.SetTeamOwner(Team.Blue);
            m_teamBudgets[Team.Red] = redWallet;
            m_teamBudgets[Team.Blue] = blueWallet;
        }

        /// <summary>The global budget, given to the two teams.</summary>
        public void SetBudget(int budget)
        {
            m_originalBudget = budget;
            m_teamBudgets[Team.Red].SetBudget(budget);
            m_teamBudgets[Team.Blue].SetBudget(budget);
        }

        public void SetBudget(Team team, int budget)
        {
            m_teamBudgets[team].SetBudget(budget);
        }

        public bool CanAfford(Team team, int price)
        {
            return m_teamBudgets[team].CanAfford(price);
        }

        public int GetBudget(Team team)
        {
            return m_teamBudgets[team].GetBudget();
        }

        public int GetMaxBudget(Team team)
        {
            return m_teamBudgets[team].GetMaxBudget();
        }

        public void ReturnAmount(Team team, int amount)
        {
            m_teamBudgets[team].ReturnAmount(amount);
        }

        public void SpendAmount(Team team, int amount)
        {
            m_teamBudgets[team].SpendAmount(amount);
        }

        public bool IsInfinite(Team team)
        {
            return m_teamBudgets[team].IsInfinite();
        }

        public void ResetBudget(Team team)
        {
            m_teamBudgets[team].ResetBudget();
        }

        public void ResetBudgetAll()
        {
            foreach (BaseWallet wallet in m_teamBudgets.Values)
                wallet.ResetBudget();
        }
    }
}
