/*
 * Builds a single menu for adding colored teams beyond the built-in ones, choosing the team that
 * new units go to, toggling free-for-all, clearing units and editing win conditions for each team.
 * Adding a team opens the color picker with an added confirm button. Confirming registers the
 * color and a dynamic team id, then records the team in m_customTeams, in the static session list
 * and as a list row. A row's win-condition button binds a sub-panel to m_winConPanelTeam. That
 * panel opens a time input, or swaps the game brush to a unit picker that must end by restoring
 * the saved brush.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.UI;
using Landfall.TABS.UI.UIGroups;
using Landfall.TABS.UI.UIGroups.Attributes;
using Landfall.TABS.WinConditions;
using Landfall.TABS.GameMode;

namespace Mod_Name
{
    /// <summary>
    /// MonoBehaviour that holds both the state and the view. One instance is kept in s_instance,
    /// and its UI is built entirely in code by Initialize, so there is no prefab to edit.
    /// </summary>
    public class TeamMenuUI : MonoBehaviour
    {
        /// <summary>
        /// Set by Create and again by Initialize. OnDestroy clears it only while it still points at
        /// the component being destroyed, so destroying a second instance cannot clear the live
        /// one.
        /// </summary>
        private static TeamMenuUI s_instance;
        /// <summary>
        /// Live team records for this menu. Row toggle callbacks capture these same objects, so
        /// selection changes made there are visible here.
        /// </summary>
        private List<CustomTeamData> m_customTeams = new List<CustomTeamData>();

        private RectTransform m_menuPanel;
        private GameObject m_teamListContent;
        private ScrollRect m_scrollRect;
        private Button m_addTeamButton;
        private Button m_freeForAllButton; // "自由混战"按钮
        private Button m_clearAllUnitsButton; // 一键清空所有单位
        private Button m_closeButton;
        private Button m_deleteButton;
        private MaterialReplacerColorPicker m_colorPicker;
        /// <summary>
        /// Maps each listed team to its row object. UpdateAllTeamStats walks this map, and the
        /// radio logic uses it to find other rows' toggles, so a row must be registered here to get
        /// stats and to be unchecked.
        /// </summary>
        private Dictionary<Team, GameObject> m_teamUIItems = new Dictionary<Team, GameObject>();
        /// <summary>
        /// Next id given to a team created through the color picker. It only grows: confirm
        /// increments it, and AddTeamFromSerialization and RestoreSessionTeams raise it past any
        /// known id, so a restored team 9 makes the next new team 10.
        /// </summary>
        private int m_nextTeamId = 6; // 从 Team 6 开始
        /// <summary>
        /// Blocks a second Add Team click while the picker is up, and tells Update to send Escape
        /// to the picker.
        /// </summary>
        private bool m_isColorPickerOpen = false;
        /// <summary>
        /// True only between an Add Team click and its confirm or cancel. The confirm and cancel
        /// handlers do nothing while it is false.
        /// </summary>
        private bool m_isWaitingForColorPicker = false;
        private Button m_colorPickerConfirmButton;
        /// <summary>
        /// The confirm button added to the picker. Its non-null value is what stops
        /// AddConfirmButtonToColorPicker from adding a second one, so
        /// RemoveConfirmButtonFromColorPicker must set it back to null.
        /// </summary>
        private GameObject m_colorPickerConfirmButtonObj;
        
        private TextMeshProUGUI m_titleText;
        private TextMeshProUGUI m_addTeamButtonText;
        private TextMeshProUGUI m_closeButtonText;
        private TextMeshProUGUI m_confirmButtonText;
        private TextMeshProUGUI m_deleteButtonText;
        
        /// <summary>
        /// Team chosen with a row toggle and read through GetSelectedTeamForPlacement; null means
        /// no menu team is chosen. It is cleared by turning free-for-all on, by unchecking that
        /// team's toggle and by deleting that team.
        /// </summary>
        private Team? m_selectedTeamForPlacement = null;
        private bool m_freeForAllMode = false; // 自由混战模式开关
        private TextMeshProUGUI m_freeForAllButtonText; // 按钮文本引用
        private TextMeshProUGUI m_clearAllUnitsButtonText;
        public const int FFA_PLACEHOLDER_TEAM_ID = 500;
        private GameObject m_winConPanel;
        /// <summary>
        /// Team whose win conditions the sub-panel is editing. OnWinConButtonClicked sets it and
        /// HideWinConPanel clears it, and every add path returns early while it is null.
        /// </summary>
        private Team? m_winConPanelTeam = null;
        private GameObject m_winConConditionListContent;
        private ScrollRect m_winConConditionScrollRect;
        private GameObject m_timeInputPanel;
        private Slider m_timeSlider;
        private TMP_InputField m_timeInputField;
        private TextMeshProUGUI m_timeSliderValueText;
        private GameObject m_unitPickPrompt;
        /// <summary>
        /// True while the brush is swapped to the reference picker. It guards CancelUnitPickMode,
        /// so repeated calls restore the brush once, and it makes Update watch for Escape and for
        /// the start of battle.
        /// </summary>
        private bool m_isInUnitPickMode = false;
        private System.Type m_originalBrushType; // 进入选择模式前保存的笔刷类型，用于单次选择后恢复

        public static TeamMenuUI Instance => s_instance;

        /// <summary>
        /// Record for one team. The color's a channel carries the picker alpha, which
        /// RestoreSessionTeams reuses as the registered alpha. isSelected starts false, including
        /// in the copies kept in the session list.
        /// </summary>
        [System.Serializable]
        public class CustomTeamData
        {
            public Team team;
            public Color color;
            public bool isSelected;
            public string name;

            public CustomTeamData(Team team, Color color, string name)
            {
                this.team = team;
                this.color = color;
                this.name = name;
                this.isSelected = false;
            }
        }

        /// <summary>
        /// Returns the existing instance if there is one. Otherwise it builds the menu under the
        /// canvas that FindCanvas returns, runs Initialize and leaves the object inactive until
        /// Show. It returns null and logs an error when no canvas qualifies.
        /// </summary>
        public static TeamMenuUI Create()
        {
            if (s_instance != null)
            {
                return s_instance;
            }

            Canvas canvas = FindCanvas();
            if (canvas == null)
            {
                Debug.LogError("[TeamMenuUI] 无法找到Canvas");
                return null;
            }

            GameObject menuObj = new GameObject("TeamMenuUI");
            menuObj.transform.SetParent(canvas.transform, false);

            TeamMenuUI menu = menuObj.AddComponent<TeamMenuUI>();
            s_instance = menu;
            menu.Initialize();

            // While the object is inactive, Update does not run and coroutines cannot be started;
            // AddTeamFromSerialization checks activeInHierarchy for this reason.
            menuObj.SetActive(false);
            return menu;
        }

        /// <summary>
        /// Scans every canvas in the scene, skips a fixed set by name and keeps only screen-space
        /// overlay or camera canvases. It returns the first remaining canvas that has a
        /// GraphicRaycaster, because without one the menu's buttons receive no clicks. Failing that
        /// it returns the first remaining canvas, and null if none remain.
        /// </summary>
        private static Canvas FindCanvas()
        {
            Canvas[] canvases = UnityEngine.Object.FindObjectsOfType<Canvas>();
            Canvas fallback = null;
            Canvas overlayPreferred = null;
            foreach (Canvas c in canvases)
            {
                if (c == null) continue;
                string name = c.gameObject.name ?? "";
                // 排除我们自己的画布（管理/经济等）
                if (name.StartsWith("Ralsario_", System.StringComparison.OrdinalIgnoreCase)
                    || name.IndexOf("MoneyCanvas", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("RalsarioSummonMoneyHud", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                // 排除游戏 HUD 画布
                if (name.Equals("ScreenCanvas", System.StringComparison.OrdinalIgnoreCase)
                    || name.Equals("SkillStatusCanvas", System.StringComparison.OrdinalIgnoreCase)
                    || name.IndexOf("Huabu", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                // 选 Overlay/CameraSpace 根画布，TeamMenuUI 挂在其下（且不是 WorldSpace）
                if (c.renderMode != RenderMode.ScreenSpaceOverlay && c.renderMode != RenderMode.ScreenSpaceCamera)
                    continue;
                if (overlayPreferred == null)
                    overlayPreferred = c;
                // 优先挂在带 GraphicRaycaster 的画布下（才能点到 UI）
                if (c.GetComponent<GraphicRaycaster>() != null)
                    return c;
                if (fallback == null)
                    fallback = c;
            }
            return fallback != null ? fallback : overlayPreferred;
        }

        /// <summary>
        /// Builds every child in order, and later siblings draw on top. The win-condition panel,
        /// the time dialog and the pick prompt are created last, so they cover the list and the
        /// buttons. The teams are restored after CreateTeamList because AddTeamFromSerialization
        /// needs m_teamListContent to build rows.
        /// </summary>
        private void Initialize()
        {
            s_instance = this;

            // AddComponent<RectTransform> on a new object replaces its plain Transform. The panel
            // is a fixed 500x600 box centered on its parent canvas.
            m_menuPanel = gameObject.AddComponent<RectTransform>();
            m_menuPanel.anchorMin = new Vector2(0.5f, 0.5f);
            m_menuPanel.anchorMax = new Vector2(0.5f, 0.5f);
            m_menuPanel.sizeDelta = new Vector2(500, 600);
            m_menuPanel.anchoredPosition = Vector2.zero;

            Image background = gameObject.AddComponent<Image>();
            background.color = new Color(0.15f, 0.15f, 0.15f, 0.95f);

            CreateTitle();
            CreateTeamList();
            CreateAddTeamButton();
            CreateFreeForAllButton(); // 创建自由混战按钮
            CreateClearAllUnitsButton();
            CreateDeleteButton();
            CreateCloseButton();
            InitializeColorPicker();
            InitializeWinConPanel();

            // RestoreSessionTeams re-adds teams from the static session list, so a menu created
            // after an earlier instance was destroyed still shows the teams made before.
            MultiTeamCampaignSerialization.RestorePendingTeamMaterials();
            RestoreSessionTeams();

            // UpdateAllTexts rewrites the stored text components when the language changes.
            // OnDestroy removes this callback.
            Localizer.RegisterCallback(this, UpdateAllTexts);
        }

        /// <summary>
        /// Title text in the top band of the panel. It is kept in m_titleText so the language
        /// refresh can rewrite it.
        /// </summary>
        private void CreateTitle()
        {
            GameObject titleObj = new GameObject("Title");
            titleObj.transform.SetParent(transform, false);
            
            RectTransform titleRect = titleObj.AddComponent<RectTransform>();
            titleRect.anchorMin = new Vector2(0.1f, 0.9f);
            titleRect.anchorMax = new Vector2(0.9f, 0.98f);
            titleRect.offsetMin = Vector2.zero;
            titleRect.offsetMax = Vector2.zero;
            
            m_titleText = titleObj.AddComponent<TextMeshProUGUI>();
            m_titleText.text = TeamMenuUILocalization.GetTitleText();
            m_titleText.fontSize = 24f;
            m_titleText.alignment = TextAlignmentOptions.Center;
            m_titleText.color = Color.white;
        }

        /// <summary>
        /// Builds ScrollView, then a masked Viewport, then Content. The ContentSizeFitter sets
        /// Content's height to the VerticalLayoutGroup's preferred height, so the list starts to
        /// scroll once the rows plus the 10-pixel spacing and padding are taller than the viewport.
        /// The group does not control row height, so each row keeps its own 70-pixel height.
        /// </summary>
        private void CreateTeamList()
        {
            GameObject scrollObj = new GameObject("ScrollView");
            scrollObj.transform.SetParent(transform, false);

            RectTransform scrollRect = scrollObj.AddComponent<RectTransform>();
            scrollRect.anchorMin = new Vector2(0.1f, 0.2f);
            scrollRect.anchorMax = new Vector2(0.9f, 0.75f);
            scrollRect.sizeDelta = Vector2.zero;
            scrollRect.anchoredPosition = Vector2.zero;

            Image scrollBg = scrollObj.AddComponent<Image>();
            scrollBg.color = new Color(0.1f, 0.1f, 0.1f, 1f);

            m_scrollRect = scrollObj.AddComponent<ScrollRect>();
            m_scrollRect.horizontal = false;
            m_scrollRect.vertical = true;
            // Clamped movement with zero elasticity stops the content at either end instead of
            // letting it spring back.
            m_scrollRect.movementType = ScrollRect.MovementType.Clamped;
            m_scrollRect.elasticity = 0f;

            GameObject viewportObj = new GameObject("Viewport");
            viewportObj.transform.SetParent(scrollObj.transform, false);
            
            RectTransform viewportRect = viewportObj.AddComponent<RectTransform>();
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            viewportRect.sizeDelta = Vector2.zero;
            viewportRect.anchoredPosition = Vector2.zero;

            Image viewportBg = viewportObj.AddComponent<Image>();
            viewportBg.color = new Color(0.15f, 0.15f, 0.15f, 1f);

            // The mask clips rows that fall outside the viewport. With showMaskGraphic false, the
            // mask's own image stays invisible while it still clips.
            Mask mask = viewportObj.AddComponent<Mask>();
            mask.showMaskGraphic = false;

            m_scrollRect.viewport = viewportRect;

            m_teamListContent = new GameObject("Content");
            m_teamListContent.transform.SetParent(viewportObj.transform, false);

            RectTransform contentRect = m_teamListContent.AddComponent<RectTransform>();
            contentRect.anchorMin = new Vector2(0f, 0f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 0f);
            contentRect.sizeDelta = new Vector2(0f, 0f);
            contentRect.anchoredPosition = Vector2.zero;

            VerticalLayoutGroup layoutGroup = m_teamListContent.AddComponent<VerticalLayoutGroup>();
            layoutGroup.spacing = 10f;
            layoutGroup.padding = new RectOffset(10, 10, 10, 10);
            layoutGroup.childAlignment = TextAnchor.UpperCenter;
            layoutGroup.childControlHeight = false;
            layoutGroup.childControlWidth = true;
            layoutGroup.childForceExpandHeight = false;
            layoutGroup.childForceExpandWidth = true;

            ContentSizeFitter sizeFitter = m_teamListContent.AddComponent<ContentSizeFitter>();
            sizeFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            sizeFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

            m_scrollRect.content = contentRect;
        }

        /// <summary>
        /// Green button in the left column that starts the color-picker flow. Its label is kept for
        /// the language refresh.
        /// </summary>
        private void CreateAddTeamButton()
        {
            GameObject buttonObj = new GameObject("AddTeamButton");
            buttonObj.transform.SetParent(transform, false);

            RectTransform buttonRect = buttonObj.AddComponent<RectTransform>();
            buttonRect.anchorMin = new Vector2(0.1f, 0.1f);
            buttonRect.anchorMax = new Vector2(0.45f, 0.18f);
            buttonRect.offsetMin = Vector2.zero;
            buttonRect.offsetMax = Vector2.zero;

            m_addTeamButton = buttonObj.AddComponent<Button>();
            Image buttonImage = buttonObj.AddComponent<Image>();
            buttonImage.color = new Color(0.2f, 0.6f, 0.2f, 1f);

            m_addTeamButton.onClick.AddListener(OnAddTeamButtonClicked);

            GameObject textObj = new GameObject("Text");
            textObj.transform.SetParent(buttonObj.transform, false);
            
            RectTransform textRect = textObj.AddComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            
            m_addTeamButtonText = textObj.AddComponent<TextMeshProUGUI>();
            m_addTeamButtonText.text = TeamMenuUILocalization.GetAddTeamButtonText();
            m_addTeamButtonText.fontSize = 16f;
            m_addTeamButtonText.alignment = TextAlignmentOptions.Center;
            m_addTeamButtonText.color = Color.white;
        }

        /// <summary>
        /// Free-for-all toggle button. Its label depends on m_freeForAllMode, so
        /// UpdateFreeForAllButtonText runs here, on every toggle and on a language change.
        /// </summary>
        private void CreateFreeForAllButton()
        {
            GameObject buttonObj = new GameObject("FreeForAllButton");
            buttonObj.transform.SetParent(transform, false);

            RectTransform buttonRect = buttonObj.AddComponent<RectTransform>();
            // “完全自由”按钮（独立模式，与 Add Team 保持一定间距）
            buttonRect.anchorMin = new Vector2(0.1f, 0.02f);
            buttonRect.anchorMax = new Vector2(0.45f, 0.09f);
            buttonRect.offsetMin = Vector2.zero;
            buttonRect.offsetMax = Vector2.zero;

            m_freeForAllButton = buttonObj.AddComponent<Button>();
            Image buttonImage = buttonObj.AddComponent<Image>();
            buttonImage.color = new Color(0.35f, 0.35f, 0.5f, 1f);

            m_freeForAllButton.onClick.AddListener(OnFreeForAllButtonClicked);

            GameObject textObj = new GameObject("Text");
            textObj.transform.SetParent(buttonObj.transform, false);
            
            RectTransform textRect = textObj.AddComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            
            m_freeForAllButtonText = textObj.AddComponent<TextMeshProUGUI>();
            UpdateFreeForAllButtonText(); // 设置初始文本
            m_freeForAllButtonText.fontSize = 14f;
            m_freeForAllButtonText.alignment = TextAlignmentOptions.Center;
            m_freeForAllButtonText.color = Color.white;
        }

        private void UpdateFreeForAllButtonText()
        {
            if (m_freeForAllButtonText != null)
            {
                m_freeForAllButtonText.text = m_freeForAllMode ? TeamMenuUILocalization.GetFreeForAllButtonOnText() : TeamMenuUILocalization.GetFreeForAllButtonText();
            }
        }

        /// <summary>
        /// Flips free-for-all mode. Turning it on sets the placement choice to null, so
        /// GetSelectedTeamForPlacement returns null. The row toggles and the isSelected flags are
        /// not changed here. The button turns a green-grey while the mode is on and goes back to
        /// its build color when it is off.
        /// </summary>
        private void OnFreeForAllButtonClicked()
        {
            m_freeForAllMode = !m_freeForAllMode;
            if (m_freeForAllMode)
            {
                // 开启自由混战时，取消列表中队伍的选择（两者互斥，避免意外使用列表队伍）
                m_selectedTeamForPlacement = null;
            }
            UpdateFreeForAllButtonText();
            
            // 更新按钮颜色以反映状态
            if (m_freeForAllButton != null)
            {
                Image buttonImage = m_freeForAllButton.GetComponent<Image>();
                if (buttonImage != null)
                {
                    buttonImage.color = m_freeForAllMode ? new Color(0.4f, 0.5f, 0.4f, 1f) : new Color(0.35f, 0.35f, 0.5f, 1f);
                }
            }
        }

        /// <summary>
        /// Button in the bottom band of the left column that removes every unit during placement.
        /// Its label is kept for the language refresh.
        /// </summary>
        private void CreateClearAllUnitsButton()
        {
            GameObject buttonObj = new GameObject("ClearAllUnitsButton");
            buttonObj.transform.SetParent(transform, false);

            RectTransform buttonRect = buttonObj.AddComponent<RectTransform>();
            // “全清”按钮（底部独立行，两端留白避免贴边，也避免偏中间）
            buttonRect.anchorMin = new Vector2(0.1f, 0.0f);
            buttonRect.anchorMax = new Vector2(0.45f, 0.04f);
            buttonRect.offsetMin = Vector2.zero;
            buttonRect.offsetMax = Vector2.zero;

            m_clearAllUnitsButton = buttonObj.AddComponent<Button>();
            Image buttonImage = buttonObj.AddComponent<Image>();
            buttonImage.color = new Color(0.5f, 0.35f, 0.2f, 1f);

            m_clearAllUnitsButton.onClick.AddListener(OnClearAllUnitsButtonClicked);

            GameObject textObj = new GameObject("Text");
            textObj.transform.SetParent(buttonObj.transform, false);

            RectTransform textRect = textObj.AddComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            m_clearAllUnitsButtonText = textObj.AddComponent<TextMeshProUGUI>();
            m_clearAllUnitsButtonText.text = TeamMenuUILocalization.GetClearAllUnitsButtonText();
            m_clearAllUnitsButtonText.fontSize = 13f;
            m_clearAllUnitsButtonText.alignment = TextAlignmentOptions.Center;
            m_clearAllUnitsButtonText.color = Color.white;
        }

        /// <summary>
        /// Works only in the placement state and only when the current game mode has a brush. It
        /// finds every Unit component in the scene and removes each one through the brush under
        /// that unit's own Team. Any exception is logged and stops the loop at the unit where it
        /// was thrown.
        /// </summary>
        private void OnClearAllUnitsButtonClicked()
        {
            try
            {
                // 仅在放置阶段(Placement)允许清空
                var gsm = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();
                if (gsm == null || gsm.GameState != Landfall.TABS.GameState.GameState.PlacementState)
                {
                    Debug.LogWarning("[TeamMenuUI] 一键清空仅在放置阶段可用");
                    return;
                }

                var brush = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.Brush;
                if (brush == null)
                {
                    Debug.LogWarning("[TeamMenuUI] 无法获取 Brush，清空失败");
                    return;
                }

                // 移除场上所有单位
                int removedCount = 0;
                Unit[] allUnits = UnityEngine.Object.FindObjectsOfType<Unit>();
                for (int i = 0; i < allUnits.Length; i++)
                {
                    if (allUnits[i] != null)
                    {
                        brush.RemoveUnitInternal(allUnits[i], allUnits[i].Team);
                        removedCount++;
                    }
                }
                // The alive-teams cache is dropped only when at least one unit was removed, so
                // clicking with an empty field leaves the cache as it is.
                if (removedCount > 0)
                    InvalidateAliveTeamsCacheForClearAll();
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[TeamMenuUI] 一键清空失败: {e.Message}\n{e.StackTrace}");
            }
        }

        private static void InvalidateAliveTeamsCacheForClearAll()
        {
            MultiTeamBattlePatches.InvalidateAliveTeamsCache();
        }

        /// <summary>
        /// Red button in the right column. Deleting acts on the team whose row toggle is checked,
        /// not on a row that was clicked.
        /// </summary>
        private void CreateDeleteButton()
        {
            GameObject buttonObj = new GameObject("DeleteButton");
            buttonObj.transform.SetParent(transform, false);

            RectTransform buttonRect = buttonObj.AddComponent<RectTransform>();
            // 右下「删除」：矮按钮，居中略高，与左侧全部清空拉开间距
            buttonRect.anchorMin = new Vector2(0.55f, 0.02f);
            buttonRect.anchorMax = new Vector2(0.9f, 0.08f);
            buttonRect.offsetMin = Vector2.zero;
            buttonRect.offsetMax = Vector2.zero;

            m_deleteButton = buttonObj.AddComponent<Button>();
            Image buttonImage = buttonObj.AddComponent<Image>();
            buttonImage.color = new Color(0.8f, 0.2f, 0.2f, 1f);

            m_deleteButton.onClick.AddListener(OnDeleteButtonClicked);

            GameObject textObj = new GameObject("Text");
            textObj.transform.SetParent(buttonObj.transform, false);
            
            RectTransform textRect = textObj.AddComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            
            m_deleteButtonText = textObj.AddComponent<TextMeshProUGUI>();
            m_deleteButtonText.text = TeamMenuUILocalization.GetDeleteButtonText();
            m_deleteButtonText.fontSize = 14f;
            m_deleteButtonText.alignment = TextAlignmentOptions.Center;
            m_deleteButtonText.color = Color.white;
        }

        /// <summary>
        /// The right-column button calls Close directly, which also ends the picker and unit-pick
        /// states.
        /// </summary>
        private void CreateCloseButton()
        {
            GameObject buttonObj = new GameObject("CloseButton");
            buttonObj.transform.SetParent(transform, false);

            RectTransform buttonRect = buttonObj.AddComponent<RectTransform>();
            // 右列：删除(底) / 关闭(上)，避免重叠且避开左侧按钮
            buttonRect.anchorMin = new Vector2(0.55f, 0.1f);
            buttonRect.anchorMax = new Vector2(0.9f, 0.18f);
            buttonRect.offsetMin = Vector2.zero;
            buttonRect.offsetMax = Vector2.zero;

            m_closeButton = buttonObj.AddComponent<Button>();
            Image buttonImage = buttonObj.AddComponent<Image>();
            buttonImage.color = new Color(0.6f, 0.2f, 0.2f, 1f);

            m_closeButton.onClick.AddListener(Close);

            GameObject textObj = new GameObject("Text");
            textObj.transform.SetParent(buttonObj.transform, false);
            
            RectTransform textRect = textObj.AddComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            
            m_closeButtonText = textObj.AddComponent<TextMeshProUGUI>();
            m_closeButtonText.text = TeamMenuUILocalization.GetCloseButtonText();
            m_closeButtonText.fontSize = 16f;
            m_closeButtonText.alignment = TextAlignmentOptions.Center;
            m_closeButtonText.color = Color.white;
        }

        /// <summary>
        /// Builds the 300x200 sub-panel: a title, a masked scrolling list of the bound team's
        /// conditions in the upper part, and three buttons below it. The ScrollRect sits on the
        /// panel object but scrolls ConditionContent inside ConditionViewport. The time dialog and
        /// the pick prompt are created afterwards so that they draw above this panel.
        /// </summary>
        private void InitializeWinConPanel()
        {
            m_winConPanel = new GameObject("WinConPanel");
            m_winConPanel.transform.SetParent(transform, false);

            RectTransform panelRect = m_winConPanel.AddComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.sizeDelta = new Vector2(300f, 200f);
            panelRect.anchoredPosition = Vector2.zero;

            Image panelBg = m_winConPanel.AddComponent<Image>();
            panelBg.color = new Color(0.12f, 0.12f, 0.15f, 0.98f);

            GameObject titleObj = new GameObject("Title");
            titleObj.transform.SetParent(m_winConPanel.transform, false);
            RectTransform titleRect = titleObj.AddComponent<RectTransform>();
            titleRect.anchorMin = new Vector2(0.1f, 0.85f);
            titleRect.anchorMax = new Vector2(0.9f, 0.98f);
            titleRect.offsetMin = titleRect.offsetMax = Vector2.zero;
            TextMeshProUGUI titleText = titleObj.AddComponent<TextMeshProUGUI>();
            titleText.text = TeamMenuUILocalization.GetWinConButtonText();
            titleText.fontSize = 18f;
            titleText.alignment = TextAlignmentOptions.Center;
            titleText.color = Color.white;

            // 胜利条件列表区域（上方）
            GameObject conditionViewport = new GameObject("ConditionViewport");
            conditionViewport.transform.SetParent(m_winConPanel.transform, false);
            RectTransform viewportRect = conditionViewport.AddComponent<RectTransform>();
            viewportRect.anchorMin = new Vector2(0.1f, 0.38f);
            viewportRect.anchorMax = new Vector2(0.9f, 0.82f);
            viewportRect.offsetMin = viewportRect.offsetMax = Vector2.zero;
            Image viewportBg = conditionViewport.AddComponent<Image>();
            viewportBg.color = new Color(0.08f, 0.08f, 0.1f, 0.5f);
            Mask viewportMask = conditionViewport.AddComponent<Mask>();
            viewportMask.showMaskGraphic = false;

            m_winConConditionListContent = new GameObject("ConditionContent");
            m_winConConditionListContent.transform.SetParent(conditionViewport.transform, false);
            RectTransform contentRect = m_winConConditionListContent.AddComponent<RectTransform>();
            // Content hangs from the viewport's top edge with a top pivot. As the fitter grows its
            // height, rows extend downward and the first condition stays at the top.
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.offsetMin = contentRect.offsetMax = Vector2.zero;
            contentRect.sizeDelta = new Vector2(0f, 10f);
            VerticalLayoutGroup contentLayout = m_winConConditionListContent.AddComponent<VerticalLayoutGroup>();
            contentLayout.spacing = 2f;
            contentLayout.padding = new RectOffset(4, 4, 4, 4);
            // The group controls row heights, so each row's LayoutElement sets its size: a
            // preferred height of 24 for a condition, a minimum of 22 for the empty note.
            contentLayout.childControlHeight = true;
            contentLayout.childForceExpandHeight = false;
            ContentSizeFitter fitter = m_winConConditionListContent.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            m_winConConditionScrollRect = m_winConPanel.AddComponent<ScrollRect>();
            m_winConConditionScrollRect.content = contentRect;
            m_winConConditionScrollRect.viewport = viewportRect;
            m_winConConditionScrollRect.horizontal = false;
            m_winConConditionScrollRect.vertical = true;
            m_winConConditionScrollRect.scrollSensitivity = 20f;

            // 按钮区域（下方）
            CreateWinConSubButton(m_winConPanel, TeamMenuUILocalization.GetAddTimeLimitText(), new Vector2(0.5f, 0.36f), () => OnAddTimeLimitClicked());
            CreateWinConSubButton(m_winConPanel, TeamMenuUILocalization.GetAddMustKillText(), new Vector2(0.5f, 0.24f), () => OnAddMustKillClicked());
            CreateWinConSubButton(m_winConPanel, TeamMenuUILocalization.GetCloseButtonText(), new Vector2(0.5f, 0.1f), () => HideWinConPanel());

            m_winConPanel.SetActive(false);

            InitializeTimeInputPanel();
            InitializeUnitPickPrompt();
        }

        /// <summary>
        /// Builds the 280x180 seconds dialog. It has a slider limited to whole numbers from 5 to
        /// 999 and an integer field, both starting at 300 and kept in step by the handlers below.
        /// Confirm reads the value one frame later through ApplyTimeLimitAfterDeselect; Close only
        /// hides the dialog.
        /// </summary>
        private void InitializeTimeInputPanel()
        {
            m_timeInputPanel = new GameObject("TimeInputPanel");
            m_timeInputPanel.transform.SetParent(transform, false);

            RectTransform panelRect = m_timeInputPanel.AddComponent<RectTransform>();
            panelRect.anchorMin = panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.sizeDelta = new Vector2(280f, 180f);
            panelRect.anchoredPosition = Vector2.zero;

            Image panelBg = m_timeInputPanel.AddComponent<Image>();
            panelBg.color = new Color(0.1f, 0.1f, 0.14f, 0.98f);

            GameObject titleObj = new GameObject("Title");
            titleObj.transform.SetParent(m_timeInputPanel.transform, false);
            RectTransform titleRect = titleObj.AddComponent<RectTransform>();
            titleRect.anchorMin = new Vector2(0.1f, 0.78f);
            titleRect.anchorMax = new Vector2(0.9f, 0.95f);
            titleRect.offsetMin = titleRect.offsetMax = Vector2.zero;
            TextMeshProUGUI titleText = titleObj.AddComponent<TextMeshProUGUI>();
            // This title and the two button labels below choose their language once, here, from
            // IsChinese.
            titleText.text = TeamMenuUILocalization.IsChinese ? "存活时间（秒）" : "Survive Time (seconds)";
            titleText.fontSize = 14f;
            titleText.alignment = TextAlignmentOptions.Center;
            titleText.color = Color.white;

            // 滑杆区域：背景 + 填充 + 滑块，按 Unity 标准层次
            GameObject sliderArea = new GameObject("SliderArea");
            sliderArea.transform.SetParent(m_timeInputPanel.transform, false);
            RectTransform sliderAreaRect = sliderArea.AddComponent<RectTransform>();
            sliderAreaRect.anchorMin = new Vector2(0.1f, 0.45f);
            sliderAreaRect.anchorMax = new Vector2(0.9f, 0.72f);
            sliderAreaRect.offsetMin = sliderAreaRect.offsetMax = Vector2.zero;

            // Background（灰色轨迹）
            GameObject bgObj = new GameObject("Background");
            bgObj.transform.SetParent(sliderArea.transform, false);
            RectTransform bgRect = bgObj.AddComponent<RectTransform>();
            bgRect.anchorMin = new Vector2(0f, 0.25f);
            bgRect.anchorMax = new Vector2(1f, 0.75f);
            bgRect.offsetMin = bgRect.offsetMax = Vector2.zero;
            Image bgImage = bgObj.AddComponent<Image>();
            bgImage.color = new Color(0.2f, 0.2f, 0.25f, 1f);

            // Fill Area（fillRect 的父容器）/ Fill（蓝色填充）
            GameObject fillArea = new GameObject("Fill Area");
            fillArea.transform.SetParent(sliderArea.transform, false);
            RectTransform fillAreaRect = fillArea.AddComponent<RectTransform>();
            fillAreaRect.anchorMin = new Vector2(0f, 0.25f);
            fillAreaRect.anchorMax = new Vector2(1f, 0.75f);
            fillAreaRect.offsetMin = new Vector2(5f, 0f);
            fillAreaRect.offsetMax = new Vector2(-5f, 0f);
            GameObject fillObj = new GameObject("Fill");
            fillObj.transform.SetParent(fillArea.transform, false);
            RectTransform fillRect = fillObj.AddComponent<RectTransform>();
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = fillRect.offsetMax = Vector2.zero;
            Image fillImage = fillObj.AddComponent<Image>();
            fillImage.color = new Color(0.3f, 0.5f, 0.7f, 1f);

            // Handle Slide Area（handleRect 的父容器）/ Handle（滑块）
            GameObject handleArea = new GameObject("Handle Slide Area");
            handleArea.transform.SetParent(sliderArea.transform, false);
            RectTransform handleAreaRect = handleArea.AddComponent<RectTransform>();
            handleAreaRect.anchorMin = Vector2.zero;
            handleAreaRect.anchorMax = Vector2.one;
            handleAreaRect.offsetMin = new Vector2(10f, 0f);
            handleAreaRect.offsetMax = new Vector2(-10f, 0f);
            GameObject handleObj = new GameObject("Handle");
            handleObj.transform.SetParent(handleArea.transform, false);
            RectTransform handleRect = handleObj.AddComponent<RectTransform>();
            handleRect.sizeDelta = new Vector2(24f, 24f);
            Image handleImage = handleObj.AddComponent<Image>();
            handleImage.color = new Color(1f, 1f, 1f, 1f);

            // The Slider sits on SliderArea, so fillRect and handleRect move within it, inset 5
            // and 10 pixels by their parent areas. The handle image is the target graphic for the
            // hover and press tints.
            m_timeSlider = sliderArea.AddComponent<Slider>();
            m_timeSlider.fillRect = fillRect;
            m_timeSlider.handleRect = handleRect;
            m_timeSlider.targetGraphic = handleImage;
            m_timeSlider.minValue = 5f;
            m_timeSlider.maxValue = 999f;
            m_timeSlider.wholeNumbers = true;
            m_timeSlider.value = 300f;
            m_timeSlider.onValueChanged.AddListener(OnTimeSliderValueChanged);

            // 数字输入框
            GameObject inputArea = new GameObject("ValueArea");
            inputArea.transform.SetParent(m_timeInputPanel.transform, false);
            RectTransform inputAreaRect = inputArea.AddComponent<RectTransform>();
            inputAreaRect.anchorMin = new Vector2(0.1f, 0.28f);
            inputAreaRect.anchorMax = new Vector2(0.9f, 0.42f);
            inputAreaRect.offsetMin = inputAreaRect.offsetMax = Vector2.zero;

            GameObject inputObj = new GameObject("InputField");
            inputObj.transform.SetParent(inputArea.transform, false);
            RectTransform inputRect = inputObj.AddComponent<RectTransform>();
            inputRect.anchorMin = Vector2.zero;
            inputRect.anchorMax = Vector2.one;
            inputRect.offsetMin = inputRect.offsetMax = Vector2.zero;
            Image inputBg = inputObj.AddComponent<Image>();
            inputBg.color = new Color(0.2f, 0.2f, 0.25f, 1f);
            m_timeInputField = inputObj.AddComponent<TMP_InputField>();
            GameObject textAreaObj = new GameObject("TextArea");
            textAreaObj.transform.SetParent(inputObj.transform, false);
            RectTransform textAreaRect = textAreaObj.AddComponent<RectTransform>();
            textAreaRect.anchorMin = Vector2.zero;
            textAreaRect.anchorMax = Vector2.one;
            textAreaRect.offsetMin = new Vector2(8f, 4f);
            textAreaRect.offsetMax = new Vector2(-8f, -4f);
            TextMeshProUGUI inputText = textAreaObj.AddComponent<TextMeshProUGUI>();
            inputText.fontSize = 16f;
            inputText.color = Color.white;
            inputText.raycastTarget = false;
            m_timeInputField.textViewport = textAreaRect;
            m_timeInputField.textComponent = inputText;
            // Typed input is limited to integers of at most four characters. The handlers below
            // clamp the value to the range 5 to 9999.
            m_timeInputField.contentType = TMP_InputField.ContentType.IntegerNumber;
            m_timeInputField.characterLimit = 4;
            m_timeInputField.text = "300";
            m_timeInputField.onValueChanged.AddListener(OnTimeInputValueChanged);
            m_timeInputField.onEndEdit.AddListener(OnTimeInputEndEdit);
            m_timeSliderValueText = inputText;

            CreateWinConSubButton(m_timeInputPanel, TeamMenuUILocalization.IsChinese ? "确认" : "Confirm", new Vector2(0.5f, 0.18f), () => ApplyTimeLimitAndClose());
            CreateWinConSubButton(m_timeInputPanel, TeamMenuUILocalization.GetCloseButtonText(), new Vector2(0.5f, 0.06f), () => HideTimeInputPanel());

            m_timeInputPanel.SetActive(false);
        }

        /// <summary>
        /// Copies slider moves into the field. The text comparison avoids writing an identical
        /// string, which would raise the field's onValueChanged with no real change.
        /// </summary>
        private void OnTimeSliderValueChanged(float value)
        {
            int v = (int)value;
            if (m_timeInputField != null && m_timeInputField.text != v.ToString())
                m_timeInputField.text = v.ToString();
        }

        /// <summary>
        /// Moves the slider while the user types, but only for values that parse into the range 5
        /// to 9999. Partial input such as an empty string or "1" leaves the slider where it is.
        /// SetValueWithoutNotify keeps the slider from writing its own value back into the field in
        /// the middle of typing.
        /// </summary>
        private void OnTimeInputValueChanged(string value)
        {
            if (int.TryParse(value, out int v) && m_timeSlider != null && v >= 5 && v <= 9999)
                m_timeSlider.SetValueWithoutNotify(v);
        }

        /// <summary>
        /// When an edit ends, clamps a value that parses and writes it to both controls. Setting
        /// slider.value fires OnTimeSliderValueChanged first, and then the field is written with
        /// the clamped number, so typing 3 ends as 5 in both. Text that does not parse is left as
        /// it is.
        /// </summary>
        private void OnTimeInputEndEdit(string value)
        {
            if (int.TryParse(value?.Trim(), out int v))
            {
                v = Mathf.Clamp(v, 5, 9999);
                if (m_timeSlider != null) m_timeSlider.value = v;
                if (m_timeInputField != null) m_timeInputField.text = v.ToString();
            }
        }

        /// <summary>
        /// Every opening resets both controls to 300, so an earlier entry is not carried over.
        /// </summary>
        private void ShowTimeInputPanel()
        {
            if (m_timeSlider != null) m_timeSlider.value = 300f;
            if (m_timeInputField != null) m_timeInputField.text = "300";
            m_timeInputPanel?.SetActive(true);
        }

        private void HideTimeInputPanel()
        {
            m_timeInputPanel?.SetActive(false);
        }

        private void ApplyTimeLimitAndClose()
        {
            StartCoroutine(ApplyTimeLimitAfterDeselect());
        }

        /// <summary>
        /// Runs as a coroutine because the focused field's text is read only after one frame. The
        /// field's value is used when it parses into the range 5 to 9999, otherwise the slider's
        /// value. The default of 300 remains only if neither control exists. AddTimeLimitCondition
        /// clamps again and refreshes the list before the dialog hides.
        /// </summary>
        private System.Collections.IEnumerator ApplyTimeLimitAfterDeselect()
        {
            // 先让输入框失去焦点，确保 InputField 将当前文字提交到 text，然后再读值
            if (m_timeInputField != null && m_timeInputField.isFocused)
            {
                var es = UnityEngine.EventSystems.EventSystem.current;
                if (es != null)
                    es.SetSelectedGameObject(null);
            }
            yield return null; // 等一帧，让 text 属性更新到输入框显示内容
            int seconds = 300;
            if (m_timeInputField != null && int.TryParse(m_timeInputField.text?.Trim(), out int v) && v >= 5 && v <= 9999)
                seconds = v;
            else if (m_timeSlider != null)
                seconds = (int)m_timeSlider.value;
            AddTimeLimitCondition(seconds);
            HideTimeInputPanel();
        }

        /// <summary>
        /// Banner near the top of the menu, shown while a unit is being picked. raycastTarget is
        /// false, so the text itself does not catch clicks.
        /// </summary>
        private void InitializeUnitPickPrompt()
        {
            m_unitPickPrompt = new GameObject("UnitPickPrompt");
            m_unitPickPrompt.transform.SetParent(transform, false);

            RectTransform rect = m_unitPickPrompt.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.85f);
            rect.anchorMax = new Vector2(0.5f, 0.95f);
            rect.sizeDelta = new Vector2(400f, 40f);
            rect.anchoredPosition = Vector2.zero;

            var text = m_unitPickPrompt.AddComponent<TextMeshProUGUI>();
            text.text = TeamMenuUILocalization.IsChinese ? "点击选择一个敌方单位（ESC 取消）" : "Click an enemy unit to select (ESC to cancel)";
            text.fontSize = 18f;
            text.alignment = TextAlignmentOptions.Center;
            text.color = Color.white;
            text.raycastTarget = false;

            m_unitPickPrompt.SetActive(false);
        }

        /// <summary>
        /// Adds a button to parent spanning 0.15 to 0.85 across and anchorY.y plus or minus 0.07 in
        /// height. Only the y of anchorY is used, so 0.36 gives a band from 0.29 to 0.43. The label
        /// does not take raycasts, so clicks reach the button, which calls onClick through a
        /// null-conditional wrapper.
        /// </summary>
        private void CreateWinConSubButton(GameObject parent, string text, Vector2 anchorY, System.Action onClick)
        {
            GameObject btnObj = new GameObject("Button");
            btnObj.transform.SetParent(parent.transform, false);
            RectTransform rect = btnObj.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.15f, anchorY.y - 0.07f);
            rect.anchorMax = new Vector2(0.85f, anchorY.y + 0.07f);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            Image img = btnObj.AddComponent<Image>();
            img.color = new Color(0.25f, 0.4f, 0.55f, 1f);
            Button btn = btnObj.AddComponent<Button>();
            btn.targetGraphic = img;

            GameObject textObj = new GameObject("Text");
            textObj.transform.SetParent(btnObj.transform, false);
            RectTransform textRect = textObj.AddComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = textRect.offsetMax = Vector2.zero;
            TextMeshProUGUI tmp = textObj.AddComponent<TextMeshProUGUI>();
            tmp.text = text;
            tmp.fontSize = 14f;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.color = Color.white;
            tmp.raycastTarget = false;

            btn.onClick.AddListener(() => onClick?.Invoke());
        }

        /// <summary>
        /// Binds the sub-panel to the clicked row's team before showing it, because the refresh and
        /// both add buttons read m_winConPanelTeam.
        /// </summary>
        private void OnWinConButtonClicked(Team team)
        {
            m_winConPanelTeam = team;
            m_winConPanel?.SetActive(true);
            RefreshWinConConditionList();
        }

        /// <summary>
        /// Unbinds the team, then closes the time dialog and ends any unit picking, so no add path
        /// can still act once the panel is closed.
        /// </summary>
        private void HideWinConPanel()
        {
            m_winConPanelTeam = null;
            m_winConPanel?.SetActive(false);
            HideTimeInputPanel();
            CancelUnitPickMode();
        }

        /// <summary>
        /// Rebuilds the rows from the propagator's current conditions for the bound team. Old rows
        /// are passed to Destroy, which takes effect at the end of the frame, so they stay under
        /// ConditionContent until then. With no conditions, a single grey note row is added
        /// instead. A condition whose type has no display name, or whose phrase lookup is empty,
        /// gets no row. Failures are logged as warnings.
        /// </summary>
        private void RefreshWinConConditionList()
        {
            if (m_winConConditionListContent == null || !m_winConPanelTeam.HasValue)
                return;

            foreach (Transform child in m_winConConditionListContent.transform)
                UnityEngine.Object.Destroy(child.gameObject);

            try
            {
                var gameMode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
                var propagator = gameMode?.WinConditionPropagator;
                var finder = propagator?.WinConditionFinder;
                if (propagator == null || finder == null)
                    return;

                var conditions = propagator.GetWinConditionsForTeam(m_winConPanelTeam.Value);
                if (conditions == null || conditions.Length == 0)
                {
                    var emptyObj = new GameObject("Empty");
                    emptyObj.transform.SetParent(m_winConConditionListContent.transform, false);
                    emptyObj.AddComponent<RectTransform>();
                    emptyObj.AddComponent<LayoutElement>().minHeight = 22f;
                    var emptyText = emptyObj.AddComponent<TextMeshProUGUI>();
                    emptyText.text = TeamMenuUILocalization.IsChinese ? "当前无胜利条件" : "No win conditions";
                    emptyText.fontSize = 12f;
                    emptyText.color = new Color(0.7f, 0.7f, 0.7f);
                    emptyText.raycastTarget = false;
                    return;
                }

                foreach (var condition in conditions)
                {
                    if (condition == null) continue;
                    string displayName = finder.GetDisplayName(condition.GetType().Name);
                    string baseLabel = !string.IsNullOrEmpty(displayName) ? Localizer.GetSinglePhrase(displayName) : "";
                    if (string.IsNullOrEmpty(baseLabel)) continue;

                    string rowLabel;
                    // Only a time limit with a positive duration shows its seconds, without
                    // decimals: 300 gives "label (300s)". A must-kill condition resolves its unit
                    // through RuntimeReferenceService and shows the blueprint name, or "Not
                    // selected" when the reference does not resolve.
                    if (condition is TimeLimitWinCondition timeCond && timeCond.SecondsToSurvive > 0)
                    {
                        rowLabel = $"{baseLabel} ({timeCond.SecondsToSurvive:F0}s)";
                    }
                    else if (condition is MustKillUnitWinCondition mustKillCond)
                    {
                        var runtimeRefService = ServiceLocator.GetService<Landfall.TABS.WinConditions.RuntimeReferenceService>();
                        Unit unit = runtimeRefService?.GetReferenceTarget<Unit>(mustKillCond.UnitToKill);
                        string unitName = unit?.unitBlueprint != null ? Localizer.GetSinglePhrase(unit.unitBlueprint.Entity.Name) : (TeamMenuUILocalization.IsChinese ? "未选择" : "Not selected");
                        rowLabel = $"{baseLabel}: {unitName}";
                    }
                    else
                    {
                        rowLabel = baseLabel;
                    }

                    var itemObj = new GameObject("ConditionItem");
                    itemObj.transform.SetParent(m_winConConditionListContent.transform, false);
                    itemObj.AddComponent<RectTransform>();
                    var hLayout = itemObj.AddComponent<HorizontalLayoutGroup>();
                    hLayout.spacing = 4f;
                    hLayout.padding = new RectOffset(4, 4, 2, 2);
                    hLayout.childControlWidth = true;
                    hLayout.childForceExpandWidth = true;
                    hLayout.childControlHeight = true;
                    hLayout.childForceExpandHeight = false;
                    var itemLayout = itemObj.AddComponent<LayoutElement>();
                    itemLayout.minHeight = 24f;
                    itemLayout.preferredHeight = 24f;

                    var textObj = new GameObject("Text");
                    textObj.transform.SetParent(itemObj.transform, false);
                    textObj.AddComponent<RectTransform>();
                    var textLayout = textObj.AddComponent<LayoutElement>();
                    textLayout.flexibleWidth = 1f;
                    textLayout.minWidth = 60f;
                    var text = textObj.AddComponent<TextMeshProUGUI>();
                    text.text = rowLabel;
                    text.fontSize = 11f;
                    text.color = new Color(0.9f, 0.9f, 0.9f);
                    text.raycastTarget = false;

                    var delBtnObj = new GameObject("DeleteBtn");
                    delBtnObj.transform.SetParent(itemObj.transform, false);
                    delBtnObj.AddComponent<RectTransform>();
                    var btnLayout = delBtnObj.AddComponent<LayoutElement>();
                    btnLayout.minWidth = 42f;
                    btnLayout.preferredWidth = 42f;
                    btnLayout.minHeight = 20f;
                    var delBtnImg = delBtnObj.AddComponent<Image>();
                    delBtnImg.color = new Color(0.6f, 0.2f, 0.2f, 0.9f);
                    var delBtn = delBtnObj.AddComponent<Button>();
                    delBtn.targetGraphic = delBtnImg;
                    var delTextObj = new GameObject("Text");
                    delTextObj.transform.SetParent(delBtnObj.transform, false);
                    var delTextRect = delTextObj.AddComponent<RectTransform>();
                    delTextRect.anchorMin = Vector2.zero;
                    delTextRect.anchorMax = Vector2.one;
                    delTextRect.offsetMin = delTextRect.offsetMax = Vector2.zero;
                    var delText = delTextObj.AddComponent<TextMeshProUGUI>();
                    delText.text = TeamMenuUILocalization.GetDeleteConditionText();
                    delText.fontSize = 10f;
                    delText.alignment = TextAlignmentOptions.Center;
                    delText.color = Color.white;
                    delText.raycastTarget = false;

                    var conditionToRemove = condition;
                    // The handler reads m_winConPanelTeam when it is clicked, not when the row was
                    // built. A must-kill condition gets OnRemovedFromgGUI before it is removed,
                    // and then the list is rebuilt from the propagator.
                    delBtn.onClick.AddListener(() =>
                    {
                        try
                        {
                            if (conditionToRemove is MustKillUnitWinCondition mustKillToRemove)
                                mustKillToRemove.OnRemovedFromgGUI();
                            propagator.RemoveWinCondition(m_winConPanelTeam.Value, conditionToRemove);
                            RefreshWinConConditionList();
                        }
                        catch (System.Exception e)
                        {
                            Debug.LogError($"[TeamMenuUI] 删除条件失败: {e.Message}");
                        }
                    });
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[TeamMenuUI] RefreshWinConConditionList: {e.Message}");
            }
        }

        /// <summary>
        /// Opens the seconds dialog, but only while a team is bound.
        /// </summary>
        private void OnAddTimeLimitClicked()
        {
            if (!m_winConPanelTeam.HasValue)
                return;
            ShowTimeInputPanel();
        }

        /// <summary>
        /// Starts unit picking for the bound team; the condition itself is created later in
        /// OnUnitPickedForMustKill.
        /// </summary>
        private void OnAddMustKillClicked()
        {
            if (!m_winConPanelTeam.HasValue)
                return;
            EnterUnitPickMode();
        }

        /// <summary>
        /// Creates the condition through the finder by its type name. A null or wrongly typed
        /// result adds nothing. Otherwise the seconds are clamped to the range 5 to 9999, the
        /// condition is added for the bound team and the list is refreshed. The log line shows the
        /// argument as it was before clamping.
        /// </summary>
        private void AddTimeLimitCondition(int seconds)
        {
            if (!m_winConPanelTeam.HasValue) return;
            try
            {
                var gameMode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
                var propagator = gameMode?.WinConditionPropagator;
                var finder = propagator?.WinConditionFinder;
                if (finder == null || propagator == null) return;

                var newCondition = finder.CreateWinCondition(typeof(TimeLimitWinCondition).Name) as TimeLimitWinCondition;
                if (newCondition != null)
                {
                    newCondition.SecondsToSurvive = Mathf.Clamp(seconds, 5, 9999);
                    propagator.AddWinCondition(m_winConPanelTeam.Value, newCondition);
                    RefreshWinConConditionList();
                    Debug.Log($"[TeamMenuUI] 已添加存活 {seconds}s 条件到队伍 {m_winConPanelTeam.Value}");
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[TeamMenuUI] 添加时间存活条件失败: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// Saves the current brush type, then swaps the game brush to
        /// BrushBehaviourReferencePicker, so RestoreBrushAfterUnitPick can bring the old brush
        /// back. The panel is hidden so units can be clicked. Through reflection it clears the
        /// picker's InitiatedFromField property if it has one. When a TeamLock enum exists in the
        /// picker's assembly, it also calls LockToTeam with the bound team and Allow_All. The
        /// static hooks on UnitPickModePatches then route a pick or a cancel back here.
        /// </summary>
        private void EnterUnitPickMode()
        {
            if (!m_winConPanelTeam.HasValue) return;
            var brush = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.Brush;
            if (brush == null) return;

            // 隐藏胜利条件面板，避免遮挡单位
            m_winConPanel?.SetActive(false);

            // 保存原笔刷类型（用于选择后恢复），再切换到选择单位模式
            m_originalBrushType = brush.BrushBehaviour.GetType();
            // ShouldUpdate(true) is set before the switch, and RestoreBrushAfterUnitPick sets it
            // back to false.
            brush.ShouldUpdate(true);
            var pickerBrush = brush.InitializeBrushWithType<BrushBehaviourReferencePicker>();
            var pickerType = pickerBrush.GetType();
            pickerType.GetProperty("InitiatedFromField")?.SetValue(pickerBrush, null);
            // 锁定到当前编辑胜利条件的队伍
            var teamLockType = pickerType.Assembly.GetType("Landfall.TABS.UI.UIGroups.Attributes.TeamLock");
            if (teamLockType != null)
            {
                var lockToTeamMethod = pickerType.GetMethod("LockToTeam", new[] { typeof(Team), teamLockType });
                lockToTeamMethod?.Invoke(pickerBrush, new object[] { m_winConPanelTeam.Value, System.Enum.Parse(teamLockType, "Allow_All") });
            }
            // 注册 Harmony 补丁回调
            UnitPickModePatches.OnUnitPicked = OnUnitPickedForMustKill;
            UnitPickModePatches.OwningTeam = m_winConPanelTeam.Value;
            UnitPickModePatches.OnPickCancelled = CancelUnitPickMode;
            m_unitPickPrompt?.SetActive(true);
            m_isInUnitPickMode = true;
        }

        /// <summary>选择完成后：先恢复原笔刷，再创建 MustKillUnitWinCondition</summary>
        private void OnUnitPickedForMustKill(RuntimeReference runtimeRef)
        {
            // Pick mode ends and the brush is restored before any check. A null reference, or a
            // failure further down, still leaves the normal brush in place.
            m_isInUnitPickMode = false;
            m_unitPickPrompt?.SetActive(false);
            RestoreBrushAfterUnitPick();

            if (!m_winConPanelTeam.HasValue || runtimeRef == null) return;
            try
            {
                var gameMode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
                var propagator = gameMode?.WinConditionPropagator;
                var finder = propagator?.WinConditionFinder;
                if (finder == null || propagator == null) return;

                var newCondition = finder.CreateWinCondition(typeof(MustKillUnitWinCondition).Name) as MustKillUnitWinCondition;
                if (newCondition != null)
                {
                    // The condition stores the picked unit as a ReferenceRequest built from the
                    // reference's Guid string. The same request goes to the ReferenceRenderer,
                    // when the scene has one, to mark the unit with an icon.
                    ReferenceRequest<Unit> unitToKill = new ReferenceRequest<Unit>(runtimeRef.Guid.ToString());
                    newCondition.UnitToKill = unitToKill;
                    propagator.AddWinCondition(m_winConPanelTeam.Value, newCondition);
                    var referenceRenderer = UnityEngine.Object.FindObjectOfType<ReferenceRenderer>();
                    if (referenceRenderer != null)
                        referenceRenderer.AddIconedUnit(unitToKill);
                    RefreshWinConConditionList();
                    m_winConPanel?.SetActive(true);
                    Debug.Log($"[TeamMenuUI] 已添加击败指定单位条件到队伍 {m_winConPanelTeam.Value}");
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[TeamMenuUI] 添加击败指定单位条件失败: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// Returns at once unless picking is active, so the unconditional calls from
        /// HideWinConPanel and Close have no effect otherwise. When picking is active, it clears
        /// the pick and cancel hooks, restores the brush and shows the panel again.
        /// </summary>
        private void CancelUnitPickMode()
        {
            if (!m_isInUnitPickMode) return;
            m_isInUnitPickMode = false;
            m_unitPickPrompt?.SetActive(false);
            UnitPickModePatches.OnUnitPicked = null;
            UnitPickModePatches.OnPickCancelled = null;
            RestoreBrushAfterUnitPick();
            m_winConPanel?.SetActive(true);
        }

        /// <summary>选择结束后恢复原笔刷</summary>
        private void RestoreBrushAfterUnitPick()
        {
            // m_originalBrushType stays set after this; the next pick start overwrites it.
            // Failures are only logged as warnings, so the closing paths that call this keep
            // running.
            try
            {
                var brush = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.Brush;
                if (brush != null && m_originalBrushType != null)
                {
                    brush.InitializeBrushWithType(m_originalBrushType);
                    brush.ShouldUpdate(false);
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[TeamMenuUI] 恢复笔刷失败: {e.Message}");
            }
        }

        /// <summary>
        /// Creates the picker once and hides it. When the picker closes by its own controls,
        /// OnClosed treats that as a cancel.
        /// </summary>
        private void InitializeColorPicker()
        {
            m_colorPicker = MaterialReplacerColorPicker.Create();
            if (m_colorPicker != null)
            {
                m_colorPicker.OnColorChanged += OnColorPickerColorChanged;
                m_colorPicker.OnClosed += OnColorPickerCanceled;
                m_colorPicker.SetActive(false);
            }
        }

        /// <summary>
        /// Ignores clicks while the picker is already open. Otherwise it puts the picker on the
        /// stable overlay at sorting order 420, above the menu's 400, resets it to white with alpha
        /// 1 and emission 0, and adds the confirm button whose click creates the team.
        /// </summary>
        private void OnAddTeamButtonClicked()
        {
            if (m_isColorPickerOpen)
                return;

            m_isWaitingForColorPicker = true;

            if (m_colorPicker != null)
            {
                PlaceOnStableOverlay(m_colorPicker.gameObject, 420);
                m_colorPicker.SetColor(Color.white, 1f, 0f);
                m_colorPicker.SetActive(true);
                m_isColorPickerOpen = true;
                
                AddConfirmButtonToColorPicker();
            }
        }

        /// <summary>
        /// Deletes the first team that has isSelected set; the toggle logic keeps at most one set.
        /// With none checked, it only logs a warning.
        /// </summary>
        private void OnDeleteButtonClicked()
        {
            CustomTeamData selectedTeam = m_customTeams.FirstOrDefault(t => t.isSelected);
            if (selectedTeam == null)
            {
                Debug.LogWarning("[TeamMenuUI] 没有选中的队伍，无法删除");
                return;
            }

            DeleteTeam(selectedTeam);
        }

        /// <summary>
        /// Clears the placement choice if it pointed at this team, destroys the row, and removes
        /// the record from this menu and from the session list. The team's color and dynamic enum
        /// registration stay in place, so units already placed for it still resolve. The layout is
        /// rebuilt now and again on the next frame.
        /// </summary>
        private void DeleteTeam(CustomTeamData teamData)
        {
            Team team = teamData.team;

            if (m_selectedTeamForPlacement == team)
            {
                m_selectedTeamForPlacement = null;
            }

            if (m_teamUIItems.ContainsKey(team))
            {
                GameObject teamUIItem = m_teamUIItems[team];
                if (teamUIItem != null)
                {
                    UnityEngine.Object.Destroy(teamUIItem);
                }
                m_teamUIItems.Remove(team);
            }

            m_customTeams.Remove(teamData);
            ForgetSessionTeam(team);

            // 保持动态队伍注册，避免删除队伍后已放置单位因找不到颜色/枚举被清理
            if (TeamEnumExtension.IsDynamicTeam(team))
            {
                Debug.Log($"[TeamMenuUI] 已从UI中删除动态队伍: {teamData.name} (Team: {team})");
            }
            
            Debug.Log($"[TeamMenuUI] 已删除队伍: {teamData.name} (Team: {team})");

            if (m_teamListContent != null)
            {
                RectTransform contentRect = m_teamListContent.GetComponent<RectTransform>();
                if (contentRect != null)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(contentRect);
                    StartCoroutine(UpdateLayoutNextFrame());
                }
            }
        }

        /// <summary>
        /// Adds a green Confirm button in the picker's lower-right corner; the null check on the
        /// stored object keeps it to a single button. Its label is stored so UpdateAllTexts can
        /// rewrite it.
        /// </summary>
        private void AddConfirmButtonToColorPicker()
        {
            if (m_colorPicker == null || m_colorPickerConfirmButtonObj != null)
                return;

            m_colorPickerConfirmButtonObj = new GameObject("ConfirmButton");
            m_colorPickerConfirmButtonObj.transform.SetParent(m_colorPicker.transform, false);

            RectTransform buttonRect = m_colorPickerConfirmButtonObj.AddComponent<RectTransform>();
            buttonRect.anchorMin = new Vector2(0.7f, 0.05f);
            buttonRect.anchorMax = new Vector2(0.9f, 0.12f);
            buttonRect.sizeDelta = Vector2.zero;
            buttonRect.anchoredPosition = Vector2.zero;

            m_colorPickerConfirmButton = m_colorPickerConfirmButtonObj.AddComponent<Button>();
            Image buttonImage = m_colorPickerConfirmButtonObj.AddComponent<Image>();
            buttonImage.color = new Color(0.2f, 0.6f, 0.2f, 1f);

            m_colorPickerConfirmButton.onClick.AddListener(OnColorPickerConfirmClicked);

            GameObject textObj = new GameObject("Text");
            textObj.transform.SetParent(m_colorPickerConfirmButtonObj.transform, false);
            
            RectTransform textRect = textObj.AddComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            
            m_confirmButtonText = textObj.AddComponent<TextMeshProUGUI>();
            m_confirmButtonText.text = TeamMenuUILocalization.GetConfirmButtonText();
            m_confirmButtonText.fontSize = 18f;
            m_confirmButtonText.alignment = TextAlignmentOptions.Center;
            m_confirmButtonText.color = Color.white;
        }

        private void RemoveConfirmButtonFromColorPicker()
        {
            if (m_colorPickerConfirmButtonObj != null)
            {
                UnityEngine.Object.Destroy(m_colorPickerConfirmButtonObj);
                m_colorPickerConfirmButtonObj = null;
                m_colorPickerConfirmButton = null;
            }
        }

        /// <summary>
        /// Acts only during an add flow. It reads color, alpha and emission from the picker's
        /// private fields, takes the next id, registers the color under that id, then records,
        /// remembers and registers the team before building its row. With m_nextTeamId at 6, the
        /// team gets id 6, the counter moves to 7 and the name suffix is 7 - 6 = 1. After a
        /// restored team 9, the next team is 10 with suffix 5.
        /// </summary>
        private void OnColorPickerConfirmClicked()
        {
            if (m_isWaitingForColorPicker && m_colorPicker != null)
            {
                // 从 m_colorPicker 获取当前的颜色、透明度和亮度
                Color selectedColor = GetColorPickerColor();
                float alpha = GetColorPickerAlpha();
                float emission = GetColorPickerEmission();
                
                Debug.Log($"[TeamMenuUI] 从调色板获取: RGB({selectedColor.r:F2}, {selectedColor.g:F2}, {selectedColor.b:F2}), Alpha={alpha:F2}, Emission={emission:F2}");
                
                Team newTeam = (Team)m_nextTeamId;
                m_nextTeamId++;

                MultiTeamPatches.RegisterTeamColor(newTeam, selectedColor, alpha, emission);

                // The list record keeps alpha inside its color, while only MultiTeamPatches holds
                // the emission; RestoreSessionTeams reads the emission back from there.
                Color finalColor = new Color(selectedColor.r, selectedColor.g, selectedColor.b, alpha);
                string teamName = $"{TeamMenuUILocalization.GetTeamNamePrefix()}{m_nextTeamId - 6}";

                CustomTeamData newTeamData = new CustomTeamData(newTeam, finalColor, teamName);
                m_customTeams.Add(newTeamData);
                RememberSessionTeam(newTeamData);

                TeamEnumExtension.RegisterDynamicTeam(newTeam, teamName);

                if (m_teamListContent != null)
                {
                    AddTeamToUI(newTeamData);
                    
                    RectTransform contentRect = m_teamListContent.GetComponent<RectTransform>();
                    if (contentRect != null)
                    {
                        LayoutRebuilder.ForceRebuildLayoutImmediate(contentRect);
                        StartCoroutine(UpdateLayoutNextFrame());
                    }

                    // Canvases are updated first so the ScrollRect sees the new content height. A
                    // normalized position of 1 scrolls to the top of the list.
                    if (m_scrollRect != null)
                    {
                        Canvas.ForceUpdateCanvases();
                        m_scrollRect.verticalNormalizedPosition = 1f;
                    }
                    
                    Debug.Log($"[TeamMenuUI] 已添加队伍到UI列表: {newTeamData.name}, 当前队伍数: {m_customTeams.Count}");
                }
                else
                {
                    Debug.LogError("[TeamMenuUI] m_teamListContent is null, cannot add team to UI");
                }

                // The closing steps match OnColorPickerCanceled: hide the picker, remove the added
                // button and reset both flags.
                m_colorPicker.SetActive(false);
                RemoveConfirmButtonFromColorPicker();
                m_isWaitingForColorPicker = false;
                m_isColorPickerOpen = false;

                Debug.Log($"[TeamMenuUI] 已创建新队伍: {newTeamData.name} (Team: {newTeamData.team}, Color: {newTeamData.color})");
            }
        }

        /// <summary>
        /// Called from the picker's OnClosed event and from Escape in Update. It does nothing
        /// outside an add flow, so other closes of the picker leave the menu state alone.
        /// </summary>
        private void OnColorPickerCanceled()
        {
            if (m_isWaitingForColorPicker)
            {
                RemoveConfirmButtonFromColorPicker();
                if (m_colorPicker != null)
                {
                    m_colorPicker.SetActive(false);
                }
                m_isWaitingForColorPicker = false;
                m_isColorPickerOpen = false;
                Debug.Log("[TeamMenuUI] 用户取消了颜色选择");
            }
        }

        private void OnColorPickerColorChanged(Color color, float alpha, float emission)
        {
        }

        /// <summary>
        /// Reads the picker's private m_currentColor through reflection, returning white if the
        /// picker or the field is missing. The two readers below do the same for alpha, with a
        /// default of 1, and emission, with a default of 0; these are the values the picker is
        /// reset to when it opens.
        /// </summary>
        private Color GetColorPickerColor()
        {
            if (m_colorPicker == null)
                return Color.white;
            
            var field = typeof(MaterialReplacerColorPicker).GetField("m_currentColor", 
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (field != null)
            {
                return (Color)field.GetValue(m_colorPicker);
            }
            
            return Color.white;
        }

        private float GetColorPickerAlpha()
        {
            if (m_colorPicker == null)
                return 1f;
            
            var field = typeof(MaterialReplacerColorPicker).GetField("m_currentAlpha", 
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (field != null)
            {
                return (float)field.GetValue(m_colorPicker);
            }
            
            return 1f;
        }

        private float GetColorPickerEmission()
        {
            if (m_colorPicker == null)
                return 0f;
            var field = typeof(MaterialReplacerColorPicker).GetField("m_currentEmission",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (field != null)
            {
                return (float)field.GetValue(m_colorPicker);
            }
            return 0f;
        }

        /// <summary>
        /// Builds one 70-pixel row: a 40-pixel color swatch on the left, the name in the top half
        /// and the stats in the bottom half. The name and stats stop 185 pixels from the right
        /// edge, leaving room for the controls anchored there. Clear is centered at -55 and is 50
        /// wide, covering -80 to -30. The win-condition button is centered at -115 and is 70 wide,
        /// covering -150 to -80. The row is then registered in m_teamUIItems.
        /// </summary>
        private void AddTeamToUI(CustomTeamData teamData)
        {
            if (m_teamListContent == null)
            {
                Debug.LogError("[TeamMenuUI] m_teamListContent is null, cannot add team to UI");
                return;
            }

            GameObject teamItemObj = new GameObject($"TeamItem_{teamData.team}");
            teamItemObj.transform.SetParent(m_teamListContent.transform, false);

            RectTransform itemRect = teamItemObj.AddComponent<RectTransform>();
            itemRect.sizeDelta = new Vector2(0, 70f);

            Image itemBg = teamItemObj.AddComponent<Image>();
            itemBg.color = new Color(0.2f, 0.2f, 0.2f, 1f);

            GameObject colorObj = new GameObject("ColorDisplay");
            colorObj.transform.SetParent(teamItemObj.transform, false);

            RectTransform colorRect = colorObj.AddComponent<RectTransform>();
            colorRect.anchorMin = new Vector2(0, 0);
            colorRect.anchorMax = new Vector2(0, 1);
            colorRect.sizeDelta = new Vector2(40f, 0);
            colorRect.anchoredPosition = new Vector2(25f, 0);

            Image colorImage = colorObj.AddComponent<Image>();
            colorImage.color = teamData.color;

            GameObject nameObj = new GameObject("Name");
            nameObj.transform.SetParent(teamItemObj.transform, false);

            RectTransform nameRect = nameObj.AddComponent<RectTransform>();
            nameRect.anchorMin = new Vector2(0, 0.5f);
            nameRect.anchorMax = new Vector2(1, 1f);
            // 右侧预留：胜利条件、清空按钮和 Toggle；上行为队伍名
            nameRect.offsetMin = new Vector2(50f, 2f);
            nameRect.offsetMax = new Vector2(-185f, -2f);

            TextMeshProUGUI nameText = nameObj.AddComponent<TextMeshProUGUI>();
            nameText.text = teamData.name;
            nameText.fontSize = 18f;
            nameText.color = Color.white;
            nameText.alignment = TextAlignmentOptions.MidlineLeft;

            // UpdateAllTeamStats finds this child by the name "Stats", so renaming it stops the
            // count and cost from updating. Its text is empty until the first refresh.
            GameObject statsObj = new GameObject("Stats");
            statsObj.transform.SetParent(teamItemObj.transform, false);

            RectTransform statsRect = statsObj.AddComponent<RectTransform>();
            statsRect.anchorMin = new Vector2(0, 0);
            statsRect.anchorMax = new Vector2(1, 0.5f);
            // 右侧预留：胜利条件、清空按钮和 Toggle
            statsRect.offsetMin = new Vector2(50f, 2f);
            statsRect.offsetMax = new Vector2(-185f, -2f);

            TextMeshProUGUI statsText = statsObj.AddComponent<TextMeshProUGUI>();
            statsText.fontSize = 12f;
            statsText.color = new Color(0.8f, 0.8f, 0.8f, 1f);
            statsText.alignment = TextAlignmentOptions.MidlineLeft;

            GameObject clearButtonObj = new GameObject("ClearButton");
            clearButtonObj.transform.SetParent(teamItemObj.transform, false);
            
            RectTransform clearButtonRect = clearButtonObj.AddComponent<RectTransform>();
            clearButtonRect.anchorMin = new Vector2(1, 0.5f);
            clearButtonRect.anchorMax = new Vector2(1, 0.5f);
            clearButtonRect.sizeDelta = new Vector2(50f, 24f);
            clearButtonRect.anchoredPosition = new Vector2(-55f, 0);
            
            Button clearButton = clearButtonObj.AddComponent<Button>();
            Image clearButtonImage = clearButtonObj.AddComponent<Image>();
            clearButtonImage.color = new Color(0.5f, 0.2f, 0.2f, 1f);
            
            GameObject clearTextObj = new GameObject("Text");
            clearTextObj.transform.SetParent(clearButtonObj.transform, false);
            
            RectTransform clearTextRect = clearTextObj.AddComponent<RectTransform>();
            clearTextRect.anchorMin = Vector2.zero;
            clearTextRect.anchorMax = Vector2.one;
            clearTextRect.offsetMin = Vector2.zero;
            clearTextRect.offsetMax = Vector2.zero;
            
            TextMeshProUGUI clearText = clearTextObj.AddComponent<TextMeshProUGUI>();
            clearText.text = TeamMenuUILocalization.GetClearTeamButtonText();
            clearText.fontSize = 12f;
            clearText.alignment = TextAlignmentOptions.Center;
            clearText.color = Color.white;
            
            // The team value is copied to a local so each click handler carries the team id
            // itself. The toggle handler captures the teamData record instead, because it updates
            // that record's isSelected.
            Team teamForClosure = teamData.team;
            clearButton.onClick.AddListener(() => OnClearTeamClicked(teamForClosure));

            GameObject winConButtonObj = new GameObject("WinConButton");
            winConButtonObj.transform.SetParent(teamItemObj.transform, false);
            
            RectTransform winConButtonRect = winConButtonObj.AddComponent<RectTransform>();
            winConButtonRect.anchorMin = new Vector2(1, 0.5f);
            winConButtonRect.anchorMax = new Vector2(1, 0.5f);
            winConButtonRect.sizeDelta = new Vector2(70f, 24f);
            winConButtonRect.anchoredPosition = new Vector2(-115f, 0);
            
            Button winConButton = winConButtonObj.AddComponent<Button>();
            Image winConButtonImage = winConButtonObj.AddComponent<Image>();
            winConButtonImage.color = new Color(0.2f, 0.4f, 0.6f, 1f);
            
            GameObject winConTextObj = new GameObject("Text");
            winConTextObj.transform.SetParent(winConButtonObj.transform, false);
            
            RectTransform winConTextRect = winConTextObj.AddComponent<RectTransform>();
            winConTextRect.anchorMin = Vector2.zero;
            winConTextRect.anchorMax = Vector2.one;
            winConTextRect.offsetMin = Vector2.zero;
            winConTextRect.offsetMax = Vector2.zero;
            
            TextMeshProUGUI winConText = winConTextObj.AddComponent<TextMeshProUGUI>();
            winConText.text = TeamMenuUILocalization.GetWinConButtonText();
            winConText.fontSize = 11f;
            winConText.alignment = TextAlignmentOptions.Center;
            winConText.color = Color.white;
            
            Team winConTeamForClosure = teamData.team;
            winConButton.onClick.AddListener(() => OnWinConButtonClicked(winConTeamForClosure));

            GameObject toggleObj = new GameObject("Toggle");
            toggleObj.transform.SetParent(teamItemObj.transform, false);

            RectTransform toggleRect = toggleObj.AddComponent<RectTransform>();
            toggleRect.anchorMin = new Vector2(1, 0.5f);
            toggleRect.anchorMax = new Vector2(1, 0.5f);
            toggleRect.sizeDelta = new Vector2(20f, 20f);
            toggleRect.anchoredPosition = new Vector2(-8f, 0);

            Image toggleBg = toggleObj.AddComponent<Image>();
            toggleBg.color = new Color(0.3f, 0.3f, 0.3f, 1f);

            Toggle toggle = toggleObj.AddComponent<Toggle>();
            toggle.targetGraphic = toggleBg;
            // isOn is set from the record before the listener is added, so the starting value
            // raises no callback.
            toggle.isOn = teamData.isSelected;
            toggle.onValueChanged.AddListener((value) => OnTeamToggleChanged(teamData, value));

            GameObject checkmarkObj = new GameObject("Checkmark");
            checkmarkObj.transform.SetParent(toggleObj.transform, false);

            RectTransform checkmarkRect = checkmarkObj.AddComponent<RectTransform>();
            checkmarkRect.anchorMin = Vector2.zero;
            checkmarkRect.anchorMax = Vector2.one;
            checkmarkRect.sizeDelta = Vector2.zero;
            checkmarkRect.anchoredPosition = Vector2.zero;

            Image checkmarkImage = checkmarkObj.AddComponent<Image>();
            checkmarkImage.color = new Color(0.2f, 0.8f, 0.2f, 1f);

            toggle.graphic = checkmarkImage;

            m_teamUIItems[teamData.team] = teamItemObj;
        }

        /// <summary>
        /// Makes the row toggles behave as a radio group. Unchecking another row's toggle calls
        /// this method again with false for that row, which clears m_selectedTeamForPlacement if it
        /// held that team; that is why the new team is assigned after the loop. With team 6
        /// selected, checking team 7 unchecks 6, the nested call sets the choice to null, and then
        /// it becomes 7. Unchecking the selected row leaves no team chosen.
        /// </summary>
        private void OnTeamToggleChanged(CustomTeamData teamData, bool isOn)
        {
            teamData.isSelected = isOn;

            if (isOn)
            {
                foreach (var team in m_customTeams)
                {
                    if (team != teamData && team.isSelected)
                    {
                        team.isSelected = false;
                        if (m_teamUIItems.ContainsKey(team.team))
                        {
                            GameObject teamUIItem = m_teamUIItems[team.team];
                            Toggle toggle = teamUIItem.GetComponentInChildren<Toggle>();
                            if (toggle != null)
                            {
                                toggle.isOn = false;
                            }
                        }
                    }
                }

                m_selectedTeamForPlacement = teamData.team;
                Debug.Log($"[TeamMenuUI] 选中队伍: {teamData.name} (Team: {teamData.team}, Color: {teamData.color})");
            }
            else if (m_selectedTeamForPlacement == teamData.team)
            {
                m_selectedTeamForPlacement = null;
                Debug.Log($"[TeamMenuUI] 取消选中队伍，将使用默认红蓝队伍逻辑");
            }
        }

        /// <summary>
        /// Opens only in the placement state, or when no game-state service is found. The menu is
        /// moved under the stable root, with its own canvas at sorting order 400, before it is
        /// activated. Stats are filled at once instead of waiting for the 30-frame refresh.
        /// </summary>
        public void Show()
        {
            var gsm = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();
            if (gsm != null && gsm.GameState != Landfall.TABS.GameState.GameState.PlacementState)
            {
                Debug.LogWarning("[TeamMenuUI] 只能在放置阶段打开队伍菜单");
                return;
            }

            // 放在跨场景常驻的画布下，避免跳转关卡后面板丢失
            PlaceOnStableOverlay(gameObject, 400);
            gameObject.SetActive(true);
            UpdateAllTeamStats();
        }

        /// <summary>
        /// 将 UI 挂到跨场景常驻的画布下（不会随场景切换销毁），
        /// 并添加独立 Canvas 手动设置 sortingOrder，确保显示在最上层且可点击。
        /// </summary>
        private void PlaceOnStableOverlay(GameObject ui, int sortingOrder)
        {
            Transform stableRoot = FindStableUiRoot();
            // The menu is reparented only when its parent differs. Passing false for
            // worldPositionStays keeps the anchored layout relative to the new parent.
            if (stableRoot != null && ui.transform.parent != stableRoot)
            {
                ui.transform.SetParent(stableRoot, false);
            }

            // The Canvas and the GraphicRaycaster are added only if missing, so repeated calls
            // reuse them. A nested canvas needs its own raycaster for its buttons to receive
            // clicks.
            Canvas canvas = ui.GetComponent<Canvas>();
            if (canvas == null)
                canvas = ui.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = sortingOrder;
            if (ui.GetComponent<GraphicRaycaster>() == null)
                ui.AddComponent<GraphicRaycaster>();
            ui.transform.SetAsLastSibling();
        }

        /// <summary>
        /// 找到跨场景常驻的 UI 根节点（ConsoleGameUI）。
        /// 若找不到，回退为当前任何可用的画布。
        /// </summary>
        private static Transform FindStableUiRoot()
        {
            // 1) 在已加载的场景中查找常驻的 ConsoleGameUI 根节点
            int sceneCount = UnityEngine.SceneManagement.SceneManager.sceneCount;
            // Only root objects of loaded scenes are checked, by exact name, and the first match
            // is returned.
            for (int i = 0; i < sceneCount; i++)
            {
                var scene = UnityEngine.SceneManagement.SceneManager.GetSceneAt(i);
                if (!scene.isLoaded) continue;
                var roots = scene.GetRootGameObjects();
                for (int j = 0; j < roots.Length; j++)
                {
                    if (roots[j].name == "ConsoleGameUI")
                    {
                        return roots[j].transform;
                    }
                }
            }

            // 2) 回退：任何可用的画布
            Canvas fallback = FindCanvas();
            return fallback != null ? fallback.transform : null;
        }

        public void Close()
        {
            // Update stops with the menu, so unit picking is cancelled here and the brush restored.
            CancelUnitPickMode();
            // An open add flow is dropped the same way as a cancel: the picker is hidden, the
            // confirm button is removed and both flags are reset.
            if (m_colorPicker != null && m_isColorPickerOpen)
            {
                m_colorPicker.SetActive(false);
                RemoveConfirmButtonFromColorPicker();
                m_isColorPickerOpen = false;
                m_isWaitingForColorPicker = false;
            }
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Uses activeSelf, the menu's own flag, so it reports open even when a parent object is
        /// inactive.
        /// </summary>
        public bool IsOpen()
        {
            return gameObject.activeSelf;
        }

        public Team? GetSelectedTeamForPlacement()
        {
            return m_selectedTeamForPlacement;
        }

        public bool HasSelectedTeam()
        {
            return m_selectedTeamForPlacement.HasValue;
        }

        /// <summary>
        /// 获取自由混战模式状态
        /// </summary>
        public bool GetFreeForAllMode()
        {
            return m_freeForAllMode;
        }

        /// <summary>
        /// Each AllocateNextFFATeam call uses up one id. This counter belongs to the instance, and
        /// nothing in this class lowers it.
        /// </summary>
        private int m_ffaNextTeamId = 1000; // FFA 动态 Team id 起始，远离菜单队伍的 6 起始编号，避免冲突

        /// <summary>
        /// 自由混战：为每个单位分配独立的动态 Team（每个单位都是自己的"队伍"），
        /// 从而实现"每个单位都是自己队伍"，不再是传统红蓝对抗。
        /// </summary>
        public Team AllocateNextFFATeam()
        {
            // Ids go up by one per call from 1000, so the first three calls give teams 1000, 1001
            // and 1002. The hue is fully random, while saturation stays between 0.6 and 1 and
            // value between 0.8 and 1, so the colors stay strong and bright.
            Team ffaTeam = (Team)m_ffaNextTeamId;
            m_ffaNextTeamId++;
            // 给 FFA 队伍一个随机亮色，便于在场上区分
            Color ffaColor = UnityEngine.Random.ColorHSV(0f, 1f, 0.6f, 1f, 0.8f, 1f);
            MultiTeamPatches.RegisterTeamColor(ffaTeam, ffaColor);
            // 注册为动态队伍
            TeamEnumExtension.RegisterDynamicTeam(ffaTeam, $"FFA_{ffaTeam}");
            return ffaTeam;
        }

        /// <summary>
        /// Returns a new list, so callers can change the list itself, but its entries are the same
        /// CustomTeamData objects the menu uses.
        /// </summary>
        public List<CustomTeamData> GetAllCustomTeams()
        {
            return new List<CustomTeamData>(m_customTeams);
        }

        /// <summary>
        /// Static copies of the menu's teams that outlive any single TeamMenuUI instance;
        /// RestoreSessionTeams rebuilds rows from them when a new menu initializes.
        /// s_sessionNextTeamId holds one more than the highest id remembered.
        /// </summary>
        private static readonly List<CustomTeamData> s_sessionTeams = new List<CustomTeamData>();
        private static int s_sessionNextTeamId = 6;

        /// <summary>
        /// Stores a fresh copy and replaces any entry for the same team, so later changes to the
        /// live record, such as isSelected, do not reach the session list. Built-in Red and Blue
        /// are not stored. Remembering team 8 while the counter is 6 raises it to 9.
        /// </summary>
        private static void RememberSessionTeam(CustomTeamData teamData)
        {
            if (teamData == null || teamData.team == Team.Red || teamData.team == Team.Blue)
                return;
            int idx = s_sessionTeams.FindIndex(t => t.team == teamData.team);
            var copy = new CustomTeamData(teamData.team, teamData.color, teamData.name);
            if (idx >= 0)
                s_sessionTeams[idx] = copy;
            else
                s_sessionTeams.Add(copy);
            int tid = (int)teamData.team;
            if (tid >= s_sessionNextTeamId)
                s_sessionNextTeamId = tid + 1;
        }

        /// <summary>
        /// Removes every stored entry for the team. The id counter is not lowered, so a later menu
        /// does not reuse a deleted id.
        /// </summary>
        private static void ForgetSessionTeam(Team team)
        {
            s_sessionTeams.RemoveAll(t => t.team == team);
        }

        /// <summary>
        /// Raises the id counter first, so the next new team gets an id past every restored one. It
        /// then registers each stored team's color again, taking alpha from the color and emission
        /// from MultiTeamPatches, along with its dynamic name, and rebuilds its row. It loops over
        /// a snapshot because AddTeamFromSerialization writes back into s_sessionTeams through
        /// RememberSessionTeam.
        /// </summary>
        private void RestoreSessionTeams()
        {
            if (s_sessionNextTeamId > m_nextTeamId)
                m_nextTeamId = s_sessionNextTeamId;
            foreach (var stored in s_sessionTeams.ToArray())
            {
                if (m_customTeams.Any(t => t.team == stored.team))
                    continue;
                MultiTeamPatches.RegisterTeamColor(stored.team, stored.color, stored.color.a, MultiTeamPatches.GetTeamEmission(stored.team));
                TeamEnumExtension.RegisterDynamicTeam(stored.team, stored.name);
                AddTeamFromSerialization(stored.team, stored.color, stored.name);
            }
        }

        /// <summary>
        /// Adds a known team without using the picker. It skips Red and Blue and any team already
        /// listed, remembers the team for the session, raises m_nextTeamId past its id and builds
        /// its row if the list exists. The caller must register the color and the dynamic team, as
        /// RestoreSessionTeams does. The next-frame pass starts only while the menu is active in
        /// the hierarchy, because a coroutine cannot start on an inactive object.
        /// </summary>
        public void AddTeamFromSerialization(Team team, Color color, string teamName)
        {
            if (team == Team.Red || team == Team.Blue)
            {
                Debug.Log($"[TeamMenuUI] 跳过自动添加原版队伍: {team}");
                return;
            }

            if (m_customTeams.Any(t => t.team == team))
                return;

            var teamData = new CustomTeamData(team, color, teamName);
            m_customTeams.Add(teamData);
            RememberSessionTeam(teamData);

            if ((int)team >= m_nextTeamId)
                m_nextTeamId = (int)team + 1;

            if (m_teamListContent != null)
            {
                AddTeamToUI(teamData);
                RectTransform contentRect = m_teamListContent.GetComponent<RectTransform>();
                if (contentRect != null)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(contentRect);
                    if (gameObject.activeInHierarchy)
                        StartCoroutine(UpdateLayoutNextFrame());
                }
            }
        }

        /// <summary>
        /// Destroy takes effect at the end of the frame, so a deleted row still counts in the
        /// immediate rebuild; this pass runs once it is gone. It then forces a canvas update so the
        /// ScrollRect sees the final content size.
        /// </summary>
        private System.Collections.IEnumerator UpdateLayoutNextFrame()
        {
            yield return null;
            
            if (m_teamListContent != null)
            {
                RectTransform contentRect = m_teamListContent.GetComponent<RectTransform>();
                if (contentRect != null)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(contentRect);
                    Canvas.ForceUpdateCanvases();
                }
            }
        }

        /// <summary>
        /// Unity calls this only while the menu object is active. Escape cancels an open add flow
        /// and, in the same frame, any active unit pick. A pick is also cancelled once the game
        /// enters the battle state. Row stats refresh on every frame whose count is a multiple of
        /// 30.
        /// </summary>
        private void Update()
        {
            if (m_isColorPickerOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                OnColorPickerCanceled();
            }

            if (m_isInUnitPickMode)
            {
                if (Input.GetKeyDown(KeyCode.Escape))
                    CancelUnitPickMode();
                else
                {
                    var gs = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();
                    if (gs != null && gs.GameState == Landfall.TABS.GameState.GameState.BattleState)
                        CancelUnitPickMode();
                }
            }

            if (gameObject.activeSelf && Time.frameCount % 30 == 0)
            {
                UpdateAllTeamStats();
            }
        }

        /// <summary>
        /// Hands the clearing of one team's units to the current game mode and refreshes the stats
        /// at once. Without a game mode nothing happens; exceptions are logged.
        /// </summary>
        private void OnClearTeamClicked(Team team)
        {
            try
            {
                var gameMode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
                
                if (gameMode != null)
                {
                    gameMode.OnClearedTeam(team);
                    UpdateAllTeamStats();
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[TeamMenuUI] 清空队伍失败: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// Writes each row's unit count and total cost into its Stats text using the localized
        /// format string, with the count as argument 0 and the cost as argument 1. Destroyed rows,
        /// and rows with no Stats child, are skipped.
        /// </summary>
        private void UpdateAllTeamStats()
        {
            foreach (var kvp in m_teamUIItems)
            {
                if (kvp.Value == null)
                    continue;

                Transform statsTransform = kvp.Value.transform.Find("Stats");
                if (statsTransform != null)
                {
                    TextMeshProUGUI statsText = statsTransform.GetComponent<TextMeshProUGUI>();
                    if (statsText != null)
                    {
                        var (unitCount, cost) = GetTeamStats(kvp.Key);
                        statsText.text = string.Format(TeamMenuUILocalization.GetUnitsFormat(), unitCount, cost);
                    }
                }
            }
        }

        /// <summary>
        /// Counts the entries in the game mode's layout for the team and adds each blueprint's
        /// GetUnitCost(true) to an unsigned total. The count includes entries left out of the cost
        /// because they, or their blueprint, are null. Any exception is swallowed and whatever was
        /// gathered so far is returned. With no game mode or layout, the result is 0 and "0".
        /// </summary>
        private (int unitCount, string cost) GetTeamStats(Team team)
        {
            int unitCount = 0;
            uint totalCost = 0;

            try
            {
                var gameMode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
                
                if (gameMode != null && gameMode.TeamLayouts != null)
                {
                    var teamUnits = gameMode.TeamLayouts.GetTeamLayout(team);
                    if (teamUnits != null)
                    {
                        unitCount = teamUnits.Count;
                        
                        foreach (var unit in teamUnits)
                        {
                            if (unit != null && unit.m_unitBlueprint != null)
                            {
                                totalCost += unit.m_unitBlueprint.GetUnitCost(true);
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return (unitCount, totalCost.ToString());
        }

        /// <summary>
        /// 更新所有文本（用于语言切换时刷新显示）
        /// </summary>
        private void UpdateAllTexts()
        {
            // Only text components kept in fields are rewritten here. Labels that are set once
            // while building, and have no stored reference, keep the text chosen at that time.
            if (m_titleText != null)
            {
                m_titleText.text = TeamMenuUILocalization.GetTitleText();
            }

            if (m_addTeamButtonText != null)
            {
                m_addTeamButtonText.text = TeamMenuUILocalization.GetAddTeamButtonText();
            }

            if (m_freeForAllButtonText != null)
            {
                UpdateFreeForAllButtonText();
            }

            if (m_clearAllUnitsButtonText != null)
            {
                m_clearAllUnitsButtonText.text = TeamMenuUILocalization.GetClearAllUnitsButtonText();
            }

            if (m_closeButtonText != null)
            {
                m_closeButtonText.text = TeamMenuUILocalization.GetCloseButtonText();
            }

            if (m_confirmButtonText != null)
            {
                m_confirmButtonText.text = TeamMenuUILocalization.GetConfirmButtonText();
            }

            if (m_deleteButtonText != null)
            {
                m_deleteButtonText.text = TeamMenuUILocalization.GetDeleteButtonText();
            }
        }

        /// <summary>
        /// Undoes what Initialize set up: it unregisters the language callback, removes the added
        /// button, unsubscribes from the picker and destroys the picker object. After an Add Team
        /// click the picker sits under the stable root, not under this menu, so it would not be
        /// destroyed with the menu. The static session list stays, so a new menu can restore its
        /// teams.
        /// </summary>
        private void OnDestroy()
        {
            Localizer.UnregisterCallback(this);
            
            RemoveConfirmButtonFromColorPicker();
            if (m_colorPicker != null)
            {
                m_colorPicker.OnColorChanged -= OnColorPickerColorChanged;
                m_colorPicker.OnClosed -= OnColorPickerCanceled;
                if (m_colorPicker.gameObject != null)
                {
                    UnityEngine.Object.Destroy(m_colorPicker.gameObject);
                }
            }
            
            if (s_instance == this)
            {
                s_instance = null;
            }
        }
    }
}
