/*
 * Moves the player object between the school game and a block-world mode, with the cameras,
 * colliders, HUD, cursor and block subsystems on the same object. Awake adds any missing
 * subsystem. Start finds the player, controller and cameras, then makes the first ApplyState call.
 * SetMinecraftMode and SetGameMode also call ApplyState. That runs ApplyStateCore, which enters or
 * leaves the mode only when the request differs from what was applied, then ApplyModePresentation,
 * which reapplies flags, tags and hidden objects. Other components read the input gates;
 * ConsumeGuiCloseInput makes buttons held while a menu closes stay ignored until released.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Order 100 makes this script's Update and LateUpdate run after scripts with the default order of
/// 0 in the same frame, so the cursor and mouse-lock values written in LateUpdate win over theirs.
/// </summary>
[DefaultExecutionOrder(100)]
public class MinecraftIntegrationManager : MonoBehaviour
{
    /// <summary>
    /// If left empty in the inspector, Start fills this with the PlayerScript on this object.
    /// </summary>
    public MonoBehaviour baldiPlayerScript;
    public MinecraftPlayerController minecraftController;
    public Camera baldiCamera;
    public Camera minecraftCamera;
    public GameObject baldiCanvas;
    /// <summary>
    /// These three flags are set together by SetGameMode. A mode string that matches none of them,
    /// such as survival, leaves all three false.
    /// </summary>
    public bool isCreative;
    public bool isSpectator;
    public bool isAdventure;
    /// <summary>
    /// The mode that was last fully entered. ApplyStateCore compares it with isMinecraftMode to
    /// decide whether to run the enter or exit sequence.
    /// </summary>
    private bool applied;
    /// <summary>
    /// Set in Start. Until then, ApplyState does nothing, so calls made before the references are
    /// found have no effect.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Bit masks of input still held when a menu closed. Mouse bits 1, 2 and 4 stand for buttons 0
    /// to 2. Action bits 1, 2 and 4 stand for attack, use and pick.
    /// </summary>
    private int consumedMouseButtons;
    private int consumedWorldActions;
    /// <summary>
    /// Seconds left on the on-screen message. It counts down in unscaled time, so it still runs
    /// while the game is paused.
    /// </summary>
    private float popupTimer;
    private CharacterController cc;
    private NavMeshObstacle obstacle;

    public PlayerScript BaldiPlayer { get; private set; }
    public GameControllerScript GameController { get { return BaldiPlayer == null ? null : BaldiPlayer.gc; } }
    public bool WorldPaused
    {
        get
        {
            // A time scale of zero, game over, an active learning screen or an open pause menu
            // each count as paused.
            return Time.timeScale == 0f || (BaldiPlayer != null && BaldiPlayer.gameOver)
                || (GameController != null && (GameController.IsLearningActive || (GameController.pauseMenu != null && GameController.pauseMenu.activeSelf)));
        }
    }
    public bool InputBlocked
    {
        get
        {
            // Also blocks input while a sign or command block editor is open, and for 0.1 unscaled
            // seconds after one closes. It also blocks while chat or the inventory is open, or
            // while the player is dead. A missing component adds no condition.
            return WorldPaused
                || (GetComponent<MinecraftCommandBlockEntities>() != null
                    && (GetComponent<MinecraftCommandBlockEntities>().IsEditing || Time.unscaledTime - GetComponent<MinecraftCommandBlockEntities>().lastCloseTime < 0.1f))
                || (GetComponent<MinecraftSigns>() != null
                    && (GetComponent<MinecraftSigns>().IsEditing || Time.unscaledTime - GetComponent<MinecraftSigns>().lastCloseTime < 0.1f))
                || (MinecraftChatSystem.Instance != null && MinecraftChatSystem.Instance.isChatOpen)
                || (GetComponent<MinecraftInventory>() != null && GetComponent<MinecraftInventory>().IsOpen)
                || (GetComponent<MinecraftPlayerStats>() != null && GetComponent<MinecraftPlayerStats>().IsDead);
        }
    }
    /// <summary>
    /// True on the frame a menu was closed and on the next one. For example, a close on frame 100
    /// reports true on frames 100 and 101.
    /// </summary>
    public bool PauseInputConsumed { get { return Time.frameCount <= closedGuiFrame + 1; } }
    /// <summary>
    /// Reading this property changes state. Each read clears the bit of any consumed button or
    /// action key that is no longer held. Input stays blocked until every input that was held at
    /// the close has been released once.
    /// </summary>
    public bool ActionInputBlocked
    {
        get
        {
            if (InputBlocked) return true;
            if (Time.frameCount <= closedGuiFrame + 1) return true;
            // A bit is cleared only on release, never set here. Only ConsumeGuiCloseInput sets
            // bits.
            for (int button = 0; button < 3; button++) if (!Input.GetMouseButton(button)) consumedMouseButtons &= ~(1 << button);
            if (!MinecraftOptions.GetKey("attack")) consumedWorldActions &= ~1;
            if (!MinecraftOptions.GetKey("use")) consumedWorldActions &= ~2;
            if (!MinecraftOptions.GetKey("pick")) consumedWorldActions &= ~4;
            return (consumedMouseButtons | consumedWorldActions) != 0;
        }
    }
    /// <summary>
    /// Called when a menu closes, so the click or key that closed it does not also mine, attack or
    /// use an item. It marks the frame and every tracked button and action as consumed. It also
    /// tells the block world to wait for the attack key to be released, and cancels any item use in
    /// progress.
    /// </summary>
    public void ConsumeGuiCloseInput()
    {
        closedGuiFrame = Time.frameCount;
        consumedMouseButtons = 1 | 2 | 4;
        consumedWorldActions = 1 | 2 | 4;
        var block = GetComponent<MinecraftBlockWorld>();
        if (block != null) block.SuppressMiningUntilAttackReleased();
        var combat = GetComponent<MinecraftCombat>();
        if (combat != null) combat.CancelUse();
    }
    public bool IsSwitching { get; private set; }
    public string LastTransitionError { get; private set; }
    public static MinecraftIntegrationManager Instance;
    /// <summary>
    /// Sets the static Instance, resets command rules, applies the launch options, and adds each
    /// subsystem component missing from this object. Later GetComponent lookups then find them,
    /// though most call sites still check for null. MinecraftPlayerController is not added here,
    /// yet ApplyStateCore uses it without a check, so it must already be on the object.
    /// </summary>
    void Awake()
    {
        Instance = this;
        isMinecraftMode = true;
        MinecraftCommandRules.Reset();
        MinecraftSessionOptions.ApplyLaunchTo(this);
        if (GetComponent<MinecraftPauseOptions>() == null) gameObject.AddComponent<MinecraftPauseOptions>();
        if (GetComponent<MinecraftChatSystem>() == null) gameObject.AddComponent<MinecraftChatSystem>();
        if (GetComponent<MinecraftHud>() == null) gameObject.AddComponent<MinecraftHud>();
        if (GetComponent<MinecraftInventory>() == null) gameObject.AddComponent<MinecraftInventory>();
        if (GetComponent<MinecraftWorkstations>() == null) gameObject.AddComponent<MinecraftWorkstations>();
        if (GetComponent<MinecraftSchoolFurniture>() == null) gameObject.AddComponent<MinecraftSchoolFurniture>();
        if (GetComponent<MinecraftTerrainParticles>() == null) gameObject.AddComponent<MinecraftTerrainParticles>();
        if (GetComponent<MinecraftSigns>() == null) gameObject.AddComponent<MinecraftSigns>();
        if (GetComponent<MinecraftCommandBlockEntities>() == null) gameObject.AddComponent<MinecraftCommandBlockEntities>();
        if (GetComponent<MinecraftSchoolTiles>() == null) gameObject.AddComponent<MinecraftSchoolTiles>();
        if (GetComponent<MinecraftSchoolDoors>() == null) gameObject.AddComponent<MinecraftSchoolDoors>();
        if (GetComponent<MinecraftBlockWorld>() == null) gameObject.AddComponent<MinecraftBlockWorld>();
        if (GetComponent<MinecraftContainers>() == null) gameObject.AddComponent<MinecraftContainers>();
        if (GetComponent<MinecraftBeacons>() == null) gameObject.AddComponent<MinecraftBeacons>();
        if (GetComponent<MinecraftSculk>() == null) gameObject.AddComponent<MinecraftSculk>();
        if (GetComponent<MinecraftDriedGhasts>() == null) gameObject.AddComponent<MinecraftDriedGhasts>();
        if (GetComponent<MinecraftVisualEffects>() == null) gameObject.AddComponent<MinecraftVisualEffects>();
        if (GetComponent<MinecraftDebugStick>() == null) gameObject.AddComponent<MinecraftDebugStick>();
        if (GetComponent<MinecraftExperience>() == null) gameObject.AddComponent<MinecraftExperience>();
        if (GetComponent<MinecraftPlayerEffects>() == null) gameObject.AddComponent<MinecraftPlayerEffects>();
        if (GetComponent<MinecraftEquipment>() == null) gameObject.AddComponent<MinecraftEquipment>();
        if (GetComponent<MinecraftEquipmentView>() == null) gameObject.AddComponent<MinecraftEquipmentView>();
        if (GetComponent<MinecraftCombat>() == null) gameObject.AddComponent<MinecraftCombat>();
        if (GetComponent<MinecraftItemUse>() == null) gameObject.AddComponent<MinecraftItemUse>();
        if (GetComponent<MinecraftHeldItemView>() == null) gameObject.AddComponent<MinecraftHeldItemView>();
        if (GetComponent<MinecraftAudio>() == null) gameObject.AddComponent<MinecraftAudio>();
        if (GetComponent<MinecraftExplosives>() == null) gameObject.AddComponent<MinecraftExplosives>();
        if (GetComponent<MinecraftFire>() == null) gameObject.AddComponent<MinecraftFire>();
        if (GetComponent<MinecraftFallingBlocks>() == null) gameObject.AddComponent<MinecraftFallingBlocks>();
        if (GetComponent<MinecraftFarming>() == null) gameObject.AddComponent<MinecraftFarming>();
        if (GetComponent<MinecraftPairedBlocks>() == null) gameObject.AddComponent<MinecraftPairedBlocks>();
        if (GetComponent<MinecraftBlockConnections>() == null) gameObject.AddComponent<MinecraftBlockConnections>();
        if (GetComponent<MinecraftRedstoneWorld>() == null) gameObject.AddComponent<MinecraftRedstoneWorld>();
        if (GetComponent<MinecraftPistons>() == null) gameObject.AddComponent<MinecraftPistons>();
        if (GetComponent<MinecraftRails>() == null) gameObject.AddComponent<MinecraftRails>();
        if (GetComponent<MinecraftFluids>() == null) gameObject.AddComponent<MinecraftFluids>();
        if (GetComponent<MinecraftDecorations>() == null) gameObject.AddComponent<MinecraftDecorations>();
        if (GetComponent<MinecraftTotemPresentation>() == null) gameObject.AddComponent<MinecraftTotemPresentation>();
        if (GetComponent<MinecraftSchoolDiscipline>() == null) gameObject.AddComponent<MinecraftSchoolDiscipline>();
        if (GetComponent<MinecraftEntityWorld>() == null) gameObject.AddComponent<MinecraftEntityWorld>();
        if (GetComponent<MinecraftBoats>() == null) gameObject.AddComponent<MinecraftBoats>();
        if (GetComponent<MinecraftLeads>() == null) gameObject.AddComponent<MinecraftLeads>();
        if (GetComponent<MinecraftEntityNames>() == null) gameObject.AddComponent<MinecraftEntityNames>();
        if (GetComponent<MinecraftPaintings>() == null) gameObject.AddComponent<MinecraftPaintings>();
        if (GetComponent<MinecraftItemFrames>() == null) gameObject.AddComponent<MinecraftItemFrames>();
        if (GetComponent<MinecraftCushions>() == null) gameObject.AddComponent<MinecraftCushions>();
        if (GetComponent<MinecraftEndCrystals>() == null) gameObject.AddComponent<MinecraftEndCrystals>();
        if (GetComponent<MinecraftUniverseState>() == null) gameObject.AddComponent<MinecraftUniverseState>();
    }
    void Start()
    {
        // The game controller is reached through this player, so GameController and WorldPaused
        // are null or partial until this is found.
        BaldiPlayer = GetComponent<PlayerScript>();
        if (baldiPlayerScript == null)
        {
            baldiPlayerScript = BaldiPlayer;
        }
        minecraftController = GetComponent<MinecraftPlayerController>();

        cc = GetComponent<CharacterController>();
        obstacle = GetComponent<NavMeshObstacle>();

        if (baldiCamera == null) {
            baldiCamera = GetComponentInChildren<Camera>(true);
        }
        
        // Inactive objects are searched too. The first camera whose playerBody is this object's
        // transform is used, and the search stops there.
        MinecraftCamera[] minecraftCams = FindObjectsOfType<MinecraftCamera>(true);
        foreach (var c in minecraftCams) {
            if (c.playerBody == transform) {
                minecraftCamera = c.GetComponent<Camera>();
                break;
            }
        }
        initialized = true;
        var minecraftStats = GetComponent<MinecraftPlayerStats>();
        // Stores the school respawn point before the first mode switch moves the player.
        if (minecraftStats != null) minecraftStats.CaptureSchoolRespawn();
        // Setting this to false means the first ApplyState runs the full enter sequence when
        // isMinecraftMode is true.
        applied = false;

        // Adds a listener to the block-mode camera, because the school camera is switched off
        // while that mode is active.
        if (minecraftCamera != null && minecraftCamera.GetComponent<AudioListener>() == null) {
            minecraftCamera.gameObject.AddComponent<AudioListener>();
        }
        ApplyState();
    }

    void Update()
    {
        popupTimer = Mathf.Max(0f, popupTimer - Time.unscaledDeltaTime);
        // In Hardcore, difficulty is forced back to Hard every frame, so any other change lasts at
        // most one frame.
        if (MinecraftSessionOptions.IsHardcore)
        {
            var stats = GetComponent<MinecraftPlayerStats>();
            if (stats != null) stats.difficulty = MinecraftPlayerStats.Difficulty.Hard;
        }
    }

    void LateUpdate()
    {
        // The saved colliders are switched off again on every frame in block mode, so anything
        // that turns them back on is undone before the next frame.
        if (isMinecraftMode) {
            foreach (var kvp in colliderStates) {
                if (kvp.Key != null) kvp.Key.enabled = false;
            }
            bool blocked = InputBlocked;
            // The cursor is freed and shown whenever input is blocked, and locked and hidden
            // otherwise. The school controller's mouseLocked flag is kept in step.
            Cursor.lockState = blocked ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = blocked;
            if (GameController != null) GameController.mouseLocked = !blocked;
        }
    }

    /// <summary>
    /// Turns the block mode on when value is true and back to the school's own mode when false,
    /// then re-applies the state.
    /// </summary>
    public void SetMinecraftMode(bool value) {
        isMinecraftMode = value;
        ApplyState();
    }

    public void SetGameMode(string mode) {
        // Hardcore accepts only survival, or spectator once the player is hardcore-spectating. Any
        // other mode throws before any flag changes.
        if (MinecraftSessionOptions.IsHardcore)
        {
            var stats = GetComponent<MinecraftPlayerStats>();
            string locked = stats != null && stats.IsHardcoreSpectating ? "spectator" : "survival";
            if (mode != locked) throw new System.ArgumentException("Game mode is locked in Hardcore.");
        }
        isSpectator = mode == "spectator";
        isCreative = mode == "creative";
        isAdventure = mode == "adventure";
        // Entering spectator closes an open inventory before the state is reapplied.
        if (isSpectator)
        {
            var inventory = GetComponent<MinecraftInventory>();
            if (inventory != null) inventory.Close();
        }
        ApplyState();
    }

    void OnGUI()
    {
        // Nothing is drawn once the timer runs out or while a learning screen is active. An error
        // uses a red 120-pixel-high label; otherwise a yellow 50-pixel one is used.
        if (popupTimer <= 0f || (GameController != null && GameController.IsLearningActive)) return;
        GUIStyle s = new GUIStyle(GUI.skin.label) { fontSize = 24, alignment = TextAnchor.UpperCenter };
        bool error = !string.IsNullOrEmpty(LastTransitionError);
        s.normal.textColor = error ? new Color(1f, 0.4f, 0.4f) : Color.yellow;
        s.wordWrap = true;
        string text = error ? "Minecraft initialization failed.\n" + LastTransitionError : "Minecraft 26.3";
        GUI.Label(new Rect(12, 30, Screen.width - 24, error ? 120 : 50), text, s);
    }

    public bool isMinecraftMode = true;
    /// <summary>
    /// Starts far in the past, so frame 0 is not within closedGuiFrame + 1 and nothing is blocked
    /// at startup.
    /// </summary>
    private int closedGuiFrame = -10;

    /// <summary>
    /// Enabled flags of this object's colliders, captured when block mode is entered and restored
    /// when it is left.
    /// </summary>
    private readonly Dictionary<Collider, bool> colliderStates = new Dictionary<Collider, bool>();
    /// <summary>
    /// Active flags of the HUD children hidden on entry, except shared branches, restored on exit.
    /// </summary>
    private readonly Dictionary<GameObject, bool> hudStates = new Dictionary<GameObject, bool>();

    public void ApplyState()
    {
        // The IsSwitching guard drops nested calls made while a switch is in progress, for example
        // from a subsystem's EnterMode, rather than running them later.
        if (!initialized || IsSwitching) return;
        IsSwitching = true;
        LastTransitionError = null;
        try
        {
            ApplyStateCore();
            ApplyModePresentation();
        }
        catch (Exception exception)
        {
            LastTransitionError = exception.Message;
            popupTimer = 12f;
            Debug.LogError("Minecraft initialization failed: " + exception);
        }
        finally
        {
            IsSwitching = false;
            // This runs even after a failure, so physics sees every transform moved during the
            // switch.
            Physics.SyncTransforms();
        }
    }

    public static bool IsSharedSchoolHud(Transform branch)
    {
        // The notebook counter, or any branch holding a DetentionTextScript in itself or an
        // inactive child, stays visible in both modes.
        return branch != null && (branch.name == "NotebookCount" || branch.GetComponentInChildren<DetentionTextScript>(true) != null);
    }

    /// <summary>
    /// Runs on every ApplyState, even when the mode did not change, so a game-mode change alone
    /// updates the simulation flags, tag, colliders, HUD and cameras here.
    /// </summary>
    private void ApplyModePresentation()
    {
        if (BaldiPlayer != null) BaldiPlayer.isMinecraftMode = isMinecraftMode;
        if (GameController != null) GameController.isMinecraftMode = isMinecraftMode;
        if (isMinecraftMode)
        {
            if (minecraftController.Simulation != null)
            {
                minecraftController.Simulation.creative = isCreative;
                minecraftController.Simulation.spectator = isSpectator;
                // Flight is cleared in survival and adventure, so switching out of creative or
                // spectator lands a flying player.
                if (!isCreative && !isSpectator) minecraftController.Simulation.flying = false;
            }
            foreach (var kvp in colliderStates)
                if (kvp.Key != null) kvp.Key.enabled = false;
            if (obstacle != null) obstacle.enabled = false;
            foreach (var kvp in hudStates)
                if (kvp.Key != null && !IsSharedSchoolHud(kvp.Key.transform)) kvp.Key.SetActive(false);
            if (baldiCamera != null) { baldiCamera.gameObject.SetActive(false); baldiCamera.tag = "Untagged"; }
            if (minecraftCamera != null) { minecraftCamera.gameObject.SetActive(true); minecraftCamera.tag = "MainCamera"; }
            // Only survival and adventure keep the Player tag. Creative and spectator are
            // untagged.
            gameObject.tag = isCreative || isSpectator ? "Untagged" : "Player";
            minecraftController.RefreshWorld();
            minecraftCamera.GetComponent<MinecraftCamera>()?.SnapToTarget();
        }
        var stats = GetComponent<MinecraftPlayerStats>();
        if (stats != null) stats.UpdateUI();
    }

    private void ApplyStateCore()
    {
        if (!initialized) return;
        // The enter and exit sequences run only on a real mode change. Repeat calls with the same
        // mode skip down to the flag updates.
        if (applied != isMinecraftMode)
        {
            if (isMinecraftMode)
            {
                GameObject rig = GameObject.Find("MinecraftRig");
                // The rig is scaled by 2.5, the same value set as unitsPerBlock below.
                if (rig != null) rig.transform.localScale = Vector3.one * 2.5f;

                colliderStates.Clear();
                // Flags are captured before the colliders are disabled, so leaving the mode
                // restores each collider to its earlier state, not simply to enabled.
                foreach (var col in GetComponents<Collider>()) { colliderStates[col] = col.enabled; }
                if (obstacle != null) obstacle.enabled = false;

                // The school's progress and position are kept before anything below changes them.
                var universe = GetComponent<MinecraftUniverseState>();
                if (universe != null) universe.CaptureSchool(GameController);

                // Vanilla boots touch the floor.  The reused Baldi CharacterController is centred
                // higher, so capture its lower world-space limit before disabling it.
                Vector3 feetPosition = transform.position;
                // Moves from the pivot down to the bottom of the controller. With a y position of
                // 5, centre y of 1, height of 4 and scale 1, the feet are at 5 + 1 − 2 = 4. This
                // must run before the colliders are disabled on the next line.
                feetPosition.y += cc.center.y * transform.lossyScale.y - cc.height * transform.lossyScale.y * 0.5f;
                foreach (var col in colliderStates.Keys) col.enabled = false;

                hudStates.Clear();
                GameObject hud = GameObject.Find("Hud");
                if (hud != null) {
                    foreach (Transform child in hud.transform) {
                        if (IsSharedSchoolHud(child)) continue;
                        hudStates[child.gameObject] = child.gameObject.activeSelf;
                        child.gameObject.SetActive(false);
                    }
                }

                if (baldiCamera != null) { baldiCamera.gameObject.SetActive(false); baldiCamera.tag = "Untagged"; }
                if (minecraftCamera != null) { minecraftCamera.gameObject.SetActive(true); minecraftCamera.tag = "MainCamera"; }

                minecraftController.unitsPerBlock = 2.5f;
                // The block world enters before the controller is placed at the feet position. The
                // other subsystems follow in a fixed order, and the universe is restored only
                // after all of them.
                GetComponent<MinecraftBlockWorld>()?.EnterMode();
                minecraftController.EnterMode(feetPosition);
                var inventory = GetComponent<MinecraftInventory>();
                if (inventory != null) inventory.EnterMode();
                var equipment = GetComponent<MinecraftEquipment>();
                if (equipment != null) equipment.Apply();
                var effects = GetComponent<MinecraftPlayerEffects>();
                if (effects != null) effects.ApplyAttributes();
                var combat = GetComponent<MinecraftCombat>();
                if (combat != null) combat.EnterMode();
                var discipline = GetComponent<MinecraftSchoolDiscipline>();
                if (discipline != null) discipline.EnterMode();
                var entities = GetComponent<MinecraftEntityWorld>();
                if (entities != null) entities.EnterMode();
                var boats = GetComponent<MinecraftBoats>();
                if (boats != null) boats.EnterMode();
                var leads = GetComponent<MinecraftLeads>();
                if (leads != null) leads.EnterMode();
                var items = GetComponent<MinecraftExplosives>();
                if (items != null) items.EnterMode();
                var fire = GetComponent<MinecraftFire>();
                if (fire != null) fire.EnterMode();
                var falling = GetComponent<MinecraftFallingBlocks>();
                if (falling != null) falling.EnterMode();
                var connections = GetComponent<MinecraftBlockConnections>();
                if (connections != null) connections.EnterMode();
                var redstone = GetComponent<MinecraftRedstoneWorld>();
                if (redstone != null) redstone.EnterMode();
                var sculk = GetComponent<MinecraftSculk>();
                if (sculk != null) sculk.EnterMode();
                var ghasts = GetComponent<MinecraftDriedGhasts>();
                if (ghasts != null) ghasts.EnterMode();
                var pistons = GetComponent<MinecraftPistons>();
                if (pistons != null) pistons.EnterMode();
                var rails = GetComponent<MinecraftRails>();
                if (rails != null) rails.EnterMode();
                var fluids = GetComponent<MinecraftFluids>();
                if (fluids != null) fluids.EnterMode();
                var decorations = GetComponent<MinecraftDecorations>();
                if (decorations != null) decorations.EnterMode();
                var signs = GetComponent<MinecraftSigns>();
                if (signs != null) signs.EnterMode();
                var commandBlockEntities = GetComponent<MinecraftCommandBlockEntities>();
                if (commandBlockEntities != null) commandBlockEntities.EnterMode();
                // A universe set up before gets back its own simulation and mob motion once every
                // subsystem has entered.
                if (universe != null) universe.RestoreMinecraft(minecraftController, GameController);
                minecraftController.RefreshWorld();

                MinecraftCamera camScript = minecraftCamera != null ? minecraftCamera.GetComponent<MinecraftCamera>() : null;
                if (camScript != null) {
                    camScript.mouseSensitivity = MinecraftOptions.LookSensitivity;
                    // DeltaAngle turns the 0 to 360 Euler pitch into −180 to 180, so a school
                    // camera at 350 degrees gives −10. The block camera then starts with the same
                    // up-or-down look.
                    float pitch = baldiCamera != null ? Mathf.DeltaAngle(0f, baldiCamera.transform.eulerAngles.x) : 0f;
                    camScript.SyncRotation(pitch);
                    camScript.SnapToTarget();
                }
            }
            else
            {
                // Leaving mirrors entering in reverse: the block universe is kept before its
                // subsystems exit, then the school gets back its progress, position, colliders,
                // HUD, camera and tags.
                var universe = GetComponent<MinecraftUniverseState>();
                // The block universe is captured while every subsystem is still active, because
                // their ExitMode calls come next.
                if (universe != null) universe.CaptureMinecraft(minecraftController, GameController);
                // Subsystems exit in roughly the reverse order of entering. The controller exits,
                // and then the block world, only after all of them, and the school state is
                // restored last.
                GetComponent<MinecraftCommandBlockEntities>()?.ExitMode(); GetComponent<MinecraftSigns>()?.ExitMode(); GetComponent<MinecraftDecorations>()?.ExitMode();
                GetComponent<MinecraftFluids>()?.ExitMode(); GetComponent<MinecraftRails>()?.ExitMode(); GetComponent<MinecraftPistons>()?.ExitMode(); GetComponent<MinecraftDriedGhasts>()?.ExitMode();
                GetComponent<MinecraftSculk>()?.ExitMode(); GetComponent<MinecraftRedstoneWorld>()?.ExitMode(); GetComponent<MinecraftBlockConnections>()?.ExitMode(); GetComponent<MinecraftFallingBlocks>()?.ExitMode();
                GetComponent<MinecraftFire>()?.ExitMode(); GetComponent<MinecraftExplosives>()?.ExitMode(); GetComponent<MinecraftLeads>()?.ExitMode(); GetComponent<MinecraftBoats>()?.ExitMode();
                GetComponent<MinecraftEntityWorld>()?.ExitMode(); GetComponent<MinecraftSchoolDiscipline>()?.ExitMode(); GetComponent<MinecraftCombat>()?.ExitMode(); GetComponent<MinecraftInventory>()?.ExitMode();
                // Containers, beacons and visual effects have no EnterMode but hide what they show.
                GetComponent<MinecraftContainers>()?.ExitMode(); GetComponent<MinecraftBeacons>()?.ExitMode(); GetComponent<MinecraftVisualEffects>()?.ExitMode();
                minecraftController.ExitMode();
                GetComponent<MinecraftBlockWorld>()?.ExitMode();
                if (universe != null) universe.RestoreSchool(GameController);

                // Destroyed colliders are skipped. The rest get their captured flags back.
                foreach (var kvp in colliderStates) if (kvp.Key != null) kvp.Key.enabled = kvp.Value;
                // The obstacle is switched on whatever its state was before entering, because its
                // earlier state was not saved.
                if (obstacle != null) obstacle.enabled = true;
                foreach (var kvp in hudStates) if (kvp.Key != null) kvp.Key.SetActive(kvp.Value);
                if (minecraftCamera != null) { minecraftCamera.gameObject.SetActive(false); minecraftCamera.tag = "Untagged"; }
                if (baldiCamera != null) { baldiCamera.gameObject.SetActive(true); baldiCamera.tag = "MainCamera"; }
                gameObject.tag = "Player";
            }
        }

        // These flags and the simulation settings below are written on every call, whether or not
        // a transition ran.
        if (BaldiPlayer != null) { BaldiPlayer.isMinecraftMode = isMinecraftMode; }
        if (GameController != null) { GameController.isMinecraftMode = isMinecraftMode; }

        if (isMinecraftMode) {
            gameObject.tag = isCreative || isSpectator ? "Untagged" : "Player";
        }

        if (minecraftController.Simulation != null) {
            minecraftController.Simulation.creative = isCreative;
            minecraftController.Simulation.spectator = isSpectator;
            if (!isCreative && !isSpectator) minecraftController.Simulation.flying = false;
        }

        // This is reached only if nothing above threw, so a failed switch leaves applied at the
        // old mode.
        applied = isMinecraftMode;
        MinecraftPlayerStats statsPanel = GetComponent<MinecraftPlayerStats>();
        if (statsPanel != null) statsPanel.UpdateUI();
        Physics.SyncTransforms();
    }

    void OnDestroy()
    {
        // Clears the static reference only if it still points to this object, so a newer instance
        // is left in place.
        if (Instance == this)
        {
            Instance = null;
        }
    }
}
