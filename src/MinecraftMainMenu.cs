/*
 * Builds a Unity UI title menu and in-game pause menu entirely from code, rebuilding the whole
 * screen whenever the page, a displayed value or the screen size changes. Rebuild destroys the
 * previous generated root, makes a new one sized to the screen divided by the integer GUI scale,
 * and dispatches on the current Page to one builder method. Navigation goes through Show, which
 * clears any key capture, saves options, switches page and rebuilds; in-page toggles call Rebuild
 * directly so their labels show the new value. Update drives the splash animation, resize
 * detection, Escape-to-go-back, paging keys, Tab/arrow focus and key-binding capture.
 * Binding-capture state is static so other scripts can ask IsCapturingBinding without a reference
 * to the menu.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using TMPro;

/// <summary>
/// ExecuteAlways makes OnEnable, OnDisable and Update run in edit mode too, which is why play-only
/// work such as cursor changes, input-module toggling and scene loading is guarded by
/// Application.isPlaying.
/// </summary>
[DisallowMultipleComponent]
[ExecuteAlways]
// Generates the visual reproduction of Minecraft Java's title screens.
public sealed class MinecraftMainMenu : MonoBehaviour
{
    /// <summary>
    /// Filled by PrepareLegacy from a StartButton in this scene whose mode is Story; StartSchool
    /// uses it, and when it is null falls back to loading the School scene directly.
    /// </summary>
    [SerializeField]
    private StartButton story;
    /// <summary>
    /// Filled by PrepareLegacy with any other StartButton found in this scene; when several match,
    /// the last one found wins.
    /// </summary>
    [SerializeField]
    private StartButton endless;
    /// <summary>
    /// Root of everything Rebuild generates. It is serialized so the reference persists with the
    /// scene, letting the next Rebuild destroy an old root instead of leaving a second copy behind.
    /// </summary>
    [SerializeField]
    [HideInInspector]
    private RectTransform generated;

    /// <summary>
    /// The page being shown; Rebuild dispatches on it. It starts at the enum default, Title.
    /// </summary>
    private Page page;
    /// <summary>
    /// Target of Back/Done on Credits, Language and Accessibility, which are reachable from more
    /// than one page; callers set it before calling Show.
    /// </summary>
    private Page returnPage;
    private Canvas canvas;
    /// <summary>
    /// Added on demand by Rebuild in title context; Blurred is set on every build.
    /// </summary>
    private MinecraftMenuPanorama panorama;
    /// <summary>
    /// Created lazily by Click the first time a click sound plays.
    /// </summary>
    private AudioSource audioSource;
    /// <summary>
    /// Splash rect and label exist only while the Title page is built; Rebuild nulls them so
    /// AnimateSplash stops on other pages.
    /// </summary>
    private RectTransform splash;
    private MinecraftMenuText splashLabel;
    /// <summary>
    /// Reset All button on the Keys page; RefreshBindings enables it only while some binding
    /// differs from its default.
    /// </summary>
    private Button resetAllButton;
    /// <summary>
    /// Id of the binding waiting for a key press. Non-null means capture mode: Update reads raw
    /// keys instead of navigating, and IsCapturingBinding reports true.
    /// </summary>
    private string pendingBinding;
    /// <summary>
    /// Chosen once and then kept, so rebuilds of the title screen (resize, returning from a
    /// subpage) show the same splash line.
    /// </summary>
    private string splashText;
    /// <summary>
    /// Both maps are keyed by binding id, cleared on every Rebuild because their buttons are
    /// destroyed, and filled only by KeyOptions; RefreshBindings skips bindings with no entry.
    /// </summary>
    private readonly Dictionary<string, Button> bindButtons = new Dictionary<string, Button>();
    private readonly Dictionary<string, Button> resetButtons = new Dictionary<string, Button>();
    /// <summary>
    /// Saved normalized scroll position per page, where 1 is the top; restored when that page's
    /// scroller is built again.
    /// </summary>
    private readonly Dictionary<Page, float> scrollPositions = new Dictionary<Page, float>();
    /// <summary>
    /// Every KeyCode value, scanned each frame while a binding is being captured.
    /// </summary>
    private static readonly KeyCode[] keys = (KeyCode[])Enum.GetValues(typeof(KeyCode));
    /// <summary>
    /// Frame on which capture began; keys seen on that frame are ignored so the click that opened
    /// capture cannot become the binding.
    /// </summary>
    private int bindFrame;
    /// <summary>
    /// The Keys page is opened from both Controls and Accessibility; this records which one Done
    /// and Escape go back to.
    /// </summary>
    private Page keyReturnPage = Page.Controls;
    /// <summary>
    /// Pixel size at the last build. Both start at 0, so Update's size check also triggers a build
    /// on the first unblocked frame.
    /// </summary>
    private int lastWidth;
    private int lastHeight;
    /// <summary>
    /// When resumeInput is set, Update re-enables the StandaloneInputModule once the frame count
    /// passes resumeInputFrame.
    /// </summary>
    private int resumeInputFrame;
    private bool resumeInput;
    /// <summary>
    /// Set only by InitializePause. It selects the dimmed pause background, skips PrepareLegacy,
    /// and changes where Options' Done and the Escape fallback lead.
    /// </summary>
    private bool pauseContext;
    private GameControllerScript pauseOwner;
    /// <summary>
    /// The scroller of the current page, set by ReadingPage and SettingsGrid and cleared on each
    /// Rebuild; Update's paging keys act on it.
    /// </summary>
    private ScrollRect optionsScroller;
    /// <summary>
    /// Page that optionsScroller was built for. Show changes page before calling Rebuild, so
    /// Rebuild files the old scroll position under this value rather than under the new page.
    /// </summary>
    private Page scrollPage;
    /// <summary>
    /// Static so any instance, or another script, can see capture state. bindingInputFrame keeps
    /// IsCapturingBinding true for the rest of the frame in which capture ended.
    /// </summary>
    private static int bindingInputFrame = -1;
    private static MinecraftMainMenu bindingOwner;
    /// <summary>
    /// Screen size in GUI units: pixels divided by the GUI scale. At 1920x1080 with scale 3 this is
    /// 640x360, and all layout below is in these units.
    /// </summary>
    private float width;
    private float height;
    /// <summary>
    /// Re-entrancy guard: while a build is running, nested Rebuild calls and ScaleChanged return at
    /// once.
    /// </summary>
    private bool building;

    /// <summary>
    /// True while this or another menu instance is capturing, and also on the frame capture ended,
    /// so the key that finished a binding (for example Escape, which clears it) is not handled a
    /// second time by other scripts that frame.
    /// </summary>
    public static bool IsCapturingBinding
    {
        get
        {
            return bindingInputFrame == Time.frameCount
                || (bindingOwner != null && bindingOwner.isActiveAndEnabled && bindingOwner.pendingBinding != null);
        }
    }

    public bool IsPauseContext
    {
        get { return pauseContext; }
    }

    /// <summary>
    /// True when the pause menu shows any page other than its root, such as Options opened from the
    /// pause screen.
    /// </summary>
    public bool PauseSubpageOpen
    {
        get { return pauseContext && page != Page.PauseRoot; }
    }

    /// <summary>
    /// Switches this instance into pause mode and builds the pause root at once; pauseContext never
    /// resets afterwards, so later rebuilds keep the pause background and skip PrepareLegacy.
    /// </summary>
    public void InitializePause(GameControllerScript owner)
    {
        pauseContext = true;
        pauseOwner = owner;
        page = Page.PauseRoot;
        returnPage = Page.Options;
        Rebuild();
    }

    /// <summary>
    /// Subscribes to GUI-scale changes, then builds only when this object is in the MainMenu scene
    /// and, in play mode, the startup loader is not blocking; in other cases Update's size check or
    /// InitializePause builds it later.
    /// </summary>
    private void OnEnable()
    {
        MinecraftVideoOptions.GuiScaleChanged += ScaleChanged;
        if (gameObject.scene.name == "MainMenu"
            && (!Application.isPlaying || !MinecraftStartupLoading.IsBlocking))
        {
            Rebuild();
        }
    }

    /// <summary>
    /// Undoes what this instance set up: the scale subscription, static capture ownership, the
    /// shared click callback, and an input module left disabled by capture. Options are saved in
    /// play mode.
    /// </summary>
    private void OnDisable()
    {
        MinecraftVideoOptions.GuiScaleChanged -= ScaleChanged;
        if (bindingOwner == this)
            bindingOwner = null;
        if (Application.isPlaying)
            SaveSettings();
        // Casting the method group creates a delegate equal to the stored one only if it has the
        // same target and method, so a callback installed by another menu instance is left in
        // place.
        if (MinecraftMenuWidgets.PlayClick == (Action)Click)
            MinecraftMenuWidgets.PlayClick = null;
        resumeInput = false;
        if (Application.isPlaying
            && EventSystem.current != null)
        {
            StandaloneInputModule inputModule = EventSystem.current.GetComponent<StandaloneInputModule>();
            if (inputModule != null)
                inputModule.enabled = true;
        }
    }

    private void OnDestroy()
    {
        if (MinecraftMenuWidgets.PlayClick == (Action)Click)
            MinecraftMenuWidgets.PlayClick = null;
    }

    /// <summary>
    /// Rebuilds at the new scale unless a build is already running or the component is inactive.
    /// </summary>
    private void ScaleChanged()
    {
        if (!building && isActiveAndEnabled)
            Rebuild();
    }

    private static void SaveSettings()
    {
        MinecraftOptions.Save();
    }

    /// <summary>
    /// Rebuilds the whole screen for the current page; every builder below assumes generated, width
    /// and height were just set here.
    /// </summary>
    public void Rebuild()
    {
        // Returns without building for an object outside a valid scene, such as a prefab asset,
        // and while a build is already running.
        if (building || !gameObject.scene.IsValid())
            return;
        building = true;
        try
        {
        // The title context takes over the scene's older menu objects on every build; the pause
        // context leaves the scene alone.
        if (!pauseContext)
            PrepareLegacy();
        canvas = GetComponent<Canvas>();
        if (canvas == null)
            canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 100;
        canvas.pixelPerfect = true;
        if (GetComponent<GraphicRaycaster>() == null)
            gameObject.AddComponent<GraphicRaycaster>();

        // Canvas scale is the integer GUI scale, so one layout unit is scale pixels and pixel art
        // stays crisp.
        int scale = MinecraftVideoOptions.GetGuiScale(Screen.width, Screen.height);
        canvas.scaleFactor = scale;
        width = Screen.width / (float)scale;
        height = Screen.height / (float)scale;
        lastWidth = Screen.width;
        lastHeight = Screen.height;

        // Records the outgoing scroller's position under the page it belonged to before its
        // objects are destroyed.
        if (optionsScroller != null)
            scrollPositions[scrollPage] = optionsScroller.verticalNormalizedPosition;
        optionsScroller = null;
        if (generated != null)
        {
            // Destroy in play mode only takes effect at the end of the frame, so the old root is
            // deactivated first to keep it from drawing or taking clicks alongside the new one.
            generated.gameObject.SetActive(false);
            DisposeObject(generated.gameObject);
        }
        // The new root covers the full screen in GUI units; builders parent their widgets to it.
        generated = MinecraftMenuWidgets.Rect(transform, "Minecraft menu content", new Rect(0f, 0f, width, height));

        if (!pauseContext)
        {
            // Minecraft's background is scaled by the integer GUI scale, not by the continuous
            // window size. Make it cover the whole viewport so larger resolutions never expose
            // transparency at the right or bottom edges.
            RawImage background = Raw(generated, "Panorama", new Rect(0f, 0f, width, height), null);
            // The panorama is sharp only on the title page; every subpage asks for it blurred.
            panorama = GetComponent<MinecraftMenuPanorama>();
            if (panorama == null)
                panorama = gameObject.AddComponent<MinecraftMenuPanorama>();
            panorama.Blurred = page != Page.Title;
            panorama.Initialize(background);
        }
        else
        {
            // TitleScreen.renderBackground leaves the game visible but inactive underneath.
            Shade(new Rect(0f, 0f, width, height), new Color(0f, 0f, 0f, 0.6f));
            // The pause menu must free the cursor that gameplay may have locked.
            if (Application.isPlaying)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }
        // Reassigned on each build so widget clicks play this instance's click sound; OnDisable
        // and OnDestroy remove it again.
        MinecraftMenuWidgets.PlayClick = Click;
        bindButtons.Clear();
        resetButtons.Clear();

        // Only Title recreates the splash, so clearing it here stops AnimateSplash on every other
        // page.
        splash = null;
        splashLabel = null;
        if (page == Page.Title)
            Title();
        else if (page == Page.Loading)
            Loading();
        else if (page == Page.PauseRoot)
            PauseRoot();
        else
        {
            // Subpages add DefaultBackground directly over Panorama.
            RawImage pageBackground = Raw(generated, "Menu background", new Rect(0f, 0f, width, height),
                Resources.Load<Texture2D>("MinecraftMenu/menu_background"));
            // The tiled background only applies when the texture loaded. Repeat wrapping with a
            // uvRect of width/32 by height/32 tiles it once per 32 units, so a 640-unit-wide
            // screen shows 20 tiles across.
            if (pageBackground.texture != null)
            {
                pageBackground.texture.wrapMode = TextureWrapMode.Repeat;
                pageBackground.uvRect = new Rect(0f, 0f, width / 32f, height / 32f);
            }
            // The final else catches Accessibility and any page not listed, so a new Page value
            // without its own branch renders the Accessibility screen.
            if (page == Page.Modes)
                Modes();
            else if (page == Page.WorldRules)
                WorldRules();
            else if (page == Page.Options)
                Options();
            else if (page == Page.Controls)
                Controls();
            else if (page == Page.Mouse)
                MouseOptions();
            else if (page == Page.Video)
                VideoOptions();
            else if (page == Page.Keys)
                KeyOptions();
            else if (page == Page.Sounds)
                SoundOptions();
            else if (page == Page.ResetConfirm)
                ResetConfirm();
            else if (page == Page.Language)
                Language();
            else if (page == Page.Story)
                Story();
            else if (page == Page.Credits)
                Credits();
            else
                Accessibility();
        }

        // Do not restore focus to buttons while this screen is closed or being rebuilt.
        if (Application.isPlaying && EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(null);
        }
        finally
        {
            // Cleared in finally so an exception in a page builder cannot leave the guard set and
            // block every later rebuild.
            building = false;
        }
    }

    /// <summary>
    /// Puts the scene into the state this menu needs: ensures the music component and initializes
    /// it, picks up the scene's StartButtons, disables the older UI controller scripts, hides every
    /// other canvas in this scene, and in play mode frees the cursor and restores normal time.
    /// </summary>
    private void PrepareLegacy()
    {
        MinecraftMenuMusic music = GetComponent<MinecraftMenuMusic>();
        if (music == null)
            music = gameObject.AddComponent<MinecraftMenuMusic>();
        music.Initialize();

        // The true argument includes inactive objects; each search is filtered to this object's
        // scene so objects in other loaded scenes are untouched.
        StartButton[] starts = FindObjectsOfType<StartButton>(true);
        foreach (StartButton start in starts)
        {
            if (start.gameObject.scene != gameObject.scene)
                continue;
            if (start.currentMode == StartMode.Story)
                story = start;
            else
                endless = start;
        }

        UIController[] controllers = FindObjectsOfType<UIController>(true);
        foreach (UIController controller in controllers)
            if (controller.gameObject.scene == gameObject.scene)
                controller.enabled = false;

        DefaultSettingsScript[] settingsComponents = FindObjectsOfType<DefaultSettingsScript>(true);
        foreach (DefaultSettingsScript settings in settingsComponents)
            if (settings.gameObject.scene == gameObject.scene)
                settings.enabled = false;

        MenuController[] menus = FindObjectsOfType<MenuController>(true);
        foreach (MenuController menu in menus)
            if (menu.gameObject.scene == gameObject.scene)
                menu.enabled = false;

        foreach (Canvas legacy in FindObjectsOfType<Canvas>(true))
        {
            if (legacy.gameObject.scene != gameObject.scene)
                continue;
            // IsChildOf is also true for this transform itself, so this object's own canvas and
            // anything beneath it stay active.
            if (legacy.transform.IsChildOf(transform))
                continue;
            legacy.gameObject.SetActive(false);
        }

        if (Application.isPlaying)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Time.timeScale = 1f;
        }
    }

    /// <summary>
    /// Destroy is used in play mode and DestroyImmediate in edit mode, because Destroy cannot be
    /// used outside play mode.
    /// </summary>
    private static void DisposeObject(UnityEngine.Object value)
    {
        if (Application.isPlaying) Destroy(value);
        else DestroyImmediate(value);
    }

    /// <summary>
    /// Central page switch. Session choices reset only when going from Title to Modes, so coming
    /// back to Modes from Game Rules keeps the current selections. Capture is cancelled and options
    /// saved before the page changes.
    /// </summary>
    private void Show(Page next)
    {
        if (next == Page.Modes && page == Page.Title)
            MinecraftSessionOptions.ResetSelection();
        pendingBinding = null;
        SetBindingCapture(false);
        SaveSettings();
        page = next;
        Rebuild();
    }

    /// <summary>
    /// Decorative images have raycastTarget off so they never block clicks meant for buttons
    /// beneath them.
    /// </summary>
    private RawImage Raw(Transform parent, string name, Rect rect, Texture texture)
    {
        RawImage image = MinecraftMenuWidgets.Rect(parent, name, rect).gameObject.AddComponent<RawImage>();
        image.texture = texture;
        image.raycastTarget = false;
        return image;
    }

    private void Shade(Rect rect, Color color)
    {
        Image image = MinecraftMenuWidgets.Rect(generated, "Screen shade", rect).gameObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
    }

    /// <summary>
    /// The label doubles as the object name.
    /// </summary>
    private MinecraftMenuText Text(string label, Rect rect, TextAnchor align = TextAnchor.MiddleCenter, Color? color = null)
    {
        return MinecraftMenuWidgets.Label(generated, label, rect, label, align, color);
    }

    private Button Button(string label, Rect rect, UnityAction action, bool enabled = true)
    {
        return MinecraftMenuWidgets.Button(generated, label, rect, label, action, enabled);
    }

    private void Header(string title)
    {
        Text(title, new Rect(0f, 12f, width, 12f));
    }

    /// <summary>
    /// Standard bottom-centre Done button, 200 wide and 27 units above the bottom edge.
    /// </summary>
    private void Done(Page destination)
    {
        Button("Done", new Rect(width / 2f - 100f, height - 27f, 200f, 20f), () => Show(destination));
    }

    /// <summary>
    /// Lays out the title screen: logo and subtitle images, the random splash, the centred button
    /// column and the footer text.
    /// </summary>
    private void Title()
    {
        Raw(generated, "BALDCRAFT logo", new Rect(width / 2f - 128f, 30f, 256f, 42.34496f),
            Resources.Load<Texture2D>("MinecraftMenu/baldcraft")).uvRect
            = new Rect(0.006915629f, 0.350344849f, 0.978331f, 0.484137952f);
        Raw(generated, "C# Edition", new Rect(width / 2f - 52.923386f, 67f, 105.84677f, 14f),
            Resources.Load<Texture2D>("MinecraftMenu/csharp_edition")).uvRect
            = new Rect(0.0718894f, 0.348965526f, 0.864055336f, 0.342068970f);
        // Splash lines come from a text resource split on both CR and LF with empty entries
        // removed, so blank lines and CRLF endings add no empty choices; if the resource is
        // missing there is one built-in line.
        if (splashText == null)
        {
            TextAsset text = Resources.Load<TextAsset>("MinecraftMenu/splashes");
            string[] lines = text != null
                ? text.text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                : new[] { "Also try Minecraft!" };
            splashText = lines[UnityEngine.Random.Range(0, lines.Length)];
        }
        // The label is sized from the measured text width plus 2 so the scaled and rotated text
        // has room.
        splashLabel = Text(splashText, new Rect(0f, 0f,
            MinecraftGuiFont.Width(splashText) + 2f, 12f), TextAnchor.MiddleCenter, Color.yellow);
        splash = splashLabel.rectTransform;
        // Vanilla uses sub-pixel scaling and camera translation for the splash.
        splashLabel.PixelAligned = false;
        // A nested canvas with pixel-perfect turned off lets this one label scale and rotate
        // smoothly while the rest of the menu stays pixel-snapped.
        Canvas splashCanvas = splash.gameObject.AddComponent<Canvas>();
        splashCanvas.overridePixelPerfect = true;
        splashCanvas.pixelPerfect = false;
        splash.pivot = new Vector2(.5f, .5f);
        splash.anchoredPosition = new Vector2(width / 2f + 123f, -69f);
        splash.localRotation = Quaternion.Euler(0f, 0f, 20f);
        // Called once here so the splash has its scaled size on the first frame, before Update
        // runs.
        AnimateSplash();

        // The button column starts a quarter of the way down plus 48, at 24-unit steps; with
        // height 360 the rows sit at 138, 162, 186, 210 and 234.
        float y = Mathf.Floor(height / 4f) + 48f;
        Button("Play", new Rect(width / 2f - 100f, y, 200f, 20f), () => Show(Page.Modes));
        Button("Story", new Rect(width / 2f - 100f, y + 24f, 200f, 20f), () => Show(Page.Story));
        Button("Credits", new Rect(width / 2f - 100f, y + 48f, 200f, 20f),
            () => { returnPage = Page.Title; Show(Page.Credits); });
        // Three 20-unit icon buttons spaced 24 apart; the first has no action and is disabled.
        Icon("Friends", width / 2f - 34f, y + 72f, "friends", null, false);
        Icon("Language", width / 2f - 10f, y + 72f, "language", () => { returnPage = Page.Title; Show(Page.Language); });
        Icon("Accessibility", width / 2f + 14f, y + 72f, "accessibility",
            () => { returnPage = Page.Title; Show(Page.Accessibility); });
        Button("Options...", new Rect(width / 2f - 100f, y + 96f, 98f, 20f), () => Show(Page.Options));
        Button("Quit Game", new Rect(width / 2f + 2f, y + 96f, 98f, 20f), Quit);

        Text("Baldi's Basics x Minecraft", new Rect(2f, height - 11f, 220f, 10f), TextAnchor.MiddleLeft);
        string y2026 = "2026 ValleFen";
        string yBasically = "2018-2019 Basically Games";
        // Footer lines are right-aligned by subtracting their measured width from the screen
        // width, with a 2-unit margin.
        Text(y2026, new Rect(width - MinecraftGuiFont.Width(y2026) - 2f, height - 21f, MinecraftGuiFont.Width(y2026), 10f));
        Text(yBasically, new Rect(width - MinecraftGuiFont.Width(yBasically) - 2f, height - 11f, MinecraftGuiFont.Width(yBasically), 10f));
    }

    /// <summary>
    /// Builds an empty-labelled 20x20 button with a 16x16 icon inset by 2 units, tinted grey when
    /// disabled, and names the button after the label for lookup and focus.
    /// </summary>
    private void Icon(string label, float x, float y, string image, UnityAction action, bool enabled = true)
    {
        Button button = Button("", new Rect(x, y, 20f, 20f), action, enabled);
        button.name = label;
        MinecraftMenuWidgets.Image(button.transform, label, new Rect(2f, 2f, 16f, 16f), image,
            enabled ? Color.white : new Color(.63f, .63f, .63f));
    }

    private void Story()
    {
        ReadingPage("Story", new[] {
            "§eHow Steve Got Here",
            "Steve found an unfinished portal inside an abandoned structure. When he activated it, he was sent to Baldi's schoolhouse instead of the Nether. The portal shut down before he could return.",
            "The damaged portal connected the two worlds. Minecraft blocks, tools, and mobs began appearing throughout the school. Steve can still build, craft, and use his equipment, but Baldi and the other school characters still enforce their own rules.",
            "Baldi treats Steve like a new student and expects him to complete the school's math lessons. Some of the problems cannot be solved, and wrong answers make Baldi increasingly aggressive. Meanwhile, the Minecraft creatures create problems of their own.",
            "The seven notebooks contain the information needed to reconnect the portal. Steve must collect them all and reach the last open exit. He can use Minecraft's tools to help him escape, but he still has to deal with the school and everything that came through the portal."
        }, Page.Title);
    }

    /// <summary>
    /// Back leads to returnPage, which the Title and Options entry points set before opening
    /// Credits.
    /// </summary>
    private void Credits()
    {
        ReadingPage("Credits", new[] {
            "§eBALDCRAFT",
            "§eValleFen",
            "Baldcraft integration, design, and development.",
            "§eMojang Studios",
            "Minecraft and its original game content, including characters, block and entity models, UI, fonts, textures, artwork, sounds, music, and other Minecraft assets.",
            "§eBasically Games",
            "Baldi's Basics, including its original game, characters, art, and audio.",
            "§eDrameTo",
            "Baldi's Basics 1.4.3 decompile.",
            "§eThank you for playing!"
        }, returnPage);
    }

    /// <summary>
    /// Shared scrolling text page. The viewport is at most 380 wide and at least 30 tall; a 6-unit
    /// scrollbar sits at its right edge with a 3-unit gap, and text wraps 27 units narrower than
    /// the viewport. At width 640 this gives a 380 viewport, 371-unit content and a 353-unit wrap
    /// width.
    /// </summary>
    private void ReadingPage(string title, string[] paragraphs, Page back)
    {
        Header(title);
        float viewportWidth = Mathf.Min(380f, width - 24f);
        float viewportHeight = Mathf.Max(30f, height - 72f);

        RectTransform viewportRect = MinecraftMenuWidgets.Rect(generated, title + " text",
            new Rect((width - viewportWidth) / 2f, 32f, viewportWidth, viewportHeight));
        ScrollRect scroller = viewportRect.gameObject.AddComponent<ScrollRect>();
        scroller.horizontal = false;
        scroller.vertical = true;
        scroller.movementType = ScrollRect.MovementType.Clamped;
        scroller.scrollSensitivity = 24f;

        RectTransform viewport = MinecraftMenuWidgets.Rect(viewportRect, "Viewport", new Rect(0f, 0f, viewportWidth - 9f, viewportHeight));
        viewport.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.4f);
        viewport.gameObject.AddComponent<Mask>().showMaskGraphic = true;

        RectTransform content = MinecraftMenuWidgets.Rect(viewport, "Content", new Rect(0f, 0f, viewportWidth - 9f, 0f));
        VerticalLayoutGroup layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(8, 8, 8, 8);
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        float wrapWidth = viewportWidth - 27f;
        for (int paragraphIndex = 0; paragraphIndex < paragraphs.Length; paragraphIndex++)
        {
            // Each paragraph is pre-wrapped into lines of 9 units each; the layout height adds 8
            // for the gap between paragraphs, so a 3-line paragraph takes 35 units.
            List<string> lines = new List<string>(MinecraftGuiFont.Wrap(paragraphs[paragraphIndex], wrapWidth));
            MinecraftMenuText label = MinecraftMenuWidgets.Label(content, "Paragraph " + paragraphIndex,
                new Rect(0f, 0f, wrapWidth, lines.Count * 9f), string.Join("\n", lines.ToArray()), TextAnchor.UpperLeft);
            LayoutElement layoutElement = label.gameObject.AddComponent<LayoutElement>();
            layoutElement.preferredHeight = lines.Count * 9f + 8f;
        }

        scroller.viewport = viewport;
        scroller.content = content;

        RectTransform scrollBar = MinecraftMenuWidgets.Rect(viewportRect, "Scrollbar",
            new Rect(viewportWidth - 6f, 0f, 6f, viewportHeight));
        scrollBar.gameObject.AddComponent<Image>().color = Color.black;
        Scrollbar bar = scrollBar.gameObject.AddComponent<Scrollbar>();
        bar.direction = Scrollbar.Direction.BottomToTop;
        RectTransform handle = MinecraftMenuWidgets.Rect(scrollBar, "Thumb", new Rect(0f, 0f, 6f, 20f));
        handle.pivot = new Vector2(.5f, .5f);
        handle.sizeDelta = Vector2.zero;
        Image handleImage = handle.gameObject.AddComponent<Image>();
        handleImage.color = new Color32(128, 128, 128, 255);
        bar.handleRect = handle;
        bar.targetGraphic = handleImage;
        scroller.verticalScrollbar = bar;
        scroller.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        optionsScroller = scroller;
        scrollPage = page;
        // The layout group and size fitter only compute content height during a canvas update;
        // forcing it here means the restored scroll position and the scrollbar visibility check
        // below see the real height rather than 0.
        Canvas.ForceUpdateCanvases();
        scroller.Rebuild(CanvasUpdate.PreRender);
        // Restores this page's saved position, or starts at the top (1) on a first visit.
        scroller.verticalNormalizedPosition = scrollPositions.TryGetValue(page, out float stored) ? stored : 1f;
        // The scrollbar is shown only when the content is taller than the viewport by more than
        // 0.1, which absorbs float rounding.
        scrollBar.gameObject.SetActive(content.rect.height > viewport.rect.height + .1f);

        Button("Back", new Rect(width / 2f - 100f, height - 27f, 200f, 20f), () => Show(back));
    }

    /// <summary>
    /// Game setup screen. Every toggle writes the session selection and rebuilds in place, so
    /// labels update without a Show and without saving. Hardcore disables the game-mode and
    /// difficulty buttons and replaces the cheats toggle with a note.
    /// </summary>
    private void Modes()
    {
        Header("Select Game Mode");
        // The block is centred vertically but never starts above 32; with height 360 it starts at
        // 80.
        float y = Mathf.Max(32f, Mathf.Floor(height / 2f) - 100f);
        Button("Story Mode", new Rect(width / 2f - 100f, y, 200f, 20f), () => StartSchool(false));
        Text("Collect all 7 notebooks and escape.", new Rect(0f, y + 23f, width, 10f),
            TextAnchor.MiddleCenter, new Color(.63f, .63f, .63f));
        Button("Endless Mode", new Rect(width / 2f - 100f, y + 39f, 200f, 20f), () => StartSchool(true));
        Text("Collect as many notebooks as you can.", new Rect(0f, y + 62f, width, 10f),
            TextAnchor.MiddleCenter, new Color(.63f, .63f, .63f));

        bool hardcore = MinecraftSessionOptions.SelectedHardcore;
        Button("Hardcore: " + OnOff(hardcore), new Rect(width / 2f - 150f, y + 78f, 300f, 20f),
            () => { MinecraftSessionOptions.SelectedHardcore = !MinecraftSessionOptions.SelectedHardcore; Rebuild(); }, true);
        // Cycles through the mode list; if the current mode is not in the list, IndexOf returns -1
        // and the next value is the first entry.
        Button("Game Mode: " + (hardcore ? "Hardcore" : GameModeName()), new Rect(width / 2f - 154f, y + 102f, 150f, 20f),
            () => { string[] values = MinecraftSessionOptions.GameModes; int index = Array.IndexOf(values, MinecraftSessionOptions.SelectedGameMode);
                MinecraftSessionOptions.SelectedGameMode = values[(index + 1) % values.Length]; Rebuild(); }, !hardcore);
        if (!hardcore)
        {
            Button("Allow Cheats: " + OnOff(MinecraftSessionOptions.SelectedAllowCheats), new Rect(width / 2f + 4f, y + 102f, 150f, 20f),
                () => { MinecraftSessionOptions.SelectedAllowCheats = !MinecraftSessionOptions.SelectedAllowCheats; Rebuild(); }, true);
        }
        else
        {
            Text("One life. No respawning.", new Rect(width / 2f + 4f, y + 102f, 150f, 20f),
                TextAnchor.MiddleCenter, new Color(.63f, .63f, .63f));
        }
        // Difficulty cycles through four values by taking the next integer modulo 4, so the fourth
        // wraps back to the first.
        Button("Difficulty: " + MinecraftSessionOptions.SelectedDifficulty + (hardcore ? " (Locked)" : ""), new Rect(width / 2f - 154f, y + 126f, 150f, 20f),
            () => { MinecraftSessionOptions.SelectedDifficulty = (MinecraftPlayerStats.Difficulty)(((int)MinecraftSessionOptions.SelectedDifficulty + 1) % 4); Rebuild(); }, !hardcore);
        Button("Game Rules...", new Rect(width / 2f + 4f, y + 126f, 150f, 20f), () => Show(Page.WorldRules), true);
        Button("Starter Chest: " + OnOff(MinecraftSessionOptions.SelectedStarterChest), new Rect(width / 2f - 150f, y + 150f, 300f, 20f),
            () => { MinecraftSessionOptions.SelectedStarterChest = !MinecraftSessionOptions.SelectedStarterChest; Rebuild(); });
        Button("Back", new Rect(width / 2f - 100f, height - 27f, 200f, 20f), () => Show(Page.Title));
    }

    /// <summary>
    /// Capitalizes only the first character of the selected mode for display.
    /// </summary>
    private string GameModeName()
    {
        string value = MinecraftSessionOptions.SelectedGameMode;
        return char.ToUpperInvariant(value[0]) + value.Substring(1);
    }

    private static string OnOff(bool value)
    {
        return value ? "ON" : "OFF";
    }

    /// <summary>
    /// Lists every session game rule in ordinal name order so rows keep a fixed order. Boolean
    /// rules become one toggle button; integer rules become a label, a number field and a Reset
    /// button laid out at fixed x positions within a 300-wide row.
    /// </summary>
    private void WorldRules()
    {
        Header("Game Rules");
        Text("Applies to the next Story or Endless game.", new Rect(0f, 28f, width, 12f),
            TextAnchor.MiddleCenter, new Color(.63f, .63f, .63f));
        List<string> names = new List<string>(MinecraftSessionOptions.GameRuleKeys);
        names.Sort(StringComparer.Ordinal);
        List<Action<Transform, Rect>> cells = new List<Action<Transform, Rect>>();
        foreach (string name in names)
        {
            string id = name;
            string label = RuleLabel(id);
            if (!MinecraftCommandRules.IsInteger(id))
            {
                cells.Add((parent, rect) => MinecraftMenuWidgets.Button(parent, id, rect, label + ": " + OnOff(MinecraftSessionOptions.GetSelectedRuleBool(id)), () =>
                {
                    MinecraftSessionOptions.SetSelectedRuleBool(id, !MinecraftSessionOptions.GetSelectedRuleBool(id));
                    Rebuild();
                }));
                continue;
            }
            cells.Add((parent, rect) =>
            {
                MinecraftMenuText labelText = MinecraftMenuWidgets.Label(parent, id + " label", new Rect(0f, 0f, 182f, 20f), label, TextAnchor.MiddleLeft);
                labelText.ScrollOverflow = true;
                labelText.gameObject.AddComponent<RectMask2D>();
                // The field writes its value straight into the session selection without a
                // Rebuild, so focus stays in the field while typing.
                MinecraftMenuIntegerField.Create(parent, id, new Rect(186f, 0f, 72f, 20f),
                    MinecraftSessionOptions.GetSelectedRuleInt(id), MinecraftSessionOptions.RuleMinimum(id), value => MinecraftSessionOptions.SetSelectedRuleInt(id, value));
                MinecraftMenuWidgets.Button(parent, id + " reset", new Rect(264f, 0f, 36f, 20f), "Reset", () =>
                {
                    // The default is stored as text and parsed with the invariant culture,
                    // independent of the machine's locale.
                    MinecraftSessionOptions.SetSelectedRuleInt(id, int.Parse(MinecraftSessionOptions.GetDefaultRuleValue(id), CultureInfo.InvariantCulture));
                    Rebuild();
                });
            });
        }
        // The rules are passed as the full-width list, so each rule gets its own 300-wide row
        // instead of being paired into columns.
        SettingsGrid(new List<Action<Transform, Rect>>(), cells, 46f);
        Button("Reset All", new Rect(width / 2f - 154f, height - 27f, 150f, 20f), () => { MinecraftSessionOptions.ResetSelectedRules(); Rebuild(); });
        Button("Done", new Rect(width / 2f + 4f, height - 27f, 150f, 20f), () => Show(Page.Modes));
    }

    /// <summary>
    /// Turns an underscore id into spaced words with each first letter upper-cased: keep_inventory
    /// becomes Keep Inventory.
    /// </summary>
    private static string RuleLabel(string id)
    {
        string[] words = id.Split('_');
        for (int i = 0; i < words.Length; i++)
            if (words[i].Length > 0) words[i] = char.ToUpperInvariant(words[i][0]) + words[i].Substring(1);
        return string.Join(" ", words);
    }

    /// <summary>
    /// Pause root. Both actions go through pauseOwner and do nothing if it is missing; Quit saves
    /// options first.
    /// </summary>
    private void PauseRoot()
    {
        Header("Game Menu");
        float y = height / 2f - 48f;
        Button("Back to Game", new Rect(width / 2f - 100f, y, 200f, 20f), () =>
        {
            if (pauseOwner != null) pauseOwner.UnpauseGame();
        });
        Button("Options...", new Rect(width / 2f - 100f, y + 28f, 200f, 20f), () => Show(Page.Options));
        Button("Quit to Title", new Rect(width / 2f - 100f, y + 64f, 200f, 20f), () =>
        {
            SaveSettings();
            if (pauseOwner != null) pauseOwner.ExitGame();
        });
    }

    /// <summary>
    /// Options hub: an FOV slider and reset button on top, then ten buttons in two columns centred
    /// in the space above Done.
    /// </summary>
    private void Options()
    {
        Header("Options");
        Fov(new Rect(width / 2f - 154f, 32f, 150f, 20f));
        Button("Reset Settings...", new Rect(width / 2f + 4f, 32f, 150f, 20f),
            () => Show(Page.ResetConfirm));

        string[] names = {
            "Skin Customization...", "Music & Sounds...", "Video Settings...", "Controls...",
            "Language...", "Chat Settings...", "Resource Packs...", "Accessibility Settings...",
            "Telemetry Data...", "Credits & Attribution..."
        };
        // With height 360 the block's top is floor((61 + 360 - 33 - 116) / 2) = 136, and rows step
        // by 24.
        float top = Mathf.Floor((61f + height - 33f - 116f) / 2f);
        for (int i = 0; i < names.Length; i++)
        {
            int index = i;
            // Only these six entries open a page; the rest are drawn disabled.
            bool enabled = i == 1 || i == 2
                || i == 3 || i == 4 || i == 7 || i == 9;
            Button(names[i], new Rect(width / 2f - 154f + i % 2 * 158, top + i / 2 * 24, 150f, 20f),
                () => {
                    returnPage = Page.Options;
                    // Indices map to pages; any enabled index not named, here 7, falls to
                    // Accessibility.
                    Show(index == 1 ? Page.Sounds : index == 2 ? Page.Video : index == 3 ? Page.Controls : index == 4 ? Page.Language : index == 9 ? Page.Credits : Page.Accessibility);
                }, enabled);
        }
        Done(pauseContext ? Page.PauseRoot : Page.Title);
    }

    /// <summary>
    /// Maps FOV 30 to 110 onto the slider's 0 to 1. The step of 5/400 equals one degree across the
    /// 80-degree span, and 70 and 110 get special labels.
    /// </summary>
    private void Fov(Rect rect)
    {
        MinecraftMenuWidgets.Slider(generated, "FOV", rect, (MinecraftOptions.FieldOfView - 30f) / 80f,
            v => MinecraftOptions.FieldOfView = Mathf.Round(30f + v * 80f),
            v => { int value = Mathf.RoundToInt(30f + v * 80f); return "FOV: " + (value == 70 ? "Normal" : value == 110 ? "Quake Pro" : value.ToString()); }).Step = 5f / 400f;
    }

    /// <summary>
    /// Sensitivity is stored as 0 to 1 and shown doubled, so 0.5 reads 100%; the two ends get
    /// special labels.
    /// </summary>
    private void Sensitivity(Rect rect)
    {
        MinecraftMenuWidgets.Slider(generated, "Sensitivity", rect, MinecraftOptions.Sensitivity,
            v => MinecraftOptions.Sensitivity = v,
            v => "Sensitivity: " + (v <= 0f ? "Yawn!" : v >= 1f ? "HYPERSPEED!!!" : Mathf.RoundToInt(v * 200f) + "%"));
    }

    // ControlsScreen.
    private void Controls()
    {
        Header("Controls");
        Button("Mouse Settings...", new Rect(width / 2f - 154f, 42f, 150f, 20f), () => Show(Page.Mouse));
        Button("Key Binds...", new Rect(width / 2f + 4f, 42f, 150f, 20f),
            () => { keyReturnPage = Page.Controls; Show(Page.Keys); });
        Button("Sneak: " + (MinecraftControlOptions.ToggleSneak ? "Toggle" : "Hold"), new Rect(width / 2f - 154f, 66f, 150f, 20f),
            () => { MinecraftControlOptions.ToggleSneak = !MinecraftControlOptions.ToggleSneak; Rebuild(); });
        Button("Sprint: " + (MinecraftControlOptions.ToggleSprint ? "Toggle" : "Hold"), new Rect(width / 2f + 4f, 66f, 150f, 20f),
            () => { MinecraftControlOptions.ToggleSprint = !MinecraftControlOptions.ToggleSprint; Rebuild(); });
        Done(Page.Options);
    }

    // MouseOptionsScreen.
    private void MouseOptions()
    {
        Header("Mouse Settings");
        Sensitivity(new Rect(width / 2f - 154f, 42f, 150f, 20f));
        Button("Invert Mouse: " + OnOff(MinecraftControlOptions.InvertMouse), new Rect(width / 2f + 4f, 42f, 150f, 20f),
            () => { MinecraftControlOptions.InvertMouse = !MinecraftControlOptions.InvertMouse; Rebuild(); });
        // Scroll sensitivity covers 0.1 to 2.0; slider 0.5 gives 1.05, shown as 105%.
        MinecraftMenuWidgets.Slider(generated, "Scroll Sensitivity", new Rect(width / 2f - 154f, 66f, 150f, 20f), (MinecraftControlOptions.WheelSensitivity - .1f) / 1.9f,
            v => MinecraftControlOptions.WheelSensitivity = .1f + v * 1.9f, v => "Scroll: " + Mathf.RoundToInt((.1f + v * 1.9f) * 100f) + "%");
        // Restores sensitivity 0.5, invert off and scroll 1.0 in one step.
        Button("Reset Mouse", new Rect(width / 2f + 4f, 66f, 150f, 20f), () => { MinecraftOptions.Sensitivity = .5f; MinecraftControlOptions.InvertMouse = false;
            MinecraftControlOptions.WheelSensitivity = 1f; Rebuild(); });
        Done(Page.Controls);
    }

    /// <summary>
    /// Builds the video settings as a list of cell builders laid out two per row by SettingsGrid.
    /// Sliders store the mapped value on every change; buttons cycle or toggle and then rebuild,
    /// and some are disabled when the platform lacks support.
    /// </summary>
    private void VideoOptions()
    {
        Header("Video Settings");
        List<Action<Transform, Rect>> cells = new List<Action<Transform, Rect>>();
        cells.Add((p, r) => MinecraftMenuWidgets.Slider(p, "FOV", r, (MinecraftOptions.FieldOfView - 30f) / 80f,
            v => MinecraftOptions.FieldOfView = Mathf.Round(30f + v * 80f), v => "FOV: " + Mathf.RoundToInt(30f + v * 80f)));
        // Render distance maps the slider to 2 through 32, rounded to whole numbers.
        cells.Add((p, r) => MinecraftMenuWidgets.Slider(p, "Render Distance", r, (MinecraftVideoOptions.RenderDistance - 2) / 30f,
            v => MinecraftVideoOptions.RenderDistance = Mathf.RoundToInt(2f + v * 30f), v => "Render Distance: " + Mathf.RoundToInt(2f + v * 30f)));
        cells.Add((p, r) => MinecraftMenuWidgets.Button(p, "Fullscreen", r, "Fullscreen: " + OnOff(MinecraftVideoOptions.Fullscreen),
            () => { MinecraftVideoOptions.Fullscreen = !MinecraftVideoOptions.Fullscreen; Rebuild(); }));
        cells.Add((p, r) => MinecraftMenuWidgets.Button(p, "Resolution", r, "Resolution: " + MinecraftVideoOptions.ResolutionLabel,
            () => { MinecraftVideoOptions.CycleResolution(1); Rebuild(); }, MinecraftVideoOptions.ResolutionSupported));
        cells.Add((p, r) => MinecraftMenuWidgets.Button(p, "Fullscreen Mode", r,
            MinecraftVideoOptions.FullscreenMode == 0 ? "Fullscreen: Borderless" : "Fullscreen: Exclusive",
            () => { MinecraftVideoOptions.FullscreenMode = 1 - MinecraftVideoOptions.FullscreenMode; Rebuild(); },
            MinecraftVideoOptions.ResolutionSupported));
        cells.Add((p, r) => MinecraftMenuWidgets.Button(p, "VSync", r, "VSync: " + OnOff(MinecraftVideoOptions.VSync),
            () => { MinecraftVideoOptions.VSync = !MinecraftVideoOptions.VSync; Rebuild(); }, MinecraftVideoOptions.VSyncSupported));
        // Frame rate maps to 10 through 260 rounded to a multiple of 10 (slider 0.2 gives 60); at
        // the top end it stores 0 for unlimited, and a stored 0 puts the slider at its end.
        cells.Add((p, r) => MinecraftMenuWidgets.Slider(p, "Max Framerate", r,
            MinecraftVideoOptions.MaxFrameRate == 0 ? 1f : (MinecraftVideoOptions.MaxFrameRate - 10) / 250f,
            v => MinecraftVideoOptions.MaxFrameRate = v >= .999f ? 0 : Mathf.RoundToInt((10f + v * 250f) / 10f) * 10,
            v => v >= .999f ? "Max Framerate: Unlimited" : "Max Framerate: " + Mathf.RoundToInt((10f + v * 250f) / 10f) * 10));
        cells.Add((p, r) => MinecraftMenuWidgets.Slider(p, "Brightness", r, MinecraftVideoOptions.Brightness,
            v => MinecraftVideoOptions.Brightness = v, v => "Brightness: " + (v <= 0f ? "Moody" : v >= 1f ? "Bright" : Mathf.RoundToInt(v * 100f) + "%")));
        cells.Add((p, r) => MinecraftMenuWidgets.Button(p, "Graphics", r,
            "Graphics: " + (MinecraftVideoOptions.Graphics == 0 ? "Fast" : "Fancy"),
            () => { MinecraftVideoOptions.Graphics = 1 - MinecraftVideoOptions.Graphics; Rebuild(); }));
        cells.Add((p, r) => MinecraftMenuWidgets.Button(p, "Shadows", r,
            "Realtime Shadows: " + OnOff(MinecraftVideoOptions.Shadows),
            () => { MinecraftVideoOptions.Shadows = !MinecraftVideoOptions.Shadows; Rebuild(); }));
        // Cycles 0 to 4, where 0 is Auto. This cell does not call Rebuild itself; ScaleChanged,
        // subscribed in OnEnable, is the path that rebuilds at a new scale.
        cells.Add((p, r) => MinecraftMenuWidgets.Button(p, "GUI Scale", r,
            "GUI Scale: " + (MinecraftVideoOptions.GuiScale == 0 ? "Auto" : MinecraftVideoOptions.GuiScale.ToString()),
            () => MinecraftVideoOptions.GuiScale = (MinecraftVideoOptions.GuiScale + 1) % 5));
        // Particles is used as an index into three labels, so it must stay within 0 to 2, which
        // the modulo on each click keeps.
        cells.Add((p, r) => MinecraftMenuWidgets.Button(p, "Particles", r,
            "Particles: " + new[] { "All", "Decreased", "Minimal" }[MinecraftVideoOptions.Particles],
            () => { MinecraftVideoOptions.Particles = (MinecraftVideoOptions.Particles + 1) % 3; Rebuild(); }));
        // Entity distance maps to 0.5 through 5.0; slider 0.5 gives 2.75, shown as 275%.
        cells.Add((p, r) => MinecraftMenuWidgets.Slider(p, "Entity Distance", r,
            (MinecraftVideoOptions.EntityDistance - .5f) / 4.5f,
            v => MinecraftVideoOptions.EntityDistance = .5f + v * 4.5f,
            v => "Entity Distance: " + Mathf.RoundToInt((.5f + v * 4.5f) * 100f) + "%"));
        cells.Add((p, r) => MinecraftMenuWidgets.Button(p, "View Bobbing", r,
            "View Bobbing: " + OnOff(MinecraftVideoOptions.ViewBobbing),
            () => { MinecraftVideoOptions.ViewBobbing = !MinecraftVideoOptions.ViewBobbing; Rebuild(); }));
        cells.Add((p, r) => MinecraftMenuWidgets.Slider(p, "FOV Effects", r, MinecraftVideoOptions.FovEffects,
            v => MinecraftVideoOptions.FovEffects = v, v => "FOV Effects: " + Mathf.RoundToInt(v * 100f) + "%"));
        cells.Add((p, r) => MinecraftMenuWidgets.Slider(p, "Damage Tilt", r, MinecraftVideoOptions.DamageTilt,
            v => MinecraftVideoOptions.DamageTilt = v, v => "Damage Tilt: " + Mathf.RoundToInt(v * 100f) + "%"));
        // Cycles off, 2x, 4x, 8x; a stored value not in the list gives IndexOf -1, so the next
        // value is off.
        cells.Add((p, r) => MinecraftMenuWidgets.Button(p, "Anti-Aliasing", r,
            "Anti-Aliasing: " + (MinecraftVideoOptions.AntiAliasing == 0 ? "OFF" : MinecraftVideoOptions.AntiAliasing + "x"),
            () => { int[] values = { 0, 2, 4, 8 }; MinecraftVideoOptions.AntiAliasing = values[(Array.IndexOf(values, MinecraftVideoOptions.AntiAliasing) + 1) % values.Length]; Rebuild(); }));
        cells.Add((p, r) => MinecraftMenuWidgets.Button(p, "Reset Video", r, "Reset Video Settings", () =>
        {
            MinecraftVideoOptions.Reset();
            Rebuild();
        }));
        SettingsGrid(cells, null, 48f);
        Done(Page.Options);
    }

    /// <summary>
    /// Master volume sits alone above the grid; the other categories are paired with their labels
    /// by index, so both arrays must keep the same length and order.
    /// </summary>
    private void SoundOptions()
    {
        Header("Music & Sound Options");
        VolumeSlider(generated, new Rect(width / 2f - 154f, 32f, 300f, 20f), MinecraftSoundOptions.Category.Master, "Master Volume");
        List<Action<Transform, Rect>> cells = new List<Action<Transform, Rect>>();
        MinecraftSoundOptions.Category[] categories = {
            MinecraftSoundOptions.Category.Music, MinecraftSoundOptions.Category.Records,
            MinecraftSoundOptions.Category.Weather, MinecraftSoundOptions.Category.Blocks,
            MinecraftSoundOptions.Category.Hostile, MinecraftSoundOptions.Category.Friendly,
            MinecraftSoundOptions.Category.Players, MinecraftSoundOptions.Category.Ambient,
            MinecraftSoundOptions.Category.Voice, MinecraftSoundOptions.Category.UI
        };
        string[] labels = {
            "Music", "Jukebox / Note Blocks", "Weather", "Blocks", "Hostile Creatures",
            "Friendly Creatures", "Players", "Ambient / Environment", "School / Voice", "Interface"
        };
        for (int i = 0; i < categories.Length; i++)
        {
            MinecraftSoundOptions.Category category = categories[i];
            string label = labels[i];
            cells.Add((p, r) => VolumeSlider(p, r, category, label));
        }
        List<Action<Transform, Rect>> full = new List<Action<Transform, Rect>>
        {
            (p, r) => MinecraftMenuWidgets.Button(p, "Mute on Lost Focus", r, "Mute on Lost Focus: " + OnOff(MinecraftSoundOptions.MuteOnLostFocus),
                () => { MinecraftSoundOptions.MuteOnLostFocus = !MinecraftSoundOptions.MuteOnLostFocus; Rebuild(); }),
            (p, r) => MinecraftMenuWidgets.Button(p, "Reset Volumes", r, "Reset Sound Settings", () => { MinecraftSoundOptions.Reset(); Rebuild(); })
        };
        SettingsGrid(cells, full, 58f);
        Done(Page.Options);
    }

    /// <summary>
    /// Volume slider bound to one category; values at or below 0.0001 read OFF.
    /// </summary>
    private void VolumeSlider(Transform parent, Rect rect, MinecraftSoundOptions.Category category, string name)
    {
        MinecraftMenuWidgets.Slider(parent, name, rect, MinecraftSoundOptions.GetVolume(category),
            v => MinecraftSoundOptions.SetVolume(category, v),
            v => name + ": " + (v <= .0001f ? "OFF" : Mathf.RoundToInt(v * 100f) + "%"));
    }

    /// <summary>
    /// Builds a scrolling list 308 wide: 300 of content, a 2-unit gap and a 6-unit scrollbar. Cells
    /// are placed two per row at x 0 and 154, each 146 wide; an odd last cell sits alone.
    /// Full-width cells follow, each on its own 300-wide row.
    /// </summary>
    private void SettingsGrid(List<Action<Transform, Rect>> cells, List<Action<Transform, Rect>> full, float top)
    {
        RectTransform viewportRect = MinecraftMenuWidgets.Rect(generated, "Settings list",
            new Rect(width / 2f - 154f, top, 308f, Mathf.Max(30f, height - top - 33f)));
        ScrollRect scroller = viewportRect.gameObject.AddComponent<ScrollRect>();
        scroller.horizontal = false;
        scroller.vertical = true;
        scroller.movementType = ScrollRect.MovementType.Clamped;
        scroller.scrollSensitivity = 20f;
        // The list height is everything below top except 33 units for the Done row, but never
        // under 30.
        RectTransform viewport = MinecraftMenuWidgets.Rect(viewportRect, "Viewport", new Rect(0f, 0f, 300f, Mathf.Max(30f, height - top - 33f)));
        viewport.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, .15f);
        viewport.gameObject.AddComponent<Mask>().showMaskGraphic = true;
        RectTransform content = MinecraftMenuWidgets.Rect(viewport, "Content", new Rect(0f, 0f, 300f, 0f));
        VerticalLayoutGroup layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 4f;
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        for (int i = 0; i < cells.Count; i += 2)
        {
            RectTransform row = SettingsRow(content, "Options " + i);
            cells[i](row, new Rect(0f, 0f, 146f, 20f));
            if (i + 1 < cells.Count)
                cells[i + 1](row, new Rect(154f, 0f, 146f, 20f));
        }
        if (full != null)
            foreach (Action<Transform, Rect> cell in full)
                cell(SettingsRow(content, "Wide option"), new Rect(0f, 0f, 300f, 20f));
        scroller.content = content;
        scroller.viewport = viewport;
        RectTransform scrollBar = MinecraftMenuWidgets.Rect(viewportRect, "Scrollbar", new Rect(302f, 0f, 6f, Mathf.Max(30f, height - top - 33f)));
        scrollBar.gameObject.AddComponent<Image>().color = Color.black;
        Scrollbar bar = scrollBar.gameObject.AddComponent<Scrollbar>();
        bar.direction = Scrollbar.Direction.BottomToTop;
        RectTransform handle = MinecraftMenuWidgets.Rect(scrollBar, "Thumb", new Rect(0f, 0f, 6f, 20f));
        handle.pivot = new Vector2(.5f, .5f);
        handle.sizeDelta = Vector2.zero;
        Image handleImage = handle.gameObject.AddComponent<Image>();
        handleImage.color = new Color32(128, 128, 128, 255);
        bar.handleRect = handle;
        bar.targetGraphic = handleImage;
        // Scrollbar visibility is left to AutoHide.
        scroller.verticalScrollbar = bar;
        scroller.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        optionsScroller = scroller;
        scrollPage = page;
        Canvas.ForceUpdateCanvases();
        // Layout is forced first so the content has its real height before the saved position, or
        // the top on a first visit, is applied.
        scroller.verticalNormalizedPosition = scrollPositions.TryGetValue(page, out float stored) ? stored : 1f;
    }

    /// <summary>
    /// A fixed preferred height of 20 with the grid's spacing of 4 gives a 24-unit row pitch.
    /// </summary>
    private static RectTransform SettingsRow(RectTransform content, string name)
    {
        RectTransform row = MinecraftMenuWidgets.Rect(content, name, new Rect(0f, 0f, 300f, 20f));
        LayoutElement layoutElement = row.gameObject.AddComponent<LayoutElement>();
        layoutElement.preferredHeight = 20f;
        return row;
    }

    /// <summary>
    /// Confirmation page; only Reset changes anything, and both buttons return to Options, where
    /// Show saves.
    /// </summary>
    private void ResetConfirm()
    {
        Header("Reset all client settings?");
        Text("Video, sound, mouse and key binds will be reset.", new Rect(0f, height / 2f - 40f, width, 12f));
        Button("Reset", new Rect(width / 2f - 154f, height / 2f, 150f, 20f), () => { MinecraftOptions.ResetAll(); Show(Page.Options); });
        Button("Cancel", new Rect(width / 2f + 4f, height / 2f, 150f, 20f), () => Show(Page.Options));
    }

    // AccessibilityScreen.
    private void Accessibility()
    {
        Header("Accessibility Settings");
        Fov(new Rect(width / 2f - 154f, 42f, 150f, 20f));
        Sensitivity(new Rect(width / 2f + 4f, 42f, 150f, 20f));
        MinecraftMenuWidgets.Slider(generated, "FOV Effects", new Rect(width / 2f - 154f, 66f, 150f, 20f), MinecraftVideoOptions.FovEffects,
            v => MinecraftVideoOptions.FovEffects = v, v => "FOV Effects: " + Mathf.RoundToInt(v * 100f) + "%");
        MinecraftMenuWidgets.Slider(generated, "Damage Tilt", new Rect(width / 2f + 4f, 66f, 150f, 20f), MinecraftVideoOptions.DamageTilt,
            v => MinecraftVideoOptions.DamageTilt = v, v => "Damage Tilt: " + Mathf.RoundToInt(v * 100f) + "%");
        Button("Key Binds...", new Rect(width / 2f - 100f, 98f, 200f, 20f), () => { keyReturnPage = Page.Accessibility; Show(Page.Keys); });
        Done(returnPage);
    }

    /// <summary>
    /// A single language entry whose button has no action.
    /// </summary>
    private void Language()
    {
        Header("Language");
        Button("English (US)", new Rect(width / 2f - 150f, 42f, 300f, 20f), () => { });
        Done(returnPage);
    }

    /// <summary>
    /// Key-binding list. A heading row is inserted whenever the category differs from the previous
    /// binding's, so bindings of one category must be adjacent to share one heading. Bind and reset
    /// buttons are stored by id for RefreshBindings, and the scrollbar sits just right of the
    /// 288-unit-wide rows centred on the screen.
    /// </summary>
    private void KeyOptions()
    {
        Header("Key Binds");
        RectTransform viewportRect = MinecraftMenuWidgets.Rect(generated, "Key binds list", new Rect(0f, 32f, width, height - 65f));
        ScrollRect scroller = viewportRect.gameObject.AddComponent<ScrollRect>();
        scroller.horizontal = false;
        scroller.vertical = true;
        scroller.movementType = ScrollRect.MovementType.Clamped;
        scroller.scrollSensitivity = 20f;
        RectTransform viewport = MinecraftMenuWidgets.Rect(viewportRect, "Viewport", new Rect(0f, 0f, width, height - 65f));
        viewport.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 112f / 255f);
        viewport.gameObject.AddComponent<Mask>().showMaskGraphic = true;
        RectTransform content = MinecraftMenuWidgets.Rect(viewport, "Content", new Rect(0f, 0f, width, 0f));
        VerticalLayoutGroup layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandHeight = false;
        layout.childForceExpandWidth = true;
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        scroller.viewport = viewport;
        scroller.content = content;
        RectTransform scrollBar = MinecraftMenuWidgets.Rect(viewportRect, "Scrollbar", new Rect(width / 2f + 156f, 0f, 6f, height - 65f));
        scrollBar.gameObject.AddComponent<Image>().color = Color.black;
        Scrollbar bar = scrollBar.gameObject.AddComponent<Scrollbar>();
        bar.direction = Scrollbar.Direction.BottomToTop;
        RectTransform handle = MinecraftMenuWidgets.Rect(scrollBar, "Thumb", new Rect(0f, 0f, 6f, 20f));
        handle.pivot = new Vector2(.5f, .5f);
        handle.sizeDelta = Vector2.zero;
        Image handleImage = handle.gameObject.AddComponent<Image>();
        handleImage.color = new Color32(128, 128, 128, 255);
        bar.handleRect = handle;
        bar.targetGraphic = handleImage;
        scroller.verticalScrollbar = bar;
        scroller.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

        string lastCategory = null;
        foreach (MinecraftOptions.Binding binding in MinecraftOptions.Bindings)
        {
            if (lastCategory != binding.category)
            {
                lastCategory = binding.category;
                RectTransform heading = KeyRow(content, lastCategory);
                MinecraftMenuWidgets.Label(heading, "Category", new Rect(0f, 0f, width, 20f), lastCategory);
            }
            RectTransform row = KeyRow(content, binding.id);
            float x = width / 2f - 155f;
            MinecraftMenuWidgets.Label(row, "Action", new Rect(x, 0f, 158f, 20f), binding.label, TextAnchor.MiddleLeft);
            string id = binding.id;
            bindButtons[id] = MinecraftMenuWidgets.Button(row, "Key", new Rect(x + 159f, 0f, 75f, 20f), "", () => BeginBinding(id));
            // Resetting one binding saves at once; Reset All below relies on the save made by the
            // next Show or by OnDisable.
            resetButtons[id] = MinecraftMenuWidgets.Button(row, "Reset", new Rect(x + 238f, 0f, 50f, 20f), "Reset", () =>
            {
                MinecraftOptions.ResetBinding(id);
                MinecraftOptions.Save();
                RefreshBindings();
            });
        }
        resetAllButton = Button("Reset All", new Rect(width / 2f - 154f, height - 27f, 150f, 20f), () =>
        {
            MinecraftOptions.ResetBindings();
            RefreshBindings();
        });
        Button("Done", new Rect(width / 2f + 4f, height - 27f, 150f, 20f), () => Show(keyReturnPage));
        // Sets every key label and button state after all rows exist.
        RefreshBindings();
    }

    /// <summary>
    /// Row spans the content's current width, which KeyOptions created as the full screen width.
    /// </summary>
    private static RectTransform KeyRow(RectTransform content, string name)
    {
        RectTransform row = MinecraftMenuWidgets.Rect(content, name, new Rect(0f, 0f, content.rect.width, 20f));
        LayoutElement layoutElement = row.gameObject.AddComponent<LayoutElement>();
        layoutElement.preferredHeight = 20f;
        return row;
    }

    /// <summary>
    /// Enters capture for one binding. Recording the frame lets Update skip the click that started
    /// it, and the refresh shows the pending marker on the button.
    /// </summary>
    private void BeginBinding(string id)
    {
        pendingBinding = id;
        bindFrame = Time.frameCount;
        SetBindingCapture(true);
        RefreshBindings();
    }

    /// <summary>
    /// Enables Reset All only if some binding differs from its default, then relabels each bind
    /// button: the pending binding gets the §e prefix and arrow marks, a binding reported as
    /// conflicting gets the §c prefix, and each reset button is enabled only when its binding is
    /// not default.
    /// </summary>
    private void RefreshBindings()
    {
        bool anyCustom = false;
        foreach (MinecraftOptions.Binding binding in MinecraftOptions.Bindings)
            anyCustom |= !binding.IsDefault;
        if (resetAllButton != null)
            resetAllButton.interactable = anyCustom;

        foreach (MinecraftOptions.Binding binding in MinecraftOptions.Bindings)
        {
            Button button;
            if (!bindButtons.TryGetValue(binding.id, out button))
                continue;
            string label = MinecraftOptions.KeyName(binding.Key);
            if (pendingBinding == binding.id) label = "§e> " + label + " <";
            else if (MinecraftOptions.HasConflict(binding.id)) label = "§c" + label;
            MinecraftMenuWidgets.ButtonLabel(button).SetText(label);
            // Indexed directly because KeyOptions fills resetButtons and bindButtons with the same
            // ids together.
            resetButtons[binding.id].interactable = !binding.IsDefault;
        }
    }

    /// <summary>
    /// Claims or releases the static capture ownership. While capturing, the input module is
    /// disabled so keys pressed to bind cannot also activate the selected button. On release,
    /// selection is cleared and the module comes back later: ending on frame 100 sets
    /// resumeInputFrame to 101, and Update re-enables it on frame 102.
    /// </summary>
    private void SetBindingCapture(bool capture)
    {
        if (capture)
            bindingOwner = this;
        else if (bindingOwner == this)
        {
            bindingOwner = null;
            bindingInputFrame = Time.frameCount;
        }
        if (!Application.isPlaying || EventSystem.current == null)
            return;
        StandaloneInputModule inputModule = EventSystem.current.GetComponent<StandaloneInputModule>();
        if (capture)
        {
            resumeInput = false;
            if (inputModule != null)
                inputModule.enabled = false;
        }
        else
        {
            EventSystem.current.SetSelectedGameObject(null);
            resumeInput = true;
            resumeInputFrame = Time.frameCount + 1;
        }
    }

    /// <summary>
    /// Runs every frame, in edit mode too, for resize checks and splash animation; input handling
    /// below runs only in play mode and never while the startup loader blocks or is visible.
    /// </summary>
    private void Update()
    {
        if (Application.isPlaying && (MinecraftStartupLoading.IsBlocking || MinecraftStartupLoading.IsVisible))
            return;
        if (Screen.width != lastWidth || Screen.height != lastHeight)
            Rebuild();
        AnimateSplash();
        if (!Application.isPlaying)
            return;
        if (resumeInput && Time.frameCount > resumeInputFrame)
        {
            resumeInput = false;
            if (EventSystem.current != null)
            {
                StandaloneInputModule inputModule = EventSystem.current.GetComponent<StandaloneInputModule>();
                if (inputModule != null)
                    inputModule.enabled = true;
            }
        }
        // Capture mode: the first pressed key in KeyCode order becomes the binding, with Escape
        // clearing it to None. The method returns so the same Escape does not also navigate back.
        if (pendingBinding != null)
        {
            // Ignore the click that opened capture mode.
            if (Time.frameCount <= bindFrame)
                return;
            foreach (KeyCode key in keys)
            {
                if (key == KeyCode.None || !Input.GetKeyDown(key))
                    continue;
                MinecraftOptions.SetBinding(pendingBinding, key == KeyCode.Escape ? KeyCode.None : key);
                pendingBinding = null;
                MinecraftOptions.Save();
                SetBindingCapture(false);
                RefreshBindings();
                return;
            }
        }
        else if (Input.GetKeyDown(KeyCode.Escape) && page != Page.Title && page != Page.Loading && page != Page.PauseRoot)
        {
            Show(page == Page.Keys ? keyReturnPage : page == Page.Mouse ? Page.Controls
                : page == Page.WorldRules ? Page.Modes
                : page == Page.Controls || page == Page.Video || page == Page.Sounds || page == Page.ResetConfirm ? Page.Options
                : page == Page.Accessibility || page == Page.Language || page == Page.Credits ? returnPage : pauseContext ? Page.PauseRoot : Page.Title);
        }
        // Keyboard paging on the reading pages. A page step is the viewport height minus 12, at
        // least 12, converted to normalized units by dividing by the scrollable height: content
        // 500 and viewport 200 give 188/300, about 0.63, per press. Home jumps to the top (1) and
        // End to the bottom (0).
        if (page == Page.Story || page == Page.Credits)
        {
            if (optionsScroller != null)
            {
                float scrollable = Mathf.Max(0f, optionsScroller.content.rect.height - optionsScroller.viewport.rect.height);
                float page = Mathf.Max(12f, optionsScroller.viewport.rect.height - 12f);
                if (scrollable > 0f)
                {
                    if (Input.GetKeyDown(KeyCode.PageUp)) optionsScroller.verticalNormalizedPosition = Mathf.Clamp01(optionsScroller.verticalNormalizedPosition - page / scrollable);
                    if (Input.GetKeyDown(KeyCode.PageDown)) optionsScroller.verticalNormalizedPosition = Mathf.Clamp01(optionsScroller.verticalNormalizedPosition + page / scrollable);
                }
                if (Input.GetKeyDown(KeyCode.Home)) optionsScroller.verticalNormalizedPosition = 1f;
                if (Input.GetKeyDown(KeyCode.End)) optionsScroller.verticalNormalizedPosition = 0f;
            }
        }
        // Focus keys are ignored while a key is being captured.
        if (pendingBinding == null)
            KeyboardFocus();
    }

    // Provides deterministic Tab/arrow navigation without replacing the Button's pointer appearance.
    private void KeyboardFocus()
    {
        if (EventSystem.current == null || generated == null)
            return;
        bool tab = Input.GetKeyDown(KeyCode.Tab);
        bool arrow = Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.UpArrow);
        GameObject selected = EventSystem.current.currentSelectedGameObject;
        if (!tab && !(arrow && selected == null))
            return;

        List<Selectable> targets = new List<Selectable>();
        foreach (Selectable candidate in generated.GetComponentsInChildren<Selectable>())
            if (candidate.IsActive() && candidate.IsInteractable())
                targets.Add(candidate);
        if (targets.Count == 0)
            return;

        int current = targets.FindIndex(s => s.gameObject == selected);
        int direction = Input.GetKeyDown(KeyCode.UpArrow)
            || (tab && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))) ? -1 : 1;
        // With no current selection, forward starts at the first target and backward at the last;
        // otherwise it wraps, so Shift+Tab from index 0 of 5 gives (0 - 1 + 5) % 5 = 4.
        int next = current < 0 ? (direction > 0 ? 0 : targets.Count - 1) : (current + direction + targets.Count) % targets.Count;
        targets[next].Select();
        // If the new target is inside a scroll list, the content is shifted just enough to bring
        // it fully into view.
        ScrollRect scroll = targets[next].GetComponentInParent<ScrollRect>();
        if (scroll != null)
        {
            Canvas.ForceUpdateCanvases();
            // The bounds are in the viewport's local space; the checks treat its visible y range
            // as running from 0 at the top down to -height.
            Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(scroll.viewport, targets[next].transform);
            Vector2 anchored = scroll.content.anchoredPosition;
            if (bounds.max.y > 0f)
                anchored.y -= bounds.max.y;
            else if (bounds.min.y < -scroll.viewport.rect.height)
                anchored.y += (-scroll.viewport.rect.height) - bounds.min.y;
            scroll.content.anchoredPosition = anchored;
        }
    }

    /// <summary>
    /// Scales the splash with a pulse between 1.7 and 1.8, times a factor that shrinks longer text:
    /// a 68-unit-wide line gives 100/100 = 1, so scale 1.7 to 1.8. Real time is used so it still
    /// animates when timeScale is 0.
    /// </summary>
    private void AnimateSplash()
    {
        if (splash == null || splashLabel == null)
            return;
        // Minecraft dips twice during the sine cycle.
        double stretch = (Time.realtimeSinceStartupAsDouble % 1.0) * Math.PI * 2.0;
        float pulse = 1.8f - (float)Math.Abs(Math.Sin(stretch)) * .1f;
        float maximumSizeAllocation = 100f / (MinecraftGuiFont.Width(splashText) + 32f);
        splash.localScale = Vector3.one * (pulse * maximumSizeAllocation);
    }

    /// <summary>
    /// Plays the UI click. It does nothing in edit mode, creates a non-spatial AudioSource on first
    /// use, reapplies the UI volume category each time, and stays silent if the clip resource is
    /// missing.
    /// </summary>
    private void Click()
    {
        if (!Application.isPlaying) return;
        if (audioSource == null)
        {
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 0f;
            audioSource.dopplerLevel = 0f;
        }
        MinecraftSoundOptions.SetSource(audioSource, MinecraftSoundOptions.Category.UI);
        AudioClip clip = Resources.Load<AudioClip>("MinecraftMenu/click");
        if (clip != null)
            audioSource.PlayOneShot(clip);
    }

    /// <summary>
    /// Starts a game: saves options, queues the session launch, stops menu music and shows the
    /// Loading page before the load begins. The scene's StartButton handles the start when present;
    /// otherwise the mode is written to PlayerPrefs and the School scene loads asynchronously.
    /// </summary>
    private void StartSchool(bool isEndless)
    {
        if (!Application.isPlaying)
            return;
        SaveSettings();
        MinecraftSessionOptions.QueueLaunch();

        MinecraftMenuMusic music = GetComponent<MinecraftMenuMusic>();
        if (music != null)
            music.StopForGameplay();

        Show(Page.Loading);
        StartButton mode = isEndless ? endless : story;
        if (mode != null)
            mode.StartGame();
        else
        {
            PlayerPrefs.SetString("CurrentMode", isEndless ? "endless" : "story");
            SceneManager.LoadSceneAsync("School");
        }
    }

    /// <summary>
    /// Dim overlay with a centred loading line over the panorama.
    /// </summary>
    private void Loading()
    {
        Shade(new Rect(0f, 0f, width, height), new Color(0f, 0f, 0f, .65f));
        Text("Loading terrain...", new Rect(0f, height / 2f - 5f, width, 12f));
    }

    /// <summary>
    /// Options are saved before quitting; Application.Quit has no effect when running inside the
    /// editor.
    /// </summary>
    private void Quit()
    {
        SaveSettings();
        Application.Quit();
    }

    /// <summary>
    /// Screens the menu can show. Title has value 0, so a new instance starts on the title page;
    /// values also key the saved scroll positions.
    /// </summary>
    private enum Page
    {
        Title = 0,
        Modes = 1,
        WorldRules = 2,
        Options = 3,
        Controls = 4,
        Mouse = 5,
        Video = 6,
        Sounds = 7,
        Keys = 8,
        Language = 9,
        Accessibility = 10,
        ResetConfirm = 11,
        PauseRoot = 12,
        Loading = 13,
        Story = 14,
        Credits = 15
    }
}
