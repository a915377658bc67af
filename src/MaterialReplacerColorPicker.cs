/*
 * Builds an HSV color picker panel at runtime and reports the user's choice through events. Create
 * finds or makes a canvas, adds this component and calls Initialize, which builds a
 * saturation-brightness square, a vertical hue bar, three labelled sliders and a close button.
 * Pointer input on the square and bar, and slider changes, write into shared hue, saturation,
 * brightness, alpha, emission and smoothness fields. Each of those changes then goes through
 * UpdateColor, which raises OnColorChanged. SetColor and SetSmoothness push outside values into
 * the fields and widgets, and SetActive shows or hides the panel while handling the level editor's
 * cursor.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.Events;

namespace Mod_Name
{
    /// <summary>
    /// Every widget lives under the one GameObject that Create makes, and the m_current fields are
    /// the state that both the widgets and the events read from.
    /// </summary>
    public class MaterialReplacerColorPicker : MonoBehaviour
    {
        /// <summary>
        /// Opaque RGB form of the current hue, saturation and brightness, recomputed in UpdateColor
        /// and SetColor. Alpha and emission travel beside it, not inside it.
        /// </summary>
        private Color m_currentColor = Color.white;
        /// <summary>
        /// Saturation, brightness and hue are each in 0..1 and map to the square's x, the square's
        /// y and the inverted hue bar position. Hue 0 with full saturation and brightness means the
        /// square first shows red and the indicator starts at its top-right corner.
        /// </summary>
        private float m_currentSaturation = 1f;
        private float m_currentBrightness = 1f;
        private float m_currentHue = 0f;
        /// <summary>
        /// Alpha follows the 0..1 alpha slider; emission follows the emission slider's 0..2 range.
        /// </summary>
        private float m_currentAlpha = 1f;
        private float m_currentEmission = 0f;
        
        // UI Elements
        private RectTransform m_colorPickerPanel;
        private Image m_colorSquare;
        /// <summary>
        /// An Image, not a Slider: the bar shows a generated gradient and its value is read from
        /// pointer events. Its first child is used as the handle.
        /// </summary>
        private Image m_hueSlider;
        private Slider m_alphaSlider;
        private Slider m_emissionSlider;
        private Button m_closeButton;
        private TextMeshProUGUI m_alphaText;
        private TextMeshProUGUI m_emissionText;
        
        // State
        private bool m_isDraggingHue = false;
        /// <summary>
        /// Set on PointerDown and cleared in Update on mouse release. Drag events are acted on only
        /// while the matching flag is set.
        /// </summary>
        private bool m_isDraggingColor = false;

        /// <summary>
        /// A child of the square whose anchoredPosition is an offset from the square's center.
        /// </summary>
        private RectTransform m_colorIndicator;

        // Tracks menu state
        private bool m_isColorPickerActive = false;

        private Slider m_smoothnessSlider;
        private TextMeshProUGUI m_smoothnessText;
        /// <summary>
        /// Kept apart from the color: OnColorChanged does not carry it, so listeners read it
        /// through CurrentSmoothness.
        /// </summary>
        private float m_currentSmoothness = 0.5f; // Default smoothness value

        /// <summary>
        /// Uses the first screen-space canvas found, then any canvas, and only then a new overlay
        /// canvas. Only the new-canvas path adds a raycaster and an EventSystem; on an existing
        /// canvas nothing is added for input.
        /// </summary>
        public static MaterialReplacerColorPicker Create()
        {
            // Find existing canvas instead of creating new one
            Canvas canvas = null;
            Canvas[] existingCanvases = UnityEngine.Object.FindObjectsOfType<Canvas>();
            
            // Try to find a suitable existing canvas
            foreach (var existingCanvas in existingCanvases)
            {
                // Prefer screen space canvases as they are most likely to be in front
                if (existingCanvas.renderMode == RenderMode.ScreenSpaceOverlay 
                    || existingCanvas.renderMode == RenderMode.ScreenSpaceCamera)
                {
                    canvas = existingCanvas;
                    break;
                }
            }

            // If no suitable canvas found, use the first available one
            if (canvas == null && existingCanvases.Length > 0)
            {
                canvas = existingCanvases[0];
            }

            if (canvas == null)
            {
                // Only create new canvas if none exists
                var canvasObj = new GameObject("ColorPickerCanvas");
                canvas = canvasObj.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A sorting order of 9999 draws this overlay canvas above overlay canvases with
                // lower orders.
                canvas.sortingOrder = 9999;
                canvasObj.AddComponent<CanvasScaler>();
                // The square and hue bar receive pointer events through EventTrigger, which needs
                // a GraphicRaycaster on the canvas and an EventSystem with an input module.
                canvasObj.AddComponent<GraphicRaycaster>();
                canvasObj.AddComponent<UnityEngine.EventSystems.EventSystem>();
                canvasObj.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
            }

            // Create color picker panel as child of existing canvas
            var pickerObj = new GameObject("MaterialReplacerColorPicker");
            pickerObj.transform.SetParent(canvas.transform, false);
            var picker = pickerObj.AddComponent<MaterialReplacerColorPicker>();
            // Initialize must run before SetColor, which uses the alpha and emission sliders and
            // labels without null checks.
            picker.Initialize();
            
            // Make sure it's the last child in the hierarchy (rendered on top)
            pickerObj.transform.SetAsLastSibling();

            return picker;
        }

        /// <summary>
        /// Arguments are the opaque RGB color, alpha in 0..1 and emission in 0..2. Raised on every
        /// square or hue drag step and on every slider change, smoothness included.
        /// </summary>
        public event Action<Color, float, float> OnColorChanged;
        /// <summary>
        /// Raised only by Close. The picker does not hide or destroy itself, so the subscriber
        /// decides what closing means.
        /// </summary>
        public event Action OnClosed;

        private void Initialize()
        {
            // Main panel
            m_colorPickerPanel = gameObject.AddComponent<RectTransform>();
            m_colorPickerPanel.anchorMin = new Vector2(0.5f, 0.5f);
            m_colorPickerPanel.anchorMax = new Vector2(0.5f, 0.5f);
            m_colorPickerPanel.sizeDelta = new Vector2(400, 500);
            m_colorPickerPanel.anchoredPosition = Vector2.zero;

            var panelBg = gameObject.AddComponent<Image>();
            panelBg.color = new Color(0.2f, 0.2f, 0.2f, 0.95f);

            // Color square (Saturation-Brightness selector)
            var squareObj = new GameObject("ColorSquare");
            squareObj.transform.SetParent(transform, false);
            var squareRect = squareObj.AddComponent<RectTransform>();
            // On the 400x500 panel these anchors give a 240x300 area, and zero offsets make the
            // square fill it exactly.
            squareRect.anchorMin = new Vector2(0.05f, 0.3f);
            squareRect.anchorMax = new Vector2(0.65f, 0.9f);
            squareRect.offsetMin = Vector2.zero;
            squareRect.offsetMax = Vector2.zero;
            m_colorSquare = squareObj.AddComponent<Image>();
            m_colorSquare.color = Color.white;
            m_colorSquare.type = Image.Type.Simple;

            // Add drag handling for color square
            var squareTrigger = squareObj.AddComponent<EventTrigger>();
            // PointerDown samples at once so that a single click picks a color; Drag then keeps
            // sampling while the button is held.
            AddEventTrigger(squareTrigger, EventTriggerType.PointerDown, OnColorSquarePointerDown);
            AddEventTrigger(squareTrigger, EventTriggerType.Drag, OnColorSquareDrag);

            // Add indicator as child of squareObj
            var indicatorObj = new GameObject("ColorIndicator");
            indicatorObj.transform.SetParent(squareObj.transform, false);
            m_colorIndicator = indicatorObj.AddComponent<RectTransform>();
            // A 12x12 marker whose anchors and pivot default to the center, so its
            // anchoredPosition is measured from the square's center, as
            // UpdateColorIndicatorPosition assumes.
            m_colorIndicator.sizeDelta = new Vector2(12, 12);
            m_colorIndicator.anchoredPosition = Vector2.zero;
            var indicatorImage = indicatorObj.AddComponent<Image>();
            indicatorImage.color = Color.black;

            // A child is drawn over its parent, so the white marker sits 2 px inside the black
            // indicator, whose edge shows as the marker's border.
            var borderObj = new GameObject("Border");
            borderObj.transform.SetParent(indicatorObj.transform, false);
            var borderRect = borderObj.AddComponent<RectTransform>();
            borderRect.anchorMin = Vector2.zero;
            borderRect.anchorMax = Vector2.one;
            borderRect.sizeDelta = new Vector2(-4, -4);
            borderRect.anchoredPosition = Vector2.zero;
            var border = borderObj.AddComponent<Image>();
            border.color = Color.white;

            // Hue slider (vertical)
            var hueObj = new GameObject("HueSlider");
            hueObj.transform.SetParent(transform, false);
            var hueRect = hueObj.AddComponent<RectTransform>();
            // A 60x300 bar to the right of the square.
            hueRect.anchorMin = new Vector2(0.7f, 0.3f);
            hueRect.anchorMax = new Vector2(0.85f, 0.9f);
            hueRect.offsetMin = Vector2.zero;
            hueRect.offsetMax = Vector2.zero;
            m_hueSlider = hueObj.AddComponent<Image>();
            // These calls come after m_hueSlider is assigned because UpdateHueSliderTexture
            // returns early while it is null. With hue 0 they paint a red square and put the
            // indicator at the top-right, since saturation and brightness are both 1.
            UpdateHueSliderTexture();
            UpdateColorSquare();
            UpdateColorIndicatorPosition();

            // Hue slider handle
            var hueHandle = new GameObject("HueHandle");
            // The handle must stay the hue bar's first child, because UpdateHueFromSliderPosition
            // and SetColor fetch it with GetChild(0).
            hueHandle.transform.SetParent(hueObj.transform, false);
            var handleRect = hueHandle.AddComponent<RectTransform>();
            // Both anchors on the bottom edge with a zero width delta make a full-width, 10 px
            // tall bar centered on that edge. Moving both anchors' y moves the handle.
            handleRect.anchorMin = new Vector2(0, 0);
            handleRect.anchorMax = new Vector2(1, 0);
            handleRect.sizeDelta = new Vector2(0, 10);
            handleRect.anchoredPosition = Vector2.zero;
            var handleImage = hueHandle.AddComponent<Image>();
            handleImage.color = Color.white;

            // Add drag handling for hue slider
            var hueTrigger = hueObj.AddComponent<EventTrigger>();
            AddEventTrigger(hueTrigger, EventTriggerType.PointerDown, 
                OnHueSliderPointerDown);
            AddEventTrigger(hueTrigger, EventTriggerType.Drag, 
                OnHueSliderDrag);

            // Smoothness slider
            CreateSlider(
                "SmoothnessSlider",
                0.05f, 0.2f, 0.65f, 0.25f,
                out m_smoothnessSlider, out m_smoothnessText,
                ColorPickerLocalization.GetSmoothnessText(50)
            );
            // The value is set before the listener is added, so building the panel raises no
            // OnColorChanged. The label's 50 matches the default of 0.5.
            m_smoothnessSlider.minValue = 0f;
            m_smoothnessSlider.maxValue = 1f;
            m_smoothnessSlider.value = m_currentSmoothness;
            m_smoothnessSlider.onValueChanged.AddListener(OnSmoothnessChanged);

            // Alpha slider
            CreateSlider(
                "AlphaSlider",
                0.05f, 0.15f, 0.65f, 0.2f,
                out m_alphaSlider, out m_alphaText,
                ColorPickerLocalization.GetOpacityText(100)
            );
            m_alphaSlider.minValue = 0f;
            m_alphaSlider.maxValue = 1f;
            // As with smoothness, the value is set before the listener so that no event fires, and
            // the label's 100 matches alpha 1.
            m_alphaSlider.value = 1f;
            m_alphaSlider.onValueChanged.AddListener(OnAlphaChanged);

            // Emission slider
            CreateSlider(
                "EmissionSlider",
                0.05f, 0.05f, 0.65f, 0.1f,
                out m_emissionSlider, out m_emissionText,
                ColorPickerLocalization.GetEmissionText(0)
            );
            m_emissionSlider.minValue = 0f;
            // Emission runs from 0 to 2, so its label, which shows value × 100, ranges from 0 to
            // 200.
            m_emissionSlider.maxValue = 2f;
            m_emissionSlider.value = 0f;
            m_emissionSlider.onValueChanged.AddListener(OnEmissionChanged);

            // Close button
            var closeObj = new GameObject("CloseButton");
            closeObj.transform.SetParent(transform, false);
            var closeRect = closeObj.AddComponent<RectTransform>();
            // Anchors in the top-right corner covering 8% of each side give a 32x40 px button on
            // the 400x500 panel.
            closeRect.anchorMin = new Vector2(0.9f, 0.9f);
            closeRect.anchorMax = new Vector2(0.98f, 0.98f);
            closeRect.offsetMin = Vector2.zero;
            closeRect.offsetMax = Vector2.zero;
            m_closeButton = closeObj.AddComponent<Button>();
            closeObj.AddComponent<Image>().color = new Color(0.8f, 0.2f, 0.2f);
            // Close only raises OnClosed; hiding the panel is up to the subscriber or SetActive.
            m_closeButton.onClick.AddListener(Close);

            // Close button text
            var closeTextObj = new GameObject("CloseText");
            closeTextObj.transform.SetParent(closeObj.transform, false);
            var closeTextRect = closeTextObj.AddComponent<RectTransform>();
            closeTextRect.anchorMin = Vector2.zero;
            closeTextRect.anchorMax = Vector2.one;
            closeTextRect.offsetMin = Vector2.zero;
            closeTextRect.offsetMax = Vector2.zero;
            var closeText = closeTextObj.AddComponent<TextMeshProUGUI>();
            closeText.text = "×";
            closeText.fontSize = 24;
            closeText.alignment = TextAlignmentOptions.Center;
            closeText.color = Color.white;
        }
        
        /// <summary>
        /// Places a label and a slider as siblings under the panel within a horizontal band of
        /// panel-relative anchors. For alpha's band from 0.15 to 0.2, yMid is 0.175, so the label
        /// spans 0.15–0.175 (12.5 px of the 500 px panel) and the slider spans 0.175–0.2.
        /// </summary>
        private void CreateSlider(string name, float xMin, float yMin, float xMax, float yMax, 
            out Slider slider, out TextMeshProUGUI label, string labelText)
        {
            // Create label first
            var labelObj = new GameObject(name + "Label");
            labelObj.transform.SetParent(transform, false);
            var labelRect = labelObj.AddComponent<RectTransform>();
            labelRect.anchorMin = new Vector2(xMin, yMin);
            // The label fills the lower half of the band from yMin to yMax, and the slider the
            // upper half.
            float yMid = (yMin + yMax) / 2f;
            labelRect.anchorMax = new Vector2(xMax, yMid);
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            label = labelObj.AddComponent<TextMeshProUGUI>();
            label.text = labelText;
            label.fontSize = 14;
            label.color = Color.white;

            // Create slider directly
            var sliderObj = new GameObject(name);
            sliderObj.transform.SetParent(transform, false);
            var sliderRect = sliderObj.AddComponent<RectTransform>();
            sliderRect.anchorMin = new Vector2(xMin, yMid);
            sliderRect.anchorMax = new Vector2(xMax, yMax);
            sliderRect.offsetMin = Vector2.zero;
            sliderRect.offsetMax = Vector2.zero;

            // Background
            var bg = sliderObj.AddComponent<Image>();
            // This background Image sits on the slider's own object and is not the slider's target
            // graphic.
            bg.color = new Color(0.3f, 0.3f, 0.3f);

            // Fill rect
            var fillArea = new GameObject("FillArea");
            fillArea.transform.SetParent(sliderObj.transform, false);
            var fillAreaRect = fillArea.AddComponent<RectTransform>();
            fillAreaRect.anchorMin = new Vector2(0, 0);
            fillAreaRect.anchorMax = new Vector2(1, 1);
            fillAreaRect.offsetMin = Vector2.zero;
            fillAreaRect.offsetMax = Vector2.zero;

            var fill = new GameObject("Fill");
            fill.transform.SetParent(fillArea.transform, false);
            var fillRect = fill.AddComponent<RectTransform>();
            fillRect.anchorMin = new Vector2(0, 0);
            // The fill starts collapsed at the left edge. Unity's Slider moves the fill rect's
            // anchorMax.x to the normalized value, so the fill's width tracks the value.
            fillRect.anchorMax = new Vector2(0, 1);
            fillRect.offsetMin = Vector2.zero;
            fillRect.offsetMax = Vector2.zero;
            var fillImage = fill.AddComponent<Image>();
            fillImage.color = new Color(0.5f, 0.5f, 0.8f);

            // Handle
            var handleArea = new GameObject("HandleArea");
            handleArea.transform.SetParent(sliderObj.transform, false);
            var handleAreaRect = handleArea.AddComponent<RectTransform>();
            handleAreaRect.anchorMin = new Vector2(0, 0);
            handleAreaRect.anchorMax = new Vector2(1, 1);
            handleAreaRect.offsetMin = Vector2.zero;
            handleAreaRect.offsetMax = Vector2.zero;

            var handle = new GameObject("Handle");
            handle.transform.SetParent(handleArea.transform, false);
            var handleRect = handle.AddComponent<RectTransform>();
            // A 20x20 px handle whose anchors the Slider moves along x to the normalized value.
            handleRect.sizeDelta = new Vector2(20, 20);
            var handleImage = handle.AddComponent<Image>();
            handleImage.color = Color.white;

            // Setup slider component
            slider = sliderObj.AddComponent<Slider>();
            slider.targetGraphic = handleImage;
            slider.handleRect = handleRect;
            slider.fillRect = fillRect;
            slider.direction = Slider.Direction.LeftToRight;
        }

        /// <summary>
        /// Paints a 1x256 strip in which row y has hue (255 − y)/255, so the bottom row is hue 1
        /// and the top row hue 0, both red. For example, row 64 gets hue 191/255 ≈ 0.75. The strip
        /// is stretched over the bar, and bilinear filtering blends adjacent rows.
        /// </summary>
        private void UpdateHueSliderTexture()
        {
            if (m_hueSlider == null) return;
            
            // Clean up old texture if it exists
            if (m_hueSlider.sprite != null)
            {
                if (m_hueSlider.sprite.texture != null)
                {
                    Destroy(m_hueSlider.sprite.texture);
                }
                Destroy(m_hueSlider.sprite);
            }
            
            // Create new texture with reversed gradient
            var texture = new Texture2D(1, 256, TextureFormat.ARGB32, false);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 256; y++)
            {
                Color color = Color.HSVToRGB((255 - y) / 255f, 1f, 1f);
                texture.SetPixel(0, y, color);
            }
            texture.Apply();

            // Convert to sprite and assign
            var sprite = Sprite.Create(texture, new Rect(0, 0, 1, 256), new Vector2(0.5f, 0.5f), 100f);
            m_hueSlider.sprite = sprite;
        }

        /// <summary>
        /// Rebuilds a 256x256 texture for the current hue, with saturation x/255 across and
        /// brightness y/255 up. The bottom row is black and pixel (255,255) is the fully saturated
        /// hue. This runs on every hue change, costing 65,536 SetPixel calls per drag step.
        /// </summary>
        private void UpdateColorSquare()
        {
            if (m_colorSquare == null) return;
            
            // Clean up old texture if it exists
            if (m_colorSquare.sprite != null)
            {
                if (m_colorSquare.sprite.texture != null)
                {
                    Destroy(m_colorSquare.sprite.texture);
                }
                Destroy(m_colorSquare.sprite);
            }
            
            // Create new texture
            var texture = new Texture2D(256, 256, TextureFormat.ARGB32, false);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    Color color = Color.HSVToRGB(m_currentHue, x / 255f, y / 255f);
                    texture.SetPixel(x, y, color);
                }
            }
            texture.Apply();

            // Convert to sprite and assign
            var sprite = Sprite.Create(texture, new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f), 100f);
            m_colorSquare.sprite = sprite;
            m_colorSquare.type = Image.Type.Simple;  // Ensures proper sprite rendering
            m_colorSquare.preserveAspect = false;    // Ensures the gradient fills properly
        }

        private void OnColorSquarePointerDown(BaseEventData data)
        {
            m_isDraggingColor = true;
            UpdateColorFromSquarePosition(data);
        }

        private void OnColorSquareDrag(BaseEventData data)
        {
            if (m_isDraggingColor)
            {
                UpdateColorFromSquarePosition(data);
            }
        }

        private void UpdateColorFromSquarePosition(BaseEventData data)
        {
            // Events that are not pointer events carry no position and are ignored.
            var pointerData = data as PointerEventData;
            if (pointerData == null) return;

            // pressEventCamera is the camera that handled the press; for overlay canvases it is
            // null, which the utility treats as pure screen space.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                m_colorSquare.rectTransform,
                pointerData.position,
                pointerData.pressEventCamera,
                out Vector2 localPos);

            var rect = m_colorSquare.rectTransform.rect;
            // The rect is centered on the pivot. For a 240 px wide square, xMin is −120, so a
            // local x of 30 gives (30 + 120)/240 = 0.625. Clamp01 pins values at 0 or 1 when a
            // drag leaves the square.
            m_currentSaturation = Mathf.Clamp01((localPos.x - rect.xMin) / rect.width);
            m_currentBrightness = Mathf.Clamp01((localPos.y - rect.yMin) / rect.height);
            UpdateColorIndicatorPosition();
            UpdateColor();
        }

        private void OnHueSliderPointerDown(BaseEventData data)
        {
            m_isDraggingHue = true;
            UpdateHueFromSliderPosition(data);
        }

        private void OnHueSliderDrag(BaseEventData data)
        {
            if (m_isDraggingHue)
            {
                UpdateHueFromSliderPosition(data);
            }
        }

        private void UpdateHueFromSliderPosition(BaseEventData data)
        {
            var pointerData = data as PointerEventData;
            if (pointerData == null) return;

            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                m_hueSlider.rectTransform,
                pointerData.position,
                pointerData.pressEventCamera,
                out Vector2 localPos);

            var rect = m_hueSlider.rectTransform.rect;
            // For a 300 px tall bar, yMin is −150, so a local y of −75 gives 0.25, which becomes
            // hue 0.75 and matches the texture row under the pointer.
            float normalized = Mathf.Clamp01((localPos.y - rect.yMin) / rect.height);
            
            // Update hue value, inverting the normalized position
            m_currentHue = 1f - normalized;
            
            // Update handle position to match the click position
            if (m_hueSlider.transform.childCount > 0)
            {
                var handle = m_hueSlider.transform.GetChild(0).GetComponent<RectTransform>();
                if (handle != null)
                {
                    // Setting both anchors to the same y centers the handle on the pointer's
                    // height, and zeroing anchoredPosition removes any leftover offset.
                    handle.anchorMin = new Vector2(0f, normalized);
                    handle.anchorMax = new Vector2(1f, normalized);
                    handle.anchoredPosition = Vector2.zero;
                }
            }

            // The square is repainted for the new hue. Saturation and brightness are unchanged, so
            // the indicator call only re-applies the same spot.
            UpdateColorSquare();
            UpdateColorIndicatorPosition();
            UpdateColor();
        }

        private void OnAlphaChanged(float value)
        {
            m_currentAlpha = value;
            // Shows a rounded percentage: 0.756 displays as 76.
            m_alphaText.text = ColorPickerLocalization.GetOpacityText(Mathf.RoundToInt(value * 100));
            UpdateColor();
        }

        private void OnEmissionChanged(float value)
        {
            m_currentEmission = value;
            // Shows emission × 100 rounded, so 1.5 displays as 150.
            m_emissionText.text = ColorPickerLocalization.GetEmissionText(Mathf.RoundToInt(value * 100));
            UpdateColor();
        }

        private void UpdateColor()
        {
            // HSVToRGB returns alpha 1, so this color is always opaque; the picker's alpha goes
            // out as a separate argument.
            m_currentColor = Color.HSVToRGB(m_currentHue, m_currentSaturation, m_currentBrightness);
            OnColorChanged?.Invoke(m_currentColor, m_currentAlpha, m_currentEmission);
        }

        /// <summary>
        /// Loads a color from outside. The input color's own alpha is ignored in favor of the alpha
        /// parameter. For greys, RGBToHSV yields saturation 0 and hue 0.
        /// </summary>
        public void SetColor(Color color, float alpha, float emission)
        {
            m_currentAlpha = alpha;
            m_currentEmission = emission;
            
            Color.RGBToHSV(color, out m_currentHue, out m_currentSaturation, out m_currentBrightness);
            // Rebuilding from HSV keeps m_currentColor opaque even when the input color has alpha
            // below 1.
            m_currentColor = Color.HSVToRGB(m_currentHue, m_currentSaturation, m_currentBrightness);
            
            // Assigning value, unlike SetValueWithoutNotify, invokes onValueChanged when the value
            // changes. OnAlphaChanged or OnEmissionChanged then run and raise OnColorChanged with
            // the newly loaded fields; if the value is unchanged, nothing is raised.
            m_alphaSlider.value = alpha;
            m_emissionSlider.value = emission;
            m_alphaText.text = ColorPickerLocalization.GetOpacityText(Mathf.RoundToInt(alpha * 100));
            m_emissionText.text = ColorPickerLocalization.GetEmissionText(Mathf.RoundToInt(emission * 100));

            if (m_smoothnessSlider != null)
            {
                // SetColor leaves m_currentSmoothness as it is and only re-shows it, without
                // notifying.
                m_smoothnessSlider.SetValueWithoutNotify(m_currentSmoothness);
            }
            if (m_smoothnessText != null)
            {
                m_smoothnessText.text = ColorPickerLocalization.GetSmoothnessText(Mathf.RoundToInt(m_currentSmoothness * 100));
            }

            // Update hue slider handle position to match the color's actual hue
            if (m_hueSlider != null && m_hueSlider.transform.childCount > 0)
            {
                var handle = m_hueSlider.transform.GetChild(0).GetComponent<RectTransform>();
                if (handle != null)
                {
                    // The same inversion as in UpdateHueFromSliderPosition: hue 0.75 puts the
                    // handle a quarter of the way up.
                    float hueNormalized = 1f - m_currentHue; // Invert for the slider position
                    handle.anchorMin = new Vector2(0f, hueNormalized);
                    handle.anchorMax = new Vector2(1f, hueNormalized);
                    handle.anchoredPosition = Vector2.zero;
                }
            }

            // UpdateColor is not called here, so OnColorChanged comes only from the slider
            // callbacks above.
            UpdateColorSquare();
            UpdateColorIndicatorPosition();
        }

        public void Close()
        {
            OnClosed?.Invoke();
        }

        private void AddEventTrigger(EventTrigger trigger, EventTriggerType type, UnityAction<BaseEventData> action)
        {
            // Each call appends a new Entry, and EventTrigger dispatches to the entries whose
            // eventID matches the incoming event.
            var entry = new EventTrigger.Entry { eventID = type };
            entry.callback.AddListener(action);
            trigger.triggers.Add(entry);
        }

        // Handles drag release
        private void Update()
        {
            // Drag flags are cleared on any left-button release, even one outside the square or
            // bar, using the legacy Input class.
            if (!gameObject.activeSelf) return;
            
            if (Input.GetMouseButtonUp(0))
            {
                m_isDraggingColor = false;
                m_isDraggingHue = false;
            }

            // Keep cursor visible while color picker is active
            if (m_isColorPickerActive && LevelCreator.DMEditor.Instance != null)
            {
                LevelCreator.DMEditor.Instance.ShowCursor();
                LevelCreator.DMEditor.Instance.UpdateCursor();
            }
        }

        // Updates the indicator position
        private void UpdateColorIndicatorPosition()
        {
            if (m_colorIndicator == null || m_colorSquare == null) return;

            var rect = m_colorSquare.rectTransform.rect;
            // The inverse of UpdateColorFromSquarePosition. On a 240 px square, saturation 0.625
            // gives −120 + 150 = 30 px right of center.
            float xPosition = rect.xMin + (m_currentSaturation * rect.width);
            float yPosition = rect.yMin + (m_currentBrightness * rect.height);
            
            m_colorIndicator.anchoredPosition = new Vector2(xPosition, yPosition);
        }

        /// <summary>
        /// The flag is set in every case. When the editor exists, hiding also hides its cursor;
        /// showing only activates the panel, and Update then keeps the cursor shown. Without the
        /// editor, the panel is simply toggled.
        /// </summary>
        public void SetActive(bool active)
        {
            m_isColorPickerActive = active;
            if (LevelCreator.DMEditor.Instance != null)
            {
                if (active)
                {
                    gameObject.SetActive(true);
                }
                else
                {
                    LevelCreator.DMEditor.Instance.HideCursor();
                    gameObject.SetActive(false);
                }
            }
            else
            {
                gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Raises OnColorChanged with the color arguments unchanged, so listeners can pick up the
        /// new CurrentSmoothness.
        /// </summary>
        private void OnSmoothnessChanged(float value)
        {
            m_currentSmoothness = value;
            if (m_smoothnessText != null)
            {
                m_smoothnessText.text = ColorPickerLocalization.GetSmoothnessText(Mathf.RoundToInt(m_currentSmoothness * 100));
            }
            UpdateColor();
        }

        // Updates the picker to show the current smoothness value
        public void SetSmoothness(float smoothness)
        {
            // Clamped to 0..1, so 1.4 becomes 1 and the label shows 100. The slider is set without
            // notifying, so no event is raised.
            m_currentSmoothness = Mathf.Clamp01(smoothness);
            if (m_smoothnessSlider != null)
            {
                m_smoothnessSlider.SetValueWithoutNotify(m_currentSmoothness);
            }
            if (m_smoothnessText != null)
            {
                m_smoothnessText.text = ColorPickerLocalization.GetSmoothnessText(Mathf.RoundToInt(m_currentSmoothness * 100));
            }
        }

        /// <summary>
        /// The current smoothness in 0..1, set by the slider or by SetSmoothness.
        /// </summary>
        public float CurrentSmoothness => m_currentSmoothness;
    }
}
