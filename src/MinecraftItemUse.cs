/*
 * Handles the player's right-click item use. Each press walks a fixed chain of component handlers,
 * and only when none of them claims the press does this class try horns, food and drink, armor
 * equipping, firework boosting and school items. Update reads the use key and cancels a held use
 * when the key is released. Tick advances game-tick state: the repeat and horn cooldowns, firework
 * glide boosts, and the timed eat or drink that ends in Consume. A held use lives in usingSlot,
 * usingStack, usingKind and playingInstrument, and Cancel resets them together. Base potions are
 * read once from a JSON resource and cached in a static field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SchoolMinecraft;
using UnityEngine;

/// <summary>
/// Execution order 180 makes this Update run after components with a lower order in the same frame.
/// </summary>
[DefaultExecutionOrder(180)]
public class MinecraftItemUse : MonoBehaviour
{
    [Serializable]
    public class PotionEffect
    {
        public string id;
        public int duration;
        public int amplifier;
        public bool hideParticles;
        public bool ambient;
        /// <summary>
        /// Nullable so that a custom effect with no show_icon key passes null on to the effects
        /// component, rather than forcing true or false.
        /// </summary>
        public bool? showIcon;
    }
    [Serializable]
    public class Potion
    {
        public string id;

        public PotionEffect[] effects;
    }
    [Serializable]
    private class PotionFile
    {
        public Potion[] potions;
    }

    private MinecraftInventory inventory;
    private MinecraftPlayerStats stats;
    private MinecraftPlayerEffects effects;
    private MinecraftIntegrationManager manager;
    private MinecraftPlayerController motor;
    private MinecraftCombat combat;
    private MinecraftItemStack usingStack;
    /// <summary>
    /// Shared by every instance and loaded lazily by FindPotion, so the resource is parsed at most
    /// once per run.
    /// </summary>
    private static PotionFile potionData;
    /// <summary>
    /// repeatUseDelay and instrumentCooldown count down once per Tick. instrumentCooldownDuration
    /// keeps the starting horn cooldown so a fraction can be computed from it.
    /// </summary>
    private int useTicks, rocketTicks, repeatUseDelay, instrumentCooldown, instrumentCooldownDuration;
    private string usingKind;
    private MinecraftInstruments.Instrument playingInstrument;
    /// <summary>
    /// An unscaled-time deadline, so pausing or slowing time does not shorten the window after a
    /// school pickup.
    /// </summary>
    private float schoolPickupUseUntil;
    public const float SchoolPickupUseDelay = 0.7f;

    public float SchoolPickupUseDelayRemaining => Mathf.Max(0f, schoolPickupUseUntil - Time.unscaledTime);
    public bool SchoolPickupHandledThisFrame => schoolPickupFrame == Time.frameCount;

    public bool IsConsuming => usingSlot >= 0;
    public int UsingSlot => usingSlot;
    public int UseTicks => useTicks;
    public string UsingKind => usingKind;
    public bool IsTootingInstrument => usingSlot >= 0 && usingKind == "toot_horn";
    /// <summary>
    /// A playing horn takes its own length. Otherwise the held stack's definition decides, and 32
    /// ticks is used when there is no stack or definition.
    /// </summary>
    public int UseDurationTicks =>
        playingInstrument != null ? playingInstrument.DurationTicks
        : usingStack == null || usingStack.Definition == null ? 32 : usingStack.Definition.useDurationTicks;
    /// <summary>
    /// For example, 16 ticks into a 32-tick meal gives 0.5. Max(1, …) keeps a zero duration from
    /// dividing by zero.
    /// </summary>
    public float UseProgress => usingSlot >= 0 && usingStack != null
        ? useTicks / (float)Math.Max(1, UseDurationTicks) : 0f;
    /// <summary>
    /// Subtracting the controller's render alpha makes the bar shrink smoothly between ticks. With
    /// a duration of 140, a cooldown of 70 and an alpha of 0.5, the result is 69.5 / 140, about
    /// 0.496.
    /// </summary>
    public float InstrumentCooldownFraction(MinecraftItemStack stack) => stack == null ||
        stack.id != "minecraft:goat_horn" || instrumentCooldownDuration <= 0
        ? 0f : Mathf.Clamp01((instrumentCooldown - (motor != null ? motor.RenderAlpha : 0f)) / instrumentCooldownDuration);
    /// <summary>
    /// -1 means no item is being held in use. IsConsuming and the other accessors test this value
    /// and not usingStack.
    /// </summary>
    private int usingSlot = -1, schoolPickupFrame = -1;

    /// <summary>
    /// Fills each missing component reference from the same GameObject. It is called at the top of
    /// every public entry point, so none of them depends on Awake order.
    /// </summary>
    private void Resolve()
    {
        if (inventory == null) inventory = GetComponent<MinecraftInventory>();
        if (stats == null) stats = GetComponent<MinecraftPlayerStats>();
        if (effects == null) effects = GetComponent<MinecraftPlayerEffects>();
        if (manager == null) manager = GetComponent<MinecraftIntegrationManager>();
        if (motor == null) motor = GetComponent<MinecraftPlayerController>();
        if (combat == null) combat = GetComponent<MinecraftCombat>();
    }

    void Update()
    {
        Resolve();
        if (manager == null || !manager.isMinecraftMode) return;
        // Blocked input or spectator mode drops both this class's held use and any use held in the
        // combat component.
        if (manager.ActionInputBlocked || manager.isSpectator) { Cancel(); combat?.CancelUse(); return; }
        if (MinecraftOptions.GetKeyDown("use")) TryUse();
        // Releasing the key ends an eat or horn use early, and also lets combat finish a held use
        // such as drawing a bow.
        if (!MinecraftOptions.GetKey("use")) { Cancel(); combat?.ReleaseUse(); }
    }

    public bool TryUse()
    {
        Resolve();
        if (manager == null || !manager.isMinecraftMode || manager.ActionInputBlocked || manager.isSpectator) return false;
        if (Time.unscaledTime < schoolPickupUseUntil) return false;
        // Set even when the attempt fails, so TryUseRepeated waits 4 ticks before trying again.
        repeatUseDelay = 4;
        // The selected hotbar slot is tried first, then slot 40; the first slot that handles the
        // press wins.
        return TryUseHand(inventory.selected) || TryUseHand(40);
    }

    public bool TryUseRepeated() => repeatUseDelay <= 0 && TryUse();

    public void ProtectSchoolPickup()
    {
        Resolve();
        schoolPickupFrame = Time.frameCount;
        // Max keeps a later deadline when calls overlap, so a second call cannot shorten the
        // window.
        schoolPickupUseUntil = Mathf.Max(schoolPickupUseUntil, Time.unscaledTime + SchoolPickupUseDelay);
        Cancel();
        combat?.CancelUse();
    }

    /// <summary>
    /// Handlers are tried in a fixed priority order and the first to return true ends the search.
    /// Moving a line changes which system wins when one item could satisfy several.
    /// </summary>
    private bool TryUseHand(int slot)
    {
        if (GetComponent<MinecraftPaintings>()?.TryUse(slot) == true) return true;
        if (GetComponent<MinecraftItemFrames>()?.TryUse(slot) == true) return true;
        if (GetComponent<MinecraftCushions>()?.TryUse(slot) == true) return true;
        if (GetComponent<MinecraftEndCrystals>()?.TryUse(slot) == true) return true;
        if (GetComponent<MinecraftEntityWorld>()?.TryPlaceSulfurBucket(slot) == true) return true;
        if (GetComponent<MinecraftEntityWorld>()?.TryBoostAnimal(slot) == true) return true;
        if (GetComponent<MinecraftEntityNames>()?.TryUse(slot) == true) return true;
        if (GetComponent<MinecraftLeads>()?.TryUse(slot) == true) return true;
        if (GetComponent<MinecraftBoats>()?.TryUse(slot) == true) return true;
        if (GetComponent<MinecraftRails>()?.TryUse(slot) == true) return true;
        if (GetComponent<MinecraftEntityWorld>()?.TryUseAquaticItem(slot) == true) return true;
        if (GetComponent<MinecraftFluids>()?.TryUseBucket(slot) == true) return true;
        if (GetComponent<MinecraftEntityWorld>() != null && GetComponent<MinecraftEntityWorld>().TryUse(slot)) return true;

        if (GetComponent<MinecraftExplosives>() != null && GetComponent<MinecraftExplosives>().TryIgnite(slot))
            return true;

        if (GetComponent<MinecraftFire>()?.TryUse(slot) == true) return true;

        if (GetComponent<MinecraftBlockWorld>() != null && GetComponent<MinecraftBlockWorld>().TryUseBlock(slot)) return true;

        // When the ray hits a door, notebook, pickup or classroom collider, the press is left to
        // that object, so the held item is neither consumed nor equipped.
        if (TargetHandlesInteraction()) return false;

        if (combat != null && combat.TryLaunchGroundFirework(slot)) return true;
        if (TryInstrument(slot)) return true;
        if (TryConsume(slot)) return true;

        MinecraftItemStack stack = inventory.GetSlot(slot);
        // Only definitions whose equipment slot is from 36 to 39 are equipped by a right-click.
        if (!stack.IsEmpty && stack.Definition.equipmentSlot >= 36 && stack.Definition.equipmentSlot <= 39)
        {
            int target = stack.Definition.equipmentSlot;
            MinecraftItemStack previous = inventory.slots[target];
            // Outside creative mode, a binding curse on the worn piece blocks the swap entirely.
            if (!manager.isCreative && previous.GetEnchantment("binding_curse") > 0) return false;

            // The swap happens only when the armor slot is empty or exactly one item is held. For
            // a stack of two or more going onto an occupied slot, there is no free slot for the
            // old piece, so control falls through to the later handlers.
            if (previous.IsEmpty || stack.count == 1)
            {
                inventory.slots[target] = inventory.Remove(slot, 1);
                if (!previous.IsEmpty) inventory.SetSlot(slot, previous);
                GetComponent<MinecraftEquipment>()?.Apply();
                return true;
            }
        }

        // A firework used while gliding becomes a boost instead of a ground launch, which was
        // already tried earlier.
        if (!stack.IsEmpty && stack.id == "minecraft:firework_rocket" && motor.Simulation != null && motor.Simulation.gliding)
        {
            int duration = 1;
            if (stack.components.TryGetValue("minecraft:fireworks", out string fireworks))
            {
                var match = Regex.Match(fireworks, @"flight_duration\s*:\s*(\d+)");
                // With no fireworks component or no match, duration stays 1.
                if (match.Success) int.TryParse(match.Groups[1].Value, out duration);
            }
            // Unity's integer Random.Range excludes its maximum, so the two terms add 0 to 5 and 0
            // to 6. Flight duration 1 gives 20 to 31 boost ticks.
            rocketTicks = 10 * (1 + duration) + (int)UnityEngine.Random.Range(0, 6) + (int)UnityEngine.Random.Range(0, 7);
            MinecraftAudio.PlayAt("entity.firework_rocket.launch", transform.position, 3);
            if (!manager.isCreative) inventory.Remove(slot, 1);
            motor.TriggerSwing();
            return true;
        }

        if (combat != null && combat.TryUse(slot)) return true;

        // Items linked to the school game are passed to the game controller, and one is removed
        // only when the controller reports that it was used.
        if (!stack.IsEmpty && stack.Definition.schoolItemId > 0)
        {
            bool used = manager.GameController.UseMinecraftSchoolItem(stack.Definition.schoolItemId);
            if (used && !manager.isCreative) inventory.Remove(slot, 1);
            if (used) motor.TriggerSwing();
            return used;
        }
        return false;
    }

    public bool TargetHandlesInteraction()
    {
        // Sneaking while holding an item skips the scene-object check, so the item is used even
        // when aimed at a door.
        if (MinecraftInteract.SneakHoldingItem()) return false;
        if (!MinecraftInteract.Raycast(manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay(), out RaycastHit hit))
            return false;
        var doors = GetComponent<MinecraftSchoolDoors>();
        return doors != null && doors.IsClassroomCollider(hit.collider)
            || hit.collider.GetComponentInParent<DoorScript>() != null
            || hit.collider.GetComponentInParent<NotebookScript>() != null
            || hit.collider.GetComponentInParent<EndlessNotebookScript>() != null
            || hit.collider.GetComponentInParent<PickupScript>() != null;
    }

    private bool TryConsume(int slot)
    {
        // Returning true here keeps a second press from starting another use while one is already
        // held.
        if (usingSlot >= 0) return true;
        MinecraftItemStack stack = inventory.slots[slot];
        if (stack.IsEmpty) return false;
        var definition = stack.Definition;
        // Potions, milk and ominous bottles are always drinkable. Edible food needs room in the
        // hunger bar unless its definition allows eating at any time or the player is in creative
        // mode.
        if (stack.id != "minecraft:potion" && stack.id != "minecraft:milk_bucket"
            && stack.id != "minecraft:ominous_bottle"
            && (!definition.edible || (!definition.alwaysEat && stats.hunger >= stats.maxHunger && !manager.isCreative)))
            return false;
        // The multiplier of 0.2 slows movement for as long as the use is held.
        usingSlot = slot; usingStack = stack; usingKind = "eat"; useTicks = 0; motor.attributes.usingItem = true; motor.attributes.itemUseMultiplier = 0.2f;
        return true;
    }

    private bool TryInstrument(int slot)
    {
        MinecraftItemStack stack = inventory.GetSlot(slot);
        // A horn still cooling down refuses the press, and control moves on to TryConsume.
        if (stack == null || stack.IsEmpty || stack.id != "minecraft:goat_horn" || instrumentCooldown > 0) return false;
        MinecraftInstruments.Instrument instrument = MinecraftInstruments.Resolve(stack);
        if (instrument == null) return false;
        usingSlot = slot; usingStack = stack; usingKind = "toot_horn"; playingInstrument = instrument;
        useTicks = 0; motor.attributes.usingItem = true; motor.attributes.itemUseMultiplier = 0.2f;
        // The cooldown starts at the horn's full duration, so a new toot can begin only after the
        // sound has played out.
        instrumentCooldown = instrumentCooldownDuration = instrument.DurationTicks;
        MinecraftAudio.PlayAt(instrument.sound, transform.position, instrument.range / 16f);
        MinecraftSculk.Emit(3, transform.position);
        // Durability is charged once when the toot starts, not per tick.
        if (instrument.durabilityDamage > 0 && !manager.isCreative) inventory.DamageSlot(slot, instrument.durabilityDamage);
        return true;
    }

    /// <summary>
    /// usingItem is cleared only when combat is not also holding a use, so cancelling an eat cannot
    /// end a bow draw.
    /// </summary>
    public void Cancel() { usingSlot = -1; usingStack = null; usingKind = null; playingInstrument = null; useTicks = 0; if (motor != null && (combat == null || !combat.IsUsing)) motor.attributes.usingItem = false; }

    public void Tick()
    {
        if (repeatUseDelay > 0) repeatUseDelay--;
        if (instrumentCooldown > 0) instrumentCooldown--;
        Resolve();
        // The boost counter runs down even when not gliding, but velocity changes only while
        // gliding.
        if (rocketTicks > 0 && motor.Simulation != null)
        {
            rocketTicks--;
            if (motor.Simulation.gliding)
            {
                Vector3 direction = manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay().direction;
                DVec forward = new DVec(direction.x, direction.y, direction.z), velocity = motor.Simulation.velocity;
                // Velocity moves halfway toward 1.5 times the look direction, plus a 0.1 push.
                // From rest with a unit direction along z, one tick gives 0.1 + 0.75 = 0.85.
                motor.Simulation.velocity = velocity + forward * 0.1 + (forward * 1.5 - velocity) * 0.5;
            }
        }
        if (usingSlot < 0) return;
        // The reference check cancels the use when the slot now holds a different stack object,
        // for example after an inventory change.
        if (manager.InputBlocked || !ReferenceEquals(inventory.slots[usingSlot], usingStack) || usingStack.IsEmpty) { Cancel(); return; }
        useTicks++;
        // A horn has no consume step; its use ends once its duration is reached.
        if (IsTootingInstrument) { if (useTicks >= UseDurationTicks) Cancel(); return; }
        // Eating or drinking sounds play on ticks 8, 12, 16 and so on, with a random pitch from
        // 0.9 to 1.1.
        if (useTicks > 7 && useTicks % 4 == 0) MinecraftAudio.PlayAt(usingStack.Definition.edible ? "entity.generic.eat" : "entity.generic.drink", transform.position, 0.5f, 0.9f + UnityEngine.Random.value * 0.2f);
        if (useTicks < Math.Max(1, usingStack.Definition.useDurationTicks)) return;
        Consume(usingSlot, usingStack);
        Cancel();
    }

    public void Consume(int slot, MinecraftItemStack stack)
    {
        Resolve();
        var definition = stack.Definition;
        MinecraftSculk.Emit(8, transform.position);
        // Saturation is nutrition times the modifier times 2. For nutrition 4 and modifier 0.3,
        // that is 2.4.
        if (definition.edible) stats.AddHunger(definition.nutrition, definition.nutrition * definition.saturationModifier * 2);
        switch (stack.id)
        {
            case "minecraft:milk_bucket": effects.Clear(); break;
            case "minecraft:honey_bottle": effects.Clear("poison"); break;
            case "minecraft:potion": ApplyPotion(stack); break;
            case "minecraft:golden_apple": effects.Give("regeneration", 100, 1); effects.Give("absorption", 2400, 0); break;
            case "minecraft:enchanted_golden_apple": effects.Give("regeneration", 400, 1); effects.Give("resistance", 6000, 0); effects.Give("fire_resistance", 6000, 0); effects.Give("absorption", 2400, 3); break;
            case "minecraft:chicken": if (UnityEngine.Random.value < 0.3f) effects.Give("hunger", 600, 0); break;
            case "minecraft:rotten_flesh": if (UnityEngine.Random.value < 0.8f) effects.Give("hunger", 600, 0); break;
            case "minecraft:poisonous_potato": if (UnityEngine.Random.value < 0.6f) effects.Give("poison", 100, 0); break;
            case "minecraft:spider_eye": effects.Give("poison", 100, 0); break;
            case "minecraft:pufferfish": effects.Give("poison", 1200, 1); effects.Give("hunger", 300, 2); effects.Give("nausea", 300, 0); break;
            case "minecraft:ominous_bottle": effects.Give("bad_omen", 120000, 0); break;
            case "minecraft:chorus_fruit": TeleportChorus(); break;
        }
        // Suspicious stew effects are always given at amplifier 0. A malformed component throws
        // from here, before the item is removed.
        foreach (PotionEffect suspicious in StewEffects(stack))
            effects.Give(suspicious.id, suspicious.duration, 0);
        // Creative mode applies the effects but keeps the item and gives no remainder.
        if (manager.isCreative) return;
        inventory.Remove(slot, 1);
        string remainder = definition.useRemainder;
        // Without a declared remainder, potions and honey bottles leave a glass bottle, milk
        // leaves a bucket, and other items leave nothing.
        if (string.IsNullOrEmpty(remainder)) remainder = stack.id == "minecraft:potion" || stack.id == "minecraft:honey_bottle" ? "minecraft:glass_bottle" : stack.id == "minecraft:milk_bucket" ? "minecraft:bucket" : null;
        if (!string.IsNullOrEmpty(remainder))
        {
            MinecraftItemStack extra = new MinecraftItemStack(remainder);
            // The remainder takes the emptied slot when possible. Otherwise it is added to the
            // inventory, and it is dropped when Add returns a nonzero result.
            if (inventory.slots[slot].IsEmpty) inventory.SetSlot(slot, extra);
            else if (inventory.Add(extra) > 0) inventory.Drop(extra);
        }
    }

    /// <summary>
    /// Returns null when no potion has the id, and ApplyPotion then gives no base effects. A
    /// missing resource leaves an empty table, so every lookup returns null.
    /// </summary>
    public static Potion FindPotion(string id)
    {
        if (potionData == null)
        {
            TextAsset file = Resources.Load<TextAsset>("MinecraftData/potions26_3");
            potionData = file != null ? JsonUtility.FromJson<PotionFile>(file.text) : new PotionFile { potions = new Potion[0] };
        }
        id = id.Replace("minecraft:", "");
        return Array.Find(potionData.potions, p => p.id == id);
    }

    /// <summary>
    /// This is an iterator, so the format checks and exceptions run only while the caller
    /// enumerates it. A stack without the component yields nothing.
    /// </summary>
    public static IEnumerable<PotionEffect> StewEffects(MinecraftItemStack stack)
    {
        if (stack != null && stack.components.TryGetValue(
            "minecraft:suspicious_stew_effects", out string encoded))
        {
            if (encoded.Length < 2 || encoded[0] != '[' || encoded[encoded.Length - 1] != ']')
                throw new MinecraftCommandException("Expected suspicious stew effect list");
            foreach (string item in MinecraftCommandReader.SplitTopLevel(encoded.Substring(1, encoded.Length - 2), ','))
            {
                if (string.IsNullOrWhiteSpace(item)) continue;
                Dictionary<string, string> food = MinecraftCommandDispatcher.ComponentMap(item.Trim());
                if (!food.TryGetValue("id", out string id))
                    throw new MinecraftCommandException("Missing suspicious stew effect id");
                id = MinecraftCommandDispatcher.SnbtString(id);
                if (!MinecraftPlayerEffects.IsValid(id))
                    throw new MinecraftCommandException("Unknown effect '" + id + "'");
                int duration = 160;
                // An effect without a duration gets 160 ticks. Type suffixes such as b, s or l are
                // stripped before parsing, so "200s" reads as 200.
                if (food.TryGetValue("duration", out string value)
                    && !int.TryParse(value.TrimEnd('b','B','s','S','l','L'), out duration))
                    throw new MinecraftCommandException("Invalid suspicious stew effect duration");
                yield return new PotionEffect { id = id, duration = duration };
            }
        }
    }

    /// <summary>
    /// Base potion effects are given first, then each custom effect, so both come from one
    /// potion_contents value.
    /// </summary>
    public void ApplyPotion(MinecraftItemStack stack)
    {
        if (!stack.components.TryGetValue("minecraft:potion_contents", out string raw)) return;
        Dictionary<string, string> potion = PotionContents(raw);
        if (potion.TryGetValue("potion", out string name) && FindPotion(MinecraftCommandReader.Unquote(name)) is Potion basePotion)
            foreach (PotionEffect effect in basePotion.effects) effects.Give(effect.id, effect.duration, effect.amplifier);
        // A custom_effects value that does not start with '[' is ignored.
        if (!potion.TryGetValue("custom_effects", out string custom) || custom.Length < 2 || custom[0] != '[') return;
        foreach (string item in MinecraftCommandReader.SplitTopLevel(custom.Substring(1, custom.Length - 2), ','))
        {
            Dictionary<string, string> effect = MinecraftCommandDispatcher.ComponentMap(item.Trim());
            if (!effect.TryGetValue("id", out string id)) continue;
            int duration = 0, amplifier = 0;
            // Unlike StewEffects, unparsable numbers here fall back to 0 silently instead of
            // throwing.
            if (effect.TryGetValue("duration", out string value)) int.TryParse(value.TrimEnd('b', 's', 'B', 'S'), out duration);
            if (effect.TryGetValue("amplifier", out value)) int.TryParse(value.TrimEnd('b', 's', 'B', 'S'), out amplifier);
            // Particles are hidden only when show_particles is explicitly false, and ambient is
            // set only when explicitly true.
            bool hideParticles = effect.TryGetValue("show_particles", out value) && value is "false" or "0b";
            bool ambient = effect.TryGetValue("ambient", out value) && value is "true" or "1b";
            bool? icon = effect.TryGetValue("show_icon", out value) ? value == "true" || value == "1b" : (bool?)null;
            effects.Give(MinecraftCommandReader.Unquote(id), duration, amplifier, hideParticles, ambient, icon);
        }
    }

    /// <summary>
    /// A value starting with "{" is parsed as a component map. Any other value is treated as a bare
    /// potion name and stored under "potion", so ApplyPotion reads both forms the same way.
    /// </summary>
    public static Dictionary<string, string> PotionContents(string raw)
    {
        raw = raw.Trim();
        if (raw.StartsWith("{")) return MinecraftCommandDispatcher.ComponentMap(raw);
        MinecraftCommandDispatcher.SnbtString(raw);
        return new Dictionary<string, string> { ["potion"] = raw };
    }

    /// <summary>
    /// Makes up to 16 random tries within 8 blocks horizontally. The vertical offset is a whole
    /// number from -8 to 7. The first try that finds ground below and room for the player wins; if
    /// all 16 fail, the player stays put.
    /// </summary>
    private void TeleportChorus()
    {
        if (motor.Simulation == null) return;
        DVec start = motor.Simulation.position;
        for (int attempt = 0; attempt < 16; attempt++)
        {
            DVec candidate = start + new DVec((UnityEngine.Random.value - .5) * 16, UnityEngine.Random.Range(-8, 8), (UnityEngine.Random.value - .5) * 16);
            // The ray goes down at most 32 blocks, ignores triggers, and skips the player's own
            // collider, so the player's own body is never taken as a landing spot.
            if (UnityEngine.Physics.Raycast(motor.ToWorld(candidate), Vector3.down, out RaycastHit hit, 32 * motor.unitsPerBlock, ~0, QueryTriggerInteraction.Ignore) && !motor.IsSelf(hit.collider))
            {
                DVec previous = motor.Simulation.position;
                // The position is moved for the fit test only, then restored, so the real move is
                // made by Teleport alone.
                motor.Simulation.position = motor.ToBlocks(hit.point);
                bool fits = motor.Simulation.Fits(motor.World, motor.Simulation.Height);
                motor.Simulation.position = previous;
                if (fits) { motor.Teleport(hit.point); break; }
            }
        }
    }
}
