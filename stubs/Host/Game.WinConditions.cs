// Stand-in for the game's win-condition scene parts (reference service, target icons, battle countdown UI),
// written from the plug-in's calls.
using Landfall.TABS.UI;
using Landfall.TABS.UI.BattleUI;
using Landfall.TABS.WinConditions;
using UnityEngine;

namespace Host
{
    public static partial class Game
    {
        public static ReferenceRenderer ReferenceRenderer;
        public static WinConditionTimerUI TimerUI;

        static partial void BuildWinConditions()
        {
            AddService<RuntimeReferenceService>();

            var renderer = new GameObject("ReferenceRenderer");
            GameObject icon = new GameObject("UnitIcon");
            icon.SetActive(false);
            icon.transform.SetParent(renderer.transform, false);
            icon.AddComponent<WinConTargetUI>();
            ReferenceRenderer = renderer.AddComponent<ReferenceRenderer>();

            GameObject battleUI = NewUI("BattleUI", Canvas.transform);
            GameObject timer = NewUI("WinConditionTimer", battleUI.transform);
            timer.AddComponent<LocalizeText>();
            TimerUI = timer.AddComponent<WinConditionTimerUI>();
            timer.AddComponent<CodeAnimation>();
            timer.SetActive(false);
            battleUI.AddComponent<BattleUIController>();
        }
    }
}
