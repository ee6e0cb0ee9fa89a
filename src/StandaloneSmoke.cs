/*
 * Holds three independent pieces of player startup code. A smoke run, enabled by a command-line
 * flag, loads the School scene and drives the integration manager through repeated mode switches,
 * a notebook math game, a death and respawn, and a totem save. It then writes a JSON report and
 * screenshots and quits with an exit code. A starter-chest component waits until the player
 * simulation is live, then searches cells around the spawn and fills a chest with randomly split
 * stacks. A static builder lays out a scrollable notice with a Continue button that calls back to
 * its caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>Headless-verifiable standalone composition for the Minecraft universe.</summary>
public sealed class MinecraftStandaloneSmoke : MonoBehaviour {
	/// <summary>
	/// Runs once after the first scene loads. It creates the supervising object only in a player
	/// build launched with --minecraft-smoke-test, so normal launches are untouched.
	/// </summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
	static void Boot() {
		if (Application.isEditor)
			return;
		string[] args = Environment.GetCommandLineArgs();
		if (!args.Contains("--minecraft-smoke-test"))
			return;
		// Keeps frames advancing when the window loses focus, so the coroutine does not stall in a
		// background run.
		Application.runInBackground = true;
		var suite = new GameObject("Standalone Minecraft verification");
		// The suite must outlive the School scene load in Run, which replaces the loaded scenes
		// and would otherwise destroy this component and its coroutine.
		DontDestroyOnLoad(suite);
		var smoke = suite.AddComponent<MinecraftStandaloneSmoke>();
		// The report path is the argument after --smoke-report. If that flag is absent or is the
		// last argument, the report goes to the persistent data folder instead.
		int reportIndex = Array.IndexOf(args, "--smoke-report");
		smoke.reportPath = reportIndex >= 0 && reportIndex + 1 < args.Length
			? Path.GetFullPath(args[reportIndex + 1])
			: Path.Combine(Application.persistentDataPath, "minecraft-smoke.json");
		// Subscribed before the run starts, so errors logged during the scene load also count
		// against success.
		Application.logMessageReceived += smoke.OnLog;
		smoke.StartCoroutine(smoke.Supervise());
	}

	/// <summary>
	/// Shape of the JSON written by JsonUtility. Fields must stay public for the serializer to
	/// include them.
	/// </summary>
	[Serializable]
	sealed class Report {
		public string unity;
		public string platform;
		public bool success;
		public string[] checks;
		public string[] errors;
	}

	readonly List<string> checks = new List<string>();
	readonly List<string> errors = new List<string>();
	string reportPath;

	/// <summary>
	/// Records errors, exceptions and assertion failures, plus any message mentioning a missing
	/// referenced script whatever its log type. Plain logs and warnings are ignored. Any entry here
	/// makes the report fail.
	/// </summary>
	void OnLog(string message, string trace, LogType type) {
		if (type == LogType.Exception || type == LogType.Error || type == LogType.Assert ||
			(message.Contains("referenced script") && message.Contains("missing")))
			errors.Add(message + "\n" + trace);
	}

	/// <summary>
	/// A failed check throws rather than returning, which ends Run at that point. Supervise catches
	/// and records the exception, so later checks never run.
	/// </summary>
	void Check(bool value, string label) {
		if (!value)
			throw new Exception("FAILED: " + label);
		checks.Add("PASS: " + label);
	}

	/// <summary>
	/// Steps Run by hand because a yield cannot sit inside a try block that has a catch. Each
	/// MoveNext is wrapped so a thrown failure is captured. Whatever Run yields (scene loads,
	/// waits, null) is passed on for Unity to wait on.
	/// </summary>
	IEnumerator Supervise() {
		var routine = Run();
		while (true) {
			bool hasNext;
			try {
				hasNext = routine.MoveNext();
			} catch (Exception exception) {
				errors.Add(exception.ToString());
				break;
			}
			if (!hasNext)
				break;
			yield return routine.Current;
		}
		// The report is written whether Run completed or stopped on an exception. Success is true
		// only when nothing was logged as an error or thrown.
		var report = new Report {
			unity = Application.unityVersion,
			platform = Application.platform.ToString(),
			success = errors.Count == 0,
			checks = checks.ToArray(),
			errors = errors.ToArray()
		};
		// Creates the folder first, since a path given on the command line may not exist yet.
		Directory.CreateDirectory(Path.GetDirectoryName(reportPath));
		File.WriteAllText(reportPath, JsonUtility.ToJson(report, true));
		Application.logMessageReceived -= OnLog;
		// Exit code 0 means every check passed with no errors and 1 means otherwise, so a calling
		// script can test the process result.
		Application.Quit(report.success ? 0 : 1);
	}

	/// <summary>
	/// Waits two frames after loading School so its objects finish Awake and Start before the
	/// manager is looked up.
	/// </summary>
	IEnumerator Run() {
		yield return SceneManager.LoadSceneAsync("School");
		yield return null;
		yield return null;
		var manager = MinecraftIntegrationManager.Instance;
		Check(manager != null && manager.minecraftController != null, "standalone School initializes the Minecraft integration");
		var gc = manager.GameController;
		var inventory = manager.GetComponent<MinecraftInventory>();
		var stats = manager.GetComponent<MinecraftPlayerStats>();
		var world = manager.GetComponent<MinecraftBlockWorld>();
		var entities = manager.GetComponent<MinecraftEntityWorld>();
		Check(UnityEngine.Object.FindObjectsOfType<NavMeshAgentRay>(true).Length > 0, "serialized NPC helper component is present in the player build");
		// Counts enabled, active cameras tagged MainCamera. Exactly one must exist, here and after
		// every mode switch.
		Check(Camera.allCameras.Count(c => c.isActiveAndEnabled && c.CompareTag("MainCamera")) == 1, "startup has one active tagged gameplay camera");
		// Searches all loaded Transforms, inactive ones included, for the School object named Hud.
		// A null result is accepted by the math-game check later.
		var hud = Resources.FindObjectsOfTypeAll<Transform>()
			.FirstOrDefault(t => t.gameObject.scene.name == "School" && t.name == "Hud");
		// Native notebook count and position are captured before the first switch, so later
		// switches can be compared against them.
		int nativeCount = gc.notebooks;
		Vector3 nativePosition = manager.transform.position;
		manager.SetMinecraftMode(true);
		manager.SetGameMode("creative");
		inventory.SetSlot(0, new MinecraftItemStack("minecraft:diamond_sword", 1));
		inventory.SetSlot(40, new MinecraftItemStack("minecraft:shield", 1));
		inventory.selected = 0;
		// Regeneration is off so health stays exactly 15 through the switch checks.
		stats.naturalRegeneration = false;
		stats.health = 15;
		// Two notebooks are collected in the block-world mode. The loop expects nativeCount + 2
		// there and nativeCount after switching back.
		gc.CollectNotebook();
		gc.CollectNotebook();
		var zombie = entities.Summon("minecraft:zombie", manager.transform.position + Vector3.forward * 10, true, "temperate");
		var live = zombie.GetComponent<MinecraftNpcHealth>();
		// The block at this cell is later checked for being hidden in native mode and shown again
		// when switching back.
		var cell = new Vector3Int(8000, 0, 8000);
		Check(world.Place(cell, "minecraft:stone"), "standalone source block mesh/material can be placed");
		Check(zombie.GetComponentsInChildren<Renderer>().Length > 0 && live.IsAvailable, "standalone summon loads source mob model and living state");
		// The result of PlayAt is part of the check, so a sound that exists but fails to play
		// still fails.
		Check(MinecraftAudio.HasEvent("item.totem.use") && MinecraftAudio.PlayAt("item.totem.use", manager.transform.position), "standalone sound assets load and play");
		foreach (string shaderName in new[] { "MinecraftBlock", "MinecraftHeldItem", "MinecraftTotemOverlay" }) {
			var shader = Resources.Load<Shader>(shaderName);
			Check(shader != null && shader.isSupported, "standalone includes supported " + shaderName + " shader");
		}

		// Repeated transitions must retain two disjoint states and exactly one
		// tagged gameplay camera.
		yield return null;
		// Twelve round trips, with one frame after each switch so activation changes settle before
		// activeInHierarchy is read.
		for (int i = 0; i < 12; i++) {
			manager.SetMinecraftMode(false);
			yield return null;
			Check(gc.notebooks == nativeCount && Vector3.Distance(manager.transform.position, nativePosition) < 0.05f, "Baldi universe restores its own progress and position on switch " + i);
			Check(!zombie.activeInHierarchy && !world.BlockAt(cell).gameObject.activeInHierarchy, "Baldi universe hides Minecraft entities and building on switch " + i);
			manager.SetMinecraftMode(true);
			yield return null;
			Check(gc.notebooks == nativeCount + 2 && inventory.GetSlot(0).id == "minecraft:diamond_sword" && Mathf.Abs(stats.health - 15f) < 0.01f, "Minecraft universe retains its own progress, inventory and health on switch " + i);
			Check(zombie.activeInHierarchy && world.BlockAt(cell).gameObject.activeInHierarchy, "Minecraft universe restores its entities and blocks on switch " + i);
			Check(Camera.allCameras.Count(c => c.isActiveAndEnabled && c.CompareTag("MainCamera")) == 1, "mode switch leaves one tagged gameplay camera " + i);
		}

		// The notebook is collected through a real raycast against its collider,
		// which must open the math game.
		var note = UnityEngine.Object.FindObjectsOfType<NotebookScript>().First(n => n.up);
		var noteCollider = note.GetComponent<Collider>();
		var noteBounds = noteCollider.bounds;
		// The ray starts 10 units behind the collider centre and points along +z with a 20-unit
		// range, so it passes through the centre. TryCollect runs only if the raycast hits.
		Check(noteCollider.Raycast(new Ray(noteBounds.center + Vector3.back * 10f, Vector3.forward), out RaycastHit noteHit, 20f) && note.TryCollect(noteHit),
			"built player can collect one targeted notebook");
		// Two frames let the math game spawn before its instances are counted.
		yield return null;
		yield return null;
		var activeGames = UnityEngine.Object.FindObjectsOfType<MathGameScript>();
		Check(activeGames.Length == 1 && gc.IsLearningActive, "built player opens exactly one math game");
		Check(hud == null || !hud.gameObject.activeInHierarchy, "native gameplay HUD is hidden during the math game");
		Check(stats.minecraftCanvas == null || !stats.minecraftCanvas.gameObject.activeInHierarchy, "Minecraft gameplay canvas is hidden during the math game");
		// After closing, two frames must leave IsLearningActive false and timeScale back at 1.
		gc.DeactivateLearningGame(activeGames[0].gameObject);
		yield return null;
		yield return null;
		Check(!gc.IsLearningActive && Time.timeScale == 1f, "math-game closure resumes the built world");

		// Death must unlock its menu buttons and cursor without pausing the world.
		// Respawn must then restore a living player at full health.
		manager.SetGameMode("survival");
		// Slot 40 is cleared before the lethal hit. The totem case later puts its totem in that
		// same slot.
		MinecraftCommandRules.SetBool("keep_inventory", true);
		inventory.SetSlot(40, new MinecraftItemStack());
		stats.health = 1;
		// The attacker is recorded before the damage, so the death message can name the skeleton.
		MinecraftDeathMessageContext.Record("arrow", "Skeleton");
		stats.DamageByType(1000, "arrow");
		Check(stats.IsDead && stats.DeathMessage.Contains("was shot by Skeleton"), "standalone death screen retains the actual projectile attacker");
		// A real-time wait runs regardless of timeScale. It gives the menu buttons 1.1 seconds to
		// unlock.
		yield return new WaitForSecondsRealtime(1.1f);
		Check(stats.DeathScreen.ButtonsActive && Time.timeScale == 1f && Cursor.lockState != CursorLockMode.Locked,
			"standalone death menu unlocks after twenty ticks without pausing simulation");
		// Waiting for end of frame lets the death screen render before the screenshot, which is
		// saved beside the report.
		yield return new WaitForEndOfFrame();
		Directory.CreateDirectory(Path.GetDirectoryName(reportPath));
		ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(reportPath), "standalone-death.png"));
		yield return new WaitForSecondsRealtime(0.2f);
		stats.Respawn();
		yield return null;
		// After respawn the player must be alive with health equal to maxHealth.
		Check(!stats.IsDead && stats.health == stats.maxHealth, "standalone respawn restores a living player");

		manager.SetGameMode("survival");
		inventory.SetSlot(40, new MinecraftItemStack("minecraft:totem_of_undying", 1));
		stats.health = 1;
		// 100 damage at health 1 is lethal. With a totem in slot 40, the player must survive, the
		// slot must empty and the totem presentation must be active.
		stats.DamageByType(100, "minecraft:mob_attack", manager.transform.position + Vector3.forward * 2f, true);
		Check(!stats.IsDead && inventory.GetSlot(40).IsEmpty && manager.GetComponent<MinecraftTotemPresentation>().IsActive,
			"standalone lethal hit consumes a totem and plays its revival animation");
		yield return new WaitForEndOfFrame();
		ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(reportPath), "standalone-smoke.png"));
		yield return new WaitForSecondsRealtime(0.2f);
		// Final gate: any error logged during the run fails here, and the thrown failure is itself
		// added to errors.
		Check(errors.Count == 0, "standalone run finishes without runtime errors or missing scripts");
	}
}

/// <summary>
/// Adds the starter chest beside the player's spawn. The spawn is captured
/// only once the player controller is live, so this component waits for it
/// rather than relying on script execution order.
/// </summary>
[DefaultExecutionOrder(1000)]
[DisallowMultipleComponent]
public sealed class MinecraftStarterChest : MonoBehaviour {
	/// <summary>
	/// Clockwise order starting at +z, so index (q + 1) &amp; 3 is always the direction to the
	/// right of index q.
	/// </summary>
	static readonly Vector3Int[] Directions = {
		Vector3Int.forward, Vector3Int.right, Vector3Int.back, Vector3Int.left
	};
	/// <summary>
	/// Seven log types. Fill maps rolls 20 to 40 onto them, three rolls each.
	/// </summary>
	static readonly string[] Logs = {
		"oak_log", "spruce_log", "birch_log", "jungle_log",
		"acacia_log", "dark_oak_log", "mangrove_log"
	};

	/// <summary>
	/// queued means a chest was requested. captured means the spawn cell and facing are fixed.
	/// finished means the request is over, and later Queue calls are ignored.
	/// </summary>
	bool queued, captured, finished;
	MinecraftIntegrationManager manager;
	MinecraftPlayerController motor;
	MinecraftBlockWorld world;
	/// <summary>
	/// Scratch list reused by Supported and cleared before each query.
	/// </summary>
	readonly List<SchoolMinecraft.DBox> supports = new List<SchoolMinecraft.DBox>();
	Vector3Int preferred, forward;
	/// <summary>
	/// deadline ends the search five unscaled seconds after capture. nextAttempt spaces attempts
	/// 0.25 seconds apart.
	/// </summary>
	float deadline, nextAttempt;

	/// <summary>Requests one starter chest.</summary>
	public void Queue() {
		// Once finished, the component stays off. Otherwise the request re-enables it so Update
		// resumes polling.
		if (finished)
			return;
		queued = true;
		enabled = true;
	}

	void Start() {
		CaptureSpawn();
	}

	/// <summary>
	/// Does nothing until queued and returns true once captured. It stays false while the manager
	/// is switching, or while the controller, its simulation or world, or the block world is
	/// unavailable.
	/// </summary>
	bool CaptureSpawn() {
		if (!queued || captured)
			return captured;
		manager = GetComponent<MinecraftIntegrationManager>();
		motor = GetComponent<MinecraftPlayerController>();
		world = GetComponent<MinecraftBlockWorld>();
		if (manager == null || manager.IsSwitching || motor == null || !motor.isActive || motor.Simulation == null || motor.World == null || world == null)
			return false;

		var origin = motor.Simulation.position;
		// The 1E-4 nudge keeps a y just below an integer in the upper layer, e.g. (3.4, 64.99995,
		// -1.2) floors to (3, 65, -2).
		var floor = new Vector3Int(
			(int)Math.Floor(origin.x),
			(int)Math.Floor(origin.y + 1E-4),
			(int)Math.Floor(origin.z));
		// Rounds yaw to the nearest quarter turn. For 350 degrees, floor(3.89 + 0.5) = 4, which &
		// 3 wraps to 0 (+z); 100 degrees gives 1 (+x).
		int quarter = Mathf.FloorToInt(transform.eulerAngles.y / 90f + 0.5f) & 3;
		forward = Directions[quarter];
		Vector3Int right = Directions[(quarter + 1) & 3];
		// One step forward and one step right of the spawn cell, on the same layer.
		preferred = floor + forward + right;
		captured = true;
		deadline = Time.unscaledTime + 5f;
		return true;
	}

	/// <summary>
	/// Polls every 0.25 seconds: first the preferred cell, then square rings of radius 1 to 3
	/// around it.
	/// </summary>
	void Update() {
		if (!queued || finished || !CaptureSpawn() || Time.unscaledTime < nextAttempt)
			return;
		nextAttempt = Time.unscaledTime + 0.25f;
		if (TryPlace(preferred)) {
			Finish();
			return;
		}
		// Only cells whose larger offset equals the radius are tried, so the rings hold 8, 16 and
		// 24 cells. Offsets go straight onto world x and z, unrotated, and y never changes.
		for (int ring = 1; ring <= 3; ring++) {
			for (int lateral = -ring; lateral <= ring; lateral++) {
				for (int front = -ring; front <= ring; front++) {
					if (Mathf.Max(Mathf.Abs(lateral), Mathf.Abs(front)) != ring)
						continue;
					if (TryPlace(preferred + new Vector3Int(lateral, 0, front))) {
						Finish();
						return;
					}
				}
			}
		}
		// The deadline is tested after a full pass, so one search still runs after five seconds.
		// Then the component warns, posts a chat notice if a chat system exists, and stops.
		if (Time.unscaledTime >= deadline) {
			Debug.LogWarning ("No clear supported space was available for the starter chest.", this);
			var unsatisfied = MinecraftChatSystem.Instance;
			if (unsatisfied != null)
				unsatisfied.AddMessage("No clear space was available for the starter chest.");
			Finish();
		}
	}

	void Finish() {
		finished = true;
		queued = false;
		enabled = false;
	}

	/// <summary>Places a filled starter chest if its cell is clear.</summary>
	bool TryPlace(Vector3Int cell) {
		// Occupied or unsupported cells are rejected before any collision test.
		if (world.BlockAt(cell) != null || !Supported(cell))
			return false;
		// The chest faces back toward the spawn: for forward +z, -forward is -z, which Facing
		// names north.
		var properties = new Dictionary<string, string> {
			{ "facing", Facing(-forward) },
			// A starting room must never create a second half of a double chest.
			{ "type", "single" },
			{ "waterlogged", "false" }
		};
		// The chest and the space above it must both be free of collisions.
		if (!world.CanPlace(cell, MinecraftBlockCatalog.GetCollisionBoxes("minecraft:chest", properties)) ||
			!world.CanPlace(cell + Vector3Int.up, new List<Bounds> { new Bounds(Vector3.one * 0.5f, Vector3.one) }))
			return false;
		// If placement fails, the search continues with the next cell.
		if (!world.PlaceFromFalling(cell, "minecraft:chest", properties))
			return false;

		var block = world.BlockAt(cell);
		var container = block != null ? block.GetComponent<MinecraftContainerBlock>() : null;
		// Without a container component the chest stays unfilled and the cell counts as a failure.
		if (container == null)
			return false;
		Fill(container.items);
		return true;
	}

	/// <summary>Requires a block shape just beneath the cell to support it.</summary>
	bool Supported(Vector3Int cell) {
		// A thin probe slab, inset 0.1 from each side, spanning from 0.02 below the cell floor to
		// just above it.
		var ray = new SchoolMinecraft.DBox(
			new SchoolMinecraft.DVec(cell.x + 0.1, cell.y - 0.02, cell.z + 0.1),
			new SchoolMinecraft.DVec(cell.x + 0.9, cell.y + 0.001, cell.z + 0.9));
		supports.Clear();
		motor.World.GetBlockShapes(ray, supports);
		for (int i = 0; i < supports.Count; i++) {
			var support = supports[i];
			// A shape supports the cell when it overlaps the probe, its top reaches within 0.02 of
			// the floor, and its bottom lies below the floor. A full block beneath counts; a lower
			// shape does not.
			if (ray.Intersects(support) && support.max.y >= cell.y - 0.02 && support.min.y < cell.y + 0.001)
				return true;
		}
		return false;
	}

	/// <summary>Maps a horizontal direction to a block facing name.</summary>
	static string Facing(Vector3Int direction) {
		// x is checked first, so a diagonal maps by x alone. A zero vector gives north.
		if (direction.x > 0)
			return "east";
		if (direction.x < 0)
			return "west";
		if (direction.z > 0)
			return "south";
		return "north";
	}

	/// <summary>Fills empty chest slots with random starter tools, food and building materials.</summary>
	static void Fill(MinecraftItemStack[] slots) {
		var items = new List<MinecraftItemStack>();
		// Range excludes its upper bound, so each tool is stone one time in four and wooden
		// otherwise.
		items.Add(new MinecraftItemStack(UnityEngine.Random.Range(0, 4) == 0 ? "stone_axe" : "wooden_axe", 1));
		items.Add(new MinecraftItemStack(UnityEngine.Random.Range(0, 4) == 0 ? "stone_pickaxe" : "wooden_pickaxe", 1));
		for (int i = 0; i < 3; i++) {
			// food is 0 to 10: 0 to 4 gives apple, 5 to 7 bread, 8 to 10 salmon. Each stack holds
			// 1 or 2.
			int food = UnityEngine.Random.Range(0, 11);
			items.Add(new MinecraftItemStack(food < 5 ? "apple" : food < 8 ? "bread" : "salmon", UnityEngine.Random.Range(1, 3)));
		}
		// Four rolls of sticks, planks or logs.
		for (int i = 0; i < 4; i++) {
			// roll is 0 to 40. Below 10 gives sticks and 10 to 19 planks, 1 to 12 of either. Rolls
			// 20 to 40 pick Logs[(roll - 20) / 3] with 1 to 3 logs; e.g. 27 gives index 2, birch.
			// Negative log values from low rolls are never used as an index.
			int roll = UnityEngine.Random.Range(0, 41);
			int log = (roll - 20) / 3;
			var id = roll < 10 ? "stick" : roll < 20 ? "oak_planks" : Logs[log];
			int maximum = roll < 20 ? 13 : 4;
			items.Add(new MinecraftItemStack(id, UnityEngine.Random.Range(1, maximum)));
		}
		// Stacks larger than one move into large so they can be split across more slots.
		var large = new List<MinecraftItemStack>();
		for (int i = items.Count - 1; i >= 0; i--) {
			if (items[i].count > 1) {
				large.Add(items[i]);
				items.RemoveAt(i);
			}
		}
		// While pieces number fewer than slots, splits a random large stack by a take from 1 to
		// half its count. For example, 12 gives a take of 1 to 6, leaving 6 to 11. A piece returns
		// to large only if larger than one and on a coin flip, and every pass adds one piece.
		while (slots.Length - items.Count - large.Count > 0 && large.Count > 0) {
			int source = UnityEngine.Random.Range(0, large.Count);
			var part = large[source];
			large.RemoveAt(source);
			int take = UnityEngine.Random.Range(1, part.count / 2 + 1);
			part.count -= take;
			// part is changed in place and second is a clone, so the two pieces are separate
			// stacks.
			var second = part.Clone();
			second.count = take;
			if (part.count > 1 && UnityEngine.Random.Range(0, 2) == 0)
				large.Add(part); else items.Add(part);
			if (second.count > 1 && UnityEngine.Random.Range(0, 2) == 0)
				large.Add(second); else items.Add(second);
		}
		items.AddRange(large);
		Shuffle(items);
		// Only empty or null slots receive items, in random order. Pieces beyond the number of
		// free slots are not placed.
		var usable = new List<int>();
		for (int i = 0; i < slots.Length; i++)
			if (slots[i] == null || slots[i].IsEmpty)
				usable.Add(i);
		Shuffle(usable);
		for (int i = 0; i < items.Count && i < usable.Count; i++)
			slots[usable[i]] = items[i];
	}

	/// <summary>
	/// Fisher-Yates shuffle. Range's exclusive upper bound keeps j between 0 and i.
	/// </summary>
	static void Shuffle<T>(List<T> list) {
		for (int i = list.Count - 1; i > 0; i--) {
			int j = UnityEngine.Random.Range(0, i + 1);
			T value = list[i];
			list[i] = list[j];
			list[j] = value;
		}
	}
}

/// <summary>Builds the fan-made project notice.</summary>
public static class MinecraftStartupDisclaimer {
	/// <param name="dismissed">Invoked when Continue is pressed.</param>
	public static RectTransform Build(Transform parent, float width, float height, Action dismissed) {
		var root = MinecraftMenuWidgets.Rect(parent, "Fan-made project disclaimer", new Rect(0, 0, width, height));
		// The background is the one solid image that takes raycasts, so clicks cannot reach
		// controls behind the notice.
		Solid(root, "Background", new Rect(0, 0, width, height), new Color32(16, 16, 24, 255)).raycastTarget = true;
		MinecraftMenuWidgets.Label(root, "Notice heading", new Rect(8, 18, width - 16, 12), "§c§lFAN-MADE PROJECT", TextAnchor.MiddleCenter);
		MinecraftMenuWidgets.Label(root, "Notice subtitle", new Rect(8, 35, width - 16, 10), "§ePlease read before playing", TextAnchor.MiddleCenter);
		// The box is at most 430 wide with 12 px margins and at least 40 high. Its height leaves
		// room for the headings above y 56 and the bottom button; for a 320 by 240 panel it is 296
		// by 144.
		float boxWidth = Mathf.Min(430, width - 24);
		float boxHeight = Mathf.Max(40, height - 96);
		// The multiline notice scrolls rather than being clipped.
		var scroll = MinecraftMenuWidgets.Rect(root, "Disclaimer text", new Rect((width - boxWidth) / 2, 56, boxWidth, boxHeight));
		Solid(scroll, "Panel", new Rect(0, 0, boxWidth, boxHeight), new Color32(27, 28, 39, 255));
		Solid(scroll, "Accent", new Rect(0, 0, boxWidth, 1), new Color32(255, 170, 0, 255));
		var area = scroll.gameObject.AddComponent<ScrollRect>();
		area.horizontal = false;
		area.vertical = true;
		area.movementType = ScrollRect.MovementType.Clamped;
		area.scrollSensitivity = 24;

		// Nine pixels are reserved for the scrollbar and panel border.
		float textWidth = boxWidth - 9;
		// The viewport needs a graphic for its Mask. showMaskGraphic hides the white image, but it
		// still clips the content.
		var viewportRect = MinecraftMenuWidgets.Rect(scroll, "Viewport", new Rect(0, 2, textWidth, boxHeight - 3));
		var viewportImage = viewportRect.gameObject.AddComponent<Image>();
		viewportImage.color = Color.white;
		var mask = viewportRect.gameObject.AddComponent<Mask>();
		mask.showMaskGraphic = false;
		// Content starts at zero height. The ContentSizeFitter grows it to the layout's preferred
		// height, which decides whether scrolling is needed.
		var contentRect = MinecraftMenuWidgets.Rect(viewportRect, "Content", new Rect(0, 0, textWidth, 0));
		var layout = contentRect.gameObject.AddComponent<VerticalLayoutGroup>();
		layout.padding = new RectOffset(10, 10, 10, 10);
		layout.spacing = 7f;
		// With the layout controlling child sizes, each paragraph's height comes from its
		// LayoutElement.
		layout.childControlWidth = layout.childControlHeight = true;
		layout.childForceExpandWidth = true;
		layout.childForceExpandHeight = false;
		contentRect.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

		var paragraphs = new[] {
			"§fBALDCRAFT is a §eFAN-MADE§f crossover by §bExampleCreator§f.",
			"§fIts Minecraft-style gameplay is a custom §bC# implementation§f. This project does not run or include Minecraft's Java game code.",
			"§cNOT AN OFFICIAL MINECRAFT PRODUCT.§f This project is §eNOT AFFILIATED WITH§f, approved by, or endorsed by §eMojang Studios§f or §eMicrosoft§f.",
			"§7Minecraft artwork, audio, characters, and trademarks belong to their respective creators. The Baldi's Basics base and decompile are credited separately."
		};
		for (int i = 0; i < paragraphs.Length; i++) {
			// Each paragraph is wrapped to the width inside the 10 px padding and given 9 px per
			// line, so three wrapped lines make a 27 px row.
			var wrapped = new List<string>(MinecraftGuiFont.Wrap(paragraphs[i], textWidth - 20));
			var row = MinecraftMenuWidgets.Label(contentRect, "Notice paragraph " + i, new Rect(0, 0, textWidth - 20, wrapped.Count * 9), string.Join("\n", wrapped.ToArray()), TextAnchor.UpperLeft);
			var layoutRow = row.gameObject.AddComponent<LayoutElement>();
			layoutRow.preferredHeight = wrapped.Count * 9;
		}
		area.viewport = viewportRect;
		area.content = contentRect;

		// The scrollbar is shown only when the text exceeds the viewport.
		var barRect = MinecraftMenuWidgets.Rect(scroll, "Scrollbar", new Rect(boxWidth - 6, 3, 5, boxHeight - 6));
		barRect.gameObject.AddComponent<Image>().color = new Color32(9, 10, 16, 255);
		var bar = barRect.gameObject.AddComponent<Scrollbar>();
		bar.direction = Scrollbar.Direction.BottomToTop;
		var handle = MinecraftMenuWidgets.Rect(barRect, "Thumb", new Rect(0, 0, 5, 20));
		handle.pivot = new Vector2(.5f, .5f);
		// A zero sizeDelta lets the Scrollbar size the thumb through its anchors.
		handle.sizeDelta = Vector2.zero;
		var thumbImage = handle.gameObject.AddComponent<Image>();
		thumbImage.color = new Color32(155, 160, 180, 255);
		bar.handleRect = handle;
		bar.targetGraphic = thumbImage;
		area.verticalScrollbar = bar;
		area.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
		// Forcing a canvas and layout rebuild now makes contentRect's height valid for the top
		// position and the visibility test below.
		Canvas.ForceUpdateCanvases();
		area.Rebuild(CanvasUpdate.PostLayout);
		// Start scrolled to the top of the notice.
		area.verticalNormalizedPosition = 1;
		// The scrollbar is switched off when the content fits, with a 0.1 tolerance for rounding.
		barRect.gameObject.SetActive(contentRect.rect.height > viewportRect.rect.height + .1f);

		// Continue dismisses the notice.
		var button = MinecraftMenuWidgets.Button(root, "Continue", new Rect((width - 200) / 2, height - 28, 200, 20), "Continue", () => {
			if (dismissed != null)
				dismissed();
		});
		// Preselecting Continue lets a keyboard or controller confirm it. This is skipped outside
		// play mode or without an EventSystem.
		if (Application.isPlaying && EventSystem.current != null)
			EventSystem.current.SetSelectedGameObject(button.gameObject);
		return root;
	}

	/// <summary>
	/// Solid images ignore raycasts unless the caller turns it back on, as the background does.
	/// </summary>
	static Image Solid(Transform parent, string name, Rect bounds, Color32 color) {
		var image = MinecraftMenuWidgets.Rect(parent, name, bounds).gameObject.AddComponent<Image>();
		image.color = color;
		image.raycastTarget = false;
		return image;
	}
}
