/*
 * Shows a full-screen loading overlay from before the first scene loads until the main menu's
 * resources have loaded, then hands input back to that menu. Boot creates one persistent instance
 * and waits for the first scene: any scene other than MainMenu removes the overlay, while MainMenu
 * starts LoadMenu. LoadMenu feeds actualProgress, which Update eases into the drawn bar; once
 * loading ends, Update runs a two-second fade and then switches Build to the disclaimer layout.
 * Dismiss destroys the overlay, and OnDestroy restores the menus' saved input state and starts
 * their music. Build redraws the whole layout whenever the screen size or GUI scale changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public sealed class MinecraftStartupLoading : MonoBehaviour
{
    /// <summary>
    /// Resources path of the logo asset; when it is missing, Build still draws the red background
    /// and the bar, but every picture is left without a texture and disabled.
    /// </summary>
    public const string LogoResource = "MinecraftMenu/Startup/logos";
    /// <summary>
    /// True from Boot until loading finishes, the first scene is not MainMenu, or the overlay is
    /// destroyed.
    /// </summary>
    public static bool IsBlocking { get; private set; }
    /// <summary>
    /// Stays true through the fade and the disclaimer, so it lasts longer than IsBlocking.
    /// </summary>
    public static bool IsVisible => instance != null;
    static MinecraftStartupLoading instance;
    /// <summary>
    /// Static so Boot runs at most once per play session and the disclaimer is offered only once.
    /// </summary>
    static bool booted, disclaimerShown;
    readonly List<ResourceRequest> requests = new();
    /// <summary>
    /// Holds each menu CanvasGroup's original flags so OnDestroy can restore them.
    /// </summary>
    readonly List<MenuInput> menuInputs = new();
    Canvas canvas;
    CanvasGroup fade, barFade;
    RectTransform content, fill;
    /// <summary>
    /// actualProgress comes from the loads, displayProgress is the eased value the bar draws, and
    /// barWidth is in GUI units.
    /// </summary>
    float actualProgress, displayProgress, barWidth;
    /// <summary>
    /// The values Build last used; Update compares them every frame to detect a resize.
    /// </summary>
    int screenWidth, screenHeight, guiScale;
    /// <summary>
    /// Negative while loading; otherwise the realtime at which loading finished, which starts the
    /// fade timeline.
    /// </summary>
    double finishedAt = -1;
    MinecraftStartupLogos logos;
    Material wordmarkMaterial;
    /// <summary>
    /// accepted is set only by Dismiss and, together with menuReady, decides whether OnDestroy
    /// starts the menu music.
    /// </summary>
    bool showingDisclaimer, menuReady, accepted;

    /// <summary>
    /// Clears the statics and the scene handler so that entering play mode without a domain reload
    /// starts fresh and does not subscribe the handler twice.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetRuntime()
    {
        IsBlocking = false;
        instance = null;
        booted = false;
        disclaimerShown = false;
        SceneManager.sceneLoaded -= InitialSceneLoaded;
    }

    /// <summary>
    /// Runs before the first scene loads; DontDestroyOnLoad keeps the overlay alive through that
    /// load.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        if (booted) return;
        booted = IsBlocking = true;
        var holder = new GameObject("Minecraft startup loading", typeof(RectTransform));
        DontDestroyOnLoad(holder);
        instance = holder.AddComponent<MinecraftStartupLoading>();
        instance.Build();
        SceneManager.sceneLoaded += InitialSceneLoaded;
    }

    static void InitialSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Unsubscribes first so that only the first scene load reaches this handler.
        SceneManager.sceneLoaded -= InitialSceneLoaded;
        // The overlay may already have been destroyed; the flag is still released.
        if (instance == null) { IsBlocking = false; return; }
        if (scene.name != "MainMenu")
        {
            IsBlocking = false;
            Destroy(instance.gameObject);
            return;
        }
        instance.StartCoroutine(instance.LoadMenu());
    }

    System.Collections.IEnumerator LoadMenu()
    {
        yield return null;
        var paths = new List<string> { "MinecraftMenu/baldcraft", "MinecraftMenu/csharp_edition",
            "MinecraftMenu/panorama_overlay", "MinecraftMenu/menu_background", "MinecraftMenu/button",
            "MinecraftMenu/button_highlighted", "MinecraftMenu/button_disabled", "MinecraftMenu/slider",
            "MinecraftMenu/slider_highlighted", "MinecraftMenu/slider_handle",
            "MinecraftMenu/slider_handle_highlighted", "MinecraftMenu/scroller",
            "MinecraftMenu/scroller_background", "MinecraftMenu/language", "MinecraftMenu/accessibility",
            "MinecraftMenu/friends", "MinecraftMenu/splashes", "MinecraftMenu/menu_music",
            "MinecraftMenu/click", "MinecraftUI/font", "MinecraftUI/ascii",
            "MinecraftUI/nonlatin_european", "MinecraftUI/accented" };
        for (int i = 0; i < 6; ++i) paths.Add("MinecraftMenu/panorama_" + i);
        // 23 listed paths plus 6 panoramas give 29 requests; only their progress is read here.
        foreach (var path in paths) requests.Add(Resources.LoadAsync(path));
        bool done = false;
        while (!done)
        {
            done = true;
            float progress = 0f;
            foreach (var request in requests)
            {
                progress += request.progress;
                // The loop ends only on the frame when every request reports isDone.
                done &= request.isDone;
            }
            // Loads fill 90% of the bar. Example: 29 requests each at 0.5 sum to 14.5, so 0.9 ×
            // 14.5 / 29 = 0.45; Max guards against dividing by zero.
            actualProgress = .9f * progress / Mathf.Max(1, requests.Count);
            yield return null;
        }
        IsBlocking = false;
        // Includes inactive menus but only those in the MainMenu scene; each one's CanvasGroup,
        // added if missing, has its state saved and its input turned off while the overlay is up,
        // and the menu is rebuilt now that its resources are loaded.
        foreach (var menu in FindObjectsOfType<MinecraftMainMenu>(true))
        {
            if (menu.gameObject.scene.name != "MainMenu") continue;
            var group = menu.GetComponent<CanvasGroup>();
            if (group == null) group = menu.gameObject.AddComponent<CanvasGroup>();
            menuInputs.Add(new MenuInput { group = group, interactable = group.interactable, raycasts = group.blocksRaycasts });
            group.interactable = group.blocksRaycasts = false;
            menu.Rebuild();
        }
        menuReady = true;
        actualProgress = 1;
        // Waits a frame before snapping the bar to full, so the fade timeline starts with a full
        // bar.
        yield return null;
        displayProgress = 1;
        UpdateBar();
        finishedAt = Time.realtimeSinceStartupAsDouble;
    }

    void Update()
    {
        if (!Application.isPlaying) return;
        // A change in resolution or GUI scale rebuilds the layout, including while the disclaimer
        // is showing.
        if (Screen.width != screenWidth || Screen.height != screenHeight ||
            MinecraftVideoOptions.GetGuiScale(Screen.width, Screen.height) != guiScale) Build();
        if (showingDisclaimer) return;
        if (finishedAt < 0)
        {
            // Each frame closes 5% of the gap; with displayProgress 0 and actualProgress 0.9 it
            // becomes 0.045, then about 0.088.
            displayProgress = Mathf.Clamp01(displayProgress * .95f + actualProgress * (1 - .95f));
            UpdateBar();
            return;
        }
        double elapsed = Time.realtimeSinceStartupAsDouble - finishedAt;
        // The bar fades over the first second; the whole overlay stays opaque until one second has
        // passed and fades over the next. At 1.5 s the bar alpha is 0 and the overlay alpha is
        // 0.5.
        barFade.alpha = 1f - Mathf.Clamp01((float)elapsed);
        fade.alpha = 1f - Mathf.Clamp01((float)elapsed - 1);
        if (elapsed >= 2)
        {
            // If the disclaimer was already shown this session, the overlay is removed; otherwise
            // Build switches to the disclaimer and resets the overlay alpha to 1.
            if (disclaimerShown)
            {
                Dismiss();
                return;
            }
            disclaimerShown = showingDisclaimer = true;
            Build();
        }
    }

    public void BuildPreview(float progress = .65f)
    {
        // Sets both values to the same clamped number so the bar shows it at once, without easing.
        displayProgress = actualProgress = Mathf.Clamp01(progress);
        Build();
        UpdateBar();
    }

    public void BuildDisclaimerPreview()
    {
        showingDisclaimer = true;
        Build();
    }

    /// <summary>
    /// Reuses or adds the Canvas, GraphicRaycaster and CanvasGroup on this object, then replaces
    /// the content tree. Layout is in GUI units: if the GUI scale is 4 at 1920×1080, content is
    /// 480×270.
    /// </summary>
    void Build()
    {
        if (logos == null) logos = Resources.Load<MinecraftStartupLogos>(LogoResource);
        canvas = GetComponent<Canvas>();
        if (canvas == null) canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 32000;
        canvas.pixelPerfect = false;
        if (GetComponent<GraphicRaycaster>() == null) gameObject.AddComponent<GraphicRaycaster>();
        fade = GetComponent<CanvasGroup>();
        if (fade == null) fade = gameObject.AddComponent<CanvasGroup>();
        screenWidth = Screen.width;
        screenHeight = Screen.height;
        guiScale = MinecraftVideoOptions.GetGuiScale(screenWidth, screenHeight);
        canvas.scaleFactor = guiScale;
        float width = (float)screenWidth / guiScale, height = (float)screenHeight / guiScale;
        if (content != null)
        {
            // Destroy is deferred to the end of the frame, so the old content is deactivated first
            // to keep both layouts from showing for that frame.
            content.gameObject.SetActive(false);
            if (Application.isPlaying) Destroy(content.gameObject);
            else DestroyImmediate(content.gameObject);
        }
        if (showingDisclaimer)
        {
            fade.alpha = 1;
            content = MinecraftStartupDisclaimer.Build(transform, width, height, Dismiss);
            return;
        }
        content = MinecraftMenuWidgets.Rect(transform, "Loading artwork", new Rect(0, 0, width, height));
        // This is the only raycast target, so it stops clicks from reaching anything under the
        // overlay.
        Solid(content, "Mojang red", new Rect(0, 0, width, height), new Color32(239, 50, 61, 255)).raycastTarget = true;
        // At 480×270: logoHeight = min(360, 270) × 0.25 = 67.5, logoWidth = 270, logoX = 105,
        // logoY = 101.25, logoGap = 8.775; barY = (int)224.775 = 224.
        float logoHeight = Mathf.Min(width * .75f, height) * .25f, logoWidth = logoHeight * 4, logoX = (width - logoWidth) * .5f, logoY = (height - logoHeight) * .5f, logoGap = Mathf.Min(10, logoHeight * .13f);
        int barY = (int)(height * .8325f);
        bool artwork = logos != null && logos.loadingArtwork != null;
        float studioY = logoY, wordmarkY = logoY + logoHeight, lockupWidth = logoWidth;
        if (artwork)
        {
            var loadingArt = logos.loadingArtwork;
            // Scales the artwork to fit inside the content while keeping its aspect ratio, then
            // centres it.
            float scale = Mathf.Min(width / loadingArt.width, height / loadingArt.height), imageWidth = loadingArt.width * scale, imageHeight = loadingArt.height * scale;
            var bounds = new Rect((width - imageWidth) * .5f, (height - imageHeight) * .5f, imageWidth, imageHeight);
            var artworkImage = Picture("ValleFen", bounds, loadingArt);
            if (logos.loadingWordmarkShader != null)
            {
                if (wordmarkMaterial == null)
                    wordmarkMaterial = new Material(logos.loadingWordmarkShader) { name = "Loading wordmark", hideFlags = HideFlags.HideAndDontSave };
                artworkImage.material = wordmarkMaterial;
            }
            // Both logo anchors sit at fixed fractions of the artwork's height, and the gap is 15%
            // of the distance between them, capped at 10.
            studioY = bounds.y + bounds.height * .418f;
            wordmarkY = bounds.y + bounds.height * .554f;
            lockupWidth = bounds.width;
            logoGap = Mathf.Min(10, (wordmarkY - studioY) * .15f);
        }
        else
        {
            // The same texture is drawn in two halves; the left shows the texture's upper half and
            // the right its lower half, each shifted slightly sideways in opposite directions.
            var mojangLeft = Picture("Mojang left", new Rect(logoX, logoY, logoWidth * .5f, logoHeight), logos != null ? logos.mojang : null);
            var mojangRight = Picture("Mojang right", new Rect(width * .5f, logoY, logoWidth * .5f, logoHeight), logos != null ? logos.mojang : null);
            mojangLeft.uvRect = new Rect(-1f / 1920, 0.5f, 1, 0.5f);
            mojangRight.uvRect = new Rect(1f / 1920, 0, 1, 0.5f);
        }
        if (logos != null)
        {
            // The studio logo ends at the gap before studioY; the second logo starts after
            // wordmarkY and may only grow until 10 units above the bar.
            FitLogo("LORVANO", logos.studio, artwork ? lockupWidth * .18f : logoHeight * 1.55f, Mathf.Max(1, studioY - logoGap - 8), width * .5f, studioY - logoGap, true);
            FitLogo("Decompile", logos.decompile, artwork ? lockupWidth * .22f : logoHeight * 1.65f, Mathf.Max(1, barY - 10 - (wordmarkY + logoGap)), width * .5f, wordmarkY + logoGap, false);
        }
        // The bar is 10 units tall, centred on barY, with an outline of four 1-unit strips that
        // leave its corners open, and a fill inset by 2 units.
        var bar = MinecraftMenuWidgets.Rect(content, "Resource progress", new Rect(logoX, barY - 5, logoWidth, 10));
        barFade = bar.gameObject.AddComponent<CanvasGroup>();
        barWidth = logoWidth;
        var white = Color.white;
        Solid(bar, "Top", new Rect(1, 0, logoWidth - 2, 1), white);
        Solid(bar, "Bottom", new Rect(1, 9, logoWidth - 2, 1), white);
        Solid(bar, "Left", new Rect(0, 1, 1, 8), white);
        Solid(bar, "Right", new Rect(logoWidth - 1, 1, 1, 8), white);
        fill = Solid(bar, "Loaded", new Rect(2, 2, 0, 6), white).rectTransform;
        UpdateBar();
    }

    void FitLogo(string name, Texture2D texture, float preferredWidth, float maxHeight, float center, float y, bool above)
    {
        if (texture == null) return;
        float aspect = (float)texture.width / texture.height;
        // Uses the preferred width unless the height limit is tighter. Example: aspect 4,
        // preferred 100, maxHeight 20 gives width 80 and height 20.
        float width = Mathf.Min(preferredWidth, maxHeight * aspect);
        float height = width / aspect;
        // With above, the rectangle ends at y; otherwise it starts at y.
        Picture(name, new Rect(center - width * .5f, above ? y - height : y, width, height), texture);
    }

    RawImage Picture(string name, Rect bounds, Texture texture)
    {
        // Parents to content, so it can only be called after Build has created the content
        // rectangle.
        var image = MinecraftMenuWidgets.Rect(content, name, bounds).gameObject.AddComponent<RawImage>();
        image.texture = texture;
        image.raycastTarget = false;
        image.enabled = texture != null;
        return image;
    }

    static Image Solid(Transform parent, string name, Rect bounds, Color color)
    {
        var image = MinecraftMenuWidgets.Rect(parent, name, bounds).gameObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return image;
    }

    void UpdateBar()
    {
        // Fill width is ceil((barWidth − 2) × progress) − 2, clamped to [0, barWidth − 4]. With
        // barWidth 270: 0 gives 0, 0.5 gives 132, 1 gives 266.
        if (fill != null) fill.sizeDelta = new(Mathf.Clamp(Mathf.Ceil((barWidth - 2) * displayProgress) - 2, 0, barWidth - 4), 6);
    }

    void Dismiss()
    {
        // Guards against the disclaimer callback and the timeline both destroying the overlay.
        if (accepted) return;
        accepted = true;
        // Clears the selection so that it does not point at the overlay objects being destroyed.
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        Destroy(gameObject);
    }

    void OnDestroy()
    {
        if (wordmarkMaterial != null)
        {
            if (Application.isPlaying) Destroy(wordmarkMaterial);
            else DestroyImmediate(wordmarkMaterial);
            wordmarkMaterial = null;
        }
        // The material is released on every destroy, but the shared state is reset only for the
        // current instance.
        if (instance != this) return;
        instance = null;
        IsBlocking = false;
        foreach (var input in menuInputs)
            if (input.group != null)
            {
                input.group.interactable = input.interactable;
                input.group.blocksRaycasts = input.raycasts;
            }
        // Music starts only when loading completed and Dismiss ran, not when the overlay went away
        // for another reason.
        if (Application.isPlaying && menuReady && accepted)
            foreach (var menu in FindObjectsOfType<MinecraftMainMenu>())
                if (menu.gameObject.scene.name == "MainMenu") menu.GetComponent<MinecraftMenuMusic>()?.Initialize();
    }

    sealed class MenuInput { public CanvasGroup group; public bool interactable, raycasts; }
}
