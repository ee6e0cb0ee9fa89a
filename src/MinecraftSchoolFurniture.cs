/*
 * Scans the scene, including inactive objects, for objects whose base names match a fixed set of
 * school furniture and records each one as a mineable piece, keyed by every one of its colliders.
 * For the first usable instance of each kind, it also captures a template and a unit-cube item
 * mesh, and registers a block and item definition. Break hides a piece, removes its colliders from
 * the motor's world and returns a one-count item stack. TryPlace clones a template onto a
 * horizontal surface after overlap, player and NPC checks, then registers the clone as a runtime
 * piece. Initialize must run before Break or TryPlace because it is what sets motor and fills
 * templates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Registers the school's real furniture as Minecraft targets while leaving its
/// active prefab materials untouched: mining removes the placed object itself.
/// </summary>
public sealed class MinecraftSchoolFurniture:MonoBehaviour
{
    /// <summary>
    /// One mineable object: its root, item id, the union of its world renderer bounds and the first
    /// renderer's shared material at registration, and all colliders under it. runtime marks clones
    /// made by TryPlace, which Break and OnDestroy destroy instead of only hiding.
    /// </summary>
    public sealed class Piece
    {
        public GameObject root;
        public string itemId;
        public Bounds bounds;
        public Material material;
        public Collider[] colliders;
        public bool runtime;
    }

    /// <summary>
    /// Maps each collider to its piece, so a hit on any child collider resolves to the whole
    /// object; Break removes the entries.
    /// </summary>
    readonly Dictionary<Collider,Piece> pieces=new Dictionary<Collider,Piece>();
    /// <summary>
    /// One template per item id, taken from the first registered instance whose renderers have
    /// meshes; later instances of the same id are only registered as pieces.
    /// </summary>
    readonly Dictionary<string,Template> templates=new Dictionary<string,Template>();
    /// <summary>
    /// Placed clones still alive, kept so OnDestroy can remove them along with this component.
    /// </summary>
    readonly HashSet<Piece> runtimePieces=new HashSet<Piece>();
    MinecraftPlayerController motor;
    bool initialized;

    /// <summary>
    /// source is cloned on placement, and scale is its world scale. tilt is the source rotation
    /// after its yaw is removed and the placement frame is applied. localBounds is the mesh extent
    /// in that frame relative to the source position, and pivotFromBottom moves a clone so those
    /// bounds sit centered in x and z, resting on the surface point.
    /// </summary>
    sealed class Template
    {
        public GameObject source;
        public Vector3 scale,pivotFromBottom;
        public Quaternion tilt;
        public Bounds localBounds;
        public MinecraftBlockModels.Geometry geometry;
    }

    /// <summary>
    /// Cuts the name at the first " (" so "Chair (3)" maps like "Chair"; unlisted names return null
    /// and Initialize skips them. LunchTable and Table share one id.
    /// </summary>
    static string ItemId(string name)
    {
        int clone=name.IndexOf(" (");
        if(clone>=0)name=name.Substring(0,clone);
        switch(name)
        {
            case "StudentDesk":return "school:student_desk";
            case "Desk":return "school:desk";
            case "Chair":return "school:chair";
            case "LunchTable":
            case "Table":return "school:lunch_table";
            case "Locker":return "school:locker";
            case "BSODAMachine":return "school:bsoda_machine";
            case "ZestyMachine":return "school:zesty_machine";
            default:return null;
        }
    }

    /// <summary>
    /// Any id not listed here, school:desk included, falls through to the default title.
    /// </summary>
    static string Title(string id)
    {
        switch(id)
        {
            case "school:student_desk":return "Student Desk";
            case "school:lunch_table":return "Lunch Table";
            case "school:chair":return "Chair";
            case "school:locker":return "Locker";
            case "school:bsoda_machine":return "BSODA Vending Machine";
            case "school:zesty_machine":return "Zesty Bar Vending Machine";
            default:return "Teacher's Desk";
        }
    }

    public void Initialize()
    {
        // The flag stops a second call from registering pieces and catalog entries again.
        if(initialized)return;
        initialized=true;
        motor=GetComponent<MinecraftPlayerController>();
        foreach(Transform target in FindObjectsOfType<Transform>(true))
        {
            string id=ItemId(target.name);
            // Objects under an NPC health component are skipped, so furniture-named parts of an
            // NPC never become targets.
            if(id==null||target.GetComponentInParent<MinecraftNpcHealth>()!=null)continue;
            Piece piece=Register(target.gameObject,id);
            if(piece==null||templates.ContainsKey(id))continue;
            // Only the world yaw is removed, and PlacementFrame then turns the front to face -Z,
            // so every template shares one facing before TryPlace applies the player's snapped
            // yaw.
            Quaternion unrotate=Quaternion.Euler(0,-target.eulerAngles.y,0);
            unrotate=PlacementFrame(id,target,unrotate)*unrotate;
            Template template=new Template{source=target.gameObject,scale=target.lossyScale,
                tilt=unrotate*target.rotation};
            bool any=false;Bounds bounds=new Bounds();
            // Uses all eight corners of each mesh's local box, taken to world space, made relative
            // to the source position and unrotated. The result is a box aligned with the canonical
            // frame rather than with world axes, as renderer bounds would be.
            foreach(MeshRenderer renderer in target.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter filter=renderer.GetComponent<MeshFilter>();
                if(filter==null||filter.sharedMesh==null)continue;
                Bounds local=filter.sharedMesh.bounds;
                for(int i=0;i<8;i++)
                {
                    Vector3 p=unrotate*(renderer.transform.TransformPoint(Corner(local,i))-
                        target.position);
                    if(!any){bounds=new Bounds(p,Vector3.zero);any=true;}
                    else bounds.Encapsulate(p);
                }
            }
            // With no mesh data the id gets no template yet, so a later instance of the same id
            // can still supply one.
            if(!any)continue;
            template.localBounds=bounds;
            // Example: bounds center (0.2, 0.5, -0.1) with min.y 0 give pivot (-0.2, 0, 0.1), so
            // after TryPlace adds it, the bottom center of the bounds lands exactly on the surface
            // point.
            template.pivotFromBottom=new Vector3(-bounds.center.x,-bounds.min.y,-bounds.center.z);
            template.geometry=BuildItem(target,unrotate,bounds);
            templates[id]=template;
            string title=Title(id);
            // Lockers and both vending machines count as storage: hardness 3 instead of 2, blast
            // resistance 6 instead of 3, and a pickaxe tag instead of an axe tag.
            bool storage=id=="school:locker"||id=="school:bsoda_machine"||id=="school:zesty_machine";
            MinecraftBlockCatalog.RegisterCustom(new MinecraftBlockDefinition{id=id,itemId=id,
                displayName=title,blockClass="SchoolFurniture",hardness=storage?3:2,
                blastResistance=storage?6:3,collisionKind="full",defaultState=Array.Empty<MinecraftBlockProperty>(),
                parts=Array.Empty<MinecraftBlockPart>(),tags=new[]{storage?
                    "minecraft:mineable/pickaxe":"minecraft:mineable/axe"}},piece.material);
            MinecraftItemRegistry.RegisterCustom(new MinecraftItemDefinition{id=id,displayName=title,
                maxStack=64},null);
        }
    }

    /// <summary>
    /// Yaw correction applied after the yaw removal; only chairs and student desks get one, and
    /// everything else returns identity. Desks assume their front faces -X, while chairs work it
    /// out from the backrest.
    /// </summary>
    static Quaternion PlacementFrame(string id,Transform source,Quaternion unrotate)
    {
        if(id!="school:chair"&&id!="school:student_desk")return Quaternion.identity;
        Vector3 front=Vector3.left;
        if(id=="school:chair")
        {
            // Collects readable mesh vertices in the unrotated frame; unreadable meshes are
            // skipped, and with none readable the -X default stays.
            List<Vector3> points=new List<Vector3>();
            Bounds bounds=new Bounds();bool any=false;
            foreach(MeshFilter filter in source.GetComponentsInChildren<MeshFilter>(true))
            {
                if(filter.sharedMesh==null||!filter.sharedMesh.isReadable)continue;
                foreach(Vector3 vertex in filter.sharedMesh.vertices)
                {
                    Vector3 point=unrotate*(filter.transform.TransformPoint(vertex)-source.position);
                    points.Add(point);
                    if(!any){bounds=new Bounds(point,Vector3.zero);any=true;}else bounds.Encapsulate(point);
                }
            }
            if(any)
            {
                Vector3 sum=Vector3.zero;
                int n=0;
                // Vertices in the top quarter of the height count as the backrest, and the front
                // points away from their horizontal mean. Example: for bounds y 0..1, points with
                // y >= 0.75 are averaged; if that mean lies 0.3 toward +X of the center, the front
                // becomes -X.
                float backRest=bounds.min.y+bounds.size.y*0.75f;
                foreach(Vector3 point in points)
                {
                    if(point.y>=backRest){sum+=point;n++;}
                }
                if(n>0)
                {
                    Vector3 backward=sum/n-bounds.center;backward.y=0;
                    // Offsets shorter than 0.1 units (0.01 squared) give no usable direction, so
                    // the default front stays.
                    if(backward.sqrMagnitude>0.01f)front=-backward.normalized;
                }
            }
        }
        // Rotates about Y by the signed angle from front to -Z; for the -X default that angle is
        // -90 degrees.
        return Quaternion.AngleAxis(Vector3.SignedAngle(front,Vector3.back,Vector3.up),Vector3.up);
    }

    /// <summary>
    /// Bit 0 picks x, bit 1 picks y and bit 2 picks z between min and max, so i from 0 to 7 yields
    /// each corner once; for example, i=5 gives (max.x, min.y, max.z).
    /// </summary>
    static Vector3 Corner(Bounds b,int i)
    {
        return new Vector3((i&1)==0?b.min.x:b.max.x,(i&2)==0?b.min.y:b.max.y,
            (i&4)==0?b.min.z:b.max.z);
    }

    /// <summary>
    /// Returns null and registers nothing when the object has no colliders or no mesh renderers. A
    /// collider already mapped to another piece is reassigned to this one.
    /// </summary>
    Piece Register(GameObject go,string id,bool runtime=false)
    {
        Collider[] colliders=go.GetComponentsInChildren<Collider>(true);
        if(colliders.Length==0)return null;
        bool any=false;
        Bounds bounds=new Bounds();
        Material material=null;
        foreach(MeshRenderer renderer in go.GetComponentsInChildren<MeshRenderer>(true))
        {
            if(!any)
            {
                bounds=renderer.bounds;any=true;material=renderer.sharedMaterial;
            }
            else bounds.Encapsulate(renderer.bounds);
        }
        if(!any)return null;
        Piece piece=new Piece{root=go,itemId=id,bounds=bounds,material=material,
            colliders=colliders,runtime=runtime};
        if(runtime)runtimePieces.Add(piece);
        foreach(Collider collider in colliders)pieces[collider]=piece;
        return piece;
    }

    /// <summary>
    /// Fails for unknown colliders and for pieces whose root is destroyed or inactive.
    /// </summary>
    public bool TryGetTarget(Collider collider,out Piece piece)
    {
        return pieces.TryGetValue(collider,out piece)&&piece.root!=null&&piece.root.activeInHierarchy;
    }

    /// <summary>
    /// A null, destroyed or inactive piece returns false with nothing changed. Colliders leave the
    /// motor's world and the lookup before the root is hidden; scene furniture is only deactivated,
    /// while runtime clones are destroyed as well.
    /// </summary>
    public bool Break(Piece piece,out MinecraftItemStack drop)
    {
        drop=null;
        if(piece==null||piece.root==null||!piece.root.activeInHierarchy)return false;
        foreach(Collider collider in piece.colliders)
        {
            motor.World?.RemoveCollider(collider);
            pieces.Remove(collider);
        }
        piece.root.SetActive(false);
        if(piece.runtime)
        {
            runtimePieces.Remove(piece);
            Destroy(piece.root);
        }
        drop=new MinecraftItemStack(piece.itemId,1);
        return true;
    }

    /// <summary>
    /// True only for ids that got a template in Initialize, which is exactly the set TryPlace can
    /// build.
    /// </summary>
    public bool IsItem(string id){return templates.ContainsKey(id);}

    public bool TryPlace(string id,Vector3 surface,Vector3 normal,float yaw)
    {
        // furniture rests on horizontal support only—never against a side of
        // another object or a wall
        if(normal.y<0.5f||!templates.TryGetValue(id,out Template template)||template.source==null)
            return false;
        // Yaw snaps to the nearest quarter turn: 130 becomes 90 and 140 becomes 180.
        Quaternion rotation=Quaternion.Euler(0,Mathf.Round(yaw/90f)*90f,0);
        // placement snaps to a 1.25 Unity unit grid
        Vector3 position=new Vector3(Mathf.Round(surface.x/1.25f)*1.25f,
            surface.y,
            Mathf.Round(surface.z/1.25f)*1.25f)+
            rotation*template.pivotFromBottom;
        // b lives in the template's unrotated frame, so its center offset is turned by the snapped
        // yaw. The overlap box shrinks each half-extent by 0.02 (never below 0.005) so the surface
        // the piece rests on is not counted as an obstruction.
        Bounds b=template.localBounds;
        Vector3 center=position+rotation*b.center;
        // furniture claims its visible volume; trigger colliders are ignored
        foreach(Collider solid in Physics.OverlapBox(center,
            Vector3.Max(b.extents-Vector3.one*.02f,Vector3.one*.005f),rotation,-1,
            QueryTriggerInteraction.Ignore))
        {
            if(solid.enabled)return false;
        }
        // the player's simulated collision box also blocks placement
        if(motor.Simulation!=null)
        {
            // The simulation box is in the motor's own coordinates; ToWorld converts its center
            // and size into Unity space.
            SchoolMinecraft.DBox simulated=motor.Simulation.Bounds;
            Bounds playerShell=new Bounds(motor.ToWorld((simulated.min+simulated.max)*.5),
                motor.ToWorld(simulated.max-simulated.min));
            // World-aligned box around the yawed footprint; with quarter-turn yaws the terms just
            // swap x and z. Example: size (2,1,1) at 90 degrees gives (1,1,2).
            Vector3 xAxis=rotation*Vector3.right,zAxis=rotation*Vector3.forward;
            Bounds footprint=new Bounds(center,new Vector3(
                Mathf.Abs(xAxis.x)*b.size.x+Mathf.Abs(zAxis.x)*b.size.z,
                b.size.y,
                Mathf.Abs(xAxis.z)*b.size.x+Mathf.Abs(zAxis.z)*b.size.z));
            if(footprint.Intersects(playerShell))return false;
        }

        // also reject placement over any available NPC
        foreach(MinecraftNpcHealth npc in MinecraftNpcHealth.All)
        {
            // Null entries and unavailable NPCs are ignored; any other NPC whose hit bounds meet
            // the footprint blocks placement.
            if(npc==null||!npc.IsAvailable)continue;
            Vector3 unitRight=rotation*Vector3.right,unitForward=rotation*Vector3.forward;
            Bounds footprint=new Bounds(center,new Vector3(
                Mathf.Abs(unitRight.x)*b.size.x+Mathf.Abs(unitForward.x)*b.size.z,
                b.size.y,
                Mathf.Abs(unitRight.z)*b.size.x+Mathf.Abs(unitForward.z)*b.size.z));
            if(footprint.Intersects(npc.HitBounds))return false;
        }
        // The snapped yaw goes on top of the template tilt, so the clone keeps the source's
        // non-yaw orientation and its canonical facing.
        GameObject clone=Instantiate(template.source,position,rotation*template.tilt);
        clone.SetActive(false);
        clone.name=template.source.name;
        // vending machines keep their canonical object names
        if(id=="school:bsoda_machine")clone.name="BSODAMachine";
        else if(id=="school:zesty_machine")clone.name="ZestyMachine";
        // Detaching keeps the world pose; with no parent, setting localScale to the source's lossy
        // scale makes the clone the same world size as the source.
        clone.transform.SetParent(null,true);clone.transform.localScale=template.scale;
        // Reused lightmapped meshes do not carry their source UV2 into every
        // instance; use active lighting instead.
        foreach(Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
        {
            renderer.lightmapIndex=-1;
        }
        // SyncTransforms pushes the new pose into physics before the colliders are handed to the
        // motor's world.
        clone.SetActive(true);Physics.SyncTransforms();
        Piece piece=Register(clone,id,true);
        if(piece!=null)foreach(Collider collider in piece.colliders)motor.World?.UpdateCollider(collider);
        return piece!=null;
    }

    /// <summary>
    /// The matrices apply right to left: subtract the source position, remove yaw, center the
    /// bounds, divide by the largest side, then shift by 0.5 to fill the 0..1 cube. Example: bounds
    /// size (2,1,1) scale by 0.5, so x spans 0..1 and y spans 0.25..0.75.
    /// </summary>
    static MinecraftBlockModels.Geometry BuildItem(Transform source,Quaternion unrotate,Bounds bounds)
    {
        float max=Mathf.Max(bounds.size.x,Mathf.Max(bounds.size.y,bounds.size.z));
        Matrix4x4 transform=Matrix4x4.Translate(Vector3.one*.5f)*Matrix4x4.Scale(Vector3.one/max)*
            Matrix4x4.Translate(-bounds.center)*Matrix4x4.Rotate(unrotate)*
            Matrix4x4.Translate(-source.position);
        List<CombineInstance> combine=new List<CombineInstance>();
        List<Material> materials=new List<Material>();
        // the source's own materials are reused; the merged mesh fits a unit cube
        foreach(MeshFilter filter in source.GetComponentsInChildren<MeshFilter>(true))
        {
            MeshRenderer renderer=filter.GetComponent<MeshRenderer>();
            if(renderer==null||filter.sharedMesh==null)continue;
            Material[] source_materials=renderer.sharedMaterials;
            // One combine entry per submesh that has a matching material, with materials in the
            // same order. Passing false to CombineMeshes keeps each entry as its own submesh, so
            // the mesh and material arrays line up.
            for(int i=0;i<filter.sharedMesh.subMeshCount&&i<source_materials.Length;i++)
            {
                combine.Add(new CombineInstance{mesh=filter.sharedMesh,subMeshIndex=i,
                    transform=transform*filter.transform.localToWorldMatrix});
                materials.Add(source_materials[i]);
            }
        }
        Mesh mesh=new Mesh{name="School furniture item "+source.name};
        mesh.CombineMeshes(combine.ToArray(),false);
        return new MinecraftBlockModels.Geometry{mesh=mesh,materials=materials.ToArray()};
    }

    /// <summary>
    /// Finds the component on the integration manager's object; returns null when the manager, the
    /// component or the id's template is absent.
    /// </summary>
    public static MinecraftBlockModels.Geometry ItemGeometry(string id)
    {
        MinecraftSchoolFurniture furniture=MinecraftIntegrationManager.Instance?.
            GetComponent<MinecraftSchoolFurniture>();
        return furniture!=null&&furniture.templates.TryGetValue(id,out Template template)?
            template.geometry:null;
    }

    /// <summary>
    /// Destroys placed clones that still exist and the item meshes built by BuildItem; scene
    /// furniture is left alone.
    /// </summary>
    void OnDestroy()
    {
        foreach(Piece piece in runtimePieces)if(piece.root!=null)Destroy(piece.root);
        foreach(Template template in templates.Values)if(template.geometry?.mesh!=null)
            Destroy(template.geometry.mesh);
    }
}
