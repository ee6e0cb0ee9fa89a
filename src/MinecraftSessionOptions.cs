/*
 * Holds the new-world choices (game mode, cheats, hardcore, difficulty, starter chest, game rules)
 * in static state, snapshots them with QueueLaunch, and applies that snapshot to a
 * MinecraftIntegrationManager through ApplyLaunchTo. Hardcore overrides the other choices: it
 * forces survival, Hard difficulty and no cheats, both when the selection is read back and when it
 * is applied. Game rules are stored as invariant-culture strings keyed by ids without
 * "minecraft:", and EnsureRules captures their defaults from MinecraftCommandRules before any rule
 * is read or copied. The manager recorded by ApplyLaunchTo is the only one that can get cheat
 * permissions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public static class MinecraftSessionOptions {
    public static readonly string[] GameModes = { "survival", "creative", "adventure", "spectator" };
    /// <summary>
    /// A copy of the selection taken at queue time; rules is its own dictionary, so editing the
    /// selection later does not change a queued launch.
    /// </summary>
    private struct Launch { public string mode; public bool cheats, starterChest, hardcore; public MinecraftPlayerStats.Difficulty difficulty; public Dictionary<string, string> rules; }
    private static Launch queued;
    private static bool pending, activeCheats, activeHardcore, selectedHardcore, selectedCheats;
    private static string selectedMode = "survival";
    private static MinecraftPlayerStats.Difficulty selectedDifficulty = MinecraftPlayerStats.Difficulty.Normal;
    private static Dictionary<string, string> defaults, selectedRules;
    private static MinecraftIntegrationManager activeManager;

    public static string SelectedGameMode {
        // Hardcore hides the stored mode without overwriting it, so turning hardcore off brings
        // the earlier mode back.
        get { return selectedHardcore ? "survival" : selectedMode; }
        set {
            // Array.IndexOf uses exact, case-sensitive string equality, so "Creative" is rejected.
            if (Array.IndexOf(GameModes, value) < 0) throw new ArgumentException("Unknown Minecraft game mode", "value");
            selectedMode = value;
        }
    }
    public static bool SelectedAllowCheats { get { return !selectedHardcore && selectedCheats; } set { selectedCheats = value; } }
    public static bool SelectedHardcore { get { return selectedHardcore; } set { selectedHardcore = value; } }
    /// <summary>
    /// Stays false until ApplyLaunchTo has bound a manager.
    /// </summary>
    public static bool IsHardcore { get { return activeManager != null && activeHardcore; } }
    public static bool SelectedKeepInventory { get { return GetSelectedRuleBool("keep_inventory"); } set { SetSelectedRuleBool("keep_inventory", value); } }
    public static bool SelectedMobGriefing { get { return GetSelectedRuleBool("mob_griefing"); } set { SetSelectedRuleBool("mob_griefing", value); } }
    public static bool SelectedStarterChest { get; set; }
    public static MinecraftPlayerStats.Difficulty SelectedDifficulty {
        get { return selectedHardcore ? MinecraftPlayerStats.Difficulty.Hard : selectedDifficulty; }
        set {
            if (!Enum.IsDefined(typeof(MinecraftPlayerStats.Difficulty), value)) throw new ArgumentOutOfRangeException("value");
            selectedDifficulty = value;
        }
    }
    public static bool ActiveAllowCheats { get { return activeManager != null && activeCheats && !activeHardcore; } }
    public static bool CanUsePlayerCommands { get { return ActiveAllowCheats; } }
    public static int PlayerPermissionLevel { get { return ActiveAllowCheats ? 2 : 0; } }
    public static int PermissionLevel(MinecraftIntegrationManager manager) {
        // Only the manager last passed to ApplyLaunchTo can reach level 2; any other manager gets
        // 0 even when cheats are on.
        return manager != null && manager == activeManager && activeCheats && !activeHardcore ? 2 : 0;
    }
    public static bool CanUseGameMasterBlocks(MinecraftIntegrationManager manager) {
        // Needs both creative mode and level 2; for example, a creative manager in a world without
        // cheats is refused.
        return manager != null && manager.isCreative && PermissionLevel(manager) >= 2;
    }
    public static bool IsGameMasterBlock(string id) {
        return id == "minecraft:command_block" || id == "minecraft:chain_command_block" ||
            id == "minecraft:repeating_command_block" || id == "minecraft:structure_block" ||
            id == "minecraft:jigsaw" || id == "minecraft:test_block" || id == "minecraft:test_instance_block";
    }

    /// <summary>
    /// Runs at subsystem registration so that static state from an earlier play session does not
    /// carry over.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetRuntime() {
        activeManager = null;
        activeCheats = activeHardcore = false;
        // Clearing defaults makes the EnsureRules call inside ResetSelection take a fresh snapshot
        // of the rule defaults.
        defaults = null;
        selectedRules = null;
        ResetSelection();
    }

    public static void ResetSelection() {
        selectedMode = "survival";
        selectedDifficulty = MinecraftPlayerStats.Difficulty.Normal;
        selectedCheats = selectedHardcore = false;
        SelectedStarterChest = false;
        // Also drops any launch queued before the reset.
        pending = false;
        EnsureRules();
        selectedRules = new Dictionary<string, string>(defaults);
    }

    public static void QueueLaunch() {
        EnsureRules();
        // Reading through the public properties bakes the hardcore overrides into the snapshot.
        queued = new Launch { mode = SelectedGameMode, cheats = SelectedAllowCheats, difficulty = SelectedDifficulty,
            starterChest = SelectedStarterChest, hardcore = selectedHardcore, rules = new Dictionary<string, string>(selectedRules) };
        pending = true;
    }

    public static void ApplyLaunchTo(MinecraftIntegrationManager manager) {
        // A manager that is already active is ignored, so a repeated call does not reset its mode
        // or rules or queue a second starter chest.
        if (manager == null || activeManager == manager) return;
        EnsureRules();
        // With nothing queued, the fallback is survival, Normal difficulty, no cheats, no hardcore
        // and the default rules.
        Launch launch = pending ? queued : new Launch { mode = "survival", difficulty = MinecraftPlayerStats.Difficulty.Normal, rules = new Dictionary<string, string>(defaults) };
        // A queued launch is used only once.
        pending = false;

        activeManager = manager;
        activeHardcore = launch.hardcore;
        activeCheats = launch.cheats && !launch.hardcore;
        MinecraftControlOptions.ResetInput();
        // Survival is the case where all three flags stay false, which hardcore also forces.
        manager.isCreative = !launch.hardcore && launch.mode == "creative";
        manager.isAdventure = !launch.hardcore && launch.mode == "adventure";
        manager.isSpectator = !launch.hardcore && launch.mode == "spectator";
        MinecraftPlayerStats stats = manager.GetComponent<MinecraftPlayerStats>();
        if (stats != null) stats.difficulty = launch.hardcore ? MinecraftPlayerStats.Difficulty.Hard : launch.difficulty;
        // Resetting first means any rule absent from the launch dictionary ends at its default.
        MinecraftCommandRules.Reset();
        ApplyRules(launch.rules);
        if (launch.starterChest) {
            MinecraftStarterChest starter = manager.GetComponent<MinecraftStarterChest>();
            if (starter == null) starter = manager.gameObject.AddComponent<MinecraftStarterChest>();
            starter.Queue();
        }
    }

    public static IEnumerable<string> GameRuleKeys { get { EnsureRules(); return MinecraftCommandRules.Keys; } }
    /// <summary>
    /// max_block_modifications must be at least 1; every other integer rule may be 0.
    /// </summary>
    public static int RuleMinimum(string id) { return NormalizeRule(id) == "max_block_modifications" ? 1 : 0; }
    /// <summary>
    /// An unknown id throws KeyNotFoundException from the dictionary lookup.
    /// </summary>
    public static string GetSelectedRuleValue(string id) { EnsureRules(); id = NormalizeRule(id); return selectedRules[id]; }
    public static string GetDefaultRuleValue(string id) { EnsureRules(); return defaults[NormalizeRule(id)]; }
    /// <summary>
    /// bool.Parse throws if the id names an integer rule, since its value is a number such as "3".
    /// </summary>
    public static bool GetSelectedRuleBool(string id) { return bool.Parse(GetSelectedRuleValue(id)); }
    public static int GetSelectedRuleInt(string id) {
        return int.Parse(GetSelectedRuleValue(id), CultureInfo.InvariantCulture);
    }
    public static void SetSelectedRuleBool(string id, bool value) {
        EnsureRules(); id = NormalizeRule(id);
        if (!selectedRules.ContainsKey(id) || MinecraftCommandRules.IsInteger(id)) throw new ArgumentException("Unknown boolean game rule", "id");
        selectedRules[id] = value ? "true" : "false";
    }
    public static void SetSelectedRuleInt(string id, int value) {
        EnsureRules(); id = NormalizeRule(id);
        if (!selectedRules.ContainsKey(id) || !MinecraftCommandRules.IsInteger(id)) throw new ArgumentException("Unknown integer game rule", "id");
        // For example, setting max_block_modifications to 0 throws because its minimum is 1.
        if (value < RuleMinimum(id)) throw new ArgumentOutOfRangeException("value");
        selectedRules[id] = value.ToString(CultureInfo.InvariantCulture);
    }
    public static void ResetSelectedRules() { EnsureRules(); selectedRules = new Dictionary<string, string>(defaults); }

    /// <summary>
    /// Removes every occurrence of "minecraft:", not only a leading one.
    /// </summary>
    private static string NormalizeRule(string id) { return id.Replace("minecraft:", ""); }

    private static Dictionary<string, string> SnapshotRules() {
        Dictionary<string, string> result = new Dictionary<string, string>();
        foreach (string key in MinecraftCommandRules.Keys) {
            // Writes values in the same invariant format that ApplyRules and the getters parse
            // back.
            result[key] = MinecraftCommandRules.IsInteger(key)
                ? MinecraftCommandRules.GetInt(key).ToString(CultureInfo.InvariantCulture)
                : (MinecraftCommandRules.GetBool(key) ? "true" : "false");
        }
        return result;
    }

    private static void ApplyRules(Dictionary<string, string> values) {
        if (values == null) return;
        foreach (KeyValuePair<string, string> pair in values) {
            if (MinecraftCommandRules.IsInteger(pair.Key))
                MinecraftCommandRules.SetInt(pair.Key, int.Parse(pair.Value, CultureInfo.InvariantCulture));
            else
                MinecraftCommandRules.SetBool(pair.Key, bool.Parse(pair.Value));
        }
    }

    /// <summary>
    /// The first call snapshots the live rules, resets to read the defaults, then restores the live
    /// rules, so capturing defaults does not change a running game.
    /// </summary>
    private static void EnsureRules() {
        if (defaults == null) {
            Dictionary<string, string> current = SnapshotRules();
            MinecraftCommandRules.Reset();
            defaults = SnapshotRules();
            ApplyRules(current);
        }
        if (selectedRules == null) selectedRules = new Dictionary<string, string>(defaults);
    }
}
