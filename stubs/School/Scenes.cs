// Stand-in for the school game's two scenes, "MainMenu" and "School", built in code with what the project's scripts look up in them.
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;

namespace School
{
    /// <summary>
    /// Builds each scene from code out of bare parts when it is registered: quad and box meshes,
    /// untextured unlit materials, blank sprites, one-second silent clips and an empty NavMeshData.
    /// The school game's own scenes instead carry textured art, recorded voices and a baked
    /// navigation mesh.
    /// </summary>
    public static class Scenes
    {
        public static void Register()
        {
            EngineHost.RegisterScene("MainMenu", BuildMainMenu);
            EngineHost.RegisterScene("School", BuildSchool);
        }

        static void BuildMainMenu()
        {
            EventSystem();
            new GameObject("Story Start").AddComponent<StartButton>().currentMode = StartMode.Story;
            new GameObject("Endless Start").AddComponent<StartButton>().currentMode = StartMode.Endless;
            new GameObject("Minecraft Main Menu", typeof(RectTransform)).AddComponent<MinecraftMainMenu>();
        }

        static void BuildSchool()
        {
            EventSystem();
            Material white = Colored("School White");

            // The school: 200 units square and 10 high. Its floor, walls and ceiling are flat quad meshes named "Floor", "Wall" and
            // "Ceiling", as the respawn search, the tiles of the block mode and its natural spawns look for.
            Surface("Floor", new Vector3(-100, 0, -100), new Vector3(200, 0, 0), new Vector3(0, 0, 200));
            Surface("Ceiling", new Vector3(-100, Height, -100), new Vector3(0, 0, 200), new Vector3(200, 0, 0));
            WallFace(new Vector3(-100, 0, 100), new Vector3(100, 0, 100));
            WallFace(new Vector3(100, 0, -100), new Vector3(-100, 0, -100));
            WallFace(new Vector3(100, 0, 100), new Vector3(100, 0, -100));
            WallFace(new Vector3(-100, 0, -100), new Vector3(-100, 0, 100));
            // Two inner walls across the school, each with a 20 unit gap in the middle: the halls behind them are out of sight.
            foreach (float z in new[] { 40f, -40f })
            {
                InnerWall(new Vector3(-100, 0, z), new Vector3(-10, 0, z));
                InnerWall(new Vector3(10, 0, z), new Vector3(100, 0, z));
            }
            GameObject entrance = Box("WallEntrance", new Vector3(0, 10, -99.5f), new Vector3(20, 20, 1));
            entrance.AddComponent<EntranceScript>();

            GameObject navigation = new GameObject("School Navigation");
            navigation.AddComponent<MinecraftSchoolNavigationData>().navigation = new NavMeshData();

            // The player and the school's own camera.
            GameObject player = new GameObject("Player");
            player.tag = "Player";
            player.transform.position = Vector3.zero;
            CharacterController cc = player.AddComponent<CharacterController>();
            cc.height = 8f;
            cc.center = new Vector3(0, 4, 0);
            cc.radius = 2f;
            PlayerScript ps = player.AddComponent<PlayerScript>();
            ps.cc = cc;
            GameObject schoolCamera = new GameObject("Main Camera");
            schoolCamera.transform.SetParent(player.transform, false);
            schoolCamera.transform.localPosition = new Vector3(0, ps.height, 0);
            schoolCamera.tag = "MainCamera";
            schoolCamera.AddComponent<Camera>();

            // The game controller, the HUD, the pause menu and the jump rope screen.
            GameObject controller = new GameObject("GameController");
            GameControllerScript gc = controller.AddComponent<GameControllerScript>();
            gc.player = ps;
            ps.gc = gc;
            GameObject hud = new GameObject("Hud");
            new GameObject("NotebookCount").transform.SetParent(hud.transform, false);
            new GameObject("ItemSlots").transform.SetParent(hud.transform, false);
            GameObject detention = new GameObject("DetentionText");
            detention.transform.SetParent(hud.transform, false);
            gc.hud = hud;
            gc.pauseMenu = new GameObject("PauseMenu");
            GameObject jumpRope = new GameObject("JumpRope");
            JumpRopeScript rope = jumpRope.AddComponent<JumpRopeScript>();
            rope.ps = ps;
            jumpRope.SetActive(false);
            ps.jumpRopeScreen = jumpRope;

            // Wander targets for the school's characters.
            GameObject selector = new GameObject("AI_LocationSelector");
            AILocationSelectorScript wanderer = selector.AddComponent<AILocationSelectorScript>();
            wanderer.ambience = selector.AddComponent<AmbienceScript>();
            // The school's ambience plays through its own audio source, from one silent clip.
            wanderer.ambience.audioDevice = selector.AddComponent<AudioSource>();
            wanderer.ambience.sounds = new[] { AudioClip.Create("ambience", 44100, 1, 44100, false) };
            Vector3[] spots = { new Vector3(60, 4, 60), new Vector3(-60, 4, 60), new Vector3(60, 4, -60), new Vector3(-60, 4, -60), new Vector3(0, 4, 80) };
            wanderer.newLocation = new Transform[spots.Length];
            for (int i = 0; i < spots.Length; i++)
            {
                wanderer.newLocation[i] = new GameObject("Location " + i).transform;
                wanderer.newLocation[i].position = spots[i];
            }

            // The school's characters.
            GameObject tutor = Character("BaldiTutor", new Vector3(10, 4, 10), false);
            gc.baldiTutor = tutor;
            GameObject baldiObject = Character("Baldi", new Vector3(0, 4, 90), true);
            BaldiScript baldi = baldiObject.AddComponent<BaldiScript>();
            baldi.player = player.transform;
            baldi.gc = gc;
            baldi.wanderer = wanderer;
            baldi.wanderTarget = selector.transform;
            baldiObject.AddComponent<NavMeshAgentRay>().player = player.transform;
            Voice(baldiObject, "bal_voice");
            baldiObject.SetActive(false);
            gc.baldi = baldiObject;
            gc.baldiScrpt = baldi;

            GameObject principalObject = Character("Principal of the Thing", new Vector3(-60, 4, 0), true);
            PrincipalScript principal = principalObject.AddComponent<PrincipalScript>();
            principal.player = player.transform;
            principal.playerScript = ps;
            principal.wanderer = wanderer;
            principal.wanderTarget = selector.transform;
            principal.audioDevice = Voice(principalObject, "pri_voice");
            gc.principal = principalObject;

            GameObject playtimeObject = Character("Playtime", new Vector3(60, 4, 0), true);
            PlaytimeScript playtime = playtimeObject.AddComponent<PlaytimeScript>();
            playtime.player = player.transform;
            playtime.ps = ps;
            playtime.wanderer = wanderer;
            playtime.wanderTarget = selector.transform;
            Voice(playtimeObject, "pt_voice");
            gc.playtimeScript = playtime;
            ps.playtime = playtime;
            rope.playtime = playtime;

            GameObject bullyObject = Character("It's a Bully", new Vector3(0, 4, 50), false);
            BullyScript bully = bullyObject.AddComponent<BullyScript>();
            bully.player = player.transform;
            bully.ps = ps;
            gc.bully = bullyObject;
            principal.bully = bully;

            GameObject prizeObject = Character("1st Prize", new Vector3(60, 4, 60), true);
            FirstPrizeScript prize = prizeObject.AddComponent<FirstPrizeScript>();
            prize.player = player.transform;
            prize.wanderer = wanderer;
            prize.wanderTarget = selector.transform;
            gc.firstPrize = prizeObject;
            ps.firstPrize = prizeObject.GetComponent<NavMeshAgent>();
            ps.firstPrizeTransform = prizeObject.transform;

            GameObject sweepObject = Character("Gotta Sweep", new Vector3(-60, 4, 60), true);
            SweepScript sweep = sweepObject.AddComponent<SweepScript>();
            sweep.wanderer = wanderer;
            sweep.wanderTarget = selector.transform;
            gc.gottaSweep = sweepObject;
            ps.gottaSweep = sweepObject.GetComponent<NavMeshAgent>();

            GameObject craftersObject = Character("Arts and Crafters", new Vector3(-60, 4, -60), true);
            CraftersScript crafters = craftersObject.AddComponent<CraftersScript>();
            crafters.player = player.transform;
            crafters.cc = cc;
            crafters.playerCamera = schoolCamera.transform;

            // Notebooks (in Endless mode the endless kind, which come back), an item to pick up, and doors.
            bool endless = PlayerPrefs.GetString("CurrentMode") == "endless";
            Vector3[] notebooks = { new Vector3(0, 4, 20), new Vector3(30, 4, 60), new Vector3(-30, 4, 60), new Vector3(80, 4, 0), new Vector3(-80, 4, 0), new Vector3(60, 4, -70), new Vector3(-60, 4, -80) };
            for (int i = 0; i < notebooks.Length; i++)
            {
                GameObject notebook = Box("Notebook", notebooks[i], new Vector3(2, 2, 2));
                if (endless)
                {
                    EndlessNotebookScript script = notebook.AddComponent<EndlessNotebookScript>();
                    script.player = schoolCamera.transform;
                    script.gc = gc;
                }
                else
                {
                    NotebookScript script = notebook.AddComponent<NotebookScript>();
                    script.player = schoolCamera.transform;
                    script.gc = gc;
                }
            }
            // Furniture, standing on the floor: two student desks with their chairs and the teacher's desk in a classroom, a lunch
            // table, a locker and the two vending machines.
            Furniture("StudentDesk", new Vector3(20, 0, -10), new Vector3(2.5f, 2.5f, 2f), white);
            Furniture("StudentDesk", new Vector3(25, 0, -10), new Vector3(2.5f, 2.5f, 2f), white);
            Furniture("Chair", new Vector3(20, 0, -13), new Vector3(2f, 4f, 2f), white);
            Furniture("Chair", new Vector3(25, 0, -13), new Vector3(2f, 4f, 2f), white);
            Furniture("Desk", new Vector3(22.5f, 0, -3), new Vector3(5f, 3f, 2.5f), white);
            Furniture("LunchTable", new Vector3(-35, 0, -20), new Vector3(10f, 2.5f, 4f), white);
            Furniture("Locker", new Vector3(-98, 0, 20), new Vector3(2.5f, 7f, 2f), white);
            Furniture("BSODAMachine", new Vector3(-97, 0, -20), new Vector3(4f, 8f, 3f), white);
            Furniture("ZestyMachine", new Vector3(-97, 0, -28), new Vector3(4f, 8f, 3f), white);

            GameObject pickup = Box("Energy Bar", new Vector3(-20, 4, -20), new Vector3(2, 1, 2));
            PickupScript item = pickup.AddComponent<PickupScript>();
            item.player = schoolCamera.transform;
            item.gc = gc;
            item.itemId = 1;

            DoorScript office = ClassroomDoor("Office Door", new Vector3(-40, 0, -30), player.transform, baldi, white);
            principal.officeDoor = office;
            detention.AddComponent<DetentionTextScript>().door = office;
            ClassroomDoor("Classroom Door", new Vector3(40, 0, -30), player.transform, baldi, white);
            SwingingDoor("Swinging Door", new Vector3(0, 0, 70), white);

            // The block mode: the player's parts, its camera and its model.
            player.AddComponent<MinecraftPlayerController>();
            PlayerHud(player.AddComponent<MinecraftPlayerStats>());
            player.AddComponent<MinecraftIntegrationManager>();

            GameObject rig = new GameObject("MinecraftRig");
            rig.AddComponent<MinecraftRigFollower>().target = player.transform;
            GameObject model = new GameObject("MinecraftPlayerModel");
            model.transform.SetParent(rig.transform, false);
            foreach (string limb in new[] { "Head", "Body", "LeftArm", "RightArm", "LeftLeg", "RightLeg" })
                new GameObject(limb).transform.SetParent(model.transform, false);
            model.AddComponent<MinecraftModelAnimator>();

            GameObject view = new GameObject("Minecraft Camera");
            view.tag = "MainCamera";
            view.AddComponent<Camera>();
            view.AddComponent<MinecraftCamera>().playerBody = player.transform;
        }

        // The block mode's HUD as the school's player carries it: a canvas with ten hearts over their backgrounds, ten
        // food icons and the hotbar's selection frame (nine slots 80 apart), and the heart and food sprites (blank art).
        static void PlayerHud(MinecraftPlayerStats stats)
        {
            GameObject canvas = new GameObject("MinecraftCanvas", typeof(RectTransform));
            stats.minecraftCanvas = canvas.AddComponent<Canvas>();
            GameObject health = HudChild(canvas, "HealthBar", new Vector2(-182, -268));
            stats.heartBgImages = HudRow(health, "HeartBackground");
            stats.heartImages = HudRow(health, "Heart");
            stats.hungerImages = HudRow(HudChild(canvas, "HungerBar", new Vector2(182, -268)), "Food");
            stats.hotbarSelectionRect = HudChild(canvas, "HotbarSelection", new Vector2(-320, -320)).GetComponent<RectTransform>();
            stats.hotbarSelectionRect.sizeDelta = new Vector2(96, 96);
            stats.heartFull = BlankSprite("heart_full");
            stats.heartHalf = BlankSprite("heart_half");
            stats.heartEmpty = BlankSprite("heart_container");
            stats.foodFull = BlankSprite("food_full");
            stats.foodHalf = BlankSprite("food_half");
            stats.foodEmpty = BlankSprite("food_empty");
        }

        static GameObject HudChild(GameObject parent, string name, Vector2 position)
        {
            GameObject child = new GameObject(name, typeof(RectTransform));
            child.transform.SetParent(parent.transform, false);
            child.GetComponent<RectTransform>().anchoredPosition = position;
            return child;
        }

        // Ten 32-pixel icons side by side, centred on their bar.
        static UnityEngine.UI.Image[] HudRow(GameObject bar, string name)
        {
            var images = new UnityEngine.UI.Image[10];
            for (int i = 0; i < 10; i++)
            {
                images[i] = HudChild(bar, name + " " + i, new Vector2(-144 + 32 * i, 0)).AddComponent<UnityEngine.UI.Image>();
                images[i].rectTransform.sizeDelta = new Vector2(36, 36);
            }
            return images;
        }

        static Sprite BlankSprite(string name)
        {
            Texture2D texture = new Texture2D(9, 9) { name = name };
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, 9, 9), new Vector2(.5f, .5f), 9);
            sprite.name = name;
            return sprite;
        }

        static void EventSystem()
        {
            GameObject events = new GameObject("EventSystem");
            events.AddComponent<UnityEngine.EventSystems.EventSystem>();
            events.AddComponent<StandaloneInputModule>();
        }

        static Material Colored(string name)
        {
            return new Material(Shader.Find("Unlit/Color")) { name = name };
        }

        static GameObject Box(string name, Vector3 position, Vector3 size)
        {
            GameObject box = new GameObject(name);
            box.transform.position = position;
            box.AddComponent<BoxCollider>().size = size;
            return box;
        }

        const float Height = 10f;

        // A flat quad from a corner along two edges; it faces along the cross product of the second edge with the first.
        static void Surface(string name, Vector3 corner, Vector3 u, Vector3 v)
        {
            Mesh mesh = new Mesh { name = name };
            mesh.vertices = new[] { corner, corner + u, corner + v, corner + u + v };
            mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            GameObject surface = new GameObject(name);
            surface.AddComponent<MeshFilter>().sharedMesh = mesh;
            surface.AddComponent<MeshRenderer>().sharedMaterial = Colored("School " + name);
            surface.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        // One face of a wall standing on the floor from one point to another; seen with the first point on the left.
        static void WallFace(Vector3 from, Vector3 to)
        {
            Surface("Wall", from, to - from, new Vector3(0, Height, 0));
        }

        // A wall seen from both sides: two faces back to back.
        static void InnerWall(Vector3 from, Vector3 to)
        {
            WallFace(from, to);
            WallFace(to, from);
        }

        // A piece of furniture: a box mesh of the given size standing on its pivot, and a box collider around it.
        static void Furniture(string name, Vector3 position, Vector3 size, Material material)
        {
            Mesh mesh = new Mesh { name = name };
            Vector3[] corners = new Vector3[8];
            for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) == 0 ? -size.x / 2 : size.x / 2, (i & 2) == 0 ? 0 : size.y, (i & 4) == 0 ? -size.z / 2 : size.z / 2);
            mesh.vertices = corners;
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            GameObject piece = new GameObject(name);
            piece.transform.position = position;
            piece.AddComponent<MeshFilter>().sharedMesh = mesh;
            piece.AddComponent<MeshRenderer>().sharedMaterial = material;
            BoxCollider box = piece.AddComponent<BoxCollider>();
            box.center = new Vector3(0, size.y / 2, 0);
            box.size = size;
        }

        // A school character: a collider (a trigger for those that walk), a nav agent if it walks, and a sprite.
        static GameObject Character(string name, Vector3 position, bool walks)
        {
            GameObject character = new GameObject(name);
            character.tag = "NPC";
            character.transform.position = position;
            CapsuleCollider body = character.AddComponent<CapsuleCollider>();
            body.radius = 2f;
            body.height = 8f;
            body.isTrigger = walks;
            if (walks) character.AddComponent<NavMeshAgent>().baseOffset = 4f;
            GameObject sprite = new GameObject("Sprite");
            sprite.transform.SetParent(character.transform, false);
            sprite.AddComponent<SpriteRenderer>();
            sprite.AddComponent<Billboard>();
            return character;
        }

        // A character's voice: an audio source holding a silent clip named as the school names its characters' clips.
        static AudioSource Voice(GameObject character, string clip)
        {
            AudioSource source = character.AddComponent<AudioSource>();
            source.clip = AudioClip.Create(clip, 44100, 1, 44100, false);
            source.playOnAwake = false;
            return source;
        }

        static DoorScript ClassroomDoor(string name, Vector3 position, Transform player, BaldiScript baldi, Material material)
        {
            GameObject root = new GameObject(name);
            root.transform.position = position;
            DoorScript door = root.AddComponent<DoorScript>();
            door.player = player;
            door.baldi = baldi;
            door.closed = door.open = door.closedOutside = door.openOutside = material;
            door.inside = Face(root, "Inside", material);
            door.outside = Face(root, "Outside", material);
            door.barrier = Child(root, "Barrier").AddComponent<BoxCollider>();
            ((BoxCollider)door.barrier).center = new Vector3(0, 5, 0);
            ((BoxCollider)door.barrier).size = new Vector3(5, 10, 1);
            door.invisibleBarrier = Child(root, "InvisibleBarrier").AddComponent<BoxCollider>();
            ((BoxCollider)door.invisibleBarrier).center = new Vector3(0, 5, 0);
            ((BoxCollider)door.invisibleBarrier).size = new Vector3(5, 10, 1);
            door.trigger = Trigger(root);
            return door;
        }

        static void SwingingDoor(string name, Vector3 position, Material material)
        {
            GameObject root = new GameObject(name);
            root.transform.position = position;
            SwingingDoorScript door = root.AddComponent<SwingingDoorScript>();
            door.closed = door.open = door.closedOutside = door.openOutside = material;
            door.inside = Face(root, "Inside", material);
            door.outside = Face(root, "Outside", material);
            BoxCollider barrier = Child(root, "Barrier").AddComponent<BoxCollider>();
            barrier.center = new Vector3(0, 5, 0);
            barrier.size = new Vector3(5, 10, 1);
            barrier.enabled = false;
            door.barrier = barrier;
            door.trigger = Trigger(root);
            door.obstacle = Child(root, "Obstacle");
            door.obstacle.SetActive(false);
        }

        static GameObject Child(GameObject parent, string name)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        // A door's face: a 5 by 10 quad standing on the floor.
        static MeshRenderer Face(GameObject parent, string name, Material material)
        {
            GameObject face = Child(parent, name);
            Mesh mesh = new Mesh { name = "Door" };
            mesh.vertices = new[] { new Vector3(-2.5f, 0, 0), new Vector3(2.5f, 0, 0), new Vector3(-2.5f, 10, 0), new Vector3(2.5f, 10, 0) };
            mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            mesh.RecalculateBounds();
            face.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = face.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            return renderer;
        }

        // The door's trigger: a box mesh a little thicker than the door.
        static MeshCollider Trigger(GameObject parent)
        {
            Mesh mesh = new Mesh { name = "Door Trigger" };
            Vector3[] corners = new Vector3[8];
            for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) == 0 ? -2.5f : 2.5f, (i & 2) == 0 ? 0 : 10, (i & 4) == 0 ? -1.5f : 1.5f);
            mesh.vertices = corners;
            mesh.triangles = new[] { 0, 1, 2, 1, 3, 2, 4, 6, 5, 5, 6, 7, 0, 4, 1, 1, 4, 5, 2, 3, 6, 3, 7, 6, 0, 2, 4, 2, 6, 4, 1, 5, 3, 3, 5, 7 };
            mesh.RecalculateBounds();
            MeshCollider trigger = Child(parent, "Trigger").AddComponent<MeshCollider>();
            trigger.sharedMesh = mesh;
            trigger.isTrigger = true;
            return trigger;
        }
    }
}
