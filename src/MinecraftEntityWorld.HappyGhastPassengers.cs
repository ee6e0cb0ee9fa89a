/*
 * Lets a happy ghast carry up to four riders, the player or NPCs. Mounting an NPC saves and turns
 * off its behaviours and NavMeshAgent, and PositionHappyPassengers then snaps every rider to a
 * seat around the ghast. Dismounting does one of two things with an NPC. A placed, living NPC goes
 * into happyDetachedNpcs, where TickHappyGhastPassengers makes it fall with block physics until it
 * finds ground support and RestoreHappyNpc turns its saved state back on; any other NPC is
 * restored at once. The same partial class also builds ghast collision boxes and animates the
 * ghast model, plans short flight paths for ghastlings, turns mob heads and bodies, and handles
 * hoglin combat state.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    public bool MountHappyGhastNpc(Actor a, MinecraftNpcHealth npc)
    {
        // The cap of four passengers matches the four seats in HappySeatOffset, and wardens and
        // bosses can never be seated.
        if (!active || !IsHappyGhast(a) || a.IsBaby || a.health == null || !a.health.IsAvailable || a.HappyPassengerCount >= 4 || npc == null || !npc.IsAvailable || npc.IsMounted || npc == a.health || npc.EntityId == "minecraft:warden" || IsBoss(npc.EntityId)) return false;
        // Walks upward from this ghast through whatever is carrying it. If the NPC being mounted
        // is found anywhere in that chain, mounting is refused so that no ghast ends up riding its
        // own passenger. The walk stops after actors.Count steps, so a loop in the chain cannot
        // make it run forever.
        MinecraftNpcHealth ancestor = a.health;
        for (int i = 0; i < actors.Count; i++)
        {
            Actor passenger = actors.FirstOrDefault(v => v.happyPassengers.Any(h => !h.player && h.npc == ancestor));
            if (passenger == null) break;
            if (passenger.health == npc) return false;
            ancestor = passenger.health;
        }
        // feetOffset is the height from the NPC's feet to its transform, which lets the seat code
        // place the feet on the seat point. initialFeet is where ClearHappyGhastPassengers sends
        // the NPC back to.
        var p = new HappyPassenger
        {
            npc = npc,
            feetOffset = npc.transform.position.y - npc.FeetPosition.y,
            initialFeet = npc.FeetPosition
        };
        npc.IsMounted = true;
        foreach (MinecraftEntityPose pose in npc.GetComponentsInChildren<MinecraftEntityPose>(true)) pose.SetSeated(true);
        // Only behaviours from the game's own assembly are turned off, and the health component,
        // billboards, poses and command entities stay on. Each behaviour's previous enabled flag
        // is saved so that RestoreHappyNpc can put it back exactly as it was.
        foreach (MonoBehaviour behaviour in npc.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour == npc || behaviour is Billboard || behaviour is MinecraftEntityPose || behaviour is MinecraftCommandEntity || behaviour.GetType().Assembly != typeof(MinecraftNpcHealth).Assembly) continue;
            p.behaviours[behaviour] = behaviour.enabled;
            behaviour.enabled = false;
        }
        // The agent's destination and stopped flag can only be read while it is enabled and on a
        // NavMesh, so hadPath records whether there was a route worth restoring later.
        p.agent = npc.GetComponent<UnityEngine.AI.NavMeshAgent>();
        if (p.agent != null)
        {
            p.agentEnabled = p.agent.enabled;
            p.hadPath = p.agent.enabled && p.agent.isOnNavMesh && p.agent.hasPath;
            if (p.agent.enabled && p.agent.isOnNavMesh) { p.destination = p.agent.destination; p.stopped = p.agent.isStopped; }
            p.agent.enabled = false;
        }
        // The goggles-down sound plays only when the ghast goes from having no passengers to
        // having one.
        bool firstPassenger = !a.HappyHasPassengers;
        a.happyPassengers.Add(p);
        if (firstPassenger) MinecraftAudio.PlayAt("entity.happy_ghast.harness_goggles_down", a.health.FeetPosition);
        // Seats the new rider straight away instead of waiting for the next rider update.
        PositionHappyPassengers(a);
        return true;
    }
    /// <summary>
    /// Dismounts the player. If the ghast is marked as ridden but holds no player passenger record,
    /// only the ridden marker is cleared.
    /// </summary>
    public void DismountHappyGhast()
    {
        if (riddenHappyGhast == null) return;
        Actor a = riddenHappyGhast;
        HappyPassenger p = a.happyPassengers.FirstOrDefault(v => v.player);
        if (p != null) DismountHappyPassenger(a, p);
        else riddenHappyGhast = null;
    }
    /// <summary>
    /// Searches every actor for a ghast carrying this NPC and returns false if none does.
    /// </summary>
    public bool DismountHappyGhastNpc(MinecraftNpcHealth npc)
    {
        foreach (Actor a in actors)
        {
            HappyPassenger p = a.happyPassengers.FirstOrDefault(v => !v.player && v.npc == npc);
            if (p != null) { DismountHappyPassenger(a, p); return true; }
        }
        return false;
    }
    private void DismountHappyPassenger(Actor a, HappyPassenger p)
    {
        a.happyPassengers.Remove(p);
        // The drop point is the top of the ghast, which is its feet plus its height in blocks
        // converted to world units. It falls back to this component's position when the ghast has
        // no health component.
        Vector3 at = a.health != null ? a.health.FeetPosition + (Vector3.up * a.Height * motor.unitsPerBlock) : transform.position;
        if (p.player)
        {
            riddenHappyGhast = null;
            happyLastDismounted = a;
            // Records the ghast that was left and an age 60 ticks after now in happyLastDismounted
            // and happyPlayerBoardingUntil.
            happyPlayerBoardingUntil = a.age + 60;
            motor.SetRidingPosition(at);
        }
        else if (p.npc != null)
        {
            p.npc.IsMounted = false;
            p.npc.TeleportFeet(at);
            foreach (MinecraftEntityPose pose in p.npc.GetComponentsInChildren<MinecraftEntityPose>(true)) pose.SetSeated(false);
            // A living NPC that was not spawned at runtime stays flagged IsMounted while it falls
            // as a detached body. Its collision box is taken from its body bounds in block units.
            // Dead or runtime-spawned NPCs skip the fall and are restored immediately.
            if (!p.npc.IsDead && !p.npc.IsRuntimeSpawned)
            {
                p.npc.IsMounted = true;
                Bounds bounds = p.npc.BodyBounds;
                happyDetachedNpcs.Add(new HappyDetachedNpc
                {
                    passenger = p,
                    feet = motor.ToBlocks(at),
                    box = new DBox(motor.ToBlocks(bounds.min), motor.ToBlocks(bounds.max))
                });
            }
            else RestoreHappyNpc(p);
        }
        // Sets happyStillTicks to 10 on every dismount.
        a.happyStillTicks = 10;
        // When the last rider leaves, the ghast forgets its home and raises its goggles.
        if (!a.HappyHasPassengers)
        {
            a.happyHomeSet = false;
            if (a.health != null) MinecraftAudio.PlayAt("entity.happy_ghast.harness_goggles_up", a.health.FeetPosition);
        }
    }
    public void RemoveHappyGhastPassengers(Actor a)
    {
        if (a == null) return;
        // Loops over a copy of the list, because DismountHappyPassenger removes items from
        // happyPassengers while the loop runs.
        foreach (HappyPassenger p in a.happyPassengers.ToArray()) DismountHappyPassenger(a, p);
        // The harness drops only when the ghast is dead and the mob_drops rule is on, and it is
        // then cleared so it cannot drop twice.
        if (a.health != null && a.health.IsDead && a.happyHarness != null && MinecraftCommandRules.GetBool("mob_drops"))
        {
            MinecraftDroppedItem.SpawnAt(inventory, a.happyHarness, a.health.FeetPosition, 10);
            a.happyHarness = null;
        }
    }
    public void ClearHappyGhastPassengers()
    {
        foreach (Actor a in actors) RemoveHappyGhastPassengers(a);
        // NPCs still falling are sent back to the spot where they first mounted, and then their
        // saved state is restored.
        foreach (HappyDetachedNpc d in happyDetachedNpcs)
        {
            HappyPassenger p = d.passenger;
            if (p.npc != null && !p.npc.IsDead) p.npc.TeleportFeet(p.initialFeet);
            RestoreHappyNpc(p);
        }
        happyDetachedNpcs.Clear();
    }
    /// <summary>
    /// Clears IsMounted even for a dead NPC but restores nothing more for it. An agent comes back
    /// only if it was enabled at mount time, and a native clone always keeps its agent off.
    /// </summary>
    private void RestoreHappyNpc(HappyPassenger p)
    {
        if (p.npc == null) return;
        p.npc.IsMounted = false;
        if (p.npc.IsDead) return;
        foreach (KeyValuePair<Behaviour, bool> state in p.behaviours)
            if (state.Key != null) state.Key.enabled = state.Value;
        if (p.agent == null || !p.agentEnabled) return;
        if (p.npc.GetComponent<MinecraftNativeNpcClone>() != null) { p.agent.enabled = false; return; }
        var filter = new UnityEngine.AI.NavMeshQueryFilter { agentTypeID = p.agent.agentTypeID, areaMask = p.agent.areaMask };
        // The agent is turned back on only if a NavMesh point lies within half a block of the feet
        // and at most 0.12 block above or below them. With unitsPerBlock 1 a point 0.1 below
        // passes but one 0.2 below fails, and the agent then stays off.
        if (!UnityEngine.AI.NavMesh.SamplePosition(p.npc.FeetPosition, out UnityEngine.AI.NavMeshHit hit, motor.unitsPerBlock * 0.5f, filter) || Mathf.Abs(hit.position.y - p.npc.FeetPosition.y) > motor.unitsPerBlock * 0.12f) return;
        p.agent.enabled = true;
        if (!p.agent.isOnNavMesh) return;
        // Warps the re-enabled agent to the transform, then restores its old route or clears it,
        // and finally restores its stopped state.
        p.agent.Warp(p.npc.transform.position);
        if (p.hadPath) p.agent.SetDestination(p.destination); else p.agent.ResetPath();
        p.agent.isStopped = p.stopped;
    }
    public void TickHappyGhastPassengers()
    {
        if (!active || manager.WorldPaused || motor.World == null) return;
        // Loops backward because finished entries are removed by index during the loop.
        for (int i = happyDetachedNpcs.Count - 1; i >= 0; i--)
        {
            HappyDetachedNpc d = happyDetachedNpcs[i];
            HappyPassenger p = d.passenger;
            // NPCs that are missing, dead or inactive leave the simulation at once with their
            // state restored.
            if (p.npc == null || p.npc.IsDead || !p.npc.gameObject.activeInHierarchy) { RestoreHappyNpc(p); happyDetachedNpcs.RemoveAt(i); continue; }
            d.age++;
            DVec before = d.velocity;
            shapes.Clear();
            // Collision runs in block units against shapes gathered over the box swept by the
            // velocity. The NPC counts as grounded when it was falling and the resolver cut short
            // its downward move.
            motor.World.GetShapes(d.box.Expand(before), shapes);
            DVec move = MinecraftPhysics.Resolve(d.box, before, shapes);
            bool grounded = before.y < 0 && move.y != before.y;
            if (move.y < 0) d.fallDistance -= (float)move.y;
            d.feet += move;
            d.box = d.box.Move(move);
            Vector3 feet = motor.ToWorld(d.feet);
            p.npc.transform.position = feet + Vector3.up * p.feetOffset;
            // Any axis the resolver blocked loses its velocity, so the NPC stops instead of
            // pushing into the wall again.
            if (move.x != before.x) d.velocity.x = 0;
            if (move.z != before.z) d.velocity.z = 0;
            if (move.y != before.y) d.velocity.y = 0;
            MobFluid fluid = SampleMobFluid(p.npc.BodyBounds);
            // In water the fall distance resets, flow is added, all axes slow by 0.8 and the NPC
            // sinks a little. In air gravity of 0.08 is applied first and drag second, so an NPC
            // starting at rest reaches a y velocity of -0.08 × 0.98 = -0.0784 after one tick.
            if (fluid.kind == "water") { d.fallDistance = 0; d.velocity = (d.velocity + fluid.flow).Multiply(.8, .8, .8); d.velocity.y -= .005; }
            else { d.velocity.y -= .08; d.velocity = d.velocity.Multiply(.91, .98, .91); }
            // Below y -64 the NPC takes 4 out-of-world damage every tenth tick.
            if (d.feet.y < -64 && d.age % 10 == 0) p.npc.DamageByType(4, null, "minecraft:out_of_world");
            if (!grounded) continue;
            // Fall damage is the fall distance minus 3, rounded up, so a 5.2 block fall deals 3.
            if (d.fallDistance > 3) p.npc.DamageByType(Mathf.Ceil(d.fallDistance - 3), null, "minecraft:fall");
            d.fallDistance = 0;
            bool support;
            // NPCs that had an agent need NavMesh ground under their feet, using the same
            // tolerances as RestoreHappyNpc. Others need a physics hit no more than 0.15 block
            // below a point 0.05 block above the feet, and that hit cannot belong to this world's
            // own collider or to any NPC.
            if (p.agent != null && p.agentEnabled)
            {
                var filter = new UnityEngine.AI.NavMeshQueryFilter { agentTypeID = p.agent.agentTypeID, areaMask = p.agent.areaMask };
                support = UnityEngine.AI.NavMesh.SamplePosition(feet, out UnityEngine.AI.NavMeshHit hit, motor.unitsPerBlock * 0.5f, filter) && Mathf.Abs(hit.position.y - feet.y) <= motor.unitsPerBlock * 0.12f;
            }
            else
            {
                support = false;
                foreach (RaycastHit hit in Physics.RaycastAll(feet + Vector3.up * .05f * motor.unitsPerBlock, Vector3.down, .15f * motor.unitsPerBlock, ~0, QueryTriggerInteraction.Ignore))
                    if (!motor.IsSelf(hit.collider) && hit.collider.GetComponentInParent<MinecraftNpcHealth>() == null) { support = true; break; }
            }
            // Without support the NPC stays in the list and is simulated again next tick.
            if (support)
            {
                p.npc.TeleportFeet(feet);
                RestoreHappyNpc(p);
                happyDetachedNpcs.RemoveAt(i);
            }
        }
    }
    /// <summary>
    /// Seats are 4 blocks up and 1.7 blocks out in front, left, back and right, in that order. Any
    /// index of 3 or more uses the right-hand seat.
    /// </summary>
    private static Vector3 HappySeatOffset(int index)
    {
        switch (index)
        {
            case 0: return new Vector3(0, 4, 1.7f);
            case 1: return new Vector3(-1.7f, 4, 0);
            case 2: return new Vector3(0, 4, -1.7f);
            default: return new Vector3(1.7f, 4, 0);
        }
    }
    private void PositionHappyPassengers(Actor a)
    {
        // Loops backward because invalid NPC riders are dismounted and removed from the list as it
        // goes.
        for (int i = a.happyPassengers.Count - 1; i >= 0; i--)
        {
            HappyPassenger p = a.happyPassengers[i];
            if (!p.player && (p.npc == null || p.npc.IsDead || !p.npc.gameObject.activeInHierarchy)) { DismountHappyPassenger(a, p); continue; }
            Vector3 offset = HappySeatOffset(i);
            float yaw = a.health.transform.eulerAngles.y;
            // Lowers the player by 0.6 block and zombies, skeletons and villagers by 0.7 block,
            // and raises ghasts by 0.5 block.
            if (p.player) offset.y -= .6f;
            else if (p.npc.EntityId == "minecraft:zombie" || p.npc.EntityId == "minecraft:skeleton" || p.npc.EntityId == "minecraft:villager") offset.y -= .7f;
            else if (p.npc.EntityId == "minecraft:ghast" || p.npc.EntityId == "minecraft:happy_ghast") offset.y += .5f;
            // The seat offset is turned by the ghast's yaw and scaled to world units, so the seats
            // turn with the ghast.
            Vector3 position = a.health.FeetPosition + Quaternion.Euler(0, yaw, 0) * offset * motor.unitsPerBlock;
            if (p.player) motor.SetRidingPosition(position);
            else
            {
                p.npc.transform.position = position + Vector3.up * p.feetOffset;
                // Each NPC rider faces the ghast's yaw plus 90 degrees times its seat index.
                p.npc.transform.rotation = Quaternion.Euler(0, yaw + i * 90, 0);
            }
        }
    }
    public void UpdateHappyGhastRiderPosition()
    {
        if (IsRidingHappyGhast) PositionHappyPassengers(riddenHappyGhast);
    }
    /// <summary>
    /// Adds solid boxes for adult, available happy ghasts, leaving out happyCollisionExcluded. A
    /// ghast counts as solid when it is still, when the query region starts at or above the top of
    /// its box (with a 0.0001 tolerance), or when a ghast is being excluded and this one carries
    /// passengers.
    /// </summary>
    public void AppendHappyGhastCollision(DBox region, List<DBox> output)
    {
        if (!active || motor == null) return;
        foreach (Actor actor in actors)
        {
            if (!IsHappyGhast(actor) || actor.IsBaby || ReferenceEquals(actor, happyCollisionExcluded) || actor.health == null || !actor.health.IsAvailable) continue;
            DBox box = HappyBounds(actor, actor.health.FeetPosition);
            bool landingOn = region.min.y >= box.max.y - .0001;
            if (actor.HappyStill || landingOn || (happyCollisionExcluded != null && actor.HappyHasPassengers))
                if (region.Intersects(box)) output.Add(box);
        }
    }
    private void RenderHappyGhast(Actor a, float alpha)
    {
        if (!IsHappyGhast(a) || a.pose == null) return;
        // Looks up the "body" transform once and keeps it on the actor.
        if (a.happyBody == null)
            foreach (Transform t in a.pose.GetComponentsInChildren<Transform>())
                if (t.name == "body") { a.happyBody = t; break; }
        if (a.happyBody != null)
        {
            // A harnessed body is scaled to 0.9375. Each of tentacle0 through tentacle8 swings on
            // x by 0.4 ± 0.2 radians, which is driven by the interpolated age and shifted in phase
            // by the tentacle's index.
            a.happyBody.localScale = Vector3.one * (a.happyHarness != null ? .9375f : 1);
            for (int i = 0; i < 9; i++)
            {
                Transform tentacle = a.happyBody.Find("tentacle" + i);
                if (tentacle != null) tentacle.localRotation = Quaternion.Euler((.2f * Mathf.Sin((a.age - 1 + alpha) * .3f + i) + .4f) * Mathf.Rad2Deg, 0, 0);
            }
        }
        if (a.happyGoggles != null)
        {
            // With no passengers the goggles sit 5/16 higher and tilt to -45 degrees. With
            // passengers they rest at their stored position.
            a.happyGoggles.localPosition = a.happyGogglesPosition + (a.HappyHasPassengers ? Vector3.zero : Vector3.up * 5 / 16);
            a.happyGoggles.localRotation = Quaternion.Euler(a.HappyHasPassengers ? 0 : -45.000103f, 0, 0);
        }
    }
    /// <summary>
    /// One path-search cell: cost so far (g), estimated total (f) and the cell it came from.
    /// </summary>
    private sealed class GhastlingNode
    {
        public Vector3Int cell;
        public float g, f;
        public GhastlingNode parent;
    }
    /// <summary>
    /// Returns the next point to fly toward. If the straight line to the destination is clear it
    /// goes there directly and drops any old path. Otherwise it runs an A* search over block cells
    /// again every 20 ticks, or sooner when the goal has moved more than 2 blocks, since the limit
    /// is 4 × upb² squared.
    /// </summary>
    Vector3 GhastlingPathTarget(Actor a, Vector3 destination)
    {
        Vector3 position = a.health.FeetPosition;
        float upb = motor.unitsPerBlock;
        if (HappyClearPath(a, position, destination)) { a.happyPath.Clear(); return destination; }
        if (--a.happyPathTicks <= 0 || (a.happyPathGoal - destination).sqrMagnitude > 4f * upb * upb)
        {
            a.happyPathTicks = 20;
            a.happyPathGoal = destination;
            a.happyPathIndex = 0;
            a.happyPath.Clear();
            Vector3Int start = MinecraftBlockWorld.WorldCell(position), end = MinecraftBlockWorld.WorldCell(destination);
            var open = new List<GhastlingNode>();
            var nodes = new Dictionary<Vector3Int, GhastlingNode>();
            var closed = new HashSet<Vector3Int>();
            GhastlingNode first = new GhastlingNode { cell = start, g = 0, f = Vector3Int.Distance(start, end) };
            open.Add(first); nodes[start] = first;
            // The search may expand at most 768 nodes. If the goal is never reached, the path
            // leads to the closest cell found.
            GhastlingNode best = first; int budget = 768;
            while (open.Count > 0 && budget-- > 0)
            {
                int index = 0;
                // Takes the open node with the lowest f by scanning the list in a straight line,
                // with no heap.
                for (int i = 1; i < open.Count; i++) if (open[i].f < open[index].f) index = i;
                GhastlingNode node = open[index];
                open.RemoveAt(index); closed.Add(node.cell);
                if (Vector3Int.Distance(node.cell, end) < Vector3Int.Distance(best.cell, end)) best = node;
                if (node.cell == end) { best = node; break; }
                for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                for (int z = -1; z <= 1; z++)
                {
                    if (x == 0 && y == 0 && z == 0) continue;
                    Vector3Int cell = node.cell + new Vector3Int(x, y, z);
                    // All 26 neighbours are tried, but any cell more than 48 cells from the start
                    // is skipped. Each step has to pass HappyClearPath, and the first step is
                    // measured from the real position instead of the centre of a cell.
                    if (closed.Contains(cell) || Vector3Int.Distance(start, cell) > 48) continue;
                    Vector3 from = node == first ? position : HappyPathPoint(node.cell), to = HappyPathPoint(cell);
                    if (!HappyClearPath(a, from, to)) continue;
                    float g = node.g + Mathf.Sqrt(x * x + y * y + z * z);
                    if (nodes.TryGetValue(cell, out GhastlingNode existing))
                    {
                        // Step cost is the length of the offset, from 1 up to √3. The estimate of
                        // the remaining distance is weighted by 1.5, which favours cells close to
                        // the goal.
                        if (g < existing.g) { existing.g = g; existing.f = g + Vector3Int.Distance(cell, end) * 1.5f; existing.parent = node; }
                    }
                    else
                    {
                        existing = new GhastlingNode { cell = cell, g = g, f = g + Vector3Int.Distance(cell, end) * 1.5f, parent = node };
                        nodes[cell] = existing; open.Add(existing);
                    }
                }
            }
            // Traces back from the best node to the start, leaves out the start cell, and reverses
            // the list so that the path runs forward.
            for (GhastlingNode node = best; node != null && node != first; node = node.parent) a.happyPath.Add(HappyPathPoint(node.cell));
            a.happyPath.Reverse();
        }
        while (a.happyPathIndex < a.happyPath.Count && (a.happyPath[a.happyPathIndex] - position).sqrMagnitude < .25f * upb * upb) a.happyPathIndex++;
        return a.happyPathIndex < a.happyPath.Count ? a.happyPath[a.happyPathIndex] : position;
    }
    /// <summary>
    /// Puts a path point 1.25 units along x and z from the cell origin, at the height of the cell's
    /// floor.
    /// </summary>
    private static Vector3 HappyPathPoint(Vector3Int cell) => MinecraftBlockWorld.CellOrigin(cell) + new Vector3(.5f, 0, .5f) * 2.5f;
    /// <summary>
    /// The head's goal is the target's bearing relative to the body, limited to ±75 degrees. It is
    /// zero when there is no target or the target is almost straight overhead. The head turns at
    /// most turnSpeed degrees per call, and the result is wrapped into the range -180 to 180.
    /// </summary>
    private void UpdateMobHeadLook(Actor actor, Vector3? target, float turnSpeed = 10)
    {
        float goal = 0;
        if (target.HasValue)
        {
            Vector3 d = target.Value - actor.health.FeetPosition;
            if (d.x * d.x + d.z * d.z > .00000001f) goal = Mathf.Clamp(Mathf.DeltaAngle(actor.health.transform.eulerAngles.y, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg), -75, 75);
        }
        actor.headYaw = Mathf.DeltaAngle(0, Mathf.MoveTowardsAngle(actor.headYaw, goal, turnSpeed));
    }
    private void SettleIdleHeadBody(Actor actor)
    {
        if (actor.NativeClone != null || actor.CommandNoAI || actor.health.IsMounted) return;
        string id = actor.definition.id;
        // Flyers, shulkers, bosses and mobs that are sitting, rolled up or frozen keep their own
        // head and body rotation.
        if (id == "minecraft:bat" || id == "minecraft:shulker" || id == "minecraft:ender_dragon" || id == "minecraft:wither" || id == "minecraft:ghast" || id == "minecraft:happy_ghast" || id == "minecraft:phantom" || (id == "minecraft:creaking" && !actor.CreakingCanMove) || (id == "minecraft:armadillo" && actor.armadilloState != "idle") || (IsCamel(id) && actor.camelSitting)) return;
        foreach (HappyPassenger passenger in actor.animalPassengers) if (passenger.npc != null) return;
        float yaw = actor.health.transform.eulerAngles.y, head = yaw + Mathf.DeltaAngle(0, actor.headYaw);
        Vector3 turnVelocity = (actor.health.transform.position - actor.renderPrevious) / motor.unitsPerBlock;
        // Horizontal movement above 0.0005 block per frame, which is sqrt of 2.5e-7, counts as
        // walking. The head then simply stays within ±75 degrees of the body, and the idle timer
        // resets.
        if (turnVelocity.x * turnVelocity.x + turnVelocity.z * turnVelocity.z > 2.5000003e-7f)
        {
            actor.headBodyReady = true;
            actor.headStableTicks = 0;
            actor.lastStableHeadWorldYaw = head;
            actor.headYaw = Mathf.Clamp(Mathf.DeltaAngle(yaw, head), -75, 75);
            return;
        }
        if (!actor.headBodyReady) { actor.headBodyReady = true; actor.headStableTicks = 0; actor.lastStableHeadWorldYaw = head; }
        float maximum = 75;
        // If the head's world yaw moves more than 15 degrees the idle timer starts over. After 10
        // steady ticks the allowed head offset shrinks to zero over the next 10, and the body
        // turns to follow. At tick 15 the limit is 37.5 degrees, so a head 60 degrees off turns
        // the body by 22.5 degrees.
        if (Mathf.Abs(Mathf.DeltaAngle(actor.lastStableHeadWorldYaw, head)) > 15)
        {
            actor.headStableTicks = 0;
            actor.lastStableHeadWorldYaw = head;
        }
        else if (++actor.headStableTicks > 10) maximum *= 1 - Mathf.Clamp01((actor.headStableTicks - 10) / 10f);
        float delta = Mathf.DeltaAngle(yaw, head), turned = head - Mathf.Clamp(delta, -maximum, maximum);
        actor.health.transform.rotation = Quaternion.Euler(0, turned, 0);
        actor.headYaw = Mathf.DeltaAngle(turned, head);
    }
    public static bool IsHoglin(string id) => id == "minecraft:hoglin" || id == "minecraft:zoglin";
    private void InitializeHoglin(Actor a, bool initialize)
    {
        if (!IsHoglin(a.definition.id)) return;
        a.health.knockbackResistance = .6f;
        // When the mob is first set up, 20% of hoglins and zoglins become babies.
        if (initialize && UnityEngine.Random.value < .2f) SetBaby(a, true);
    }
    public void SetHoglinData(Actor a, bool? immuneToZombification = null, bool? cannotBeHunted = null, int? timeInOverworld = null)
    {
        // Applies only to hoglins and leaves zoglins alone. A negative time in the overworld is
        // stored as 0.
        if (a == null || a.definition.id != "minecraft:hoglin") return;
        if (immuneToZombification.HasValue) a.hoglinImmune = immuneToZombification.Value;
        if (cannotBeHunted.HasValue) a.hoglinCannotBeHunted = cannotBeHunted.Value;
        if (timeInOverworld.HasValue) a.hoglinConversionTicks = Math.Max(0, timeInOverworld.Value);
    }
    private void HoglinAgeState(Actor a)
    {
        if (!IsHoglin(a.definition.id)) return;
        // Babies deal 0.5 damage and adults deal 6. A baby hoglin gives 3 experience, while every
        // other case gives 5, baby zoglins included.
        a.health.attackDamage = a.IsBaby ? .5f : 6;
        a.health.experienceReward = a.definition.id == "minecraft:hoglin" && a.IsBaby ? 3 : 5;
    }
    private void HoglinAcquire(Actor a, bool player, MinecraftNpcHealth target)
    {
        // A player target is set with no mob target. Locking on lasts 200 ticks and cancels any
        // breeding.
        SetRetaliationTarget(a, player ? null : CompanionTarget(target), player);
        a.hoglinTargetTicks = 200;
        a.animalLoveTicks = 0;
        a.animalPartner = null;
        Sound(a, "angry");
    }
    public void OnHoglinDamaged(MinecraftNpcHealth victim, Vector3? source, bool player, MinecraftNpcHealth attacker)
    {
        Actor a = FindActor(victim);
        // Ignores damage with no source position. NPC damage is also ignored when the attacker is
        // missing, is the victim itself or is unavailable.
        if (a == null || !IsHoglin(a.definition.id) || (!source.HasValue) || (!player && (attacker == null || attacker == victim || !attacker.IsAvailable))) return;
        a.hoglinPacified = 0;
        a.animalLoveTicks = 0;
        a.animalPartner = null;
        if (a.definition.id == "minecraft:hoglin" && a.IsBaby)
        {
            // A baby hoglin runs away instead of fighting, for 100 to 400 ticks, because the upper
            // bound of the integer Range is excluded.
            a.hoglinRetreatTicks = UnityEngine.Random.Range(100, 401);
            a.hoglinRetreatPlayer = player;
            a.hoglinRetreatTarget = attacker;
            ClearCompanionTarget(a);
            Sound(a, "retreat");
            return;
        }
        // An adult hoglin does not fight back against another hoglin.
        if (a.definition.id == "minecraft:hoglin" && attacker != null && attacker.EntityId == "minecraft:hoglin") return;
        Vector3 sourcePosition = player ? transform.position : attacker.FeetPosition;
        Vector3 currentPosition = a.HasPlayerTarget ? transform.position
            : a.mobTarget != null && a.mobTarget.health != null ? a.mobTarget.health.FeetPosition : sourcePosition;
        // Switches targets only when the new attacker is at most 4 blocks farther from the victim
        // than the current target. If that target is 10 blocks away, an attacker 15 blocks away is
        // ignored.
        if (Vector3.Distance(sourcePosition, victim.FeetPosition) > Vector3.Distance(currentPosition, victim.FeetPosition) + 4 * motor.unitsPerBlock) return;
        HoglinAcquire(a, player, attacker);
        if (a.definition.id == "minecraft:hoglin")
            foreach (Actor neighbor in actors)
            {
                // Calls in adult, non-pacified hoglins within 16 blocks (the squared limit is 256)
                // that the victim can see. Each one joins only if the attacker is no farther from
                // it than its own current target, and a hoglin with no target always joins because
                // its distance counts as float.MaxValue.
                if (neighbor == a || neighbor.definition.id != "minecraft:hoglin" || neighbor.IsBaby || neighbor.hoglinPacified > 0 || neighbor.health == null || !neighbor.health.IsAvailable) continue;
                if ((neighbor.health.FeetPosition - victim.FeetPosition).sqrMagnitude > 256 * motor.unitsPerBlock * motor.unitsPerBlock) continue;
                if (!Visible(a, neighbor.health.BodyBounds.center)) continue;
                float sourceDistance = Vector3.Distance(neighbor.health.FeetPosition, sourcePosition);
                float currentDistance = neighbor.HasPlayerTarget ? Vector3.Distance(neighbor.health.FeetPosition, transform.position)
                    : neighbor.mobTarget != null && neighbor.mobTarget.health != null ? Vector3.Distance(neighbor.health.FeetPosition, neighbor.mobTarget.health.FeetPosition) : float.MaxValue;
                if (sourceDistance <= currentDistance) HoglinAcquire(neighbor, player, attacker);
            }
    }
}
