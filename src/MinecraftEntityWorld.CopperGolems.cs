/*
 * Runs copper golem behaviour, golem statues and parts of creaking damage handling inside the
 * entity world. Each tick, TickUtilityMob advances a golem's oxidation, may turn a fully oxidized
 * golem into a statue, and otherwise runs a chest-visit state machine: pick a nearby reachable
 * chest, walk to it, open it, count through an interaction, then move items through
 * MinecraftContainers and reset with CloseCopperTarget. Player item use (shears, honeycomb, axes)
 * edits the same per-actor copper fields that the tick reads. Placing a pumpkin head on copper
 * builds a golem and rolls back on failure. Creaking hearts are tracked by cell and consulted when
 * a home-bound creaking is hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SchoolMinecraft;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    /// <summary>
    /// Writes only the fields whose arguments are non-null, and ignores null actors and anything
    /// that isn't a copper golem. Oxidation is clamped to 0..3, so 5 becomes 3. Item stacks are
    /// stored through Clone().
    /// </summary>
    public void SetCopperGolemData(Actor a, int? oxidation = null, long? nextWeathering = null, MinecraftItemStack carried = null, MinecraftItemStack antenna = null)
    {
        if (a == null || a.definition.id != "minecraft:copper_golem")
        {
            return;
        }
        if (oxidation != null)
        {
            a.copperWeather = Mathf.Clamp(oxidation.Value, 0, 3);
        }
        if (nextWeathering != null)
        {
            a.copperNextWeather = nextWeathering.Value;
        }
        if (carried != null)
        {
            a.copperHeld = carried.Clone();
        }
        if (antenna != null)
        {
            a.copperAntenna = antenna.Clone();
        }
    }
    /// <summary>
    /// Returns the golem's chest visit to idle. The container is told to close only if this golem
    /// opened it, so calling this with no target, or repeatedly, just clears the fields. Every path
    /// that abandons a visit goes through here.
    /// </summary>
    private void CloseCopperTarget(Actor a)
    {
        if (a.copperOpened)
        {
            GetComponent<MinecraftContainers>()?.GolemOpen(a.copperTarget, false);
        }
        a.copperOpened = false;
        a.copperTarget = null;
        a.copperInteraction = 0;
        a.copperState = 0;
        a.copperStuck = 0;
    }

    /// <summary>
    /// Returns false only when the actor isn't a utility mob, so the caller can handle it
    /// elsewhere. Every utility mob path returns true, including the dead, sulfur cube, statue and
    /// mounted exits.
    /// </summary>
    private bool TickUtilityMob(Actor a)
    {
        if (!IsUtilityMob(a.definition.id))
        {
            return false;
        }
        TickUtilityEnvironment(a);
	    // The environment tick runs before this check, so a mob that is dead afterwards does
	    // nothing else this tick.
	    if (a.health.IsDead)
	    {
	        return true;
	    }
        if (a.definition.id == "minecraft:sulfur_cube")
        {
            TickSulfurCube(a);
            return true;
        }
        // copperNextWeather doubles as a mode flag. -2 means no weathering (set by honeycomb), -1
        // asks for a new deadline (set by axe scraping), and any other value is the age at which
        // the next stage begins.
        if (a.copperNextWeather != -2)
        {
            if (a.copperNextWeather == -1)
            {
                // Integer Random.Range excludes its upper bound, so the deadline lands 504000 to
                // 552000 ticks ahead.
                a.copperNextWeather = a.age + UnityEngine.Random.Range(504000, 552001);
            }
            else
            {
                // terminal is read before the increment, so a golem that just reached stage 3
                // can't also become a statue on the same tick.
                bool terminal = a.copperWeather == 3;
                if (a.age >= a.copperNextWeather && !terminal)
                {
                    a.copperWeather++;
                    // Example: stage 2 with deadline 600000 at age 600000 becomes stage 3 with
                    // deadline 0. That deadline is never used, because terminal now blocks any
                    // further increment.
                    a.copperNextWeather = a.copperWeather == 3 ? 0 : a.copperNextWeather + UnityEngine.Random.Range(504000, 552001);
                }
                // Once oxidized and not mounted, each tick has a 0.0058 chance to try becoming a
                // statue. A failed attempt falls through to the normal tick.
                if (terminal && !a.health.IsMounted && UnityEngine.Random.value <= 0.0058f && TryMakeCopperStatue(a))
                {
                    return true;
                }
            }
        }
        // A mounted golem drops any chest visit and skips movement entirely.
        if (a.health.IsMounted)
        {
            CloseCopperTarget(a);
            return true;
        }
	        // The spin sound plays exactly 10 ticks after an idle starts, and only then is the
	        // next idle scheduled 200 to 239 ticks ahead.
	        if (a.copperIdleStart >= 0 && a.age == a.copperIdleStart + 10)
	        {
            PlayUtilityMobVoice(a, "spin");
            a.copperNextIdle = a.age + UnityEngine.Random.Range(200, 240);
        }
        // An idle starts only while copperState is 0, meaning no chest interaction. Setting
        // copperNextIdle to int.MaxValue keeps this branch from firing again until the spin at
        // start+10 reschedules it.
        if (a.copperState == 0 && a.age >= a.copperNextIdle)
        {
            a.copperIdleStart = a.age;
            a.copperNextIdle = int.MaxValue;
        }
        float scale = motor.unitsPerBlock; Vector3 feet = a.health.FeetPosition;
	    Vector3 intent = Vector3.zero; float speed = 0.2f;
	    MinecraftContainers containers = GetComponent<MinecraftContainers>();
	    // danger holds while burning or while LastDamageAge is below 40.
	    bool danger = a.health.IsBurning || a.health.LastDamageAge < 40;
        // Any change in the damage revision abandons the current chest, even when the hit doesn't
        // make danger true.
        if (a.copperDamageRevision != a.health.DamageRevision)
        {
            a.copperDamageRevision = a.health.DamageRevision;
            CloseCopperTarget(a);
        }
	    // Danger or a lead suppresses chest work. Only danger adds wandering at 1.5 times the
	    // speed; a leashed golem that isn't in danger gets no intent here.
	    if (danger || MinecraftLeads.IsLeashed(a.health))
	    {
	        CloseCopperTarget(a);
	        if (danger)
	        {
	            intent = MountWander(a, 5, true);
	            speed *= 1.5f;
	        }
	    }
	    else if (containers != null)
        {
            // Remembered chests are forgotten once the expiry passes. The expiry is set 6000 ticks
            // after the latest target was chosen.
            if (a.copperVisitExpiry < a.age)
            {
                a.copperVisited.Clear();
            }
            // During a cooldown the golem only wanders in a small radius and picks no chest.
            if (a.copperCooldown > 0)
            {
                a.copperCooldown--;
                intent = MountWander(a, 2, false);
	        }
	        else
	        {
                // A target that becomes unreachable is dropped, so the search below can choose a
                // new one in the same tick.
                if (a.copperTarget != null && !containers.GolemCanReach(a.copperTarget))
                {
                    CloseCopperTarget(a);
                }
                if (a.copperTarget == null)
                {
                    // An empty-handed golem looks for chests tagged copper_chests to take from; a
                    // loaded golem looks for plain or trapped chests to deliver to. Candidates
                    // must be unvisited, reachable, within 32 cells horizontally and 8 vertically
                    // of the feet (feet divided by unitsPerBlock), and the nearest by world
                    // distance wins.
                    bool pickup = a.copperHeld.IsEmpty;
                    a.copperTarget = containers.GolemContainers.Where(d => d != null && d.Block != null && !d.removed && !a.copperVisited.Contains(d.Block.cell) && (pickup ? MinecraftBlockCatalog.HasTag(d.Block.blockId, "copper_chests") : d.Block.blockId == "minecraft:chest" || d.Block.blockId == "minecraft:trapped_chest") && Mathf.Abs(d.Block.cell.x - feet.x / scale) <= 32 && Mathf.Abs(d.Block.cell.z - feet.z / scale) <= 32 && Mathf.Abs(d.Block.cell.y - feet.y / scale) <= 8 && containers.GolemCanReach(d)).OrderBy(d => (d.transform.position - feet).sqrMagnitude).FirstOrDefault();
                    // Finding no candidate, or remembering more than 10 cells, starts a 140-tick
                    // cooldown and clears the memory, so the next search begins a fresh round.
                    if (a.copperTarget == null || a.copperVisited.Count > 10)
                    {
                        a.copperCooldown = 140;
                        a.copperVisited.Clear();
                        CloseCopperTarget(a);
                    }
                    else
                    {
                        // Every half of a double chest is marked visited, so the other half isn't
                        // picked later as a separate target.
                        foreach (MinecraftContainerBlock half in containers.GolemHalves(a.copperTarget))
                        {
                            a.copperVisited.Add(half.Block.cell);
                        }
                        a.copperVisitExpiry = a.age + 6000;
                        a.pathAge = 0;
                    }
                }
                MinecraftContainerBlock target = a.copperTarget;
                if (target != null)
                {
                    // The transform is treated as the block's minimum corner, since the centre is
                    // offset by half a block. Bounds.Expand grows the full size, so nearby reaches
                    // half a block beyond the chest on each side.
                    Bounds chest = new Bounds(target.transform.position + Vector3.one * scale * 0.5f, Vector3.one * scale), nearby = chest;
                    nearby.Expand(scale);
                    Vector3 offset = chest.center - feet;
                    // The head turns toward the chest relative to body yaw, clamped to 45 degrees
                    // either way. Atan2(x, z) measures yaw from +z.
                    a.headYaw = Mathf.Clamp(Mathf.DeltaAngle(a.health.transform.eulerAngles.y, Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg), -45f, 45f);
                    bool reached = nearby.Intersects(a.health.BodyBounds);
                    // After opening, copperInteraction counts ticks: the outcome sound plays at 9
                    // and the transfer happens at 60. Drifting more than 2 blocks from the chest
                    // (squared distance above 4 blocks squared) aborts the visit.
                    if (a.copperInteraction > 0)
                    {
                        if (chest.SqrDistance(a.health.BodyBounds.center) > 4 * scale * scale)
                        {
                            CloseCopperTarget(a);
                        }
                        else if (++a.copperInteraction == 9)
                        {
                            // The state maps to the sound: 1 item_get, 2 item_no_get, 3 item_drop,
                            // and 4 item_no_drop.
                            MinecraftAudio.PlayAt("entity.copper_golem." + (a.copperState == 1 ? "item_get" : a.copperState == 2 ? "item_no_get" : a.copperState == 3 ? "item_drop" : "item_no_drop"), feet);
                        }
                        else if (a.copperInteraction >= 60)
                        {
                            // The match is checked before the transfer because GolemTransfer
                            // replaces the held stack with what it returns.
                            bool matched = containers.GolemMatches(target, a.copperHeld);
                            a.copperHeld = containers.GolemTransfer(target, a.copperHeld);
                            // On a match, the visit memory is cleared after a pickup (state 1 or
                            // 2) or once a delivery empties the golem's hands, so later searches
                            // can revisit any chest. A partial delivery keeps the memory.
                            if (matched && (a.copperState <= 2 || a.copperHeld.IsEmpty))
                            {
                                a.copperVisited.Clear();
                            }
                            CloseCopperTarget(a);
                        }
                    }
                    else if (reached && !containers.GolemBusy(target))
                    {
                        a.copperInteraction = 1;
                        // The planned outcome is 1 for take, 2 for nothing to take, 3 for deliver
                        // and 4 for can't deliver. For example, empty hands with no match give 1 +
                        // 1 = 2.
                        a.copperState = (a.copperHeld.IsEmpty ? 1 : 3) + (containers.GolemMatches(target, a.copperHeld) ? 0 : 1);
                        a.copperAnimationStart = a.age;
                        // Opening a chest cancels the idle spin and pushes the next idle 200 to
                        // 239 ticks ahead, so no spin plays during the interaction.
                        a.copperIdleStart = -1;
                        a.copperNextIdle = a.age + UnityEngine.Random.Range(200, 240);
                        containers.GolemOpen(target, true);
                        a.copperOpened = true;
                    }
                    else if (chest.SqrDistance(feet) > 9 * scale * scale || !containers.GolemBusy(target))
                    {
                        SetGoal(a, "copper_transport");
                        intent = Direction(a, chest.center);
	                    // More than 400 consecutive walking ticks without real movement gives up.
	                    // Any actual movement below resets copperStuck.
	                    if (++a.copperStuck > 400)
	                    {
	                        CloseCopperTarget(a);
	                    }
	                }
	            }
	        }
	    }
	    // Move runs on every non-mounted path, with zero intent when the golem has nothing to do.
	    // Speed includes effect modifiers.
	    Vector3 movement = Move(a, intent, speed * EffectSpeed(a), false);
        if (movement.sqrMagnitude > 0.001f)
        {
            a.copperStuck = 0;
        }
        if (intent.sqrMagnitude > 0.001f)
        {
            // The golem turns at most 90 degrees per tick toward its intended direction.
            a.health.transform.rotation = Quaternion.RotateTowards(a.health.transform.rotation, Quaternion.LookRotation(intent), 90f);
        }
        a.body.rotation = Quaternion.identity;
        // Horizontal movement in blocks, times 0.6, fills a step counter. Each full unit on the
        // ground plays a step sound and emits a vibration, and the remainder is kept. For example,
        // 2 blocks add 1.2: one step plays and 0.2 remains.
        a.stepDistance += new Vector2(movement.x, movement.z).magnitude / scale * 0.6f;
        if (a.grounded && a.stepDistance >= 1f)
        {
            a.stepDistance %= 1f; PlayUtilityMobVoice(a, "step");
            MinecraftSculk.Emit(1, feet, false, false, a.health);
        }
	    return true;
	}

    /// <summary>
    /// Handles using the item in slot on a sulfur cube or copper golem. The first matching branch
    /// wins, and true means the use was consumed.
    /// </summary>
    private bool TryUseUtilityMob(Actor a, int slot)
    {
        if (a.definition.id == "minecraft:sulfur_cube")
        {
            return TryUseSulfurCube(a, slot);
        }
        if (a.definition.id != "minecraft:copper_golem")
        {
            return false;
        }
        MinecraftItemStack stack = inventory.GetSlot(slot);
        string sound = null;
        // An empty hand takes back the carried item. The item spawns 0.8 blocks up with 0.3 upward
        // velocity and a 0.3 horizontal push toward this object's position. This branch returns
        // before the shared sound and swing.
        if (stack.IsEmpty && !a.copperHeld.IsEmpty)
        {
            MinecraftDroppedItem drop = MinecraftDroppedItem.SpawnAt(inventory, a.copperHeld, a.health.FeetPosition + Vector3.up * 0.8f * motor.unitsPerBlock);
            Vector3 toward = (transform.position - a.health.FeetPosition).normalized * 0.3f;
            drop?.SetVelocity(new DVec(toward.x, 0.3, toward.z));
            a.copperHeld = new MinecraftItemStack();
            CloseCopperTarget(a);
            return true;
        }
        else if (stack.id == "minecraft:shears" && a.copperAntenna.id == "minecraft:poppy")
        {
            // Shears act only while the antenna holds a poppy. The poppy drops 1.5 blocks up, and
            // the shears lose durability outside creative mode.
            MinecraftDroppedItem.SpawnAt(inventory, a.copperAntenna, a.health.FeetPosition + Vector3.up * 1.5f * motor.unitsPerBlock);
            a.copperAntenna = new MinecraftItemStack();
            if (!manager.isCreative)
            {
                inventory.DamageSlot(slot);
            }
            sound = "entity.copper_golem.shear";
        }
        else if (stack.id == "minecraft:honeycomb" && a.copperNextWeather != -2)
        {
            // Honeycomb sets the -2 mode, which the tick treats as no weathering. An already waxed
            // golem is refused, so no honeycomb is spent.
            a.copperNextWeather = -2;
            if (!manager.isCreative)
            {
                inventory.Remove(slot, 1);
            }
            sound = "item.honeycomb.wax_on";
        }
        else if (stack.id.EndsWith("_axe", StringComparison.Ordinal) && (a.copperNextWeather == -2 || a.copperWeather > 0))
        {
                // On a waxed golem the axe only removes the wax and keeps the stage; otherwise it
                // lowers the stage by one, so waxed stage 2 stays 2 and unwaxed 2 becomes 1.
                // Either way, -1 makes the next tick schedule a fresh deadline.
                if (a.copperNextWeather != -2)
                {
                    a.copperWeather--;
                }
                a.copperNextWeather = -1;
                if (!manager.isCreative)
                {
                    inventory.DamageSlot(slot);
                }
                sound = "item.axe.scrape";
        }
        // Only branches that set a sound reach the shared effects, so sound doubles as the handled
        // flag.
        if (sound == null)
        {
            return false;
        }
        MinecraftAudio.PlayAt(sound, a.health.FeetPosition);
        motor.TriggerSwing();
        return true;
    }

    /// <summary>
    /// Builds the sound id from mob and stage: copper stage 2 adds _weathered, stage 3 adds
    /// _oxidized, and stages 0 and 1 use the plain name. Ambient counts as handled but plays
    /// nothing. A sulfur cube plays at volume 0.4 as a baby and 0.8 otherwise.
    /// </summary>
    private bool PlayUtilityMobVoice(Actor a, string kind)
    {
        if (!IsUtilityMob(a.definition.id))
        {
            return false;
        }
        if (kind == "ambient")
        {
            return true;
        }
        string entity = a.definition.id == "minecraft:sulfur_cube" ? (a.IsBaby ? "small_sulfur_cube" : "sulfur_cube") : "copper_golem" + (a.copperWeather == 2 ? "_weathered" : a.copperWeather == 3 ? "_oxidized" : "");
        MinecraftAudio.PlayAt("entity." + entity + "." + kind, a.health.FeetPosition, a.definition.id == "minecraft:sulfur_cube" ? 0.4f * (a.IsBaby ? 1 : 2) : 1f);
        return true;
    }

	/// <summary>
	/// A sulfur cube drops its block only if it didn't explode. A copper golem drops 1 to 3 copper
	/// ingots plus round(random times the looting level on inventory.Held); for example, looting 3
	/// with random 0.4 gives 1 extra. It then drops its held item and antenna.
	/// </summary>
	private bool DropUtilityMobLoot(Actor a)
	{
        if (a.definition.id == "minecraft:sulfur_cube")
        {
            if (!a.sulfurBlock.IsEmpty && !a.exploded)
            {
                MinecraftDroppedItem.SpawnAt(inventory, a.sulfurBlock, a.health.FeetPosition);
            }
            return true;
        }
        if (a.definition.id != "minecraft:copper_golem")
        {
            return false;
        }
        CloseCopperTarget(a);
        Drop(a, "copper_ingot", UnityEngine.Random.Range(1, 4) + Mathf.RoundToInt(UnityEngine.Random.value * inventory.Held.GetEnchantment("looting")));
        foreach (MinecraftItemStack carried in new[] { a.copperHeld, a.copperAntenna })
        {
            if (!carried.IsEmpty)
            {
                MinecraftDroppedItem.SpawnAt(inventory, carried, a.health.FeetPosition);
            }
        }
        return true;
    }

    /// <summary>
    /// Builds a golem when a carved pumpkin or jack o'lantern touches a copper-tagged block,
    /// checking below the head first, then the other five neighbours. Construction is refused when
    /// 256 or more actors are alive. constructingCopper makes calls nested inside the build's own
    /// block changes return early.
    /// </summary>
    public void OnCopperGolemHeadPlaced(MinecraftPlacedBlock head)
    {
        if (constructingCopper || head == null || !active ||
            (head.blockId != "minecraft:carved_pumpkin" && head.blockId != "minecraft:jack_o_lantern") ||
            actors.Count(a => a.health != null && !a.health.IsDead) >= 256)
        {
            return;
        }
        MinecraftBlockWorld blocks = GetComponent<MinecraftBlockWorld>();
        // The head must still be the block recorded at its cell.
        if (blocks.BlockAt(head.cell) != head)
        {
            return;
        }
        foreach (Vector3Int dir in new[] { Vector3Int.up, Vector3Int.down, Vector3Int.left, Vector3Int.right, Vector3Int.forward, Vector3Int.back })
        {
            MinecraftPlacedBlock body = blocks.BlockAt(head.cell - dir);
            if (body != null && MinecraftBlockCatalog.HasTag(body.blockId, "copper"))
            {
                MinecraftPlacedBlock[] pair = { head, body };
                // States, ids and cells are copied before anything is removed, so the catch can
                // rebuild what was there.
                var old = pair.Select(b => new Dictionary<string, string>(b.state)).ToArray();
                string[] ids = pair.Select(b => b.blockId).ToArray();
                Vector3Int[] cells = pair.Select(b => b.cell).ToArray();
                // removed records which of the pair are already gone, so rollback restores only
                // those.
                var removed = new List<int>();
                GameObject summoned = null;
                constructingCopper = true;
                try
                {
                    for (int i = 0; i < 2; i++)
                    {
                        if (!blocks.RemoveForPriming(pair[i], false, true))
                        {
                            throw new InvalidOperationException("Copper golem pattern changed");
                        }
                        removed.Add(i);
                    }
                    string facing = old[0].TryGetValue("facing", out string value) ? value : "north";
                    // For example, minecraft:exposed_copper_block becomes
                    // minecraft:exposed_copper_chest. An id without copper_block, such as
                    // minecraft:copper, gets _chest appended.
                    string chest = ids[1].Replace("copper_block", "copper_chest");
                    if (!chest.EndsWith("_chest", StringComparison.Ordinal))
                    {
                        chest += "_chest";
                    }
                    if (!blocks.PlaceFromFalling(cells[1], chest, new Dictionary<string, string> { { "facing", facing }, { "type", "single" }, { "waterlogged", "false" } }))
                    {
                        throw new InvalidOperationException("Copper chest could not be placed");
                    }
                    // The golem spawns at the head cell's centre, 0.05 blocks up, and takes its
                    // stage from the body block's id.
                    summoned = Summon("minecraft:copper_golem", MinecraftBlockWorld.CellOrigin(cells[0]) + new Vector3(0.5f, 0.05f, 0.5f) * motor.unitsPerBlock);
                    Actor a = FindActor(summoned.GetComponent<MinecraftNpcHealth>());
                    a.copperWeather = CopperWeather(ids[1]);
                    MinecraftAudio.PlayAt("entity.copper_golem.spawn", a.health.FeetPosition);
                }
                catch (Exception error)
                {
                    // Rollback removes the summoned golem and any block left at the body cell,
                    // then restores each removed block with its saved state. The error is logged,
                    // not rethrown.
                    if (summoned != null)
                    {
                        Remove(summoned.GetComponent<MinecraftNpcHealth>());
                    }
                    MinecraftPlacedBlock partialChest = blocks.BlockAt(cells[1]);
                    if (partialChest != null)
                    {
                        blocks.RemoveForPriming(partialChest, false, true);
                    }
                    foreach (int index in removed)
                    {
                        blocks.PlaceFromFalling(cells[index], ids[index], old[index]);
                    }
                    Debug.LogError("Copper golem construction restored: " + error);
                }
                finally
                {
                    constructingCopper = false;
                }
                return;
            }
        }
    }

    /// <summary>
    /// Checks oxidized first, so waxed_weathered_copper gives 2, and an id containing none of the
    /// words gives 0.
    /// </summary>
    private static int CopperWeather(string id)
    {
        return id.Contains("oxidized") ? 3 : id.Contains("weathered") ? 2 : id.Contains("exposed") ? 1 : 0;
    }

    /// <summary>
    /// Places an oxidized statue at the feet cell if GolemPatternAir accepts the cell. The statue
    /// takes the golem's facing and a random pose from the first four CopperPoses entries. A custom
    /// name is stored in the block state for drops and revival, carried items are dropped and the
    /// golem is removed. false leaves the golem alive.
    /// </summary>
    private bool TryMakeCopperStatue(Actor a)
    {
        MinecraftBlockWorld blocks = GetComponent<MinecraftBlockWorld>();
        Vector3Int cell = MinecraftBlockWorld.WorldCell(a.health.FeetPosition);
        if (!GolemPatternAir(cell, blocks))
        {
            return false;
        }
        string facing = MinecraftPairedBlocks.Facing(a.health.transform.forward);
        if (!blocks.SetBlockFromCommand(cell, "minecraft:oxidized_copper_golem_statue", new Dictionary<string, string> { { "facing", facing }, { "copper_golem_pose", CopperPoses[UnityEngine.Random.Range(0, 4)] }, { "waterlogged", "false" } }))
        {
            return false;
        }
        MinecraftPlacedBlock statue = blocks.BlockAt(cell);
        if (!string.IsNullOrEmpty(a.health.CustomName))
        {
            statue.state["school_custom_name"] = a.health.CustomName;
        }
        foreach (MinecraftItemStack carried in new[] { a.copperHeld, a.copperAntenna })
        {
            if (!carried.IsEmpty)
            {
                MinecraftDroppedItem.SpawnAt(inventory, carried, a.health.FeetPosition);
            }
        }
        MinecraftAudio.PlayAt("entity.copper_golem.become_statue", a.health.FeetPosition);
        Remove(a.health);
        return true;
    }

    /// <summary>
    /// A negative slot means the selected slot. An axe revives an unwaxed stage 0 statue; otherwise
    /// it strips wax or steps back one stage. Honeycomb waxes an unwaxed statue, and anything else
    /// cycles the pose.
    /// </summary>
    public bool TryUseCopperStatue(MinecraftPlacedBlock block, int slot)
    {
        if (block == null || !block.blockId.EndsWith("copper_golem_statue", StringComparison.Ordinal))
        {
            return false;
        }
        if (slot < 0)
        {
            slot = inventory.selected;
        }
        MinecraftItemStack stack = inventory.GetSlot(slot);
        var state = new Dictionary<string, string>(block.state);
        MinecraftBlockWorld blocks = GetComponent<MinecraftBlockWorld>();
        bool waxed = block.blockId.Contains("waxed_");
        int weather = CopperWeather(block.blockId);
        if (stack.id.EndsWith("_axe", StringComparison.Ordinal))
        {
            if (!waxed && weather == 0)
            {
                // At the living actor cap, the axe use still counts as handled, but nothing
                // changes and no durability is lost.
                if (actors.Count(a => a.health != null && !a.health.IsDead) >= 256)
                {
                    return true;
                }
                GameObject summoned = Summon("copper_golem", MinecraftBlockWorld.CellOrigin(block.cell) + new Vector3(0.5f, 0, 0.5f) * motor.unitsPerBlock);
                if (state.TryGetValue("school_custom_name", out string customName))
                {
                    summoned.GetComponent<MinecraftNpcHealth>().SetCustomName(customName, false);
                }
                // The revived golem faces the statue's facing and gets back the name stored when
                // the statue was made.
                Vector3Int look = MinecraftContainers.Direction(MinecraftContainers.State(block, "facing", "north"));
                summoned.transform.rotation = Quaternion.LookRotation(look);
                blocks.RemoveForPriming(block, false, true);
                MinecraftAudio.PlayAt("entity.copper_golem.spawn", summoned.transform.position);
            }
            else
            {
                // Reaching here unwaxed means the stage is at least 1, so weather - 1 never goes
                // below 0. For example, unwaxed weathered (2) becomes the CopperStages[1] statue,
                // while a waxed statue keeps its stage and loses the wax.
                blocks.SetBlockFromCommand(block.cell, "minecraft:" + (waxed ? CopperStages[weather] : CopperStages[weather - 1]) + "copper_golem_statue", state, false, false);
                MinecraftAudio.PlayAt(waxed ? "item.axe.wax_off" : "item.axe.scrape", block.transform.position);
            }
            if (!manager.isCreative)
            {
                inventory.DamageSlot(slot);
            }
        }
        else if (stack.id == "minecraft:honeycomb" && !waxed)
        {
            blocks.SetBlockFromCommand(block.cell, "minecraft:waxed_" + CopperStages[weather] + "copper_golem_statue", state, false, false);
            if (!manager.isCreative)
            {
                inventory.Remove(slot, 1);
            }
            MinecraftAudio.PlayAt("item.honeycomb.wax_on", block.transform.position);
        }
        else
        {
            // A statue without a pose counts as standing. An unknown pose gives IndexOf -1, which
            // (-1 + 1) % 4 turns into the first pose.
            int index = Array.IndexOf(CopperPoses, MinecraftContainers.State(block, "copper_golem_pose", "standing"));
            state["copper_golem_pose"] = CopperPoses[(index + 1) % 4];
            blocks.UpdatePlacedState(block, state, true);
            MinecraftAudio.PlayAt("entity.copper_golem.become_statue", block.transform.position);
        }
        motor.TriggerSwing();
        return true;
    }

    /// <summary>
    /// Copies the statue's pose, and its stored name if any, into each dropped statue stack as
    /// component strings. Drops that aren't statues are left unchanged.
    /// </summary>
    public static void CopperStatueDrops(MinecraftPlacedBlock block, List<MinecraftItemStack> drops)
    {
        if (block == null || !MinecraftCopperStatueModels.Supports(block.blockId))
        {
            return;
        }
        foreach (MinecraftItemStack stack in drops)
        {
            if (MinecraftCopperStatueModels.Supports(stack.id))
            {
                stack.components["minecraft:block_state"] = "{copper_golem_pose:" + MinecraftContainerContents.Quote(MinecraftContainers.State(block, "copper_golem_pose", "standing")) + "}";
                if (block.state.TryGetValue("school_custom_name", out string customName))
                {
                    stack.components["minecraft:custom_name"] = MinecraftContainerContents.Quote(customName);
                }
            }
        }
    }

    /// <summary>
    /// Creates a heart record only for cells not yet tracked, so registering again keeps the
    /// existing state.
    /// </summary>
    public void RegisterCreakingHeart(MinecraftPlacedBlock block)
    {
        if (block != null && block.blockId == "minecraft:creaking_heart" && !creakingHearts.ContainsKey(block.cell))
        {
            creakingHearts[block.cell] = new CreakingHeart();
        }
    }

    /// <summary>
    /// RegisterCreakingHeart filters to hearts and skips known cells, so this full scan can be
    /// rerun safely.
    /// </summary>
    private void TrackCreakingHearts()
    {
        MinecraftBlockWorld blocks = GetComponent<MinecraftBlockWorld>();
        if (blocks != null)
        {
            foreach (MinecraftPlacedBlock block in blocks.PlacedBlocks)
            {
                RegisterCreakingHeart(block);
            }
        }
    }

    /// <summary>
    /// A creaking is frozen when it can't move or is tearing down. Untracked or non-creaking health
    /// returns false.
    /// </summary>
    public bool CreakingStopsMotion(MinecraftNpcHealth health)
    {
        if (health != null && health.EntityId == "minecraft:creaking")
        {
            Actor a = FindActor(health);
            return a != null && (!a.CreakingCanMove || a.CreakingTearingDown);
        }
        return false;
    }

    public bool CreakingFireImmune(MinecraftNpcHealth health)
    {
        if (health == null || health.EntityId != "minecraft:creaking")
        {
            return false;
        }
        Actor a = FindActor(health);
        return a != null && a.CreakingHome.HasValue;
    }

    /// <summary>
    /// Returns null for cases this code doesn't decide: not a creaking, no home heart, or damage
    /// that bypasses invulnerability. Returns false to refuse the hit, and true after the sway
    /// reaction.
    /// </summary>
    public bool? HandleCreakingDamage(MinecraftNpcHealth health, float amount, Vector3? position, string type, bool player, MinecraftNpcHealth attacker)
    {
        if (health.EntityId != "minecraft:creaking")
        {
            return null;
        }
        Actor a = FindActor(health);
        if (a == null || !a.CreakingHome.HasValue || MinecraftDamageTypes.Get(type)?.Has("bypasses_invulnerability") == true)
        {
            return null;
        }
        // A hit is refused during teardown or within 8 ticks of the last sway. The unchecked
        // subtraction wraps instead of throwing.
        if (a.CreakingTearingDown || unchecked(a.age - a.CreakingSwayStart) < 8)
        {
            return false;
        }
        MinecraftDamageTypes.Definition damage = MinecraftDamageTypes.Get(type);
        // Fire is refused, as is non-player damage that has no attacker and isn't a projectile.
        if (damage?.Has("is_fire") == true || (!player && attacker == null && damage?.Has("is_projectile") != true))
        {
            return false;
        }
        a.CreakingSwayStart = a.age;
        MinecraftAudio.PlayAt("entity.creaking.sway", health.FeetPosition);
        MinecraftSculk.Emit(13, health.FeetPosition, false, false, health);
        // Only a player hit on the heart's own protector, with no emitter running, starts a
        // 100-tick emitter and trails. An awake heart also spreads resin 2 or 3 times.
        if (player && creakingHearts.TryGetValue(a.CreakingHome.Value, out CreakingHeart heart) && heart.protector == a && heart.emitter <= 0)
        {
            heart.emitter = 100;
            heart.emitterTarget = health.BodyBounds.center;
            CreakingTrails(a.CreakingHome.Value, heart, 20, false);
            MinecraftPlacedBlock block = GetComponent<MinecraftBlockWorld>().BlockAt(a.CreakingHome.Value);
            if (block != null && CreakingState(block, "creaking_heart_state", "uprooted") == "awake")
            {
                for (int i = UnityEngine.Random.Range(2, 4); i > 0; i--)
                {
                    SpreadCreakingResin(a.CreakingHome.Value);
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Does nothing when the state is unchanged, so the sounds and vibration mark only real
    /// transitions. The player target flag follows the active state.
    /// </summary>
    private void SetCreakingActive(Actor a, bool active)
    {
        if (a.CreakingActive == active)
        {
            return;
        }
        a.CreakingActive = active;
        a.HasPlayerTarget = active;
        MinecraftAudio.PlayAt(active ? "entity.creaking.activate" : "entity.creaking.deactivate", a.health.FeetPosition);
        MinecraftSculk.Emit(13, a.health.FeetPosition, false, false, a.health);
    }
}
