/*
 * Spawns extra runtime copies of the school's native NPCs in Minecraft mode and runs them there.
 * Create clones a template while the copy is inactive, disables its native scripts and rewires
 * their player and controller references by reflection. It then places the copy at the requested
 * feet and activates it. Each frame, Update enables the native scripts only while the mode is
 * running and unpaused, the NPC is alive, physics does not own its motion, and any agent is bound
 * to the navmesh. A static registry of enabled copies lets static hooks forward Baldi and Crafters
 * calls, route player contact, pick a visible guilty bully, and add bully colliders as blocking
 * shapes.
 */
using System.Collections.Generic;
using System.Reflection;
using SchoolMinecraft;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// With this low execution order, this Update runs before scripts that keep the default order, so
/// the on/off decision for the native scripts is already made when their own Update runs in the
/// same frame.
/// </summary>
[DefaultExecutionOrder(-2000)]
public sealed class MinecraftNativeNpcClone : MonoBehaviour {
	/// <summary>
	/// Copies add themselves in OnEnable and remove themselves in OnDisable and OnDestroy, so the
	/// static hooks below only ever visit enabled copies.
	/// </summary>
	static readonly List<MinecraftNativeNpcClone> clones = new List<MinecraftNativeNpcClone>();
	MinecraftIntegrationManager manager;
	MinecraftEntityWorld world;
	MinecraftEntityWorld.Actor actor;
	NavMeshAgent agent;
	GameObject wanderObject;
	/// <summary>
	/// Holds every native script found on the copy, including those on inactive children; SetLogic
	/// switches them all together.
	/// </summary>
	readonly List<Behaviour> logic = new List<Behaviour>();
	public MinecraftNpcHealth Health { get; private set; }
	public bool NavigationReady { get; private set; }
	/// <summary>
	/// Offset from the feet up to the transform origin. For example, an agent baseOffset of 1 with
	/// a world Y scale of 2 gives (0, 2, 0), so FeetPosition is 2 units below the transform.
	/// </summary>
	Vector3 pivot;
	/// <summary>
	/// Set only after Create has finished wiring, so Update, TryBindNavigation and SimulateTick do
	/// nothing for a component that Create did not set up.
	/// </summary>
	bool initialized;
	PlaytimeScript playtime;
	BullyScript bully;
	/// <summary>
	/// The host school's own objects, captured so RestorePlayerReferences can give the player back
	/// these references after a copy has borrowed them.
	/// </summary>
	PlaytimeScript originalPlaytime;
	NavMeshAgent originalSweep, originalPrize;
	Transform originalPrizeTransform;
	JumpRopeScript rope;
	public Vector3 FeetPosition { get { return transform.position - pivot; } }
	// This nested object's Y origin is its center, not its feet. Its bounds therefore begin below
	// the NPC feet and would otherwise look into the basement.
	public Bounds MovementBounds {
		get {
			var b = Health.BodyBounds;
			var min = b.min;
			var max = b.max;
			min.y = FeetPosition.y;
			// Keeps the box at least 0.01 tall, so it is never flat or inverted when the body's
			// top lies below the feet.
			max.y = Mathf.Max(max.y, min.y + 0.01f);
			b.SetMinMax(min, max);
			return b;
		}
	}
	public static MinecraftNativeNpcClone Create(MinecraftEntityWorld world, MinecraftNpcHealth template, Transform parent, Vector3 feet) {
		// Inactive inside Baldi's own NPC hierarchy until scripts can safely cache spawn, sight,
		// walkmesh, and pathing state. Activation then runs through Unity's real spawn lifecycle.
		var holder = new GameObject("Native NPC initialization");
		holder.transform.SetParent(parent, false);
		holder.SetActive(false);
		var clone = Object.Instantiate(template.gameObject, holder.transform);
		clone.name = template.gameObject.name;
		// Deactivating the copy itself keeps it inactive when it is later moved out of the holder,
		// until initialized has been set.
		clone.SetActive(false);
		template.RestoreClonePresentation(clone);
		MinecraftNativeNpcClone marker;
		if (!clone.TryGetComponent(out marker)) {
			marker = clone.AddComponent<MinecraftNativeNpcClone>();
		}
		MinecraftNpcHealth health;
		if (!clone.TryGetComponent(out health)) {
			health = clone.AddComponent<MinecraftNpcHealth>();
		}
		marker.world = world;
		marker.manager = world.GetComponent<MinecraftIntegrationManager>();
		marker.Health = health;
		// Configures the health component with the template's EntityId minus its first seven
		// characters.
		marker.Health.Configure(template.EntityId.Substring(7));
		marker.Health.IsRuntimeSpawned = true;
		marker.agent = clone.GetComponent<NavMeshAgent>();
		if (marker.agent != null) {
			// The agent stays off so that activation cannot snap it onto the navmesh; only
			// TryBindNavigation turns it on, after it has checked a walkable point.
			marker.agent.enabled = false;
			marker.pivot = Vector3.up * marker.agent.baseOffset * Mathf.Abs(clone.transform.lossyScale.y);
			marker.agent.updatePosition = true;
		} else {
			// Free-roaming NPCs still need collision geometry for wall blocking, but there is no
			// NavMeshAgent to provide a pivot. Preserve the template's visible foot placement while
			// using the same manually-integrated floor simulation.
			marker.pivot = Vector3.up * (clone.transform.position.y - MinecraftNpcHealth.SpawnGeometry(clone).min.y);
		}
		// Every native script is disabled before ConfigureReferences runs, so none of them runs
		// with the template's references.
		foreach (var b in clone.GetComponentsInChildren<MonoBehaviour>(true)) {
			if (IsNativeLogic(b)) { marker.logic.Add(b); b.enabled = false; }
		}
		marker.ConfigureReferences(template, parent);
		clone.transform.SetParent(parent, true);
		// The parent change keeps the world pose, and this line then overwrites the position so
		// the feet land exactly on the requested point.
		clone.transform.position = feet + marker.pivot;
		marker.initialized = true;
		clone.SetActive(true);
		// Native Start() may immediately move the agent from a position outside the navmesh. First
		// place it on the verified nearest walkable point, then enable navigation.
		marker.TryBindNavigation();
		// Agentless copies have no navigation to wait for, so their scripts start at once. Copies
		// with an agent get their scripts enabled through TryBindNavigation, either here or later
		// from Update.
		if (marker.agent == null) marker.SetLogic(true);
		Object.Destroy(holder);
		return marker;
	}
	static bool IsNativeLogic(MonoBehaviour behaviour) {
		return behaviour is BaldiScript || behaviour is PrincipalScript || behaviour is PlaytimeScript ||
			   behaviour is BullyScript || behaviour is FirstPrizeScript || behaviour is SweepScript || behaviour is CraftersScript;
	}
	/// <summary>
	/// Outside Minecraft mode, or for any transform other than the manager's, this returns the
	/// native direction unchanged. Otherwise it aims at half the simulated player height. For
	/// example, Height 1.8 and unitsPerBlock 2 aim 1.8 units above the player position.
	/// </summary>
	public static Vector3 PlayerSightDirection(Transform player, Vector3 origin, Vector3 nativeDirection) {
		var manager = MinecraftIntegrationManager.Instance;
		if (manager == null || !manager.isMinecraftMode || player != manager.transform || manager.minecraftController == null || manager.minecraftController.Simulation == null) return nativeDirection;
		return player.position + Vector3.up * manager.minecraftController.Simulation.Height * manager.minecraftController.unitsPerBlock * 0.5f - origin;
	}
	void ConfigureReferences(MinecraftNpcHealth template, Transform parent) {
		var player = manager.BaldiPlayer;
		var game = manager.GameController;
		originalPlaytime = game.playtimeScript;
		originalSweep = game.gottaSweep.GetComponent<NavMeshAgent>();
		originalPrize = game.firstPrize.GetComponent<NavMeshAgent>();
		originalPrizeTransform = game.firstPrize.transform;
		rope = player.jumpRopeScreen.GetComponentInChildren<JumpRopeScript>(true);

		// Uses the first logic script whose public "wanderer" field actually holds a selector.
		AILocationSelectorScript wanderer = null;
		foreach (var b in logic) {
			var field = b.GetType().GetField("wanderer");
			if (field != null) { wanderer = field.GetValue(b) as AILocationSelectorScript; if (wanderer != null) break; }
		}
		AILocationSelectorScript privateWanderer = null;
		// The copy gets its own wander target. Cloning the array lets the copy's list change
		// without touching the host's, but the Transforms inside it are shared.
		if (wanderer != null) {
			wanderObject = new GameObject(gameObject.name + " private wander target");
			wanderObject.transform.SetParent(parent, false);
			privateWanderer = wanderObject.AddComponent<AILocationSelectorScript>();
			privateWanderer.newLocation = (Transform[])wanderer.newLocation.Clone();
			privateWanderer.ambience = wanderer.ambience;
			wanderObject.transform.position = wanderer.transform.position;
		}

		// Each public field is looked up by name and assigned only if it exists; "player" is
		// assigned only when its type is Transform.
		foreach (var b in logic) {
			var type = b.GetType();
			var do_Player = type.GetField("player");
			if (do_Player != null && do_Player.FieldType == typeof(Transform)) do_Player.SetValue(b, manager.transform);
			var do_Controller = type.GetField("gc"); if (do_Controller != null) do_Controller.SetValue(b, game);
			var do_Script = type.GetField("ps"); if (do_Script != null) do_Script.SetValue(b, player);
			var do_OtherScript = type.GetField("playerScript"); if (do_OtherScript != null) do_OtherScript.SetValue(b, player);
			var do_Wander = type.GetField("wanderer"); if (do_Wander != null && privateWanderer != null) do_Wander.SetValue(b, privateWanderer);
			var do_WanderTarget = type.GetField("wanderTarget"); if (do_WanderTarget != null && privateWanderer != null) do_WanderTarget.SetValue(b, privateWanderer.transform);
		}

		// Clears chase, cooldown and anger state copied from the template, so the copy starts calm
		// whatever the template was doing.
		var baldi = GetComponent<BaldiScript>();
		if (baldi != null) { baldi.endless = false; baldi.db = false; baldi.coolDown = 0f; }
		playtime = GetComponent<PlaytimeScript>();
		bully = GetComponent<BullyScript>();
		if (playtime != null) { playtime.playerSeen = playtime.playerSpotted = playtime.jumpRopeStarted = playtime.disappointed = false; playtime.coolDown = playtime.playCool = 0f; }
		if (bully != null) { bully.guilt = 0f; bully.activeTime = 0f; bully.spoken = false; }
		var principal = GetComponent<PrincipalScript>();
		if (principal != null) { principal.angry = principal.seesRuleBreak = principal.bullySeen = principal.inOffice = false; principal.coolDown = principal.timeSeenRuleBreak = 0f; }
		var first = GetComponent<FirstPrizeScript>();
		if (first != null) { first.playerSeen = first.hugAnnounced = false; first.crazyTime = first.autoBrakeCool = 0f; first.currentSpeed = first.normSpeed; }
		var sweep = GetComponent<SweepScript>();
		if (sweep != null) { sweep.active = false; sweep.wanders = 0; sweep.coolDown = 0f; }
		var crafters = GetComponent<CraftersScript>();
		if (crafters != null) { crafters.cc = player.cc; crafters.playerCamera = manager.minecraftCamera.transform; crafters.angry = crafters.gettingAngry = false; crafters.anger = 0f; }
	}

	public void BindActor(MinecraftEntityWorld.Actor value) {
		actor = value;
	}
	/// <summary>
	/// The duplicate check keeps a re-enabled copy from being listed twice. Navigation has to be
	/// verified again after every reactivation.
	/// </summary>
	void OnEnable() {
		if (!clones.Contains(this)) clones.Add(this);
		NavigationReady = false;
	}
	System.Collections.IEnumerator Start() {
		// Wait one frame, then reset the bully's native state.
		yield return null;
		if (bully != null) {
			bully.active = true;
			bully.activeTime = 0f;
			bully.waitTime = 0f;
			bully.spoken = false;
		}
	}
	void Update() {
		if (!initialized || manager == null) return;
		// A missing actor counts as not having CommandNoAI set.
		var enabled = manager.isMinecraftMode && !manager.WorldPaused && !Health.IsDead && !Health.PhysicsOwnsMotion && !(actor?.CommandNoAI ?? false);
		// Guarded because isStopped may only be set on an active agent that sits on a NavMesh.
		if (actor != null && actor.CommandNoAI && agent != null && agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
		if (enabled && agent != null && !NavigationReady) TryBindNavigation();
		SetLogic(enabled && (agent == null || NavigationReady));
		// Once this copy's jump rope has ended, the player's playtime reference goes back to the
		// host.
		if (playtime != null && manager.BaldiPlayer.playtime == playtime && !manager.BaldiPlayer.jumpRope) RestorePlayerReferences();
	}
	void SetLogic(bool value) {
		// CommandNoAI overrides every caller, including Create, so a copy with that command can
		// never have its scripts enabled.
		value = value && !(actor?.CommandNoAI ?? false);
		// Only scripts whose state differs are toggled, so OnEnable and OnDisable are not fired
		// every frame. Destroyed entries are skipped.
		foreach (var behaviour in logic) if (behaviour != null && behaviour.enabled != value) behaviour.enabled = value;
	}
	// Navigation is only enabled once a NavMesh.SamplePosition close to the simulated feet is found;
	// until then the manual floor simulation owns movement.
	public void TryBindNavigation() {
		if (!initialized || agent == null || Health.IsMounted || Health.IsDead) return;
		if (agent.enabled && agent.isOnNavMesh) {
			NavigationReady = true;
			SetLogic(manager.isMinecraftMode && !manager.WorldPaused && !Health.PhysicsOwnsMotion);
			return;
		}
		NavigationReady = false;
		UnityEngine.AI.NavMeshHit hit;
		var feet = FeetPosition;
		float tolerance = manager.minecraftController.unitsPerBlock;
		var query = new UnityEngine.AI.NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
		// Searches within half a block and rejects a hit more than 0.12 blocks above or below the
		// feet. With unitsPerBlock 2, that is a 1-unit radius and at most 0.24 units of height
		// difference.
		if (!UnityEngine.AI.NavMesh.SamplePosition(feet, out hit, tolerance * 0.5f, query) || Mathf.Abs(hit.position.y - feet.y) > 0.12f * tolerance) {
			return;
		}
		// The transform is moved before the agent is enabled, so the agent appears on the sampled
		// point. If the agent still is not on the navmesh or Warp fails, the agent is switched off
		// and the old position restored, and the floor simulation carries on from where it was.
		var before = transform.position;
		transform.position = hit.position + pivot;
		agent.enabled = true;
		if (!agent.isOnNavMesh || !agent.Warp(transform.position)) {
			agent.enabled = false;
			transform.position = before;
			return;
		}
		agent.updatePosition = true;
		agent.isStopped = false;
		// The actor's simulated velocities are zeroed because the agent now owns movement.
		if (actor != null) { actor.motionReady = false; actor.vertical = 0f; actor.vx = actor.vz = 0f; }
		NavigationReady = true;
		SetLogic(manager.isMinecraftMode && !manager.WorldPaused && !Health.PhysicsOwnsMotion);
	}
	/// <summary>
	/// A copy with an agent that is enabled and on the navmesh needs nothing from this tick.
	/// </summary>
	public void SimulateTick() {
		if (!initialized || !gameObject.activeInHierarchy || Health.IsDead || Health.PhysicsOwnsMotion) return;
		if (agent != null && (!agent.enabled || !agent.isOnNavMesh)) {
			// Keep the native behaviours off and NavigationReady false until the agent is back on a navmesh.
			NavigationReady = false;
			SetLogic(false);
			world.TickNativeGravity(actor);
			return;
		}
		// Agentless copies fall under world gravity, except an agentless bully, which is left
		// where it stands.
		if (agent == null && bully == null) world.TickNativeGravity(actor);
	}
	void OnDisable() {
		clones.Remove(this);
		RestorePlayerReferences(true);
	}
	void OnDestroy() {
		clones.Remove(this);
		// The wander target lives under the spawn parent, not under the copy, so it has to be
		// destroyed explicitly.
		if (wanderObject != null) Destroy(wanderObject);
		RestorePlayerReferences(true);
	}
	// Return the player's script references to the host school when this copy is switched or destroyed.
	void RestorePlayerReferences(bool force = false) {
		// Without force, an active jump rope keeps the copy's playtime reference so the jump can
		// finish.
		if (manager == null || manager.BaldiPlayer == null) return;
		var player = manager.BaldiPlayer;
		if (playtime != null && player.playtime == playtime) {
			if (force || !player.jumpRope) {
				// When forced while a jump-rope interaction is still active, end it first so the
				// player is not left in the jumping state.
				if (force && manager.isMinecraftMode && player.jumpRope) player.DeactivateJumpRope();
				player.playtime = originalPlaytime;
				if (rope != null && rope.playtime == playtime) rope.playtime = originalPlaytime;
			}
		}
		// Sweep and First Prize references are handed back, and their player flags cleared, only
		// when they point at this copy's agent.
		if (agent != null && player.gottaSweep == agent) { player.sweeping = false; player.gottaSweep = originalSweep; }
		if (agent != null && player.firstPrize == agent) { player.hugging = false; player.firstPrize = originalPrize; player.firstPrizeTransform = originalPrizeTransform; }
	}

	// The original implementations remain the authority for activation checks and physics.
	public static bool PlayerContact(PlayerScript player, Collider other, int phase) {
		var manager = MinecraftIntegrationManager.Instance;
		if (manager == null || !manager.isMinecraftMode || other == null) return false;
		var clone = other.GetComponentInParent<MinecraftNativeNpcClone>();
		if (clone == null) return false;
		if (phase == 2) { clone.RestorePlayerReferences(); return true; }
		// Unavailable or mounted copies, and creative or spectator players, have the contact
		// absorbed with no effect.
		if (!clone.Health.IsAvailable || clone.Health.IsMounted || manager.isCreative || manager.isSpectator) return true;
		// Baldi's contact is handled by MinecraftCombat.
		if (clone.Health.EntityId == "school:baldi") return MinecraftCombat.HandleContact(other);
		// Jump rope starts only when the player is not already jumping and the copy's playCool has
		// run out; the rope screen is pointed at the same script.
		if (phase == 0 && clone.playtime != null && !player.jumpRope && clone.playtime.playCool <= 0f) {
			player.playtime = clone.playtime;
			if (clone.rope != null) clone.rope.playtime = clone.playtime;
			player.ActivateJumpRope();
			return true;
		}
		// A copy with SweepScript grabs the player into its own agent's sweep, with a failsave
		// value of 1.
		if (phase == 1 && clone.GetComponent<SweepScript>() != null) { player.gottaSweep = clone.agent; player.sweeping = true; player.sweepingFailsave = 1f; }
		if (phase == 1 && clone.GetComponent<FirstPrizeScript>() != null && clone.agent != null) {
			// Only a speed strictly above 5 units/sec begins the hug.
			if (clone.agent.velocity.magnitude > 5f) {
				player.firstPrize = clone.agent;
				player.firstPrizeTransform = clone.transform;
				player.hugging = true;
				player.sweepingFailsave = 1f;
			}
		}
		return true;
	}

	// Dispatch a host Baldi call to every embodied Baldi copy while in Minecraft mode. Calls coming
	// from a copy itself are not forwarded.
	public static void ForwardBaldi(BaldiScript source, string action, float value = 0f,
		Vector3 location = default(Vector3)) {
		var manager = MinecraftIntegrationManager.Instance;
		// Calls coming from a copy return here, so one copy's call is never fanned out again to
		// the others.
		if (manager == null || !manager.isMinecraftMode ||
			source.GetComponent<MinecraftNativeNpcClone>() != null) return;
		foreach (var clone in clones) {
			if (clone == null || !clone.Health.IsAvailable) continue;
			var baldi = clone.GetComponent<BaldiScript>();
			if (baldi == null) continue;
			// Unknown action strings reach no case and do nothing.
			switch (action) {
				case "anger": baldi.GetAngry(value); break;
				case "temporary": baldi.GetTempAngry(value); break;
				// Hearing moves the NavMeshAgent, so only copies bound to navigation react.
				case "hear": if (clone.NavigationReady) baldi.Hear(location, value); break;
				case "silence": if (clone.NavigationReady) baldi.ActivateAntiHearing(value); break;
			}
		}
	}

	public static void ForwardCrafters(Vector3 position, bool flee) {
		var manager = MinecraftIntegrationManager.Instance;
		if (manager == null || !manager.isMinecraftMode) return;
		foreach (var clone in clones) {
			// CraftersScript works with navmesh paths; keep disabled/off-mesh copies out.
			if (clone != null && clone.NavigationReady && clone.Health.IsAvailable)
				clone.GetComponent<CraftersScript>()?.GiveLocation(position, flee);
		}
	}

	// Nearest active, guilty bully the principal can actually see.
	public static BullyScript VisibleGuiltyBully(PrincipalScript principal) {
		// Keeps the closest candidate by squared distance. A later bully at an equal distance does
		// not replace the one already held.
		BullyScript best = null;
		float bestSqr = float.PositiveInfinity;
		foreach (var health in MinecraftNpcHealth.All) {
			if (health == null || !health.IsAvailable || health.IsMounted || health.EntityId != "school:bully") continue;
			var primary = health.GetComponent<BullyScript>();
			if (primary == null || !primary.active || primary.guilt <= 0f) continue;
			var offset = primary.transform.position - principal.transform.position;
			float sqr = offset.sqrMagnitude;
			// Keep singleplayer's capped ranges by visible raycast, not mere in-range status.
			if (sqr >= bestSqr || !Physics.Raycast(principal.transform.position, offset, out var hit,
				Mathf.Sqrt(sqr) + 0.01f, 769, QueryTriggerInteraction.Collide) ||
				hit.collider.GetComponentInParent<BullyScript>() != primary) continue;
			best = primary; bestSqr = sqr;
		}
		return best;
	}

	// Add the bully bodies' box colliders, at their live transforms, as Minecraft blocking shapes:
	// the host school's bully and every runtime bully copy.
	public static void AppendBlockingShapes(DBox region, List<DBox> shapes) {
		var manager = MinecraftIntegrationManager.Instance; if (manager == null || !manager.isMinecraftMode) return;
		var hostBully = manager.GameController == null ? null : manager.GameController.bully;
		if (hostBully != null) AppendBully(hostBully, manager.minecraftController, region, shapes);
		foreach (var clone in clones) {
			if (clone == null || clone.bully == null) continue;
			AppendBully(clone.gameObject, manager.minecraftController, region, shapes);
		}
	}

	static void AppendBully(GameObject root, MinecraftPlayerController motor, DBox region, List<DBox> shapes) {
		// Inactive roots, and dead or mounted bullies, add no shapes.
		if (!root.activeInHierarchy) return;
		var health = root.GetComponent<MinecraftNpcHealth>();
		if (health != null && (health.IsDead || health.IsMounted)) return;
		foreach (var collider in root.GetComponentsInChildren<BoxCollider>()) {
			// Disabled colliders and trigger colliders are skipped, since they do not block.
			if (!collider.enabled || collider.isTrigger) continue;
			var local = new Bounds(collider.center, collider.size);
			// The bounds start at the box center with zero size and then take in all eight
			// transformed corners, giving an axis-aligned box around the rotated collider. Bits 0,
			// 1 and 2 of i choose the X, Y and Z signs; for example, i = 5 gives (+x, -y, +z).
			var world = new Bounds(collider.transform.TransformPoint(local.center), Vector3.zero);
			for (int i = 0; i < 8; i++) {
				var offset = Vector3.Scale(local.extents,
					new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
				world.Encapsulate(collider.transform.TransformPoint(local.center + offset));
			}
			// The world box is converted into block coordinates and added only if it intersects
			// the queried region.
			var block = new DBox(motor.ToBlocks(world.min), motor.ToBlocks(world.max));
			if (region.Intersects(block)) shapes.Add(block);
		}
	}
}
