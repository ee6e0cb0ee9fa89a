/*
 * Holds the death screen state and draws it with IMGUI in a scaled virtual resolution. Begin
 * resets the state for a new death, and Advance turns real time into 20-per-second ticks. The
 * buttons respond only after 20 ticks. Draw is expected to run from an OnGUI pass, since it reads
 * Event.current, and it lays out one of three views: hardcore, quit confirmation or normal. It
 * saves the GUI matrix, depth and colour first and restores them before it returns.
 */
using UnityEngine;

// Draws the death screen over a red gradient at the configured GUI scale.
public sealed class MinecraftDeathScreen
{
    private static Texture2D gradient;
    private float accumulator;
    /// <summary>
    /// -1 means no button has keyboard focus; 0 and 1 are the two buttons of the current view.
    /// </summary>
    private int focused = -1;

    public int DelayTicks { get; private set; }
    public bool ConfirmingTitle { get; private set; }
    /// <summary>
    /// 20 ticks at 0.05 s each gives a one-second lockout.
    /// </summary>
    public bool ButtonsActive { get { return DelayTicks >= 20; } }
    public string Cause { get; private set; }
    public int Score { get; private set; }
    public static int GuiScale(int width, int height) { return MinecraftVideoOptions.GetGuiScale(width, height); }

    public static Rect RespawnBounds(float width, float height)
    {
        // On an 854×480 virtual screen, this gives x = 427 − 100 = 327 and y = 120 + 72 = 192.
        return new Rect(Mathf.Floor(width / 2f) - 100, Mathf.Floor(height / 4f) + 72, 200, 20);
    }

    public static Rect TitleBounds(float width, float height)
    {
        return new Rect(Mathf.Floor(width / 2f) - 100, Mathf.Floor(height / 4f) + 96, 200, 20);
    }

    public void Begin(string cause, int score)
    {
        Cause = cause;
        Score = score;
        DelayTicks = 0;
        ConfirmingTitle = false;
        accumulator = 0;
        focused = -1;
    }

    public void Tick()
    {
        // Stops counting at 20, since only the threshold matters.
        if (DelayTicks < 20) DelayTicks++;
    }

    public void Advance(float elapsed)
    {
        accumulator += elapsed;
        // Each 0.05 s adds one tick, and any remainder carries over; for example, an elapsed time
        // of 0.12 adds two ticks and keeps 0.02.
        while (accumulator >= 0.05f)
        {
            accumulator -= 0.05f;
            Tick();
        }
    }

    public void OpenTitleConfirmation()
    {
        ConfirmingTitle = true;
        // Resetting the delay locks the confirmation buttons for another 20 ticks.
        DelayTicks = 0;
        focused = -1;
        accumulator = 0;
    }

    private static void Load()
    {
        if (gradient != null) return;
        // Bilinear filtering on this 1×2 texture, with clamping, blends the two pixels into a
        // smooth vertical gradient when it is stretched over the whole screen.
        var texture = new Texture2D(1, 2, TextureFormat.ARGB32, false) { name = "Java death gradient" };
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        gradient = texture;
        gradient.SetPixels32(new Color32[] { new Color32(128, 48, 48, 160), new Color32(80, 0, 0, 96) });
        // The second argument makes the texture non-readable, which frees its CPU-side copy after
        // upload.
        gradient.Apply(false, true);
    }

    private static void Center(string text, float middle, float y, float scale = 1)
    {
        // Centres the text by subtracting half of its width at the given scale.
        MinecraftGuiFont.Draw(text, middle - MinecraftGuiFont.Width(text, scale) / 2f, y, scale, Color.white, true);
    }

    private bool Button(Rect bounds, string text, int index)
    {
        return MinecraftGuiWidgets.Button(bounds, text, ButtonsActive, focused == index);
    }

    public void Draw(MinecraftPlayerStats stats)
    {
        Load();
        Matrix4x4 oldMatrix = GUI.matrix;
        int oldDepth = GUI.depth;
        Color oldColor = GUI.color;

        int scale = GuiScale(Screen.width, Screen.height);
        // The virtual size rounds up; for example, 1920×1080 at scale 3 gives 640×360.
        float width = Mathf.Ceil((float)Screen.width / scale);
        float height = Mathf.Ceil((float)Screen.height / scale);
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
        // A very low depth draws this screen above other GUI layers.
        GUI.depth = -1000;
        GUI.color = Color.white;
        GUI.DrawTexture(new Rect(0, 0, width, height), gradient);

        Event input = Event.current;
        if (ButtonsActive && input.type == EventType.KeyDown &&
            (input.keyCode == KeyCode.Tab || input.keyCode == KeyCode.DownArrow || input.keyCode == KeyCode.UpArrow))
        {
            // Tab and the arrow keys toggle focus between the two buttons, and when nothing is
            // focused (-1) the first key press moves focus to button 0.
            focused = focused == 0 ? 1 : 0;
            input.Use();
        }

        if (MinecraftSessionOptions.IsHardcore)
        {
            Center(MinecraftDeathLanguage.Text("deathScreen.title.hardcore"), Mathf.Floor(width / 2f), 60, 2);
            Center(Cause, Mathf.Floor(width / 2f), 85, 1);
            Center(MinecraftDeathLanguage.Text("deathScreen.score.value", "§e" + Score + "§r"),
                Mathf.Floor(width / 2f), 100, 1);
            if (Button(RespawnBounds(width, height), MinecraftDeathLanguage.Text("deathScreen.spectate"), 0))
                stats.SpectateHardcore();
            if (Button(TitleBounds(width, height), MinecraftDeathLanguage.Text("deathScreen.titleScreen"), 1))
                stats.GetComponent<MinecraftIntegrationManager>().GameController.ExitGame();
            if (input.type == EventType.KeyDown && input.keyCode == KeyCode.Escape) input.Use();
        }
        else if (ConfirmingTitle)
        {
            // The 61-pixel block made of the prompt and the button row is centred vertically.
            float y = Mathf.Floor((height - 61f) / 2f);
            Center(MinecraftDeathLanguage.Text("deathScreen.quit.confirm"), width / 2f, y, 1);
            if (Button(new Rect(width / 2f - 152, y + 41, 150, 20),
                MinecraftDeathLanguage.Text("deathScreen.titleScreen"), 0))
                stats.GetComponent<MinecraftIntegrationManager>().GameController.ExitGame();
            if (Button(new Rect(width / 2f + 2, y + 41, 150, 20), MinecraftDeathLanguage.Text("deathScreen.respawn"), 1)) stats.Respawn();
            // Escape in this view goes straight to respawning, but only once the buttons are
            // active.
            if (ButtonsActive && input.type == EventType.KeyDown && input.keyCode == KeyCode.Escape) { input.Use(); stats.Respawn(); }
        }
        else
        {
            Center(MinecraftDeathLanguage.Text("deathScreen.title"), Mathf.Floor(width / 2f), 60, 2);
            Center(Cause, Mathf.Floor(width / 2f), 85, 1);
            Center(MinecraftDeathLanguage.Text("deathScreen.score.value", "§e" + Score + "§r"),
                Mathf.Floor(width / 2f), 100, 1);
            if (Button(RespawnBounds(width, height), MinecraftDeathLanguage.Text("deathScreen.respawn"), 0)) stats.Respawn();
            if (Button(TitleBounds(width, height), MinecraftDeathLanguage.Text("deathScreen.titleScreen"), 1)) OpenTitleConfirmation();
            // Escape does not close the death screen; it is simply swallowed.
            if (input.type == EventType.KeyDown && input.keyCode == KeyCode.Escape) input.Use();
        }

        // Restoring the saved GUI state keeps this screen's scaling from affecting GUI code that
        // draws later.
        GUI.matrix = oldMatrix;
        GUI.depth = oldDepth;
        GUI.color = oldColor;
    }
}
