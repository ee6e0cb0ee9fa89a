/*
 * Loads a JSON catalog of banner patterns and dye colors on first use, parses banner pattern-layer
 * lists from command text, and builds the meshes, composited cloth textures and materials for
 * standing, wall and item banners, caching each by its id and state text. Build returns one
 * combined mesh with the cloth frozen at its resting angle. Create instead builds a pivot
 * hierarchy with separate body and cloth renderers and attaches MinecraftBannerMotion. Each frame
 * that component re-poses the cloth from the world tick, and after a change at the support cell it
 * removes an unsupported banner and spawns its drops.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SchoolMinecraft;
using UnityEngine;

// Applies the 26.3 banner, wall banner, and base-item formulas around
// the source banner-model body and each source pattern's cloth origin.
public static class MinecraftBanner
{
    /// <summary>
    /// Catalog entry: id is the lookup key used by ParsePatterns, and asset names the texture
    /// loaded from MinecraftBanners/Textures.
    /// </summary>
    [Serializable] public sealed class Pattern { public string id, asset, translation; }
    /// <summary>
    /// rgb is packed as 0xRRGGBB, as decoded by DyeColor.
    /// </summary>
    [Serializable] public sealed class Dye { public string id; public int rgb; }
    /// <summary>
    /// Field names must match the catalog JSON keys, because JsonUtility maps fields by name.
    /// </summary>
    [Serializable] private sealed class Catalog { public Pattern[] patterns; public Dye[] colors; }
    /// <summary>
    /// pattern holds a normalized pattern id and color holds a dye id, both checked against the
    /// catalog by ParsePatterns.
    /// </summary>
    public sealed class Layer { public string pattern, color; }
    private static readonly Dictionary<string, Pattern> patterns = new Dictionary<string, Pattern>();
    private static readonly Dictionary<string, int> colors = new Dictionary<string, int>();
    private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Keyed by "pole" for the shared body material, or by base color plus the raw pattern text for
    /// each cloth.
    /// </summary>
    private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
    /// <summary>
    /// Keyed by id, then "item" or the yaw, then the raw pattern text, so each standing rotation
    /// gets its own mesh.
    /// </summary>
    private static readonly Dictionary<string, MinecraftBlockModels.Geometry> geometry = new Dictionary<string, MinecraftBlockModels.Geometry>();
    // Components copied between banner items and their placed block state.
    public static readonly string[] StoredComponents = {"minecraft:banner_patterns", "minecraft:custom_name", "minecraft:item_name", "minecraft:tooltip_display", "minecraft:rarity"};
    /// <summary>
    /// Built once on first request and shared by every banner afterwards.
    /// </summary>
    private static Mesh standingBody, wallBody, flag;
    private static bool loaded;

    private static void Load()
    {
        // If the catalog is missing, the throw leaves loaded false, so the next call tries again;
        // a duplicate id in the catalog keeps the later entry.
        if (loaded) return;
        TextAsset catalog = Resources.Load<TextAsset>("MinecraftBanners/catalog");
        if (catalog == null) throw new InvalidOperationException("Source banner catalog is missing");
        Catalog loadedCatalog = JsonUtility.FromJson<Catalog>(catalog.text);
        foreach (Pattern pattern in loadedCatalog.patterns) patterns[pattern.id] = pattern;
        foreach (Dye dye in loadedCatalog.colors) colors[dye.id] = dye.rgb;
        loaded = true;
    }

    public static int PatternCount { get { Load(); return patterns.Count; } }
    /// <summary>
    /// Wall banner ids pass too, because only the prefix, the "_banner" suffix and a block catalog
    /// entry are checked.
    /// </summary>
    public static bool IsBanner(string id)
    {
        if (string.IsNullOrEmpty(id)) return false;
        id = MinecraftItemRegistry.NormalizeId(id);
        return id.StartsWith("minecraft:", StringComparison.Ordinal) &&
               id.EndsWith("_banner", StringComparison.Ordinal) &&
               MinecraftBlockCatalog.Get(id) != null;
    }
    /// <summary>
    /// A plain substring test on the id as given, with no normalization.
    /// </summary>
    public static bool IsWall(string id) { return id.Contains("_wall_banner"); }
    /// <summary>
    /// Example: "minecraft:red_wall_banner" becomes "red". "_wall_banner" must be stripped before
    /// "_banner", or "red_wall" would remain.
    /// </summary>
    public static string BaseColor(string id)
    {
        return id.Replace("minecraft:", "").Replace("_wall_banner", "").Replace("_banner", "");
    }
    /// <summary>
    /// Unquotes the SNBT value and throws for any color missing from the catalog, so callers can
    /// index colors with the result.
    /// </summary>
    public static string ParseColor(string raw)
    {
        Load();
        string value = MinecraftCommandDispatcher.SnbtString(raw);
        if (!colors.ContainsKey(value)) throw new MinecraftCommandException("Unknown dye color '" + value + "'");
        return value;
    }
    /// <summary>
    /// Needs text wrapped in brackets. Blank entries are skipped, so "[]" or a trailing comma
    /// yields no layers. Each layer needs both pattern and color, and any unknown value aborts the
    /// whole list.
    /// </summary>
    public static List<Layer> ParsePatterns(string raw)
    {
        Load();
        List<Layer> layers = new List<Layer>();
        // Trimming first lets surrounding whitespace pass the bracket check.
        raw = raw.Trim();
        if (raw.Length < 2 || raw[0] != '[' || raw[raw.Length - 1] != ']')
            throw new MinecraftCommandException("Expected list of banner pattern layers");
        foreach (string part in MinecraftCommandReader.SplitTopLevel(raw.Substring(1, raw.Length - 2), ','))
        {
            if (string.IsNullOrWhiteSpace(part)) continue;
            Dictionary<string, string> values = MinecraftCommandDispatcher.ComponentMap(part);
            string pattern, color;
            if (!values.TryGetValue("pattern", out pattern) || !values.TryGetValue("color", out color))
                throw new MinecraftCommandException("Banner layers require pattern and color");
            string id = MinecraftItemRegistry.NormalizeId(MinecraftCommandDispatcher.SnbtString(pattern));
            if (!patterns.ContainsKey(id)) throw new MinecraftCommandException("Unknown banner pattern '" + id + "'");
            layers.Add(new Layer{pattern = id, color = ParseColor(color)});
        }

        return layers;
    }
    /// <summary>
    /// A null state or a missing key both give the fallback.
    /// </summary>
    public static string Value(Dictionary<string, string> state, string key, string fallback)
    {
        string value; return state != null && state.TryGetValue(key, out value) ? value : fallback;
    }
    public static string PatternKey(Dictionary<string, string> state)
    {
        // The raw text also serves as a cache key, so equivalent lists written differently are
        // cached and composited separately.
        return Value(state, "minecraft:banner_patterns", "[]");
    }
    // Following 26.3's CODEC-valued datapack components for banner-base items.
    public static void CopyToState(MinecraftItemStack item, Dictionary<string, string> state)
    {
        if (item == null || item.components == null || !IsBanner(item.id)) return;
        foreach (string key in StoredComponents) { string value; if (item.components.TryGetValue(key, out value)) state[key] = value; }
    }
    public static void CopyToItem(Dictionary<string, string> state, MinecraftItemStack item)
    {
        // The reverse of CopyToState: banner components in state overwrite the item's entries, and
        // other item components stay as they are.
        if (state == null || item == null || !IsBanner(item.id)) return;
        foreach (string key in StoredComponents) { string value; if (state.TryGetValue(key, out value)) item.components[key] = value; }
    }

    // The cloth oscillation formula used by the 26.3 banner model.
    public static float ClothAngle(float phase)
    {
        // Result is in degrees. Phase 0 gives (-0.0125+0.01)*180 = -0.45, and phase 0.5 gives
        // -0.0225*180 = -4.05, so the cloth swings between those angles.
        return (-0.0125f + 0.01f * Mathf.Cos(2f * Mathf.PI * phase)) * 180f;
    }
    public static Texture ClothTexture(MinecraftItemStack item)
    {
        return Material(item.id, item.components, true).mainTexture;
    }
    public static float Phase(Vector3Int cell, long ticks, float partial)
    {
        // The double modulo keeps negative coordinates in 0..99. Example: cell (-1,0,0) at tick 0
        // gives -7, then 93; with partial 0.5 the phase is 0.935. Each cell is offset so
        // neighbours sway out of step.
        return (((cell.x * 7L + cell.y * 9L + cell.z * 13L + ticks) % 100L + 100L) % 100L + partial) / 100f;
    }

    // Standing rotation sixteenths and wall-banner block facings expressed as degrees.
    public static float Yaw(string id, Dictionary<string, string> state)
    {
        if (!IsWall(id))
        {
            int rotation; int.TryParse(Value(state, "rotation", "8"), out rotation);
            return -rotation * 22.5f;
        }
        string facing = Value(state, "facing", "north");
        // Any facing other than south, west or north, including east, falls through to -270.
        return facing == "south" ? 0 : facing == "west" ? -90 : facing == "north" ? -180 : -270;
    }
    // Only the 26.3 banner/cloth combined transform that must stay shared.
    private static Matrix4x4 SourceTransform(string id, Dictionary<string,string> state, bool item)
    {
        // Pivots at the block's horizontal center. The negative y and z scale flips model space,
        // so the model's negative y points up. Items skip the yaw.
        return Matrix4x4.TRS(new Vector3(.5f, 0, .5f), Quaternion.AngleAxis(item ? 0 : Yaw(id, state), Vector3.up), new Vector3(2f / 3f, -2f / 3f, -2f / 3f));
    }
    public static Bounds SelectionBounds(string id, Dictionary<string, string> state)
    {
        // A standing banner gets a 0.5 by 0.5 column one block tall, centered on the cell.
        if (!IsWall(id)) return new Bounds(new Vector3(0.5f, 0.5f, 0.5f), new Vector3(0.5f, 1f, 0.5f));
        string facing = Value(state, "facing", "north");
        // A wall banner gets a 1/8-thick slab against the cell side opposite its facing, running
        // from y 0 to 0.78125. For example, east puts it centered at x 0.0625.
        return new Bounds(new Vector3(facing == "east" ? 0.0625f : facing == "west" ? 0.9375f : 0.5f, 0.390625f,
            facing == "south" ? 0.0625f : facing == "north" ? 0.9375f : 0.5f),
            new Vector3(facing == "east" || facing == "west" ? 0.125f : 1, 0.78125f,
            facing == "north" || facing == "south" ? 0.125f : 1));
    }
    public static Matrix4x4 GuiTransform
    {
        // With these matrices multiplied left to right, a point is scaled by 0.5325 first, then
        // rotated, then lowered by 0.203125.
        get { return Matrix4x4.Translate(new Vector3(0, -0.203125f, 0)) * Matrix4x4.Rotate(Quaternion.AngleAxis(30, Vector3.right) * Quaternion.AngleAxis(20, Vector3.up)) * Matrix4x4.Scale(Vector3.one * 0.5325f); }
    }
    public static Matrix4x4 HandTransform(bool left, bool firstPerson)
    {
        // Scale is 4.5/12 = 0.375. Third person adds an offset of 2/16 up and 0.5/16 along z, and
        // the side picks a +90 or -90 degree turn.
        return Matrix4x4.Translate(firstPerson ? Vector3.zero : new Vector3(0f, 2f, 0.5f) / 16f) *
            Matrix4x4.Rotate(Quaternion.AngleAxis(left ? -90 : 90, Vector3.up)) *
            Matrix4x4.Scale(Vector3.one * (4.5f / 12f));
    }
    private static Texture2D Texture(string asset)
    {
        // Textures are cached per asset name. LoadImage resizes the 2x2 placeholder to the image's
        // own size.
        Texture2D result; if (textures.TryGetValue(asset, out result)) return result;
        TextAsset data = MinecraftGuiAssets.Load<TextAsset>("MinecraftBanners/Textures/" + asset);
        if (data == null) throw new InvalidOperationException("Missing source banner texture " + asset);
        result = new Texture2D(2, 2, TextureFormat.RGBA32, false){name = "26.3 banner " + asset, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp};
        result.LoadImage(data.bytes); textures[asset] = result; return result;
    }
    public static bool PrepareIcon(string id, Dictionary<string, string> state)
    {
        Load();
        // The &= keeps every Prepare call running even after one reports not ready, so all needed
        // assets are requested in one pass.
        bool ready = MinecraftGuiAssets.Prepare<TextAsset>("MinecraftBanners/Textures/banner_base");
        ready &= MinecraftGuiAssets.Prepare<TextAsset>("MinecraftBanners/Textures/base");
        List<Layer> layers = ParsePatterns(PatternKey(state));
        // Capped at 16 layers, the same cap Material uses when compositing.
        for (int i = 0; i < Math.Min(16, layers.Count); i++)
            ready &= MinecraftGuiAssets.Prepare<TextAsset>(
                "MinecraftBanners/Textures/" + patterns[layers[i].pattern].asset);
        return ready;
    }
    public static Color DyeColor(string id)
    {
        // Throws for an id absent from the catalog. Example: 0xFF8000 gives (1, 128/255 ≈ 0.502,
        // 0).
        Load(); int rgb = colors[id];
        return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);
    }
    private static Material Material(string id, Dictionary<string,string> state, bool cloth)
    {
        // The pole material ignores state and uses banner_base as it is, so every banner shares
        // it.
        Load(); string key = cloth ? BaseColor(id) + ":" + PatternKey(state) : "pole";
        Material result; if (materials.TryGetValue(key, out result)) return result;
        Texture2D texture = Texture("banner_base");
        if (cloth)
        {
            // The cloth starts from banner_base, then takes the base mask tinted by the banner's
            // own color, then up to 16 pattern layers in list order, each drawn over the last.
            Color[] pixels = texture.GetPixels(); Overlay(pixels, Texture("base").GetPixels(), DyeColor(BaseColor(id)));
            List<Layer> layers = ParsePatterns(PatternKey(state));
            for (int i = 0; i < Math.Min(16, layers.Count); i++) Overlay(pixels, Texture(patterns[layers[i].pattern].asset).GetPixels(), DyeColor(layers[i].color));
            // SetPixels needs the composited array to hold exactly 64*64 pixels, so banner_base
            // and every mask must be 64x64.
            texture = new Texture2D(64, 64, TextureFormat.RGBA32, false){name = "26.3 banner cloth " + key, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp};
            texture.SetPixels(pixels); texture.Apply(false, false);
        }
        result = new Material(Resources.Load<Shader>("MinecraftBlock")){name = "26.3 banner " + key, mainTexture = texture}; materials[key] = result; return result;
    }
    private static void Overlay(Color[] target, Color[] mask, Color dye)
    {
        // Alpha "over" blending of an unpremultiplied tinted mask. Example: a mask pixel
        // (1,1,1,0.5) tinted red over opaque white gives r 1, g 0.5, b 0.5, a 0.5+1*0.5 = 1. mask
        // must be at least as long as target.
        for (int i = 0; i < target.Length; i++)
        {
            Color pattern = mask[i] * dye; float coverage = pattern.a;
            target[i] = new Color(pattern.r * coverage + target[i].r * (1 - coverage), pattern.g * coverage + target[i].g * (1 - coverage), pattern.b * coverage + target[i].b * (1 - coverage), coverage + target[i].a * (1 - coverage));
        }
    }
    private static Mesh Body(bool standing)
    {
        // Standing and wall bodies are cached separately.
        if (standing && standingBody != null) return standingBody;
        if (!standing && wallBody != null) return wallBody;
        List<Vector3> vertices = new List<Vector3>(); List<Vector2> uv = new List<Vector2>(); List<int> indices = new List<int>();
        // Standing banners include the 2x42x2 pole; both kinds carry the 20x2x2 crossbar.
        if (standing) Cube(vertices, uv, indices, new Vector3(-1, -42, -1), new Vector3(2, 42, 2), 44, 0);
        // The crossbar sits at y -44, just past the pole's end at -42. The flipped y scale turns
        // this into the top of the banner. The wall crossbar is set 9.5 units out along z instead.
        Cube(vertices, uv, indices, new Vector3(-10, standing ? -44 : -20.5f, standing ? -1 : 9.5f), new Vector3(20, 2, 2), 0, 42);
        Mesh result = Mesh(vertices, uv, indices, "26.3 banner " + (standing ? "standing" : "wall") + " body");
        if (standing) standingBody = result; else wallBody = result; return result;
    }
    private static Mesh Flag()
    {
        if (flag != null) return flag;
        List<Vector3> vertices = new List<Vector3>(); List<Vector2> uv = new List<Vector2>(); List<int> indices = new List<int>();
        // The cloth hangs from its pivot at y 0 and spans 20x40x1 model units, with its texture
        // starting at UV origin (0,0).
        Cube(vertices, uv, indices, new Vector3(-10, 0, -2), new Vector3(20, 40, 1), 0, 0);
        flag = Mesh(vertices, uv, indices, "26.3 banner cloth20x40x1"); return flag;
    }
    private static Mesh Mesh(List<Vector3> vertices, List<Vector2> uv, List<int> indices, string name)
    {
        Mesh result = new Mesh{name=name}; result.SetVertices(vertices); result.SetUVs(0, uv); result.SetTriangles(indices, 0);
        // Every vertex gets opaque white vertex color. Normals and bounds are recomputed after the
        // triangles are set.
        Color32[] colors = new Color32[vertices.Count]; for (int i = 0; i < colors.Length; i++) colors[i] = new Color32(255,255,255,255); result.colors32 = colors; result.RecalculateNormals(); result.RecalculateBounds(); return result;
    }
    // p is the source cuboid origin in 16 model units; u/w are source UV rectangle origins.
    private static void Cube(List<Vector3> v, List<Vector2> uv, List<int> indices, Vector3 p, Vector3 size, float u, float w)
    {
        // A..D are the corners on the p.z side and E..H their counterparts at e.z. Each Face call
        // lists four corners whose order must match the UV corner order in Face.
        Vector3 e = p+size, A=p, B=new Vector3(e.x,p.y,p.z), C=new Vector3(e.x,e.y,p.z), D=new Vector3(p.x,e.y,p.z), E=new Vector3(p.x,p.y,e.z), F=new Vector3(e.x,p.y,e.z), G=e, H=new Vector3(p.x,e.y,e.z);
        // Box-UV strip layout. For the flag (u 0, w 0, size 20x40x1): down 1, left 21, up 41,
        // right 22, top 1, bottom 41.
        float down=u+size.z,left=down+size.x,up=left+size.x,right=left+size.z,top=w+size.z,bottom=top+size.y;
        Face(v,uv,indices,new[]{F,E,A,B},down,w,left,top); Face(v,uv,indices,new[]{C,D,H,G},left,top,up,w);
        Face(v,uv,indices,new[]{A,E,H,D},u,top,down,bottom); Face(v,uv,indices,new[]{B,A,D,C},down,top,left,bottom);
        Face(v,uv,indices,new[]{F,B,C,G},left,top,right,bottom); Face(v,uv,indices,new[]{E,F,G,H},right,top,right+size.x,bottom);
    }
    private static void Face(List<Vector3> v,List<Vector2> uv,List<int> indices,Vector3[] points,float u0,float v0,float u1,float v1)
    {
        // Positions are divided by 16 to give block units, and UV pixels are divided by 64. v is
        // flipped because Unity's texture origin is at the bottom.
        int start=v.Count; foreach(Vector3 p in points) v.Add(p/16f); uv.Add(new Vector2(u1/64f,1-v0/64f)); uv.Add(new Vector2(u0/64f,1-v0/64f)); uv.Add(new Vector2(u0/64f,1-v1/64f)); uv.Add(new Vector2(u1/64f,1-v1/64f));
        // Two triangles per quad, 0-1-2 and 0-2-3, sharing the first corner.
        foreach(int i in new[]{0,1,2,0,2,3}) indices.Add(start+i);
    }

    // The returned geometry combines the body and the resting cloth in one mesh.
    public static MinecraftBlockModels.Geometry Build(string id, Dictionary<string, string> state = null, bool item = false)
    {
        id = MinecraftItemRegistry.NormalizeId(id);
        string key = id + "|" + (item ? "item" : Yaw(id, state).ToString(CultureInfo.InvariantCulture)) + "|" + PatternKey(state);
        MinecraftBlockModels.Geometry cached;
        if (geometry.TryGetValue(key, out cached)) return cached;
        // Items always use the standing body, whatever their id.
        bool standing = item || !IsWall(id); Mesh body = Body(standing), flagMesh = Flag();
        // Composed as outer, then translate, then rotate, so the cloth tilts about its own pivot.
        // ClothAngle(0) fixes the tilt at -0.45 degrees.
        Matrix4x4 outer = SourceTransform(id,state,item), pattern = outer * Matrix4x4.Translate(new Vector3(0, standing ? -44 : -20.5f, standing ? 0 : 10.5f) / 16f) * Matrix4x4.Rotate(Quaternion.AngleAxis(ClothAngle(0), Vector3.right));
        // mergeSubMeshes is false, so submesh 0 is the body and submesh 1 the cloth, matching the
        // material order below.
        Mesh result = new Mesh{name="26.3 banner "+key}; result.CombineMeshes(new[]{new CombineInstance{mesh=body,transform=outer}, new CombineInstance{mesh=flagMesh,transform=pattern}},false,true);
        result.RecalculateBounds();
        MinecraftBlockModels.Geometry built = new MinecraftBlockModels.Geometry{mesh=result, materials=new[]{Material(id,state,false),Material(id,state,true)}};
        geometry[key] = built; return built;
    }
    /// <summary>
    /// Unlike Build, this always applies the yaw from state. parent's MinecraftPlacedBlock may be
    /// absent, and the motion component then does nothing.
    /// </summary>
    public static GameObject Create(Transform parent,string id,Dictionary<string,string> state,float units)
    {
        // The source transforms and cloth play in banner-model space. Scaling the
        // parent preserves those child formulas for block, wall, item, and hand uses.
        bool standing=!IsWall(id); GameObject model=new GameObject("26.3 banner source model"); model.transform.SetParent(parent,false);
        // Scaling only this root keeps the child positions below in banner-model units.
        model.transform.localScale = Vector3.one*units;
        GameObject transform=new GameObject("Source transformation"); transform.transform.SetParent(model.transform,false);
        transform.transform.localPosition=new Vector3(0.5f,0,0.5f);
        transform.transform.localRotation=Quaternion.AngleAxis(Yaw(id,state),Vector3.up);
        transform.transform.localScale=new Vector3(2f/3f,-2f/3f,-2f/3f);
        MeshFilter body=transform.AddComponent<MeshFilter>(); body.sharedMesh=Body(standing); MeshRenderer bodyRenderer=transform.AddComponent<MeshRenderer>(); bodyRenderer.sharedMaterial=Material(id,state,false);
        GameObject cloth=new GameObject("flag"); cloth.transform.SetParent(transform.transform,false);
        cloth.transform.localPosition=new Vector3(0, standing ? -44 : -20.5f, standing ? 0 : 10.5f)/16f;
        MeshFilter flagMesh=cloth.AddComponent<MeshFilter>(); flagMesh.sharedMesh=Flag(); MeshRenderer flagRenderer=cloth.AddComponent<MeshRenderer>(); flagRenderer.sharedMaterial=Material(id,state,true);
        // A resting pose until MinecraftBannerMotion overwrites it each frame.
        cloth.transform.localRotation=Quaternion.AngleAxis(ClothAngle(0),Vector3.right);
        model.AddComponent<MinecraftBannerMotion>().Initialize(cloth.transform,parent.GetComponent<MinecraftPlacedBlock>());
        return model;
    }
}

/// <summary>
/// Animates one banner's cloth and removes the banner when its support cell stops holding it up.
/// </summary>
public sealed class MinecraftBannerMotion : MonoBehaviour
{
    /// <summary>
    /// dirty is set when the support cell changes and cleared once LateUpdate has checked support.
    /// </summary>
    private Transform cloth; private MinecraftPlacedBlock block; private MinecraftIntegrationManager manager; private MinecraftBlockWorld world; private bool dirty;
    /// <summary>
    /// The subscription is removed in OnDestroy, so the world keeps no handler after the banner is
    /// destroyed.
    /// </summary>
    public void Initialize(Transform flag,MinecraftPlacedBlock placed){cloth=flag;block=placed;manager=MinecraftIntegrationManager.Instance;world=manager!=null?manager.GetComponent<MinecraftBlockWorld>():null;if(world!=null)world.Changed+=Changed;}
    /// <summary>
    /// Changes at any cell other than the support cell are ignored.
    /// </summary>
    private void Changed(Vector3Int cell){if(block==null)return;Vector3Int support=SupportCell();if(cell==support)dirty=true;}
    /// <summary>
    /// A wall banner is supported by the cell opposite its facing, and a standing banner by the
    /// cell below. RefreshPose uses tick 0 when there is no simulation, and uses the controller's
    /// RenderAlpha as the partial tick.
    /// </summary>
    private Vector3Int SupportCell(){return block.cell+(MinecraftBanner.IsWall(block.blockId)?-MinecraftPlacementStates.Direction(MinecraftBanner.Value(block.state,"facing","north")):Vector3Int.down);}    public void RefreshPose(){if(cloth==null||block==null||manager==null)return;MinecraftPlayerController controller=manager.minecraftController;long ticks=controller!=null&&controller.Simulation!=null?controller.Simulation.ticks:0;cloth.localRotation=Quaternion.AngleAxis(MinecraftBanner.ClothAngle(MinecraftBanner.Phase(block.cell,ticks,controller!=null?controller.RenderAlpha:0)),Vector3.right);}
    /// <summary>
    /// Nothing runs outside Minecraft mode or while paused, so the cloth freezes. Drops are
    /// computed with an empty air tool before the block is removed, and spawn 1.25 units along each
    /// axis from the cell origin only if the block_drops rule is on. A support block counts only if
    /// it has collision boxes. With no block there, a raycast of 1.29 units toward the support cell
    /// accepts any non-trigger collider except NPCs, the player and body proxies.
    /// </summary>
    private void LateUpdate(){if(manager==null||!manager.isMinecraftMode||manager.WorldPaused)return;RefreshPose();if(!dirty||block==null||world==null)return;dirty=false;if(Supported())return;var drops=MinecraftBlockCatalog.GetDrops(block.blockId,new MinecraftItemStack("minecraft:air",0),block.state);Vector3 origin=MinecraftBlockWorld.CellOrigin(block.cell)+Vector3.one*2.5f/2;world.RemoveForPriming(block,true,true);if(MinecraftCommandRules.GetBool("block_drops"))foreach(var drop in drops)MinecraftDroppedItem.SpawnAt(manager.GetComponent<MinecraftInventory>(),drop,origin,10);}    private bool Supported(){Vector3Int support=SupportCell();MinecraftPlacedBlock supportBlock=world.BlockAt(support);if(supportBlock!=null)return MinecraftBlockCatalog.GetCollisionBoxes(supportBlock.blockId,supportBlock.state).Count>0;Vector3 origin=MinecraftBlockWorld.CellOrigin(block.cell)+Vector3.one*2.5f/2;Vector3 direction=support-block.cell;foreach(RaycastHit hit in Physics.RaycastAll(origin,direction,1.29f,~0,QueryTriggerInteraction.Ignore))if(hit.collider.GetComponentInParent<MinecraftNpcHealth>()==null&&hit.collider.GetComponentInParent<PlayerScript>()==null&&hit.collider.GetComponentInParent<MinecraftBodyProxy>()==null)return true;return false;}
    private void OnDestroy(){if(world!=null)world.Changed-=Changed;}
}
