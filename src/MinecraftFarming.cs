/*
 * Handles farmland and crop blocks in the block world: hoe, seed and bone meal use by the player,
 * plus periodic support checks and random growth. Resolve finds sibling components and subscribes
 * once to the world's change event. Each change re-tracks the cell and marks it and its six face
 * neighbours dirty. Tick first rechecks dirty cells, then samples random cells in every 16-cell
 * section holding farmland or crops. Sampled farmland is hydrated and sampled crops go through
 * Grow, which bone meal also calls directly; mature stems spawn fruit through Fruit.
 */
using System;
using System.Collections.Generic;
using SchoolMinecraft;
using UnityEngine;

// Farmland and crop/stem behavior: tilling, planting, bone meal, random growth ticks and support checks.
public sealed class MinecraftFarming : MonoBehaviour
{
    /// <summary>
    /// Maps a held item id to the block id planted. TryUse looks up the item here and passes the
    /// value to world.Place.
    /// </summary>
    static readonly Dictionary<string, string> seeds = new Dictionary<string, string>
    {
        {"minecraft:wheat_seeds","minecraft:wheat"}, {"minecraft:beetroot_seeds","minecraft:beetroots"},
        {"minecraft:carrot","minecraft:carrots"}, {"minecraft:potato","minecraft:potatoes"},
        {"minecraft:melon_seeds","minecraft:melon_stem"}, {"minecraft:pumpkin_seeds","minecraft:pumpkin_stem"},
        {"minecraft:torchflower_seeds","minecraft:torchflower_crop"}, {"minecraft:pitcher_pod","minecraft:pitcher_crop"}
    };
    /// <summary>
    /// Fruit relies on this order when mapping a direction to facing: back is north, forward is
    /// south, left is west and right is east.
    /// </summary>
    static readonly Vector3Int[] horizontal = {Vector3Int.back, Vector3Int.forward, Vector3Int.left, Vector3Int.right};
    MinecraftIntegrationManager manager;
    MinecraftBlockWorld world;
    MinecraftPlayerController motor;
    MinecraftInventory inventory;
    MinecraftFluids fluids;
    bool subscribed;

    // World-state tracking per 16^3 section.
    readonly HashSet<Vector3Int> tracked = new HashSet<Vector3Int>();
    /// <summary>
    /// Cells to recheck for support on the next Tick. Changed fills this set and Tick drains it.
    /// </summary>
    readonly HashSet<Vector3Int> dirty = new HashSet<Vector3Int>();
    /// <summary>
    /// Count of tracked cells per section key. The key is removed at zero, so Tick samples only
    /// sections that still hold farmland or crops.
    /// </summary>
    readonly Dictionary<Vector3Int, int> sections = new Dictionary<Vector3Int, int>();
    /// <summary>
    /// Reused snapshot buffers. Replace and Set can raise Changed while Tick is iterating, and
    /// changing dirty or sections inside a foreach over them would throw.
    /// </summary>
    readonly List<Vector3Int> work = new List<Vector3Int>(), sectionWork = new List<Vector3Int>();

    void Awake() { Resolve(); }
    /// <summary>
    /// Awake, TryUse and Tick all call this, so components added later are still picked up. The
    /// first subscription also tracks every already placed block, so sections starts populated.
    /// </summary>
    void Resolve()
    {
        if (manager == null) manager = GetComponent<MinecraftIntegrationManager>();
        if (world == null) world = GetComponent<MinecraftBlockWorld>();
        if (motor == null) motor = GetComponent<MinecraftPlayerController>();
        if (inventory == null) inventory = GetComponent<MinecraftInventory>();
        if (fluids == null) fluids = GetComponent<MinecraftFluids>();
        if (!subscribed && world != null)
        {
            subscribed = true;
            world.Changed += Changed;
            foreach (var block in world.PlacedBlocks) Track(block.cell);
        }
    }
    void OnDestroy() { if (subscribed && world != null) world.Changed -= Changed; }

    /// <summary>
    /// Stems count as crops, including attached stems, so they are tracked, support-checked and
    /// random-ticked.
    /// </summary>
    static bool Crop(string id) { return id == "minecraft:wheat" || id == "minecraft:carrots" || id == "minecraft:potatoes" || id == "minecraft:beetroots" || id == "minecraft:torchflower_crop" || id == "minecraft:pitcher_crop" || Stem(id); }
    static bool Stem(string id) { return id == "minecraft:melon_stem" || id == "minecraft:pumpkin_stem" || id == "minecraft:attached_melon_stem" || id == "minecraft:attached_pumpkin_stem"; }
    /// <summary>
    /// A missing key or a non-integer value reads as 0, so a crop without age state counts as age 0
    /// and farmland without moisture counts as dry.
    /// </summary>
    static int Value(MinecraftPlacedBlock block, string key) { string value; int number; return block.state.TryGetValue(key, out value) && int.TryParse(value, out number) ? number : 0; }
    static bool Upper(Dictionary<string,string> state) { string half; return state != null && state.TryGetValue("half", out half) && half == "upper"; }
    /// <summary>
    /// Floors the division so negative coordinates land in the right section. For x = -1, -1/16 =
    /// -0.0625 floors to -1, where integer division would give 0.
    /// </summary>
    static Vector3Int Section(Vector3Int p) { return new Vector3Int(Mathf.FloorToInt(p.x/16f),Mathf.FloorToInt(p.y/16f),Mathf.FloorToInt(p.z/16f)); }
    /// <summary>
    /// Counts change only when membership changes, so repeated events for one cell never double
    /// count. Example: a section holding two crops has count 2; removing one leaves 1, and removing
    /// the last deletes the key.
    /// </summary>
    void Track(Vector3Int cell)
    {
        var id = world.BlockAt(cell)?.blockId; var now = id == "minecraft:farmland" || Crop(id);
        var old = tracked.Contains(cell); if (now == old) return;
        var s = Section(cell); int count; sections.TryGetValue(s, out count);
        if (now) { tracked.Add(cell); sections[s] = count+1; } else { tracked.Remove(cell); if (count <= 1) sections.Remove(s); else sections[s] = count-1; }
    }
    /// <summary>
    /// The face neighbours are marked as well because a change here can remove a crop's soil or
    /// bury farmland.
    /// </summary>
    void Changed(Vector3Int cell) { Track(cell); dirty.Add(cell); dirty.Add(cell + Vector3Int.up); dirty.Add(cell + Vector3Int.down); foreach (var d in horizontal) dirty.Add(cell + d); }

    // MARK: Seeds and hoes.
    public bool TryUse(int slot)
    {
        Resolve();
        // Returning false means this use was not handled here. Returning true means it was
        // consumed.
        if (manager == null || !manager.isMinecraftMode || manager.ActionInputBlocked || manager.isSpectator) return false;
        var held = inventory.GetSlot(slot); if (held == null || held.IsEmpty) return false;
        // Any item id ending in "_hoe" counts as a hoe.
        var hoe = held.id.EndsWith("_hoe", StringComparison.Ordinal); var seed = seeds.TryGetValue(held.id, out var result);
        if (!hoe && !seed && held.id != "minecraft:bone_meal") return false;
        var target = world.FindTarget(); if (target?.placed == null) return false;
        if (hoe)
        {
            // In adventure mode a hoe use is consumed without tilling.
            if (manager.isAdventure) return true;
            var source = target.placed.blockId; string till = null;
            // Rooted dirt becomes dirt from any face. Other tilling needs a face that is not the
            // bottom (normal.y >= -0.5) and an empty cell above; tagged blocks then become
            // farmland and coarse dirt becomes dirt.
            if (source == "minecraft:rooted_dirt") till = "minecraft:dirt";
            else if (target.normal.y >= -0.5f && Air(world, target.placed.cell + Vector3Int.up)) { if (MinecraftBlockCatalog.HasTag(source, "turns_into_farmland")) till = "minecraft:farmland"; else if (source == "minecraft:coarse_dirt") till = "minecraft:dirt"; }
            if (till == null) return false;
            // The cell is saved first because Replace removes the targeted block.
            var placedCell = target.placed.cell;
            // A failed replacement still counts as handled.
            if (!Replace(target.placed, till)) return true;
            // The roots spawn 0.25 units out from the hit face, which is 0.1 of a 2.5-unit cell.
            if (source == "minecraft:rooted_dirt" && MinecraftCommandRules.GetBool("block_drops")) MinecraftDroppedItem.SpawnAt(inventory, new MinecraftItemStack("hanging_roots",1), target.point + target.normal*0.1f*2.5f, 10);
            if (!manager.isCreative) inventory.DamageSlot(slot,1);
            motor.TriggerSwing();
            MinecraftAudio.PlayAt("item.hoe.till", target.point);
            MinecraftSculk.Emit(10, MinecraftBlockWorld.CellOrigin(placedCell), true, false, null, false);
            return true;
        }
        // Bone meal on a non-crop falls through and returns false at the seed check below.
        if (held.id == "minecraft:bone_meal" && Crop(target.placed.blockId))
        {
            if (manager.isAdventure || !Bonemeal(target.placed)) return false;
            if (!manager.isCreative) inventory.Remove(slot,1);
            motor.TriggerSwing(); MinecraftAudio.PlayAt("item.bone_meal.use", target.point);
            // The 15 particles are scattered randomly across a 2.5-unit cube from the block's
            // position.
            for (int i=0;i<15;i++) MinecraftVisualEffects.SourceParticle("happy_villager", target.placed.transform.position + new Vector3(UnityEngine.Random.value,UnityEngine.Random.value,UnityEngine.Random.value)*2.5f);
            return true;
        }
        if (!seed || manager.isAdventure) return false;
        // Seeds need the top face (normal.y >= 0.5) of a block tagged supports_crops.
        if (target.normal.y < 0.5f || !MinecraftBlockCatalog.HasTag(target.placed.blockId, "supports_crops")) return false;
        var cell = target.placed.cell + Vector3Int.up; if (!Air(world,cell)) return false;
        // The item is removed and effects play only when placement succeeds.
        if (world.Place(cell,result,null)) { if (!manager.isCreative) inventory.Remove(slot,1); motor.TriggerSwing(); MinecraftAudio.PlayAt("item.crop.plant", MinecraftBlockWorld.CellOrigin(cell)); MinecraftSculk.Emit(13, MinecraftBlockWorld.CellOrigin(cell), true, false, null, false); } else return false;
        return true;
    }
    static bool Air(MinecraftBlockWorld world, Vector3Int cell)
    {
        // The fluid check is skipped when the component is missing, because null == false is
        // false.
        if (world.BlockAt(cell) != null || (world.GetComponent<MinecraftFluids>()?.At(cell).Empty == false)) return false;
        return NativeClear(world, cell);
    }
    /// <summary>
    /// One cell is 2.5 world units. The box is just under a cell (0.499 half-extent), so colliders
    /// that only touch a face are not counted. Colliders of the player, NPCs and placed blocks are
    /// ignored, and any other collider blocks the cell.
    /// </summary>
    static bool NativeClear(MinecraftBlockWorld world, Vector3Int cell)
    {
        float pixel = 2.5f;
        var player = world.GetComponent<MinecraftPlayerController>();
        // For cell (1,0,0) the box centre is (3.75, 1.25, 1.25).
        foreach (var collider in Physics.OverlapBox((cell + Vector3.one * 0.5f) * pixel, Vector3.one * 0.499f * pixel,Quaternion.identity,~0,QueryTriggerInteraction.Ignore))
            if (!player.IsSelf(collider) && collider.GetComponentInParent<MinecraftNpcHealth>() == null && collider.GetComponentInParent<MinecraftPlacedBlock>() == null) return false;
        return true;
    }
    /// <summary>
    /// Non-crop ids always survive. An upper pitcher half survives only above a lower pitcher half
    /// of age 3 or more.
    /// </summary>
    public static bool CanSurvive(MinecraftBlockWorld world, Vector3Int cell, string id, Dictionary<string,string> state)
    {
        if (!Crop(id)) return true;
        if (id == "minecraft:pitcher_crop" && Upper(state))
        {
            var lowerPlant = world.BlockAt(cell + Vector3Int.down);
            return lowerPlant != null && lowerPlant.blockId == id && !Upper(lowerPlant.state) && Value(lowerPlant, "age") >= 3;
        }
        // Non-stem crops need brightness 8. If the farming component is missing, the lifted null
        // comparison is false and the light check is skipped.
        if (!Stem(id) && world.GetComponent<MinecraftFarming>()?.Brightness(cell) < 8) return false;
        // Only NativeClear is used, not Air, because the crop itself is a placed block in this
        // cell.
        var soil = world.BlockAt(cell + Vector3Int.down); return soil != null && MinecraftBlockCatalog.HasTag(soil.blockId, "supports_crops") && NativeClear(world, cell);
    }

    /// <summary>
    /// Removes the block and places the new id at the same cell. Returns only the placement result.
    /// </summary>
    bool Replace(MinecraftPlacedBlock block, string id, Dictionary<string,string> state = null)
    {
        if (block == null) return false; var cell = block.cell; world.RemoveForPriming(block,false,true); return world.PlaceFromFalling(cell,id,state);
    }

    // MARK: Section-local random ticks.
    public void Tick()
    {
        // A paused world skips both the support checks and the random ticks.
        Resolve(); if (manager == null || !manager.isMinecraftMode || manager.WorldPaused) return;
        // The dirty set is snapshotted and cleared first, so cells dirtied by replacements during
        // the checks wait for the next Tick.
        work.Clear(); work.AddRange(dirty); dirty.Clear();
        foreach (var cell in work) CheckSupport(cell);
        // A speed of zero or less disables growth and hydration, but the support checks above have
        // already run.
        var speed = MinecraftCommandRules.GetInt("random_tick_speed"); if (speed <= 0 || sections.Count == 0) return;
        sectionWork.Clear(); sectionWork.AddRange(sections.Keys);
        foreach (var section in sectionWork) for (int i=0;i<speed;i++)
        {
            // Example: section (-1,0,2) has origin (-16,0,32), and the sample falls inside its
            // 16x16x16 cube.
            var cell = section*16 + new Vector3Int(UnityEngine.Random.Range(0,16),UnityEngine.Random.Range(0,16),UnityEngine.Random.Range(0,16));
            var block = world.BlockAt(cell); if (block == null) continue;
            // Samples that hit air or other blocks are wasted, so each section gets exactly speed
            // samples however many tracked blocks it holds.
            if (block.blockId == "minecraft:farmland") Hydrate(block);
            else if (Crop(block.blockId)) Grow(block,false);
        }
    }
    /// <summary>
    /// Farmland under a solid block reverts to dirt unless that block is tagged maintains_farmland.
    /// Crops that cannot survive drop as items.
    /// </summary>
    void CheckSupport(Vector3Int cell)
    {
        var block = world.BlockAt(cell); if (block == null) return;
        if (block.blockId == "minecraft:farmland")
        {
            var above = world.BlockAt(cell+Vector3Int.up); if (above != null && MinecraftFluids.IsSourceSolid(above.blockId,above.state) && !MinecraftBlockCatalog.HasTag(above.blockId,"maintains_farmland")) Replace(block,"minecraft:dirt");
        }
        else if (Crop(block.blockId))
        {
            if (!CanSurvive(world,cell,block.blockId,block.state)) { DropCrop(block); return; }
            // A lower pitcher half of age 3 or more needs its matching upper half above it, or it
            // drops.
            if (block.blockId == "minecraft:pitcher_crop" && !Upper(block.state) && Value(block,"age") >= 3)
            {
                var upper = world.BlockAt(cell+Vector3Int.up); if (upper == null || upper.blockId != block.blockId || !Upper(upper.state)) DropCrop(block);
            }
            // An attached stem whose fruit in the facing direction is gone reverts to a stem of
            // age 7. The facing defaults to north when missing.
            if (block.blockId.StartsWith("minecraft:attached_", StringComparison.Ordinal))
            {
                var fruit = block.blockId.Contains("melon") ? "minecraft:melon" : "minecraft:pumpkin";
                var facing = MinecraftContainers.Direction(MinecraftContainers.State(block,"facing","north"));
                if (world.BlockAt(cell + facing)?.blockId != fruit) Replace(block, fruit + "_stem", new Dictionary<string,string>{{"age","7"}});
            }
        }
    }
    /// <summary>
    /// Drops are computed before removal while the block's state is still available, using an empty
    /// stack as the tool. They spawn at the block centre, half a cell (1.25 units) in.
    /// </summary>
    void DropCrop(MinecraftPlacedBlock block)
    {
        var drops = MinecraftBlockCatalog.GetDrops(block.blockId,new MinecraftItemStack(),block.state); var point = block.transform.position + Vector3.one*0.5f*2.5f;
        world.RemoveForPriming(block,false,true);
        if (MinecraftCommandRules.GetBool("block_drops")) foreach (var stack in drops) MinecraftDroppedItem.SpawnAt(inventory,stack,point,10);
    }
    /// <summary>
    /// Water anywhere in a 9x9 area, at the farmland's level or one above, sets moisture to 7. Dry
    /// ticks lower moisture by one. Dry farmland already at 0 reverts to dirt unless the block
    /// above is tagged maintains_farmland; an empty cell above reads as "air".
    /// </summary>
    void Hydrate(MinecraftPlacedBlock block)
    {
        const int radius = 4;
        bool hydrated = false; var cell = block.cell;
        // The outer two loops stop once water is found, though the inner loop finishes its row.
        for (int x=-radius;x<=radius && !hydrated;x++) for (int y=0;y<=1 && !hydrated;y++) for (int z=-radius;z<=radius;z++)
            if (fluids?.At(cell + new Vector3Int(x,y,z)).kind == "minecraft:water") hydrated = true;
        var moisture = Value(block,"moisture");
        if (hydrated && moisture < 7) Set(block,"moisture",7);
        else if (!hydrated && moisture > 0) Set(block,"moisture",moisture-1);
        else if (!hydrated && moisture == 0 && !MinecraftBlockCatalog.HasTag(world.BlockAt(cell+Vector3Int.up)?.blockId ?? "air","maintains_farmland")) Replace(block,"minecraft:dirt");
    }
    /// <summary>
    /// The state dictionary is copied, so block.state is not changed in place.
    /// </summary>
    void Set(MinecraftPlacedBlock block, string key, int n) { var state = new Dictionary<string,string>(block.state); state[key]=n.ToString(); world.UpdatePlacedState(block,state,true); }
    /// <summary>
    /// Beetroots max at 3, torchflower at 2, pitcher at 4, and every other crop, stems included, at
    /// 7.
    /// </summary>
    int MaxAge(string id) { return id=="minecraft:beetroots"?3:id=="minecraft:torchflower_crop"?2:id=="minecraft:pitcher_crop"?4:7; }
    bool Bonemeal(MinecraftPlacedBlock block)
    {
        // Bone meal on an upper pitcher half acts on the lower half.
        if (block.blockId=="minecraft:pitcher_crop" && Upper(block.state)) block = world.BlockAt(block.cell+Vector3Int.down);
        if (block==null || block.blockId.StartsWith("minecraft:attached_", StringComparison.Ordinal) || Value(block,"age")>=MaxAge(block.blockId)) return false; return Grow(block,true);
    }
    /// <summary>
    /// With meal set, the light and chance checks for random ticks are skipped.
    /// </summary>
    bool Grow(MinecraftPlacedBlock block, bool meal)
    {
        if (block.blockId.StartsWith("minecraft:attached_", StringComparison.Ordinal) || (block.blockId=="minecraft:pitcher_crop" && Upper(block.state))) return false;
        // Stems at age 7 are not rejected here because a mature stem tries to grow fruit instead.
        int age = Value(block,"age"), max = MaxAge(block.blockId); bool stem = Stem(block.blockId); if (!stem && age >= max) return false;
        if (!meal)
        {
            // Beetroots and torchflowers skip one in three random ticks.
            if (block.blockId=="minecraft:beetroots" || block.blockId=="minecraft:torchflower_crop") { if (UnityEngine.Random.Range(0,3)==0) return false; }
            if (Brightness(block.cell) < (block.blockId=="minecraft:pitcher_crop"?8:9)) return false;
            // The chance is 1 in floor(25/speed)+1. For speed 1 that is 1 in 26; for speed 10,
            // floor(2.5) = 2 gives 1 in 3.
            if (UnityEngine.Random.Range(0,Mathf.FloorToInt(25f/GrowthSpeed(block))+1)!=0) return false;
        }
        // Range(2,6) yields 2 to 5. For beetroots, dividing by 3 gives 0, 1, 1 or 1, so a bone
        // meal can add nothing yet still return true.
        int amount = meal ? ((block.blockId=="minecraft:pitcher_crop" || block.blockId=="minecraft:torchflower_crop") ? 1 : block.blockId=="minecraft:beetroots" ? UnityEngine.Random.Range(2,6)/3 : UnityEngine.Random.Range(2,6)) : 1;
        // The pitcher's light check applies to bone meal as well.
        if (block.blockId=="minecraft:pitcher_crop" && Brightness(block.cell) < 8) return false;
        // The new age is capped at the crop's maximum.
        if (stem && age >= 7) return Fruit(block); int newAge=Mathf.Min(max,age+amount);
        // A grown pitcher needs the cell above to be free or already its upper half.
        if (block.blockId=="minecraft:pitcher_crop" && newAge>=3 && !Air(world,block.cell+Vector3Int.up))
        { var top=world.BlockAt(block.cell+Vector3Int.up); if (top?.blockId!=block.blockId) return false; }
        // Torchflower turns into the flower once fully grown.
        if (block.blockId=="minecraft:torchflower_crop" && newAge==2) return Replace(block,"minecraft:torchflower");
        // The age is written before any upper half is touched.
        Set(block,"age",newAge);
        if (block.blockId=="minecraft:pitcher_crop" && newAge>=3)
        {
            // Pitcher bottom and top share age.
            var top=world.BlockAt(block.cell+Vector3Int.up);
            var upperState=new Dictionary<string,string>{{"age",newAge.ToString()},{"half","upper"}};
            // The upper half is placed, or updated if present, with the same age and half=upper.
            if (top==null) world.PlaceFromFalling(block.cell+Vector3Int.up,block.blockId,upperState); else world.UpdatePlacedState(top,upperState,true);
        }
        // A stem brought to age 7 by bone meal gets an immediate ordinary growth attempt, still
        // subject to the light and chance checks.
        if (meal && stem && newAge==7) Grow(block,false); return true;
    }
    /// <summary>
    /// Tries one random horizontal direction. It fails unless that cell is Air, the block below has
    /// the fruit's soil tag and the fruit is placed.
    /// </summary>
    bool Fruit(MinecraftPlacedBlock stem)
    {
        var direction = horizontal[UnityEngine.Random.Range(0,horizontal.Length)]; var cell = stem.cell + direction;
        var fruit = stem.blockId.Contains("melon") ? "minecraft:melon" : "minecraft:pumpkin";
        var soilTag = fruit == "minecraft:melon" ? "supports_melon_stem_fruit" : "supports_pumpkin_stem_fruit";
        var soil = world.BlockAt(cell+Vector3Int.down);
        if (!Air(world,cell) || soil == null || !MinecraftBlockCatalog.HasTag(soil.blockId,soilTag) || !world.PlaceFromFalling(cell,fruit)) return false;
        string facing = direction==Vector3Int.back?"north":direction==Vector3Int.forward?"south":direction==Vector3Int.left?"west":"east";
        // Substring(10) strips the 10-character "minecraft:" prefix, so "minecraft:melon" becomes
        // "minecraft:attached_melon_stem".
        Replace(stem,"minecraft:attached_" + fruit.Substring(10) + "_stem",new Dictionary<string,string>{{"facing",facing}}); return true;
    }
    /// <summary>
    /// Starts at 1 and adds each of the nine soil cells below: 3 for a tagged cell with moisture, 1
    /// for a dry tagged cell, and a quarter of that off-centre. Nine moist cells give 1 + 3 + 8 *
    /// 0.75 = 10.
    /// </summary>
    float GrowthSpeed(MinecraftPlacedBlock crop)
    {
        float speed=1f;
        for (int x=-1;x<=1;x++) for (int z=-1;z<=1;z++)
        {
            var soil = world.BlockAt(crop.cell + new Vector3Int(x,-1,z));
            float contribution = soil != null && MinecraftBlockCatalog.HasTag(soil.blockId,"grows_crops") ? (Value(soil,"moisture")>0 ? 3f : 1f) : 0f;
            if (x!=0 || z!=0) contribution /= 4f; speed += contribution;
        }
        Func<Vector3Int,bool> sameAxis = d=>world.BlockAt(crop.cell+d)?.blockId==crop.blockId;
        // Speed halves when the same crop sits on both an x and a z side, or on any diagonal.
        bool neighbor = (sameAxis(Vector3Int.left)||sameAxis(Vector3Int.right)) && (sameAxis(Vector3Int.back)||sameAxis(Vector3Int.forward)) ||
            sameAxis(new Vector3Int(-1,0,-1))||sameAxis(new Vector3Int(1,0,-1))||sameAxis(new Vector3Int(-1,0,1))||sameAxis(new Vector3Int(1,0,1));
        if (neighbor) speed /= 2f; return speed;
    }
    /// <summary>
    /// Maps the brightest ambient channel times intensity onto 0 to 15. Torches within 6 cells
    /// horizontally and 3 vertically raise it to the torch level minus the Manhattan distance; a
    /// level-14 torch at (3,1,2) gives 8. Scanning stops at 9, the highest threshold any caller
    /// uses.
    /// </summary>
    int Brightness(Vector3Int cell)
    {
        // Ambient light, raised by nearby torches.
        var ambient = RenderSettings.ambientLight; int value = Mathf.Clamp(Mathf.RoundToInt(Mathf.Max(ambient.r,Mathf.Max(ambient.g,ambient.b))*RenderSettings.ambientIntensity*15),0,15);
        for (int x=-6;x<=6 && value<9;x++) for (int y=-3;y<=3 && value<9;y++) for (int z=-6;z<=6;z++)
        {
            var block = world.BlockAt(cell+new Vector3Int(x,y,z)); if (block==null || !MinecraftDecorations.IsTorch(block.blockId)) continue;
            value = Math.Max(value,MinecraftTorchVisual.LightLevel(block.blockId,block.state)-Math.Abs(x)-Math.Abs(y)-Math.Abs(z));
        }
        return value;
    }
}
