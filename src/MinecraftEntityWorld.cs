using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>Small self-contained mob world for the Minecraft school mode: spawning, pathing, hostile AI, taming, drops, baby mobs and golem construction.</summary>
public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    /// <summary>
    /// Offsets from the body centre in blocks, presumably for checking footing. Four corners at
    /// ±0.18.
    /// </summary>
    static readonly Vector2[] EndermanSupportSamples = { new(0.18f,.18f),new(-.18f,.18f),new(.18f,-.18f),new(-.18f,-.18f) };
    static readonly Vector2[] EndermanInteriorSamples = { Vector2.zero,new(.16f,0),new(-.16f,0),new(0,.16f),new(0,-.16f),new(.22f,.22f),new(-.22f,.22f),new(.22f,-.22f),new(-.22f,-.22f),new(.18f,.28f),new(-.18f,.28f),new(.18f,-.28f),new(-.18f,-.28f),new(.28f,.18f),new(-.28f,.18f),new(.28f,-.18f),new(-.28f,-.18f) };
    static readonly int[] commonFishVariants={ 14155008,15061306,7972607,5008273,14582272,7213397 };
    bool buildingGolem;
    bool endermanSchoolBoundsCaptured;
    static Material aquaticBeamMaterial;
    bool constructingWither, constructingCopper;
    static readonly string[] CopperStages={ "waxed_copper_block","weathered_copper_block","exposed_copper_block","copper_block" };
    static readonly string[] CopperPoses={ "waxed_" };
    public static readonly Definition[] Definitions=
    {
        new("minecraft:zombie","Zombie",20,1.35f,0.7f),
        new("minecraft:skeleton","Skeleton",20,1.8f,0.7f),
        new("minecraft:creeper","Creeper",20,1.7f,0.7f),
        new("minecraft:spider","Spider",16,1.05f,1.4f),
        new("minecraft:enderman","Enderman",40,2.95f,0.7f),
        new("minecraft:cow","Cow",10,1.4f,0.9f,true),
        new("minecraft:pig","Pig",10,0.9f,0.9f,true),
        new("minecraft:sheep","Sheep",8,1.3f,0.9f,true),
        new("minecraft:chicken","Chicken",4,0.8f,0.4f,true),
        new("minecraft:iron_golem","Iron Golem",100,2.7f,1.4f,false,true),
        new("minecraft:snow_golem","Snow Golem",4,1.9f,0.7f,false,true),
        new("minecraft:slime","Slime",16,1.05f,1.05f),
        new("minecraft:magma_cube","Magma Cube",25,1.05f,1.05f),
        new("minecraft:magma_cube","Big Magma Cube",75,4.2f,4.2f),
        new("minecraft:squid","Squid",10,0.8f,0.39f),
        new("minecraft:cod","Cod",3,0.3f,0.3f),
        new("minecraft:salmon","Salmon",3,0.36f,0.42f),
        new("minecraft:pufferfish","Pufferfish",3,0.35f,0.35f),
        new("minecraft:tropical_fish","Tropical Fish",3,0.25f,0.3f),
        new("minecraft:zombie_villager","Zombie Villager",20,1.35f,0.7f),
        new("minecraft:creaking","Creaking",1,2.7f,0.7f),
        new("minecraft:breeze","Breeze",30,1.766f,0.9975f),
        new("minecraft:mooshroom","Mooshroom",10,1.4f,0.9f),
        new("minecraft:glow_squid","Glow Squid",10,0.8f,0.39f),
        new("minecraft:villager","Villager",20,1.95f,0.6f),
        new("minecraft:snow_golem","Snowman",4,1.75f,0.7f),
        new("minecraft:bogged","Bogged",16,1.99f,0.6f),
        new("minecraft:witch","Witch",26,1.95f,0.6f),
        new("minecraft:stray","Stray",20,1.99f,0.6f),
        new("minecraft:wither_skeleton","Wither Skeleton",20,2.4f,0.7f),
        new("minecraft:villager","Villager",20,1.95f,0.6f),
        new("minecraft:skeleton","Stray",20,1.99f,0.6f),
        new("minecraft:skeleton","Wither Skeleton",20,2.4f,0.7f),
        new("minecraft:skeleton","Bogged",16,1.99f,0.6f),
        new("minecraft:witch","Witch",26,1.95f,0.6f),
        new("minecraft:armored_skeleton","Armored Stray",24,1.99f,0.6f),
        new("minecraft:armored_skeleton","Armored Wither Skeleton",24,2.4f,0.7f),
        new("minecraft:armored_skeleton","Armored Bogged",23,1.99f,0.6f),
        new("minecraft:zombie","Armored Zombie",24,1.95f,0.6f),
        new("minecraft:zombie_villager","Armored Zombie Villager",24,1.95f,0.6f),
        new("minecraft:zombie_villager","Husk Villager",20,1.95f,0.6f),
        new("minecraft:vex","Vex",14,0.8f,0.4f),
        new("minecraft:vindicator","Vindicator",24,1.95f,0.6f),
        new("minecraft:vindicator","Johnny",50,1.95f,0.6f),
        new("minecraft:evoker","Evoker",24,1.95f,0.6f),
        new("minecraft:ravager","Ravager",100,2.2f,1.95f),
        new("minecraft:pillager","Pillager",24,1.95f,0.6f),
        new("minecraft:illusioner","Illusioner",32,1.95f,0.6f),
        new("minecraft:cat","Cat",10,0.7f,0.6f,true),
        new("minecraft:pig","Saddled Pig",20,0.9f,0.9f,true),
        new("minecraft:polar_bear","Polar Bear",30,1.4f,1.4f,true),
        new("minecraft:axolotl","Axolotl",14,0.375f,0.21f,true),
        new("minecraft:frog","Frog",10,0.455f,0.455f,true),
        new("minecraft:strider","Strider",20,1.7f,0.9f,true),
        new("minecraft:turtle","Turtle",30,0.4f,0.3f),
        new("minecraft:llama","Llama",22,1.87f,0.9f,true),
        new("minecraft:trader_llama","Trader Llama",22,1.87f,0.9f,true),
        new("minecraft:rabbit","Rabbit",3,0.4f,0.5f,true),
        new("minecraft:allay","Allay",20,0.6f,0.35f),
        new("minecraft:endermite","Endermite",8,.39f,.39f),
        new("minecraft:bee","Bee",10,.59f,.49f,true),
        new("minecraft:bat","Bat",6,.9f,.5f),
        new("minecraft:fox","Fox",10,.59f,.71f,true),
        new("minecraft:ocelot","Ocelot",10,.7f,.6f,true),
        new("minecraft:goat","Goat",10,1.235f,1.17f,true),
        new("minecraft:parrot","Parrot",6,0.9f,0.5f),
        new("minecraft:wolf","Wolf",8,0.85f,0.6f,true),
        new("minecraft:phantom","Phantom",20,0.9f,0.5f),
        new("minecraft:silverfish","Silverfish",8,0.4f,0.3f),
        new("minecraft:camel","Camel",32,2.375f,1.7f,true),
        new("minecraft:panda","Panda",20,1.25f,1.25f,true),
        new("minecraft:sniffer","Sniffer",32,1.75f,1.05f,true),
        new("minecraft:armadillo","Armadillo",12,.7f,.65f,true),
        new("minecraft:zombified_piglin","Zombified Piglin",20,1.95f,0.6f),
        new("minecraft:piglin","Piglin",16,1.95f,0.6f),
        new("minecraft:piglin","Piglin Brute",50,1.95f,0.6f),
        new("minecraft:piglin","Baby Piglin",16,.98f,.49f),
        new("minecraft:drowned","Drowned",20,1.99f,0.6f),
        new("minecraft:shulker","White Shulker",30,1,1),
        new("minecraft:shulker","Orange Shulker",30,1,1),
        new("minecraft:shulker","Magenta Shulker",30,1,1),
        new("minecraft:shulker","Light Blue Shulker",30,1,1),
        new("minecraft:shulker","Yellow Shulker",30,1,1),
        new("minecraft:shulker","Lime Shulker",30,1,1),
        new("minecraft:shulker","Pink Shulker",30,1,1),
        new("minecraft:shulker","Gray Shulker",30,1,1),
        new("minecraft:shulker","Light Gray Shulker",30,1,1),
        new("minecraft:shulker","Cyan Shulker",30,1,1),
        new("minecraft:shulker","Purple Shulker",30,1,1),
        new("minecraft:shulker","Blue Shulker",30,1,1),
        new("minecraft:shulker","Brown Shulker",30,1,1),
        new("minecraft:shulker","Green Shulker",30,1,1),
        new("minecraft:shulker","Red Shulker",30,1,1),
        new("minecraft:shulker","Black Shulker",30,1,1),
        new("minecraft:horse","Horse",15,1.496094f,1.0625f,true),
        new("minecraft:donkey","Donkey",15,1.496094f,1.265625f,true),
        new("minecraft:mule","Mule",15,1.496094f,1.265625f,true),
        new("minecraft:skeleton_horse","Skeleton Horse",15,1.565196f,1.018f,true),
        new("minecraft:zombie_horse","Zombie Horse",15,1.565196f,1.018f,true),
        new("minecraft:wither","Wither",600,3.5f,3.5f,false,false,true),
        new("minecraft:hoglin","Hoglin",40,1.5f,1.4f,true),
        new("minecraft:zoglin","Zoglin",40,1.5f,1.4f,true),
        new("minecraft:ender_dragon","Ender Dragon",200,8f,8f,false,false,true),
        new("minecraft:creeper","Charged Creeper",20,1.7f,.7f)
    };
    public static readonly string[] SchoolIds={ "minecraft:zombie","minecraft:skeleton","minecraft:creeper","minecraft:spider","minecraft:enderman","minecraft:cow","minecraft:pig","minecraft:sheep","minecraft:chicken","minecraft:horse","minecraft:donkey","minecraft:mule","minecraft:skeleton_horse","minecraft:zombie_horse" };
    MinecraftIntegrationManager manager;
    MinecraftPlayerController motor;
    MinecraftPlayerStats stats;
    MinecraftCombat combat;
    MinecraftInventory inventory;
    bool active;
    readonly System.Collections.Generic.List<Actor> actors = new();
    readonly System.Collections.Generic.List<SchoolMinecraft.DBox> shapes = new();
    GameObject root;
    bool eggListener;
    /// <summary>
    /// Frog is excluded before the other checks. Ids such as sulfur_cube, dolphin and happy_ghast
    /// are accepted here, and BabyDimensions must size them.
    /// </summary>
    public static bool CanBeBaby(string id) { id = MinecraftItemRegistry.NormalizeId(id); return id != "minecraft:frog" && (id == "minecraft:sulfur_cube" || id == "minecraft:piglin" || id == "minecraft:dolphin" || IsEquine(id) || id == "minecraft:polar_bear" || IsBreedingAnimal(id) || IsSquid(id) || id == "minecraft:villager" || IsZombieFamily(id) || id == "minecraft:happy_ghast" || id == "minecraft:zoglin"); }
    public static Vector2 BabyDimensions(string id)
    {
        switch (MinecraftItemRegistry.NormalizeId(id))
        {
            case "minecraft:sulfur_cube": return new Vector2(.49f,.49f);
            case "minecraft:axolotl": return new Vector2(.375f,.21f);
            case "minecraft:nautilus": return new Vector2(.4375f,.475f);
            case "minecraft:dolphin": return new Vector2(.585f,.39f);
            case "minecraft:turtle": return new Vector2(.36f,.12f);
            case "minecraft:sniffer": return new Vector2(.95f,.875f);
            case "minecraft:armadillo": return new Vector2(.42f,.39f);
            case "minecraft:bee": return new Vector2(.275f,.25f); case "minecraft:fox": return new Vector2(.36f,.42f);
            case "minecraft:panda": return new Vector2(.65f,.625f);
            case "minecraft:polar_bear": return new Vector2(.7f,.7f);
            case "minecraft:horse": case "minecraft:skeleton_horse": case "minecraft:zombie_horse": return new Vector2(.97753906f,1.12f);
            case "minecraft:donkey": return new Vector2(.6982422f,.75f);
            case "minecraft:mule": return new Vector2(.6982422f,.8f);
            case "minecraft:camel": return new Vector2(.95f,1.4f);
            case "minecraft:strider": return new Vector2(.45f,.85f);
            case "minecraft:happy_ghast": return new Vector2(.95f,.95f);
            case "minecraft:hoglin": case "minecraft:zoglin": return new Vector2(.75f,.85f);
            case "minecraft:squid": case "minecraft:glow_squid": return new Vector2(.5f,.5f); case "minecraft:wolf": return new Vector2(.3f,.425f); case "minecraft:cat": case "minecraft:ocelot": return new Vector2(.3f,.35f);
            case "minecraft:rabbit": return new Vector2(.24f,.4f);
            case "minecraft:cow": case "minecraft:mooshroom": return new Vector2(.45f,.7f);
            case "minecraft:llama": case "minecraft:trader_llama": return new Vector2(.45f,.935f);
            case "minecraft:goat": return new Vector2(.45f,.65f);
            case "minecraft:pig": return new Vector2(.45f,.45f); case "minecraft:sheep": return new Vector2(.45f,.65f);
            case "minecraft:chicken": return new Vector2(.3f,.4f);
            case "minecraft:piglin": case "minecraft:zombified_piglin": case "minecraft:drowned": case "minecraft:villager":
            case "minecraft:zombie": case "minecraft:zombie_villager": case "minecraft:husk": return new Vector2(.49f,.98f);
            // Zero means the id has no baby size. SetBaby and SetAge only reach this for ids that
            // CanBeBaby accepts.
            default: return Vector2.zero;
        }
    }
    /// <summary>Switches an actor between its baby and adult form.</summary>
    public void SetBaby(Actor actor,bool baby)
    {
        if(actor==null||!CanBeBaby(actor.definition.id))return;
        // Zombie-family, piglin and zoglin babies are a permanent flag and do not use growingAge.
        // Other species count up from a negative age to adulthood: −24000 ticks, or −48000 for the
        // sniffer. Adult sets the age to 0.
        if(IsZombieFamily(actor.definition.id)||actor.definition.id=="minecraft:piglin"||actor.definition.id=="minecraft:zoglin"){actor.zombieBaby=baby;}else{actor.growingAge=baby?actor.definition.id=="minecraft:sniffer"?-48000:-24000:0;}
        RefreshAge(actor);
    }
    public void SetAge(Actor actor,int age)
    {
        // Only growingAge is written, so flag-based babies (zombie family, zoglin) are skipped.
        // Piglin passes this guard, but its baby state comes from zombieBaby.
        if(actor==null||!CanBeBaby(actor.definition.id)||IsZombieFamily(actor.definition.id)||actor.definition.id=="minecraft:zoglin")return;
        actor.growingAge=age;
        RefreshAge(actor);
    }
    void RefreshAge(Actor a)
    {
        // BabyDimensions returns zero for ids it does not list, so any species that CanBeBaby
        // accepts should have a case there.
        bool baby=a.IsBaby;Vector2 d=baby?BabyDimensions(a.definition.id):new Vector2(a.definition.width,a.definition.height);
        // The goat shrinks to 70% while goatAirTicks is positive, and a digging sniffer loses 0.4
        // blocks of height. Both adjust the target size before the free-space check, so the
        // collider matches the current pose.
        if(a.definition.id=="minecraft:goat"&&a.goatAirTicks>0)d*=.7f; if(a.definition.id=="minecraft:sniffer"&&a.snifferState=="digging")d.y-=.4f; var c=a.body.GetComponent<BoxCollider>();
        // The collider size is stored in world units, so dividing by unitsPerBlock turns it into
        // block units, which is how the dimensions are compared.
        Vector2 oldSize=new(c.size.x/motor.unitsPerBlock,c.size.y/motor.unitsPerBlock);
        // The body is moved only when some axis grows, because shrinking always fits where it
        // already stands. If no free spot exists, it stays put and may overlap blocks.
        if(d.x>oldSize.x||d.y>oldSize.y){var resized=FindResizedFeet(motor.ToBlocks(a.health.FeetPosition),oldSize,d);if(resized.HasValue)a.health.transform.position=motor.ToWorld(resized.Value);}
        // The collider is centred half its height above the feet, so its bottom stays at the feet
        // position. XP rule: piglins always give their definition XP. Other babies give 12 if
        // zombieBaby is set, otherwise 0. An adult whose XP is 1 gets a random 1–3, since the
        // upper bound of Random.Range(int,int) is exclusive. motionReady is cleared so motion
        // state is rebuilt after the resize.
        c.size=new(d.x,d.y,d.x)*motor.unitsPerBlock;c.center=Vector3.up*d.y*motor.unitsPerBlock*.5f;a.adultPose.gameObject.SetActive(!baby);a.babyPose.gameObject.SetActive(baby);a.pose=baby?a.babyPose:a.adultPose;a.health.experienceReward=a.definition.id=="minecraft:piglin"?a.definition.xp:baby?(a.zombieBaby?12:0):a.definition.xp==1?UnityEngine.Random.Range(1,4):a.definition.xp;a.health.RefreshBodyDimensions();HoglinAgeState(a);RefreshSulfurAge(a);if(IsCamel(a.definition.id))RefreshCamelDimensions(a);a.motionReady=false;
    }
    void TickAge(Actor a)
    {
        TickAgeLockParticles(a);
        // A negative age counts up toward 0, and refreshing exactly at 0 turns the baby into an
        // adult once. A positive age counts down without a refresh. Age-locked babies and undead
        // horses never grow up.
        if(a.growingAge<0&&!a.ageLocked&&!UndeadHorse(a.definition.id)){if(++a.growingAge==0)RefreshAge(a);}else if(a.growingAge>0)a.growingAge--;
    }
    void TickChicken(Actor a)
    {
        // Flap speed falls by 0.3 per tick on the ground and rises by 1.2 in the air, clamped to
        // 0..1. Leaving the ground resets the flapping amplitude to 1, which then decays by 10%
        // each tick.
        a.flapSpeed=Mathf.Clamp01(a.flapSpeed+(a.grounded?-1:4)*.3f);if(!a.grounded&&a.flapping<1)a.flapping=1;a.flapping*=.9f;a.flap+=a.flapping*2f;a.pose.Flap((Mathf.Sin(a.flap)+1)*a.flapSpeed);
        // Only adults lay eggs. The timer is reset to 6000–5999+6000 ticks (Random.Range upper
        // bound exclusive) even when the mob_drops rule blocks the drop, so disabling drops does
        // not stack up eggs. Cold variants lay blue eggs, warm ones brown, and others plain eggs.
        if(!a.IsBaby&&--a.eggTime<=0){if(MinecraftCommandRules.GetBool("mob_drops")){Drop(a,a.chickenVariant=="cold"?"blue_egg":a.chickenVariant=="warm"?"brown_egg":"egg",1);MinecraftAudio.PlayAt("entity.chicken.egg",a.health.transform.position,1,1+(UnityEngine.Random.value-UnityEngine.Random.value)*.2f);}a.eggTime=UnityEngine.Random.Range(6000,12000);}
    }
    public bool UseSpawnEggOn(Actor parent,int slot)
    {
        // The held item must be this species' own spawn egg, i.e. the parent id plus "_spawn_egg".
        if(parent==null||parent.health==null||parent.health.IsDead||!CanBeBaby(parent.definition.id)||slot<0||slot>=inventory.slots.Length)return false;var h=inventory.slots[slot];if(h==null||h.IsEmpty||h.id!=parent.definition.id+"_spawn_egg")return false;
        // The new actor is looked up by its body GameObject, because Summon returns only the
        // GameObject. First throws if Summon did not register an actor. The egg is consumed only
        // outside creative mode.
        var go=Summon(parent.definition.id,parent.health.FeetPosition,false,parent.chickenVariant);SetBaby(actors.First(a=>a.health.gameObject==go),true);if(!manager.isCreative)inventory.Remove(slot,1);motor.TriggerSwing();return true;
    }
    public DVec? FindResizedFeet(DVec feet,Vector2 oldSize,Vector2 newSize)
    {
        // Each axis may only move by as much as the body grows, plus 1e-6, so a shrinking or
        // unchanged axis still gets a tiny nonzero search span and the search box never
        // degenerates to zero volume.
        DVec current=feet+new DVec(0,oldSize.y/2,0);double allowedWidth=Math.Max(0,newSize.x-oldSize.x)+1e-6;double allowedHeight=Math.Max(0,newSize.y-oldSize.y)+1e-6;
        // The search works on body centres, so the feet are raised by half the old height going in
        // and lowered by half the new height coming out. A 0.49 tall baby growing to 0.98 starts
        // at feet+0.245 and returns centre−0.49.
        var grown=FindFreeCenter(current,allowedWidth,allowedHeight,newSize.x,newSize.y);if(grown.HasValue)return grown.Value-new DVec(0,newSize.y/2,0);
        // When both axes grow and no full-size spot exists, this retries with the new width but
        // the old height, keeping the feet near their current height. The result is returned as a
        // feet position, not a centre, and is never checked at the full new height.
        if(newSize.x>oldSize.x&&newSize.y>oldSize.y){var upright=FindFreeCenter(current,allowedWidth,1e-6,newSize.x,oldSize.y);if(upright.HasValue)return upright.Value+new DVec(0,-oldSize.y/2+1e-6,0);}
        // Null means no free spot was found. The caller then leaves the position alone and resizes
        // the collider in place.
        return null;
    }
    /// <summary>
    /// Returns the point closest to preferred where a box of bodyWidth by bodyHeight (square
    /// footprint) fits among world shapes, keeping the centre within ±allowed/2 of preferred on
    /// each axis. Returns null if every candidate is carved away.
    /// </summary>
    DVec? FindFreeCenter(DVec preferred,double allowedWidth,double allowedHeight,double bodyWidth,double bodyHeight)
    {
        var allowed=new DVec(allowedWidth/2,allowedHeight/2,allowedWidth/2);var searchBox=new DBox(preferred-allowed,preferred+allowed);
        // Shapes are gathered from the search box grown by a full body size on every side. Any
        // shape whose half-body expansion can reach the search box is therefore included.
        var body=new DVec(bodyWidth,bodyHeight,bodyWidth);shapes.Clear();motor.World.GetShapes(new DBox(searchBox.min-body,searchBox.max+body),shapes);
        var candidates=new System.Collections.Generic.List<DBox>{searchBox};
        foreach(var shape in shapes)
        {
            // Each solid shape is grown by half the body on each axis (a Minkowski sum), so a
            // centre point outside the grown box means the whole body clears the shape.
            var blocked=new DVec(bodyWidth/2,bodyHeight/2,bodyWidth/2);var expanded=new DBox(shape.min-blocked,shape.max+blocked);var next=new System.Collections.Generic.List<DBox>();
            foreach(var candidate in candidates)
            {
                // A candidate that does not touch the grown shape survives whole. One that does is
                // split into up to six boxes around the overlap: two slabs across x, two across y
                // within the x overlap, and two across z within the x and y overlap. The pieces do
                // not overlap each other.
                if(!candidate.Intersects(expanded)){next.Add(candidate);continue;}
                double xMin=Math.Max(candidate.min.x,expanded.min.x),xMax=Math.Min(candidate.max.x,expanded.max.x);
                double yMin=Math.Max(candidate.min.y,expanded.min.y),yMax=Math.Min(candidate.max.y,expanded.max.y);
                double zMin=Math.Max(candidate.min.z,expanded.min.z),zMax=Math.Min(candidate.max.z,expanded.max.z);
                AddRegion(next,candidate.min,new DVec(xMin,candidate.max.y,candidate.max.z));AddRegion(next,new DVec(xMax,candidate.min.y,candidate.min.z),candidate.max);
                AddRegion(next,new DVec(xMin,candidate.min.y,candidate.min.z),new DVec(xMax,yMin,candidate.max.z));AddRegion(next,new DVec(xMin,yMax,candidate.min.z),new DVec(xMax,candidate.max.y,candidate.max.z));
                AddRegion(next,new DVec(xMin,yMin,candidate.min.z),new DVec(xMax,yMax,zMin));AddRegion(next,new DVec(xMin,yMin,zMax),new DVec(xMax,yMax,candidate.max.z));
            }
            // An empty list can never regain candidates, so the search stops early.
            candidates=next;if(candidates.Count==0)return null;
        }
        DVec? best=null;double bestDistance=double.PositiveInfinity;
        foreach(var region in candidates)
        {
            // Clamping preferred into each region gives that region's nearest point. The smallest
            // squared distance wins, and ties keep the earlier region.
            var closest=new DVec(Math.Max(region.min.x,Math.Min(region.max.x,preferred.x)),Math.Max(region.min.y,Math.Min(region.max.y,preferred.y)),Math.Max(region.min.z,Math.Min(region.max.z,preferred.z)));
            var delta=closest-preferred;double distance=delta.x*delta.x+delta.y*delta.y+delta.z*delta.z;
            if(distance<bestDistance){bestDistance=distance;best=closest;}
        }
        return best;
    }
    /// <summary>
    /// Zero-thickness and inverted pieces are dropped. That removes slabs where the overlap touches
    /// a candidate's face.
    /// </summary>
    static void AddRegion(System.Collections.Generic.List<DBox> list,DVec min,DVec max){if(max.x>min.x&&max.y>min.y&&max.z>min.z)list.Add(new DBox(min,max));}
    void ResetInterpolation(Actor a)
    {
        a.headBodyReady=false;a.headStableTicks=0;a.renderPrevious=a.renderCurrent=a.health.transform.position;a.rotationPrevious=a.rotationCurrent=a.health.transform.rotation;if(a.VisualRoot!=null){a.VisualRoot.localPosition=Vector3.zero;a.VisualRoot.localRotation=Quaternion.identity;}
    }
    void BeginRenderTick(Actor a)
    {
        // A jump of more than 4 blocks (16 is 4 squared, compared against sqrMagnitude) counts as
        // a teleport. Interpolation restarts instead of sliding the mob across the gap.
        if((a.health.transform.position-a.renderCurrent).sqrMagnitude>16*motor.unitsPerBlock*motor.unitsPerBlock)ResetInterpolation(a);
        // Old values are snapshotted before the tick changes them, so RenderFrame can blend the
        // previous and current values. swellOld uses the same fuseTicks/30 scale as the current
        // value.
        a.renderPrevious=a.renderCurrent;a.rotationPrevious=a.rotationCurrent;a.walkSpeedOld=a.walkSpeed;a.headYawOld=a.headYaw;a.flapOld=a.flap;a.flapSpeedOld=a.flapSpeed;a.swellOld=a.fuseTicks/30f;
    }
    void EndRenderTick(Actor a)
    {
        SettleIdleHeadBody(a);
        a.renderCurrent=a.health.transform.position;
        a.rotationCurrent=a.health.transform.rotation;
        // Mounted actors show no walk cycle, and the old speed is zeroed too so nothing is left to
        // blend.
        if(a.health.IsMounted){a.walkSpeed=a.walkSpeedOld=a.walk=0;return;}
        Vector3 delta=a.renderCurrent-a.renderPrevious;
        float speed=new Vector2(delta.x,delta.z).magnitude/motor.unitsPerBlock;
        // Speed is horizontal blocks per tick. It is scaled by 4 and capped at 1, or by 25 and
        // capped at 3 for the creaking. walkSpeed eases 40% of the way to that target each tick,
        // and walk accumulates it as the animation phase.
        a.walkSpeed+=(Mathf.Min(speed*(a.definition.id=="minecraft:creaking"?25:4),a.definition.id=="minecraft:creaking"?3:1)-a.walkSpeed)*.4f;a.walk+=a.walkSpeed;
    }
    void LateUpdate()
    {
        // Actors are not drawn while paused or outside Minecraft mode. Projectiles and eggs below
        // render regardless.
        if(active && manager != null && manager.isMinecraftMode && !manager.WorldPaused)
            RenderFrame(motor.RenderAlpha);
        RenderEggs();
        RenderFireballs();
        RenderBossProjectiles();
        RenderSmallFireballs();
    }
    /// <summary>
    /// Draws every actor interpolated between the previous and current physics ticks.
    /// </summary>
    public void RenderFrame(float alpha)
    {
        alpha=Mathf.Clamp01(alpha);
        RenderShoulderParrots(alpha);
        RenderShulkerShots(alpha);
        RenderEvokerFangs(alpha);
        foreach(var a in actors)
        {
            // Shoulder parrots and actors with a native clone are skipped here. Shoulder parrots
            // are drawn by RenderShoulderParrots above.
            if(a.health==null||a.VisualRoot==null
                ||a.NativeClone!=null
                ||a.parrotShoulder!=0)continue;
            // Same 4-block teleport check as BeginRenderTick, so a move made between ticks does
            // not sweep across the screen this frame.
            if((a.health.transform.position-a.renderCurrent).sqrMagnitude>16*motor.unitsPerBlock*motor.unitsPerBlock)ResetInterpolation(a);
            a.VisualRoot.SetPositionAndRotation(Vector3.Lerp(a.renderPrevious,a.renderCurrent,alpha),Quaternion.Slerp(a.rotationPrevious,a.rotationCurrent,alpha));
            if(a.pose==null)continue;
            // Dead actors keep their interpolated transform but get no pose animation. Only the
            // ender dragon's boss rendering continues.
            if(a.health.IsDead)
            {
                if(a.definition.id=="minecraft:ender_dragon")RenderBoss(a,alpha);
                continue;
            }
            // walk has already gained a whole tick's walkSpeed, so a partial tick is taken back to
            // interpolate the phase. Babies swing their limbs three times as fast.
            float aggregateWalk=(a.walk-a.walkSpeed*(1-alpha))*(a.IsBaby?3:1);
            a.pose.SetSeated(a.health.IsMounted);
            a.pose.Animate(aggregateWalk,Mathf.Min(Mathf.Lerp(a.walkSpeedOld,a.walkSpeed,alpha),1),
                Mathf.LerpAngle(a.headYawOld,a.headYaw,alpha), a.CommandNoAI?a.CommandPitch:0, a.HasPlayerTarget||a.mobTarget!=null,
                Mathf.Lerp(a.swellOld,a.fuseTicks/30f,alpha));
            // age-1+alpha is the fractional tick time between the previous tick and the current
            // one.
            a.pose.AnimateSpecial(a,a.age-1+alpha);
            RenderHappyGhast(a,alpha);
            a.pose.AnimateSimpleMob(a,a.age-1+alpha);a.pose.AnimateVillager(a,a.age-1+alpha);RenderBoss(a,alpha);a.pose.AnimateElementalMob(a,a.age-1+alpha);a.pose.AnimateUtilityMob(a,a.age-1+alpha);RenderPassiveMob(a,alpha);
            RenderAquaticMob(a,alpha);
            a.pose.AnimateAmphibian(a,alpha);a.pose.AnimateRideable(a,a.age-1+alpha);a.pose.AnimateCompanion(a,a.age-1+alpha);a.pose.AnimateWildPassive(a,a.age-1+alpha);a.pose.AnimateSniffer(a,a.age-1+alpha);a.pose.AnimateSchoolWildlife(a,a.age-1+alpha);a.pose.AnimateRaidMob(a,a.age-1+alpha);a.pose.AnimatePhantom(a,a.age-1+alpha);a.pose.AnimateDrowned(a,a.age-1+alpha,false);a.pose.AnimatePiglin(a,a.age-1+alpha,false);a.pose.AnimateShulker(a,a.age-1+alpha);a.pose.AnimateBreeze(a,a.age-1+alpha,false);a.pose.AnimateCreaking(a,a.age-1+alpha);
            if(a.definition.id=="minecraft:endermite")a.pose.AnimateEndermite(a.age-1+alpha);
            if(a.definition.id=="minecraft:chicken")a.pose.Flap((MinecraftPhysics.Sin(Mathf.Lerp(a.flapOld,a.flap,alpha))+1)*Mathf.Lerp(a.flapSpeedOld,a.flapSpeed,alpha));
            if(a.definition.id=="minecraft:sheep")a.pose.Eat(a.eatTicks,alpha,a.IsBaby?.5f:1);
        }
    }
    bool buildingSnowGolem;
    Actor riddenHappyGhast, happyCollisionExcluded, happyLastDismounted;
    int happyPlayerBoardingUntil;
    static readonly string[] HarnessColors={"white","orange","magenta","light_blue","yellow","lime","pink","gray","light_gray","cyan","purple","blue","brown","green","red","black"};
    int naturalSpawnCountdown;bool naturalSchoolBoundsCaptured;MinecraftPlayerStats.Difficulty naturalSpawnDifficulty=MinecraftPlayerStats.Difficulty.Normal;
    static readonly string[] NaturalSchoolMobs={"minecraft:spider","minecraft:zombie","minecraft:zombie_villager","minecraft:skeleton","minecraft:witch","minecraft:creeper"};
    /// <summary>
    /// Relative weights in the same order as NaturalSchoolMobs, summing to 1904, so spiders have
    /// about 29% weight and zombie villagers about 0.4%.
    /// </summary>
    static readonly int[] NaturalSchoolWeights={558,335,8,334,335,334};
    Actor riddenLlama;
    static PiglinBarterCatalog piglinBarters;Actor riddenAnimal;SchoolMinecraft.MinecraftInput animalRiderInput;
    static readonly System.Collections.Generic.Dictionary<string,string>silverfishHosts=new(){{"cobblestone","minecraft:silverfish_spawn_egg"},{"stone_bricks","minecraft:infested_stone_bricks"},{"mossy_stone_bricks","minecraft:infested_mossy_stone_bricks"},{"cracked_stone_bricks","minecraft:infested_cracked_stone_bricks"},{"chiseled_stone_bricks","minecraft:infested_chiseled_stone_bricks"},{"deepslate","minecraft:infested_deepslate"}};
    static readonly Vector3Int[] wildlifeDirections=new Vector3Int[]{new(1,0,0),new(-1,0,0),new(0,1,0),new(0,-1,0),new(0,0,1),new(0,0,-1)};
    Actor shulkerCollisionExcluded;
    static readonly Vector3Int[] shulkerFaces={new(1,0,0),new(-1,0,0),new(0,1,0),new(0,-1,0),new(0,0,1),new(0,0,-1)};
    bool snifferEggListener;
    long villageTicks;
    static readonly System.Collections.Generic.Dictionary<string,string> villagerJobs=new(){{"minecraft:composter","farmer"},{"minecraft:blast_furnace","armorer"},{"minecraft:smoker","butcher"},{"minecraft:cartography_table","cartographer"},{"minecraft:brewing_stand","cleric"},{"minecraft:barrel","fisherman"},{"minecraft:fletching_table","fletcher"},{"minecraft:cauldron","leatherworker"},{"minecraft:stonecutter","mason"},{"minecraft:smithing_table","toolsmith"},{"minecraft:grindstone","weaponsmith"},{"minecraft:lectern","librarian"},{"minecraft:loom","shepherd"}};
    int shoulderSitTick;static readonly string[] PandaGenes={"normal","worried","playful","brown","weak","aggressive","lazy"};
}
