/*
 * The vanilla reference-picker brush's left click is reused to select a unit for a waiting
 * callback. A caller sets OnUnitPicked, and optionally OnPickCancelled, to start a pick. While a
 * pick is pending, clicking a hovered unit that has a RuntimeReference passes that reference to
 * the callback and stops the vanilla action. Both callbacks are cleared before the call, so each
 * pick fires once.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.WinConditions;
using Landfall.TABS.UnitPlacement;

namespace Mod_Name
{
    /// <summary>
    /// Harmony补丁：复用原版的引用选择笔刷来选择单位
    /// 当有等待中的选择回调时，左键点击悬停的单位会把它的RuntimeReference交给回调
    /// </summary>
    internal static class UnitPickModePatches
    {
        /// <summary>
        /// 当单位被选中时触发的回调
        /// </summary>
        public static Action<RuntimeReference> OnUnitPicked;

        /// <summary>
        /// 拥有者队伍
        /// </summary>
        public static Team OwningTeam;

        /// <summary>
        /// 取消按键触发的回调
        /// </summary>
        public static Action OnPickCancelled;

        /// <summary>
        /// 当前是否处于单位选择模式中
        /// </summary>
        public static bool HasPendingPick => OnUnitPicked != null;

        /// <summary>
        /// 应用单位选择模式补丁
        /// </summary>
        public static void ApplyPatches()
        {
            // Patch failures are logged rather than thrown, so startup continues without pick
            // mode.
            try
            {
                Debug.Log("[UnitPickModePatches] 正在应用单位选择模式补丁...");

                var harmony = new Harmony("Mod_Name.UnitPickMode");
                var type = typeof(BrushBehaviourReferencePicker);

                // 拦截左键点击，处理单位选择
                var method = type.GetMethod("PrimaryActionOnObject", 
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                // When the method is not found, nothing is patched, yet the completion message
                // below is still logged.
                if (method != null)
                {
                    harmony.Patch(method,
                        prefix: new HarmonyMethod(typeof(UnitPickModePatches)
                            .GetMethod(nameof(PrimaryActionOnObject_Prefix), 
                                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
                }

                Debug.Log("[UnitPickModePatches] 单位选择模式补丁应用完成！");
            }
            catch (Exception e)
            {
                Debug.LogError($"[UnitPickModePatches] 应用补丁失败: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// 补丁：拦截原版的左键单位选择
        /// </summary>
        static bool PrimaryActionOnObject_Prefix(BrushBehaviourReferencePicker __instance)
        {
            // Returning true lets the original run, so with no pending pick, no hovered unit or no
            // reference, the brush behaves as vanilla.
            if (!HasPendingPick)
                return true;

            // 获取鼠标悬停的单位
            if (__instance.UnitPlacementBrush.HoveredUnit == null)
                return true;

            Unit unit = __instance.UnitPlacementBrush.HoveredUnit.GetComponent<Unit>();
            if (unit == null || unit.RuntimeReference == null)
                return true;

            // 保存并清除回调，防止重复触发
            var callback = OnUnitPicked;
            // Clearing happens before the call, so a callback that starts a new pick by setting
            // OnUnitPicked again keeps its new value.
            OnUnitPicked = null;
            OnPickCancelled = null;

            try
            {
                callback?.Invoke((RuntimeReference)unit.RuntimeReference);
            }
            catch (Exception e)
            {
                // Even after a callback error the click is still consumed, because false is
                // returned below.
                Debug.LogError($"[UnitPickModePatches] 单位选择回调异常: {e.Message}");
            }

            // 返回false阻止原版继续处理
            return false;
        }
    }
}
