// Stand-in for the school game's script GameControllerScript: counts notebooks, runs the math games, pauses.
using UnityEngine;
using UnityEngine.SceneManagement;

public class GameControllerScript : MonoBehaviour
{
    public PlayerScript player;
    public BaldiScript baldiScrpt;
    public GameObject baldiTutor;
    public GameObject baldi;
    public GameObject principal;
    public GameObject bully;
    public GameObject gottaSweep;
    public GameObject firstPrize;
    public PlaytimeScript playtimeScript;
    public GameObject pauseMenu;
    public GameObject hud;
    public int notebooks;
    public int maxNotebooks = 7;
    // "story" or "endless", as the menu saved it.
    public string mode = "story";
    public int[] item = new int[3];
    public Texture[] itemTextures = new Texture[12];
    public bool spoopMode;
    // Story mode: every notebook is in, and the way out is open.
    public bool finaleMode;
    public bool debugMode;
    public bool isMinecraftMode;
    public bool mouseLocked;
    bool learningActive;
    bool gamePaused;

    public bool IsLearningActive { get { return learningActive; } }
    public bool IsGamePaused { get { return gamePaused; } }

    void Start()
    {
        mode = PlayerPrefs.GetString("CurrentMode") == "endless" ? "endless" : "story";
        if (baldiScrpt != null) baldiScrpt.endless = mode == "endless";
        if (pauseMenu != null) pauseMenu.SetActive(false);
        LockMouse();
    }

    void Update()
    {
        if (!InputManager.Instance.GetActionKeyDown(InputAction.PauseOrCancel) || learningActive || MinecraftPauseOptions.BlocksLegacyPauseKey(this)) return;
        // In the block mode, Esc that closes the chat, the inventory or another screen does not pause.
        MinecraftIntegrationManager manager = MinecraftIntegrationManager.Instance;
        if (manager != null && manager.isMinecraftMode && (manager.PauseInputConsumed || (!gamePaused && manager.InputBlocked))) return;
        if (gamePaused) UnpauseGame(); else PauseGame();
    }

    void OnGUI()
    {
        if (hud == null || !hud.activeInHierarchy) return;
        Transform count = hud.transform.Find("NotebookCount");
        if (count != null && count.gameObject.activeInHierarchy)
            GUI.Label(new Rect(10, 10, 200, 30), mode == "endless" ? notebooks + " Notebooks" : notebooks + "/" + maxNotebooks + " Notebooks");
    }

    public void CollectNotebook()
    {
        notebooks++;
        if (spoopMode && baldiScrpt != null) baldiScrpt.GetAngry(1f);
        if (mode == "story" && notebooks >= maxNotebooks) finaleMode = true;
    }

    public void ActivateLearningGame()
    {
        learningActive = true;
        Time.timeScale = 0f;
        UnlockMouse();
        if (hud != null) hud.SetActive(false);
        GameObject game = new GameObject("MathGame");
        game.AddComponent<MathGameScript>().gc = this;
    }

    public void DeactivateLearningGame(GameObject subject)
    {
        learningActive = false;
        Object.Destroy(subject);
        if (hud != null) hud.SetActive(true);
        Time.timeScale = 1f;
        LockMouse();
        // The first notebook wakes Baldi.
        if (!spoopMode && notebooks > 0)
        {
            spoopMode = true;
            if (baldiTutor != null) baldiTutor.SetActive(false);
            if (baldi != null) baldi.SetActive(true);
        }
    }

    public void CollectItem(int id)
    {
        for (int i = 0; i < item.Length; i++)
        {
            if (item[i] == 0)
            {
                item[i] = id;
                return;
            }
        }
        // When all three slots are full, this stub overwrites the first slot, unlike the school
        // game, which puts the new item in the currently selected slot.
        item[0] = id;
    }

    // Uses a school item from the block mode's hotbar on what the school holds; true when it was used up.
    public bool UseMinecraftSchoolItem(int id)
    {
        switch (id)
        {
            case 1:
                // The energy bar fills the stamina to twice its most.
                player.stamina = player.maxStamina * 2f;
                return true;
            case 2:
            case 3:
            case 8:
                DoorScript door = FacedDoor();
                if (door == null) return false;
                if (id == 2) door.lockTime = 15f;
                else if (id == 8) door.silentOpens = 4;
                else if (door.lockTime > 0f) door.lockTime = 0f;
                else return false;
                return true;
            case 4:
                GameObject spray = new GameObject("BSODA");
                spray.transform.SetPositionAndRotation(player.transform.position, player.transform.rotation);
                spray.AddComponent<BsodaSparyScript>();
                return true;
            case 5:
                // A quarter in a vending machine: a BSODA, or an energy bar.
                Transform machine = Faced();
                if (machine == null || (machine.name != "BSODAMachine" && machine.name != "ZestyMachine")) return false;
                Give(machine.name == "BSODAMachine" ? 4 : 1);
                return true;
            case 6:
                if (baldiScrpt == null) return false;
                baldiScrpt.ActivateAntiHearing(30f);
                return true;
            case 7:
                GameObject clock = new GameObject("Alarm Clock");
                clock.transform.position = player.transform.position;
                clock.AddComponent<AlarmClockScript>().baldi = baldiScrpt;
                return true;
            case 9:
                // The scissors cut the jump rope.
                if (!player.jumpRope) return false;
                if (player.playtime != null) player.playtime.playCool = 15f;
                player.DeactivateJumpRope();
                return true;
            case 10:
                player.ActivateBoots();
                return true;
            case 11:
                // The teleporter puts the player at one of the school's wander spots.
                AILocationSelectorScript spots = FindObjectOfType<AILocationSelectorScript>();
                if (spots == null || spots.newLocation.Length == 0) return false;
                Vector3 spot = spots.newLocation[Random.Range(0, spots.newLocation.Length)].position;
                player.transform.position = new Vector3(spot.x, player.transform.position.y, spot.z);
                return true;
        }
        return false;
    }

    // What the player faces, within reach.
    Transform Faced()
    {
        RaycastHit hit;
        Transform view = player.transform;
        if (!MinecraftInteract.Raycast(new Ray(view.position + Vector3.up * player.height, view.forward), out hit)) return null;
        return MinecraftInteract.WithinLegacyRange(view.position, hit.point, 15f) ? hit.transform : null;
    }

    // The classroom door in front of the player.
    DoorScript FacedDoor()
    {
        Transform faced = Faced();
        return faced != null ? faced.GetComponentInParent<DoorScript>() : null;
    }

    // Gives a school item: into the block mode's inventory, or else into the school's item slots.
    void Give(int id)
    {
        MinecraftIntegrationManager manager = MinecraftIntegrationManager.Instance;
        MinecraftInventory inventory = manager != null && manager.isMinecraftMode ? manager.GetComponent<MinecraftInventory>() : null;
        if (inventory != null) inventory.Add(new MinecraftItemStack(MinecraftItemRegistry.FromSchoolItem(id), 1));
        else CollectItem(id);
    }

    public void LockMouse()
    {
        if (learningActive || gamePaused) return;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        mouseLocked = true;
    }

    public void UnlockMouse()
    {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        mouseLocked = false;
    }

    public void PauseGame()
    {
        gamePaused = true;
        Time.timeScale = 0f;
        if (pauseMenu != null) pauseMenu.SetActive(true);
        UnlockMouse();
    }

    public void UnpauseGame()
    {
        gamePaused = false;
        Time.timeScale = 1f;
        if (pauseMenu != null) pauseMenu.SetActive(false);
        LockMouse();
    }

    public void ExitGame()
    {
        Time.timeScale = 1f;
        SceneManager.LoadSceneAsync("MainMenu");
    }
}
