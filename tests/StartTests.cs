/*
 * Checks that the mod comes up inside the host. One test starts Host.dll as its own dotnet process
 * with the argument zh and scans standard output for the initializer's line, a success line from
 * each patch class and none of the failure markers. The other tests run in-process and inspect
 * Harmony's list of patched methods and the cloned Teams button under Game.ButtonContainer. The
 * in-process tests depend on the state left by Game.Boot, which the constructor calls before each
 * test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using Host;
using TMPro;
using UnityEngine;
using Xunit;

namespace MultiTeam.Tests
{
    public class StartTests
    {
        public StartTests()
        {
            // xUnit builds a new instance for every test method, so this call runs before each
            // test and has to tolerate being repeated in one process.
            Game.Boot();
        }

        [Fact]
        public void StartLoadsThePluginAndEveryPatchFindsItsTarget()
        {
            // The path is wrapped in quotes because the test output directory may contain spaces;
            // zh is the first argument passed to the host.
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" zh")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using Process host = Process.Start(start);
            // Output is read to the end before WaitForExit, because waiting first could stall once
            // the child filled the pipe and blocked on writing.
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();

            Assert.Equal(0, host.ExitCode);
            Assert.Contains("[MultiTeamInitializer] 多队伍系统初始化完成！", output);
            // Any listed failure marker anywhere in the output fails the test, even when the exit
            // code is zero.
            foreach (string bad in new[] { "未找到", "无法找到", "失败", "错误", "[Error]" })
                Assert.DoesNotContain(bad, output);
            // Each class must log its bracketed name followed later on the same line by one of the
            // two success words; .* does not match a newline, so a success word on another line
            // does not count. Names go into the pattern unescaped, which works because they
            // contain only letters.
            foreach (string patches in new[] { "MultiTeamPatches", "MultiTeamInputPatches", "MultiTeamAIPatches", "BattleBudgetPatches",
                "MultiTeamWinConditionPatches", "ReferenceRendererPatches", "UnitPickModePatches", "MultiTeamBattlePatches",
                "BattleUIControllerPatches", "MultiTeamCampaignSerialization", "AddTargetableEffectExplosionTeamFix", "SteamAchievementPatches" })
                Assert.Matches($@"\[{patches}\] .*(完成|已补丁)", output);
        }

        /// <summary>Every game method that src/ patches, as shared/host-api names them.</summary>
        private static readonly string[] PatchTargets =
        {
            "AddTargetableEffect.DoEffect", "AssassinPoofEffect.DoPoof", "BaseGameMode.CanStartGame",
            "BaseGameMode.DonePlacingUnits", "BaseGameMode.OnWinnerDecided",
            "BaseGameMode.PlaceLayoutUnits", "BattleBudget.CanAfford", "BattleBudget.GetBudget",
            "BattleBudget.GetMaxBudget", "BattleBudget.IsInfinite", "BattleBudget.ResetBudget",
            "BattleBudget.ReturnAmount", "BattleBudget.SetBudget", "BattleBudget.SpendAmount",
            "BattleUIController.OnEnterBattleState", "BattleUIController.Update",
            "BrushBehaviourBase.GetTeamAreaAtPosition",
            "BrushBehaviourBase.HoveringStaticSceneObjects",
            "BrushBehaviourReferencePicker.PrimaryActionOnObject",
            "CampaignGameMode.OnEnterPlacementState", "CampaignHandler.ApplySceneData",
            "CampaignHandler.CreateCampaignLevelAsset", "CampaignHandler.LoadLevel",
            "CampaignHandler.OverwriteLayout", "CampaignHandler.SaveLayout",
            "CheckClosestUnitTargets.GetUnitsAndSort", "DarkPHands.GetClosestOtherUnit",
            "Effect_IceArrow.StandardDeath", "EmperorPoofEffect.DoPoof", "Explosion.Explode",
            "Explosion.Start", "FindEnemyTargetSystem.OnUpdate",
            "FindFriendlyHighestPriceTargetSystem.OnUpdate", "FindFriendlyTargetSystem.OnUpdate",
            "FindNearestFriendTargetSystem.OnUpdate", "LastTeamStandingWinCondition.GetWinDescription",
            "LastTeamStandingWinCondition.OnUnitDied", "LocalMultiplayerGameMode.OnUnitDied",
            "MustKillUnitWinCondition.OnUnitDied", "NetworkBattleController.ServerStartBattle",
            "PlacementUI.CanStartBattle", "ReferenceRenderer.CheckUnitReferenceIsValid",
            "ReferenceRenderer.SetIcon", "SerializedEvaluator.ToEvaluator",
            "SteamTabsAchievements.AdvanceAchievementProgress", "TABCUnitUI.Init",
            "TABSCampaignLevelAsset.DeserializeCampaignLevel",
            "TABSCampaignLevelAsset.SerializeCampaignLevel", "TeamColor.GetTeamMaterial",
            "TeamColor.UpdateTeamColors", "TeamColorPaletteData.GetColor",
            "TeamColorPaletteData.GetMaterial", "TeamHolder.SwitchTeam", "TeamSystem.GetTeamUnits",
            "TeamSystem.TriggerUnitDeathAction", "TeamUtlity.GetOtherTeam",
            "TimeLimitWinCondition.OnUnitDied", "TimeLimitWinCondition.OnUpdate",
            "UnitPlacementBrush.GetTeamAtCursorPosition", "UnitPlacementBrush.PlaceUnitInternal",
            "WinCondition.GetColoredText", "WinConditionPropagator..ctor",
            "WinConditionPropagator.AddWinCondition",
            "WinConditionPropagator.ClearWinConditionsForTeam",
            "WinConditionPropagator.GetSerializedWinConditionsForTeam",
            "WinConditionPropagator.GetSerializedWinEvaluators",
            "WinConditionPropagator.GetWinConditionFromTeam",
            "WinConditionPropagator.GetWinConditionsForTeam",
            "WinConditionPropagator.InjectWinConditionEvaluators",
            "WinConditionPropagator.RemoveWinCondition", "WinConditionTimerUI.SetTeamText",
        };

        [Fact]
        public void HarmonyPatchedEveryTarget()
        {
            // Patched methods are named Type.Method to match PatchTargets, and constructors keep
            // .ctor, as in WinConditionPropagator..ctor. A MoveNext is the body of an iterator,
            // declared in a nested type, so it is credited to the outer type's DoPoof: a MoveNext
            // nested in AssassinPoofEffect becomes AssassinPoofEffect.DoPoof.
            var patched = Harmony.GetAllPatchedMethods()
                .Select(m => m.Name == "MoveNext" ? m.DeclaringType.DeclaringType.Name + ".DoPoof" : m.DeclaringType.Name + "." + m.Name)
                .ToHashSet();

            // Asserting that the missing targets are empty makes a failure list each one by name;
            // methods patched beyond the list are allowed.
            Assert.Empty(PatchTargets.Where(target => !patched.Contains(target)));
        }

        [Fact]
        public void TeamsButtonIsClonedAfterHeader()
        {
            // Find with a plain name searches only the direct children of the container.
            Transform button = Game.ButtonContainer.Find("MultiTeamOpenButton");

            Assert.NotNull(button);
            // The button must directly follow Header; for example, Header at index 3 puts it at
            // index 4.
            Assert.Equal(Game.ButtonContainer.Find("Header").GetSiblingIndex() + 1, button.GetSiblingIndex());
            Assert.False(button.Find("Icon").gameObject.activeSelf);
            // The label search includes inactive children, so a hidden label is still found.
            Assert.Equal("Teams", button.GetComponentInChildren<TextMeshProUGUI>(true).text);
        }
    }
}
