// Stand-in for the game's level budget, written from the plug-in's calls: the game sets the mode's budget as
// the level starts (Game.UseGameMode).
namespace Host
{
    public static partial class Game
    {
        /// <summary>The budget of the start's level.</summary>
        public const int StartingBudget = 1000;
    }
}
