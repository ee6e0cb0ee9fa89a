using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// The player's mob effects.  Each one lasts for a number of game ticks and is
// applied to the attributes that the movement and stats components read:
// speedLevel, slownessLevel, jumpBoost, safeFallDistance and the like.
// A weaker effect of the same kind waits beneath a stronger one until the
// stronger one lapses.
//
// Instant effects are never left active: "instant_health" heals and
// "instant_damage" hurts at once, and "saturation" adds hunger at once.
// Every other kind stays until its tick count runs out.
// A minus-one duration is infinite while nothing clears it.
public class MinecraftPlayerEffects : MonoBehaviour
{
    [Serializable]
    public class Effect
    {
        public string id;
        public int duration; // ticks left; -1 never runs out
        public int amplifier; // level above one; a second level is amplifier 1
        public bool hideParticles;
        public bool ambient;
        public bool showIcon = true;
        public Effect hidden; // a weaker copy of this kind beneath this one
        // A deep copy of this effect, with the copies beneath it.
        public Effect Clone()
        {
            return new Effect { id = id, duration = duration, amplifier = amplifier,
                hideParticles = hideParticles, ambient = ambient, showIcon = showIcon,
                hidden = hidden != null ? hidden.Clone() : null };
        }
    }

    private MinecraftPlayerStats stats;
    private MinecraftPlayerController motor;
    private readonly List<Effect> entries = new List<Effect>();

    // Ticks simulated so far; the repeating effects of a never-ending effect
    // run at intervals measured on it.
    private int ticks;
    private int healthBonus;   // max health the health boost has added so far
    private int absorptionMax; // headroom the absorption effect allows
    private double fallBonus;  // jump-boost bonus applied to safeFallDistance so far

    // The active effects, for the debug console to list.
    public IReadOnlyList<Effect> Entries => entries;

    // Every effect id the game knows, without the "minecraft:" namespace.
    static readonly string[] ids = {
        "speed", "slowness", "haste", "mining_fatigue", "strength", "instant_health",
        "instant_damage", "jump_boost", "nausea", "regeneration", "resistance",
        "fire_resistance", "water_breathing", "invisibility", "blindness", "night_vision",
        "hunger", "weakness", "poison", "wither", "health_boost", "absorption",
        "saturation", "glowing", "levitation", "luck", "unluck", "slow_falling",
        "conduit_power", "dolphins_grace", "bad_omen", "hero_of_the_village",
        "darkness", "trial_omen", "raid_omen", "wind_charged", "weaving", "oozing",
        "infested", "breath_of_the_nautilus" };

    // All effect ids, with the "minecraft:" namespace, for the console's help text.
    public static IEnumerable<string> EffectIds
    {
        get { foreach (var id in ids) yield return "minecraft:" + id; }
    }

    static string Key(string id)
    {
        // Both "minecraft:speed" and "speed" map to the same key. Null passes through and matches
        // no id.
        return id != null && id.StartsWith("minecraft:", StringComparison.Ordinal)
            ? id.Substring("minecraft:".Length) : id;
    }

    public static bool IsValid(string id)
    {
        return Array.IndexOf(ids, Key(id)) >= 0;
    }

    // Whether an effect of this id is active.
    public bool Has(string id)
    {
        return Find(id) != null;
    }

    // The level this effect runs at: the amplifier, zero for the first level,
    // -1 when it is not active.
    public int Amplifier(string id)
    {
        return Find(id)?.amplifier ?? -1;
    }

    Effect Find(string id)
    {
        string key = Key(id);
        return entries.Find(e => e.id == key);
    }

    void Resolve()
    {
        // Components are looked up lazily, so every public entry point works before Start and
        // after the components are added.
        if (stats == null) stats = GetComponent<MinecraftPlayerStats>();
        if (motor == null) motor = GetComponent<MinecraftPlayerController>();
    }

    // Applies an effect, merging it with an active one of the same kind.  Returns
    // false for an id the game does not know, for an invalid duration or level,
    // or when nothing changed.  A duration of -1 never runs out.  'showIcon' left
    // null follows the particles.
    public bool Give(string id, int durationTicks, int amplifier = 0,
                     bool hideParticles = false, bool ambient = false, bool? showIcon = null)
    {
        // Amplifier is limited to 0–255. A duration below -1 is rejected.
        if (!IsValid(id) || durationTicks < -1 || amplifier < 0 || amplifier > 255)
            return false;
        Resolve();
        id = Key(id);
        // The instant effects take hold only once, here, and are never left active.
        if (id == "instant_health") { stats?.Heal(Math.Max(4 << amplifier, 0)); return true; }
        // Damage doubles per level: 6 at amplifier 0, 12 at amplifier 1.
        if (id == "instant_damage") { stats?.Damage(6 << amplifier, MinecraftPlayerStats.DamageKind.Magic); return true; }
        // Amplifier 0 adds 1 hunger point and 2 saturation.
        if (id == "saturation") { stats?.AddHunger(amplifier + 1, (amplifier + 1) * 2); return true; }
        var effect =
            new Effect { id = id, duration = durationTicks, amplifier = amplifier,
                         hideParticles = hideParticles, ambient = ambient,
                         showIcon = showIcon ?? !hideParticles };
        var other = Find(id);
        bool changed;
        if (other == null) { entries.Add(effect); changed = true; }
        else changed = Merge(other, effect);
        // An absorption shield joins the player's stores at the level given.
        if (id == "absorption" && changed && stats != null)
            stats.absorption = Math.Max(stats.absorption, 4 * (amplifier + 1));
        ApplyAttributes();
        return changed;
    }

    static bool Shorter(Effect a, Effect b)
    {
        // A -1 duration is never shorter than anything, and anything finite is shorter than -1.
        return a.duration != -1 && (b.duration == -1 || a.duration < b.duration);
    }

    // The stacking of a repeated effect: the higher level shows first,
    // the rest wait beneath it one level deeper.
    static bool Merge(Effect a, Effect b)
    {
        bool changed = false;
        if (b.amplifier > a.amplifier)
        {
            // The old top falls one level down, if it outlasts the new one.
            if (Shorter(b, a)) // Put it one level deeper.
            {
                // The copy keeps the old amplifier, duration and hidden chain, so the previous
                // stack stays intact beneath the new top.
                Effect parent = a.Clone();
                a.hidden = parent;
            }
            a.amplifier = b.amplifier;
            a.duration = b.duration;
            changed = true;
        }
        else if (Shorter(a, b))
        {
            if (b.amplifier == a.amplifier)
            {
                // Match the level, keep longest.
                a.duration = b.duration;
                changed = true;
            }
            else if (a.hidden == null) a.hidden = b.Clone();
            else Merge(a.hidden, b);
        }
        // An ambient flag is only replaced by a non-ambient one unless the level or duration
        // already changed. Any change takes the newcomer's ambient flag.
        if ((!b.ambient && a.ambient) || changed) { a.ambient = b.ambient; changed = true; }
        if (a.hideParticles != b.hideParticles) { a.hideParticles = b.hideParticles; changed = true; }
        if (a.showIcon != b.showIcon) { a.showIcon = b.showIcon; changed = true; }
        return changed;
    }

    // All or one.  Returns how many were removed.
    public int Clear(string id = null)
    {
        // When clearing everything, the count is taken before the list is emptied.
        int removed = id == null ? entries.Count : entries.RemoveAll(e => e.id == Key(id));
        if (id == null) entries.Clear();
        ApplyAttributes();
        return removed;
    }

    static void Decrement(Effect effect)
    {
        // The hidden copy runs its clock out with the top one.
        if (effect.hidden != null) Decrement(effect.hidden);
        if (effect.duration > 0) effect.duration--;
    }

    // A repeating effect occurs when the tick is a multiple of its rate, the
    // rate shifted down by the amplifier.  A rate shifted down to nought
    // occurs every tick.
    static bool Due(int tick, int period, int amplifier)
    {
        // Shift counts are masked to 0–31 explicitly. Large amplifiers shift the rate to zero,
        // which counts as every tick. For example, regeneration at amplifier 1 heals every 25
        // ticks (50 >> 1).
        int rate = period >> (amplifier & 31);
        return rate <= 0 || tick % rate == 0;
    }

    // Advances every effect one tick and expires the spent ones.
    // Regeneration heals on a 50-tick rate, poison hurts on a 25-tick rate while
    // more than one point of health is left, wither hurts on a 40-tick rate, and
    // hunger adds exhaustion every tick.
    public void SimulateTick()
    {
        Resolve();
        ticks++;
        // The loop runs backwards, so RemoveAt does not skip any entry.
        for (int i = entries.Count - 1; i >= 0; i--)
        {
            var e = entries[i];
            // A never-ending effect has no countdown, so its repeating effects are timed on the
            // shared tick counter; otherwise they are timed on its own remaining duration.
            int t = e.duration == -1 ? ticks : e.duration;
            // Already spent: drop it.
            if (e.duration == 0) { entries.RemoveAt(i); continue; }
            if (stats != null && !stats.IsDead)
            {
                if (e.id == "regeneration" && Due(t, 50, e.amplifier)) stats.Heal(1f);
                else if (e.id == "poison" && Due(t, 25, e.amplifier) && stats.health > 1f) stats.Damage(1f, MinecraftPlayerStats.DamageKind.Magic);
                else if (e.id == "wither" && Due(t, 40, e.amplifier)) stats.Damage(1f, MinecraftPlayerStats.DamageKind.Wither);
                else if (e.id == "hunger") stats.AddExhaustion(0.005f * (e.amplifier + 1));
                // The absorption shield is used up; the effect ends.
                else if (e.id == "absorption" && stats.absorption <= 0f) e.duration = 0;
            }
            // The hidden copies lose a tick as well, so a copy that surfaces has already run down
            // alongside the top.
            Decrement(e);
            // When the top copy runs out, the weaker one beneath takes its place.
            if (e.duration == 0 && e.hidden != null) entries[i] = e = e.hidden;
            if (e.duration == 0) entries.RemoveAt(i);
        }
        ApplyAttributes();
    }

    // Applies every effect's influence to the player's attributes.
    public void ApplyAttributes()
    {
        Resolve();
        if (motor != null)
        {
            var a = motor.attributes;
            // Amplifier returns -1 for an absent effect, so each level is 0 when the effect is off
            // and 1 at the first level.
            a.speedLevel = Amplifier("speed") + 1;
            a.slownessLevel = Amplifier("slowness") + 1;
            a.jumpBoost = Amplifier("jump_boost") + 1;
            a.levitationLevel = Amplifier("levitation") + 1;
            a.slowFalling = Has("slow_falling");
            a.dolphinsGrace = Has("dolphins_grace");
            a.blindness = Has("blindness");
            // Jump boost lengthens the distance that may be fallen safely.
            double levels = a.jumpBoost;
            // Only the change since the last call is applied, so other contributions to
            // safeFallDistance are kept. For example, going from jump boost 2 to 0 subtracts 2.
            a.safeFallDistance = a.safeFallDistance + (levels - fallBonus);
            fallBonus = levels;
        }
        if (stats != null)
        {
            stats.waterBreathing = Has("water_breathing") || Has("conduit_power")
                || Has("breath_of_the_nautilus");
            stats.holdAirOnly = Has("breath_of_the_nautilus")
                && !Has("water_breathing") && !Has("conduit_power");
            stats.fireResistance = Has("fire_resistance");
            stats.resistanceLevel = Amplifier("resistance") + 1;
            // The health boost lasts as a bonus on the player's full health.
            int bonus = 4 * (Amplifier("health_boost") + 1);
            // The difference from the last applied bonus is added, so repeated calls do not stack.
            // An absent boost still yields 4 * 0 = 0.
            stats.maxHealth += bonus - healthBonus;
            healthBonus = bonus;
            // When the boost shrinks or ends, current health is clamped to the new maximum.
            stats.health = Mathf.Min(stats.health, stats.maxHealth);
            // Absorption's shield is capped at four points per level.
            int absorptionMax = 4 * (Amplifier("absorption") + 1);
            // The shield is trimmed only when the cap falls. A rising cap leaves the current
            // shield alone.
            if (absorptionMax < this.absorptionMax)
                stats.absorption = Mathf.Min(stats.absorption, absorptionMax);
            this.absorptionMax = absorptionMax;
        }
    }
}
