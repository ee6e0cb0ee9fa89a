/*
 * Each frame, it scans every registered NPC for a custom name, keeps a per-entity record of its
 * renderers, and switches those renderers between original and generated upside-down materials. It
 * also tints jeb_ sheep wool through property blocks. The generated materials live in a two-way
 * cache (original to copy and copy to original), which the flip, restore and static clone-cleanup
 * paths share. OnGUI draws name tags only for entities that LateUpdate is tracking. Leaving
 * Minecraft mode, disabling or destroying the component puts all originals back, and destroying it
 * also frees the copies. The very high execution order runs it after scripts with lower order
 * values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// Applies the custom-name effects of entities and draws their name tags.
/// An entity named exactly `Dinnerbone` or `Grumm` has its materials swapped
/// for generated copies using the `MinecraftNamedEntity` shader, which turns
/// the model upside down around its centre; a sheep named `jeb_` cycles its
/// wool through the dye colours.
[DefaultExecutionOrder(30000)]
public sealed class MinecraftEntityNames : MonoBehaviour
{
    /// <summary>
    /// Holds one record per tracked entity. Keys can become destroyed Unity objects that compare
    /// equal to null; the second loop in LateUpdate removes them.
    /// </summary>
    private readonly Dictionary<MinecraftNpcHealth, NamedVisual> named = new();
    private readonly Dictionary<Material, Material> flipped = new();
    /// <summary>
    /// The reverse map also lets FlipMaterial recognise a material that is already a copy, so a
    /// copy is never wrapped a second time.
    /// </summary>
    private readonly Dictionary<Material, Material> unflipped = new();
    /// <summary>
    /// This reused buffer collects the entries to drop, because the dictionary cannot be changed
    /// while it is being enumerated.
    /// </summary>
    private readonly List<MinecraftNpcHealth> remove = new();
    private MaterialPropertyBlock propertyBlock;
    private MinecraftIntegrationManager manager;
    private MinecraftPlayerController motor;
    private MinecraftInventory inventory;
    private MinecraftCombat combat;
    /// <summary>
    /// The ray search for the looked-at entity runs at most once per frame number, however many
    /// Repaint events OnGUI receives.
    /// </summary>
    private MinecraftNpcHealth picked;
    private int pickFrame = -1;
    private static Color[] sheepColors;

    /// <summary>
    /// One block is created lazily and shared. Each use fills it with GetPropertyBlock first, so
    /// values from one renderer do not leak onto another.
    /// </summary>
    private MaterialPropertyBlock properties => propertyBlock ??= new MaterialPropertyBlock();

    void Resolve()
    {
        // All four lookups run together, and only while manager is still null.
        if (manager == null)
        {
            manager = GetComponent<MinecraftIntegrationManager>();
            motor = GetComponent<MinecraftPlayerController>();
            inventory = GetComponent<MinecraftInventory>();
            combat = GetComponent<MinecraftCombat>();
        }
    }

    /// Puts the original materials back on a cloned object whose renderers
    /// still carry the generated upside-down copies.
    public static void ClearClonedRenderOverrides(GameObject clone)
    {
        MinecraftEntityNames owner = MinecraftIntegrationManager.Instance != null
            ? MinecraftIntegrationManager.Instance.GetComponent<MinecraftEntityNames>() : null;
        // The early return covers a missing manager and the case where no copy has ever been
        // generated.
        if (owner == null || owner.unflipped.Count == 0) return;
        foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
        {
            Material[] materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] != null && owner.unflipped.TryGetValue(materials[i], out Material original))
                { materials[i] = original; changed = true; }
            }
            if (changed) renderer.sharedMaterials = materials;
        }
    }

    // Uses a named name tag from the given slot on the entity the player is
    // looking at; the tag is consumed outside creative mode.
    public bool TryUse(int slot)
    {
        Resolve();
        // The slot is range-checked against the inventory before it is indexed.
        if (manager == null || !manager.isMinecraftMode || manager.InputBlocked || manager.isSpectator ||
            slot < 0 || slot >= inventory.slots.Length) return false;
        MinecraftItemStack stack = inventory.slots[slot];
        if (stack == null || stack.IsEmpty || stack.id != "minecraft:name_tag" ||
            stack.components == null || !stack.components.TryGetValue("minecraft:custom_name", out string text)) return false;
        // The reach is the base attack range, plus 2 in creative mode, and only the first target
        // found is named.
        List<MinecraftNpcHealth> targets = combat.FindTargets(
            manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay(),
            combat.BaseAttackRange + (manager.isCreative ? 2 : 0), 0f, 0f);
        if (targets.Count == 0) return false;
        MinecraftNpcHealth target = targets[0];
        if (!target.IsAvailable) return false;
        target.SetCustomName(MinecraftCommandDispatcher.TextComponent(text), false);
        target.PersistenceRequired = true;
        if (!manager.isCreative) inventory.Remove(slot, 1);
        motor.TriggerSwing();
        return true;
    }

    /// <summary>
    /// Returns the input unchanged when it is already a generated copy, or when the shader resource
    /// cannot be loaded, in which case the entity simply stays upright. Otherwise it returns the
    /// cached copy or builds a new one.
    /// </summary>
    Material FlipMaterial(Material original, bool sprite)
    {
        if (original == null) return null;
        if (unflipped.ContainsKey(original)) return original;
        if (flipped.TryGetValue(original, out Material cached)) return cached;
        Shader shader = Resources.Load<Shader>("MinecraftNamedEntity");
        if (shader == null) return original;

        Material result = new Material(shader)
        {
            name = original.name + " (name rotation)",
            mainTexture = original.mainTexture,
            renderQueue = original.renderQueue
        };
        // Only these three properties are carried over, each one only if the original has it:
        // _Color as a colour, _Overlay as a texture and _UseOverlay as a float.
        foreach ((string property, bool color) in new[] {("_Color", true), ("_Overlay", false), ("_UseOverlay", false)})
        {
            if (!original.HasProperty(property)) continue;
            if (color) result.SetColor(property, original.GetColor(property));
            else if (property == "_Overlay") result.SetTexture(property, original.GetTexture(property));
            else result.SetFloat(property, original.GetFloat(property));
        }
        // Render queues of 3000 and above, Unity's transparent range, are treated as blended and
        // get different blend factors with _ZWrite set to 0.
        bool blended = original.renderQueue >= 3000;
        result.SetFloat("_SrcBlend", blended ? 5 : 1);
        result.SetFloat("_DstBlend", blended ? 10 : 0);
        result.SetFloat("_ZWrite", blended ? 0 : 1);
        result.SetFloat("_VertexTint", sprite ? 1 : 0);
        // _EntityLight is set only when the original uses the Minecraft/Entity shader.
        result.SetFloat("_EntityLight", original.shader != null && original.shader.name == "Minecraft/Entity" ? 1 : 0);
        // Both directions are registered, so restore paths can map the copy back and later calls
        // reuse it.
        flipped[original] = result;
        unflipped[result] = original;
        return result;
    }

    /// <summary>
    /// The swap back uses the reverse cache, not the stored arrays; the renderer keys only say
    /// where to look. The record is then emptied so that a later Flip records again.
    /// </summary>
    void RestoreFlip(NamedVisual state)
    {
        foreach (KeyValuePair<Renderer, Material[]> entry in state.originals)
        {
            if (entry.Key == null) continue;
            Material[] materials = entry.Key.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] != null && unflipped.TryGetValue(materials[i], out Material original))
                { materials[i] = original; changed = true; }
            }
            if (changed) entry.Key.sharedMaterials = materials;
        }
        state.originals.Clear();
    }

    void Flip(NamedVisual state)
    {
        MinecraftNpcHealth health = state.health;
        float unitsPerBlock = motor.unitsPerBlock;
        Bounds bounds = health.BodyBounds;
        // The pivot sits at half of the body height plus a tenth of a block above the feet: a body
        // 1.3 units tall at 1 unit per block puts it 0.7 above the feet.
        Vector3 center = health.FeetPosition + Vector3.up * ((bounds.size.y + 0.1f * unitsPerBlock) / 2f);
        foreach (Renderer renderer in state.renderers)
        {
            // Particle, line and trail renderers keep their materials and get no pivot values.
            if (renderer == null || renderer is ParticleSystemRenderer || renderer is LineRenderer || renderer is TrailRenderer) continue;
            Material[] materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (material == null) continue;
                // The renderer is recorded the first time one of its materials is seen, so
                // RestoreFlip knows to visit it.
                if (!state.originals.ContainsKey(renderer)) state.originals[renderer] = materials;
                Material right = FlipMaterial(material, renderer is SpriteRenderer);
                if (material != right) { materials[i] = right; changed = true; }
            }
            if (changed) renderer.sharedMaterials = materials;
            // Sprites turn around their own facing, everything else around the
            // body's, flattened to the horizontal plane.
            Vector3 axis = renderer is SpriteRenderer ? renderer.transform.forward : health.transform.forward;
            axis.y = 0;
            // When the facing is almost vertical (horizontal length under 0.1), world forward is
            // used so that normalising does not divide by nearly zero.
            if (axis.sqrMagnitude < 0.01f) axis = Vector3.forward;
            axis.Normalize();
            // Reading the block first keeps values already set on it, such as the wool _Color.
            // Rewriting it every frame keeps the pivot following the entity.
            renderer.GetPropertyBlock(properties);
            properties.SetVector("_NameCenter", new Vector4(center.x, center.y, center.z, 1f));
            properties.SetVector("_NameAxis", new Vector4(axis.x, axis.y, axis.z, 0));
            renderer.SetPropertyBlock(properties);
        }
    }

    // The sixteen-step jeb_ palette: every 25 ticks picks the next dye colour
    // and fades into the one after it across the step.
    static Color SheepColor(float ticks)
    {
        if (sheepColors == null)
        {
            sheepColors = new Color[16];
            for (int i = 0; i < 16; i++)
            {
                Color foundation = MinecraftBanner.DyeColor(MinecraftCompanionData.Dyes[i]);
                // Palette entry 0 is fixed at (230, 230, 230). The others are dye colours scaled
                // to 75%.
                sheepColors[i] = i == 0 ? new Color32(230, 230, 230, 255)
                    : new Color32((byte)Mathf.FloorToInt(foundation.r * 255f * 0.75f),
                                  (byte)Mathf.FloorToInt(foundation.g * 255f * 0.75f),
                                  (byte)Mathf.FloorToInt(foundation.b * 255f * 0.75f), 255);
            }
        }
        // Example: ticks = 60 gives step 2 and fade 0.4, a blend 40% of the way from entry 2 to
        // entry 3. The modulo wraps the cycle every 400 ticks.
        int step = Mathf.FloorToInt(ticks / 25f);
        Color first = sheepColors[step % 16];
        Color second = sheepColors[(step + 1) % 16];
        float fade = ticks / 25f - step;
        return new Color32((byte)Mathf.FloorToInt(Mathf.Lerp(first.r, second.r, fade) * 255f),
                           (byte)Mathf.FloorToInt(Mathf.Lerp(first.g, second.g, fade) * 255f),
                           (byte)Mathf.FloorToInt(Mathf.Lerp(first.b, second.b, fade) * 255f), 255);
    }

    // A sheep named jeb_ gets its wool tinted through `_Color`; once the name
    // no longer applies the recorded colours are put back.
    void Wool(NamedVisual state)
    {
        // For any entity that is not a sheep named jeb_, the code only undoes a tint it applied
        // earlier.
        if (state.health.EntityId != "minecraft:sheep" || state.health.CustomName != "jeb_")
        {
            if (state.woolColors.Count == 0) return;
            // Where the sheep has an actor, its current fleece colour is used.
            MinecraftEntityWorld supervisor = GetComponent<MinecraftEntityWorld>();
            MinecraftEntityWorld.Actor sheep = supervisor != null ? supervisor.FindActor(state.health) : null;
            foreach (KeyValuePair<Renderer, Color> original in state.woolColors)
            {
                if (original.Key == null) continue;
                original.Key.GetPropertyBlock(properties);
                properties.SetColor("_Color", sheep != null ? MinecraftEntityPose.SheepFleeceTint(sheep.SheepColor) : original.Value);
                original.Key.SetPropertyBlock(properties);
            }
            state.woolColors.Clear();
            return;
        }
        MinecraftEntityWorld world = GetComponent<MinecraftEntityWorld>();
        MinecraftEntityWorld.Actor actor = world != null ? world.FindActor(state.health) : null;
        // The actor's previous tick plus RenderAlpha interpolates between ticks. Without an actor,
        // the world tick count is used instead.
        float age = actor != null ? actor.age - 1 + motor.RenderAlpha : motor.WorldTickCount + motor.RenderAlpha;
        // While HurtTicks is above zero, a fixed red tint replaces the cycle.
        Color wool = state.health.HurtTicks > 0 ? new Color(1f, 0.35f, 0.35f)
            : SheepColor(Mathf.Max(0, age) + (state.health.GetInstanceID() & 15) * 25f);
        foreach (Renderer renderer in state.renderers)
        {
            // Only renderers whose shared material name contains sheep_wool are tinted.
            if (renderer == null || renderer.sharedMaterial == null || !renderer.sharedMaterial.name.Contains("sheep_wool")) continue;
            renderer.GetPropertyBlock(properties);
            // The colour from before the tint is recorded once, or white if the block had none, so
            // that it can be restored later.
            if (!state.woolColors.ContainsKey(renderer)) state.woolColors[renderer] = properties.HasColor("_Color") ? properties.GetColor("_Color") : Color.white;
            properties.SetColor("_Color", wool);
            renderer.SetPropertyBlock(properties);
        }
    }

    // Tracks every available entity with a custom name; the names `Dinnerbone`
    // and `Grumm` are matched exactly.
    void LateUpdate()
    {
        Resolve();
        // Outside Minecraft mode, every change is undone and tracking stops.
        if (manager == null || !manager.isMinecraftMode) { RestoreAll(); return; }
        foreach (MinecraftNpcHealth npc in MinecraftNpcHealth.All)
        {
            if (npc == null || npc.CustomName == null || !npc.IsAvailable) continue;
            if (!named.TryGetValue(npc, out NamedVisual state))
            { state = new NamedVisual { health = npc }; named[npc] = state; }
            // Renderers are re-collected every half second of unscaled time, so child renderers
            // added later are picked up without a hierarchy search every frame.
            if (state.renderers == null || Time.unscaledTime >= state.refresh)
            {
                state.renderers = npc.GetComponentsInChildren<Renderer>(true);
                state.refresh = Time.unscaledTime + 0.5f;
            }
            // The comparison is ordinal and case-sensitive.
            if (npc.CustomName == "Dinnerbone" || npc.CustomName == "Grumm") Flip(state);
            else RestoreFlip(state);
            // Wool runs for every named entity, because it also handles restoring a sheep whose
            // name has changed.
            Wool(state);
        }

        remove.Clear();
        foreach (KeyValuePair<MinecraftNpcHealth, NamedVisual> entry in named)
        {
            // Wool is skipped when the entity has been destroyed, because it reads properties of
            // the entity.
            if (entry.Key == null || entry.Key.CustomName == null || !entry.Key.IsAvailable)
            { RestoreFlip(entry.Value); if (entry.Key != null) Wool(entry.Value); remove.Add(entry.Key); }
        }
        foreach (MinecraftNpcHealth health in remove) named.Remove(health);
    }

    // Draws the tag of each tracked entity whose name is always visible or
    // that the player is looking at, unless it is invisible or mounted, up to
    // 64 blocks away.
    void OnGUI()
    {
        Resolve();
        // Drawing happens only on Repaint events, so layout and input events do nothing.
        if (manager == null || !manager.isMinecraftMode || manager.WorldPaused || manager.minecraftCamera == null || Event.current.type != EventType.Repaint) return;
        Camera camera = manager.minecraftCamera.GetComponent<Camera>();
        if (camera == null) return;
        if (pickFrame != Time.frameCount)
        {
            pickFrame = Time.frameCount;
            List<MinecraftNpcHealth> targets = combat.FindTargets(
                manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay(),
                combat.BaseAttackRange + (manager.isCreative ? 2 : 0), 0f, 0f);
            picked = targets.Count > 0 ? targets[0] : null;
        }
        foreach (KeyValuePair<MinecraftNpcHealth, NamedVisual> entry in named)
        {
            MinecraftNpcHealth health = entry.Key;
            if (health == null || !health.IsAvailable || string.IsNullOrEmpty(health.CustomName)) continue;
            // A tag whose name is not set as always visible shows only on the entity currently
            // picked by the ray.
            if (!health.CustomNameVisible && health != picked) continue;
            // A non-negative invisibility amplifier hides the tag, and so does being mounted.
            if (health.Amplifier("invisibility") >= 0 || health.IsMounted) continue;
            float unitsPerBlock = motor.unitsPerBlock;
            // Camera distance is converted to blocks, and the cut-off is 64.
            if (Vector3.Distance(camera.transform.position, health.FeetPosition) / unitsPerBlock >= 64f) continue;
            // The tag is anchored half a block above the top of the body.
            Vector3 center = health.FeetPosition + Vector3.up * (health.BodyBounds.size.y + 0.5f * unitsPerBlock);
            Vector3 point = camera.WorldToScreenPoint(center);
            // Points behind the camera have a non-positive depth and are skipped.
            if (point.z <= 0) continue;
            // Converts 0.025 blocks at the point's depth into pixels. At 1 unit per block, a
            // 1080-pixel screen, a 70° field of view and depth 5, this gives 0.025 × 1080 / (2 ×
            // 0.700 × 5) ≈ 3.86.
            float scale = 0.025f * unitsPerBlock * Screen.height / (2f * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad / 2f) * point.z);
            // The text is centred on the point, and y is flipped because GUI coordinates run
            // downward from the top, unlike screen coordinates.
            float width = MinecraftGuiFont.Width(health.CustomName, scale), x = point.x - width / 2f, y = Screen.height - point.y - 9f * scale;
            Color previous = GUI.color; GUI.color = new Color(0, 0, 0, 0.25f);
            // The backdrop is 25% black, padded by one scale unit on each side and 10 units tall.
            // GUI.color is put back afterwards.
            GUI.DrawTexture(new Rect(x - scale, y - scale, width + 2f * scale, 10f * scale), Texture2D.whiteTexture); GUI.color = previous;
            MinecraftGuiFont.Draw(health.CustomName, x, y, scale, Color.white, false);
        }
    }

    /// <summary>
    /// Here wool gets back the exact recorded colours, not the actor's fleece colour as in Wool.
    /// </summary>
    void RestoreAll()
    {
        foreach (NamedVisual state in named.Values)
        {
            RestoreFlip(state);
            foreach (KeyValuePair<Renderer, Color> original in state.woolColors)
            {
                if (original.Key == null) continue;
                original.Key.GetPropertyBlock(properties);
                properties.SetColor("_Color", original.Value);
                original.Key.SetPropertyBlock(properties);
            }
        }
        named.Clear();
    }

    // Disabling restores every tracked entity; destroying also destroys the
    // generated material copies.
    void OnDisable() => RestoreAll();

    /// <summary>
    /// Renderers are restored before the copies are destroyed, so none are left pointing at
    /// destroyed materials.
    /// </summary>
    void OnDestroy()
    {
        RestoreAll();
        foreach (Material copy in flipped.Values) if (copy != null) Destroy(copy);
        flipped.Clear();
        unflipped.Clear();
    }

    private sealed class NamedVisual
    {
        public MinecraftNpcHealth health;
        public Renderer[] renderers;
        /// <summary>
        /// Holds the unscaled time at which the renderer list is next re-collected.
        /// </summary>
        public float refresh;
        public readonly Dictionary<Renderer, Material[]> originals = new();
        public readonly Dictionary<Renderer, Color> woolColors = new();
    }
}

/// Destroys the material and meshes generated for a boss pose together with
/// the object that holds them.
public sealed class MinecraftBossPoseResources : MonoBehaviour
{
    public Material material;
    public List<Mesh> meshes;

    /// <summary>
    /// Materials and meshes created at runtime are not freed when their GameObject is destroyed, so
    /// they are destroyed here explicitly.
    /// </summary>
    void OnDestroy()
    {
        if (material != null) Destroy(material);
        if (meshes != null) foreach (Mesh mesh in meshes) if (mesh != null) Destroy(mesh);
    }
}
