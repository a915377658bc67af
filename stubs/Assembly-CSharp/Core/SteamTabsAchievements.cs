// Stand-in for the game's Steam achievements class, written from the plug-in's calls: it records every
// progress call that reaches it, as the Steam statistics would.
using System.Collections.Generic;

namespace TFBGames
{
    public partial class SteamTabsAchievements
    {
        /// <summary>The ids and amounts that reached Steam, in order.</summary>
        public readonly List<KeyValuePair<string, int>> Progressed = new List<KeyValuePair<string, int>>();

        public void AdvanceAchievementProgress(string id, int progressAmount)
        {
            Progressed.Add(new KeyValuePair<string, int>(id, progressAmount));
        }
    }
}
