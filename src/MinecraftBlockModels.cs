/*
 * Turns a JSON catalog of block models and texture descriptions into cached Unity meshes and
 * materials for placed blocks, held items and GUI icons. PrepareCatalog parses the catalog on a
 * worker task and copies it into the static model and texture tables over several calls, while
 * Load does the same synchronously for builders that need the data at once. Build requests first
 * go to the dedicated pot, statue, head, container and banner builders; everything else is
 * assembled by BuildInternal from model instances, with one submesh per material, and cached under
 * a key that starts with the normalized id. The material, texture, cropped-material and geometry
 * caches are shared statics that Invalidate trims per block, and UpdateAnimations steps the
 * animated materials in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

public static class MinecraftBlockModels
{
    /// <summary>
    /// One face of a model element. uv holds u0,v0,u1,v1 in sixteenths of the texture, rotation is
    /// read in steps of 90 degrees (rotation/90, so 45 counts as 0), and a tintIndex below zero
    /// leaves the face white.
    /// </summary>
    [Serializable] public sealed class Face
    {
        /// <summary>
        /// direction and cullface use the side names down, up, north, south, west and east; texture
        /// is a key into the texture table.
        /// </summary>
        public string direction, texture, cullface;
        public float[] uv;
        public int rotation;
        public int tintIndex = -1;
    }

    /// <summary>
    /// A box in sixteenths of a block: from_ and to are opposite corners, rotationOrigin is the
    /// pivot for the single turn about rotationAxis, and shade switches on the directional
    /// brightness applied in AddFace.
    /// </summary>
    [Serializable] public sealed class Element
    {
        public float[] from_, to, rotationOrigin;
        public bool shade, rotationRescale;
        public string rotationAxis;
        public float rotationAngle;
        public Face[] faces;
    }

    /// <summary>
    /// A model entry from the catalog. generated marks flat item models that get no mesh here;
    /// guiTransform and the four hand arrays hold nine numbers each, read by DisplayMatrix as X, Y,
    /// Z angles, translation and scale.
    /// </summary>
    [Serializable] public sealed class Model
    {
        public string id;
        public string guiLight;
        public string particle;
        public bool ambientOcclusion;
        public bool specialRenderer, generated;
        public Element[] elements;
        public float[] guiTransform;
        public float[] firstRight, firstLeft, thirdRight, thirdLeft;
    }

    /// <summary>
    /// resource is the path passed to the asset loaders; frames lists the frame indices of a
    /// vertical strip, and frameTime is the number of ticks each entry is shown.
    /// </summary>
    [Serializable] private sealed class TextureInfo
    {
        public string id, resource;
        public int width, height, frameTime;
        public int[] frames;
        public bool forceTranslucent, translucent;
    }

    /// <summary>
    /// Root object of the catalog JSON; JsonUtility fills these arrays by field name.
    /// </summary>
    [Serializable] private sealed class ModelFile
    {
        public Model[] models;
        public TextureInfo[] textures;
    }

    /// <summary>
    /// Result of a build; materials line up with the mesh's submesh indices, and a null mesh or one
    /// with no vertices counts as empty.
    /// </summary>
    public sealed class Geometry
    {
        public Mesh mesh;
        public Material[] materials;
        public bool IsEmpty => mesh == null || mesh.vertexCount == 0;
    }

    /// <summary>
    /// Collects the faces that share one material. Its vertex, uv and color lists grow in step,
    /// four entries per face, and triangles index into them locally until BuildInternal offsets
    /// them.
    /// </summary>
    private sealed class Batch
    {
        public Material material;
        public readonly List<Vector3> vertices = new List<Vector3>();
        public readonly List<Vector2> uv = new List<Vector2>();
        public readonly List<Color> colors = new List<Color>();
        public readonly List<int> triangles = new List<int>();
    }

    /// <summary>
    /// Pairs a material created by MaterialFor with the texture info whose frames UpdateAnimations
    /// cycles.
    /// </summary>
    private sealed class Animation
    {
        public Material material;
        public TextureInfo info;
    }

    /// <summary>
    /// Counters raised when a mesh is built, a cached geometry is reused, a texture is loaded and
    /// the catalog finishes loading.
    /// </summary>
    public static int MeshBuildCount { get; private set; }
    public static int GeometryCacheHits { get; private set; }
    public static int TextureLoadCount { get; private set; }
    public static int ModelCatalogLoadCount { get; private set; }

    /// <summary>
    /// Once loaded is true, PrepareCatalog and Load return at once and the temporary load state
    /// below is cleared.
    /// </summary>
    private static bool loaded;
    /// <summary>
    /// Catalog tables keyed by id; when the catalog repeats an id, the later entry overwrites the
    /// earlier one.
    /// </summary>
    private static readonly Dictionary<string, Model> models = new Dictionary<string, Model>();
    private static readonly Dictionary<string, TextureInfo> textures = new Dictionary<string, TextureInfo>();
    /// <summary>
    /// One material and one texture per texture id, so every face using a texture shares a single
    /// material and its animation offset.
    /// </summary>
    private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
    private static readonly Dictionary<string, Texture2D> loadedTextures = new Dictionary<string, Texture2D>();
    /// <summary>
    /// geometries is keyed by the strings built in BuildInternal and BuildBedItem; croppedMaterials
    /// by block id, a colon and the crop string.
    /// </summary>
    private static readonly Dictionary<string, Geometry> geometries = new Dictionary<string, Geometry>();
    private static readonly Dictionary<string, Material> croppedMaterials = new Dictionary<string, Material>();
    private static readonly List<Animation> animations = new List<Animation>();
    /// <summary>
    /// Distinct face texture ids per model id, filled by PrepareModelTextures.
    /// </summary>
    private static readonly Dictionary<string, string[]> modelTextureNames = new Dictionary<string, string[]>();
    /// <summary>
    /// Incremental load state: the parse task, its result, and how many models and textures have
    /// been copied so far.
    /// </summary>
    private static Task<ModelFile> iconCatalogTask;
    private static ModelFile iconCatalog;
    private static int iconModelsAdded;
    private static int iconTexturesAdded;

    /// <summary>
    /// Meant to be polled until it returns true. The first call starts the JSON parse on a worker
    /// task and returns false; later calls wait for the task, then copy a bounded slice of entries
    /// per call into the tables. A false return also covers the asset not being ready yet.
    /// </summary>
    public static bool PrepareCatalog()
    {
        if (loaded) return true;
        if (iconCatalog == null && iconCatalogTask == null)
        {
            // When the GUI asset loader reports the text asset as not ready, the call returns
            // false and a later call retries.
            if (!MinecraftGuiAssets.Prepare<TextAsset>("MinecraftBlocks/models")) return false;
            var file = MinecraftGuiAssets.Load<TextAsset>("MinecraftBlocks/models"); if (file==null) return false; string catalogJson=file.text;
            // The text is read here on the calling thread, so the task only parses the string.
            iconCatalogTask = Task.Run(() => JsonUtility.FromJson<ModelFile>(catalogJson));
            return false;
        }
        if (iconCatalog == null)
        {
            if (!iconCatalogTask.IsCompleted) return false;
            iconCatalog = iconCatalogTask.GetAwaiter().GetResult();
        }
        // steps is shared by both loops, so models and textures together are capped at 512 per
        // call; once the cap or the half-millisecond budget trips, the texture loop adds nothing
        // either.
        var timer = Stopwatch.StartNew(); int steps = 0;
        // Keeps initialising frames responsive while releasing the decoded catalog as soon
        // as every entry has been added.
        while (iconModelsAdded < iconCatalog.models.Length && steps++ < 512 && timer.Elapsed.TotalMilliseconds < 0.5)
        { var model = iconCatalog.models[iconModelsAdded++]; models[model.id] = model; }
        while (iconTexturesAdded < iconCatalog.textures.Length && steps++ < 512 && timer.Elapsed.TotalMilliseconds < 0.5)
        { var texture = iconCatalog.textures[iconTexturesAdded++]; textures[texture.id] = texture; }
        // The two counters keep their values, so the next call resumes exactly where this one
        // stopped.
        if (iconModelsAdded < iconCatalog.models.Length || iconTexturesAdded < iconCatalog.textures.Length) return false;
        loaded = true; ModelCatalogLoadCount++; iconCatalog = null; iconCatalogTask = null;
        return true;
    }

    /// <summary>
    /// Synchronous path used by the builders. It reuses a finished parse when one exists and
    /// otherwise reads and parses the asset on the spot. If the asset is missing, loaded stays
    /// false and the next call tries again; entries PrepareCatalog already copied are just
    /// overwritten under the same ids.
    /// </summary>
    private static void Load()
    {
        if (loaded) return;
        // A task that is still running or has faulted is ignored, and the asset is parsed again
        // here.
        ModelFile file = iconCatalog ?? (iconCatalogTask != null && iconCatalogTask.Status==TaskStatus.RanToCompletion ? iconCatalogTask.Result : null);
        if (file == null) { var asset = Resources.Load<TextAsset>("MinecraftBlocks/models"); if (asset==null) return; file = JsonUtility.FromJson<ModelFile>(asset.text); }
        loaded = true; ModelCatalogLoadCount++; iconCatalog = null; iconCatalogTask = null;
        foreach (var model in file.models) models[model.id] = model;
        foreach (var texture in file.textures) textures[texture.id] = texture;
    }

    /// <summary>
    /// Loads the catalog if needed and looks the id up after NormalizeId; unknown ids give null.
    /// </summary>
    public static Model GetModel(string id) { Load(); return models.TryGetValue(MinecraftItemRegistry.NormalizeId(id), out Model model) ? model : null; }
    private static string Key(string id, Dictionary<string, string> state)
    {
        if (state == null || state.Count == 0) return id;
        var keys = new List<string>(state.Keys); keys.Sort(StringComparer.Ordinal);
        foreach (string k in keys) id += ";" + k + "=" + state[k];
        return id;
    }

    /// <summary>
    /// True for any id a dedicated builder handles, for a custom-material block whose material
    /// exists, or when at least one model instance for the state resolves to a model with elements.
    /// </summary>
    public static bool HasGeometry(string id, Dictionary<string, string> state = null)
    {
        if (MinecraftDecoratedPotModels.Supports(id) || MinecraftCopperStatueModels.Supports(id) || MinecraftBanner.IsBanner(id) || MinecraftContainerModels.Supports(id) || MinecraftMobHeads.Supports(id)) return true;
        if (MinecraftBlockCatalog.TryGetCustomMaterial(id, out Material material)) return material != null;
        foreach (var instance in MinecraftBlockCatalog.ModelInstances(id, state)) {
            Model model = GetModel(instance.model);
            if (model != null && model.elements != null && model.elements.Length > 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Creates a child object holding the block mesh, scaled uniformly by units. Pots, heads,
    /// banners and containers return their own objects; other ids get a MeshFilter and MeshRenderer
    /// that share the cached mesh and materials. An empty geometry still yields the bare child
    /// object.
    /// </summary>
    public static GameObject Create(Transform parent, string blockId, Dictionary<string,string> state = null, float units = 1f, int hiddenFaces = 0, bool worldSpace = true)
    {
        if (MinecraftDecoratedPotModels.Supports(blockId)) return MinecraftDecoratedPotModels.Create(parent, state, units);
        if (MinecraftMobHeads.Supports(blockId)) return MinecraftMobHeads.Create(parent, blockId, state, units);
        if (MinecraftBanner.IsBanner(blockId)) return MinecraftBanner.Create(parent, blockId, state, units);
        if (MinecraftContainerModels.Supports(blockId)) return MinecraftContainerModels.Create(parent, blockId, state, units);
        // hiddenFaces is a mask of FaceBit values for sides to leave out.
        Geometry geometry = worldSpace ? BuildWorld(blockId, state, hiddenFaces) : Build(blockId, state, hiddenFaces);
        GameObject visual = new GameObject("Minecraft block visual " + blockId);
        // SetParent with false keeps the local transform, so the visual sits at the parent's
        // origin.
        visual.transform.SetParent(parent, false); visual.transform.localScale = Vector3.one * units;
        if (!geometry.IsEmpty) { visual.AddComponent<MeshFilter>().sharedMesh = geometry.mesh; visual.AddComponent<MeshRenderer>().sharedMaterials = geometry.materials; }
        return visual;
    }

    /// <summary>
    /// Source-space build: no UV reflection, and the cache key is tagged source-camera.
    /// </summary>
    public static Geometry Build(string blockId, Dictionary<string, string> state = null, int hiddenFaces = 0)
    {
        return BuildGeometry(blockId, state, hiddenFaces, false);
    }

    /// <summary>Builds the world-space geometry, whose faces use reflected UVs
    /// except for doors, trapdoors and beds.</summary>
    public static Geometry BuildWorld(string blockId, Dictionary<string, string> state = null, int hiddenFaces = 0)
    {
        return BuildGeometry(blockId, state, hiddenFaces, true);
    }

    /// <summary>
    /// Dedicated builders get their item flag as false and ignore hiddenFaces; all other ids go
    /// through BuildInternal with no item model, so the blockstate instances decide the shape.
    /// </summary>
    private static Geometry BuildGeometry(string blockId, Dictionary<string, string> state, int hiddenFaces, bool worldSpace)
    {
        if (MinecraftDecoratedPotModels.Supports(blockId)) return MinecraftDecoratedPotModels.Build(state, false);
        if (MinecraftCopperStatueModels.Supports(blockId)) return MinecraftCopperStatueModels.Build(blockId, state, false);
        if (MinecraftMobHeads.Supports(blockId)) return MinecraftMobHeads.Build(blockId, state, false);
        if (MinecraftContainerModels.Supports(blockId)) return MinecraftContainerModels.Build(blockId, state, false);
        if (MinecraftBanner.IsBanner(blockId)) return MinecraftBanner.Build(blockId, state, false);
        return BuildInternal(blockId, state, null, hiddenFaces, worldSpace);
    }

    /// <summary>
    /// Picks the geometry for an item. Beds combine both halves, custom-material blocks reuse the
    /// block build, and a generated item model returns a new, uncached geometry with no mesh and no
    /// materials. Otherwise the item's own model replaces the blockstate instances, or the
    /// instances are used when no item model resolves.
    /// </summary>
    public static Geometry BuildItem(string blockId, Dictionary<string,string> state = null)
    {
        if (MinecraftDecoratedPotModels.Supports(blockId)) return MinecraftDecoratedPotModels.Build(state, true);
        if (MinecraftCopperStatueModels.Supports(blockId)) return MinecraftCopperStatueModels.Build(blockId, state, true);
        if (MinecraftMobHeads.Supports(blockId)) return MinecraftMobHeads.Build(blockId, state, true);
        if (MinecraftBanner.IsBanner(blockId)) return MinecraftBanner.Build(blockId, state, true);
        if (MinecraftContainerModels.Supports(blockId)) return MinecraftContainerModels.Build(blockId, state, true);
        if (MinecraftPairedBlocks.IsBed(MinecraftItemRegistry.NormalizeId(blockId))) return BuildBedItem(blockId);
        if (MinecraftBlockCatalog.TryGetCustomMaterial(blockId, out _)) return Build(blockId, state);
        MinecraftItemDefinition item = MinecraftItemRegistry.Get(blockId);
        Model itemModel = item != null ? GetModel(item.modelId) : null;
        if (itemModel != null && itemModel.generated) return new Geometry { materials = Array.Empty<Material>() };
        return BuildInternal(blockId, state, itemModel != null ? itemModel.id : null);
    }

    /// <summary>Prepares every texture needed for the GUI icon of the given
    /// item/state.  The state is optional.</summary>
    public static bool PrepareItemIcon(string blockId, Dictionary<string,string> state=null)
    {
        if (MinecraftDecoratedPotModels.Supports(blockId)) return MinecraftDecoratedPotModels.PrepareIcon(state);
        if (MinecraftBlockCatalog.TryGetCustomMaterial(blockId, out Material customMaterial) && customMaterial != null) return true;
        if (MinecraftCopperStatueModels.Supports(blockId)) return MinecraftCopperStatueModels.PrepareIcon(blockId);
        if (MinecraftMobHeads.Supports(blockId)) return MinecraftMobHeads.PrepareIcon(blockId);
        if (MinecraftContainerModels.Supports(blockId)) return MinecraftContainerModels.PrepareIcon(blockId);
        if (MinecraftBanner.IsBanner(blockId)) return MinecraftBanner.PrepareIcon(blockId,state);
        // Models can only be looked up once the catalog has been fully copied in.
        if (!PrepareCatalog()) return false;
        bool ready = true;
        if (MinecraftPairedBlocks.IsBed(blockId)) {
            // The bed icon is composed from both halves, so the textures of both are prepared.
            foreach (string part in new[] { "head", "foot" }) {
                // This state matches the one BuildBedItem builds with, so exactly the textures of
                // those halves are prepared.
                var dummyState = new Dictionary<string,string> { { "facing", "north" }, { "part", part }, { "occupied", "false" } };
                foreach (var instance in MinecraftBlockCatalog.ModelInstances(blockId, dummyState)) ready &= PrepareModelTextures(GetModel(instance.model));
            }
        }
        else {
            // FirstModel prefers the item's model; only when none resolves are the blockstate
            // instances for the given state prepared.
            Model itemModel=FirstModel(blockId);
            if (itemModel!=null && itemModel.generated) return true;
            if (itemModel!=null) ready=PrepareModelTextures(itemModel);
            else foreach (var instance in MinecraftBlockCatalog.ModelInstances(blockId,state)) ready &= PrepareModelTextures(GetModel(instance.model));
        }
        return ready;
    }
    /// <summary>
    /// True when every distinct face texture of the model is ready; a null model or one without
    /// elements needs nothing. Results are combined with &amp;= rather than returned early, so
    /// every texture request starts in the same call.
    /// </summary>
    private static bool PrepareModelTextures(Model model)
    {
        if (model?.elements == null) return true;
        bool ready = true;
        // A model's face texture references are immutable, so its distinct texture list
        // is built once and cached.
        if (!modelTextureNames.TryGetValue(model.id, out var names)) {
            var set = new HashSet<string>();
            foreach (var element in model.elements)
                foreach (var face in element.faces)
                    if (!string.IsNullOrEmpty(face.texture)) set.Add(face.texture);
            names = new string[set.Count];
            set.CopyTo(names);
            modelTextureNames[model.id] = names;
        }
        foreach (var name in names) ready &= PrepareTexture(name);
        return ready;
    }
    /// <summary>
    /// True when there is nothing to wait for: an empty id, a texture already loaded or already
    /// turned into a material, or an id the catalog does not know. False only while the asset is
    /// still being prepared.
    /// </summary>
    private static bool PrepareTexture(string id)
    {
        if (string.IsNullOrEmpty(id) || materials.ContainsKey(id) || loadedTextures.ContainsKey(id) || !textures.TryGetValue(id,out TextureInfo info)) return true;
        if (!MinecraftGuiAssets.Prepare<Texture2D>(info.resource)) return false;
        // MaterialFor finds the texture in loadedTextures and skips its own Resources.Load.
        loadedTextures[id]=MinecraftGuiAssets.Load<Texture2D>(info.resource); TextureLoadCount++; return true;
    }

    /// <summary>
    /// Decides whether an item is drawn as a mesh. The checks run in order: a decorated pot always
    /// is, the two school classes are settled next, then the other families, and otherwise the
    /// first model must be non-generated and have elements.
    /// </summary>
    public static bool ItemUsesGeometry(string id)
    {
        if (MinecraftDecoratedPotModels.Supports(id)) return true;
        // School doors keep their flat icons; school furniture is shown as geometry.
        string kind=MinecraftBlockCatalog.Get(id)?.blockClass;
        if (kind=="SchoolDoor") return false;
        if (kind=="SchoolFurniture") return true;
        if (MinecraftCopperStatueModels.Supports(id) || MinecraftMobHeads.Supports(id) || MinecraftContainerModels.Supports(id) || MinecraftBanner.IsBanner(id) || MinecraftPairedBlocks.IsBed(id) || MinecraftBlockCatalog.TryGetCustomMaterial(id,out _)) return true;
        Model model = FirstModel(id);
        return model != null && !model.generated && model.elements != null && model.elements.Length > 0;
    }
    /// <summary>
    /// Builds both halves with a fixed north-facing, unoccupied state, moves each half's vertices
    /// and normals into one mesh, keeps each half's submeshes with their materials, and caches the
    /// result under bed-item|id.
    /// </summary>
    private static Geometry BuildBedItem(string id)
    {
        // The bed item combines both half models, while a placed bed chooses one half
        // by block state.
        id=MinecraftItemRegistry.NormalizeId(id); string cacheKey="bed-item|"+id;
        if (geometries.TryGetValue(cacheKey,out Geometry cached)) return cached;
        var vertices=new List<Vector3>(); var normals=new List<Vector3>(); var uv=new List<Vector2>(); var colors=new List<Color>(); var materialsList=new List<Material>(); var triangles=new List<int[]>();
        foreach (string part in new[]{"head","foot"}) {
            Geometry half=Build(id,new Dictionary<string,string> { { "facing","north" }, { "part",part }, { "occupied","false" } });
            if (half.IsEmpty) continue;
            // offset moves this half's triangle indices past the vertices the other half already
            // added.
            int offset=vertices.Count;
            // The straw bed halves are rotated into place rather than only translated.
            Matrix4x4 placement=id=="minecraft:straw_bed" ? Matrix4x4.TRS(new Vector3(1,0,part=="head"?1:2),Quaternion.AngleAxis(180,Vector3.up),Vector3.one) : Matrix4x4.Translate(part=="foot"?Vector3.forward:Vector3.zero);
            foreach (Vector3 v in half.mesh.vertices) vertices.Add(placement.MultiplyPoint3x4(v));
            foreach (Vector3 n in half.mesh.normals) normals.Add(placement.MultiplyVector(n));
            uv.AddRange(half.mesh.uv); colors.AddRange(half.mesh.colors);
            for (int submesh=0;submesh<half.mesh.subMeshCount;submesh++) {
                // Unity's GetTriangles returns a new array, so offsetting it leaves the cached
                // half mesh untouched.
                int[] indices=half.mesh.GetTriangles(submesh); for(int i=0;i<indices.Length;i++) indices[i]+=offset; triangles.Add(indices); materialsList.Add(half.materials[submesh]);
            }
        }
        // Normals come from the halves rather than being recalculated, and the bounds are
        // refreshed for the combined vertices.
        Mesh mesh=new Mesh { name="26.3 composite bed item "+id }; mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0,uv); mesh.SetColors(colors); mesh.subMeshCount=triangles.Count; for(int i=0;i<triangles.Count;i++) mesh.SetTriangles(triangles[i],i); mesh.RecalculateBounds();
        var geometry=new Geometry { mesh=mesh, materials=materialsList.ToArray() }; geometries[cacheKey]=geometry; return geometry;
    }
    /// <summary>
    /// Core builder. It normalizes the id and chooses the model instances: none for a custom tile,
    /// the single item model when itemModel is set, otherwise the blockstate instances. After a
    /// cache miss it groups faces into batches per material and merges them into one mesh with one
    /// submesh per batch.
    /// </summary>
    private static Geometry BuildInternal(string blockId, Dictionary<string,string> state, string itemModel,
                                          int hiddenFaces=0, bool worldSpace=false)
    {
        blockId=MinecraftItemRegistry.NormalizeId(blockId);
        bool customTile=MinecraftBlockCatalog.TryGetCustomMaterial(blockId,out Material customMaterial) && customMaterial != null;
        // Custom tiles need no catalog data, so Load runs only for model-based blocks.
        if (!customTile) Load();
        IReadOnlyList<MinecraftBlockModelReference> instances = customTile ? Array.Empty<MinecraftBlockModelReference>() :
            (itemModel==null ? MinecraftBlockCatalog.ModelInstances(blockId,state) :
            new[]{new MinecraftBlockModelReference{model=itemModel}});
        // Example: id a, a blockstate build in world space, hiddenFaces 3 and one instance m with
        // x 0, y 90 and no uvlock give a;world;unity-camera;hidden=3;m:0:90:0. ;world marks a
        // blockstate build, not the world-space flag. Starting with the id and a semicolon lets
        // Invalidate find the key.
        StringBuilder key=new StringBuilder(blockId); key.Append(itemModel==null?";world":";item").Append(worldSpace?";unity-camera":";source-camera").Append(";hidden=").Append(hiddenFaces);
        // Custom tiles are keyed by their `school_uv` crop cell (default: the first cell),
        // so every distinct crop gets its own geometry.
        if (customTile) {
            string crop=state != null && state.TryGetValue("school_uv",out string parsedCrop) ? parsedCrop : "0,0,0.25,0.25";
            key.Append(";school_uv=").Append(crop);
        } else foreach (var instance in instances) key.Append(';').Append(instance.model).Append(':').Append(instance.x).Append(':').Append(instance.y).Append(':').Append(instance.uvlock?'1':'0');
        // Redstone dust and stems are tinted by state, so that state is part of the key.
        if (!customTile && blockId=="minecraft:redstone_wire") {
            // A missing power counts as 0, so unpowered and powered dust get separate cache
            // entries.
            string power = state != null && state.TryGetValue("power", out string p) ? p : "0";
            key.Append(";power=").Append(power);
        }
        // Stem age feeds Tint, so each age gets its own cached mesh with its vertex colours baked
        // in.
        if (!customTile && (blockId=="minecraft:melon_stem" || blockId=="minecraft:pumpkin_stem")) key.Append(";age=").Append(MinecraftBlockConnections.Value(state,"age","0"));
        string cacheKey=key.ToString();
        // A hit returns the same Geometry object, so its mesh and material array are shared by
        // every caller.
        if (geometries.TryGetValue(cacheKey, out Geometry cached)) { GeometryCacheHits++; return cached; }
        var batches = new Dictionary<Material, Batch>();
        // Only world-space geometry reflects its UVs; doors, trapdoors and beds never do.
        bool reflect = worldSpace && !MinecraftPairedBlocks.IsDoor(blockId) && !MinecraftPairedBlocks.IsTrapdoor(blockId) && !MinecraftPairedBlocks.IsBed(blockId);
        if (customTile) {
            // A custom tile is a unit cube drawn with a cached material that crops one
            // cell from the shared atlas.
            string crop=state != null && state.TryGetValue("school_uv",out string parsedCrop) ? parsedCrop : "0,0,0.25,0.25";
            string variantKey=blockId+":"+crop;
            // The cached variant is rebuilt when it is missing, destroyed or points at a different
            // texture than the current custom material.
            if (!croppedMaterials.TryGetValue(variantKey,out Material variant) || variant==null || variant.mainTexture != customMaterial.mainTexture) {
                // The crop reads as u0,v0,u1,v1 in invariant culture; without exactly four parts
                // all defaults stay, and an unparsable part keeps its own default. For
                // 0.25,0.5,0.5,0.75 on a material with scale (1,1) and offset (0,0), the variant
                // gets scale (0.25,0.25) and offset (0.25,0.5).
                string[] cell=crop.Split(',');
                float[] parsed={0,0,0.25f,0.25f};
                if (cell.Length == 4) for (int i=0;i<4;i++) if (float.TryParse(cell[i],NumberStyles.Float,CultureInfo.InvariantCulture,out float v)) parsed[i]=v;
                // The block shader is preferred; the custom material's own shader is used only
                // when that shader resource is absent.
                variant=new Material(Resources.Load<Shader>("MinecraftBlock") ?? customMaterial.shader){ name="School tile "+crop, mainTexture=customMaterial.mainTexture };
                if (customMaterial.HasProperty("_Color") && variant.HasProperty("_Color")) variant.color=customMaterial.color;
                variant.mainTextureScale=Vector2.Scale(customMaterial.mainTextureScale,new Vector2(parsed[2]-parsed[0], parsed[3]-parsed[1]));
                variant.mainTextureOffset=customMaterial.mainTextureOffset+Vector2.Scale(customMaterial.mainTextureScale,new Vector2(parsed[0],parsed[1]));
                croppedMaterials[variantKey]=variant;
            }
            customMaterial=variant;
            var customBatch=new Batch { material = customMaterial }; batches[customMaterial] = customBatch;
            // Each side is a full 0 to 16 face with default UVs, shading on and no uvlock;
            // hiddenFaces drops sides, and worldSpace itself is passed as the reflect flag.
            foreach (string side in new[]{"down","up","north","south","west","east"})
                if ((hiddenFaces & FaceBit(Normal(side))) == 0)
                    AddFace(customBatch, Vector3.zero, Vector3.one * 16, new Face { direction=side, rotation=0, tintIndex=-1 }, Matrix4x4.identity, Matrix4x4.identity, false, true, Color.white,worldSpace);
        }
        else foreach (var instance in instances) {
            Model model = GetModel(instance.model);
            if (model == null || model.elements == null) continue;
            // The blockstate's X and Y rotations are applied as Y then X.
            Matrix4x4 modelRotation = Matrix4x4.Rotate(Quaternion.AngleAxis(-instance.y, Vector3.up) * Quaternion.AngleAxis(-instance.x, Vector3.right));
            foreach (Element element in model.elements) {
                Vector3 a = V(element.from_), b = V(element.to);
                // Coordinates stay in sixteenths until Corners divides them; the origin is divided
                // here because the element transform works in block units.
                Vector3 origin = V(element.rotationOrigin) / 16; Matrix4x4 rotation = ElementRotation(element);
                // The element rotation is applied about its rotation origin.
                Matrix4x4 globalFace = Matrix4x4.Translate(origin) * rotation * Matrix4x4.Translate(-origin);
                foreach (Face face in element.faces) {
                    // Culling tests the cullface after the block rotation: with instance y 90, a
                    // north normal (0,0,-1) becomes (1,0,0), so the east bit 32 of hiddenFaces
                    // decides whether the face is skipped.
                    if (!string.IsNullOrEmpty(face.cullface) && (hiddenFaces & FaceBit(modelRotation.MultiplyVector(Normal(face.cullface)))) != 0)
                        continue;
                    // Faces whose texture has no catalog entry or no loadable texture are dropped.
                    Material material = MaterialFor(face.texture); if (material == null) continue;
                    if (!batches.TryGetValue(material, out Batch batch)) { batch = new Batch { material = material }; batches[material] = batch; }
                    // The tint depends on the face's tint index and the state, which is why the
                    // power and age entries are part of the cache key.
                    AddFace(batch, a, b, face, globalFace, modelRotation, instance.uvlock, element.shade, Tint(blockId, face.tintIndex,state),reflect);
                }
            }
        }
        // Each batch's indices are offset by the vertices already added, and its material becomes
        // the material of the matching submesh.
        var verticesAll=new List<Vector3>(); var uvAll=new List<Vector2>(); var colorsAll=new List<Color>(); var submeshes=new List<int[]>(); var materialsList=new List<Material>();
        foreach (Batch batch in batches.Values) {
            int offset = verticesAll.Count;
            verticesAll.AddRange(batch.vertices); uvAll.AddRange(batch.uv); colorsAll.AddRange(batch.colors);
            int[] indices = batch.triangles.ToArray(); for (int i=0;i<indices.Length;i++) indices[i]+=offset;
            submeshes.Add(indices); materialsList.Add(batch.material);
        }
        // An empty build keeps a null mesh, which IsEmpty reports, and is still cached. Above
        // 65535 vertices the 32-bit index format is needed, since 16-bit indices cannot reach
        // them. Each face owns its four vertices, so RecalculateNormals gives flat per-face
        // normals.
        Mesh mesh = null; if (verticesAll.Count > 0) { MeshBuildCount++; mesh = new Mesh { name = "26.3 block " + cacheKey }; if (verticesAll.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32; mesh.SetVertices(verticesAll); mesh.SetUVs(0, uvAll); mesh.SetColors(colorsAll); mesh.subMeshCount = submeshes.Count; for (int i = 0; i < submeshes.Count; i++) mesh.SetTriangles(submeshes[i], i); mesh.RecalculateNormals(); mesh.RecalculateBounds(); }
        var geometry = new Geometry { mesh = mesh, materials = materialsList.ToArray() }; geometries[cacheKey] = geometry; return geometry;
    }

    /// <summary>
    /// x and y select those axes; any other value, including null, selects Z. With rotationRescale
    /// each axis is scaled by 1 over the largest component of its rotated direction: at 45 degrees
    /// about Y, X turns into (0.707,0,-0.707), giving a factor of about 1.414, while Y keeps 1.
    /// </summary>
    private static Matrix4x4 ElementRotation(Element element)
    {
        Vector3 axisVector = element.rotationAxis == "x" ? Vector3.right : element.rotationAxis == "y" ? Vector3.up : Vector3.forward;
        Matrix4x4 rotation = Matrix4x4.Rotate(Quaternion.AngleAxis(element.rotationAngle, axisVector));
        if (element.rotationRescale) {
            System.Func<Vector3,float> dimension = v => { Vector3 rv=rotation.MultiplyVector(v); return 1/Mathf.Max(Mathf.Abs(rv.x),Mathf.Abs(rv.y),Mathf.Abs(rv.z)); };
            // rotation * Scale applies the scale first, so the stretch runs along the element's
            // own axes.
            rotation *= Matrix4x4.Scale(new Vector3(dimension(Vector3.right), dimension(Vector3.up), dimension(Vector3.forward)));
        }
        return rotation;
    }

    /// <summary>
    /// Picks a material for break particles: the custom material when the catalog reports one, else
    /// the particle texture of the first instance whose model names a loadable one, else the first
    /// submesh material of the source build, which also fills the geometry cache.
    /// </summary>
    public static Material ParticleMaterial(string id, Dictionary<string,string> state=null)
    {
        Load();
        // Blocks with a custom material use it for their particles as well.
        if (MinecraftBlockCatalog.TryGetCustomMaterial(id, out Material custom)) return custom;
        foreach (var instance in MinecraftBlockCatalog.ModelInstances(id, state))
        {
            Model model = GetModel(instance.model);
            Material material = model == null ? null : MaterialFor(model.particle);
            if (material != null) return material;
        }
        Geometry fallback = Build(id, state);
        return fallback.materials != null && fallback.materials.Length > 0 ? fallback.materials[0] : null;
    }

    /// <summary>
    /// A block particle is tinted like the first tinted face of its model.
    /// </summary>
    public static Color ParticleTint(string id, Dictionary<string,string> state=null)
    {
        // Grass block particles are untinted.
        if (id=="minecraft:grass_block") return Color.white;
        // A model without elements is skipped, and when no face is tinted the particle stays
        // white.
        foreach (var instance in MinecraftBlockCatalog.ModelInstances(id,state)) {
            Model m=GetModel(instance.model);
            if (m?.elements==null) continue;
            foreach (Element e in m.elements) foreach (Face f in e.faces)
                if (f.tintIndex>=0) return Tint(id,f.tintIndex,state);
        }
        return Color.white;
    }

    /// <summary>
    /// Returns the shared material for a texture id, creating it on first use with point filtering
    /// and clamping. Unknown ids and textures that fail to load give null. Textures with frames
    /// that are taller than wide are registered as animations and start on their first listed
    /// frame.
    /// </summary>
    private static Material MaterialFor(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        if (materials.TryGetValue(id, out Material m)) return m;
        if (!textures.TryGetValue(id, out TextureInfo info)) return null;
        if (!loadedTextures.TryGetValue(id, out Texture2D texture)) { TextureLoadCount++; texture = Resources.Load<Texture2D>(info.resource); loadedTextures[id] = texture; }
        if (texture == null) return null;
        texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Clamp;
        // Translucent textures use the blended block shader.
        Shader shader = Resources.Load<Shader>(info.forceTranslucent || info.translucent
            ? "MinecraftBlockTranslucent" : "MinecraftBlock");
        // Without the named shader resource, the built-in Sprites/Default shader is used.
        m = new Material(shader != null ? shader : Shader.Find("Sprites/Default")) { name = "26.3 " + id, mainTexture = texture };
        materials[id] = m;
        if (info.frames != null && info.frames.Length > 0 && info.height > info.width) { animations.Add(new Animation { material = m, info = info }); SetFrame(m, info, info.frames[0]); }
        return m;
    }
    /// <summary>
    /// Shows one frame of a vertical strip by scaling V to one cell and offsetting from the top.
    /// For a 16 by 64 texture the cell is 0.25, so frame 0 gets offset 0.75 and frame 3 gets offset
    /// 0.
    /// </summary>
    private static void SetFrame(Material material, TextureInfo info, int frame)
    {
        float cell = (float)info.width / info.height; material.mainTextureScale = new Vector2(1, cell); material.mainTextureOffset = new Vector2(0, 1 - (frame + 1) * cell);
    }
    /// <summary>
    /// The list index is ticks / frameTime modulo the number of frames, with frameTime below 1
    /// treated as 1; frameTime 2, four frames and ticks 9 give 4 % 4 = 0. Because materials are
    /// shared, every mesh using a texture animates together.
    /// </summary>
    public static void UpdateAnimations(int ticks)
    {
        foreach (Animation a in animations) { int frame = a.info.frames[ticks / Math.Max(1, a.info.frameTime) % a.info.frames.Length]; SetFrame(a.material, a.info, frame); }
    }

    /// <summary>
    /// Appends one quad to the batch. Corners come from the element box and side, UVs from the face
    /// or DefaultUV; each vertex is moved by the element transform and then by the block rotation,
    /// and all four share one colour, the tint times a directional brightness.
    /// </summary>
    private static void AddFace(Batch batch, Vector3 from, Vector3 to, Face face, Matrix4x4 element, Matrix4x4 rotation, bool uvLock, bool shade, Color tint, bool reflectWorldUv)
    {
        // reflectWorldUv mirrors the order in which the face's UV corners are assigned.
        Vector3[] corners = Corners(from / 16f, to / 16f, face.direction);
        float[] u = face.uv != null && face.uv.Length == 4 ? face.uv : DefaultUV(from, to, face.direction);
        Matrix4x4 baseFaceRotation = FaceBasis(face.direction);
        Matrix4x4 faceRotation = rotation * baseFaceRotation;
        // The observed face is derived from the rotated face normal.
        string observed = Direction(faceRotation.MultiplyVector(Vector3.forward));
        // geometryRotation is the in-plane turn left after lining the face basis up with the
        // observed side; when uvLock is set, its inverse turns the UVs about the face centre.
        Matrix4x4 geometryRotation = FaceBasis(observed).inverse * faceRotation;
        Matrix4x4 uvBase = geometryRotation.inverse;
        // The inverse transpose of the element transform keeps normals perpendicular under
        // rescaled rotations; the block rotation is applied after it.
        Matrix4x4 globalFace = element.inverse.transpose; Vector3 normal = rotation.MultiplyVector(globalFace.MultiplyVector(Normal(face.direction))).normalized;
        // Brightness is 1 when unshaded or facing up, 0.5 facing down, 0.8 facing north or south,
        // and 0.6 otherwise; a white tint on a north face gives (0.8,0.8,0.8,1).
        float directional = !shade ? 1 : Mathf.Abs(normal.y) > .9f ? (normal.y > 0 ? 1 : .5f) : Mathf.Abs(normal.z) > .9f ? .8f : .6f;
        Color color = new Color(tint.r*directional, tint.g*directional, tint.b*directional, 1);
        int first = batch.vertices.Count;
        // The face rotation only changes which UV corner each output vertex receives.
        for (int i=0;i<4;i++) {
            // Sources 0 to 3 read (u0,v0), (u0,v1), (u1,v1) and (u1,v0), divided by 16. Face
            // rotation 90 gives vertex 0 source 1, which reflection turns into source 2.
            int source=(i+face.rotation/90)%4; if(reflectWorldUv) source=3-source;
            float local = u[source == 0 || source == 1 ? 0 : 2] / 16;
            float v = u[source == 0 || source == 3 ? 1 : 3] / 16;
            if (uvLock) {
                Vector3 centered = uvBase.MultiplyPoint3x4(new Vector3(local - .5f, v - .5f, 0));
                local = centered.x + .5f; v = centered.y + .5f;
            }
            // The block rotation pivots about (0.5,0.5,0.5), so a rotated block stays within its
            // unit cell.
            Vector3 world = rotation.MultiplyPoint3x4(element.MultiplyPoint3x4(corners[i]) - Vector3.one * .5f) + Vector3.one * .5f;
            // Storing 1 - v puts v = 0 on the top edge of the texture in Unity's bottom-up
            // coordinates.
            batch.vertices.Add(world); batch.uv.Add(new Vector2(local, 1 - v)); batch.colors.Add(color);
        }
        // Two triangles, 0-1-2 and 0-2-3, share the first and third corners.
        batch.triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
    }

    /// <summary>
    /// Corners in block units; each list starts at the corner that takes UV source 0 and follows
    /// sources 1, 2 and 3, so this order and the one in AddFace must change together. Unrecognised
    /// sides fall through to east.
    /// </summary>
    private static Vector3[] Corners(Vector3 a, Vector3 b, string side)
    {
        float x0=a.x,y0=a.y,z0=a.z,x1=b.x,y1=b.y,z1=b.z; switch (side) {
        case "down": return new[]{new Vector3(x0,y0,z1), new Vector3(x0,y0,z0), new Vector3(x1,y0,z0), new Vector3(x1,y0,z1)};
        case "up": return new[]{new Vector3(x0,y1,z0), new Vector3(x0,y1,z1), new Vector3(x1,y1,z1), new Vector3(x1,y1,z0)};
        case "north": return new[]{new Vector3(x1,y1,z0), new Vector3(x1,y0,z0), new Vector3(x0,y0,z0), new Vector3(x0,y1,z0)};
        case "south": return new[]{new Vector3(x0,y1,z1), new Vector3(x0,y0,z1), new Vector3(x1,y0,z1), new Vector3(x1,y1,z1)};
        case "west": return new[]{new Vector3(x0,y1,z0), new Vector3(x0,y0,z0), new Vector3(x0,y0,z1), new Vector3(x0,y1,z1)};
        default: return new[]{new Vector3(x1,y1,z1), new Vector3(x1,y0,z1), new Vector3(x1,y0,z0), new Vector3(x1,y1,z0)};
        }
    }
    /// <summary>
    /// UVs from the element's extent in the face plane, in sixteenths. For an element from (2,0,2)
    /// to (14,16,14), up gives 2,2,14,14 and north gives 2,0,14,16.
    /// </summary>
    private static float[] DefaultUV(Vector3 a, Vector3 b, string direction)
    {
        switch (direction) {
        case "down": return new float[]{a.x,16-b.z,b.x,16-a.z};
        case "up": return new float[]{a.x,a.z,b.x,b.z};
        case "north": return new float[]{16-b.x,16-b.y,16-a.x,16-a.y};
        case "south": return new float[]{a.x,16-b.y,b.x,16-a.y};
        case "west": return new float[]{a.z,16-b.y,b.z,16-a.y};
        default: return new float[]{16-b.z,16-b.y,16-a.z,16-a.y};
        }
    }
    /// <summary>
    /// North is -Z and south +Z; an unrecognised name gives +X.
    /// </summary>
    private static Vector3 Normal(string direction)
        => (direction=="up"?Vector3.up:direction=="down"?Vector3.down:direction=="north"?Vector3.back:direction=="south"?Vector3.forward:direction=="west"?Vector3.left:Vector3.right);
    /// <summary>
    /// Side bits: down 1, up 2, north 4, south 8, west 16, east 32. The 0.5 thresholds pick the
    /// dominant axis, testing Y before Z and X, so rotated normals still land on a single bit that
    /// hiddenFaces masks are tested against.
    /// </summary>
    public static int FaceBit(Vector3 n)
    {
        if (Mathf.Abs(n.y)>.5f) return n.y>0 ? 2 : 1;
        if (Mathf.Abs(n.z)>.5f) return n.z>0 ? 8 : 4;
        return n.x>0 ? 32 : 16;
    }
    /// <summary>
    /// Same dominant-axis test as FaceBit, returning the side name instead of its bit.
    /// </summary>
    private static string Direction(Vector3 n)
    {
        if (Mathf.Abs(n.y)>.5f) return n.y>0 ? "up":"down";
        if (Mathf.Abs(n.z)>.5f) return n.z>0 ? "south":"north";
        return n.x>0 ? "east":"west";
    }
    /// <summary>
    /// Turns +Z onto the side's outward normal, for example 90 degrees about Y for east; south and
    /// unrecognised names keep the identity.
    /// </summary>
    private static Matrix4x4 FaceBasis(string face)
        => Matrix4x4.Rotate(face=="east" ? Quaternion.AngleAxis(90,Vector3.up) : face=="west" ? Quaternion.AngleAxis(-90,Vector3.up) :
            face=="north" ? Quaternion.AngleAxis(180,Vector3.up) : face=="up" ? Quaternion.AngleAxis(-90,Vector3.right) : face=="down" ? Quaternion.AngleAxis(90,Vector3.right) : Quaternion.identity);
    /// <summary>
    /// Null or arrays shorter than three give the zero vector.
    /// </summary>
    private static Vector3 V(float[] value)=>value==null||value.Length<3?Vector3.zero:new Vector3(value[0],value[1],value[2]);

    /// <summary>
    /// Unpacks a 0xRRGGBB integer into an opaque colour; each byte cast keeps the low eight bits of
    /// its shift.
    /// </summary>
    private static Color Rgb(int rgb)=>new Color32((byte)(rgb>>16), (byte)(rgb>>8), (byte)rgb, 255);
    /// <summary>
    /// Negative layers are white. Two flower ids tint only layer 1; every other id tints only layer
    /// 0, with a colour chosen per id, and unlisted ids stay white.
    /// </summary>
    private static Color Tint(string id,int layer,Dictionary<string,string> state)
    {
        if (layer<0) return Color.white;
        if (id=="minecraft:pink_petals" || id=="minecraft:wildflowers") return layer==1 ? Rgb(0x7CBD6B) : Color.white;
        if (layer!=0) return Color.white;
        if (id=="minecraft:spruce_leaves") return Rgb(0x619961);
        if (id=="minecraft:birch_leaves") return Rgb(0x80A755);
        if (id=="minecraft:oak_leaves" || id=="minecraft:jungle_leaves" || id=="minecraft:acacia_leaves" || id=="minecraft:dark_oak_leaves" || id=="minecraft:mangrove_leaves" || id=="minecraft:vine") return Rgb(0x48B518);
        if (id=="minecraft:leaf_litter") return Rgb(0x5C3C32);
        if (id=="minecraft:attached_melon_stem" || id=="minecraft:attached_pumpkin_stem") return Rgb(0xE0C71C);
        // Age is clamped to 0 to 7, and a missing or unparsable age counts as 0; age 7 gives
        // (224,199,28).
        if (id=="minecraft:melon_stem" || id=="minecraft:pumpkin_stem") { int age=0; if(state!=null && state.TryGetValue("age",out string s))int.TryParse(s,out age); age=Mathf.Clamp(age,0,7); return new Color32((byte)(age*32),(byte)(255-age*8),(byte)(age*4),255); }
        if (id=="minecraft:lily_pad") return Rgb(0x208030);
        if (id=="minecraft:water" || id=="minecraft:water_cauldron" || id=="minecraft:bubble_column") return Rgb(0x3F76E4);
        // With k = p/15, power 0 gives (0.3,0,0) and power 15 gives (1,0.2,0).
        if (id=="minecraft:redstone_wire") { string s; int p=0; if(state!=null && state.TryGetValue("power",out s))int.TryParse(s,out p); float k=p/15f; return new Color(k*.6f+(k>0?.4f:.3f),Mathf.Clamp01(k*k*.7f-.5f),Mathf.Clamp01(k*k*.6f-.7f),1); }
        if (id=="minecraft:grass_block" || id=="minecraft:large_fern" || id=="minecraft:tall_grass" || id=="minecraft:fern" || id=="minecraft:short_grass" || id=="minecraft:potted_fern" || id=="minecraft:bush" || id=="minecraft:sugar_cane") return Rgb(0x7CBD6B);
        return Color.white;
    }
    /// <summary>
    /// The item registry's model wins when it resolves; otherwise the first blockstate instance for
    /// a null state whose model exists, or null.
    /// </summary>
    private static Model FirstModel(string id)
    {
        MinecraftItemDefinition item = MinecraftItemRegistry.Get(id);
        if (item != null && !string.IsNullOrEmpty(item.modelId)) { Model itemModel = GetModel(item.modelId); if (itemModel != null) return itemModel; }
        foreach (var instance in MinecraftBlockCatalog.ModelInstances(id,null)) { Model m=GetModel(instance.model); if (m!=null) return m; }
        return null;
    }
    /// <summary>
    /// Dedicated families return fixed transforms. Other ids use the first model's guiTransform;
    /// custom-material blocks and models without a nine-number array get the fallback: scale 0.625,
    /// turn 225 degrees about Y, then 30 about X.
    /// </summary>
    public static Matrix4x4 GetGuiTransform(string id)
    {
        if (MinecraftDecoratedPotModels.Supports(id)) return MinecraftDecoratedPotModels.GuiTransform;
        if (MinecraftCopperStatueModels.Supports(id)) return Matrix4x4.Translate(new Vector3(0, .125f, 0)) * Matrix4x4.Rotate(Quaternion.Euler(30,45,0)) * Matrix4x4.Scale(Vector3.one*.55f);
        if (MinecraftMobHeads.Supports(id)) return MinecraftMobHeads.GuiTransform(id);
        if (MinecraftBanner.IsBanner(id)) return MinecraftBanner.GuiTransform;
        if (MinecraftContainerModels.Supports(id)) return MinecraftContainerModels.GuiTransform;
        // Blocks without their own GUI transform use the standard cube transform.
        Model itemModel = MinecraftBlockCatalog.TryGetCustomMaterial(id, out _) ? null : FirstModel(id);
        return DisplayMatrix(itemModel != null ? itemModel.guiTransform : null,false,new[]{30,225,0,0,0,0,.625f,.625f,.625f});
    }
    /// <summary>
    /// Picks the first- or third-person array for the hand and mirrors it for the left hand. The
    /// left first-person fallback has Y 225, which DisplayMatrix negates to -225, while the right
    /// uses 45.
    /// </summary>
    public static Matrix4x4 GetHandTransform(string id,bool left,bool firstPerson=true)
    {
        if (MinecraftDecoratedPotModels.Supports(id)) return MinecraftDecoratedPotModels.HandTransform(left,firstPerson);
        if (MinecraftCopperStatueModels.Supports(id)) return Matrix4x4.Translate(new Vector3(0,.3125f,0)) * Matrix4x4.Rotate(Quaternion.Euler(0,left?45:-45,0)) * Matrix4x4.Scale(Vector3.one*.5f);
        if (MinecraftMobHeads.Supports(id)) return MinecraftMobHeads.HandTransform(id,left,firstPerson);
        if (MinecraftBanner.IsBanner(id)) return MinecraftBanner.HandTransform(left,firstPerson);
        if (MinecraftContainerModels.Supports(id)) return MinecraftContainerModels.HandTransform(left,firstPerson);
        Model model = MinecraftBlockCatalog.TryGetCustomMaterial(id, out _) ? null : FirstModel(id);
        float[] p = model==null ? null : firstPerson ? (left?model.firstLeft:model.firstRight) : (left?model.thirdLeft:model.thirdRight);
        bool nonUniform=left;
        float[] fallback = firstPerson ? new[]{0.0f,left ? 225f : 45f,0,0,0,0,.4f,.4f,.4f} : new[]{75f,45,0,0,.15625f,0,.375f,.375f,.375f};
        return DisplayMatrix(p,nonUniform,fallback);
    }
    /// <summary>
    /// Builds translate * rotate * scale from nine numbers: X, Y and Z angles, then translation,
    /// then scale; any length other than nine uses the fallback. The left flag negates the X
    /// translation and the Y and Z angles, mirroring across the YZ plane, and the quaternion
    /// product applies Z, then Y, then X.
    /// </summary>
    private static Matrix4x4 DisplayMatrix(float[] p,bool left,float[] fallback)
    {
        if (p == null || p.Length != 9) p = fallback;
        float negate = left ? -1 : 1;
        return Matrix4x4.Translate(new Vector3(negate * p[3], p[4], p[5])) *
            Matrix4x4.Rotate(Quaternion.AngleAxis(p[0], Vector3.right) * Quaternion.AngleAxis(negate * p[1], Vector3.up) *
                             Quaternion.AngleAxis(negate * p[2], Vector3.forward)) * Matrix4x4.Scale(new Vector3(p[6], p[7], p[8]));
    }
    /// <summary>
    /// Mirrors the given mesh in place across the XY plane; running it twice restores the original
    /// positions and winding. Normals and bounds are recalculated from the new data.
    /// </summary>
    public static void ConvertSourceItemToWorld(Mesh mesh)
    {
        // Negates the source Z and reverses the triangle winding to keep faces outward.
        Vector3[] vertices=mesh.vertices; for (int i=0;i<vertices.Length;i++) vertices[i].z=-vertices[i].z; mesh.vertices=vertices;
        for (int s=0;s<mesh.subMeshCount;s++) { int[] tri=mesh.GetTriangles(s); for(int i=0;i<tri.Length;i+=3) { int tmp=tri[i+1]; tri[i+1]=tri[i+2]; tri[i+2]=tmp; } mesh.SetTriangles(tri,s); }
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
    }
    public static void Invalidate(string blockId)
    {
        // Drops every cached geometry of the block so that displays rebuild with the new state.
        string id=MinecraftItemRegistry.NormalizeId(blockId);
        // The keys are copied first because removing from a Dictionary while enumerating it
        // throws.
        using (var iterator=new List<string>(geometries.Keys).GetEnumerator()) while (iterator.MoveNext()) {
            // Matching the exact id or the id plus a semicolon keeps an id that is a prefix of
            // another id from removing the other's entries.
            string key=iterator.Current; if (key==id || key.StartsWith(id+";")) geometries.Remove(key);
        }
        // Cropped materials of a custom tile are refreshed from its current material.
        if (!MinecraftBlockCatalog.TryGetCustomMaterial(id,out Material original) || original==null) return;
        // Cropped materials are changed in place rather than replaced, so renderers already using
        // them get the new texture and colour; the crop string after the id and colon is parsed as
        // in BuildInternal.
        foreach (var entry in croppedMaterials) {
            if (!entry.Key.StartsWith(id+":",StringComparison.Ordinal) || entry.Value==null) continue;
            Material material=entry.Value; material.mainTexture=original.mainTexture;
            if (original.HasProperty("_Color") && material.HasProperty("_Color")) material.color=original.color;
            string[] selector=entry.Key.Substring(id.Length+1).Split(',');
            float[] crop={0,0,.25f,.25f}; if (selector.Length==4) for(int i=0;i<4;i++) if(float.TryParse(selector[i],NumberStyles.Float,CultureInfo.InvariantCulture,out float v))crop[i]=v;
            material.mainTextureScale=Vector2.Scale(original.mainTextureScale,new Vector2(crop[2]-crop[0],crop[3]-crop[1]));
            material.mainTextureOffset=original.mainTextureOffset+Vector2.Scale(original.mainTextureScale,new Vector2(crop[0],crop[1]));
        }
    }
}
