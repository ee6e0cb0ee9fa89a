/*
 * Holds all of the mutable per-mob state for one entity in MinecraftEntityWorld. This includes its
 * Definition, its MinecraftNpcHealth component and its poses, plus many fields grouped by mob
 * family, such as dragon, wither, warden, enderman, aquatic mobs, pets, mounts, villagers and
 * others. Apart from two dragon history lookups and a set of read-only computed properties, it has
 * no behaviour of its own. Its internal fields are open to any code in the assembly, while public
 * properties with internal setters let outside code read them but not assign them. Many values
 * come as an older and a newer sample of the same quantity, such as flap and flapOld or
 * renderPrevious and renderCurrent. Computed properties such as Height combine several fields at
 * read time.
 */
using System.Collections.Generic;
using SchoolMinecraft;
using UnityEngine;
using UnityEngine.AI;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    public sealed class Actor
    {
        /// <summary>
        /// WitherPowered dereferences this without a null check, so it must be assigned before that
        /// property is read. TargetEntity hands out this same object when the actor is another
        /// actor's mobTarget.
        /// </summary>
        public MinecraftNpcHealth health;
        /// <summary>
        /// Height reads definition.id and definition.height, so this must be non-null before Height
        /// is used. Ids carry the "minecraft:" prefix added by the Definition constructor, which is
        /// why the comparisons in Height include it.
        /// </summary>
        public MinecraftEntityWorld.Definition definition;
        public MinecraftEntityPose pose;
        public MinecraftEntityPose adultPose;
        public MinecraftEntityPose babyPose;
        /// <summary>
        /// Any value below zero makes IsBaby true. Zero and above count as adult unless zombieBaby
        /// is set.
        /// </summary>
        public int growingAge;
        public int eggTime;
        /// <summary>
        /// Forces IsBaby to true whatever growingAge holds, which switches Height to the baby
        /// dimensions.
        /// </summary>
        public bool zombieBaby;
        public float flap;
        public float flapSpeed;
        public int age;
        public int attackCooldown;
        public int fuseTicks;
        public int bowTicks;
        public int deathAge;
        public bool sheared;
        public bool lootDropped;
        public bool exploded;
        public Vector3 wander;
        internal float vertical;
        internal float vx;
        internal float vz;
        internal float walk;
        internal float previousHealth;
        internal float fallDistance;
        internal bool grounded;
        internal int pathAge;
        internal Vector3 waypoint;
        internal Transform body;
        /// <summary>
        /// TargetEntity reads this to report the target's health; a null here makes TargetEntity
        /// return null.
        /// </summary>
        internal Actor mobTarget;
        internal Actor threat;
        internal int sensorTicks;
        internal int eatTicks;
        internal int eatGoalTicks;
        internal int unseenTicks;
        internal int seeTime;
        internal int temptCooldown;
        internal int damageRevision;
        internal int pathCorner;
        internal bool mobRetaliating;
        internal bool strafingClockwise;
        internal bool strafingBackwards;
        internal bool usingBow;
        internal bool panicking;
        internal bool tempting;
        internal int mobTargetUnseen;
        internal Actor parent;
        /// <summary>
        /// Readonly, so the reference never changes after construction: path calculations have to
        /// fill this existing NavMeshPath rather than assign a new one.
        /// </summary>
        internal readonly NavMeshPath path = new NavMeshPath();
        internal Vector3[] corners;
        internal Vector3 pathDestination;
        /// <summary>
        /// Paired with renderCurrent, and rotationPrevious likewise with rotationCurrent: each pair
        /// holds an older and a newer sample of the same value.
        /// </summary>
        internal Vector3 renderPrevious;
        internal Vector3 renderCurrent;
        internal Quaternion rotationPrevious;
        internal Quaternion rotationCurrent;
        internal float walkSpeed;
        internal float walkSpeedOld;
        internal float headYaw;
        internal float headYawOld;
        internal float flapOld;
        internal float flapSpeedOld;
        internal float swellOld;
        internal float stepDistance;
        public bool CommandNoAI;
        public float CommandPitch;
        internal bool motionReady;
        internal DVec motionPosition;
        internal DBox motionBox;
        internal Vector3 lastMotionPosition;
        public Vector3 specialVelocity;
        internal Vector3 dragonAnchor;
        internal Vector3 dragonDestination;
        internal float dragonTurn;
        internal float dragonFlap;
        internal float dragonFlapOld;
        internal float dragonSittingDamage;
        internal float dragonHealthBefore;
        internal int dragonPhaseAge;
        internal int dragonCharge;
        internal int dragonFlames;
        internal int dragonHistoryIndex;
        internal bool dragonBlocked;
        internal MinecraftDragonBreathCloud dragonCloud;
        /// <summary>
        /// Two entries each, addressed by index 0 and 1, as are WitherHeadYaw and WitherHeadPitch.
        /// Readonly fixes only the array references, so the element values stay writable.
        /// </summary>
        internal readonly int[] witherNext = new int[2];
        internal readonly int[] witherIdle = new int[2];
        /// <summary>
        /// Three slots, the same length as witherPlayers. Slots that were never assigned stay null.
        /// </summary>
        internal readonly MinecraftNpcHealth[] witherTargets = new MinecraftNpcHealth[3];
        internal readonly bool[] witherPlayers = new bool[3];
        public readonly float[] WitherHeadYaw = new float[2];
        public readonly float[] WitherHeadPitch = new float[2];
        /// <summary>
        /// Read-only view of witherInvul; outside code cannot change the value through this
        /// property.
        /// </summary>
        public int WitherInvulnerableTicks
        {
            get
            {
                return witherInvul;
            }
        }
        /// <summary>
        /// True once health falls to half of the maximum or lower. With MaxHealth 300, Health 150
        /// gives true and 150.5 gives false. Reads health directly, so health must be set.
        /// </summary>
        public bool WitherPowered
        {
            get
            {
                return (health.Health <= health.MaxHealth * 0.5f);
            }
        }
        public MinecraftNativeNpcClone NativeClone
        {
            get;
            internal set;
        }
        public bool IsBaby
        {
            get
            {
                return (((growingAge < 0) || zombieBaby));
            }
        }
        /// <summary>
        /// Camels return early with one of four fixed heights chosen by camelSitting and IsBaby, so
        /// aquaticScale and the other adjustments never apply to them. For other mobs the base is 1
        /// for a warden in the emerging or digging pose; otherwise it is the BabyDimensions height
        /// for babies or definition.height. That base is multiplied by 0.7 for a goat with
        /// goatAirTicks above zero, then by aquaticScale. Finally, 0.4 is subtracted for a digging
        /// sniffer. Example: a base of 2.0 gives 1.6 while digging, and an airborne goat with base
        /// 1.3 gives 0.91.
        /// </summary>
        public float Height
        {
            get
            {
                if (MinecraftEntityWorld.IsCamel(definition.id))
                {
                    return camelSitting ? (IsBaby ? 0.425f : 0.945f) : (IsBaby ? 1.4f : 2.375f);
                }
                return ((((definition.id == "minecraft:warden") && ((WardenPose == "emerging") || (WardenPose == "digging"))) ? 1F : (IsBaby ? MinecraftEntityWorld.BabyDimensions(definition.id).y : definition.height)) * (((definition.id == "minecraft:goat") && (goatAirTicks > 0)) ? 0.7F : 1F) * aquaticScale) - (((definition.id == "minecraft:sniffer") && (snifferState == "digging")) ? 0.4F : 0F);
            }
        }
        /// <summary>
        /// Defaults to "standing". Height matches only the exact strings "emerging" and "digging",
        /// so any other value leaves the normal height in place.
        /// </summary>
        public string WardenPose
        {
            get;
            internal set;
        } = "standing";
        /// <summary>
        /// The readonly reference means this one list stays with the actor and can only be changed
        /// in place.
        /// </summary>
        internal readonly List<WardenSuspect> wardenSuspects = new List<WardenSuspect>();
        internal WardenVibration wardenVibration;
        internal int wardenDigCooldown = 1200;
        internal int wardenSniffCooldown;
        internal int wardenDisturbanceTicks;
        internal int wardenVibrationCooldown;
        internal int wardenRecentProjectile;
        internal int wardenTouchCooldown;
        internal int wardenSonicCooldown;
        internal int wardenPoseDuration;
        internal int wardenWanderDelay;
        internal Vector3 wardenDisturbance;
        public int WardenPoseTicks
        {
            get;
            internal set;
        }
        public int WardenAttackTicks
        {
            get;
            internal set;
        }
        public int WardenTendrilTicks
        {
            get;
            internal set;
        }
        public int WardenHeartTicks
        {
            get;
            internal set;
        }
        public int WardenAnger
        {
            get;
            internal set;
        }
        public bool EndermanCreepy
        {
            get;
            internal set;
        }
        internal int endermanAngerTicks;
        internal int endermanPendingStare;
        internal int endermanStareSoundAt = -400;
        internal int endermanRainTick = -1;
        internal int endermanTeleportTicks;
        internal int endermanTargetChanged;
        public bool EndermanStaredAt
        {
            get;
            internal set;
        }
        public string EndermanCarriedBlock
        {
            get;
            internal set;
        }
        /// <summary>
        /// Has no initializer, so it stays null until something assigns a dictionary; readers need
        /// to allow for null.
        /// </summary>
        public Dictionary<string, string> EndermanCarriedState
        {
            get;
            internal set;
        }
        internal int ageLockParticleTicks;
        internal int frogJumpStart;
        internal int amphibianVariant;
        internal int amphibianMoisture;
        internal int playDeadTicks;
        internal int huntPause;
        internal int tongueTicks;
        internal int tongueCooldown;
        internal int hopDelay;
        internal int eggLayTicks;
        internal int tadpoleAge;
        /// <summary>
        /// Starting air values differ by field: amphibianAir starts at 4800, while waterAir and
        /// utilityAir start at 300.
        /// </summary>
        internal int amphibianAir = 4800;
        internal int dolphinPlayTime;
        internal int waterSearchTick = -100;
        internal bool pregnant;
        internal bool ageLocked;
        internal bool turtleWasBaby;
        internal Vector3 turtleHome;
        internal Vector3Int? turtleEggCell;
        internal Vector3? pregnancyWater;
        internal MinecraftNpcHealth waterEnemy;
        internal MinecraftNpcHealth tongueTarget;
        internal bool waterEnemyPlayer;
        /// <summary>
        /// Multiplier applied inside Height after the goat factor and before the sniffer
        /// subtraction. The default 1 leaves heights unchanged; 0.5 would turn a height of 2.0 into
        /// 1.0.
        /// </summary>
        internal float aquaticScale = 1f;
        internal MinecraftItemStack dolphinToy;
        internal LineRenderer frogTongue;
        internal int animalLoveTicks;
        internal int animalBreedTicks;
        internal int animalForcedAge;
        internal int animalGrowthParticles;
        internal Actor animalPartner;
        internal float swimSpeed;
        internal int fishVariant;
        internal int salmonType = 1;
        internal int puffState;
        internal int inflateTicks;
        internal int deflateTicks;
        internal int waterAir = 300;
        internal int waterGoalTicks;
        internal int waterSchoolTicks;
        internal int glowDarkTicks;
        internal Actor fishLeader;
        internal Vector3 waterDestination;
        internal Vector3 squidDirection;
        internal bool waterDestinationValid;
        internal bool fromBucket;
        internal float waterPosePhase;
        internal float waterPosePhaseOld;
        internal float squidTentacle;
        internal float squidTentacleOld;
        internal float squidPitch;
        internal float squidPitchOld;
        internal float squidRoll;
        internal float squidRollOld;
        internal float squidPhaseSpeed;
        internal float guardianTail;
        internal float guardianTailOld;
        /// <summary>
        /// guardianSpikes and its Old copy both start at 1, so the first older and newer samples
        /// agree.
        /// </summary>
        internal float guardianSpikes = 1F;
        internal float guardianSpikesOld = 1F;
        internal int guardianBeamTicks = -10;
        internal int elderEffectOffset;
        internal LineRenderer guardianBeam;
        internal MaterialPropertyBlock guardianBeamProperties;
        internal MinecraftEntityPose[] fishModels;
        internal string aquaticModel;
        internal bool beeStored;
        internal MinecraftPlacedBlock beeHive;
        internal Vector3Int beeHiveCell;
        internal int beeHiveTicks;
        internal int beeHiveMinimum;
        internal int beeHiveCooldown;
        internal int beeHiveSearch;
        /// <summary>
        /// Backing value for the public WitherInvulnerableTicks property.
        /// </summary>
        internal int witherInvul;
        internal int witherBreak;
        internal int witherAmbient;
        public int BreezePoseStart;
        public string BreezePose = "idle";
        public int BreezeSlideBackStart = -100;
        internal int breezeTimer;
        internal int breezeJumpCooldown;
        internal int breezeShootCooldown;
        internal int breezeShootMemory;
        internal int breezeWhirl;
        internal Vector3 breezeDestination;
        internal Vector3 breezeJumpVelocity;
        internal bool petTamed;
        internal bool petSitting;
        internal bool petOrderedSit;
        internal bool petFollowing;
        internal bool ocelotTrusting;
        internal bool catCrouching;
        internal bool catSprinting;
        internal bool catSelectedPlayer;
        internal bool wolfWet;
        internal string petVariant;
        internal string petSoundVariant;
        internal int petCollar = 14;
        internal int petAngryTicks;
        internal int petTeleportCooldown;
        internal int petAvoidTicks;
        internal int petLeapTicks;
        internal int companionAmbientTime;
        internal float wolfShake;
        internal float wolfShakeOld;
        internal float wolfBeg;
        internal float wolfBegOld;
        internal MinecraftItemStack wolfArmor;
        internal bool wolfArmorAbsorbed;
        internal Vector3 temptPlayerPosition;
        internal Vector2 temptPlayerAngles;
        internal int rabbitVariant;
        internal int rabbitJumpTicks;
        internal int rabbitHopStart = -1;
        internal int rabbitJumpDuration;
        internal int rabbitJumpDelay;
        internal int rabbitIdleDelay;
        internal int rabbitCarrotTicks;
        internal int rabbitIdleStart = -1;
        internal int rabbitGardenDelay;
        internal bool rabbitWasGrounded;
        internal bool rabbitCollision;
        public int copperWeather;
        public int copperState;
        public int copperAnimationStart;
        public int copperIdleStart = -1;
        internal int copperCooldown;
        internal int copperInteraction;
        internal int copperNextIdle;
        public long copperNextWeather = -1;
        internal int copperVisitExpiry;
        internal int copperStuck;
        internal int copperDamageRevision;
        /// <summary>
        /// Both start as constructed stacks rather than null, as do wildHeld and allayCollected, so
        /// members such as IsEmpty can be read without a null check.
        /// </summary>
        public MinecraftItemStack copperHeld = new MinecraftItemStack();
        public MinecraftItemStack copperAntenna = new MinecraftItemStack();
        internal MinecraftContainerBlock copperTarget;
        internal bool copperOpened;
        /// <summary>
        /// A set, so a cell added twice is stored once.
        /// </summary>
        internal readonly HashSet<Vector3Int> copperVisited = new HashSet<Vector3Int>();
        /// <summary>
        /// Nullable cell that stays null until a home is assigned.
        /// </summary>
        public Vector3Int? CreakingHome;
        public bool CreakingCanMove = true;
        public bool CreakingActive;
        public bool CreakingTearingDown;
        public int CreakingAttackStart = -100;
        public int CreakingSwayStart = -100;
        public int CreakingDeathStart = -100;
        public bool CreakingEyes;
        internal int creakingIdle;
        internal int creakingFlicker;
        internal int creakingStuck;
        /// <summary>
        /// The getter is public, but only assembly code can set it. GhastCharging also requires it
        /// to be true.
        /// </summary>
        public bool HasPlayerTarget
        {
            get;
            internal set;
        }
        public string chickenVariant = "temperate";
        public float flapping = 1;
        public Transform VisualRoot
        {
            get;
            internal set;
        }
        /// <summary>
        /// Returns null when there is no mobTarget. Otherwise it returns that actor's health
        /// component, which is itself null if it was never set.
        /// </summary>
        public MinecraftNpcHealth TargetEntity
        {
            get
            {
                return ((mobTarget == null) ? null : mobTarget.health);
            }
        }
        public string FluidKind
        {
            get;
            internal set;
        }
        public float FluidDepth
        {
            get;
            internal set;
        }
        public int EatingTicks
        {
            get
            {
                return eatTicks;
            }
        }
        public string Goal
        {
            get;
            internal set;
        } = "idle";
        public int DragonPhase
        {
            get;
            internal set;
        }
        internal int dragonPendingPart = 2;
        internal int dragonPendingPartTick = -1;
        internal int strafeTime = -1;
        /// <summary>
        /// True only for DragonPhase values 5, 6 and 7. The default 0 and every other value count
        /// as not sitting.
        /// </summary>
        public bool DragonSitting
        {
            get
            {
                return ((DragonPhase == 5) || (DragonPhase == 6) || (DragonPhase == 7));
            }
        }
        public float DragonFlap
        {
            get
            {
                return dragonFlap;
            }
        }
        /// <summary>
        /// Two 64-entry ring buffers read relative to dragonHistoryIndex. The lookups below mask
        /// with 63, which works only because the length is a power of two, so resizing these arrays
        /// needs a matching mask.
        /// </summary>
        internal readonly float[] dragonHistoryYaw = new float[64];
        internal readonly float[] dragonHistoryY = new float[64];
        /// <summary>
        /// Reads the entry offset steps behind dragonHistoryIndex. The &amp; 63 mask wraps negative
        /// results: index 2 with offset 5 gives -3 &amp; 63 = 61. An offset of 64 returns the same
        /// entry as an offset of 0.
        /// </summary>
        public float DragonHistoricalYaw(int offset)
        {
            return dragonHistoryYaw[(dragonHistoryIndex - offset) & 63];
        }
        /// <summary>
        /// Uses the same wrapping lookup as DragonHistoricalYaw, over the Y history.
        /// </summary>
        public float DragonHistoricalY(int offset)
        {
            return dragonHistoryY[(dragonHistoryIndex - offset) & 63];
        }
        /// <summary>
        /// Eight Bounds structs stored in place; the readonly array reference keeps the count
        /// fixed.
        /// </summary>
        internal readonly Bounds[] dragonParts = new Bounds[8];
        public bool DrownedSwimming;
        public bool DrownedThrowing;
        internal bool drownedShell;
        internal int drownedSeen;
        internal int drownedRanged = -1;
        internal float drownedSwimSpeed;
        internal bool eggWasGrounded;
        public int CubeSize
        {
            get;
            internal set;
        } = 1;
        public float CubeSquish
        {
            get;
            internal set;
        }
        public float CubeSquishOld
        {
            get;
            internal set;
        }
        internal float cubeSquishTarget;
        internal float cubeYaw;
        internal int cubeJumpDelay;
        internal int cubeRandomDirection;
        internal bool cubeWasGrounded;
        internal bool cubeSplit;
        internal int blazeStep;
        internal int blazeAttackTime;
        public bool BlazeCharged
        {
            get;
            internal set;
        }
        internal int blazeLastSeen;
        internal int blazeHeightTimer;
        internal float blazeHeightOffset = 0.5F;
        public int ElementalSwingTicks
        {
            get;
            internal set;
        }
        internal int snowSeeTicks;
        internal int snowAttackTime = -1;
        public bool SnowGolemPumpkin
        {
            get;
            internal set;
        } = true;
        internal MinecraftEndCrystals.Crystal nearestCrystal;
        internal MinecraftCrystalBeam crystalBeam;
        internal bool dragonCrystalDamage;
        public bool EndermitePersistent;
        internal int endermiteLife;
        public bool GolemPlayerCreated;
        public int GolemAttackTicks;
        public int GolemFlowerTicks;
        internal int golemAnger;
        internal int golemDamageRevision;
        internal int golemCrack;
        internal MinecraftNpcHealth golemTarget;
        internal Actor flowerTarget;
        internal float specialHeadPitch;
        internal float specialHeadPitchOld;
        internal bool specialInitialized;
        internal bool specialPlayerTarget;
        internal MinecraftNpcHealth specialTarget;
        internal Vector3 ghastDestination;
        internal bool ghastHasDestination;
        internal int ghastFloatDuration;
        internal int ghastChargeTime;
        internal int ghastAmbientTime;
        /// <summary>
        /// Needs both a charge time above 10 and a player target. A ghastChargeTime of 10 gives
        /// false, 11 with HasPlayerTarget set gives true, and any charge time gives false without a
        /// player target.
        /// </summary>
        public bool GhastCharging
        {
            get
            {
                return ((ghastChargeTime > 10) && HasPlayerTarget);
            }
        }
        public int GhastChargeTicks
        {
            get
            {
                return ghastChargeTime;
            }
        }
        internal int goatJumpSearch;
        internal int goatJumpPrepare;
        internal float goatJumpY;
        internal Vector3 goatJumpStart;
        internal Vector3 goatJumpTarget;
        internal bool happyInitialized;
        internal bool happyWasBaby;
        internal bool happyHomeSet;
        internal bool happyWanted;
        internal int happyStillTicks;
        internal int happyFloatTicks;
        internal int happyForcedAge;
        internal int happyFeedParticles;
        internal int happyPathTicks;
        internal int happyPathIndex;
        internal int happyAmbientTicks;
        internal Vector3 happyHome;
        internal Vector3 happyTarget;
        internal Vector3 happyPathGoal;
        internal float happyHomeRadius;
        internal MinecraftItemStack happyHarness;
        internal MinecraftEntityPose happyHarnessPose;
        internal Transform happyGoggles;
        internal Transform happyBody;
        internal Vector3 happyGogglesPosition;
        /// <summary>
        /// Null when there is no harness or the stack is empty. Otherwise it returns the item id
        /// with its first 10 and last 8 characters removed. The id must therefore be at least 18
        /// characters long or Substring throws ArgumentOutOfRangeException; exactly 18 characters
        /// yields an empty string.
        /// </summary>
        public string HarnessColor
        {
            get
            {
                return (((happyHarness != null) && !happyHarness.IsEmpty)) ? happyHarness.id.Substring(10, ((happyHarness.id.Length - 10) - 8)) : null;
            }
        }
        /// <summary>
        /// True whenever happyPassengers has any entry, whether it is a player or an NPC.
        /// </summary>
        public bool HappyHasPassengers
        {
            get
            {
                return (happyPassengers.Count != 0);
            }
        }
        public bool HappyStill
        {
            get
            {
                return happyStillTicks > 0;
            }
        }
        public int HappyPassengerCount
        {
            get
            {
                return happyPassengers.Count;
            }
        }
        /// <summary>
        /// The capacity of 4 is only an initial allocation. List grows past it, so it does not cap
        /// the passenger count.
        /// </summary>
        internal readonly List<HappyPassenger> happyPassengers = new List<HappyPassenger>(4);
        internal readonly List<Vector3> happyPath = new List<Vector3>();
        internal bool headBodyReady;
        internal int headStableTicks;
        internal float lastStableHeadWorldYaw;
        internal int hoglinAttackTicks;
        internal int hoglinConversionTicks;
        internal int hoglinTargetTicks;
        internal int hoglinPacified;
        internal int hoglinRetreatTicks;
        internal int hoglinSensorTicks;
        internal bool hoglinImmune;
        internal bool hoglinCannotBeHunted;
        internal bool hoglinRetreatPlayer;
        internal Vector3? hoglinRepellent;
        internal MinecraftNpcHealth hoglinRetreatTarget;
        internal int nautilusDash;
        internal int nautilusCharge;
        internal int nautilusHuntCooldown;
        internal int nautilusAnger;
        internal int nautilusJump;
        internal bool nautilusJumpHeld;
        internal bool nautilusPlayerAngry;
        internal Vector3 nautilusChargeStart;
        internal Vector3 nautilusChargeVector;
        internal Vector3 nautilusHome;
        internal string nautilusVariant = "temperate";
        internal string nautilusModel = "zombie_nautilus";
        internal MinecraftNpcHealth nautilusTarget;
        internal bool llamaTamed;
        internal bool llamaChest;
        internal bool goatScreaming;
        internal bool mooshroomBrown;
        internal int llamaVariant;
        internal int llamaTemper;
        internal int llamaSpitCooldown;
        internal int goatRamCooldown;
        internal int goatJumpCooldown;
        internal int goatPrepare;
        internal int goatRamTicks;
        internal bool goatLeftHorn = true;
        internal bool goatRightHorn = true;
        internal int traderDespawn;
        internal Actor caravanHead;
        internal int llamaStrength = 1;
        internal MinecraftNpcHealth llamaEnemy;
        internal MinecraftNpcHealth goatEnemy;
        internal bool llamaEnemyPlayer;
        internal bool goatEnemyPlayer;
        internal float caravanSpeed = 2.1f;
        internal int caravanFarTicks;
        internal Vector3 goatRamTarget;
        internal Vector3 goatRamStart;
        internal float goatHeadLower;
        /// <summary>
        /// Has no initializer, like traderOffers and mountStorage, so it stays null until assigned.
        /// </summary>
        internal MinecraftItemStack[] llamaStorage;
        internal string llamaCarpet;
        internal string mooshroomStew;
        internal List<MinecraftPassiveMobMenu.Offer> traderOffers;
        internal bool passiveLootDropped;
        internal float goatJumpX;
        internal float goatJumpZ;
        internal int goatAirTicks;
        public int PhantomSize;
        internal Vector3 phantomAnchor;
        public float PhantomPitch;
        internal Vector3 phantomWanted;
        internal float phantomAngle;
        internal float phantomRadius;
        internal float phantomHeight;
        internal float phantomMoveSpeed = 0.1f;
        internal float phantomClockwise;
        internal bool phantomSwooping;
        internal bool phantomCollision;
        internal int phantomScan = 20;
        internal int phantomSweep = 10;
        internal int phantomCats;
        public bool PiglinImmuneToZombification;
        public int PiglinTimeInOverworld;
        public int PiglinAngerTicks;
        internal int piglinAngerSound = -1;
        public int PiglinAdmireTicks;
        internal int piglinAdmireDisabled;
        internal int piglinFleeTicks;
        internal int piglinAlertTicks;
        internal int piglinHuntTicks;
        internal Vector3 piglinThreat;
        internal readonly List<MinecraftItemStack> piglinArmor = new List<MinecraftItemStack>();
        internal Vector3 piglinSpearAway;
        internal int PiglinSpearState;
        internal int PiglinSpearTicks;
        internal int piglinSpearContact;
        internal bool piglinSpearReposition;
        internal MinecraftItemStack piglinOffhand;
        internal int powderConversionTicks = -1;
        internal int powderAfflictionTicks;
        internal string SheepColor = "white";
        public int EvokerSpell;
        public int EvokerSpellTicks;
        public int RavagerAttackTicks;
        public int RavagerStunTicks;
        public int RavagerRoarTicks;
        public bool VexCharging;
        internal int evokerWarmup;
        internal int evokerNextSummon;
        internal int evokerNextFangs;
        internal int evokerNextWololo;
        internal Actor evokerSheep;
        internal int vexLife = -1;
        internal Actor vexOwner;
        internal Vector3? vexBound;
        internal Vector3 vexWanted;
        internal bool vexHasWanted;
        internal float ravagerSpeed = 0.3f;
        public bool mountTamed;
        public bool mountSaddle;
        public bool mountChest;
        public bool mountRidden;
        public MinecraftItemStack[] mountStorage;
        public MinecraftItemStack mountArmor = new MinecraftItemStack();
        public int mountTemper;
        public int mountVariant;
        public int horseMarkings;
        public float mountSpeed;
        public float mountJumpStrength;
        public float mountEat;
        public float mountEatOld;
        public float mountRear;
        public float mountRearOld;
        public float mountMouth;
        public float mountMouthOld;
        internal int mountRearTicks;
        internal int mountMouthTicks;
        internal int mountGrassTicks;
        internal int mountJumpTicks;
        internal int mountAmbientTicks;
        internal int mountGallop;
        public bool camelSitting;
        internal int camelIdleStart = -1;
        internal int camelIdleUntil;
        internal int camelPoseDelay;
        public long camelLastPoseTick = -53;
        public bool striderCold;
        public int camelDashTicks;
        public int striderBoostTicks;
        public int striderBoostDuration;
        internal bool mountLastJump;
        internal float mountJumpScale;
        /// <summary>
        /// Uses the same HappyPassenger type as happyPassengers but is a separate list. Its
        /// capacity of 2 is likewise only an initial allocation.
        /// </summary>
        internal readonly List<HappyPassenger> animalPassengers = new List<HappyPassenger>(2);
        public bool Johnny;
        public int BatAnimationStart;
        public bool BatResting = true;
        public int WildlifeSwingTicks;
        public int CrossbowState;
        public int CrossbowChargeDuration = 25;
        public int CrossbowUseTicks;
        public MinecraftItemStack WildlifeWeapon;
        public int ShulkerColor = 16;
        public int ShulkerAttachFace;
        public int ShulkerPeek;
        public float ShulkerOpen;
        public float ShulkerOpenOld;
        internal int shulkerShot = 20;
        internal int shulkerIdlePeek;
        internal Vector3Int? batDestination;
        internal int wildlifeAmbientTime;
        internal int silverfishWakeTicks;
        internal int witchDrinkTicks = -1;
        internal int witchAttackTicks = -1;
        internal int witchSeeTicks;
        internal int crossbowAttackDelay;
        internal int crossbowPathDelay;
        internal int curingTicks = -1;
        internal int huskWetTicks;
        internal int huskConversionTicks = -1;
        internal float spiderBrightness;
        internal int spiderBrightnessTick = -1;
        internal bool spiderClimbing;
        internal bool spiderLeaping;
        internal bool wildlifeRetaliating;
        /// <summary>
        /// witchDrinkTicks starts at -1, so a new witch is not drinking. A value of 0 already
        /// counts as drinking.
        /// </summary>
        public bool WitchDrinking
        {
            get
            {
                return witchDrinkTicks >= 0;
            }
        }
        public string WitchPotion
        {
            get
            {
                return witchPotion;
            }
        }
        /// <summary>
        /// Follows the same convention as WitchDrinking: curingTicks starts at -1, and any value
        /// from 0 upward reports a conversion in progress.
        /// </summary>
        public bool ZombieVillagerConverting
        {
            get
            {
                return curingTicks >= 0;
            }
        }
        public bool SpiderClimbing
        {
            get
            {
                return spiderClimbing;
            }
        }
        internal string witchPotion;
        internal int snifferStateStart;
        internal int snifferStateEnd;
        internal int snifferCooldown;
        internal int snifferChoice;
        internal Vector3Int snifferDig;
        /// <summary>
        /// Starts as "idling". Only the exact value "digging" lowers Height by 0.4.
        /// </summary>
        internal string snifferState = "idling";
        internal readonly List<Vector3Int> snifferExplored = new List<Vector3Int>();
        public MinecraftItemStack sulfurBlock = new MinecraftItemStack();
        public int sulfurPickupTimer;
        public bool sulfurFromBucket;
        public int sulfurFuse = -1;
        public int sulfurMaxFuse = -1;
        internal int sulfurPushCooldown;
        internal int sulfurAgeSize;
        internal MinecraftSulfurCubeData.Profile sulfurProfile;
        internal int utilityAir = 300;
        public int VillagerXp;
        public int VillagerFood;
        public int VillagerRestocks;
        public long VillagerLastRestock;
        internal long villagerLastSlept = -24000;
        internal long villagerLastWoken = -100;
        public bool VillagerSleeping
        {
            get;
            internal set;
        }
        public Vector3 VillagerBedDirection
        {
            get;
            internal set;
        }
        /// <summary>
        /// Both cells are nullable and stay null until assigned.
        /// </summary>
        internal Vector3Int? villagerJob;
        internal Vector3Int? villagerHome;
        internal int villagerOffersLevel;
        internal int villagerJobCheck;
        internal int villagerUnhappy;
        internal int villagerBreedTicks;
        public string VillagerType = "plains";
        public string VillagerProfession = "none";
        public int VillagerLevel = 1;
        /// <summary>
        /// Eight slots built with Range and Select, so each slot holds its own MinecraftItemStack
        /// instance and changing one never affects another. Readonly stops the array from being
        /// replaced, but individual slots can still be reassigned.
        /// </summary>
        internal readonly MinecraftItemStack[] villagerInventory = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, 8), (_ => new MinecraftItemStack())));
        internal int villagerWorkCheck;
        internal int villagerHarvestCheck;
        internal int villagerCompostReady;
        internal long villagerRestockDay;
        /// <summary>
        /// Five counters. The readonly array keeps its length, and values change in place.
        /// </summary>
        internal readonly int[] villagerGossip = new int[5];
        internal long villagerGossipDay;
        internal long villagerGossipTime;
        internal Actor villagerPartner;
        /// <summary>
        /// A set, so each door cell is held at most once.
        /// </summary>
        internal readonly HashSet<Vector3Int> villagerDoors = new HashSet<Vector3Int>();
        internal int foxPounceTicks;
        internal int foxFaceplantTicks;
        internal int foxBerryWait;
        internal int foxBerrySearch;
        internal int parrotShoulder;
        internal int parrotRideCooldown;
        internal string wildVariant = "normal";
        internal string pandaHiddenGene = "normal";
        internal string armadilloState = "idle";
        internal int pandaBambooCheck = -100;
        internal float foxCrouch;
        internal float foxCrouchOld;
        internal float foxPitch;
        internal float foxPitchOld;
        internal bool foxStalking;
        internal MinecraftPlacedBlock foxBerry;
        internal MinecraftEntityPose shoulderPose;
        internal bool wildTamed;
        internal bool wildSit;
        internal bool wildSleeping;
        internal bool wildDancing;
        internal bool foxTrusted;
        internal bool beeNectar;
        internal bool beeStung;
        internal bool allayOwner;
        internal int wildAngryTicks;
        internal int wildIdle;
        internal int wildEatTicks;
        internal int wildPoseStart;
        internal int wildAttackTicks;
        internal int beeSinceSting;
        internal int beePollination;
        internal int armadilloFear;
        internal int armadilloScute;
        internal int allayDuplicateCooldown;
        internal int allayNoteTicks;
        internal int bearWarning;
        internal bool pandaHasBamboo;
        internal float wildStand;
        internal float wildStandOld;
        internal float wildSitAmount;
        internal float wildSitOld;
        internal Vector3 wildDestination;
        internal Vector3 allayNotePosition;
        internal MinecraftItemStack wildHeld = new MinecraftItemStack();
        internal MinecraftPlacedBlock beeFlower;
        internal MinecraftDroppedItem wildPickup;
        internal MinecraftItemStack allayCollected = new MinecraftItemStack();
    }
}
