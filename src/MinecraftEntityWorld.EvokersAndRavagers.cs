/*
 * Runs the per-tick behaviour of evokers, their vexes, evoker fang attacks and ravagers, plus
 * sheep dyeing, raid mob loot and riding accessors. TickEvoker either advances a spell already in
 * progress or picks a new one (vex summon, fangs, or turning a nearby blue sheep red), and
 * otherwise flees the player or wanders. Fang casts fill the shared evokerFangs list:
 * TickEvokerFangs advances and damages from it each tick, RenderEvokerFangs animates it each
 * frame, and ClearEvokerFangs empties it. Summoned vexes store their owner, home cell and
 * lifetime, and TickVex copies the owner's target while the owner has one. Ravagers gate movement
 * behind attack, stun and roar countdowns, and break leaves when stuck.
 */
using System;
using System.Collections.Generic;
using SchoolMinecraft;
using UnityEngine;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    /// <summary>
    /// While EvokerSpellTicks is positive the evoker stands still and casts. Otherwise it tries, in
    /// order, a summon and then fangs when it has a raid target, or a sheep recolour when it has
    /// none. If no spell starts, it moves.
    /// </summary>
    private void TickEvoker(Actor a)
    {
        bool aggressive = RaidHasTarget(a);
        float unit = motor.unitsPerBlock;
        Vector3 feet = a.health.FeetPosition;
        if (a.EvokerSpellTicks > 0)
        {
            a.EvokerSpellTicks--;
            // Warmup is decremented only while positive, so the effect fires exactly once, on the
            // tick it reaches zero. Spells 1 and 2 fire only if the target still exists at that
            // moment; spell 3 fires regardless.
            if (a.evokerWarmup > 0 && --a.evokerWarmup == 0 && (a.EvokerSpell == 3 || aggressive))
            {
                if (a.EvokerSpell == 1) SummonEvokerVexes(a);
                else if (a.EvokerSpell == 2) CastEvokerFangs(a);
                else if (a.evokerSheep != null && a.evokerSheep.health != null && a.evokerSheep.health.IsAvailable)
                    a.evokerSheep.SheepColor = "red";
                MinecraftAudio.PlayAt("entity.evoker.cast_spell", feet);
            }
            // Clearing the spell and the sheep on the last tick lets the next tick choose a fresh
            // spell.
            if (a.EvokerSpellTicks == 0) { a.EvokerSpell = 0; a.evokerSheep = null; }
            else EvokerParticles(a);
            // A zero direction and speed keep the caster in place for the whole spell.
            Move(a, Vector3.zero, 0, false);
            if (aggressive) FaceSimpleMob(a, RaidTargetFeet(a) - feet);
            else if (a.evokerSheep != null) FaceSimpleMob(a, a.evokerSheep.health.FeetPosition - feet);
            return;
        }
        if (aggressive)
        {
            if (a.age >= a.evokerNextSummon)
            {
                int vexes = 0;
                // Counts available vexes within 16 blocks, comparing squared distances (256 square
                // blocks scaled by unit squared).
                foreach (Actor other in actors)
                    if (other.definition.id == "minecraft:vex" && other.health != null && other.health.IsAvailable && (other.health.FeetPosition - feet).sqrMagnitude < 256 * unit * unit) vexes++;
                // Range(1, 9) yields 1 to 8, so the chance to summon is (8 - vexes) / 8. With 2
                // vexes nearby it is 6/8; with 8 or more it is zero. A failed roll falls through
                // to the fangs check.
                if (UnityEngine.Random.Range(1, 9) > vexes) { StartEvokerSpell(a, 1); return; }
            }
            if (a.age >= a.evokerNextFangs) { StartEvokerSpell(a, 2); return; }
        }
        else if (a.age >= a.evokerNextWololo && MinecraftCommandRules.GetBool("mob_griefing"))
        {
            // Reservoir sampling: the k-th eligible sheep replaces the current choice with
            // probability 1/k. Each eligible sheep therefore ends up equally likely; with 3 sheep,
            // the third wins with probability 1/3.
            Actor choice = null; int chosen = 0;
            foreach (Actor sheep in actors)
            {
                if (sheep.definition.id != "minecraft:sheep" || sheep.SheepColor != "blue" || sheep.health == null || !sheep.health.IsAvailable) continue;
                Vector3 delta = sheep.health.FeetPosition - feet;
                // A sheep is eligible within a box reaching 16 blocks horizontally on each axis
                // and 4 vertically, and only with a clear line of sight to its body centre.
                if (Mathf.Abs(delta.x) > 16 * unit || Mathf.Abs(delta.z) > 16 * unit || Mathf.Abs(delta.y) > 4 * unit || !Visible(a, sheep.health.BodyBounds.center)) continue;
                if (UnityEngine.Random.Range(0, ++chosen) == 0) choice = sheep;
            }
            // The sheep is stored before the spell starts so that casting and facing can find it.
            if (choice != null) { a.evokerSheep = choice; StartEvokerSpell(a, 3); return; }
        }
        // The passive branch keeps the default 0.6 multiplier; only fleeing can raise it.
        Vector3 move; float speed = 0.6f;
        // transform.position serves throughout as the player's position. The evoker flees a
        // living, non-spectator player who is visible and within 8 blocks.
        if (!manager.isSpectator && !stats.IsDead && Vector3.Distance(feet, transform.position) < 8 * unit && Visible(a, PlayerBounds().center))
        {
            // The flattened away vector falls back to forward when the player is straight above or
            // below. A zero vector would make every dot product zero and reject all candidates.
            Vector3 away = feet - transform.position; away.y = 0; if (away.sqrMagnitude < 0.001f) away = Vector3.forward;
            // A new flee point is chosen when the goal has just begun or when the evoker is within
            // one block of the old point.
            if (a.Goal != "evoker_avoid_player" || Vector3.Distance(feet, a.wander) < unit)
            {
                a.wander = feet;
                // Up to 10 random destinations are tried, and the first one on the far side from
                // the player wins. If none qualifies, wander stays at the feet and the evoker
                // holds still.
                for (int i = 0; i < 10; i++)
                {
                    Vector3 candidate = RandomDestination(a, 16);
                    if (Vector3.Dot(candidate - feet, away) > 0) { a.wander = candidate; break; }
                }
            }
            SetGoal(a, "evoker_avoid_player");
            move = Direction(a, a.wander);
            // Within 7 blocks it flees at full speed, otherwise at 0.6.
            speed = Vector3.Distance(feet, transform.position) < 7 * unit ? 1 : 0.6f;
        }
        else move = PassiveGoals(a, a.age % 2 == 0, Vector3.Distance(feet, transform.position) / unit, out _, out _);
        Move(a, move, a.definition.speed * speed * EffectSpeed(a), false);
        // With a target it faces the target, otherwise its movement direction.
        FaceSimpleMob(a, aggressive ? RaidTargetFeet(a) - feet : move);
    }

    private void EvokerParticles(Actor a)
    {
        // The colour shows the spell: summon, fangs, or the sheep spell as the default.
        Color color = a.EvokerSpell == 1 ? new Color(.7f, .7f, .8f)
            : a.EvokerSpell == 2 ? new Color(.4f, .3f, .35f) : new Color(.7f, .5f, .2f);
        // The particle pair sways around the body yaw by up to 0.25 radians, driven by age.
        float angle = a.health.transform.eulerAngles.y * Mathf.Deg2Rad + MinecraftPhysics.Cos(a.age * .6662f) * .25f;
        float unit = motor.unitsPerBlock;
        Vector3 side = new Vector3(Mathf.Cos(angle) * .6f, 0, Mathf.Sin(angle) * .6f) * unit;
        // Particles appear 1.8 blocks up, 0.6 blocks to each side of the body.
        Vector3 mouth = a.health.FeetPosition + Vector3.up * 1.8f * unit;
        MinecraftVisualEffects.SourceParticle("entity_effect", mouth + side, Vector3.zero, 0, color);
        MinecraftVisualEffects.SourceParticle("entity_effect", mouth - side, Vector3.zero, 0, color);
    }

    private void SummonEvokerVexes(Actor a)
    {
        Vector3Int center = MinecraftBlockWorld.WorldCell(a.health.FeetPosition);
        float unit = motor.unitsPerBlock;
        // Each vex lands in a random cell one level above the evoker, within a 5x5 square, because
        // Range(-2, 3) gives -2 to 2. It is centred horizontally in that cell.
        for (int i = 0; i < 3; i++)
        {
            Vector3 position = MinecraftBlockWorld.CellOrigin(center + new Vector3Int(UnityEngine.Random.Range(-2, 3), 1, UnityEngine.Random.Range(-2, 3))) + new Vector3(.5f, 0, .5f) * unit;
            try
            {
                GameObject vex = Summon("minecraft:vex", position, true, "temperate");
                Actor actor = FindActor(vex.GetComponent<MinecraftNpcHealth>());
                // Range(30, 120) gives 30 to 119, so the lifetime is 600 to 2380 ticks. The spawn
                // position becomes the vex's home for wandering.
                actor.vexOwner = a; actor.vexBound = position; actor.vexLife = 20 * UnityEngine.Random.Range(30, 120);
            }
            catch (MinecraftCommandException) { break; }
        }
    }

    /// <summary>
    /// Within 3 blocks (squared distance under 9) the fangs form two rings. Five fangs sit at 1.5
    /// blocks, spaced 0.4π apart, and strike at once. Eight sit at 2.5 blocks, spaced π/4 apart and
    /// offset by about 0.4π, after a delay of 3. Farther targets get a line of 16 fangs from 1.25
    /// to 20 blocks, each delayed by its index, so the line advances one fang per tick.
    /// </summary>
    private void CastEvokerFangs(Actor a)
    {
        Vector3 origin = a.health.FeetPosition; Vector3 target = RaidTargetFeet(a);
        Vector3 delta = target - origin; float angle = Mathf.Atan2(delta.z, delta.x);
        // The ground search spans from the lower of the two feet heights to one block above the
        // higher.
        float unit = motor.unitsPerBlock; float minY = Mathf.Min(origin.y, target.y), maxY = Mathf.Max(origin.y, target.y) + unit;
        if (delta.sqrMagnitude < 9 * unit * unit)
        {
            for (int i = 0; i < 5; i++) CreateEvokerFang(a, origin, angle + i * Mathf.PI * .4f, 1.5f, minY, maxY, 0);
            for (int i = 0; i < 8; i++) CreateEvokerFang(a, origin, angle + i * Mathf.PI * .25f + 1.25663712f, 2.5f, minY, maxY, 3);
            return;
        }
        for (int i = 0; i < 16; i++) CreateEvokerFang(a, origin, angle, 1.25f * (i + 1), minY, maxY, i);
    }

    private void CreateEvokerFang(Actor a, Vector3 center, float angle, float distance, float minY, float maxY, int delay)
    {
        float unit = motor.unitsPerBlock;
        Vector3 position = center + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * distance * unit;
        position.y = maxY;
        // The ray drops from maxY across the span plus 2 blocks. A fang needs solid ground whose
        // normal has y of at least 0.5, so steep walls are rejected.
        if (!MinecraftLargeFireball.RaycastSolid(motor, new Ray(position, Vector3.down), maxY - minY + 2 * unit, out RaycastHit hit) || hit.normal.y < .5f) return;
        // Crowded spell areas should hide the newest nonessential attack effect
        // rather than letting repeated casts accumulate unbounded transforms.
        if (evokerFangs.Count >= 256) return;
        Transform holder = new GameObject("Evoker fang").transform; holder.SetParent(root.transform, false);
        // The rotation turns the x-z plane angle into a Unity yaw, shifted by 90 degrees so the
        // model faces along the line.
        holder.position = hit.point; holder.rotation = Quaternion.Euler(0, angle * Mathf.Rad2Deg - 90, 0);
        MinecraftEntityPose pose = MinecraftEntityModels.Create(holder, "evoker_fangs", unit);
        // The holder stays hidden until the fang's warmup runs out.
        holder.gameObject.SetActive(false);
        evokerFangs.Add(new EvokerFang { pose = pose, feet = hit.point, owner = a.health, warmup = delay });
        MinecraftSculk.Emit(14, hit.point, source: a.health);
    }

    /// <summary>
    /// The loop runs backwards so RemoveAt does not skip the next entry. Warmup counts down each
    /// tick; below zero the fang shows and plays its sound once. Damage lands on the tick warmup
    /// reaches -8, the eighth tick after it appears. Life then counts down until removal.
    /// </summary>
    private void TickEvokerFangs()
    {
        float unit = motor.unitsPerBlock;
        // Each fang damages once, then its display finishes even if the owner
        // dies in the meantime.
        for (int i = evokerFangs.Count - 1; i >= 0; i--)
        {
            EvokerFang fang = evokerFangs[i];
            // Unity's null comparison also catches a pose whose object was destroyed elsewhere;
            // such entries are simply dropped.
            if (fang.pose == null) { evokerFangs.RemoveAt(i); continue; }
            if (--fang.warmup < 0)
            {
                if (!fang.started)
                {
                    fang.started = true;
                    fang.pose.transform.parent.gameObject.SetActive(true);
                    MinecraftAudio.PlayAt("entity.evoker_fangs.attack", fang.feet, 1, UnityEngine.Random.value * .2f + .85f);
                }
                if (fang.warmup == -8)
                {
                    // The hit box is 0.9 by 0.8 by 0.9 blocks, sitting on the ground point.
                    Bounds attack = new Bounds(fang.feet + Vector3.up * .4f * unit, new Vector3(.9f, .8f, .9f) * unit);
                    if (!manager.isCreative && !manager.isSpectator && !stats.IsDead && attack.Intersects(PlayerBounds()))
                    {
                        MinecraftDeathMessageContext.Record("minecraft:indirect_magic", fang.owner?.DisplayName, "Evoker Fangs", null);
                        // The last argument reports whether the fang still has an owner.
                        stats.DamageByType(6, "minecraft:indirect_magic", fang.feet, fang.owner != null);
                    }
                    // Other entities are hit unless they are the owner, illager allies, or vexes
                    // belonging to the owner or its allies. Ownerless fangs deal plain magic
                    // damage.
                    foreach (MinecraftNpcHealth victim in MinecraftNpcHealth.All)
                        if (victim != null && victim.IsAvailable && victim != fang.owner
                            && !IsIllagerAlly(victim.EntityId) && !OwnedVex(victim, fang.owner) && attack.Intersects(victim.BodyBounds))
                            victim.DamageByType(6, fang.feet, fang.owner != null ? "minecraft:indirect_magic" : "minecraft:magic", false, fang.owner);
                    for (int p = 0; p < 12; p++)
                        MinecraftVisualEffects.SourceParticle("crit", fang.feet + new Vector3((UnityEngine.Random.value - .5f) * .5f, 1.05f + UnityEngine.Random.value, (UnityEngine.Random.value - .5f) * .5f) * unit, new Vector3((UnityEngine.Random.value * 2 - 1) * .3f, .3f + UnityEngine.Random.value * .3f, (UnityEngine.Random.value * 2 - 1) * .3f) * unit);
                }
                if (--fang.life < 0) { Destroy(fang.pose.transform.parent.gameObject); evokerFangs.RemoveAt(i); }
            }
        }
    }

    /// <summary>
    /// Returns true for a vex whose owner is the given owner. When an owner is given, a vex owned
    /// by any illager ally also counts.
    /// </summary>
    private bool OwnedVex(MinecraftNpcHealth health, MinecraftNpcHealth owner)
    {
        Actor actor = FindActor(health);
        return actor != null && actor.definition.id == "minecraft:vex" && actor.vexOwner != null
            && actor.vexOwner.health != null && (actor.vexOwner.health == owner || (owner != null && IsIllagerAlly(actor.vexOwner.health.EntityId)));
    }

    private void RenderEvokerFangs(float alpha)
    {
        // Progress is 1 - (life - 2 - alpha) / 20, clamped to 0..1, and alpha smooths it between
        // ticks. For example, life 12 with alpha 0.5 gives 1 - 9.5 / 20 = 0.525.
        foreach (EvokerFang fang in evokerFangs) if (fang.started && fang.pose != null) fang.pose.AnimateEvokerFangs(Mathf.Clamp01(1 - (fang.life - 2 - alpha) / 20));
    }

    private void ClearEvokerFangs()
    {
        // Destroys each holder object, not only the pose, before clearing the list.
        foreach (EvokerFang fang in evokerFangs) if (fang.pose != null) Destroy(fang.pose.transform.parent.gameObject);
        evokerFangs.Clear();
    }

    private void TickVex(Actor a)
    {
        // A negative vexLife never expires. Once the lifetime reaches zero, it resets to 20, so
        // the vex takes 1 starve damage every 20 ticks until it dies. It stops ticking on the tick
        // it dies.
        if (a.vexLife >= 0 && --a.vexLife <= 0) { a.vexLife = 20; a.health.DamageByType(1, null, "minecraft:starve"); if (a.health.IsDead) return; }
        bool hostile = !manager.isCreative && !manager.isSpectator && !stats.IsDead;
        // A creative, spectator or dead player cannot stay the target.
        if (!hostile) a.HasPlayerTarget = false;
        if (a.mobTarget != null && (a.mobTarget.health == null || !a.mobTarget.health.IsAvailable)) a.mobTarget = null;
        // The vex shares its owner's target while the owner has one, unless it is retaliating.
        // Otherwise, on even ticks, it has a 1 in 5 chance to target a visible player within 16
        // blocks.
        if (!a.wildlifeRetaliating && a.vexOwner != null && a.vexOwner.health != null && RaidHasTarget(a.vexOwner))
        {
            a.HasPlayerTarget = a.vexOwner.HasPlayerTarget && hostile;
            a.mobTarget = a.vexOwner.mobTarget;
        }
        else if (!RaidHasTarget(a) && hostile && a.age % 2 == 0 && UnityEngine.Random.Range(0, 5) == 0 && Vector3.Distance(a.health.FeetPosition, transform.position) <= 16 * motor.unitsPerBlock && Visible(a, PlayerBounds().center))
            a.HasPlayerTarget = true;

        bool aggressive = RaidHasTarget(a);
        float unit = motor.unitsPerBlock;
        Vector3 feet = a.health.FeetPosition;
        Vector3 eye = RaidTargetEye(a);
        if (a.VexCharging)
        {
            // Vex.ChargeAttackGoal abandons and collides only if its destination
            // still matches the target when it arrives at the ATTACK stage.
            if (!aggressive || !a.vexHasWanted) a.VexCharging = false;
            else if (a.health.BodyBounds.Intersects(a.HasPlayerTarget ? PlayerBounds() : a.mobTarget.health.BodyBounds))
            {
                // Contact ends the charge after a single hit.
                if (a.HasPlayerTarget) combat.ReceiveNpcAttack(a.health, a.definition.damage);
                else a.mobTarget.health.DamageByType(a.definition.damage, feet, "minecraft:mob_attack", false, a.health);
                a.VexCharging = false;
            }
            else if ((eye - feet).sqrMagnitude < 9 * unit * unit) a.vexWanted = eye;
        }
        // A new destination is chosen only when there is none, on even ticks with a 1 in 4 chance.
        if (!a.vexHasWanted && a.age % 2 == 0 && UnityEngine.Random.Range(0, 4) == 0)
        {
            // A charge starts only when the target is more than 2 blocks away (squared distance
            // over 4).
            if (aggressive && (RaidTargetFeet(a) - feet).sqrMagnitude > 4 * unit * unit)
            {
                a.VexCharging = true; a.vexWanted = eye; a.vexHasWanted = true;
                MinecraftAudio.PlayAt("entity.vex.charge", feet);
            }
            else
            {
                // The vex makes up to 3 tries for an empty cell within 7 blocks horizontally and 5
                // vertically of its home, or of its own feet if it has no home. If none is empty,
                // it keeps no destination.
                Vector3Int center = MinecraftBlockWorld.WorldCell(a.vexBound ?? feet); MinecraftBlockWorld blocks = GetComponent<MinecraftBlockWorld>();
                for (int i = 0; i < 3; i++)
                {
                    Vector3Int cell = center + new Vector3Int(UnityEngine.Random.Range(-7, 8), UnityEngine.Random.Range(-5, 6), UnityEngine.Random.Range(-7, 8));
                    if (blocks.BlockAt(cell) == null) { a.vexWanted = MinecraftBlockWorld.CellOrigin(cell) + Vector3.one * .5f * unit; a.vexHasWanted = true; break; }
                }
            }
        }
        if (a.vexHasWanted)
        {
            Vector3 toward = (a.vexWanted - feet) / unit;
            // The arrival radius is (2 × width + height) / 3 blocks. On arrival, velocity is
            // halved.
            if (toward.magnitude < (a.definition.width * 2 + a.Height) / 3f) { a.vexHasWanted = false; a.specialVelocity *= .5f; }
            else a.specialVelocity += toward.normalized * (a.VexCharging ? 1 : .25f) * .05f;
        }
        // Flight moves the transform directly instead of calling Move. It therefore clears
        // motionReady and fall distance itself.
        a.health.transform.position += a.specialVelocity * unit;
        a.motionReady = false; a.fallDistance = 0;
        // Drag keeps 91% of horizontal and 98% of vertical velocity each tick.
        a.specialVelocity = new Vector3(a.specialVelocity.x * .91f, a.specialVelocity.y * .98f, a.specialVelocity.z * .91f);
        FaceSimpleMob(a, aggressive ? RaidTargetFeet(a) - feet : a.specialVelocity);
        a.Goal = a.VexCharging ? "vex_charge" : "vex_flying";
    }

    private void TickRavager(Actor a)
    {
        if (a.RavagerAttackTicks > 0) a.RavagerAttackTicks--;
        // The roar effect fires when the countdown reaches 10. A stun that ends sets it to 20, so
        // the roar comes 10 ticks later.
        if (a.RavagerRoarTicks > 0 && --a.RavagerRoarTicks == 10) RavagerRoar(a);
        if (a.RavagerStunTicks > 0)
        {
            if (UnityEngine.Random.Range(0, 6) == 0) MinecraftVisualEffects.SourceParticle("entity_effect", a.health.FeetPosition + Vector3.up * (a.Height - .3f) * motor.unitsPerBlock + a.health.transform.forward * a.definition.width * motor.unitsPerBlock, Vector3.zero, 0, new Color(.498f, .514f, .573f));
            if (--a.RavagerStunTicks == 0) { a.RavagerRoarTicks = 20; MinecraftAudio.PlayAt("entity.ravager.roar", a.health.FeetPosition); }
        }
        bool aggressive = RaidHasTarget(a);
        bool blocked = a.RavagerAttackTicks > 0 || a.RavagerStunTicks > 0 || a.RavagerRoarTicks > 0;
        // Speed eases 10% per tick toward 0.35 when hunting or 0.3 otherwise, and drops to zero
        // while any countdown runs.
        a.ravagerSpeed = blocked ? 0 : Mathf.Lerp(a.ravagerSpeed, aggressive ? .35f : .3f, .1f);
        Vector3 feet = a.health.FeetPosition; Vector3 move = Vector3.zero; float speed = 1;
        if (!blocked && aggressive)
        {
            SetGoal(a, "ravager_attack");
            move = Direction(a, RaidTargetFeet(a));
            // The reach is sqrt(2.04) - 0.6, about 0.83 blocks. Expanding the size by twice that
            // adds the reach to each horizontal side.
            Bounds box = a.health.BodyBounds; float reach = (Mathf.Sqrt(2.04f) - .6f) * motor.unitsPerBlock; box.Expand(new Vector3(reach * 2, 0, reach * 2));
            if (a.attackCooldown == 0 && Visible(a, RaidTargetEye(a)) && box.Intersects(a.HasPlayerTarget ? PlayerBounds() : a.mobTarget.health.BodyBounds))
            {
                // Each hit starts a 20-tick cooldown and 10 attack ticks.
                a.attackCooldown = 20; a.RavagerAttackTicks = 10; MinecraftAudio.PlayAt("entity.ravager.attack", feet);
                if (a.HasPlayerTarget)
                {
                    bool attacked = combat.ReceiveNpcAttack(a.health, 12);
                    // When the player blocks with a shield and no roar is pending, there is an
                    // even chance of a 40-tick stun or a strong push. An unblocked hit instead
                    // adds knockback.
                    if (stats.LastDamageWasBlocked && a.RavagerRoarTicks == 0) { if (UnityEngine.Random.value < .5f) { a.RavagerStunTicks = 40; MinecraftAudio.PlayAt("entity.ravager.stunned", feet); } else RavagerPush(a, null); }
                    else if (attacked && motor.Simulation != null) RavagerAttackPush(a, null);
                }
                else if (a.mobTarget.health.DamageByType(12, feet, "minecraft:mob_attack", false, a.health)) RavagerAttackPush(a, a.mobTarget.health);
            }
        }
        else if (!blocked) { move = PassiveGoals(a, a.age % 2 == 0, Vector3.Distance(feet, transform.position) / motor.unitsPerBlock, out _, out _); speed = .4f; }
        // Recomputed because the attack may have just set countdowns, so movement stops on the
        // attack tick itself.
        blocked = blocked || a.RavagerAttackTicks > 0 || a.RavagerStunTicks > 0;
        if (blocked) a.ravagerSpeed = 0;
        Vector3 applied = Move(a, blocked ? Vector3.zero : move, a.ravagerSpeed * speed * EffectSpeed(a), false);
        FaceSimpleMob(a, aggressive ? RaidTargetFeet(a) - feet : move);
        // The ravager counts as stuck when it wants to move but was moved almost nothing. It then
        // breaks leaves in its body box, grown by 0.2 blocks per side.
        if (move.sqrMagnitude > .1f && applied.sqrMagnitude < .0001f && MinecraftCommandRules.GetBool("mob_griefing"))
        {
            MinecraftBlockWorld blocks = GetComponent<MinecraftBlockWorld>();
            Bounds box = a.health.BodyBounds; box.Expand(.4f * motor.unitsPerBlock); bool broke = false;
            Vector3Int min = MinecraftBlockWorld.WorldCell(box.min), max = MinecraftBlockWorld.WorldCell(box.max);
            for (int x = min.x; x <= max.x; x++) for (int y = min.y; y <= max.y; y++) for (int z = min.z; z <= max.z; z++)
            {
                MinecraftPlacedBlock block = blocks.BlockAt(new Vector3Int(x, y, z));
                if (block != null && MinecraftBlockCatalog.HasTag(block.blockId, "leaves"))
                {
                    blocks.RemoveForPriming(block, true, true); broke = true;
                }
            }
            // Ordinary obstacles do not break: without leaves, hop only when grounded.
            if (!broke && a.grounded) a.vertical = .42f;
        }
        // Steps add 0.6 per horizontal block moved. Each whole unit plays a step and emits
        // vibration; the remainder carries over.
        a.stepDistance += new Vector2(applied.x, applied.z).magnitude / motor.unitsPerBlock * .6f;
        if (a.grounded && a.stepDistance >= 1) { a.stepDistance %= 1; MinecraftAudio.PlayAt("entity.ravager.step", a.health.FeetPosition, .15f); MinecraftSculk.Emit(1, a.health.FeetPosition, source: a.health); }
    }

    private void RavagerAttackPush(Actor a, MinecraftNpcHealth victim)
    {
        // Knockback is horizontal and 0.75 strong. The player also gets 0.1 upward, and only when
        // a simulation exists.
        Vector3 away = (victim != null ? victim.FeetPosition : transform.position) - a.health.FeetPosition; away.y = 0; away.Normalize();
        if (victim != null) victim.Knockback(.75, away);
        else if (motor.Simulation != null) motor.Simulation.velocity += new DVec(away.x * .75, .1, away.z * .75);
    }
    private void RavagerPush(Actor a, MinecraftNpcHealth victim)
    {
        // The push strength is 4 divided by horizontal distance, because the offset is divided by
        // its squared length. At 2 blocks it is 2; at 8 blocks, 0.5. The 0.001 floor prevents
        // division by zero.
        Vector3 delta = ((victim != null ? victim.FeetPosition : transform.position) - a.health.FeetPosition) / motor.unitsPerBlock;
        double squared = Math.Max(delta.x * delta.x + delta.z * delta.z, .001);
        DVec pushed = new DVec(delta.x / squared * 4, .2, delta.z / squared * 4);
        if (victim != null) victim.Push(pushed);
        else if (motor.Simulation != null) motor.Simulation.velocity += pushed;
    }
    private void RavagerRoar(Actor a)
    {
        // The roar box grows by 8 blocks in size, 4 per side.
        Bounds reach = a.health.BodyBounds; reach.Expand(8 * motor.unitsPerBlock);
        if (!manager.isSpectator && !stats.IsDead && reach.Intersects(PlayerBounds()))
        {
            if (!manager.isCreative)
            {
                MinecraftDeathMessageContext.Record("minecraft:mob_attack", a.health.DisplayName, null, null);
                stats.DamageByType(6, "minecraft:mob_attack", a.health.FeetPosition, true);
            }
            RavagerPush(a, null);
        }
        foreach (MinecraftNpcHealth victim in MinecraftNpcHealth.All)
        {
            // Other ravagers are ignored. Illager allies are pushed but not damaged.
            if (victim == null || !victim.IsAvailable || victim.EntityId == "minecraft:ravager" || !reach.Intersects(victim.BodyBounds)) continue;
            if (!IsIllagerAlly(victim.EntityId)) victim.DamageByType(6, a.health.FeetPosition, "minecraft:mob_attack", false, a.health);
            RavagerPush(a, victim);
        }
        // A fixed 40-cloud poof at the body center.
        for (int i = 0; i < 40; i++) MinecraftVisualEffects.SourceParticle("poof", a.health.BodyBounds.center, new Vector3(SimpleGaussian(), SimpleGaussian(), SimpleGaussian()) * .2f * motor.unitsPerBlock);
        MinecraftSculk.Emit(6, a.health.FeetPosition, source: a.health);
    }

    private bool TryUseRaidMob(Actor a, int slot)
    {
        // Only sheep can be dyed, and only when not sheared, with a valid dye of a different
        // colour. One dye is used up unless in creative mode.
        if (a.definition.id != "minecraft:sheep") return false;
        MinecraftItemStack stack = inventory.GetSlot(slot); if (stack == null || stack.IsEmpty) return false;
        int dye = MinecraftCompanionData.Dye(stack.id); if (dye < 0 || a.SheepColor == MinecraftCompanionData.Dyes[dye] || a.sheared) return false;
        a.SheepColor = MinecraftCompanionData.Dyes[dye]; if (!manager.isCreative) inventory.Remove(slot, 1);
        MinecraftAudio.PlayAt("item.dye.use", a.health.FeetPosition); motor.TriggerSwing(); return true;
    }

    private bool DropRaidMobLoot(Actor a)
    {
        // Returns true for every raid mob, including those that drop nothing here.
        if (!IsRaidMob(a.definition.id)) return false;
        if (a.definition.id == "minecraft:ravager") Drop(a, "saddle", 1);
        else if (a.definition.id == "minecraft:evoker")
        {
            Drop(a, "totem_of_undying", 1);
            // Emeralds drop only after a recent player hit: 0 or 1, plus floor(random × looting +
            // 0.5). With looting 3 and a roll of 0.4, that bonus is floor(1.7) = 1.
            if (a.health.RecentlyHitByPlayer) Drop(a, "emerald", UnityEngine.Random.Range(0, 2) + Mathf.FloorToInt(UnityEngine.Random.value * inventory.Held.GetEnchantment("looting") + .5f));
        }
        return true;
    }
    public bool IsRidingAnimal => riddenAnimal != null && riddenAnimal.health != null && riddenAnimal.health.IsAvailable;
    public Actor PlayerAnimalMount => IsRidingAnimal ? riddenAnimal : null;
    public MinecraftInput AnimalRiderInput => animalRiderInput;
    /// <summary>
    /// A ridden animal takes priority, then a llama, then a happy ghast.
    /// </summary>
    public MinecraftNpcHealth PlayerVehicleHealth => IsRidingAnimal ? riddenAnimal.health : IsRidingLlama ? riddenLlama.health : IsRidingHappyGhast ? riddenHappyGhast.health : null;
    /// <summary>
    /// Jumping requires a tamed, player-controlled mount that is an equine, a camel not refusing to
    /// move, or a nautilus.
    /// </summary>
    public bool AnimalCanJump => IsRidingAnimal && AnimalPlayerControls(riddenAnimal) && riddenAnimal.mountTamed
        && (IsEquine(riddenAnimal.definition.id) || (IsCamel(riddenAnimal.definition.id) && !CamelRefusesMovement(riddenAnimal)) || IsNautilus(riddenAnimal.definition.id));
}
