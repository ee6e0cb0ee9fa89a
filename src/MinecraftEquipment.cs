/*
 * Recomputes the player's armour, toughness, knockback resistance, water efficiency, sneaking
 * speed, oxygen bonus and elytra flag from base values plus what the inventory holds, and writes
 * them into the stats and motor components. Tick reapplies these values and wears the chest item
 * down while the motor reports gliding. ProtectionFor and HurtArmor serve damage handling, and
 * TryTotem turns a lethal hit into survival. Component references are fetched lazily by Resolve,
 * which each public method calls first.
 */
using UnityEngine;

/// Applies worn equipment, its enchantments, the elytra and the totem of
/// undying to the player's stats and motor.
public class MinecraftEquipment : MonoBehaviour
{
    /// <summary>
    /// Base values are added to the inventory's contributions before clamping, so they shift the
    /// results but cannot push them past the ranges in Apply.
    /// </summary>
    public float BaseArmor;
    public float BaseToughness;
    public float BaseKnockbackResistance;
    public float BaseWaterEfficiency;
    public float BaseSneakingSpeed = 0.3f;
    public float BaseOxygenBonus;

    private MinecraftInventory inventory;
    private MinecraftPlayerController motor;
    private MinecraftPlayerStats stats;
    private int glidingTicks;

    /// <summary>
    /// Only references that are still null are looked up, so repeated calls are cheap and a
    /// component added later is still found.
    /// </summary>
    void Resolve()
    {
        if (inventory == null) inventory = GetComponent<MinecraftInventory>();
        if (motor == null) motor = GetComponent<MinecraftPlayerController>();
        if (stats == null) stats = GetComponent<MinecraftPlayerStats>();
    }

    public void Apply()
    {
        Resolve();
        if (inventory == null || motor == null || stats == null) return;
        stats.armor = Mathf.Clamp(BaseArmor + inventory.Armor, 0f, 30f);
        stats.toughness = Mathf.Clamp(BaseToughness + inventory.Toughness, 0f, 20f);
        // The lower bound of -2 lets knockback resistance go negative, while the upper bound of 1
        // caps it.
        motor.attributes.knockbackResistance = Mathf.Clamp(BaseKnockbackResistance + inventory.KnockbackResistance, -2f, 1f);
        // Each depth_strider level adds a third: level 3 gives BaseWaterEfficiency + 1, which
        // Clamp01 limits to 1.
        motor.attributes.waterEfficiency = Mathf.Clamp01(BaseWaterEfficiency + inventory.slots[36].GetEnchantment("depth_strider") * (1f / 3f));
        // With the default base of 0.3, swift_sneak level 2 gives 0.3 + 0.3 = 0.6, and level 5
        // would reach 1.05 and clamp to 1.
        motor.attributes.sneakingSpeed = Mathf.Clamp01(BaseSneakingSpeed + inventory.slots[37].GetEnchantment("swift_sneak") * 0.15f);
        // The respiration level is added whole, with no scaling or clamp.
        stats.oxygenBonus = BaseOxygenBonus + inventory.slots[39].GetEnchantment("respiration");
        MinecraftItemStack chest = inventory.slots[38];
        // An elytra or glider item in the chest slot counts unless it is worn
        // down to its last point of durability.
        motor.attributes.elytraEquipped = !chest.IsEmpty &&
            ((chest.Definition.elytra || chest.components.ContainsKey("minecraft:glider")) &&
             (chest.MaxDamage == 0 || chest.damage < chest.MaxDamage - 1));
    }

    public void Tick()
    {
        Apply();
        if (motor.Simulation != null && motor.Simulation.gliding)
        {
            // The counter is incremented before the test, so the first point of wear falls on the
            // 20th consecutive gliding tick. Any tick without gliding resets it, so glides shorter
            // than 20 ticks cost no durability.
            if (++glidingTicks % 20 == 0) inventory.DamageSlot(38, 1);
        }
        else glidingTicks = 0;
    }

    public float ProtectionFor(MinecraftPlayerStats.DamageKind kind)
    {
        Resolve();
        if (inventory == null) return 0;
        // The result is a sum of enchantment points: protection 4 plus feather_falling 2 on a fall
        // gives 4 + 3 × 2 = 10.
        int total = inventory.GetArmorEnchantment("protection");
        if (kind == MinecraftPlayerStats.DamageKind.Fall) total += 3 * inventory.GetArmorEnchantment("feather_falling");
        if (kind == MinecraftPlayerStats.DamageKind.Fire || kind == MinecraftPlayerStats.DamageKind.FireContact ||
            kind == MinecraftPlayerStats.DamageKind.Lava) total += 2 * inventory.GetArmorEnchantment("fire_protection");
        if (kind == MinecraftPlayerStats.DamageKind.Projectile) total += 2 * inventory.GetArmorEnchantment("projectile_protection");
        if (kind == MinecraftPlayerStats.DamageKind.Explosion) total += 2 * inventory.GetArmorEnchantment("blast_protection");
        return total;
    }

    public void HurtArmor(float amount, MinecraftPlayerStats.DamageKind kind)
    {
        Resolve();
        if (inventory == null || amount <= 0) return;
        // Wear is a quarter of the damage, rounded down, but at least 1: 3 damage gives 1 point,
        // and 10 gives 2.
        int durability = Mathf.Max(1, Mathf.FloorToInt(amount / 4f));
        for (int i = 36; i < 40; i++)
        {
            MinecraftItemStack stack = inventory.slots[i];
            MinecraftItemDefinition definition = stack.Definition;
            // Only equippable items marked damageOnHurt and having a positive maximum durability
            // lose durability. Empty slots and undamageable items are skipped.
            if (stack.IsEmpty || definition == null || !definition.equippable || !definition.damageOnHurt || stack.MaxDamage <= 0) continue;
            // Fire-resistant items take no wear from fire or lava, and
            // explosion-resistant ones none from explosions.
            if ((kind == MinecraftPlayerStats.DamageKind.Fire ||
                 kind == MinecraftPlayerStats.DamageKind.FireContact ||
                 kind == MinecraftPlayerStats.DamageKind.Lava) &&
                definition.damageResistantTag == "minecraft:is_fire") continue;
            if (kind == MinecraftPlayerStats.DamageKind.Explosion &&
                definition.damageResistantTag == "minecraft:is_explosion") continue;
            inventory.DamageSlot(i, durability);
        }
    }

    /// Returns whether a carried totem consumed a lethal hit.
    public bool TryTotem()
    {
        Resolve();
        MinecraftIntegrationManager manager = GetComponent<MinecraftIntegrationManager>();
        if (inventory == null || manager == null || !manager.isMinecraftMode || manager.isCreative || manager.isSpectator) return false;
        // The held totem is used first, otherwise the offhand's. A copy is
        // taken before the slot is drained so the presentation can show it.
        int slot = !inventory.Held.IsEmpty && inventory.Held.id == "minecraft:totem_of_undying" ? inventory.selected
            : !inventory.Offhand.IsEmpty && inventory.Offhand.id == "minecraft:totem_of_undying" ? 40 : -1;
        // When neither hand holds a totem, the hit stays lethal and nothing is changed.
        if (slot < 0) return false;
        MinecraftItemStack consumed = inventory.GetSlot(slot).Clone();
        inventory.Remove(slot, 1);
        // Health is set to exactly 1 rather than raised by an amount.
        stats.health = 1f;
        MinecraftPlayerEffects effects = GetComponent<MinecraftPlayerEffects>();
        // The existing effects are cleared before the three totem effects are given.
        effects.Clear();
        effects.Give("regeneration", 900, 1, false, false);
        effects.Give("absorption", 100, 1, false, false);
        effects.Give("fire_resistance", 800, 0, false, false);
        // Plays the totem presentation, adding the component when missing.
        MinecraftTotemPresentation totem = GetComponent<MinecraftTotemPresentation>();
        if (totem == null) totem = gameObject.AddComponent<MinecraftTotemPresentation>();
        totem.Activate(consumed);
        return true;
    }
}
