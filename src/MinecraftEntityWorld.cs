/*
 * Tracks each mob's baby or adult state and draws every mob smoothly between physics ticks.
 * SetBaby and SetAge set either the zombieBaby flag or the growingAge counter, and TickAge moves
 * growingAge toward zero. RefreshAge then resizes the box collider, swaps the adult and baby poses
 * and recomputes the experience reward. When the body grows, FindResizedFeet and FindFreeCenter
 * move it to the nearest spot where it fits among world shapes. BeginRenderTick and EndRenderTick
 * record position, rotation and animation values around each tick, and LateUpdate passes the
 * motor's render alpha to RenderFrame, which blends between those records.
 */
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
    /// Sample points for checking footing. The static constructor fills these and the other
    /// static tables.
    /// </summary>
    static readonly Vector2[] EndermanSupportSamples;
    static readonly Vector2[] EndermanInteriorSamples;
    static readonly int[] commonFishVariants;
    bool buildingGolem;
    bool endermanSchoolBoundsCaptured;
    static Material aquaticBeamMaterial;
    bool constructingWither, constructingCopper;
    static readonly string[] CopperStages;
    static readonly string[] CopperPoses;
    public static readonly Definition[] Definitions;
    public static readonly string[] SchoolIds;
    MinecraftIntegrationManager manager;
    MinecraftPlayerController motor;
    MinecraftPlayerStats stats;
    MinecraftCombat combat;
    MinecraftInventory inventory;
    bool active;
    GameObject root;
    bool eggListener;
    /// <summary>
    /// Normalizes the id first, so unnormalized ids are accepted. It then allows the listed ids and
    /// families, and the frog is always refused.
    /// </summary>
    public static bool CanBeBaby(string id) { id = MinecraftItemRegistry.NormalizeId(id); return id != "minecraft:frog" && (id == "minecraft:sulfur_cube" || id == "minecraft:piglin" || id == "minecraft:dolphin" || IsEquine(id) || id == "minecraft:polar_bear" || IsBreedingAnimal(id) || IsSquid(id) || id == "minecraft:villager" || IsZombieFamily(id) || id == "minecraft:happy_ghast" || id == "minecraft:zoglin"); }
    /// <summary>
    /// Gives the baby body size in blocks, with x as width and y as height. RefreshAge uses x for
    /// both horizontal sides of the collider. Ids not listed return zero. For example, a chicken
    /// gets a 0.3 × 0.4 × 0.3 block box, scaled by unitsPerBlock.
    /// </summary>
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
            // All of these humanoid ids share one baby body size.
            case "minecraft:piglin": case "minecraft:zombified_piglin": case "minecraft:drowned": case "minecraft:villager":
            case "minecraft:zombie": case "minecraft:zombie_villager": case "minecraft:husk": return new Vector2(.49f,.98f);
            default: return Vector2.zero;
        }
    }
    /// <summary>Switches an actor between its baby and adult form.</summary>
    public void SetBaby(Actor actor,bool baby)
    {
        if(actor==null||!CanBeBaby(actor.definition.id))return;
        // Zombie-family mobs, the piglin and the zoglin keep babyhood in the zombieBaby flag.
        // Other mobs use a negative growingAge: -48000 for the sniffer, -24000 otherwise, and 0
        // for an adult. TickAge counts this up by one per tick, so a baby sniffer stays a baby
        // twice as long.
        if(IsZombieFamily(actor.definition.id)||actor.definition.id=="minecraft:piglin"||actor.definition.id=="minecraft:zoglin"){actor.zombieBaby=baby;}else{actor.growingAge=baby?actor.definition.id=="minecraft:sniffer"?-48000:-24000:0;}
        RefreshAge(actor);
    }
    /// <summary>
    /// Writes growingAge directly. Zombie-family ids and the zoglin return early because their baby
    /// state is the flag that SetBaby sets. A positive age is counted down by TickAge and keeps the
    /// mob adult.
    /// </summary>
    public void SetAge(Actor actor,int age)
    {
        if(actor==null||!CanBeBaby(actor.definition.id)||IsZombieFamily(actor.definition.id)||actor.definition.id=="minecraft:zoglin")return;
        actor.growingAge=age;
        RefreshAge(actor);
    }
    /// <summary>
    /// Rebuilds everything that depends on age. The callers are SetBaby, SetAge and TickAge when
    /// growingAge reaches zero.
    /// </summary>
    void RefreshAge(Actor a)
    {
        bool baby=a.IsBaby;Vector2 d=baby?BabyDimensions(a.definition.id):new Vector2(a.definition.width,a.definition.height);
        // A goat that has been airborne for some ticks shrinks to 70% in both dimensions. A
        // digging sniffer loses 0.4 blocks of height.
        if(a.definition.id=="minecraft:goat"&&a.goatAirTicks>0)d*=.7f; if(a.definition.id=="minecraft:sniffer"&&a.snifferState=="digging")d.y-=.4f; var c=a.body.GetComponent<BoxCollider>();
        // The collider is stored in world units, so it is divided by unitsPerBlock to compare it
        // with the block-sized target.
        Vector2 oldSize=new(c.size.x/motor.unitsPerBlock,c.size.y/motor.unitsPerBlock);
        // Only growth needs a new position, because a shrinking body always fits. If no free spot
        // is found, the mob stays put and the collider still grows.
        if(d.x>oldSize.x||d.y>oldSize.y){var resized=FindResizedFeet(motor.ToBlocks(a.health.FeetPosition),oldSize,d);if(resized.HasValue)a.health.transform.position=motor.ToWorld(resized.Value);}
        // The collider centre sits at half height, so its bottom stays at the feet. Experience: a
        // piglin always gives its definition value, and a baby gives 12 if it uses zombieBaby,
        // otherwise 0. A definition value of 1 becomes a random 1 to 3, since the integer Range
        // excludes 4. motionReady is cleared so movement is set up again for the new size.
        c.size=new Vector3(d.x,d.y,d.x)*motor.unitsPerBlock;c.center=Vector3.up*d.y*motor.unitsPerBlock*.5f;a.adultPose.gameObject.SetActive(!baby);a.babyPose.gameObject.SetActive(baby);a.pose=baby?a.babyPose:a.adultPose;a.health.experienceReward=a.definition.id=="minecraft:piglin"?a.definition.xp:baby?(a.zombieBaby?12:0):a.definition.xp==1?UnityEngine.Random.Range(1,4):a.definition.xp;a.health.RefreshBodyDimensions();HoglinAgeState(a);RefreshSulfurAge(a);if(IsCamel(a.definition.id))RefreshCamelDimensions(a);a.motionReady=false;
    }
    void TickAge(Actor a)
    {
        TickAgeLockParticles(a);
        // Babyhood only advances when the age is not locked and the mob is not an undead horse.
        // Reaching exactly zero turns the mob adult. A positive age just counts down with no
        // refresh.
        if(a.growingAge<0&&!a.ageLocked&&!UndeadHorse(a.definition.id)){if(++a.growingAge==0)RefreshAge(a);}else if(a.growingAge>0)a.growingAge--;
    }
    void TickChicken(Actor a)
    {
        // While airborne, flapSpeed rises by 1.2 per tick; on the ground it falls by 0.3, clamped
        // to 0–1. flapping decays by a factor of 0.9 per tick, so the wing phase slows after
        // landing.
        a.flapSpeed=Mathf.Clamp01(a.flapSpeed+(a.grounded?-1:4)*.3f);if(!a.grounded&&a.flapping<1)a.flapping=1;a.flapping*=.9f;a.flap+=a.flapping*2f;a.pose.Flap((Mathf.Sin(a.flap)+1)*a.flapSpeed);
        // Only adults lay. The egg timer resets to 6000–11999 ticks even when the mob_drops rule
        // blocks the drop. The chicken variant picks the egg item.
        if(!a.IsBaby&&--a.eggTime<=0){if(MinecraftCommandRules.GetBool("mob_drops")){Drop(a,a.chickenVariant=="cold"?"blue_egg":a.chickenVariant=="warm"?"brown_egg":"egg",1);MinecraftAudio.PlayAt("entity.chicken.egg",a.health.transform.position,1,1+(UnityEngine.Random.value-UnityEngine.Random.value)*.2f);}a.eggTime=UnityEngine.Random.Range(6000,12000);}
    }
    public bool UseSpawnEggOn(Actor parent,int slot)
    {
        // The held stack must be exactly the parent's id followed by "_spawn_egg". For example, a
        // cow needs a cow spawn egg.
        if(parent==null||parent.health==null||parent.health.IsDead||!CanBeBaby(parent.definition.id)||slot<0||slot>=inventory.slots.Length)return false;var h=inventory.slots[slot];if(h==null||h.IsEmpty||h.id!=parent.definition.id+"_spawn_egg")return false;
        // The new actor is found by matching its game object to the summoned object. LINQ First
        // throws if there is no match. In creative mode the egg is kept.
        var go=Summon(parent.definition.id,parent.health.FeetPosition,false,parent.chickenVariant);SetBaby(actors.First(a=>a.health!=null&&a.health.gameObject==go),true);if(!manager.isCreative)inventory.Remove(slot,1);motor.TriggerSwing();return true;
    }
    /// <summary>
    /// Works on body centres rather than feet. The centre may move by the amount of growth on each
    /// axis, plus a small epsilon. For example, growing from 0.3×0.4 to 0.6×1.2 lets the centre
    /// shift ±0.15 horizontally and ±0.4 vertically.
    /// </summary>
    public DVec? FindResizedFeet(DVec feet,Vector2 oldSize,Vector2 newSize)
    {
        DVec current=feet+new DVec(0,oldSize.y/2,0);double allowedWidth=Math.Max(0,newSize.x-oldSize.x)+1e-6;double allowedHeight=Math.Max(0,newSize.y-oldSize.y)+1e-6;
        var grown=FindFreeCenter(current,allowedWidth,allowedHeight,newSize.x,newSize.y);if(grown.HasValue)return grown.Value-new DVec(0,newSize.y/2,0);
        // If both dimensions grow and no full fit exists, this tries the new width at the old
        // height with no vertical freedom. The returned feet sit just above the old centre's
        // bottom.
        if(newSize.x>oldSize.x&&newSize.y>oldSize.y){var upright=FindFreeCenter(current,allowedWidth,1e-6,newSize.x,oldSize.y);if(upright.HasValue)return upright.Value+new DVec(0,-oldSize.y/2+1e-6,0);}
        return null;
    }
    /// <summary>
    /// Starts from the box of allowed centres and subtracts each nearby shape, grown by half the
    /// body size, from it. Any centre left in a remaining box keeps the body clear of all shapes.
    /// Returns the remaining point nearest to preferred, or null.
    /// </summary>
    DVec? FindFreeCenter(DVec preferred,double allowedWidth,double allowedHeight,double bodyWidth,double bodyHeight)
    {
        var allowed=new DVec(allowedWidth/2,allowedHeight/2,allowedWidth/2);var searchBox=new DBox(preferred-allowed,preferred+allowed);
        // Gathers the shapes near the search box, padded by a full body size so every shape that
        // could touch a candidate body is included.
        var body=new DVec(bodyWidth,bodyHeight,bodyWidth);shapes.Clear();motor.World.GetShapes(new DBox(searchBox.min-body,searchBox.max+body),shapes);
        var candidates=new System.Collections.Generic.List<DBox>{searchBox};
        foreach(var shape in shapes)
        {
            // Widening the shape by half the body turns the test "body overlaps shape" into
            // "centre lies inside the widened box".
            var blocked=new DVec(bodyWidth/2,bodyHeight/2,bodyWidth/2);var expanded=new DBox(shape.min-blocked,shape.max+blocked);var next=new System.Collections.Generic.List<DBox>();
            foreach(var candidate in candidates)
            {
                if(!candidate.Intersects(expanded)){next.Add(candidate);continue;}
                double xMin=Math.Max(candidate.min.x,expanded.min.x),xMax=Math.Min(candidate.max.x,expanded.max.x);
                double yMin=Math.Max(candidate.min.y,expanded.min.y),yMax=Math.Min(candidate.max.y,expanded.max.y);
                double zMin=Math.Max(candidate.min.z,expanded.min.z),zMax=Math.Min(candidate.max.z,expanded.max.z);
                // Splits the candidate around the overlap into up to six boxes that do not overlap
                // each other. The first two lie below and above it on x, the next two on y within
                // the x range, and the last two on z within both.
                AddRegion(next,candidate.min,new DVec(xMin,candidate.max.y,candidate.max.z));AddRegion(next,new DVec(xMax,candidate.min.y,candidate.min.z),candidate.max);
                AddRegion(next,new DVec(xMin,candidate.min.y,candidate.min.z),new DVec(xMax,yMin,candidate.max.z));AddRegion(next,new DVec(xMin,yMax,candidate.min.z),new DVec(xMax,candidate.max.y,candidate.max.z));
                AddRegion(next,new DVec(xMin,yMin,candidate.min.z),new DVec(xMax,yMax,zMin));AddRegion(next,new DVec(xMin,yMin,zMax),new DVec(xMax,yMax,candidate.max.z));
            }
            // Once no candidate is left, no later shape can open space again, so the search ends
            // early.
            candidates=next;if(candidates.Count==0)return null;
        }
        DVec? best=null;double bestDistance=double.PositiveInfinity;
        foreach(var region in candidates)
        {
            // Clamping preferred into each region gives that region's nearest point. Squared
            // distances are enough for comparison.
            var closest=new DVec(Math.Max(region.min.x,Math.Min(region.max.x,preferred.x)),Math.Max(region.min.y,Math.Min(region.max.y,preferred.y)),Math.Max(region.min.z,Math.Min(region.max.z,preferred.z)));
            var delta=closest-preferred;double distance=delta.x*delta.x+delta.y*delta.y+delta.z*delta.z;
            if(distance<bestDistance){bestDistance=distance;best=closest;}
        }
        return best;
    }
    /// <summary>
    /// Drops empty or flat boxes, so zero-thickness regions never become candidates.
    /// </summary>
    static void AddRegion(System.Collections.Generic.List<DBox> list,DVec min,DVec max){if(max.x>min.x&&max.y>min.y&&max.z>min.z)list.Add(new DBox(min,max));}
    /// <summary>
    /// Sets both interpolation ends to the current transform and clears local visual offsets, so
    /// the next frame draws in place instead of sliding across.
    /// </summary>
    void ResetInterpolation(Actor a)
    {
        a.headBodyReady=false;a.headStableTicks=0;a.renderPrevious=a.renderCurrent=a.health.transform.position;a.rotationPrevious=a.rotationCurrent=a.health.transform.rotation;if(a.VisualRoot!=null){a.VisualRoot.localPosition=Vector3.zero;a.VisualRoot.localRotation=Quaternion.identity;}
    }
    void BeginRenderTick(Actor a)
    {
        // A move of more than 4 blocks (16 is 4 squared) in one tick counts as a teleport and
        // skips interpolation.
        if((a.health.transform.position-a.renderCurrent).sqrMagnitude>16*motor.unitsPerBlock*motor.unitsPerBlock)ResetInterpolation(a);
        // Saves this tick's starting animation values, which RenderFrame blends from. The swell
        // value is fuseTicks divided by 30.
        a.renderPrevious=a.renderCurrent;a.rotationPrevious=a.rotationCurrent;a.walkSpeedOld=a.walkSpeed;a.headYawOld=a.headYaw;a.flapOld=a.flap;a.flapSpeedOld=a.flapSpeed;a.swellOld=a.fuseTicks/30f;
    }
    void EndRenderTick(Actor a)
    {
        SettleIdleHeadBody(a);
        a.renderCurrent=a.health.transform.position;
        a.rotationCurrent=a.health.transform.rotation;
        // A mounted mob has its walk cycle zeroed so its legs stay still.
        if(a.health.IsMounted){a.walkSpeed=a.walkSpeedOld=a.walk=0;return;}
        Vector3 delta=a.renderCurrent-a.renderPrevious;
        float speed=new Vector2(delta.x,delta.z).magnitude/motor.unitsPerBlock;
        // walkSpeed eases 40% of the way toward its target each tick. The target is horizontal
        // blocks per tick × 4, capped at 1, or × 25 capped at 3 for the creaking. For example,
        // moving 0.1 blocks gives a target of 0.4, so a walkSpeed of 0 becomes 0.16.
        a.walkSpeed+=(Mathf.Min(speed*(a.definition.id=="minecraft:creaking"?25:4),a.definition.id=="minecraft:creaking"?3:1)-a.walkSpeed)*.4f;a.walk+=a.walkSpeed;
    }
    void LateUpdate()
    {
        // Mobs are only drawn in the game mode while it is not paused. The projectile renderers
        // below run on every frame.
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
            // Skips actors with no body or visual, actors with a NativeClone and actors on a
            // shoulder.
            if(a.health==null||a.VisualRoot==null
                ||a.NativeClone!=null
                ||a.parrotShoulder!=0)continue;
            // Repeats the teleport check, since the body can move between ticks.
            if((a.health.transform.position-a.renderCurrent).sqrMagnitude>16*motor.unitsPerBlock*motor.unitsPerBlock)ResetInterpolation(a);
            a.VisualRoot.SetPositionAndRotation(Vector3.Lerp(a.renderPrevious,a.renderCurrent,alpha),Quaternion.Slerp(a.rotationPrevious,a.rotationCurrent,alpha));
            if(a.pose==null)continue;
            // Dead mobs still get blended position and rotation, but only the ender dragon keeps
            // its special rendering.
            if(a.health.IsDead)
            {
                if(a.definition.id=="minecraft:ender_dragon")RenderBoss(a,alpha);
                continue;
            }
            // Removes the part of this tick's walk step that has not yet passed at this alpha.
            // Babies cycle their limbs three times as fast.
            float aggregateWalk=(a.walk-a.walkSpeed*(1-alpha))*(a.IsBaby?3:1);
            a.pose.SetSeated(a.health.IsMounted);
            // Head pitch comes only from the command value when the mob has no AI. Any player or
            // mob target flags the mob as aggressive.
            a.pose.Animate(aggregateWalk,Mathf.Min(Mathf.Lerp(a.walkSpeedOld,a.walkSpeed,alpha),1),
                Mathf.LerpAngle(a.headYawOld,a.headYaw,alpha), a.CommandNoAI?a.CommandPitch:0, a.HasPlayerTarget||a.mobTarget!=null,
                Mathf.Lerp(a.swellOld,a.fuseTicks/30f,alpha));
            // age - 1 + alpha gives a time between the last tick and the current one.
            a.pose.AnimateSpecial(a,a.age-1+alpha);
            RenderHappyGhast(a,alpha);
            a.pose.AnimateSimpleMob(a,a.age-1+alpha);a.pose.AnimateVillager(a,a.age-1+alpha);RenderBoss(a,alpha);a.pose.AnimateElementalMob(a,a.age-1+alpha);a.pose.AnimateUtilityMob(a,a.age-1+alpha);RenderPassiveMob(a,alpha);
            RenderAquaticMob(a,alpha);
            a.pose.AnimateAmphibian(a,alpha);a.pose.AnimateRideable(a,a.age-1+alpha);a.pose.AnimateCompanion(a,a.age-1+alpha);a.pose.AnimateWildPassive(a,a.age-1+alpha);a.pose.AnimateSniffer(a,a.age-1+alpha);a.pose.AnimateSchoolWildlife(a,a.age-1+alpha);a.pose.AnimateRaidMob(a,a.age-1+alpha);a.pose.AnimatePhantom(a,a.age-1+alpha);a.pose.AnimateDrowned(a,a.age-1+alpha,false);a.pose.AnimatePiglin(a,a.age-1+alpha,false);a.pose.AnimateShulker(a,a.age-1+alpha);a.pose.AnimateBreeze(a,a.age-1+alpha,false);a.pose.AnimateCreaking(a,a.age-1+alpha);
            if(a.definition.id=="minecraft:endermite")a.pose.AnimateEndermite(a.age-1+alpha);
            // The chicken's flap phase and speed are blended here, which replaces the per-tick
            // value set in TickChicken.
            if(a.definition.id=="minecraft:chicken")a.pose.Flap((MinecraftPhysics.Sin(Mathf.Lerp(a.flapOld,a.flap,alpha))+1)*Mathf.Lerp(a.flapSpeedOld,a.flapSpeed,alpha));
            if(a.definition.id=="minecraft:sheep")a.pose.Eat(a.eatTicks,alpha,a.IsBaby?.5f:1);
        }
    }
    bool buildingSnowGolem;
    Actor riddenHappyGhast, happyCollisionExcluded, happyLastDismounted;
    int happyPlayerBoardingUntil;
    static readonly string[] HarnessColors;
    int naturalSpawnCountdown;bool naturalSchoolBoundsCaptured;MinecraftPlayerStats.Difficulty naturalSpawnDifficulty=MinecraftPlayerStats.Difficulty.Normal;
    static readonly string[] NaturalSchoolMobs;
    /// <summary>
    /// Relative weights in the same order as NaturalSchoolMobs.
    /// </summary>
    static readonly int[] NaturalSchoolWeights;
    Actor riddenLlama;
    static PiglinBarterCatalog piglinBarters;Actor riddenAnimal;SchoolMinecraft.MinecraftInput animalRiderInput;
    static readonly System.Collections.Generic.Dictionary<string,string>silverfishHosts;
    static readonly Vector3Int[] wildlifeDirections;
    Actor shulkerCollisionExcluded;
    static readonly Vector3Int[] shulkerFaces;
    bool snifferEggListener;
    long villageTicks;
    static readonly System.Collections.Generic.Dictionary<string,string> villagerJobs;
    int shoulderSitTick;static readonly string[] PandaGenes;
}
