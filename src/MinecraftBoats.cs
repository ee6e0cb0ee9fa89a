/*
 * Simulates placeable, rideable boats and rafts in block-space coordinates. Items are turned into
 * boats, each boat is stepped through status detection, buoyancy, drag, steering and collision,
 * player and NPC passengers are seated and dismounted, and the model is drawn between ticks. Tick
 * advances the shared tick counter and runs TickBoat on every boat, and LateUpdate re-renders each
 * one with motor.RenderAlpha. Every collision query writes into the one shared shapes list, so
 * each result is only valid until the next QueryShapes call. EnterMode has to run before Spawn
 * because it sets active and creates the root object that boats are parented to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

public sealed class MinecraftBoats : MonoBehaviour
{
    /// <summary>
    /// Boat footprint and height in blocks. Spawn repeats these numbers as float literals for the
    /// Unity collider.
    /// </summary>
    public const double Width = 1.375;
    public const double Height = 0.5625;
    public static readonly string[] Woods = {"oak", "spruce", "birch", "jungle", "acacia", "dark_oak",
        "mangrove", "cherry", "pale_oak", "poplar", "bamboo"};
    /// <summary>
    /// Each wood gives a plain id and a chest id. Bamboo uses the _raft suffixes and every other
    /// wood uses _boat, so "oak" yields "minecraft:oak_boat" and "minecraft:oak_chest_boat".
    /// </summary>
    public static IEnumerable<string> SupportedIds => Woods.SelectMany(w => new[]
        {"minecraft:" + w + (w == "bamboo" ? "_raft" : "_boat"), "minecraft:" + w + (w == "bamboo" ? "_chest_raft" : "_chest_boat")});
    /// <summary>
    /// The id is normalized before the lookup, and null returns false. Each call rebuilds and scans
    /// the whole id sequence.
    /// </summary>
    public static bool IsBoat(string id) => id != null && SupportedIds.Contains(MinecraftItemRegistry.NormalizeId(id));

    private MinecraftIntegrationManager manager;
    private MinecraftPlayerController motor;
    private MinecraftInventory inventory;
    private MinecraftBlockWorld world;
    private MinecraftFluids fluids;
    private MinecraftCombat combat;
    private GameObject root;
    private bool active;
    private readonly List<Boat> boats = new List<Boat>();
    /// <summary>
    /// Scratch list shared by every collision query, and cleared at the start of each one.
    /// </summary>
    private readonly List<DBox> shapes = new List<DBox>();
    private Boat riding;
    /// <summary>
    /// Boat that AppendCollisionShapes leaves out while a query made on that boat's behalf is
    /// running.
    /// </summary>
    private Boat collisionExcluded;
    private int ticks;
    /// <summary>
    /// Tick before which the player may not board again, set 60 ticks after a dismount.
    /// </summary>
    private int playerBoardingUntil;
    /// <summary>
    /// Per-NPC tick before which MountNpc refuses that NPC, set 60 ticks after it is dismounted.
    /// </summary>
    private readonly Dictionary<MinecraftNpcHealth, int> boardingCooldown = new Dictionary<MinecraftNpcHealth, int>();

    public sealed class Passenger
    {
        public MinecraftNpcHealth npc;
        public bool player;
        /// <summary>
        /// captured becomes true the first time the NPC's behaviours and agent state are recorded.
        /// Later suspensions only disable them again, so the recorded original values are never
        /// overwritten with the disabled ones.
        /// </summary>
        internal bool suspended, captured;
        /// <summary>
        /// Height of the NPC's transform pivot above its feet, measured at capture and added back
        /// when the NPC is seated.
        /// </summary>
        internal float feetOffset;
        internal UnityEngine.AI.NavMeshAgent agent;
        internal readonly Dictionary<Behaviour, bool> behaviours = new Dictionary<Behaviour, bool>();
        internal bool agentEnabled, stopped, hadPath;
        internal Vector3 destination;
    }

    /// <summary>
    /// Position, velocity and the previous values are in block units. The previous values exist so
    /// Render can interpolate between ticks.
    /// </summary>
    public sealed class Boat
    {
        public string id, wood;
        public GameObject gameObject;
        public BoxCollider collider;
        public MinecraftBoatModels model;
        public DVec position, previousPosition, velocity;
        /// <summary>
        /// damage grows by ten times each hit and drops by one per tick. deltaRotation is the turn
        /// rate in degrees per tick.
        /// </summary>
        public float yaw, previousYaw, deltaRotation, damage;
        public float leftPaddle, rightPaddle;
        public bool paddlingLeft, paddlingRight, grounded;
        public int hurtTicks, hurtDirection = 1, underwaterTicks, bubbleTicks;
        public Status status = Status.InAir, oldStatus = Status.InAir;
        public double waterLevel, lastYd;
        public float landFriction = 0.6f;
        public MinecraftItemStack[] storage;
        /// <summary>
        /// Index 0 is the driver, and PlayerControls is true only when the player sits there.
        /// </summary>
        public readonly List<Passenger> passengers = new List<Passenger>(2);
        internal bool statusInitialized;
        public bool PlayerControls => passengers.Count > 0 && passengers[0].player;
        public bool IsRaft => wood == "bamboo";
        /// <summary>
        /// Decided by a substring of the normalized id, so both _chest_boat and _chest_raft count.
        /// </summary>
        public bool HasChest => id.Contains("_chest_");
    }
    public enum Status { InWater, UnderWater, UnderFlowingWater, OnLand, InAir }

    public IReadOnlyList<Boat> Boats => boats;
    public bool IsRiding => active && riding != null;
    public Boat RiddenBoat => riding;

    void Awake() => Resolve();
    /// <summary>
    /// Fills only references that are still missing, taking them from the same GameObject. It is
    /// called again from EnterMode and Spawn in case Awake ran before the components were added.
    /// </summary>
    void Resolve()
    {
        if (manager == null) manager = GetComponent<MinecraftIntegrationManager>();
        if (motor == null) motor = GetComponent<MinecraftPlayerController>();
        if (inventory == null) inventory = GetComponent<MinecraftInventory>();
        if (world == null) world = GetComponent<MinecraftBlockWorld>();
        if (fluids == null) fluids = GetComponent<MinecraftFluids>();
        if (combat == null) combat = GetComponent<MinecraftCombat>();
    }
    /// <summary>
    /// NPCs were resumed by ExitMode but stayed in their passenger lists, so they are suspended
    /// again here and snapped back onto their seats.
    /// </summary>
    public void EnterMode()
    {
        Resolve(); active = true;
        if (root == null) root = new GameObject("Minecraft boats");
        root.SetActive(true);
        foreach (var b in boats) { foreach (var p in b.passengers) Suspend(p); ApplyTransform(b); PositionPassengers(b); }
    }
    /// <summary>
    /// Resumes NPCs without restoring navigation. They stay listed as passengers so that EnterMode
    /// can seat them again.
    /// </summary>
    public void ExitMode()
    {
        foreach (var b in boats) foreach (var p in b.passengers) Resume(p, false);
        active = false; if (root != null) root.SetActive(false);
    }
    void OnDestroy() { foreach (var b in boats) foreach (var p in b.passengers) Resume(p, false); if (root != null) Destroy(root); }

    /// <summary>
    /// Box centred on the feet in x and z. Feet at (0,64,0) give (-0.6875,64,-0.6875) to
    /// (0.6875,64.5625,0.6875).
    /// </summary>
    public static DBox BoundsAt(DVec feet) => new DBox(feet + new DVec(-Width / 2, 0, -Width / 2), feet + new DVec(Width / 2, Height, Width / 2));
    public Boat Spawn(string id, Vector3 worldFeet, float yaw = 0)
    {
        Resolve(); id = MinecraftItemRegistry.NormalizeId(id);
        // Throws instead of returning null, so command callers receive an error message.
        if (!active || !manager.isMinecraftMode) throw new MinecraftCommandException("Boats are available only in Minecraft mode", -1);
        if (!IsBoat(id)) throw new MinecraftCommandException("Boat type '" + id + "' is not implemented", -1);
        // Strips the 10-character "minecraft:" prefix and the 5-character "_boat" or "_raft"
        // suffix, then drops "_chest". For example, "minecraft:oak_chest_boat" (24 chars) gives
        // Substring(10, 9) = "oak_chest", which becomes "oak".
        var wood = id.Substring(10, id.Length - 15).Replace("_chest", "");
        var b = new Boat { id = id, wood = wood, position = motor.ToBlocks(worldFeet), previousPosition = motor.ToBlocks(worldFeet), yaw = yaw, previousYaw = yaw };
        var go = new GameObject("Minecraft " + wood + " boat"); go.transform.SetParent(root.transform, false);
        // Trigger collider. RayBoat casts with QueryTriggerInteraction.Ignore and finds boats
        // through their block-space box instead.
        b.gameObject = go; b.collider = go.AddComponent<BoxCollider>(); b.collider.isTrigger = true;
        b.collider.size = new Vector3(1.375f, 0.5625f, 1.375f) * motor.unitsPerBlock;
        // Centre raised by half the height so the box rests on the feet point.
        b.collider.center = Vector3.up * 0.5625f * 0.5f * motor.unitsPerBlock;
        var comp = go.AddComponent<MinecraftBoat>(); comp.Owner = this; comp.Data = b;
        if (b.HasChest) b.storage = MinecraftContainerContents.Empty(27);
        b.model = MinecraftBoatModels.Create(go.transform, wood, motor.unitsPerBlock, b.HasChest);
        boats.Add(b); ApplyTransform(b);
        // Exposes the boat to the command system through a position getter, a teleport, a removal
        // that drops nothing, and a damage callback that uses only the amount and creative flag.
        MinecraftCommandEntity.Register(go, id, MinecraftItemRegistry.Get(id)?.displayName ?? "Boat", 0.5625f,
            () => motor.ToWorld(b.position), p => Teleport(b, p), () => Remove(b, false), (a, t, s, c) => Damage(b, a, c));
        return b;
    }
    /// <summary>
    /// previousPosition is reset as well so rendering does not interpolate across the jump, and
    /// velocity is cleared.
    /// </summary>
    public void Teleport(Boat boat, Vector3 worldFeet)
    {
        if (boat == null || !boats.Contains(boat)) return;
        boat.position = boat.previousPosition = motor.ToBlocks(worldFeet); boat.velocity = new DVec();
        ApplyTransform(boat); PositionPassengers(boat);
    }
    public void SetYaw(Boat boat, float yaw)
    {
        if (boat == null || !boats.Contains(boat)) return;
        boat.yaw = boat.previousYaw = yaw; boat.deltaRotation = 0; ApplyTransform(boat); PositionPassengers(boat);
    }
    /// <summary>
    /// Each hit adds amount × 10 and the boat breaks above 40. An amount of 5 gives 50 and breaks
    /// it in one hit, while an amount of 1 needs at least five quick hits because damage also
    /// decays by one per tick. Creative hits remove the boat without a drop. Negative or NaN
    /// amounts are rejected.
    /// </summary>
    public bool Damage(Boat boat, float amount, bool creative = false)
    {
        if (boat == null || !boats.Contains(boat) || amount < 0 || float.IsNaN(amount)) return false;
        boat.hurtDirection = -boat.hurtDirection; boat.hurtTicks = 10; boat.damage += amount * 10;
        if (creative || boat.damage > 40) Remove(boat, !creative);
        return true;
    }
    /// <summary>
    /// Passengers are ejected while the boat is still listed, so their dismount positions are
    /// computed normally. Item and contents drops depend on the entity_drops rule.
    /// </summary>
    public void Remove(Boat boat, bool drop, bool dropContents = true)
    {
        if (boat == null || !boats.Contains(boat)) return;
        // Deactivated at once because Destroy is deferred to the end of the frame. The
        // activeInHierarchy checks in the collision helpers then ignore it straight away.
        Eject(boat); boats.Remove(boat); boat.gameObject.SetActive(false);
        if (drop && MinecraftCommandRules.GetBool("entity_drops")) MinecraftDroppedItem.SpawnAt(inventory, new MinecraftItemStack(boat.id, 1), motor.ToWorld(boat.position), 10);
        if (dropContents && boat.storage != null && MinecraftCommandRules.GetBool("entity_drops"))
            foreach (var stack in boat.storage) if (stack != null && !stack.IsEmpty) MinecraftDroppedItem.SpawnAt(inventory, stack, motor.ToWorld(boat.position), 10);
        Destroy(boat.gameObject);
    }
    /// <summary>
    /// Iterates a copy because Remove changes the list. Nothing is dropped.
    /// </summary>
    public void Clear() { foreach (var b in boats.ToArray()) Remove(b, false, false); }
    /// <summary>
    /// Refused while spectating, dead, already riding, during the post-dismount cooldown, or when
    /// CanMount fails. Any other ride is left first.
    /// </summary>
    public bool Mount(Boat boat)
    {
        if (!active || manager.isSpectator
            || manager.GetComponent<MinecraftPlayerStats>().IsDead || riding != null || ticks < playerBoardingUntil || !CanMount(boat)) return false;
        GetComponent<MinecraftCushions>()?.Dismount();
        if (GetComponent<MinecraftRails>()?.IsRiding == true) GetComponent<MinecraftRails>().Dismount();
        GetComponent<MinecraftEntityWorld>()?.DismountHappyGhast();
        GetComponent<MinecraftEntityWorld>()?.DismountLlama();
        GetComponent<MinecraftEntityWorld>()?.DismountAnimal();
        // Inserting at index 0 makes the player the driver, so an NPC already aboard moves to the
        // rear seat.
        boat.passengers.Insert(0, new Passenger { player = true }); riding = boat; PositionPassengers(boat); return true;
    }
    bool CanMount(Boat boat)
    {
        // Chest boats seat one and other boats seat two. A submerged boat, or one at the 60-tick
        // underwater ejection limit, accepts no one.
        return boat != null && boats.Contains(boat) && boat.passengers.Count < (boat.HasChest ? 1 : 2)
            && boat.underwaterTicks < 60
            && boat.status != Status.UnderWater && boat.status != Status.UnderFlowingWater;
    }
    public bool MountNpc(Boat boat, MinecraftNpcHealth npc)
    {
        // Wardens, bosses, unavailable or already-mounted NPCs are refused. An NPC whose cooldown
        // entry is still ahead of ticks is also refused, since && binds tighter than ||.
        if (!active || !CanMount(boat) || npc == null || !npc.IsAvailable || npc.IsMounted || npc.EntityId == "minecraft:warden"
            || MinecraftEntityWorld.IsBoss(npc.EntityId) || boardingCooldown.TryGetValue(npc, out int wait) && ticks < wait) return false;
        var passenger = new Passenger { npc = npc }; boat.passengers.Add(passenger);
        Suspend(passenger); PositionPassengers(boat); return true;
    }
    /// <summary>
    /// Freezes an NPC's own logic while it is seated. The player, dead NPCs and already-suspended
    /// passengers are skipped.
    /// </summary>
    void Suspend(Passenger p)
    {
        if (p.player || p.npc == null || p.suspended || p.npc.IsDead) return; p.suspended = true; p.npc.IsMounted = true;
        foreach (var pose in p.npc.GetComponentsInChildren<MinecraftEntityPose>(true)) pose.SetSeated(true);
        if (p.captured) { foreach (var item in p.behaviours) if (item.Key) item.Key.enabled = false; if (p.agent) p.agent.enabled = false; return; }
        p.captured = true; p.feetOffset = p.npc.transform.position.y - p.npc.FeetPosition.y; p.behaviours.Clear();
        // Records and disables only scripts from the same assembly as MinecraftNpcHealth. The
        // health component, billboards, poses and the command entity stay running.
        foreach (var behaviour in p.npc.GetComponentsInChildren<MonoBehaviour>(true))
            if (behaviour != p.npc && !(behaviour is Billboard) && !(behaviour is MinecraftEntityPose) && !(behaviour is MinecraftCommandEntity)
                && behaviour.GetType().Assembly == typeof(MinecraftNpcHealth).Assembly)
            { p.behaviours[behaviour] = behaviour.enabled; behaviour.enabled = false; }
        p.agent = p.npc.GetComponent<UnityEngine.AI.NavMeshAgent>();
        if (p.agent)
        {
            p.agentEnabled = p.agent.enabled;
            // A path and destination are read only when the agent is enabled and on the NavMesh,
            // because reading them otherwise is not valid.
            p.hadPath = p.agent.enabled && p.agent.isOnNavMesh && p.agent.hasPath;
            if (p.agent.enabled && p.agent.isOnNavMesh)
            { p.destination = p.agent.destination; p.stopped = p.agent.isStopped; }
            p.agent.enabled = false;
        }
    }
    /// <summary>
    /// Reverses Suspend. Seated poses are cleared even for dead NPCs, but behaviours and the agent
    /// are restored only for living ones.
    /// </summary>
    void Resume(Passenger p, bool navigation)
    {
        if (p.player || p.npc == null || !p.suspended) return; p.suspended = false; p.npc.IsMounted = false;
        foreach (var pose in p.npc.GetComponentsInChildren<MinecraftEntityPose>(true)) pose.SetSeated(false);
        if (p.npc.IsDead) return;
        foreach (var item in p.behaviours) if (item.Key) item.Key.enabled = item.Value;
        if (p.agent)
        {
            // Without navigation, the agent is re-enabled only for runtime-spawned NPCs.
            if (!navigation && !p.npc.IsRuntimeSpawned) return;
            p.agent.enabled = p.agentEnabled;
            if (navigation && p.agent.enabled && p.agent.isOnNavMesh)
            {
                // The agent is warped to where the NPC was teleported, and its old path or a
                // cleared path is restored along with its stopped flag.
                p.agent.Warp(p.npc.transform.position);
                if (p.hadPath) p.agent.SetDestination(p.destination); else p.agent.ResetPath();
                p.agent.isStopped = p.stopped;
            }
        }
    }
    public void Dismount()
    {
        // If the player is no longer in the boat's list, only the riding reference is cleared.
        if (riding == null) return; var boat = riding;
        var player = boat.passengers.FirstOrDefault(v => v.player); if (player != null) Dismount(boat, player); else riding = null;
    }
    public bool DismountNpc(MinecraftNpcHealth npc)
    {
        foreach (var boat in boats)
        {
            // Only the first boat that carries the NPC is handled.
            var passenger = boat.passengers.FirstOrDefault(v => v.npc == npc && !v.player);
            if (passenger != null) { Dismount(boat, passenger); return true; }
        }
        return false;
    }
    void Dismount(Boat boat, Passenger p)
    {
        var position = DismountPosition(boat, p); boat.passengers.Remove(p);
        if (p.player)
        {
            // Starts the 60-tick boarding cooldown that Mount checks against ticks.
            riding = null; playerBoardingUntil = ticks + 60; motor.SetRidingPosition(motor.ToWorld(position));
        }
        else if (p.npc != null)
        {
            // The NPC is teleported before navigation resumes, so Resume warps its agent to the
            // new spot.
            boardingCooldown[p.npc] = ticks + 60; p.npc.TeleportFeet(motor.ToWorld(position)); Resume(p, true);
        }
    }
    void Eject(Boat boat) { foreach (var p in boat.passengers.ToArray()) Dismount(boat, p); }
    /// <summary>
    /// Finds a free standing spot next to the boat. The player's footprint is fixed at 0.6×1.8
    /// blocks, while an NPC's comes from its BodyBounds.
    /// </summary>
    DVec DismountPosition(Boat boat, Passenger passenger)
    {
        double width = passenger.player || passenger.npc == null
            ? 0.6 : passenger.npc.BodyBounds.size.x / motor.unitsPerBlock;
        double height = passenger.player || passenger.npc == null ? 1.8 : passenger.npc.BodyBounds.size.y / motor.unitsPerBlock;
        // Candidates follow the player's view yaw, or the boat's yaw for NPCs, and are tried in
        // the order 0, +90, −90, then 180 degrees.
        float yaw = passenger.player ? transform.eulerAngles.y : boat.yaw;
        foreach (float offset in new[] { 0f, 90f, -90f, 180f })
        {
            float radians = (yaw + offset) * Mathf.Deg2Rad;
            // Clears the boat's half-diagonal plus half the body width. For a player this is
            // (1.375·√2 + 0.6)/2 + 0.01 ≈ 1.28 blocks.
            double distance = ((Width * Math.Sqrt(2)) + width) / 2 + 0.01;
            var candidate = boat.position + new DVec(Math.Sin(radians) * distance, 1.5625, Math.Cos(radians) * distance);
            var body = new DBox(candidate + new DVec(-width / 2, 0, -width / 2), candidate + new DVec(width / 2, height, width / 2));
            // The candidate starts 1.5625 blocks above the boat's feet and is dropped up to 3
            // blocks onto whatever is below.
            var drop = new DVec(0, -3, 0); QueryShapes(boat, body.Expand(drop));
            var movement = MinecraftPhysics.Resolve(body, drop, shapes);
            // Accepted only if something stopped the fall and the settled body does not overlap
            // any shape. Otherwise the next direction is tried.
            if (movement.y > -3 && !shapes.Any(s => s.Intersects(body.Move(movement).Deflate(1e-6)))) return candidate + movement;
        }
        // When every direction fails, the passenger is placed on top of the boat.
        return boat.position + new DVec(0, Height, 0);
    }
    public static DVec SeatOffset(bool raft, int index, int count, bool animal, float yaw)
    {
        // A single passenger sits centred. With two, the front seat is 0.2 ahead and the rear seat
        // 0.6 behind, and animals move 0.2 further forward. For example, yaw 0, count 2, index 1,
        // not an animal gives (0, 0.1875, −0.6).
        float side = count > 1 ? (index == 0 ? 0.2f : -0.6f) : 0; if (count > 1 && animal) side += 0.2f;
        double rad = yaw * Mathf.Deg2Rad;
        return new DVec(Math.Sin(rad) * side, raft ? 0.5000000037252903 : 0.1875, Math.Cos(rad) * side);
    }
    static bool Animal(MinecraftNpcHealth npc) => npc != null && (npc.EntityId == "minecraft:cow" || npc.EntityId == "minecraft:pig" || npc.EntityId == "minecraft:sheep" || npc.EntityId == "minecraft:chicken");

    void PositionPassengers(Boat boat)
    {
        // Walks backwards so RemoveAt and Dismount can take out entries without skipping the ones
        // still to visit.
        for (int i = boat.passengers.Count - 1; i >= 0; i--)
        {
            var passenger = boat.passengers[i];
            // NPCs that are gone, dead or inactive are resumed with navigation and dropped from
            // the boat.
            if (!passenger.player && (passenger.npc == null || passenger.npc.IsDead || !passenger.npc.gameObject.activeInHierarchy))
            { Resume(passenger, true); boat.passengers.RemoveAt(i); continue; }
            var seat = boat.position + SeatOffset(boat.IsRaft, i, boat.passengers.Count, Animal(passenger.npc), boat.yaw);
            // Chest boats move every seat 0.15 forward along the yaw.
            if (boat.HasChest) { double b = boat.yaw * Mathf.Deg2Rad; seat += new DVec(Math.Sin(b) * 0.15, 0, Math.Cos(b) * 0.15); }
            if (passenger.player)
            {
                if (manager.isSpectator || manager.GetComponent<MinecraftPlayerStats>().IsDead) { Dismount(boat, passenger); continue; }
                // The player's feet go 0.6 lower than the seat. The view is rotated to stay within
                // ±105° of the boat's heading while still following mouse turns.
                seat.y -= 0.6; float inputYaw = Mathf.DeltaAngle(boat.yaw, transform.eulerAngles.y);
                transform.rotation = Quaternion.Euler(0, boat.yaw + Mathf.Clamp(inputYaw, -105, 105), 0);
                motor.SetRidingPosition(motor.ToWorld(seat));
            }
            else
            {
                passenger.npc.transform.position = motor.ToWorld(seat) + Vector3.up * passenger.feetOffset;
                // In a two-passenger boat, animals face sideways at 90 or 270 degrees, chosen by
                // instance-ID parity so each animal keeps the same side.
                float offset = boat.yaw + (Animal(passenger.npc) && boat.passengers.Count == 2
                    ? (passenger.npc.GetInstanceID() % 2 == 0 ? 90 : 270) : 0);
                passenger.npc.transform.rotation = Quaternion.Euler(0, offset, 0);
            }
        }
    }
    public void UpdateRiderPosition() { if (IsRiding && manager.isMinecraftMode) PositionPassengers(riding); }
    /// <summary>
    /// Sneak dismounts here, in the frame update, rather than in Tick.
    /// </summary>
    void Update() { if (IsRiding && !manager.InputBlocked && MinecraftOptions.GetKeyDown("sneak")) Dismount(); }

    public void Tick()
    {
        // ticks does not advance while paused, so boarding cooldowns pause with the world.
        if (!active || !manager.isMinecraftMode || manager.WorldPaused) return;
        ticks++;
        var input = new MinecraftInput();
        if (!manager.InputBlocked)
        {
            input.forward = MinecraftOptions.GetKey("forward"); input.backward = MinecraftOptions.GetKey("back");
            input.left = MinecraftOptions.GetKey("left"); input.right = MinecraftOptions.GetKey("right");
        }
        // Only the boat the player drives gets the pressed keys, and every other boat gets empty
        // input. A copy is iterated because TickBoat may remove boats.
        foreach (var b in boats.ToArray()) TickBoat(b, b.PlayerControls ? input : new MinecraftInput());
    }
    public void TickBoat(Boat boat, MinecraftInput input)
    {
        if (!active || !boats.Contains(boat)) return;
        // Snapshots the previous values first, so Render interpolates from the state before this
        // tick.
        boat.previousPosition = boat.position; boat.previousYaw = boat.yaw; boat.oldStatus = boat.status;
        boat.status = FindStatus(boat); bool firstStatus = !boat.statusInitialized; boat.statusInitialized = true;
        boat.underwaterTicks = boat.status == Status.UnderWater || boat.status == Status.UnderFlowingWater ? boat.underwaterTicks + 1 : 0;
        // After 60 consecutive submerged ticks, all passengers are thrown out.
        if (boat.underwaterTicks >= 60) Eject(boat);
        if (boat.hurtTicks > 0) boat.hurtTicks--;
        if (boat.damage > 0) boat.damage = Mathf.Max(0, boat.damage - 1);
        ApplyFluidCurrent(boat);
        // Runs when the boat enters water from the air, but not on a boat's first tick after
        // spawning. It tries to snap the boat so its top sits 0.101 above the surface and to kill
        // vertical speed, and the status becomes InWater even if the snap spot is blocked.
        if (!firstStatus && boat.oldStatus == Status.InAir && boat.status != Status.InAir && boat.status != Status.OnLand)
        {
            var target = new DVec(boat.position.x, WaterLevelAbove(boat) - Height + 0.101, boat.position.z);
            QueryShapes(boat, BoundsAt(target));
            if (!shapes.Any(s => s.Intersects(BoundsAt(target).Deflate(1e-6))))
            { boat.position = target; boat.velocity.y = 0; boat.lastYd = 0; }
            boat.status = Status.InWater;
        }
        else FloatStep(boat);
        // Steering also turns the player's own transform by the same delta, so the view follows
        // the boat.
        if (boat.PlayerControls) { ControlStep(boat, input); transform.Rotate(Vector3.up * boat.deltaRotation, Space.World); }
        else boat.paddlingLeft = boat.paddlingRight = false;

        // The query box is the boat box stretched along the velocity, so every shape the move
        // could hit is collected.
        var box = BoundsAt(boat.position); QueryShapes(boat, box.Expand(boat.velocity));
        var wanted = boat.velocity; var movement = MinecraftPhysics.Resolve(box, wanted, shapes);
        boat.position += movement;
        // Grounded means the boat was moving down and something stopped it.
        boat.grounded = wanted.y < 0 && movement.y != wanted.y;
        // Each axis that collision shortened loses its velocity, so the boat slides along walls
        // instead of bouncing.
        if (movement.x != wanted.x) boat.velocity.x = 0;
        if (movement.y != wanted.y) boat.velocity.y = 0;
        if (movement.z != wanted.z) boat.velocity.z = 0;
        boat.lastYd = boat.velocity.y; TickBubble(boat); AdvancePaddles(boat); ApplyTransform(boat); PickUpPassengers(boat);
        PositionPassengers(boat);
        // Boats that fall below y −256 are removed without a drop.
        if (boat.position.y < -256) Remove(boat, false);
    }
    /// <summary>
    /// Applies gravity, status-dependent drag and buoyancy to velocity and turn rate.
    /// </summary>
    public static void FloatStep(Boat boat)
    {
        double gravity = -0.04, target = 0; float drag = 0.05f;
        switch (boat.status)
        {
            // target is the submerged fraction of the hull. For example, water at 64.3 with feet
            // at 64.0 gives 0.3/0.5625 ≈ 0.533.
            case Status.InWater: target = (boat.waterLevel - boat.position.y) / Height; drag = 0.9f; break;
            case Status.UnderFlowingWater: gravity = -0.0007; drag = 0.9f; break;
            case Status.UnderWater: target = 0.009999999776482582; drag = 0.45f; break;
            case Status.InAir: drag = 0.9f; break;
            // On land, drag is the friction that FindStatus just measured.
            case Status.OnLand: drag = boat.landFriction; if (boat.PlayerControls) boat.landFriction /= 2; break;
        }
        boat.velocity.y += gravity;
        boat.velocity = new DVec(boat.velocity.x * drag, boat.velocity.y, boat.velocity.z * drag);
        boat.deltaRotation *= drag;
        // Buoyancy only applies when target is positive. Continuing the example, vy becomes (−0.04
        // + 0.533·0.0615)·0.75 ≈ −0.0054, so the boat settles toward the surface.
        if (target > 0) boat.velocity.y = (boat.velocity.y + target * 0.061538461538461535) * 0.75;
    }
    /// <summary>
    /// Turning keys change the turn rate by one degree per tick, and FloatStep's drag decays it.
    /// Thrust is 0.04 forward, −0.005 backward, or 0.005 when only turning, applied along the new
    /// yaw.
    /// </summary>
    public static void ControlStep(Boat boat, MinecraftInput input)
    {
        float acceleration = 0;
        if (input.left) boat.deltaRotation--; if (input.right) boat.deltaRotation++;
        if (input.left != input.right && !input.forward && !input.backward) acceleration += 0.005f;
        boat.yaw += boat.deltaRotation;
        if (input.forward) acceleration += 0.04f; if (input.backward) acceleration -= 0.005f;
        float radians = boat.yaw * Mathf.Deg2Rad;
        boat.velocity.x += MinecraftPhysics.Sin(radians) * acceleration;
        boat.velocity.z += MinecraftPhysics.Cos(radians) * acceleration;
        // Forward works both paddles. Turning right works the left paddle and turning left works
        // the right one.
        boat.paddlingLeft = (input.right && !input.left) || input.forward;
        boat.paddlingRight = (input.left && !input.right) || input.forward;
    }
    /// <summary>
    /// Clears the shared list and marks this boat so AppendCollisionShapes leaves it out during the
    /// query. The previous mark is restored in finally, so nested queries keep their own exclusion.
    /// </summary>
    void QueryShapes(Boat boat, DBox box)
    { shapes.Clear(); var previous = collisionExcluded; collisionExcluded = boat; try { motor.World.GetShapes(box, shapes); } finally { collisionExcluded = previous; } }
    /// <summary>
    /// Adds the box of every active boat, except the excluded one, that overlaps the region.
    /// </summary>
    public void AppendCollisionShapes(DBox region, List<DBox> output)
    {
        if (!active) return;
        foreach (var boat in boats) if (boat != collisionExcluded && boat.gameObject != null && boat.gameObject.activeInHierarchy)
        {
            var box = BoundsAt(boat.position);
            if (region.Intersects(box)) output.Add(box);
        }
    }
    /// <summary>
    /// Unlike AppendCollisionShapes, no boat is excluded here.
    /// </summary>
    public bool Intersects(DBox region)
    {
        if (!active) return false;
        foreach (var boat in boats) if (boat.gameObject != null && boat.gameObject.activeInHierarchy && region.Intersects(BoundsAt(boat.position))) return true;
        return false;
    }
    /// <summary>
    /// Classifies the boat by sampling water in the cells under its footprint, at its top and at
    /// its bottom. Being fully under water takes priority over floating, then land, then air. A
    /// boat whose x runs from −0.1875 to 1.1875 samples the columns x = −1, 0 and 1.
    /// </summary>
    Status FindStatus(Boat boat)
    {
        var box = BoundsAt(boat.position); bool water = false, flowing = false, top = false; boat.waterLevel = double.MinValue;
        for (int x = (int)Math.Floor(box.min.x); x < Math.Ceiling(box.max.x); x++)
        for (int z = (int)Math.Floor(box.min.z); z < Math.Ceiling(box.max.z); z++)
        {
            int y = (int)Math.Floor(box.max.y);
            var cell = new Vector3Int(x, y, z); var fluid = fluids.At(cell);
            // The cell holding the hull top counts as submerging the boat only if its water
            // surface is more than 0.001 above the top. A single non-source cell marks the water
            // as flowing.
            if (fluid.kind == "minecraft:water" && box.max.y + 0.001 < y + fluids.Height(cell))
            { water = true; flowing |= !fluid.Source; }
            y = (int)Math.Floor(box.min.y); cell = new Vector3Int(x, y, z); fluid = fluids.At(cell);
            if (fluid.kind == "minecraft:water")
            { double level = y + fluids.Height(cell); boat.waterLevel = Math.Max(boat.waterLevel, level); top |= box.min.y < level; }
        }
        if (water)
        {
            // When submerged, the surface is treated as the hull top.
            boat.waterLevel = box.max.y;
            return flowing ? Status.UnderFlowingWater : Status.UnderWater;
        }
        if (top) return Status.InWater;
        // A 0.001-thick slab just under the hull, used to test whether anything supports the boat.
        var ground = new DBox(new DVec(box.min.x, box.min.y - 0.001, box.min.z), new DVec(box.max.x, box.min.y, box.max.z));
        QueryShapes(boat, ground);
        if (!shapes.Any(s => s.Intersects(ground))) return Status.InAir;
        float total = 0; int count = 0;
        // Averages the friction of supporting blocks, with each block counted once through break.
        // Lily pads are skipped, and with no blocks the value falls back to 0.6.
        for (int x = (int)Math.Floor(ground.min.x) - 1; x <= Math.Ceiling(ground.max.x); x++)
        for (int y = (int)Math.Floor(ground.min.y) - 1; y <= Math.Ceiling(ground.max.y); y++)
        for (int z = (int)Math.Floor(ground.min.z) - 1; z <= Math.Ceiling(ground.max.z); z++)
        {
            var block = world.BlockAt(new Vector3Int(x, y, z)); if (block == null || block.blockId == "minecraft:lily_pad") continue;
            foreach (var bounds in MinecraftBlockCatalog.GetCollisionBoxes(block.blockId, block.state))
            {
                var shape = new DBox(new DVec(x + bounds.min.x, y + bounds.min.y, z + bounds.min.z), new DVec(x + bounds.max.x, y + bounds.max.y, z + bounds.max.z));
                if (shape.Intersects(ground)) { total += MinecraftBlockCatalog.Get(block.blockId).friction; count++; break; }
            }
        }
        boat.landFriction = count == 0 ? 0.6f : total / count; return Status.OnLand;
    }
    /// <summary>
    /// Scans layers upward from the hull top and returns the first layer whose tallest water is
    /// under a full block, as y + height, which is the surface. Subtracting lastYd, which is
    /// negative after falling, extends the scan to cover the distance just fallen. If every layer
    /// is full, it returns limit + 1.
    /// </summary>
    double WaterLevelAbove(Boat boat)
    {
        var box = BoundsAt(boat.position); int limit = (int)Math.Ceiling(box.max.y - boat.lastYd);
        for (int y = (int)Math.Floor(box.max.y); y < limit; y++)
        {
            float highest = 0;
            for (int x = (int)Math.Floor(box.min.x); x < Math.Ceiling(box.max.x); x++)
            for (int z = (int)Math.Floor(box.min.z); z < Math.Ceiling(box.max.z); z++)
            { var p = new Vector3Int(x, y, z); if (fluids.At(p).kind == "minecraft:water") highest = Mathf.Max(highest, fluids.Height(p)); }
            if (highest < 1) return y + highest;
        }
        return limit + 1;
    }
    /// <summary>
    /// Averages the flow of the water cells touching the slightly shrunk hull, with cells shallower
    /// than 0.4 over the hull bottom weighted by their depth. The direction is then normalized and
    /// the push set to 0.014 per tick.
    /// </summary>
    void ApplyFluidCurrent(Boat boat)
    {
        var box = BoundsAt(boat.position).Deflate(0.001);
        DVec current = new DVec(); int count = 0;
        for (int x = (int)Math.Floor(box.min.x); x < Math.Ceiling(box.max.x); x++)
        for (int y = (int)Math.Floor(box.min.y); y < Math.Ceiling(box.max.y); y++)
        for (int z = (int)Math.Floor(box.min.z); z < Math.Ceiling(box.max.z); z++)
        {
            var p = new Vector3Int(x, y, z); if (fluids.At(p).kind != "minecraft:water") continue;
            double top = y + fluids.Height(p); if (top < box.min.y) continue;
            var flow = fluids.FlowVector(p); double depth = top - box.min.y;
            current += new DVec(flow.x, flow.y, flow.z) * (depth < 0.4 ? depth : 1); count++;
        }
        if (count == 0 || current.LengthSquared == 0) return;
        current *= 1d / count; current *= 1 / Math.Sqrt(current.LengthSquared); current *= 0.014;
        if (Math.Abs(boat.velocity.x) < 0.003 && Math.Abs(boat.velocity.z) < 0.003
            && current.LengthSquared < 0.0045 * 0.0045)
            current *= 0.0045 / Math.Sqrt(current.LengthSquared);
        boat.velocity += current;
    }
    void TickBubble(Boat boat)
    {
        var cell = new Vector3Int((int)Math.Floor(boat.position.x), (int)Math.Floor(boat.position.y), (int)Math.Floor(boat.position.z));
        var block = world.BlockAt(cell);
        // Leaving the column resets the countdown.
        if (block == null || block.blockId != "minecraft:bubble_column") { boat.bubbleTicks = 0; return; }
        if (boat.bubbleTicks == 0) boat.bubbleTicks = 60;
        // Fires every 60 ticks while the boat stays in a column: the counter goes 60 → 59 … → 0,
        // then fires and restarts.
        if (--boat.bubbleTicks != 0) return;
        // A dragging column pulls the boat down and ejects its passengers, and any other column
        // launches the boat upward.
        if (MinecraftBlockConnections.Value(block.state, "drag", "true") == "true") { boat.velocity.y -= 0.7; Eject(boat); }
        else boat.velocity.y = 0.6;
    }
    void AdvancePaddles(Boat boat)
    {
        AdvancePaddle(boat, ref boat.leftPaddle, boat.paddlingLeft);
        AdvancePaddle(boat, ref boat.rightPaddle, boat.paddlingRight);
    }
    /// <summary>
    /// The phase advances π/8 per tick, so a full stroke takes 16 ticks. A sound plays as the phase
    /// crosses π/4 within each 2π cycle, a land sound on land and none in the air. An idle paddle,
    /// or a boat the player is not driving, resets to 0.
    /// </summary>
    void AdvancePaddle(Boat boat, ref float phase, bool activePaddle)
    {
        if (!activePaddle || !boat.PlayerControls) { phase = 0; return; }
        if (phase % (Mathf.PI * 2) <= Mathf.PI / 4
            && (phase + Mathf.PI / 8) % (Mathf.PI * 2) >= Mathf.PI / 4)
        {
            string sound = boat.status == Status.OnLand ? "entity.boat.paddle_land" : boat.status == Status.InAir ? null : "entity.boat.paddle_water";
            if (sound != null) MinecraftAudio.PlayAt(sound, motor.ToWorld(boat.position), 1, 0.8f + UnityEngine.Random.value * 0.4f);
        }
        phase += Mathf.PI / 8;
    }
    void PickUpPassengers(Boat boat)
    {
        var box = BoundsAt(boat.position);
        // Widens the box 0.2 horizontally and trims 0.01 from its bottom and top.
        box.min += new DVec(-0.2f, 0.01f, -0.2f);
        box.max += new DVec(0.2f, -0.01f, 0.2f);
        foreach (var npc in MinecraftNpcHealth.All)
        {
            if (npc == null || !npc.IsAvailable || npc.IsMounted) continue;
            var bounds = npc.BodyBounds;
            var npcBox = new DBox(motor.ToBlocks(bounds.min), motor.ToBlocks(bounds.max));
            if (!box.Intersects(npcBox)) continue;
            // A boat the player is not driving seats NPCs narrower than its width instead of
            // pushing them.
            if (!boat.PlayerControls && npc.BodyBounds.size.x / motor.unitsPerBlock < MinecraftBoats.Width && MountNpc(boat, npc)) continue;
            var d = motor.ToBlocks(bounds.center) - boat.position; double distance = Math.Sqrt(d.HorizontalSquared);
            // NPCs that are too close to give a direction, or standing above the boat, do not push
            // it.
            if (distance < 0.01 || bounds.min.y > motor.ToWorld(boat.position).y + 0.01f) continue;
            // The push per tick is min(1, 1/d)·0.05. At d = 0.5 it is 0.05, and at d = 2 it is
            // 0.025, directed away from the NPC.
            double weight = Math.Min(1, 1 / distance) * 0.05 / distance;
            boat.velocity -= new DVec(d.x * weight, 0, d.z * weight);
        }
    }
    /// <summary>
    /// The object sits at the tick position without rotation. Heading, wobble and interpolation are
    /// carried by the model's local transform.
    /// </summary>
    void ApplyTransform(Boat boat)
    {
        boat.gameObject.transform.position = motor.ToWorld(boat.position);
        boat.gameObject.transform.rotation = Quaternion.identity;
        Render(boat, 1);
    }
    void LateUpdate()
    {
        if (!active || manager.WorldPaused) return;
        foreach (var boat in boats) Render(boat, motor.RenderAlpha);
    }
    void Render(Boat boat, float alpha)
    {
        // The model offset is the interpolated position minus the tick position, so an alpha of 1
        // puts it on the object plus the 0.375-block lift.
        var render = boat.previousPosition + (boat.position - boat.previousPosition) * alpha;
        boat.model.transform.localPosition = motor.ToWorld(render - boat.position) + Vector3.up * 0.375f * motor.unitsPerBlock;
        float yaw = Mathf.LerpAngle(boat.previousYaw, boat.yaw, alpha);
        float hurt = Mathf.Max(0, boat.hurtTicks - (1 - alpha));
        // Yaw −90 aligns the model with the heading. The hurt wobble tilts it about x by
        // sin(hurt)·hurt·damage/10 degrees, with the sign given by hurtDirection.
        boat.model.transform.localRotation = Quaternion.Euler(0, yaw - 90, 0)
            * Quaternion.AngleAxis(Mathf.Sin(hurt) * hurt * Mathf.Max(0, boat.damage - (1 - alpha)) / 10 * boat.hurtDirection, Vector3.right);
        boat.model.Row(boat.paddlingLeft ? boat.leftPaddle - (1 - alpha) * Mathf.PI / 8 : 0,
            boat.paddlingRight ? boat.rightPaddle - (1 - alpha) * Mathf.PI / 8 : 0);
    }
    /// <summary>
    /// Range first shrinks to the nearest solid non-self, non-boat hit so walls block the pick.
    /// Then the nearest boat box the ray meets within that range wins, and the ridden boat is
    /// skipped.
    /// </summary>
    Boat RayBoat(Ray ray, float range)
    {
        float max = range * motor.unitsPerBlock;
        foreach (var hit in Physics.RaycastAll(ray, max, ~0, QueryTriggerInteraction.Ignore))
            if (!motor.IsSelf(hit.collider) && hit.collider.GetComponentInParent<MinecraftBoat>() == null) max = Mathf.Min(max, hit.distance);
        Boat nearest = null;
        foreach (var boat in boats)
        {
            if (boat == riding) continue;
            var box = BoundsAt(boat.position);
            var bounds = new Bounds((motor.ToWorld(box.min) + motor.ToWorld(box.max)) / 2, motor.ToWorld(box.max - box.min));
            if (bounds.IntersectRay(ray, out float distance) && distance <= max) { max = distance; nearest = boat; }
        }
        return nearest;
    }
    public bool TryUse(int slot)
    {
        if (!active || manager.InputBlocked || manager.isSpectator) return false;
        var ray = manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay();
        var targeted = RayBoat(ray, combat.BaseAttackRange + (manager.isCreative ? 2 : 0));
        if (targeted != null)
        {
            bool sneak = MinecraftOptions.GetKey("sneak");
            // A chest boat opens its storage when the player sneaks or it is full. Otherwise a
            // boat is mounted unless the player sneaks, and sneaking at a plain boat falls through
            // to placing.
            if (targeted.HasChest && (sneak || !CanMount(targeted)))
                return OpenInventory(targeted);
            if (!sneak) return Mount(targeted);
        }
        if (slot < 0 || slot >= inventory.slots.Length || inventory.slots[slot].IsEmpty) return false;
        string id = inventory.slots[slot].id; if (!IsBoat(id)) return false;
        // Placement checks hits within 5 blocks from nearest to farthest, skipping the player,
        // NPCs and non-fluid triggers.
        foreach (var hit in Physics.RaycastAll(ray, 5 * motor.unitsPerBlock, ~0, QueryTriggerInteraction.Collide)
            .OrderBy(h => h.distance))
        {
            if (motor.IsSelf(hit.collider) || hit.collider.GetComponentInParent<MinecraftNpcHealth>() != null) continue;
            var block = hit.collider.GetComponentInParent<MinecraftPlacedBlock>();
            bool fluid = block != null && MinecraftFluids.IsFluid(block.blockId);
            if (hit.collider.isTrigger && !fluid) continue;
            var point = hit.point;
            // On fluid, the boat is placed at the fluid surface. On an upward face it is lifted
            // 0.001 blocks clear of the surface.
            if (fluid) point.y = (block.cell.y + fluids.Height(block.cell)) * motor.unitsPerBlock;
            else if (MinecraftBlockWorld.FacingNormal(hit.normal, ray).y > 0.5f) point.y += 0.001f * motor.unitsPerBlock;
            var where = motor.ToBlocks(point);
            var box = BoundsAt(where).Deflate(1e-6);
            // Queried directly rather than through QueryShapes, so existing boats also block the
            // spot. The first usable hit decides the outcome, and a blocked spot fails without
            // trying farther hits.
            shapes.Clear(); motor.World.GetShapes(box, shapes);
            if (shapes.Any(s => s.Intersects(box))) return false;
            if (MinecraftNpcHealth.All.Any(n => n != null && n.IsAvailable && new DBox(motor.ToBlocks(n.BodyBounds.min), motor.ToBlocks(n.BodyBounds.max)).Intersects(box)))
                return false;
            Spawn(id, point, transform.eulerAngles.y);
            // Creative mode keeps the item.
            if (!manager.isCreative) inventory.Remove(slot, 1); motor.TriggerSwing(); return true;
        }
        return false;
    }
    public bool OpenRidingInventory() => IsRiding && riding.HasChest && OpenInventory(riding);
    bool OpenInventory(Boat boat)
    {
        if (boat == null || !boat.HasChest) return false;
        var containers = GetComponent<MinecraftContainers>(); if (containers == null) return false;
        // The container uses the boat's live position and closes once the boat is removed or the
        // mode is inactive.
        bool opened = containers.OpenExternal(MinecraftItemRegistry.Get(boat.id)?.displayName ?? "Boat with Chest",
            boat.storage, () => motor.ToWorld(boat.position), () => boat.gameObject != null && boats.Contains(boat) && active);
        if (opened)
        {
            MinecraftSculk.Emit(10, motor.ToWorld(boat.position), true);
            GetComponent<MinecraftEntityWorld>()?.AngerPiglinsAtPlayer(transform.position, true);
        }
        return opened;
    }
    public bool TryAttack()
    {
        if (!active || manager.InputBlocked || manager.isSpectator) return false;
        var ray = manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay();
        Boat hit = RayBoat(ray, combat.BaseAttackRange + (manager.isCreative ? 2 : 0));
        if (hit == null) return false;
        // Damage scales with attack charge as 0.2 + 0.8·p². A half-charged swing at p = 0.5 deals
        // 0.4 of AttackDamage.
        float progress = combat.AttackStrength; Damage(hit, combat.AttackDamage * (0.2f + 0.8f * progress * progress), manager.isCreative);
        motor.TriggerSwing(); return true;
    }
    public bool HasAttackTarget()
    {
        // Uses the same ray and reach as TryAttack, so it reports exactly the boats TryAttack
        // would hit.
        return active && manager != null && !manager.InputBlocked && !manager.isSpectator
            && RayBoat(manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay(),
                combat.BaseAttackRange + (manager.isCreative ? 2 : 0)) != null;
    }
}
