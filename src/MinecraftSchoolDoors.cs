/*
 * Turns the scene's school doors into breakable, restorable and placeable custom blocks while a
 * mode is active. EnterMode finds every DoorScript and SwingingDoorScript, including inactive
 * ones, and records each as a Door with world bounds, a facing normal, the objects and colliders
 * it owns, and a hashed item id that is registered with the block catalog and the item registry.
 * Raycast hits map through colliderOwners to DoorTarget cells on a 2.5-unit grid. Breaking hides
 * the owned objects and yields an item; restoring brings back their saved active states; TryPlace
 * clones a template door under a new root and registers the clone. A 10-unit spatial grid of door
 * trigger bounds lets TouchMob open doors for NPCs and track the tick of each NPC's last contact.
 * Records persist across ExitMode and EnterMode, so a broken door stays broken.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class MinecraftSchoolDoors : MonoBehaviour
{
    /// <summary>
    /// One 2.5-unit cell of a door, as handed to callers; the internal door link lets only this
    /// class act on the target.
    /// </summary>
    public sealed class DoorTarget
    {
        /// <summary>
        /// Door instance ID times 256 plus row*16+column, built in Target.
        /// </summary>
        public int cellID;
        public Bounds cellWorldBounds;
        public Bounds wholeBounds;
        public Vector3 normal;
        public string itemId;
        public Material material;
        public bool isSwinging;
        public bool upperHalf;
        /// <summary>
        /// True when any owned collider is enabled, active in the hierarchy and not a trigger at
        /// the moment the target was built.
        /// </summary>
        public bool blocksPassage;
        internal Door door;
    }

    /// <summary>
    /// Registry record for one door script, keyed by that script's instance ID.
    /// </summary>
    internal sealed class Door
    {
        public int id;
        public Behaviour script;
        public MeshRenderer inside;
        /// <summary>
        /// The mesh bounds of this renderer define the door's bounds and normal.
        /// </summary>
        public MeshRenderer outside;
        public Material closedInside;
        public Material closedOutside;
        public Bounds bounds;
        public Vector3 normal;
        public string itemId;
        public bool swinging;
        /// <summary>
        /// removed is the broken state; hidden only tracks whether the objects are currently
        /// deactivated, so ExitMode can reveal a door without un-breaking it.
        /// </summary>
        public bool removed;
        public bool hidden;
        /// <summary>
        /// Set only on doors created by TryPlace; toggled with the mode and destroyed in OnDestroy.
        /// </summary>
        public GameObject placedRoot;
        public readonly List<GameObject> objects = new List<GameObject>();
        /// <summary>
        /// Snapshot of each object's activeSelf taken by Hide, so Reveal leaves objects that were
        /// already inactive inactive.
        /// </summary>
        public readonly Dictionary<GameObject, bool> activeStates = new Dictionary<GameObject, bool>();
        public readonly List<Collider> colliders = new List<Collider>();
    }

    readonly Dictionary<int, Door> doors = new Dictionary<int, Door>();
    /// <summary>
    /// Keyed by collider instance ID; when two doors share a collider, the later registration owns
    /// it.
    /// </summary>
    readonly Dictionary<int, Door> colliderOwners = new Dictionary<int, Door>();
    /// <summary>
    /// Doors of the same kind with the same closed materials get the same item id, so this keeps
    /// the last one registered as the template for that id.
    /// </summary>
    readonly Dictionary<string, Door> itemTemplates = new Dictionary<string, Door>();
    /// <summary>
    /// Each door appears in every 10-unit cell its expanded trigger bounds touch.
    /// </summary>
    readonly Dictionary<Vector3Int, List<Door>> mobDoorGrid = new Dictionary<Vector3Int, List<Door>>();
    readonly Dictionary<Door, Bounds> mobDoorBounds = new Dictionary<Door, Bounds>();
    /// <summary>
    /// Per door, maps an NPC instance ID to the world tick of its last successful opening contact.
    /// </summary>
    readonly Dictionary<Door, Dictionary<int, long>> mobDoorContacts = new Dictionary<Door, Dictionary<int, long>>();
    readonly HashSet<Door> nearbyMobDoors = new HashSet<Door>();
    /// <summary>
    /// Scratch list, so that keys are not removed from a dictionary while it is being enumerated.
    /// </summary>
    readonly List<int> expiredMobContacts = new List<int>();
    const float MobDoorCellSize = 10f;
    MinecraftIntegrationManager mobDoorManager;
    bool active;

    public int RegisteredDoorCount { get { return doors.Count; } }
    public int RemovedDoorCount { get { int n = 0; foreach (Door door in doors.Values) if (door.removed) n++; return n; } }

    void Update()
    {
        // Outside the mode no lock timers are advanced here.
        if (!active)
            return;

        foreach (Door door in doors.Values)
        {
            // Unity's overloaded == also treats destroyed scripts as null.
            if (door.script == null)
                continue;

            DoorScript classroom = door.script as DoorScript;
            // Unity does not call Update on a script that is not active and enabled, so the lock
            // timer of such a classroom door is advanced from here.
            if (classroom != null && !classroom.isActiveAndEnabled)
                classroom.AdvanceLockTimer();
        }
    }

    public void EnterMode()
    {
        // A repeated call does nothing.
        if (active)
            return;

        active = true;
        // Register skips scripts that are already known, so doors from earlier sessions keep their
        // records and removed flags.
        foreach (DoorScript door in FindObjectsOfType<DoorScript>(true))
            Register(door);
        foreach (SwingingDoorScript door in FindObjectsOfType<SwingingDoorScript>(true))
            Register(door);

        // ExitMode revealed broken doors, so they are hidden again here, and placed roots are
        // reactivated.
        foreach (Door door in doors.Values)
        {
            if (door.placedRoot != null)
                door.placedRoot.SetActive(true);
            if (door.removed)
                Hide(door);
        }
    }

    public void ExitMode()
    {
        if (!active)
            return;

        // Reveals every door for normal play but leaves removed set, so the next EnterMode can
        // re-hide it.
        active = false;
        foreach (Door door in doors.Values)
        {
            Reveal(door);
            if (door.placedRoot != null)
                door.placedRoot.SetActive(false);
        }
    }

    /// <summary>
    /// Besides the door itself, the barrier, trigger and invisible barrier become owned, so hiding
    /// the door also disables those objects and their colliders.
    /// </summary>
    public void Register(DoorScript script)
    {
        if (script == null || doors.ContainsKey(script.GetInstanceID()))
            return;

        Door door = NewDoor(script, script.inside, script.outside, script.closed, script.closedOutside, false);
        if (door == null)
            return;
        Own(door, script.barrier);
        Own(door, script.trigger);
        Own(door, script.invisibleBarrier);
        Finish(door);
    }

    public void Register(SwingingDoorScript script)
    {
        if (script == null || doors.ContainsKey(script.GetInstanceID()))
            return;

        Door door = NewDoor(script, script.inside, script.outside, script.closed, script.closedOutside, true);
        if (door == null)
            return;
        Own(door, script.barrier);
        Own(door, script.trigger);
        Own(door, script.obstacle);
        Finish(door);
    }

    /// <summary>
    /// Returns null when a renderer is missing or the outside mesh has no height; such a script is
    /// not stored, so it is tried again on the next EnterMode.
    /// </summary>
    Door NewDoor(Behaviour script, MeshRenderer inside, MeshRenderer outside, Material closedInside, Material closedOutside, bool swinging)
    {
        if (inside == null || outside == null)
            return null;
        MeshFilter filter = outside.GetComponent<MeshFilter>();
        if (filter == null || filter.sharedMesh == null)
            return null;

        // The world box is the axis-aligned hull of the eight transformed corners of the local
        // mesh box. For example, local extents (1, 2, 0.1) rotated 90° about y give world extents
        // of about (0.1, 2, 1).
        Bounds local = filter.sharedMesh.bounds;
        if (local.size.y <= 0f)
            return null;

        Door door = new Door { id = script.GetInstanceID(), script = script, inside = inside, outside = outside, closedInside = closedInside, closedOutside = closedOutside, swinging = swinging };
        Vector3 first = outside.transform.TransformPoint(local.center);
        door.bounds = new Bounds(first, Vector3.zero);
        // The three low bits of i pick the sign per axis; i = 5 (binary 101) gives the corner (+x,
        // -y, +z).
        for (int i = 0; i < 8; i++)
            door.bounds.Encapsulate(outside.transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
        // The thinner horizontal local axis is taken as the door's facing; on a tie, z is used.
        int axis = local.size.x < local.size.z ? 0 : 2;
        Vector3 localNormal = Vector3.zero;
        localNormal[axis] = 1f;
        door.normal = outside.transform.TransformDirection(localNormal).normalized;
        // Objects are owned before Finish runs so their colliders are already collected when
        // colliderOwners is filled.
        Own(door, script.gameObject);
        Own(door, inside.gameObject);
        Own(door, outside.gameObject);
        return door;
    }

    void Finish(Door door)
    {
        // The signature combines the kind with the names and texture names of both closed
        // materials, so doors that look alike share one item id.
        string signature = (door.swinging ? "swinging" : "classroom") + ":" + MaterialKey(door.closedInside) + ":" + MaterialKey(door.closedOutside);
        // 32-bit FNV-1a over the signature's UTF-16 chars, printed as eight hex digits.
        uint hash = 2166136261u;
        foreach (char ch in signature)
        {
            hash ^= ch;
            hash *= 16777619u;
        }
        door.itemId = "school:" + (door.swinging ? "swinging" : "classroom") + "_door_" + hash.ToString("x8");
        string displayName = door.swinging ? "School Swinging Door" : "School Door";
        // The case-insensitive name match upgrades the display name regardless of the door kind.
        if (door.closedOutside != null && door.closedOutside.name.IndexOf("Faculty", System.StringComparison.OrdinalIgnoreCase) >= 0)
            displayName = "Faculty Door";

        // The block is registered without collision because the door's own colliders do the
        // blocking.
        MinecraftBlockCatalog.RegisterCustom(new MinecraftBlockDefinition
        {
            id = door.itemId,
            itemId = door.itemId,
            displayName = displayName,
            hardness = 3f,
            blastResistance = 3f,
            friction = 0.6f,
            speedFactor = 1f,
            jumpFactor = 1f,
            blockClass = "SchoolDoor",
            collisionKind = "none",
            noCollision = true,
            propertiesKnown = true,
            defaultState = new MinecraftBlockProperty[0],
            parts = new MinecraftBlockPart[0],
            tags = new string[0]
        }, door.closedOutside);
        MinecraftItemRegistry.RegisterCustom(new MinecraftItemDefinition { id = door.itemId, displayName = displayName, maxStack = 64 }, door.closedOutside != null ? door.closedOutside.mainTexture : null);
        // Register has already checked the ID, so Add does not meet a duplicate here.
        doors.Add(door.id, door);
        itemTemplates[door.itemId] = door;
        foreach (Collider collider in door.colliders)
            if (collider != null)
                colliderOwners[collider.GetInstanceID()] = door;
        // IndexMobDoor casts the script, which is safe here because only DoorScript and
        // SwingingDoorScript registrations reach Finish.
        IndexMobDoor(door);
    }

    static string MaterialKey(Material material)
    {
        return material == null ? "none" : material.name + ":" + (material.mainTexture != null ? material.mainTexture.name : "none");
    }

    /// <summary>
    /// Owning a component means owning its whole GameObject.
    /// </summary>
    static void Own(Door door, Component component)
    {
        if (component != null)
            Own(door, component.gameObject);
    }

    /// <summary>
    /// Collects colliders on the object and its children, inactive ones included, skipping any
    /// already listed.
    /// </summary>
    static void Own(Door door, GameObject obj)
    {
        if (obj == null || door.objects.Contains(obj))
            return;
        door.objects.Add(obj);
        foreach (Collider collider in obj.GetComponentsInChildren<Collider>(true))
            if (!door.colliders.Contains(collider))
                door.colliders.Add(collider);
    }

    static void Hide(Door door)
    {
        // Without this guard a second Hide would overwrite the snapshot with the already-false
        // states.
        if (door.hidden)
            return;
        // The full snapshot is taken before anything is deactivated.
        door.activeStates.Clear();
        foreach (GameObject obj in door.objects)
            if (obj != null)
                door.activeStates[obj] = obj.activeSelf;
        foreach (GameObject obj in door.objects)
            if (obj != null)
                obj.SetActive(false);
        door.hidden = true;
    }

    static void Reveal(Door door)
    {
        if (!door.hidden)
            return;
        // Replays the snapshot and skips objects destroyed since the hide.
        foreach (KeyValuePair<GameObject, bool> pair in door.activeStates)
            if (pair.Key != null)
                pair.Key.SetActive(pair.Value);
        door.hidden = false;
    }

    public bool IsDoorItem(string itemId) { return itemId != null && itemTemplates.ContainsKey(itemId); }
    /// <summary>
    /// The colliders of a removed door report as not owned.
    /// </summary>
    public bool OwnsCollider(Collider collider) { Door door; return collider != null && colliderOwners.TryGetValue(collider.GetInstanceID(), out door) && !door.removed; }
    public bool IsClassroomCollider(Collider collider) { Door door; return collider != null && colliderOwners.TryGetValue(collider.GetInstanceID(), out door) && !door.removed && !door.swinging; }
    public bool IsColliderFor(Collider collider, DoorScript script) { Door door; return collider != null && script != null && colliderOwners.TryGetValue(collider.GetInstanceID(), out door) && !door.removed && door.script == script; }

    public bool TryGetTarget(RaycastHit hit, out DoorTarget target)
    {
        target = null;
        Door owner;
        // Needs an active mode and a hit on an owned collider of a door that is neither removed
        // nor destroyed.
        if (!active || hit.collider == null || !colliderOwners.TryGetValue(hit.collider.GetInstanceID(), out owner) || owner.removed || owner.script == null)
            return false;
        target = Target(owner, hit.point, hit.normal);
        return true;
    }

    /// <summary>
    /// Rows run up from the bottom of the bounds and columns run along the wider horizontal axis (z
    /// on a tie), each 2.5 units, clamped to the grid. Example: bounds 5 wide on x and 7 tall, both
    /// starting at 0, with a hit at x 3.2 and y 6, give column 1 and row 2. The cell then starts at
    /// (2.5, 5), has size 2.5 by 2, and its local number is 33.
    /// </summary>
    DoorTarget Target(Door door, Vector3 point, Vector3 normal)
    {
        Bounds b = door.bounds;
        Vector3 size = b.size;
        Vector3 min = b.min;
        bool upper = point.y >= b.center.y;
        int widthAxis = size.x > size.z ? 0 : 2;
        int column = Mathf.Clamp(Mathf.FloorToInt((point[widthAxis] - min[widthAxis]) / 2.5f), 0, Mathf.Max(0, Mathf.CeilToInt(size[widthAxis] / 2.5f) - 1));
        int row = Mathf.Clamp(Mathf.FloorToInt((point.y - min.y) / 2.5f), 0, Mathf.Max(0, Mathf.CeilToInt(size.y / 2.5f) - 1));
        min[widthAxis] += column * 2.5f;
        min.y += row * 2.5f;
        // Edge cells are cut to the part that lies inside the door bounds.
        size[widthAxis] = Mathf.Min(2.5f, b.max[widthAxis] - min[widthAxis]);
        size.y = Mathf.Min(2.5f, b.max.y - min.y);

        int local = row * 16 + column;
        bool blocksPassage = false;
        foreach (Collider collider in door.colliders)
            if (collider != null && collider.enabled && collider.gameObject.activeInHierarchy && !collider.isTrigger)
                blocksPassage = true;
        // The hit normal is used unless it is near zero (squared length 0.1 or less); otherwise
        // the door's own normal is used.
        return new DoorTarget { door = door, cellID = door.id * 256 + local, cellWorldBounds = new Bounds(min + size / 2f, size), wholeBounds = door.bounds, blocksPassage = blocksPassage, normal = normal.sqrMagnitude > 0.1f ? normal : door.normal, itemId = door.itemId, material = door.closedOutside, isSwinging = door.swinging, upperHalf = upper };
    }

    /// <summary>
    /// The removed check makes one door yield at most one drop until it is restored.
    /// </summary>
    public bool BreakTarget(DoorTarget target, out MinecraftItemStack drop)
    {
        drop = null;
        if (!active || target == null || target.door == null || target.door.script == null || target.door.removed)
            return false;
        target.door.removed = true;
        Hide(target.door);
        drop = new MinecraftItemStack(target.itemId, 1);
        return true;
    }

    /// <summary>
    /// Lazy iterator: the active check runs on the first MoveNext, and each present, active door
    /// yields one target per grid cell.
    /// </summary>
    public IEnumerable<DoorTarget> CommandTargets()
    {
        if (!active)
            yield break;
        foreach (Door door in doors.Values)
        {
            if (door.removed || door.script == null || !door.script.gameObject.activeInHierarchy)
                continue;
            int widthAxis = door.bounds.size.x > door.bounds.size.z ? 0 : 2;
            int columns = Mathf.CeilToInt(door.bounds.size[widthAxis] / 2.5f);
            int rows = Mathf.CeilToInt(door.bounds.size.y / 2.5f);
            for (int row = 0; row < rows; row++)
                for (int column = 0; column < columns; column++)
                {
                    Vector3 point = door.bounds.center;
                    // Probes sit at cell centres clamped 0.001 inside the far edge, so Target maps
                    // each probe back to its own cell. For a width of 6 there are 3 columns;
                    // column 2's centre, 6.25, is clamped to 5.999, which still floors to column
                    // 2.
                    point[widthAxis] = Mathf.Min(door.bounds.max[widthAxis] - 0.001f, door.bounds.min[widthAxis] + (column + 0.5f) * 2.5f);
                    point.y = Mathf.Min(door.bounds.max.y - 0.001f, door.bounds.min.y + (row + 0.5f) * 2.5f);
                    yield return Target(door, point, door.normal);
                }
        }
    }

    /// <summary>
    /// Lets callers re-check a target collected earlier, since the door may have been broken or
    /// destroyed since then.
    /// </summary>
    public static bool CommandTargetPresent(DoorTarget target)
    {
        return target != null && target.door != null && target.door.script != null && !target.door.removed;
    }

    /// <summary>
    /// A removed door's objects are inactive and physics cannot hit them, so the ray is instead
    /// tested against each removed door's plane. Before that, maxDistance is cut to the nearest
    /// physics hit and the nearest NPC hit, so a door behind a wall or a mob is not picked.
    /// </summary>
    public bool TryGetRemovedTarget(Ray ray, float maxDistance, out DoorTarget target)
    {
        target = null;
        if (!active)
            return false;
        MinecraftPlayerController player = GetComponent<MinecraftPlayerController>();
        foreach (RaycastHit hit in Physics.RaycastAll(ray, maxDistance, ~0, QueryTriggerInteraction.Ignore))
        {
            // The player's own colliders and anything under the MinecraftRig root do not block the
            // ray.
            if (player != null && player.IsSelf(hit.collider))
                continue;
            if (hit.collider.transform.root.name == "MinecraftRig")
                continue;
            maxDistance = Mathf.Min(maxDistance, hit.distance);
        }
        foreach (MinecraftNpcHealth npc in MinecraftNpcHealth.All)
        {
            if (npc != null && npc.IsAvailable)
            {
                float distance;
                if (npc.HitBounds.IntersectRay(ray, out distance))
                    maxDistance = Mathf.Min(maxDistance, distance);
            }
        }
        foreach (Door door in doors.Values)
        {
            // Doors whose parent is inactive are skipped; doors at the scene root are still
            // considered.
            if (!door.removed || door.script == null || (door.script.transform.parent != null && !door.script.transform.parent.gameObject.activeInHierarchy))
                continue;
            float facing = Vector3.Dot(ray.direction, door.normal);
            // A ray nearly parallel to the door plane has no usable intersection.
            if (Mathf.Abs(facing) < 0.00001f)
                continue;
            // Distance to the plane through the bounds centre: t = dot(centre - origin, n) /
            // dot(dir, n). With the origin at 0, dir and n both +z and the centre at z 4, t is 4.
            float distance = Vector3.Dot(door.bounds.center - ray.origin, door.normal) / facing;
            if (distance < 0f || distance > maxDistance + 0.0001f)
                continue;
            Vector3 point = ray.GetPoint(distance);
            Bounds bounds = door.bounds;
            // The box is almost flat along the normal, so a small margin keeps float error from
            // rejecting points on the plane.
            bounds.Expand(0.002f);
            if (!bounds.Contains(point))
                continue;
            // The returned normal faces back toward the ray origin. Narrowing maxDistance makes
            // the nearest removed door win.
            target = Target(door, point, facing < 0f ? door.normal : -door.normal);
            maxDistance = distance;
        }
        return target != null;
    }

    /// <summary>
    /// Only a door that is currently removed can be restored.
    /// </summary>
    public bool RestoreTarget(DoorTarget target)
    {
        if (!active || target == null || target.door == null || target.door.script == null || !target.door.removed)
            return false;
        target.door.removed = false;
        Reveal(target.door);
        return true;
    }

    public bool TryRestore(Ray ray, float maxDistance, string itemId)
    {
        DoorTarget target;
        // The door's item id must match the held item; this method does not take the item away.
        return IsDoorItem(itemId) && TryGetRemovedTarget(ray, maxDistance, out target) && target.itemId == itemId && RestoreTarget(target);
    }

    /// <summary>
    /// Width is the larger horizontal extent of the template bounds, height is its height, and
    /// thickness is fixed at 0.05.
    /// </summary>
    public bool TryGetPlacementSize(string itemId, out Vector3 size)
    {
        size = Vector3.zero;
        Door template;
        if (itemId == null || !itemTemplates.TryGetValue(itemId, out template) || template.script == null)
            return false;
        size = new Vector3(Mathf.Max(template.bounds.size.x, template.bounds.size.z), template.bounds.size.y, 0.05f);
        return true;
    }

    public bool TryPlace(string itemId, Vector3 groundPoint, Quaternion rotation)
    {
        Door template;
        if (!active || !itemTemplates.TryGetValue(itemId, out template) || template.script == null)
            return false;

        // The root stays inactive while it is built, so the cloned scripts get no Awake or
        // OnEnable until their fields are rewired and the door is registered.
        GameObject root = new GameObject("Minecraft placed school door");
        root.SetActive(false);
        root.transform.SetPositionAndRotation(groundPoint, rotation);
        // The bottom centre of the template bounds is mapped onto groundPoint.
        Vector3 templateOrigin = template.bounds.center;
        templateOrigin.y = template.bounds.min.y;
        // Rotates world offsets so the template's normal becomes the root's forward axis, which
        // makes the copy face along the placement rotation.
        Quaternion rootToLocal = Quaternion.Inverse(Quaternion.LookRotation(template.normal, Vector3.up));
        Dictionary<GameObject, GameObject> mapping = new Dictionary<GameObject, GameObject>();
        try
        {
            foreach (GameObject source in template.objects)
            {
                if (source == null)
                    continue;
                // Only top-level owned objects are cloned; owned descendants come along inside
                // their parent's clone.
                bool topLevel = true;
                foreach (GameObject candidate in template.objects)
                    if (candidate != null && candidate != source && source.transform.IsChildOf(candidate.transform))
                    {
                        topLevel = false;
                        break;
                    }
                if (!topLevel)
                    continue;
                GameObject copy = Object.Instantiate(source, root.transform, false);
                copy.name = source.name;
                copy.transform.localPosition = rootToLocal * (source.transform.position - templateOrigin);
                copy.transform.localRotation = rootToLocal * source.transform.rotation;
                // The new root has unit scale, so using the source's world scale as the local
                // scale keeps the same size.
                copy.transform.localScale = source.transform.lossyScale;
                MapHierarchy(source.transform, copy.transform, mapping);
            }
            foreach (KeyValuePair<GameObject, GameObject> pair in mapping)
            {
                bool state;
                // A broken template is hidden, so its pre-hide snapshot is used to make the copy
                // appear intact.
                pair.Value.SetActive(template.hidden && template.activeStates.TryGetValue(pair.Key, out state) ? state : pair.Key.activeSelf);
            }

            DoorScript classroom = template.script as DoorScript;
            Behaviour placed;
            Door instance;
            if (classroom != null)
            {
                // Door fields are reassigned through the mapping so they point at the clones
                // rather than the template; a referenced object outside the mapping gives null.
                DoorScript copy = Mapped(classroom, mapping);
                copy.inside = Mapped(classroom.inside, mapping);
                copy.outside = Mapped(classroom.outside, mapping);
                copy.barrier = Mapped(classroom.barrier, mapping);
                copy.trigger = Mapped(classroom.trigger, mapping);
                copy.invisibleBarrier = Mapped(classroom.invisibleBarrier, mapping);
                // A placed classroom door starts closed: silentOpens and lockTime are zero,
                // barriers and trigger are enabled, and the closed materials are applied.
                copy.silentOpens = 0;
                copy.lockTime = 0f;
                if (copy.barrier != null) copy.barrier.enabled = true;
                if (copy.invisibleBarrier != null) copy.invisibleBarrier.enabled = true;
                if (copy.trigger != null) copy.trigger.enabled = true;
                copy.inside.sharedMaterial = copy.closed;
                copy.outside.sharedMaterial = copy.closedOutside;
                Register(copy);
                placed = copy;
            }
            else
            {
                SwingingDoorScript source = (SwingingDoorScript)template.script;
                SwingingDoorScript copy = Mapped(source, mapping);
                copy.inside = Mapped(source.inside, mapping);
                copy.outside = Mapped(source.outside, mapping);
                copy.barrier = Mapped(source.barrier, mapping);
                copy.trigger = Mapped(source.trigger, mapping);
                GameObject mappedObstacle;
                // obstacle is a GameObject, so it is looked up in the mapping directly.
                copy.obstacle = source.obstacle != null && mapping.TryGetValue(source.obstacle, out mappedObstacle) ? mappedObstacle : null;
                if (copy.trigger != null) copy.trigger.enabled = true;
                copy.InitializeMinecraftPlaced();
                // Registering produces the same item id, so itemTemplates now points at this
                // placed copy.
                Register(copy);
                placed = copy;
            }

            // Register stores nothing when NewDoor rejects the copy, and the clone is discarded.
            if (!doors.TryGetValue(placed.GetInstanceID(), out instance))
            {
                Object.Destroy(root);
                return false;
            }
            instance.placedRoot = root;
            root.SetActive(true);
            return true;
        }
        catch
        {
            Object.Destroy(root);
            throw;
        }
    }

    /// <summary>
    /// Pairs source and clone objects by child index, stopping at the smaller child count.
    /// </summary>
    static void MapHierarchy(Transform source, Transform copy, Dictionary<GameObject, GameObject> mapping)
    {
        mapping[source.gameObject] = copy.gameObject;
        for (int i = 0; i < source.childCount && i < copy.childCount; i++)
            MapHierarchy(source.GetChild(i), copy.GetChild(i), mapping);
    }

    /// <summary>
    /// Returns the first component of the same type on the clone of the component's GameObject.
    /// </summary>
    static T Mapped<T>(T component, Dictionary<GameObject, GameObject> mapping) where T : Component
    {
        if (component == null)
            return null;
        GameObject copy;
        return mapping.TryGetValue(component.gameObject, out copy) ? copy.GetComponent<T>() : null;
    }

    void OnDestroy()
    {
        // Restores the scene doors before the placed copies are destroyed.
        ExitMode();
        foreach (Door door in doors.Values)
            if (door.placedRoot != null)
                Object.Destroy(door.placedRoot);
    }

    /// <summary>
    /// Floors each coordinate, so -0.5 falls into cell -1, not 0.
    /// </summary>
    static Vector3Int MobDoorCell(Vector3 point)
    {
        return new Vector3Int(Mathf.FloorToInt(point.x / MobDoorCellSize), Mathf.FloorToInt(point.y / MobDoorCellSize), Mathf.FloorToInt(point.z / MobDoorCellSize));
    }

    /// <summary>
    /// Uses the world hull of the trigger mesh when one exists, otherwise the door bounds, expanded
    /// slightly. Entries are never taken out of the grid; removed or hidden doors are filtered in
    /// TouchMob.
    /// </summary>
    void IndexMobDoor(Door door)
    {
        DoorScript classroom = door.script as DoorScript;
        MeshCollider trigger = classroom != null ? classroom.trigger : ((SwingingDoorScript)door.script).trigger;
        Bounds bounds = door.bounds;
        if (trigger != null && trigger.sharedMesh != null)
        {
            Bounds local = trigger.sharedMesh.bounds;
            bounds = new Bounds(trigger.transform.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                bounds.Encapsulate(trigger.transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
        }
        bounds.Expand(0.099999994f);
        mobDoorBounds[door] = bounds;
        mobDoorContacts[door] = new Dictionary<int, long>();
        Vector3Int first = MobDoorCell(bounds.min);
        Vector3Int last = MobDoorCell(bounds.max);
        for (int x = first.x; x <= last.x; x++)
            for (int y = first.y; y <= last.y; y++)
                for (int z = first.z; z <= last.z; z++)
                {
                    Vector3Int key = new Vector3Int(x, y, z);
                    List<Door> values;
                    if (!mobDoorGrid.TryGetValue(key, out values))
                    {
                        values = new List<Door>();
                        mobDoorGrid[key] = values;
                    }
                    values.Add(door);
                }
    }

    /// <summary>
    /// Expects the NPC's body box for this move. Works only while the integration manager reports
    /// its mode as on and the world as not paused, and uses the world tick as the clock.
    /// </summary>
    public void TouchMob(MinecraftNpcHealth npc, Bounds sweptBody)
    {
        if (!active || npc == null || !npc.IsAvailable)
            return;
        if (mobDoorManager == null)
            mobDoorManager = GetComponent<MinecraftIntegrationManager>();
        if (mobDoorManager == null || !mobDoorManager.isMinecraftMode || mobDoorManager.WorldPaused || mobDoorManager.minecraftController == null)
            return;

        long now = mobDoorManager.minecraftController.WorldTickCount;
        int npcId = npc.GetInstanceID();
        // The set removes doors that are listed in several overlapped cells.
        nearbyMobDoors.Clear();
        Vector3Int first = MobDoorCell(sweptBody.min);
        Vector3Int last = MobDoorCell(sweptBody.max);
        for (int x = first.x; x <= last.x; x++)
            for (int y = first.y; y <= last.y; y++)
                for (int z = first.z; z <= last.z; z++)
                {
                    List<Door> values;
                    if (!mobDoorGrid.TryGetValue(new Vector3Int(x, y, z), out values))
                        continue;
                    foreach (Door door in values)
                        nearbyMobDoors.Add(door);
                }
        foreach (Door door in nearbyMobDoors)
        {
            if (door.removed || door.hidden || door.script == null || !door.script.isActiveAndEnabled)
                continue;
            if (!mobDoorBounds[door].Intersects(sweptBody))
                continue;
            Dictionary<int, long> contacts = mobDoorContacts[door];
            long lastContact;
            // An entry is reported when the NPC had no contact on this tick or the one before:
            // last 10 and now 11 gives false, last 9 and now 11 gives true.
            bool reportEntry = !contacts.TryGetValue(npcId, out lastContact) || lastContact < now - 1;
            DoorScript classroom = door.script as DoorScript;
            // Contact is recorded only when the door accepts the NPC's opening.
            if (!(classroom != null ? classroom.OpenForNpc() : ((SwingingDoorScript)door.script).OpenForNpc(reportEntry)))
                continue;
            contacts[npcId] = now;
            // Prunes entries older than two ticks when the map grows past 64 entries or the tick
            // is a multiple of 100.
            if (contacts.Count > 64 || now % 100L == 0L)
            {
                expiredMobContacts.Clear();
                foreach (KeyValuePair<int, long> pair in contacts)
                    if (pair.Value < now - 2)
                        expiredMobContacts.Add(pair.Key);
                foreach (int npcKey in expiredMobContacts)
                    contacts.Remove(npcKey);
            }
        }
    }
}
