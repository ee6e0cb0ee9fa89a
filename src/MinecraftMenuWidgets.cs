/*
 * Builds a blocky menu UI from Unity UI parts: static factories create top-left-anchored
 * rectangles, add nine-sliced backgrounds from cached point-filtered sprites, and wire buttons and
 * 0..1 sliders with sprite-swap states and centred labels. Labels are a custom graphic that emits
 * no mesh of its own. Instead it builds quads grouped by glyph atlas texture and hands each group
 * to a child layer stretched over it. A label rebuilds in LateUpdate whenever something marks it
 * pending, and on every frame while one of its lines overflows and scrolls. The shared PlayClick
 * callback is raised by button clicks and by left-button releases on sliders.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

// Drop-in replacements for the common Unity UI controls, drawing text with the bitmap
// font and every widget background from the GUI textures.
public sealed class MinecraftMenuSlider : Slider
{
    /// <summary>
    /// Amount added per left/right move event. On the 0..1 range the factory uses, 0.005 takes 200
    /// presses to cross, and the Slider value setter clamps at the ends.
    /// </summary>
    public float Step = 0.005f;
    public override void OnMove(UnityEngine.EventSystems.AxisEventData eventData)
    {
        // Only horizontal moves on an active, interactable slider are consumed here. Up/down moves
        // go to the base handler, so navigation between controls still works.
        if (IsActive() && IsInteractable() &&
            (eventData.moveDir == UnityEngine.EventSystems.MoveDirection.Left ||
             eventData.moveDir == UnityEngine.EventSystems.MoveDirection.Right))
        {
            value += eventData.moveDir == UnityEngine.EventSystems.MoveDirection.Left ? -Step : Step;
            eventData.Use();
        }
        else
            base.OnMove(eventData);
    }
    public override void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData)
    {
        base.OnPointerUp(eventData);
        // Runs after base handling and only for the left mouse button, so right or middle releases
        // make no click.
        if (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left)
            MinecraftMenuWidgets.PlayClick?.Invoke();
    }
}

// Label drawn from bitmap glyph atlases. Supports § formatting codes (§0..§f, §#rrggbb,
// §r) plus bold (§l, drawn as a one-pixel offset duplicate) and italic (§o, slanted
// quads). Overflowing text can ping-pong horizontally.
[ExecuteAlways, DisallowMultipleComponent]
public sealed class MinecraftMenuText : MaskableGraphic
{
    [SerializeField, TextArea] private string content = "";
    [SerializeField] private TextAnchor textAlignment = TextAnchor.MiddleCenter;
    [SerializeField] private bool drawShadow = true;
    [SerializeField] private float textScale = 1f;
    // When true, text that overflows ping-pongs horizontally.
    [SerializeField] private bool scrollOverflow;
    [SerializeField] private bool pixelAligned = true;
    /// <summary>
    /// One child layer per atlas texture, created lazily in Build and reused across rebuilds.
    /// </summary>
    private readonly Dictionary<Texture2D, MinecraftMenuGlyphLayer> layers = new Dictionary<Texture2D, MinecraftMenuGlyphLayer>();
    /// <summary>
    /// Per-atlas vertex lists, four vertices per quad. They are cleared rather than removed at the
    /// start of each Build.
    /// </summary>
    private readonly Dictionary<Texture2D, List<UIVertex>> vertices = new Dictionary<Texture2D, List<UIVertex>>();
    /// <summary>
    /// Set by Invalidate and SetVerticesDirty, cleared by Refresh. LateUpdate rebuilds while it is
    /// true.
    /// </summary>
    private bool pending = true;
    /// <summary>
    /// True after a Build in which some line was wider than the draw area with scrolling on. It
    /// keeps LateUpdate rebuilding every frame so the scroll animation advances.
    /// </summary>
    private bool hasOverflow;
    /// <summary>
    /// Pivot used by the last Build. Child layers copy it, so a pivot change must trigger a
    /// rebuild.
    /// </summary>
    private Vector2 lastPivot;

    public string Text
    {
        get { return content; }
        set { SetText(value); }
    }
    /// <summary>
    /// Same as Text. Both go through SetText, so null is stored as an empty string.
    /// </summary>
    public string text
    {
        get { return content; }
        set { SetText(value); }
    }
    public TextAnchor Alignment
    {
        get { return textAlignment; }
        set
        {
            if (textAlignment == value)
                return;
            textAlignment = value;
            Invalidate();
        }
    }
    public bool Shadow
    {
        get { return drawShadow; }
        set
        {
            if (drawShadow == value)
                return;
            drawShadow = value;
            Invalidate();
        }
    }
    public float Scale
    {
        get { return textScale; }
        set
        {
            // The comparison uses the raw value, but the stored value is clamped, so setting 0
            // stores 0.01.
            if (Mathf.Approximately(textScale, value))
                return;
            textScale = Mathf.Max(0.01f, value);
            Invalidate();
        }
    }
    public bool ScrollOverflow
    {
        get { return scrollOverflow; }
        set
        {
            if (scrollOverflow == value)
                return;
            scrollOverflow = value;
            Invalidate();
        }
    }
    public bool PixelAligned
    {
        get { return pixelAligned; }
        set
        {
            if (pixelAligned == value)
                return;
            pixelAligned = value;
            Invalidate();
        }
    }

    public void SetText(string value)
    {
        value = value ?? "";
        if (content == value)
            return;
        content = value;
        Invalidate();
    }
    public void SetColor(Color value)
    {
        color = value;
        Invalidate();
    }
    /// <summary>
    /// Rebuilds at once instead of waiting for LateUpdate. When the label is inactive or disabled,
    /// pending stays set, and OnEnable marks it again anyway.
    /// </summary>
    public void Refresh()
    {
        if (!isActiveAndEnabled)
            return;
        pending = false;
        Build();
    }

    private void Invalidate()
    {
        pending = true;
        SetVerticesDirty();
    }
    protected override void OnEnable()
    {
        base.OnEnable();
        // Forced off on every enable, so a label never blocks pointer events meant for the control
        // under it.
        raycastTarget = false;
        Invalidate();
    }
    protected override void OnRectTransformDimensionsChange()
    {
        base.OnRectTransformDimensionsChange();
        Invalidate();
    }
    protected override void OnDidApplyAnimationProperties()
    {
        base.OnDidApplyAnimationProperties();
        Invalidate();
    }
    /// <summary>
    /// Base Graphic changes such as color also call this, and routing them into pending makes them
    /// rebuild the glyph layers too.
    /// </summary>
    public override void SetVerticesDirty()
    {
        base.SetVerticesDirty();
        pending = true;
    }

    private void LateUpdate()
    {
        if (lastPivot != rectTransform.pivot) pending = true;
        // An overflowing scrolling line needs a new Build each frame because its offset depends on
        // the current time.
        if (pending || (scrollOverflow && hasOverflow)) Refresh();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        // Glyphs are drawn by one child layer per atlas; the label itself draws nothing.
        vh.Clear();
    }

    private void Build()
    {
        lastPivot = rectTransform.pivot;
        foreach (List<UIVertex> list in vertices.Values)
            list.Clear();
        hasOverflow = false;

        // Carriage returns are dropped so both CRLF and LF break lines. Empty content still yields
        // one empty line.
        string[] lines = (content ?? "").Replace("\r", "").Split('\n');
        // Each line is 9 units tall before scaling.
        float totalHeight = lines.Length * 9f * textScale;
        Rect drawArea = pixelAligned ? GetPixelAdjustedRect() : rectTransform.rect;
        // TextAnchor runs UpperLeft..LowerRight in row order, so /3 gives the row (0 top, 1
        // middle, 2 bottom) and %3 the column. For example MiddleCenter is 4, giving row 1 and
        // column 1.
        int vertical = (int)textAlignment / 3, horizontal = (int)textAlignment % 3;
        // For a middle row, a 20-high area with one line at scale 1 gives totalHeight 9 and
        // floor(11/2) = 5, so text starts 5 below the top.
        float top = drawArea.yMax - (vertical == 1 ? Mathf.Floor((drawArea.height - totalHeight) / 2f) :
            vertical == 0 ? 0f : drawArea.height - totalHeight);
        // Middle rows are nudged down one more scaled unit.
        if (vertical == 1) top -= textScale;
        TextState startState = new TextState { color = color };
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            float width = MinecraftGuiFont.Width(line, textScale);
            float x = drawArea.xMin + (horizontal == 1 ? Mathf.Floor((drawArea.width - width) / 2f) :
                horizontal == 0 ? 0f : drawArea.width - width);
            // Scrolling replaces the aligned x for an overflowing line. Lines that fit keep their
            // alignment.
            if (scrollOverflow && width > drawArea.width)
            {
                hasOverflow = true;
                double overflow = width - drawArea.width;
                // The cycle length in seconds is half the overflow in units, but at least 3.
                double pause = Math.Max(overflow * 0.5, 3.0);
                // The outer sine of a cosine eases the motion so it lingers at both ends. With
                // overflow 20 the cycle is 10 s: at t=0 distance is 1 and the right end shows, and
                // at t=5 distance is 0 and the left end shows.
                double distance = Math.Sin(Math.PI * 0.5 * Math.Cos(2.0 * Math.PI *
                    Time.unscaledTimeAsDouble / pause)) * 0.5 + 0.5;
                x = drawArea.xMin - (int)(distance * overflow);
            }
            float baselineTop = top - i * 9f * textScale;
            // Formatting resets at each line break, because every line starts from the label's own
            // color with no bold or italic.
            TextState state = startState;
            for (int j = 0; j < line.Length; j++)
            {
                char character = line[j];
                // ReadFormat moves j past the code character, and the loop's j++ skips it.
                if (ReadFormat(line, ref j, ref state))
                    continue;
                MinecraftGuiFont.BitmapGlyph glyph = MinecraftGuiFont.GetBitmapGlyph(character);
                // Bold widens the advance by one unscaled unit to make room for the offset
                // duplicate.
                float advance = (glyph.advance + (state.bold ? 1 : 0)) * textScale;
                // Spaces and glyphs without an atlas only move the pen.
                if (character != ' ' && glyph.texture != null)
                {
                    // A glyph with ascent 7 sits at the line top. Lower ascents push it down by
                    // the difference.
                    float glyphTop = baselineTop - (7f - glyph.ascent) * textScale;
                    float glyphWidth = glyph.width * textScale, glyphHeight = glyph.height * textScale;
                    // The shadow uses the same glyph at quarter brightness and the same alpha,
                    // shifted one unit right and down. It is added before the main glyph so it
                    // lands earlier in the same vertex list.
                    if (drawShadow)
                    {
                        Color shadow = new Color(state.color.r * .25f, state.color.g * .25f,
                            state.color.b * .25f, state.color.a);
                        AddGlyph(glyph, x + textScale, glyphTop - textScale, glyphWidth, glyphHeight, shadow, state.italic);
                        if (state.bold)
                            AddGlyph(glyph, x + 2 * textScale, glyphTop - textScale, glyphWidth, glyphHeight, shadow, state.italic);
                    }
                    AddGlyph(glyph, x, glyphTop, glyphWidth, glyphHeight, state.color, state.italic);
                    if (state.bold)
                        AddGlyph(glyph, x + textScale, glyphTop, glyphWidth, glyphHeight, state.color, state.italic);
                }
                x += advance;
            }
        }

        foreach (KeyValuePair<Texture2D, List<UIVertex>> entry in vertices)
        {
            MinecraftMenuGlyphLayer layer;
            // The null check also catches a layer whose GameObject was destroyed, which Unity
            // reports as equal to null.
            if (!layers.TryGetValue(entry.Key, out layer) || layer == null)
            {
                GameObject child = new GameObject("Bitmap font atlas", typeof(RectTransform), typeof(CanvasRenderer),
                    typeof(MinecraftMenuGlyphLayer));
                RectTransform childTransform = (RectTransform)child.transform;
                childTransform.SetParent(transform, false);
                childTransform.anchorMin = Vector2.zero;
                childTransform.anchorMax = Vector2.one;
                childTransform.offsetMin = childTransform.offsetMax = Vector2.zero;
                // The child is stretched over the label with zero offsets. Copying the pivot makes
                // its local space match the label's, so vertices built in label space land in the
                // right place.
                childTransform.pivot = rectTransform.pivot;
                layer = child.GetComponent<MinecraftMenuGlyphLayer>();
                layer.raycastTarget = false;
                // Copied only when the layer is created. Later changes to the label's maskable
                // flag are not passed on.
                layer.maskable = maskable;
                layers[entry.Key] = layer;
            }
            RectTransform childRect = layer.rectTransform;
            childRect.pivot = rectTransform.pivot;
            childRect.offsetMin = childRect.offsetMax = Vector2.zero;
            // Atlases used by earlier builds still receive their list, now empty after the clear
            // at the top of Build.
            layer.SetGlyphs(entry.Key, entry.Value);
        }
    }

    /// <summary>
    /// Emits one quad as four vertices: bottom-left, bottom-right, top-right, top-left. The bottom
    /// uses the atlas rect's yMin and the top its yMax.
    /// </summary>
    private void AddGlyph(MinecraftGuiFont.BitmapGlyph glyph, float x, float top, float width, float height,
        Color tint, bool italic)
    {
        List<UIVertex> quads;
        if (!vertices.TryGetValue(glyph.texture, out quads))
        {
            quads = new List<UIVertex>();
            vertices[glyph.texture] = quads;
        }
        // Italic shifts the bottom edge left and the top edge right by an eighth of the height
        // each. At height 8 that is one unit each way.
        float italicSlant = italic ? height * 0.125f : 0f;
        Rect uv = glyph.uv;
        AddVertex(quads, x - italicSlant, top - height, uv.xMin, uv.yMin, tint);
        AddVertex(quads, x + width - italicSlant, top - height, uv.xMax, uv.yMin, tint);
        AddVertex(quads, x + width + italicSlant, top, uv.xMax, uv.yMax, tint);
        AddVertex(quads, x + italicSlant, top, uv.xMin, uv.yMax, tint);
    }

    private static void AddVertex(List<UIVertex> list, float x, float y, float u, float v, Color tint)
    {
        UIVertex vertex = UIVertex.simpleVert;
        vertex.position = new Vector3(x, y);
        vertex.uv0 = new Vector2(u, v);
        vertex.color = tint;
        list.Add(vertex);
    }

    // Consumes a § formatting code, updating the state for later glyphs.
    // Returns true when "§" is followed by another character (unknown codes are skipped).
    private bool ReadFormat(string value, ref int index, ref TextState state)
    {
        // A § as the last character of a line is not a code, and the caller draws it as a glyph.
        if (value[index] != '§' || index + 1 >= value.Length)
            return false;
        char command = char.ToLowerInvariant(value[++index]);
        Color hex;
        // The bound check makes sure six characters follow '#'. A parsed hex color keeps the
        // label's alpha and clears bold and italic. If parsing fails, only § and # are consumed,
        // and the digits are drawn.
        if (command == '#' && index + 6 < value.Length && ColorUtility.TryParseHtmlString(
            "#" + value.Substring(index + 1, 6), out hex))
        {
            state = new TextState { color = new Color(hex.r, hex.g, hex.b, color.a) };
            index += 6;
        }
        else if (command == 'r') state = new TextState { color = color };
        else if ("0123456789abcdef".IndexOf(command) >= 0)
            state = new TextState { color = MinecraftGuiFont.BitmapColor(command, color) };
        else if (command == 'l') state.bold = true;
        else if (command == 'o') state.italic = true;
        // Unknown codes and failed hex codes still return true, so their command character is
        // swallowed.
        return true;
    }

    private struct TextState { public Color color; public bool bold, italic; }
}

public static class MinecraftMenuWidgets
{
    // Invoked when a widget is clicked, so the host can play a click sound.
    public static Action PlayClick;

    /// <summary>
    /// Bounds use a top-left origin with y going down. Anchors and pivot sit at the parent's
    /// top-left, so (10, 20, 200, 20) places a 200x20 rect 10 right of and 20 down from that
    /// corner.
    /// </summary>
    public static RectTransform Rect(Transform parent, string name, Rect bounds)
    {
        GameObject gameObject = new GameObject(name, typeof(RectTransform));
        RectTransform rect = (RectTransform)gameObject.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(bounds.x, -bounds.y);
        rect.sizeDelta = new Vector2(bounds.width, bounds.height);
        return rect;
    }

    public static MinecraftMenuText Label(Transform parent, string name, Rect bounds, string text,
        TextAnchor alignment = TextAnchor.MiddleCenter, Color? color = null, bool shadow = true)
    {
        RectTransform rect = Rect(parent, name, bounds);
        MinecraftMenuText label = rect.gameObject.AddComponent<MinecraftMenuText>();
        label.Alignment = alignment;
        label.Shadow = shadow;
        label.SetColor(color ?? Color.white);
        label.SetText(text);
        label.raycastTarget = false;
        // Builds the glyphs at once so the label is populated before its first LateUpdate.
        label.Refresh();
        return label;
    }

    /// <summary>
    /// Holds only successful loads. A missing texture returns null without caching and is looked up
    /// again on every later call.
    /// </summary>
    private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

    // Loads a GUI texture as a point-filtered sprite with the given nine-slice border.
    // Results are cached per name and border.
    private static Sprite Sprite(string name, int border = 3)
    {
        string cacheKey = name + "/" + border;
        Sprite cached;
        if (sprites.TryGetValue(cacheKey, out cached))
            return cached;
        Texture2D texture = Resources.Load<Texture2D>("MinecraftMenu/" + name);
        if (texture == null) // fallback: the existing death-screen atlas
            texture = Resources.Load<Texture2D>("MinecraftUI/" +
                (name == "button" ? "death_button" :
                 name == "button_highlighted" ? "death_button_highlighted" :
                 name == "button_disabled" ? "death_button_disabled" : name));
        if (texture == null)
            return null;
        // Changes settings on the loaded texture object itself, not on a copy.
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Clamp;
        // The border is clamped to half the smaller side, so a border of 3 on a 4x4 texture
        // becomes 2.
        int fixedBorder = Mathf.Min(border, Mathf.Min(texture.width, texture.height) / 2);
        Vector4 slices = new Vector4(fixedBorder, fixedBorder, fixedBorder, fixedBorder);
        // Slider-handle names are tested first because they also start with "slider". Border order
        // is left, bottom, right, top. A border of 0 skips both overrides, leaving the sprite
        // unsliced.
        if (border > 0 && name.StartsWith("slider_handle", StringComparison.Ordinal))
            slices = new Vector4(2f, 3f, 2f, 2f);
        else if (border > 0 && name.StartsWith("slider", StringComparison.Ordinal))
            slices = Vector4.one;
        Sprite sprite = UnityEngine.Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
            new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect, slices);
        sprite.name = "Minecraft menu " + name;
        sprites[cacheKey] = sprite;
        return sprite;
    }

    /// <summary>
    /// Uses border 0 and the default Simple type, and does not catch raycasts.
    /// </summary>
    public static Image Image(Transform parent, string name, Rect bounds, string resource, Color? color = null)
    {
        RectTransform rect = Rect(parent, name, bounds);
        Image image = rect.gameObject.AddComponent<Image>();
        image.sprite = Sprite(resource, 0);
        image.color = color ?? Color.white;
        image.raycastTarget = false;
        return image;
    }

    private static Image Background(RectTransform root, string spriteName)
    {
        Image background = root.gameObject.AddComponent<Image>();
        background.sprite = Sprite(spriteName);
        background.type = UnityEngine.UI.Image.Type.Sliced;
        // Raycasts stay on because this image is the Selectable's target graphic and must receive
        // pointer events.
        background.raycastTarget = true;
        return background;
    }

    // Buttons swap between the normal, highlighted and disabled button textures.
    public static Button Button(Transform parent, string name, Rect bounds, string text,
        UnityAction click, bool enabled = true)
    {
        RectTransform rect = Rect(parent, name, bounds);
        Image background = Background(rect, "button");
        Button button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = background;
        button.transition = Selectable.Transition.SpriteSwap;
        // Selected and pressed states reuse the highlighted texture, so only hover, selection and
        // disabled look different.
        button.spriteState = new SpriteState
        {
            highlightedSprite = Sprite("button_highlighted"),
            selectedSprite = Sprite("button_highlighted"),
            pressedSprite = Sprite("button_highlighted"),
            disabledSprite = Sprite("button_disabled")
        };
        // The label is inset 2 units each side and clipped by a RectMask2D, so scrolled text stays
        // inside the button face.
        MinecraftMenuText label = Label(rect, "Label", new Rect(2, 0, bounds.width - 4, bounds.height),
            text, TextAnchor.MiddleCenter);
        label.ScrollOverflow = true;
        label.gameObject.AddComponent<RectMask2D>();
        button.interactable = enabled;
        // Passes null for the handle image and sprites, since a button has no handle.
        rect.gameObject.AddComponent<MinecraftMenuSelectableVisual>().Initialize(button, label, null, null, null);
        // PlayClick fires before the caller's action. A null click action only plays the click.
        button.onClick.AddListener(() => { PlayClick?.Invoke(); click?.Invoke(); });
        return button;
    }

    public static MinecraftMenuText ButtonLabel(Button button)
    {
        // Returns the first label under the button, inactive ones included, which is the one
        // Button created.
        return button.GetComponentInChildren<MinecraftMenuText>(true);
    }

    // Sliders work on a normalised 0..1 value; the label callback formats the shown text.
    public static MinecraftMenuSlider Slider(Transform parent, string name, Rect bounds, float value,
        UnityAction<float> changed, Func<float, string> label)
    {
        RectTransform rect = Rect(parent, name, bounds);
        Image background = Background(rect, "slider");
        // Falls back to the disabled button texture when no slider texture loads.
        if (background.sprite == null)
            background.sprite = Sprite("button_disabled");
        MinecraftMenuSlider slider = rect.gameObject.AddComponent<MinecraftMenuSlider>();
        slider.minValue = 0f;
        slider.maxValue = 1f;
        slider.wholeNumbers = false;
        slider.direction = UnityEngine.UI.Slider.Direction.LeftToRight;
        slider.targetGraphic = background;
        slider.transition = Selectable.Transition.SpriteSwap;
        slider.spriteState = new SpriteState
        {
            highlightedSprite = Sprite("slider_highlighted"),
            selectedSprite = Sprite("slider_highlighted"),
            pressedSprite = Sprite("slider_highlighted"),
            disabledSprite = Sprite("button_disabled")
        };
        // The handle is an 8px-wide, full-height child of an area inset 4px on each side.
        RectTransform area = Rect(rect, "Handle area", new Rect(4f, 0,
            bounds.width - 8f,
            bounds.height));
        // Replaces the top-left anchoring from Rect with a full stretch, inset 4 units left and
        // right.
        area.anchorMin = new Vector2(0, 0);
        area.anchorMax = Vector2.one;
        area.offsetMin = new Vector2(4f, 0);
        area.offsetMax = new Vector2(-4f, 0);
        RectTransform handle = Rect(area, "Handle", new Rect(0, 0,
            8f, bounds.height));
        handle.pivot = new Vector2(.5f, .5f);
        // The x anchors start at 0 and the handle stretches vertically. Setting sizeDelta to (8,
        // 0) gives an 8-wide handle at full area height.
        handle.anchorMin = new Vector2(0, 0);
        handle.anchorMax = new Vector2(0, 1);
        handle.anchoredPosition = Vector2.zero;
        handle.sizeDelta = new Vector2(8f, 0);
        Image handleImage = handle.gameObject.AddComponent<Image>();
        handleImage.sprite = Sprite("slider_handle");
        handleImage.type = UnityEngine.UI.Image.Type.Sliced;
        handleImage.raycastTarget = false;
        if (handleImage.sprite == null)
            handleImage.sprite = Sprite("button");
        slider.handleRect = handle;
        // No fill graphic, so only the handle shows the value.
        slider.fillRect = null;
        // Value before listener so the initial value doesn't trigger any callback.
        slider.SetValueWithoutNotify(value);
        MinecraftMenuText text = Label(rect, "Label", new Rect(2, 0, bounds.width - 4, bounds.height),
            label != null ? label(value) : "", TextAnchor.MiddleCenter);
        text.ScrollOverflow = true;
        text.gameObject.AddComponent<RectMask2D>();
        // Hovering swaps the handle face between its normal and highlighted sprites.
        rect.gameObject.AddComponent<MinecraftMenuSelectableVisual>()
            .Initialize(slider, text, handleImage, Sprite("slider_handle"), Sprite("slider_handle_highlighted"));
        // Updates the label before calling the caller's handler, so the handler sees the new text
        // already shown.
        slider.onValueChanged.AddListener(next =>
        {
            text.SetText(label != null ? label(next) : "");
            changed?.Invoke(next);
        });
        return slider;
    }

    public static MinecraftMenuText SliderLabel(Slider slider)
    {
        // Returns the first label under the slider, inactive ones included, the one created by
        // Slider.
        return slider.GetComponentInChildren<MinecraftMenuText>(true);
    }
}
