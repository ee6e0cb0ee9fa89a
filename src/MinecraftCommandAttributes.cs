/*
 * Backs attribute commands for one bound target. It validates attribute ids, keeps a per-id record
 * of base value, reset value and named modifiers, and pushes the computed result into the target's
 * components. Bind must run first, because every public method goes through Require, which reads
 * the target and creates the record on first use. SetBase, ResetBase, Add and Remove change the
 * record and then call Apply, which folds the modifiers over the base and hands the total to Write
 * to clamp and store. Non-player targets support only max_health.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

public sealed class MinecraftCommandAttributes : MonoBehaviour
{
    /// <summary>
    /// Accepted names without the namespace prefix; Require checks the stripped id against this
    /// list, so both armor and minecraft:armor pass.
    /// </summary>
    public static readonly string[] Ids = { "armor", "armor_toughness", "attack_damage", "attack_speed", "attack_knockback", "entity_interaction_range",
        "knockback_resistance", "max_health", "movement_speed", "gravity", "jump_strength", "step_height", "safe_fall_distance", "sneaking_speed",
        "water_movement_efficiency", "movement_efficiency", "oxygen_bonus", "air_drag_modifier", "friction_modifier", "bounciness", "block_break_speed",
        "mining_efficiency", "submerged_mining_speed", "block_interaction_range" };

    /// <summary>
    /// Per-attribute record created by Require on first use and never removed afterwards.
    /// </summary>
    private sealed class Value
    {
        /// <summary>
        /// The value ResetBase restores: the player default for players, or the max health read at
        /// first use for other targets.
        /// </summary>
        public double original;
        /// <summary>
        /// Base before modifiers; Apply starts from it.
        /// </summary>
        public double baseValue;
        /// <summary>
        /// Modifiers by name; Add rejects a second modifier with the same name.
        /// </summary>
        public readonly Dictionary<string, ModifierValue> modifiers = new Dictionary<string, ModifierValue>();
    }

    private sealed class ModifierValue
    {
        public double value;
        /// <summary>
        /// One of add_value, add_multiplied_base or add_multiplied_total, checked in Add.
        /// </summary>
        public string operation;
    }

    private MinecraftCommandTarget target;
    private readonly Dictionary<string, Value> values = new Dictionary<string, Value>();

    /// <summary>
    /// Must be called before any other public member, because Require dereferences target at once.
    /// </summary>
    public void Bind(MinecraftCommandTarget value) { target = value; }

    private static string Key(string id)
    {
        // Strips the 10-character namespace prefix, so minecraft:gravity becomes gravity; other
        // ids pass unchanged.
        return id.StartsWith("minecraft:") ? id.Substring(10) : id;
    }

    public void Require(string id)
    {
        // Non-living targets fail before the id is even looked at.
        if (!target.IsLiving)
            throw new MinecraftCommandException(MinecraftCommandLanguage.Text("commands.attribute.failed.entity", target.Name), -1);
        // Unknown ids fail, and non-players accept only max_health, the one attribute Read and
        // Write handle for them.
        if (!System.Array.Exists(Ids, value => value == Key(id)) || (!target.IsPlayer && Key(id) != "max_health"))
            throw new MinecraftCommandException("Entity " + target.Name + " does not have attribute '" + id + "'", -1);
        if (!values.ContainsKey(id))
        {
            // First use captures the base reading, so the record starts from the live component
            // state.
            double current = Read(id, false);
            values[id] = new Value { original = target.IsPlayer ? PlayerDefault(Key(id)) : current, baseValue = current };
        }
    }

    public double GetBase(string id)
    {
        // Returns the stored base, not a fresh reading, so component changes made by other code
        // after first use are not seen here.
        Require(id);
        return values[id].baseValue;
    }

    public double Get(string id)
    {
        // Reads the live effective value rather than Apply's result, so modifiers show only
        // through what Write stored, plus any bonus the reading itself adds, such as the
        // Efficiency term for mining_efficiency.
        Require(id);
        return Read(id, true);
    }

    public void SetBase(string id, double value)
    {
        Require(id);
        values[id].baseValue = value;
        Apply(id);
    }

    public void ResetBase(string id)
    {
        Require(id);
        // For players this comes from PlayerDefault, which returns 0 for keys it does not list,
        // such as armor.
        values[id].baseValue = values[id].original;
        Apply(id);
    }

    public void Add(string id, string modifier, double value, string operation)
    {
        Require(id);
        // The operation and duplicate checks run before anything is stored, so a failed Add leaves
        // the record and the components unchanged.
        if (!new[] { "add_value", "add_multiplied_base", "add_multiplied_total" }.Contains(operation))
            throw new MinecraftCommandException("Incorrect modifier operation", -1);
        if (values[id].modifiers.ContainsKey(modifier))
            throw new MinecraftCommandException("Modifier '" + modifier + "' is already present", -1);
        values[id].modifiers[modifier] = new ModifierValue { value = value, operation = operation };
        Apply(id);
    }

    public void Remove(string id, string modifier)
    {
        Require(id);
        // An unknown name becomes the not-found error; Apply runs only after an actual removal.
        if (!values[id].modifiers.Remove(modifier))
            throw new MinecraftCommandException("Modifier '" + modifier + "' was not found", -1);
        Apply(id);
    }

    public double Modifier(string id, string modifier)
    {
        Require(id);
        if (!values[id].modifiers.TryGetValue(modifier, out ModifierValue value))
            throw new MinecraftCommandException("Modifier '" + modifier + "' was not found", -1);
        // Only the amount is returned; the operation stays internal.
        return value.value;
    }

    /// <summary>
    /// Reset targets for player attributes, read once when Require creates the record.
    /// </summary>
    private static double PlayerDefault(string key)
    {
        switch (key)
        {
            case "max_health": return 20d;
            case "attack_damage": return 1d;
            case "attack_speed": return 4d;
            case "entity_interaction_range":
            case "safe_fall_distance": return 3d;
            case "movement_speed": return 0.1000000014901161d;
            case "gravity": return 0.08d;
            case "jump_strength": return 0.4199999868869781d;
            case "step_height": return 0.6d;
            case "sneaking_speed": return 0.3d;
            case "air_drag_modifier":
            case "friction_modifier":
            case "block_break_speed": return 1d;
            case "submerged_mining_speed": return 0.2d;
            case "block_interaction_range": return 4.5d;
            default: return 0d;
        }
    }

    /// <summary>
    /// Three passes in a fixed order: add_value amounts are summed onto the base, each
    /// add_multiplied_base adds that sum times its amount, then each add_multiplied_total scales
    /// the running result. Base 1 with +2, a base multiplier of 0.5 and a total multiplier of 1
    /// gives 3, then 3 + 1.5 = 4.5, then 4.5 × 2 = 9. Within a pass, the order of dictionary
    /// entries does not change the result.
    /// </summary>
    private void Apply(string id)
    {
        Value value = values[id];
        double total = value.baseValue;
        foreach (ModifierValue modifier in value.modifiers.Values)
            if (modifier.operation == "add_value")
                total += modifier.value;
        double multiplied = total;
        foreach (ModifierValue modifier in value.modifiers.Values)
            if (modifier.operation == "add_multiplied_base")
                multiplied += total * modifier.value;
        foreach (ModifierValue modifier in value.modifiers.Values)
            if (modifier.operation == "add_multiplied_total")
                multiplied *= 1d + modifier.value;
        // Write clamps, so the stored component value can differ from this total.
        Write(id, multiplied);
    }

    private double Read(string id, bool effective)
    {
        string key = Key(id);
        // Only max_health gets this far for non-players, so the key is not consulted.
        if (!target.IsPlayer) return target.npc.MaxHealth;
        MinecraftIntegrationManager player = target.player;
        MinecraftAttributes attributes = player.minecraftController.attributes;
        MinecraftPlayerStats stats = player.GetComponent<MinecraftPlayerStats>();
        MinecraftEquipment equipment = player.GetComponent<MinecraftEquipment>();
        MinecraftCombat combat = player.GetComponent<MinecraftCombat>();
        MinecraftPlayerEffects effects = player.GetComponent<MinecraftPlayerEffects>();
        switch (key)
        {
            // The base reading removes 4 per Health Boost step, counted as amplifier plus one, and
            // Write adds the same amount back. Writing a freshly read base therefore leaves
            // maxHealth as it was while the effect is unchanged.
            case "max_health": return stats.maxHealth - (!effective && effects != null ? 4 * (effects.Amplifier("health_boost") + 1) : 0);
            case "armor": return effective ? stats.armor : equipment.BaseArmor;
            case "armor_toughness": return effective ? stats.toughness : equipment.BaseToughness;
            case "attack_damage": return effective ? combat.AttackDamage : combat.BaseAttackDamage;
            case "attack_speed": return effective ? combat.AttackSpeed : combat.BaseAttackSpeed;
            case "attack_knockback": return combat.BaseAttackKnockback;
            case "entity_interaction_range": return combat.BaseAttackRange;
            // Falls back to the stored attribute when no simulation exists, even for the effective
            // reading.
            case "movement_speed": return effective && player.minecraftController.Simulation != null ? player.minecraftController.Simulation.MovementSpeed : attributes.movementSpeed;
            case "knockback_resistance": return effective ? attributes.knockbackResistance : equipment.BaseKnockbackResistance;
            case "water_movement_efficiency": return effective ? attributes.waterEfficiency : equipment.BaseWaterEfficiency;
            case "sneaking_speed": return effective ? attributes.sneakingSpeed : equipment.BaseSneakingSpeed;
            case "oxygen_bonus": return effective ? stats.oxygenBonus : equipment.BaseOxygenBonus;
            case "gravity": return attributes.gravity;
            case "jump_strength": return attributes.jumpStrength;
            case "step_height": return attributes.stepHeight;
            // Same pairing as max_health, with jump_boost contributing amplifier plus one.
            case "safe_fall_distance": return attributes.safeFallDistance - (!effective && effects != null ? effects.Amplifier("jump_boost") + 1 : 0);
            case "movement_efficiency": return attributes.movementEfficiency;
            case "air_drag_modifier": return attributes.airDragModifier;
            case "friction_modifier": return attributes.frictionModifier;
            case "bounciness": return attributes.bounciness;
            case "block_break_speed": return player.GetComponent<MinecraftBlockWorld>().BaseBlockBreakSpeed;
            case "mining_efficiency":
                MinecraftBlockWorld world = player.GetComponent<MinecraftBlockWorld>();
                int efficiency = player.GetComponent<MinecraftInventory>().Held.GetEnchantment("efficiency");
                // The effective value adds level squared plus one for Efficiency on the held item,
                // so level 3 adds 10, then clamps to 0–1024.
                return effective ? Mathf.Clamp(world.BaseMiningEfficiency + (efficiency > 0 ? efficiency * efficiency + 1 : 0), 0f, 1024f) : world.BaseMiningEfficiency;
            case "submerged_mining_speed":
                float submerged = player.GetComponent<MinecraftBlockWorld>().BaseSubmergedMiningSpeed;
                // The effective reading multiplies by 5 when the item in slot 39 has
                // aqua_affinity, capped at 20.
                return effective ? Mathf.Clamp(submerged * (player.GetComponent<MinecraftInventory>().GetSlot(39).GetEnchantment("aqua_affinity") > 0 ? 5 : 1), 0f, 20f) : submerged;
            case "block_interaction_range":
                float interaction = player.GetComponent<MinecraftBlockWorld>().BlockInteractionRange;
                // Creative mode adds 0.5 to the effective range, capped at 64.
                return effective ? Mathf.Clamp(interaction + (player.isCreative ? 0.5f : 0f), 0f, 64f) : interaction;
            default: throw new MinecraftCommandException("Unsupported attribute " + id, -1);
        }
    }

    /// <summary>
    /// Clamps each value to its own range before storing it; the ranges differ per key, for example
    /// −2 to 1 for knockback_resistance and −1 to 1 for gravity.
    /// </summary>
    private void Write(string id, double value)
    {
        string key = Key(id);
        if (!target.IsPlayer)
        {
            // Non-players store max health clamped to 1–1024 and return early, skipping the
            // equipment and UI calls below.
            target.npc.SetMaxHealth((float)Math.Max(1d, Math.Min(1024d, value))); return;
        }
        MinecraftIntegrationManager player = target.player;
        MinecraftAttributes attributes = player.minecraftController.attributes;
        MinecraftPlayerStats stats = player.GetComponent<MinecraftPlayerStats>();
        MinecraftEquipment equipment = player.GetComponent<MinecraftEquipment>();
        MinecraftCombat combat = player.GetComponent<MinecraftCombat>();
        MinecraftPlayerEffects effects = player.GetComponent<MinecraftPlayerEffects>();
        switch (key)
        {
            // Adds the Health Boost amount back before clamping, so maxHealth holds the boosted
            // maximum; current health is then cut down to it, never raised.
            case "max_health": stats.maxHealth = (float)Math.Max(1d, Math.Min(1024d, value + (effects != null ? 4 * (effects.Amplifier("health_boost") + 1) : 0)));
                stats.health = Math.Min(stats.health, stats.maxHealth); break;
            case "armor": equipment.BaseArmor = (float)Math.Max(0d, Math.Min(30d, value)); break;
            case "armor_toughness": equipment.BaseToughness = (float)Math.Max(0d, Math.Min(20d, value)); break;
            case "attack_damage": combat.BaseAttackDamage = (float)Math.Max(0d, Math.Min(2048d, value)); break;
            case "attack_speed": combat.BaseAttackSpeed = (float)Math.Max(0d, Math.Min(1024d, value)); break;
            case "attack_knockback": combat.BaseAttackKnockback = (float)Math.Max(0d, Math.Min(5d, value)); break;
            case "entity_interaction_range": combat.BaseAttackRange = (float)Math.Max(0d, Math.Min(64d, value)); break;
            case "movement_speed": attributes.movementSpeed = (float)Math.Max(0d, Math.Min(1024d, value)); break;
            case "knockback_resistance": equipment.BaseKnockbackResistance = (float)Math.Max(-2d, Math.Min(1d, value)); break;
            case "water_movement_efficiency": equipment.BaseWaterEfficiency = (float)Math.Max(0d, Math.Min(1d, value)); break;
            case "sneaking_speed": equipment.BaseSneakingSpeed = (float)Math.Max(0d, Math.Min(1d, value)); break;
            case "oxygen_bonus": equipment.BaseOxygenBonus = (float)Math.Max(0d, Math.Min(1024d, value)); break;
            case "gravity": attributes.gravity = Math.Max(-1d, Math.Min(1d, value)); break;
            case "jump_strength": attributes.jumpStrength = (float)Math.Max(0d, Math.Min(32d, value)); break;
            case "step_height": attributes.stepHeight = (float)Math.Max(0d, Math.Min(10d, value)); break;
            // Jump Boost amount added back as in Read, then clamped to ±1024.
            case "safe_fall_distance": attributes.safeFallDistance = Math.Max(-1024d, Math.Min(1024d, value + (effects != null ? effects.Amplifier("jump_boost") + 1 : 0))); break;
            case "movement_efficiency": attributes.movementEfficiency = (float)Math.Max(0d, Math.Min(1d, value)); break;
            case "air_drag_modifier": attributes.airDragModifier = (float)Math.Max(0d, Math.Min(2048d, value)); break;
            case "friction_modifier": attributes.frictionModifier = (float)Math.Max(0d, Math.Min(2048d, value)); break;
            case "bounciness": attributes.bounciness = (float)Math.Max(0d, Math.Min(1d, value)); break;
            case "block_break_speed": player.GetComponent<MinecraftBlockWorld>().BaseBlockBreakSpeed = (float)Math.Max(0d, Math.Min(1024d, value)); break;
            case "mining_efficiency": player.GetComponent<MinecraftBlockWorld>().BaseMiningEfficiency = (float)Math.Max(0d, Math.Min(1024d, value)); break;
            case "submerged_mining_speed": player.GetComponent<MinecraftBlockWorld>().BaseSubmergedMiningSpeed = (float)Math.Max(0d, Math.Min(20d, value)); break;
            case "block_interaction_range": player.GetComponent<MinecraftBlockWorld>().BlockInteractionRange = (float)Math.Max(0d, Math.Min(64d, value)); break;
        }
        // Runs after every player write whatever the key, so each change is followed by
        // equipment.Apply and a UI refresh.
        equipment.Apply();
        stats.UpdateUI();
    }
}
