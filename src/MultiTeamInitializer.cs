/*
 * Sets up the multi-team mod as a BepInEx plugin: after the game's ServiceLocator appears, it
 * initializes the team enum extension and applies a fixed sequence of Harmony patch groups. The
 * input patches route unit placement through a team menu. The hooked brush methods report either
 * the menu's selected team or, in free-for-all mode, the virtual FFA team, which PlaceUnitInternal
 * swaps for a real team just before placing. A persistent helper object creates the menu and
 * retries every half second to clone an entry button into the game's additional-settings panel. A
 * small label component keeps that button's text in step with the localizer.
 */
using System.Collections;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Mod_Name
{
    /// <summary>
    /// 多队伍系统初始化器
    /// 在游戏启动时应用所有必要的补丁
    /// </summary>
    [BepInPlugin("Mod_Name.MultiTeam", "多队伍系统", "1.0.0")]
    internal class MultiTeamInitializer : BaseUnityPlugin
    {
        /// <summary>
        /// Starting a coroutine lets the setup wait across frames instead of running while the
        /// plugin is still loading.
        /// </summary>
        private void Awake()
        {
            StartCoroutine(InitializeMultiTeamSystem());
        }

        /// <summary>
        /// Waits until a ServiceLocator exists in the scene, then half a second of real time
        /// (unaffected by Time.timeScale), then applies the patch groups in the order written. One
        /// try block wraps them all, so an exception in any group is logged and every group after
        /// it is left unapplied.
        /// </summary>
        private IEnumerator InitializeMultiTeamSystem()
        {
            // 等待游戏核心系统完全初始化
            yield return new WaitUntil(() => FindObjectOfType<ServiceLocator>() != null);
            
            // 额外等待半秒
            yield return new WaitForSecondsRealtime(0.5f);
            
            try
            {
                Debug.Log("[MultiTeamInitializer] 开始初始化多队伍系统...");
                
                // 1. 初始化枚举扩展
                TeamEnumExtension.Initialize();
                
                // 2. 应用Harmony补丁
                MultiTeamPatches.ApplyPatches();
                MultiTeamAIPatches.ApplyPatches();
                BattleBudgetPatches.ApplyPatches();
                MultiTeamWinConditionPatches.ApplyPatches();
                ReferenceRendererPatches.ApplyPatches();
                UnitPickModePatches.ApplyPatches();
                MultiTeamBattlePatches.ApplyPatches();
                BattleUIControllerPatches.ApplyPatches();
                MultiTeamCampaignSerialization.ApplyPatches();
                AddTargetableEffectExplosionTeamFix.ApplyPatches();
                // This is the one patch group that receives the plugin instance itself.
                UnitComponentTeamFix.ApplyPatches(this);
                SteamAchievementPatches.ApplyPatches();
                
                Debug.Log("[MultiTeamInitializer] 多队伍系统初始化完成！");
                // The list of team names is a fixed string and is not read from the enum.
                Debug.Log("[MultiTeamInitializer] 支持队伍: Red, Blue, Green, Yellow, Purple, Orange");
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[MultiTeamInitializer] 初始化失败: {e.Message}\n{e.StackTrace}");
            }
        }
    }

    /// <summary>
    /// 多队伍输入补丁
    /// 修补队伍选择和放置逻辑以支持扩展队伍
    /// </summary>
    internal static class MultiTeamInputPatches
    {
        /// <summary>打开队伍菜单按钮在容器中的名称（由我们克隆生成）。用于幂等检测和避免多次注入。</summary>
        private const string OpenButtonName = "MultiTeamOpenButton";

        /// <summary>
        /// 游戏里主菜单附加设置面板的按钮容器相对于场景根级对象的路径。
        /// 按钮被放进这个 ButtonContainer 里，沿用容器自身的排版，
        /// 与游戏自带按钮的样式、排版一致。
        /// </summary>
        private const string ButtonContainerRelativePath = "TitleSafe/TitleSafeScale/AdditionalSettingsUIPanel/SlidableContent/ButtonContainer";

        /// <summary>
        /// Assigned only in ToggleTeamMenu. Until the entry button has been clicked once it stays
        /// null, and the three brush patches that test it leave the game's own results unchanged.
        /// </summary>
        private static TeamMenuUI s_teamMenu;
        /// <summary>
        /// Unity's overloaded null check makes a destroyed button compare equal to null. When the
        /// panel is rebuilt, TryInstallOpenButton therefore injects a fresh clone.
        /// </summary>
        private static GameObject s_openButton;

        public static void ApplyPatches()
        {
            try
            {
                Debug.Log("[MultiTeamInputPatches] 正在应用多队伍输入补丁...");

                // Every hook in this group is registered under this Harmony id.
                var harmony = new Harmony("Mod_Name.MultiTeamInput");

                // 修补UnitPlacementBrush.GetTeamAtCursorPosition
                var placementBrushType = typeof(UnitPlacementBrush);
                // Each target is looked up by name as a public instance method. If the game has no
                // such method, that single patch is skipped without an error and the others still
                // go ahead.
                var getTeamMethod = placementBrushType.GetMethod("GetTeamAtCursorPosition", 
                    BindingFlags.Public | BindingFlags.Instance);
                
                if (getTeamMethod != null)
                {
                    // A Harmony prefix that returns false skips the original method, and the
                    // caller receives whatever the prefix wrote into __result.
                    harmony.Patch(getTeamMethod,
                        prefix: new HarmonyMethod(typeof(MultiTeamInputPatches), 
                            nameof(UnitPlacementBrush_GetTeamAtCursorPosition_Prefix)));
                }

                // 修补BrushBehaviourBase.GetTeamAreaAtPosition - 必须在游戏代码之后才能设置正确的team
                var brushBehaviourType = typeof(BrushBehaviourBase);
                var getTeamAreaMethod = brushBehaviourType.GetMethod("GetTeamAreaAtPosition", 
                    BindingFlags.Public | BindingFlags.Instance);
                
                if (getTeamAreaMethod != null)
                {
                    // The postfix runs after the game has computed its own team area, so it sees
                    // that value in __result and can overwrite it.
                    harmony.Patch(getTeamAreaMethod,
                        postfix: new HarmonyMethod(typeof(MultiTeamInputPatches), 
                            nameof(BrushBehaviourBase_GetTeamAreaAtPosition_Postfix)));
                }

                // 修补BrushBehaviourBase.HoveringStaticSceneObjects - 修正悬停时的光标状态
                var hoveringMethod = brushBehaviourType.GetMethod("HoveringStaticSceneObjects", 
                    BindingFlags.Public | BindingFlags.Instance);
                
                if (hoveringMethod != null)
                {
                    harmony.Patch(hoveringMethod,
                        postfix: new HarmonyMethod(typeof(MultiTeamInputPatches), 
                            nameof(BrushBehaviourBase_HoveringStaticSceneObjects_Postfix)));
                }

                // 混战模式：修补 UnitPlacementBrush.PlaceUnitInternal，在放置前将 team 500 换为实际分配的队伍
                var placeInternalMethod = typeof(UnitPlacementBrush).GetMethod("PlaceUnitInternal",
                    BindingFlags.Public | BindingFlags.Instance);
                if (placeInternalMethod != null)
                {
                    // The prefix takes team by ref, so any reassignment in it is the value the
                    // original placement code receives.
                    harmony.Patch(placeInternalMethod,
                        prefix: new HarmonyMethod(typeof(MultiTeamInputPatches), nameof(UnitPlacementBrush_PlaceUnitInternal_Prefix)));
                    Debug.Log("[MultiTeamInputPatches] 已补丁 UnitPlacementBrush.PlaceUnitInternal（混战模式）");
                }

                // 初始化队伍菜单
                InitializeTeamMenu();

                Debug.Log("[MultiTeamInputPatches] 多队伍输入补丁应用完成！");
                // 打开方式：附加设置面板里新克隆出来的队伍按钮，
                // 由 TryInstallOpenButton 在 ConsoleGameUI 中找到容器后补入并注册点击逻辑。
                Debug.Log("[MultiTeamInputPatches] 打开方式：附加设置面板中的队伍按钮（仅在放置阶段可用）");
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[MultiTeamInputPatches] 应用补丁时发生错误: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// The host object survives scene loads through DontDestroyOnLoad, so its Update retry loop
        /// keeps running after the menu scene is replaced.
        /// </summary>
        private static void InitializeTeamMenu()
        {
            try
            {
                var go = new GameObject("TeamMenuInitializer");
                Object.DontDestroyOnLoad(go);
                go.AddComponent<TeamMenuInitializer>();
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[MultiTeamInputPatches] 初始化队伍菜单失败: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// 在游戏原版「附加设置」面板的按钮容器里，克隆一个官方按钮风格的入口按钮并挂上点击逻辑。
        /// 这样按钮的外观与排版沿用游戏自身的按钮实现。
        /// 以 ButtonContainer 下名为 <see cref="OpenButtonName"/> 的子节点做幂等检测，保证只注入一次。
        /// </summary>
        internal static bool TryInstallOpenButton()
        {
            // Fast path that makes repeated calls from Update cheap once the button exists.
            if (s_openButton != null)
                return true;

            Transform container = FindButtonContainer();
            if (container == null)
                return false;

            // A clone that is already in the container but missing from the static field is
            // adopted, so the button is never added twice.
            Transform existing = container.Find(OpenButtonName);
            if (existing != null)
            {
                s_openButton = existing.gameObject;
                return true;
            }

            Transform template = FindTemplateButton(container);
            if (template == null)
                return false;

            // worldPositionStays false keeps the template's local layout values relative to the
            // container.
            GameObject button = Object.Instantiate(template.gameObject, container, false);
            button.name = OpenButtonName;
            // The clone is kept inactive while it is edited. The label component added below is
            // therefore only woken and enabled at SetActive(true), after every change is in place.
            button.SetActive(false);

            // The template's LocalizeText components are removed straight away rather than at the
            // end of the frame, so they cannot write the template's text over this label.
            foreach (LocalizeText localizeText in button.GetComponentsInChildren<LocalizeText>(true))
                Object.DestroyImmediate(localizeText);

            // The template's DMOnlyEnableInMultiplayer component is removed so it no longer acts
            // on the clone.
            DMOnlyEnableInMultiplayer dmOnly = button.GetComponent<DMOnlyEnableInMultiplayer>();
            if (dmOnly != null)
                Object.DestroyImmediate(dmOnly);

            // 隐藏图标，并让文字撑满按钮。
            Transform icon = button.transform.Find("Icon");
            if (icon != null)
                icon.gameObject.SetActive(false);

            // Each label is stretched to the full button rect with a 12-unit inset on every side
            // and centered. It gets at most one MultiTeamOpenButtonLabel.
            foreach (TextMeshProUGUI label in button.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                RectTransform labelRect = label.rectTransform;
                labelRect.anchorMin = Vector2.zero;
                labelRect.anchorMax = Vector2.one;
                labelRect.offsetMin = new Vector2(12f, 12f);
                labelRect.offsetMax = new Vector2(-12f, -12f);
                label.alignment = TextAlignmentOptions.Center;

                if (label.GetComponent<MultiTeamOpenButtonLabel>() == null)
                    label.gameObject.AddComponent<MultiTeamOpenButtonLabel>();
            }

            // The Button may sit on the root or on a child. If neither has one, the clone is
            // destroyed and false is returned, so Update tries again half a second later.
            Button btn = button.GetComponent<Button>();
            if (btn == null)
                btn = button.GetComponentInChildren<Button>(true);
            if (btn == null)
            {
                Object.Destroy(button);
                return false;
            }

            // 先清空模板上的旧监听器再注入
            btn.onClick = new Button.ButtonClickedEvent();
            // Replacing the event object above also drops the template's serialized listeners,
            // which RemoveAllListeners would leave behind. After that, this listener is the only
            // handler on the button.
            btn.onClick.AddListener(ToggleTeamMenu);

            // 放在「附加设置」区（Header 之后），避免挤占上面主系统一栏
            int anchorIndex = 0;
            // Example: if "Header" is child 2, the button goes to index 3, just after it. With no
            // Header, anchorIndex stays 0 and the button goes first.
            for (int i = 0; i < container.childCount; i++)
            {
                if (container.GetChild(i).name == "Header")
                {
                    anchorIndex = i + 1;
                    break;
                }
            }
            button.transform.SetSiblingIndex(anchorIndex);
            button.SetActive(true);

            s_openButton = button;

            // Forces the container's layout to be recalculated right away, so the new child is
            // placed this frame rather than on the next layout pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate(container as RectTransform);
            Debug.Log("[MultiTeamInputPatches] 已将队伍按钮放入 AdditionalSettingsUIPanel/ButtonContainer");
            return true;
        }

        /// <summary>
        /// Walks every loaded scene for a root object named ConsoleGameUI and returns the first one
        /// that has the fixed container path. It returns null while that UI is not loaded, which
        /// the caller reports as false.
        /// </summary>
        private static Transform FindButtonContainer()
        {
            int sceneCount = UnityEngine.SceneManagement.SceneManager.sceneCount;
            for (int i = 0; i < sceneCount; i++)
            {
                UnityEngine.SceneManagement.Scene scene = UnityEngine.SceneManagement.SceneManager.GetSceneAt(i);
                if (!scene.isLoaded)
                    continue;

                GameObject[] roots = scene.GetRootGameObjects();
                for (int r = 0; r < roots.Length; r++)
                {
                    if (roots[r].name != "ConsoleGameUI")
                        continue;

                    Transform container = roots[r].transform.Find(ButtonContainerRelativePath);
                    if (container != null)
                        return container;
                }
            }

            return null;
        }

        private static Transform FindTemplateButton(Transform container)
        {
            // Named templates are tried in this order, and the first one that has a Button wins.
            string[] preferredTemplateNames = new string[]
            {
                "WinConditions", "CampaignCreator", "LineSettings", "Twitch", "MPSettings", "Back"
            };
            for (int i = 0; i < preferredTemplateNames.Length; i++)
            {
                Transform template = container.Find(preferredTemplateNames[i]);
                if (template != null && template.GetComponent<Button>() != null)
                    return template;
            }

            // Fallback: the first child that has a Button, skipping this mod's own clone and the
            // container's header and divider.
            for (int i = 0; i < container.childCount; i++)
            {
                Transform child = container.GetChild(i);
                if (child.name == OpenButtonName || child.name == "Header" || child.name == "HorizontalDivider")
                    continue;

                if (child.GetComponent<Button>() != null)
                    return child;
            }

            return null;
        }

        /// <summary>
        /// Reuses the existing menu instance or creates one, caches it in s_teamMenu, and then
        /// flips it between shown and closed.
        /// </summary>
        private static void ToggleTeamMenu()
        {
            if (s_teamMenu == null)
            {
                s_teamMenu = TeamMenuUI.Instance != null ? TeamMenuUI.Instance : TeamMenuUI.Create();
            }

            if (s_teamMenu != null)
            {
                if (s_teamMenu.IsOpen())
                {
                    s_teamMenu.Close();
                }
                else
                {
                    s_teamMenu.Show();
                }
            }
        }

        /// <summary>
        /// Free-for-all mode takes precedence over a selected team. Returning true when neither
        /// applies lets the game's own cursor team through unchanged.
        /// </summary>
        private static bool UnitPlacementBrush_GetTeamAtCursorPosition_Prefix(UnitPlacementBrush __instance, ref Team __result)
        {
            if (s_teamMenu != null && s_teamMenu.GetFreeForAllMode())
            {
                // Free For All：返回 500（FFA 虚拟队伍），绿圈会变亮，点击时由 PlaceUnitInternal_Prefix 分配实际 team
                __result = TeamEnumExtension.FFA_TEAM;
                return false;
            }
            if (s_teamMenu != null && s_teamMenu.HasSelectedTeam())
            {
                Team? selectedTeam = s_teamMenu.GetSelectedTeamForPlacement();
                if (selectedTeam.HasValue)
                {
                    __result = selectedTeam.Value;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// In FFA mode only Red and Blue areas become the FFA team. Any other result falls through
        /// to the selected-team branch. When a team is selected, every result is replaced by it,
        /// whichever area was hit.
        /// </summary>
        private static void BrushBehaviourBase_GetTeamAreaAtPosition_Postfix(ref Team __result)
        {
            // We always override when a team is selected to give consistent behavior.
            
            // FFA：将 Red/Blue 映射为 500（让绿圈方块变亮）
            if (s_teamMenu != null && s_teamMenu.GetFreeForAllMode())
            {
                if (__result == Team.Red || __result == Team.Blue)
                {
                    __result = TeamEnumExtension.FFA_TEAM;
                    return;
                }
            }

            if (s_teamMenu != null && s_teamMenu.HasSelectedTeam())
            {
                Team? selectedTeam = s_teamMenu.GetSelectedTeamForPlacement();
                if (selectedTeam.HasValue)
                {
                    __result = selectedTeam.Value;
                }
            }
        }

        /// <summary>
        /// Patch HoveringStaticSceneObjects to fix the greencircle visual display.
        /// This postfix re-checks the team area at the hover position and sets the cursor state
        /// to Normal when it matches the FFA team or the selected extended team.
        /// </summary>
        private static void BrushBehaviourBase_HoveringStaticSceneObjects_Postfix(BrushBehaviourBase __instance,
            GameObject go, Vector3 worldPosition, Vector3 surfaceNormal)
        {
            // FFA 模式：悬停处的队伍区域为 FFA 队伍时，将方块设为 Normal
            if (s_teamMenu != null && s_teamMenu.GetFreeForAllMode())
            {
                // This call goes through the postfix above, so in FFA mode Red and Blue areas
                // already come back as FFA_TEAM. That is why the comparison below can match.
                Quaternion _ = default;
                Team hoverTeam = __instance.GetTeamAreaAtPosition(worldPosition, out _);
                if (hoverTeam == TeamEnumExtension.FFA_TEAM)
                {
                    __instance.UnitPlacementBrush.Cursor.SetCursorState(
                        PlacementCursorState.Normal);
                }
                // Returning here keeps FFA mode from also running the selected-team correction.
                return;
            }

            if (s_teamMenu != null && s_teamMenu.HasSelectedTeam())
            {
                Team? selectedTeamNullable = s_teamMenu.GetSelectedTeamForPlacement();
                if (selectedTeamNullable.HasValue)
                {
                    Team selectedTeam = selectedTeamNullable.Value;
                    // 只对扩展队伍修正绿圈
                    if (TeamEnumExtension.IsExtendedTeam(selectedTeam))
                    {
                        Quaternion surfaceRot;
                        // The value returned here is the one already rewritten by the
                        // GetTeamAreaAtPosition postfix.
                        Team actualHoverTeam = __instance.GetTeamAreaAtPosition(worldPosition, out surfaceRot);
                        if (actualHoverTeam == selectedTeam)
                        {
                            // 绿圈方块亮起
                            __instance.UnitPlacementBrush.Cursor.SetCursorState(
                                PlacementCursorState.Normal);
                        }
                        // 不匹配时不做任何操作，保持光标的原始状态
                    }
                }
            }
        }

        /// <summary>
        /// 混战模式专用：在 PlaceUnitInternal 执行放置逻辑前，将 team=500 替换为实际分配的队伍。
        /// 这样后续所有逻辑都使用真实队伍。
        /// </summary>
        private static void UnitPlacementBrush_PlaceUnitInternal_Prefix(UnitPlacementBrush __instance,
            UnitBlueprint blueprint, ref Team team, Vector3 position, Quaternion rotation,
            bool addToLayout, object runtimeReference, ref bool costsBudget, ref bool checkUserPlacementMaxUnits, int martianInstanceId)
        {
            // Only placements carrying the FFA team are touched. Every other team passes through
            // unchanged.
            if (team != TeamEnumExtension.FFA_TEAM)
                return;
            // This check reads TeamMenuUI.Instance directly rather than s_teamMenu.
            if (TeamMenuUI.Instance == null)
                return;
            if (!TeamMenuUI.Instance.GetFreeForAllMode())
                return;

            // AllocateNextFFATeam is called once per placement, and its result replaces the team
            // for the rest of PlaceUnitInternal.
            team = TeamMenuUI.Instance.AllocateNextFFATeam();
        }
    }

    /// <summary>
    /// 队伍菜单初始化器
    /// </summary>
    internal class TeamMenuInitializer : MonoBehaviour
    {
        // 全局保障：每隔 0.5s 尝试一次「补入并注册」入口按钮。场景切换、菜单销毁重建时通过这里自行恢复。
        private float m_nextButtonTry;

        /// <summary>
        /// Setup is deferred to a coroutine so it can wait for the game's services to appear.
        /// </summary>
        private void Start()
        {
            StartCoroutine(InitializeCoroutine());
        }

        /// <summary>
        /// Waits until the GameStateManager service resolves, then half a second of real time, then
        /// creates the menu and makes the first button attempt.
        /// </summary>
        private IEnumerator InitializeCoroutine()
        {
            // 等待游戏UI完全加载
            yield return new WaitUntil(() => ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>() != null);
            yield return new WaitForSecondsRealtime(0.5f);

            // 创建队伍菜单UI
            TeamMenuUI.Create();

            Debug.Log("[MultiTeamInputPatches] 队伍菜单已初始化");

            // 立即尝试补入按钮，不用等到 Update 的下一次节奏
            MultiTeamInputPatches.TryInstallOpenButton();
        }

        /// <summary>
        /// Retries are spaced with unscaled time, so they keep going while the game is paused at
        /// timeScale 0. Example: a try at 10.2 s schedules the next one for 10.7 s. m_nextButtonTry
        /// starts at 0, so the first Update tries at once, even before the coroutine has created
        /// the menu.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime < m_nextButtonTry)
                return;
            m_nextButtonTry = Time.unscaledTime + 0.5f;

            // 幂等：已存在时内部快速返回；不存在则继续尝试克隆注入
            MultiTeamInputPatches.TryInstallOpenButton();
        }
    }

    /// <summary>
    /// Placed on each label of the cloned button. It keeps the label's text set from
    /// TeamMenuUILocalization for as long as it is enabled.
    /// </summary>
    internal class MultiTeamOpenButtonLabel : MonoBehaviour
    {
        private TextMeshProUGUI m_text;

        private void Awake()
        {
            // The text component is cached once. If the object has no TextMeshProUGUI, m_text
            // stays null and Refresh does nothing.
            m_text = GetComponent<TextMeshProUGUI>();
        }

        private void OnEnable()
        {
            // Registering here and unregistering in OnDisable means language changes only reach
            // the label while it is enabled. The immediate Refresh covers text that changed while
            // it was disabled.
            Localizer.RegisterCallback(this, Refresh);
            Refresh();
        }

        private void OnDisable()
        {
            Localizer.UnregisterCallback(this);
        }

        private void Refresh()
        {
            if (m_text != null)
                m_text.text = TeamMenuUILocalization.GetOpenButtonText();
        }
    }
}
