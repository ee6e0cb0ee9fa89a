/*
 * Simulates one player's movement in fixed steps of 0.05 seconds. Tick takes a MinecraftInput and
 * a collision world, settles sprint, flight, glide, swim and crouch flags, then runs one of three
 * branches (fluid, gliding, or ground and air) that adds acceleration and calls Move. Move clips
 * the motion against the world's boxes with Resolve and ClipAxis, tries a step-up, and sets the
 * collision, ground, fall and bounce state. Public fields hold state between ticks and also the
 * per-tick outputs, which Tick zeroes at its start. previousInput keeps the last tick's input so
 * that presses are detected on their first tick, and many float steps pass through F32 so they
 * round to single precision.
 */
using System;
using System.Collections.Generic;

namespace SchoolMinecraft
{
    /// <summary>
    /// Timing is 20 game ticks per second. The fixed simulation uses the game
    /// rate regardless of render frame rate.
    /// </summary>
    public sealed class MinecraftPhysics
    {
        /// <summary>
        /// Besides the tick length, this is the .05 step by which the sneak edge guard in Move
        /// trims motion, and the per-level target speed for levitation.
        /// </summary>
        public const double TickSeconds = 0.05;
        /// <summary>
        /// position is the feet point, the bottom centre of the box built by BoxAt; velocity
        /// persists between ticks and is added once per tick through Move; lastMovement is the
        /// change in position made by the last Tick.
        /// </summary>
        public DVec position, velocity, lastMovement;
        public bool onGround, sprinting, flying, swimming, gliding, crouching;
        public bool horizontalCollision, verticalCollision, minorHorizontalCollision;
        public bool creative, spectator;
        public PlayerPose pose = PlayerPose.Standing;
        public double fallDistance;
        public float Height => pose == PlayerPose.Standing ? 1.8f : pose == PlayerPose.Crouching ? 1.5f : .6f;
        public float EyeHeight => pose == PlayerPose.Standing ? 1.62f : pose == PlayerPose.Crouching ? 1.27f : .4f;
        public bool canSprint = true;
        public MinecraftAttributes attributes = new MinecraftAttributes();
        public MinecraftEnvironment environment = new MinecraftEnvironment();
        /// <summary>
        /// Counters that Tick lowers by one while above zero: sprintTrigger and flightTrigger hold
        /// a 7-tick double-tap window, jumpDelay holds 10 ticks between jumps while jump is held,
        /// and ticks counts Tick calls.
        /// </summary>
        public int jumpDelay, sprintTrigger, flightTrigger, ticks;
        /// <summary>
        /// Outputs set to zero at the start of each Tick and added to during it, for the caller to
        /// read after Tick returns.
        /// </summary>
        public float exhaustionThisTick, fallDamageThisTick, flyIntoWallDamageThisTick, landingFallDistanceThisTick;
        /// <summary>
        /// Last tick's input, used to detect fresh presses of jump and forward and to read last
        /// tick's sneak for crouching.
        /// </summary>
        MinecraftInput previousInput;
        /// <summary>
        /// Reused across calls; shapes is cleared and refilled by every Collides and Move call, so
        /// its contents hold only until the next such call.
        /// </summary>
        readonly List<DBox> shapes = new List<DBox>();
        readonly List<float> stepCandidates = new List<float>();
        readonly List<double> detailedCoordinates = new List<double>();
        static readonly float[] sine = CreateSine();
        public DBox Bounds => BoxAt(position, Height);
        /// <summary>
        /// The box is 0.6 wide in x and z around the feet and extends height upward; for example,
        /// feet (10,64,5) with height 1.8 gives (9.7,64,4.7) to (10.3,65.8,5.3).
        /// </summary>
        public static DBox BoxAt(DVec feet, double height) => new DBox(feet + new DVec(-.3f, 0, -.3f), feet + new DVec(.3f, height, .3f));
        static float[] CreateSine()
        {
            // Holds sine sampled at index / 10430.378350470453 for each of the 65536 indices,
            // which Sin and Cos read instead of calling Math.Sin.
            float[] values = new float[65536];
            for (int i = 0; i < values.Length; i++) values[i] = (float)Math.Sin(i / 10430.378350470453);
            return values;
        }
        /// <summary>
        /// The angle in radians is scaled to an index, and the long cast with &amp; 65535 wraps any
        /// angle, negatives included, into the table; Cos reads 16384 entries further on, a quarter
        /// of the table.
        /// </summary>
        public static float Sin(double a) => sine[(int)((long)(a * 10430.378350470453) & 65535)];
        public static float Cos(double a) => sine[(int)((long)(a * 10430.378350470453 + 16384) & 65535)];
        static double Clamp(double v, double lo, double hi) => Math.Min(Math.Max(v, lo), hi);
        /// <summary>
        /// Scales the loss 1 - f by modifier and clamps the result to [0,1], so modifier 1 returns
        /// f unchanged; for example, f .6 with modifier .5 gives 1 - .4 × .5 = .8.
        /// </summary>
        public static float ModifiedFriction(float f, float modifier) => F32(Clamp(F32(1 - F32(F32(1 - f) * modifier)), 0, 1));
        /// <summary>
        /// The cast to float and the byte round trip make the value exactly a single-precision
        /// number even when the expression was computed in double.
        /// </summary>
        static float F32(double value) => BitConverter.ToSingle(BitConverter.GetBytes((float)value), 0);
        /// <summary>
        /// Turns the direction keys into a horizontal vector. The key vector is normalized and
        /// scaled by .98, the multiplier and the crouch multiplier, then stretched along diagonals
        /// and capped at 1. Forward alone gives (0,0,.98). Forward plus right normalizes to .707
        /// each and scales to .693, then a ratio of 1 gives scale min(.98 × 1.414, 1) = 1, so the
        /// result is (.707,0,.707). Opposite keys cancel, and a zero multiplier returns zero.
        /// </summary>
        public static DVec ModifyInput(MinecraftInput input, float multiplier, float crouchMultiplier = 1)
        {
            float x = F32((input.right ? 1f : 0f) - (input.left ? 1f : 0f)), z = F32((input.forward ? 1f : 0f) - (input.backward ? 1f : 0f));
            float length = F32(Math.Sqrt(F32(F32(x * x) + F32(z * z)))); if (length == 0) return default;
            x = F32(x / length); z = F32(z / length);
            x = F32(x * .98f); z = F32(z * .98f);
            x = F32(x * multiplier); z = F32(z * multiplier);
            x = F32(x * crouchMultiplier); z = F32(z * crouchMultiplier);
            length = F32(Math.Sqrt(F32(F32(x * x) + F32(z * z)))); if (length == 0) return default;
            float reciprocal = F32(1f / length), nx = F32(x * reciprocal), nz = F32(z * reciprocal);
            float ax = Math.Abs(nx), az = Math.Abs(nz);
            float ratio = F32(az > ax ? ax / az : az / ax);
            float scale = Math.Min(F32(length * F32(Math.Sqrt(F32(1f + F32(ratio * ratio))))), 1f);
            return new DVec(F32(nx * scale), 0, F32(nz * scale));
        }
        /// <summary>
        /// Scales a local move vector (x right, z forward) by speed and turns it by the yaw in
        /// degrees. Vectors longer than 1 are normalized first, and near-zero ones give zero. Yaw
        /// 90 turns forward (0,0,1) into (speed,0,0).
        /// </summary>
        public static DVec Relative(DVec input, float speed, float unityYaw)
        {
            if (input.LengthSquared < 1E-7) return default;
            if (input.LengthSquared > 1) input *= 1 / Math.Sqrt(input.LengthSquared);
            input *= speed; float yaw = -unityYaw * (float)(Math.PI / 180), sin = Sin(yaw), cos = Cos(yaw);
            return new DVec(input.x * cos - input.z * sin, input.y, input.z * cos + input.x * sin);
        }
        /// <summary>
        /// Tick asks this with heights 1.8 and 1.5 to decide crouching, and UpdatePose asks it with
        /// each pose's height.
        /// </summary>
        public bool Fits(IMinecraftCollisionWorld world, double height) => !Collides(world, BoxAt(position, height).Deflate(1E-7));
        bool Collides(IMinecraftCollisionWorld world, DBox box)
        {
            // Fetches the candidate shapes for the box and reports whether any of them overlaps
            // it.
            shapes.Clear(); world.GetShapes(box, shapes);
            foreach (var shape in shapes) if (box.Intersects(shape)) return true; return false;
        }
        /// <summary>
        /// Advances one 0.05-second step. State flags are settled first, then a held jump, gravity
        /// and current are applied, exactly one movement branch runs (and calls Move), and pose and
        /// previousInput are updated last.
        /// </summary>
        public void Tick(MinecraftInput input, IMinecraftCollisionWorld world)
        {
            ticks++; exhaustionThisTick = fallDamageThisTick = flyIntoWallDamageThisTick = landingFallDistanceThisTick = 0;
            if (sprintTrigger > 0) sprintTrigger--; if (flightTrigger > 0) flightTrigger--; if (jumpDelay > 0) jumpDelay--;
            // Flight survives only in creative or spectator, and spectator always flies.
            if (!creative && !spectator) flying = false; if (spectator) flying = true;
            bool inFluid = environment.fluid == FluidKind.Water;
            // Swimming needs sprint and water; it starts only with eyes underwater and continues
            // while those conditions hold.
            swimming = !flying && sprinting && inFluid && (swimming || environment.eyesInWater);
            // Crouching follows last tick's sneak, and it is forced when a 1.8-high box does not
            // fit but a 1.5-high one does.
            crouching = !flying && !swimming && Fits(world, 1.5) && (previousInput.sneak || !Fits(world, 1.8f));
            // True on the tick the pose is still Swimming after swimming ended; it applies crouch
            // speed and blocks starting a sprint, as crouching does.
            bool leavingSwimming = pose == PlayerPose.Swimming && !swimming;
            bool forwardKey = input.forward && !input.backward, previousForwardKey = previousInput.forward && !previousInput.backward;
            bool cannotStartSprinting = attributes.usingItem && !attributes.itemAllowsSprint;
            bool canStartSprinting = !attributes.blindness && (canSprint || creative || spectator) && (flying || !inFluid || environment.eyesInWater);
            // Sneaking last tick, an item that forbids sprint, or holding back cancels a pending
            // double tap.
            if (previousInput.sneak || cannotStartSprinting || input.backward) sprintTrigger = 0;
            // Double-tap sprint: the first fresh forward press opens a 7-tick window, and a second
            // fresh press inside it starts sprinting; holding the sprint key with forward starts
            // it directly.
            if (!sprinting && forwardKey && canStartSprinting && !cannotStartSprinting && !(gliding && !environment.eyesInWater) && !((crouching || leavingSwimming) && !environment.eyesInWater))
            { if (!previousForwardKey) { if (sprintTrigger > 0) sprinting = true; else sprintTrigger = 7; } if (input.sprint) sprinting = true; }
            // A wall hit ends sprint unless it is minor, meaning the actual motion stayed close to
            // the input direction (see Move).
            bool forwardRestricted = horizontalCollision && !minorHorizontalCollision;
            bool clientFluidState = !(!attributes.blindness && (canSprint || creative) && inFluid) || (!forwardKey && !onGround && !input.sneak);
            // While swimming, sprint ends according to clientFluidState; otherwise it ends when it
            // could not start, forward is released, or a non-minor wall is hit.
            bool stopSprinting = sprinting && (swimming ? clientFluidState : (!canStartSprinting || !forwardKey || forwardRestricted)); if (stopSprinting) sprinting = false;
            bool flightToggled = false;
            // In creative, a second fresh jump press within 7 ticks toggles flight, and turning it
            // on while on the ground also jumps. While swimming the toggle is skipped and
            // flightTrigger stays set.
            if (creative && !spectator && input.jump && !previousInput.jump)
            {
                if (flightTrigger == 0) flightTrigger = 7;
                else if (!swimming) { flying = !flying; flightToggled = true; flightTrigger = 0; if (flying && onGround) Jump(input); }
            }
            // A fresh jump press in the air with elytraEquipped starts gliding; the next line
            // cancels it on ground, in fluid, while flying, or under levitation.
            if (input.jump && !previousInput.jump && !flightToggled && !onGround && !environment.climbable && !flying && !inFluid && attributes.elytraEquipped && attributes.levitationLevel == 0) gliding = true;
            if ((onGround || flying || inFluid || !attributes.elytraEquipped || attributes.levitationLevel > 0)) gliding = false;
            if (inFluid && input.sneak && !flying) velocity.y -= .04f;
            // Vertical flight thrust is (jump - sneak) × flyingSpeed × 3, so with jump held and
            // flyingSpeed .05 it adds .15.
            if (flying) velocity.y += F32(F32(((input.jump ? 1 : 0) - (input.sneak ? 1 : 0)) * attributes.flyingSpeed) * 3);
            // Tiny speeds snap to zero: horizontal below .003 in length (9E-06 squared) and
            // vertical below .003.
            if (velocity.HorizontalSquared < 9E-06) { velocity.x = 0; velocity.z = 0; }
            if (Math.Abs(velocity.y) < .003) velocity.y = 0;
            // Held jump: in any fluid deeper than .4 it adds .04 upward each tick; otherwise it
            // jumps from ground, or from water no deeper than .4, at most once per 10 ticks.
            // Releasing jump clears the delay.
            if (input.jump && !flying)
            {
                if (environment.fluid != FluidKind.None && environment.fluidDepth > .4) velocity.y += .04f;
                else if ((onGround || (inFluid && environment.fluidDepth > 0)) && jumpDelay == 0) { Jump(input); jumpDelay = 10; }
            }
            else jumpDelay = 0;
            float useMultiplier = attributes.usingItem ? attributes.itemUseMultiplier : 1f;
            var move = ModifyInput(input, useMultiplier, crouching || leavingSwimming ? attributes.sneakingSpeed : 1f);
            // Slow falling caps gravity at .01 only while not moving upward.
            double gravity = attributes.slowFalling && velocity.y <= 0 ? Math.Min(attributes.gravity, .01) : attributes.gravity;
            if (attributes.slowFalling || attributes.levitationLevel > 0 || flying || environment.climbable || inFluid) fallDistance = 0;
            if (!flying) velocity += environment.flow;
            // Snapshots for lastMovement, for the step-out test in fluid, and for the flying
            // damping after the branches.
            DVec previous = position; double beforeY = velocity.y;
            bool inAnyFluid = environment.fluid != FluidKind.None && !flying;
            if (swimming)
            {
                // Swimming steers vertical speed toward minus the sine of pitch, so looking down
                // (positive pitch) gives a negative target. Speed moves 8.5% of the way when the
                // target is below -.2 and 6% otherwise, and upward targets apply only with jump
                // held or waterAtSwimHeight.
                double swimPitch = -Sin(input.pitch * (float)(Math.PI / 180));
                if (swimPitch <= 0 || input.jump || environment.waterAtSwimHeight) velocity.y += (swimPitch - velocity.y) * (swimPitch < -.2 ? .085 : .06);
            }
            float speed = MovementSpeed;
            if (inAnyFluid)
            {
                // falling is read before moving, for FluidGravity. Water keeps .8 of horizontal
                // speed (.9 sprinting). waterEfficiency, halved off the ground, blends that toward
                // .546 and blends acceleration from .02 toward MovementSpeed, so efficiency 1 on
                // the ground gives .546 and full land speed. dolphinsGrace overrides this to .96.
                bool falling = velocity.y <= 0; float water = sprinting ? .9f : .8f, activation = .02f;
                float efficiency = attributes.waterEfficiency * (onGround ? 1 : .5f);
                if (environment.fluid == FluidKind.Water && efficiency > 0) { water += (.54600006f - water) * efficiency; activation += (speed - activation) * efficiency; }
                if (environment.fluid == FluidKind.Water && attributes.dolphinsGrace) water = .96f;
                velocity += Relative(move, environment.fluid == FluidKind.Water ? activation : .02f, input.yaw);
                Move(velocity, input, world, gravity);
                if (environment.fluid == FluidKind.Water)
                {
                    if (horizontalCollision && environment.climbable) velocity.y = .2;
                    velocity = FluidGravity(velocity.Multiply(water, .8000000119f, water), gravity, falling);
                }
                else
                {
                    // In other fluids, shallow (depth .4 or less) halves horizontal speed, keeps
                    // .8 vertical and applies FluidGravity, while deeper fluid halves every
                    // component; both then subtract a quarter of gravity.
                    velocity = environment.fluidDepth <= .4 ? FluidGravity(velocity.Multiply(.5, .8000000119f, .5), gravity, falling) : velocity * .5;
                    velocity.y -= gravity / 4;
                }
                // The test box sits at the start height plus velocity.y plus .6; after a wall hit,
                // if that box is free, vertical speed becomes .3 so the player climbs out of the
                // fluid.
                DVec stepMove = new DVec(velocity.x, velocity.y + .6f - position.y + previous.y, velocity.z);
                if (horizontalCollision && !Collides(world, Bounds.Move(stepMove))) velocity.y = .3f;
            }
            else if (gliding && !environment.climbable)
            {
                // Wall damage from gliding is (horizontal speed lost × 10 - 3), floored at zero;
                // losing .8 in one tick gives 5.
                double oldHorizontal = Math.Sqrt(velocity.HorizontalSquared);
                velocity = Glide(velocity, input.yaw, input.pitch, gravity);
                Move(velocity, input, world, gravity);
                if (horizontalCollision) flyIntoWallDamageThisTick += Math.Max(0, (float)((oldHorizontal - Math.Sqrt(velocity.HorizontalSquared)) * 10 - 3));
            }
            else
            {
                // Off the ground, friction is 1. On the ground, acceleration is speed × .216 /
                // friction³ when friction is above .6, and plain speed otherwise; friction .98
                // gives about .23 × speed. In the air it is .02, .026 when sprinting, or
                // flyingSpeed (doubled when sprinting) while flying.
                float friction = onGround ? ModifiedFriction(environment.friction, attributes.frictionModifier) : 1;
                float acceleration = onGround ? (friction > .6 ? F32(speed * F32(.21600002f / F32(F32(friction * friction) * friction))) : speed) : flying ? attributes.flyingSpeed * (sprinting ? 2 : 1) : sprinting ? .025999999f : .02f;
                velocity += Relative(move, acceleration, input.yaw);
                // Climbables cap horizontal speed at ±.15 and descent at .15, and sneaking stops
                // descent except on scaffolding.
                if (environment.climbable && !flying)
                {
                    velocity.x = Clamp(velocity.x, -.15f, .15f); velocity.z = Clamp(velocity.z, -.15f, .15f); velocity.y = Math.Max(velocity.y, -.15f);
                    if (input.sneak && !environment.scaffolding && velocity.y < 0) velocity.y = 0;
                }
                Move(velocity, input, world, gravity);
                // Pushing into a wall or holding jump on a climbable climbs at .2 per tick.
                if ((horizontalCollision || input.jump) && environment.climbable && !flying) velocity.y = .2;
                // Levitation moves vertical speed 20% of the way toward .05 per level each tick,
                // instead of applying gravity.
                if (attributes.levitationLevel > 0) velocity.y += (TickSeconds * attributes.levitationLevel - velocity.y) * .2;
                else velocity.y -= gravity;
                // Horizontal damping is friction × .91 and vertical damping is .98, both
                // adjustable by airDragModifier; in the air this leaves .91, and on friction .6 it
                // gives .546.
                float ground = F32(friction * ModifiedFriction(.91f, attributes.airDragModifier));
                velocity = velocity.Multiply(ground, ModifiedFriction(.98f, attributes.airDragModifier), ground);
            }
            // Flying discards this tick's vertical result and keeps 60% of the vertical speed from
            // before the branch; landing ends flight except for spectators.
            if (flying) { velocity.y = beforeY * .6; if (onGround && !spectator) flying = false; }
            if (onGround) gliding = false;
            lastMovement = position - previous;
            if (!creative && !spectator)
            {
                // Distance is counted in rounded hundredths: full 3D when swimming or with eyes
                // underwater, horizontal otherwise. Water costs .01 per unit and a sprint on the
                // ground .1, so .28 sprinted gives 28 hundredths, which is .028.
                int distance = (int)Math.Floor((float)Math.Sqrt(swimming || environment.eyesInWater ? lastMovement.LengthSquared : lastMovement.HorizontalSquared) * 100 + .5f);
                if (inFluid) exhaustionThisTick += .01f * distance * .01f;
                else if (onGround && sprinting) exhaustionThisTick += .1f * distance * .01f;
            }
            // Pose uses this tick's sneak, while crouch speed used last tick's.
            UpdatePose(input, world); previousInput = input;
        }
        /// <summary>
        /// The base value minus frost slowdown, × (1 + .2 per speed level), × (1 - .15 per slowness
        /// level), × 1.3 when sprinting, clamped to [0,1024]; for example, .1 with speed level 1
        /// while sprinting gives .1 × 1.2 × 1.3 = .156.
        /// </summary>
        public float MovementSpeed
        {
            get
            {
                double value = attributes.movementSpeed - environment.frostSlowdown;
                value *= 1 + .2f * attributes.speedLevel; value *= 1 + -.15f * attributes.slownessLevel;
                if (sprinting) value *= 1.3f;
                return F32(Clamp(value, 0, 1024));
            }
        }
        void Jump(MinecraftInput input)
        {
            // A jump never lowers a higher upward speed, and a strength of 1E-5 or less does
            // nothing. A sprint jump adds .2 along the yaw's forward direction, the same direction
            // Relative gives for forward.
            float jump = attributes.jumpStrength * environment.jumpFactor + .1f * attributes.jumpBoost;
            if (jump <= 1E-5f) return;
            velocity.y = Math.Max(jump, velocity.y);
            if (sprinting) { float angle = -input.yaw * (float)(Math.PI / 180); velocity += new DVec(-Sin(angle) * .2, 0, Cos(angle) * .2); }
            if (!creative) exhaustionThisTick += sprinting ? .2f : .05f;
        }
        void UpdatePose(MinecraftInput input, IMinecraftCollisionWorld world)
        {
            // If even a .6-high box does not fit, the pose is left as it is. Otherwise the desired
            // pose is used when its height fits, falling back to Crouching and then Swimming;
            // spectators always get the desired pose.
            if (!Fits(world, .6f)) return;
            PlayerPose desired = swimming ? PlayerPose.Swimming : gliding ? PlayerPose.FallFlying : input.sneak && !flying ? PlayerPose.Crouching : PlayerPose.Standing;
            double desiredHeight = desired == PlayerPose.Crouching ? 1.5f : desired == PlayerPose.Standing ? 1.8f : .6f;
            pose = spectator || Fits(world, desiredHeight) ? desired : Fits(world, 1.5) ? PlayerPose.Crouching : PlayerPose.Swimming;
        }
        /// <summary>
        /// Skipped while sprinting or with zero gravity. It subtracts gravity / 16, except that
        /// when falling with v.y within .003 of gravity / 16 and not within .003 of .005, v.y
        /// becomes -.003.
        /// </summary>
        DVec FluidGravity(DVec v, double gravity, bool falling)
        { if (gravity != 0 && !sprinting) v.y = falling && Math.Abs(v.y - .005) >= .003 && Math.Abs(v.y - gravity / 16) < .003 ? -.003 : v.y - gravity / 16; return v; }
        /// <summary>
        /// Builds a look vector from yaw and pitch. Gravity is cut by up to 75% as the look nears
        /// level, falling speed is turned into motion along the look, and looking up trades
        /// horizontal speed for 3.2 times that much lift. Horizontal velocity is then steered 10%
        /// toward the look at the current speed, and the result is damped by .99 horizontally and
        /// .98 vertically.
        /// </summary>
        public static DVec Glide(DVec v, float yaw, float pitch, double gravity)
        {
            float p = pitch * (float)(Math.PI / 180), y = F32(yaw * (float)(Math.PI / 180));
            DVec look = new DVec(F32(Sin(y) * Cos(p)), -Sin(p), F32(Cos(y) * Cos(p)));
            double lookH = Math.Sqrt(look.HorizontalSquared), vH = Math.Sqrt(v.HorizontalSquared), cos = Math.Pow(Math.Cos(p), 2);
            v.y += gravity * (-1 + cos * .75);
            if (v.y < 0 && lookH > 0) { double amount = v.y * -.1 * cos; v += new DVec(look.x * amount / lookH, amount, look.z * amount / lookH); }
            if (p < 0 && lookH > 0) { double lift = vH * -Sin(p) * .04; v += new DVec(-look.x * lift / lookH, lift * 3.2, -look.z * lift / lookH); }
            if (lookH > 0) v += new DVec((look.x / lookH * vH - v.x) * .1, 0, (look.z / lookH * vH - v.z) * .1);
            return v.Multiply(.99000000953674316, .98000001907348633, .99000000953674316);
        }
        bool CanFall(IMinecraftCollisionWorld world, double x, double z, double height)
        {
            // Tests the slab of space from the box's bottom down by height, shifted by (x,z) and
            // pulled in 1E-7 at the sides; true means nothing supports it.
            DBox b = Bounds; return !Collides(world, new DBox(new DVec(b.min.x + x + 1E-7, b.min.y - height - 1E-7, b.min.z + z + 1E-7), new DVec(b.max.x + x - 1E-7, b.min.y, b.max.z + z - 1E-7)));
        }
        /// <summary>
        /// Applies one tick's displacement and updates collision flags, fall distance and bounce
        /// from the result; Tick calls it once from whichever branch runs.
        /// </summary>
        public void Move(DVec delta, MinecraftInput input, IMinecraftCollisionWorld world, double gravity = .08)
        {
            if (spectator) { position += delta; onGround = horizontalCollision = verticalCollision = false; return; }
            // Webs and powder snow scale the displacement and zero the stored velocity.
            if (environment.web) { delta = delta.Multiply(.25, .05f, .25); velocity = default; }
            else if (environment.powderSnow) { delta = delta.Multiply(.9f, 1.5, .9f); velocity = default; }
            // Edge guard while sneaking on or just above the ground: each horizontal component
            // shrinks in .05 steps until the shifted box has support within stepHeight, first x,
            // then z, then both together. For example, x .12 over an edge tries .07, then .02,
            // then 0.
            if (!flying && delta.y <= 0 && input.sneak && (onGround || (fallDistance < attributes.stepHeight && !CanFall(world, 0, 0, attributes.stepHeight - fallDistance))))
            {
                double x = Math.Sign(delta.x) * TickSeconds, z = Math.Sign(delta.z) * TickSeconds;
                while (delta.x != 0 && CanFall(world, delta.x, 0, attributes.stepHeight)) delta.x = Math.Abs(delta.x) <= TickSeconds ? 0 : delta.x - x;
                while (delta.z != 0 && CanFall(world, 0, delta.z, attributes.stepHeight)) delta.z = Math.Abs(delta.z) <= TickSeconds ? 0 : delta.z - z;
                while (delta.x != 0 && delta.z != 0 && CanFall(world, delta.x, delta.z, attributes.stepHeight)) { delta.x = Math.Abs(delta.x) <= TickSeconds ? 0 : delta.x - x; delta.z = Math.Abs(delta.z) <= TickSeconds ? 0 : delta.z - z; }
            }
            // The shapes are fetched once, for the swept region stretched up by stepHeight, so the
            // step attempts below reuse the same list.
            DBox box = Bounds; shapes.Clear(); world.GetShapes(box.Expand(delta).Expand(new DVec(0, attributes.stepHeight, 0)), shapes);
            DVec actual = Resolve(box, delta, shapes);
            bool clippedDownward = delta.y != actual.y && delta.y < 0;
            // A step-up is tried only when horizontal motion was clipped and the box was on the
            // ground or landed during this move. Candidate heights are shape bottoms and tops, or
            // a detailed shape's step coordinates, measured from the landed floor. The lowest
            // candidate that gains horizontal distance wins, and its y is rebased onto the
            // original box.
            if (attributes.stepHeight > 0 && (clippedDownward || onGround) && (delta.x != actual.x || delta.z != actual.z))
            {
                DBox ground = clippedDownward ? box.Move(new DVec(0, actual.y, 0)) : box;
                stepCandidates.Clear();
                foreach (DBox raw in shapes) { DBox shape = raw; if (shape.detail != null)
                    { detailedCoordinates.Clear(); shape.detail.GetStepCoordinates(detailedCoordinates); foreach (double c in detailedCoordinates) AddStep((float)(c - ground.min.y), (float)actual.y); continue; }
                    AddStep((float)(shape.min.y - ground.min.y), (float)actual.y); AddStep((float)(shape.max.y - ground.min.y), (float)actual.y); }
                stepCandidates.Sort();
                foreach (float candidate in stepCandidates)
                { DVec lifted = Resolve(ground, new DVec(delta.x, candidate, delta.z), shapes); if (lifted.HorizontalSquared > actual.HorizontalSquared) { lifted.y -= box.min.y - ground.min.y; actual = lifted; break; } }
            }
            // Moves of length 1 or more let a world that implements IMinecraftFallResetWorld clear
            // fall distance along the path.
            if (fallDistance != 0 && actual.LengthSquared >= 1 && world is IMinecraftFallResetWorld fallReset && fallReset.ResetsFallDistance(position, actual)) fallDistance = 0;
            // The move is applied unless it is tiny and also noticeably shorter than requested.
            if (actual.LengthSquared > 1E-7 || delta.LengthSquared - actual.LengthSquared < 1E-7) position += actual;
            bool x2 = Math.Abs(delta.x - actual.x) >= 1E-5, z2 = Math.Abs(delta.z - actual.z) >= 1E-5;
            // onGround means a downward move was clipped during this call.
            horizontalCollision = x2 || z2; verticalCollision = delta.y != actual.y; onGround = verticalCollision && delta.y < 0;
            DVec desired = Relative(ModifyInput(input, 1, 1), 1, input.yaw);
            // A collision is minor when the actual horizontal motion is within .1396 radians of
            // the input direction.
            minorHorizontalCollision = horizontalCollision && desired.HorizontalSquared >= 1E-5 && actual.HorizontalSquared >= 1E-5 && Math.Acos(Clamp((desired.x * actual.x + desired.z * actual.z) / Math.Sqrt(desired.HorizontalSquared * actual.HorizontalSquared), -1, 1)) < .13962633907794952;
            double effectiveBounciness = attributes.bounciness;
            if (onGround)
            {
                landingFallDistanceThisTick = Math.Max(landingFallDistanceThisTick, (float)fallDistance);
                // Damage on landing is floor(fallDistance - safeFallDistance), not below zero, and
                // none is dealt in creative, while flying, in powder snow, on a bouncy block or in
                // fluid; a fall of 5.5 with a safe distance of 3 gives 2.
                if (!creative && !flying && !environment.powderSnow && environment.bounce == 0 && environment.fluid == FluidKind.None) fallDamageThisTick += Math.Max(0, (float)Math.Floor(fallDistance + 1E-6 - attributes.safeFallDistance));
                fallDistance = 0;
            }
            else if (actual.y < 0) fallDistance -= actual.y;
            if (input.sneak) effectiveBounciness = 0;
            // A blocked horizontal component reverses, scaled by bounciness; sneaking or
            // bounciness 0 zeroes it.
            if (x2) velocity.x *= -effectiveBounciness;
            if (z2) velocity.z *= -effectiveBounciness;
            if (verticalCollision)
            {
                // On landing, bounce applies only when falling faster than one tick of gravity and
                // not sneaking, and it uses the larger of the attribute and the block's bounce.
                // The new vertical speed reverses the old one, corrected by the fraction of the
                // move made, times bounciness; with bounciness 0 it becomes 0.
                if (onGround) effectiveBounciness = -velocity.y > gravity && !input.sneak ? Math.Max(effectiveBounciness, environment.bounce) : 0;
                double ratio = effectiveBounciness > 0 && velocity.y != 0 ? actual.y / velocity.y : 0;
                double carry = effectiveBounciness > 0 ? 1 + ratio * (ModifiedFriction(.98f, attributes.airDragModifier) - 1) : 1;
                velocity.y = (ratio * gravity - velocity.y) * carry * effectiveBounciness;
            }
            // movementEfficiency weakens the block's speed factor: efficiency 0 gives speedFactor
            // and efficiency 1 gives 1, so a factor of .4 with efficiency .5 gives .7.
            float slown = environment.speedFactor + attributes.movementEfficiency * (1 - environment.speedFactor);
            velocity.x *= slown; velocity.z *= slown;
        }
        /// <summary>
        /// Candidates outside [0, stepHeight], equal to the already resolved y, or already listed
        /// are dropped.
        /// </summary>
        void AddStep(float step, float skip) { if (step >= 0 && step <= attributes.stepHeight && step != skip && !stepCandidates.Contains(step)) stepCandidates.Add(step); }
        /// <summary>
        /// Clips delta one axis at a time against every shape, moving the box after each pass. y
        /// goes first, then the horizontal axis with the larger movement (x on a tie), then the
        /// other. For example, delta (.1,-.5,.3) resolves y, then z, then x.
        /// </summary>
        public static DVec Resolve(DBox box, DVec delta, IList<DBox> shapes)
        {
            DVec actual = default; bool xFirst = Math.Abs(delta.x) < Math.Abs(delta.z);
            for (int pass = 0; pass < 3; pass++)
            {
                int axis = pass == 0 ? 1 : pass == 1 == xFirst ? 2 : 0;
                double amount = delta.Get(axis); DBox moved = box.Move(actual);
                foreach (DBox shape in shapes) amount = ClipAxis(moved, shape, axis, amount);
                actual.Set(axis, amount);
            }
            return actual;
        }
        /// <summary>
        /// Returns how far the box may move along the axis: amounts under 1E-7 give 0, and detailed
        /// shapes decide for themselves. Obstacles that do not overlap on the other two axes, where
        /// touching does not count, leave the amount unchanged. An obstacle ahead limits the move
        /// to the gap, so a box with max x 4.7 moving .5 toward min x 5 gets .3.
        /// </summary>
        public static double ClipAxis(DBox box, DBox obstacle, int axis, double amount)
        {
            if (Math.Abs(amount) < 1E-7) return 0;
            if (obstacle.detail != null) return obstacle.detail.ClipAxis(box, axis, amount);
            for (int dimension = 0; dimension < 3; dimension++) if (dimension != axis && (box.max.Get(dimension) <= obstacle.min.Get(dimension) + 1E-7 || box.min.Get(dimension) >= obstacle.max.Get(dimension) - 1E-7)) return amount;
            if (amount > 0 && box.max.Get(axis) <= obstacle.min.Get(axis) + 1E-7) return Math.Min(amount, obstacle.min.Get(axis) - box.max.Get(axis));
            if (amount < 0 && box.min.Get(axis) >= obstacle.max.Get(axis) - 1E-7) return Math.Max(amount, obstacle.max.Get(axis) - box.min.Get(axis));
            return amount;
        }
        /// <summary>
        /// Resistance reduces the power, half the old horizontal velocity is kept, and power pushes
        /// away from (fromX, fromZ) after normalizing that direction. On the ground, vertical speed
        /// becomes half plus power, capped at .4; in the air it is unchanged.
        /// </summary>
        public void Knockback(double power, double fromX, double fromZ)
        { power *= 1 - attributes.knockbackResistance; double distance = Math.Sqrt(fromX * fromX + fromZ * fromZ); if (power <= 0 || distance < 1E-5) return; velocity = new DVec(velocity.x / 2 - fromX / distance * power, onGround ? Math.Min(.4, velocity.y / 2 + power) : velocity.y, velocity.z / 2 - fromZ / distance * power); }
    }
}
