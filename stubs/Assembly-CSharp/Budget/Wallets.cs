// Stand-in for the game's budget wallets, written from the plug-in's calls. A budget of 0 means no limit.
namespace Landfall.TABS.Budget.Wallets
{
    public abstract partial class BaseWallet
    {
        private Team m_owner;
        private int m_maxBudget;
        private int m_budget;

        public void SetTeamOwner(Team team)
        {
            m_owner = team;
        }

        public void SetBudget(int budget)
        {
            m_maxBudget = budget;
            m_budget = budget;
        }

        public int GetBudget()
        {
            return m_budget;
        }

        public int GetMaxBudget()
        {
            return m_maxBudget;
        }

        public bool IsInfinite()
        {
            return m_maxBudget == 0;
        }

        public bool CanAfford(int price)
        {
            return IsInfinite() || price <= m_budget;
        }

        public void SpendAmount(int amount)
        {
            if (!IsInfinite())
                m_budget -= amount;
        }

        public void ReturnAmount(int amount)
        {
            if (!IsInfinite())
                m_budget = System.Math.Min(m_budget + amount, m_maxBudget);
        }

        public void ResetBudget()
        {
            m_budget = m_maxBudget;
        }
    }

    public partial class CampaignWallet : BaseWallet
    {
    }

    public partial class SandboxWallet : BaseWallet
    {
    }

    public partial class LocalMultiplayerWallet : BaseWallet
    {
    }
}
