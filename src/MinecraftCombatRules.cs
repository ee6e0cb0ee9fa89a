/*
 * Stateless combat formulas: attack cooldown strength, damage scaling, enchantment and critical
 * bonuses, armor and resistance reduction, shield wear, bow draw power and mace fall bonus.
 * AttackStrength yields a 0–1 value of the kind DamageScale and EnchantedDamage take as strength,
 * and EnchantedDamage is the only member that calls another one here.
 */
using System;

public static class MinecraftCombatRules
{
    public static float AttackStrength(int ticks, float attackSpeed, float partial = 0.5f)
    {
        if (attackSpeed <= 0f) return 0f;
        // Cooldown length in ticks at 20 per second: speed 4 gives 5 ticks, so ticks 2 with
        // partial 0.5 yields 2.5 / 5 = 0.5.
        float period = (float)(1d / attackSpeed * 20d);
        return Math.Min(1f, Math.Max(0f, (ticks + partial) / period));
    }

    public static float DamageScale(float strength)
    {
        // Quadratic from 0.2 at zero strength up to 1 at full strength; strength 0.5 gives 0.2 +
        // 0.25 × 0.8 = 0.4.
        return 0.2f + strength * strength * 0.8f;
    }

    public static float Sharpness(int level)
    {
        return level <= 0 ? 0f : 1f + (level - 1) * 0.5f;
    }

    public static float EnchantedDamage(float baseDamage, float bonus, float strength, bool critical, float itemBonus = 0f)
    {
        float damage = baseDamage * DamageScale(strength) + itemBonus;
        if (critical)
            damage *= 1.5f;
        return damage + bonus * strength;
    }

    public static float ArmorReduction(float damage, float armor, float toughness, float armorEffectiveness = 0f)
    {
        float inner = 2f + toughness / 4f;
        float reduction = Math.Min(20f, Math.Max(armor * 0.2f, armor - damage / inner)) / 25f;
        float effective = Math.Min(1f, Math.Max(0f, reduction + armorEffectiveness));
        float dealt = 1f - effective;
        return damage * dealt;
    }

    public static float ResistanceReduction(float damage, int level)
    {
        return damage * Math.Max(0, 25 - level * 5) / 25f;
    }

    public static int ShieldWear(float damage)
    {
        // Below 3 damage there is no wear; 3.5 damage gives floor(4.5) = 4.
        return damage < 3f ? 0 : (int)Math.Floor(1f + damage);
    }

    public static float BowPower(int useTicks)
    {
        float t = useTicks / 20f;
        return Math.Min(1f, (t * t + t * 2f) / 3f);
    }

    public static float MaceBonus(double fallDistance, int density)
    {
        double main = fallDistance <= 3d ? 4d * fallDistance :
            (fallDistance <= 8d ? 12d + 2d * (fallDistance - 3d) : 22d + fallDistance - 8d);
        return (float)(main + density * 0.5 * fallDistance);
    }
}
